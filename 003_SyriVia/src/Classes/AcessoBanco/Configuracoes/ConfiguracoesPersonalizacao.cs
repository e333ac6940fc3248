/*
 * Reads and writes the per-company personalization settings (logo image data and paging options)
 * in the ConfiguracoesPersonalizacao table, filtering most queries by the EmpresaID of the
 * UsuarioBO given to the constructor. Each public method first refuses to run without that user,
 * then calls TableExists, then sets CommandText and parameters on the one shared Connection
 * command and executes it. Nested reads, such as Delete calling SelectByGUID, finish their own
 * command before the caller sets its own. Insert, Update and Delete build an audit text before
 * writing and store it through AcessoBanco.Logs after a successful write, ignoring any logging
 * failure.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    public class ConfiguracoesPersonalizacao
    {
        /// <summary>
        /// Holds the ID of the last row created by Insert on this instance. Only Insert writes it,
        /// and it reads 0 when that insert returned no row.
        /// </summary>
        public long _ConfiguracaoPersonalizacaoID { get { return _configuracaoPersonalizacaoID; } set { _configuracaoPersonalizacaoID = value; } }
        
        /// <summary>
        /// Resolves to "ConfiguracoesPersonalizacao", the same text as the table in the SQL. It is
        /// used for the OBJECT_ID check and as the table name in audit logs, so renaming the class
        /// changes both.
        /// </summary>
        private const string TableName = nameof(ConfiguracoesPersonalizacao);
        /// <summary>
        /// Screen label written to Logs.Tela and used as the lead text of every audit message.
        /// </summary>
        private string strItem = "Configurações de Personalização";
        /// <summary>
        /// One Connection per instance. Every query here reuses its ComandoSQL, so each method sets
        /// CommandText and adds parameters immediately before executing.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for scoping and auditing. When it is null, every
        /// public method returns an error or null without touching the database.
        /// </summary>
        private UsuarioBO _userBO = null;
        private long _configuracaoPersonalizacaoID;

        /// <summary>
        /// userBO may be omitted, but the instance is then only able to return the "UsuarioBO é
        /// NULL" errors and null results.
        /// </summary>
        public ConfiguracoesPersonalizacao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #region "Métodos padrões"

        /// <summary>
        /// Deletes the row with the given GUID, limited to the user's company. The returned
        /// ErrorComando comes straight from ExecutaComando unless the user is null or the table is
        /// missing.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            ErrorComando erro = new ErrorComando();

            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError(nameof(Delete));

                // Read before deleting because the audit log needs the row's numeric ID, which no
                // longer exists after the DELETE.
                Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao dadosForaBanco = (Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao)SelectByGUID(GUID);

                string log = getLogDelete();

                // The EmpresaID condition keeps a GUID from another company from matching, so such
                // a call affects 0 rows and writes no log.
                string sql = String.Format(@"DELETE FROM ConfiguracoesPersonalizacao WHERE @GUID = GUID AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                erro = _cn.ExecutaComando(false);

                // The audit entry is written only when at least one row was actually removed.
                if (erro.LinhasAfetadas > 0)
                {
                    // Any exception while building or inserting the log is caught here, so the
                    // caller still gets the successful delete result.
                    try
                    {
                        AcessoBanco.Logs logsd = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs objLogs = new Classes.AcessoDados.Logs();
                        
                        objLogs.EmpresaID = _userBO.EmpresaID.Value;
                        objLogs.CadastroID = _userBO.UserID.Value;
                        objLogs.IDTabela = dadosForaBanco.ConfiguracaoPersonalizacaoID;
                        objLogs.Tabela = TableName;
                        objLogs.Tela = strItem;
                        objLogs.Log = log;
                        objLogs.IP = _userBO.IP;
                        logsd.Insert(objLogs);
                    }
                    catch (Exception ex)
                    {
                        // Audit log failure is ignored - delete operation was successful
                    }
                }
            }
            else
            {
                // -1 with Success false is the shape this class uses for refused calls;
                // GetTableMissingError returns the same shape.
                erro.LinhasAfetadas = -1;
                erro.Success = false;
                erro.Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL.";
            }

            return erro;
        }

        /// <summary>
        /// Inserts a new row for the user's company and, on success, writes the generated ID and
        /// GUID back into the caller's object, which is why it is passed by ref.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao classe)
        {
            ErrorComando erro = new ErrorComando();

            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError(nameof(Insert));

                string log = getLogInsert();

                // The INSERT text, the table name and the ID column name are handed to
                // Utils.Get_InsertSQL_DBCCCHECKIDENT, and its result becomes the command. GUID and
                // DataCadastro are not supplied, so the database fills them and OUTPUT returns the
                // generated ID and GUID.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(TableName, nameof(Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao.ConfiguracaoPersonalizacaoID),
                    String.Format(@"
					INSERT INTO ConfiguracoesPersonalizacao
					(EmpresaID, Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho,
					Paginacao, PaginacaoResult, CadastroID)
					OUTPUT INSERTED.ConfiguracaoPersonalizacaoID, INSERTED.GUID
					VALUES
					(@EmpresaID, @Logo_Imagem, @Logo_ImagemNome, @Logo_ImagemExtencao, @Logo_ImagemTamanho,
					@Paginacao, @PaginacaoResult, @CadastroID)
					"));

                _cn.ComandoSQL.CommandText = sql;
                // EmpresaID and CadastroID come from the user, not from the passed object, so
                // values set on classe for those fields are ignored.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_Imagem", classe.Logo_Imagem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemNome", classe.Logo_ImagemNome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemExtencao", classe.Logo_ImagemExtencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemTamanho", classe.Logo_ImagemTamanho));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Paginacao", classe.Paginacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PaginacaoResult", classe.PaginacaoResult));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Cleared first so a failed insert leaves 0 instead of the previous insert's ID.
                _configuracaoPersonalizacaoID = 0;
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // returns a result row holding the new keys.
                DataTable dt = _cn.ExecutaSelect(ref erro);

                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID goes through ToString and long.Parse, so it works whether the column
                    // comes back as int or bigint.
                    _configuracaoPersonalizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoPersonalizacaoID"].ToString());
                    classe.ConfiguracaoPersonalizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoPersonalizacaoID"].ToString());
                    // The GUID is cast directly and therefore must come back as a
                    // uniqueidentifier.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        AcessoBanco.Logs logsd = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs objLogs = new Classes.AcessoDados.Logs();
                        
                        objLogs.EmpresaID = _userBO.EmpresaID.Value;
                        objLogs.CadastroID = _userBO.UserID.Value;
                        objLogs.IDTabela = classe.ConfiguracaoPersonalizacaoID;
                        objLogs.Tabela = TableName;
                        objLogs.Tela = strItem;
                        objLogs.Log = log;
                        objLogs.IP = _userBO.IP;
                        logsd.Insert(objLogs);
                    }
                    catch (Exception ex)
                    {
                        // Audit log failure is ignored - insert was successful
                    }
                }
            }
            else
            {
                erro.LinhasAfetadas = -1;
                erro.Success = false;
                erro.Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL.";
            }

            return erro;
        }

        /// <summary>
        /// Updates the logo and paging fields of the company's settings. The row is found by the
        /// user's EmpresaID, so the ID and GUID of the passed object are not used to locate it.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao classe)
        {
            ErrorComando erro = new ErrorComando();

            if (_userBO != null)
            {
                if (!TableExists())
                    return GetTableMissingError(nameof(Update));

                // Loads the current values so getLogUpdate can describe each changed field. With
                // no existing row, the log text stays empty.
                var dadosForaBanco = (Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao)SelectByEmpresaID();

                string log = dadosForaBanco == null ? "" : getLogUpdate(dadosForaBanco, classe);

                // Filtering only by EmpresaID changes every row of that company. CadastroID and
                // DataCadastro are left as they were.
                string sql = String.Format(@"
						UPDATE ConfiguracoesPersonalizacao SET
						Logo_Imagem = @Logo_Imagem,
						Logo_ImagemNome = @Logo_ImagemNome,
						Logo_ImagemExtencao = @Logo_ImagemExtencao,
						Logo_ImagemTamanho = @Logo_ImagemTamanho,
						Paginacao = @Paginacao,
						PaginacaoResult = @PaginacaoResult
						WHERE EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_Imagem", classe.Logo_Imagem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemNome", classe.Logo_ImagemNome));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemExtencao", classe.Logo_ImagemExtencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logo_ImagemTamanho", classe.Logo_ImagemTamanho));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Paginacao", classe.Paginacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PaginacaoResult", classe.PaginacaoResult));

                erro = _cn.ExecutaComando(false);

                // The log is written only when the update touched a row. It uses the ID of the row
                // read before the update.
                if (erro.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs logsd = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs objLogs = new Classes.AcessoDados.Logs();
                        
                        objLogs.EmpresaID = _userBO.EmpresaID.Value;
                        objLogs.CadastroID = _userBO.UserID.Value;
                        objLogs.IDTabela = dadosForaBanco.ConfiguracaoPersonalizacaoID;
                        objLogs.Tabela = TableName;
                        objLogs.Tela = strItem;
                        objLogs.Log = log;
                        objLogs.IP = _userBO.IP;
                        logsd.Insert(objLogs);
                    }
                    catch (Exception ex)
                    {
                        // Audit log failure is ignored - update was successful
                    }
                }
            }
            else
            {
                erro.LinhasAfetadas = -1;
                erro.Success = false;
                erro.Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL.";
            }

            return erro;
        }

        /// <summary>
        /// Serves a server-side grid request. It filters by the user's company plus optional Ativo
        /// and Logo_Imagem values, pages with OFFSET/FETCH, and writes recordsTotal and
        /// recordsFiltered back into the request object. It returns null without a user, and an
        /// empty list when the table is missing or nothing matches.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            if (!TableExists())
                return new List<Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao>();

            var listaClasse = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao>();

            StringBuilder sql = new StringBuilder();

            var Ativo = "";
            // Only the grid column whose data is "Ativo" is read, and only when it carries a
            // search value.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    // Splits on commas, trims, and keeps only entries that parse as long before
                    // joining them again. For example, "1, x ,0" becomes "1,0", so only digits and
                    // signs reach the SQL text.
                    Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
                }
            }
            // With "1,0" this yields " AND Ativo in (1,0)"; an empty list adds no condition at
            // all.
            Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

            // The FROM/WHERE text is shared by the count query and the page query, so both apply
            // exactly the same filters. The @Logo_Imagem parameter is never null here, and an
            // empty value gives '%%', which matches any non-null Logo_Imagem.
            var selectQtd = @"       FROM ConfiguracoesPersonalizacao WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + Ativo + @"
                                AND (@Logo_Imagem IS NULL OR Logo_Imagem LIKE '%' + @Logo_Imagem + '%' )
                                ";
            // A recordsTotal of 0 means the total has not been computed yet. In that case, a
            // COUNT_BIG over the same filters is stored in @QuantidadeTotal before the page query
            // runs.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");

                sql.AppendLine(selectQtd + "); ");
            }

            // When the caller already has a total, it is written as a numeric literal instead.
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the
            // filtered row count and not the page size. For example, 57 matches with a length of
            // 10 give Resultados = 57 on each of the 10 rows.
            sql.AppendLine(
            $@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoPersonalizacaoID, GUID, EmpresaID, Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho, Paginacao, PaginacaoResult, CadastroID, DataCadastro
                ");

            sql.AppendLine(selectQtd);

            // Only the first sort entry is used. Its column index selects the grid column whose
            // data name becomes the ORDER BY column.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column column = datatable.columns[order.column];
                string orderColumn = column.data;

                // GUID values carry no useful order, so sorting on GUID is replaced by sorting on
                // the ID.
                if (column.data == "GUID")
                {
                    orderColumn = "ConfiguracaoPersonalizacaoID";
                }

                // Any name other than letters, digits and underscores falls back to "1", which SQL
                // Server reads as the first column of the select list.
                if (orderColumn == null || !Regex.IsMatch(orderColumn, "^[A-Za-z0-9_]+$"))
                {
                    orderColumn = "1";
                }

                // Only "ASC" in any letter case stays ascending; every other value becomes DESC.
                string orderDir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

                sql.AppendLine($"ORDER BY {orderColumn} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH requires an ORDER BY, so the default is descending on the first
                // column. Start 20 with length 10 returns rows 21 to 30.
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sql.ToString();

            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null ? "" : (!String.IsNullOrEmpty(datatable.search.value) ? (datatable.search.value.Trim()) : "")));

            // Looks up the grid column named "Logo_Imagem" and passes its trimmed search text, or
            // "", to the shared filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Logo_Imagem", (datatable.columns.Find(x => x.data == "Logo_Imagem").search.value == null ? "" : (datatable.columns.Find(x => x.data == "Logo_Imagem").search.value.Trim())));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Zero rows leaves recordsTotal and recordsFiltered unchanged on the request.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao classe =  new Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao();

                    // The direct casts below need the database types to match exactly (int,
                    // bigint, bit, datetime). A NULL in any of those columns throws an
                    // InvalidCastException.
                    classe.ConfiguracaoPersonalizacaoID = long.Parse(dr["ConfiguracaoPersonalizacaoID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.Logo_Imagem = dr["Logo_Imagem"].ToString();
                    classe.Logo_ImagemNome = dr["Logo_ImagemNome"].ToString();
                    classe.Logo_ImagemExtencao = dr["Logo_ImagemExtencao"].ToString();
                    classe.Logo_ImagemTamanho = (long)dr["Logo_ImagemTamanho"];
                    classe.Paginacao = (bool)dr["Paginacao"];
                    classe.PaginacaoResult = (int)dr["PaginacaoResult"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];

                    listaClasse.Add(classe);
                }
                // QuantidadeTotal and Resultados repeat on every row, so the first row is enough
                // to set both totals.
                datatable.recordsTotal = (dt.Rows[0]["QuantidadeTotal"]).GetValue(0L);
                datatable.recordsFiltered = (dt.Rows[0]["Resultados"]).GetValue(0L);
            }

            return listaClasse;
        }

        /// <summary>
        /// Looks up one row by numeric ID inside the user's company. It returns null without a
        /// user, when the table is missing, when no row matches, or when the query fails.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao SelectByID(long ConfiguracaoPersonalizacaoID)
        {
            if (_userBO == null)
                return null;

            if (!TableExists())
                return null;

            string sql = String.Format(@"
				SELECT ConfiguracaoPersonalizacaoID, GUID, EmpresaID, 
				Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho,
				Paginacao, PaginacaoResult, CadastroID, DataCadastro
			    FROM ConfiguracoesPersonalizacao WITH (NOLOCK)  
				WHERE ConfiguracaoPersonalizacaoID = @ConfiguracaoPersonalizacaoID
				AND EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoPersonalizacaoID", ConfiguracaoPersonalizacaoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao
                {
                    ConfiguracaoPersonalizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoPersonalizacaoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Logo_Imagem = dt.Rows[0]["Logo_Imagem"].ToString(),
                    Logo_ImagemNome = dt.Rows[0]["Logo_ImagemNome"].ToString(),
                    Logo_ImagemExtencao = dt.Rows[0]["Logo_ImagemExtencao"].ToString(),
                    Logo_ImagemTamanho = (long)dt.Rows[0]["Logo_ImagemTamanho"],
                    Paginacao = (bool)dt.Rows[0]["Paginacao"],
                    PaginacaoResult = (int)dt.Rows[0]["PaginacaoResult"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Same as SelectByID but keyed by GUID. Delete relies on it to get the numeric ID for its
        /// audit log.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            if (!TableExists())
                return null;

            string sql = String.Format(@"
				SELECT ConfiguracaoPersonalizacaoID, GUID, EmpresaID, 
				Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho,
				Paginacao, PaginacaoResult, CadastroID, DataCadastro
			    FROM ConfiguracoesPersonalizacao WITH (NOLOCK) 
				WHERE GUID = @GUID
				AND EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao
                {
                    ConfiguracaoPersonalizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoPersonalizacaoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Logo_Imagem = dt.Rows[0]["Logo_Imagem"].ToString(),
                    Logo_ImagemNome = dt.Rows[0]["Logo_ImagemNome"].ToString(),
                    Logo_ImagemExtencao = dt.Rows[0]["Logo_ImagemExtencao"].ToString(),
                    Logo_ImagemTamanho = (long)dt.Rows[0]["Logo_ImagemTamanho"],
                    Paginacao = (bool)dt.Rows[0]["Paginacao"],
                    PaginacaoResult = (int)dt.Rows[0]["PaginacaoResult"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Returns the company's settings row, or null. If several rows share the EmpresaID, only
        /// the first one returned is mapped, and Update diffs against that one.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao SelectByEmpresaID()
        {
            if (_userBO == null)
                return null;

            if (!TableExists())
                return null;

            string sql = String.Format(@"
				SELECT ConfiguracaoPersonalizacaoID, GUID, EmpresaID, 
				Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho,
				Paginacao, PaginacaoResult, CadastroID, DataCadastro
			    FROM ConfiguracoesPersonalizacao WITH (NOLOCK)  
				WHERE EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao
                {
                    ConfiguracaoPersonalizacaoID = long.Parse(dt.Rows[0]["ConfiguracaoPersonalizacaoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Logo_Imagem = dt.Rows[0]["Logo_Imagem"].ToString(),
                    Logo_ImagemNome = dt.Rows[0]["Logo_ImagemNome"].ToString(),
                    Logo_ImagemExtencao = dt.Rows[0]["Logo_ImagemExtencao"].ToString(),
                    Logo_ImagemTamanho = (long)dt.Rows[0]["Logo_ImagemTamanho"],
                    Paginacao = (bool)dt.Rows[0]["Paginacao"],
                    PaginacaoResult = (int)dt.Rows[0]["PaginacaoResult"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };
            }

            return null;
        }

        /// <summary>
        /// Filters on a column named XYZ with the value passed as-is. Unlike the other selects, it
        /// does not restrict by EmpresaID, although a user is still required.
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            if (!TableExists())
                return null;

            string sql = String.Format(@"
				SELECT ConfiguracaoPersonalizacaoID, GUID, EmpresaID, 
				Logo_Imagem, Logo_ImagemNome, Logo_ImagemExtencao, Logo_ImagemTamanho,
				Paginacao, PaginacaoResult, CadastroID, DataCadastro
			    FROM ConfiguracoesPersonalizacao WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Returns null rather than an empty list when nothing matches or the query fails, so
            // callers must check for null.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                var list = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao>();
                foreach (DataRow dr in dt.Rows)
                {
                    var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao();

                    classe.ConfiguracaoPersonalizacaoID = long.Parse(dr["ConfiguracaoPersonalizacaoID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.EmpresaID = (int)dr["EmpresaID"];
                    classe.Logo_Imagem = dr["Logo_Imagem"].ToString();
                    classe.Logo_ImagemNome = dr["Logo_ImagemNome"].ToString();
                    classe.Logo_ImagemExtencao = dr["Logo_ImagemExtencao"].ToString();
                    classe.Logo_ImagemTamanho = (long)dr["Logo_ImagemTamanho"];
                    classe.Paginacao = (bool)dr["Paginacao"];
                    classe.PaginacaoResult = (int)dr["PaginacaoResult"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];

                    list.Add(classe);
                }
                return list;
            }

            return null;
        }

        #endregion

        #region "Métodos Auxiliares"

        /// <summary>
        /// Asks SQL Server whether dbo.ConfiguracoesPersonalizacao exists. This costs one extra
        /// round trip on every public call.
        /// </summary>
        private bool TableExists()
        {
            const string sql = @"
				SELECT CASE WHEN OBJECT_ID(@TableName) IS NULL THEN 0 ELSE 1 END AS Existe";

            _cn.ComandoSQL.CommandText = sql;
            // The "dbo." prefix makes OBJECT_ID look only in the dbo schema.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TableName", "dbo." + TableName));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // A failed check is treated as a missing table, so connection errors reach callers as
            // the table-missing message.
            if (!erro.Success || dt == null || dt.Rows.Count == 0)
                return false;

            return dt.Rows[0]["Existe"].ToString() == "1";
        }

        /// <summary>
        /// Builds the refusal result used when TableExists is false; the action name goes into the
        /// message.
        /// </summary>
        private ErrorComando GetTableMissingError(string action)
        {
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = $"Erro ao processar a ação {action}. A tabela {TableName} não existe no banco de dados."
            };
        }

        /// <summary>
        /// Fixed text for a delete audit entry; it holds no field values of the deleted row.
        /// </summary>
        private string getLogDelete()
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " excluída.");
            return log.ToString();
        }

        private string getLogInsert()
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " inserida.");
            return log.ToString();
        }

        /// <summary>
        /// Builds a line for each changed field among the six that Update writes, in the form
        /// "&lt;field&gt; do &lt;item in lower case&gt; alterado de 'old' para 'new'.". It returns
        /// "" when nothing changed.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesPersonalizacao NEW)
        {
            StringBuilder log = new StringBuilder();

            // Logo_Imagem is compared and printed in full, so a changed image puts both the old
            // and the new stored values into the log text.
            if (OLD.Logo_Imagem != NEW.Logo_Imagem)
				log.Append("Logo_Imagem do " + strItem.ToLower() + " alterado de '" + OLD.Logo_Imagem + "' para '" + NEW.Logo_Imagem + "'.\n");

            if (OLD.Logo_ImagemNome != NEW.Logo_ImagemNome)
				log.Append("Logo_ImagemNome do " + strItem.ToLower() + " alterado de '" + OLD.Logo_ImagemNome + "' para '" + NEW.Logo_ImagemNome + "'.\n");

            if (OLD.Logo_ImagemExtencao != NEW.Logo_ImagemExtencao)
				log.Append("Logo_ImagemExtencao do " + strItem.ToLower() + " alterado de '" + OLD.Logo_ImagemExtencao + "' para '" + NEW.Logo_ImagemExtencao + "'.\n");

            if (OLD.Logo_ImagemTamanho != NEW.Logo_ImagemTamanho)
				log.Append("Logo_ImagemTamanho do " + strItem.ToLower() + " alterado de '" + OLD.Logo_ImagemTamanho.ToString() + "' para '" + NEW.Logo_ImagemTamanho.ToString() + "'.\n");

            // Booleans print as True or False, so a switch from true to false gives "alterado de
            // 'True' para 'False'".
            if (OLD.Paginacao != NEW.Paginacao)
				log.Append("Paginacao do " + strItem.ToLower() + " alterado de '" + OLD.Paginacao.ToString() + "' para '" + NEW.Paginacao.ToString() + "'.\n");

            if (OLD.PaginacaoResult != NEW.PaginacaoResult)
				log.Append("PaginacaoResult do " + strItem.ToLower() + " alterado de '" + OLD.PaginacaoResult.ToString() + "' para '" + NEW.PaginacaoResult.ToString() + "'.\n");

            // The heading is added in front only when at least one field changed, giving
            // "Configurações de Personalização alterada:\n" followed by the change lines.
            if (log.ToString() != "")
                log.Insert(0, strItem + " alterada:\n");

            return log.ToString();
        }

        #endregion
    }
}
