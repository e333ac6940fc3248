/*
 * Builds a certificate selection context from a data row and wraps the outcome of resolving a
 * certificate. FromRow handles missing columns by falling back to empty strings and zero, and the
 * resolution result owns its lease and releases it when disposed.
 */
using System;
using System.Data;
using System.Linq;

namespace SyriVia.Classes.Funcoes.Certificados
{
    [Serializable]
    public sealed class CertificateSelectionContext
    {
        public long EmpresaID { get; set; }
        public long ConfiguracaoCertificadoID { get; set; }
        public string ConfiguredThumbprint { get; set; } = "";
        public string ConfiguredSubject { get; set; } = "";
        public string CnpjMatriz { get; set; } = "";
        public string ExpectedCnpj { get; set; } = "";
        public DateTime? ConfiguredExpiration { get; set; }
        public string ConfigurationError { get; set; } = "";
        public long? NotaFiscalID { get; set; }
        public string Model { get; set; } = "";
        public string Operation { get; set; } = "";
        /// <summary>
        /// Joins the configuration fields with "|"; a null expiration leaves an empty slot, and
        /// Model, Operation and NotaFiscalID are left out.
        /// </summary>
        internal string Snapshot => string.Join("|", EmpresaID, ConfiguracaoCertificadoID, ConfiguredThumbprint, ConfiguredSubject, CnpjMatriz, ExpectedCnpj, ConfiguredExpiration?.Ticks, ConfigurationError);
        public static CertificateSelectionContext FromRow(DataRow row)
        {
            // Returns the first listed column that exists and has a non-empty value; DBNull
            // converts to an empty string and is skipped.
            string Text(params string[] names) => names.Where(row.Table.Columns.Contains).Select(n => Convert.ToString(row[n]) ?? "").FirstOrDefault(v => v.Length > 0) ?? "";
            // Missing or non-numeric values become 0, so NotaFiscalID is 0 rather than null when
            // the column is absent.
            long Long(string name) => long.TryParse(Text(name), out var value) ? value : 0;
            var cnpj = Text("CNPJMatriz");
            // ExpectedCnpj uses CNPJMatriz when it is non-blank, else EmitenteCNPJ, CNPJCPF and
            // then CNPJ. Only a DateTime cell sets ConfiguredExpiration, and Model and Operation
            // stay empty.
            return new CertificateSelectionContext
            {
                EmpresaID = Long("EmpresaID"), ConfiguracaoCertificadoID = Long("ConfiguracaoCertificadoID"),
                ConfiguredThumbprint = Text("CertificadoThumbprint"), ConfiguredSubject = Text("Certificado"), CnpjMatriz = cnpj,
                ExpectedCnpj = CertificadoA1Installer.NormalizeCnpjAlfanumerico(string.IsNullOrWhiteSpace(cnpj) ? Text("EmitenteCNPJ", "CNPJCPF", "CNPJ") : cnpj),
                ConfiguredExpiration = row.Table.Columns.Contains("CertificadoValidade") && row["CertificadoValidade"] is DateTime date ? date : null,
                ConfigurationError = Text("ErroCertificado"), NotaFiscalID = Long("NotaFiscalID")
            };
        }
    }

    public sealed class CertificateResolutionResult : IDisposable
    {
        /// <summary>
        /// Success depends only on a lease being present; Dispose does nothing when there is none.
        /// </summary>
        public bool Success => CertificateLease != null;
        public CertificateLease? CertificateLease { get; internal set; }
        public string ResolvedThumbprint { get; internal set; } = "";
        public CertificateResolutionSource Source { get; internal set; }
        public CertificateResolutionFailure FailureKind { get; internal set; }
        public bool Deferred => FailureKind == CertificateResolutionFailure.Deferred;
        public string CustomerMessage { get; internal set; } = "";
        public void Dispose() => CertificateLease?.Dispose();
    }
}
