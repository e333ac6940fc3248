/*
 * Reads and writes per-company invoice configuration rows in the ConfiguracoesNF55 table, and
 * lists the related authorization-group rows, for pages that page through results in a
 * DataTables-style grid. Every public method first checks for the UsuarioBO passed to the
 * constructor; without it, writes return a failed ErrorComando and reads return null. All methods
 * share one Connection: each sets its SQL text and adds its parameters on the same command object,
 * then runs it. Insert, Update and Delete build an audit message, run the change, and write an
 * entry through Logs only after success. Update and Delete read the current row by GUID before
 * changing it.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Configuracoes;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
    public class ConfiguracoesNF55
    {
        /// <summary>
        /// Single connection reused by every method of this instance; each call overwrites its
        /// CommandText, so the calls of one instance run one after another.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Current user; supplies the company and user IDs written to rows and logs, and its
        /// absence blocks every public method.
        /// </summary>
        UsuarioBO _userBO = null;

        /// <summary>
        /// Identity of the last row created by Insert; reset to 0 before each insert, so it stays 0
        /// when the insert returns no row.
        /// </summary>
        private long _configuracaoN55ID;
        public long _ConfiguracaoN55ID
        {
            get { return _configuracaoN55ID; }
            set { _configuracaoN55ID = value; }
        }

        /// <summary>
        /// Label used as the prefix and subject of every audit message built in the Logs region.
        /// </summary>
        string strItem = "Configurações de Notas Fiscais Modelo 55";
        /// <summary>
        /// With no user given, the object can be built but every operation refuses to run.
        /// </summary>
        public ConfiguracoesNF55(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Keeps the print orientation to two values: 1 stays 1 and anything else becomes 0, so 2
        /// or -1 are stored as 0. A null argument is left alone.
        /// </summary>
        private static void NormalizePrintSettings(Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 classe)
        {
            if (classe != null && classe.OrientacaoImpressao != 1)
                classe.OrientacaoImpressao = 0;
        }


        /// <summary>
        /// Deletes the row with the given GUID and, when at least one row went away, records an
        /// audit entry for the deleted ID.
        /// </summary>
        public ErrorComando Delete(System.Guid GUID)
        {
            if (_userBO != null)
            {
                // Read before the delete, because afterwards the row, and so its numeric ID for
                // the log, no longer exists; it also has to run before the delete sets its own
                // CommandText on the shared command.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 dadosANT = SelectByGUID(GUID);

                StringBuilder log = new StringBuilder();
                log.Append(getLogDelete());

                //Query para delete
                var query = string.Format(@"DELETE FROM ConfiguracoesNF55 WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // ExecutaComando is used because DELETE returns no rows; LinhasAfetadas tells
                // whether anything matched.
                ErrorComando error = _cn.ExecutaComando();

                if (error.LinhasAfetadas > 0)
                {
                    // Any failure while writing the audit entry is swallowed, so the caller still
                    // gets the delete result.
                    try
                    {
                        //Log
                        var bco = new Logs();
                        var log2 = new Classes.AcessoDados.Logs();

                        log2.EmpresaID = _userBO.EmpresaID.Value;
                        log2.CadastroID = _userBO.UserID.Value;
                        log2.IDTabela = dadosANT.ConfiguracaoN55ID;
                        log2.Tabela = "ConfiguracoesNF55";
                        log2.Tela = "Configurações de Modelo 5565";
                        log2.Log = log.ToString();
                        log2.IP = _userBO.IP;
                        bco.Insert(log2);
                    }
                    catch { }
                }
                return error;
            }
            else
            {
                // LinhasAfetadas of -1 marks the case where no user was supplied and nothing was
                // sent to the database.
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a new row for the current user's company and writes the generated ID and GUID
        /// back into the caller's object, which is why it is passed by ref.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 classe)
        {
            if (_userBO != null)
            {
                // Applied before the parameters are read, so the stored orientation is already
                // reduced to 0 or 1.
                NormalizePrintSettings(classe);
                StringBuilder log = new StringBuilder();
                log.Append(getLogInsert());

                //Query para insert
                var query = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNF55", "ConfiguracaoN55ID", string.Format(@"
					INSERT INTO ConfiguracoesNF55 
					(EmpresaID, TipoAmbiente, Serie, NumeroIncial, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID)
					OUTPUT INSERTED.ConfiguracaoN55ID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @TipoAmbiente, @Serie, @NumeroIncial, @ObservacaoPadrao, @CasasDecimaisQtde, @CasasDecimaisValorUnit, @OrientacaoImpressao, @EnviarEmailAutomatico, @ResponsavelTecnicoProprio55, @CadastroID)"));
                _cn.ComandoSQL.CommandText = query;

                // Company and creator come from the logged-in user, not from the object being
                // saved, so the caller cannot insert a row for another company.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrientacaoImpressao", classe.OrientacaoImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnviarEmailAutomatico", classe.EnviarEmailAutomatico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelTecnicoProprio55", classe.ResponsavelTecnicoProprio55));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _configuracaoN55ID = 0;

                ErrorComando error = new ErrorComando();
                // ExecutaSelect, not ExecutaComando, because the OUTPUT clause yields the row that
                // carries the new keys.
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID is parsed through its string form, which accepts either an int or a
                    // bigint identity column.
                    _configuracaoN55ID = long.Parse(dt.Rows[0]["ConfiguracaoN55ID"].ToString());
                    classe.ConfiguracaoN55ID = long.Parse(dt.Rows[0]["ConfiguracaoN55ID"].ToString());
                    classe.GUID = (System.Guid)dt.Rows[0]["GUID"];

                    try
                    {
                        //Log
                        var bco = new Logs();
                        var log2 = new Classes.AcessoDados.Logs();

                        log2.EmpresaID = _userBO.EmpresaID.Value;
                        log2.CadastroID = _userBO.UserID.Value;
                        log2.IDTabela = classe.ConfiguracaoN55ID;
                        log2.Tabela = "ConfiguracoesNF55";
                        log2.Tela = "Configurações de Modelo 5565";
                        log2.Log = log.ToString();
                        log2.IP = _userBO.IP;
                        bco.Insert(log2);
                    }
                    catch { }

                }
                // Returned whether or not a row came back; callers check Success and then read
                // classe.ConfiguracaoN55ID.
                return error;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Updates the editable columns of the row matched by classe.GUID; EmpresaID and CadastroID
        /// are not changed. It then logs only the fields that differ from the stored row.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 classe)
        {
            if (_userBO != null)
            {
                NormalizePrintSettings(classe);
                // classe.GUID must have a value, since .Value is read here; the old row is fetched
                // before this method sets its own command, because both use the shared _cn.
                var dadosANT = SelectByGUID(classe.GUID.Value);
                // The change description is built before the update, while dadosANT still holds
                // the old values.
                string log = getLogUpdate(dadosANT, classe);

                //Query para update
                var query = string.Format(@"
						UPDATE ConfiguracoesNF55 SET 
						TipoAmbiente = @TipoAmbiente, 
						Serie = @Serie, 
						NumeroIncial = @NumeroIncial, 
						ObservacaoPadrao = @ObservacaoPadrao, 
						CasasDecimaisQtde = @CasasDecimaisQtde, 
						CasasDecimaisValorUnit = @CasasDecimaisValorUnit,
						OrientacaoImpressao = @OrientacaoImpressao,
                        EnviarEmailAutomatico = @EnviarEmailAutomatico,
						ResponsavelTecnicoProprio55 = @ResponsavelTecnicoProprio55
						WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroIncial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", classe.ObservacaoPadrao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrientacaoImpressao", classe.OrientacaoImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnviarEmailAutomatico", classe.EnviarEmailAutomatico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ResponsavelTecnicoProprio55", classe.ResponsavelTecnicoProprio55));

                ErrorComando error = _cn.ExecutaComando();

                // The audit entry is written only when the GUID matched a row; an update that hits
                // nothing leaves no log.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        //Log
                        var bco = new Logs();
                        var log2 = new Classes.AcessoDados.Logs();

                        log2.EmpresaID = _userBO.EmpresaID.Value;
                        log2.CadastroID = _userBO.UserID.Value;
                        log2.IDTabela = dadosANT.ConfiguracaoN55ID;
                        log2.Tabela = "ConfiguracoesNF55";
                        log2.Tela = "Configurações de Modelo 5565";
                        log2.Log = log;
                        log2.IP = _userBO.IP;
                        bco.Insert(log2);
                    }
                    catch { }
                }
                return error;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Seleciona Lista de Configurações de Notas Fiscais Modelo 55 usando paginação DataTables
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55> retorno = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55>();

                StringBuilder query = new StringBuilder();
                string status = "";
                // The optional filter on the Ativo column accepts a comma list; entries are
                // trimmed and anything that does not parse as a long is dropped before it is put
                // into the SQL text.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                        status = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(s => s.Trim()).Where(s => long.TryParse(s, out _)));
                }
                // With the example above this adds " AND Ativo in (1,0)"; an empty or all-invalid
                // list adds no filter.
                status = (string.IsNullOrEmpty(status)) ? "" : " AND Ativo in (" + status + ")";
                var queryBaseWhere = @"       FROM ConfiguracoesNF55 WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + status + @"
                                ";
                // The total count is computed only on the first request, when recordsTotal is 0;
                // later pages send back the known total and it is written into the SELECT as a
                // literal.
                if (datatable.recordsTotal == 0)
                {
                    query.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    query.AppendLine(queryBaseWhere + "); ");
                }

                //Paginação
                query.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoN55ID, GUID, EmpresaID, TipoAmbiente, Serie, NumeroIncial, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID, DataCadastro
                ");
                query.AppendLine(queryBaseWhere);
                // Only the first sort column sent by the grid is used; its index picks the column
                // definition from datatable.columns.
                if (datatable.order.Count > 0)
                {
                    var ordenacao = datatable.order[0];
                    var columnSort = datatable.columns[ordenacao.column];

                    var coluna = columnSort.data;
                    // The grid's GUID column is sorted by the numeric ID.
                    if (columnSort.data == "GUID")
                        coluna = "ConfiguracaoN55ID";
                    // The column name goes into the SQL text, so it must look like a plain
                    // identifier; for example "Serie desc;--" fails the pattern and the sort falls
                    // back to ConfiguracaoN55ID.
                    if (!Regex.IsMatch(coluna ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$"))
                        coluna = "ConfiguracaoN55ID";
                    // Only DESC is passed through; any other value, or none, becomes ASC.
                    var direcao = ordenacao.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";

                    query.AppendLine($@"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a sort request the page still uses OFFSET/FETCH, which SQL Server
                    // allows only after an ORDER BY.
                    query.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                _cn.ComandoSQL.CommandText = query.ToString();
                // @Start is the zero-based row offset and @Length the page size, both taken
                // straight from the grid request.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null && !string.IsNullOrEmpty(datatable.search.value)) ? datatable.search.value.Trim() : "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", (datatable.columns.Find(x => x.data == "Descricao")?.search.value != null) ? datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() : "");

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                // An empty page or a failed query returns an empty list and leaves recordsTotal
                // and recordsFiltered at their earlier values.
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55();

                        classe.ConfiguracaoN55ID = long.Parse(dr["ConfiguracaoN55ID"].ToString());
                        classe.GUID = (System.Guid)dr["GUID"];
                        // Direct casts unbox the stored value, so these columns must come back as
                        // non-null int; a NULL or a different numeric type throws here.
                        classe.EmpresaID = (int)dr["EmpresaID"];
                        classe.TipoAmbiente = (int)dr["TipoAmbiente"];
                        classe.Serie = dr["Serie"].ToString();
                        classe.NumeroIncial = (int)dr["NumeroIncial"];
                        classe.ObservacaoPadrao = dr["ObservacaoPadrao"].ToString();
                        classe.CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"];
                        classe.CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"];
                        classe.OrientacaoImpressao = (int)dr["OrientacaoImpressao"];
                        classe.EnviarEmailAutomatico = System.Convert.ToBoolean(dr["EnviarEmailAutomatico"]);
                        classe.ResponsavelTecnicoProprio55 = System.Convert.ToBoolean(dr["ResponsavelTecnicoProprio55"]);
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (System.DateTime)dr["DataCadastro"];

                        retorno.Add(classe);
                    }

                    // Every row carries the same totals, so the first row supplies them; they are
                    // written back into the request object for the grid's response.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
                }
                return retorno;
            }
            else
            {
                // Unlike the empty list returned for no matches, null here means no user was
                // supplied.
                return null;
            }
        }

        /// <summary>
        /// Seleciona Lista de Grupos de Autorização usando paginação DataTables
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao> SelectDataItensToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao> retorno = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao>();

                StringBuilder query = new StringBuilder();
                
                var queryBaseWhere = @"       
							FROM ConfiguracoesNF55GrupoAutorizacao ga WITH (NOLOCK)
							INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = ga.CadastroID
							WHERE ga.EmpresaID = @EmpresaID
                                ";
                // Same total-count scheme as SelectDataToDatatable: computed on the first request,
                // reused as a literal afterwards.
                if (datatable.recordsTotal == 0)
                {
                    query.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    query.AppendLine(queryBaseWhere + "); ");
                }

                //Paginação
                query.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                ga.ConfiguracaoNF55GrupoAutorizacaoID, ga.GUID, ga.EmpresaID, ga.Nome, ga.TipoEmpresa, ga.CNPJCPF, ga.CadastroID, ga.DataCadastro,
				uc.Nome as Cadastro
                ");
                query.AppendLine(queryBaseWhere);
                if (datatable.order != null && datatable.order.Count > 0)
                {
                    var ordenacao = datatable.order[0];
                    var columnSort = datatable.columns[ordenacao.column];

                    var coluna = columnSort.data;
                    // Client columns with no database field (Inserting, Updated) and GUID are all
                    // sorted by the group ID.
                    switch (columnSort.data)
                    {
                        case "Inserting":
                        case "Updated":
                        case "GUID":
                            coluna = "ga.ConfiguracaoNF55GrupoAutorizacaoID";
                            break;
                    }
                    // The dot is allowed here so alias-qualified names such as ga.Nome pass;
                    // anything else falls back to the group ID.
                    if (!Regex.IsMatch(coluna ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                        coluna = "ga.ConfiguracaoNF55GrupoAutorizacaoID";
                    var direcao = ordenacao.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";
                    query.AppendLine($@"ORDER BY {coluna} {direcao} ");
                }
                else
                {
                    query.AppendLine("ORDER BY ga.ConfiguracaoNF55GrupoAutorizacaoID ASC ");
                }
                _cn.ComandoSQL.CommandText = query.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55GrupoAutorizacao();

                        classe.ConfiguracaoNF55GrupoAutorizacaoID = long.Parse(dr["ConfiguracaoNF55GrupoAutorizacaoID"].ToString());
                        classe.GUID = (System.Guid)dr["GUID"];
                        classe.EmpresaID = (int)dr["EmpresaID"];
                        classe.Nome = dr["Nome"].ToString();
                        classe.TipoEmpresa = dr["TipoEmpresa"].ToString();
                        classe.CNPJCPF = dr["CNPJCPF"].ToString();
                        // Cadastro is the Users.Nome of the row's creator, taken from the join.
                        classe.Cadastro = dr["Cadastro"].ToString();
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (System.DateTime)dr["DataCadastro"];

                        retorno.Add(classe);
                    }

                    // Without paging, Resultados equals the number of rows returned.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
                }
                return retorno;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Seleciona um(a) ConfiguracoesNF55 pela PK no banco de dados
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 SelectByID(long ConfiguracaoN55ID)
        {
            if (_userBO != null)
            {
                var query = string.Format(@"
				SELECT ConfiguracaoN55ID, GUID, EmpresaID, TipoAmbiente, Serie, NumeroIncial, 
				ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID, DataCadastro
				FROM ConfiguracoesNF55 WITH (NOLOCK)  
				WHERE ConfiguracaoN55ID = @ConfiguracaoN55ID");
                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoN55ID", ConfiguracaoN55ID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55();
                    classe.ConfiguracaoN55ID = long.Parse(dt.Rows[0]["ConfiguracaoN55ID"].ToString());
                    classe.GUID = (System.Guid)dt.Rows[0]["GUID"];
                    classe.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                    classe.TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"];
                    classe.Serie = dt.Rows[0]["Serie"].ToString();
                    classe.NumeroIncial = (int)dt.Rows[0]["NumeroIncial"];
                    classe.ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString();
                    classe.CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"];
                    classe.CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"];
                    classe.OrientacaoImpressao = (int)dt.Rows[0]["OrientacaoImpressao"];
                    classe.EnviarEmailAutomatico = System.Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]);
                    classe.ResponsavelTecnicoProprio55 = System.Convert.ToBoolean(dt.Rows[0]["ResponsavelTecnicoProprio55"]);
                    classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                    classe.DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"];

                    return classe;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the configuration of the given company, first inserting a row with only
        /// EmpresaID and CadastroID when the company has none, so a successful call returns a row
        /// even for a new company.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 SelectByEmpresaID(long EmpresaID)
        {
            // The user check only gates the call; the company comes from the argument, not from
            // _userBO.
            if (_userBO == null) return null;
            var query = string.Format(@"
				IF NOT EXISTS (SELECT 1 FROM ConfiguracoesNF55 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID)
				BEGIN
					INSERT INTO ConfiguracoesNF55 (EmpresaID, CadastroID)
					VALUES (@EmpresaID, @CadastroID)
				END
				SELECT ConfiguracaoN55ID, GUID, EmpresaID, TipoAmbiente, Serie, NumeroIncial, 
				ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID, DataCadastro
				FROM ConfiguracoesNF55 WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID");

            _cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            // Used only when the INSERT branch runs, as the creator of the new row.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55();
                classe.ConfiguracaoN55ID = long.Parse(dt.Rows[0]["ConfiguracaoN55ID"].ToString());
                classe.GUID = (System.Guid)dt.Rows[0]["GUID"];
                // Parsed through its string form, which accepts an int or bigint column.
                classe.EmpresaID = int.Parse(dt.Rows[0]["EmpresaID"].ToString());
                classe.TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"];
                classe.Serie = dt.Rows[0]["Serie"]?.ToString();
                // The DBNull checks cover columns that may still be NULL in a row just created by
                // the INSERT above; each becomes 0 in that case.
                classe.NumeroIncial = dt.Rows[0]["NumeroIncial"] != System.DBNull.Value ? System.Convert.ToInt32(dt.Rows[0]["NumeroIncial"]) : 0;
                classe.ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"]?.ToString();
                classe.CasasDecimaisQtde = dt.Rows[0]["CasasDecimaisQtde"] != System.DBNull.Value ? System.Convert.ToInt32(dt.Rows[0]["CasasDecimaisQtde"]) : 0;
                classe.CasasDecimaisValorUnit = dt.Rows[0]["CasasDecimaisValorUnit"] != System.DBNull.Value ? System.Convert.ToInt32(dt.Rows[0]["CasasDecimaisValorUnit"]) : 0;
                classe.OrientacaoImpressao = dt.Rows[0]["OrientacaoImpressao"] != System.DBNull.Value ? System.Convert.ToInt32(dt.Rows[0]["OrientacaoImpressao"]) : 0;
                classe.EnviarEmailAutomatico = System.Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]);
                // A NULL here is read as true, so a freshly created row reports
                // ResponsavelTecnicoProprio55 as set.
                classe.ResponsavelTecnicoProprio55 = dt.Rows[0]["ResponsavelTecnicoProprio55"] == System.DBNull.Value || System.Convert.ToBoolean(dt.Rows[0]["ResponsavelTecnicoProprio55"]);
                // DataCadastro is not read by this method and keeps the entity's default value.
                classe.CadastroID = dt.Rows[0]["CadastroID"] != System.DBNull.Value ? System.Convert.ToInt32(dt.Rows[0]["CadastroID"]) : 0;

                return classe;
            }
            return null;
        }

        /// <summary>
        /// Seleciona um(a) ConfiguracoesNF55 pelo GUID no banco de dados
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 SelectByGUID(System.Guid GUID)
        {
            if (_userBO != null)
            {
                var query = string.Format(@"
				SELECT ConfiguracaoN55ID, GUID, EmpresaID, TipoAmbiente, Serie, NumeroIncial, 
				ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID, DataCadastro
				FROM ConfiguracoesNF55 WITH (NOLOCK)  
				WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = query;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55();
                    classe.ConfiguracaoN55ID = long.Parse(dt.Rows[0]["ConfiguracaoN55ID"].ToString());
                    classe.GUID = (System.Guid)dt.Rows[0]["GUID"];
                    classe.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                    classe.TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"];
                    classe.Serie = dt.Rows[0]["Serie"].ToString();
                    classe.NumeroIncial = (int)dt.Rows[0]["NumeroIncial"];
                    classe.ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString();
                    classe.CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"];
                    classe.CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"];
                    classe.OrientacaoImpressao = (int)dt.Rows[0]["OrientacaoImpressao"];
                    classe.EnviarEmailAutomatico = System.Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]);
                    classe.ResponsavelTecnicoProprio55 = System.Convert.ToBoolean(dt.Rows[0]["ResponsavelTecnicoProprio55"]);
                    classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                    classe.DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"];

                    return classe;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Seleciona Lista de um(a) ConfiguracoesNF55 com filtro XYZ no banco de dados
        /// </summary>
        public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var query = string.Format(@"
				SELECT ConfiguracaoN55ID, GUID, EmpresaID, TipoAmbiente, Serie, NumeroIncial, 
				ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, OrientacaoImpressao, EnviarEmailAutomatico, ResponsavelTecnicoProprio55, CadastroID, DataCadastro
				FROM ConfiguracoesNF55 WITH (NOLOCK)  
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = query;

                // The argument is passed as an object, so the SQL type of @XYZ is inferred by
                // SqlParameter from its runtime type.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55> lista = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF55>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        var classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF55();
                        classe.ConfiguracaoN55ID = long.Parse(dr["ConfiguracaoN55ID"].ToString());
                        classe.GUID = (System.Guid)dr["GUID"];
                        classe.EmpresaID = (int)dr["EmpresaID"];
                        classe.TipoAmbiente = (int)dr["TipoAmbiente"];
                        classe.Serie = dr["Serie"].ToString();
                        classe.NumeroIncial = (int)dr["NumeroIncial"];
                        classe.ObservacaoPadrao = dr["ObservacaoPadrao"].ToString();
                        classe.CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"];
                        classe.CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"];
                        classe.OrientacaoImpressao = (int)dr["OrientacaoImpressao"];
                        classe.EnviarEmailAutomatico = System.Convert.ToBoolean(dr["EnviarEmailAutomatico"]);
                        classe.ResponsavelTecnicoProprio55 = System.Convert.ToBoolean(dr["ResponsavelTecnicoProprio55"]);
                        classe.CadastroID = (int)dr["CadastroID"];
                        classe.DataCadastro = (System.DateTime)dr["DataCadastro"];
                        lista.Add(classe);
                    }
                    return lista;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        #region Logs
        /// <summary>
        /// Fixed message; the deleted row's ID goes into the log entry's IDTabela, not into the
        /// text.
        /// </summary>
        private string getLogDelete()
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " excluída.");
            return sLog.ToString();
        }

        private string getLogInsert()
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " inserido.");
            return sLog.ToString();
        }

        /// <summary>
        /// Builds one line per field whose value differs between OLD and NEW, each ending in a
        /// newline; both objects must be non-null.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesNF55 NEW)
        {
            StringBuilder sLog = new StringBuilder();
            // Example: TipoAmbiente 1 to 2 adds "TipoAmbiente do configurações de notas fiscais
            // modelo 55 alterado de '1' para '2'." followed by a newline.
            if (OLD.TipoAmbiente != NEW.TipoAmbiente)
            {
                sLog.Append("TipoAmbiente do " + strItem.ToLower() + " alterado de '" + OLD.TipoAmbiente.ToString() +
            "' para '" + NEW.TipoAmbiente.ToString() + "'.\n");
            }
            // Strings are compared with the == operator, which compares contents, so a null and an
            // empty string count as different.
            if (OLD.Serie != NEW.Serie)
            {
                sLog.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie +
            "' para '" + NEW.Serie + "'.\n");
            }
            if (OLD.NumeroIncial != NEW.NumeroIncial)
            {
                sLog.Append("NumeroIncial do " + strItem.ToLower() + " alterado de '" + OLD.NumeroIncial.ToString() +
            "' para '" + NEW.NumeroIncial.ToString() + "'.\n");
            }
            if (OLD.ObservacaoPadrao != NEW.ObservacaoPadrao)
            {
                sLog.Append("ObservacaoPadrao do " + strItem.ToLower() + " alterado de '" + OLD.ObservacaoPadrao +
            "' para '" + NEW.ObservacaoPadrao + "'.\n");
            }
            if (OLD.CasasDecimaisQtde != NEW.CasasDecimaisQtde)
            {
                sLog.Append("CasasDecimaisQtde do " + strItem.ToLower() + " alterado de '" + OLD.CasasDecimaisQtde.ToString() +
            "' para '" + NEW.CasasDecimaisQtde.ToString() + "'.\n");
            }
            if (OLD.CasasDecimaisValorUnit != NEW.CasasDecimaisValorUnit)
            {
                sLog.Append("CasasDecimaisValorUnit do " + strItem.ToLower() + " alterado de '" + OLD.CasasDecimaisValorUnit.ToString() +
            "' para '" + NEW.CasasDecimaisValorUnit.ToString() + "'.\n");
            }
            // Shown as Ativado or Desativado instead of True/False, unlike
            // ResponsavelTecnicoProprio55 below.
            if (OLD.EnviarEmailAutomatico != NEW.EnviarEmailAutomatico)
            {
                string antigo = OLD.EnviarEmailAutomatico ? "Ativado" : "Desativado";
                string novo = NEW.EnviarEmailAutomatico ? "Ativado" : "Desativado";
                sLog.Append("Envio automático de e-mail alterado de '" + antigo + "' para '" + novo + "'.\n");
            }
            if (OLD.OrientacaoImpressao != NEW.OrientacaoImpressao)
            {
                sLog.Append("Orientação da impressão do " + strItem.ToLower() + " alterada de '" + OLD.OrientacaoImpressao.ToString() +
            "' para '" + NEW.OrientacaoImpressao.ToString() + "'.\n");
            }
            if (OLD.ResponsavelTecnicoProprio55 != NEW.ResponsavelTecnicoProprio55)
            {
                sLog.Append("Responsável técnico próprio do " + strItem.ToLower() + " alterado de '" + OLD.ResponsavelTecnicoProprio55.ToString() +
            "' para '" + NEW.ResponsavelTecnicoProprio55.ToString() + "'.\n");
            }
            // When at least one field changed, a header line naming the item is put in front; with
            // no changes the result is an empty string, and Update still logs it if the row was
            // updated.
            if (sLog.ToString() != "")
            { 
                sLog.Insert(0, strItem + " alterada:\n");
                return sLog.ToString();
            }
            else
                return sLog.ToString();
        }
        #endregion
    }
}
