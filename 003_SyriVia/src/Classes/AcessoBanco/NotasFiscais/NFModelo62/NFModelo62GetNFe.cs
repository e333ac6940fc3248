/*
 * Reads and reserves model 62 fiscal notes in SQL Server for the sending and cancelling workers.
 * Queue methods find companies with pending notes, reserve single notes or batches by setting
 * EmProcessamento through stored procedures or UPDATE ... OUTPUT batches, and later release a
 * reservation or mark it as failed. The Select...ByNotaFiscalID methods then load the note header
 * and each child table into objects. Every method works on the one command of the shared _cn
 * connection, setting its text, type and parameters before calling ExecutaSelect. Calls on one
 * instance must therefore run one at a time, and methods that add parameters without clearing
 * first depend on what the previous call left on the command.
 */
using SyriVia;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Enuns;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;


namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Holds one Connection for its whole lifetime. Some helpers reset or restore parts of its
    /// command after use: parameters, timeout, type and text. Most readers only overwrite the text
    /// and add parameters.
    /// </summary>
    public class NFModelo62GetNFe
    {

        private const string ClaimTransactionBeginSql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            ";

        private const string ClaimTransactionCommitSql = @"
            COMMIT TRANSACTION;
            ";

        /// <summary>
        /// Shared connection whose ComandoSQL is reused by every query in the class. Its
        /// CommandTimeout is changed for a single call by ExecutarComTimeoutConsole and
        /// ExecutarConsultaFilaWebService, and each of them puts the old value back afterwards.
        /// </summary>
        private SyriVia.Connection _cn;
        /// <summary>
        /// Seconds given to the command while ExecutarComTimeoutConsole runs a queue, claim or
        /// maintenance query. The previous timeout is restored afterwards, so other queries keep
        /// the connection's own timeout.
        /// </summary>
        private const int TimeoutConsultaConsoleSegundos = 30;

        private SyriVia.BusinessObject.UsuarioBO _userBO = new SyriVia.BusinessObject.UsuarioBO()
        {
            UserID = 1,
            Login = "admin@nfcom.example",
        };


        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 nf = new();
        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente emitente = new();
        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario destinatario = new();
        List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens> itens = new();
        List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS> itens_icms = new();
        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais totais = new();


        /// <summary>
        /// Creates the connection once; every query issued by this instance goes through it.
        /// Concurrent calls on one instance would therefore overwrite each other's command text and
        /// parameters.
        /// </summary>
        public NFModelo62GetNFe()
        {
            _cn = new SyriVia.Connection();
        }

        /// <summary>
        /// Turns a stored postal code into digits of at least eight characters. A null input is
        /// treated as empty, and a value with nothing left after Utils.FiltraNumeros yields an
        /// empty string. A shorter value is left-padded with zeros, so a filtered 123456 becomes
        /// 00123456.
        /// </summary>
        private static string NormalizarCep(string? cep)
        {
            var somenteDigitos = Utils.FiltraNumeros(cep ?? string.Empty);
            if (string.IsNullOrWhiteSpace(somenteDigitos))
            {
                return string.Empty;
            }

            // PadLeft only adds zeros in front: a filtered 1234567 becomes 01234567. A value of
            // eight or more characters, such as 123456789, passes through unchanged and is not
            // truncated.
            return somenteDigitos.Length >= 8
                ? somenteDigitos
                : somenteDigitos.PadLeft(8, '0');
        }

        /// <summary>
        /// Lists the unsent, error-free notes of one company with emitter and certificate columns,
        /// oldest DataCadastro first. NOLOCK reads do not wait for rows locked by a claim in
        /// progress, so a note being reserved elsewhere can still appear here. The LEFT JOIN keeps
        /// notes whose company has no ConfiguracoesCertificado row, with null certificate columns,
        /// and yields one row per matching configuration row.
        /// </summary>
        public DataTable? CacheSelectByData(int empresaId)
        {

            //Busca todas as notas que ainda não foram processadas

            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.NumeroNF, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, cc.Validade as CertificadoVencimento,
                    n.DataCadastro , n.CadastroID
                    FROM NFModelo62 n WITH (NOLOCK) 
                    INNER JOIN NFModelo62_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 0 and n.ComErro = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";
            // Text mode is set because the shared command may still be in stored procedure mode
            // from a queue query run earlier on the same instance.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            var retorno = new ErrorComando();
            // Errors reported through retorno are not examined; the caller receives only the table
            // that ExecutaSelect returns.
            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Runs the same selection as CacheSelectByData(int), but without NOLOCK hints, so it reads
        /// only committed rows and can wait on locks held by claims. The select runs inside an
        /// explicit transaction with XACT_ABORT ON, so a runtime error rolls that transaction back.
        /// Unlike the NOLOCK variant, it turns failure into a DataException, which makes the
        /// returned table non-null.
        /// </summary>
        public DataTable CacheSelectByDataSegura(int empresaId)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, n.TipoAmbiente,
                           e.Razao AS Emitente, e.CNPJCPF AS EmitenteCNPJ,
                           e.UF AS EmitenteUF, e.Codigo_Mun AS EmitenteCodMunicipio,
                           n.Serie, n.NumeroNF, cc.Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                           cc.Validade AS CertificadoVencimento,
                           n.DataCadastro, n.CadastroID
                      FROM NFModelo62 AS n
                      INNER JOIN NFModelo62_Emitente AS e
                              ON e.NotaFiscalID = n.NotaFiscalID
                      LEFT JOIN ConfiguracoesCertificado AS cc
                             ON cc.EmpresaID = n.EmpresaID
                     WHERE n.EmpresaID = @EmpresaID
                       AND n.Enviada = 0
                       AND n.ComErro = 0
                     ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Either a reported failure or a null table raises. The database message is preferred,
            // and the fixed text is used only when that message is blank.
            if (!retorno.Success || dt == null)
            {
                throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                    ? "Falha ao consultar pendências NFCom da empresa."
                    : retorno.Mensagem);
            }

            return dt;
        }

        /// <summary>
        /// Variant without a company filter that returns pending notes of all companies together.
        /// Rows are ordered only by DataCadastro, so different companies' notes are interleaved by
        /// age.
        /// </summary>
        public DataTable? CacheSelectByData()
        {

            //Busca todas as notas que ainda não foram processadas

            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.NumeroNF, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado, cc.Validade as CertificadoVencimento,
                    n.DataCadastro , n.CadastroID
                    FROM NFModelo62 n WITH (NOLOCK) 
                    INNER JOIN NFModelo62_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 0 and n.ComErro = 0
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";
            _cn.ComandoSQL.CommandText = sql;

            var retorno = new ErrorComando();
            return _cn.ExecutaSelect(ref retorno);
        }

        /// <summary>
        /// Each wrapper passes a fixed band name that still goes through NormalizarFaixa, so the
        /// procedure always receives the canonical spelling.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesEnvio()
        {
            return SelectEmpresasNotasPendentesEnvio("Todas");
        }

        /// <summary>
        /// Asks for the Ate20 band. How companies are grouped into bands is decided inside
        /// up_selNFModelo62_EmpresasPendentesEnvio, not here.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesEnvioAte20()
        {
            return SelectEmpresasNotasPendentesEnvio("Ate20");
        }

        /// <summary>
        /// Asks for Maior20. NormalizarFaixa also accepts the longer spelling MaiorQue20 and maps
        /// it to this same value.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesEnvioMaiorQue20()
        {
            return SelectEmpresasNotasPendentesEnvio("Maior20");
        }

        /// <summary>
        /// Public entry for any band name. An unknown name raises ArgumentException from
        /// NormalizarFaixa while the parameter is being built, before any query is executed.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesEnvio(string faixa)
        {
            return SelectEmpresasPorProcedureObrigatoria("up_selNFModelo62_EmpresasPendentesEnvio", faixa);
        }

        /// <summary>
        /// Cancellation counterpart of the sending wrappers; it uses band Todas and the
        /// cancellation procedure.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesCancelamento()
        {
            return SelectEmpresasNotasPendentesCancelamento("Todas");
        }

        /// <summary>
        /// Asks the cancellation procedure for the Ate20 band.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesCancelamentoAte20()
        {
            return SelectEmpresasNotasPendentesCancelamento("Ate20");
        }

        /// <summary>
        /// Asks the cancellation procedure for the Maior20 band.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesCancelamentoMaiorQue20()
        {
            return SelectEmpresasNotasPendentesCancelamento("Maior20");
        }

        /// <summary>
        /// Public cancellation entry for any band name. It has the same normalization and the same
        /// ArgumentException on unknown text as the sending entry.
        /// </summary>
        public List<int> SelectEmpresasNotasPendentesCancelamento(string faixa)
        {
            return SelectEmpresasPorProcedureObrigatoria("up_selNFModelo62_EmpresasPendentesCancelamento", faixa);
        }

        private List<int> SelectEmpresasPorProcedureObrigatoria(string procedureName, string faixa)
        {
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            // Clearing first drops parameters left by an earlier call, so the procedure receives
            // only @Faixa.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = procedureName;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Faixa", NormalizarFaixa(faixa)));

            return ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    // The table is disposed before throwing. The null-conditional call covers the
                    // case where no table came back at all.
                    dt?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? $"Falha técnica ao consultar empresas pendentes NFCom pela procedure {procedureName}."
                        : retorno.Mensagem);
                }

                // LerEmpresasDoDataTable disposes dt after reading it, so nothing here touches the
                // table after this call.
                return LerEmpresasDoDataTable(dt);
            });
        }

        /// <summary>
        /// Maps a band name, compared case-insensitively, to the exact spelling the procedures
        /// expect. For example, ate20 becomes Ate20, and both maior20 and MaiorQue20 become
        /// Maior20. Any other text, including null or an empty string, fails every test and raises
        /// ArgumentException quoting the value.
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

            // Two spellings are accepted for the same band, and both leave as Maior20.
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

            // Throws instead of defaulting, so a mistyped band cannot silently turn into Todas.
            throw new ArgumentException($"Faixa de pendência NFCom inválida: '{faixa}'.", nameof(faixa));
        }

        /// <summary>
        /// Runs one query with the command timeout set to TimeoutConsultaConsoleSegundos. The
        /// finally block puts the previous timeout back, so the change does not outlive the call
        /// even when executar throws. Only the timeout is restored; the command text, type and
        /// parameters set for the query stay on the shared command.
        /// </summary>
        private T ExecutarComTimeoutConsole<T>(Func<T> executar)
        {
            var timeoutOriginal = _cn.ComandoSQL.CommandTimeout;
            try
            {
                _cn.ComandoSQL.CommandTimeout = TimeoutConsultaConsoleSegundos;
                return executar();
            }
            finally
            {
                _cn.ComandoSQL.CommandTimeout = timeoutOriginal;
            }
        }

        /// <summary>
        /// Collects positive EmpresaID values in row order. Each value goes through ToString and
        /// int.TryParse, so DBNull (empty text), non-numeric text and values of zero or below are
        /// skipped; duplicates are kept. An empty table gives an empty list. The table is disposed
        /// here, so callers hand over its ownership.
        /// </summary>
        private static List<int> LerEmpresasDoDataTable(DataTable dt)
        {
            var empresas = new List<int>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    // Example: rows holding 12, DBNull, 0 and 12 produce the list [12, 12].
                    if (int.TryParse(row["EmpresaID"]?.ToString(), out var empresaId) && empresaId > 0)
                    {
                        empresas.Add(empresaId);
                    }
                }
            }

            dt?.Dispose();
            return empresas;
        }

        /// <summary>
        /// Same result as SelectEmpresasNotasPendentesEnvio(), which uses band Todas.
        /// </summary>
        public List<int> CacheSelectEmpresasPendentesEnvio()
        {
            return SelectEmpresasNotasPendentesEnvio();
        }

        public DataTable? CacheSelecionarPendenciasDeEnvioPorEmpresa(int empresaId, int quantidadeMaxima)
        {
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            // Clearing first means the procedure receives exactly @EmpresaID and @Take.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = "up_selNFModelo62_ClaimPendenciasPorEmpresa";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Take", quantidadeMaxima));

            return ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    dt?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? "Falha ao reservar pendencias de envio NFCom da empresa."
                        : retorno.Mensagem);
                }

                return dt;
            });
        }

        /// <summary>
        /// Alias that forwards take as quantidadeMaxima to
        /// CacheSelecionarPendenciasDeEnvioPorEmpresa.
        /// </summary>
        public DataTable? CacheClaimPendenciasSelectByEmpresa(int empresaId, int take)
        {
            return CacheSelecionarPendenciasDeEnvioPorEmpresa(empresaId, take);
        }

        public DataTable ManutencaoReabrirNotasPresas(int take = 500)
        {
            return ExecutarManutencaoFiscal("up_selNFModelo62_ReabrirNotasPresas", take, false);
        }

        public DataTable ManutencaoMarcarPendenciasSemCertificado(int take = 500)
        {
            return ExecutarManutencaoFiscal("up_selNFModelo62_MarcarPendenciasSemCertificado", take, true);
        }

        private DataTable ExecutarManutencaoFiscal(string procedure, int take, bool incluirCadastroID)
        {
            // Out-of-range values fall back to the ceiling instead of failing. A take of 200 stays
            // 200, while 0, -3 and 750 all become 500.
            var takeNormalizado = take > 0 && take <= 500 ? take : 500;
            var originalCommandType = _cn.ComandoSQL.CommandType;
            var originalCommandText = _cn.ComandoSQL.CommandText;
            try
            {
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
                _cn.ComandoSQL.CommandText = procedure;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Take", takeNormalizado));
                if (incluirCadastroID)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", Utils.SyncUserIDSistema));
                }

                return ExecutarComTimeoutConsole(() =>
                {
                    var retorno = new ErrorComando();
                    var dt = _cn.ExecutaSelect(ref retorno);
                    if (!retorno.Success || dt == null)
                    {
                        dt?.Dispose();
                        // Maintenance failures go through CreateMaintenanceException, which keeps
                        // the SQL error number; the other helpers of this class throw plain
                        // DataExceptions without it.
                        throw CreateMaintenanceException(retorno,
                            $"Falha técnica na manutenção fiscal NFCom pela procedure {procedure}.");
                    }

                    return dt;
                });
            }
            finally
            {
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandType = originalCommandType;
                _cn.ComandoSQL.CommandText = originalCommandText;
            }
        }

        /// <summary>
        /// Builds the DataException for maintenance failures, using the database message when
        /// present and otherwise the fallback text. When retorno carries a SQL error number, it is
        /// stored under the key CodigoErroSql in Exception.Data, so handlers can branch on the
        /// number without parsing the message. A null retorno yields the fallback message and no
        /// data entry.
        /// </summary>
        private static DataException CreateMaintenanceException(ErrorComando retorno, string fallbackMessage)
        {
            // retorno?.Mensagem turns a null retorno into a null message, so IsNullOrWhiteSpace
            // picks the fallback. The other branch, which dereferences retorno, is reached only
            // when retorno is not null.
            var exception = new DataException(string.IsNullOrWhiteSpace(retorno?.Mensagem)
                ? fallbackMessage
                : retorno.Mensagem);
            if (retorno != null)
            {
                if (retorno.CodigoErroSql.HasValue)
                {
                    exception.Data["CodigoErroSql"] = retorno.CodigoErroSql.Value;
                }
            }

            return exception;
        }

        /// <summary>
        /// Localiza em uma consulta curta a empresa proprietária da NFCom.
        /// </summary>
        public int? SelectEmpresaIdPorNota(long notaFiscalId)
        {
            // Rejects zero and negative ids before the shared command is touched.
            if (notaFiscalId <= 0) throw new ArgumentOutOfRangeException(nameof(notaFiscalId));

            // Parameters are cleared before the query and again after a successful one, so this
            // lookup neither inherits a parameter nor leaves one behind on that path.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // READPAST skips a row locked by another transaction instead of waiting. A note being
            // claimed at this moment therefore returns no row, and the method returns null.
            // Callers must read null as either an unknown note or a busy one.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 EmpresaID
                  FROM dbo.NFModelo62 WITH (READPAST)
                 WHERE NotaFiscalID = @NotaFiscalID;";
            // Typed as BigInt to match the long id, rather than letting the provider infer the
            // type from the value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", SqlDbType.BigInt)
            {
                Value = notaFiscalId
            });

            // The using declaration disposes the table when the method ends, after the id has been
            // read from it.
            using var dt = ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var resultado = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || resultado == null)
                {
                    resultado?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? "Falha ao localizar a empresa da NFCom pontual."
                        : retorno.Mensagem);
                }

                return resultado;
            });

            _cn.ComandoSQL.Parameters.Clear();
            // Returns null for no row, a DBNull EmpresaID, text that does not parse, or a value of
            // zero or below. Only a positive id comes back.
            return dt.Rows.Count > 0 &&
                   dt.Rows[0]["EmpresaID"] != DBNull.Value &&
                   int.TryParse(dt.Rows[0]["EmpresaID"].ToString(), out var empresaId) &&
                   empresaId > 0
                ? empresaId
                : null;
        }

        /// <summary>
        /// Reserva uma NFCom exata com todos os filhos de geração, sem alterar as fronteiras por empresa/lote.
        /// A empresa é opcional e entra apenas como política derivada da nota.
        /// </summary>
        public DataTable? CacheClaimPendenciaSelectByEmpresaNota(int? empresaId, long notaFiscalId)
        {
            // Claims one exact note in a single UPDATE ... OUTPUT. The CTE locks the row with
            // UPDLOCK and ROWLOCK but uses READPAST, so a note another worker holds is skipped
            // rather than waited on. The note must be unsent and error-free, with emitter,
            // recipient, item, totals and billing rows plus a certificate configuration for its
            // company. A note already in processing is retaken only if its start time is null or
            // more than 15 minutes old: one started at 10:00 is retaken at 10:16 but not at 10:14.
            // An empty table means nothing was reserved.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;

                ;WITH Alvo AS
                (
                    SELECT n.NotaFiscalID
                    FROM dbo.NFModelo62 n WITH (READPAST, UPDLOCK, ROWLOCK)
                    WHERE (@EmpresaID IS NULL OR n.EmpresaID = @EmpresaID)
                      AND n.NotaFiscalID = @NotaFiscalID
                      AND n.Enviada = 0
                      AND n.ComErro = 0
                      AND EXISTS (SELECT 1 FROM dbo.NFModelo62_Emitente AS e WHERE e.NotaFiscalID = n.NotaFiscalID)
                      AND EXISTS (SELECT 1 FROM dbo.NFModelo62_Destinatario AS d WHERE d.NotaFiscalID = n.NotaFiscalID)
                      AND EXISTS (SELECT 1 FROM dbo.NFModelo62_Itens AS i WHERE i.NotaFiscalID = n.NotaFiscalID)
                      AND EXISTS (SELECT 1 FROM dbo.NFModelo62_Totais AS t WHERE t.NotaFiscalID = n.NotaFiscalID)
                      AND EXISTS (SELECT 1 FROM dbo.NFModelo62_Faturamento AS f WHERE f.NotaFiscalID = n.NotaFiscalID)
                      AND EXISTS (SELECT 1 FROM dbo.ConfiguracoesCertificado AS cc WHERE cc.EmpresaID = n.EmpresaID)
                      AND (
                            ISNULL(n.EmProcessamento, 0) = 0
                            OR (n.EmProcessamento = 1
                                AND (n.DataProcessamentoInicio IS NULL
                                     OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE())))
                          )
                )
                UPDATE n
                   SET EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(),
                       DataProcessamentoFim = NULL
                  OUTPUT
                       inserted.NotaFiscalID,
                       inserted.GUID,
                       inserted.EmpresaID,
                       inserted.TipoAmbiente,
                       e.Razao AS Emitente,
                       e.CNPJCPF AS EmitenteCNPJ,
                       e.UF AS EmitenteUF,
                       e.Codigo_Mun AS EmitenteCodMunicipio,
                       inserted.Serie,
                       inserted.NumeroNF,
                       cc.Certificado AS Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                       cc.Validade AS CertificadoVencimento,
                       inserted.DataCadastro,
                       inserted.CadastroID,
                       tentativa.ID AS TentativaEnvioID,
                       tentativa.Chave AS TentativaEnvioChave,
                       tentativa.DigestValue AS TentativaEnvioDigestValue,
                       tentativa.ArquivoXml AS TentativaEnvioArquivoXml,
                       tentativa.CaminhoXmlRelativo AS TentativaEnvioCaminhoXmlRelativo,
                       tentativa.DataCriacao AS TentativaEnvioDataCriacao,
                       tentativa.Status AS TentativaEnvioStatus,
                       CONVERT(bit, CASE WHEN ISNULL(deleted.EmProcessamento, 0) = 1 THEN 1 ELSE 0 END) AS ProcessamentoRecuperado,
                       deleted.DataProcessamentoInicio AS DataProcessamentoInicioAnterior
                  FROM dbo.NFModelo62 n
                  INNER JOIN Alvo alvo ON alvo.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo62_Emitente e WITH (READPAST) ON e.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST) ON cc.EmpresaID = n.EmpresaID
                  OUTER APPLY
                  (
                       SELECT TOP 1 t.ID, t.Chave, t.DigestValue, t.ArquivoXml,
                                    t.CaminhoXmlRelativo, t.DataCriacao, t.Status
                       FROM dbo.NFModelo62_TentativaEnvio t WITH (NOLOCK)
                       WHERE t.NotaFiscalID = n.NotaFiscalID
                         AND t.TipoAmbiente = n.TipoAmbiente
                         AND t.Ativa = 1
                       ORDER BY t.ID DESC
                   ) tentativa;
            COMMIT TRANSACTION;
            ";

            // ExecutarClaimPontual binds the ids and runs the batch. Each returned row carries the
            // newest active TentativaEnvio with the same TipoAmbiente, or nulls when none exists
            // through OUTER APPLY. It also carries ProcessamentoRecuperado = 1 when an earlier
            // reservation was taken over, and that reservation's start time.
            return ExecutarClaimPontual(empresaId, notaFiscalId, sql,
                "Falha técnica ao reservar a NFCom exata para envio.");
        }

        /// <summary>
        /// Returns the raw table of companies with pending cancellations for band Todas, under the
        /// console timeout. Unlike SelectEmpresasNotasPendentesCancelamento, it does not convert
        /// rows to ids, drop invalid ones or dispose the table, so the caller owns it.
        /// </summary>
        public DataTable? CacheSelectEmpresasPendentesCancelamento()
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = "up_selNFModelo62_EmpresasPendentesCancelamento";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Faixa", "Todas"));
            return ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    dt?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? "Falha técnica ao consultar empresas com cancelamentos NFCom pendentes pela procedure up_selNFModelo62_EmpresasPendentesCancelamento."
                        : retorno.Mensagem);
                }

                return dt;
            });
        }

        /// <summary>
        /// Claims a batch of cancellations for one company through a procedure, passing take
        /// unchanged. A failure raises DataException, so the returned table is non-null.
        /// </summary>
        public DataTable? CacheClaimCancelamentosSelectByEmpresa(int empresaId, int take)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = "up_selNFModelo62_ClaimCancelamentosPorEmpresa";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Take", take));
            return ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    dt?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem)
                        ? "Falha técnica ao reservar cancelamentos NFCom pela procedure up_selNFModelo62_ClaimCancelamentosPorEmpresa."
                        : retorno.Mensagem);
                }

                return dt;
            });
        }

        /// <summary>
        /// Reserva uma NFCom exata para cancelar sem consultar todas as notas pendentes da empresa.
        /// A empresa é opcional e entra apenas como política derivada da nota.
        /// </summary>
        public DataTable? CacheClaimCancelamentoSelectByEmpresaNota(int? empresaId, long notaFiscalId)
        {
            // Claims one note for cancellation. CROSS APPLY takes the newest Envio row (highest
            // ID) that is approved ('S'), has StatusProtocolo 100 or 150 and has Cancelada = 'N';
            // a note without such a row is not reserved. The note must be sent, flagged Cancelar
            // and not Cancelado, and, as in the sending claim, either free or held for more than
            // 15 minutes. The output gives that Envio row's key and protocol, the cancellation
            // reason, the certificate columns, and CadastroID taken from CanceladoID when set,
            // otherwise from CadastroID.
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                SET NOCOUNT ON;
                DECLARE @LockTimeoutMinutes int = 15;

                ;WITH Alvo AS
                (
                    SELECT n.NotaFiscalID, env.ID AS EnvioID
                    FROM dbo.NFModelo62 n WITH (READPAST, UPDLOCK, ROWLOCK)
                    CROSS APPLY
                    (
                        SELECT TOP 1 envio.ID, envio.CancelamentoStatus, envio.CancelamentoData
                        FROM dbo.NFModelo62_Envio envio WITH (READPAST)
                        WHERE envio.NotaFiscalID = n.NotaFiscalID
                          AND envio.Aprovada = 'S'
                          AND envio.StatusProtocolo IN (100, 150)
                          AND envio.Cancelada = 'N'
                        ORDER BY envio.ID DESC
                    ) env
                    WHERE (@EmpresaID IS NULL OR n.EmpresaID = @EmpresaID)
                      AND n.NotaFiscalID = @NotaFiscalID
                      AND n.Enviada = 1
                      AND n.Cancelar = 1
                      AND n.Cancelado = 0
                      AND (
                            ISNULL(n.EmProcessamento, 0) = 0
                            OR (n.EmProcessamento = 1
                                AND (n.DataProcessamentoInicio IS NULL
                                     OR n.DataProcessamentoInicio < DATEADD(MINUTE, -@LockTimeoutMinutes, GETDATE())))
                          )
                )
                UPDATE n
                   SET EmProcessamento = 1,
                       DataProcessamentoInicio = GETDATE(),
                       DataProcessamentoFim = NULL
                  OUTPUT
                       inserted.NotaFiscalID,
                       inserted.GUID,
                       inserted.EmpresaID,
                       inserted.TipoAmbiente,
                       e.Razao AS Emitente,
                       e.CNPJCPF AS EmitenteCNPJ,
                       e.UF AS EmitenteUF,
                       e.Codigo_Mun AS EmitenteCodMunicipio,
                       inserted.Serie,
                       inserted.NumeroNF,
                       env.Chave,
                       env.NumeroProtocolo,
                       inserted.MotivoCancelamento,
                       cc.Certificado AS Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                       ISNULL(inserted.CanceladoID, inserted.CadastroID) AS CadastroID,
                       inserted.DataCadastro
                  FROM dbo.NFModelo62 n
                  INNER JOIN Alvo alvo ON alvo.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo62_Emitente e WITH (READPAST) ON e.NotaFiscalID = n.NotaFiscalID
                  INNER JOIN dbo.NFModelo62_Envio env WITH (READPAST) ON env.ID = alvo.EnvioID
                  INNER JOIN dbo.ConfiguracoesCertificado cc WITH (READPAST) ON cc.EmpresaID = n.EmpresaID;
            COMMIT TRANSACTION;
            ";

            // Uses the same validation and parameters as the sending claim; only the SQL and the
            // failure text differ.
            return ExecutarClaimPontual(empresaId, notaFiscalId, sql,
                "Falha técnica ao reservar a NFCom exata para cancelamento.");
        }

        private DataTable? ExecutarClaimPontual(int? empresaId, long notaFiscalId, string sql,
            string mensagemFalha)
        {
            if (empresaId.HasValue && empresaId.Value <= 0) throw new ArgumentOutOfRangeException(nameof(empresaId));
            if (notaFiscalId <= 0) throw new ArgumentOutOfRangeException(nameof(notaFiscalId));

            // Text mode is required because both claims are inline batches, not stored procedures.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            // The explicit SqlDbType.Int keeps the parameter typed even when its value is DBNull.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", SqlDbType.Int)
            {
                Value = empresaId.HasValue ? empresaId.Value : DBNull.Value
            });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", SqlDbType.BigInt) { Value = notaFiscalId });

            return ExecutarComTimeoutConsole(() =>
            {
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    dt?.Dispose();
                    throw new DataException(string.IsNullOrWhiteSpace(retorno.Mensagem) ? mensagemFalha : retorno.Mensagem);
                }

                return dt;
            });
        }

        /// <summary>
        /// Reserva o lote de pendências do Web Service da empresa.
        /// </summary>
        public DataTable? CacheClaimPendenciasWebServiceSelectByEmpresa(int empresaId, int take = 500)
        {
            // take defaults to 500 and is passed as given, without the 1-to-500 clamp that
            // ExecutarManutencaoFiscal applies.
            return ExecutarClaimWebService(
                "up_selNFModelo62_WebServiceClaimPendenciasPorEmpresa",
                empresaId,
                take,
                "Falha ao reservar pendencias NFCom da empresa autenticada.");
        }

        /// <summary>
        /// Reserva o lote de cancelamentos do Web Service da empresa.
        /// </summary>
        public DataTable? CacheClaimCancelamentosWebServiceSelectByEmpresa(int empresaId, int take = 500)
        {
            // Cancellation counterpart with the same argument handling and failure exception as
            // the pending-send claim.
            return ExecutarClaimWebService(
                "up_selNFModelo62_WebServiceClaimCancelamentosPorEmpresa",
                empresaId,
                take,
                "Falha ao reservar cancelamentos NFCom da empresa autenticada.");
        }

        private DataTable? ExecutarClaimWebService(string procedure, int empresaId, int take, string mensagemFalha)
        {
            // Rejects a company id of zero or below before the shared command is modified.
            if (empresaId <= 0) throw new ArgumentOutOfRangeException(nameof(empresaId));

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = procedure;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Take", take));
            return ExecutarConsultaFilaWebService(empresaId, procedure, mensagemFalha);
        }

        /// <summary>
        /// Runs the prepared query with a 15-second timeout, half of the console timeout, and times
        /// it with a Stopwatch. On failure it disposes any table and throws
        /// FilaFiscalConsultaException carrying the company, operation name, elapsed time and
        /// reason. The finally block clears the parameters and restores the previous timeout on
        /// both paths; the command text and type stay as set.
        /// </summary>
        private DataTable? ExecutarConsultaFilaWebService(int empresaId, string operacao, string mensagemFalha)
        {
            var timeoutOriginal = _cn.ComandoSQL.CommandTimeout;
            // Started before the query, so Elapsed covers the ExecutaSelect call up to the point
            // of failure.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _cn.ComandoSQL.CommandTimeout = 15;
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (!retorno.Success || dt == null)
                {
                    var motivo = string.IsNullOrWhiteSpace(retorno.Mensagem) ? mensagemFalha : retorno.Mensagem;
                    dt?.Dispose();
                    throw new SyriVia.Classes.AcessoDados.NotasFiscais.FilaFiscalConsultaException(
                        empresaId,
                        operacao,
                        stopwatch.Elapsed,
                        motivo);
                }

                return dt;
            }
            finally
            {
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandTimeout = timeoutOriginal;
            }
        }

        /// <summary>
        /// Libera imediatamente a reserva produzida por uma falha estrutural antes do SEFAZ.
        /// Registra erro apenas quando a empresa da nota não possui certificado configurado.
        /// </summary>
        public bool MarcarErroPreparacaoWebService(int empresaId, long notaFiscalId, string erro)
        {
            // A blank error becomes a fixed message, and other text is trimmed. A message over
            // 2000 characters is cut to its first 2000 to match the NVarChar(2000) parameter, so a
            // 2500-character error is stored as its first 2000 characters.
            var mensagem = string.IsNullOrWhiteSpace(erro) ? "Falha ao preparar a NFCom." : erro.Trim();
            if (mensagem.Length > 2000)
            {
                mensagem = mensagem.Substring(0, 2000);
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Runs in one transaction under an exclusive, transaction-owned application lock built
            // from a fixed prefix and the note id, waiting up to 30000 ms. A negative
            // sp_getapplock result raises error 51000, and CATCH rolls back and rethrows, which
            // reaches the caller as a DataException. The UPDATE flags ComErro = 1 and ends the
            // reservation only if the note belongs to @EmpresaID, is unsent, has no certificate
            // configuration for its company, and is not already in the finished error state. The
            // lock is released at COMMIT or ROLLBACK.
            _cn.ComandoSQL.CommandText = @"
                SET XACT_ABORT ON;
                BEGIN TRY
                    BEGIN TRAN;

                    DECLARE @Persistida bit = 0;
                    DECLARE @LockResult int,
                            @LockResource nvarchar(255);

                    SET @LockResource = CONCAT(N'ValbeVo:NFCom:', CONVERT(nvarchar(30), @NotaFiscalID));

                    EXEC @LockResult = sys.sp_getapplock
                         @Resource = @LockResource,
                         @LockMode = 'Exclusive',
                         @LockOwner = 'Transaction',
                         @LockTimeout = 30000;

                    IF @LockResult < 0
                        THROW 51000, N'Nao foi possivel reservar a NFCom para registrar o erro de preparacao.', 1;


                    UPDATE n WITH (UPDLOCK, ROWLOCK)
                       SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                               THEN DataInicioParadaUtc
                               ELSE NULL END,
                           ComErro = 1,
                           EmProcessamento = 0,
                           DataProcessamentoFim = GETDATE()
                      FROM NFModelo62 AS n
                     WHERE n.EmpresaID = @EmpresaID
                       AND n.NotaFiscalID = @NotaFiscalID
                       AND n.Enviada = 0
                       AND NOT EXISTS
                           (SELECT 1 FROM ConfiguracoesCertificado AS cc
                             WHERE cc.EmpresaID = n.EmpresaID)
                       AND
                           (ISNULL(n.ComErro, 0) = 0
                            OR ISNULL(n.EmProcessamento, 0) <> 0
                            OR n.DataProcessamentoFim IS NULL);

                    IF @@ROWCOUNT = 1
                        SET @Persistida = 1;
                    ELSE IF EXISTS
                    (
                        SELECT 1
                          FROM NFModelo62 AS n WITH (UPDLOCK, HOLDLOCK, ROWLOCK)
                         WHERE n.EmpresaID = @EmpresaID
                           AND n.NotaFiscalID = @NotaFiscalID
                           AND n.Enviada = 0
                           AND n.ComErro = 1
                           AND ISNULL(n.EmProcessamento, 0) = 0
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
                             FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
                            WHERE NotaFiscalID = @NotaFiscalID
                              AND Erro = @Erro
                       )
                    BEGIN
                        INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                        VALUES (@NotaFiscalID, GETDATE(), @Erro, @CadastroID);
                    END;

                    COMMIT TRAN;
                    SELECT @Persistida AS Atualizada;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
                    THROW;
                END CATCH;";
            // In the batch, @Persistida becomes 1 either when the UPDATE changed the row or when
            // the note is already in the finished error state without a certificate, so a repeated
            // call for the same note still returns true. The error row is inserted only when no
            // row with the same note and identical Erro text exists. UPDLOCK with HOLDLOCK on that
            // check stops two concurrent calls from both inserting it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalId));
            // Declared with size 2000, so the parameter length matches the truncation done above
            // instead of being inferred from the value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Erro", SqlDbType.NVarChar, 2000) { Value = mensagem });
            // The inserted error row is attributed to the system user id, not to the caller.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", Utils.SyncUserIDSistema));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Parameters are cleared before the success check, so the shared command is left empty
            // even when the method throws next.
            _cn.ComandoSQL.Parameters.Clear();
            if (!retorno.Success)
            {
                // Failures, including a timeout on the application lock, become a DataException
                // with the database message.
                throw new DataException(retorno.Mensagem);
            }

            // True only when the batch returned Atualizada = 1. False covers a note of another
            // company, an already sent note, a company that has a certificate, and an unknown
            // note.
            return dt != null && dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["Atualizada"]);
        }

        /// <summary>
        /// Libera a reserva da nota sem registrar erro, desde que não haja tentativa ativa já transmitida.
        /// </summary>
        public bool LiberarReservaSemErro(int empresaId, long notaFiscalId, bool cancellation = false)
        {
            // Clearing first ensures only the three parameters below reach the statement.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // Ends a reservation without flagging an error. With @Cancelamento = 0 the note must
            // be unsent and error-free; with 1 it must be sent, flagged Cancelar and not
            // Cancelado. In both modes nothing changes while the note has an active TentativaEnvio
            // with Status 'Transmitida'. The SELECT reads @@ROWCOUNT right after the UPDATE, so
            // Liberada is 1 only when that note was updated. For example, cancellation = true on
            // an unsent note returns false.
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62
                   SET EmProcessamento = 0,
                       DataProcessamentoFim = GETDATE()
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID
                   AND ((@Cancelamento = 0 AND Enviada = 0 AND ComErro = 0)
                     OR (@Cancelamento = 1 AND Enviada = 1 AND Cancelar = 1 AND Cancelado = 0))
                   AND NOT EXISTS
                       (SELECT 1
                          FROM NFModelo62_TentativaEnvio AS t
                         WHERE t.NotaFiscalID = NFModelo62.NotaFiscalID
                           AND t.Ativa = 1
                           AND t.Status = 'Transmitida');
                SELECT CAST(CASE WHEN @@ROWCOUNT = 1 THEN 1 ELSE 0 END AS bit) AS Liberada;";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalId));
            // The bool is sent as a bit parameter, matching the 0 and 1 comparisons in the
            // statement.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelamento", cancellation));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Cleared before the success check, so the command is left empty after both outcomes.
            _cn.ComandoSQL.Parameters.Clear();
            if (!retorno.Success)
            {
                throw new DataException(retorno.Mensagem);
            }

            return dt != null && dt.Rows.Count > 0 && Convert.ToBoolean(dt.Rows[0]["Liberada"]);
        }

        /// <summary>
        /// Returns up to quantidadeMaxima ids of one company's unsent, error-free notes, oldest
        /// DataCadastro first. NOLOCK means nothing is reserved, so another worker can claim a
        /// listed note before this caller acts on it. retorno is not examined: a null or empty
        /// table gives an empty list, so the result is never null despite the nullable signature.
        /// </summary>
        public List<long>? SelectNotaFiscalIdsByEmpresaID(long EmpresaID, int quantidadeMaxima)
        {

            //Busca todas as notas que ainda não foram processadas

            string sql = $@"
                    SELECT TOP (@Top) n.NotaFiscalID
                    FROM NFModelo62 n WITH (NOLOCK)
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 0 and n.ComErro = 0
                    ORDER BY n.DataCadastro";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
            // TOP (@Top) takes the limit as a parameter instead of formatting it into the SQL; a
            // value of 0 returns no rows.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Top", quantidadeMaxima));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            List<long> lstretorno = new List<long>();

            try
            {
                if (dt == null || dt.Rows.Count == 0)
                    return lstretorno;

                foreach (DataRow row in dt.Rows)
                {
                    // DBNull, non-numeric and non-positive ids are skipped rather than failing the
                    // whole list.
                    if (long.TryParse(row["NotaFiscalID"]?.ToString(), out long nfId) && nfId > 0)
                    {
                        lstretorno.Add(nfId);
                    }
                }

                return lstretorno;
            }
            finally
            {
                // The table is disposed on every path, including the early return for an empty
                // result.
                dt?.Dispose();
            }
        }

        /// <summary>
        /// Lists up to quantidadeMaxima notes of one company that are sent, flagged Cancelar and
        /// not Cancelado, and have an Envio row with Cancelada = 'N'. The inner join yields one row
        /// per such Envio row, so a note with two of them appears twice. Null and disposal handling
        /// match SelectNotaFiscalIdsByEmpresaID.
        /// </summary>
        public List<long>? SelectNotaFiscalIdsCancelamentoByEmpresaID(long EmpresaID, int quantidadeMaxima)
        {

            string sql = $@"
                    SELECT TOP (@Top) n.NotaFiscalID
                    FROM NFModelo62 n WITH (NOLOCK)
                    INNER JOIN NFModelo62_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                    WHERE n.EmpresaID = @EmpresaID
                      AND n.Enviada = 1
                      AND n.Cancelar = 1
                      AND n.Cancelado = 0
                      AND env.Cancelada = 'N'
                    ORDER BY n.DataCadastro";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Top", quantidadeMaxima));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            List<long> lstretorno = new List<long>();

            try
            {
                if (dt == null || dt.Rows.Count == 0)
                    return lstretorno;

                foreach (DataRow row in dt.Rows)
                {
                    if (long.TryParse(row["NotaFiscalID"]?.ToString(), out long nfId) && nfId > 0)
                    {
                        lstretorno.Add(nfId);
                    }
                }

                return lstretorno;
            }
            finally
            {
                dt?.Dispose();
            }
        }
        /// <summary>
        /// Loads one note's header row into a new NFModelo62, or returns null when the query fails
        /// or finds no row. Columns read with a direct cast, such as EmpresaID or DataEmissao, must
        /// be non-null and of the exact CLR type; a DBNull or another numeric type throws
        /// InvalidCastException. Nullable columns are detected with ToString() == "", which works
        /// because DBNull.Value converts to an empty string.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 SelectNotaFiscalByID(long NotaFiscalID)
        {

            string sql = $@"
				SELECT NotaFiscalID, GUID, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroNF, DataEmissao, DataSaidaOuEntrada, TipoEmissao, Finalidade, TipoFaturamento, Enviada, ComErro,
                Data_Contingencia, Just_Contingencia, CadastroID, DataCadastro, Cancelar, Cancelado, CanceladoID, DataCancelado, MotivoCancelamento, Observacao,
                CodigoMunicipioFatoGerador, IndPrePago, InfoAdFisco, InfoAdAnatel, CompraGov_TipoEnte, CompraGov_pRedutor
				FROM NFModelo62 WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            // This reader checks retorno.Success before using the table, unlike most of the
            // child-table readers below.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                var nf = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62();
                nf.NotaFiscalID = long.Parse(dt.Rows[0]["NotaFiscalID"].ToString());
                // GUID is parsed from its text form, so a DBNull value (empty text) throws
                // FormatException.
                nf.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                nf.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                nf.TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"];
                nf.Modelo = (int)dt.Rows[0]["Modelo"];
                nf.Serie = (int)dt.Rows[0]["Serie"];
                nf.NumeroNF = (int)dt.Rows[0]["NumeroNF"];
                nf.DataEmissao = (DateTime)dt.Rows[0]["DataEmissao"];
                nf.DataSaidaOuEntrada = dt.Rows[0]["DataSaidaOuEntrada"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataSaidaOuEntrada"];
                // These three go through int.Parse of the text, so they accept any integer column
                // type but still throw on DBNull.
                nf.TipoEmissao = int.Parse(dt.Rows[0]["TipoEmissao"].ToString());
                nf.Finalidade = int.Parse(dt.Rows[0]["Finalidade"].ToString());
                nf.TipoFaturamento = int.Parse(dt.Rows[0]["TipoFaturamento"].ToString());
                nf.Enviada = (bool)dt.Rows[0]["Enviada"];
                nf.ComErro = (bool)dt.Rows[0]["ComErro"];
                nf.Data_Contingencia = dt.Rows[0]["Data_Contingencia"].ToString() == "" ? null : (DateTime)dt.Rows[0]["Data_Contingencia"];
                nf.Just_Contingencia = dt.Rows[0]["Just_Contingencia"].ToString();
                nf.CadastroID = (int)dt.Rows[0]["CadastroID"];
                nf.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                nf.Cancelar = (bool)dt.Rows[0]["Cancelar"];
                // Cancelado becomes null on DBNull; a non-null value must come from a bit column
                // to unbox as bool.
                nf.Cancelado = dt.Rows[0]["Cancelado"].ToString() == "" ? null : (bool)dt.Rows[0]["Cancelado"];
                nf.CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int)dt.Rows[0]["CanceladoID"];
                nf.DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataCancelado"];
                nf.MotivoCancelamento = dt.Rows[0]["MotivoCancelamento"].ToString();
                nf.Observacao = dt.Rows[0]["Observacao"].ToString();
                // A missing municipality code or IndPrePago value becomes 0 rather than null.
                nf.CodigoMunicipioFatoGerador = dt.Rows[0]["CodigoMunicipioFatoGerador"] != DBNull.Value
                    ? (int)dt.Rows[0]["CodigoMunicipioFatoGerador"]
                    : 0;
                nf.IndPrePago = dt.Rows[0]["IndPrePago"] != DBNull.Value
                    ? (int)dt.Rows[0]["IndPrePago"]
                    : 0;
                nf.InfoAdFisco = dt.Rows[0]["InfoAdFisco"].ToString();
                nf.InfoAdAnatel = dt.Rows[0]["InfoAdAnatel"].ToString();
                // The CompraGov fields stay null when the column is DBNull; a non-null
                // CompraGov_pRedutor must be a decimal column for the unboxing cast to succeed.
                nf.CompraGov_TipoEnte = dt.Rows[0]["CompraGov_TipoEnte"] == DBNull.Value
                    ? null
                    : (int?)dt.Rows[0]["CompraGov_TipoEnte"];
                nf.CompraGov_pRedutor = dt.Rows[0]["CompraGov_pRedutor"] == DBNull.Value
                    ? null
                    : (decimal?)dt.Rows[0]["CompraGov_pRedutor"];
                return nf;
            }

            return null;
        }
        /// <summary>
        /// Loads the emitter row for a note, or null when there is no table or no row; retorno is
        /// not examined, so only the table decides the result. Only the first row is read.
        /// Codigo_Mun and CRT are cast directly and must be non-null int columns, while a DBNull
        /// Codigo_Pais becomes null.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente SelectEmitenteByNotaFiscalID(long NotaFiscalID)
        {


            string sql = $@"
            SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
            Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
            FROM            NFModelo62_Emitente WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (dt != null && dt.Rows.Count > 0)
            {

                var emitente = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente();

                // ID and NotaFiscalID are parsed from text, so they accept either int or bigint
                // columns.
                emitente.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                emitente.NotaFiscalID = long.Parse(dt.Rows[0]["NotaFiscalID"].ToString());
                emitente.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                emitente.Razao = dt.Rows[0]["Razao"].ToString();
                emitente.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                emitente.IE = dt.Rows[0]["IE"].ToString();
                emitente.IEST = dt.Rows[0]["IEST"].ToString();
                emitente.IM = dt.Rows[0]["IM"].ToString();
                emitente.CNAE = dt.Rows[0]["CNAE"].ToString();
                emitente.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                emitente.Numero = dt.Rows[0]["Numero"].ToString();
                emitente.Complemento = dt.Rows[0]["Complemento"].ToString();
                emitente.Bairro = dt.Rows[0]["Bairro"].ToString();
                emitente.Codigo_Mun = (int)dt.Rows[0]["Codigo_Mun"];
                emitente.Municipio = dt.Rows[0]["Municipio"].ToString();
                emitente.UF = dt.Rows[0]["UF"].ToString();
                // The stored CEP is normalized on read, so a value saved without leading zeros
                // comes back with eight digits.
                emitente.CEP = NormalizarCep(dt.Rows[0]["CEP"].ToString());
                emitente.Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() != "" ? (int)dt.Rows[0]["Codigo_Pais"] : null;
                emitente.Pais = dt.Rows[0]["Pais"].ToString();
                emitente.Telefone = dt.Rows[0]["Telefone"].ToString();
                emitente.CRT = (int)dt.Rows[0]["CRT"];
                emitente.Email = dt.Rows[0]["Email"].ToString();
                emitente.IE_UF_Destino = dt.Rows[0]["IE_UF_Destino"].ToString();

                return emitente;
            }
            return null;
        }
        /// <summary>
        /// Loads the recipient row the same way as the emitter: null when there is no table or row,
        /// first row only, retorno not examined. NotaFiscalID is unboxed as long and must be a
        /// bigint column. Codigo_Mun becomes 0 on DBNull, and IndicadorIE, Codigo_Pais and the
        /// contract dates become null. TipoAssinante and TipoUtilizacao are cast directly and must
        /// be present.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario SelectDestinatarioByNotaFiscalID(long NotaFiscalID)
        {

            string sql = $@"SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, idEstrangeiro, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal  FROM NFModelo62_Destinatario WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {
                var destinatario = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario();
                destinatario.ID = int.Parse(dt.Rows[0]["ID"].ToString());
                destinatario.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                destinatario.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                destinatario.Razao = dt.Rows[0]["Razao"].ToString();
                destinatario.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                destinatario.IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() != "" ? (int?)dt.Rows[0]["IndicadorIE"] : null;
                destinatario.IE = dt.Rows[0]["IE"].ToString();
                destinatario.IEST = dt.Rows[0]["IEST"].ToString();
                destinatario.IM = dt.Rows[0]["IM"].ToString();
                destinatario.CNAE = dt.Rows[0]["CNAE"].ToString();
                destinatario.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                destinatario.Numero = dt.Rows[0]["Numero"].ToString();
                destinatario.Complemento = dt.Rows[0]["Complemento"].ToString();
                destinatario.Bairro = dt.Rows[0]["Bairro"].ToString();
                destinatario.Codigo_Mun = dt.Rows[0]["Codigo_Mun"].ToString() != "" ? (int)dt.Rows[0]["Codigo_Mun"] : 0;
                destinatario.Municipio = dt.Rows[0]["Municipio"].ToString();
                destinatario.UF = dt.Rows[0]["UF"].ToString();
                // Applies the same eight-digit CEP normalization as the emitter.
                destinatario.CEP = NormalizarCep(dt.Rows[0]["CEP"].ToString());
                destinatario.Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() != "" ? (int?)dt.Rows[0]["Codigo_Pais"] : null;
                destinatario.Pais = dt.Rows[0]["Pais"].ToString();
                destinatario.Telefone = dt.Rows[0]["Telefone"].ToString();
                destinatario.Email = dt.Rows[0]["Email"].ToString();
                destinatario.idEstrangeiro = dt.Rows[0]["idEstrangeiro"].ToString();
                destinatario.CodigoConsumidor = dt.Rows[0]["CodigoConsumidor"].ToString();
                destinatario.TipoAssinante = (int)dt.Rows[0]["TipoAssinante"];
                destinatario.TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"];
                destinatario.NumContrato = dt.Rows[0]["NumContrato"].ToString();
                destinatario.InicioContrato = dt.Rows[0]["InicioContrato"].ToString() != "" ? (DateTime?)dt.Rows[0]["InicioContrato"] : null;
                destinatario.FimContrato = dt.Rows[0]["FimContrato"].ToString() != "" ? (DateTime?)dt.Rows[0]["FimContrato"] : null;
                destinatario.NumTerminalPrincipal = dt.Rows[0]["NumTerminalPrincipal"].ToString();
                destinatario.UFTerminalPrincipal = dt.Rows[0]["UFTerminalPrincipal"].ToString();

                return destinatario;
            }
            return null;
        }
        /// <summary>
        /// Loads every item of a note in ascending NFItenID order, or null (not an empty list) when
        /// there are none. An NFItenID that does not parse as int aborts the whole load with a
        /// FormatException naming the note. The decimal fields are unboxed directly and must be
        /// non-null decimal columns.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens>? SelectItensByNotaFiscalID(long NotaFiscalID)
        {
            var listitens = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens>();

            string sql = $@"SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro FROM NFModelo62_Itens WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID ORDER BY NFItenID ASC";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {

                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens itens = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens();
                    if (!int.TryParse(dr["NFItenID"]?.ToString(), out var nfItenId))
                    {
                        throw new FormatException($"NFItenID invalido para a nota {NotaFiscalID}.");
                    }

                    itens.NFItenID = nfItenId;
                    itens.NotaFiscalID = (long)dr["NotaFiscalID"];
                    itens.Codigo = dr["Codigo"].ToString();
                    itens.Descricao = dr["Descricao"].ToString();
                    // CNPJLD and CNPJCobrTerc differ on DBNull: the first becomes an empty string,
                    // the second becomes null.
                    itens.CNPJLD = dr["CNPJLD"] == DBNull.Value ? string.Empty : dr["CNPJLD"].ToString();
                    itens.CNPJCobrTerc = dr["CNPJCobrTerc"] == DBNull.Value ? null : dr["CNPJCobrTerc"].ToString();
                    itens.CodigoClassificacao = dr["CodigoClassificacao"].ToString();
                    // CFOP goes through Utils.FiltraNumeros and is then parsed. If the filtered
                    // text does not parse, for example when it is empty, the item gets CFOP 0
                    // instead of failing.
                    var cfopSomenteDigitos = Utils.FiltraNumeros(dr["CFOP"]?.ToString() ?? string.Empty);
                    itens.CFOP = int.TryParse(cfopSomenteDigitos, out var cfopNumerico) ? cfopNumerico : 0;
                    // Unidade is unboxed straight into eUnidadeModelo62, which needs the boxed
                    // column value to be of the enum's underlying type. A DBNull throws here.
                    itens.Unidade = (SyriVia.Enuns.eUnidadeModelo62)dr["Unidade"];
                    itens.QuantidadeFat = (decimal)dr["QuantidadeFat"];
                    itens.ValorUnit = (decimal)dr["ValorUnit"];
                    itens.ValorTotal = (decimal)dr["ValorTotal"];
                    itens.UnidadeTrib = dr["UnidadeTrib"].ToString();
                    itens.QuantidadeTrib = (decimal)dr["QuantidadeTrib"];
                    itens.ValorUnitTrib = (decimal)dr["ValorUnitTrib"];
                    itens.Desconto = (decimal)dr["Desconto"];
                    itens.Outro = (decimal)dr["Outro"];

                    listitens.Add(itens);
                }

                return listitens;
            }
            return null;
        }

        /// <summary>
        /// Loads the ICMS rows of all items of a note, in whatever order the server returns them,
        /// or null when none exist. CST text is uppercased and parsed with Enum.Parse into
        /// eTributacaoICMS, so text that is neither a member name nor a number throws
        /// ArgumentException and aborts the load. All decimal columns are unboxed directly and must
        /// be non-null.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS>? SelectICMSByNotaFiscalID(long NotaFiscalID)
        {
            string sql = $@"SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal FROM NFModelo62_Itens_ICMS WITH (NOLOCK)
                                WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {
                var lstIcm = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS>();
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS itens_icms = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS();
                    itens_icms.ID = int.Parse(dr["ID"].ToString());
                    // NFItenID links each ICMS row to an item. Here it is unboxed as long and must
                    // be a bigint column, while SelectItensByNotaFiscalID parses it from text as
                    // int.
                    itens_icms.NFItenID = (long)dr["NFItenID"];
                    itens_icms.NotaFiscalID = (long)dr["NotaFiscalID"];
                    itens_icms.Tipo = dr["Tipo"].ToString();
                    itens_icms.CST = (Enuns.eTributacaoICMS)Enum.Parse(typeof(Enuns.eTributacaoICMS), dr["CST"].ToString().ToUpper());
                    itens_icms.Aliquota = (decimal)dr["Aliquota"];
                    itens_icms.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                    itens_icms.BaseCalculo = (decimal)dr["BaseCalculo"];
                    itens_icms.Valor = (decimal)dr["Valor"];
                    itens_icms.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                    itens_icms.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                    itens_icms.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                    itens_icms.ICMSDeson = (decimal)dr["ICMSDeson"];
                    itens_icms.MotivoDeson = dr["MotivoDeson"].ToString();
                    itens_icms.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                    itens_icms.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                    itens_icms.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                    itens_icms.Base_FCP = (decimal)dr["Base_FCP"];
                    itens_icms.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                    itens_icms.Valor_FCP = (decimal)dr["Valor_FCP"];
                    itens_icms.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                    itens_icms.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                    itens_icms.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                    // A DBNull benefit code becomes an empty string; otherwise the text is trimmed
                    // of surrounding whitespace.
                    itens_icms.CodBeneficioFiscal = dr["CodBeneficioFiscal"] == DBNull.Value ? string.Empty : dr["CodBeneficioFiscal"].ToString()!.Trim();
                    lstIcm.Add(itens_icms);
                }

                return lstIcm;
            }
            return null;
        }
        /// <summary>
        /// Loads a note's single totals row, or null when it is absent. Every amount except
        /// Data_Prestacao_ISSQN (null on DBNull) and Regtrib_ISSQN (text) is unboxed as decimal, so
        /// each of those columns must be a non-null decimal.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais? SelectTotaisByNotaFiscalID(long NotaFiscalID)
        {
            string sql = $@"SELECT ID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, Total_Prod_Serv, Seguro, Desconto, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Valor_FCP, Valor_FCP_Ret, Valor_FUST, Valor_FUNTTEL FROM NFModelo62_Totais WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais totais = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais();
                totais.ID = int.Parse(dt.Rows[0]["ID"].ToString());
                totais.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                totais.BaseCalculo_ICMS = (decimal)dt.Rows[0]["BaseCalculo_ICMS"];
                totais.Valor_ICMS = (decimal)dt.Rows[0]["Valor_ICMS"];
                totais.ICMS_Deson = (decimal)dt.Rows[0]["ICMS_Deson"];
                totais.Total_Prod_Serv = (decimal)dt.Rows[0]["Total_Prod_Serv"];
                totais.Seguro = (decimal)dt.Rows[0]["Seguro"];
                totais.Desconto = (decimal)dt.Rows[0]["Desconto"];
                totais.PIS = (decimal)dt.Rows[0]["PIS"];
                totais.COFINS = (decimal)dt.Rows[0]["COFINS"];
                totais.OUTRO = (decimal)dt.Rows[0]["OUTRO"];
                totais.Total_NF = (decimal)dt.Rows[0]["Total_NF"];
                totais.TotTrib = (decimal)dt.Rows[0]["TotTrib"];
                totais.TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"];
                totais.TOT_Valor_ICMS_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Destino"];
                totais.TOT_Valor_ICMS_UF_Remetente = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Remetente"];
                totais.Total_Servico = (decimal)dt.Rows[0]["Total_Servico"];
                totais.Base_Calculo_ISSQN = (decimal)dt.Rows[0]["Base_Calculo_ISSQN"];
                totais.Valor_ISSQN = (decimal)dt.Rows[0]["Valor_ISSQN"];
                totais.PIS_ISSQN = (decimal)dt.Rows[0]["PIS_ISSQN"];
                totais.COFINS_ISSQN = (decimal)dt.Rows[0]["COFINS_ISSQN"];
                totais.Data_Prestacao_ISSQN = dt.Rows[0]["Data_Prestacao_ISSQN"].ToString() != "" ? (DateTime?)dt.Rows[0]["Data_Prestacao_ISSQN"] : null;
                totais.Deducao_ISSQN = (decimal)dt.Rows[0]["Deducao_ISSQN"];
                totais.Outro_ISSQN = (decimal)dt.Rows[0]["Outro_ISSQN"];
                totais.Descincond_ISSQN = (decimal)dt.Rows[0]["Descincond_ISSQN"];
                totais.Desccond_ISSQN = (decimal)dt.Rows[0]["Desccond_ISSQN"];
                totais.Issret_ISSQN = (decimal)dt.Rows[0]["Issret_ISSQN"];
                totais.Regtrib_ISSQN = dt.Rows[0]["Regtrib_ISSQN"].ToString();
                totais.PIS_Retencao = (decimal)dt.Rows[0]["PIS_Retencao"];
                totais.COFINS_Retencao = (decimal)dt.Rows[0]["COFINS_Retencao"];
                totais.CSLL_Retencao = (decimal)dt.Rows[0]["CSLL_Retencao"];
                totais.Base_IRRF_Retencao = (decimal)dt.Rows[0]["Base_IRRF_Retencao"];
                totais.IRRF_Retencao = (decimal)dt.Rows[0]["IRRF_Retencao"];
                totais.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                totais.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                totais.Valor_FUST = (decimal)dt.Rows[0]["Valor_FUST"];
                totais.Valor_FUNTTEL = (decimal)dt.Rows[0]["Valor_FUNTTEL"];
                return totais;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads one Envio row of a note into NFModelo62_Envio, or null when there is none. Only
        /// the first row returned is read. DataAprovacao and DataEnvio are cast directly and must
        /// be non-null, while CancelamentoStatus and CancelamentoData become null on DBNull.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio? SelectEnvioByNotaFiscalID(long NotaFiscalID)
        {
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio? envio = null;
            string sql = $@"SELECT ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento  FROM NFModelo62_Envio WITH(NOLOCK) WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {
                envio = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
                envio.ID = int.Parse(dt.Rows[0]["ID"].ToString());
                envio.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                envio.Chave = dt.Rows[0]["Chave"].ToString();
                envio.NumeroLote = dt.Rows[0]["NumeroLote"].ToString();
                envio.NumeroProtocolo = dt.Rows[0]["NumeroProtocolo"].ToString();
                envio.StatusProtocolo = (int)dt.Rows[0]["StatusProtocolo"];
                envio.MotivoProtocolo = dt.Rows[0]["MotivoProtocolo"].ToString();
                envio.DataAprovacao = (DateTime)dt.Rows[0]["DataAprovacao"];
                envio.Aprovada = dt.Rows[0]["Aprovada"].ToString();
                envio.FormatoDanfe = (int)dt.Rows[0]["FormatoDanfe"];
                envio.TipoEmissao = (int)dt.Rows[0]["TipoEmissao"];
                envio.ProcessoEmissao = (int)dt.Rows[0]["ProcessoEmissao"];
                envio.DataEnvio = (DateTime)dt.Rows[0]["DataEnvio"];
                envio.Versao = dt.Rows[0]["Versao"].ToString();
                envio.CancelamentoStatus = dt.Rows[0]["CancelamentoStatus"].ToString() != "" ? (int?)dt.Rows[0]["CancelamentoStatus"] : null;
                envio.CancelamentoMotivo = dt.Rows[0]["CancelamentoMotivo"].ToString();
                envio.CancelamentoProtocolo = dt.Rows[0]["CancelamentoProtocolo"].ToString();
                envio.CancelamentoData = dt.Rows[0]["CancelamentoData"].ToString() != "" ? (DateTime?)dt.Rows[0]["CancelamentoData"] : null;
                envio.Cancelada = dt.Rows[0]["Cancelada"].ToString();
                envio.ProtocoloAprovacao = dt.Rows[0]["ProtocoloAprovacao"].ToString();
                envio.ProtocoloCancelamento = dt.Rows[0]["ProtocoloCancelamento"].ToString();

            }
            return envio;
        }



        /// <summary>
        /// Loads the PIS and COFINS rows of all items, each keeping its Tipo text, or null when
        /// there are none. CST is read as trimmed text, or empty on DBNull, and the amounts are
        /// unboxed as decimals.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS>? SelectPIS_COFINS_ByNotaFiscalID(long NotaFiscalID)
        {
            var list_itens_PIS_COFINS = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS>();
            string sql = $@"SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, BaseCalculo, Valor  FROM NFModelo62_Itens_PIS_COFINS WITH (NOLOCK)
                                WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {

                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS itens_PIS_COFINS = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS();
                    itens_PIS_COFINS.ID = int.Parse(dr["ID"].ToString());
                    itens_PIS_COFINS.NFItenID = (long)dr["NFItenID"];
                    itens_PIS_COFINS.NotaFiscalID = (long)dr["NotaFiscalID"];
                    itens_PIS_COFINS.Tipo = dr["Tipo"].ToString();
                    itens_PIS_COFINS.CST = dr["CST"] == DBNull.Value ? string.Empty : dr["CST"].ToString()!.Trim();
                    itens_PIS_COFINS.Aliquota = (decimal)dr["Aliquota"];
                    itens_PIS_COFINS.BaseCalculo = (decimal)dr["BaseCalculo"];
                    itens_PIS_COFINS.Valor = (decimal)dr["Valor"];

                    list_itens_PIS_COFINS.Add(itens_PIS_COFINS);
                }

                return list_itens_PIS_COFINS;
            }
            return null;
        }

        /// <summary>
        /// Loads the interstate ICMS rows by combining BuildInterstate62PrintQuery and
        /// MapInterstate62PrintRows. A failure reported in retorno returns null directly instead of
        /// depending on the table being null.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais>? SelectICMSInterEstaduaisByNotaFiscalID(long NotaFiscalID)
        {
            var sql = BuildInterstate62PrintQuery();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success)
            {
                return null;
            }

            return MapInterstate62PrintRows(dt);
        }

        internal string BuildInterstate62PrintQuery()
        {
            return @"SELECT ID, NFItenID, NotaFiscalID, Tipo, CodigoUFDestino, BaseCalculoICMSUFDestino, PercICMSFCPUFDestino, AliquotaICMSUFDestino, ValorFCPUFDestino, ValorICMSUFDestino, ValorICMSUFRemetente, CodigoBeneficioFiscalUFDest
                                 FROM NFModelo62_Itens_ICMS_InterEstaduais WITH (NOLOCK)
                                 WHERE NotaFiscalID = @NotaFiscalID";
        }

        /// <summary>
        /// Maps rows to objects, returning null for a null or empty table. Convert.ToInt64 and
        /// Convert.ToDecimal accept int, bigint or decimal columns alike, so this mapping does not
        /// depend on the exact SQL type. A DBNull numeric value still throws InvalidCastException,
        /// and a DBNull CodigoBeneficioFiscalUFDest becomes an empty string.
        /// </summary>
        internal static List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais>? MapInterstate62PrintRows(DataTable? dt)
        {
            if (dt == null || dt.Rows.Count <= 0)
            {
                return null;
            }

            var list_ICMS_InterEstaduais = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais>();
            foreach (DataRow dr in dt.Rows)
            {
                var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais
                {
                    ID = Convert.ToInt64(dr["ID"]),
                    NFItenID = Convert.ToInt64(dr["NFItenID"]),
                    NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                    Tipo = dr["Tipo"].ToString(),
                    CodigoUFDestino = Convert.ToInt32(dr["CodigoUFDestino"]),
                    BaseCalculoICMSUFDestino = Convert.ToDecimal(dr["BaseCalculoICMSUFDestino"]),
                    PercICMSFCPUFDestino = Convert.ToDecimal(dr["PercICMSFCPUFDestino"]),
                    AliquotaICMSUFDestino = Convert.ToDecimal(dr["AliquotaICMSUFDestino"]),
                    ValorFCPUFDestino = Convert.ToDecimal(dr["ValorFCPUFDestino"]),
                    ValorICMSUFDestino = Convert.ToDecimal(dr["ValorICMSUFDestino"]),
                    ValorICMSUFRemetente = Convert.ToDecimal(dr["ValorICMSUFRemetente"]),
                    CodigoBeneficioFiscalUFDest = dr["CodigoBeneficioFiscalUFDest"].ToString()
                };

                list_ICMS_InterEstaduais.Add(item);
            }

            return list_ICMS_InterEstaduais;
        }

        /// <summary>
        /// FUST/FUNTTEL counterpart of the interstate reader, following the same build, execute and
        /// map sequence and returning null on a reported failure.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL>? SelectFustFunttelByNotaFiscalID(long NotaFiscalID)
        {
            var sql = BuildFust62PrintQuery();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success)
            {
                return null;
            }

            return MapFust62PrintRows(dt);
        }

        internal string BuildFust62PrintQuery()
        {
            return @"SELECT ID, NFItenID, NotaFiscalID, Tipo, Aliquota, BaseCalculo, Valor
                                 FROM NFModelo62_itens_FUST_FUNTTEL WITH (NOLOCK)
                                 WHERE NotaFiscalID = @NotaFiscalID";
        }

        /// <summary>
        /// Follows the same conversion rules as MapInterstate62PrintRows: Convert-based numbers,
        /// null when there are no rows, and InvalidCastException on a DBNull number.
        /// </summary>
        internal static List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL>? MapFust62PrintRows(DataTable? dt)
        {
            if (dt == null || dt.Rows.Count <= 0)
            {
                return null;
            }

            var list_FUST_FUNTTEL = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL>();
            foreach (DataRow dr in dt.Rows)
            {
                var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL
                {
                    ID = Convert.ToInt64(dr["ID"]),
                    NFItenID = Convert.ToInt64(dr["NFItenID"]),
                    NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                    Tipo = dr["Tipo"].ToString(),
                    Aliquota = Convert.ToDecimal(dr["Aliquota"]),
                    BaseCalculo = Convert.ToDecimal(dr["BaseCalculo"]),
                    Valor = Convert.ToDecimal(dr["Valor"])
                };

                list_FUST_FUNTTEL.Add(item);
            }

            return list_FUST_FUNTTEL;
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS>? Select_IBSCBS_ByNotaFiscalID(long NotaFiscalID)
        {
            var sql = BuildIbs62PrintQuery();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            if (!retorno.Success)
            {
                return null;
            }

            return MapIbs62PrintRows(dt);
        }

        internal string BuildIbs62PrintQuery()
        {
            return $@"SELECT ID, NFItenID, NotaFiscalID, CST, ClassificacaoTrib, IndicadorDoacao, BaseCalculo, ValorIBS, AliqIBSUF,
                                                       ValorIBSUF, IBSUF_Diferimento, IBSUF_Devolucao, AliqIBSMun, ValorIBSMun, IBSMun_Diferimento, IBSMun_Devolucao,
                                                       AliqCBS, ValorCBS, CBS_Diferimento, CBS_Devolucao, TribGov_AliqIBSUF, TribGov_ValorIBSUF, TribGov_AliqIBSMun,
                                                       TribGov_ValorIBSMun, TribGov_AliqCBS, TribGov_ValorCBS, CSTReg, ClassTribReg, AliqEfetUF, ValorUF,
                                                       AliqEfetMun, ValorMun, AliqEfetCBS, ValorCBSReg, IBS_Estorno, CBS_Estorno, CBS_PercRed, IBSUF_PercRed, IBSMun_PercRed
                                                FROM NFModelo62_Itens_IBSCBS WITH (NOLOCK)
                                                WHERE NotaFiscalID = @NotaFiscalID";
        }

        /// <summary>
        /// Maps IBS/CBS rows. ID and NFItenID are parsed from text and accept any integer column,
        /// but NotaFiscalID is unboxed and must be bigint. BaseCalculo and ValorIBS are required
        /// decimals, and every optional rate or amount becomes null when its ToString() is empty
        /// (DBNull). IndicadorDoacao is the one optional int and must be SQL int when present.
        /// </summary>
        internal static List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS>? MapIbs62PrintRows(DataTable? dt)
        {
            if (dt == null || dt.Rows.Count <= 0)
            {
                return null;
            }

            var list_itens_IBSCBS = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS>();
            foreach (DataRow dr in dt.Rows)
            {
                var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS
                {
                    ID = long.Parse(dr["ID"].ToString()),
                    NFItenID = long.Parse(dr["NFItenID"].ToString()),
                    NotaFiscalID = (long)dr["NotaFiscalID"],
                    CST = dr["CST"].ToString(),
                    ClassificacaoTrib = dr["ClassificacaoTrib"].ToString(),
                    IndicadorDoacao = dr["IndicadorDoacao"].ToString() == string.Empty ? null : (int?)dr["IndicadorDoacao"],
                    BaseCalculo = (decimal)dr["BaseCalculo"],
                    ValorIBS = (decimal)dr["ValorIBS"],
                    AliqIBSUF = dr["AliqIBSUF"].ToString() == string.Empty ? null : (decimal?)dr["AliqIBSUF"],
                    ValorIBSUF = dr["ValorIBSUF"].ToString() == string.Empty ? null : (decimal?)dr["ValorIBSUF"],
                    IBSUF_Diferimento = dr["IBSUF_Diferimento"].ToString() == string.Empty ? null : (decimal?)dr["IBSUF_Diferimento"],
                    IBSUF_Devolucao = dr["IBSUF_Devolucao"].ToString() == string.Empty ? null : (decimal?)dr["IBSUF_Devolucao"],
                    AliqIBSMun = dr["AliqIBSMun"].ToString() == string.Empty ? null : (decimal?)dr["AliqIBSMun"],
                    ValorIBSMun = dr["ValorIBSMun"].ToString() == string.Empty ? null : (decimal?)dr["ValorIBSMun"],
                    IBSMun_Diferimento = dr["IBSMun_Diferimento"].ToString() == string.Empty ? null : (decimal?)dr["IBSMun_Diferimento"],
                    IBSMun_Devolucao = dr["IBSMun_Devolucao"].ToString() == string.Empty ? null : (decimal?)dr["IBSMun_Devolucao"],
                    AliqCBS = dr["AliqCBS"].ToString() == string.Empty ? null : (decimal?)dr["AliqCBS"],
                    ValorCBS = dr["ValorCBS"].ToString() == string.Empty ? null : (decimal?)dr["ValorCBS"],
                    CBS_Diferimento = dr["CBS_Diferimento"].ToString() == string.Empty ? null : (decimal?)dr["CBS_Diferimento"],
                    CBS_Devolucao = dr["CBS_Devolucao"].ToString() == string.Empty ? null : (decimal?)dr["CBS_Devolucao"],
                    TribGov_AliqIBSUF = dr["TribGov_AliqIBSUF"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_AliqIBSUF"],
                    TribGov_ValorIBSUF = dr["TribGov_ValorIBSUF"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_ValorIBSUF"],
                    TribGov_AliqIBSMun = dr["TribGov_AliqIBSMun"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_AliqIBSMun"],
                    TribGov_ValorIBSMun = dr["TribGov_ValorIBSMun"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_ValorIBSMun"],
                    TribGov_AliqCBS = dr["TribGov_AliqCBS"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_AliqCBS"],
                    TribGov_ValorCBS = dr["TribGov_ValorCBS"].ToString() == string.Empty ? null : (decimal?)dr["TribGov_ValorCBS"],
                    CSTReg = dr["CSTReg"].ToString(),
                    ClassTribReg = dr["ClassTribReg"].ToString(),
                    AliqEfetUF = dr["AliqEfetUF"].ToString() == string.Empty ? null : (decimal?)dr["AliqEfetUF"],
                    ValorUF = dr["ValorUF"].ToString() == string.Empty ? null : (decimal?)dr["ValorUF"],
                    AliqEfetMun = dr["AliqEfetMun"].ToString() == string.Empty ? null : (decimal?)dr["AliqEfetMun"],
                    ValorMun = dr["ValorMun"].ToString() == string.Empty ? null : (decimal?)dr["ValorMun"],
                    AliqEfetCBS = dr["AliqEfetCBS"].ToString() == string.Empty ? null : (decimal?)dr["AliqEfetCBS"],
                    ValorCBSReg = dr["ValorCBSReg"].ToString() == string.Empty ? null : (decimal?)dr["ValorCBSReg"],
                    IBS_Estorno = dr["IBS_Estorno"].ToString() == string.Empty ? null : (decimal?)dr["IBS_Estorno"],
                    CBS_Estorno = dr["CBS_Estorno"].ToString() == string.Empty ? null : (decimal?)dr["CBS_Estorno"],
                    CBS_PercRed = dr["CBS_PercRed"].ToString() == string.Empty ? null : (decimal?)dr["CBS_PercRed"],
                    IBSUF_PercRed = dr["IBSUF_PercRed"].ToString() == string.Empty ? null : (decimal?)dr["IBSUF_PercRed"],
                    IBSMun_PercRed = dr["IBSMun_PercRed"].ToString() == string.Empty ? null : (decimal?)dr["IBSMun_PercRed"]
                };

                list_itens_IBSCBS.Add(item);
            }

            return list_itens_IBSCBS;
        }

        /// <summary>
        /// Loads the IBS/CBS totals row, or null when it is absent; parameters are cleared first.
        /// BaseCalculo, IBSUF, IBSMun, IBS and CBS are required decimals, while the _Diferimento,
        /// _Devolucao and _Estorno columns become null on DBNull.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS? SelectTotaisIBSCBSByNotaFiscalID(long NotaFiscalID)
        {
            var sql = $@"SELECT ID, NotaFiscalID, BaseCalculo, IBSUF, IBSMun, IBS, CBS, IBSUF_Diferimento, IBSMun_Diferimento,
                                                    CBS_Diferimento, IBSUF_Devolucao, IBSMun_Devolucao, CBS_Devolucao, IBS_Estorno, CBS_Estorno
                                            FROM NFModelo62_Totais_IBSCBS WITH (NOLOCK)
                                            WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {
                var totais = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
                    IBSUF = (decimal)dt.Rows[0]["IBSUF"],
                    IBSMun = (decimal)dt.Rows[0]["IBSMun"],
                    IBS = (decimal)dt.Rows[0]["IBS"],
                    CBS = (decimal)dt.Rows[0]["CBS"],
                    IBSUF_Diferimento = dt.Rows[0]["IBSUF_Diferimento"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["IBSUF_Diferimento"],
                    IBSMun_Diferimento = dt.Rows[0]["IBSMun_Diferimento"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["IBSMun_Diferimento"],
                    CBS_Diferimento = dt.Rows[0]["CBS_Diferimento"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["CBS_Diferimento"],
                    IBSUF_Devolucao = dt.Rows[0]["IBSUF_Devolucao"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["IBSUF_Devolucao"],
                    IBSMun_Devolucao = dt.Rows[0]["IBSMun_Devolucao"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["IBSMun_Devolucao"],
                    CBS_Devolucao = dt.Rows[0]["CBS_Devolucao"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["CBS_Devolucao"],
                    IBS_Estorno = dt.Rows[0]["IBS_Estorno"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["IBS_Estorno"],
                    CBS_Estorno = dt.Rows[0]["CBS_Estorno"].ToString() == string.Empty ? null : (decimal?)dt.Rows[0]["CBS_Estorno"]
                };

                return totais;
            }

            return null;
        }
        /// <summary>
        /// Loads every error row logged for a note, including those written by
        /// MarcarErroPreparacaoWebService, or null when there are none. With no ORDER BY, the rows
        /// come in server order. A DBNull DataErro becomes null.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros>? SelectErrosByNotaFiscalID(long NotaFiscalID)
        {
            var list_erros = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros>();
            string sql = $@"SELECT ID, NotaFiscalID, DataErro, Erro  FROM NFModelo62_Erros WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var retorno = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref retorno);

            if (dt != null && dt.Rows.Count > 0)
            {

                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros erros = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Erros();
                    erros.ID = int.Parse(dr["ID"].ToString());
                    erros.NotaFiscalID = (long)dr["NotaFiscalID"];
                    erros.DataErro = dr["DataErro"].ToString() != "" ? (DateTime?)dr["DataErro"] : null;
                    erros.Erro = dr["Erro"].ToString();

                    list_erros.Add(erros);
                }

                return list_erros;
            }
            return null;
        }

        /// <summary>
        /// Lists one company's notes awaiting cancellation with the key and protocol of their Envio
        /// rows, reading with NOLOCK and reserving nothing. The inner join to NFModelo62_Envio
        /// drops notes without an Envio row and repeats a note for each matching one. CadastroID
        /// reports CanceladoID when set, otherwise the original CadastroID. retorno is not
        /// examined, so the caller gets the raw table.
        /// </summary>
        public DataTable? CachePraCancelarSelectByData(int EmpresaID)
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.NumeroNF, 
                    env.Chave, env.NumeroProtocolo, n.MotivoCancelamento, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    ISNULL(n.CanceladoID, n.CadastroID) AS CadastroID,
                    n.DataCadastro 
                    FROM NFModelo62 n WITH (NOLOCK) 
                    INNER JOIN NFModelo62_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    INNER JOIN NFModelo62_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.EmpresaID = @EmpresaID and n.Enviada = 1 and n.Cancelar = 1 and Cancelado = 0 and Cancelada = 'N'
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            return dt;
        }
        /// <summary>
        /// All-company variant with the same columns and conditions but no EmpresaID filter;
        /// nothing is added to the command's parameters.
        /// </summary>
        public DataTable? CachePraCancelarSelectByData()
        {
            var sql = @"
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            
                    SELECT n.NotaFiscalID, n.EmpresaID, TipoAmbiente, e.Razao as Emitente, e.CNPJCPF as  EmitenteCNPJ, e.UF as EmitenteUF, e.Codigo_Mun as EmitenteCodMunicipio, Serie, n.NumeroNF, 
                    env.Chave, env.NumeroProtocolo, n.MotivoCancelamento, 
                    cc.Certificado as Certificado, cc.ConfiguracaoCertificadoID, cc.Thumbprint AS CertificadoThumbprint, cc.Validade AS CertificadoValidade, cc.CNPJMatriz, cc.ErroCertificado,
                    ISNULL(n.CanceladoID, n.CadastroID) AS CadastroID,
                    n.DataCadastro 
                    FROM NFModelo62 n WITH (NOLOCK) 
                    INNER JOIN NFModelo62_Emitente e WITH (NOLOCK) ON n.NotaFiscalID = e.NotaFiscalID
                    INNER JOIN NFModelo62_Envio env WITH (NOLOCK) ON n.NotaFiscalID = env.NotaFiscalID
                    LEFT JOIN ConfiguracoesCertificado cc WITH (NOLOCK) ON n.EmpresaID = cc.EmpresaID
                    WHERE n.Enviada = 1 and n.Cancelar = 1 and Cancelado = 0 and Cancelada = 'N'
                    ORDER BY n.DataCadastro
            COMMIT TRANSACTION;
            ";
            _cn.ComandoSQL.CommandText = sql;

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            return dt;
        }
        /// <summary>
        /// Loads the billing row of a note, or null when it is absent. DataVencimento is cast
        /// directly and must be present. The usage-period dates and NumeroDocumentoFiscal_Cofat
        /// become null on DBNull, and the remaining fields are kept as text.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento? SelecFaturamentotByNotaFiscalID(long NotaFiscalID)
        {

            string sql = $@"
            SELECT ID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, 
            CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, 
            ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, 
            NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat 
            FROM NFModelo62_Faturamento WITH (NOLOCK) 
            WHERE NotaFiscalID = @NotaFiscalID
            ";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (dt != null && dt.Rows.Count > 0)
            {
                var f = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento
                {
                    ID = int.Parse(dt.Rows[0]["ID"].ToString()),
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    CompetenciaFaturamento = dt.Rows[0]["CompetenciaFaturamento"].ToString(),
                    DataVencimento = (DateTime)dt.Rows[0]["DataVencimento"],
                    PeriodoUsoInicial = dt.Rows[0]["PeriodoUsoInicial"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoInicial"] : null,
                    PeriodoUsoFinal = dt.Rows[0]["PeriodoUsoFinal"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoFinal"] : null,
                    CodigoBarras = dt.Rows[0]["CodigoBarras"].ToString(),
                    CodigoDebitoAuto = dt.Rows[0]["CodigoDebitoAuto"].ToString(),
                    BancoNumero = dt.Rows[0]["BancoNumero"].ToString(),
                    AgenciaNumero = dt.Rows[0]["AgenciaNumero"].ToString(),
                    EnderecoEntrega = dt.Rows[0]["EnderecoEntrega"].ToString(),
                    URLQRCodePIX = dt.Rows[0]["URLQRCodePIX"].ToString(),
                    CNPJFiscal_FatCentral = dt.Rows[0]["CNPJFiscal_FatCentral"].ToString(),
                    CodigoUF_FatCentral = dt.Rows[0]["CodigoUF_FatCentral"].ToString(),
                    ChaveNFComLocal_Cofat = dt.Rows[0]["ChaveNFComLocal_Cofat"].ToString(),
                    GrupoNFModelo_Cofat = dt.Rows[0]["GrupoNFModelo_Cofat"].ToString(),
                    CNPJFiscal_Cofat = dt.Rows[0]["CNPJFiscal_Cofat"].ToString(),
                    ModeloDocumento_Cofat = dt.Rows[0]["ModeloDocumento_Cofat"].ToString(),
                    SerieDocumento_Cofat = dt.Rows[0]["SerieDocumento_Cofat"].ToString(),
                    NumeroDocumentoFiscal_Cofat = dt.Rows[0]["NumeroDocumentoFiscal_Cofat"].ToString() != "" ? (int?)dt.Rows[0]["NumeroDocumentoFiscal_Cofat"] : null,
                    CompetenciaEmissao_Cofat = dt.Rows[0]["CompetenciaEmissao_Cofat"].ToString(),
                    Hash115_Cofat = dt.Rows[0]["Hash115_Cofat"].ToString()
                };
                return f;
            }
            return null;
        }

        // Seleciona dados da nota de substituição (grupo opcional)
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao? SelectSubstituicaoByNotaFiscalID(long NotaFiscalID)
        {
            // Returns null when the note has no substitution row. NumeroDocumentoFiscal_Sub is the
            // only nullable numeric column, and the others are read as text.
            string sql = $@"
            SELECT ID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub,
            SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub
            FROM NFModelo62_Substituicao WITH(NOLOCK)
            WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (dt != null && dt.Rows.Count > 0)
            {
                var s = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao
                {
                    ID = int.Parse(dt.Rows[0]["ID"].ToString()),
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    ChaveNFComOriginal_Sub = dt.Rows[0]["ChaveNFComOriginal_Sub"].ToString(),
                    GrupoNFModelo_Sub = dt.Rows[0]["GrupoNFModelo_Sub"].ToString(),
                    CNPJFiscal_Sub = dt.Rows[0]["CNPJFiscal_Sub"].ToString(),
                    ModeloDocumento_Sub = dt.Rows[0]["ModeloDocumento_Sub"].ToString(),
                    SerieDocumento_Sub = dt.Rows[0]["SerieDocumento_Sub"].ToString(),
                    NumeroDocumentoFiscal_Sub = dt.Rows[0]["NumeroDocumentoFiscal_Sub"].ToString() != "" ? (int?)dt.Rows[0]["NumeroDocumentoFiscal_Sub"] : null,
                    CompetenciaEmissao_Sub = dt.Rows[0]["CompetenciaEmissao_Sub"].ToString(),
                    Hash115_Sub = dt.Rows[0]["Hash115_Sub"].ToString(),
                    Motivo_Sub = dt.Rows[0]["Motivo_Sub"].ToString()
                };
                return s;
            }
            return null;
        }
        // Seleciona os itens de RetTrib (retenção) da nota
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib>? Select_Retencao_ByNotaFiscalID(long NotaFiscalID)
        {
            // Returns null rather than an empty list when the note has no retention rows. The five
            // amounts are unboxed and must be non-null decimal columns, and NFItenID must be
            // bigint.
            var list_itens_Retencao = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib>();
            string sql = $@"SELECT ID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao
                                               FROM NFModelo62_itens_RetTrib WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var r = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_RetTrib();
                    r.ID = int.Parse(dr["ID"].ToString());
                    r.NFItenID = (long)dr["NFItenID"];
                    r.NotaFiscalID = (long)dr["NotaFiscalID"];
                    r.Tipo = dr["Tipo"].ToString();
                    r.PIS_Retencao = (decimal)dr["PIS_Retencao"];
                    r.COFINS_Retencao = (decimal)dr["COFINS_Retencao"];
                    r.CSLL_Retencao = (decimal)dr["CSLL_Retencao"];
                    r.Base_IRRF_Retencao = (decimal)dr["Base_IRRF_Retencao"];
                    r.IRRF_Retencao = (decimal)dr["IRRF_Retencao"];
                    list_itens_Retencao.Add(r);
                }
                return list_itens_Retencao;
            }
            return null;
        }
    }
}
