/*
 * Reads and updates certificate configuration rows in SQL Server, and checks that a certificate is
 * present in the local machine's personal store. Updates to ConfiguracoesCertificado are
 * optimistic: the WHERE clause repeats the values the caller last read, so a row someone else
 * changed is left alone and the method returns false because the affected-row count is not one.
 * CompleteInstallation locks both the old and the new thumbprint through CertificateRuntimeState
 * and rechecks the block list. It then confirms the store copy with EnsureInstalled, and only
 * after that swaps the thumbprint. Each public method that reaches the database opens its own
 * connection from Connection.ResolveEffectiveConnectionString and closes it on return.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public static class CertificateIdentityRepository
    {
        /// <summary>
        /// Error text that MarkUnavailable writes for revoked certificates; it carries the same
        /// code 284 that CertificateRuntimeState.Block requires before it records a revocation.
        /// </summary>
        public const string RevokedError =
            "S002 - Certificado transmissor revogado (284).";

        /// <summary>
        /// Throws unless the local machine personal store holds a certificate with this thumbprint
        /// that has a private key and is inside its validity window right now; a blocked thumbprint
        /// is rejected before the store is opened.
        /// </summary>
        public static void EnsureInstalled(string thumbprint)
        {
            if (!CertificateSafety.IsValidThumbprint(thumbprint))
                throw new InvalidOperationException("Identidade do certificado inválida.");

            // Normalized once, so the block check and the store comparison both use the uppercase,
            // whitespace-free form.
            string thumb = CertificateSafety.NormalizeThumbprint(thumbprint);
            if (CertificateRuntimeState.IsBlocked(thumb))
                throw new InvalidOperationException("Certificado revogado.");
            
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.My,
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
            // OpenExistingOnly makes Open fail instead of creating a missing store; without a
            // ReadWrite flag the store is opened read-only.
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);

            // Copied into an array so the finally block can dispose every certificate object, even
            // the ones Any never reached after it stopped at a match.
            System.Security.Cryptography.X509Certificates.X509Certificate2[] certificates = store.Certificates
                .Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>()
                .ToArray();
            try
            {
                // NotBefore and NotAfter are reported in local time, so they are compared with
                // DateTime.Now rather than UtcNow.
                bool found = certificates
                    .Any(c =>
                        CertificateSafety.NormalizeThumbprint(c.Thumbprint) == thumb
                        && c.HasPrivateKey
                        && c.NotBefore <= DateTime.Now
                        && c.NotAfter >= DateTime.Now);

                if (!found)
                    throw new InvalidOperationException("O certificado exato instalado não foi confirmado.");
            }
            finally
            {
                foreach (var certificate in certificates)
                    certificate.Dispose();
            }
        }

        /// <summary>
        /// Writes a new thumbprint into one configuration row only while the row still holds every
        /// value captured in snapshot; returns true when exactly one row changed and false when the
        /// row has moved on or is gone. An invalid thumbprint throws before any connection opens.
        /// </summary>
        public static bool TryFillThumbprint(
            CertificateSelectionContext snapshot,
            string thumbprint)
        {
            if (!CertificateSafety.IsValidThumbprint(thumbprint))
                throw new ArgumentException("Thumbprint inválido.");
            
            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            // A binary collation makes a difference in case or accent count as a change, and NULL
            // columns are folded to '' to match the '' that AddSnapshot sends. Validade needs the
            // explicit IS NULL branch because NULL = NULL is not true in SQL.
            const string sql =
                "UPDATE dbo.ConfiguracoesCertificado SET Thumbprint = @New "
                + "WHERE ConfiguracaoCertificadoID = @Id AND EmpresaID = @Empresa "
                + "AND Thumbprint COLLATE Latin1_General_100_BIN2 = @Old "
                + "AND ISNULL(Certificado, '') COLLATE Latin1_General_100_BIN2 = @Subject "
                + "AND ISNULL(CNPJMatriz, '') COLLATE Latin1_General_100_BIN2 = @Matrix "
                + "AND (Validade = @Expiration OR (Validade IS NULL AND @Expiration IS NULL)) "
                + "AND ISNULL(ErroCertificado, '') COLLATE Latin1_General_100_BIN2 = @Error";
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            // AddSnapshot binds @Id, @Empresa, @Old, @Subject, @Matrix, @Expiration and @Error;
            // the statement is complete only once @New is added below.
            AddSnapshot(command, snapshot);
            command.Parameters.AddWithValue("@New",
                CertificateSafety.NormalizeThumbprint(thumbprint));
            return command.ExecuteNonQuery() == 1;
        }

        /// <summary>
        /// Clears the processing flags on one pending event row so it can be picked up again. Model
        /// and operation choose the table, key column and guard condition: model "55" with
        /// "CartaCorrecao" targets NFModelo5565_CartaCorrecao by ID and touches only rows with
        /// Enviada=0 AND Erro=0. Any other pairing, such as "62" with "Inutilizacao", throws before
        /// connecting.
        /// </summary>
        public static void ReleaseEventReservation(
            string model,
            string operation,
            long empresaId,
            long id)
        {
            string table;
            string idColumn;
            string condition;

            if (model == "55" && operation == "Inutilizacao")
            {
                table = "NFModelo5565_Inutilizacao";
                idColumn = "ID";
                condition = "Enviada=0 AND ComErro=0";
            }
            else if (model == "55" && operation == "CartaCorrecao")
            {
                table = "NFModelo5565_CartaCorrecao";
                idColumn = "ID";
                condition = "Enviada=0 AND Erro=0";
            }
            else if (operation == "Cancelamento" && (model == "55" || model == "62"))
            {
                // Cancellation works on the invoice row itself, keyed by NotaFiscalID, and only
                // while that row is sent, not yet cancelled and still flagged to cancel.
                table = model == "55" ? "NFModelo5565" : "NFModelo62";
                idColumn = "NotaFiscalID";
                condition = "Enviada=1 AND Cancelado=0 AND Cancelar=1";
            }
            else
            {
                throw new ArgumentException("Operação não suportada para liberação.");
            }

            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();
            // Only model 55 cancellations also reset EmTransmissao.
            bool clearTransmission = model == "55" && operation == "Cancelamento";
            // Table, column and condition come only from the fixed literals above, while the
            // caller's values go in as parameters. The row count is not checked, so a row that no
            // longer meets the condition is skipped without notice.
            command.CommandText =
                $"UPDATE {table} SET EmProcessamento=0, "
                + $"DataProcessamentoFim=GETDATE() {(clearTransmission ? ", EmTransmissao=0" : "")} "
                + $"WHERE EmpresaID=@Empresa AND {idColumn}=@Id "
                + $"AND {condition}";
            command.Parameters.AddWithValue("@Empresa", empresaId);
            command.Parameters.AddWithValue("@Id", id);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds the snapshot with null strings turned into '' and a null expiration turned into
        /// DBNull, the form the WHERE clause in TryFillThumbprint compares against.
        /// </summary>
        private static void AddSnapshot(
            SqlCommand cmd,
            CertificateSelectionContext snapshot)
        {
            cmd.Parameters.AddWithValue("@Id", snapshot.ConfiguracaoCertificadoID);
            cmd.Parameters.AddWithValue("@Empresa", snapshot.EmpresaID);
            cmd.Parameters.AddWithValue("@Old", snapshot.ConfiguredThumbprint ?? "");
            cmd.Parameters.AddWithValue("@Subject", snapshot.ConfiguredSubject ?? "");
            cmd.Parameters.AddWithValue("@Matrix", snapshot.CnpjMatriz ?? "");
            // Given an explicit DateTime type so the parameter still has a column type when the
            // value is DBNull.
            cmd.Parameters.Add("@Expiration", SqlDbType.DateTime).Value =
                (object)snapshot.ConfiguredExpiration ?? DBNull.Value;
            cmd.Parameters.AddWithValue("@Error", snapshot.ConfigurationError ?? "");
        }

        /// <summary>
        /// Returns false without writing when installation did not succeed, when the new thumbprint
        /// is malformed or blocked, or when the row no longer matches previous. It throws if
        /// EnsureInstalled cannot confirm the certificate or if the locks time out.
        /// </summary>
        public static bool CompleteInstallation(
            SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesCertificado previous,
            CertificadoA1InstallationResult installed)
        {
            if (!installed.Installed
                || !CertificateSafety.IsValidThumbprint(installed.Thumbprint))
            {
                return false;
            }

            // AcquireMany locks both thumbprints in a fixed order, so another process that
            // completes or blocks either certificate has to wait; a null or invalid previous
            // thumbprint is simply not locked.
            using (CertificateRuntimeState.AcquireMany(previous.Thumbprint, installed.Thumbprint))
            {
                // Rechecked under the lock because Block may have run between the caller's own
                // check and lock acquisition.
                if (CertificateRuntimeState.IsBlocked(installed.Thumbprint)) return false;
                EnsureInstalled(installed.Thumbprint);
                using var connection = new SqlConnection(
                    Connection.ResolveEffectiveConnectionString());
                connection.Open();
                using var command = connection.CreateCommand();
                // Every stored column the caller read, including path, file name and password,
                // must be unchanged. On success the error is cleared, and subject and expiry are
                // taken from the installed certificate.
                command.CommandText =
                    "UPDATE dbo.ConfiguracoesCertificado SET Thumbprint=@New, Certificado=@Subject, Validade=@Expiration, ErroCertificado='' "
                    + "WHERE ConfiguracaoCertificadoID=@Id AND EmpresaID=@Empresa AND Thumbprint=@Old "
                    + "AND Certificado_Path=@Path AND Certificado_Nome=@Name AND Senha=@Password "
                    + "AND ISNULL(CNPJMatriz,'')=@Matrix AND ISNULL(Certificado,'')=@OldSubject "
                    + "AND ISNULL(ErroCertificado,'')=@OldError AND (Validade=@OldExpiration OR (Validade IS NULL AND @OldExpiration IS NULL))";
                command.Parameters.AddWithValue("@OldError", previous.ErroCertificado ?? "");
                command.Parameters.Add("@OldExpiration", SqlDbType.DateTime).Value =
                    (object)previous.Validade ?? DBNull.Value;
                command.Parameters.AddWithValue("@New",
                    CertificateSafety.NormalizeThumbprint(installed.Thumbprint));
                command.Parameters.AddWithValue("@Subject", installed.Subject);
                command.Parameters.AddWithValue("@Expiration", installed.NotAfter);
                command.Parameters.AddWithValue("@Id", previous.ConfiguracaoCertificadoID);
                command.Parameters.AddWithValue("@Empresa", previous.EmpresaID);
                command.Parameters.AddWithValue("@Old", previous.Thumbprint ?? "");
                command.Parameters.AddWithValue("@OldSubject", previous.Certificado ?? "");
                command.Parameters.AddWithValue("@Path", previous.Certificado_Path);
                command.Parameters.AddWithValue("@Name", previous.Certificado_Nome);
                command.Parameters.AddWithValue("@Password", previous.Senha);
                command.Parameters.AddWithValue("@Matrix", previous.CNPJMatriz ?? "");
                return command.ExecuteNonQuery() == 1;
            }
        }

        /// <summary>
        /// Stores error on the row and overwrites Certificado with a fixed invalid-password text.
        /// It uses the same identity guards as CompleteInstallation except expiry and prior error,
        /// and returns true only when exactly one row matched.
        /// </summary>
        public static bool RecordInstallationError(
            SyriVia.Classes.AcessoDados.Configuracoes.ConfiguracoesCertificado previous,
            string error)
        {
            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE ConfiguracoesCertificado SET ErroCertificado=@Error, Certificado='Senha invalida.' "
                + "WHERE ConfiguracaoCertificadoID=@Id AND EmpresaID=@Empresa AND Thumbprint=@Thumb "
                + "AND Certificado_Path=@Path AND Certificado_Nome=@Name AND Senha=@Password AND ISNULL(Certificado,'')=@Subject "
                + "AND ISNULL(CNPJMatriz,'')=@Matrix";
            command.Parameters.AddWithValue("@Error", error);
            command.Parameters.AddWithValue("@Id", previous.ConfiguracaoCertificadoID);
            command.Parameters.AddWithValue("@Empresa", previous.EmpresaID);
            command.Parameters.AddWithValue("@Thumb", previous.Thumbprint ?? "");
            command.Parameters.AddWithValue("@Path", previous.Certificado_Path);
            command.Parameters.AddWithValue("@Name", previous.Certificado_Nome);
            command.Parameters.AddWithValue("@Password", previous.Senha);
            command.Parameters.AddWithValue("@Subject", previous.Certificado ?? "");
            command.Parameters.AddWithValue("@Matrix", previous.CNPJMatriz ?? "");
            return command.ExecuteNonQuery() == 1;
        }

        /// <summary>
        /// Loads every certificate configuration joined to its company. Aliases let callers read
        /// CertificadoThumbprint, CertificadoValidade, EmitenteCNPJ and a Cancelada flag that is 0
        /// when the company column is NULL. The inner join drops configurations that have no
        /// company row.
        /// </summary>
        public static DataTable ReadReferences()
        {
            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT cc.ConfiguracaoCertificadoID, cc.EmpresaID, cc.Thumbprint AS CertificadoThumbprint,"
                + "cc.Certificado, cc.CNPJMatriz, cc.Validade AS CertificadoValidade, cc.ErroCertificado,"
                + "e.CNPJ AS EmitenteCNPJ, ISNULL(e.Cancelada,0) AS Cancelada "
                + "FROM ConfiguracoesCertificado cc JOIN Empresas e ON e.EmpresaID=cc.EmpresaID";
            using var adapter = new SqlDataAdapter(command);
            var table = new DataTable();
            adapter.Fill(table);
            return table;
        }

        /// <summary>
        /// Marks one configuration as removed, but only when its stored thumbprint equals the
        /// argument as given (not normalized) and the joined company has Cancelada=1; otherwise
        /// nothing changes and nothing is reported.
        /// </summary>
        public static void MarkCanceledUnavailable(
            long configurationId,
            long empresaId,
            string thumbprint)
        {
            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE cc SET Certificado='Certificado Removido', ErroCertificado=N'Certificado removido: empresa cancelada.' "
                + "FROM ConfiguracoesCertificado cc JOIN Empresas e ON e.EmpresaID=cc.EmpresaID "
                + "WHERE cc.ConfiguracaoCertificadoID=@Id AND cc.EmpresaID=@Empresa AND cc.Thumbprint=@Thumb AND e.Cancelada=1";
            command.Parameters.AddWithValue("@Id", configurationId);
            command.Parameters.AddWithValue("@Empresa", empresaId);
            command.Parameters.AddWithValue("@Thumb", thumbprint);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets an error on each of the company's configurations that holds the target thumbprint.
        /// A "Revoked" reason marks those rows whatever their date and writes RevokedError. Any
        /// other reason marks only rows whose Validade has already passed, and writes the expiry
        /// message.
        /// </summary>
        public static void MarkUnavailable(
            CertificateReplacementCleanupRequest request)
        {
            using var connection = new SqlConnection(
                Connection.ResolveEffectiveConnectionString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "UPDATE ConfiguracoesCertificado SET ErroCertificado=@Error "
                + "WHERE EmpresaID=@Empresa AND Thumbprint=@Thumb AND (@Revoked=1 OR Validade < GETDATE())";
            // Example: a reason of "Expired" sends @Revoked=0, so a row whose Validade is tomorrow
            // is left unchanged.
            command.Parameters.AddWithValue("@Revoked", request.Reason == "Revoked");
            command.Parameters.AddWithValue("@Error",
                request.Reason == "Revoked" ? RevokedError : "S001 - Certificado expirado.");
            command.Parameters.AddWithValue("@Empresa", request.EmpresaId);
            command.Parameters.AddWithValue("@Thumb",
                CertificateSafety.NormalizeThumbprint(request.TargetThumbprint));
            command.ExecuteNonQuery();
        }
    }
}
