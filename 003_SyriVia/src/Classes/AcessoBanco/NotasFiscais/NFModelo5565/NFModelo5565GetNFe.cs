/*
 * Reads NFe/NFC-e notes and their fiscal events (cancellations, number voids, correction letters)
 * from SQL Server through one shared Connection, and both lists pending work and reserves it for a
 * worker. Reservations set processing flags inside a transaction and return the reserved rows,
 * through stored procedures for company batches or through inline SQL for one exact entity. A
 * reservation older than 15 minutes can be taken again. Shared helpers set a per-call command
 * timeout, restore it afterwards and turn a failed ErrorComando into an exception. The later
 * methods map the rows of a note's child tables into data objects for building and printing the
 * document, and return null when no row comes back.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Each instance owns one Connection, and every method reconfigures the same ComandoSQL (text,
    /// type, parameters, timeout) before running it. Calls on one instance must therefore run one
    /// after another: two overlapping calls would overwrite each other's command settings.
    /// </summary>
    public class NFModelo5565GetNFe
    {
        /// <summary>
        /// SQL fragments that open and close a transaction. With XACT_ABORT ON, a runtime error
        /// inside the batch rolls back the whole transaction instead of leaving it open with part
        /// of the work done.
        /// </summary>
        private const string ClaimTransactionBeginSql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            ";

        private const string ClaimTransactionCommitSql = @"
            COMMIT TRANSACTION;
            ";

        /// <summary>
        /// The one connection every method uses. Its ComandoSQL keeps whatever type, text,
        /// parameters and timeout the previous call left, which is why several helpers save those
        /// values first and put them back in finally blocks.
        /// </summary>
        Connection cn;

        /// <summary>
        /// Timeout in seconds that ExecutarComTimeoutConsole applies to console listings and
        /// reservations. The web-service queue helper uses its own 15-second value instead.
        /// </summary>
        private const int TimeoutConsultaConsoleSegundos = 30;

        public NFModelo5565GetNFe()
        {
            // The connection is created once per instance and never replaced, so all calls on this
            // object share one command.
            cn = new Connection();
        }

        /// <summary>
        /// Maps the stored company-type value to 'F' or 'J', defaulting to 'J'. Only the first
        /// character counts, after trimming and upper-casing. For example, " fisica " gives 'F' and
        /// "x" gives 'J'. Null, DBNull, empty and all-space values also give 'J', so
        /// GrupoAutorizacao rows always get one of the two letters.
        /// </summary>
        private static char NormalizarTipoEmpresa(object tipoEmpresa)
        {
            if (tipoEmpresa == null || tipoEmpresa == DBNull.Value)
            {
                return 'J';
            }
            // Trimming before the emptiness test makes a value of only spaces take the same
            // default as an empty one.
            var valor = tipoEmpresa.ToString().Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(valor)) return 'J';
            return valor[0] == 'F' ? 'F' : 'J';
        }

        /// <summary>
        /// Returns every unsent, error-free, non-deleted note with its emitter and its company's
        /// certificate, oldest DataCadastro first, and marks that set with EmTransmissao = 1. Both
        /// joins are inner, so a note without an emitter row, or whose company has no certificate
        /// row, is neither returned nor marked. The UPDATE repeats the SELECT's filter in its own
        /// subquery instead of reusing the selected IDs.
        /// </summary>
        public DataTable CacheSelectByData()
        {
            // Seleção e marcação de EmTransmissao acontecem na mesma transação.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.GUID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.Numero,
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, cc.Validade as CertificadoVencimento,
                    n.DataCadastro
                    FROM NFModelo5565 n WITH (NOLOCK) 
                    INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    INNER JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 0 AND n.ComErro = 0 AND ISNULL(n.Excluido, 0) = 0
                    ORDER BY n.DataCadastro

                    UPDATE NFModelo5565
                    SET EmTransmissao = 1
                    WHERE NotaFiscalID IN (
                        SELECT n.NotaFiscalID
                        FROM NFModelo5565 n WITH (NOLOCK)
                        INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                        INNER JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                        WHERE n.Enviada = 0 AND n.ComErro = 0 AND ISNULL(n.Excluido, 0) = 0
                    )
                
            COMMIT TRANSACTION;
            ";

            // The SQL has no parameters, so only the type and text are set before execution.
            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = sql;
            // Runs under the 30-second console timeout. On failure it throws DataException, so the
            // caller gets either a table or an exception, never null.
            return ExecutarConsultaConsoleObrigatoria("consultar pendências de envio NFe/NFC-e");
        }

        /// <summary>
        /// Lista as empresas com notas de NFe ou NFC-e pendentes de envio.
        /// Nada é reservado aqui.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesEnvio()
        {
            // "Todas" is one of the range names NormalizarFaixa accepts. The using block disposes
            // the procedure's table as soon as LerEmpresas has copied the IDs into a list, so only
            // the list leaves the method.
            using (DataTable empresas = ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesEnvio", "Todas"))
            {
                return LerEmpresas(empresas);
            }
        }

        /// <summary>
        /// Lista as empresas com notas de NFe ou NFC-e pendentes de cancelamento.
        /// Nada é reservado aqui.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesCancelamento()
        {
            // Same pattern as the send listing, against the cancellation procedure. The table is
            // disposed once the IDs are extracted.
            using (DataTable empresas = ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesCancelamento", "Todas"))
            {
                return LerEmpresas(empresas);
            }
        }

        /// <summary>
        /// Turns the EmpresaID column into a list of distinct positive IDs. A value that does not
        /// parse becomes 0 and is then dropped along with any non-positive value. For example, rows
        /// "7", "7", "abc", "-3" and "12" give 7 and 12. An empty table gives an empty list.
        /// </summary>
        private static List<int> LerEmpresas(DataTable empresas)
        {
            return empresas.Rows.Cast<DataRow>()
                .Select(linha =>
                {
                    int empresaID;
                    // The null-conditional guards a null reference. A DBNull value turns into an
                    // empty string, which fails TryParse and so also falls to 0.
                    if (!int.TryParse(linha["EmpresaID"]?.ToString(), out empresaID))
                    {
                        return 0;
                    }
                    return empresaID;
                })
                .Where(empresaID => empresaID > 0)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Empresas com pendências de envio, pela faixa informada.
        /// Nada é reservado aqui.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesEnvio()
        {
            // No-argument form that asks the send procedure for the "Todas" range.
            return CacheSelectEmpresasPendentesEnvio("Todas");
        }

        /// <summary>
        /// This wrapper and the "MaiorQue20" wrapper below pass fixed range names that
        /// NormalizarFaixa returns unchanged, so they can never throw the invalid-range exception.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesEnvioAte20()
        {
            return CacheSelectEmpresasPendentesEnvio("Ate20");
        }

        public DataTable CacheSelectEmpresasPendentesEnvioMaiorQue20()
        {
            return CacheSelectEmpresasPendentesEnvio("Maior20");
        }

        /// <summary>
        /// Any caller-supplied range goes through NormalizarFaixa inside
        /// ExecutarConsultaEmpresasPendentes. An unknown name throws ArgumentException before the
        /// database is contacted.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesEnvio(string faixa)
        {
            return ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesEnvio",
                faixa);
        }

        /// <summary>
        /// Reserva pendências fiscais de envio de uma empresa pela procedure
        /// e devolve os documentos reservados.
        /// </summary>
        public DataTable CacheClaimPendenciasSelectByEmpresa(int empresaId, int take)
        {
            // Cleared first because the command is shared, and a previous call can leave
            // parameters that would otherwise be sent with this procedure.
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            cn.ComandoSQL.CommandText = "up_selNFModelo5565_ClaimPendenciasPorEmpresa";
            // empresaId and take are passed exactly as given. No range check or 500 cap applies
            // here, unlike ExecutarManutencaoFiscal and the web-service claims.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Take", take));

            // The lambda runs while the temporary 30-second timeout is in place. A failed result
            // disposes any partial table before throwing, so no DataTable is left undisposed on
            // the error path.
            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    // The database's own message is used when it has one. The fixed text only
                    // covers a failure that came back without a message.
                    throw new DataException(string.IsNullOrWhiteSpace(error.Mensagem)
                        ? "Falha técnica ao reservar pendências de envio NFe/NFC-e pela procedure up_selNFModelo5565_ClaimPendenciasPorEmpresa."
                        : error.Mensagem);
                }

                return tabela;
            });
        }

        /// <summary>
        /// Manutenção fiscal: reabre notas presas, limitada a até 500 por execução.
        /// </summary>
        public DataTable ManutencaoReabrirNotasPresas(int take = 500)
        {
            // false: the reopen procedure receives only @Take, with no @CadastroID.
            return ExecutarManutencaoFiscal(
                "up_selNFModelo5565_ReabrirNotasPresas", take, false);
        }

        /// <summary>
        /// Manutenção fiscal: marca pendências de empresas sem certificado,
        /// limitada a até 500 por execução.
        /// </summary>
        public DataTable ManutencaoMarcarPendenciasSemCertificado(int take = 500)
        {
            // true: this procedure also receives @CadastroID, taken from Utils.SyncUserIDSistema.
            return ExecutarManutencaoFiscal(
                "up_selNFModelo5565_MarcarPendenciasSemCertificado", take, true);
        }

        private DataTable ExecutarManutencaoFiscal(string procedure, int take, bool incluirCadastroID)
        {
            // Any value outside 1 to 500 becomes 500. For example, take 0 gives 500, take 600
            // gives 500 and take 120 stays 120. A caller can therefore never ask for more than 500
            // rows or pass a non-positive count.
            var takeValido = (take > 0 && take <= 500) ? take : 500;
            // Saved before any change, so the finally block can restore whatever the previous call
            // configured, even if the procedure throws.
            var antigoCommandType = cn.ComandoSQL.CommandType;
            var antigoCommandText = cn.ComandoSQL.CommandText;
            try
            {
                cn.ComandoSQL.Parameters.Clear();
                cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
                cn.ComandoSQL.CommandText = procedure;
                cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Take", takeValido));
                // Only the certificate-marking procedure gets this extra parameter. Passing it to
                // a procedure that does not declare it would make the call fail.
                if (incluirCadastroID)
                {
                    cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", Utils.SyncUserIDSistema));
                }
                return ExecutarComTimeoutConsole(() =>
                {
                    ErrorComando error = new ErrorComando();
                    var tabela = cn.ExecutaSelect(ref error);
                    if (!error.Success || tabela == null)
                    {
                        tabela?.Dispose();
                        // Goes through CreateMaintenanceException instead of building a plain
                        // DataException, so a SQL error code returned in ErrorComando stays in
                        // Exception.Data for the caller.
                        throw CreateMaintenanceException(error,
                            $"Falha técnica na manutenção fiscal NFe/NFC-e pela procedure {procedure}.");
                    }
                    return tabela;
                });
            }
            finally
            {
                // Runs on success and on failure. The parameters are emptied and the saved type
                // and text restored. The timeout is restored separately, by the finally block
                // inside ExecutarComTimeoutConsole.
                cn.ComandoSQL.Parameters.Clear();
                cn.ComandoSQL.CommandType = antigoCommandType;
                cn.ComandoSQL.CommandText = antigoCommandText;
            }
        }

        /// <summary>
        /// Monta a exceção da manutenção fiscal a partir do retorno, guardando
        /// o código de erro SQL quando houver.
        /// </summary>
        private static DataException CreateMaintenanceException(ErrorComando retorno, string fallbackMessage)
        {
            // retorno may be null. The null-conditional test then counts as blank, and the
            // fallback message is used.
            var exception = new DataException(
                string.IsNullOrWhiteSpace(retorno?.Mensagem) ? fallbackMessage : retorno.Mensagem);

            if (retorno != null)
            {
                // The "CodigoErroSql" key is added only when the return carried a code. A reader
                // of Exception.Data has to check that the key exists before unboxing it.
                if (retorno.CodigoErroSql != null)
                {
                    exception.Data["CodigoErroSql"] = retorno.CodigoErroSql.Value;
                }
            }

            return exception;
        }

        /// <summary>
        /// No-argument form that queries cancellations over the "Todas" range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCancelamento()
        {
            return CacheSelectEmpresasPendentesCancelamento("Todas");
        }

        /// <summary>
        /// Reserva uma nota exata para envio. Exige Enviada = 0, ComErro = 0,
        /// emitente, destinatário, itens, totais e certificado da empresa.
        /// </summary>
        public DataTable CacheClaimPendenciaSelectByNota(int? empresaId, long notaFiscalId)
        {
            // The CTE locks the target note with UPDLOCK/ROWLOCK and, through READPAST, skips it
            // if another session already holds it. A concurrent request for the same note gets an
            // empty table instead of waiting. A note qualifies if it is unsent, error-free, not
            // deleted, has emitter, recipient, items and totals rows and a certificate, and is
            // either free or was started more than 15 minutes ago. For example, a note started at
            // 10:00 and requested again at 10:16 gives a cutoff of 10:01, and 10:00 is earlier, so
            // the note is taken again. OUTER APPLY adds the newest active attempt with the same
            // environment and model, or nulls if there is none.
            return ExecutarClaimPontual(empresaId, notaFiscalId, @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;
                ;WITH alvo AS
                (
                    SELECT n.NotaFiscalID
                      FROM dbo.NFModelo5565 n WITH (READPAST, UPDLOCK, ROWLOCK)
                     WHERE n.NotaFiscalID = @EntityID
                       AND (@EmpresaID IS NULL OR n.EmpresaID = @EmpresaID)
                       AND ISNULL(n.Excluido, 0) = 0
                       AND n.Enviada = 0 AND n.ComErro = 0
                       AND EXISTS (SELECT 1 FROM dbo.NFModelo5565_Emitente AS e WHERE e.NotaFiscalID = n.NotaFiscalID)
                       AND EXISTS (SELECT 1 FROM dbo.NFModelo5565_Destinatario AS d WHERE d.NotaFiscalID = n.NotaFiscalID)
                       AND EXISTS (SELECT 1 FROM dbo.NFModelo5565_Itens AS i WHERE i.NotaFiscalID = n.NotaFiscalID)
                       AND EXISTS (SELECT 1 FROM dbo.NFModelo5565_Totais AS t WHERE t.NotaFiscalID = n.NotaFiscalID)
                       AND EXISTS (SELECT 1 FROM dbo.ConfiguracoesCertificado AS cc WHERE cc.EmpresaID = n.EmpresaID)
                       AND ((ISNULL(n.EmProcessamento, 0) = 0 AND ISNULL(n.EmTransmissao, 0) = 0)
                            OR n.DataProcessamentoInicio IS NULL
                            OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE()))
                )
                UPDATE n
                   SET EmTransmissao = 1, EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(), DataProcessamentoFim = NULL
                  OUTPUT inserted.NotaFiscalID, inserted.GUID, inserted.EmpresaID,
                         inserted.TipoAmbiente, e.Razao AS Emitente,
                         e.CNPJCPF AS EmitenteCNPJ, e.UF AS EmitenteUF,
                         e.Codigo_Mun AS EmitenteCodMunicipio, inserted.Serie,
                         inserted.Numero, inserted.Modelo, cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                         cc.Validade AS CertificadoVencimento, inserted.DataCadastro,
                         tentativa.ID AS TentativaEnvioID, tentativa.Chave AS TentativaEnvioChave,
                         tentativa.DigestValue AS TentativaEnvioDigestValue,
                         tentativa.NumeroLote AS TentativaEnvioNumeroLote,
                         tentativa.ArquivoXml AS TentativaEnvioArquivoXml,
                         tentativa.CaminhoXmlRelativo AS TentativaEnvioCaminhoXmlRelativo,
                         tentativa.DataCriacao AS TentativaEnvioDataCriacao,
                         tentativa.Status AS TentativaEnvioStatus
                  FROM dbo.NFModelo5565 n
                  INNER JOIN alvo ON alvo.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo5565_Emitente e WITH (READPAST) ON e.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST) ON cc.EmpresaID = n.EmpresaID
                  OUTER APPLY
                  (
                      SELECT TOP 1 t.ID, t.Chave, t.DigestValue, t.NumeroLote,
                             t.ArquivoXml, t.CaminhoXmlRelativo, t.DataCriacao, t.Status
                        FROM dbo.NFModelo5565_TentativaEnvio t WITH (NOLOCK)
                       WHERE t.NotaFiscalID = n.NotaFiscalID
                         AND t.TipoAmbiente = n.TipoAmbiente
                         AND t.Modelo = n.Modelo AND t.Ativa = 1
                       ORDER BY t.ID DESC
                  ) tentativa;
            COMMIT TRANSACTION;
            ",
                "Falha técnica ao reservar a NFe/NFC-e exata para envio.");
        }

        /// <summary>
        /// Cancellation listing restricted to the "Ate20" range name.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCancelamentoAte20()
        {
            return CacheSelectEmpresasPendentesCancelamento("Ate20");
        }

        /// <summary>
        /// Cancellation listing with the "Maior20" range name.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCancelamentoMaiorQue20()
        {
            return CacheSelectEmpresasPendentesCancelamento("Maior20");
        }

        /// <summary>
        /// Cancellation counterpart of the send range query. The range is validated and given its
        /// canonical spelling before the procedure runs.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCancelamento(string faixa)
        {
            return ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesCancelamento",
                faixa);
        }

        /// <summary>
        /// Void listing for the "Ate20" range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesInutilizacaoAte20()
        {
            return CacheSelectEmpresasPendentesInutilizacao("Ate20");
        }

        /// <summary>
        /// Void listing for the "Maior20" range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesInutilizacaoMaiorQue20()
        {
            return CacheSelectEmpresasPendentesInutilizacao("Maior20");
        }

        /// <summary>
        /// The default "Todas" makes a call without arguments behave like the no-argument send and
        /// cancellation wrappers.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesInutilizacao(string faixa = "Todas")
        {
            return ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesInutilizacao",
                faixa);
        }

        /// <summary>
        /// Correction-letter listing for the "Ate20" range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCartaCorrecaoAte20()
        {
            return CacheSelectEmpresasPendentesCartaCorrecao("Ate20");
        }

        /// <summary>
        /// Correction-letter listing for the "Maior20" range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCartaCorrecaoMaiorQue20()
        {
            return CacheSelectEmpresasPendentesCartaCorrecao("Maior20");
        }

        /// <summary>
        /// Same shape as the void listing, against the correction-letter procedure, with "Todas" as
        /// the default range.
        /// </summary>
        public DataTable CacheSelectEmpresasPendentesCartaCorrecao(string faixa = "Todas")
        {
            return ExecutarConsultaEmpresasPendentes("up_selNFModelo5565_EmpresasPendentesCartaCorrecao",
                faixa);
        }

        /// <summary>
        /// Reserva as inutilizações pendentes de uma empresa pela procedure
        /// e devolve os registros reservados.
        /// </summary>
        public DataTable CacheClaimInutilizacoesSelectByEmpresa(int empresaId, int take)
        {
            // Uses ExecutarClaimEventoFiscal, like the correction-letter batch claim. Only the
            // procedure name differs, and take is passed through uncapped.
            return ExecutarClaimEventoFiscal(
                "up_selNFModelo5565_ClaimInutilizacoesPorEmpresa", empresaId, take);
        }

        /// <summary>
        /// Reserva uma inutilização exata pelo seu ID.
        /// </summary>
        public DataTable CacheClaimInutilizacaoSelectById(int? empresaId, long inutilizacaoId)
        {
            // Same locking scheme as the note claim, applied to the void table. The row must be
            // unsent and error-free, and either not in processing, with no start time, or started
            // more than 15 minutes ago. Only EmProcessamento is tested and set here: there is no
            // EmTransmissao and no Excluido test. The inner join to the certificate with READPAST
            // returns nothing when the company has no certificate or its row is locked. CNPJ and
            // UF come from the void row itself and are aliased to the emitter column names.
            return ExecutarClaimPontual(empresaId, inutilizacaoId, @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;
                ;WITH alvo AS
                (
                    SELECT n.ID
                      FROM dbo.NFModelo5565_Inutilizacao n WITH (READPAST, UPDLOCK, ROWLOCK)
                     WHERE n.ID = @EntityID
                       AND (@EmpresaID IS NULL OR n.EmpresaID = @EmpresaID)
                       AND n.Enviada = 0 AND n.ComErro = 0
                       AND (ISNULL(n.EmProcessamento, 0) = 0
                            OR n.DataProcessamentoInicio IS NULL
                            OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE()))
                )
                UPDATE n
                   SET EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(), DataProcessamentoFim = NULL
                  OUTPUT inserted.ID, inserted.GUID, inserted.EmpresaID,
                         inserted.TipoAmbiente, inserted.Modelo, inserted.Serie,
                         inserted.NumeroInicial, inserted.NumeroFinal, inserted.Motivo,
                         inserted.CNPJ AS EmitenteCNPJ, inserted.UF AS EmitenteUF,
                         cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, cc.Validade AS CertificadoVencimento,
                         inserted.CadastroID, inserted.DataCadastro
                  FROM dbo.NFModelo5565_Inutilizacao n
                  INNER JOIN alvo ON alvo.ID = n.ID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST)
                          ON cc.EmpresaID = n.EmpresaID;
            COMMIT TRANSACTION;
            ",
                "Falha técnica ao reservar a inutilização exata.");
        }

        /// <summary>
        /// Reserva todas as cartas de correção pendentes de uma empresa. Endereço
        /// e protocolo do envio da NF são carregados no mesmo shape do produto.
        /// </summary>
        public DataTable CacheClaimCartasCorrecaoSelectByEmpresa(int empresaId, int take)
        {
            // Same helper as the batch void claim, pointed at the correction-letter procedure.
            return ExecutarClaimEventoFiscal(
                "up_selNFModelo5565_ClaimCartasCorrecaoPorEmpresa", empresaId, take);
        }

        /// <summary>
        /// Reserva uma carta de correção exata pelo seu ID.
        /// </summary>
        public DataTable CacheClaimCartaCorrecaoSelectById(int empresaId, long cartaCorrecaoId)
        {
            // empresaId is a non-nullable int here, and the SQL compares EmpresaID directly
            // without the "IS NULL OR" escape, so a specific company is always required.
            // ExecutarClaimPontual still rejects 0 or less. Letters use the Erro column where
            // notes and voids use ComErro. The LEFT JOIN to the note's send record lets a letter
            // be reserved even when no send row exists, with NumeroProtocolo returned as an empty
            // string.
            return ExecutarClaimPontual(empresaId, cartaCorrecaoId, @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;
                ;WITH alvo AS
                (
                    SELECT n.ID
                      FROM dbo.NFModelo5565_CartaCorrecao n WITH (READPAST, UPDLOCK, ROWLOCK)
                     WHERE n.ID = @EntityID AND n.EmpresaID = @EmpresaID
                       AND n.Enviada = 0 AND n.Erro = 0
                       AND (ISNULL(n.EmProcessamento, 0) = 0
                            OR n.DataProcessamentoInicio IS NULL
                            OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE()))
                )
                UPDATE n
                   SET EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(), DataProcessamentoFim = NULL
                  OUTPUT inserted.ID, inserted.GUID, inserted.NotaFiscalID, inserted.EmpresaID,
                         inserted.TipoAmbiente, inserted.Modelo, inserted.Serie, inserted.Numero,
                         inserted.Correcao, inserted.CNPJ AS EmitenteCNPJ, inserted.UF AS EmitenteUF,
                         cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint,
                         cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                         inserted.SequenciaEvento, inserted.Chave,
                         ISNULL(env.NumeroProtocolo, '') AS NumeroProtocolo,
                         inserted.CadastroID, inserted.DataCadastro
                  FROM dbo.NFModelo5565_CartaCorrecao n
                  INNER JOIN alvo ON alvo.ID = n.ID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST) ON cc.EmpresaID = n.EmpresaID
                  LEFT JOIN dbo.NFModelo5565_Envio env ON env.NotaFiscalID = n.NotaFiscalID;
            COMMIT TRANSACTION;
            ",
                "Falha técnica ao reservar a carta de correção exata.");
        }

        private DataTable ExecutarClaimEventoFiscal(string procedure, int empresaId, int take)
        {
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            cn.ComandoSQL.CommandText = procedure;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Take", take));

            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    // The fallback names the procedure, so a failure without a database message
                    // still shows which claim failed.
                    throw new DataException(string.IsNullOrWhiteSpace(error.Mensagem)
                        ? $"Falha ao reservar eventos fiscais pela procedure {procedure}."
                        : error.Mensagem);
                }

                return tabela;
            });
        }

        /// <summary>
        /// Executa uma procedure de consulta de empresas pendentes (sem
        /// reserva), com o timeout de console e restaurando-o depois.
        /// </summary>
        private DataTable ExecutarConsultaEmpresasPendentes(string procedure, string faixa)
        {
            // Clears old parameters, then adds @Faixa with the normalized range. An invalid range
            // throws from NormalizarFaixa at this point, after the type and text are set but
            // before any execution.
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            cn.ComandoSQL.CommandText = procedure;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Faixa", NormalizarFaixa(faixa)));

            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    // The condition is written the other way round from the claim helpers, with
                    // the same outcome: the database message when present, otherwise a text naming
                    // the procedure.
                    throw new DataException(!string.IsNullOrWhiteSpace(error.Mensagem)
                        ? error.Mensagem
                        : $"Falha ao consultar empresas pendentes pela procedure {procedure}.");
                }

                return tabela;
            });
        }

        /// <summary>
        /// Batch cancellation claim written out in full rather than through
        /// ExecutarClaimEventoFiscal. The parameters and error handling are the same; only the
        /// fallback text differs.
        /// </summary>
        public DataTable CacheClaimCancelamentosSelectByEmpresa(int empresaId, int take)
        {
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            cn.ComandoSQL.CommandText = "up_selNFModelo5565_ClaimCancelamentosPorEmpresa";
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Take", take));

            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(error.Mensagem)
                        ? "Falha técnica ao reservar cancelamentos NFe/NFC-e pela procedure up_selNFModelo5565_ClaimCancelamentosPorEmpresa."
                        : error.Mensagem);
                }

                return tabela;
            });
        }

        /// <summary>
        /// Reserva e carrega uma única NFe/NFC-e pendente de cancelamento.
        /// Exige Enviada = 1, Cancelar = 1, Cancelado = 0 e envio não cancelado.
        /// Retorna DataTable vazio quando a nota não pertence ao escopo,
        /// não é cancelável ou já está reservada.
        /// </summary>
        public DataTable CacheClaimCancelamentoSelectByNota(int? empresaId, long notaFiscalId)
        {
            // Qualifies a note that is sent, flagged to cancel, not yet cancelled, not deleted,
            // and whose send record has Cancelada = 'N'. The note must also be free or started
            // more than 15 minutes ago. The send record, emitter and certificate are all
            // inner-joined with READPAST, so a missing or locked child row gives an empty table,
            // not an error. Both EmTransmissao and EmProcessamento are set, so a send claim on the
            // same note cannot take it meanwhile. The returned CadastroID uses CanceladoID, or
            // CadastroID when that is null.
            return ExecutarClaimPontual(empresaId, notaFiscalId, @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;
                ;WITH alvo AS
                (
                    SELECT n.NotaFiscalID
                      FROM dbo.NFModelo5565 n WITH (READPAST, UPDLOCK, ROWLOCK)
                      INNER JOIN dbo.NFModelo5565_Envio env WITH (READPAST)
                              ON env.NotaFiscalID = n.NotaFiscalID
                     WHERE n.NotaFiscalID = @EntityID
                       AND (@EmpresaID IS NULL OR n.EmpresaID = @EmpresaID)
                       AND ISNULL(n.Excluido, 0) = 0
                       AND n.Enviada = 1 AND n.Cancelar = 1 AND n.Cancelado = 0
                       AND env.Cancelada = 'N'
                       AND ((ISNULL(n.EmProcessamento, 0) = 0 AND ISNULL(n.EmTransmissao, 0) = 0)
                            OR n.DataProcessamentoInicio IS NULL
                            OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE()))
                )
                UPDATE n
                   SET EmTransmissao = 1, EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(), DataProcessamentoFim = NULL
                  OUTPUT inserted.NotaFiscalID, inserted.GUID, inserted.EmpresaID,
                         inserted.TipoAmbiente, inserted.Modelo, e.Razao AS Emitente,
                         e.CNPJCPF AS EmitenteCNPJ, e.UF AS EmitenteUF,
                         e.Codigo_Mun AS EmitenteCodMunicipio, inserted.Serie,
                         inserted.Numero, env.Chave, env.NumeroProtocolo,
                         inserted.MotivoCancelamento, cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                         ISNULL(inserted.CanceladoID, inserted.CadastroID) AS CadastroID,
                         inserted.DataCadastro
                  FROM dbo.NFModelo5565 n
                  INNER JOIN alvo ON alvo.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo5565_Emitente e WITH (READPAST) ON e.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo5565_Envio env WITH (READPAST) ON env.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST) ON cc.EmpresaID = n.EmpresaID;
            COMMIT TRANSACTION;
            ",
                "Falha técnica ao reservar a NFe/NFC-e exata para cancelamento.");
        }

        private DataTable ExecutarClaimPontual(int? empresaId, long entityId, string sql,
            string mensagemFalha)
        {
            if (empresaId.HasValue && empresaId.Value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(empresaId));
            }
            if (entityId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(entityId));
            }

            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = sql;
            // The SQL types are set explicitly because a DBNull value gives SqlParameter nothing
            // to infer a type from. Int and BigInt match the int and long inputs.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter(
                "@EmpresaID", SqlDbType.Int)
            { Value = empresaId.HasValue ? (object)empresaId.Value : DBNull.Value });
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter(
                "@EntityID", SqlDbType.BigInt) { Value = entityId });

            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                // Cleared straight after the read and before the error check, so the success path
                // and the throwing path both leave the shared command with no parameters.
                cn.ComandoSQL.Parameters.Clear();
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(error.Mensagem)
                        ? mensagemFalha
                        : error.Mensagem);
                }

                return tabela;
            });
        }

        /// <summary>
        /// Applies the 30-second timeout only while the delegate runs. The previous value is
        /// restored in finally, including when the delegate throws. The command's text, type and
        /// parameters are left as the caller set them.
        /// </summary>
        private DataTable ExecutarComTimeoutConsole(Func<DataTable> executar)
        {
            var timeoutOriginal = cn.ComandoSQL.CommandTimeout;
            try
            {
                cn.ComandoSQL.CommandTimeout = TimeoutConsultaConsoleSegundos;
                return executar();
            }
            finally
            {
                cn.ComandoSQL.CommandTimeout = timeoutOriginal;
            }
        }

        /// <summary>
        /// Executa a consulta de console já montada no comando, com o timeout de
        /// console, e em falha lança uma exceção com a mensagem do banco ou com a
        /// operação informada.
        /// </summary>
        private DataTable ExecutarConsultaConsoleObrigatoria(string operacao)
        {
            // Expects the caller to have placed the SQL on the command already. It adds no
            // parameters and does not touch the command type.
            return ExecutarComTimeoutConsole(() =>
            {
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    tabela?.Dispose();
                    throw new DataException(!string.IsNullOrWhiteSpace(error.Mensagem)
                        ? error.Mensagem
                        : $"Falha técnica ao {operacao}.");
                }

                return tabela;
            });
        }

        /// <summary>
        /// Accepts the known range names in any letter case and returns their canonical spelling.
        /// "MaiorQue20" is folded into "Maior20", matching the public wrapper names. For example,
        /// "ate20" returns "Ate20", "MAIORQUE20" returns "Maior20", and null or "Top5" throws
        /// ArgumentException with the value in the message. string.Equals with a null first
        /// argument returns false, which is why null reaches the throw.
        /// </summary>
        private static string NormalizarFaixa(string faixa)
        {
            if (string.Equals(faixa, "Todas", StringComparison.OrdinalIgnoreCase))
            {
                return "Todas";
            }
            if (string.Equals(faixa, "Ate20", StringComparison.OrdinalIgnoreCase))
            {
                return "Ate20";
            }
            if (string.Equals(faixa, "Maior20", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(faixa, "MaiorQue20", StringComparison.OrdinalIgnoreCase))
            {
                return "Maior20";
            }
            if (string.Equals(faixa, "Menor20", StringComparison.OrdinalIgnoreCase))
            {
                return "Menor20";
            }
            if (string.Equals(faixa, "De20A50", StringComparison.OrdinalIgnoreCase))
            {
                return "De20A50";
            }
            if (string.Equals(faixa, "De51A100", StringComparison.OrdinalIgnoreCase))
            {
                return "De51A100";
            }
            if (string.Equals(faixa, "De101A500", StringComparison.OrdinalIgnoreCase))
            {
                return "De101A500";
            }
            if (string.Equals(faixa, "De501A1000", StringComparison.OrdinalIgnoreCase))
            {
                return "De501A1000";
            }
            if (string.Equals(faixa, "Maior1000", StringComparison.OrdinalIgnoreCase))
            {
                return "Maior1000";
            }
            throw new ArgumentException($"Faixa de pendência NFe inválida: '{faixa}'.", nameof(faixa));
        }

        /// <summary>
        /// Reserva a fila de envio da empresa autenticada no serviço web.
        /// </summary>
        public DataTable CacheClaimPendenciasWebServiceSelectByEmpresa(
            int empresaId, int take = 500)
        {
            // take defaults to 500 but is not capped. A larger value is passed to the procedure
            // unchanged.
            return ExecutarClaimWebService(
                "up_selNFModelo5565_WebServiceClaimPendenciasPorEmpresa", empresaId, take,
                "Falha ao reservar pendencias NFe/NFC-e da empresa autenticada.");
        }

        /// <summary>
        /// Reserva a fila de cancelamento da empresa autenticada no serviço web.
        /// </summary>
        public DataTable CacheClaimCancelamentosWebServiceSelectByEmpresa(
            int empresaId, int take = 500)
        {
            // Cancellation queue for the web service, with the same validation and execution path
            // as the send queue above.
            return ExecutarClaimWebService(
                "up_selNFModelo5565_WebServiceClaimCancelamentosPorEmpresa", empresaId, take,
                "Falha ao reservar cancelamentos NFe/NFC-e da empresa autenticada.");
        }

        /// <summary>
        /// Checks only empresaId, throwing ArgumentOutOfRangeException for 0 or less, and passes
        /// take unchecked. The procedure name doubles as the operation label, so a
        /// FilaFiscalConsultaException names the queue being reserved.
        /// </summary>
        private DataTable ExecutarClaimWebService(
            string procedure, int empresaId, int take, string mensagemFalha)
        {
            if (empresaId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(empresaId));
            }
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            cn.ComandoSQL.CommandText = procedure;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Take", take));
            return ExecutarConsultaFilaWebService(empresaId, procedure, mensagemFalha);
        }

        /// <summary>
        /// Executa a consulta de fila do serviço web com timeout de 15s; em falha
        /// lança exceção com empresa, operação e tempo decorrido.
        /// </summary>
        private DataTable ExecutarConsultaFilaWebService(int empresaId, string operacao,
            string mensagemFalha)
        {
            // Runs whatever the caller already placed on the command, using its own 15-second
            // timeout instead of the console constant. A Stopwatch started just before the read
            // measures the elapsed time. On failure the partial table is disposed, and
            // FilaFiscalConsultaException carries the company, the operation label, the elapsed
            // time and the most specific message available.
            var timeoutOriginal = cn.ComandoSQL.CommandTimeout;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // 15 seconds applies only to this read. The finally block puts back the timeout
                // that was there before.
                cn.ComandoSQL.CommandTimeout = 15;
                ErrorComando error = new ErrorComando();
                var tabela = cn.ExecutaSelect(ref error);
                if (!error.Success || tabela == null)
                {
                    var detalhe = string.IsNullOrWhiteSpace(error.Mensagem) ? mensagemFalha : error.Mensagem;
                    tabela?.Dispose();
                    // timer.Elapsed is read when the failure is detected, so it covers the whole
                    // wait on the database, including a wait that ended by timeout.
                    throw new FilaFiscalConsultaException(empresaId, operacao, timer.Elapsed, detalhe);
                }
                return tabela;
            }
            finally
            {
                // Limpa os parâmetros para não vazarem para a próxima consulta.
                cn.ComandoSQL.Parameters.Clear();
                // Restored last, on both the return and the throw path.
                cn.ComandoSQL.CommandTimeout = timeoutOriginal;
            }
        }

        /// <summary>
        /// Carrega uma única NFe/NFC-e já reservada para cancelamento pelo
        /// serviço web.
        /// </summary>
        public DataTable CacheCancelamentoWebServiceSelectByNota(int empresaId, long notaFiscalId)
        {
            // Reads, without reserving or locking, a note this company already reserved for
            // cancellation: both EmProcessamento and EmTransmissao must be 1. The note only
            // matches when the company has no ConfiguracoesCertificado row. Certificado is
            // returned as a typed NULL, so the columns match the console cancellation rows. No
            // timeout is set here, so the command runs with whatever timeout it already has.
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = @"
                SELECT n.NotaFiscalID, n.EmpresaID, n.TipoAmbiente, n.Modelo,
                       e.Razao AS Emitente, e.CNPJCPF AS EmitenteCNPJ,
                       e.UF AS EmitenteUF, e.Codigo_Mun AS EmitenteCodMunicipio,
                       n.Serie, n.Numero, env.Chave, env.NumeroProtocolo,
                       n.MotivoCancelamento, CAST(NULL AS nvarchar(4000)) AS Certificado,
                       ISNULL(n.CanceladoID, n.CadastroID) AS CadastroID, n.DataCadastro
                  FROM NFModelo5565 AS n
                  INNER JOIN NFModelo5565_Emitente AS e ON e.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN NFModelo5565_Envio AS env ON env.NotaFiscalID = n.NotaFiscalID
                 WHERE n.EmpresaID = @EmpresaID
                   AND n.NotaFiscalID = @NotaFiscalID
                   AND n.Enviada = 1
                   AND n.Cancelar = 1
                   AND n.Cancelado = 0
                   AND ISNULL(n.Excluido, 0) = 0
                   AND env.Cancelada = 'N'
                   AND n.EmProcessamento = 1
                   AND n.EmTransmissao = 1
                   AND NOT EXISTS
                       (SELECT 1 FROM ConfiguracoesCertificado AS cc
                         WHERE cc.EmpresaID = n.EmpresaID)";
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", notaFiscalId));
            ErrorComando error = new ErrorComando();
            var tabela = cn.ExecutaSelect(ref error);
            // Cleared right after the read, before the error check, so later calls do not send
            // these parameters.
            cn.ComandoSQL.Parameters.Clear();
            if (!error.Success || tabela == null)
            {
                // The exception carries the database message as it is, with no fallback text.
                throw new DataException(error.Mensagem);
            }
            return tabela;
        }

        /// <summary>
        /// Grava o erro de uma nota que não passou na preparação, só enquanto a
        /// nota ainda está nas condições da reserva, e registra a mensagem em
        /// NFModelo5565_Erros sem duplicar. Retorna se o erro ficou persistido.
        /// </summary>
        public bool MarcarErroPreparacaoWebService(int empresaId, long notaFiscalId, string erro)
        {
            // A mensagem é limitada a 2000 caracteres antes de gravar.
            var mensagem = string.IsNullOrWhiteSpace(erro) ? "Falha ao preparar a nota fiscal." : erro.Trim();
            // For example, a 2,500-character message keeps only its first 2,000 characters. The
            // check runs after trimming, so surrounding spaces never count toward the limit.
            if (mensagem.Length > 2000)
            {
                mensagem = mensagem.Substring(0, 2000);
            }

            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.Text;
            // The script takes an exclusive application lock named from a fixed prefix plus the
            // note ID. The lock is held for the whole transaction and waited for up to 30,000 ms.
            // A negative result means it was not granted, and THROW aborts. The UPDATE sets
            // ComErro, clears both processing flags and stamps DataProcessamentoFim. It only
            // applies to an unsent, non-deleted note of this company whose company has no
            // certificate and which is not already in its final error state. The CATCH rolls back
            // whatever is open and rethrows, so the caller sees the original SQL error.
            cn.ComandoSQL.CommandText = @"
                SET XACT_ABORT ON;
                BEGIN TRY
                    BEGIN TRAN;

                    DECLARE @Persistida bit = 0;
                    DECLARE @LockResult int,
                            @LockResource nvarchar(255);

                    SET @LockResource = CONCAT(N'SyncNFe:NFe:', CONVERT(nvarchar(30), @NotaFiscalID));

                    EXEC @LockResult = sys.sp_getapplock
                         @Resource = @LockResource,
                         @LockMode = 'Exclusive',
                         @LockOwner = 'Transaction',
                         @LockTimeout = 30000;

                    IF @LockResult < 0
                        THROW 51000, N'Nao foi possivel reservar a NFe para registrar o erro de preparacao.', 1;


                    UPDATE n WITH (UPDLOCK, ROWLOCK)
                       SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                               THEN DataInicioParadaUtc
                               ELSE NULL END,
                           ComErro = 1,
                           EmTransmissao = 0,
                           EmProcessamento = 0,
                           DataProcessamentoFim = GETDATE()
                      FROM NFModelo5565 AS n
                     WHERE n.EmpresaID = @EmpresaID
                       AND n.NotaFiscalID = @NotaFiscalID
                       AND n.Enviada = 0
                       AND ISNULL(n.Excluido, 0) = 0
                       AND NOT EXISTS
                           (SELECT 1 FROM ConfiguracoesCertificado AS cc
                             WHERE cc.EmpresaID = n.EmpresaID)
                       AND
                           (ISNULL(n.ComErro, 0) = 0
                            OR ISNULL(n.EmProcessamento, 0) <> 0
                            OR ISNULL(n.EmTransmissao, 0) <> 0
                            OR n.DataProcessamentoFim IS NULL);

                    IF @@ROWCOUNT = 1
                        SET @Persistida = 1;
                    ELSE IF EXISTS
                    (
                        SELECT 1
                          FROM NFModelo5565 AS n WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                         WHERE n.EmpresaID = @EmpresaID
                           AND n.NotaFiscalID = @NotaFiscalID
                           AND n.Enviada = 0
                           AND n.ComErro = 1
                           AND ISNULL(n.Excluido, 0) = 0
                           AND ISNULL(n.EmProcessamento, 0) = 0
                           AND ISNULL(n.EmTransmissao, 0) = 0
                           AND n.DataProcessamentoFim IS NOT NULL
                           AND NOT EXISTS
                               (SELECT 1 FROM ConfiguracoesCertificado AS cc
                                 WHERE cc.EmpresaID = n.EmpresaID)
                    )
                        SET @Persistida = 1;

                    IF @Persistida = 1
                       AND NOT EXISTS
                       (
                           SELECT 1
                             FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
                            WHERE NotaFiscalID = @NotaFiscalID
                              AND Erro = @Erro
                       )
                    BEGIN
                        INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                        VALUES (@NotaFiscalID, GETDATE(), @Erro, @CadastroID);
                    END;

                    COMMIT TRAN;
                    SELECT @Persistida AS Atualizada;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
                    THROW;
                END CATCH;";
            // @Persistida becomes 1 if the UPDATE changed the row, or if the row is already in the
            // final error state (ComErro 1, both flags 0, end date set). A repeated call for the
            // same note therefore still reports true. The message is logged only when the same
            // text is not already stored for the note, checked under UPDLOCK/HOLDLOCK so two
            // sessions cannot both insert it.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", notaFiscalId));
            // Declared with size 2000, the same limit as the truncation above.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", SqlDbType.NVarChar, 2000)
            { Value = mensagem });
            // Stored as CadastroID on the logged error row.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", Utils.SyncUserIDSistema));
            ErrorComando error = new ErrorComando();
            var tabela = cn.ExecutaSelect(ref error);
            cn.ComandoSQL.Parameters.Clear();
            // Only the error flag is checked here. A null or empty table makes the method return
            // false below instead of throwing.
            if (!error.Success)
            {
                throw new DataException(error.Mensagem);
            }
            // Reads the Atualizada column of the final SELECT. Convert.ToBoolean turns the bit
            // into true only when @Persistida was set.
            return tabela != null && tabela.Rows.Count > 0 && Convert.ToBoolean(tabela.Rows[0]["Atualizada"]);
        }

        /// <summary>
        /// Libera a reserva de uma NFe/NFC-e que não chegou a ser transmitida,
        /// sem gravar erro; ComErro = 0 mantém a nota disponível para nova reserva.
        /// </summary>
        public bool LiberarReservaSemErro(int empresaId, long notaFiscalId)
        {
            cn.ComandoSQL.Parameters.Clear();
            cn.ComandoSQL.CommandType = CommandType.Text;
            // Clears both processing flags and stamps DataProcessamentoFim, leaving ComErro at 0
            // so the note can be reserved again. Nothing changes when the note belongs to another
            // company, is already sent, is in error, is deleted, or has an active attempt with
            // Status 'Transmitida'. @@ROWCOUNT is read in the statement right after the UPDATE, so
            // exactly one changed row gives Liberada = 1 and no change gives 0.
            cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565
                   SET EmTransmissao = 0,
                       EmProcessamento = 0,
                       DataProcessamentoFim = GETDATE()
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID
                   AND Enviada = 0
                   AND ComErro = 0
                   AND ISNULL(Excluido, 0) = 0
                   AND NOT EXISTS
                       (SELECT 1
                          FROM NFModelo5565_TentativaEnvio AS t
                         WHERE t.NotaFiscalID = NFModelo5565.NotaFiscalID
                           AND t.Ativa = 1
                           AND t.Status = 'Transmitida');
                SELECT CAST(CASE WHEN @@ROWCOUNT = 1 THEN 1 ELSE 0 END AS bit) AS Liberada;";
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", notaFiscalId));
            ErrorComando error = new ErrorComando();
            var tabela = cn.ExecutaSelect(ref error);
            cn.ComandoSQL.Parameters.Clear();
            // Only the error flag is checked. A missing table falls through to false in the return
            // below.
            if (!error.Success)
            {
                throw new DataException(error.Mensagem);
            }
            return tabela != null && tabela.Rows.Count > 0 && Convert.ToBoolean(tabela.Rows[0]["Liberada"]);
        }

        /// <summary>
        /// Returns up to quantidadeMaxima IDs of this company's unsent, error-free, non-deleted
        /// notes, oldest first, without reserving them. NOLOCK reads uncommitted data, so a note
        /// being changed by another session can appear in the list.
        /// </summary>
        public List<long> SelectNotaFiscalIdsByEmpresaID(long EmpresaID, int quantidadeMaxima)
        {
            var sql = @"
                SELECT TOP (@Top) n.NotaFiscalID
                FROM NFModelo5565 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID
                  AND n.Enviada = 0
                  AND n.ComErro = 0
                  AND ISNULL(n.Excluido, 0) = 0
                ORDER BY n.DataCadastro";

            // CommandType is reset here, but the existing parameters are not, so this method relies
            // on the previous call having left the command with no parameters.
            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = sql;
            // TOP (@Top) takes the limit as a parameter. A value of 0 returns no rows, and the
            // method then returns an empty list.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Top", quantidadeMaxima));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando error = new ErrorComando();
            // The table is disposed when the using block ends. Only the copied IDs leave the
            // method.
            using (DataTable tabela = cn.ExecutaSelect(ref error))
            {
                var result = new List<long>();
                // error is not examined. A null table and an empty result both produce the same
                // empty list.
                if (tabela == null || tabela.Rows.Count == 0)
                {
                    return result;
                }

                foreach (DataRow linha in tabela.Rows)
                {
                    long notaFiscalId;
                    // A value that fails to parse, or is 0 or negative, is skipped without failing
                    // the rest of the list.
                    if (long.TryParse(linha["NotaFiscalID"]?.ToString(), out notaFiscalId) && notaFiscalId > 0)
                    {
                        result.Add(notaFiscalId);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns up to quantidadeMaxima IDs of this company's notes that are sent, flagged to
        /// cancel, not cancelled and not deleted, with a send record whose Cancelada is 'N', oldest
        /// first. Nothing is reserved. The same parse-and-skip rules as the send ID list apply.
        /// </summary>
        public List<long> SelectNotaFiscalIdsCancelamentoByEmpresaID(long EmpresaID, int quantidadeMaxima)
        {
            var sql = @"
                SELECT TOP (@Top) n.NotaFiscalID
                FROM NFModelo5565 n WITH (NOLOCK)
                INNER JOIN NFModelo5565_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                WHERE n.EmpresaID = @EmpresaID
                  AND n.Enviada = 1
                  AND n.Cancelar = 1
                  AND n.Cancelado = 0
                  AND env.Cancelada = 'N'
                  AND ISNULL(n.Excluido, 0) = 0
                ORDER BY n.DataCadastro";

            // Only CommandText is set here. The command type is whatever the command already has.
            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Top", quantidadeMaxima));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando error = new ErrorComando();
            using (DataTable tabela = cn.ExecutaSelect(ref error))
            {
                var result = new List<long>();
                // As in the send ID list, a null table returns an empty list rather than raising
                // an error.
                if (tabela == null || tabela.Rows.Count == 0)
                {
                    return result;
                }

                foreach (DataRow linha in tabela.Rows)
                {
                    long notaFiscalId;
                    if (long.TryParse(linha["NotaFiscalID"]?.ToString(), out notaFiscalId) && notaFiscalId > 0)
                    {
                        result.Add(notaFiscalId);
                    }
                }

                return result;
            }
        }

        //Notas de Cancelamento
        public DataTable CachePraCancelarSelectByData()
        {
            // Lists every cancellable note across companies with its emitter data, send key,
            // protocol, reason and certificate, oldest first. Nothing is marked: the transaction
            // wraps only the SELECT. All joins are inner, so notes without a send record, an
            // emitter or a certificate are left out. CadastroID uses CanceladoID and falls back to
            // CadastroID when that is null.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID,n.GUID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.Numero, 
                    env.Chave, env.NumeroProtocolo, n.MotivoCancelamento, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    ISNULL(n.CanceladoID, n.CadastroID) AS CadastroID,
                    n.DataCadastro 
                    FROM NFModelo5565 n WITH (NOLOCK) 
                    INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    INNER JOIN NFModelo5565_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                    INNER JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 1 and n.Cancelar = 1 and Cancelado = 0 and Cancelada = 'N'
                      AND ISNULL(n.Excluido, 0) = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            // ExecutarConsultaConsoleObrigatoria applies the timeout and turns a failure into a
            // DataException naming the operation.
            cn.ComandoSQL.CommandText = sql;
            return ExecutarConsultaConsoleObrigatoria("consultar cancelamentos NFe/NFC-e");
        }

        public DataTable CachePraInutilizarSelectByData()
        {
            // Lists unsent, error-free voids of every company that has a certificate, oldest
            // first. Emitente and EmitenteCodMunicipio are returned as empty strings, and CNPJ and
            // UF are aliased to the emitter names, so the rows carry the same column names as the
            // note listings.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.ID, n.GUID, n.EmpresaID, n.TipoAmbiente, n.Modelo, n.Serie, n.NumeroInicial, n.NumeroFinal, n.Motivo,
                    '' as Emitente, n.CNPJ as EmitenteCNPJ, n.UF as EmitenteUF, '' as EmitenteCodMunicipio, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    n.DataCadastro 
                    FROM NFModelo5565_Inutilizacao n WITH (NOLOCK) 
                    INNER JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 0 and n.ComErro = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            // Same execution path as the cancellation listing: console timeout and an exception on
            // failure.
            cn.ComandoSQL.CommandText = sql;
            return ExecutarConsultaConsoleObrigatoria("consultar inutilizações NFe/NFC-e");
        }

        //Notas de Carta de Correção
        public DataTable CachePraCartaCorrecaoSelectByData()
        {
            // Lists unsent letters with Erro = 0 for companies with a certificate, oldest first.
            // The protocol comes from the note's send record through a LEFT JOIN, and becomes an
            // empty string when no send row exists. Emitente and EmitenteCodMunicipio are empty
            // strings here, as in the void listing.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.ID, n.GUID, n.NotaFiscalID, n.EmpresaID, n.TipoAmbiente, n.Modelo, n.Serie, n.Correcao, n.Numero, n.Correcao,
                    '' as Emitente, n.CNPJ as EmitenteCNPJ, n.UF as EmitenteUF, '' as EmitenteCodMunicipio, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, n.SequenciaEvento, n.Chave, ISNULL(env.NumeroProtocolo, '') as NumeroProtocolo,
                    n.DataCadastro 
                    FROM NFModelo5565_CartaCorrecao n WITH (NOLOCK) 
                    LEFT JOIN NFModelo5565_Envio env WITH (NOLOCK) ON env.NotaFiscalID = n.NotaFiscalID
                    INNER JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 0 and n.Erro = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            // Runs under the console timeout and throws on failure, like the other console
            // listings.
            cn.ComandoSQL.CommandText = sql;
            return ExecutarConsultaConsoleObrigatoria("consultar cartas de correção NFe/NFC-e");
        }

        /// <summary>
        /// Company-scoped form of the console send query. It selects the company's pending notes
        /// and marks every one of them EmTransmissao = 1. The certificate join is LEFT here, so
        /// notes of a company without a certificate are still returned, with null certificate
        /// columns, and marked. No timeout is applied, and the ErrorComando is not examined: the
        /// table comes back exactly as ExecutaSelect returns it.
        /// </summary>
        public DataTable CacheSelectByData(int EmpresaID)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, n.Modelo, e.Razao as Emitente, e.CNPJCPF as EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.Numero,
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    n.DataCadastro 
                    FROM NFModelo5565 n WITH (NOLOCK)
                    INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.EmpresaID = @EmpresaID AND n.Enviada = 0 AND n.ComErro = 0
                      AND ISNULL(n.Excluido, 0) = 0
                    ORDER BY n.DataCadastro

                    UPDATE NFModelo5565
                    SET EmTransmissao = 1
                    WHERE NotaFiscalID IN (
                        SELECT n.NotaFiscalID
                        FROM NFModelo5565 n WITH (NOLOCK)
                        INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                        LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                        WHERE n.EmpresaID = @EmpresaID AND n.Enviada = 0 AND n.ComErro = 0
                          AND ISNULL(n.Excluido, 0) = 0
                    )
            
            COMMIT TRANSACTION;
            ";

            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = sql;
            // The only parameter. Its type is inferred from the int argument.
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando error = new ErrorComando();
            return cn.ExecutaSelect(ref error);
        }

        /// <summary>
        /// Read-only counterpart of the method above. It uses the same filter and LEFT certificate
        /// join, but has no UPDATE and no NOLOCK hints. A failed read or a null table throws
        /// DataException instead of reaching the caller.
        /// </summary>
        public DataTable CacheSelectByDataSegura(int empresaID)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, n.TipoAmbiente, n.Modelo,
                           e.Razao AS Emitente, e.CNPJCPF AS EmitenteCNPJ,
                           e.UF AS EmitenteUF, e.Codigo_Mun AS EmitenteCodMunicipio,
                           n.Serie, n.Numero, cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, n.DataCadastro
                      FROM NFModelo5565 AS n
                      INNER JOIN NFModelo5565_Emitente AS e
                              ON e.NotaFiscalID = n.NotaFiscalID
                      LEFT JOIN ConfiguracoesCertificado AS cc
                             ON cc.EmpresaID = n.EmpresaID
                     WHERE n.EmpresaID = @EmpresaID
                       AND n.Enviada = 0
                       AND n.ComErro = 0
                       AND ISNULL(n.Excluido, 0) = 0
                     ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            // Only text and parameter are set. The command type and timeout are whatever the
            // command already has.
            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));

            ErrorComando error = new ErrorComando();
            var tabela = cn.ExecutaSelect(ref error);
            if (!error.Success || tabela == null)
            {
                throw new DataException(!string.IsNullOrWhiteSpace(error.Mensagem)
                    ? error.Mensagem
                    : "Falha ao consultar pendências NFe/NFC-e da empresa.");
            }

            return tabela;
        }

        /// <summary>
        /// Company-scoped cancellation listing. The LEFT certificate join keeps notes of a company
        /// without a certificate, with null certificate columns. The table is returned without
        /// examining the ErrorComando.
        /// </summary>
        public DataTable CachePraCancelarSelectByData(int EmpresaID)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.Numero, 
                    env.Chave, env.NumeroProtocolo, n.MotivoCancelamento, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    ISNULL(n.CanceladoID, n.CadastroID) AS CadastroID,
                    n.DataCadastro 
                    FROM NFModelo5565 n WITH (NOLOCK) 
                    INNER JOIN NFModelo5565_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    INNER JOIN NFModelo5565_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 1 and n.Cancelar = 1 and Cancelado = 0 and Cancelada = 'N'
                      AND ISNULL(n.Excluido, 0) = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando error = new ErrorComando();
            return cn.ExecutaSelect(ref error);
        }

        /// <summary>
        /// Lists the company's pending voids only when the company has no certificate row.
        /// Certificado is returned as a typed NULL so the column still exists. READCOMMITTEDLOCK
        /// makes the NOT EXISTS read the certificate table with locking read-committed, even if the
        /// database uses row-versioned read committed.
        /// </summary>
        public DataTable CachePraInutilizarSelectByData(int EmpresaID)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.ID, n.EmpresaID, n.TipoAmbiente, n.Modelo, n.Serie, n.NumeroInicial, n.NumeroFinal, n.Motivo,
                    '' as Emitente, n.CNPJ as EmitenteCNPJ, n.UF as EmitenteUF, '' as EmitenteCodMunicipio, 
                    CAST(NULL AS nvarchar(4000)) AS Certificado,
                    n.DataCadastro 
                    FROM NFModelo5565_Inutilizacao n WITH (NOLOCK) 
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 0 and n.ComErro = 0
                    AND NOT EXISTS
                        (SELECT 1 FROM ConfiguracoesCertificado cc WITH (READCOMMITTEDLOCK)
                          WHERE cc.EmpresaID = n.EmpresaID)
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            cn.ComandoSQL.CommandType = CommandType.Text;
            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            // Runs through the web-service queue helper: 15-second timeout, parameters cleared
            // afterwards, and FilaFiscalConsultaException with this operation label on failure.
            return ExecutarConsultaFilaWebService(EmpresaID, "consulta-inutilizacao-NFe",
                "Falha ao consultar inutilizacoes NFe da empresa autenticada.");
        }

        public DataTable CachePraCartaCorrecaoSelectByData(int EmpresaID)
        {
            // Correction-letter counterpart of the void query above. It applies to the same
            // company-without-certificate condition, uses a typed NULL Certificado, and takes the
            // protocol from the send record, with an empty string when there is none.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.ID, n.GUID, n.NotaFiscalID, n.EmpresaID, n.TipoAmbiente, n.Modelo, n.Serie, n.Correcao, n.Numero, n.Correcao,
                    '' as Emitente, n.CNPJ as EmitenteCNPJ, n.UF as EmitenteUF, '' as EmitenteCodMunicipio,
                    CAST(NULL AS nvarchar(4000)) AS Certificado,
                    n.SequenciaEvento, n.Chave, ISNULL(env.NumeroProtocolo, '') as NumeroProtocolo,
                    n.DataCadastro
                    FROM NFModelo5565_CartaCorrecao n WITH (NOLOCK)
                    LEFT JOIN NFModelo5565_Envio env WITH (NOLOCK) ON env.NotaFiscalID = n.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 0 and n.Erro = 0
                    AND NOT EXISTS
                        (SELECT 1 FROM ConfiguracoesCertificado cc WITH (READCOMMITTEDLOCK)
                          WHERE cc.EmpresaID = n.EmpresaID)
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
            // The same queue helper applies: 15-second timeout, parameters cleared afterwards, and
            // a labeled exception on failure.
            return ExecutarConsultaFilaWebService(EmpresaID, "consulta-carta-correcao-NFe",
                "Falha ao consultar cartas de correcao NFe da empresa autenticada.");
        }

        /// <summary>
        /// Maps every reference row of the note to an object. It returns null rather than an empty
        /// list when no row comes back or the read fails, so callers must check for null. ToString
        /// on a NULL column gives an empty string, so the int.Parse and long.Parse calls throw
        /// FormatException if a numeric column is NULL.
        /// </summary>
        public List<Dados.NFModelo5565_Referenciado> Referenciado_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, ChaveNFe, CodigoUF, AnoMes, CNPJ, Modelo, Serie, Numero
            FROM   NFModelo5565_Referenciado WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                List<Dados.NFModelo5565_Referenciado> vTabela = new List<Dados.NFModelo5565_Referenciado>();
                foreach (DataRow linha in tab.Rows)
                {
                    vTabela.Add(new Dados.NFModelo5565_Referenciado
                    {
                        ID = long.Parse(linha["ID"].ToString()),
                        NotaFiscalID = long.Parse(linha["NotaFiscalID"].ToString()),
                        ChaveNFe = linha["ChaveNFe"].ToString(),
                        CodigoUF = int.Parse(linha["CodigoUF"].ToString()),
                        AnoMes = int.Parse(linha["AnoMes"].ToString()),
                        CNPJ = linha["CNPJ"].ToString(),
                        Modelo = linha["Modelo"].ToString(),
                        Serie = int.Parse(linha["Serie"].ToString()),
                        Numero = int.Parse(linha["Numero"].ToString()),
                    });
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// Maps every authorization-group row of the note. TipoEmpresa goes through
        /// NormalizarTipoEmpresa and is always 'F' or 'J'. NotaFiscalID is unboxed directly, so the
        /// column must arrive as a long; a differently typed value throws InvalidCastException.
        /// Returns null when there are no rows.
        /// </summary>
        public List<Dados.NFModelo5565_GrupoAutorizacao> GrupoAutorizacao_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT NFGrupoAutorizacaoID, NotaFiscalID, Nome, TipoEmpresa, CNPJCPF 
            FROM NFModelo5565_GrupoAutorizacao WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                List<Dados.NFModelo5565_GrupoAutorizacao> vTabela = new List<Dados.NFModelo5565_GrupoAutorizacao>();
                foreach (DataRow linha in tab.Rows)
                {
                    vTabela.Add(new Dados.NFModelo5565_GrupoAutorizacao
                    {
                        NFGrupoAutorizacaoID = long.Parse(linha["NFGrupoAutorizacaoID"].ToString()),
                        NotaFiscalID = (long)linha["NotaFiscalID"],
                        Nome = linha["Nome"].ToString(),
                        TipoEmpresa = NormalizarTipoEmpresa(linha["TipoEmpresa"]),
                        CNPJCPF = linha["CNPJCPF"].ToString(),
                    });
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// Maps only the first emitter row of the note. Codigo_Mun and CRT are unboxed directly as
        /// int and need non-null values. Codigo_Pais becomes null when the column is NULL, because
        /// ToString on DBNull gives an empty string. Returns null when the note has no emitter.
        /// </summary>
        public Dados.NFModelo5565_Emitente Emitente_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
            Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT
            FROM            NFModelo5565_Emitente WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Emitente()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    CNPJCPF = tab.Rows[0]["CNPJCPF"].ToString(),
                    Razao = tab.Rows[0]["Razao"].ToString(),
                    NomeFantasia = tab.Rows[0]["NomeFantasia"].ToString(),
                    IE = tab.Rows[0]["IE"].ToString(),
                    IEST = tab.Rows[0]["IEST"].ToString(),
                    IM = tab.Rows[0]["IM"].ToString(),
                    CNAE = tab.Rows[0]["CNAE"].ToString(),
                    Logradouro = tab.Rows[0]["Logradouro"].ToString(),
                    Numero = tab.Rows[0]["Numero"].ToString(),
                    Complemento = tab.Rows[0]["Complemento"].ToString(),
                    Bairro = tab.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)tab.Rows[0]["Codigo_Mun"],
                    Municipio = tab.Rows[0]["Municipio"].ToString(),
                    UF = tab.Rows[0]["UF"].ToString(),
                    CEP = tab.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = tab.Rows[0]["Codigo_Pais"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["Codigo_Pais"],
                    Pais = tab.Rows[0]["Pais"].ToString(),
                    Telefone = tab.Rows[0]["Telefone"].ToString(),
                    CRT = (int)tab.Rows[0]["CRT"],
                };
            }
            return null;
        }

        /// <summary>
        /// Maps only the first recipient row, in the same way as the emitter. Codigo_Pais and
        /// IndicadorIE become null on NULL columns, while Codigo_Mun is unboxed as int and must be
        /// present. Text fields that are NULL become empty strings.
        /// </summary>
        public Dados.NFModelo5565_Destinatario Destinatario_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
            Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, ISUF, Email, 
            Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, Exportacao_Local_Despacho, IndicadorIE
            FROM            NFModelo5565_Destinatario WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Destinatario()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    CNPJCPF = tab.Rows[0]["CNPJCPF"].ToString(),
                    Razao = tab.Rows[0]["Razao"].ToString(),
                    NomeFantasia = tab.Rows[0]["NomeFantasia"].ToString(),
                    IE = tab.Rows[0]["IE"].ToString(),
                    IEST = tab.Rows[0]["IEST"].ToString(),
                    IM = tab.Rows[0]["IM"].ToString(),
                    CNAE = tab.Rows[0]["CNAE"].ToString(),
                    Logradouro = tab.Rows[0]["Logradouro"].ToString(),
                    Numero = tab.Rows[0]["Numero"].ToString(),
                    Complemento = tab.Rows[0]["Complemento"].ToString(),
                    Bairro = tab.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)tab.Rows[0]["Codigo_Mun"],
                    Municipio = tab.Rows[0]["Municipio"].ToString(),
                    UF = tab.Rows[0]["UF"].ToString(),
                    CEP = tab.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = tab.Rows[0]["Codigo_Pais"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["Codigo_Pais"],
                    Pais = tab.Rows[0]["Pais"].ToString(),
                    Telefone = tab.Rows[0]["Telefone"].ToString(),
                    ISUF = tab.Rows[0]["ISUF"].ToString(),
                    Email = tab.Rows[0]["Email"].ToString(),
                    Exportacao_UF = tab.Rows[0]["Exportacao_UF"].ToString(),
                    Exportacao_Local_Embarq = tab.Rows[0]["Exportacao_Local_Embarq"].ToString(),
                    idEstrangeiro = tab.Rows[0]["idEstrangeiro"].ToString(),
                    Exportacao_Local_Despacho = tab.Rows[0]["Exportacao_Local_Despacho"].ToString(),
                    IndicadorIE = tab.Rows[0]["IndicadorIE"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["IndicadorIE"],
                };
            }
            return null;
        }

        /// <summary>
        /// Maps the first pickup-location row. Exterior becomes null when the column is NULL, while
        /// Codigo_Mun must hold an int. Returns null when the note has no pickup location.
        /// </summary>
        public Dados.NFModelo5565_LocalRetirada LocalRetirada_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior
            FROM  NFModelo5565_LocalRetirada WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_LocalRetirada()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    CNPJCPF = tab.Rows[0]["CNPJCPF"].ToString(),
                    Logradouro = tab.Rows[0]["Logradouro"].ToString(),
                    Numero = tab.Rows[0]["Numero"].ToString(),
                    Complemento = tab.Rows[0]["Complemento"].ToString(),
                    Bairro = tab.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)tab.Rows[0]["Codigo_Mun"],
                    Municipio = tab.Rows[0]["Municipio"].ToString(),
                    UF = tab.Rows[0]["UF"].ToString(),
                    CEP = tab.Rows[0]["CEP"].ToString(),
                    Exterior = tab.Rows[0]["Exterior"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["Exterior"],
                };
            }
            return null;
        }

        /// <summary>
        /// Delivery-location counterpart of the pickup mapping above, with the same rules for
        /// Exterior and Codigo_Mun.
        /// </summary>
        public Dados.NFModelo5565_LocalEntrega LocalEntrega_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior
            FROM  NFModelo5565_LocalEntrega WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_LocalEntrega()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    CNPJCPF = tab.Rows[0]["CNPJCPF"].ToString(),
                    Logradouro = tab.Rows[0]["Logradouro"].ToString(),
                    Numero = tab.Rows[0]["Numero"].ToString(),
                    Complemento = tab.Rows[0]["Complemento"].ToString(),
                    Bairro = tab.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)tab.Rows[0]["Codigo_Mun"],
                    Municipio = tab.Rows[0]["Municipio"].ToString(),
                    UF = tab.Rows[0]["UF"].ToString(),
                    CEP = tab.Rows[0]["CEP"].ToString(),
                    Exterior = tab.Rows[0]["Exterior"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["Exterior"],
                };
            }
            return null;
        }

        /// <summary>
        /// TOP 1 with ORDER BY ID DESC picks the newest transport row when a note has several.
        /// Codigo_MunOcorrencia and Volume_Quantidade become null on NULL columns. The money and
        /// weight fields go through decimal.Parse and need a value, and GUID is unboxed as Guid.
        /// </summary>
        public Dados.NFModelo5565_Transporte Transporte_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT TOP 1 ID, GUID, NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF, ValorServico, BCRet,
            AliqIcmsRet, ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, Veiculo_Placa, Veiculo_UF, 
            Veiculo_RTNC, Reboque_Placa, Reboque_UF, Reboque_RTNC, 
            Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, Volume_Peso_Liquido, Volume_Peso_Bruto, Volume_Lacres
            FROM NFModelo5565_Transporte WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID
            ORDER BY ID DESC");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Transporte()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Modalidade = tab.Rows[0]["Modalidade"].ToString(),
                    CNPJCPF = tab.Rows[0]["CNPJCPF"].ToString(),
                    Nome = tab.Rows[0]["Nome"].ToString(),
                    IE = tab.Rows[0]["IE"].ToString(),
                    Logradouro = tab.Rows[0]["Logradouro"].ToString(),
                    CEP = tab.Rows[0]["CEP"].ToString(),
                    Municipio = tab.Rows[0]["Municipio"].ToString(),
                    UF = tab.Rows[0]["UF"].ToString(),
                    ValorServico = decimal.Parse(tab.Rows[0]["ValorServico"].ToString()),
                    BCRet = decimal.Parse(tab.Rows[0]["BCRet"].ToString()),
                    AliqIcmsRet = decimal.Parse(tab.Rows[0]["AliqIcmsRet"].ToString()),
                    ICMSRet = decimal.Parse(tab.Rows[0]["ICMSRet"].ToString()),
                    CFOPTransporte = tab.Rows[0]["CFOPTransporte"].ToString(),
                    Codigo_MunOcorrencia = tab.Rows[0]["Codigo_MunOcorrencia"].ToString() == "" ? (int?)null : (int?)tab.Rows[0]["Codigo_MunOcorrencia"],
                    Veiculo_Placa = tab.Rows[0]["Veiculo_Placa"].ToString(),
                    Veiculo_UF = tab.Rows[0]["Veiculo_UF"].ToString(),
                    Veiculo_RTNC = tab.Rows[0]["Veiculo_RTNC"].ToString(),
                    Reboque_Placa = tab.Rows[0]["Reboque_Placa"].ToString(),
                    Reboque_UF = tab.Rows[0]["Reboque_UF"].ToString(),
                    Reboque_RTNC = tab.Rows[0]["Reboque_RTNC"].ToString(),
                    Volume_Quantidade = tab.Rows[0]["Volume_Quantidade"].ToString() == "" ? (long?)null : (long?)tab.Rows[0]["Volume_Quantidade"],
                    Volume_Especie = tab.Rows[0]["Volume_Especie"].ToString(),
                    Volume_Marca = tab.Rows[0]["Volume_Marca"].ToString(),
                    Volume_Numeracao = tab.Rows[0]["Volume_Numeracao"].ToString(),
                    Volume_Peso_Liquido = decimal.Parse(tab.Rows[0]["Volume_Peso_Liquido"].ToString()),
                    Volume_Peso_Bruto = decimal.Parse(tab.Rows[0]["Volume_Peso_Bruto"].ToString()),
                    Volume_Lacres = tab.Rows[0]["Volume_Lacres"].ToString(),
                };
            }
            return null;
        }

        /// <summary>
        /// Sorted by Tipo descending, then by due date. Vencimento and Valor become null when their
        /// columns are NULL and are otherwise unboxed directly, so they must arrive as DateTime and
        /// decimal.
        /// </summary>
        public List<Dados.NFModelo5565_Cobranca> Cobranca_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, Numero, Vencimento, Valor, Tipo
            FROM   NFModelo5565_Cobranca WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID
            order by tipo desc, Vencimento");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                List<Dados.NFModelo5565_Cobranca> vTabela = new List<Dados.NFModelo5565_Cobranca>();
                foreach (DataRow linha in tab.Rows)
                {
                    vTabela.Add(new Dados.NFModelo5565_Cobranca
                    {
                        ID = long.Parse(linha["ID"].ToString()),
                        NotaFiscalID = long.Parse(linha["NotaFiscalID"].ToString()),
                        Numero = linha["Numero"].ToString(),
                        Vencimento = linha["Vencimento"].ToString() == "" ? (DateTime?)(null) : (DateTime)linha["Vencimento"],
                        Valor = linha["Valor"].ToString() == "" ? (decimal?)(null) : (decimal)linha["Valor"],
                        Tipo = linha["Tipo"].ToString(),
                    });
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// ValorPagamento is unboxed as decimal and must be non-null. The optional operator,
        /// beneficiary and terminal fields turn DBNull into string.Empty. Returns null when the
        /// note has no payments.
        /// </summary>
        public List<Dados.NFModelo5565_Pagamentos> Pagamentos_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, FormaPagamento, MeioPagamento, ValorPagamento, Descricao, TipoIntegracaoTEF_POS, CnpjOperadora, BandeiraOperadora, NumeroOperacao, CnpjBeneficiario, IdentificacaoTerminalPagamento
            FROM   NFModelo5565_Pagamentos WITH (NOLOCK)
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                List<Dados.NFModelo5565_Pagamentos> vTabela = new List<Dados.NFModelo5565_Pagamentos>();
                foreach (DataRow linha in tab.Rows)
                {
                    vTabela.Add(new Dados.NFModelo5565_Pagamentos
                    {
                        ID = long.Parse(linha["ID"].ToString()),
                        NotaFiscalID = long.Parse(linha["NotaFiscalID"].ToString()),
                        FormaPagamento = linha["FormaPagamento"].ToString(),
                        MeioPagamento = linha["MeioPagamento"].ToString(),
                        ValorPagamento = (decimal)linha["ValorPagamento"],
                        Descricao = linha["Descricao"].ToString(),
                        TipoIntegracaoTEF_POS = linha["TipoIntegracaoTEF_POS"] == DBNull.Value ? String.Empty : linha["TipoIntegracaoTEF_POS"].ToString(),
                        CnpjOperadora = linha["CnpjOperadora"] == DBNull.Value ? String.Empty : linha["CnpjOperadora"].ToString(),
                        BandeiraOperadora = linha["BandeiraOperadora"] == DBNull.Value ? String.Empty : linha["BandeiraOperadora"].ToString(),
                        NumeroOperacao = linha["NumeroOperacao"] == DBNull.Value ? String.Empty : linha["NumeroOperacao"].ToString(),
                        CnpjBeneficiario = linha["CnpjBeneficiario"] == DBNull.Value ? String.Empty : linha["CnpjBeneficiario"].ToString(),
                        IdentificacaoTerminalPagamento = linha["IdentificacaoTerminalPagamento"] == DBNull.Value ? String.Empty : linha["IdentificacaoTerminalPagamento"].ToString()
                    });
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// Maps the note's first totals row. Nearly every value goes through ToString and then
        /// decimal.Parse, both using the current culture, so the text round-trips. A NULL column
        /// gives an empty string and throws FormatException. Data_Prestacao_ISSQN is the only
        /// nullable field, and Regtrib_ISSQN is kept as text.
        /// </summary>
        public Dados.NFModelo5565_Totais Totais_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, Total_Prod_Serv, 
                   Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, 
                   TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, 
                   Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, 
                   Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, 
                   PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, 
                   Base_INSS_Retencao, INSS_Retencao,
                   Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, Valor_IPI_Devolvido, Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Valor_Tributado_BC_Mono_Reten,
                   Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido
            FROM  NFModelo5565_Totais WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Totais()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    BaseCalculo_ICMS = decimal.Parse(tab.Rows[0]["BaseCalculo_ICMS"].ToString()),
                    Valor_ICMS = decimal.Parse(tab.Rows[0]["Valor_ICMS"].ToString()),
                    ICMS_Deson = decimal.Parse(tab.Rows[0]["ICMS_Deson"].ToString()),
                    BaseCalculo_ICMSST = decimal.Parse(tab.Rows[0]["BaseCalculo_ICMSST"].ToString()),
                    Valor_ICMSST = decimal.Parse(tab.Rows[0]["Valor_ICMSST"].ToString()),
                    Total_Prod_Serv = decimal.Parse(tab.Rows[0]["Total_Prod_Serv"].ToString()),
                    Frete = decimal.Parse(tab.Rows[0]["Frete"].ToString()),
                    Seguro = decimal.Parse(tab.Rows[0]["Seguro"].ToString()),
                    Desconto = decimal.Parse(tab.Rows[0]["Desconto"].ToString()),
                    II = decimal.Parse(tab.Rows[0]["II"].ToString()),
                    IPI = decimal.Parse(tab.Rows[0]["IPI"].ToString()),
                    PIS = decimal.Parse(tab.Rows[0]["PIS"].ToString()),
                    COFINS = decimal.Parse(tab.Rows[0]["COFINS"].ToString()),
                    OUTRO = decimal.Parse(tab.Rows[0]["OUTRO"].ToString()),
                    Total_NF = decimal.Parse(tab.Rows[0]["Total_NF"].ToString()),
                    TotTrib = decimal.Parse(tab.Rows[0]["TotTrib"].ToString()),
                    TOT_Valor_ICMS_FCP_UF_Destino = decimal.Parse(tab.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"].ToString()),
                    TOT_Valor_ICMS_UF_Destino = decimal.Parse(tab.Rows[0]["TOT_Valor_ICMS_UF_Destino"].ToString()),
                    TOT_Valor_ICMS_UF_Remetente = decimal.Parse(tab.Rows[0]["TOT_Valor_ICMS_UF_Remetente"].ToString()),
                    Total_Servico = decimal.Parse(tab.Rows[0]["Total_Servico"].ToString()),
                    Base_Calculo_ISSQN = decimal.Parse(tab.Rows[0]["Base_Calculo_ISSQN"].ToString()),
                    Valor_ISSQN = decimal.Parse(tab.Rows[0]["Valor_ISSQN"].ToString()),
                    PIS_ISSQN = decimal.Parse(tab.Rows[0]["PIS_ISSQN"].ToString()),
                    COFINS_ISSQN = decimal.Parse(tab.Rows[0]["COFINS_ISSQN"].ToString()),
                    Data_Prestacao_ISSQN = tab.Rows[0]["Data_Prestacao_ISSQN"].ToString() == "" ? (DateTime?)(null) : (DateTime)tab.Rows[0]["Data_Prestacao_ISSQN"],
                    Deducao_ISSQN = decimal.Parse(tab.Rows[0]["Deducao_ISSQN"].ToString()),
                    Outro_ISSQN = decimal.Parse(tab.Rows[0]["Outro_ISSQN"].ToString()),
                    Descincond_ISSQN = decimal.Parse(tab.Rows[0]["Descincond_ISSQN"].ToString()),
                    Desccond_ISSQN = decimal.Parse(tab.Rows[0]["Desccond_ISSQN"].ToString()),
                    Issret_ISSQN = decimal.Parse(tab.Rows[0]["Issret_ISSQN"].ToString()),
                    Regtrib_ISSQN = tab.Rows[0]["Regtrib_ISSQN"].ToString(),
                    PIS_Retencao = decimal.Parse(tab.Rows[0]["PIS_Retencao"].ToString()),
                    COFINS_Retencao = decimal.Parse(tab.Rows[0]["COFINS_Retencao"].ToString()),
                    CSLL_Retencao = decimal.Parse(tab.Rows[0]["CSLL_Retencao"].ToString()),
                    Base_IRRF_Retencao = decimal.Parse(tab.Rows[0]["Base_IRRF_Retencao"].ToString()),
                    IRRF_Retencao = decimal.Parse(tab.Rows[0]["IRRF_Retencao"].ToString()),
                    Base_INSS_Retencao = decimal.Parse(tab.Rows[0]["Base_INSS_Retencao"].ToString()),
                    INSS_Retencao = decimal.Parse(tab.Rows[0]["INSS_Retencao"].ToString()),
                    Valor_FCP = decimal.Parse(tab.Rows[0]["Valor_FCP"].ToString()),
                    Valor_FCP_ST = decimal.Parse(tab.Rows[0]["Valor_FCP_ST"].ToString()),
                    Valor_FCP_Ret = decimal.Parse(tab.Rows[0]["Valor_FCP_Ret"].ToString()),
                    Valor_IPI_Devolvido = decimal.Parse(tab.Rows[0]["Valor_IPI_Devolvido"].ToString()),
                    Qtd_Tributada_BC_Mono = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono"].ToString()),
                    Valor_Tributado_BC_Mono = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono"].ToString()),
                    Qtd_Tributada_BC_Mono_Reten = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono_Reten"].ToString()),
                    Valor_Tributado_BC_Mono_Reten = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono_Reten"].ToString()),
                    Qtd_Tributada_BC_Mono_Retido = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono_Retido"].ToString()),
                    Valor_Tributado_BC_Mono_Retido = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono_Retido"].ToString())
                };
            }
            return null;
        }

        /// <summary>
        /// Items come back in ascending NFItenID order, and the per-item tax lookups below take
        /// those IDs. Numeric columns go through decimal.Parse or int.Parse and need values.
        /// CompoeTotalNF uses Convert.ToBoolean, which accepts the bit value directly. Returns null
        /// when the note has no items.
        /// </summary>
        public List<Dados.NFModelo5565_Itens> Itens_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT NFItenID, NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, 
                  EANTrib, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Frete, Seguro, 
                  Desconto, Outro, CompoeTotalNF, NumeroPedidoCompra, ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, Codigo_Beneficio, InfAdProd,
                  Valor_IPI_Devolvido, Percentual_IPI_Devolvido
            FROM  NFModelo5565_Itens WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID
            ORDER BY NFItenID ASC");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                List<Dados.NFModelo5565_Itens> vTabela = new List<Dados.NFModelo5565_Itens>();
                foreach (DataRow linha in tab.Rows)
                {
                    Dados.NFModelo5565_Itens vItens = new Dados.NFModelo5565_Itens();
                    vItens.NFItenID = long.Parse(linha["NFItenID"].ToString());
                    vItens.NotaFiscalID = long.Parse(linha["NotaFiscalID"].ToString());
                    vItens.Tipo = linha["Tipo"].ToString();
                    vItens.Origem = int.Parse(linha["Origem"].ToString());
                    vItens.Codigo = linha["Codigo"].ToString();
                    vItens.EAN = linha["EAN"].ToString();
                    vItens.Descricao = linha["Descricao"].ToString();
                    vItens.NCM = linha["NCM"].ToString();
                    vItens.NVE = linha["NVE"].ToString();
                    vItens.CFOP = linha["CFOP"].ToString();
                    vItens.Unidade = linha["Unidade"].ToString();
                    vItens.Quantidade = decimal.Parse(linha["Quantidade"].ToString());
                    vItens.ValorUnit = decimal.Parse(linha["ValorUnit"].ToString());
                    vItens.ValorTotal = decimal.Parse(linha["ValorTotal"].ToString());
                    vItens.EANTrib = linha["EANTrib"].ToString();
                    vItens.UnidadeTrib = linha["UnidadeTrib"].ToString();
                    vItens.QuantidadeTrib = decimal.Parse(linha["QuantidadeTrib"].ToString());
                    vItens.ValorUnitTrib = decimal.Parse(linha["ValorUnitTrib"].ToString());
                    vItens.Frete = decimal.Parse(linha["Frete"].ToString());
                    vItens.Seguro = decimal.Parse(linha["Seguro"].ToString());
                    vItens.Desconto = decimal.Parse(linha["Desconto"].ToString());
                    vItens.Outro = decimal.Parse(linha["Outro"].ToString());
                    vItens.CompoeTotalNF = Convert.ToBoolean(linha["CompoeTotalNF"]);
                    vItens.NumeroPedidoCompra = linha["NumeroPedidoCompra"].ToString();
                    vItens.ItemPedidoCompra = linha["ItemPedidoCompra"].ToString();
                    vItens.FCI = linha["FCI"].ToString();
                    vItens.TotTrib = decimal.Parse(linha["TotTrib"].ToString());
                    vItens.Adicao = linha["Adicao"].ToString();
                    vItens.CEST = linha["CEST"].ToString();
                    vItens.Indicador_Escala = linha["Indicador_Escala"].ToString();
                    vItens.CNPJ_Fabricante = linha["CNPJ_Fabricante"].ToString();
                    vItens.Codigo_Beneficio = linha["Codigo_Beneficio"].ToString();
                    vItens.InfAdProd = linha["InfAdProd"].ToString();
                    vItens.Valor_IPI_Devolvido = decimal.Parse(linha["Valor_IPI_Devolvido"].ToString());
                    vItens.Percentual_IPI_Devolvido = decimal.Parse(linha["Percentual_IPI_Devolvido"].ToString());
                    vTabela.Add(vItens);
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// Fetches the ICMS row of one item, matched on both the note and the item ID. Every rate
        /// and amount is parsed as a decimal and must be non-null, and CST is parsed as an int. The
        /// column Valor_do_ICMS_Proprio_do_Substituto fills the object property spelled with an
        /// accent.
        /// </summary>
        public Dados.NFModelo5565_Itens_ICMS Itens_ICMS_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor,
                   AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST,
                   PercReducaoBase, PercReducaoBaseST, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional,
                   ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, MotivoDeson, ValorICMSOperacao, 
                   PercentualDiferimento, ValoICMSDiferido, 
                   Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, 
                   ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono,
                   Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten,
                   Aliquota_adRem_ICMS_Reten, Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem,
                   Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido, Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido
            FROM            NFModelo5565_Itens_ICMS WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Itens_ICMS()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    CST = int.Parse(tab.Rows[0]["CST"].ToString()),
                    IVA = decimal.Parse(tab.Rows[0]["IVA"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                    ReducaoBaseCalculo = decimal.Parse(tab.Rows[0]["ReducaoBaseCalculo"].ToString()),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    AliquotaST = decimal.Parse(tab.Rows[0]["AliquotaST"].ToString()),
                    ReducaoBaseCalculoST = decimal.Parse(tab.Rows[0]["ReducaoBaseCalculoST"].ToString()),
                    BaseCalculoST = decimal.Parse(tab.Rows[0]["BaseCalculoST"].ToString()),
                    ValorST = decimal.Parse(tab.Rows[0]["ValorST"].ToString()),
                    PercReducaoBase = decimal.Parse(tab.Rows[0]["PercReducaoBase"].ToString()),
                    PercReducaoBaseST = decimal.Parse(tab.Rows[0]["PercReducaoBaseST"].ToString()),
                    AliquotaCreditoSimplesNacional = decimal.Parse(tab.Rows[0]["AliquotaCreditoSimplesNacional"].ToString()),
                    ValorCreditoSimplesNacional = decimal.Parse(tab.Rows[0]["ValorCreditoSimplesNacional"].ToString()),
                    ValorBaseCalculoSTRet = decimal.Parse(tab.Rows[0]["ValorBaseCalculoSTRet"].ToString()),
                    ValorSTRet = decimal.Parse(tab.Rows[0]["ValorSTRet"].ToString()),
                    ICMSDeson = decimal.Parse(tab.Rows[0]["ICMSDeson"].ToString()),
                    MotivoDeson = tab.Rows[0]["MotivoDeson"].ToString(),
                    ValorICMSOperacao = decimal.Parse(tab.Rows[0]["ValorICMSOperacao"].ToString()),
                    PercentualDiferimento = decimal.Parse(tab.Rows[0]["PercentualDiferimento"].ToString()),
                    ValoICMSDiferido = decimal.Parse(tab.Rows[0]["ValoICMSDiferido"].ToString()),
                    Valor_do_ICMS_Próprio_do_Substituto = decimal.Parse(tab.Rows[0]["Valor_do_ICMS_Proprio_do_Substituto"].ToString()),
                    Base_FCP = decimal.Parse(tab.Rows[0]["Base_FCP"].ToString()),
                    Aliquota_FCP = decimal.Parse(tab.Rows[0]["Aliquota_FCP"].ToString()),
                    Valor_FCP = decimal.Parse(tab.Rows[0]["Valor_FCP"].ToString()),
                    Base_FCP_ST = decimal.Parse(tab.Rows[0]["Base_FCP_ST"].ToString()),
                    Aliquota_FCP_ST = decimal.Parse(tab.Rows[0]["Aliquota_FCP_ST"].ToString()),
                    Valor_FCP_ST = decimal.Parse(tab.Rows[0]["Valor_FCP_ST"].ToString()),
                    Base_FCP_Ret = decimal.Parse(tab.Rows[0]["Base_FCP_Ret"].ToString()),
                    Aliquota_FCP_Ret = decimal.Parse(tab.Rows[0]["Aliquota_FCP_Ret"].ToString()),
                    Valor_FCP_Ret = decimal.Parse(tab.Rows[0]["Valor_FCP_Ret"].ToString()),
                    ValorBaseCalculoSTRetDest = decimal.Parse(tab.Rows[0]["ValorBaseCalculoSTRetDest"].ToString()),
                    ValorSTRetDest = decimal.Parse(tab.Rows[0]["ValorSTRetDest"].ToString()),
                    Qtd_Tributada_BC_Mono = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono"].ToString()),
                    Aliquota_adRem_ICMS = decimal.Parse(tab.Rows[0]["Aliquota_adRem_ICMS"].ToString()),
                    Valor_Tributado_BC_Mono = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono"].ToString()),
                    Qtd_Tributada_BC_Mono_Reten = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono_Reten"].ToString()),
                    Aliquota_adRem_ICMS_Reten = decimal.Parse(tab.Rows[0]["Aliquota_adRem_ICMS_Reten"].ToString()),
                    Valor_Tributado_BC_Mono_Reten = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono_Reten"].ToString()),
                    Percentual_Reducao_Aliquota_AdRem = decimal.Parse(tab.Rows[0]["Percentual_Reducao_Aliquota_AdRem"].ToString()),
                    Motivo_Reducao_AdRem = tab.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                    Qtd_Tributada_BC_Mono_Retido = decimal.Parse(tab.Rows[0]["Qtd_Tributada_BC_Mono_Retido"].ToString()),
                    Aliquota_adRem_ICMS_Retido = decimal.Parse(tab.Rows[0]["Aliquota_adRem_ICMS_Retido"].ToString()),
                    Valor_Tributado_BC_Mono_Retido = decimal.Parse(tab.Rows[0]["Valor_Tributado_BC_Mono_Retido"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// Interstate ICMS row of one item. The destination and sender amounts and rates are parsed
        /// as decimals, and GUID is unboxed as Guid. Returns null when the item has no such row.
        /// </summary>
        public Dados.NFModelo5565_Itens_ICMS_InterEstaduais Itens_ICMS_InterEstaduais_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, ValorICMSUFDestino, ValorICMSUFRemetente,
                   PercICMSFCPUFDestino, ValorICMSFCPUFDestino, AliquotaInterEnvolvidas, PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino
            FROM            NFModelo5565_Itens_ICMS_InterEstaduais WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_Itens_ICMS_InterEstaduais()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    BaseCalculoICMSUFDestino = decimal.Parse(tab.Rows[0]["BaseCalculoICMSUFDestino"].ToString()),
                    AliquotaICMSUFDestino = decimal.Parse(tab.Rows[0]["AliquotaICMSUFDestino"].ToString()),
                    ValorICMSUFDestino = decimal.Parse(tab.Rows[0]["ValorICMSUFDestino"].ToString()),
                    ValorICMSUFRemetente = decimal.Parse(tab.Rows[0]["ValorICMSUFRemetente"].ToString()),
                    PercICMSFCPUFDestino = decimal.Parse(tab.Rows[0]["PercICMSFCPUFDestino"].ToString()),
                    ValorICMSFCPUFDestino = decimal.Parse(tab.Rows[0]["ValorICMSFCPUFDestino"].ToString()),
                    AliquotaInterEnvolvidas = decimal.Parse(tab.Rows[0]["AliquotaInterEnvolvidas"].ToString()),
                    PercProvICMSInterEstadual = decimal.Parse(tab.Rows[0]["PercProvICMSInterEstadual"].ToString()),
                    Base_Calculo_FCP_UF_Destino = decimal.Parse(tab.Rows[0]["Base_Calculo_FCP_UF_Destino"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// IPI row of one item. Class, producer CNPJ, seal and framework codes stay as text, CST is
        /// an int, and amounts are decimals. Returns null when the item has no IPI.
        /// </summary>
        public Dados.NFModelo5565_itens_IPI Itens_IPI_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, ClasseEnquadramento,
            CNPJProdutor, CodigoSelo, QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, Aliquota
            FROM            NFModelo5565_itens_IPI WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_IPI()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    ClasseEnquadramento = tab.Rows[0]["ClasseEnquadramento"].ToString(),
                    CNPJProdutor = tab.Rows[0]["CNPJProdutor"].ToString(),
                    CodigoSelo = tab.Rows[0]["CodigoSelo"].ToString(),
                    QuantidadeSelo = decimal.Parse(tab.Rows[0]["QuantidadeSelo"].ToString()),
                    CodigoEnquadramento = tab.Rows[0]["CodigoEnquadramento"].ToString(),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    CST = int.Parse(tab.Rows[0]["CST"].ToString()),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Quantidade = decimal.Parse(tab.Rows[0]["Quantidade"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// TOP (1) with ORDER BY ID DESC picks the newest import-tax row for the item when several
        /// exist. All amounts, customs expenses and IOF are parsed as decimals.
        /// </summary>
        public Dados.NFModelo5565_itens_Imposto_Importacao Itens_Imposto_Importacao_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT TOP (1) ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, DespesaAduaneira, IOF
            FROM   NFModelo5565_itens_Imposto_Importacao WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID
            ORDER BY ID DESC");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_Imposto_Importacao()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                    DespesaAduaneira = decimal.Parse(tab.Rows[0]["DespesaAduaneira"].ToString()),
                    IOF = decimal.Parse(tab.Rows[0]["IOF"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// Import-declaration row of one item. DataDI and DataDesembaraco are unboxed as DateTime
        /// and must be non-null. ValorAFRMM is parsed as a decimal.
        /// </summary>
        public Dados.NFModelo5565_itens_Declaracao_Importacao Itens_Declaracao_Importacao_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, DataDesembaraco, ViaTransporte, ValorAFRMM, 
            TipoIntermedio, CNPJ, UFTerceiro, Exportador 
            FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_Declaracao_Importacao()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    NumeroDI = tab.Rows[0]["NumeroDI"].ToString(),
                    DataDI = (DateTime)tab.Rows[0]["DataDI"],
                    LocalDesembaraco = tab.Rows[0]["LocalDesembaraco"].ToString(),
                    UFDesembaraco = tab.Rows[0]["UFDesembaraco"].ToString(),
                    DataDesembaraco = (DateTime)tab.Rows[0]["DataDesembaraco"],
                    ViaTransporte = tab.Rows[0]["ViaTransporte"].ToString(),
                    ValorAFRMM = decimal.Parse(tab.Rows[0]["ValorAFRMM"].ToString()),
                    TipoIntermedio = tab.Rows[0]["TipoIntermedio"].ToString(),
                    CNPJ = tab.Rows[0]["CNPJ"].ToString(),
                    UFTerceiro = tab.Rows[0]["UFTerceiro"].ToString(),
                    Exportador = tab.Rows[0]["Exportador"].ToString(),
                };
            }
            return null;
        }

        /// <summary>
        /// Same mapping as above, but filtered only by note. When the note has several
        /// declarations, the first row returned is mapped, and with no ORDER BY the server decides
        /// which row that is.
        /// </summary>
        public Dados.NFModelo5565_itens_Declaracao_Importacao Itens_Declaracao_Importacao_SelectByNotaFiscalID_Unico(long NotaFiscalID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, NumeroDI, DataDI, LocalDesembaraco, UFDesembaraco, DataDesembaraco, ViaTransporte, ValorAFRMM, 
            TipoIntermedio, CNPJ, UFTerceiro, Exportador 
            FROM NFModelo5565_itens_Declaracao_Importacao WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_Declaracao_Importacao()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    NumeroDI = tab.Rows[0]["NumeroDI"].ToString(),
                    DataDI = (DateTime)tab.Rows[0]["DataDI"],
                    LocalDesembaraco = tab.Rows[0]["LocalDesembaraco"].ToString(),
                    UFDesembaraco = tab.Rows[0]["UFDesembaraco"].ToString(),
                    DataDesembaraco = (DateTime)tab.Rows[0]["DataDesembaraco"],
                    ViaTransporte = tab.Rows[0]["ViaTransporte"].ToString(),
                    ValorAFRMM = decimal.Parse(tab.Rows[0]["ValorAFRMM"].ToString()),
                    TipoIntermedio = tab.Rows[0]["TipoIntermedio"].ToString(),
                    CNPJ = tab.Rows[0]["CNPJ"].ToString(),
                    UFTerceiro = tab.Rows[0]["UFTerceiro"].ToString(),
                    Exportador = tab.Rows[0]["Exportador"].ToString(),
                };
            }
            return null;
        }

        /// <summary>
        /// PIS row of one item. AliquotaReais holds the per-unit rate next to the percentage
        /// Aliquota, and both are parsed as decimals with the base and quantity.
        /// </summary>
        public Dados.NFModelo5565_itens_PIS Itens_PIS_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor
            FROM  NFModelo5565_itens_PIS WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_PIS()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    CST = int.Parse(tab.Rows[0]["CST"].ToString()),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Quantidade = decimal.Parse(tab.Rows[0]["Quantidade"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                    AliquotaReais = decimal.Parse(tab.Rows[0]["AliquotaReais"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// COFINS row of one item, with the same columns and parsing as the PIS lookup above.
        /// </summary>
        public Dados.NFModelo5565_itens_COFINS Itens_COFINS_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, BaseCalculo, Quantidade, Aliquota, AliquotaReais, Valor
            FROM NFModelo5565_itens_COFINS WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_COFINS()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    CST = int.Parse(tab.Rows[0]["CST"].ToString()),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Quantidade = decimal.Parse(tab.Rows[0]["Quantidade"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                    AliquotaReais = decimal.Parse(tab.Rows[0]["AliquotaReais"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// ISSQN row of one item. Municipality, service-list item, IndISS and country codes are
        /// parsed as int. IndIncentivo uses bool.Parse on the column's text, which accepts the
        /// "True"/"False" form a bit column's ToString produces.
        /// </summary>
        public Dados.NFModelo5565_itens_ISSQN Itens_ISSQN_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, NFItenID, NotaFiscalID, Tipo, BaseCalculo, Valor, Aliquota, CodigoMunicipioFatoGerador, ItemListaServicos, 
                  ValorDeducao, Outro, DescIncond, DescCond, ISSRet, IndISS, CodigoServico, 
                  CodigoMunicipioIncideImposto, CodigoPais, NumeroProcesso, IndIncentivo
            FROM  NFModelo5565_itens_ISSQN WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_ISSQN()
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    NFItenID = long.Parse(tab.Rows[0]["NFItenID"].ToString()),
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    Tipo = tab.Rows[0]["Tipo"].ToString(),
                    BaseCalculo = decimal.Parse(tab.Rows[0]["BaseCalculo"].ToString()),
                    Valor = decimal.Parse(tab.Rows[0]["Valor"].ToString()),
                    Aliquota = decimal.Parse(tab.Rows[0]["Aliquota"].ToString()),
                    CodigoMunicipioFatoGerador = int.Parse(tab.Rows[0]["CodigoMunicipioFatoGerador"].ToString()),
                    ItemListaServicos = int.Parse(tab.Rows[0]["ItemListaServicos"].ToString()),
                    ValorDeducao = decimal.Parse(tab.Rows[0]["ValorDeducao"].ToString()),
                    Outro = decimal.Parse(tab.Rows[0]["Outro"].ToString()),
                    DescIncond = decimal.Parse(tab.Rows[0]["DescIncond"].ToString()),
                    DescCond = decimal.Parse(tab.Rows[0]["DescCond"].ToString()),
                    ISSRet = decimal.Parse(tab.Rows[0]["ISSRet"].ToString()),
                    IndISS = int.Parse(tab.Rows[0]["IndISS"].ToString()),
                    CodigoServico = tab.Rows[0]["CodigoServico"].ToString(),
                    CodigoMunicipioIncideImposto = int.Parse(tab.Rows[0]["CodigoMunicipioIncideImposto"].ToString()),
                    CodigoPais = int.Parse(tab.Rows[0]["CodigoPais"].ToString()),
                    NumeroProcesso = tab.Rows[0]["NumeroProcesso"].ToString(),
                    IndIncentivo = bool.Parse(tab.Rows[0]["IndIncentivo"].ToString()),
                };
            }
            return null;
        }

        /// <summary>
        /// Most fuel values are unboxed directly rather than parsed, so each column must arrive
        /// with the exact SQL type (decimal, int, long) and be non-null. The newest row wins
        /// through ORDER BY ID DESC when an item has several.
        /// </summary>
        public Dados.NFModelo5565_itens_Combustivel Itens_Combustivel_SelectByNotaFiscalID(long NotaFiscalID, long NFItenID)
        {
            var sql = string.Format(@"
            SELECT ID, GUID, NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, Percentual_Petroleo_GLP, 
                Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, Qtde_Combustivel_Faturada_Temperatura_Ambiente, 
                UFConsumo, Base_CIDE, Aliquota_CIDE, Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, 
                Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF
            FROM            NFModelo5565_itens_Combustivel WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID and NFItenID = @NFItenID
            ORDER BY ID DESC");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFItenID", NFItenID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_itens_Combustivel
                {
                    ID = long.Parse(tab.Rows[0]["ID"].ToString()),
                    GUID = (Guid)tab.Rows[0]["GUID"],
                    NFItenID = (long)tab.Rows[0]["NFItenID"],
                    NotaFiscalID = (long)tab.Rows[0]["NotaFiscalID"],
                    Codigo_ANP = tab.Rows[0]["Codigo_ANP"].ToString(),
                    Descricao_ANP = tab.Rows[0]["Descricao_ANP"].ToString(),
                    Percentual_GasNatural_GLP = (decimal)tab.Rows[0]["Percentual_GasNatural_GLP"],
                    Percentual_Petroleo_GLP = (decimal)tab.Rows[0]["Percentual_Petroleo_GLP"],
                    Percentual_GasNaturalImportado_GLP = (decimal)tab.Rows[0]["Percentual_GasNaturalImportado_GLP"],
                    ValorPartida = (decimal)tab.Rows[0]["ValorPartida"],
                    CODIF = tab.Rows[0]["CODIF"].ToString(),
                    Qtde_Combustivel_Faturada_Temperatura_Ambiente = (decimal)tab.Rows[0]["Qtde_Combustivel_Faturada_Temperatura_Ambiente"],
                    UFConsumo = tab.Rows[0]["UFConsumo"].ToString(),
                    Base_CIDE = (decimal)tab.Rows[0]["Base_CIDE"],
                    Aliquota_CIDE = (decimal)tab.Rows[0]["Aliquota_CIDE"],
                    Valor_CIDE = (decimal)tab.Rows[0]["Valor_CIDE"],
                    NumeroBico = tab.Rows[0]["NumeroBico"].ToString(),
                    NumeroBomba = tab.Rows[0]["NumeroBomba"].ToString(),
                    NumeroTanque = tab.Rows[0]["NumeroTanque"].ToString(),
                    Valor_Inicio_Abastecimento = (decimal)tab.Rows[0]["Valor_Inicio_Abastecimento"],
                    Valor_Final_Abastecimento = (decimal)tab.Rows[0]["Valor_Final_Abastecimento"],
                    Percentual_Mistura_BioDiesel = (decimal)tab.Rows[0]["Percentual_Mistura_BioDiesel"],
                    Indicador_Importacao = (int)tab.Rows[0]["Indicador_Importacao"],
                    Cod_UF_Importador = (int)tab.Rows[0]["Cod_UF_Importador"],
                    Percentual_Origem_UF = (decimal)tab.Rows[0]["Percentual_Origem_UF"],
                };
            }
            return null;
        }

        /// <summary>
        /// Builds the printable header from one row that LEFT-joins the note to its send record,
        /// emitter, recipient, transport and totals. A missing child leaves NULL columns: text
        /// fields become empty strings, transport weights become 0 and volume quantity becomes
        /// null. Most totals are unboxed directly and need a totals row. Several send or transport
        /// rows produce several result rows, and only the first is mapped.
        /// </summary>
        public NFModelo5565_Print Print_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"
                                            select 		 
                                                n.NotaFiscalID,
                                                n.EmpresaID,
                                                e.Chave,
                                                n.NaturezaOperacao,
                                                e.NumeroProtocolo,
                                                n.Numero,
                                                n.Modelo,
                                                n.Serie,
                                                n.DataEmissao,
                                                n.DataSaidaOuEntrada,
                                                n.Tipo,
                                                n.Finalidade,
                                                n.Info_ContribuINTe,

                                                n.Enviada,
                                                n.ComErro,
                                                n.Cancelado,

                                                em.Razao as EmitenteRazao,
                                                em.CNPJCPF as EmitenteCNPJ,
                                                em.IE as EmitenteIE,
                                                em.IM as EmitenteIM,
                                                em.Logradouro as EmitenteLogradouro,
                                                em.Numero as EmitenteNumero,
                                                em.Complemento as EmitenteComplemento,
                                                em.Bairro as EmitenteBairro,
                                                em.Municipio as EmitenteMunicipio,
                                                em.UF as EmitenteUF,
                                                em.CEP as EmitenteCEP,
                                                em.Telefone as EmitenteFone,

                                                d.Razao as DestinatarioRazao,
                                                d.CNPJCPF as DestinatarioCNPJ,
                                                d.IE as DestinatarioIE,
                                                d.Logradouro as DestinatarioLogradouro,
                                                d.Numero as DestinatarioNumero,
                                                d.Complemento as DestinatarioComplemento,
                                                d.Bairro as DestinatarioBairro,
                                                d.Municipio as DestinatarioMunicipio,
                                                d.UF as DestinatarioUF,
                                                d.CEP as DestinatarioCEP,
                                                d.Telefone as DestinatarioFone,
                                                d.Email as DestinatarioEmail,

                                                t.Nome as TransporteRazao,
                                                t.CNPJCPF as TransporteCNPJ,
                                                t.IE as TransporteIE,
                                                t.Logradouro as TransporteLogradouro,
                                                t.Municipio as TransporteMunicipio,
                                                t.UF as TransporteUF,
                                                t.Modalidade as TransporteModalidade,
                                                t.Veiculo_Placa as TransporteVeiculoPlaca,
		                                        t.Veiculo_RTNC as TransporteVeiculoRTNC,
		                                        t.Veiculo_UF as TransporteVeiculoUF,
		                                        t.Volume_Quantidade as TransporteVolumeQuantidade,
		                                        t.Volume_Especie as TransporteVolumeEspecie,
		                                        t.Volume_Marca as TransporteVolumeMarca,
		                                        t.Volume_Numeracao as TransporteVolumeNumeracao,
		                                        t.Volume_Peso_Liquido as TransporteVolumeLiquido,
		                                        t.Volume_Peso_Bruto as TransporteVolumeBruto,

                                                tot.BaseCalculo_ICMS,
		                                        tot.Valor_ICMS,
		                                        tot.BaseCalculo_ICMSST,
		                                        tot.Valor_ICMSST,
		                                        tot.Total_Prod_Serv,
		                                        tot.Frete,
		                                        tot.Seguro,
		                                        tot.Desconto,
		                                        tot.OUTRO,
		                                        tot.IPI,
		                                        tot.TotTrib,
		                                        tot.Total_NF,
                                                tot.Valor_FCP_ST,
                                                tot.Valor_IPI_Devolvido,
		                                        tot.Total_Servico,
		                                        tot.Base_Calculo_ISSQN,
		                                        tot.Valor_ISSQN

		                                    from NFModelo5565 n WITH (NOLOCK) 
		                                    LEFT JOIN NFModelo5565_Envio e WITH (NOLOCK) on n.NotaFiscalID = e.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Emitente em WITH (NOLOCK) on n.NotaFiscalID = em.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Destinatario d WITH (NOLOCK) on n.NotaFiscalID = d.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Transporte t WITH (NOLOCK) on n.NotaFiscalID = t.NotafiscalID
                                            LEFT JOIN NFModelo5565_Totais tot WITH (NOLOCK) on n.NotaFiscalID = tot.NotafiscalID
            WHERE n.NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                // DataEmissao goes through ToString and DateTime.Parse in the current culture.
                // DataSaida becomes null when the column is empty. Enviada, ComErro and Cancelado
                // are unboxed as bool from the bit columns.
                return new NFModelo5565_Print()
                {
                    NotaFiscalID = long.Parse(tab.Rows[0]["NotaFiscalID"].ToString()),
                    EmpresaID = int.Parse(tab.Rows[0]["EmpresaID"].ToString()),
                    Chave = tab.Rows[0]["Chave"].ToString(),
                    NaturezaOperacao = tab.Rows[0]["NaturezaOperacao"].ToString(),
                    Protocolo = tab.Rows[0]["NumeroProtocolo"].ToString(),
                    Numero = int.Parse(tab.Rows[0]["Numero"].ToString()),
                    Modelo = int.Parse(tab.Rows[0]["Modelo"].ToString()),
                    Serie = int.Parse(tab.Rows[0]["Serie"].ToString()),
                    DataEmissao = DateTime.Parse(tab.Rows[0]["DataEmissao"].ToString()),
                    DataSaida = tab.Rows[0]["DataSaidaOuEntrada"].ToString() == "" ? (DateTime?)null : (DateTime?)tab.Rows[0]["DataSaidaOuEntrada"],
                    Tipo = int.Parse(tab.Rows[0]["Tipo"].ToString()),
                    Finalidade = int.Parse(tab.Rows[0]["Finalidade"].ToString()),
                    Info_ContribuINTe = tab.Rows[0]["Info_ContribuINTe"].ToString(),

                    Enviada = (bool)(tab.Rows[0]["Enviada"]),
                    ComErro = (bool)(tab.Rows[0]["ComErro"]),
                    Cancelado = (bool)(tab.Rows[0]["Cancelado"]),

                    //Emitente
                    EmitenteRazao = tab.Rows[0]["EmitenteRazao"].ToString(),
                    EmitenteCNPJ = tab.Rows[0]["EmitenteCNPJ"].ToString(),
                    EmitenteIE = tab.Rows[0]["EmitenteIE"].ToString(),
                    EmitenteIM = tab.Rows[0]["EmitenteIM"].ToString(),
                    EmitenteLogradouro = tab.Rows[0]["EmitenteLogradouro"].ToString(),
                    EmitenteNumero = tab.Rows[0]["EmitenteNumero"].ToString(),
                    EmitenteComplemento = tab.Rows[0]["EmitenteComplemento"].ToString(),
                    EmitenteBairro = tab.Rows[0]["EmitenteBairro"].ToString(),
                    EmitenteMunicipio = tab.Rows[0]["EmitenteMunicipio"].ToString(),
                    EmitenteUF = tab.Rows[0]["EmitenteUF"].ToString(),
                    EmitenteCEP = tab.Rows[0]["EmitenteCEP"].ToString(),
                    EmitenteFone = tab.Rows[0]["EmitenteFone"].ToString(),

                    //Destinatario
                    DestinatarioRazao = tab.Rows[0]["DestinatarioRazao"].ToString(),
                    DestinatarioCNPJ = tab.Rows[0]["DestinatarioCNPJ"].ToString(),
                    DestinatarioIE = tab.Rows[0]["DestinatarioIE"].ToString(),
                    DestinatarioLogradouro = tab.Rows[0]["DestinatarioLogradouro"].ToString(),
                    DestinatarioNumero = tab.Rows[0]["DestinatarioNumero"].ToString(),
                    DestinatarioComplemento = tab.Rows[0]["DestinatarioComplemento"].ToString(),
                    DestinatarioBairro = tab.Rows[0]["DestinatarioBairro"].ToString(),
                    DestinatarioMunicipio = tab.Rows[0]["DestinatarioMunicipio"].ToString(),
                    DestinatarioUF = tab.Rows[0]["DestinatarioUF"].ToString(),
                    DestinatarioCEP = tab.Rows[0]["DestinatarioCEP"].ToString(),
                    DestinatarioFone = tab.Rows[0]["DestinatarioFone"].ToString(),
                    DestinatarioEmail = tab.Rows[0]["DestinatarioEmail"].ToString(),

                    //Transporte
                    TransporteRazao = tab.Rows[0]["TransporteRazao"].ToString(),
                    TransporteCNPJ = tab.Rows[0]["TransporteCNPJ"].ToString(),
                    TransporteIE = tab.Rows[0]["TransporteIE"].ToString(),
                    TransporteLogradouro = tab.Rows[0]["TransporteLogradouro"].ToString(),
                    TransporteMunicipio = tab.Rows[0]["TransporteMunicipio"].ToString(),
                    TransporteUF = tab.Rows[0]["TransporteUF"].ToString(),
                    TransporteModalidade = tab.Rows[0]["TransporteModalidade"].ToString(),
                    TransporteVeiculoPlaca = tab.Rows[0]["TransporteVeiculoPlaca"].ToString(),
                    TransporteVeiculoRTNC = tab.Rows[0]["TransporteVeiculoRTNC"].ToString(),
                    TransporteVeiculoUF = tab.Rows[0]["TransporteVeiculoUF"].ToString(),
                    TransporteVolumeQuantidade = tab.Rows[0]["TransporteVolumeQuantidade"].ToString() == "" ? (long?)null : (long?)tab.Rows[0]["TransporteVolumeQuantidade"],
                    TransporteVolumeEspecie = tab.Rows[0]["TransporteVolumeEspecie"].ToString(),
                    TransporteVolumeMarca = tab.Rows[0]["TransporteVolumeMarca"].ToString(),
                    TransporteVolumeNumeracao = tab.Rows[0]["TransporteVolumeNumeracao"].ToString(),
                    TransporteVolumeLiquido = tab.Rows[0]["TransporteVolumeLiquido"].ToString() == "" ? 0 : (decimal)tab.Rows[0]["TransporteVolumeLiquido"],
                    TransporteVolumeBruto = tab.Rows[0]["TransporteVolumeBruto"].ToString() == "" ? 0 : (decimal)tab.Rows[0]["TransporteVolumeBruto"],

                    //Totais
                    BaseCalculo_ICMS = (decimal)tab.Rows[0]["BaseCalculo_ICMS"],
                    Valor_ICMS = (decimal)tab.Rows[0]["Valor_ICMS"],
                    BaseCalculo_ICMSST = (decimal)tab.Rows[0]["BaseCalculo_ICMSST"],
                    Valor_ICMSST = (decimal)tab.Rows[0]["Valor_ICMSST"],
                    Total_Prod_Serv = (decimal)tab.Rows[0]["Total_Prod_Serv"],
                    Frete = (decimal)tab.Rows[0]["Frete"],
                    Seguro = (decimal)tab.Rows[0]["Seguro"],
                    Desconto = (decimal)tab.Rows[0]["Desconto"],
                    OUTRO = (decimal)tab.Rows[0]["OUTRO"],
                    IPI = (decimal)tab.Rows[0]["IPI"],
                    TotTrib = (decimal)tab.Rows[0]["TotTrib"],
                    Total_NF = (decimal)tab.Rows[0]["Total_NF"],
                    Valor_FCP_ST = tab.Rows[0]["Valor_FCP_ST"].ToString() == "" ? 0 : (decimal)tab.Rows[0]["Valor_FCP_ST"],
                    Valor_IPI_Devolvido = tab.Rows[0]["Valor_IPI_Devolvido"].ToString() == "" ? 0 : (decimal)tab.Rows[0]["Valor_IPI_Devolvido"],
                    Total_Servico = (decimal)tab.Rows[0]["Total_Servico"],
                    Base_Calculo_ISSQN = (decimal)tab.Rows[0]["Base_Calculo_ISSQN"],
                    Valor_ISSQN = (decimal)tab.Rows[0]["Valor_ISSQN"],
                };
            }
            return null;
        }

        public List<NFModelo5565_Print.Itens> Print_Itens_SelectByNotaFiscalID(long NotaFiscalID)
        {
            // Each item is LEFT-joined to its ICMS and IPI rows on NFItenID alone. "order by 1"
            // sorts by the first column, NFItenID, so the printed lines follow the item IDs.
            var sql = string.Format(@"
            SELECT i.NFItenID, i.NotaFiscalID, i.Codigo, i.Descricao, i.NCM, i.Origem, icms.CST, i.CFOP, i.Unidade, i.Quantidade, i.ValorUnit, i.ValorTotal,
            icms.BaseCalculo as BaseIcms, icms.Valor as ValorIcms, ipi.Valor as ValorIpi, icms.Aliquota as AliqIcms, ipi.Aliquota as AliqIpi, i.InfAdProd
            FROM NFModelo5565_Itens i WITH (NOLOCK) 
            LEFT JOIN	NFModelo5565_Itens_ICMS icms WITH (NOLOCK) on i.NFItenID = icms.NFItenID
            LEFT JOIN	NFModelo5565_itens_IPI ipi WITH (NOLOCK) on i.NFItenID = ipi.NFItenID
            where i.NotaFiscalID = @NotaFiscalID
            order by 1 ");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                var vTabela = new List<NFModelo5565_Print.Itens>();
                foreach (DataRow linha in tab.Rows)
                {
                    var vItens = new NFModelo5565_Print.Itens();
                    vItens.NFItenID = long.Parse(linha["NFItenID"].ToString());
                    vItens.NotaFiscalID = long.Parse(linha["NotaFiscalID"].ToString());
                    vItens.Origem = int.Parse(linha["Origem"].ToString());
                    vItens.Codigo = linha["Codigo"].ToString();
                    vItens.Descricao = linha["Descricao"].ToString();
                    vItens.InfAdProd = linha["InfAdProd"].ToString();
                    vItens.NCM = linha["NCM"].ToString();
                    // CST, BaseIcms, ValorIcms and AliqIcms are parsed without a fallback, so an
                    // item without an ICMS row makes the mapping throw FormatException.
                    vItens.CST = int.Parse(linha["CST"].ToString());
                    vItens.CFOP = linha["CFOP"].ToString();
                    vItens.Unidade = linha["Unidade"].ToString();
                    vItens.Quantidade = decimal.Parse(linha["Quantidade"].ToString());
                    vItens.ValorUnit = decimal.Parse(linha["ValorUnit"].ToString());
                    vItens.ValorTotal = decimal.Parse(linha["ValorTotal"].ToString());
                    vItens.BaseIcms = decimal.Parse(linha["BaseIcms"].ToString());
                    vItens.ValorIcms = decimal.Parse(linha["ValorIcms"].ToString());
                    // The IPI values fall back to 0 when the item has no IPI row. The same
                    // fallback applies to AliqIpi below.
                    vItens.ValorIpi = linha["ValorIpi"].ToString() == "" ? 0 : decimal.Parse(linha["ValorIpi"].ToString());
                    vItens.AliqIcms = decimal.Parse(linha["AliqIcms"].ToString());
                    vItens.AliqIpi = linha["AliqIpi"].ToString() == "" ? 0 : decimal.Parse(linha["AliqIpi"].ToString());

                    vTabela.Add(vItens);
                }
                return vTabela;
            }
            return null;
        }

        public List<NFModelo5565_Print.Cobranca> Print_Cobrancas_SelectByNotaFiscalID(long NotaFiscalID)
        {
            // Sorted only by due date, unlike Cobranca_SelectByNotaFiscalID, which sorts by Tipo
            // first.
            var sql = string.Format(@"
            SELECT  ID, NotaFiscalID, Numero, Vencimento, Valor, Tipo
            FROM NFModelo5565_Cobranca WITH (NOLOCK) 
            where NotaFiscalID = @NotaFiscalID
            order by Vencimento");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                var vTabela = new List<NFModelo5565_Print.Cobranca>();
                foreach (DataRow linha in tab.Rows)
                {
                    var vCobranca = new NFModelo5565_Print.Cobranca();
                    vCobranca.Tipo = linha["Tipo"].ToString();
                    vCobranca.Numero = linha["Numero"].ToString();
                    // A NULL Valor prints as 0, and a NULL Vencimento stays null. Non-empty values
                    // are parsed from text in the current culture.
                    vCobranca.Valor = linha["Valor"].ToString() == "" ? 0 : decimal.Parse(linha["Valor"].ToString());
                    vCobranca.Vencimento = linha["Vencimento"].ToString() == "" ? (DateTime?)null : DateTime.Parse(linha["Vencimento"].ToString());

                    vTabela.Add(vCobranca);
                }
                return vTabela;
            }
            return null;
        }

        /// <summary>
        /// Maps the first technical-contact row of the note. ID is parsed as an int and
        /// NotaFiscalID is unboxed as a long. Returns null when the note has no technical contact.
        /// </summary>
        public Dados.NFModelo5565_ResponsavelTecnico ResponsavelTecnico_SelectByNotaFiscalID(long NotaFiscalID)
        {
            var sql = string.Format(@"SELECT ID, NotaFiscalID, CNPJ, Contato, Email, TeleFone  " +
                    "FROM NFModelo5565_ResponsavelTecnico WITH (NOLOCK) " +
                    "WHERE NotaFiscalID = @NotaFiscalID");

            cn.ComandoSQL.CommandText = sql;
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            ErrorComando error = new ErrorComando();
            DataTable tab = cn.ExecutaSelect(ref error);
            if (tab != null && tab.Rows.Count > 0)
            {
                return new Dados.NFModelo5565_ResponsavelTecnico()
                {
                    ID = int.Parse(tab.Rows[0]["ID"].ToString()),
                    NotaFiscalID = (long)tab.Rows[0]["NotaFiscalID"],
                    CNPJ = tab.Rows[0]["CNPJ"].ToString(),
                    Contato = tab.Rows[0]["Contato"].ToString(),
                    Email = tab.Rows[0]["Email"].ToString(),
                    TeleFone = tab.Rows[0]["TeleFone"].ToString()
                };
            }
            return null;
        }
    }
}
