/*
 * Reads and writes rows of the SQL Server table NFModelo5565_Itens_ICMS and maps each row to and
 * from the AcessoDados entity of the same name. After each successful change it writes an audit
 * entry through Logs.Insert. Every public method except the constructor needs a UsuarioBO: without
 * one, Delete, Insert and Update return a failed ErrorComando with LinhasAfetadas -1, and the
 * select methods return null. All methods share one Connection: each sets ComandoSQL.CommandText,
 * adds parameters and then calls ExecutaComando or ExecutaSelect. Because of that, Delete and
 * Update load the stored row through SelectByGUID or SelectByID before they build their own
 * command. The private getLog helpers turn the CST value, and the field-by-field differences
 * between two entities, into the text stored in each log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Text;

using SyriVia.BusinessObject;



namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    ///		Classe que manipula o Banco de Dados da TABELA NFModelo5565_Itens_ICMS.
    /// </summary>
    public class NFModelo5565_Itens_ICMS
    {
        /// <summary>
        /// The one Connection this instance creates and reuses for every query. Each method
        /// overwrites ComandoSQL.CommandText and adds its parameters to the same command object.
        /// Two methods of one instance therefore can't build commands at the same time without
        /// overwriting each other's text.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Identity of the caller, taken from the constructor. When it is null, every data method
        /// refuses to run. EmpresaID limits the grid query to one company and, together with UserID
        /// and IP, fills each log entry. UserID is also stored as CadastroID on insert.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Key of the last row inserted through this instance. Insert resets it to 0 before running
        /// the command, so it stays 0 when the insert fails or returns no row.
        /// </summary>
        private Int64 _id;
        /// <summary>
        /// Public read/write access to _id. Within this class only Insert assigns the backing
        /// field, so the value reflects the latest insert or whatever a caller set directly.
        /// </summary>
        public Int64 _ID
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Label that starts every log text. getLogUpdate also places it, lowercased, inside each
        /// field-change line, giving "nfmodelo5565_itens_icms".
        /// </summary>
        private string strItem = "NFModelo5565_Itens_ICMS";
        #region [ Construtores da Classe ]

        /// <summary>
        /// userBO is optional, so the object can be built without a user, but every data method
        /// then returns its failure value instead of touching the database. A fresh Connection is
        /// created for each instance and is not shared with other instances.
        /// </summary>
        public NFModelo5565_Itens_ICMS(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #endregion

        #region [ Métodos da Classe ]

        #region Exclusão

        /// <summary>
        /// Deleta no Banco de Dados o item passado como parâmetro.
        /// </summary>
        /// <returns>O Número de linhas afetadas no Banco de Dados.</returns>
        public ErrorComando Delete(Guid GUID)
        {
            // With no user nothing is read or deleted, and the failure result at the end of the
            // method is returned instead.
            if (_userBO != null)
            {
                // The stored row is read before the DELETE is built, for two reasons. Once deleted
                // it could no longer be read to name it in the log. Also, SelectByGUID replaces
                // _cn.ComandoSQL.CommandText, so it has to run before the delete text is assigned
                // to the shared command.
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS NFModelo5565_Itens_ICMS_OLD = SelectByGUID(GUID);

                // The log names the row by its CST when the row was found, and otherwise by the
                // GUID text passed in. For a row with CST 60 the text becomes
                // "NFModelo5565_Itens_ICMS '60' excluído.".
                string Log = getLogDelete(NFModelo5565_Itens_ICMS_OLD != null ? NFModelo5565_Itens_ICMS_OLD.CST.ToString() : GUID.ToString());

                // Monta comando no padrão PreparedSql.
                string strCommand = string.Format(@"DELETE FROM NFModelo5565_Itens_ICMS WHERE @GUID = GUID");

                // Atribui o comando ao _cn
                _cn.ComandoSQL.CommandText = strCommand;
                // Cria os parâmetros que serão utilizados no comando.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // Runs the DELETE on the shared command. The ErrorComando it returns, with the
                // affected-row count, is handed back to the caller unchanged.
                ErrorComando erro = _cn.ExecutaComando(false);
                // The audit entry is written only when a row was actually removed. A GUID that
                // matches no row gives 0 affected rows and leaves no log.
                if (erro.LinhasAfetadas > 0)
                {
                    // Any failure while logging is swallowed by the empty catch, so the delete
                    // result is returned even when no log was stored. That includes a UsuarioBO
                    // whose EmpresaID or UserID has no value, because Nullable.Value throws in
                    // that case.
                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs logC = new AcessoDados.Logs();

                        // EmpresaID, UserID and IP all come from the UsuarioBO given to the
                        // constructor, not from the deleted row.
                        logC.EmpresaID = _userBO.EmpresaID.Value;
                        logC.CadastroID = _userBO.UserID.Value;
                        // IDTabela falls back to 0 when the row could not be read before deletion,
                        // for example when the GUID matched nothing.
                        logC.IDTabela = NFModelo5565_Itens_ICMS_OLD != null ? NFModelo5565_Itens_ICMS_OLD.ID : 0;
                        logC.Tabela = "NFModelo5565_Itens_ICMS";
                        logC.Tela = "NFModelo5565_Itens_ICMS";
                        logC.Log = Log;
                        logC.IP = _userBO.IP;

                        
                        logs.Insert(logC);
                    }
                    catch { }
                }

                return erro;
            }

            // Returned without sending anything to the database. LinhasAfetadas -1 lets callers
            // tell a missing user apart from a command that ran and matched 0 rows.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

        #endregion

        #region Inserção

        /// <summary>
        /// Insere um novo registro no Banco de Dados e atribui o identificador chave e o GUID ao registro.
        /// </summary>
        /// <returns>O resultado do comando executado no Banco de Dados.</returns>
        public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classe)
        {
            // Runs only with a user: its UserID becomes CadastroID, and its EmpresaID and IP go
            // into the log. ID, GUID and DataCadastro are not in the column list, so the database
            // supplies them. The OUTPUT INSERTED.ID, INSERTED.GUID clause returns them as a
            // one-row result. The statement is first passed to Utils.Get_InsertSQL_DBCCCHECKIDENT
            // with the table name and the key column "ID", and the text that call returns is what
            // runs.
            if (_userBO != null)
            {
                // Monta comando no padrão PreparedSql.
                string strCommand = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Itens_ICMS", "ID", string.Format(@"
					INSERT INTO NFModelo5565_Itens_ICMS 
					(NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, 
                                AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST,PercReducaoBase, PercReducaoBaseST, 
                                AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, 
                                ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, MotivoDeson, ValorICMSOperacao, 
                                PercentualDiferimento, ValoICMSDiferido, 
                                Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, 
                                ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono, Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten,
                                Aliquota_adRem_ICMS_Reten, Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido,
                                Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @Tipo, @CST, @IVA, @Aliquota, @ReducaoBaseCalculo, @BaseCalculo, @Valor, @AliquotaST, 
                                @ReducaoBaseCalculoST, @BaseCalculoST, @ValorST, @PercReducaoBase, @PercReducaoBaseST, 
                                @AliquotaCreditoSimplesNacional, @ValorCreditoSimplesNacional, @ValorBaseCalculoSTRet, 
                                @ValorSTRet, @ICMSDeson, @MotivoDeson, @ValorICMSOperacao, @PercentualDiferimento, @ValoICMSDiferido,
                                @Base_FCP, @Aliquota_FCP, @Valor_FCP, @Base_FCP_ST, @Aliquota_FCP_ST, @Valor_FCP_ST, @Base_FCP_Ret, @Aliquota_FCP_Ret, @Valor_FCP_Ret,
                                @ValorBaseCalculoSTRetDest, @ValorSTRetDest, @Valor_do_ICMS_Proprio_do_Substituto, @Qtd_Tributada_BC_Mono, @Aliquota_adRem_ICMS, @Valor_Tributado_BC_Mono, @Qtd_Tributada_BC_Mono_Reten,
                                @Aliquota_adRem_ICMS_Reten, @Valor_Tributado_BC_Mono_Reten, @Percentual_Reducao_Aliquota_AdRem, @Motivo_Reducao_AdRem, @Qtd_Tributada_BC_Mono_Retido,
                                @Aliquota_adRem_ICMS_Retido, @Valor_Tributado_BC_Mono_Retido, @CadastroID)"));

                // Atribui o comando ao _cn
                _cn.ComandoSQL.CommandText = strCommand;

                // Cria os parâmetros que serão utilizados no comando.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                // Each parameter name must match a placeholder in the VALUES list. SqlParameter
                // infers the SQL type of each one from the runtime type of the property value, so
                // changing a property's C# type also changes what is sent.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IVA", classe.IVA));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculo", classe.ReducaoBaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaST", classe.AliquotaST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculoST", classe.ReducaoBaseCalculoST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoST", classe.BaseCalculoST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorST", classe.ValorST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBase", classe.PercReducaoBase));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBaseST", classe.PercReducaoBaseST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCreditoSimplesNacional", classe.ValorCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorBaseCalculoSTRet", classe.ValorBaseCalculoSTRet));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSTRet", classe.ValorSTRet));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSDeson", classe.ICMSDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoDeson", classe.MotivoDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSOperacao", classe.ValorICMSOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDiferimento", classe.PercentualDiferimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValoICMSDiferido", classe.ValoICMSDiferido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP", classe.Base_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP", classe.Aliquota_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_ST", classe.Base_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_ST", classe.Aliquota_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_ST", classe.Valor_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_Ret", classe.Base_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_Ret", classe.Aliquota_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorBaseCalculoSTRetDest", classe.ValorBaseCalculoSTRetDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSTRetDest", classe.ValorSTRetDest));
                // The entity property name contains an accented character while the column and the
                // parameter do not. The same mapping appears in Update and in every select.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_do_ICMS_Proprio_do_Substituto", classe.Valor_do_ICMS_Próprio_do_Substituto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono", classe.Qtd_Tributada_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS", classe.Aliquota_adRem_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono", classe.Valor_Tributado_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Reten", classe.Qtd_Tributada_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS_Reten", classe.Aliquota_adRem_ICMS_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Reten", classe.Valor_Tributado_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Reducao_Aliquota_AdRem", classe.Percentual_Reducao_Aliquota_AdRem));
                // ADO.NET treats a SqlParameter whose Value is null as a parameter that was never
                // supplied, and the command then fails. So a missing reduction reason is sent as
                // an empty string instead.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo_Reducao_AdRem", classe.Motivo_Reducao_AdRem?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Retido", classe.Qtd_Tributada_BC_Mono_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS_Retido", classe.Aliquota_adRem_ICMS_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Retido", classe.Valor_Tributado_BC_Mono_Retido));
                // UserID.Value throws when the user has no id, and it does so before anything is
                // executed. The value is cast to Int64 before it is bound.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));

                // Reset so that _ID never keeps the key of an earlier insert when this one fails
                // or returns no row.
                _id = 0;

                ErrorComando erro = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause turns
                // the INSERT into a statement that returns a result set holding the new ID and
                // GUID.
                DataTable dt = _cn.ExecutaSelect(ref erro);
                // Only a successful run that returned at least one row counts as inserted.
                // Otherwise classe keeps the ID and GUID it came with and no log is written.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    // ID is read through ToString and Int64.Parse, so any integer column type is
                    // accepted. The same value goes into _id and into the caller's entity, which
                    // then carries the new key.
                    _id = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = Int64.Parse(dt.Rows[0]["ID"].ToString());
                    // The GUID is read back because the INSERT never supplies one. The direct cast
                    // requires the column to come back as a uniqueidentifier.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // Logging errors are ignored, so an insert that the database already accepted
                    // is still reported with the ErrorComando from ExecutaSelect.
                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs logC = new AcessoDados.Logs();

                        logC.EmpresaID = _userBO.EmpresaID.Value;
                        logC.CadastroID = _userBO.UserID.Value;
                        logC.IDTabela = classe.ID;
                        logC.Tabela = "NFModelo5565_Itens_ICMS";
                        logC.Tela = "NFModelo5565_Itens_ICMS";
                        // The log names the new row by its CST. For CST 60 the text is
                        // "NFModelo5565_Itens_ICMS '60' inserido.".
                        logC.Log = getLogInsert(classe.CST.ToString());
                        logC.IP = _userBO.IP;


                        logs.Insert(logC);
                    }
                    catch { }
                }

                // Returned as ExecutaSelect filled it. When Success is true the row exists, even
                // if writing the log failed.
                return erro;
            }

            // Same failure result as in Delete: LinhasAfetadas -1, Success false, and no command
            // is sent.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

        #endregion

        #region Atualização

        /// <summary>
        /// Atualiza um registro no Banco de Dados.
        /// </summary>
        /// <returns>O Número de linhas afetadas no Banco de Dados.</returns>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classe)
        {
            // Runs only with a user. Without one, the failure result at the end is returned and
            // nothing is read or written.
            if (_userBO != null)
            {
                // The stored row before the change. It is used to build the field-by-field log
                // text and as the log's IDTabela.
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS old = null;
                if (classe != null)
                {
                    // The GUID lookup runs first. Guid.Empty means the caller supplied no GUID, so
                    // no query is made for it.
                    if (classe.GUID != System.Guid.Empty)
                    {
                        old = SelectByGUID(classe.GUID);
                    }

                    // The numeric ID is tried only when the GUID lookup found nothing. An ID of 0
                    // or less skips this lookup too, which leaves old null.
                    if (old == null && classe.ID > 0)
                    {
                        old = SelectByID(classe.ID);
                    }
                }

                // When no stored row was found, the entry uses the insert wording. Otherwise
                // getLogUpdate lists only the changed fields, and returns an empty string when
                // nothing differs. Both lookups ran before this point, so the UPDATE text assigned
                // next is not replaced by their SELECT text.
                string Log =
                    old == null
                    ? getLogInsert(classe?.CST.ToString())
                    : getLogUpdate(old, classe);

                // Monta comando no padrão PreparedSql.
                string strCommand = string.Format(@"
						UPDATE NFModelo5565_Itens_ICMS SET 
						CST = @CST, 
						IVA = @IVA, 
						Aliquota = @Aliquota, 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						AliquotaST = @AliquotaST, 
						BaseCalculoST = @BaseCalculoST, 
						ValorST = @ValorST, 
						PercReducaoBase = @PercReducaoBase, 
						PercReducaoBaseST = @PercReducaoBaseST, 
						AliquotaCreditoSimplesNacional = @AliquotaCreditoSimplesNacional, 
						ValorCreditoSimplesNacional = @ValorCreditoSimplesNacional, 
						ValorBaseCalculoSTRet = @ValorBaseCalculoSTRet, 
						ValorSTRet = @ValorSTRet,
						ReducaoBaseCalculo = @ReducaoBaseCalculo, 
						ReducaoBaseCalculoST = @ReducaoBaseCalculoST, 
						ICMSDeson = @ICMSDeson, 
						MotivoDeson = @MotivoDeson, 
						ValorICMSOperacao = @ValorICMSOperacao, 
						PercentualDiferimento = @PercentualDiferimento, 
						ValoICMSDiferido = @ValoICMSDiferido,
						Base_FCP = @Base_FCP, 
						Aliquota_FCP = @Aliquota_FCP, 
						Valor_FCP = @Valor_FCP, 
						Base_FCP_ST = @Base_FCP_ST, 
						Aliquota_FCP_ST= @Aliquota_FCP_ST, 
						Valor_FCP_ST= @Valor_FCP_ST, 
						Base_FCP_Ret = @Base_FCP_Ret, 
						Aliquota_FCP_Ret = @Aliquota_FCP_Ret, 
						Valor_FCP_Ret = @Valor_FCP_Ret,
						ValorBaseCalculoSTRetDest = @ValorBaseCalculoSTRetDest, 
						ValorSTRetDest = @ValorSTRetDest, 
						Valor_do_ICMS_Proprio_do_Substituto = @Valor_do_ICMS_Proprio_do_Substituto,
						Qtd_Tributada_BC_Mono = @Qtd_Tributada_BC_Mono, 
						Aliquota_adRem_ICMS = @Aliquota_adRem_ICMS, 
						Valor_Tributado_BC_Mono = @Valor_Tributado_BC_Mono,
						Qtd_Tributada_BC_Mono_Reten = @Qtd_Tributada_BC_Mono_Reten, 
						Aliquota_adRem_ICMS_Reten = @Aliquota_adRem_ICMS_Reten, 
						Valor_Tributado_BC_Mono_Reten = @Valor_Tributado_BC_Mono_Reten,
						Percentual_Reducao_Aliquota_AdRem = @Percentual_Reducao_Aliquota_AdRem,	
						Motivo_Reducao_AdRem = @Motivo_Reducao_AdRem,
						Qtd_Tributada_BC_Mono_Retido = @Qtd_Tributada_BC_Mono_Retido, 
						Aliquota_adRem_ICMS_Retido = @Aliquota_adRem_ICMS_Retido, 
						Valor_Tributado_BC_Mono_Retido = @Valor_Tributado_BC_Mono_Retido
						WHERE ID = @ID
                           OR (@GUID IS NOT NULL AND GUID = @GUID)");

                // Atribui o comando ao _cn
                _cn.ComandoSQL.CommandText = strCommand;
                // Cria os parâmetros que serão utilizados no comando.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                // The SET list does not include NFItenID, NotaFiscalID, Tipo, CadastroID or
                // DataCadastro, so those columns keep their stored values. The WHERE clause
                // matches ID = @ID, or GUID = @GUID when @GUID is not NULL. For example, ID 0 with
                // a known GUID updates by GUID alone, and ID 15 with Guid.Empty updates only the
                // row whose ID is 15.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IVA", classe.IVA));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaST", classe.AliquotaST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoST", classe.BaseCalculoST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorST", classe.ValorST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBase", classe.PercReducaoBase));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBaseST", classe.PercReducaoBaseST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCreditoSimplesNacional", classe.ValorCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorBaseCalculoSTRet", classe.ValorBaseCalculoSTRet));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSTRet", classe.ValorSTRet));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP", classe.Base_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP", classe.Aliquota_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_ST", classe.Base_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_ST", classe.Aliquota_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_ST", classe.Valor_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_Ret", classe.Base_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_Ret", classe.Aliquota_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorBaseCalculoSTRetDest", classe.ValorBaseCalculoSTRetDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSTRetDest", classe.ValorSTRetDest));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_do_ICMS_Proprio_do_Substituto", classe.Valor_do_ICMS_Próprio_do_Substituto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono", classe.Qtd_Tributada_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS", classe.Aliquota_adRem_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono", classe.Valor_Tributado_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Reten", classe.Qtd_Tributada_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS_Reten", classe.Aliquota_adRem_ICMS_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Reten", classe.Valor_Tributado_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Reducao_Aliquota_AdRem", classe.Percentual_Reducao_Aliquota_AdRem));
                // Same null-to-empty-string conversion as in Insert, so the command does not fail
                // because of a missing parameter value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo_Reducao_AdRem", classe.Motivo_Reducao_AdRem?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Retido", classe.Qtd_Tributada_BC_Mono_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_adRem_ICMS_Retido", classe.Aliquota_adRem_ICMS_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Retido", classe.Valor_Tributado_BC_Mono_Retido));
                // SqlClient binds parameters by name, so these can be added after the FCP and ad
                // rem parameters even though the SET list names them earlier.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculo", classe.ReducaoBaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculoST", classe.ReducaoBaseCalculoST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSDeson", classe.ICMSDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoDeson", classe.MotivoDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSOperacao", classe.ValorICMSOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDiferimento", classe.PercentualDiferimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValoICMSDiferido", classe.ValoICMSDiferido));
                // Guid.Empty is sent as DBNull, which makes "@GUID IS NOT NULL" false, so the row
                // is then matched by ID only. The (object) cast gives both branches of the
                // conditional the same type.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID == Guid.Empty ? DBNull.Value : (object)classe.GUID));

                // ExecutaComando returns the number of rows the UPDATE changed, and that count
                // decides whether a log entry is written.
                ErrorComando erro = _cn.ExecutaComando(false);
                // A log entry is written only when at least one row changed. An update that
                // matches nothing returns 0 affected rows and leaves no entry.
                if (erro.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logs = new Logs();
                        AcessoDados.Logs logC = new AcessoDados.Logs();

                        logC.EmpresaID = _userBO.EmpresaID.Value;
                        logC.CadastroID = _userBO.UserID.Value;
                        // IDTabela is the stored row's key when one was loaded before the update,
                        // and 0 otherwise.
                        logC.IDTabela = old != null ? old.ID : 0;
                        logC.Tabela = "NFModelo5565_Itens_ICMS";
                        logC.Tela = "NFModelo5565_Itens_ICMS";
                        logC.Log = Log;
                        logC.IP = _userBO.IP;

                        logs.Insert(logC);
                    }
                    catch { }
                }

                return erro;
            }

            // Same failure result as Delete and Insert: LinhasAfetadas -1 and Success false.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        #endregion

        #region Consulta

        /// <summary>
        /// Seleciona todos registros na tabela de acordo com a regra da classe DataTableAjaxPostModel para ser usado no DataTables
        /// </summary>
        /// <returns>Lista.</returns>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Returns null, not an empty list, when there is no user, so callers must check for
            // null before iterating.
            if (_userBO == null)
                return null;

            // Stays empty when the query fails or finds no row. In that case
            // datatable.recordsTotal and recordsFiltered are left as the caller sent them.
            var lstGeral = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS>();

            var strBuilder = new StringBuilder();

            // Optional status filter taken from a grid column whose data name is "Ativo". It stays
            // empty when that column is absent or its search value is empty.
            string filtroBuscaAtivo = "";
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                // Only the comma-separated pieces that parse as int after trimming are kept, so
                // the text later placed into the SQL holds nothing but integers and commas. For
                // example, " 1, x ,0" becomes "1,0".
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    filtroBuscaAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            }

            // "1,0" becomes " AND Ativo in (1,0)". When no valid numbers are left, no status
            // condition is added at all.
            filtroBuscaAtivo = (string.IsNullOrEmpty(filtroBuscaAtivo) ? "" : " AND Ativo in (" + filtroBuscaAtivo + ")");


            // Sql para filtrar os registros, usado pela query da contagem total e pela qeury principal
            string sqlCommandFiltro = $@"
                                FROM NFModelo5565_Itens_ICMS WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {filtroBuscaAtivo}
                                AND (@CST IS NULL OR CST LIKE '%' + @CST + '%' )
                                ";

            // Cria variável para para pegar o total de registros filtrado (quando não for passado o recordsTotal)
            // Sql da query de filtro
            if (datatable.recordsTotal == 0)
            {
                // When the caller sends recordsTotal 0, a COUNT_BIG over the same FROM/WHERE
                // fragment is stored in @QuantidadeTotal within the same batch. A nonzero
                // recordsTotal skips that count and is written into the SELECT as a literal, so
                // the value the caller already had comes back unchanged.
                strBuilder.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strBuilder.AppendLine(sqlCommandFiltro + "); ");
            }

            // Sql pagina e ordenova
            strBuilder.AppendLine(
                $@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST, PercReducaoBase, PercReducaoBaseST, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono, Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Aliquota_adRem_ICMS_Reten, Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido, Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro 
                ");
            // The shared FROM/WHERE fragment keeps only rows whose NotaFiscalID belongs to an
            // NFModelo5565 row with the user's EmpresaID. It then adds the Ativo condition and
            // matches CST with LIKE '%' + @CST + '%'. The count and the page query reuse this
            // text, so both see the same set of rows.
            strBuilder.AppendLine(sqlCommandFiltro);

            //Ordenação
            if (datatable.order.Count > 0)
            {
                // Only the first sort entry is used. Its column index selects the grid column
                // whose data name becomes the ORDER BY column.
                var ordemAux = datatable.order[0];
                // The index comes from the request and is used directly as a List index, so a
                // value outside datatable.columns throws ArgumentOutOfRangeException.
                var ordem = datatable.columns[ordemAux.column];
                string ordemNome = ordem.data;
                // The grid's GUID column is sorted by ID instead.
                if (ordem.data == "GUID")
                    ordemNome = "ID";
                // The column name is written straight into the SQL text. An empty name, or one
                // with any character other than a letter, digit or underscore, falls back to ID.
                // For example, "Valor" is kept, while "Valor desc" is replaced because of the
                // space.
                if (string.IsNullOrEmpty(ordemNome) || !ordemNome.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                    ordemNome = "ID";
                // Only "asc" in any letter case gives ASC; every other direction, including an
                // empty one, becomes DESC. This keeps the direction text limited to those two
                // words.
                string direcao = ordemAux.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                // OFFSET/FETCH returns one page. For example, start 20 and length 10 return the
                // 21st to the 30th row in the chosen order.
                strBuilder.AppendLine($"ORDER BY {ordemNome} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET needs an ORDER BY, so without a sort from the grid the first column of
                // the select list is used, in descending order.
                strBuilder.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            // The command text holds the optional DECLARE followed by the page SELECT, and both
            // are sent as one batch.
            _cn.ComandoSQL.CommandText = strBuilder.ToString();
            // @EmpresaID is used by the subquery that limits rows to the company's invoices.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start is the zero-based number of rows to skip, and length is the page size; both
            // come from the grid request.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            #region Parametros para filtrar
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
            #endregion

            // An absent search value is sent as "", which turns the pattern into '%%' and matches
            // every non-null CST. CST is compared as text, so "6" matches CST 6, 16, 60 and 61.
            _cn.ComandoSQL.Parameters.AddWithValue("@CST", datatable.columns.Find(x => x.data == "CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "CST").search.value.Trim());



            // ExecutaSelect fills erro. A failure is treated like an empty result: the list stays
            // empty and the grid totals are left untouched.
            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            // Rows are mapped only when the query succeeded and returned at least one row on this
            // page.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Each row is mapped with direct unboxing casts. NFItenID and NotaFiscalID must
                // come back as bigint, CST and CadastroID as int, and the amounts as decimal. A
                // NULL in any column read with a cast throws InvalidCastException.
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classeBD = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS();
                    // ID goes through ToString and Int64.Parse, unlike the other keys, so it
                    // accepts any integer column type.
                    classeBD.ID = Int64.Parse(dr["ID"].ToString());
                    classeBD.GUID = (Guid)dr["GUID"];
                    classeBD.NFItenID = (Int64)dr["NFItenID"];
                    classeBD.NotaFiscalID = (Int64)dr["NotaFiscalID"];
                    // Text fields use ToString, so a NULL becomes an empty string instead of
                    // throwing, because DBNull.ToString returns "".
                    classeBD.Tipo = dr["Tipo"].ToString();
                    classeBD.CST = (int)dr["CST"];
                    classeBD.IVA = (decimal)dr["IVA"];
                    classeBD.Aliquota = (decimal)dr["Aliquota"];
                    classeBD.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                    classeBD.BaseCalculo = (decimal)dr["BaseCalculo"];
                    classeBD.Valor = (decimal)dr["Valor"];
                    classeBD.AliquotaST = (decimal)dr["AliquotaST"];
                    classeBD.ReducaoBaseCalculoST = (decimal)dr["ReducaoBaseCalculoST"];
                    classeBD.BaseCalculoST = (decimal)dr["BaseCalculoST"];
                    classeBD.ValorST = (decimal)dr["ValorST"];
                    classeBD.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                    classeBD.PercReducaoBaseST = (decimal)dr["PercReducaoBaseST"];
                    classeBD.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                    classeBD.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                    classeBD.ValorBaseCalculoSTRet = (decimal)dr["ValorBaseCalculoSTRet"];
                    classeBD.ValorSTRet = (decimal)dr["ValorSTRet"];
                    classeBD.ICMSDeson = (decimal)dr["ICMSDeson"];
                    classeBD.MotivoDeson = dr["MotivoDeson"].ToString();
                    classeBD.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                    classeBD.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                    classeBD.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                    classeBD.Base_FCP = (decimal)dr["Base_FCP"];
                    classeBD.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                    classeBD.Valor_FCP = (decimal)dr["Valor_FCP"];
                    classeBD.Base_FCP_ST = (decimal)dr["Base_FCP_ST"];
                    classeBD.Aliquota_FCP_ST = (decimal)dr["Aliquota_FCP_ST"];
                    classeBD.Valor_FCP_ST = (decimal)dr["Valor_FCP_ST"];
                    classeBD.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                    classeBD.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                    classeBD.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                    classeBD.ValorBaseCalculoSTRetDest = (decimal)dr["ValorBaseCalculoSTRetDest"];
                    classeBD.ValorSTRetDest = (decimal)dr["ValorSTRetDest"];
                    // The unaccented column is read into the accented property, matching the
                    // mapping Insert and Update use when writing.
                    classeBD.Valor_do_ICMS_Próprio_do_Substituto = (decimal)dr["Valor_do_ICMS_Proprio_do_Substituto"];
                    classeBD.Qtd_Tributada_BC_Mono = (decimal)dr["Qtd_Tributada_BC_Mono"];
                    classeBD.Aliquota_adRem_ICMS = (decimal)dr["Aliquota_adRem_ICMS"];
                    classeBD.Valor_Tributado_BC_Mono = (decimal)dr["Valor_Tributado_BC_Mono"];
                    classeBD.Qtd_Tributada_BC_Mono_Reten = (decimal)dr["Qtd_Tributada_BC_Mono_Reten"];
                    classeBD.Aliquota_adRem_ICMS_Reten = (decimal)dr["Aliquota_adRem_ICMS_Reten"];
                    classeBD.Valor_Tributado_BC_Mono_Reten = (decimal)dr["Valor_Tributado_BC_Mono_Reten"];
                    classeBD.Percentual_Reducao_Aliquota_AdRem = (decimal)dr["Percentual_Reducao_Aliquota_AdRem"];
                    classeBD.Motivo_Reducao_AdRem = dr["Motivo_Reducao_AdRem"].ToString();
                    classeBD.Qtd_Tributada_BC_Mono_Retido = (decimal)dr["Qtd_Tributada_BC_Mono_Retido"];
                    classeBD.Aliquota_adRem_ICMS_Retido = (decimal)dr["Aliquota_adRem_ICMS_Retido"];
                    classeBD.Valor_Tributado_BC_Mono_Retido = (decimal)dr["Valor_Tributado_BC_Mono_Retido"];
                    // CadastroID is read as int here, while Insert binds the value as Int64.
                    // Unboxing still requires the column to come back as int.
                    classeBD.CadastroID = (int)dr["CadastroID"];
                    // DataCadastro is only read. Insert does not supply it, so its value is
                    // whatever the database stored for the row.
                    classeBD.DataCadastro = (DateTime)dr["DataCadastro"];

                    lstGeral.Add(classeBD);
                }

                // Both totals come from the first row because every row carries the same values.
                // QuantidadeTotal is the stored count or the literal total. Resultados is
                // COUNT_BIG(1) OVER(), evaluated over all filtered rows before OFFSET/FETCH cuts
                // the page, so with 57 matches and length 10 each row reports 57.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                // recordsFiltered therefore counts every matching row, not just the rows on the
                // returned page.
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }
            return lstGeral;
        }

        /// <summary>
        /// SelectById utilizado para SELECIONAR o registro pelo ID.
        /// </summary>
        /// <returns>Retorna um Objeto do NFModelo5565_Itens_ICMS.</returns>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS SelectByID(Int64 ID)
        {
            // Returns null when there is no user, when ExecutaSelect reports a failure, or when no
            // row has this ID.
            if (_userBO == null)
                return null;

            // WITH (NOLOCK) reads without waiting for shared locks and can return rows from
            // transactions that are not yet committed. The column list is the same in the three
            // single-row and list queries, so a new column must be added to all of them.
            string strCommand = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, 
				Valor, AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST, PercReducaoBase, PercReducaoBaseST,
				AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, 
				MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, 
				Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, 
				ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono, 
				Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Aliquota_adRem_ICMS_Reten, 
				Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido, 
				Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS WITH (NOLOCK) 
				WHERE ID = @ID");

            // Cria os parâmetros
            _cn.ComandoSQL.CommandText = strCommand;
            // The SQL type is inferred from the Int64 value. If several rows ever came back, only
            // the first would be used.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            // A failed query and an empty result both lead to the null at the end of the method.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Uses the same direct casts as the grid mapping, so a NULL or an unexpected
                // column type in any cast column throws instead of returning null.
                return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS()
                {
                    ID = Int64.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NFItenID = (Int64)dt.Rows[0]["NFItenID"],
                    NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"],
                    Tipo = dt.Rows[0]["Tipo"].ToString(),
                    CST = (int)dt.Rows[0]["CST"],
                    IVA = (decimal)dt.Rows[0]["IVA"],
                    Aliquota = (decimal)dt.Rows[0]["Aliquota"],
                    ReducaoBaseCalculo = (decimal)dt.Rows[0]["ReducaoBaseCalculo"],
                    BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
                    Valor = (decimal)dt.Rows[0]["Valor"],
                    AliquotaST = (decimal)dt.Rows[0]["AliquotaST"],
                    ReducaoBaseCalculoST = (decimal)dt.Rows[0]["ReducaoBaseCalculoST"],
                    BaseCalculoST = (decimal)dt.Rows[0]["BaseCalculoST"],
                    ValorST = (decimal)dt.Rows[0]["ValorST"],
                    PercReducaoBase = (decimal)dt.Rows[0]["PercReducaoBase"],
                    PercReducaoBaseST = (decimal)dt.Rows[0]["PercReducaoBaseST"],
                    AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"],
                    ValorCreditoSimplesNacional = (decimal)dt.Rows[0]["ValorCreditoSimplesNacional"],
                    ValorBaseCalculoSTRet = (decimal)dt.Rows[0]["ValorBaseCalculoSTRet"],
                    ValorSTRet = (decimal)dt.Rows[0]["ValorSTRet"],
                    ICMSDeson = (decimal)dt.Rows[0]["ICMSDeson"],
                    MotivoDeson = dt.Rows[0]["MotivoDeson"].ToString(),
                    ValorICMSOperacao = (decimal)dt.Rows[0]["ValorICMSOperacao"],
                    PercentualDiferimento = (decimal)dt.Rows[0]["PercentualDiferimento"],
                    ValoICMSDiferido = (decimal)dt.Rows[0]["ValoICMSDiferido"],
                    Base_FCP = (decimal)dt.Rows[0]["Base_FCP"],
                    Aliquota_FCP = (decimal)dt.Rows[0]["Aliquota_FCP"],
                    Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"],
                    Base_FCP_ST = (decimal)dt.Rows[0]["Base_FCP_ST"],
                    Aliquota_FCP_ST = (decimal)dt.Rows[0]["Aliquota_FCP_ST"],
                    Valor_FCP_ST = (decimal)dt.Rows[0]["Valor_FCP_ST"],
                    Base_FCP_Ret = (decimal)dt.Rows[0]["Base_FCP_Ret"],
                    Aliquota_FCP_Ret = (decimal)dt.Rows[0]["Aliquota_FCP_Ret"],
                    Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"],
                    ValorBaseCalculoSTRetDest = (decimal)dt.Rows[0]["ValorBaseCalculoSTRetDest"],
                    ValorSTRetDest = (decimal)dt.Rows[0]["ValorSTRetDest"],
                    Valor_do_ICMS_Próprio_do_Substituto = (decimal)dt.Rows[0]["Valor_do_ICMS_Proprio_do_Substituto"],
                    Qtd_Tributada_BC_Mono = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono"],
                    Aliquota_adRem_ICMS = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS"],
                    Valor_Tributado_BC_Mono = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono"],
                    Qtd_Tributada_BC_Mono_Reten = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Reten"],
                    Aliquota_adRem_ICMS_Reten = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Reten"],
                    Valor_Tributado_BC_Mono_Reten = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Reten"],
                    Percentual_Reducao_Aliquota_AdRem = (decimal)dt.Rows[0]["Percentual_Reducao_Aliquota_AdRem"],
                    Motivo_Reducao_AdRem = dt.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                    Qtd_Tributada_BC_Mono_Retido = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Retido"],
                    Aliquota_adRem_ICMS_Retido = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Retido"],
                    Valor_Tributado_BC_Mono_Retido = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Retido"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],

                };
            }
            // Null here means either no match or a query failure; the ErrorComando that would tell
            // them apart is not returned.
            return null;
        }

        /// <summary>
        /// SelectByGUID utilizado para SELECIONAR o registro pelo GUID.
        /// </summary>
        /// <returns>Retorna um Objeto do NFModelo5565_Itens_ICMS.</returns>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS SelectByGUID(Guid GUID)
        {
            // Returns null without a user. Delete and Update rely on this method to load the
            // stored row before they change it.
            if (_userBO == null)
                return null;

            // Same NOLOCK read and column list as SelectByID, filtered by the GUID column instead
            // of the key.
            string strCommand = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, 
				Valor, AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST, PercReducaoBase, PercReducaoBaseST,
				AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, 
				MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, 
				Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, 
				ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono, 
				Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Aliquota_adRem_ICMS_Reten, 
				Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido, 
				Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS WITH (NOLOCK) 
				WHERE GUID = @GUID");

            // Cria os parâmetros
            _cn.ComandoSQL.CommandText = strCommand;
            // The parameter is typed as uniqueidentifier from the Guid value. Passing Guid.Empty
            // simply looks for a row with that GUID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            // Only the first row is used. A failed query and an empty result both return null.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Same mapping as SelectByID. When a column changes, both object initializers and
                // the list mappings have to change with it.
                return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS()
                {
                    ID = Int64.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NFItenID = (Int64)dt.Rows[0]["NFItenID"],
                    NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"],
                    Tipo = dt.Rows[0]["Tipo"].ToString(),
                    CST = (int)dt.Rows[0]["CST"],
                    IVA = (decimal)dt.Rows[0]["IVA"],
                    Aliquota = (decimal)dt.Rows[0]["Aliquota"],
                    ReducaoBaseCalculo = (decimal)dt.Rows[0]["ReducaoBaseCalculo"],
                    BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"],
                    Valor = (decimal)dt.Rows[0]["Valor"],
                    AliquotaST = (decimal)dt.Rows[0]["AliquotaST"],
                    ReducaoBaseCalculoST = (decimal)dt.Rows[0]["ReducaoBaseCalculoST"],
                    BaseCalculoST = (decimal)dt.Rows[0]["BaseCalculoST"],
                    ValorST = (decimal)dt.Rows[0]["ValorST"],
                    PercReducaoBase = (decimal)dt.Rows[0]["PercReducaoBase"],
                    PercReducaoBaseST = (decimal)dt.Rows[0]["PercReducaoBaseST"],
                    AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"],
                    ValorCreditoSimplesNacional = (decimal)dt.Rows[0]["ValorCreditoSimplesNacional"],
                    ValorBaseCalculoSTRet = (decimal)dt.Rows[0]["ValorBaseCalculoSTRet"],
                    ValorSTRet = (decimal)dt.Rows[0]["ValorSTRet"],
                    ICMSDeson = (decimal)dt.Rows[0]["ICMSDeson"],
                    MotivoDeson = dt.Rows[0]["MotivoDeson"].ToString(),
                    ValorICMSOperacao = (decimal)dt.Rows[0]["ValorICMSOperacao"],
                    PercentualDiferimento = (decimal)dt.Rows[0]["PercentualDiferimento"],
                    ValoICMSDiferido = (decimal)dt.Rows[0]["ValoICMSDiferido"],
                    Base_FCP = (decimal)dt.Rows[0]["Base_FCP"],
                    Aliquota_FCP = (decimal)dt.Rows[0]["Aliquota_FCP"],
                    Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"],
                    Base_FCP_ST = (decimal)dt.Rows[0]["Base_FCP_ST"],
                    Aliquota_FCP_ST = (decimal)dt.Rows[0]["Aliquota_FCP_ST"],
                    Valor_FCP_ST = (decimal)dt.Rows[0]["Valor_FCP_ST"],
                    Base_FCP_Ret = (decimal)dt.Rows[0]["Base_FCP_Ret"],
                    Aliquota_FCP_Ret = (decimal)dt.Rows[0]["Aliquota_FCP_Ret"],
                    Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"],
                    ValorBaseCalculoSTRetDest = (decimal)dt.Rows[0]["ValorBaseCalculoSTRetDest"],
                    ValorSTRetDest = (decimal)dt.Rows[0]["ValorSTRetDest"],
                    Valor_do_ICMS_Próprio_do_Substituto = (decimal)dt.Rows[0]["Valor_do_ICMS_Proprio_do_Substituto"],
                    Qtd_Tributada_BC_Mono = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono"],
                    Aliquota_adRem_ICMS = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS"],
                    Valor_Tributado_BC_Mono = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono"],
                    Qtd_Tributada_BC_Mono_Reten = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Reten"],
                    Aliquota_adRem_ICMS_Reten = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Reten"],
                    Valor_Tributado_BC_Mono_Reten = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Reten"],
                    Percentual_Reducao_Aliquota_AdRem = (decimal)dt.Rows[0]["Percentual_Reducao_Aliquota_AdRem"],
                    Motivo_Reducao_AdRem = dt.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                    Qtd_Tributada_BC_Mono_Retido = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Retido"],
                    Aliquota_adRem_ICMS_Retido = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Retido"],
                    Valor_Tributado_BC_Mono_Retido = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Retido"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],

                };
            }
            // Null tells Delete and Update that no stored row was found, which is what switches
            // them to the fallback log text and an IDTabela of 0.
            return null;
        }

        /// <summary>
        /// SelectListByXYZ utilizado para SELECIONAR a lista de registros pelo campo XYZ.
        /// </summary>
        /// <returns>Retorna uma Lista do NFModelo5565_Itens_ICMS.</returns>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS> SelectListByXYZ(object XYZ)
        {
            // Returns null without a user, the same as the other select methods.
            if (_userBO == null)
                return null;

            // Filters on the column named XYZ exactly as written in the WHERE clause. The
            // parameter's SQL type follows the runtime type of the object passed in, which
            // SqlParameter infers when it is created.
            string strCommand = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, CST, IVA, Aliquota, ReducaoBaseCalculo, BaseCalculo, 
				Valor, AliquotaST, ReducaoBaseCalculoST, BaseCalculoST, ValorST, PercReducaoBase, PercReducaoBaseST,
				AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ValorBaseCalculoSTRet, ValorSTRet, ICMSDeson, 
				MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, 
				Valor_FCP, Base_FCP_ST, Aliquota_FCP_ST, Valor_FCP_ST, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, 
				ValorBaseCalculoSTRetDest, ValorSTRetDest, Valor_do_ICMS_Proprio_do_Substituto, Qtd_Tributada_BC_Mono, 
				Aliquota_adRem_ICMS, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Aliquota_adRem_ICMS_Reten, 
				Valor_Tributado_BC_Mono_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Qtd_Tributada_BC_Mono_Retido, 
				Aliquota_adRem_ICMS_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            // Cria os parâmetros
            _cn.ComandoSQL.CommandText = strCommand;
            // A null argument leaves the parameter without a value. ADO.NET then reports it as not
            // supplied and the select fails.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            // Returns null rather than an empty list when nothing matches or the query fails, so
            // callers must check for null.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // The list is created only when there is at least one row, with one entity per
                // returned row in the order the database returned them.
                var lstItens = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS>();
                foreach (DataRow dr in dt.Rows)
                {
                    var item = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS();
                    // Same per-column casts as the other mappings: ID is parsed from text, and the
                    // other typed columns must match exactly and must not be NULL.
                    item.ID = Int64.Parse(dr["ID"].ToString());
                    item.GUID = (Guid)dr["GUID"];
                    item.NFItenID = (Int64)dr["NFItenID"];
                    item.NotaFiscalID = (Int64)dr["NotaFiscalID"];
                    item.Tipo = dr["Tipo"].ToString();
                    item.CST = (int)dr["CST"];
                    item.IVA = (decimal)dr["IVA"];
                    item.Aliquota = (decimal)dr["Aliquota"];
                    item.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                    item.BaseCalculo = (decimal)dr["BaseCalculo"];
                    item.Valor = (decimal)dr["Valor"];
                    item.AliquotaST = (decimal)dr["AliquotaST"];
                    item.ReducaoBaseCalculoST = (decimal)dr["ReducaoBaseCalculoST"];
                    item.BaseCalculoST = (decimal)dr["BaseCalculoST"];
                    item.ValorST = (decimal)dr["ValorST"];
                    item.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                    item.PercReducaoBaseST = (decimal)dr["PercReducaoBaseST"];
                    item.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                    item.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                    item.ValorBaseCalculoSTRet = (decimal)dr["ValorBaseCalculoSTRet"];
                    item.ValorSTRet = (decimal)dr["ValorSTRet"];
                    item.ICMSDeson = (decimal)dr["ICMSDeson"];
                    item.MotivoDeson = dr["MotivoDeson"].ToString();
                    item.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                    item.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                    item.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                    item.Base_FCP = (decimal)dr["Base_FCP"];
                    item.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                    item.Valor_FCP = (decimal)dr["Valor_FCP"];
                    item.Base_FCP_ST = (decimal)dr["Base_FCP_ST"];
                    item.Aliquota_FCP_ST = (decimal)dr["Aliquota_FCP_ST"];
                    item.Valor_FCP_ST = (decimal)dr["Valor_FCP_ST"];
                    item.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                    item.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                    item.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                    item.ValorBaseCalculoSTRetDest = (decimal)dr["ValorBaseCalculoSTRetDest"];
                    item.ValorSTRetDest = (decimal)dr["ValorSTRetDest"];
                    item.Valor_do_ICMS_Próprio_do_Substituto = (decimal)dr["Valor_do_ICMS_Proprio_do_Substituto"];
                    item.Qtd_Tributada_BC_Mono = (decimal)dr["Qtd_Tributada_BC_Mono"];
                    item.Aliquota_adRem_ICMS = (decimal)dr["Aliquota_adRem_ICMS"];
                    item.Valor_Tributado_BC_Mono = (decimal)dr["Valor_Tributado_BC_Mono"];
                    item.Qtd_Tributada_BC_Mono_Reten = (decimal)dr["Qtd_Tributada_BC_Mono_Reten"];
                    item.Aliquota_adRem_ICMS_Reten = (decimal)dr["Aliquota_adRem_ICMS_Reten"];
                    item.Valor_Tributado_BC_Mono_Reten = (decimal)dr["Valor_Tributado_BC_Mono_Reten"];
                    item.Percentual_Reducao_Aliquota_AdRem = (decimal)dr["Percentual_Reducao_Aliquota_AdRem"];
                    item.Motivo_Reducao_AdRem = dr["Motivo_Reducao_AdRem"].ToString();
                    item.Qtd_Tributada_BC_Mono_Retido = (decimal)dr["Qtd_Tributada_BC_Mono_Retido"];
                    item.Aliquota_adRem_ICMS_Retido = (decimal)dr["Aliquota_adRem_ICMS_Retido"];
                    item.Valor_Tributado_BC_Mono_Retido = (decimal)dr["Valor_Tributado_BC_Mono_Retido"];
                    item.CadastroID = (int)dr["CadastroID"];
                    item.DataCadastro = (DateTime)dr["DataCadastro"];

                    lstItens.Add(item);
                }
                // Every returned row is in the list; no paging or further filtering happens here.
                return lstItens;
            }
            return null;
        }

        #endregion

        #region Logs

        /// <summary>
        /// Produces "NFModelo5565_Itens_ICMS '&lt;Nome&gt;' excluído.". Delete passes either the
        /// row's CST or the GUID text as Nome.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluído.");
            return strLog.ToString();
        }

        /// <summary>
        /// Same pattern ending in "inserido.". Insert uses it, and so does Update when no stored
        /// row was found. A null Nome is concatenated as nothing, which leaves ''.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");
            return strLog.ToString();
        }

        /// <summary>
        /// Compares OLD with NEW one field at a time and appends one line for each value that
        /// differs, then puts a header with NEW's CST in front. When no field differs, the result
        /// is an empty string, and Update stores that empty text as the log.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS OLD, AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS NEW)
        {
            StringBuilder strLog = new StringBuilder();

            // When either side is null there is nothing to compare, so the empty text is returned
            // without a header.
            if (OLD == null || NEW == null)
                return strLog.ToString();

            // Each block follows the same pattern: field name, the lowercased label, then the old
            // and the new value in quotes, ending with a newline.
            if (OLD.GUID != NEW.GUID)
            {
                strLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NFItenID != NEW.NFItenID)
            {
                strLog.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                strLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            // String fields are compared by value with ==, so a change from null to "" counts as a
            // difference and is listed.
            if (OLD.Tipo != NEW.Tipo)
            {
                strLog.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }
            // CST is an int, so only a change in its numeric value is listed.
            if (OLD.CST != NEW.CST)
            {
                strLog.Append("CST do " + strItem.ToLower() + " alterado de '" + OLD.CST.ToString() + "' para '" + NEW.CST.ToString() + "'.\n");
            }
            // Decimals compare by numeric value, so 18 and 18.00 count as equal and are not
            // listed. Differing values are printed with decimal.ToString, which follows the
            // current culture.
            if (OLD.IVA != NEW.IVA)
            {
                strLog.Append("IVA do " + strItem.ToLower() + " alterado de '" + OLD.IVA.ToString() + "' para '" + NEW.IVA.ToString() + "'.\n");
            }
            if (OLD.Aliquota != NEW.Aliquota)
            {
                strLog.Append("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
            }
            if (OLD.ReducaoBaseCalculo != NEW.ReducaoBaseCalculo)
            {
                strLog.Append("ReducaoBaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.ReducaoBaseCalculo.ToString() + "' para '" + NEW.ReducaoBaseCalculo.ToString() + "'.\n");
            }
            if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                strLog.Append("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
            }
            if (OLD.Valor != NEW.Valor)
            {
                strLog.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
            }
            if (OLD.AliquotaST != NEW.AliquotaST)
            {
                strLog.Append("AliquotaST do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaST.ToString() + "' para '" + NEW.AliquotaST.ToString() + "'.\n");
            }
            if (OLD.ReducaoBaseCalculoST != NEW.ReducaoBaseCalculoST)
            {
                strLog.Append("ReducaoBaseCalculoST do " + strItem.ToLower() + " alterado de '" + OLD.ReducaoBaseCalculoST.ToString() + "' para '" + NEW.ReducaoBaseCalculoST.ToString() + "'.\n");
            }
            if (OLD.BaseCalculoST != NEW.BaseCalculoST)
            {
                strLog.Append("BaseCalculoST do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculoST.ToString() + "' para '" + NEW.BaseCalculoST.ToString() + "'.\n");
            }
            if (OLD.ValorST != NEW.ValorST)
            {
                strLog.Append("ValorST do " + strItem.ToLower() + " alterado de '" + OLD.ValorST.ToString() + "' para '" + NEW.ValorST.ToString() + "'.\n");
            }
            if (OLD.PercReducaoBase != NEW.PercReducaoBase)
            {
                strLog.Append("PercReducaoBase do " + strItem.ToLower() + " alterado de '" + OLD.PercReducaoBase.ToString() + "' para '" + NEW.PercReducaoBase.ToString() + "'.\n");
            }
            if (OLD.PercReducaoBaseST != NEW.PercReducaoBaseST)
            {
                strLog.Append("PercReducaoBaseST do " + strItem.ToLower() + " alterado de '" + OLD.PercReducaoBaseST.ToString() + "' para '" + NEW.PercReducaoBaseST.ToString() + "'.\n");
            }
            if (OLD.AliquotaCreditoSimplesNacional != NEW.AliquotaCreditoSimplesNacional)
            {
                strLog.Append("AliquotaCreditoSimplesNacional do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCreditoSimplesNacional.ToString() + "' para '" + NEW.AliquotaCreditoSimplesNacional.ToString() + "'.\n");
            }
            if (OLD.ValorCreditoSimplesNacional != NEW.ValorCreditoSimplesNacional)
            {
                strLog.Append("ValorCreditoSimplesNacional do " + strItem.ToLower() + " alterado de '" + OLD.ValorCreditoSimplesNacional.ToString() + "' para '" + NEW.ValorCreditoSimplesNacional.ToString() + "'.\n");
            }
            if (OLD.ValorBaseCalculoSTRet != NEW.ValorBaseCalculoSTRet)
            {
                strLog.Append("ValorBaseCalculoSTRet do " + strItem.ToLower() + " alterado de '" + OLD.ValorBaseCalculoSTRet.ToString() + "' para '" + NEW.ValorBaseCalculoSTRet.ToString() + "'.\n");
            }
            if (OLD.ValorSTRet != NEW.ValorSTRet)
            {
                strLog.Append("ValorSTRet do " + strItem.ToLower() + " alterado de '" + OLD.ValorSTRet.ToString() + "' para '" + NEW.ValorSTRet.ToString() + "'.\n");
            }
            if (OLD.ICMSDeson != NEW.ICMSDeson)
            {
                strLog.Append("ICMSDeson do " + strItem.ToLower() + " alterado de '" + OLD.ICMSDeson.ToString() + "' para '" + NEW.ICMSDeson.ToString() + "'.\n");
            }
            // Same string rule as Tipo: a NULL read from the database becomes "" before
            // comparison, so only a real text difference, or a null on the caller's side, shows up
            // here.
            if (OLD.MotivoDeson != NEW.MotivoDeson)
            {
                strLog.Append("MotivoDeson do " + strItem.ToLower() + " alterado de '" + OLD.MotivoDeson + "' para '" + NEW.MotivoDeson + "'.\n");
            }
            if (OLD.ValorICMSOperacao != NEW.ValorICMSOperacao)
            {
                strLog.Append("ValorICMSOperacao do " + strItem.ToLower() + " alterado de '" + OLD.ValorICMSOperacao.ToString() + "' para '" + NEW.ValorICMSOperacao.ToString() + "'.\n");
            }
            if (OLD.PercentualDiferimento != NEW.PercentualDiferimento)
            {
                strLog.Append("PercentualDiferimento do " + strItem.ToLower() + " alterado de '" + OLD.PercentualDiferimento.ToString() + "' para '" + NEW.PercentualDiferimento.ToString() + "'.\n");
            }
            if (OLD.ValoICMSDiferido != NEW.ValoICMSDiferido)
            {
                strLog.Append("ValoICMSDiferido do " + strItem.ToLower() + " alterado de '" + OLD.ValoICMSDiferido.ToString() + "' para '" + NEW.ValoICMSDiferido.ToString() + "'.\n");
            }
            if (OLD.Base_FCP != NEW.Base_FCP)
            {
                strLog.Append("Base_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Base_FCP.ToString() + "' para '" + NEW.Base_FCP.ToString() + "'.\n");
            }
            if (OLD.Aliquota_FCP != NEW.Aliquota_FCP)
            {
                strLog.Append("Aliquota_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_FCP.ToString() + "' para '" + NEW.Aliquota_FCP.ToString() + "'.\n");
            }
            if (OLD.Valor_FCP != NEW.Valor_FCP)
            {
                strLog.Append("Valor_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP.ToString() + "' para '" + NEW.Valor_FCP.ToString() + "'.\n");
            }
            if (OLD.Base_FCP_ST != NEW.Base_FCP_ST)
            {
                strLog.Append("Base_FCP_ST do " + strItem.ToLower() + " alterado de '" + OLD.Base_FCP_ST.ToString() + "' para '" + NEW.Base_FCP_ST.ToString() + "'.\n");
            }
            if (OLD.Aliquota_FCP_ST != NEW.Aliquota_FCP_ST)
            {
                strLog.Append("Aliquota_FCP_ST do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_FCP_ST.ToString() + "' para '" + NEW.Aliquota_FCP_ST.ToString() + "'.\n");
            }
            if (OLD.Valor_FCP_ST != NEW.Valor_FCP_ST)
            {
                strLog.Append("Valor_FCP_ST do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_ST.ToString() + "' para '" + NEW.Valor_FCP_ST.ToString() + "'.\n");
            }
            if (OLD.Base_FCP_Ret != NEW.Base_FCP_Ret)
            {
                strLog.Append("Base_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Base_FCP_Ret.ToString() + "' para '" + NEW.Base_FCP_Ret.ToString() + "'.\n");
            }
            if (OLD.Aliquota_FCP_Ret != NEW.Aliquota_FCP_Ret)
            {
                strLog.Append("Aliquota_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_FCP_Ret.ToString() + "' para '" + NEW.Aliquota_FCP_Ret.ToString() + "'.\n");
            }
            if (OLD.Valor_FCP_Ret != NEW.Valor_FCP_Ret)
            {
                strLog.Append("Valor_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_Ret.ToString() + "' para '" + NEW.Valor_FCP_Ret.ToString() + "'.\n");
            }
            if (OLD.ValorBaseCalculoSTRetDest != NEW.ValorBaseCalculoSTRetDest)
            {
                strLog.Append("ValorBaseCalculoSTRetDest do " + strItem.ToLower() + " alterado de '" + OLD.ValorBaseCalculoSTRetDest.ToString() + "' para '" + NEW.ValorBaseCalculoSTRetDest.ToString() + "'.\n");
            }
            if (OLD.ValorSTRetDest != NEW.ValorSTRetDest)
            {
                strLog.Append("ValorSTRetDest do " + strItem.ToLower() + " alterado de '" + OLD.ValorSTRetDest.ToString() + "' para '" + NEW.ValorSTRetDest.ToString() + "'.\n");
            }
            // The log text uses the accented property name, not the unaccented column name.
            if (OLD.Valor_do_ICMS_Próprio_do_Substituto != NEW.Valor_do_ICMS_Próprio_do_Substituto)
            {
                strLog.Append("Valor_do_ICMS_Próprio_do_Substituto do " + strItem.ToLower() + " alterado de '" + OLD.Valor_do_ICMS_Próprio_do_Substituto.ToString() + "' para '" + NEW.Valor_do_ICMS_Próprio_do_Substituto.ToString() + "'.\n");
            }
            if (OLD.Qtd_Tributada_BC_Mono != NEW.Qtd_Tributada_BC_Mono)
            {
                strLog.Append("Qtd_Tributada_BC_Mono do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono.ToString() + "' para '" + NEW.Qtd_Tributada_BC_Mono.ToString() + "'.\n");
            }
            if (OLD.Aliquota_adRem_ICMS != NEW.Aliquota_adRem_ICMS)
            {
                strLog.Append("Aliquota_adRem_ICMS do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS.ToString() + "'.\n");
            }
            if (OLD.Valor_Tributado_BC_Mono != NEW.Valor_Tributado_BC_Mono)
            {
                strLog.Append("Valor_Tributado_BC_Mono do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono.ToString() + "' para '" + NEW.Valor_Tributado_BC_Mono.ToString() + "'.\n");
            }
            if (OLD.Qtd_Tributada_BC_Mono_Reten != NEW.Qtd_Tributada_BC_Mono_Reten)
            {
                strLog.Append("Qtd_Tributada_BC_Mono_Reten do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono_Reten.ToString() + "' para '" + NEW.Qtd_Tributada_BC_Mono_Reten.ToString() + "'.\n");
            }
            if (OLD.Aliquota_adRem_ICMS_Reten != NEW.Aliquota_adRem_ICMS_Reten)
            {
                strLog.Append("Aliquota_adRem_ICMS_Reten do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS_Reten.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS_Reten.ToString() + "'.\n");
            }
            if (OLD.Valor_Tributado_BC_Mono_Reten != NEW.Valor_Tributado_BC_Mono_Reten)
            {
                strLog.Append("Valor_Tributado_BC_Mono_Reten do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono_Reten.ToString() + "' para '" + NEW.Valor_Tributado_BC_Mono_Reten.ToString() + "'.\n");
            }
            if (OLD.Percentual_Reducao_Aliquota_AdRem != NEW.Percentual_Reducao_Aliquota_AdRem)
            {
                strLog.Append("Percentual_Reducao_Aliquota_AdRem do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Reducao_Aliquota_AdRem.ToString() + "' para '" + NEW.Percentual_Reducao_Aliquota_AdRem.ToString() + "'.\n");
            }
            // A null reason on the caller's side is listed as a change from the stored "", even
            // though Update writes it as "" too.
            if (OLD.Motivo_Reducao_AdRem != NEW.Motivo_Reducao_AdRem)
            {
                strLog.Append("Motivo_Reducao_AdRem do " + strItem.ToLower() + " alterado de '" + OLD.Motivo_Reducao_AdRem + "' para '" + NEW.Motivo_Reducao_AdRem + "'.\n");
            }
            if (OLD.Qtd_Tributada_BC_Mono_Retido != NEW.Qtd_Tributada_BC_Mono_Retido)
            {
                strLog.Append("Qtd_Tributada_BC_Mono_Retido do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono_Retido.ToString() + "' para '" + NEW.Qtd_Tributada_BC_Mono_Retido.ToString() + "'.\n");
            }
            if (OLD.Aliquota_adRem_ICMS_Retido != NEW.Aliquota_adRem_ICMS_Retido)
            {
                strLog.Append("Aliquota_adRem_ICMS_Retido do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS_Retido.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS_Retido.ToString() + "'.\n");
            }
            if (OLD.Valor_Tributado_BC_Mono_Retido != NEW.Valor_Tributado_BC_Mono_Retido)
            {
                strLog.Append("Valor_Tributado_BC_Mono_Retido do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono_Retido.ToString() + "' para '" + NEW.Valor_Tributado_BC_Mono_Retido.ToString() + "'.\n");
            }
            // The UPDATE does not write CadastroID or DataCadastro, so these two lines compare the
            // stored row with whatever the caller's object holds.
            if (OLD.CadastroID != NEW.CadastroID)
            {
                strLog.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            // DateTime equality compares ticks and ignores Kind. The printed values use the
            // current culture's default format.
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                strLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is added only when at least one field line was appended. A change-free
            // comparison stays empty.
            if (strLog.ToString() != "")
            {
                // Insert(0, ...) puts the header before the field lines. For example, stored
                // Aliquota 12, new Aliquota 18 and new CST 60 give "NFModelo5565_Itens_ICMS '60'
                // alterado:\nAliquota do nfmodelo5565_itens_icms alterado de '12' para '18'.\n".
                strLog.Insert(0, strItem + " '" + NEW.CST.ToString() + "' alterado:\n");
            }

            // The returned text becomes logC.Log as it is, with one trailing newline for each
            // listed field.
            return strLog.ToString();
        }

        #endregion

        #endregion
    }
}
