/*
 * Stores and reads the totals rows of table NFModelo5565_Totais in SQL Server. It covers insert,
 * update, delete, single-row lookups by ID or GUID, a list lookup by XYZ, and a paged, filtered
 * query for a grid. Every public method needs a UsuarioBO: without one, writes return a failed
 * ErrorComando with LinhasAfetadas -1 and reads return null. All SQL runs through one Connection
 * created in the constructor, whose ComandoSQL gets new text and parameters on each call.
 * Successful writes add an audit entry through the Logs classes, using text from the private
 * getLog helpers; Update and Delete first read the current row with SelectByGUID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using NFModelo5565_TotaisDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data access for the totals table. Each instance is bound to the user given at construction.
    /// That user's EmpresaID limits the grid query to one company, and its EmpresaID, UserID and IP
    /// are stamped on every audit entry. Insert also uses UserID as the CadastroID of new rows.
    /// </summary>
    public class NFModelo5565_Totais
    {
        /// <summary>
        /// Single connection wrapper shared by every method of this instance. Each call overwrites
        /// ComandoSQL.CommandText and adds to ComandoSQL.Parameters. Delete and Update run
        /// SelectByGUID on this same command before they set their own text and parameters, so all
        /// calls on one instance share this command state.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Nullable acting user; when it is null, every public method returns before touching the
        /// database. Insert reads UserID.Value outside any try block, so UserID must have a value
        /// there. In the audit blocks, a missing EmpresaID or UserID only prevents the log entry,
        /// because those blocks swallow exceptions.
        /// </summary>
        UsuarioBO? _userBO;
        /// <summary>
        /// Label that starts every audit message. The per-field lines of the update log use it in
        /// lower case, nfmodelo5565_totais.
        /// </summary>
        string strItem = "NFModelo5565_Totais";

        /// <summary>
        /// Identity of the row created by the most recent Insert on this instance. It is 0 before
        /// any insert, and Insert resets it to 0 when its query returns no row. A rejected Insert
        /// (no user) leaves it unchanged.
        /// </summary>
        public long _ID { get { return _id; } set { _id = (long)value; } }
        long _id;

        /// <summary>
        /// userBO may be omitted, but an instance built without a user rejects every read and
        /// write. Callers must therefore pass the current user to get any result.
        /// </summary>
        public NFModelo5565_Totais(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID. Only when the DELETE reports at least one affected
        /// row does it write an audit entry. The ErrorComando from the DELETE is returned as-is,
        /// whether or not logging succeeds.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deleting because its ID and Total_NF are needed for the
                // audit entry and no longer exist once the DELETE runs. This lookup executes on
                // the shared command first; the DELETE text and parameter are assigned only after
                // it.
                NFModelo5565_TotaisDados nFModelo5565_Totais = SelectByGUID(GUID);

                // The message uses the stored Total_NF formatted with the current culture.
                // Example: a total of 150.50 gives NFModelo5565_Totais '150.50' excluído., with a
                // comma as separator under a culture that uses one.
                var sLog = getLogDelete(nFModelo5565_Totais.Total_NF.ToString());
                // The predicate @GUID = GUID is the same comparison as GUID = @GUID. String.Format
                // with no arguments returns this brace-free text unchanged. Only rows whose GUID
                // equals the argument are removed.
                var sql = String.Format(@"DELETE FROM NFModelo5565_Totais WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando err = _cn.ExecutaComando(false);
                // The audit entry depends on LinhasAfetadas > 0. A GUID that matches no row, or a
                // failed command, returns err with no entry written.
                if (err.LinhasAfetadas > 0)
                {
                    // Any exception while building or inserting the audit entry is caught and
                    // discarded, so logging never changes what Delete returns. The entry records
                    // the company, the acting user, the deleted row's ID, the table name in both
                    // Tabela and Tela, the message and the user's IP.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs sqlLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs cLogs = new SyriVia.Classes.AcessoDados.Logs();

                        cLogs.EmpresaID = _userBO.EmpresaID.Value;
                        cLogs.CadastroID = _userBO.UserID.Value;
                        cLogs.IDTabela = nFModelo5565_Totais.ID;
                        cLogs.Tabela = "NFModelo5565_Totais";
                        cLogs.Tela = "NFModelo5565_Totais";
                        cLogs.Log = sLog;
                        cLogs.IP = _userBO.IP;
                        sqlLogs.Insert(cLogs);
                    }
                    catch { }
                }
                return err;
            }
            // Returned when no user was supplied; nothing is read or deleted. LinhasAfetadas is -1
            // rather than 0, so callers can tell this case apart from a GUID that matched no row.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts classe as a new row. On success it writes the new ID and GUID back into classe
        /// and into _ID, then logs. The returned ErrorComando comes from the select-style execution
        /// that reads the OUTPUT row, so success means the statement ran, and the new row was read
        /// back only if it produced a row.
        /// </summary>
        public ErrorComando Insert(NFModelo5565_TotaisDados classe)
        {
            if (_userBO != null)
            {
                // The message is prepared from the caller's Total_NF before the insert runs.
                // Example: 200.00 gives NFModelo5565_Totais '200.00' inserido.
                var sLog = getLogInsert(classe.Total_NF.ToString());
                // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
                // name and its identity column ID, and the SQL it returns is what runs. ID, GUID
                // and DataCadastro are not in the column list, so the database supplies them.
                // OUTPUT INSERTED.ID, INSERTED.GUID returns the new row's ID and GUID as a one-row
                // result. Every @name listed in VALUES needs a matching parameter below.
                var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Totais", "ID", String.Format(@"
					INSERT INTO NFModelo5565_Totais 
					(NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, Total_Prod_Serv, 
                    Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, 
                    TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, 
                    PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, 
                    Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, 
                    IRRF_Retencao, Base_INSS_Retencao, INSS_Retencao, Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, Valor_IPI_Devolvido,
                    Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Valor_Tributado_BC_Mono_Reten,
                    Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @BaseCalculo_ICMS, @Valor_ICMS, @ICMS_Deson, @BaseCalculo_ICMSST, @Valor_ICMSST, @Total_Prod_Serv,
                    @Frete, @Seguro, @Desconto, @II, @IPI, @PIS, @COFINS, @OUTRO, @Total_NF, @TotTrib, @TOT_Valor_ICMS_FCP_UF_Destino, 
                    @TOT_Valor_ICMS_UF_Destino, @TOT_Valor_ICMS_UF_Remetente, @Total_Servico, @Base_Calculo_ISSQN, @Valor_ISSQN, 
                    @PIS_ISSQN, @COFINS_ISSQN, @Data_Prestacao_ISSQN, @Deducao_ISSQN, @Outro_ISSQN, @Descincond_ISSQN, @Desccond_ISSQN, 
                    @Issret_ISSQN, @Regtrib_ISSQN, @PIS_Retencao, @COFINS_Retencao, @CSLL_Retencao, @Base_IRRF_Retencao, 
                    @IRRF_Retencao, @Base_INSS_Retencao, @INSS_Retencao, @Valor_FCP, @Valor_FCP_ST, @Valor_FCP_Ret, @Valor_IPI_Devolvido,
                    @Qtd_Tributada_BC_Mono, @Valor_Tributado_BC_Mono, @Qtd_Tributada_BC_Mono_Reten, @Valor_Tributado_BC_Mono_Reten,
                    @Qtd_Tributada_BC_Mono_Retido, @Valor_Tributado_BC_Mono_Retido, @CadastroID)"));

                _cn.ComandoSQL.CommandText = sql;
                // SqlClient binds these parameters by name, so the order of the Add calls need not
                // match the column list. Adding a column means changing the column list, the
                // VALUES list and this block together.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMS", classe.BaseCalculo_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMS", classe.Valor_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Deson", classe.ICMS_Deson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMSST", classe.BaseCalculo_ICMSST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMSST", classe.Valor_ICMSST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Prod_Serv", classe.Total_Prod_Serv));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Frete", classe.Frete));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@II", classe.II));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI", classe.IPI));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS", classe.PIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OUTRO", classe.OUTRO));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_NF", classe.Total_NF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_FCP_UF_Destino", classe.TOT_Valor_ICMS_FCP_UF_Destino));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Destino", classe.TOT_Valor_ICMS_UF_Destino));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Remetente", classe.TOT_Valor_ICMS_UF_Remetente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Servico", classe.Total_Servico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_ISSQN", classe.Base_Calculo_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ISSQN", classe.Valor_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_ISSQN", classe.PIS_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_ISSQN", classe.COFINS_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Data_Prestacao_ISSQN", classe.Data_Prestacao_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Deducao_ISSQN", classe.Deducao_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro_ISSQN", classe.Outro_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descincond_ISSQN", classe.Descincond_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desccond_ISSQN", classe.Desccond_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Issret_ISSQN", classe.Issret_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Regtrib_ISSQN", classe.Regtrib_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_INSS_Retencao", classe.Base_INSS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@INSS_Retencao", classe.INSS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_ST", classe.Valor_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IPI_Devolvido", classe.Valor_IPI_Devolvido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono", classe.Qtd_Tributada_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono", classe.Valor_Tributado_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Reten", classe.Qtd_Tributada_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Reten", classe.Valor_Tributado_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Retido", classe.Qtd_Tributada_BC_Mono_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Retido", classe.Valor_Tributado_BC_Mono_Retido));
                // CadastroID is not taken from classe: the new row is stamped with the acting
                // user's UserID, converted to long.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // _id is cleared before executing. After a failed insert, or one that returns no
                // row, _ID then reads 0 instead of the ID from an earlier insert on this instance.
                _id = 0;
                ErrorComando err = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // returns the new ID and GUID as a result row. err is filled through the ref
                // parameter and is what the method returns.
                DataTable dt = _cn.ExecutaSelect(ref err);
                if (err.Success && dt != null && dt.Rows.Count > 0)
                {
                    // ID is converted through its string form with long.Parse, which accepts any
                    // integer column type; the GUID cast requires a uniqueidentifier column.
                    // Writing both back lets the caller update or delete the new row by GUID
                    // without another query.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        // The audit entry for the insert is written only after the new ID is
                        // known, so IDTabela points at the created row. Exceptions here are
                        // swallowed and do not affect err.
                        SyriVia.Classes.AcessoBanco.Logs sqlLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs cLogs = new SyriVia.Classes.AcessoDados.Logs();

                        cLogs.EmpresaID = _userBO.EmpresaID.Value;
                        cLogs.CadastroID = _userBO.UserID.Value;
                        cLogs.IDTabela = classe.ID;
                        cLogs.Tabela = "NFModelo5565_Totais";
                        cLogs.Tela = "NFModelo5565_Totais";
                        cLogs.Log = sLog;
                        cLogs.IP = _userBO.IP;
                        sqlLogs.Insert(cLogs);
                    }
                    catch { }
                }
                return err;
            }
            // Rejected without a user: nothing is inserted, classe is not modified, and _ID keeps
            // its previous value.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Updates the row whose GUID equals classe.GUID. Every column is written except ID, GUID,
        /// NotaFiscalID, CadastroID and DataCadastro, and Total_NF can optionally be left as
        /// stored. The current row is read first for the change log and, when preservarTotalNF is
        /// true, for its Total_NF. Changes to NotaFiscalID or CadastroID in classe are never saved
        /// by this method.
        /// </summary>
        public ErrorComando Update(NFModelo5565_TotaisDados classe, bool preservarTotalNF = false)
        {
            if (_userBO != null)
            {
                // Read before the UPDATE so the log can compare stored values with new ones; once
                // the UPDATE runs, the stored values are already overwritten. This lookup also
                // executes on the shared command before the UPDATE text is set.
                NFModelo5565_TotaisDados nFModelo5565_Totais = SelectByGUID(classe.GUID);

                // Preservar Total_NF se solicitado
                if (preservarTotalNF)
                {
                    // classe itself is modified, so the caller sees the stored total afterwards.
                    // Example: stored 150.00, caller sends 200.00 with preservarTotalNF true.
                    // classe.Total_NF becomes 150.00, the row keeps 150.00, and the log has no
                    // Total_NF line.
                    classe.Total_NF = nFModelo5565_Totais.Total_NF;
                }

                // Built after the Total_NF copy, so a preserved total never shows up as a change.
                // The result is an empty string when no compared field differs.
                var sLog = getLogUpdate(nFModelo5565_Totais, classe);
                // When preservarTotalNF is true, the Total_NF assignment is dropped from the SET
                // list. The lines before and after it both end cleanly with commas, so the
                // statement is valid either way. Interpolation happens first; the resulting text
                // has no braces, so String.Format returns it unchanged. The WHERE clause matches
                // on GUID only.
                var sql = String.Format($@"
						UPDATE NFModelo5565_Totais SET 
						BaseCalculo_ICMS = @BaseCalculo_ICMS, 
						Valor_ICMS = @Valor_ICMS, 
						ICMS_Deson = @ICMS_Deson, 
						BaseCalculo_ICMSST = @BaseCalculo_ICMSST, 
						Valor_ICMSST = @Valor_ICMSST, 
						TOT_Valor_ICMS_FCP_UF_Destino = @TOT_Valor_ICMS_FCP_UF_Destino, 
						TOT_Valor_ICMS_UF_Destino = @TOT_Valor_ICMS_UF_Destino, 
						TOT_Valor_ICMS_UF_Remetente = @TOT_Valor_ICMS_UF_Remetente,
						IPI = @IPI, 
						PIS = @PIS, 
						COFINS = @COFINS, 
						II = @II,
						Frete = @Frete, 
						Seguro = @Seguro, 
						Desconto = @Desconto, 
						OUTRO = @OUTRO,
						Total_Prod_Serv = @Total_Prod_Serv, 
						{(preservarTotalNF ? string.Empty : "Total_NF = @Total_NF,")}
						TotTrib = @TotTrib,
						Total_Servico = @Total_Servico, 
						Base_Calculo_ISSQN = @Base_Calculo_ISSQN, 
						Valor_ISSQN = @Valor_ISSQN, 
						PIS_ISSQN = @PIS_ISSQN, 
						COFINS_ISSQN = @COFINS_ISSQN, 
						Data_Prestacao_ISSQN = @Data_Prestacao_ISSQN, 
						Deducao_ISSQN = @Deducao_ISSQN, 
						Outro_ISSQN = @Outro_ISSQN, 
						Descincond_ISSQN = @Descincond_ISSQN, 
						Desccond_ISSQN = @Desccond_ISSQN, 
						Issret_ISSQN = @Issret_ISSQN, 
						Regtrib_ISSQN = @Regtrib_ISSQN, 
						PIS_Retencao = @PIS_Retencao, 
						COFINS_Retencao = @COFINS_Retencao, 
						CSLL_Retencao = @CSLL_Retencao, 
						Base_IRRF_Retencao = @Base_IRRF_Retencao, 
						IRRF_Retencao = @IRRF_Retencao, 
						Base_INSS_Retencao = @Base_INSS_Retencao, 
						INSS_Retencao = @INSS_Retencao, 
						Valor_FCP = @Valor_FCP, 
						Valor_FCP_ST = @Valor_FCP_ST, 
						Valor_FCP_Ret = @Valor_FCP_Ret, 
						Valor_IPI_Devolvido = @Valor_IPI_Devolvido,
						Qtd_Tributada_BC_Mono = @Qtd_Tributada_BC_Mono, 
						Valor_Tributado_BC_Mono = @Valor_Tributado_BC_Mono, 
						Qtd_Tributada_BC_Mono_Reten = @Qtd_Tributada_BC_Mono_Reten,
						Valor_Tributado_BC_Mono_Reten = @Valor_Tributado_BC_Mono_Reten, 
						Qtd_Tributada_BC_Mono_Retido = @Qtd_Tributada_BC_Mono_Retido,
						Valor_Tributado_BC_Mono_Retido = @Valor_Tributado_BC_Mono_Retido
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;
                // classe.GUID is the key that selects the row. The GUID column itself is never
                // assigned by this statement.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMS", classe.BaseCalculo_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMS", classe.Valor_ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Deson", classe.ICMS_Deson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo_ICMSST", classe.BaseCalculo_ICMSST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ICMSST", classe.Valor_ICMSST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_FCP_UF_Destino", classe.TOT_Valor_ICMS_FCP_UF_Destino));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Destino", classe.TOT_Valor_ICMS_UF_Destino));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TOT_Valor_ICMS_UF_Remetente", classe.TOT_Valor_ICMS_UF_Remetente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI", classe.IPI));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS", classe.PIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@II", classe.II));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Frete", classe.Frete));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OUTRO", classe.OUTRO));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Prod_Serv", classe.Total_Prod_Serv));
                
                // Só precisa do Total_NF se NÃO estiver preservando
                if (!preservarTotalNF)
                {
                    // This must stay in step with the interpolated SET clause: when the assignment
                    // is present this parameter is required, and when it is absent the text never
                    // refers to it.
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_NF", classe.Total_NF));
                }
                
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_Servico", classe.Total_Servico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_ISSQN", classe.Base_Calculo_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_ISSQN", classe.Valor_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_ISSQN", classe.PIS_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_ISSQN", classe.COFINS_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Data_Prestacao_ISSQN", classe.Data_Prestacao_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Deducao_ISSQN", classe.Deducao_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro_ISSQN", classe.Outro_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descincond_ISSQN", classe.Descincond_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desccond_ISSQN", classe.Desccond_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Issret_ISSQN", classe.Issret_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Regtrib_ISSQN", classe.Regtrib_ISSQN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Retencao", classe.PIS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Retencao", classe.COFINS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSLL_Retencao", classe.CSLL_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IRRF_Retencao", classe.Base_IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IRRF_Retencao", classe.IRRF_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_INSS_Retencao", classe.Base_INSS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@INSS_Retencao", classe.INSS_Retencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_ST", classe.Valor_FCP_ST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IPI_Devolvido", classe.Valor_IPI_Devolvido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono", classe.Qtd_Tributada_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono", classe.Valor_Tributado_BC_Mono));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Reten", classe.Qtd_Tributada_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Reten", classe.Valor_Tributado_BC_Mono_Reten));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtd_Tributada_BC_Mono_Retido", classe.Qtd_Tributada_BC_Mono_Retido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Tributado_BC_Mono_Retido", classe.Valor_Tributado_BC_Mono_Retido));
                // As in Delete, an audit entry is written only when LinhasAfetadas > 0. An UPDATE
                // whose GUID matches no row returns err without logging.
                ErrorComando err = _cn.ExecutaComando(false);
                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs sqlLogs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs cLogs = new SyriVia.Classes.AcessoDados.Logs();

                        cLogs.EmpresaID = _userBO.EmpresaID.Value;
                        cLogs.CadastroID = _userBO.UserID.Value;
                        // IDTabela takes the ID from the row read before the update, since this
                        // method locates rows by GUID and never reads classe.ID. An entry is
                        // written even when sLog is empty, meaning no compared field differed.
                        cLogs.IDTabela = nFModelo5565_Totais.ID;
                        cLogs.Tabela = "NFModelo5565_Totais";
                        cLogs.Tela = "NFModelo5565_Totais";
                        cLogs.Log = sLog;
                        cLogs.IP = _userBO.IP;
                        sqlLogs.Insert(cLogs);
                    }
                    catch { }
                }
                return err;
            }
            // Rejected without a user: no read or update runs, and classe is not modified.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Runs one paged, sorted and filtered query for a grid request and returns that page as
        /// objects. It also writes the totals back into datatable.recordsTotal and
        /// datatable.recordsFiltered. Results include only rows whose NotaFiscalID appears in an
        /// NFModelo5565 row of the user's company.
        /// </summary>
        public List<NFModelo5565_TotaisDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Without a user, the result is null rather than an empty list, and datatable is not
            // modified.
            if (_userBO == null)
                return null;

            // This list is returned empty, not null, when the query fails or the page has no rows;
            // in that case datatable's counters keep their previous values.
            List<NFModelo5565_TotaisDados> _lista = new List<NFModelo5565_TotaisDados>();
            StringBuilder StrSQL = new StringBuilder();

            string numAtivo = "";
            // Builds an optional Ativo IN (...) filter from the search text of the Ativo column.
            // The text is split on commas and trimmed, and only parts that parse as long are kept,
            // because they are concatenated into the SQL rather than passed as parameters.
            // Example: 1, abc, 3 becomes 1,3 and then AND Ativo in (1,3). No numeric part, or no
            // Ativo column, means no filter.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    numAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
            }
            numAtivo = string.IsNullOrEmpty(numAtivo) ? "" : " AND Ativo in (" + numAtivo + ")";
            // One FROM/WHERE shared by the count and the page query, so both filter the same way.
            // The Total_NF test is a LIKE on the column converted to text. A search of 12
            // therefore also matches 112.00 or 12.34, and an empty search gives the pattern %%,
            // which every non-null total matches. WITH (NOLOCK) reads without taking shared locks.
            var strFrom = $"       FROM NFModelo5565_Totais WITH (NOLOCK) {Environment.NewLine}" +
                            $"                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) {Environment.NewLine}" +
                            $"                                {numAtivo}{Environment.NewLine}" +
                            $"                                AND (@Total_NF IS NULL OR Total_NF LIKE '%' + @Total_NF + '%' ){Environment.NewLine}" +
                            $"                                ";

            // When recordsTotal is 0, the batch first declares @QuantidadeTotal as a COUNT_BIG
            // over the same filter. Otherwise the known total is written into the SELECT as a
            // literal and the extra count is skipped. Example: recordsTotal 57 produces SELECT 57
            // AS QuantidadeTotal.
            if (datatable.recordsTotal == 0)
            {
                StrSQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                StrSQL.AppendLine($"{strFrom}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados on every
            // returned row is the number of rows that match the filter, not the page size. With 57
            // matches and length 10, each of the 10 returned rows carries 57.
            StrSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, Total_Prod_Serv, Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao, Base_INSS_Retencao, INSS_Retencao, Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, Valor_IPI_Devolvido, Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, Valor_Tributado_BC_Mono_Reten, Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
                ");
            StrSQL.AppendLine(strFrom);

            // Only the first sort entry is used. order.column must be a valid index into
            // datatable.columns, and that column's data name becomes the sort column. GUID is
            // sorted by ID instead.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                string orderField = column.data;
                
                if (column.data == "GUID")
                {
                    orderField = "ID";
                }

                // The name goes inside brackets with any ] doubled, so it stays a single
                // identifier. The direction is ASC only for a case-insensitive asc; anything else
                // becomes DESC. Example: data Frete with dir asc gives ORDER BY [Frete] ASC OFFSET
                // @Start ROWS FETCH NEXT @Length ROWS ONLY.
                StrSQL.AppendLine($"ORDER BY [{orderField?.Replace("]", "]]")}] {(order.dir.ToUpper() == "ASC" ? "ASC" : "DESC")} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH requires an ORDER BY, so a positional one is used when the request
                // carries no sort entry.
                StrSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = StrSQL.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start is the zero-based row offset and length is the page size. Example: start 20
            // with length 10 returns the 21st to 30th matching rows in the chosen order.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : "");
            // The request must contain a column whose data is Total_NF. Its search text is
            // trimmed, and a null search value becomes an empty string, which matches every
            // non-null total through the LIKE in strFrom.
            _cn.ComandoSQL.Parameters.AddWithValue("@Total_NF", datatable.columns.Find(x => x.data == "Total_NF").search.value == null ? "" : datatable.columns.Find(x => x.data == "Total_NF").search.value.Trim() ?? "");
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // The casts expect these database types: NotaFiscalID bigint, CadastroID int,
                // DataCadastro datetime, and the amount columns decimal and non-null.
                // Data_Prestacao_ISSQN maps to null when its text is empty, which is how DBNull
                // reads; Regtrib_ISSQN is taken as text, so DBNull becomes an empty string.
                foreach (DataRow row in dt.Rows)
                {
                    NFModelo5565_TotaisDados classe = new NFModelo5565_TotaisDados();
                    classe.ID = long.Parse(row["ID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
                    classe.NotaFiscalID = (long)row["NotaFiscalID"];
                    classe.BaseCalculo_ICMS = (decimal)row["BaseCalculo_ICMS"];
                    classe.Valor_ICMS = (decimal)row["Valor_ICMS"];
                    classe.ICMS_Deson = (decimal)row["ICMS_Deson"];
                    classe.BaseCalculo_ICMSST = (decimal)row["BaseCalculo_ICMSST"];
                    classe.Valor_ICMSST = (decimal)row["Valor_ICMSST"];
                    classe.Total_Prod_Serv = (decimal)row["Total_Prod_Serv"];
                    classe.Frete = (decimal)row["Frete"];
                    classe.Seguro = (decimal)row["Seguro"];
                    classe.Desconto = (decimal)row["Desconto"];
                    classe.II = (decimal)row["II"];
                    classe.IPI = (decimal)row["IPI"];
                    classe.PIS = (decimal)row["PIS"];
                    classe.COFINS = (decimal)row["COFINS"];
                    classe.OUTRO = (decimal)row["OUTRO"];
                    classe.Total_NF = (decimal)row["Total_NF"];
                    classe.TotTrib = (decimal)row["TotTrib"];
                    classe.TOT_Valor_ICMS_FCP_UF_Destino = (decimal)row["TOT_Valor_ICMS_FCP_UF_Destino"];
                    classe.TOT_Valor_ICMS_UF_Destino = (decimal)row["TOT_Valor_ICMS_UF_Destino"];
                    classe.TOT_Valor_ICMS_UF_Remetente = (decimal)row["TOT_Valor_ICMS_UF_Remetente"];
                    classe.Total_Servico = (decimal)row["Total_Servico"];
                    classe.Base_Calculo_ISSQN = (decimal)row["Base_Calculo_ISSQN"];
                    classe.Valor_ISSQN = (decimal)row["Valor_ISSQN"];
                    classe.PIS_ISSQN = (decimal)row["PIS_ISSQN"];
                    classe.COFINS_ISSQN = (decimal)row["COFINS_ISSQN"];
                    classe.Data_Prestacao_ISSQN = row["Data_Prestacao_ISSQN"].ToString() == "" ? (DateTime?)null : (DateTime?)row["Data_Prestacao_ISSQN"];
                    classe.Deducao_ISSQN = (decimal)row["Deducao_ISSQN"];
                    classe.Outro_ISSQN = (decimal)row["Outro_ISSQN"];
                    classe.Descincond_ISSQN = (decimal)row["Descincond_ISSQN"];
                    classe.Desccond_ISSQN = (decimal)row["Desccond_ISSQN"];
                    classe.Issret_ISSQN = (decimal)row["Issret_ISSQN"];
                    classe.Regtrib_ISSQN = row["Regtrib_ISSQN"].ToString();
                    classe.PIS_Retencao = (decimal)row["PIS_Retencao"];
                    classe.COFINS_Retencao = (decimal)row["COFINS_Retencao"];
                    classe.CSLL_Retencao = (decimal)row["CSLL_Retencao"];
                    classe.Base_IRRF_Retencao = (decimal)row["Base_IRRF_Retencao"];
                    classe.IRRF_Retencao = (decimal)row["IRRF_Retencao"];
                    classe.Base_INSS_Retencao = (decimal)row["Base_INSS_Retencao"];
                    classe.INSS_Retencao = (decimal)row["INSS_Retencao"];
                    classe.Valor_FCP = (decimal)row["Valor_FCP"];
                    classe.Valor_FCP_ST = (decimal)row["Valor_FCP_ST"];
                    classe.Valor_FCP_Ret = (decimal)row["Valor_FCP_Ret"];
                    classe.Valor_IPI_Devolvido = (decimal)row["Valor_IPI_Devolvido"];
                    classe.Qtd_Tributada_BC_Mono = (decimal)row["Qtd_Tributada_BC_Mono"];
                    classe.Valor_Tributado_BC_Mono = (decimal)row["Valor_Tributado_BC_Mono"];
                    classe.Qtd_Tributada_BC_Mono_Reten = (decimal)row["Qtd_Tributada_BC_Mono_Reten"];
                    classe.Valor_Tributado_BC_Mono_Reten = (decimal)row["Valor_Tributado_BC_Mono_Reten"];
                    classe.Qtd_Tributada_BC_Mono_Retido = (decimal)row["Qtd_Tributada_BC_Mono_Retido"];
                    classe.Valor_Tributado_BC_Mono_Retido = (decimal)row["Valor_Tributado_BC_Mono_Retido"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];
                    _lista.Add(classe);
                }
                // Both counters come from the first row because every row carries the same two
                // values: QuantidadeTotal is the literal or declared total, and Resultados is the
                // window count over the filter.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }
            return _lista;
        }

        /// <summary>
        /// Reads the row with the given ID and maps only the first returned row. It returns null
        /// when no user is set, the query fails, or no row has that ID.
        /// </summary>
        public NFModelo5565_TotaisDados SelectByID(long ID)
        {
            if (_userBO == null)
                return null;

            var sql = String.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, 
				Total_Prod_Serv, Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, 
				TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, 
				Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, 
				Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, 
				Base_IRRF_Retencao, IRRF_Retencao, Base_INSS_Retencao, INSS_Retencao, Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, 
				Valor_IPI_Devolvido, Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, 
				Valor_Tributado_BC_Mono_Reten, Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Totais WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // The object initializer and the assignments after it map the columns exactly as
                // the grid query does. Splitting the mapping between them does not change the
                // result.
                NFModelo5565_TotaisDados nFModelo5565_Totais = new NFModelo5565_TotaisDados()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    BaseCalculo_ICMS = (decimal)dt.Rows[0]["BaseCalculo_ICMS"],
                    Valor_ICMS = (decimal)dt.Rows[0]["Valor_ICMS"],
                    ICMS_Deson = (decimal)dt.Rows[0]["ICMS_Deson"],
                    BaseCalculo_ICMSST = (decimal)dt.Rows[0]["BaseCalculo_ICMSST"],
                    Valor_ICMSST = (decimal)dt.Rows[0]["Valor_ICMSST"],
                    Total_Prod_Serv = (decimal)dt.Rows[0]["Total_Prod_Serv"],
                    Frete = (decimal)dt.Rows[0]["Frete"],
                    Seguro = (decimal)dt.Rows[0]["Seguro"],
                    Desconto = (decimal)dt.Rows[0]["Desconto"],
                    II = (decimal)dt.Rows[0]["II"],
                    IPI = (decimal)dt.Rows[0]["IPI"],
                    PIS = (decimal)dt.Rows[0]["PIS"],
                    COFINS = (decimal)dt.Rows[0]["COFINS"],
                    OUTRO = (decimal)dt.Rows[0]["OUTRO"],
                    Total_NF = (decimal)dt.Rows[0]["Total_NF"],
                    TotTrib = (decimal)dt.Rows[0]["TotTrib"],
                    TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"],
                    TOT_Valor_ICMS_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Destino"],
                    TOT_Valor_ICMS_UF_Remetente = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Remetente"],
                    Total_Servico = (decimal)dt.Rows[0]["Total_Servico"],
                    Base_Calculo_ISSQN = (decimal)dt.Rows[0]["Base_Calculo_ISSQN"],
                    Valor_ISSQN = (decimal)dt.Rows[0]["Valor_ISSQN"],
                    PIS_ISSQN = (decimal)dt.Rows[0]["PIS_ISSQN"]
                    ,
                    COFINS_ISSQN = (decimal)dt.Rows[0]["COFINS_ISSQN"]
                };
                // A DBNull here converts to empty text and maps to null; any other value must be a
                // datetime for the cast to succeed.
                nFModelo5565_Totais.Data_Prestacao_ISSQN = dt.Rows[0]["Data_Prestacao_ISSQN"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["Data_Prestacao_ISSQN"];
                nFModelo5565_Totais.Deducao_ISSQN = (decimal)dt.Rows[0]["Deducao_ISSQN"];
                nFModelo5565_Totais.Outro_ISSQN = (decimal)dt.Rows[0]["Outro_ISSQN"];
                nFModelo5565_Totais.Descincond_ISSQN = (decimal)dt.Rows[0]["Descincond_ISSQN"];
                nFModelo5565_Totais.Desccond_ISSQN = (decimal)dt.Rows[0]["Desccond_ISSQN"];
                nFModelo5565_Totais.Issret_ISSQN = (decimal)dt.Rows[0]["Issret_ISSQN"];
                nFModelo5565_Totais.Regtrib_ISSQN = dt.Rows[0]["Regtrib_ISSQN"].ToString();
                nFModelo5565_Totais.PIS_Retencao = (decimal)dt.Rows[0]["PIS_Retencao"];
                nFModelo5565_Totais.COFINS_Retencao = (decimal)dt.Rows[0]["COFINS_Retencao"];
                nFModelo5565_Totais.CSLL_Retencao = (decimal)dt.Rows[0]["CSLL_Retencao"];
                nFModelo5565_Totais.Base_IRRF_Retencao = (decimal)dt.Rows[0]["Base_IRRF_Retencao"];
                nFModelo5565_Totais.IRRF_Retencao = (decimal)dt.Rows[0]["IRRF_Retencao"];
                nFModelo5565_Totais.Base_INSS_Retencao = (decimal)dt.Rows[0]["Base_INSS_Retencao"];
                nFModelo5565_Totais.INSS_Retencao = (decimal)dt.Rows[0]["INSS_Retencao"];
                nFModelo5565_Totais.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                nFModelo5565_Totais.Valor_FCP_ST = (decimal)dt.Rows[0]["Valor_FCP_ST"];
                nFModelo5565_Totais.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                nFModelo5565_Totais.Valor_IPI_Devolvido = (decimal)dt.Rows[0]["Valor_IPI_Devolvido"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Reten = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Reten"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono_Reten = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Reten"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Retido = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Retido"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono_Retido = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Retido"];
                nFModelo5565_Totais.CadastroID = (int)dt.Rows[0]["CadastroID"];
                nFModelo5565_Totais.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return nFModelo5565_Totais;
            }
            else
                return null;
        }

        /// <summary>
        /// Same mapping as SelectByID, but keyed on GUID. Delete and Update call it to fetch the
        /// row before changing it, so changing its columns or mapping also changes their audit text
        /// and the Total_NF that Update preserves.
        /// </summary>
        public NFModelo5565_TotaisDados SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            var sql = String.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, 
				Total_Prod_Serv, Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, 
				TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, 
				Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, 
				Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, 
				Base_IRRF_Retencao, IRRF_Retencao, Base_INSS_Retencao, INSS_Retencao, Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, 
				Valor_IPI_Devolvido, Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, 
				Valor_Tributado_BC_Mono_Reten, Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Totais WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                NFModelo5565_TotaisDados nFModelo5565_Totais = new NFModelo5565_TotaisDados()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    BaseCalculo_ICMS = (decimal)dt.Rows[0]["BaseCalculo_ICMS"],
                    Valor_ICMS = (decimal)dt.Rows[0]["Valor_ICMS"],
                    ICMS_Deson = (decimal)dt.Rows[0]["ICMS_Deson"],
                    BaseCalculo_ICMSST = (decimal)dt.Rows[0]["BaseCalculo_ICMSST"],
                    Valor_ICMSST = (decimal)dt.Rows[0]["Valor_ICMSST"],
                    Total_Prod_Serv = (decimal)dt.Rows[0]["Total_Prod_Serv"],
                    Frete = (decimal)dt.Rows[0]["Frete"],
                    Seguro = (decimal)dt.Rows[0]["Seguro"],
                    Desconto = (decimal)dt.Rows[0]["Desconto"],
                    II = (decimal)dt.Rows[0]["II"],
                    IPI = (decimal)dt.Rows[0]["IPI"],
                    PIS = (decimal)dt.Rows[0]["PIS"],
                    COFINS = (decimal)dt.Rows[0]["COFINS"],
                    OUTRO = (decimal)dt.Rows[0]["OUTRO"],
                    Total_NF = (decimal)dt.Rows[0]["Total_NF"],
                    TotTrib = (decimal)dt.Rows[0]["TotTrib"],
                    TOT_Valor_ICMS_FCP_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_FCP_UF_Destino"],
                    TOT_Valor_ICMS_UF_Destino = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Destino"],
                    TOT_Valor_ICMS_UF_Remetente = (decimal)dt.Rows[0]["TOT_Valor_ICMS_UF_Remetente"],
                    Total_Servico = (decimal)dt.Rows[0]["Total_Servico"],
                    Base_Calculo_ISSQN = (decimal)dt.Rows[0]["Base_Calculo_ISSQN"],
                    Valor_ISSQN = (decimal)dt.Rows[0]["Valor_ISSQN"],
                    PIS_ISSQN = (decimal)dt.Rows[0]["PIS_ISSQN"]
                    ,
                    COFINS_ISSQN = (decimal)dt.Rows[0]["COFINS_ISSQN"]
                };
                nFModelo5565_Totais.Data_Prestacao_ISSQN = dt.Rows[0]["Data_Prestacao_ISSQN"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["Data_Prestacao_ISSQN"];
                nFModelo5565_Totais.Deducao_ISSQN = (decimal)dt.Rows[0]["Deducao_ISSQN"];
                nFModelo5565_Totais.Outro_ISSQN = (decimal)dt.Rows[0]["Outro_ISSQN"];
                nFModelo5565_Totais.Descincond_ISSQN = (decimal)dt.Rows[0]["Descincond_ISSQN"];
                nFModelo5565_Totais.Desccond_ISSQN = (decimal)dt.Rows[0]["Desccond_ISSQN"];
                nFModelo5565_Totais.Issret_ISSQN = (decimal)dt.Rows[0]["Issret_ISSQN"];
                nFModelo5565_Totais.Regtrib_ISSQN = dt.Rows[0]["Regtrib_ISSQN"].ToString();
                nFModelo5565_Totais.PIS_Retencao = (decimal)dt.Rows[0]["PIS_Retencao"];
                nFModelo5565_Totais.COFINS_Retencao = (decimal)dt.Rows[0]["COFINS_Retencao"];
                nFModelo5565_Totais.CSLL_Retencao = (decimal)dt.Rows[0]["CSLL_Retencao"];
                nFModelo5565_Totais.Base_IRRF_Retencao = (decimal)dt.Rows[0]["Base_IRRF_Retencao"];
                nFModelo5565_Totais.IRRF_Retencao = (decimal)dt.Rows[0]["IRRF_Retencao"];
                nFModelo5565_Totais.Base_INSS_Retencao = (decimal)dt.Rows[0]["Base_INSS_Retencao"];
                nFModelo5565_Totais.INSS_Retencao = (decimal)dt.Rows[0]["INSS_Retencao"];
                nFModelo5565_Totais.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                nFModelo5565_Totais.Valor_FCP_ST = (decimal)dt.Rows[0]["Valor_FCP_ST"];
                nFModelo5565_Totais.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                nFModelo5565_Totais.Valor_IPI_Devolvido = (decimal)dt.Rows[0]["Valor_IPI_Devolvido"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Reten = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Reten"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono_Reten = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Reten"];
                nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Retido = (decimal)dt.Rows[0]["Qtd_Tributada_BC_Mono_Retido"];
                nFModelo5565_Totais.Valor_Tributado_BC_Mono_Retido = (decimal)dt.Rows[0]["Valor_Tributado_BC_Mono_Retido"];
                nFModelo5565_Totais.CadastroID = (int)dt.Rows[0]["CadastroID"];
                nFModelo5565_Totais.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return nFModelo5565_Totais;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns every row whose XYZ column equals the given value, mapped like the other reads.
        /// The value goes in as an object, so SqlClient infers the parameter's SQL type from its
        /// runtime type. Unlike SelectDataToDatatable, no matching row gives null rather than an
        /// empty list, so callers must check for null.
        /// </summary>
        public List<NFModelo5565_TotaisDados> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            var sql = String.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, BaseCalculo_ICMS, Valor_ICMS, ICMS_Deson, BaseCalculo_ICMSST, Valor_ICMSST, 
				Total_Prod_Serv, Frete, Seguro, Desconto, II, IPI, PIS, COFINS, OUTRO, Total_NF, TotTrib, 
				TOT_Valor_ICMS_FCP_UF_Destino, TOT_Valor_ICMS_UF_Destino, TOT_Valor_ICMS_UF_Remetente, Total_Servico, 
				Base_Calculo_ISSQN, Valor_ISSQN, PIS_ISSQN, COFINS_ISSQN, Data_Prestacao_ISSQN, Deducao_ISSQN, Outro_ISSQN, 
				Descincond_ISSQN, Desccond_ISSQN, Issret_ISSQN, Regtrib_ISSQN, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, 
				Base_IRRF_Retencao, IRRF_Retencao, Base_INSS_Retencao, INSS_Retencao, Valor_FCP, Valor_FCP_ST, Valor_FCP_Ret, 
				Valor_IPI_Devolvido, Qtd_Tributada_BC_Mono, Valor_Tributado_BC_Mono, Qtd_Tributada_BC_Mono_Reten, 
				Valor_Tributado_BC_Mono_Reten, Qtd_Tributada_BC_Mono_Retido, Valor_Tributado_BC_Mono_Retido, CadastroID, DataCadastro
				FROM NFModelo5565_Totais WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                List<NFModelo5565_TotaisDados> lista = new List<NFModelo5565_TotaisDados>();
                foreach (DataRow rw in dt.Rows)
                {
                    NFModelo5565_TotaisDados nFModelo5565_Totais = new NFModelo5565_TotaisDados();
                    nFModelo5565_Totais.ID = long.Parse(rw["ID"].ToString());
                    nFModelo5565_Totais.GUID = (Guid)rw["GUID"];
                    nFModelo5565_Totais.NotaFiscalID = (long)rw["NotaFiscalID"];
                    nFModelo5565_Totais.BaseCalculo_ICMS = (decimal)rw["BaseCalculo_ICMS"];
                    nFModelo5565_Totais.Valor_ICMS = (decimal)rw["Valor_ICMS"];
                    nFModelo5565_Totais.ICMS_Deson = (decimal)rw["ICMS_Deson"];
                    nFModelo5565_Totais.BaseCalculo_ICMSST = (decimal)rw["BaseCalculo_ICMSST"];
                    nFModelo5565_Totais.Valor_ICMSST = (decimal)rw["Valor_ICMSST"];
                    nFModelo5565_Totais.Total_Prod_Serv = (decimal)rw["Total_Prod_Serv"];
                    nFModelo5565_Totais.Frete = (decimal)rw["Frete"];
                    nFModelo5565_Totais.Seguro = (decimal)rw["Seguro"];
                    nFModelo5565_Totais.Desconto = (decimal)rw["Desconto"];
                    nFModelo5565_Totais.II = (decimal)rw["II"];
                    nFModelo5565_Totais.IPI = (decimal)rw["IPI"];
                    nFModelo5565_Totais.PIS = (decimal)rw["PIS"];
                    nFModelo5565_Totais.COFINS = (decimal)rw["COFINS"];
                    nFModelo5565_Totais.OUTRO = (decimal)rw["OUTRO"];
                    nFModelo5565_Totais.Total_NF = (decimal)rw["Total_NF"];
                    nFModelo5565_Totais.TotTrib = (decimal)rw["TotTrib"];
                    nFModelo5565_Totais.TOT_Valor_ICMS_FCP_UF_Destino = (decimal)rw["TOT_Valor_ICMS_FCP_UF_Destino"];
                    nFModelo5565_Totais.TOT_Valor_ICMS_UF_Destino = (decimal)rw["TOT_Valor_ICMS_UF_Destino"];
                    nFModelo5565_Totais.TOT_Valor_ICMS_UF_Remetente = (decimal)rw["TOT_Valor_ICMS_UF_Remetente"];
                    nFModelo5565_Totais.Total_Servico = (decimal)rw["Total_Servico"];
                    nFModelo5565_Totais.Base_Calculo_ISSQN = (decimal)rw["Base_Calculo_ISSQN"];
                    nFModelo5565_Totais.Valor_ISSQN = (decimal)rw["Valor_ISSQN"];
                    nFModelo5565_Totais.PIS_ISSQN = (decimal)rw["PIS_ISSQN"];
                    nFModelo5565_Totais.COFINS_ISSQN = (decimal)rw["COFINS_ISSQN"];
                    nFModelo5565_Totais.Data_Prestacao_ISSQN = rw["Data_Prestacao_ISSQN"].ToString() == "" ? (DateTime?)null : (DateTime?)rw["Data_Prestacao_ISSQN"];
                    nFModelo5565_Totais.Deducao_ISSQN = (decimal)rw["Deducao_ISSQN"];
                    nFModelo5565_Totais.Outro_ISSQN = (decimal)rw["Outro_ISSQN"];
                    nFModelo5565_Totais.Descincond_ISSQN = (decimal)rw["Descincond_ISSQN"];
                    nFModelo5565_Totais.Desccond_ISSQN = (decimal)rw["Desccond_ISSQN"];
                    nFModelo5565_Totais.Issret_ISSQN = (decimal)rw["Issret_ISSQN"];
                    nFModelo5565_Totais.Regtrib_ISSQN = rw["Regtrib_ISSQN"].ToString();
                    nFModelo5565_Totais.PIS_Retencao = (decimal)rw["PIS_Retencao"];
                    nFModelo5565_Totais.COFINS_Retencao = (decimal)rw["COFINS_Retencao"];
                    nFModelo5565_Totais.CSLL_Retencao = (decimal)rw["CSLL_Retencao"];
                    nFModelo5565_Totais.Base_IRRF_Retencao = (decimal)rw["Base_IRRF_Retencao"];
                    nFModelo5565_Totais.IRRF_Retencao = (decimal)rw["IRRF_Retencao"];
                    nFModelo5565_Totais.Base_INSS_Retencao = (decimal)rw["Base_INSS_Retencao"];
                    nFModelo5565_Totais.INSS_Retencao = (decimal)rw["INSS_Retencao"];
                    nFModelo5565_Totais.Valor_FCP = (decimal)rw["Valor_FCP"];
                    nFModelo5565_Totais.Valor_FCP_ST = (decimal)rw["Valor_FCP_ST"];
                    nFModelo5565_Totais.Valor_FCP_Ret = (decimal)rw["Valor_FCP_Ret"];
                    nFModelo5565_Totais.Valor_IPI_Devolvido = (decimal)rw["Valor_IPI_Devolvido"];
                    nFModelo5565_Totais.Qtd_Tributada_BC_Mono = (decimal)rw["Qtd_Tributada_BC_Mono"];
                    nFModelo5565_Totais.Valor_Tributado_BC_Mono = (decimal)rw["Valor_Tributado_BC_Mono"];
                    nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Reten = (decimal)rw["Qtd_Tributada_BC_Mono_Reten"];
                    nFModelo5565_Totais.Valor_Tributado_BC_Mono_Reten = (decimal)rw["Valor_Tributado_BC_Mono_Reten"];
                    nFModelo5565_Totais.Qtd_Tributada_BC_Mono_Retido = (decimal)rw["Qtd_Tributada_BC_Mono_Retido"];
                    nFModelo5565_Totais.Valor_Tributado_BC_Mono_Retido = (decimal)rw["Valor_Tributado_BC_Mono_Retido"];
                    nFModelo5565_Totais.CadastroID = (int)rw["CadastroID"];
                    nFModelo5565_Totais.DataCadastro = (DateTime)rw["DataCadastro"];
                    lista.Add(nFModelo5565_Totais);
                }
                return lista;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds the delete message from strItem, the quoted value, and the word excluído. Delete
        /// passes the stored Total_NF as text, giving for example NFModelo5565_Totais '150.50'
        /// excluído.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' excluído.");
            return sLog.ToString();
        }

        /// <summary>
        /// Builds the insert message in the same shape with the word inserido. Insert passes the
        /// caller's Total_NF before the row exists.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' inserido.");
            return sLog.ToString();
        }

        /// <summary>
        /// Compares the stored row (OLD) with the incoming object (NEW) field by field. It appends
        /// one line per difference, ending in a newline, in the form Field do nfmodelo5565_totais
        /// alterado de 'old' para 'new'. The checks also cover GUID, NotaFiscalID, CadastroID and
        /// DataCadastro, which the UPDATE never writes, so lines for those reflect the object
        /// passed in rather than a stored change.
        /// </summary>
        private string getLogUpdate(NFModelo5565_TotaisDados OLD, NFModelo5565_TotaisDados NEW)
        {
            var sLog = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
                sLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                sLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");

            // Decimal comparison is by value, so 10.0 and 10.00 count as equal and produce no
            // line. When a line is produced, each side is printed with its own scale and the
            // current culture, e.g. alterado de '10.00' para '12.5'.
            if (OLD.BaseCalculo_ICMS != NEW.BaseCalculo_ICMS)
                sLog.Append("BaseCalculo_ICMS do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo_ICMS + "' para '" + NEW.BaseCalculo_ICMS + "'.\n");

            if (OLD.Valor_ICMS != NEW.Valor_ICMS)
                sLog.Append("Valor_ICMS do " + strItem.ToLower() + " alterado de '" + OLD.Valor_ICMS + "' para '" + NEW.Valor_ICMS + "'.\n");

            if (OLD.ICMS_Deson != NEW.ICMS_Deson)
                sLog.Append("ICMS_Deson do " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Deson + "' para '" + NEW.ICMS_Deson + "'.\n");

            if (OLD.BaseCalculo_ICMSST != NEW.BaseCalculo_ICMSST)
                sLog.Append("BaseCalculo_ICMSST do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo_ICMSST + "' para '" + NEW.BaseCalculo_ICMSST + "'.\n");

            if (OLD.Valor_ICMSST != NEW.Valor_ICMSST)
                sLog.Append("Valor_ICMSST do " + strItem.ToLower() + " alterado de '" + OLD.Valor_ICMSST + "' para '" + NEW.Valor_ICMSST + "'.\n");

            if (OLD.Total_Prod_Serv != NEW.Total_Prod_Serv)
                sLog.Append("Total_Prod_Serv do " + strItem.ToLower() + " alterado de '" + OLD.Total_Prod_Serv + "' para '" + NEW.Total_Prod_Serv + "'.\n");

            if (OLD.Frete != NEW.Frete)
                sLog.Append("Frete do " + strItem.ToLower() + " alterado de '" + OLD.Frete + "' para '" + NEW.Frete + "'.\n");

            if (OLD.Seguro != NEW.Seguro)
                sLog.Append("Seguro do " + strItem.ToLower() + " alterado de '" + OLD.Seguro + "' para '" + NEW.Seguro + "'.\n");

            if (OLD.Desconto != NEW.Desconto)
                sLog.Append("Desconto do " + strItem.ToLower() + " alterado de '" + OLD.Desconto + "' para '" + NEW.Desconto + "'.\n");

            if (OLD.II != NEW.II)
                sLog.Append("II do " + strItem.ToLower() + " alterado de '" + OLD.II + "' para '" + NEW.II + "'.\n");

            if (OLD.IPI != NEW.IPI)
                sLog.Append("IPI do " + strItem.ToLower() + " alterado de '" + OLD.IPI + "' para '" + NEW.IPI + "'.\n");

            if (OLD.PIS != NEW.PIS)
                sLog.Append("PIS do " + strItem.ToLower() + " alterado de '" + OLD.PIS + "' para '" + NEW.PIS + "'.\n");

            if (OLD.COFINS != NEW.COFINS)
                sLog.Append("COFINS do " + strItem.ToLower() + " alterado de '" + OLD.COFINS + "' para '" + NEW.COFINS + "'.\n");

            if (OLD.OUTRO != NEW.OUTRO)
                sLog.Append("OUTRO do " + strItem.ToLower() + " alterado de '" + OLD.OUTRO + "' para '" + NEW.OUTRO + "'.\n");

            if (OLD.Total_NF != NEW.Total_NF)
                sLog.Append("Total_NF do " + strItem.ToLower() + " alterado de '" + OLD.Total_NF + "' para '" + NEW.Total_NF + "'.\n");

            if (OLD.TotTrib != NEW.TotTrib)
                sLog.Append("TotTrib do " + strItem.ToLower() + " alterado de '" + OLD.TotTrib + "' para '" + NEW.TotTrib + "'.\n");

            if (OLD.TOT_Valor_ICMS_FCP_UF_Destino != NEW.TOT_Valor_ICMS_FCP_UF_Destino)
                sLog.Append("TOT_Valor_ICMS_FCP_UF_Destino do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_FCP_UF_Destino + "' para '" + NEW.TOT_Valor_ICMS_FCP_UF_Destino + "'.\n");

            if (OLD.TOT_Valor_ICMS_UF_Destino != NEW.TOT_Valor_ICMS_UF_Destino)
                sLog.Append("TOT_Valor_ICMS_UF_Destino do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_UF_Destino + "' para '" + NEW.TOT_Valor_ICMS_UF_Destino + "'.\n");

            if (OLD.TOT_Valor_ICMS_UF_Remetente != NEW.TOT_Valor_ICMS_UF_Remetente)
                sLog.Append("TOT_Valor_ICMS_UF_Remetente do " + strItem.ToLower() + " alterado de '" + OLD.TOT_Valor_ICMS_UF_Remetente + "' para '" + NEW.TOT_Valor_ICMS_UF_Remetente + "'.\n");

            if (OLD.Total_Servico != NEW.Total_Servico)
                sLog.Append("Total_Servico do " + strItem.ToLower() + " alterado de '" + OLD.Total_Servico + "' para '" + NEW.Total_Servico + "'.\n");

            if (OLD.Base_Calculo_ISSQN != NEW.Base_Calculo_ISSQN)
                sLog.Append("Base_Calculo_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Base_Calculo_ISSQN + "' para '" + NEW.Base_Calculo_ISSQN + "'.\n");

            if (OLD.Valor_ISSQN != NEW.Valor_ISSQN)
                sLog.Append("Valor_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Valor_ISSQN + "' para '" + NEW.Valor_ISSQN + "'.\n");

            if (OLD.PIS_ISSQN != NEW.PIS_ISSQN)
                sLog.Append("PIS_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.PIS_ISSQN + "' para '" + NEW.PIS_ISSQN + "'.\n");

            if (OLD.COFINS_ISSQN != NEW.COFINS_ISSQN)
                sLog.Append("COFINS_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.COFINS_ISSQN + "' para '" + NEW.COFINS_ISSQN + "'.\n");

            // Nullable DateTime comparison treats null versus a date as a change. A null side
            // appears as empty quotes, because concatenating a null DateTime? yields an empty
            // string.
            if (OLD.Data_Prestacao_ISSQN != NEW.Data_Prestacao_ISSQN)
                sLog.Append("Data_Prestacao_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Data_Prestacao_ISSQN + "' para '" + NEW.Data_Prestacao_ISSQN + "'.\n");

            if (OLD.Deducao_ISSQN != NEW.Deducao_ISSQN)
                sLog.Append("Deducao_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Deducao_ISSQN + "' para '" + NEW.Deducao_ISSQN + "'.\n");

            if (OLD.Outro_ISSQN != NEW.Outro_ISSQN)
                sLog.Append("Outro_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Outro_ISSQN + "' para '" + NEW.Outro_ISSQN + "'.\n");

            if (OLD.Descincond_ISSQN != NEW.Descincond_ISSQN)
                sLog.Append("Descincond_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Descincond_ISSQN + "' para '" + NEW.Descincond_ISSQN + "'.\n");

            if (OLD.Desccond_ISSQN != NEW.Desccond_ISSQN)
                sLog.Append("Desccond_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Desccond_ISSQN + "' para '" + NEW.Desccond_ISSQN + "'.\n");

            if (OLD.Issret_ISSQN != NEW.Issret_ISSQN)
                sLog.Append("Issret_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Issret_ISSQN + "' para '" + NEW.Issret_ISSQN + "'.\n");

            // String comparison is ordinal and case-sensitive. A stored DBNull was read as an
            // empty string, so an incoming null counts as different from it and is logged.
            if (OLD.Regtrib_ISSQN != NEW.Regtrib_ISSQN)
                sLog.Append("Regtrib_ISSQN do " + strItem.ToLower() + " alterado de '" + OLD.Regtrib_ISSQN + "' para '" + NEW.Regtrib_ISSQN + "'.\n");

            if (OLD.PIS_Retencao != NEW.PIS_Retencao)
                sLog.Append("PIS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.PIS_Retencao + "' para '" + NEW.PIS_Retencao + "'.\n");

            if (OLD.COFINS_Retencao != NEW.COFINS_Retencao)
                sLog.Append("COFINS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.COFINS_Retencao + "' para '" + NEW.COFINS_Retencao + "'.\n");

            if (OLD.CSLL_Retencao != NEW.CSLL_Retencao)
                sLog.Append("CSLL_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.CSLL_Retencao + "' para '" + NEW.CSLL_Retencao + "'.\n");

            if (OLD.Base_IRRF_Retencao != NEW.Base_IRRF_Retencao)
                sLog.Append("Base_IRRF_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.Base_IRRF_Retencao + "' para '" + NEW.Base_IRRF_Retencao + "'.\n");

            if (OLD.IRRF_Retencao != NEW.IRRF_Retencao)
                sLog.Append("IRRF_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.IRRF_Retencao + "' para '" + NEW.IRRF_Retencao + "'.\n");

            if (OLD.Base_INSS_Retencao != NEW.Base_INSS_Retencao)
                sLog.Append("Base_INSS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.Base_INSS_Retencao + "' para '" + NEW.Base_INSS_Retencao + "'.\n");

            if (OLD.INSS_Retencao != NEW.INSS_Retencao)
                sLog.Append("INSS_Retencao do " + strItem.ToLower() + " alterado de '" + OLD.INSS_Retencao + "' para '" + NEW.INSS_Retencao + "'.\n");

            if (OLD.Valor_FCP != NEW.Valor_FCP)
                sLog.Append("Valor_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP + "' para '" + NEW.Valor_FCP + "'.\n");

            if (OLD.Valor_FCP_ST != NEW.Valor_FCP_ST)
                sLog.Append("Valor_FCP_ST do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_ST + "' para '" + NEW.Valor_FCP_ST + "'.\n");

            if (OLD.Valor_FCP_Ret != NEW.Valor_FCP_Ret)
                sLog.Append("Valor_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_Ret + "' para '" + NEW.Valor_FCP_Ret + "'.\n");

            if (OLD.Valor_IPI_Devolvido != NEW.Valor_IPI_Devolvido)
                sLog.Append("Valor_IPI_Devolvido do " + strItem.ToLower() + " alterado de '" + OLD.Valor_IPI_Devolvido + "' para '" + NEW.Valor_IPI_Devolvido + "'.\n");

            if (OLD.Qtd_Tributada_BC_Mono != NEW.Qtd_Tributada_BC_Mono)
                sLog.Append("Qtd_Tributada_BC_Mono do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono + "' para '" + NEW.Qtd_Tributada_BC_Mono + "'.\n");

            if (OLD.Valor_Tributado_BC_Mono != NEW.Valor_Tributado_BC_Mono)
                sLog.Append("Valor_Tributado_BC_Mono do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono + "' para '" + NEW.Valor_Tributado_BC_Mono + "'.\n");

            if (OLD.Qtd_Tributada_BC_Mono_Reten != NEW.Qtd_Tributada_BC_Mono_Reten)
                sLog.Append("Qtd_Tributada_BC_Mono_Reten do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono_Reten + "' para '" + NEW.Qtd_Tributada_BC_Mono_Reten + "'.\n");

            if (OLD.Valor_Tributado_BC_Mono_Reten != NEW.Valor_Tributado_BC_Mono_Reten)
                sLog.Append("Valor_Tributado_BC_Mono_Reten do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono_Reten + "' para '" + NEW.Valor_Tributado_BC_Mono_Reten + "'.\n");

            if (OLD.Qtd_Tributada_BC_Mono_Retido != NEW.Qtd_Tributada_BC_Mono_Retido)
                sLog.Append("Qtd_Tributada_BC_Mono_Retido do " + strItem.ToLower() + " alterado de '" + OLD.Qtd_Tributada_BC_Mono_Retido + "' para '" + NEW.Qtd_Tributada_BC_Mono_Retido + "'.\n");

            if (OLD.Valor_Tributado_BC_Mono_Retido != NEW.Valor_Tributado_BC_Mono_Retido)
                sLog.Append("Valor_Tributado_BC_Mono_Retido do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Tributado_BC_Mono_Retido + "' para '" + NEW.Valor_Tributado_BC_Mono_Retido + "'.\n");

            if (OLD.CadastroID != NEW.CadastroID)
                sLog.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n");

            if (OLD.DataCadastro != NEW.DataCadastro)
                sLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n");

            // The header is added at position 0 only when at least one line was appended, so an
            // unchanged object yields an empty string. The header shows the new Total_NF, e.g.
            // NFModelo5565_Totais '200.00' alterado: followed by the field lines.
            if (sLog.ToString() != "")
                sLog.Insert(0, strItem + " '" + NEW.Total_NF + "' alterado:\n");

            return sLog.ToString();
        }
    }
}
