/*
 * Reads and writes the NFModelo62_Envio rows that hold an NFCom's transmission, authorization and
 * cancellation results, and keeps the matching NFModelo62 status flags in step with them on SQL
 * Server. Most methods work through the one Connection held per instance, setting its command text
 * and parameters just before running it. The logged-in UsuarioBO supplies the company filter, the
 * CadastroID written to rows and the data for audit entries. Delete, Insert, Update and the two
 * cancellation methods write an audit entry after a change, built by the private getLog helpers
 * from before and after images. The transmission and cancellation methods each run as a single
 * T-SQL transaction that takes update locks, so a check and the writes that depend on it happen
 * atomically.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
	/// <summary>
	/// Apart from ReconciliarAutorizacaoPersistidaAntesTransmissao, every public method first
	/// checks _userBO and returns null or an ErrorComando with LinhasAfetadas -1 and Success false
	/// when it is missing.
	/// </summary>
	public class NFModelo62_Envio
	{
        /// <summary>
        /// One Connection per instance, shared by every method except TabelaPossuiCadastroID. Its
        /// ComandoSQL text and parameters live on this object between calls, so each method sets
        /// them just before executing.
        /// </summary>
        private Connection _cn;
         /// <summary>
         /// Supplies EmpresaID for filters, UserID for CadastroID values and audit entries, and IP
         /// for the logs. The constructor allows it to be null, in which case almost every
         /// operation refuses to run.
         /// </summary>
         private UsuarioBO _userBO;
        private long _iD;
        /// <summary>
        /// Exposes _iD, which Insert fills through its out argument, so it holds whatever the last
        /// Insert on this instance produced.
        /// </summary>
        public long _ID { get { return _iD; } set { _iD = value; } }
        /// <summary>
        /// Prefix placed at the start of every audit text built by the getLog helpers.
        /// </summary>
        private string strItem = "NFModelo62_Envio";
        /// <summary>
        /// userBO may be omitted, but then only ReconciliarAutorizacaoPersistidaAntesTransmissao
        /// does any database work; every other public method returns null or a failed ErrorComando.
        /// </summary>
        public NFModelo62_Envio(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Decides, under lock, whether an NFCom may be transmitted or already has a stored
        /// authorization. The result's Status is the StatusOperacao number the batch selects: 5
        /// when the note is missing or belongs to another company, 1 when no NFModelo62_Envio row
        /// has StatusProtocolo 100 or 150, 6 on a conflict, and 2 when the stored authorization was
        /// reconciled without retransmission. Only outcome 2 sets AutorizacaoJaFinalizada. The
        /// company comes in as empresaID rather than from _userBO.
        /// </summary>
        public TentativaEnvioOperacaoResultado ReconciliarAutorizacaoPersistidaAntesTransmissao(
            int empresaID,
            long notaFiscalID)
        {
            // The shared command may still hold parameters from an earlier call on this instance,
            // so they are removed before this batch adds its own two.
            _cn.ComandoSQL.Parameters.Clear();
            // Inside the batch, XACT_ABORT together with TRY/CATCH makes any runtime error roll
            // the transaction back and rethrow it. sp_getapplock takes an exclusive lock named
            // after the note, e.g. SyncNFe:NFCom:123 for NotaFiscalID 123. The lock is owned by
            // the transaction, so it is released only at COMMIT or ROLLBACK, and other sessions
            // asking for the same name wait up to 30000 ms. A negative return, such as a timeout,
            // throws 51002 and ends in the CATCH block.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The NFModelo62 read with UPDLOCK, HOLDLOCK both checks ownership and keeps the note
            // row locked until commit. Each early exit commits before selecting its single result
            // row, so the lock and the transaction end before RETURN. The authorized-row count
            // covers StatusProtocolo 100 and 150. Only when exactly one such row exists are its
            // Chave, protocol number, status and motive loaded, so with two or more rows
            // @EnvioChave stays NULL.
            _cn.ComandoSQL.CommandText = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @EmpresaNota INT,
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

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));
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
           @CadastroID = CadastroID
      FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @EmpresaNota IS NULL OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao,
               N'A NFCom não pertence à empresa informada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT @EnvioAutorizadoCount = COUNT(*)
      FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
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
          FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND StatusProtocolo IN (100, 150);
    END;

    SELECT TOP (1)
           @TentativaID = ID,
           @TentativaStatus = Status,
           @TentativaChave = Chave
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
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
                N'Conflito fiscal: existem múltiplas autorizações persistidas para a mesma NFCom.'
            ELSE
                CONCAT(
                    N'Conflito fiscal: a NFCom já possui autorização persistida pela chave ',
                    ISNULL(@EnvioChave, N'não informada'),
                    N', mas existe tentativa transmitida pela chave ',
                    ISNULL(@TentativaChave, N'não informada'),
                    N'. A NFCom não será retransmitida.')
        END;

        UPDATE NFModelo62
           SET DataInicioParadaUtc = NULL,
               Enviada = 0,
               ComErro = 1,
               EmTransmissao = 0,
               EmProcessamento = 0,
               DataProcessamentoFim = GETDATE()
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID;

        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'FinalizacaoPendente',
               Ativa = 0,
               DataErro = COALESCE(DataErro, GETDATE()),
               Motivo = @Motivo
         WHERE ID = @TentativaID
           AND EmpresaID = @EmpresaID;

        IF NOT EXISTS
           (
               SELECT 1
                 FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                  AND CONVERT(NVARCHAR(1000), Erro) = @Motivo
           )
        BEGIN
            IF COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL
            BEGIN
                EXEC sys.sp_executesql
                    N'INSERT INTO NFModelo62_Erros
                      (NotaFiscalID, DataErro, Erro, CadastroID)
                      VALUES
                      (@NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno);',
                    N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(1000), @CadastroIDInterno INT',
                    @NotaFiscalIDInterno = @NotaFiscalID,
                    @ErroInterno = @Motivo,
                    @CadastroIDInterno = @CadastroID;
            END
            ELSE
            BEGIN
                INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro)
                VALUES (@NotaFiscalID, GETDATE(), @Motivo);
            END;
        END;

        COMMIT TRAN;
        SELECT 6 AS StatusOperacao,
               @Motivo AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID;

    IF @TentativaID IS NOT NULL
    BEGIN
        IF ISNULL(@TentativaChave, '') = ISNULL(@EnvioChave, '')
        BEGIN
            UPDATE NFModelo62_TentativaEnvio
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
            UPDATE NFModelo62_TentativaEnvio
               SET Status = 'ErroManual',
                   Ativa = 0,
                   DataErro = COALESCE(DataErro, GETDATE()),
                   Motivo = CONCAT(
                       N'Tentativa não transmitida encerrada porque a NFCom já possui autorização persistida pela chave ',
                       ISNULL(@EnvioChave, N'não informada'), N'.')
             WHERE ID = @TentativaID
               AND EmpresaID = @EmpresaID;
        END;
    END;

    COMMIT TRAN;
    SELECT 2 AS StatusOperacao,
           N'A NFCom já possuía autorização persistida e foi reconciliada sem retransmissão.' AS Mensagem,
           CAST(1 AS bit) AS AutorizacaoJaFinalizada;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";

            // The batch takes its conflict branch when two or more authorized rows exist, or when
            // the newest active attempt is Transmitida or FinalizacaoPendente and its Chave
            // differs from the authorized one, with NULL keys compared as empty strings. Example:
            // authorized key A and an active Transmitida attempt with key B give status 6. The
            // note gets ComErro 1 and Enviada 0, and the attempt becomes an inactive
            // FinalizacaoPendente carrying the motive. An NFModelo62_Erros row is added unless one
            // with the same text exists. The CadastroID insert runs through sp_executesql so the
            // batch still compiles where that column is absent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            // In the reconciliation branch the note is marked Enviada 1, ComErro 0 and no longer
            // in transmission or processing, keeping any DataProcessamentoFim already set.
            // DataInicioParadaUtc is cleared unless a cancellation is pending (Cancelar 1,
            // Cancelado 0). In that case it keeps its value if Enviada was already 1, because SET
            // expressions read the row's values from before the UPDATE, and otherwise it gets the
            // current UTC time. The active attempt becomes Finalizada with the authorized protocol
            // data when its Chave matches, or ErroManual when it does not.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            // Each branch of the batch ends by selecting exactly one row with StatusOperacao,
            // Mensagem and AutorizacaoJaFinalizada, so the outcome is read from row 0.
            ErrorComando resConsulta = new ErrorComando();
            DataTable dataTable = _cn.ExecutaSelect(ref resConsulta);

            // A failure reported in resConsulta, a null table or a missing row all become a
            // DataException. It uses the connection's message when there is one and a fixed text
            // otherwise, so callers never receive a result without a status.
            if (!resConsulta.Success || dataTable == null || dataTable.Rows.Count == 0)
            {
                throw new DataException(string.IsNullOrWhiteSpace(resConsulta.Mensagem)
                    ? "Falha ao verificar autorização persistida da NFCom antes da transmissão."
                    : resConsulta.Mensagem);
            }

            // Convert.ToInt32 accepts whichever numeric type the driver returns for the literal.
            // The number is cast straight to TentativaEnvioOperacaoStatus, so that enum's values
            // have to line up with 1, 2, 5 and 6 as the batch produces them.
            int statusOperacao = Convert.ToInt32(dataTable.Rows[0]["StatusOperacao"]);
            // AutorizacaoJaFinalizada reads as false when the column is absent from the result,
            // instead of throwing on the lookup.
            return new TentativaEnvioOperacaoResultado
            {
                Status = (TentativaEnvioOperacaoStatus)statusOperacao,
                Mensagem = Convert.ToString(dataTable.Rows[0]["Mensagem"]) ?? string.Empty,
                AutorizacaoJaFinalizada = dataTable.Columns.Contains("AutorizacaoJaFinalizada")
                    && Convert.ToBoolean(dataTable.Rows[0]["AutorizacaoJaFinalizada"])
            };
        }

        /// <summary>
        /// Reports whether NFModelo62_Envio currently has a CadastroID column, using COL_LENGTH,
        /// which is NULL for a missing column. It is queried on every call to Insert and
        /// FinalizarEnvioAutorizado, with no caching.
        /// </summary>
        private bool TabelaPossuiCadastroID()
        {
            // A separate Connection keeps the command text and parameters on _cn untouched while
            // the caller is assembling its own statement.
            Connection cn = new Connection();
            cn.ComandoSQL.CommandText =
                "SELECT CASE WHEN COL_LENGTH('NFModelo62_Envio', 'CadastroID') IS NOT NULL THEN 1 ELSE 0 END AS PossuiCadastroID";

            ErrorComando resConsulta = new ErrorComando();
            DataTable dataTable = cn.ExecutaSelect(ref resConsulta);

            // Any failure, null table or missing row reads as false, which sends callers to the
            // statement without CadastroID.
            return resConsulta.Success
                && dataTable != null
                && dataTable.Rows.Count > 0
                && dataTable.Rows[0]["PossuiCadastroID"].ToString() == "1";
        }

  	    /// <summary>
  	    /// Deletes one row by ID and records an audit entry. The row is read first through
  	    /// SelectByID so the log can name it, and when no row is found the name in the log text is
  	    /// empty. The audit entry is written only when the DELETE reports affected rows.
  	    /// </summary>
  	    public ErrorComando Delete(long ID)
		{
            if (_userBO != null)
            {
				AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio registro = SelectByID(ID);
				string log = getLogDelete(registro?.ID.ToString());
              	string strSql = string.Format(@"DELETE FROM NFModelo62_Envio WHERE @ID = ID");
                _cn.ComandoSQL.CommandText = strSql;
              	_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
                ErrorComando res = _cn.ExecutaComando(false);
                if (res.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit entry is swallowed, so the returned
                    // result reflects the delete alone.
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        // EmpresaID.Value and UserID.Value throw when either is null. Inside this
                        // try that only skips the audit entry.
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = registro.ID;
                        logs.Tabela = "NFModelo62_Envio";
                        logs.Tela = "NFModelo62_Envio";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        l.Insert(logs);
                    }
                    catch
                    {
                        
                    }
                }
                return res;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

  	    public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe)
		{
            if (_userBO != null)
            {
				// The log text is built before the insert, so it carries whatever classe.ID holds
				// beforehand rather than the new row's identity.
				string log = getLogInsert(classe.ID.ToString());
                string strInsertSql = TabelaPossuiCadastroID()
                    ? @"
                        INSERT INTO NFModelo62_Envio
                        (
                            NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao,
                            Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus,
                            CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao,
                            ProtocoloCancelamento, QRCodeURLNota, CadastroID
                        )
                        OUTPUT INSERTED.ID
                        VALUES
                        (
                            @NotaFiscalID, @Chave, @NumeroLote, @NumeroProtocolo, @StatusProtocolo, @MotivoProtocolo, @DataAprovacao,
                            @Aprovada, @FormatoDanfe, @TipoEmissao, @ProcessoEmissao, @DataEnvio, @Versao, @CancelamentoStatus,
                            @CancelamentoMotivo, @CancelamentoProtocolo, @CancelamentoData, @Cancelada, @ProtocoloAprovacao,
                            @ProtocoloCancelamento, @QRCodeURLNota, @CadastroID
                        )"
                    : @"
                        INSERT INTO NFModelo62_Envio
                        (
                            NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao,
                            Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus,
                            CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao,
                            ProtocoloCancelamento, QRCodeURLNota
                        )
                        OUTPUT INSERTED.ID
                        VALUES
                        (
                            @NotaFiscalID, @Chave, @NumeroLote, @NumeroProtocolo, @StatusProtocolo, @MotivoProtocolo, @DataAprovacao,
                            @Aprovada, @FormatoDanfe, @TipoEmissao, @ProcessoEmissao, @DataEnvio, @Versao, @CancelamentoStatus,
                            @CancelamentoMotivo, @CancelamentoProtocolo, @CancelamentoData, @Cancelada, @ProtocoloAprovacao,
                            @ProtocoloCancelamento, @QRCodeURLNota
                        )";
                _cn.ComandoSQL.CommandText = strInsertSql;
                // Each value goes in as given, and SqlParameter infers the SQL type from the
                // runtime type of the property's value.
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
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento));
          		_cn.ComandoSQL.Parameters.Add(new SqlParameter("@QRCodeURLNota", classe.QRCodeURLNota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
                _iD = 0; ErrorComando res = new ErrorComando();
                // ExecutaComando fills _iD through its out argument. The statement's OUTPUT
                // INSERTED.ID is what produces the new row's identity.
                res = _cn.ExecutaComando(false, out _iD);
                // Only a positive affected-row count copies the identity into classe and writes
                // the audit entry. Errors while logging are ignored, as in Delete.
                if (res.LinhasAfetadas > 0)
                {
                    classe.ID = _iD;
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.ID;
                        logs.Tabela = "NFModelo62_Envio";
                        logs.Tela = "NFModelo62_Envio";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        l.Insert(logs);
                    }
                    catch
                    {
                        
                    }
                }
                return res;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

     /// <summary>
     /// Stores the authorized send result for a note as its NFModelo62_Envio row and marks the note
     /// as sent, all in one transaction. The row is found by NotaFiscalID, not by ID. An existing
     /// row is overwritten field by field, keeping its ID, NotaFiscalID and any CadastroID;
     /// otherwise a new row is inserted. No audit entry is written. The ErrorComando from
     /// ExecutaComando is returned as is, and a SQL error rolls everything back and is rethrown by
     /// the CATCH block.
     /// </summary>
     public ErrorComando FinalizarEnvioAutorizado(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe)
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

        // The column check decides only two fixed fragments: ', CadastroID' and ', @CadastroID'
        // when the column exists, empty strings when it does not. All values still travel as
        // parameters.
        bool possuiCadastroID = TabelaPossuiCadastroID();
        string colunaCadastroID = possuiCadastroID ? ", CadastroID" : "";
        string parametroCadastroID = possuiCadastroID ? ", @CadastroID" : "";
        // UPDLOCK with HOLDLOCK on the existence check keeps the key range locked until COMMIT. A
        // second call for the same NotaFiscalID therefore waits, instead of also finding no row
        // and inserting another. The NFModelo62 update applies the same DataInicioParadaUtc rule
        // as the reconciliation batch, on pre-update values. It stamps DataProcessamentoFim with
        // the current time on every call.
        string strUpsertSql = $@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    IF EXISTS (SELECT 1 FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK) WHERE NotaFiscalID = @NotaFiscalID)
    BEGIN
        UPDATE NFModelo62_Envio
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
               CancelamentoStatus = @CancelamentoStatus,
               CancelamentoMotivo = @CancelamentoMotivo,
               CancelamentoProtocolo = @CancelamentoProtocolo,
               CancelamentoData = @CancelamentoData,
               Cancelada = @Cancelada,
               ProtocoloAprovacao = @ProtocoloAprovacao,
               ProtocoloCancelamento = @ProtocoloCancelamento,
               QRCodeURLNota = @QRCodeURLNota
         WHERE NotaFiscalID = @NotaFiscalID;
    END
    ELSE
    BEGIN
        INSERT INTO NFModelo62_Envio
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
            CancelamentoStatus,
            CancelamentoMotivo,
            CancelamentoProtocolo,
            CancelamentoData,
            Cancelada,
            ProtocoloAprovacao,
            ProtocoloCancelamento,
            QRCodeURLNota{colunaCadastroID}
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
            @CancelamentoStatus,
            @CancelamentoMotivo,
            @CancelamentoProtocolo,
            @CancelamentoData,
            @Cancelada,
            @ProtocoloAprovacao,
            @ProtocoloCancelamento,
            @QRCodeURLNota{parametroCadastroID}
        );
    END

    UPDATE NFModelo62
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID;

    COMMIT TRAN;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH";

        _cn.ComandoSQL.CommandText = strUpsertSql;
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
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento));
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QRCodeURLNota", classe.QRCodeURLNota));
        // @CadastroID is sent even when the INSERT leaves the column out; the UPDATE branch never
        // uses it.
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

        return _cn.ExecutaComando(false);
     }

  	    /// <summary>
  	    /// Overwrites every stored field of the row with the given ID, NotaFiscalID included, and
  	    /// logs the differences against the row read just before. The audit entry is written only
  	    /// when the UPDATE affected rows, and errors while writing it are ignored.
  	    /// </summary>
  	    public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe)
		{
            if (_userBO != null)
            {
				// old must be read before the UPDATE runs. Afterwards the row already holds the
				// new values, and the log would show no change.
				AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio old = SelectByID(classe.ID);
				string log = getLogUpdate(old, classe);
                string strSql = string.Format(@"
						UPDATE NFModelo62_Envio SET 
						NotaFiscalID = @NotaFiscalID, 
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
						ProtocoloCancelamento = @ProtocoloCancelamento,
                        QRCodeURLNota  = @QRCodeURLNota
						WHERE ID = @ID");
                _cn.ComandoSQL.CommandText = strSql;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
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
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", classe.CancelamentoStatus));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", classe.CancelamentoMotivo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", classe.CancelamentoProtocolo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", classe.CancelamentoData));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", classe.ProtocoloAprovacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", classe.ProtocoloCancelamento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@QRCodeURLNota", classe.QRCodeURLNota));
                ErrorComando res = _cn.ExecutaComando(false);
                if (res.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = old.ID;
                        logs.Tabela = "NFModelo62_Envio";
                        logs.Tela = "NFModelo62_Envio";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        l.Insert(logs);
                    }
                    catch
                    {
                        
                    }
                }
                return res;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

  	    /// <summary>
  	    /// Returns the company's rows as a raw DataTable, newest ID first because column 1 of the
  	    /// select list is ID. The read uses NOLOCK, so uncommitted data can appear. QRCodeURLNota
  	    /// is not among the columns, and the ErrorComando result is discarded, so the caller only
  	    /// sees what ExecutaSelect returns.
  	    /// </summary>
  	    public DataTable SelectDataByEmpresaID()
		{
            if (_userBO == null) return null;
			string strSql = string.Format(@"
				SELECT ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento
				FROM NFModelo62_Envio WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");
            _cn.ComandoSQL.CommandText = strSql;
          	_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
            ErrorComando resConsulta = new ErrorComando();
            return _cn.ExecutaSelect(ref resConsulta);
        }

/// <summary>
/// Serves one page of a DataTables-style server-side request. The filter comes from the request's
/// Ativo and ID column searches, and OFFSET/FETCH takes the page from start and length. The total
/// and filtered counts are written back onto the request object. It returns null without a user,
/// and an empty list when the query fails or the page has no rows.
/// </summary>
public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
{
    if (_userBO == null) return null;
    List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio> listRetorno = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio>();
    StringBuilder strSql = new StringBuilder();
    string ATIVO = "";
    // The Ativo column's search value, if any, is taken as text. A missing column or an empty
    // value leaves ATIVO empty, and then no Ativo condition is added.
    if (datatable.columns.Find(x => x.data == "Ativo") != null)
    {
        if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
        {
            ATIVO = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
        }
    }
    // Only comma-separated tokens that parse as integers survive, because the list is pasted into
    // the SQL text. Example: '1, x ,0' becomes '1', 'x' and '0' after trimming, keeps '1' and '0',
    // and yields ' AND Ativo in (1,0)'. A value with no integers adds no condition.
    ATIVO = string.Join(",", ATIVO.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
    ATIVO = string.IsNullOrEmpty(ATIVO) ? "" : " AND Ativo in (" + ATIVO + ")";
    // The same FROM/WHERE text serves both the count and the page query, so both apply the same
    // company, Ativo and ID filters.
    string strSqlFrom = @"       FROM NFModelo62_Envio WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + ATIVO + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";
    // recordsTotal 0 marks a first request, and the unpaged count is then computed into
    // @QuantidadeTotal with the same filters. On later requests the count already known from the
    // request is written into the SELECT as a number, and no extra COUNT runs.
    if (datatable.recordsTotal == 0)
    {
        strSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
        strSql.AppendLine(strSqlFrom + "); ");
    }
    // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH trims the rows, so every row of the
    // page carries the number of rows matching the filter, which becomes recordsFiltered. Example:
    // 250 matches with start 20 and length 10 return 10 rows, each with Resultados 250.
    strSql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento, 
                QRCodeURLNota");
    strSql.AppendLine(strSqlFrom);

    // Only the first ordering entry is used. Its column index picks the request column whose data
    // name becomes the ORDER BY field, with GUID mapped to ID.
    if (datatable.order.Count > 0)
    {
        BusinessObject.Order o = datatable.order[0];
        BusinessObject.Column column = datatable.columns[o.column];
        string CampoDB = column.data;
        if (column.data == "GUID")
            CampoDB = "ID";
        // The name is pasted into the SQL, so anything that is not a plain identifier, such as 'ID
        // desc' or null, is replaced by position 1. Any direction other than a case-insensitive
        // 'asc' sorts descending.
        if (CampoDB == null || !Regex.IsMatch(CampoDB, "^[A-Za-z_][A-Za-z0-9_]*$"))
            CampoDB = "1";
        string direcao = string.Equals(o.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

        strSql.AppendLine($"ORDER BY {CampoDB} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
    }
    else
    {
        strSql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
    }

    _cn.ComandoSQL.CommandText = strSql.ToString();
    _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
    _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
    _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
    _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
    // @ID is sent as an empty string when the ID column has no search value. That is not NULL, so
    // the filter becomes ID LIKE '%%' and matches every row. With a value such as '12', any row
    // whose ID text contains 12 matches, e.g. 12, 112 and 1200.
    _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID")?.search?.value == null ? "" : datatable.columns.Find(x => x.data == "ID").search.value.Trim());

    ErrorComando resConsulta = new ErrorComando();
    DataTable retorno = _cn.ExecutaSelect(ref resConsulta);
    // Each row is mapped field by field. The direct casts require NotaFiscalID, StatusProtocolo,
    // DataAprovacao, FormatoDanfe, TipoEmissao, ProcessoEmissao and DataEnvio to be non-NULL, or
    // an InvalidCastException is thrown.
    if (resConsulta.Success && retorno != null && retorno.Rows.Count > 0)
    {
        foreach (DataRow dr in retorno.Rows)
        {
            var classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
            classe.ID = long.Parse(dr["ID"].ToString());
            classe.NotaFiscalID = (Int64)dr["NotaFiscalID"];
            classe.Chave = dr["Chave"].ToString();
            classe.NumeroLote = dr["NumeroLote"].ToString();
            classe.NumeroProtocolo = dr["NumeroProtocolo"].ToString();
            classe.StatusProtocolo = (Int32)dr["StatusProtocolo"];
            classe.MotivoProtocolo = dr["MotivoProtocolo"].ToString();
            classe.DataAprovacao = (DateTime)dr["DataAprovacao"];
            classe.Aprovada = dr["Aprovada"].ToString();
            classe.FormatoDanfe = (Int32)dr["FormatoDanfe"];
            classe.TipoEmissao = (Int32)dr["TipoEmissao"];
            classe.ProcessoEmissao = (Int32)dr["ProcessoEmissao"];
            classe.DataEnvio = (DateTime)dr["DataEnvio"];
            classe.Versao = dr["Versao"].ToString();
            // DBNull.ToString() returns an empty string, which is how a NULL CancelamentoStatus or
            // CancelamentoData is detected and mapped to null.
            classe.CancelamentoStatus = dr["CancelamentoStatus"].ToString() != "" ? (Int32?)dr["CancelamentoStatus"] : null;
            classe.CancelamentoMotivo = dr["CancelamentoMotivo"].ToString();
            classe.CancelamentoProtocolo = dr["CancelamentoProtocolo"].ToString();
            classe.CancelamentoData = dr["CancelamentoData"].ToString() != "" ? (DateTime?)dr["CancelamentoData"] : null;
            classe.Cancelada = dr["Cancelada"].ToString();
            classe.ProtocoloAprovacao = dr["ProtocoloAprovacao"].ToString();
            classe.ProtocoloCancelamento = dr["ProtocoloCancelamento"].ToString();
            classe.QRCodeURLNota = dr["QRCodeURLNota"].ToString();
            listRetorno.Add(classe);
        }

        // Both counts are read from the first row only, since every row carries the same values.
        // When the page is empty, the request's counts stay as they were.
        datatable.recordsTotal = retorno.Rows[0]["QuantidadeTotal"].GetValue((long)0);
        datatable.recordsFiltered = retorno.Rows[0]["Resultados"].GetValue((long)0);
    }
            return listRetorno;
        }

		/// <summary>
		/// Loads one row by primary key. It returns null when there is no user, the query fails or
		/// the row is absent. Delete and Update also use it to capture the row before changing it.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio SelectByID(long ID)
		{
            if (_userBO == null) return null;
            string strSqlWhere = "WHERE ID = @ID";
			string strSql = $@"
				SELECT ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento,
                QRCodeURLNota  FROM NFModelo62_Envio WITH (NOLOCK)  {strSqlWhere}";
            _cn.ComandoSQL.CommandText = strSql;
          	_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando resConsulta = new ErrorComando();
            DataTable retorno = _cn.ExecutaSelect(ref resConsulta);
            if (resConsulta.Success && retorno != null && retorno.Rows.Count > 0)
            {
				AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
                // The same non-NULL requirements as in SelectDataToDatatable apply to the direct
                // casts, and NULL cancellation fields map to null through the empty-string check.
                classe.ID = long.Parse(retorno.Rows[0]["ID"].ToString());
          		classe.NotaFiscalID = (Int64)retorno.Rows[0]["NotaFiscalID"];
          		classe.Chave = retorno.Rows[0]["Chave"].ToString();
          		classe.NumeroLote = retorno.Rows[0]["NumeroLote"].ToString();
          		classe.NumeroProtocolo = retorno.Rows[0]["NumeroProtocolo"].ToString();
          		classe.StatusProtocolo = (Int32)retorno.Rows[0]["StatusProtocolo"];
          		classe.MotivoProtocolo = retorno.Rows[0]["MotivoProtocolo"].ToString();
          		classe.DataAprovacao = (DateTime)retorno.Rows[0]["DataAprovacao"];
          		classe.Aprovada = retorno.Rows[0]["Aprovada"].ToString();
          		classe.FormatoDanfe = (Int32)retorno.Rows[0]["FormatoDanfe"];
          		classe.TipoEmissao = (Int32)retorno.Rows[0]["TipoEmissao"];
          		classe.ProcessoEmissao = (Int32)retorno.Rows[0]["ProcessoEmissao"];
          		classe.DataEnvio = (DateTime)retorno.Rows[0]["DataEnvio"];
          		classe.Versao = retorno.Rows[0]["Versao"].ToString();
          		classe.CancelamentoStatus = retorno.Rows[0]["CancelamentoStatus"].ToString() != "" ? (Int32?)retorno.Rows[0]["CancelamentoStatus"] : null;
          		classe.CancelamentoMotivo = retorno.Rows[0]["CancelamentoMotivo"].ToString();
          		classe.CancelamentoProtocolo = retorno.Rows[0]["CancelamentoProtocolo"].ToString();
          		classe.CancelamentoData = retorno.Rows[0]["CancelamentoData"].ToString() != "" ? (DateTime?)retorno.Rows[0]["CancelamentoData"] : null;
          		classe.Cancelada = retorno.Rows[0]["Cancelada"].ToString();
          		classe.ProtocoloAprovacao = retorno.Rows[0]["ProtocoloAprovacao"].ToString();
          		classe.ProtocoloCancelamento = retorno.Rows[0]["ProtocoloCancelamento"].ToString();
          		classe.QRCodeURLNota = retorno.Rows[0]["QRCodeURLNota"].ToString();
                return classe;
            }
            return null;
        }

		/// <summary>
		/// Uses the same mapping as SelectByID but is keyed by NotaFiscalID; Cancelar and
		/// FinalizarCancelamentoWebService use it to find a note's send row. There is no ORDER BY,
		/// so if several rows shared a NotaFiscalID, the one returned would be whichever came back
		/// first.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio SelectByNotaFiscalID(long notaFiscalID)
		{
			if (_userBO == null) return null;
			string strSqlWhere = "WHERE NotaFiscalID = @NotaFiscalID";
			string strSql = $@"
				SELECT ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento,
                QRCodeURLNota  FROM NFModelo62_Envio WITH (NOLOCK)  {strSqlWhere}";
			_cn.ComandoSQL.CommandText = strSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

			var resConsulta = new ErrorComando();
			DataTable retorno = _cn.ExecutaSelect(ref resConsulta);
			if (resConsulta.Success && retorno != null && retorno.Rows.Count > 0)
			{
				var classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
				classe.ID = long.Parse(retorno.Rows[0]["ID"].ToString());
				classe.NotaFiscalID = (Int64)retorno.Rows[0]["NotaFiscalID"];
				classe.Chave = retorno.Rows[0]["Chave"].ToString();
				classe.NumeroLote = retorno.Rows[0]["NumeroLote"].ToString();
				classe.NumeroProtocolo = retorno.Rows[0]["NumeroProtocolo"].ToString();
				classe.StatusProtocolo = (Int32)retorno.Rows[0]["StatusProtocolo"];
				classe.MotivoProtocolo = retorno.Rows[0]["MotivoProtocolo"].ToString();
				classe.DataAprovacao = (DateTime)retorno.Rows[0]["DataAprovacao"];
				classe.Aprovada = retorno.Rows[0]["Aprovada"].ToString();
				classe.FormatoDanfe = (Int32)retorno.Rows[0]["FormatoDanfe"];
				classe.TipoEmissao = (Int32)retorno.Rows[0]["TipoEmissao"];
				classe.ProcessoEmissao = (Int32)retorno.Rows[0]["ProcessoEmissao"];
				classe.DataEnvio = (DateTime)retorno.Rows[0]["DataEnvio"];
				classe.Versao = retorno.Rows[0]["Versao"].ToString();
				classe.CancelamentoStatus = retorno.Rows[0]["CancelamentoStatus"].ToString() != "" ? (Int32?)retorno.Rows[0]["CancelamentoStatus"] : null;
				classe.CancelamentoMotivo = retorno.Rows[0]["CancelamentoMotivo"].ToString();
				classe.CancelamentoProtocolo = retorno.Rows[0]["CancelamentoProtocolo"].ToString();
				classe.CancelamentoData = retorno.Rows[0]["CancelamentoData"].ToString() != "" ? (DateTime?)retorno.Rows[0]["CancelamentoData"] : null;
				classe.Cancelada = retorno.Rows[0]["Cancelada"].ToString();
				classe.ProtocoloAprovacao = retorno.Rows[0]["ProtocoloAprovacao"].ToString();
				classe.ProtocoloCancelamento = retorno.Rows[0]["ProtocoloCancelamento"].ToString();
				classe.QRCodeURLNota = retorno.Rows[0]["QRCodeURLNota"].ToString();
				return classe;
			}

			return null;
		}

		/// <summary>
		/// Returns every row whose XYZ column equals the given value, with the parameter's SQL type
		/// inferred from the object's runtime type. It returns null rather than an empty list when
		/// nothing matches or the query fails.
		/// </summary>
		public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio> SelectListByXYZ(object XYZ)
		{
            if (_userBO == null) return null;
			string strSqlWhere = "WHERE XYZ = @XYZ";
			string strSql = $@"
				SELECT ID, NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao, ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo, CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao, ProtocoloCancelamento, QRCodeURLNota
				FROM NFModelo62_Envio WITH (NOLOCK) 
				{strSqlWhere}";
			_cn.ComandoSQL.CommandText = strSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando resConsulta = new ErrorComando();
            DataTable retorno = _cn.ExecutaSelect(ref resConsulta);
            if (resConsulta.Success && retorno != null && retorno.Rows.Count > 0)
            {
                List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio> listClasse = new List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio>();
                foreach (DataRow dr in retorno.Rows)
                {
                     AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
                     classe.ID = long.Parse(dr["ID"].ToString());
          		     classe.NotaFiscalID = (Int64)dr["NotaFiscalID"];
          		     classe.Chave = dr["Chave"].ToString();
          		     classe.NumeroLote = dr["NumeroLote"].ToString();
          		     classe.NumeroProtocolo = dr["NumeroProtocolo"].ToString();
          		     classe.StatusProtocolo = (Int32)dr["StatusProtocolo"];
          		     classe.MotivoProtocolo = dr["MotivoProtocolo"].ToString();
          		     classe.DataAprovacao = (DateTime)dr["DataAprovacao"];
          		     classe.Aprovada = dr["Aprovada"].ToString();
          		     classe.FormatoDanfe = (Int32)dr["FormatoDanfe"];
          		     classe.TipoEmissao = (Int32)dr["TipoEmissao"];
          		     classe.ProcessoEmissao = (Int32)dr["ProcessoEmissao"];
          		     classe.DataEnvio = (DateTime)dr["DataEnvio"];
          		     classe.Versao = dr["Versao"].ToString();
          		     classe.CancelamentoStatus = dr["CancelamentoStatus"].ToString() != "" ? (Int32?)dr["CancelamentoStatus"] : null; 
          		     classe.CancelamentoMotivo = dr["CancelamentoMotivo"].ToString();
          		     classe.CancelamentoProtocolo = dr["CancelamentoProtocolo"].ToString();
          		     classe.CancelamentoData = dr["CancelamentoData"].ToString() != "" ? (DateTime?)dr["CancelamentoData"] : null; 
          		     classe.Cancelada = dr["Cancelada"].ToString();
          		     classe.ProtocoloAprovacao = dr["ProtocoloAprovacao"].ToString();
          		     classe.ProtocoloCancelamento = dr["ProtocoloCancelamento"].ToString();
          		     classe.QRCodeURLNota = dr["QRCodeURLNota"].ToString();
                     listClasse.Add(classe);
                }
                return listClasse;
            }
            return null;
        }

  		/// <summary>
  		/// Records the result of a cancellation request for a note. When Cancelada is true, the
  		/// send row gets the cancellation data and the note becomes Cancelado with its pending
  		/// request cleared. When false, an error row is added, the send row is marked not
  		/// cancelled, and the note's cancellation fields are reset with AvisoErroCancelamento set.
  		/// Both paths run in one transaction, and the audit entry compares the stored row with an
  		/// image built from the new values.
  		/// </summary>
  		public ErrorComando Cancelar(long NotaFiscalID, string CancelamentoProtocolo, int CancelamentoStatus, string CancelamentoMotivo, DateTime CancelamentoData, bool Cancelada, string ProtocoloCancelamento)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio old = SelectByNotaFiscalID(NotaFiscalID);
                // A cancellation already stored as 'S' is never undone by a later negative result.
                // The stored protocol, motive, date and status replace the incoming ones, and
                // Cancelada is forced true, so the batch takes the cancelled branch again.
                // Example: a stored 'S' row and a call with Cancelada false rewrite the row with
                // its own earlier values instead of resetting it. The comparison ignores case, so
                // 's' counts too.
                if (old != null
                    && string.Equals(old.Cancelada, "S", StringComparison.OrdinalIgnoreCase)
                    && !Cancelada)
                {
                    CancelamentoProtocolo = old.CancelamentoProtocolo;
                    CancelamentoStatus = old.CancelamentoStatus ?? CancelamentoStatus;
                    CancelamentoMotivo = old.CancelamentoMotivo;
                    CancelamentoData = old.CancelamentoData ?? CancelamentoData;
                    Cancelada = true;
                    ProtocoloCancelamento = old.ProtocoloCancelamento;
                }
                // classe only feeds getLogUpdate; the batch takes its values from the method's
                // parameters. With no stored row, getLogUpdate returns its single-line text naming
                // the NotaFiscalID, because classe.ID stays 0.
                AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio classe;
                if (old == null)
                {
                    classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
                    classe.NotaFiscalID = NotaFiscalID;
                    classe.CancelamentoProtocolo = CancelamentoProtocolo;
                    classe.CancelamentoStatus = CancelamentoStatus;
                    classe.CancelamentoMotivo = CancelamentoMotivo;
                    classe.CancelamentoData = CancelamentoData;
                    classe.Cancelada = Cancelada ? "S" : "N";
                    classe.ProtocoloCancelamento = ProtocoloCancelamento;
                }
                else
                {
                    classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio();
                    classe.ID = old.ID;
                    classe.NotaFiscalID = old.NotaFiscalID;
                    classe.Chave = old.Chave;
                    classe.NumeroLote = old.NumeroLote;
                    classe.NumeroProtocolo = old.NumeroProtocolo;
                    classe.StatusProtocolo = old.StatusProtocolo;
                    classe.MotivoProtocolo = old.MotivoProtocolo;
                    classe.DataAprovacao = old.DataAprovacao;
                    classe.Aprovada = old.Aprovada;
                    classe.FormatoDanfe = old.FormatoDanfe;
                    classe.TipoEmissao = old.TipoEmissao;
                    classe.ProcessoEmissao = old.ProcessoEmissao;
                    classe.DataEnvio = old.DataEnvio;
                    classe.Versao = old.Versao;
                    classe.CancelamentoStatus = CancelamentoStatus;
                    classe.CancelamentoMotivo = CancelamentoMotivo;
                    classe.CancelamentoProtocolo = CancelamentoProtocolo;
                    classe.CancelamentoData = CancelamentoData;
                    classe.Cancelada = Cancelada ? "S" : "N";
                    classe.ProtocoloAprovacao = old.ProtocoloAprovacao;
                    classe.ProtocoloCancelamento = ProtocoloCancelamento;
                    classe.QRCodeURLNota = old.QRCodeURLNota;
                }
                string log = getLogUpdate(old, classe);
                // The CadastroID written with the error row falls back to Utils.SyncUserIDSistema
                // when the user has no UserID.
                int cadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                // Example: CancelamentoStatus 220 with an empty motive gives 'Cancelamento: 220',
                // and with motive 'x' it gives 'Cancelamento: 220 - x'. Only the failure branch of
                // the batch stores this text.
                string cancelamentoErro = string.IsNullOrWhiteSpace(CancelamentoMotivo)
                    ? $"Cancelamento: {CancelamentoStatus}"
                    : $"Cancelamento: {CancelamentoStatus} - {CancelamentoMotivo}";
                // In both branches, DataInicioParadaUtc keeps its value only when the note is
                // neither Enviada nor ComErro; otherwise it is cleared. When no send row exists,
                // the send-row UPDATE touches nothing while the note is still updated. The CATCH
                // block rolls back and re-raises the original message, severity and state with
                // RAISERROR, so the caller sees the first error rather than a generic one.
                string strUpdateSql = $@"
                                SET XACT_ABORT ON;

                                BEGIN TRY
                                BEGIN TRANSACTION;

                                IF (@Cancelado = 1)
                                BEGIN
                                    UPDATE NFModelo62_Envio SET
                                        CancelamentoProtocolo = @CancelamentoProtocolo,
                                        CancelamentoStatus = @CancelamentoStatus,
                                        CancelamentoMotivo = @CancelamentoMotivo,
                                        CancelamentoData = @CancelamentoData,
                                        Cancelada = @Cancelada,
                                        ProtocoloCancelamento = @ProtocoloCancelamento
                                    WHERE NotaFiscalID = @NotaFiscalID

                                    UPDATE NFModelo62 SET
                                        DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
                                            THEN DataInicioParadaUtc
                                            ELSE NULL END,
                                        Cancelado = @Cancelado,
                                        Cancelar = 0,
                                        EmProcessamento = 0,
                                        DataProcessamentoFim = GETDATE(),
                                        AvisoErroCancelamento = 0
                                    WHERE NotaFiscalID = @NotaFiscalID
                                END
                                ELSE
                                BEGIN
                                    INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                                    VALUES (@NotaFiscalID, GETDATE(), @ErroCancelamento, @CadastroID)

                                    UPDATE NFModelo62_Envio SET
                                        CancelamentoProtocolo = @CancelamentoProtocolo,
                                        CancelamentoStatus = @CancelamentoStatus,
                                        CancelamentoMotivo = @CancelamentoMotivo,
                                        CancelamentoData = @CancelamentoData,
                                        Cancelada = 'N',
                                        ProtocoloCancelamento = @ProtocoloCancelamento
                                    WHERE NotaFiscalID = @NotaFiscalID

                                    UPDATE NFModelo62 SET
                                        DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
                                            THEN DataInicioParadaUtc
                                            ELSE NULL END,
                                        Cancelado = 0,
                                        Cancelar = 0,
                                        CanceladoID = NULL,
                                        DataCancelado = NULL,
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
                                ";
                // Clearing is needed because SelectByNotaFiscalID above left its @NotaFiscalID on
                // the shared command.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandText = strUpdateSql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", CancelamentoProtocolo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", CancelamentoStatus));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", CancelamentoMotivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", CancelamentoData));
                // @Cancelada is the 'S'/'N' text for the send row. @Cancelado is the bool that
                // chooses the branch and becomes NFModelo62.Cancelado.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", Cancelada ? "S" : "N"));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelado", Cancelada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", ProtocoloCancelamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ErroCancelamento", cancelamentoErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));
                ErrorComando res = _cn.ExecutaComando(false);
                if (res.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        // Without a stored row, the log points at the NotaFiscalID instead of a
                        // send-row ID.
                        logs.IDTabela = old != null ? old.ID : NotaFiscalID;
                        logs.Tabela = "NFModelo62_Envio";
                        logs.Tela = "NFModelo62_Envio";
                        logs.Log = log;
                        logs.IP = _userBO.IP;
                        l.Insert(logs);
                    }
                    catch
                    {

                    }
                }
                return res;
            }

            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Confirms a cancellation reported by the web service. It accepts the cancellation only
        /// when the user's company is positive, the note has exactly one send row, the status is
        /// 135 or 155, and that row has StatusProtocolo 100 or 150 for a note of the user's
        /// company. Unlike Cancelar, it has no failure path that writes data. Any check that fails
        /// throws inside the batch and rolls everything back, so no partial change remains.
        /// </summary>
        public ErrorComando FinalizarCancelamentoWebService(
            long NotaFiscalID,
            string CancelamentoProtocolo,
            int CancelamentoStatus,
            string CancelamentoMotivo,
            DateTime CancelamentoData,
            string ProtocoloCancelamento)
        {
            if (_userBO == null || _userBO.EmpresaID == null || _userBO.EmpresaID.Value <= 0)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Empresa autenticada invalida para finalizar o cancelamento."
                };
            }

            // The row is read first for two reasons. It lets the method fail early, with
            // LinhasAfetadas 0, when the note has no send row. It also provides the before image
            // for the audit log.
            var old = SelectByNotaFiscalID(NotaFiscalID);
            if (old == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = "Envio da NFCom nao encontrado para finalizar o cancelamento."
                };
            }

            // The after image copies every stored field and swaps in the cancellation data with
            // Cancelada 'S', so the log lists only the cancellation fields that actually change.
            var classe = new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio
            {
                ID = old.ID,
                NotaFiscalID = old.NotaFiscalID,
                Chave = old.Chave,
                NumeroLote = old.NumeroLote,
                NumeroProtocolo = old.NumeroProtocolo,
                StatusProtocolo = old.StatusProtocolo,
                MotivoProtocolo = old.MotivoProtocolo,
                DataAprovacao = old.DataAprovacao,
                Aprovada = old.Aprovada,
                FormatoDanfe = old.FormatoDanfe,
                TipoEmissao = old.TipoEmissao,
                ProcessoEmissao = old.ProcessoEmissao,
                DataEnvio = old.DataEnvio,
                Versao = old.Versao,
                CancelamentoStatus = CancelamentoStatus,
                CancelamentoMotivo = CancelamentoMotivo,
                CancelamentoProtocolo = CancelamentoProtocolo,
                CancelamentoData = CancelamentoData,
                Cancelada = "S",
                ProtocoloAprovacao = old.ProtocoloAprovacao,
                ProtocoloCancelamento = ProtocoloCancelamento,
                QRCodeURLNota = old.QRCodeURLNota
            };

            var log = getLogUpdate(old, classe);

            // Checks run in order, and each throws its own number: 50001 for a status outside 135
            // and 155, 50002 when no authorized row joins to a note of this company, 50003 unless
            // exactly one send row was updated, and 50004 unless exactly one note row was. The
            // join reads with UPDLOCK, HOLDLOCK, so both rows stay locked between the check and
            // the updates. The note ends Enviada 1, ComErro 0 and Cancelado 1, with
            // DataInicioParadaUtc NULL. Example: status 135 on a row with 100 commits both
            // updates.
            var strUpdateSql = @"
                SET XACT_ABORT ON;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    IF (@CancelamentoStatus NOT IN (135, 155))
                        THROW 50001, 'O status informado nao confirma o cancelamento da NFCom.', 1;

                    IF NOT EXISTS (
                        SELECT 1
                        FROM NFModelo62_Envio envio WITH (UPDLOCK, HOLDLOCK)
                        INNER JOIN NFModelo62 nota WITH (UPDLOCK, HOLDLOCK)
                            ON nota.NotaFiscalID = envio.NotaFiscalID
                        WHERE envio.NotaFiscalID = @NotaFiscalID
                          AND envio.StatusProtocolo IN (100, 150)
                          AND nota.EmpresaID = @EmpresaID
                    )
                        THROW 50002, 'A NFCom nao possui autorizacao confirmada para concluir o cancelamento.', 1;

                    UPDATE NFModelo62_Envio
                       SET CancelamentoProtocolo = @CancelamentoProtocolo,
                           CancelamentoStatus = @CancelamentoStatus,
                           CancelamentoMotivo = @CancelamentoMotivo,
                           CancelamentoData = @CancelamentoData,
                           Cancelada = 'S',
                           ProtocoloCancelamento = @ProtocoloCancelamento
                     WHERE NotaFiscalID = @NotaFiscalID;

                    IF (@@ROWCOUNT <> 1)
                        THROW 50003, 'Falha ao atualizar o cancelamento da NFCom.', 1;

                    UPDATE NFModelo62
                       SET DataInicioParadaUtc = NULL,
                           Enviada = 1,
                           ComErro = 0,
                           Cancelado = 1,
                           Cancelar = 0,
                           EmProcessamento = 0,
                           DataProcessamentoFim = GETDATE(),
                           AvisoErroCancelamento = 0
                     WHERE NotaFiscalID = @NotaFiscalID
                       AND EmpresaID = @EmpresaID;

                    IF (@@ROWCOUNT <> 1)
                        THROW 50004, 'Falha ao reconciliar o cancelamento da NFCom.', 1;

                    COMMIT TRANSACTION;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;

                    DECLARE @ErroMensagem NVARCHAR(4000) = ERROR_MESSAGE();
                    DECLARE @ErroSeveridade INT = ERROR_SEVERITY();
                    DECLARE @ErroEstado INT = ERROR_STATE();

                    RAISERROR(@ErroMensagem, @ErroSeveridade, @ErroEstado);
                END CATCH";

            // Removes the @NotaFiscalID that SelectByNotaFiscalID left on the shared command
            // before the batch's own parameters go in.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = strUpdateSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            // A SqlParameter whose value is C# null counts as not supplied, so null strings are
            // turned into DBNull.Value to send SQL NULL instead.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", CancelamentoProtocolo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", CancelamentoStatus));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", CancelamentoMotivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", CancelamentoData));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", ProtocoloCancelamento ?? (object)DBNull.Value));

            var res = _cn.ExecutaComando(false);
            // The audit entry depends on the affected-row count the connection reports. Its
            // CadastroID falls back to Utils.SyncUserIDSistema, and any error while writing it is
            // ignored.
            if (res.LinhasAfetadas > 0)
            {
                try
                {
                    var logs = new Logs();
                    AcessoDados.Logs logAcesso = new AcessoDados.Logs();
                    logAcesso.EmpresaID = _userBO.EmpresaID.Value;
                    logAcesso.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;
                    logAcesso.IDTabela = old.ID;
                    logAcesso.Tabela = "NFModelo62_Envio";
                    logAcesso.Tela = "NFModelo62_Envio";
                    logAcesso.Log = log;
                    logAcesso.IP = _userBO.IP;
                    logs.Insert(logAcesso);
                }
                catch
                {
                }
            }

            return res;
        }

        /// <summary>
        /// Builds the delete audit text, e.g. "NFModelo62_Envio '42' excluído." for an ID of 42.
        /// </summary>
        private string getLogDelete(string Nome) {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' excluído.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Builds the insert audit text; an ID of 0 gives "NFModelo62_Envio '0' inserido.".
        /// </summary>
        private string getLogInsert(string Nome) {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' inserido.");
            return sbLog.ToString();
        }

        /// <summary>
        /// Produces the update audit text. A null NEW gives an empty string, and a null OLD gives a
        /// single line naming the entity. Otherwise one line is appended per differing field from
        /// NotaFiscalID through ProtocoloCancelamento, QRCodeURLNota not included. A header is
        /// prepended only when at least one line exists, so an unchanged row yields an empty
        /// string.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio OLD, AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio NEW) {
            StringBuilder sbLog = new StringBuilder();
            if (NEW == null)
                return string.Empty;
            if (OLD == null)
            {
                // The entity is named by ID when it is positive, and by NotaFiscalID otherwise.
                // Example: a new image with ID 0 and NotaFiscalID 55 is reported as '55'.
                var entityId = NEW.ID > 0 ? NEW.ID.ToString() : NEW.NotaFiscalID.ToString();
                return strItem + " '" + entityId + "' alterado sem estado anterior disponível.";
            }
            // Strings compare by value, and the nullable numbers and dates use lifted comparisons,
            // so NULL against a value counts as a change while NULL against NULL does not.
            if (OLD.NotaFiscalID != NEW.NotaFiscalID) {
              	sbLog.Append("NotaFiscalID do " +strItem.ToLower()+ " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            } 
            if (OLD.Chave != NEW.Chave) {
              	sbLog.Append("Chave do " +strItem.ToLower()+ " alterado de '" + OLD.Chave + "' para '" + NEW.Chave + "'.\n");
            } 
            if (OLD.NumeroLote != NEW.NumeroLote) {
              	sbLog.Append("NumeroLote do " +strItem.ToLower()+ " alterado de '" + OLD.NumeroLote + "' para '" + NEW.NumeroLote + "'.\n");
            } 
            if (OLD.NumeroProtocolo != NEW.NumeroProtocolo) {
              	sbLog.Append("NumeroProtocolo do " +strItem.ToLower()+ " alterado de '" + OLD.NumeroProtocolo + "' para '" + NEW.NumeroProtocolo + "'.\n");
            } 
            if (OLD.StatusProtocolo != NEW.StatusProtocolo) {
              	sbLog.Append("StatusProtocolo do " +strItem.ToLower()+ " alterado de '" + OLD.StatusProtocolo + "' para '" + NEW.StatusProtocolo + "'.\n");
            } 
            if (OLD.MotivoProtocolo != NEW.MotivoProtocolo) {
              	sbLog.Append("MotivoProtocolo do " +strItem.ToLower()+ " alterado de '" + OLD.MotivoProtocolo + "' para '" + NEW.MotivoProtocolo + "'.\n");
            } 
            if (OLD.DataAprovacao != NEW.DataAprovacao) {
               	sbLog.Append("DataAprovacao do " +strItem.ToLower()+ " alterado de '" + OLD.DataAprovacao + "' para '" + NEW.DataAprovacao + "'.\n");
            } 
            if (OLD.Aprovada != NEW.Aprovada) {
              	sbLog.Append("Aprovada do " +strItem.ToLower()+ " alterado de '" + OLD.Aprovada + "' para '" + NEW.Aprovada + "'.\n");
            } 
            if (OLD.FormatoDanfe != NEW.FormatoDanfe) {
              	sbLog.Append("FormatoDanfe do " +strItem.ToLower()+ " alterado de '" + OLD.FormatoDanfe + "' para '" + NEW.FormatoDanfe + "'.\n");
            } 
            if (OLD.TipoEmissao != NEW.TipoEmissao) {
              	sbLog.Append("TipoEmissao do " +strItem.ToLower()+ " alterado de '" + OLD.TipoEmissao + "' para '" + NEW.TipoEmissao + "'.\n");
            } 
            if (OLD.ProcessoEmissao != NEW.ProcessoEmissao) {
              	sbLog.Append("ProcessoEmissao do " +strItem.ToLower()+ " alterado de '" + OLD.ProcessoEmissao + "' para '" + NEW.ProcessoEmissao + "'.\n");
            } 
            if (OLD.DataEnvio != NEW.DataEnvio) {
               	sbLog.Append("DataEnvio do " +strItem.ToLower()+ " alterado de '" + OLD.DataEnvio + "' para '" + NEW.DataEnvio + "'.\n");
            } 
            if (OLD.Versao != NEW.Versao) {
              	sbLog.Append("Versao do " +strItem.ToLower()+ " alterado de '" + OLD.Versao + "' para '" + NEW.Versao + "'.\n");
            } 
            if (OLD.CancelamentoStatus != NEW.CancelamentoStatus) {
              	sbLog.Append("CancelamentoStatus do " +strItem.ToLower()+ " alterado de '" + OLD.CancelamentoStatus + "' para '" + NEW.CancelamentoStatus + "'.\n");
            } 
            if (OLD.CancelamentoMotivo != NEW.CancelamentoMotivo) {
              	sbLog.Append("CancelamentoMotivo do " +strItem.ToLower()+ " alterado de '" + OLD.CancelamentoMotivo + "' para '" + NEW.CancelamentoMotivo + "'.\n");
            } 
            if (OLD.CancelamentoProtocolo != NEW.CancelamentoProtocolo) {
              	sbLog.Append("CancelamentoProtocolo do " +strItem.ToLower()+ " alterado de '" + OLD.CancelamentoProtocolo + "' para '" + NEW.CancelamentoProtocolo + "'.\n");
            } 
            if (OLD.CancelamentoData != NEW.CancelamentoData) {
               	sbLog.Append("CancelamentoData do " +strItem.ToLower()+ " alterado de '" + OLD.CancelamentoData + "' para '" + NEW.CancelamentoData + "'.\n");
            } 
            if (OLD.Cancelada != NEW.Cancelada) {
              	sbLog.Append("Cancelada do " +strItem.ToLower()+ " alterado de '" + OLD.Cancelada + "' para '" + NEW.Cancelada + "'.\n");
            } 
            if (OLD.ProtocoloAprovacao != NEW.ProtocoloAprovacao) {
              	sbLog.Append("ProtocoloAprovacao do " +strItem.ToLower()+ " alterado de '" + OLD.ProtocoloAprovacao + "' para '" + NEW.ProtocoloAprovacao + "'.\n");
            } 
            if (OLD.ProtocoloCancelamento != NEW.ProtocoloCancelamento) {
              	sbLog.Append("ProtocoloCancelamento do " +strItem.ToLower()+ " alterado de '" + OLD.ProtocoloCancelamento + "' para '" + NEW.ProtocoloCancelamento + "'.\n");
            } 
            // Example: ID 7 with Chave changed from A to B yields "NFModelo62_Envio '7' alterado:"
            // followed on the next line by "Chave do nfmodelo62_envio alterado de 'A' para 'B'.".
            if (sbLog.ToString() != "") {
                sbLog.Insert(0, strItem + " '" + NEW.ID + "' alterado:\n");
            }
            return sbLog.ToString();
        }

        /// <summary>
        /// Builds a status-change text, e.g. "Status da NFModelo62_Envio 'X' alterado para
        /// 'ATIVO'." when Ativo is true, and 'INATIVO' otherwise.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo) {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append("Status da " +strItem+ " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return sbLog.ToString();
        }

    }
}
