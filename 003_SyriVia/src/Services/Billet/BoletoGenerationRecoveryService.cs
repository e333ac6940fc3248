/*
 * Builds a T-SQL recovery script for a boleto whose generation failed, saves it to a per-day
 * folder under the application directory, then records a row in the Logs table that points to it.
 * SaveAsync gets the script text from BuildRecoverySql and tries to write it up to four times,
 * with growing pauses between tries. Each try writes a temporary file and then moves it onto the
 * final name. The log row is inserted whether or not the file was saved. The returned result
 * reports each outcome separately and keeps only the first error message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;

namespace SyriVia.Services.Billet
{
    internal sealed class BoletoGenerationRecoveryService
    {
        /// <summary>
        /// One entry per attempt: the first try runs at once, then the code waits 1 s, 3 s and 5 s.
        /// In the worst case it waits 9 s in total before giving up on the file.
        /// </summary>
        private static readonly int[] RetryDelaysMilliseconds = { 0, 1000, 3000, 5000 };
        private readonly UsuarioBO _usuario;

        public BoletoGenerationRecoveryService(UsuarioBO usuario)
        {
            // The user supplies UserID and IP for the log row and is handed to the Logs
            // data-access class.
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
        }

        public async System.Threading.Tasks.Task<BoletoGenerationRecoveryLogResult> SaveAsync(
            SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto,
            DateTime? adjustedContaDueDate,
            string failureStage,
            string error,
            string externalIdentifier = null)
        {
            var result = new BoletoGenerationRecoveryLogResult();

            // The GUID names the file and keys the script's WHERE clauses. Without it the method
            // returns with only Error set: no file is written and no log row is inserted.
            if (boleto == null || boleto.GUID == null)
            {
                result.Error = "Não foi possível gerar o SQL de recuperação porque o boleto não possui GUID.";
                return result;
            }

            // The last folder level is today's date as yyyyMMdd, formatted with the invariant
            // culture, so scripts are grouped by day.
            var directory = Path.Combine(
                AppContext.BaseDirectory,
                "FilesPrivate",
                "Boletos",
                "Recuperacao",
                DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture));

            // The same boleto GUID always maps to the same file name within a day. A later save on
            // that day replaces the earlier script.
            var filePath = Path.Combine(directory, $"Boleto_{boleto.GUID:D}.sql");
            var sql = BuildRecoverySql(boleto, adjustedContaDueDate, failureStage, error, externalIdentifier);
            Exception lastFileException = null;

            foreach (var delay in RetryDelaysMilliseconds)
            {
                if (delay > 0)
                {
                    await System.Threading.Tasks.Task.Delay(delay);
                }

                // The script is written to a .tmp file and then moved, so the final path never
                // holds a half-written script. A failed try deletes the .tmp file, so the next try
                // starts clean.
                var temporaryPath = filePath + ".tmp";
                try
                {
                    Directory.CreateDirectory(directory);
                    File.WriteAllText(temporaryPath, sql, new UTF8Encoding(false));

                    // File.Move(string, string) throws when the destination already exists, so any
                    // earlier script is removed first.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }

                    File.Move(temporaryPath, filePath);
                    result.FileSaved = true;
                    result.FilePath = filePath;
                    break;
                }
                catch (Exception fileException)
                {
                    lastFileException = fileException;
                    TryDeleteFile(temporaryPath);
                }
            }

            // Only the last attempt's exception is reported; failures from earlier attempts are
            // dropped.
            if (!result.FileSaved)
            {
                result.Error = "Falha ao gravar o SQL de recuperação: " + (lastFileException?.Message ?? "erro não informado");
            }

            // The log row is written even when the file failed. In that case FilePath is null and
            // the message says the SQL was not recorded.
            try
            {
                var log = new SyriVia.Classes.AcessoDados.Logs
                {
                    EmpresaID = boleto.EmpresaID,
                    IDTabela = boleto.ContaReceberID,
                    Tabela = "Boletos",
                    Tela = "ConsoleFinanceiro - Recuperação",
                    CadastroID = Convert.ToInt32(_usuario.UserID),
                    IP = _usuario.IP ?? string.Empty,
                    Log = BuildDatabaseLogMessage(boleto, failureStage, error, externalIdentifier, result.FilePath)
                };

                var logResult = new SyriVia.Classes.AcessoBanco.Logs(_usuario).Insert(log);
                result.DatabaseLogSaved = logResult?.Success == true;
                // Error is only filled when still empty, so a file-write failure takes precedence
                // over a log failure.
                if (!result.DatabaseLogSaved && string.IsNullOrWhiteSpace(result.Error))
                {
                    result.Error = "Falha ao registrar a recuperação na tabela Logs: " + (logResult?.Mensagem ?? "erro não informado");
                }
            }
            catch (Exception logException)
            {
                if (string.IsNullOrWhiteSpace(result.Error))
                {
                    result.Error = "Falha ao registrar a recuperação na tabela Logs: " + logException.Message;
                }
            }

            return result;
        }

        private static string BuildRecoverySql(
            SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto,
            DateTime? adjustedContaDueDate,
            string failureStage,
            string error,
            string externalIdentifier)
        {
            // The INSERT columns and VALUES both come from this one list in the same order, so
            // they always line up. Each value is already a finished SQL literal or expression.
            var fields = new List<KeyValuePair<string, string>>
            {
                Field("EmpresaID", SqlNumber(boleto.EmpresaID)),
                Field("PessoaID", SqlNumber(boleto.PessoaID)),
                Field("NomeSacado", SqlString(boleto.NomeSacado)),
                Field("CPFCNPJSacado", SqlString(boleto.CPFCNPJSacado)),
                Field("EnderecoSacado", SqlString(boleto.EnderecoSacado)),
                Field("NumeroSacado", SqlString(boleto.NumeroSacado)),
                Field("ComplementoSacado", SqlString(boleto.ComplementoSacado)),
                Field("BairroSacado", SqlString(boleto.BairroSacado)),
                Field("CidadeSacado", SqlString(boleto.CidadeSacado)),
                Field("EstadoSacado", SqlString(boleto.EstadoSacado)),
                Field("CepSacado", SqlString(boleto.CepSacado)),
                Field("DataDocumento", SqlDate(boleto.DataDocumento)),
                Field("DataVencimento", SqlDate(boleto.DataVencimento)),
                Field("NumeroDocumento", SqlString(boleto.NumeroDocumento)),
                Field("ValorDocumento", SqlDecimal(boleto.ValorDocumento)),
                Field("NossoNumero", SqlString(boleto.NossoNumero)),
                Field("LinhaDigitavel", SqlString(boleto.LinhaDigitavel)),
                Field("ComRegistro", SqlBool(boleto.ComRegistro)),
                Field("ContaBancariaID", SqlNumber(boleto.ContaBancariaID)),
                Field("GatewayPagamentoID", SqlNumber(boleto.GatewayPagamentoID)),
                Field("ContaReceberID", SqlNumber(boleto.ContaReceberID)),
                Field("RemessaID", SqlNumber(boleto.RemessaID)),
                Field("RetornoID", SqlNumber(boleto.RetornoID)),
                Field("ValorRecebidoRetorno", SqlDecimal(boleto.ValorRecebidoRetorno)),
                Field("ValorAntigo", SqlDecimal(boleto.ValorAntigo)),
                Field("PercentualJurosDiaAtraso", SqlDecimal(boleto.PercentualJurosDiaAtraso)),
                Field("ValorJurosDiaAtraso", SqlDecimal(boleto.ValorJurosDiaAtraso)),
                Field("PercentualMultaAtraso", SqlDecimal(boleto.PercentualMultaAtraso)),
                Field("ValorMultaAtraso", SqlDecimal(boleto.ValorMultaAtraso)),
                Field("PercentualDesconto", SqlDecimal(boleto.PercentualDesconto)),
                Field("ValorOutrosAcrescimos", SqlDecimal(boleto.ValorOutrosAcrescimos)),
                Field("ModificaID", SqlNumber(boleto.ModificaID)),
                Field("DataModifica", SqlDate(boleto.DataModifica)),
                Field("Cancelado", SqlBool(boleto.Cancelado)),
                Field("CanceladoID", SqlNumber(boleto.CanceladoID)),
                Field("DataCancelado", SqlDate(boleto.DataCancelado)),
                Field("CobreBemX_Agencia", SqlString(boleto.CobreBemX_Agencia)),
                Field("CobreBemX_Conta", SqlString(boleto.CobreBemX_Conta)),
                Field("CobreBemX_Formato", SqlString(boleto.CobreBemX_Formato)),
                Field("CobreBemX_ArquivoLicenca", SqlString(boleto.CobreBemX_ArquivoLicenca)),
                Field("CobreBemX_CodigoCedente", SqlString(boleto.CobreBemX_CodigoCedente)),
                Field("CobreBemX_OutroDadoConfiguracao1", SqlString(boleto.CobreBemX_OutroDadoConfiguracao1)),
                Field("CobreBemX_OutroDadoConfiguracao2", SqlString(boleto.CobreBemX_OutroDadoConfiguracao2)),
                Field("CobreBemX_InicioNossoNumero", SqlString(boleto.CobreBemX_InicioNossoNumero)),
                Field("CobreBemX_FimNossoNumero", SqlString(boleto.CobreBemX_FimNossoNumero)),
                Field("CobreBemX_ProximoNossoNumero", SqlString(boleto.CobreBemX_ProximoNossoNumero)),
                Field("CobreBemX_Demonstrativo", SqlString(boleto.CobreBemX_Demonstrativo)),
                Field("CobreBemX_InstrucoesCaixa", SqlString(boleto.CobreBemX_InstrucoesCaixa)),
                Field("CobreBemX_TipoDocumentoCobranca", SqlString(boleto.CobreBemX_TipoDocumentoCobranca)),
                Field("CobreBemX_URLLogotipo", SqlString(boleto.CobreBemX_URLLogotipo)),
                Field("GUIDBoleto", SqlString(boleto.GUIDBoleto)),
                Field("Status", SqlString(boleto.Status)),
                Field("DataPagamento", SqlDate(boleto.DataPagamento)),
                Field("Descricao", SqlString(boleto.Descricao)),
                Field("Link", SqlString(boleto.Link)),
                Field("RegistroOnline", SqlBool(boleto.RegistroOnline)),
                Field("TipoRegistroOnline", SqlNumber(boleto.TipoRegistroOnline)),
                Field("EmailSacado", SqlString(boleto.EmailSacado)),
                Field("TelefoneSacado", SqlString(boleto.TelefoneSacado)),
                Field("CadastroID", SqlNumber(boleto.CadastroID)),
                Field("DataCadastro", boleto.DataCadastro > DateTime.MinValue ? SqlDate(boleto.DataCadastro) : "GETDATE()"),
                Field("GUID", SqlGuid(boleto.GUID))
            };

            // CadastroID, DataCadastro and GUID are left out of the UPDATE. Running the script
            // against an existing row keeps its creation data and key and overwrites every other
            // column.
            var updateAssignments = string.Join(",\r\n        ",
                fields.Where(field => field.Key != "CadastroID" && field.Key != "DataCadastro" && field.Key != "GUID")
                      .Select(field => $"[{field.Key}] = {field.Value}"));
            var columns = string.Join(", ", fields.Select(field => $"[{field.Key}]"));
            var values = string.Join(", ", fields.Select(field => field.Value));

            var builder = new StringBuilder();
            builder.AppendLine("-- Recuperação manual de boleto. Revisar antes de executar.");
            // Caller text passes through SanitizeComment so a multi-line message stays inside its
            // single-line "--" comment.
            builder.AppendLine($"-- Etapa: {SanitizeComment(failureStage)}");
            builder.AppendLine($"-- Erro: {SanitizeComment(error)}");
            builder.AppendLine($"-- ContaReceberID: {boleto.ContaReceberID}; BoletoID local: {boleto.BoletoID}; GUID: {boleto.GUID:D}");
            builder.AppendLine($"-- Identificador externo: {SanitizeComment(externalIdentifier)}");
            // With XACT_ABORT ON, any runtime error dooms the transaction. The CATCH block rolls
            // back whatever is open and rethrows, so neither table is left half-updated.
            builder.AppendLine("SET XACT_ABORT ON;");
            builder.AppendLine("BEGIN TRY");
            builder.AppendLine("    BEGIN TRANSACTION;");
            // UPDLOCK with HOLDLOCK holds the key range from the existence check until commit.
            // This stops a concurrent session from inserting the same GUID in between.
            builder.AppendLine($"    IF EXISTS (SELECT 1 FROM dbo.Boletos WITH (UPDLOCK, HOLDLOCK) WHERE GUID = {SqlGuid(boleto.GUID)})");
            builder.AppendLine("    BEGIN");
            builder.AppendLine("        UPDATE dbo.Boletos");
            builder.AppendLine("        SET " + updateAssignments);
            builder.AppendLine($"        WHERE GUID = {SqlGuid(boleto.GUID)};");
            builder.AppendLine("    END");
            builder.AppendLine("    ELSE");
            builder.AppendLine("    BEGIN");
            builder.AppendLine($"        INSERT INTO dbo.Boletos ({columns})");
            builder.AppendLine($"        VALUES ({values});");
            builder.AppendLine("    END;");
            // The receivable's due date is only changed when the caller passes one. It runs inside
            // the same transaction as the boleto upsert.
            if (adjustedContaDueDate.HasValue)
            {
                builder.AppendLine("    UPDATE dbo.ContasReceber");
                builder.AppendLine($"    SET DataVencimento = {SqlDate(adjustedContaDueDate)}");
                builder.AppendLine($"    WHERE ContaReceberID = {boleto.ContaReceberID};");
            }
            builder.AppendLine("    COMMIT TRANSACTION;");
            builder.AppendLine("END TRY");
            builder.AppendLine("BEGIN CATCH");
            builder.AppendLine("    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;");
            builder.AppendLine("    THROW;");
            builder.AppendLine("END CATCH;");
            return builder.ToString();
        }

        private static string BuildDatabaseLogMessage(
            SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto,
            string failureStage,
            string error,
            string externalIdentifier,
            string filePath)
        {
            // Null inputs appear as "--", and a missing file path is replaced by a not-saved note
            // so the log row always states where the script is.
            return $"Recuperação de boleto pendente. Etapa: {failureStage ?? "--"}; " +
                   $"ContaReceberID: {boleto.ContaReceberID}; BoletoID: {boleto.BoletoID}; GUID: {boleto.GUID}; " +
                   $"Identificador externo: {externalIdentifier ?? "--"}; Erro: {error ?? "--"}; " +
                   $"SQL de recuperação: {filePath ?? "não gravado"}.";
        }

        private static KeyValuePair<string, string> Field(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static string SqlString(string value)
        {
            // Single quotes are doubled and the N prefix keeps Unicode, e.g. a'b becomes N'a''b'.
            // Null becomes the bare keyword NULL.
            return value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
        }

        private static string SqlDate(DateTime value)
        {
            // Style 126 is the ISO 8601 layout, so parsing does not depend on the server's
            // language or date format. Milliseconds are kept and any smaller fraction is dropped.
            return $"CONVERT(DATETIME2, '{value:yyyy-MM-ddTHH:mm:ss.fff}', 126)";
        }

        private static string SqlDate(DateTime? value)
        {
            return value == null ? "NULL" : SqlDate(value.Value);
        }

        private static string SqlDecimal(decimal value)
        {
            // Trailing zeros are dropped and more than four decimals are rounded: 12.50 gives
            // 12.5, 1.23456 gives 1.2346, 0 gives 0. The invariant culture always uses a dot as
            // the separator.
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        private static string SqlDecimal(decimal? value)
        {
            return value == null ? "NULL" : SqlDecimal(value.Value);
        }

        private static string SqlNumber(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string SqlNumber(long? value)
        {
            return value == null ? "NULL" : SqlNumber(value.Value);
        }

        private static string SqlBool(bool value)
        {
            return value ? "1" : "0";
        }

        private static string SqlGuid(Guid? value)
        {
            // The GUID is written in hyphenated D form as a quoted string, which SQL Server
            // converts when comparing or inserting.
            return value == null ? "NULL" : $"'{value.Value:D}'";
        }

        private static string SanitizeComment(string value)
        {
            // Blank text becomes "--". Carriage returns and line feeds become spaces and the ends
            // are trimmed.
            return string.IsNullOrWhiteSpace(value) ? "--" : value.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Best-effort cleanup: any exception is ignored so it cannot replace the write error
        /// already captured by the caller.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
