/*
 * Builds the technical-responsible record attached to an invoice and tells which states require
 * it. The record comes either from the fixed default constants or from the issuing company's own
 * data. Any missing company, any unselected option or any failure while reading the company falls
 * back to the defaults.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    internal static class ResponsavelTecnicoHelper
    {
        internal const string ValbeVoCnpj = "00000000000000";
        internal const string ValbeVoContato = "ValbeVo";
        internal const string ValbeVoEmail = "suporte@emissor.example";
        internal const string ValbeVoTelefone = "1100000000";

        /// <summary>
        /// Trims and uppercases first, so " pr " counts as a state that requires the record.
        /// </summary>
        internal static bool UfExigeResponsavelTecnico(string uf)
        {
            var u = (uf ?? string.Empty).Trim().ToUpperInvariant();
            return u == "AM" || u == "MS" || u == "PE" || u == "PR" || u == "SC" || u == "TO";
        }

        /// <summary>
        /// The default record is built before the checks so the catch can return it. The company's
        /// phone comes from Telefone, then Celular, then the default constant, and a blank e-mail
        /// falls back to the default one. CNPJ and phone go through Utils.FiltraNumeros before the
        /// length-limited copy.
        /// </summary>
        internal static NFModelo5565_ResponsavelTecnico Criar(
            long notaFiscalID,
            AcessoDados.Cadastros.Empresas empresa,
            bool responsavelTecnicoProprio)
        {
            var zeus = CriarValbeVo(notaFiscalID);

            if (!responsavelTecnicoProprio || empresa == null)
                return zeus;

            try
            {
                var tel = !string.IsNullOrWhiteSpace(empresa.Telefone) ? empresa.Telefone
                        : (!string.IsNullOrWhiteSpace(empresa.Celular) ? empresa.Celular : null);
                return new NFModelo5565_ResponsavelTecnico
                {
                    NotaFiscalID = notaFiscalID,
                    CNPJ         = Utils.GetStringSemEspacos(Utils.FiltraNumeros(empresa.CNPJ), 14),
                    Contato      = Utils.GetStringSemEspacos(empresa.NomeFantasia, 60),
                    Email        = !string.IsNullOrWhiteSpace(empresa.EmailContato)
                                   ? Utils.GetStringSemEspacos(empresa.EmailContato, 60)
                                   : ValbeVoEmail,
                    TeleFone     = tel != null
                                   ? Utils.GetStringSemEspacos(Utils.FiltraNumeros(tel), 11)
                                   : ValbeVoTelefone
                };
            }
            catch
            {
                return zeus;
            }
        }

        private static NFModelo5565_ResponsavelTecnico CriarValbeVo(long notaFiscalID)
            => new NFModelo5565_ResponsavelTecnico
            {
                NotaFiscalID = notaFiscalID,
                CNPJ         = ValbeVoCnpj,
                Contato      = ValbeVoContato,
                Email        = ValbeVoEmail,
                TeleFone     = ValbeVoTelefone
            };
    }
}
