/*
 * Deletes, inserts and duplicates Modelo 55/65 notas fiscais for the NFModelo5565 data-access
 * class. SQL is sent through the shared command object _cn.ComandoSQL and run with
 * _cn.ExecutaComando or _cn.ExecutaSelect. The write methods first require _userBO, whose
 * EmpresaID, UserID and IP feed both the SQL parameters and the audit row. Both delete paths load
 * the note with SelectToLogByGUID to get its NotaFiscalID and log text, then run a batch that
 * clears the child tables before the parent row; Delete wraps this in a transaction with state
 * checks and takes its child deletes from GetDeleteChildrenSql. After a successful write, Insert,
 * InsertDuplicar and both deletes add an AcessoDados.Logs entry inside a try whose failures are
 * swallowed, so logging never changes the returned ErrorComando.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.BusinessObject;
using NFModelo5565_BO = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Efetuar o Delete
        /// </summary>
        /// <param name="GUID">GUID da nota fiscal</param>
        public ErrorComando DeleteException(Guid GUID)
        {
            // Without a user there is nothing to audit, so the method returns LinhasAfetadas = -1
            // instead of touching the database.
            if (_userBO != null)
            {
                NFModelo5565_BO classDBO = new NFModelo5565_BO();

                // The note is read first because the batch below needs its numeric NotaFiscalID,
                // and the log text needs its Numero.
                classDBO = SelectToLogByGUID(GUID);
                if (classDBO == null)
                {
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Nota fiscal não encontrada." };
                }

                // The log text is built before the rows disappear, while classDBO still holds the
                // note's data.
                string log = getLogDelete(classDBO.Numero.ToString());

                // The whole batch runs only when exactly one row with this NotaFiscalID has
                // Enviada = 0 and ComErro = 0; a sent or failed note leaves everything untouched.
                // Child tables are emptied first and the NFModelo5565 row last, so the parent is
                // removed only after its dependent rows are gone.
                string Comando = @"
				
                IF (SELECT COUNT(NotaFiscalID) FROM NFModelo5565 WHERE NotaFiscalID = @NotaFiscalID and Enviada = 0 and ComErro = 0) = 1
                BEGIN
                    DELETE FROM NFModelo5565_Totais_IBSCBS WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Itens_IBSCBS WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Totais WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_Combustivel WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_Imposto_Importacao WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_Declaracao_Importacao WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_ISSQN WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_COFINS WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_PIS WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_itens_IPI WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Itens_ICMS_InterEstaduais WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Itens_ICMS WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Itens WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Transporte WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Referenciado WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_InfoAdicionais WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_LocalRetirada WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_LocalEntrega  WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Envio WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Erros WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Destinatario WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Emitente WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Pagamentos WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_Cobranca WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565_GrupoAutorizacao WHERE NotaFiscalID = @NotaFiscalID
                    DELETE FROM NFModelo5565 WHERE NotaFiscalID = @NotaFiscalID
                END
				";

                _cn.ComandoSQL.CommandText = Comando;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // @NotaFiscalID comes from the row loaded above, not from the caller's GUID, so
                // the batch targets exactly the note that was logged.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classDBO.NotaFiscalID));

                ErrorComando Retorno = _cn.ExecutaComando(false);

                // The audit row is written only when the command reports affected rows; when the
                // guard in the batch skips the deletes, no log is recorded.
                if (Retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        // The try/catch around logging makes a failed audit insert invisible to
                        // the caller; the deletes have already run either way.
                        Logs logData = new Logs(null);

                        AcessoDados.Logs logObj = new AcessoDados.Logs();
                        logObj.EmpresaID = _userBO.EmpresaID.Value;
                        logObj.CadastroID = _userBO.UserID.Value;
                        logObj.IDTabela = classDBO.NotaFiscalID;
                        logObj.Tabela = "NFModelo5565";
                        logObj.Tela = "Nota Fiscal / Notas Fiscais";
                        logObj.Log = log;
                        logObj.IP = _userBO.IP;

                        logData.Insert(logObj);
                    }
                    catch
                    {
                    }
                }

                return Retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        private static string GetDeleteChildrenSql(string notaFiscalIdExpression)
        {
            return $@"
                IF OBJECT_ID('NFModelo5565_TentativaEnvio') IS NOT NULL DELETE FROM NFModelo5565_TentativaEnvio WHERE NotaFiscalID = {notaFiscalIdExpression};
                IF OBJECT_ID('NFModelo5565_CartaCorrecao') IS NOT NULL DELETE FROM NFModelo5565_CartaCorrecao WHERE NotaFiscalID = {notaFiscalIdExpression};
                IF OBJECT_ID('NFModelo5565_ResponsavelTecnico') IS NOT NULL DELETE FROM NFModelo5565_ResponsavelTecnico WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Totais_IBSCBS WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Itens_IBSCBS WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Totais WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_Combustivel WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_Imposto_Importacao WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_Declaracao_Importacao WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_ISSQN WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_COFINS WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_PIS WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_itens_IPI WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Itens_ICMS_InterEstaduais WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Itens_ICMS WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Itens WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Transporte WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Referenciado WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_InfoAdicionais WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_LocalRetirada WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_LocalEntrega WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Envio WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Erros WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Destinatario WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Emitente WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Pagamentos WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_Cobranca WHERE NotaFiscalID = {notaFiscalIdExpression};
                DELETE FROM NFModelo5565_GrupoAutorizacao WHERE NotaFiscalID = {notaFiscalIdExpression};";
        }

        /// <summary>
        /// Exclui definitivamente uma Nota Fiscal Modelo 55/65. Reservado para a empresa 1.
        /// Não medeia consultar, cancelar, inutilizar ou confirmar fisicamente cancelamentos.
        /// </summary>
        public ErrorComando Delete(
            Guid GUID,
            string? motivoExclusao = null,
            bool consultaFiscalConfirmada = false,
            long? empresaId = null,
            long? ultimaTentativaIdValidada = null,
            long? ultimoEnvioIdValidado = null)
        {
            // The user check comes before anything else because the company check and the audit
            // row below both read _userBO.
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }

            // GetValueOrDefault turns a null EmpresaID into 0, so a user without a company is
            // rejected the same way as any company other than 1.
            if (_userBO.EmpresaID.GetValueOrDefault() != 1)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = "Somente usuários da empresa 1 podem excluir definitivamente notas fiscais pelo Menu Sync."
                };
            }

            // Parameters left by an earlier call on the shared command are cleared before
            // SelectToLogByGUID runs.
            _cn.ComandoSQL.Parameters.Clear();

            NFModelo5565_BO classDBO = SelectToLogByGUID(GUID);
            // When empresaId is given, a note from another company is reported as "not found"
            // instead of revealing that it exists.
            if (classDBO == null || (empresaId.HasValue && classDBO.EmpresaID != empresaId.Value))
            {
                return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Nota fiscal não encontrada." };
            }

            string log = getLogDelete(classDBO.Numero.ToString());
            // A non-blank reason is appended to the log after trimming; null, empty or
            // whitespace-only reasons add nothing.
            if (!string.IsNullOrWhiteSpace(motivoExclusao))
            {
                log += Environment.NewLine + "Motivo da exclusão definitiva: " + motivoExclusao.Trim();
            }

            string Comando = $@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalID BIGINT;

    SELECT @NotaFiscalID = nf.NotaFiscalID
      FROM NFModelo5565 nf WITH (UPDLOCK, HOLDLOCK)
     WHERE nf.GUID = @GUID
       AND (@EmpresaID IS NULL OR nf.EmpresaID = @EmpresaID)
       AND ISNULL(nf.Excluido, 0) = 0;

    IF @NotaFiscalID IS NULL
    BEGIN
        THROW 51000, N'Nota fiscal não encontrada ou já excluída.', 1;
    END;

    IF EXISTS (
        SELECT 1
          FROM NFModelo5565 nf
         WHERE nf.NotaFiscalID = @NotaFiscalID
           AND (
                ISNULL(nf.Enviada, 0) = 1
                OR ISNULL(nf.Cancelar, 0) = 1
                OR ISNULL(nf.Cancelado, 0) = 1
                OR ISNULL(nf.EmTransmissao, 0) = 1
                OR ISNULL(nf.EmProcessamento, 0) = 1
           )
    )
    BEGIN
        THROW 51001, N'A nota está enviada, cancelada, em cancelamento, transmissão ou processamento.', 1;
    END;

    -- NFModelo5565_TentativaEnvio is optional, as in GetDeleteChildrenSql: read only under IF OBJECT_ID.
    DECLARE @UltimaTentativaID BIGINT = 0;
    IF OBJECT_ID('NFModelo5565_TentativaEnvio') IS NOT NULL
        SELECT @UltimaTentativaID = ISNULL(MAX(tentativa.ID), 0)
          FROM NFModelo5565_TentativaEnvio tentativa WITH (UPDLOCK, HOLDLOCK)
         WHERE tentativa.NotaFiscalID = @NotaFiscalID;

    IF OBJECT_ID('NFModelo5565_TentativaEnvio') IS NOT NULL
    IF EXISTS (
        SELECT 1
          FROM NFModelo5565_TentativaEnvio tentativa WITH (UPDLOCK, HOLDLOCK)
         WHERE tentativa.NotaFiscalID = @NotaFiscalID
           AND ISNULL(tentativa.Ativa, 0) = 1
    )
    BEGIN
        THROW 51002, N'A nota possui uma tentativa de envio ativa.', 1;
    END;

    IF EXISTS (
        SELECT 1
          FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
         WHERE envio.NotaFiscalID = @NotaFiscalID
           AND (
                UPPER(LTRIM(RTRIM(ISNULL(envio.Aprovada, 'N')))) = 'S'
                OR ISNULL(envio.StatusProtocolo, 0) IN (100, 101, 110, 150, 301, 302)
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.NumeroProtocolo, ''))), '') IS NOT NULL
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.ProtocoloAprovacao, ''))), '') IS NOT NULL
                OR UPPER(LTRIM(RTRIM(ISNULL(envio.Cancelada, 'N')))) = 'S'
                OR ISNULL(envio.CancelamentoStatus, 0) <> 0
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.CancelamentoProtocolo, ''))), '') IS NOT NULL
                OR NULLIF(LTRIM(RTRIM(ISNULL(envio.ProtocoloCancelamento, ''))), '') IS NOT NULL
           )
    )
    BEGIN
        THROW 51003, N'A nota possui autorização, protocolo ou cancelamento fiscal registrado.', 1;
    END;

    IF @ConsultaFiscalConfirmada = 0
       AND (
            @UltimaTentativaID > 0
            OR EXISTS (
                SELECT 1
                  FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                 WHERE envio.NotaFiscalID = @NotaFiscalID
            )
       )
    BEGIN
        THROW 51004, N'A nota possui histórico fiscal e exige consulta conclusiva antes da exclusão.', 1;
    END;

    IF @ConsultaFiscalConfirmada = 1
       AND (
            @UltimaTentativaID <> ISNULL(@UltimaTentativaIDValidada, -1)
            OR ISNULL((
                SELECT MAX(envio.ID)
                  FROM NFModelo5565_Envio envio WITH (UPDLOCK, HOLDLOCK)
                 WHERE envio.NotaFiscalID = @NotaFiscalID
            ), 0) <> ISNULL(@UltimoEnvioIDValidado, -1)
       )
    BEGIN
        THROW 51006, N'O histórico de envio mudou depois da consulta fiscal. Atualize a listagem e tente novamente.', 1;
    END;

    {GetDeleteChildrenSql("@NotaFiscalID")}

    DELETE FROM NFModelo5565
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51005, N'A nota mudou de estado e não foi excluída.', 1;
    END;

    COMMIT TRAN;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0
        ROLLBACK TRAN;
    THROW;
END CATCH;";

            // The parameters are cleared again because SelectToLogByGUID may have left its own
            // parameters on the shared command.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConsultaFiscalConfirmada", consultaFiscalConfirmada));
            // A null empresaId is sent as DBNull, which the batch reads as "any company" through
            // @EmpresaID IS NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object?)empresaId ?? DBNull.Value));
            // A null validated ID is sent as DBNull, which the batch's ISNULL(..., -1) turns into
            // a value that cannot match when consultaFiscalConfirmada is true.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UltimaTentativaIDValidada", (object?)ultimaTentativaIdValidada ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UltimoEnvioIDValidado", (object?)ultimoEnvioIdValidado ?? DBNull.Value));

            ErrorComando Retorno = _cn.ExecutaComando(false);
            // The audit row is added only when the command reports affected rows; on any THROW the
            // transaction has already been rolled back in the batch.
            if (Retorno.LinhasAfetadas > 0)
            {
                try
                {
                    Logs logData = new Logs(null);
                    // This entry uses a screen name distinct from the ordinary delete path, and
                    // its text may carry the deletion reason added above.
                    AcessoDados.Logs logObj = new AcessoDados.Logs
                    {
                        EmpresaID = _userBO.EmpresaID.Value,
                        CadastroID = _userBO.UserID.Value,
                        IDTabela = classDBO.NotaFiscalID,
                        Tabela = "NFModelo5565",
                        Tela = "Menu Sync / Exclusão definitiva NF Modelo 55",
                        Log = log,
                        IP = _userBO.IP
                    };
                    logData.Insert(logObj);
                }
                catch
                {
                }
            }

            return Retorno;
        }

        /// <summary>
        /// Efetuar o Insert
        /// </summary>
        /// <param name="classe">classe</param>
        public ErrorComando Insert(NFModelo5565_BO classe)
        {
            if (_userBO != null)
            {
                // The log is built from the caller's Numero, which the database may replace with
                // the next free number in the insert below.
                string log = getLogInsert(classe.Numero.ToString());

                // The Numero column is computed inside the INSERT: if the company has no note yet
                // for this Serie and TipoAmbiente, the caller's @Numero is used; otherwise
                // MAX(Numero) + 1. Example: existing numbers 40 and 41 for that series give 42
                // whatever classe.Numero holds; no rows and @Numero = 100 give 100. UPDLOCK,
                // HOLDLOCK on the MAX lookup keep a concurrent insert from reading the same
                // maximum. OUTPUT returns the new NotaFiscalID and GUID as a result set, which is
                // why the command is run with ExecutaSelect.
                string Comando = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565", "NotaFiscalID", @"
					INSERT INTO NFModelo5565 
					(DataInicioParadaUtc, EmpresaID, TipoAmbiente, NaturezaOperacao, FormaPagamento, Modelo, Serie, Numero,
                     DataEmissao, DataSaidaOuEntrada, Tipo, Finalidade, ConsumidorFinal, PresencaComprador, 
                     Info_Fisco, Info_ContribuINTe, CNPJIntermediador, NomeUsuarioPerfilIntermediador, Intermediador, CadastroID)
					OUTPUT INSERTED.NotaFiscalID, INSERTED.GUID 
					VALUES 
					(SYSUTCDATETIME(), @EmpresaID, @TipoAmbiente, @NaturezaOperacao, @FormaPagamento, @Modelo, @Serie,
						 (SELECT CASE WHEN MAX(Numero) is null THEN @Numero  WHEN MAX(Numero) is not null THEN ISNULL(MAX(Numero),0) + 1 END 
						 FROM NFModelo5565 WITH (UPDLOCK, HOLDLOCK) WHERE EmpresaID = @EmpresaID AND Serie = @Serie AND TipoAmbiente = @TipoAmbiente),
                     @DataEmissao, @DataSaidaOuEntrada, @Tipo, @Finalidade, @ConsumidorFinal, @PresencaComprador, 
                     @Info_Fisco, @Info_ContribuINTe, @CNPJIntermediador, @NomeUsuarioPerfilIntermediador, @Intermediador, @CadastroID)");

                _cn.ComandoSQL.CommandText = Comando;

                // EmpresaID and CadastroID come from the logged-in user, not from classe, so a
                // note is always created under the caller's company and user.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (Int64)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaOperacao", classe.NaturezaOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", classe.FormaPagamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataSaidaOuEntrada", classe.DataSaidaOuEntrada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Finalidade", classe.Finalidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConsumidorFinal", classe.ConsumidorFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PresencaComprador", classe.PresencaComprador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Info_ContribuINTe", classe.Info_ContribuINTe));
                // Info_Fisco is typed as NVarChar(max) and a null value is sent as DBNull
                // explicitly.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Info_Fisco",  System.Data.SqlDbType.NVarChar, -1) { Value = (object?)classe.Info_Fisco ?? DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJIntermediador", classe.CNPJIntermediador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeUsuarioPerfilIntermediador", classe.NomeUsuarioPerfilIntermediador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Intermediador", classe.Intermediador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));

                // _notaFiscalID is reset before executing, so it stays 0 when the insert fails or
                // returns no row.
                _notaFiscalID = 0;

                ErrorComando Retorno = new ErrorComando();

                // Retorno is passed by reference and filled by ExecutaSelect; Success decides
                // whether the returned table is read at all.
                System.Data.DataTable dtRetorno = _cn.ExecutaSelect(ref Retorno);

                if (Retorno.Success)
                {
                    if (dtRetorno != null && dtRetorno.Rows.Count > 0)
                    {
                        // The generated key is copied both to the _notaFiscalID field and to
                        // classe, and the database-generated GUID is written back to classe so the
                        // caller can use it.
                        _notaFiscalID = Int64.Parse(dtRetorno.Rows[0]["NotaFiscalID"].ToString());
                        classe.NotaFiscalID = Int64.Parse(dtRetorno.Rows[0]["NotaFiscalID"].ToString());
                        classe.GUID = (Guid)(dtRetorno.Rows[0]["GUID"]);

                        // Logging failures are swallowed; the insert has already succeeded and its
                        // result is still returned.
                        try
                        {
                            Logs logData = new Logs(null);

                            AcessoDados.Logs logObj = new AcessoDados.Logs();
                            logObj.EmpresaID = _userBO.EmpresaID.Value;
                            logObj.CadastroID = _userBO.UserID.Value;
                            logObj.IDTabela = classe.NotaFiscalID;
                            logObj.Tabela = "NFModelo5565";
                            logObj.Tela = "Nota Fiscal / Notas Fiscais";
                            logObj.Log = log;
                            logObj.IP = _userBO.IP;

                            logData.Insert(logObj);
                        }
                        catch
                        {
                        }
                    }
                }

                return Retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        public (bool Success, string Mensagem, Guid? GuidNovo) DuplicarParaEdicao(Guid sourceGuid, bool copyIbsCbs)
        {
            // A single-note duplicate is done through the bulk copy routine with a one-item list,
            // no progress callback and no cancellation; copyIbsCbs maps to PermitirIbsCbs.
            var resultado = CopiarEmLote(
                new[] { sourceGuid },
                new OpcoesCopiaBulkNFModelo55 { PermitirIbsCbs = copyIbsCbs },
                null,
                CancellationToken.None);

            // SingleOrDefault yields null when the copy produced no note, which leaves GuidNovo
            // null while Success and Mensagem still come from the bulk result; it throws if more
            // than one note came back.
            var novaNota = resultado.Notas.SingleOrDefault();

            return (
                resultado.Success,
                resultado.Mensagem,
                novaNota?.GuidNovo);
        }

        public ErrorComando InsertDuplicar(NFModelo5565_BO classe, Boolean Editar)
        {
            if (_userBO != null)
            {
                // classe.GUID.Value throws when the GUID is null, so callers must pass a note that
                // already has one.
                NFModelo5565_BO classDBO = SelectByGUID(classe.GUID.Value);

                // The audit text compares the stored note with the incoming one, as an update log
                // does.
                string log = getLogUpdate(classDBO, classe);

                // A non-positive ID means neither the stored nor the incoming note supplied one,
                // and the copy is abandoned with a not-found error.
                long notaFiscalIdParaCopia = GetNotaFiscalID(classDBO, classe);
                if (notaFiscalIdParaCopia <= 0)
                {
                    return GetNotaFiscalNaoEncontradaError(classe.GUID, "Duplicar");
                }

                // The command type is switched to StoredProcedure on the shared command, so the
                // copy is done entirely by up_insCopiaNFModelo5565 with the four parameters below.
                _cn.ComandoSQL.CommandType = System.Data.CommandType.StoredProcedure;
                _cn.ComandoSQL.CommandText = "up_insCopiaNFModelo5565";

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalIdParaCopia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Editar", Editar));
                ErrorComando Retorno = _cn.ExecutaComando(false);

                if (Retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logData = new Logs(null);

                        AcessoDados.Logs logObj = new AcessoDados.Logs();
                        logObj.EmpresaID = _userBO.EmpresaID.Value;
                        logObj.CadastroID = _userBO.UserID.Value;
                        // The audit row points at the source note's ID, not at the copy created by
                        // the procedure.
                        logObj.IDTabela = notaFiscalIdParaCopia;
                        logObj.Tabela = "NFModelo5565";
                        logObj.Tela = "Nota Fiscal / Notas Fiscais";
                        logObj.Log = log;
                        logObj.IP = _userBO.IP;

                        logData.Insert(logObj);
                    }
                    catch
                    {
                    }
                }

                return Retorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }
    }
}
