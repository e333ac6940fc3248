/*
 * Reads and writes submission records in NFModelo5565_Envio and keeps the flags of the matching
 * NFModelo5565 note in step with them, such as Enviada, ComErro, Cancelado and EmTransmissao. Each
 * instance owns one Connection. Every method refills that connection's ComandoSQL with text and
 * parameters and then runs it, so calls on one instance must not overlap. Most methods need a
 * UsuarioBO and return -1 or null without one. The fiscal state changes run as single T-SQL
 * batches inside a transaction with row or application locks. Most successful edits then write an
 * audit entry built by the getLog helpers, and failures while logging are ignored.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using NFModelo5565_EnvioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Envio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Envio
    {
        /// <summary>
        /// Single connection shared by every method. Each method overwrites CommandText on
        /// ComandoSQL and adds its own parameters before executing, so the command state belongs to
        /// whichever call is running.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Caller identity, used for CadastroID and for the audit logs. When it is null, reads
        /// return null and writes return an ErrorComando with LinhasAfetadas -1 without touching
        /// the database. ReconciliarAutorizacaoPersistidaAntesTransmissao is the one method that
        /// runs without it.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Identity of the last row created by Insert on this instance. Insert resets it to 0
        /// before executing and sets it from the OUTPUT row on success, so a value of 0 afterwards
        /// means no row came back.
        /// </summary>
        private long _id = 0;
        public long _ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Table label that starts every audit text. getLogUpdate also uses it in lowercase inside
        /// each change line.
        /// </summary>
        private string strItem = "NFModelo5565_Envio";

        /// <summary>
        /// Inicia a classe para INSERT SELECT UPDATE DELETE em NFModelo5565_Envio
        /// </summary>
        public NFModelo5565_Envio(UsuarioBO userBO = null)
        {
            // A null userBO still builds the object, but every method that checks _userBO will
            // then refuse to run.
            _cn = new Connection();

            _userBO = userBO;
        }

        /// <summary>
        /// Before a note is transmitted, checks under an exclusive application lock whether an
        /// authorization with StatusProtocolo 100 or 150 is already stored. It returns one of four
        /// codes. Code 5 means the note is missing, belongs to another company or is excluded. Code
        /// 1 means nothing is stored and transmission may go on. Code 6 is a conflict, returned
        /// after the note is flagged ComErro and the active attempt is closed. Code 2 means the
        /// stored authorization was reconciled by marking the note as sent. A failed run or an
        /// empty result throws DataException instead of returning a code.
        /// </summary>
        public TentativaEnvioOperacaoResultado ReconciliarAutorizacaoPersistidaAntesTransmissao(
            int empresaID,
            long notaFiscalID)
        {
            // The command is shared, so parameters left by an earlier call are removed before the
            // two used by this batch are added.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // SET XACT_ABORT ON makes a runtime error abort the transaction, and the CATCH rolls
            // back and rethrows. The app lock name is the prefix plus the note ID, so note 42
            // locks 'SyncNFe:NFe:42'. The transaction owns the lock, so commit or rollback
            // releases it. A wait longer than 30000 ms gives a negative result and error 51002.
            // Every exit path commits first and then selects one row with StatusOperacao, Mensagem
            // and AutorizacaoJaFinalizada, which is the shape read below.
            _cn.ComandoSQL.CommandText = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @EmpresaNota INT,
            @NotaExcluida BIT,
            @CadastroID INT,
            @EnvioAutorizadoCount INT,
            @EnvioChave VARCHAR(44),
            @EnvioProtocolo VARCHAR(50),
            @EnvioStatusProtocolo INT,
            @EnvioMotivo VARCHAR(255),
            @TentativaID BIGINT,
            @TentativaStatus VARCHAR(20),
            @TentativaChave VARCHAR(44),
            @Motivo NVARCHAR(1000),
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SET @LockResource = CONCAT(N'SyncNFe:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));
    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    SELECT @EmpresaNota = EmpresaID,
           @NotaExcluida = Excluido,
           @CadastroID = CadastroID
      FROM NFModelo5565 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @EmpresaNota IS NULL OR @EmpresaNota <> @EmpresaID OR ISNULL(@NotaExcluida, 1) <> 0
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao,
               N'A nota não pertence à empresa informada ou está excluída.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT @EnvioAutorizadoCount = COUNT(*)
      FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND StatusProtocolo IN (100, 150);

    IF @EnvioAutorizadoCount = 0
    BEGIN
        COMMIT TRAN;
        SELECT 1 AS StatusOperacao,
               N'Nenhuma autorização persistida impede a transmissão.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @EnvioAutorizadoCount = 1
    BEGIN
        SELECT @EnvioChave = Chave,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo,
               @EnvioMotivo = MotivoProtocolo
          FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND StatusProtocolo IN (100, 150);
    END;

    SELECT TOP (1)
           @TentativaID = ID,
           @TentativaStatus = Status,
           @TentativaChave = Chave
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Ativa = 1
     ORDER BY ID DESC;

    IF @EnvioAutorizadoCount > 1
       OR (@TentativaID IS NOT NULL
           AND @TentativaStatus IN ('Transmitida', 'FinalizacaoPendente')
           AND ISNULL(@TentativaChave, '') <> ISNULL(@EnvioChave, ''))
    BEGIN
        SET @Motivo = CASE
            WHEN @EnvioAutorizadoCount > 1 THEN
                N'Conflito fiscal: existem múltiplas autorizações persistidas para a mesma nota.'
            ELSE
                CONCAT(
                    N'Conflito fiscal: a nota já possui autorização persistida pela chave ',
                    ISNULL(@EnvioChave, N'não informada'),
                    N', mas existe tentativa transmitida pela chave ',
                    ISNULL(@TentativaChave, N'não informada'),
                    N'. A nota não será retransmitida.');
        END;

        UPDATE NFModelo5565
           SET DataInicioParadaUtc = NULL,
               Enviada = 0,
               ComErro = 1,
               EmTransmissao = 0,
               EmProcessamento = 0,
               DataProcessamentoFim = GETDATE()
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND Excluido = 0;

        UPDATE NFModelo5565_TentativaEnvio
           SET Status = 'FinalizacaoPendente',
               Ativa = 0,
               DataErro = COALESCE(DataErro, GETDATE()),
               Motivo = @Motivo
         WHERE ID = @TentativaID
           AND EmpresaID = @EmpresaID;

        IF NOT EXISTS
           (
               SELECT 1
                 FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                  AND CONVERT(NVARCHAR(1000), Erro) = @Motivo
           )
        BEGIN
            INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
            VALUES (@NotaFiscalID, GETDATE(), @Motivo, @CadastroID);
        END;

        COMMIT TRAN;
        SELECT 6 AS StatusOperacao,
               @Motivo AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Excluido = 0;

    IF @TentativaID IS NOT NULL
    BEGIN
        IF ISNULL(@TentativaChave, '') = ISNULL(@EnvioChave, '')
        BEGIN
            UPDATE NFModelo5565_TentativaEnvio
               SET Status = 'Finalizada',
                   Ativa = 0,
                   DataUltimaTentativa = COALESCE(DataUltimaTentativa, GETDATE()),
                   DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
                   NumeroProtocolo = @EnvioProtocolo,
                   StatusProtocolo = @EnvioStatusProtocolo,
                   Motivo = @EnvioMotivo
             WHERE ID = @TentativaID
               AND EmpresaID = @EmpresaID;
        END
        ELSE
        BEGIN
            UPDATE NFModelo5565_TentativaEnvio
               SET Status = 'ErroManual',
                   Ativa = 0,
                   DataErro = COALESCE(DataErro, GETDATE()),
                   Motivo = CONCAT(
                       N'Tentativa não transmitida encerrada porque a nota já possui autorização persistida pela chave ',
                       ISNULL(@EnvioChave, N'não informada'), N'.')
             WHERE ID = @TentativaID
               AND EmpresaID = @EmpresaID;
        END;
    END;

    COMMIT TRAN;
    SELECT 2 AS StatusOperacao,
           N'A nota já possuía autorização persistida e foi reconciliada sem retransmissão.' AS Mensagem,
           CAST(1 AS bit) AS AutorizacaoJaFinalizada;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";

            // The batch decides from these two values. Take one stored authorization under key A
            // and an active attempt in Transmitida or FinalizacaoPendente under key B: the keys
            // differ, so the result is 6. Two stored authorizations also give 6, and @EnvioChave
            // then stays NULL because it is only read when the count is 1. One authorization with
            // no active attempt, or with an attempt in any other status, gives 2. In that case an
            // attempt under a different key is closed as ErroManual instead of Finalizada.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            // In the conflict path, the error text goes into NFModelo5565_Erros only if the note
            // has no row with exactly that text yet, so repeated checks leave one error row. In
            // the reconciled path, COALESCE keeps an earlier DataProcessamentoFim, DataFinalizacao
            // and DataUltimaTentativa. The protocol number, status and reason are copied from the
            // stored authorization onto the attempt.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            // ExecutaSelect reports problems through ret. A failed run, a null table or a table
            // with no rows all become a DataException, which carries the message from ret when it
            // has one.
            ErrorComando ret = new ErrorComando();
            DataTable table = _cn.ExecutaSelect(ref ret);
            if (!ret.Success || table is null || table.Rows.Count == 0)
            {
                throw new DataException(string.IsNullOrWhiteSpace(ret.Mensagem)
                    ? "Falha ao verificar autorização persistida antes da transmissão."
                    : ret.Mensagem);
            }

            // Only the first row is read. StatusOperacao is cast to TentativaEnvioOperacaoStatus
            // as a plain number. AutorizacaoJaFinalizada is true only when the column exists and
            // holds 1, and the batch sends 1 only with status 2.
            int statusOperacao = Convert.ToInt32(table.Rows[0]["StatusOperacao"]);
            return new TentativaEnvioOperacaoResultado
            {
                Status = (TentativaEnvioOperacaoStatus)statusOperacao,
                Mensagem = Convert.ToString(table.Rows[0]["Mensagem"]) ?? string.Empty,
                AutorizacaoJaFinalizada = table.Columns.Contains("AutorizacaoJaFinalizada")
                    && Convert.ToBoolean(table.Rows[0]["AutorizacaoJaFinalizada"])
            };
        }

        /// <summary>
        /// Excluir o registro no NFModelo5565_Envio
        /// </summary>
        /// <param name="GUID"></param>
        /// <returns>ErroComando LinhasAfetadas -1 com mensagem de erro</returns>
        public ErrorComando Delete(Guid GUID)
        {
            // Deletion runs only with a caller, because the audit entry needs the caller's
            // company, user ID and IP.
            if (_userBO != null)
            {
                // SelectByGUID returns null when no row matches; the key is then read null-safely,
                // so a GUID that does not exist ends as zero affected rows.
                var old = SelectByGUID(GUID);

                // The audit text is built before the DELETE runs, because the row's key cannot be
                // read once the row is gone.
                string log = getLogDelete(old?.Chave);

                // string.Format has no arguments here and returns the text unchanged. '@GUID =
                // GUID' matches the same rows as 'GUID = @GUID'.
                string sql = string.Format(@"DELETE FROM NFModelo5565_Envio WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var ret = _cn.ExecutaComando(false);
                // Only a delete that removed a row is logged. IDTabela comes from the row read
                // before the deletion.
                if (ret.LinhasAfetadas > 0)
                {
                    // Any exception while logging is swallowed, so the returned result reflects
                    // only the DELETE.
                    try
                    {
                        var logsBanco = new Logs();
                        var Logs = new Classes.AcessoDados.Logs();
                        Logs.EmpresaID = _userBO.EmpresaID.Value;
                        Logs.CadastroID = _userBO.UserID.Value;
                        Logs.IDTabela = old.ID;
                        Logs.Tabela = "NFModelo5565_Envio";
                        Logs.Tela = "NFModelo5565_Envio";
                        Logs.Log = log;
                        Logs.IP = _userBO.IP;
                        logsBanco.Insert(Logs);
                    }
                    catch { }
                }

                return ret;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }
        /// <summary>
        /// Inserir no banco NFModelo5565_Envio
        /// </summary>
        /// <param name="classe">NFModelo5565_Envio</param>
        /// <returns>NFModelo5565_Envio com GUID</returns>
        public ErrorComando Insert(NFModelo5565_EnvioDados classe)
        {
            if (_userBO != null)
            {
                // The log text uses the key from the caller's object, since no stored row exists
                // yet.
                string log = getLogInsert(classe.Chave);

                // The INSERT leaves out GUID and the cancellation columns, so those take whatever
                // the table supplies. OUTPUT INSERTED.ID, INSERTED.GUID returns the new identity
                // and GUID as a result set, which is why this command runs through ExecutaSelect
                // rather than ExecutaComando.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
@"NFModelo5565_Envio", "ID",
string.Format(@"
						INSERT INTO NFModelo5565_Envio 
						(NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo,
                        DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao,
                        ProtocoloAprovacao, CadastroID) 
						OUTPUT INSERTED.ID, INSERTED.GUID 
						VALUES 
						(@NotaFiscalID, @Chave, @NumeroLote, @NumeroProtocolo, @StatusProtocolo, @MotivoProtocolo,
                        @DataAprovacao, @Aprovada, @FormatoDanfe, @TipoEmissao, @ProcessoEmissao, @DataEnvio, @Versao,
                        @ProtocoloAprovacao, @CadastroID)")
);

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", classe.Chave));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", classe.NumeroProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", classe.StatusProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoProtocolo", classe.MotivoProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAprovacao", classe.DataAprovacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aprovada", classe.Aprovada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormatoDanfe", classe.FormatoDanfe));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", classe.TipoEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProcessoEmissao", classe.ProcessoEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvio", classe.DataEnvio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", classe.Versao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
                // UserID must have a value here, since .Value on an empty nullable throws
                // InvalidOperationException. It is cast to long, so the parameter is typed as
                // bigint.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                this._id = 0;
                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    // The returned ID and GUID are written both to _id and into the caller's
                    // object. After success, classe can be passed straight to Update or Delete,
                    // which look rows up by GUID.
                    this._id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        var logsBanco = new Logs();
                        var Logs = new Classes.AcessoDados.Logs();
                        Logs.EmpresaID = _userBO.EmpresaID.Value;
                        Logs.CadastroID = _userBO.UserID.Value;
                        Logs.IDTabela = classe.ID;
                        Logs.Tabela = "NFModelo5565_Envio";
                        Logs.Tela = "NFModelo5565_Envio";
                        Logs.Log = log;
                        Logs.IP = _userBO.IP;
                        logsBanco.Insert(Logs);
                    }
                    catch { }
                }

                return ret;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Stores the authorization for a note and marks the note as sent, both in one transaction.
        /// The envio row for the NotaFiscalID is updated if it exists and inserted otherwise. No
        /// audit entry is written, and the result is whatever ExecutaComando returns.
        /// </summary>
        public ErrorComando FinalizarEnvioAutorizado(NFModelo5565_EnvioDados classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação FinalizarEnvioAutorizado. UsuarioBO é NULL."
                };
            }

            // UPDLOCK with HOLDLOCK on the existence check keeps the key range locked until
            // commit, so two calls for the same note cannot both find no row and both insert. The
            // update branch leaves CadastroID unchanged; only the insert sets it. For
            // DataInicioParadaUtc, the rule applies when Cancelar = 1 and the note is neither
            // Cancelado nor Excluido. In that case, a note that was already Enviada keeps its
            // value and one that was not gets SYSUTCDATETIME(). In every other case the column
            // becomes NULL. The CASE reads the values from before this UPDATE.
            string sql = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    IF EXISTS (SELECT 1 FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK) WHERE NotaFiscalID = @NotaFiscalID)
    BEGIN
        UPDATE NFModelo5565_Envio
           SET Chave = @Chave,
               NumeroLote = @NumeroLote,
               NumeroProtocolo = @NumeroProtocolo,
               StatusProtocolo = @StatusProtocolo,
               MotivoProtocolo = @MotivoProtocolo,
               DataAprovacao = @DataAprovacao,
               Aprovada = @Aprovada,
               FormatoDanfe = @FormatoDanfe,
               TipoEmissao = @TipoEmissao,
               ProcessoEmissao = @ProcessoEmissao,
               DataEnvio = @DataEnvio,
               Versao = @Versao,
               ProtocoloAprovacao = @ProtocoloAprovacao
         WHERE NotaFiscalID = @NotaFiscalID;
    END
    ELSE
    BEGIN
        INSERT INTO NFModelo5565_Envio
        (
            NotaFiscalID,
            Chave,
            NumeroLote,
            NumeroProtocolo,
            StatusProtocolo,
            MotivoProtocolo,
            DataAprovacao,
            Aprovada,
            FormatoDanfe,
            TipoEmissao,
            ProcessoEmissao,
            DataEnvio,
            Versao,
            ProtocoloAprovacao,
            CadastroID
        )
        VALUES
        (
            @NotaFiscalID,
            @Chave,
            @NumeroLote,
            @NumeroProtocolo,
            @StatusProtocolo,
            @MotivoProtocolo,
            @DataAprovacao,
            @Aprovada,
            @FormatoDanfe,
            @TipoEmissao,
            @ProcessoEmissao,
            @DataEnvio,
            @Versao,
            @ProtocoloAprovacao,
            @CadastroID
        );
    END

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID;

    COMMIT TRAN;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH";

            // Unlike the reconciliation batch, the note update here filters by NotaFiscalID only,
            // with no EmpresaID or Excluido condition.
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", classe.Chave));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", classe.NumeroProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", classe.StatusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoProtocolo", classe.MotivoProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAprovacao", classe.DataAprovacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aprovada", classe.Aprovada));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormatoDanfe", classe.FormatoDanfe));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", classe.TipoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProcessoEmissao", classe.ProcessoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvio", classe.DataEnvio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", classe.Versao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Atualizar o NFModelo5565_Envio no banco de dados
        /// </summary>
        /// <param name="classe">NFModelo5565_Envio</param>
        /// <returns>ErroComando, LinhasAfetadas -1 com mensagem de erro</returns>
        public ErrorComando Update(NFModelo5565_EnvioDados classe)
        {
            // Rewrites every editable column of the row matched by classe.GUID, including the
            // cancellation fields. NotaFiscalID, CadastroID and DataCadastro are not changed.
            if (_userBO != null)
            {
                var old = SelectByGUID(classe.GUID);

                // When no row has that GUID, the log text is empty and the UPDATE still runs,
                // matching nothing.
                string log = old != null ? getLogUpdate(old, classe) : "";

                string sql = string.Format(@"
						UPDATE NFModelo5565_Envio SET 
						Chave = @Chave, 
						NumeroLote = @NumeroLote, 
						NumeroProtocolo = @NumeroProtocolo, 
						StatusProtocolo = @StatusProtocolo, 
						MotivoProtocolo = @MotivoProtocolo, 
						DataAprovacao = @DataAprovacao, 
						Aprovada = @Aprovada, 
						FormatoDanfe = @FormatoDanfe, 
						TipoEmissao = @TipoEmissao, 
						ProcessoEmissao = @ProcessoEmissao, 
						DataEnvio = @DataEnvio, 
						Versao = @Versao, 
						CancelamentoStatus = @CancelamentoStatus, 
						CancelamentoMotivo = @CancelamentoMotivo, 
						CancelamentoProtocolo = @CancelamentoProtocolo, 
						CancelamentoData = @CancelamentoData, 
						Cancelada = @Cancelada, 
						ProtocoloAprovacao = @ProtocoloAprovacao, 
						ProtocoloCancelamento = @ProtocoloCancelamento
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", classe.Chave));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", classe.NumeroProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", classe.StatusProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoProtocolo", classe.MotivoProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAprovacao", classe.DataAprovacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aprovada", classe.Aprovada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormatoDanfe", classe.FormatoDanfe));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", classe.TipoEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProcessoEmissao", classe.ProcessoEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvio", classe.DataEnvio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", classe.Versao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento));

                var ret = _cn.ExecutaComando(false);
                // Logging happens only after a row was changed. IDTabela is taken from the row
                // loaded before the update.
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logsBanco = new Logs();
                        var Logs = new Classes.AcessoDados.Logs();
                        Logs.EmpresaID = _userBO.EmpresaID.Value;
                        Logs.CadastroID = _userBO.UserID.Value;
                        Logs.IDTabela = old.ID;
                        Logs.Tabela = "NFModelo5565_Envio";
                        Logs.Tela = "NFModelo5565_Envio";
                        Logs.Log = log;
                        Logs.IP = _userBO.IP;
                        logsBanco.Insert(Logs);
                    }
                    catch { }
                }

                return ret;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Atualizar o status de cancelado no NFModelo5565_Envio de acordo com o parâmetro Cancelada
        /// </summary>
        /// <param name="classe">NFModelo5565_Envio</param>
        /// <param name="Cancelada">true para cancelada</param>
        /// <returns>ErroComando, LinhasAfetadas -1 se ocorrer erro com a mensagem de erro</returns>
        public ErrorComando UpdateCancelar(NFModelo5565_EnvioDados classe, bool Cancelada)
        {
            // Records the outcome of a cancellation request, changing both tables in one
            // transaction. When Cancelada is true, the cancellation data is stored with Cancelada
            // 'S' and the note becomes Cancelado. When it is false, an error row is added and the
            // envio keeps the returned data but with Cancelada 'N'. The note's cancellation fields
            // are then reset and AvisoErroCancelamento is set to 1.
            if (_userBO != null)
            {
                var old = SelectByGUID(classe.GUID);
                // An unknown GUID stops here with LinhasAfetadas 0 before any SQL runs, because
                // the note ID is taken from the stored row.
                if (old == null)
                {
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Envio da NF-e/NFC-e nao encontrado para registrar o cancelamento." };
                }

                string log = getLogUpdate(old, classe);

                // Without a user ID, the system user from Utils.SyncUserIDSistema is recorded. The
                // error text carries the status and, when given, the reason. For example, status
                // 200 with reason 'X' gives 'Cancelamento: 200 - X', and a blank reason gives
                // 'Cancelamento: 200'.
                int usuarioID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                string motivoErro = string.IsNullOrWhiteSpace(classe.CancelamentoMotivo)
                    ? $"Cancelamento: {classe.CancelamentoStatus}"
                    : $"Cancelamento: {classe.CancelamentoStatus} - {classe.CancelamentoMotivo}";

                // In both branches, DataInicioParadaUtc is kept only when the note is neither
                // Enviada, ComErro nor Excluido, and is cleared otherwise. Cancelar, EmTransmissao
                // and EmProcessamento are reset either way. The CATCH rolls back and then raises
                // the original message, severity and state through RAISERROR.
                string sql = string.Format(@"
                        SET XACT_ABORT ON;

                        BEGIN TRY
                        BEGIN TRANSACTION;

                        IF (@Cancelado = 1)
                        BEGIN
						    UPDATE NFModelo5565_Envio SET
                                CancelamentoProtocolo = @CancelamentoProtocolo,
						        CancelamentoStatus = @CancelamentoStatus,
                                CancelamentoMotivo = @CancelamentoMotivo,
						        CancelamentoData = @CancelamentoData,
                                Cancelada = @Cancelada,
						        ProtocoloCancelamento = @ProtocoloCancelamento
                            WHERE GUID = @GUID

                            UPDATE NFModelo5565
                               SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                       THEN DataInicioParadaUtc
                                       ELSE NULL END,
                                   Cancelado = @Cancelado,
                                   Cancelar = 0,
                                   EmTransmissao = 0,
                                   EmProcessamento = 0,
                                   DataProcessamentoFim = GETDATE(),
                                   AvisoErroCancelamento = 0
                             WHERE NotaFiscalID = @NotaFiscalID
                        END
                        ELSE
                        BEGIN
                            INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                            VALUES (@NotaFiscalID, GETDATE(), @ErroCancelamento, @CadastroID)

						    UPDATE NFModelo5565_Envio SET
                                CancelamentoProtocolo = @CancelamentoProtocolo,
						        CancelamentoStatus = @CancelamentoStatus,
                                CancelamentoMotivo = @CancelamentoMotivo,
						        CancelamentoData = @CancelamentoData,
                                Cancelada = 'N',
						        ProtocoloCancelamento = @ProtocoloCancelamento
                            WHERE GUID = @GUID

                            UPDATE NFModelo5565
                               SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                       THEN DataInicioParadaUtc
                                       ELSE NULL END,
                                   Cancelado = 0,
                                   Cancelar = 0,
                                   CanceladoID = NULL,
                                   DataCancelado = NULL,
                                   EmTransmissao = 0,
                                   EmProcessamento = 0,
                                   DataProcessamentoFim = GETDATE(),
                                   AvisoErroCancelamento = 1
                             WHERE NotaFiscalID = @NotaFiscalID
                        END

                        COMMIT TRANSACTION;
                        END TRY
                        BEGIN CATCH
                            IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;

                            DECLARE @ErroMensagem NVARCHAR(4000) = ERROR_MESSAGE();
                            DECLARE @ErroSeveridade INT = ERROR_SEVERITY();
                            DECLARE @ErroEstado INT = ERROR_STATE();

                            RAISERROR(@ErroMensagem, @ErroSeveridade, @ErroEstado);
                        END CATCH
						");
                // Clear drops whatever is still on the shared command from earlier calls before
                // this batch's own set of parameters is added.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // The note ID is taken from the stored envio row rather than from classe, so the
                // note updated is the one this record belongs to.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", old.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData));
                // Cancelada is the 'S' or 'N' text stored in the envio column. Cancelado is the
                // same flag as a bit, which selects the SQL branch and is written to the note.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", Cancelada ? "S" : "N"));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", Cancelada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroCancelamento", motivoErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", usuarioID));

                var ret = _cn.ExecutaComando(false);
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logsBanco = new Logs();
                        var Logs = new Classes.AcessoDados.Logs();
                        // EmpresaID.Value throws when the company is empty, but inside this try
                        // block that only skips the audit entry.
                        Logs.EmpresaID = _userBO.EmpresaID.Value;
                        Logs.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                        Logs.IDTabela = old.ID;
                        Logs.Tabela = "NFModelo5565_Envio";
                        Logs.Tela = "NFModelo5565_Envio";
                        Logs.Log = log;
                        Logs.IP = _userBO.IP;
                        logsBanco.Insert(Logs);
                    }
                    catch { }
                }

                return ret;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Completes a cancellation, accepting it only when all of these hold: the status is 135 or
        /// 155, the envio is authorized with StatusProtocolo 100 or 150, it belongs to the stored
        /// note, and the note belongs to the caller's company. Unlike UpdateCancelar, it has no
        /// failure branch. Any check that does not pass raises an error and rolls back both
        /// updates.
        /// </summary>
        public ErrorComando FinalizarCancelamentoWebService(NFModelo5565_EnvioDados classe)
        {
            // A positive company ID is required because it scopes the note in the SQL checks and
            // updates.
            if (_userBO == null || _userBO.EmpresaID == null || _userBO.EmpresaID <= 0)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Empresa autenticada invalida para finalizar o cancelamento."
                };
            }

            // CancelamentoStatus must have a value because it is read with .Value below and tested
            // against the accepted codes inside the batch.
            if (classe == null || classe.GUID == Guid.Empty || classe.CancelamentoStatus == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Dados do cancelamento da NF-e/NFC-e invalidos."
                };
            }

            var old = SelectByGUID(classe.GUID);
            if (old == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = "Envio da NF-e/NFC-e nao encontrado para finalizar o cancelamento."
                };
            }

            // Cancelada is set to 'S' before the diff, so the audit text records that change even
            // if the caller left it unset.
            classe.Cancelada = "S";
            string log = getLogUpdate(old, classe);

            // Errors 50001 to 50004 show which check failed. 50001: the status is not accepted.
            // 50002: no matching authorized record exists for this company. 50003: the envio
            // update did not hit exactly one row. 50004: the note update did not hit exactly one
            // row. The note update sets Enviada = 1, ComErro = 0 and AvisoErroCancelamento = 0,
            // and clears DataInicioParadaUtc without conditions.
            string sql = @"
                SET XACT_ABORT ON;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF (@CancelamentoStatus NOT IN (135, 155))
                        THROW 50001, 'O status informado nao confirma o cancelamento da NF-e/NFC-e.', 1;

                    IF NOT EXISTS (
                        SELECT 1
                        FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                        INNER JOIN NFModelo5565 nota WITH (UPDLOCK, HOLDLOCK)
                            ON nota.NotaFiscalID = envio.NotaFiscalID
                        WHERE envio.GUID = @GUID
                          AND envio.NotaFiscalID = @NotaFiscalID
                          AND envio.StatusProtocolo IN (100, 150)
                          AND nota.EmpresaID = @EmpresaID
                    )
                        THROW 50002, 'A NF-e/NFC-e nao possui autorizacao confirmada para concluir o cancelamento.', 1;

                    UPDATE NFModelo5565_Envio
                       SET CancelamentoProtocolo = @CancelamentoProtocolo,
                           CancelamentoStatus = @CancelamentoStatus,
                           CancelamentoMotivo = @CancelamentoMotivo,
                           CancelamentoData = @CancelamentoData,
                           Cancelada = 'S',
                           ProtocoloCancelamento = @ProtocoloCancelamento
                     WHERE GUID = @GUID
                       AND NotaFiscalID = @NotaFiscalID;

                    IF (@@ROWCOUNT <> 1)
                        THROW 50003, 'Falha ao atualizar o cancelamento da NF-e/NFC-e.', 1;

                    UPDATE NFModelo5565
                       SET DataInicioParadaUtc = NULL,
                           Enviada = 1,
                           ComErro = 0,
                           Cancelado = 1,
                           Cancelar = 0,
                           EmTransmissao = 0,
                           EmProcessamento = 0,
                           DataProcessamentoFim = GETDATE(),
                           AvisoErroCancelamento = 0
                     WHERE NotaFiscalID = @NotaFiscalID
                       AND EmpresaID = @EmpresaID;

                    IF (@@ROWCOUNT <> 1)
                        THROW 50004, 'Falha ao reconciliar o cancelamento da NF-e/NFC-e.', 1;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;

                    DECLARE @ErroMensagem NVARCHAR(4000) = ERROR_MESSAGE();
                    DECLARE @ErroSeveridade INT = ERROR_SEVERITY();
                    DECLARE @ErroEstado INT = ERROR_STATE();

                    RAISERROR(@ErroMensagem, @ErroSeveridade, @ErroEstado);
                END CATCH";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", old.NotaFiscalID));
            // ?? DBNull.Value sends SQL NULL for missing optional values. An SqlParameter whose
            // Value is a C# null is treated as not supplied rather than as NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento ?? (object)DBNull.Value));

            var ret = _cn.ExecutaComando(false);
            // Only a run that reports affected rows is logged. The system user is used when UserID
            // is empty.
            if (ret.LinhasAfetadas > 0)
            {
                try
                {
                    var logsBanco = new Logs();
                    var logs = new Classes.AcessoDados.Logs();
                    logs.EmpresaID = _userBO.EmpresaID.Value;
                    logs.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                    logs.IDTabela = old.ID;
                    logs.Tabela = "NFModelo5565_Envio";
                    logs.Tela = "NFModelo5565_Envio";
                    logs.Log = log;
                    logs.IP = _userBO.IP;
                    logsBanco.Insert(logs);
                }
                catch { }
            }

            return ret;
        }

        /// <summary>
        /// Selecionar a lista de NFModelo5565_Envio de acordo com os parâmetros do datatable
        /// </summary>
        /// <param name="datatable">DataTableAjaxPostModelBO</param>
        /// <returns>Lista de NFModelo5565_Envio com o número total de registros em recordsTotal e o número total de registros com filtro em recordsFiltered</returns>
        public List<NFModelo5565_EnvioDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Builds one paged query for a DataTables request, scoped to the notes of the caller's
            // company. The totals are written back into datatable.recordsTotal and
            // recordsFiltered.
            if (_userBO != null)
            {
                List<NFModelo5565_EnvioDados> list = new List<NFModelo5565_EnvioDados>();

                StringBuilder sql = new StringBuilder();
                var ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                        ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));

                // Only comma-separated integer tokens survive. An Ativo search of '1, x, 0'
                // becomes '1,0' and adds ' AND Ativo in (1,0)'; with no integer tokens, no clause
                // is added. This text is the only search value joined into the SQL; the others
                // travel as parameters.
                ativo = string.Join(",", ativo.Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));

                ativo = string.IsNullOrEmpty(ativo) ? "" : " AND Ativo in (" + ativo + ")";

                // Rows are tied to the company through their note in NFModelo5565. @Chave is a
                // contains match. With no Chave search, the parameter is an empty string, so the
                // pattern becomes '%%' and every non-null key passes.
                string sqlWhere = @"       FROM NFModelo5565_Envio WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + ativo + @"
                                AND (@Chave IS NULL OR Chave LIKE '%' + @Chave + '%' )
                                ";

                // The total is counted only when the caller sends recordsTotal 0; on later pages
                // the earlier total is embedded as a number. For example, on the first request
                // COUNT_BIG gives 250, which is written back to recordsTotal. The next page sends
                // 250, and the query selects 250 AS QuantidadeTotal without counting again.
                if (datatable.recordsTotal == 0)
                {
                    sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sql.AppendLine(sqlWhere + "); ");
                }

                // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row
                // carries the number of filtered rows rather than the page size.
                sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento, CadastroID, DataCadastro");
                sql.AppendLine(sqlWhere);

                // Only the first sort entry is used. The column name comes from the request model,
                // so GUID is mapped to ID. Any name that is not a plain identifier (letters,
                // digits and underscore, not starting with a digit) falls back to ID. The
                // direction is ASC only for 'asc' in any letter case, and DESC for anything else.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    var column = datatable.columns[order.column];

                    var orderColumn = column.data;

                    if (column.data == "GUID")
                        orderColumn = "ID";

                    if (string.IsNullOrEmpty(orderColumn) || !Regex.IsMatch(orderColumn, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                        orderColumn = "ID";

                    var dir = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                    sql.AppendLine($"ORDER BY {orderColumn} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                    sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

                // @Start and @Length drive OFFSET/FETCH. For example, start 20 with length 10
                // returns rows 21 to 30 of the ordered result.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", (!string.IsNullOrEmpty(datatable.search?.value) ? datatable.search.value.Trim() : ""));
                _cn.ComandoSQL.Parameters.AddWithValue("@Chave", (datatable.columns.Find(x => x.data == "Chave")?.search?.value == null ? "" : datatable.columns.Find(x => x.data == "Chave").search.value.Trim()));

                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                // Totals are copied from the first row. When no row comes back, the list is empty
                // and both totals keep the values they had on entry.
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        var c = MapClasse(dr);

                        list.Add(c);
                    }
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue((long)0);
                }
                return list;
            }
            // A null result, rather than an empty list, signals a missing user.
            return null;
        }

        /// <summary>
        /// Consultar o NFModelo5565_Envio pelo ID
        /// </summary>
        /// <param name="ID">ID da NFModelo5565_Envio para localizar no banco de dados</param>
        /// <returns>NFModelo5565_Envio</returns>
        public NFModelo5565_EnvioDados SelectByID(long ID)
        {
            // Reads with NOLOCK, so it may see uncommitted data. It returns the mapped first row,
            // or null when the user is missing, the query fails or no row matches.
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, 
				DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, 
				CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, 
				ProtocoloAprovacao, ProtocoloCancelamento, CadastroID, DataCadastro
				FROM NFModelo5565_Envio WITH (NOLOCK)  
				WHERE ID = @ID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    var c = MapClasse(dt.Rows[0]);

                    return c;
                }
            }
            return null;
        }
        /// <summary>
        /// Consultar o NFModelo5565_Envio pela NotaFiscalID
        /// </summary>
        /// <param name="NotaFiscalID">NotaFiscalID da NFModelo5565_Envio para localizar no banco de dados</param>
        /// <returns>NFModelo5565_Envio</returns>
        public NFModelo5565_EnvioDados SelectByNotaFiscalID(long NotaFiscalID)
        {
            // No ORDER BY is given, so when several envio rows exist for one note, which one comes
            // back is not fixed. The reconciliation batch treats more than one authorized row as a
            // conflict.
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, 
				DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, 
				CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, 
				ProtocoloAprovacao, ProtocoloCancelamento, CadastroID, DataCadastro
				FROM NFModelo5565_Envio WITH (NOLOCK)  
				WHERE NotaFiscalID = @NotaFiscalID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    var c = MapClasse(dt.Rows[0]);

                    return c;
                }
            }
            return null;
        }
        /// <summary>
        /// Consultar o NFModelo5565_Envio pelo GUID
        /// </summary>
        /// <param name="GUID">GUID da NFModelo5565_Envio para localizar no banco de dados</param>
        /// <returns>NFModelo5565_Envio</returns>
        public NFModelo5565_EnvioDados SelectByGUID(Guid GUID)
        {
            // Delete, Update, UpdateCancelar and FinalizarCancelamentoWebService all use this
            // lookup to load the stored row for the audit diff. The two cancellation methods also
            // take the note ID from it.
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, 
				DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, 
				CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, 
				ProtocoloAprovacao, ProtocoloCancelamento, CadastroID, DataCadastro
				FROM NFModelo5565_Envio WITH (NOLOCK) 
				WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    var c = MapClasse(dt.Rows[0]);

                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Selecionar a lista de NFModelo5565_Envio de acordo com XYZ do banco de dados
        /// </summary>
        /// <param name="XYZ">Valor da coluna XYZ para pesquisa</param>
        /// <returns>Lista de NFModelo5565_Envio</returns>
        public List<NFModelo5565_EnvioDados> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, 
				DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, 
				CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, 
				ProtocoloAprovacao, ProtocoloCancelamento, CadastroID, DataCadastro
				FROM NFModelo5565_Envio WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando ret = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref ret);
                // The list is built only when rows come back; otherwise the method returns null
                // rather than an empty list.
                if (ret.Success && dt?.Rows?.Count > 0)
                {
                    List<NFModelo5565_EnvioDados> list = new List<NFModelo5565_EnvioDados>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        list.Add(MapClasse(dr));
                    }
                    return list;
                }
            }
            return null;
        }
        /// <summary>
        /// Converts one result row using direct casts. NotaFiscalID as bigint, StatusProtocolo,
        /// FormatoDanfe, TipoEmissao, ProcessoEmissao and CadastroID as int, and the three dates
        /// DataAprovacao, DataEnvio and DataCadastro must all be non-null with those exact types,
        /// or the cast throws. Text columns go through ToString, which turns a NULL into an empty
        /// string.
        /// </summary>
        private NFModelo5565_EnvioDados MapClasse(DataRow dr)
        {
            var c = new NFModelo5565_EnvioDados();
            {
                // ID is parsed from its text form, so it works whether the column comes back as
                // int or bigint.
                c.ID = long.Parse(dr["ID"].ToString());
                c.GUID = (Guid)dr["GUID"];
                c.NotaFiscalID = (long)dr["NotaFiscalID"];
                c.Chave = dr["Chave"].ToString();
                c.NumeroLote = dr["NumeroLote"].ToString();
                c.NumeroProtocolo = dr["NumeroProtocolo"].ToString();
                c.StatusProtocolo = (int)dr["StatusProtocolo"];
                c.MotivoProtocolo = dr["MotivoProtocolo"].ToString();
                c.DataAprovacao = (DateTime)dr["DataAprovacao"];
                c.Aprovada = dr["Aprovada"].ToString();
                c.FormatoDanfe = (int)dr["FormatoDanfe"];
                c.TipoEmissao = (int)dr["TipoEmissao"];
                c.ProcessoEmissao = (int)dr["ProcessoEmissao"];
                c.DataEnvio = (DateTime)dr["DataEnvio"];
                c.Versao = dr["Versao"].ToString();
                // Only these two columns map NULL to null. DBNull prints as an empty string, which
                // selects the null branch.
                c.CancelamentoStatus = dr["CancelamentoStatus"].ToString() == "" ? (int?)null : (int)dr["CancelamentoStatus"];
                c.CancelamentoMotivo = dr["CancelamentoMotivo"].ToString();
                c.CancelamentoProtocolo = dr["CancelamentoProtocolo"].ToString();
                c.CancelamentoData = dr["CancelamentoData"].ToString() == "" ? (DateTime?)null : (DateTime)dr["CancelamentoData"];
                c.Cancelada = dr["Cancelada"].ToString();
                c.ProtocoloAprovacao = dr["ProtocoloAprovacao"].ToString();
                c.ProtocoloCancelamento = dr["ProtocoloCancelamento"].ToString();
                c.CadastroID = (int)dr["CadastroID"];
                c.DataCadastro = (DateTime)dr["DataCadastro"];
            }
            return c;
        }

        /// <summary>
        /// For example, key 'K' gives "NFModelo5565_Envio 'K' excluído.". A null key gives empty
        /// quotes, because concatenating null adds nothing.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }
        /// <summary>
        /// Same shape as the delete text but ending in 'inserido.'. The key is whatever the
        /// caller's object holds before the insert.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }
        /// <summary>
        /// Compares the stored row with the new values field by field and writes one line per
        /// difference. Strings compare by value, and a nullable field counts null versus a value as
        /// a change. Dates are printed in the current culture's format.
        /// </summary>
        private string getLogUpdate(NFModelo5565_EnvioDados OLD, NFModelo5565_EnvioDados NEW)
        {
            StringBuilder log = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
                log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");

            if (OLD.Chave != NEW.Chave)
                log.Append("Chave do " + strItem.ToLower() + " alterado de '" + OLD.Chave + "' para '" + NEW.Chave + "'.\n");

            if (OLD.NumeroLote != NEW.NumeroLote)
                log.Append("NumeroLote do " + strItem.ToLower() + " alterado de '" + OLD.NumeroLote + "' para '" + NEW.NumeroLote + "'.\n");

            if (OLD.NumeroProtocolo != NEW.NumeroProtocolo)
                log.Append("NumeroProtocolo do " + strItem.ToLower() + " alterado de '" + OLD.NumeroProtocolo + "' para '" + NEW.NumeroProtocolo + "'.\n");

            if (OLD.StatusProtocolo != NEW.StatusProtocolo)
                log.Append("StatusProtocolo do " + strItem.ToLower() + " alterado de '" + OLD.StatusProtocolo + "' para '" + NEW.StatusProtocolo + "'.\n");

            if (OLD.MotivoProtocolo != NEW.MotivoProtocolo)
                log.Append("MotivoProtocolo do " + strItem.ToLower() + " alterado de '" + OLD.MotivoProtocolo + "' para '" + NEW.MotivoProtocolo + "'.\n");

            if (OLD.DataAprovacao != NEW.DataAprovacao)
                log.Append("DataAprovacao do " + strItem.ToLower() + " alterado de '" + OLD.DataAprovacao + "' para '" + NEW.DataAprovacao + "'.\n");

            if (OLD.Aprovada != NEW.Aprovada)
                log.Append("Aprovada do " + strItem.ToLower() + " alterado de '" + OLD.Aprovada + "' para '" + NEW.Aprovada + "'.\n");

            if (OLD.FormatoDanfe != NEW.FormatoDanfe)
                log.Append("FormatoDanfe do " + strItem.ToLower() + " alterado de '" + OLD.FormatoDanfe + "' para '" + NEW.FormatoDanfe + "'.\n");

            if (OLD.TipoEmissao != NEW.TipoEmissao)
                log.Append("TipoEmissao do " + strItem.ToLower() + " alterado de '" + OLD.TipoEmissao + "' para '" + NEW.TipoEmissao + "'.\n");

            if (OLD.ProcessoEmissao != NEW.ProcessoEmissao)
                log.Append("ProcessoEmissao do " + strItem.ToLower() + " alterado de '" + OLD.ProcessoEmissao + "' para '" + NEW.ProcessoEmissao + "'.\n");

            if (OLD.DataEnvio != NEW.DataEnvio)
                log.Append("DataEnvio do " + strItem.ToLower() + " alterado de '" + OLD.DataEnvio + "' para '" + NEW.DataEnvio + "'.\n");

            if (OLD.Versao != NEW.Versao)
                log.Append("Versao do " + strItem.ToLower() + " alterado de '" + OLD.Versao + "' para '" + NEW.Versao + "'.\n");

            if (OLD.CancelamentoStatus != NEW.CancelamentoStatus)
                log.Append("CancelamentoStatus do " + strItem.ToLower() + " alterado de '" + OLD.CancelamentoStatus + "' para '" + NEW.CancelamentoStatus + "'.\n");

            if (OLD.CancelamentoMotivo != NEW.CancelamentoMotivo)
                log.Append("CancelamentoMotivo do " + strItem.ToLower() + " alterado de '" + OLD.CancelamentoMotivo + "' para '" + NEW.CancelamentoMotivo + "'.\n");

            if (OLD.CancelamentoProtocolo != NEW.CancelamentoProtocolo)
                log.Append("CancelamentoProtocolo do " + strItem.ToLower() + " alterado de '" + OLD.CancelamentoProtocolo + "' para '" + NEW.CancelamentoProtocolo + "'.\n");

            if (OLD.CancelamentoData != NEW.CancelamentoData)
                log.Append("CancelamentoData do " + strItem.ToLower() + " alterado de '" + OLD.CancelamentoData + "' para '" + NEW.CancelamentoData + "'.\n");

            if (OLD.Cancelada != NEW.Cancelada)
                log.Append("Cancelada do " + strItem.ToLower() + " alterado de '" + OLD.Cancelada + "' para '" + NEW.Cancelada + "'.\n");

            if (OLD.ProtocoloAprovacao != NEW.ProtocoloAprovacao)
                log.Append("ProtocoloAprovacao do " + strItem.ToLower() + " alterado de '" + OLD.ProtocoloAprovacao + "' para '" + NEW.ProtocoloAprovacao + "'.\n");

            if (OLD.ProtocoloCancelamento != NEW.ProtocoloCancelamento)
                log.Append("ProtocoloCancelamento do " + strItem.ToLower() + " alterado de '" + OLD.ProtocoloCancelamento + "' para '" + NEW.ProtocoloCancelamento + "'.\n");

            // These two fields are compared as well, although none of the update statements here
            // write them, so any difference in the caller's object shows up only in the text.
            if (OLD.CadastroID != NEW.CadastroID)
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");

            if (OLD.DataCadastro != NEW.DataCadastro)
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");

            // The header is prepended only when at least one line was written, so identical rows
            // give an empty text. For example, if only Cancelada changed from 'N' to 'S' on key K,
            // the text is "NFModelo5565_Envio 'K' alterado:" followed by "Cancelada do
            // nfmodelo5565_envio alterado de 'N' para 'S'.".
            if (log.ToString() != "")
                log.Insert(0, strItem + " '" + NEW.Chave + "' alterado:\n");

            return log.ToString();
        }
    }
}
