/*
 * Provides data access for rows of the NFModelo5565_InfoAdicionais table: insert, update, delete
 * by GUID, single-row lookups by ID or GUID, and a paged, filtered listing for a DataTables grid.
 * Every public method first requires the UsuarioBO given to the constructor. Without it, writes
 * return an ErrorComando with LinhasAfetadas = -1 and reads return null. All SQL runs through one
 * Connection, whose ComandoSQL gets its CommandText and parameters set before each execution.
 * Delete and Update first load the current row through SelectByGUID. Each write builds a message
 * with the getLog helpers and, once the database reports success, stores an audit record through
 * Logs, ignoring any exception from that step.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.Net.Mime;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{   
    /// <summary> 
    /// Descrição Resumida:
    /// Classe responsável por realizar métodos relacionados ao Banco de dados da tabela NFMODELO5565_INFOADICIONAIS
    /// </summary>
    public class NFModelo5565_InfoAdicionais
    {
		/// <summary>
		/// Single Connection created in the constructor and shared by every method; each method
		/// sets CommandText and adds its parameters on this same ComandoSQL before executing.
		/// </summary>
		private Connection _cn;
        /// <summary>
        /// Caller's user. Its EmpresaID, UserID and IP feed the audit log, the CadastroID of new
        /// rows and the company filter of the listing. A null value makes every public method
        /// refuse to run.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;

        private long _id;
        /// <summary>
        /// ID of the row created by the most recent Insert on this instance. It is reset to 0 at
        /// the start of each Insert and stays 0 if the insert returns no row.
        /// </summary>
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Label placed at the start of every log message built by the getLog helpers; getLogUpdate
        /// uses it lower-cased inside each per-field line.
        /// </summary>
        string strItem = "NFModelo5565_InfoAdicionais";

        /// <summary>
        /// The user is optional here, but with the default null every public method returns a
        /// failure or null, so callers that read or write must pass one.
        /// </summary>
        public NFModelo5565_InfoAdicionais(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// Método responsável por Deletar NFModelo5565_InfoAdicionais
        /// <returns>variável do tipo ErrorComando com a propriedade Success = false, caso ocorra erro durante o processo e Success = true se todo o processo foi realizado com sucesso.</returns>
        public ErrorComando Delete(Guid GUID)
        {
            // Delete needs the user both for the log record and as the gate for running at all.
            if (_userBO != null)
            {
                //obtem informacoes para log
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais classe = SelectByGUID(GUID);
                // The row is loaded before deleting so that its ID and Texto are still available
                // for the log. A GUID that matches nothing returns LinhasAfetadas = 0, which tells
                // it apart from the -1 used when the user is missing.
                if (classe == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };
                // The message is built now because Texto can no longer be read once the row is
                // gone; a null Texto yields empty quotes in the message.
                string log = getLogDelete(classe.Texto);

                // Compares the parameter with the GUID column; the order of the operands makes no
                // difference to the equality.
                string strsql = $@"DELETE FROM NFModelo5565_InfoAdicionais WHERE @GUID = GUID";
                _cn.ComandoSQL.CommandText = strsql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando erroOperacao = _cn.ExecutaComando();

                // The audit record is written only when at least one row was removed; with zero
                // affected rows, the ErrorComando from ExecutaComando is returned as it is,
                // without a log.
                if (erroOperacao.LinhasAfetadas > 0)
                {
                    //insere log do registro excluido
                    try
                    {
                        // Any exception while logging is swallowed, so the delete result still
                        // reaches the caller. This includes the one thrown by .Value when
                        // EmpresaID or UserID is null, in which case the log is silently skipped.
                        Logs db = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classe2_Log = new SyriVia.Classes.AcessoDados.Logs();
                        classe2_Log.EmpresaID = _userBO.EmpresaID.Value;
                        classe2_Log.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the row loaded before the delete, since the caller
                        // only supplied the GUID.
                        classe2_Log.IDTabela = classe.ID;
                        classe2_Log.Tabela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Tela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Log = log;
                        classe2_Log.IP = _userBO.IP;
                        db.Insert(classe2_Log);
                    }
                    catch (Exception) { }
                }

                return erroOperacao;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }



        /// Método responsável por fazer Insert na tabela NFMODELO5565_INFOADICIONAIS
        /// <returns>variável do tipo ErrorComando com a propriedade Success = false, caso ocorra erro durante o processo e Success = true se todo o processo foi realizado com sucesso.</returns>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais classe)
        {
            if (_userBO != null)
            {
                // The insert message uses the Texto supplied by the caller, before the row exists.
                string log = getLogInsert(classe.Texto);

                //Necessário configurar o PK do banco com ID e GUID para ambos serem gerados na Inclusao
                //ID : Identity utilizado em rotinas internas
                //GUID : Identificador único para expor na API, pois o ID não é seguro e pode ser utilizado em qualquer empresa
                //IMPORTANTE : Devido a alteração ser em PK com opção do DBCC CHECKIDENT deve ser utilizado o método "Utils.Get_InsertSQL_DBCCCHECKIDENT" para gerar o comando abaixo.
                string strsql = Utils.Get_InsertSQL_DBCCCHECKIDENT
                (
                    "NFModelo5565_InfoAdicionais", "ID",
                    $@"INSERT INTO NFModelo5565_InfoAdicionais 
									(NotaFiscalID, Tipo, Campo, Texto, CadastroID) 
									OUTPUT INSERTED.ID, INSERTED.GUID 
									VALUES 
									(@NotaFiscalID, @Tipo, @Campo, @Texto, @CadastroID)"
                );

                // The generated SQL ends with OUTPUT INSERTED.ID, INSERTED.GUID, so the statement
                // returns a result row and is run with ExecutaSelect rather than ExecutaComando.
                _cn.ComandoSQL.CommandText = strsql;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Campo", classe.Campo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Texto", classe.Texto));
				// CadastroID is taken from the current user, not from classe. The explicit cast of
				// the nullable UserID needs it to have a value, and this cast sits outside any
				// try.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID));
				
				
				// Cleared before executing so that _ID never keeps the key of an earlier insert
				// when this one returns no row.
				_id = 0;                

                ErrorComando erroOperacao = new ErrorComando();
                // The DataTable holds the single OUTPUT row with the keys that the database
                // generated.
                DataTable dt = _cn.ExecutaSelect(ref erroOperacao);

                if (erroOperacao.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The generated ID is written to both _id and classe, and the GUID to classe,
                    // so the caller's object carries the database keys after a successful insert.
                    // Parsing through ToString accepts whatever integer type the ID column has.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    //insere log de criação do registro
                    try
                    {
                        Logs db = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classe2_Log = new SyriVia.Classes.AcessoDados.Logs();
                        classe2_Log.EmpresaID = _userBO.EmpresaID.Value;
                        classe2_Log.CadastroID = _userBO.UserID.Value;
                        classe2_Log.IDTabela = classe.ID;
                        classe2_Log.Tabela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Tela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Log = log;
                        classe2_Log.IP = _userBO.IP;
                        db.Insert(classe2_Log);
                    }
                    catch (Exception) { }
                }

                // On success the caller reads the new keys from classe or _ID; on failure
                // erroOperacao holds whatever ExecutaSelect reported.
                return erroOperacao;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// Método responsável por fazer Update no NFModelo5565_InfoAdicionais
        /// <returns>variável do tipo ErrorComando com a propriedade Success = false, caso ocorra erro durante o processo e Success = true se todo o processo foi realizado com sucesso.</returns>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais classe)
        {
            // Update locates the row by classe.GUID; the ID in classe is not used to find it.
            if (_userBO != null)
            {
                //obtem informacoes para log
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais old = SelectByGUID(classe.GUID);
                // The stored row is loaded first to supply both the old values for the change log
                // and the ID recorded in the audit entry.
                if (old == null)
                    return new ErrorComando { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };
                // getLogUpdate compares every field. The UPDATE below writes only Tipo, Campo and
                // Texto, so NotaFiscalID, CadastroID and DataCadastro in classe are never saved by
                // this method.
                string log = getLogUpdate(old, classe);

                string strsql = $@"
						UPDATE NFModelo5565_InfoAdicionais SET 
						Tipo = @Tipo, 
						Campo = @Campo, 
						Texto = @Texto
						WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = strsql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Campo", classe.Campo));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Texto", classe.Texto));

                ErrorComando erroOperacao = _cn.ExecutaComando();

                // The audit record is written only when the UPDATE affected a row. If nothing
                // differed, the message is an empty string and that empty message is still logged.
                if (erroOperacao.LinhasAfetadas > 0)
                {
                    //insere log
                    try
                    {
                        Logs db = new Logs();
                        SyriVia.Classes.AcessoDados.Logs classe2_Log = new SyriVia.Classes.AcessoDados.Logs();
                        classe2_Log.EmpresaID = _userBO.EmpresaID.Value;
                        classe2_Log.CadastroID = _userBO.UserID.Value;
                        classe2_Log.IDTabela = old.ID;
                        classe2_Log.Tabela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Tela = "NFModelo5565_InfoAdicionais";
                        classe2_Log.Log = log;
                        classe2_Log.IP = _userBO.IP;
                        db.Insert(classe2_Log);
                    }
                    catch (Exception) { }
                }

                // The ErrorComando from ExecutaComando is returned unchanged, whatever happened to
                // the log.
                return erroOperacao;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }


        /// <summary>
        /// Metodo responsável por realizar a busca de NFModelo5565_InfoAdicionais com dados do paramatro datatable
        /// </summary>
        /// <param name="datatable">Objeto datatables modelo para trazer as variáveis necessárias</param>
        /// <returns>Lista de NFModelo5565_InfoAdicionais</returns>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Returns null without a user, otherwise a list that is empty on error or no match. It
            // also writes recordsTotal and recordsFiltered back into the datatable object for the
            // grid response.
            if (_userBO == null)
                return null;

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais> list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais>();

            StringBuilder strsql = new StringBuilder();

            //filtra ativo caso informado
            string filtrar_ativo = "";
            // The Ativo column's search value is concatenated straight into the SQL, so it is kept
            // only if it is a comma-separated list of integers. For example "1, 0" passes and
            // becomes " AND Ativo in (1, 0)", while "1;x" fails and drops the filter.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    //montar string
                    filtrar_ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
                    //aceita apenas lista numérica
                    if (!Regex.IsMatch(filtrar_ativo, @"^\s*-?\d+\s*(,\s*-?\d+\s*)*$"))
                        filtrar_ativo = "";
                }
            }
            // An empty value adds nothing, so the WHERE clause keeps only the company and Texto
            // conditions.
            filtrar_ativo = string.IsNullOrEmpty(filtrar_ativo) ? "" : " AND Ativo in (" + filtrar_ativo + ")";

            //query padrao utilizada para os dois comando (count e select)
            string strsql_from = $@"       FROM NFModelo5565_InfoAdicionais WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {filtrar_ativo}
                                AND (@Texto IS NULL OR Texto LIKE '%' + @Texto + '%' )
                                ";
            //caso seja executado o count na mesma hora do where nao da para usar alias
            //contar apenas na primeira execucao da DataTable
            if (datatable.recordsTotal == 0)
            {
                // Runs only when recordsTotal is 0, on the grid's first request. The total of the
                // same FROM/WHERE is stored in @QuantidadeTotal; later requests put the client's
                // recordsTotal into the SELECT as a literal instead of counting again.
                strsql.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strsql.AppendLine(strsql_from + "); ");
            }

            //seleciona registros    
            strsql.AppendLine($@"
				SELECT {((datatable.recordsTotal == 0) ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, Tipo, Campo, Texto, CadastroID, DataCadastro, 
                "+ strsql_from);


            //ordenação
            string orderby = "";
            // Only the first order entry is used. A GUID column sorts by ID, any name outside the
            // allowed list falls back to ID, and any direction other than ASC (case-insensitive)
            // becomes DESC. For example, an entry pointing at a column whose data is "Tipo" with
            // dir "asc" gives ORDER BY Tipo ASC. With no entry, the query sorts by the first
            // column of the select list.
            if (datatable.order.Count > 0)
            {
                Order order = datatable.order[0];
                Column c = datatable.columns[order.column];
                string column = c.data;
                //mudar nome do campo de acordo com campo da tabela
                if (c.data == "GUID")
                    column = "ID";
                //aceita apenas colunas conhecidas
                string[] colunasPermitidas = { "ID", "NotaFiscalID", "Tipo", "Campo", "Texto", "CadastroID", "DataCadastro" };
                if (Array.IndexOf(colunasPermitidas, column) < 0)
                    column = "ID";
                string direcao = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                // OFFSET/FETCH needs an ORDER BY, which is why both branches append the paging
                // clause together with the sort. @Start is the number of rows skipped and @Length
                // is the page size.
                strsql.AppendLine($"ORDER BY {column} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                strsql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");


            _cn.ComandoSQL.CommandText = strsql.ToString();
            // EmpresaID feeds the subquery on NFModelo5565, which limits the rows to invoices of
            // the user's company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search == null || string.IsNullOrEmpty(datatable.search.value)) ? "" : datatable.search.value?.Trim() ?? "");
            // The Texto column must exist in datatable.columns for Find to return an entry. The
            // value is trimmed and sent as a string, never DBNull, so the IS NULL branch in the
            // SQL does not apply: an empty value gives LIKE '%%', which matches every row whose
            // Texto is not NULL.
            _cn.ComandoSQL.Parameters.AddWithValue("@Texto", (datatable.columns.Find(x => x.data == "Texto").search.value == null) ? "" : datatable.columns.Find(x => x.data == "Texto").search.value?.Trim() ?? "");
            

            ErrorComando erroOperacao = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroOperacao);

            // Each row is mapped by unboxing casts, so NotaFiscalID must come back as bigint,
            // CadastroID as int and DataCadastro as a date type; an empty Texto becomes null.
            if (erroOperacao.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais();
					classe.ID = long.Parse(item["ID"].ToString());
					classe.GUID = (Guid)item["GUID"];
					classe.NotaFiscalID = (Int64)item["NotaFiscalID"];
					classe.Tipo = item["Tipo"].ToString();
					classe.Campo = item["Campo"].ToString();
					classe.Texto = item["Texto"].ToString() == "" ? null : item["Texto"].ToString();
					classe.CadastroID = (int)item["CadastroID"];
					classe.DataCadastro = (DateTime)item["DataCadastro"];
					
					
					list.Add(classe);
                }
                
                //passa o QuanditadeTotal para o COunt
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                //passa Resultado para o recordsFiltered
                long cont = dt.Rows[0]["Resultados"].GetValue((long)0);
                // QuantidadeTotal and Resultados hold the same value on every row, so reading the
                // first row is enough. COUNT_BIG(1) OVER() is computed before OFFSET/FETCH, so
                // with 53 matching rows and a page of 10, recordsFiltered is 53. When no rows
                // return, both counters keep their previous values.
                datatable.recordsFiltered = cont;
            }

            // The list is empty on a query failure or an empty page; the two counters are then not
            // updated.
            return list;
        }


        /// Metodo responsável por pegar todos dados do NFModelo5565_InfoAdicionais pelo seu ID
        /// <returns>uma variável da Classe NFModelo5565_InfoAdicionais.</returns>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais SelectByID(long ID)
        {
            // Returns null for a missing user, a failed query or no matching row. Only the first
            // row of the result is mapped.
            if (_userBO == null)
                return null;

            string strsql = $@"
				SELECT 
				ID, GUID, NotaFiscalID, Tipo, Campo, Texto, CadastroID, DataCadastro
				FROM NFModelo5565_InfoAdicionais WITH (NOLOCK) 
				WHERE ID = @ID";

			_cn.ComandoSQL.CommandText = strsql;			
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando erroOperacao = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroOperacao);

            // The mapping matches SelectByGUID, with the same unboxing casts and the same
            // conversion of an empty Texto to null.
            if (erroOperacao.Success && dt != null && dt.Rows.Count > 0)
            {
				//resultados
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais
				{
					ID = long.Parse(dt.Rows[0]["ID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"],
					Tipo = dt.Rows[0]["Tipo"].ToString(),
					Campo = dt.Rows[0]["Campo"].ToString(),
					Texto = dt.Rows[0]["Texto"].ToString() == "" ? null : dt.Rows[0]["Texto"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
				};
            }

            return null;
        }
		
		/// Metodo responsável por pegar todos dados do NFModelo5565_InfoAdicionais pelo seu GUID
        /// <returns>uma variável da Classe NFModelo5565_InfoAdicionais.</returns>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais SelectByGUID(Guid GUID)
        {
            // Delete and Update use this lookup to load the stored state before changing it. A
            // null result means a missing user, a failed query or an unknown GUID, and both
            // callers treat it as "not found".
            if (_userBO == null)
                return null;

            string strsql = $@"
				SELECT 
				ID, GUID, NotaFiscalID, Tipo, Campo, Texto, CadastroID, DataCadastro
				FROM NFModelo5565_InfoAdicionais WITH (NOLOCK) 
				WHERE GUID = @GUID";

			_cn.ComandoSQL.CommandText = strsql;			
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando erroOperacao = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroOperacao);

            if (erroOperacao.Success && dt != null && dt.Rows.Count > 0)
            {
				//resultados
				return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais
				{
					ID = long.Parse(dt.Rows[0]["ID"].ToString()),
					GUID = (Guid)dt.Rows[0]["GUID"],
					NotaFiscalID = (Int64)dt.Rows[0]["NotaFiscalID"],
					Tipo = dt.Rows[0]["Tipo"].ToString(),
					Campo = dt.Rows[0]["Campo"].ToString(),
					Texto = dt.Rows[0]["Texto"].ToString() == "" ? null : dt.Rows[0]["Texto"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
				};
            }

            return null;
        }

        /// <summary>
        /// Metodo responsável por pegar uma lista de NFMODELO5565_INFOADICIONAIS pelo parametro XYZ.
        /// </summary>
        /// <returns>Uma lista de NFMODELO5565_INFOADICIONAIS</returns>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais> SelectListByXYZ(Object XYZ)
        {
            // Filters on the column XYZ with the value given. SqlParameter infers the SQL type
            // from the runtime type of the object. Unlike SelectDataToDatatable, this returns null
            // instead of an empty list when no rows come back.
            if (_userBO == null)
                return null;

            string strsql = $@"
				SELECT 
				ID, GUID, NotaFiscalID, Tipo, Campo, Texto, CadastroID, DataCadastro
				FROM NFModelo5565_InfoAdicionais WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = strsql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando erroOperacao = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroOperacao);

            if (erroOperacao.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais> list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais>();
                foreach (DataRow item in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais();
					classe.ID = long.Parse(item["ID"].ToString());
					classe.GUID = (Guid)item["GUID"];
					classe.NotaFiscalID = (Int64)item["NotaFiscalID"];
					classe.Tipo = item["Tipo"].ToString();
					classe.Campo = item["Campo"].ToString();
					classe.Texto = item["Texto"].ToString() == "" ? null : item["Texto"].ToString();
					classe.CadastroID = (int)item["CadastroID"];
					classe.DataCadastro = (DateTime)item["DataCadastro"];
					
					
					list.Add(classe);
                }
                return list;
            }

            // Reached when the user is present but the query failed or matched nothing.
            return null;
        }


        #region "  ----  Métodos de Log   ---------------------------------------------  "

        /// Retorna mensagem padrão de LOG para ação Deletar.
        /// <returns> Mensagem padrão de LOG para ação Deletar </returns>
        private string getLogDelete(string Nome)
        {
            // For Nome "Obs" this returns "NFModelo5565_InfoAdicionais 'Obs' excluído."; a null
            // Nome concatenates as empty text, giving ''.
            StringBuilder strLogDelete = new StringBuilder();
            strLogDelete.Append(strItem + " '" + Nome + "' excluído.");
            return strLogDelete.ToString();
        }

        /// Retorna mensagem padrão de LOG para ação Inserir.
        /// <returns> Mensagem padrão de LOG para ação Inserir </returns>
        private string getLogInsert(string Nome)
        {
            // Same format as the delete message but ending in "inserido.", built from the Texto
            // that is about to be inserted.
            StringBuilder strLogInsert = new StringBuilder();
            strLogInsert.Append(strItem + " '" + Nome + "' inserido.");
            return strLogInsert.ToString();
        }

        /// Retorna mensagem padrão de LOG para ação Atualizar.
        /// <returns> Mensagem padrão de LOG para ação Atualizar </returns>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_InfoAdicionais NEW)
        {
            // Adds one line per field that differs between OLD and NEW. For example, Tipo "A" to
            // "B" adds "Tipo do nfmodelo5565_infoadicionais alterado de 'A' para 'B'.\n". Strings
            // are compared by value, so null and "" count as different.
            StringBuilder strLogUpdate = new StringBuilder();

            if (OLD.GUID != NEW.GUID)
                strLogUpdate.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                strLogUpdate.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            if (OLD.Tipo != NEW.Tipo)
                strLogUpdate.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            if (OLD.Campo != NEW.Campo)
                strLogUpdate.Append("Campo do " + strItem.ToLower() + " alterado de '" + OLD.Campo + "' para '" + NEW.Campo + "'.\n");
            if (OLD.Texto != NEW.Texto)
                strLogUpdate.Append("Texto do " + strItem.ToLower() + " alterado de '" + OLD.Texto + "' para '" + NEW.Texto + "'.\n");
            if (OLD.CadastroID != NEW.CadastroID)
                strLogUpdate.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro)
                strLogUpdate.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");

            //informa o que foi alterado
            if (strLogUpdate.ToString() != "")
                strLogUpdate.Insert(0, strItem + " '" + NEW.Texto + "' alterado:\n");

            // When at least one field changed, the result starts with a header naming NEW.Texto
            // followed by the field lines. When nothing changed, it is an empty string with no
            // header.
            return strLogUpdate.ToString();
        }

        #endregion

    }
}
