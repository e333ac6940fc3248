/*
 * Reads and writes rows of the NFModelo5565_Itens_ICMS_InterEstaduais table in SQL Server through
 * one Connection per instance. Each row maps to the same-named data class from the AcessoDados
 * namespace. Every public method first needs the UsuarioBO given to the constructor: without it,
 * writes return a failed ErrorComando and reads return null. Delete and Update look the row up by
 * GUID before changing it. Insert, Update and Delete each add an audit entry through Logs once the
 * database reports success, using text built by the private getLog helpers. SelectDataToDatatable
 * serves paged, sorted and filtered grid requests, limited to the user's company.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using System.Text;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Itens_ICMS_InterEstaduais
    {
        #region Construtor
        /// <summary>
        /// Each instance owns one Connection. Every method writes its SQL text and parameters into
        /// the same _cn.ComandoSQL object, so calls that overlap on one instance would share that
        /// command.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for the queries and the log entries. When it is null,
        /// every public method returns early without touching the database.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;

        //Coloca o valor devolvido no comando Insert no você pode acessar o valor com _ID
        private long _id;
        /// <summary>
        /// Holds the ID returned by the last Insert on this instance. Insert resets it to 0 when it
        /// starts and sets it only when the insert returns a row.
        /// </summary>
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }

        //Esse nome está em cada Log, troque ele aqui se quiser mudar para todos os Logs
        private const string strItem = "NFModelo5565_Itens_ICMS_InterEstaduais";

        /// <summary>
        /// The user is optional in the signature, but without it no method reaches the database, so
        /// callers that need data must pass one.
        /// </summary>
        public NFModelo5565_Itens_ICMS_InterEstaduais(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        #endregion

        #region METODOS MYSQL HELPER

        #region DELETAR
        /// <summary>
        /// Deletar
        /// </summary>
        /// <param name="GUID">Unico de consulta do registro</param>
        public ErrorComando Delete(Guid GUID)
        {
            //Deletar
            if (_userBO != null)
            {
                //Realiza um select antes para efetuar Log
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classePesquisa = SelectByGUID(GUID);

                // The GUID lookup above runs first, on the same shared command, before the DELETE
                // text is assigned. The text comes out as "NFModelo5565_Itens_ICMS_InterEstaduais
                // 'ICMS_InterEstaduais' excluído." and names no values of the row.
                string Log = getLogDelete("ICMS_InterEstaduais");
                // The row is matched by GUID. With the parameter on the left, the comparison
                // selects the same rows as GUID = @GUID.
                string cmd = String.Format(@"DELETE FROM NFModelo5565_Itens_ICMS_InterEstaduais WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando(false) reports LinhasAfetadas. When it is 0, because no row has
                // that GUID, no log is written, but the result is still returned.
                ErrorComando er = _cn.ExecutaComando(false);

                //Log de Deletar
                if (er.LinhasAfetadas > 0)
                {
                    // Logging runs only after the delete removed something, and any exception from
                    // it is swallowed, so the returned ErrorComando reflects the delete alone.
                    // IDTabela comes from the row read before deletion, because the row no longer
                    // exists at this point.
                    try
                    {
                        Logs logbo = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs log = new AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classePesquisa.ID;
                        log.Tabela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Tela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Log = Log;
                        log.IP = _userBO.IP;
                        logbo.Insert(log);
                    }
                    catch { }
                }
                return er;
            }
            else
            {
                // LinhasAfetadas of -1 lets callers tell a missing user apart from a delete that
                // matched zero rows.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."};
            }
        }
        #endregion

        #region INSERIR
        /// <summary>
        /// Inserir
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classe)
        {
            if (_userBO != null)
            {
                // Gives "NFModelo5565_Itens_ICMS_InterEstaduais 'ICMS_InterEstaduais' inserido."
                // and is built before the insert, so it does not depend on the new ID.
                string Log = getLogInsert("ICMS_InterEstaduais");
                // The INSERT is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT along with the table
                // name and its ID column, and the text it returns is what runs. OUTPUT
                // INSERTED.ID, INSERTED.GUID makes the statement return the new key and the GUID
                // the database filled in, since GUID is not in the column list. That returned row
                // is why it runs through ExecutaSelect and not ExecutaComando.
                string cmd = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Itens_ICMS_InterEstaduais", "ID", String.Format(@"
					INSERT INTO NFModelo5565_Itens_ICMS_InterEstaduais 
					(NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, ValorICMSUFDestino, 
					ValorICMSUFRemetente, PercICMSFCPUFDestino, ValorICMSFCPUFDestino, AliquotaInterEnvolvidas, 
					PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @Tipo, @BaseCalculoICMSUFDestino, @AliquotaICMSUFDestino, @ValorICMSUFDestino, 
					@ValorICMSUFRemetente, @PercICMSFCPUFDestino, @ValorICMSFCPUFDestino, @AliquotaInterEnvolvidas, 
					@PercProvICMSInterEstadual, @Base_Calculo_FCP_UF_Destino, @CadastroID)"));
                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoICMSUFDestino", classe.BaseCalculoICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMSUFDestino", classe.AliquotaICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSUFDestino", classe.ValorICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSUFRemetente", classe.ValorICMSUFRemetente)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercICMSFCPUFDestino", classe.PercICMSFCPUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSFCPUFDestino", classe.ValorICMSFCPUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaInterEnvolvidas", classe.AliquotaInterEnvolvidas)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercProvICMSInterEstadual", classe.PercProvICMSInterEstadual)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_FCP_UF_Destino", classe.Base_Calculo_FCP_UF_Destino));
                // CadastroID is taken from the logged-in user, not from the item, so whatever
                // classe.CadastroID holds is not sent.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                // Reset before running, so a failed insert leaves _ID at 0 and not the ID from an
                // earlier call.
                _id = 0;
                ErrorComando er = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref er);

                // The new ID and GUID are copied back into the caller's object, so that same
                // instance can then be given to Update or Delete, which find rows by GUID.
                if (er.Success && dt != null && dt.Rows.Count > 0)
                {
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    //Log de Inserir
                    try
                    {
                        // As in Delete, any logging error is swallowed, and the entry is written
                        // only when the insert returned a row.
                        Logs logbo = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs log = new AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ID;
                        log.Tabela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Tela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Log = Log;
                        log.IP = _userBO.IP;
                        logbo.Insert(log);
                    }
                    catch { }
                }
                // On failure er carries the error, _id stays 0, and classe keeps the ID and GUID
                // it had before.
                return er;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }
        #endregion

        #region UPDATE
        /// <summary>
        /// Update
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classe)
        {
            if (_userBO != null)
            {
                //Realiza um select antes para efetuar Log
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classePesquisa = SelectByGUID(classe.GUID);

                // When no row has classe.GUID, the log text is empty. The UPDATE still runs,
                // affects no rows, and so writes no log either.
                string Log = classePesquisa != null ? getLogUpdate(classePesquisa, classe) : "";
                // Only the tax bases, rates and amounts are written. NFItenID, NotaFiscalID, Tipo,
                // CadastroID and DataCadastro keep their stored values whatever classe holds, and
                // the row is chosen by GUID, not by ID.
                string cmd = String.Format(@"
					UPDATE NFModelo5565_Itens_ICMS_InterEstaduais SET 
					BaseCalculoICMSUFDestino = @BaseCalculoICMSUFDestino, 
					AliquotaICMSUFDestino = @AliquotaICMSUFDestino, 
					ValorICMSUFDestino = @ValorICMSUFDestino, 
					ValorICMSUFRemetente = @ValorICMSUFRemetente, 
					PercICMSFCPUFDestino = @PercICMSFCPUFDestino, 
					ValorICMSFCPUFDestino = @ValorICMSFCPUFDestino, 
					AliquotaInterEnvolvidas = @AliquotaInterEnvolvidas, 
					PercProvICMSInterEstadual = @PercProvICMSInterEstadual, 
					Base_Calculo_FCP_UF_Destino = @Base_Calculo_FCP_UF_Destino
					WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID)); 
 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoICMSUFDestino", classe.BaseCalculoICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMSUFDestino", classe.AliquotaICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSUFDestino", classe.ValorICMSUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSUFRemetente", classe.ValorICMSUFRemetente)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercICMSFCPUFDestino", classe.PercICMSFCPUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSFCPUFDestino", classe.ValorICMSFCPUFDestino)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaInterEnvolvidas", classe.AliquotaInterEnvolvidas)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercProvICMSInterEstadual", classe.PercProvICMSInterEstadual)); 
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_Calculo_FCP_UF_Destino", classe.Base_Calculo_FCP_UF_Destino));
                // Success for logging is judged by LinhasAfetadas alone. An update that sends
                // identical values still matches the row and is logged, with an empty text because
                // getLogUpdate found no difference.
                ErrorComando er = _cn.ExecutaComando(false);
                //Log de Update
                if (er.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logbo = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs log = new AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the row read before the update, found by GUID, not
                        // from classe.ID.
                        log.IDTabela = classePesquisa.ID;
                        log.Tabela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Tela = "NFModelo5565_Itens_ICMS_InterEstaduais";
                        log.Log = Log;
                        log.IP = _userBO.IP;
                        logbo.Insert(log);
                    }
                    catch { }
                }
                return er;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."};
            }
        }
        #endregion

        #region SELECT DATATABLE
        /// <summary>
        /// Returns null without a user. Otherwise it returns one page as a list, empty when nothing
        /// matches, and writes the total and filtered counts back into datatable only when at least
        /// one row comes back.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }
            var listReturn = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais>();
            StringBuilder sql = new StringBuilder();
            
            string ativo = "";
            // The Ativo column's search text is split on commas, trimmed, and only entries that
            // parse as int are kept. For example, " 1, x,0" becomes "1,0" and then the clause "
            // AND Ativo in (1,0)".
            if (datatable.columns.Find(x => x.data == "Ativo") != null) {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
            }
            // Only integers reach this SQL text. An empty filter, or one with no valid entries,
            // adds no clause.
            ativo = string.IsNullOrEmpty(ativo) ? "" : " AND Ativo in (" + ativo + ")";

            //Criando a Query dinamicamente para muitos Filtros por Empresa
            string queryWhere = @"       FROM NFModelo5565_Itens_ICMS_InterEstaduais WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + ativo + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

            // A recordsTotal of 0 means the caller has no total yet, so a COUNT_BIG over the same
            // filters fills @QuantidadeTotal. Otherwise the caller's number is written into the
            // query as a literal and no count runs. Example: a first request counts 120 rows, and
            // later pages sent with recordsTotal 120 select 120 directly.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(queryWhere + "); ");
            }
            // COUNT_BIG(1) OVER() is computed before OFFSET/FETCH trims the rows, so each row of
            // the page carries the number of filtered rows, not the page size. With 120 matches
            // and a page of 10, each of the 10 rows reports 120.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, ValorICMSUFDestino, ValorICMSUFRemetente, PercICMSFCPUFDestino, ValorICMSFCPUFDestino, AliquotaInterEnvolvidas, PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino, CadastroID, DataCadastro
                {queryWhere}");

            //Ordem
            if (datatable.order.Count > 0)
            {
                // Only the first sort entry is used. Its column index picks the grid column whose
                // data name becomes the ORDER BY target.
                SyriVia.BusinessObject.Order order = datatable.order[0];
                SyriVia.BusinessObject.Column column = datatable.columns[order.column];
                string coluna = column.data;
                // A GUID sort is done on ID instead. Any name that is null or not made only of
                // letters, digits and underscores (and not starting with a digit) falls back to
                // ordinal 1, the first selected column.
                if (column.data == "GUID") coluna = "ID";
                if (coluna == null || !Regex.IsMatch(coluna, "^[A-Za-z_][A-Za-z0-9_]*$")) coluna = "1";
                // Any direction other than DESC, in any letter case, becomes ASC.
                string direcao = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                sql.AppendLine($"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // With no sort request the page is ordered by ordinal 1 descending, because
                // OFFSET/FETCH in SQL Server needs an ORDER BY.
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // start and length come straight from the grid request and become the OFFSET row count
            // and the FETCH count.
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "");
            // When the ID column has no search value, an empty string is bound instead of NULL.
            // The @ID IS NULL branch is then false, and ID LIKE '%%' matches every non-null ID, so
            // the ID filter has no effect.
            _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID")?.search?.value != null ? datatable.columns.Find(x => x.data == "ID").search.value.Trim() : "");
            ErrorComando er = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref er);
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                // Each column is cast straight to its CLR type. ID goes through long.Parse of its
                // text, and Tipo through ToString, so a DBNull Tipo becomes an empty string.
                foreach (DataRow row in dt.Rows)
                {
                    {
                        var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais();
						obj.ID = long.Parse(row["ID"].ToString());
						obj.GUID = (Guid)row["GUID"];
						obj.NFItenID = (long)row["NFItenID"];
						obj.NotaFiscalID = (long)row["NotaFiscalID"];
						obj.Tipo = row["Tipo"].ToString();
						obj.BaseCalculoICMSUFDestino = (decimal)row["BaseCalculoICMSUFDestino"];
						obj.AliquotaICMSUFDestino = (decimal)row["AliquotaICMSUFDestino"];
						obj.ValorICMSUFDestino = (decimal)row["ValorICMSUFDestino"];
						obj.ValorICMSUFRemetente = (decimal)row["ValorICMSUFRemetente"];
						obj.PercICMSFCPUFDestino = (decimal)row["PercICMSFCPUFDestino"];
						obj.ValorICMSFCPUFDestino = (decimal)row["ValorICMSFCPUFDestino"];
						obj.AliquotaInterEnvolvidas = (decimal)row["AliquotaInterEnvolvidas"];
						obj.PercProvICMSInterEstadual = (decimal)row["PercProvICMSInterEstadual"];
						obj.Base_Calculo_FCP_UF_Destino = (decimal)row["Base_Calculo_FCP_UF_Destino"];
						obj.CadastroID = (int)row["CadastroID"];
						obj.DataCadastro = (DateTime)row["DataCadastro"];
                        listReturn.Add(obj);
                    }
                }
                // Both counts are read from the first row, since every row carries the same two
                // values. Each cell is converted with GetValue and a default of 0L.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }
            return listReturn;
        }
        #endregion

        #region SELECT
        /// <summary>
        /// Returns the item with that ID, or null when there is no user, the query fails, or no row
        /// exists. The caller cannot tell a failed query from a missing row.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais SelectByID(long ID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, 
				ValorICMSUFDestino, ValorICMSUFRemetente, PercICMSFCPUFDestino, ValorICMSFCPUFDestino, 
				AliquotaInterEnvolvidas, PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS_InterEstaduais WITH (NOLOCK)
				WHERE ID = @ID");
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando er = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref er);
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                // Only the first row is read, and the mapping matches SelectDataToDatatable column
                // for column.
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais(){
					ID = long.Parse(dt.Rows[0]["ID"].ToString()), 
					GUID = (Guid)dt.Rows[0]["GUID"], 
					NFItenID = (long)dt.Rows[0]["NFItenID"], 
					NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"], 
					Tipo = dt.Rows[0]["Tipo"].ToString(), 
					BaseCalculoICMSUFDestino = (decimal)dt.Rows[0]["BaseCalculoICMSUFDestino"], 
					AliquotaICMSUFDestino = (decimal)dt.Rows[0]["AliquotaICMSUFDestino"], 
					ValorICMSUFDestino = (decimal)dt.Rows[0]["ValorICMSUFDestino"], 
					ValorICMSUFRemetente = (decimal)dt.Rows[0]["ValorICMSUFRemetente"], 
					PercICMSFCPUFDestino = (decimal)dt.Rows[0]["PercICMSFCPUFDestino"], 
					ValorICMSFCPUFDestino = (decimal)dt.Rows[0]["ValorICMSFCPUFDestino"], 
					AliquotaInterEnvolvidas = (decimal)dt.Rows[0]["AliquotaInterEnvolvidas"], 
					PercProvICMSInterEstadual = (decimal)dt.Rows[0]["PercProvICMSInterEstadual"], 
					Base_Calculo_FCP_UF_Destino = (decimal)dt.Rows[0]["Base_Calculo_FCP_UF_Destino"], 
					CadastroID = (int)dt.Rows[0]["CadastroID"], 
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"], 
				};
            }
            return null;
        }

		/// <summary>
		/// Same as SelectByID but keyed by GUID. Delete and Update call it to capture the row
		/// before changing it, so a null result there leaves Update with empty log text.
		/// </summary>
		public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, 
				ValorICMSUFDestino, ValorICMSUFRemetente, PercICMSFCPUFDestino, ValorICMSFCPUFDestino, 
				AliquotaInterEnvolvidas, PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS_InterEstaduais WITH (NOLOCK)
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando er = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref er);
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais(){
					ID = long.Parse(dt.Rows[0]["ID"].ToString()), 
					GUID = (Guid)dt.Rows[0]["GUID"], 
					NFItenID = (long)dt.Rows[0]["NFItenID"], 
					NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"], 
					Tipo = dt.Rows[0]["Tipo"].ToString(), 
					BaseCalculoICMSUFDestino = (decimal)dt.Rows[0]["BaseCalculoICMSUFDestino"], 
					AliquotaICMSUFDestino = (decimal)dt.Rows[0]["AliquotaICMSUFDestino"], 
					ValorICMSUFDestino = (decimal)dt.Rows[0]["ValorICMSUFDestino"], 
					ValorICMSUFRemetente = (decimal)dt.Rows[0]["ValorICMSUFRemetente"], 
					PercICMSFCPUFDestino = (decimal)dt.Rows[0]["PercICMSFCPUFDestino"], 
					ValorICMSFCPUFDestino = (decimal)dt.Rows[0]["ValorICMSFCPUFDestino"], 
					AliquotaInterEnvolvidas = (decimal)dt.Rows[0]["AliquotaInterEnvolvidas"], 
					PercProvICMSInterEstadual = (decimal)dt.Rows[0]["PercProvICMSInterEstadual"], 
					Base_Calculo_FCP_UF_Destino = (decimal)dt.Rows[0]["Base_Calculo_FCP_UF_Destino"], 
					CadastroID = (int)dt.Rows[0]["CadastroID"], 
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"], 
				};
            }
            return null;
        }

        /// <summary>
        /// Returns null, never an empty list, both when there is no user and when no row matches,
        /// so callers must check for null before iterating.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Tipo, BaseCalculoICMSUFDestino, AliquotaICMSUFDestino, 
				ValorICMSUFDestino, ValorICMSUFRemetente, PercICMSFCPUFDestino, ValorICMSFCPUFDestino, 
				AliquotaInterEnvolvidas, PercProvICMSInterEstadual, Base_Calculo_FCP_UF_Destino, CadastroID, DataCadastro
				FROM NFModelo5565_Itens_ICMS_InterEstaduais WITH (NOLOCK)
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando er = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref er);
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                // The list is created only after rows came back, with one object per row, mapped
                // as in SelectByID.
                var listDevolver = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais>();
                foreach (DataRow dr in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais();
					obj.ID = long.Parse(dr["ID"].ToString());
					obj.GUID = (Guid)dr["GUID"];
					obj.NFItenID = (long)dr["NFItenID"];
					obj.NotaFiscalID = (long)dr["NotaFiscalID"];
					obj.Tipo = dr["Tipo"].ToString();
					obj.BaseCalculoICMSUFDestino = (decimal)dr["BaseCalculoICMSUFDestino"];
					obj.AliquotaICMSUFDestino = (decimal)dr["AliquotaICMSUFDestino"];
					obj.ValorICMSUFDestino = (decimal)dr["ValorICMSUFDestino"];
					obj.ValorICMSUFRemetente = (decimal)dr["ValorICMSUFRemetente"];
					obj.PercICMSFCPUFDestino = (decimal)dr["PercICMSFCPUFDestino"];
					obj.ValorICMSFCPUFDestino = (decimal)dr["ValorICMSFCPUFDestino"];
					obj.AliquotaInterEnvolvidas = (decimal)dr["AliquotaInterEnvolvidas"];
					obj.PercProvICMSInterEstadual = (decimal)dr["PercProvICMSInterEstadual"];
					obj.Base_Calculo_FCP_UF_Destino = (decimal)dr["Base_Calculo_FCP_UF_Destino"];
					obj.CadastroID = (int)dr["CadastroID"];
					obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    listDevolver.Add(obj);
                }
                return listDevolver;
            }
            return null;
        }
		#endregion
		
        #endregion

        #region Métodos Log

        /// <summary>
        /// The Delete and Insert texts ignore the row's values and contain only strItem and the
        /// label passed in.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append(strItem + " '" + Nome + "' excluído.");
            return msg.ToString();
        }

        private string getLogInsert(string Nome)
        {
            StringBuilder msg = new StringBuilder();
            msg.Append(strItem + " '" + Nome + "' inserido.");
            return msg.ToString();
        }

        /// <summary>
        /// Adds one line for each field that differs between OLD, the stored row, and NEW, the
        /// submitted object. Example: if only ValorICMSUFDestino changes from 10 to 12, the result
        /// is the header followed by "ValorICMSUFDestino do nfmodelo5565_itens_icms_interestaduais
        /// alterado de '10' para '12'.".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais NEW)
        {
            StringBuilder msg = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                msg.Append(@"GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            if (OLD.NFItenID != NEW.NFItenID)
            {
                msg.Append(@"NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                msg.Append(@"NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            // Tipo is compared with string inequality, which is ordinal and case-sensitive, so a
            // change of letter case alone counts as a change.
            if (OLD.Tipo != NEW.Tipo)
            {
                msg.Append(@"Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }
            if (OLD.BaseCalculoICMSUFDestino != NEW.BaseCalculoICMSUFDestino)
            {
                msg.Append(@"BaseCalculoICMSUFDestino do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculoICMSUFDestino.ToString() + "' para '" + NEW.BaseCalculoICMSUFDestino.ToString() + "'.\n");
            }
            if (OLD.AliquotaICMSUFDestino != NEW.AliquotaICMSUFDestino)
            {
                msg.Append(@"AliquotaICMSUFDestino do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaICMSUFDestino.ToString() + "' para '" + NEW.AliquotaICMSUFDestino.ToString() + "'.\n");
            }
            if (OLD.ValorICMSUFDestino != NEW.ValorICMSUFDestino)
            {
                msg.Append(@"ValorICMSUFDestino do " + strItem.ToLower() + " alterado de '" + OLD.ValorICMSUFDestino.ToString() + "' para '" + NEW.ValorICMSUFDestino.ToString() + "'.\n");
            }
            if (OLD.ValorICMSUFRemetente != NEW.ValorICMSUFRemetente)
            {
                msg.Append(@"ValorICMSUFRemetente do " + strItem.ToLower() + " alterado de '" + OLD.ValorICMSUFRemetente.ToString() + "' para '" + NEW.ValorICMSUFRemetente.ToString() + "'.\n");
            }
            if (OLD.PercICMSFCPUFDestino != NEW.PercICMSFCPUFDestino)
            {
                msg.Append(@"PercICMSFCPUFDestino do " + strItem.ToLower() + " alterado de '" + OLD.PercICMSFCPUFDestino.ToString() + "' para '" + NEW.PercICMSFCPUFDestino.ToString() + "'.\n");
            }
            if (OLD.ValorICMSFCPUFDestino != NEW.ValorICMSFCPUFDestino)
            {
                msg.Append(@"ValorICMSFCPUFDestino do " + strItem.ToLower() + " alterado de '" + OLD.ValorICMSFCPUFDestino.ToString() + "' para '" + NEW.ValorICMSFCPUFDestino.ToString() + "'.\n");
            }
            if (OLD.AliquotaInterEnvolvidas != NEW.AliquotaInterEnvolvidas)
            {
                msg.Append(@"AliquotaInterEnvolvidas do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaInterEnvolvidas.ToString() + "' para '" + NEW.AliquotaInterEnvolvidas.ToString() + "'.\n");
            }
            if (OLD.PercProvICMSInterEstadual != NEW.PercProvICMSInterEstadual)
            {
                msg.Append(@"PercProvICMSInterEstadual do " + strItem.ToLower() + " alterado de '" + OLD.PercProvICMSInterEstadual.ToString() + "' para '" + NEW.PercProvICMSInterEstadual.ToString() + "'.\n");
            }
            if (OLD.Base_Calculo_FCP_UF_Destino != NEW.Base_Calculo_FCP_UF_Destino)
            {
                msg.Append(@"Base_Calculo_FCP_UF_Destino do " + strItem.ToLower() + " alterado de '" + OLD.Base_Calculo_FCP_UF_Destino.ToString() + "' para '" + NEW.Base_Calculo_FCP_UF_Destino.ToString() + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                msg.Append(@"CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            // DateTime equality compares ticks, so any tick difference counts as a change. The
            // text uses the current culture's default ToString format.
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                msg.Append(@"DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }
            // The header is placed at the front only when at least one field differed, so an
            // unchanged object yields an empty string.
            if (msg.ToString() != "")
            {
                msg.Insert(0, strItem + " 'ICMS_InterEstaduais' alterado:\n");
            }
            return msg.ToString();
        }
        #endregion

    }
}
