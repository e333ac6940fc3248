/*
 * Reads and writes the pickup-location rows of the NFModelo5565_LocalRetirada table in SQL Server:
 * insert, update and delete by GUID, lookups by ID, GUID or XYZ, and a paged, filtered, sorted
 * query for a server-side DataTable. Every public method first checks the UsuarioBO given to the
 * constructor. Without it, the methods stop at once and return an ErrorComando with -1 affected
 * rows, or null. All methods share one Connection, and each one sets its CommandText and adds its
 * parameters to that connection's ComandoSQL before executing. After a write changes a row, an
 * audit entry is built with the text from getLogDelete, getLogInsert or getLogUpdate and saved
 * through Logs.Insert, and any failure while logging is swallowed.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data-access class for one table, used together with the entity class of the same name in
    /// Classes.AcessoDados.NotasFiscais.NFModelo5565, which carries the field values in and out.
    /// </summary>
    public class NFModelo5565_LocalRetirada
    {
        // Cria objeto com acesso ao banco de dados.
        Connection _cn;

        // Objeto com os dados sobre o usuário para log e acessos como EmpresaID, CadastroID, IP, UserAgent etc.
        UsuarioBO _userBO;

        /// <summary>
        /// Holds the ID returned by the most recent Insert; it is reset to 0 before each insert, so
        /// it stays 0 when the insert fails or returns no row.
        /// </summary>
        private long _id;
        /// <summary>
        /// Public accessor for _id, so a caller can read the new primary key after Insert without
        /// inspecting the entity it passed in.
        /// </summary>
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
        /// Utilizado como parâmetro para o log das alterações do registro.
        /// </summary>
        string strItem = "NFModelo5565_LocalRetirada";

        /// <summary>
        /// Colunas aceitas na ordenação da DataTable.
        /// </summary>
        static readonly string[] colunasOrdenaveis = new string[]
        {
            "ID", "NotaFiscalID", "CNPJCPF", "Logradouro", "Numero", "Complemento", "Bairro",
            "Codigo_Mun", "Municipio", "UF", "CEP", "Exterior", "CadastroID", "DataCadastro"
        };

        /// <summary>
        /// Construtor.
        /// </summary>
        public NFModelo5565_LocalRetirada(UsuarioBO userBO = null)
        {
            // One Connection per instance: every command built later in this class reuses its
            // ComandoSQL object.
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deleta um registro..
        /// </summary>
        /// <param name="GUID">Parâmetro GUID para utilizar no WHERE do DELETE.</param>
        public ErrorComando Delete(Guid GUID)
        {
            // Deletion requires a user, because the audit entry needs EmpresaID, UserID and IP
            // from it.
            if (_userBO != null)
            {
                // Consulta o registro atual para gerar o log.
                var OLD = SelectByGUID(GUID);
                // The row is read before it is deleted, because afterwards its CNPJCPF and ID are
                // gone; if no row matches, OLD is null and the log text shows an empty name
                // between the quotes.
                string logs = getLogDelete(OLD?.CNPJCPF);

                // The condition compares the column GUID with the @GUID parameter, so at most the
                // rows carrying that GUID are removed.
                string dml = $@"DELETE FROM {nameof(NFModelo5565_LocalRetirada)} WHERE @GUID = {nameof(GUID)}";

                // Prepara comando
                _cn.ComandoSQL.CommandText = dml;
                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // Execução do comando
                ErrorComando errorComando = _cn.ExecutaComando(false);

                // Verifica se funcionou e registra o log da ação.
                if (errorComando.LinhasAfetadas > 0)
                {
                    try
                    {
                        // The log is written only when at least one row was deleted; its IDTabela
                        // comes from the row read before deletion, and the empty catch keeps a
                        // logging failure from changing the returned result.
                        Logs cLogs = new Logs(null);
                        Classes.AcessoDados.Logs logsAcessoDados = new Classes.AcessoDados.Logs();
                        logsAcessoDados.EmpresaID = _userBO.EmpresaID.Value;
                        logsAcessoDados.CadastroID = _userBO.UserID.Value;
                        logsAcessoDados.IDTabela = OLD.ID;
                        logsAcessoDados.Tabela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Tela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Log = logs;
                        logsAcessoDados.IP = _userBO.IP;
                        cLogs.Insert(logsAcessoDados);
                    }
                    catch { }
                }

                return errorComando;
            }
            else
            {
                // Signals the missing user with LinhasAfetadas = -1 and Success = false instead of
                // throwing.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Insere um registro.
        /// </summary>
        /// <param name="classe">Classe com dados de entidade para inserir.</param>
        /// <returns>Retorna o resultado do comando.</returns>
        public ErrorComando Insert(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada classe)
        {
            // Same user requirement as Delete, since both CadastroID and the audit entry come from
            // _userBO.
            if (_userBO != null)
            {
                // Only CNPJCPF appears in the insert log text, e.g. "NFModelo5565_LocalRetirada
                // '12345678000190' inserido."
                string logs = getLogInsert(classe.CNPJCPF);

                // The INSERT text is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT together
                // with the table name and identity column "ID". The OUTPUT clause returns the
                // generated ID and GUID as a result set, which is why this method runs
                // ExecutaSelect instead of ExecutaComando.
                string dml = Utils.Get_InsertSQL_DBCCCHECKIDENT(nameof(NFModelo5565_LocalRetirada), "ID", $@"
					INSERT INTO NFModelo5565_LocalRetirada 
					(NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CNPJCPF, @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP, @Exterior, @CadastroID)");

                // Prepara comando
                _cn.ComandoSQL.CommandText = dml;

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exterior", classe.Exterior));
                // CadastroID always comes from the logged-in user, not from the entity, so
                // whatever classe.CadastroID holds is ignored on insert.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Resetting before execution means _ID never keeps a key from an earlier
                // successful insert after a failed one.
                _id = 0;

                // Cria o objeto error para caso de erro no insert.
                ErrorComando errorComando = new ErrorComando();
                // Retorno
                DataTable dt = _cn.ExecutaSelect(ref errorComando);

                // Verifica se Insert funcionou e pega o ID (Primary Key) inserido.
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The OUTPUT row is copied into both the class field and the caller's entity.
                    // After a successful call, classe.ID and classe.GUID identify the new row,
                    // ready for Update or Delete.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // Insere o log da ação.
                    try
                    {
                        // Audit entry for the insert, keyed by the new ID; errors here are
                        // discarded so the insert result is still returned.
                        Logs cLogs = new Logs(null);
                        Classes.AcessoDados.Logs logsAcessoDados = new Classes.AcessoDados.Logs();
                        logsAcessoDados.EmpresaID = _userBO.EmpresaID.Value;
                        logsAcessoDados.CadastroID = _userBO.UserID.Value;
                        logsAcessoDados.IDTabela = classe.ID;
                        logsAcessoDados.Tabela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Tela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Log = logs;
                        logsAcessoDados.IP = _userBO.IP;
                        cLogs.Insert(logsAcessoDados);
                    }
                    catch { }
                }

                return errorComando;
            }
            else
            {
                // Same -1 / Success = false convention as the other write methods when no user is
                // set.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };

            }
        }

        /// <summary>
        /// Atualiza um registro.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada classe)
        {
            // Update locates the row only by classe.GUID, so the entity must come from a prior
            // select or Insert that filled GUID.
            if (_userBO != null)
            {
                // Se utilizado log de auditoria, lista para comparar e gerar o log com o que foi alterado no update.
                var OLD = SelectByGUID(classe.GUID);
                // An empty log string is used when no row with that GUID exists; in that case the
                // UPDATE also affects no rows and no log is written.
                string logs = OLD == null ? "" : getLogUpdate(OLD, classe);
                // NotaFiscalID, CadastroID and DataCadastro are not in the SET list, so those
                // columns keep their stored values whatever the entity holds.
                string dml = $@"
						UPDATE NFModelo5565_LocalRetirada SET 
						CNPJCPF = @CNPJCPF, 
						Logradouro = @Logradouro, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						Codigo_Mun = @Codigo_Mun, 
						Municipio = @Municipio, 
						UF = @UF, 
						CEP = @CEP, 
						Exterior = @Exterior 
						WHERE GUID = @GUID";

                // Prepara comando
                _cn.ComandoSQL.CommandText = dml;

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exterior", classe.Exterior));

                // Atualiza o registro no banco de dados.
                ErrorComando errorComando = _cn.ExecutaComando(false);

                // Verifica se o Update funcionou e registra o log da ação.
                if (errorComando.LinhasAfetadas > 0)
                {
                    // Insere o log da ação.
                    try
                    {
                        Logs cLogs = new Logs(null);
                        Classes.AcessoDados.Logs logsAcessoDados = new Classes.AcessoDados.Logs();
                        logsAcessoDados.EmpresaID = _userBO.EmpresaID.Value;
                        logsAcessoDados.CadastroID = _userBO.UserID.Value;
                        // IDTabela comes from the row read before the update, since the entity
                        // passed in may not have its ID filled.
                        logsAcessoDados.IDTabela = OLD.ID;
                        logsAcessoDados.Tabela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Tela = nameof(NFModelo5565_LocalRetirada);
                        logsAcessoDados.Log = logs;
                        logsAcessoDados.IP = _userBO.IP;
                        cLogs.Insert(logsAcessoDados);
                    }
                    catch { }
                }

                return errorComando;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Seleciona dados para DataTable Ajax Post Model do Server Side da DataTable.
        /// </summary>
        /// <param name="datatable"></param>
        /// <returns></returns>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Returns the current page of rows for the DataTable and writes the total and filtered
            // counts back into the datatable object; without a user it returns null.
            if (_userBO != null)
            {
                List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada> lista = new List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada>();

                StringBuilder sql = new StringBuilder();

                string Ativo = "";
                // Caso a seleção tenha filtro na coluna Ativo, faz o tratamento para a consulta, filtrando os registros ativo/inativos.
                if (null != datatable.columns.Find(x => x.data == "Ativo"))
                {
                    // The Ativo filter is applied only when the DataTable has an "Ativo" column
                    // and its search text is not empty.
                    if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // Aceita somente valores numéricos ou booleanos no filtro.
                        List<string> valoresAtivo = new List<string>();
                        // The search text, obtained through GetValue(""), is split on commas, so
                        // one filter can list several values, e.g. "1,0".
                        foreach (string valor in datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(','))
                        {
                            int numero;
                            bool booleano;
                            // Integers are kept as typed. For example, " 1 , true, abc" becomes
                            // "1" and "1", and "abc" is dropped because it is neither an integer
                            // nor a boolean.
                            if (int.TryParse(valor.Trim(), out numero))
                            {
                                valoresAtivo.Add(numero.ToString());
                            }
                            else if (bool.TryParse(valor.Trim(), out booleano))
                            {
                                // Booleans become the digits SQL compares with, so "false" adds
                                // "0".
                                valoresAtivo.Add(booleano ? "1" : "0");
                            }
                        }
                        // Only values that parsed survive, so if none parse Ativo stays empty and
                        // no Ativo condition is added.
                        Ativo = String.Join(",", valoresAtivo);
                    }
                }
                // Turns the value list into a SQL fragment, e.g. "1,0" becomes " AND Ativo in
                // (1,0)". The fragment is built as text because the list length varies.
                Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

                // The shared FROM/WHERE limits rows to notas fiscais of the user's EmpresaID, then
                // applies the optional Ativo fragment and a substring match on CNPJCPF. The
                // @CNPJCPF value is "" when the column search is null, so the LIKE becomes '%%'
                // and every non-null CNPJCPF matches, while "123" matches any CNPJCPF containing
                // 123.
                string fromWhere = $@"       FROM NFModelo5565_LocalRetirada WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {Ativo}
                                AND (@CNPJCPF IS NULL OR CNPJCPF LIKE '%' + @CNPJCPF + '%' )
                                ";

                // Verifica se foi solicitado consultar a quantidade total de registros na tabela.
                if (datatable.recordsTotal == 0)
                {
                    // A recordsTotal of 0 from the caller asks for a fresh count. It is stored in
                    // @QuantidadeTotal with the same FROM/WHERE, so the count includes the Ativo
                    // and CNPJCPF filters.
                    sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sql.AppendLine(fromWhere + "); ");
                }

                // When recordsTotal is already known, its number is written into the SELECT as a
                // literal instead of being counted again. COUNT_BIG(1) OVER() is evaluated before
                // OFFSET/FETCH, so Resultados holds the number of matching rows, not the page
                // size.
                sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro 
                ");
                // The same fromWhere string is appended a second time, so the count and the page
                // query always filter identically.
                sql.AppendLine(fromWhere);

                // Caso o DataTable view esteja ordenando as colunas, altera o ORDER BY do SELECT.
                if (datatable.order.Count > 0)
                {
                    // Only the first sort instruction is used; further columns the DataTable sends
                    // are ignored.
                    Order order = datatable.order[0];
                    Column col = datatable.columns[order.column];

                    // The sort column is taken from the data name of the column at the requested
                    // index and has to be placed in the SQL text, since a parameter cannot name a
                    // column.
                    string orderBy = col.data;

                    // Se ordenar pelo GUID, na verdade ordena pelo ID.
                    if (col.data == "GUID")
                    {
                        // GUID values are not sequential, so a request to sort by GUID is turned
                        // into a sort by ID.
                        orderBy = "ID";
                    }

                    // Aceita somente colunas conhecidas e direção ASC/DESC.
                    if (!Array.Exists(colunasOrdenaveis, c => string.Equals(c, orderBy, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Any name outside colunasOrdenaveis (compared without case) is replaced
                        // by the ordinal 1, so arbitrary text from the request never reaches the
                        // ORDER BY.
                        orderBy = "1";
                    }
                    // Any direction other than "asc" in any letter case, including null, becomes
                    // DESC.
                    string direcao = string.Equals(order.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                    // Paging: with @Start = 20 and @Length = 10 the query skips 20 rows and
                    // returns rows 21 to 30 of the sorted result.
                    sql.AppendLine($"ORDER BY {orderBy} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // With no sort requested, the query uses ordinal 1 descending and the same
                    // paging.
                    sql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // start and length come straight from the DataTable request and feed the OFFSET
                // and FETCH clauses.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                if (datatable.search != null)
                {
                    _cn.ComandoSQL.Parameters.AddWithValue("@Search", (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
                }
                else { _cn.ComandoSQL.Parameters.AddWithValue("@Search", ""); }

                // Filtros com parametros.
                _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", datatable.columns.Find(x => x.data == "CNPJCPF").search.value == null ? "" : datatable.columns.Find(x => x.data == "CNPJCPF").search.value.Trim());

                // Cria o objeto error para caso de erro na consulta.
                ErrorComando errorComando = new ErrorComando();
                // Retorno
                DataTable dt = _cn.ExecutaSelect(ref errorComando);

                // Verifica se funcionou e monta a lista.
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada item = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada();
                        item.ID = long.Parse(row["ID"].ToString());
                        item.GUID = (Guid)row["GUID"];
                        item.NotaFiscalID = (long)row["NotaFiscalID"];
                        item.CNPJCPF = row["CNPJCPF"].ToString();
                        item.Logradouro = row["Logradouro"].ToString();
                        item.Numero = row["Numero"].ToString();
                        item.Complemento = row["Complemento"].ToString();
                        item.Bairro = row["Bairro"].ToString();
                        item.Codigo_Mun = (int)row["Codigo_Mun"];
                        item.Municipio = row["Municipio"].ToString();
                        item.UF = row["UF"].ToString();
                        item.CEP = row["CEP"].ToString();
                        // A database NULL becomes "" through ToString, so an empty string maps
                        // Exterior to null; otherwise the value is unboxed as int.
                        item.Exterior = row["Exterior"].ToString() == "" ? (int?)null : (int?)(row["Exterior"]);
                        item.CadastroID = (int)row["CadastroID"];
                        item.DataCadastro = (DateTime)row["DataCadastro"];
                        lista.Add(item);
                    }

                    // Both counts are repeated on every row, so they are read from the first row.
                    // When no rows come back, recordsTotal and recordsFiltered keep the values
                    // they had before the call.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                }

                return lista;
            }
            else
            {
                // Unlike the no-rows case, which returns an empty list, a missing user yields
                // null, so callers must tell the two apart.
                return null;
            }
        }

        /// <summary>
        /// Consulta pelo ID.
        /// </summary>
        /// <param name="ID">Parâmetro ID para utilizar no WHERE do SELECT.</param>
        public Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada SelectByID(Int64 ID)
        {
            // Returns the single row with that ID, or null when there is no user, the query fails
            // or nothing matches.
            if (_userBO != null)
            {
                string dql = $@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalRetirada WITH (NOLOCK) 
				WHERE ID = @ID";

                // Prepara comando
                _cn.ComandoSQL.CommandText = dql;

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                // Cria o objeto error para caso de erro na consulta.
                ErrorComando errorComando = new ErrorComando();
                // Retorno
                DataTable dt = _cn.ExecutaSelect(ref errorComando);

                // Verifica se funcionou e pega o resultado.
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Column casts such as (long) for NotaFiscalID and (int) for Codigo_Mun and
                    // CadastroID are unboxing conversions, so they need the stored SQL types to
                    // match exactly or they throw InvalidCastException.
                    Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada item = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
                        NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                        CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                        Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                        Numero = dt.Rows[0]["Numero"].ToString(),
                        Complemento = dt.Rows[0]["Complemento"].ToString(),
                        Bairro = dt.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = (int)dt.Rows[0]["Codigo_Mun"],
                        Municipio = dt.Rows[0]["Municipio"].ToString(),
                        UF = dt.Rows[0]["UF"].ToString(),
                        CEP = dt.Rows[0]["CEP"].ToString(),
                        Exterior = dt.Rows[0]["Exterior"].ToString() == "" ? (int?)null : (int?)(dt.Rows[0]["Exterior"]),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                    };

                    return item;
                }
                else
                {
                    // Null here means either a query error or no matching ID; the ErrorComando
                    // holding the difference is not returned.
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Consulta pelo GUID.
        /// </summary>
        /// <param name="GUID">Parâmetro GUID para utilizar no WHERE do SELECT.</param>
        public Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada SelectByGUID(Guid GUID)
        {
            // Used by Update and Delete to capture the row as it was before the change, and by
            // callers to load a row for editing.
            if (_userBO != null)
            {
                string dql = $@"
				SELECT ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalRetirada WITH (NOLOCK) 
				WHERE GUID = @GUID";

                // Prepara comando
                _cn.ComandoSQL.CommandText = dql;

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // Cria o objeto error para caso de erro na consulta.
                ErrorComando errorComando = new ErrorComando();
                // Retorno
                DataTable dt = _cn.ExecutaSelect(ref errorComando);

                // Verifica se funcionou e pega o resultado.
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Same column-to-property mapping as SelectByID, including Exterior turning
                    // NULL into a null int?.
                    Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada item = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
                        NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                        CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                        Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                        Numero = dt.Rows[0]["Numero"].ToString(),
                        Complemento = dt.Rows[0]["Complemento"].ToString(),
                        Bairro = dt.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = (int)dt.Rows[0]["Codigo_Mun"],
                        Municipio = dt.Rows[0]["Municipio"].ToString(),
                        UF = dt.Rows[0]["UF"].ToString(),
                        CEP = dt.Rows[0]["CEP"].ToString(),
                        Exterior = dt.Rows[0]["Exterior"].ToString() == "" ? (int?)null : (int?)(dt.Rows[0]["Exterior"]),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                    };

                    return item;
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
        /// Consulta pelo XYZ.
        /// </summary>
        /// <param name="XYZ">Parâmetro XYZ para utilizar no WHERE do SELECT.</param>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada> SelectListByXYZ(Object XYZ)
        {
            // Filters on the XYZ column with whatever object is passed; SqlParameter infers the
            // SQL type from that object's runtime type.
            if (_userBO != null)
            {
                string dql = $@"
				SELECT ID, GUID, NotaFiscalID, CNPJCPF, Logradouro, Numero, Complemento, Bairro, 
				Codigo_Mun, Municipio, UF, CEP, Exterior, CadastroID, DataCadastro
				FROM NFModelo5565_LocalRetirada WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

                // Prepara comando
                _cn.ComandoSQL.CommandText = dql;

                // Parametros para CommandText
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                // Cria o objeto error para caso de erro na consulta.
                ErrorComando errorComando = new ErrorComando();
                // Retorno
                DataTable dt = _cn.ExecutaSelect(ref errorComando);

                // Verifica se funcionou e pega o resultado.
                if (errorComando.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The list is created only when rows exist, so an empty result comes back as
                    // null, not as an empty list.
                    List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada> lista = new List<Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada>();
                    foreach (DataRow row in dt.Rows)
                    {
                        Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada item = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada()
                        {
                            ID = long.Parse(row["ID"].ToString()),
                            GUID = (Guid)row["GUID"],
                            NotaFiscalID = (long)row["NotaFiscalID"],
                            CNPJCPF = row["CNPJCPF"].ToString(),
                            Logradouro = row["Logradouro"].ToString(),
                            Numero = row["Numero"].ToString(),
                            Complemento = row["Complemento"].ToString(),
                            Bairro = row["Bairro"].ToString(),
                            Codigo_Mun = (int)row["Codigo_Mun"],
                            Municipio = row["Municipio"].ToString(),
                            UF = row["UF"].ToString(),
                            CEP = row["CEP"].ToString(),
                            Exterior = row["Exterior"].ToString() == "" ? (int?)null : (int?)(row["Exterior"]),
                            CadastroID = (int)row["CadastroID"],
                            DataCadastro = (DateTime)row["DataCadastro"]
                        };

                        lista.Add(item);
                    }
                    return lista;
                }
                else
                {
                    // Null covers both a failed query and a query with no rows.
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Obtém o texto de log de Delete.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder texto = new StringBuilder();
            // Builds e.g. "NFModelo5565_LocalRetirada '12345678000190' excluído."; a null name
            // just leaves the quotes empty.
            texto.Append(strItem + " '" + Nome + "' excluído.");
            return texto.ToString();
        }

        /// <summary>
        /// Obtém o texto de log de Insert.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder texto = new StringBuilder();
            // Same format as the delete text with "inserido." at the end, identifying the row by
            // its CNPJCPF.
            texto.Append(strItem + " '" + Nome + "' inserido.");
            return texto.ToString();
        }

        /// <summary>
        /// Obtém o texto de log de Update.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada OLD, Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_LocalRetirada NEW)
        {
            // Compares the stored row (OLD) with the entity being saved (NEW) field by field and
            // adds one line per difference. NotaFiscalID, CadastroID and DataCadastro are compared
            // too, although the UPDATE does not write them, so differences in those fields show up
            // only in the log text.
            StringBuilder texto = new StringBuilder();

            // OLD was loaded by NEW.GUID, so on the Update path this branch finds both GUIDs
            // equal.
            if (OLD.GUID != NEW.GUID)
            {
                texto.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }
            // Each line names the field and the lower-cased item, e.g. "Bairro do
            // nfmodelo5565_localretirada alterado de 'Centro' para 'Norte'." followed by a
            // newline.
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                texto.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                texto.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                texto.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                texto.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                texto.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                texto.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.Codigo_Mun != NEW.Codigo_Mun)
            {
                texto.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun.ToString() + "' para '" + NEW.Codigo_Mun.ToString() + "'.\n");
            }
            if (OLD.Municipio != NEW.Municipio)
            {
                texto.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n");
            }
            if (OLD.UF != NEW.UF)
            {
                texto.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                texto.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
            // Exterior is an int?; two nulls compare equal, and a null side prints as an empty
            // value between the quotes.
            if (OLD.Exterior != NEW.Exterior)
            {
                texto.Append("Exterior do " + strItem.ToLower() + " alterado de '" + OLD.Exterior.ToString() + "' para '" + NEW.Exterior.ToString() + "'.\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                texto.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                texto.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is added only when at least one field differs, so an update that changes
            // nothing yields an empty log string.
            if (texto.ToString() != "")
            {
                // Inserting at position 0 puts the header above the field lines, e.g.
                // "NFModelo5565_LocalRetirada '12345678000190' alterado:" followed by each change
                // on its own line.
                texto.Insert(0, strItem + " '" + NEW.CNPJCPF + "' alterado:\n");
            }

            // Returns either the header plus change lines or an empty string; Update stores this
            // text unchanged as the Log of the audit entry.
            return texto.ToString();
        }
    }
}
