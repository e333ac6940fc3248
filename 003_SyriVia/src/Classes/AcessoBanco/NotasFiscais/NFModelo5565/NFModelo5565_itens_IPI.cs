/*
 * Reads and writes rows of the NFModelo5565_itens_IPI table through one Connection object that the
 * constructor creates and every method shares, each method setting its SQL text and parameters on
 * that connection's command before running it. Every public method first checks for a UsuarioBO.
 * Without one, writes return a failed ErrorComando with LinhasAfetadas = -1 and reads return null.
 * Insert, Update and Delete record an audit entry through Logs once the database reports success,
 * with the message text built by the private getLog* helpers. Update and Delete first load the
 * current row with SelectByGUID so the log can describe what was there before.
 * SelectDataToDatatable serves paged, filtered, sorted lists for a grid request and writes the
 * totals back into the request object.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_itens_IPI
    {
        /// <summary>
        /// Created once in the constructor and reused by every method, so CommandText and
        /// Parameters are set on this same command object for each query.
        /// </summary>
        Connection _cn;
        UsuarioBO _userBO;
        /// <summary>
        /// Holds the identity of the last row created by Insert; it is reset to 0 before each
        /// insert, so it stays 0 when the insert returns no row.
        /// </summary>
        long _id;
        public long _ID { get => _id; set => _id = value; }
        /// <summary>
        /// Table label reused as the prefix of every audit message; getLogUpdate also lowercases it
        /// inside each per-field line.
        /// </summary>
        string strItem = "NFModelo5565_itens_IPI";

        /// <summary>
        /// The user is optional here, but without it every public method stops at its null check,
        /// so callers that need data must pass one.
        /// </summary>
        public NFModelo5565_itens_IPI(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Reads the row before deleting it, because the log text and the logged IDTabela come from
        /// that row and cannot be read once it is gone. The log entry is written only when at least
        /// one row was deleted, so deleting an unknown GUID returns the ErrorComando with no audit
        /// entry.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Looked up by the same GUID that the DELETE uses, so old.ID is the identity
                // recorded in the log.
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI old = SelectByGUID(GUID);
                string log = this.getLogDelete(old.CST.ToString());

                // The parameter and the column sit on opposite sides of the equality, which
                // matches the same rows as GUID = @GUID.
                string comandoSQL = String.Format(@"DELETE FROM NFModelo5565_itens_IPI WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // ExecutaComando reports the affected row count, which decides below whether
                // anything is logged.
                ErrorComando er = _cn.ExecutaComando();

                if (er.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit entry is swallowed, so a logging
                    // failure never changes the ErrorComando handed back for a delete that already
                    // happened.
                    try
                    {
                        Logs logAux = new Logs();
                        AcessoDados.Logs logClasse = new AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = old.ID;
                        logClasse.Tabela = "NFModelo5565_itens_IPI";
                        logClasse.Tela = "NFModelo5565_itens_IPI";
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return er;
            }
            // Returned without touching the database when the instance was built without a user.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// On success the new identity and GUID are written back into the passed object as well as
        /// into _ID, so the caller can use classe.ID and classe.GUID straight after the call.
        /// </summary>
        public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe)
        {
            if (_userBO != null)
            {
                // Built from the CST value before the insert runs; the same text is logged only if
                // a row comes back.
                string log = this.getLogInsert(classe.CST.ToString());

                // The INSERT text is passed, with the table name and identity column name, to
                // Utils.Get_InsertSQL_DBCCCHECKIDENT, and its result becomes the command text. The
                // OUTPUT clause returns the new ID and GUID as a result set, which is why the
                // command runs through ExecutaSelect rather than ExecutaComando.
                string comandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_itens_IPI", "ID", String.Format(@"
					INSERT INTO NFModelo5565_itens_IPI 
					(NFItenID, NotaFiscalID, ClasseEnquadramento, CNPJProdutor, CodigoSelo, 
                    QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, Aliquota, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NFItenID, @NotaFiscalID, @ClasseEnquadramento, @CNPJProdutor, @CodigoSelo, @QuantidadeSelo, 
					@CodigoEnquadramento, @Tipo, @CST, @BaseCalculo, @Quantidade, @Valor, @Aliquota, @CadastroID)"));

                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClasseEnquadramento", classe.ClasseEnquadramento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJProdutor", classe.CNPJProdutor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoSelo", classe.CodigoSelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeSelo", classe.QuantidadeSelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoEnquadramento", classe.CodigoEnquadramento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                // CadastroID comes from the logged-in user, not from the passed object, so any
                // CadastroID set on classe is ignored on insert.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _id = 0;

                ErrorComando er = new ErrorComando();
                // A failed insert leaves er.Success false or returns no rows, and then neither _id
                // nor classe is updated.
                DataTable dt = _cn.ExecutaSelect(ref er);

                if (er.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID is read through its text form and parsed, which accepts whatever
                    // integer type the column returns.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    // Unboxing cast: the column must come back as a uniqueidentifier, or this
                    // throws InvalidCastException.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];
                    // As in Delete, an exception while logging is swallowed, so the insert result
                    // stands either way.
                    try
                    {
                        Logs logAux = new Logs();
                        AcessoDados.Logs logClasse = new AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = classe.ID;
                        logClasse.Tabela = "NFModelo5565_itens_IPI";
                        logClasse.Tela = "NFModelo5565_itens_IPI";
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return er;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// The row is found by classe.GUID, and the old copy is read first so getLogUpdate can list
        /// each field that changed.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI old = SelectByGUID(classe.GUID);
                // The log text may be empty when nothing differs; it is still written whenever the
                // UPDATE reports affected rows.
                string log = this.getLogUpdate(old, classe);
                // The SET list leaves out NFItenID, NotaFiscalID and CadastroID, so those columns
                // keep the values they had at insert time whatever the passed object holds.
                string comandoSQL = String.Format(@"
						UPDATE NFModelo5565_itens_IPI SET 
						ClasseEnquadramento = @ClasseEnquadramento, 
						CNPJProdutor = @CNPJProdutor, 
						CodigoSelo = @CodigoSelo, 
						QuantidadeSelo = @QuantidadeSelo, 
						CodigoEnquadramento = @CodigoEnquadramento, 
						Tipo = @Tipo, 
						Quantidade = @Quantidade, 
						CST = @CST, 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						Aliquota = @Aliquota
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClasseEnquadramento", classe.ClasseEnquadramento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJProdutor", classe.CNPJProdutor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoSelo", classe.CodigoSelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeSelo", classe.QuantidadeSelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoEnquadramento", classe.CodigoEnquadramento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));

                // Zero affected rows, for example an unknown GUID, returns the result without any
                // log entry.
                ErrorComando er = _cn.ExecutaComando();

                if (er.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logAux = new Logs();
                        AcessoDados.Logs logClasse = new AcessoDados.Logs();
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = old.ID;
                        logClasse.Tabela = "NFModelo5565_itens_IPI";
                        logClasse.Tela = "NFModelo5565_itens_IPI";
                        logClasse.Log = log;
                        logClasse.IP = _userBO.IP;
                        logAux.Insert(logClasse);
                    }
                    catch { }
                }
                return er;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Builds one paged query for a grid request: tenant restriction through the parent
        /// NFModelo5565 rows, optional Ativo and CST filters, a whitelisted sort column,
        /// OFFSET/FETCH paging, and totals read back into datatable.recordsTotal and
        /// recordsFiltered. When no rows come back it returns an empty list and leaves both totals
        /// as they were.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
            {
                return null;
            }
            var valores = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI>();
            var sql = new StringBuilder();
            
            string filtroAtivo = "";
            // Only a column whose data name is exactly "Ativo" contributes to this filter; if it
            // is missing, no Ativo condition is added.
            Column colunaAtivo = datatable.columns.Find(x => x.data == "Ativo");
            if (colunaAtivo != null)
            {
                if (!String.IsNullOrEmpty(colunaAtivo.search.value))
                {
                    filtroAtivo = String.Join(",", colunaAtivo.search.value.GetValue<string>(""));
                }
            }
            var valoresAtivo = new List<string>();
            // Splits the comma list into trimmed values, so "1, 0" becomes "1" and "0".
            if (!String.IsNullOrEmpty(filtroAtivo))
            {
                foreach (string valorAtivo in filtroAtivo.Split(','))
                {
                    valoresAtivo.Add(valorAtivo.Trim());
                }
            }
            // Each value becomes a numbered placeholder rather than literal SQL text; for "1, 0"
            // this produces " AND Ativo in (@Ativo0,@Ativo1)", and the loop further down binds
            // those names in the same order.
            filtroAtivo = valoresAtivo.Count == 0 ? "" : " AND Ativo in (" + String.Join(",", valoresAtivo.Select((v, i) => "@Ativo" + i)) + ")";
            // Shared FROM/WHERE text used by both the count query and the page query, so the total
            // and the page rows always come from the same filter. Rows are limited to notes whose
            // EmpresaID equals the user's company.
            string filtroWhere = $@"       FROM NFModelo5565_itens_IPI WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {filtroAtivo}
                                AND (@CST IS NULL OR CST LIKE '%' + @CST + '%' )
                                ";

            // A recordsTotal of 0 is read as not yet counted: a COUNT_BIG over the filtered rows
            // is stored in @QuantidadeTotal. Any other value is written as a number literal into
            // the select list instead, skipping the extra count.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(filtroWhere + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH trims the rows, so every
            // returned row carries the count of all filtered rows, not just the page. With 57
            // matches, start 50 and length 10, seven rows come back and each shows Resultados 57.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, ClasseEnquadramento, CNPJProdutor, CodigoSelo, QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, Aliquota, CadastroID, DataCadastro 
                ");
            sql.AppendLine(filtroWhere);

            // Only the first sort entry is used; further entries in datatable.order are ignored.
            if (datatable.order.Count > 0)
            {
                var ordenar = datatable.order[0];
                var coluna = datatable.columns[ordenar.column];
                var colunaName = coluna.data;
                // The grid's GUID column is sorted by ID instead.
                if (coluna.data == "GUID")
                {
                    colunaName = "ID";
                }
                // ORDER BY cannot take a parameter, so the column name is checked against this
                // fixed list and any other name falls back to ID; only names from this list ever
                // reach the SQL text.
                string[] colunasPermitidas = { "ID", "NFItenID", "NotaFiscalID", "ClasseEnquadramento", "CNPJProdutor", "CodigoSelo", "QuantidadeSelo", "CodigoEnquadramento", "Tipo", "CST", "BaseCalculo", "Quantidade", "Valor", "Aliquota", "CadastroID", "DataCadastro" };
                if (Array.IndexOf(colunasPermitidas, colunaName) < 0)
                {
                    colunaName = "ID";
                }
                // Case-insensitive: "desc" or "DESC" sorts descending, and anything else,
                // including "up", sorts ascending.
                string direcao = ordenar.dir.ToUpper() == "DESC" ? "DESC" : "ASC";
                // @Start is the zero-based number of rows to skip and @Length the page size, so
                // start 20 and length 10 return rows 21 to 30 of the sorted result.
                sql.AppendLine($"ORDER BY {colunaName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // Without a sort request, the rows are ordered by position 1 of the select list,
                // descending.
                sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sql.ToString();

            // Bound to the user's company so the subquery in filtroWhere keeps only that company's
            // notes.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (String.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()));
            // Binds @Ativo0, @Ativo1 and so on in the same order as the placeholders built above.
            for (int i = 0; i < valoresAtivo.Count; i++)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, valoresAtivo[i]);
            }
            
            // A null search value becomes an empty string. In the LIKE test '%' + '' + '%' matches
            // every non-null CST, so an empty box filters nothing; a value such as "5" matches any
            // CST whose text contains 5, for example 5, 50 or 15.
            _cn.ComandoSQL.Parameters.AddWithValue("@CST", datatable.columns.Find(x => x.data == "CST").search.value == null ? "" : datatable.columns.Find(x => x.data == "CST").search.value.Trim());
            
            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
            // A failed query and an empty page are handled alike: no objects are built and the
            // totals are not touched.
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var classe = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI();
                    // ID is parsed from text, while the other columns are unboxed directly and
                    // must come back as exactly the CLR type in the cast.
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    // Unboxing casts: a bigint column is needed for (long), an int column for
                    // (int) and a decimal column for (decimal); a DBNull or a different numeric
                    // type throws InvalidCastException.
                    classe.NFItenID = (long)dr["NFItenID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    // ToString on a DBNull value gives an empty string, so a null text column maps
                    // to "" rather than null.
                    classe.ClasseEnquadramento = dr["ClasseEnquadramento"].ToString();
                    classe.CNPJProdutor = dr["CNPJProdutor"].ToString();
                    classe.CodigoSelo = dr["CodigoSelo"].ToString();
                    classe.QuantidadeSelo = (decimal)dr["QuantidadeSelo"];
                    classe.CodigoEnquadramento = dr["CodigoEnquadramento"].ToString();
                    classe.Tipo = dr["Tipo"].ToString();
                    classe.CST = (int)dr["CST"];
                    classe.BaseCalculo = (decimal)dr["BaseCalculo"];
                    classe.Quantidade = (decimal)dr["Quantidade"];
                    classe.Valor = (decimal)dr["Valor"];
                    classe.Aliquota = (decimal)dr["Aliquota"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    valores.Add(classe);
                }
                // Both totals come from the first row, since every row carries the same values;
                // GetValue<long>(0) supplies the fallback used when the value cannot be read.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }
            
            // An empty list here means no matching rows or a failed query; null is returned only
            // when there is no user.
            return valores;
        }

        /// <summary>
        /// Returns null both when no row has that ID and when the query fails, so callers cannot
        /// tell the two apart from the return value.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI SelectByID(long ID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string comandoSQL = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, ClasseEnquadramento, CNPJProdutor, CodigoSelo, 
				QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, 
				Aliquota, CadastroID, DataCadastro
				FROM NFModelo5565_itens_IPI WITH (NOLOCK) 
				WHERE ID = @ID");
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
            // ID is unique for this lookup, so only the first row is mapped.
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI();
                classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
                classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                classe.ClasseEnquadramento = dt.Rows[0]["ClasseEnquadramento"].ToString();
                classe.CNPJProdutor = dt.Rows[0]["CNPJProdutor"].ToString();
                classe.CodigoSelo = dt.Rows[0]["CodigoSelo"].ToString();
                classe.QuantidadeSelo = (decimal)dt.Rows[0]["QuantidadeSelo"];
                classe.CodigoEnquadramento = dt.Rows[0]["CodigoEnquadramento"].ToString();
                classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                classe.CST = (int)dt.Rows[0]["CST"];
                classe.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                classe.Quantidade = (decimal)dt.Rows[0]["Quantidade"];
                classe.Valor = (decimal)dt.Rows[0]["Valor"];
                classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }

        /// <summary>
        /// Update and Delete both depend on this lookup for their log text and logged ID.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string comandoSQL = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, ClasseEnquadramento, CNPJProdutor, CodigoSelo, 
				QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, 
				Aliquota, CadastroID, DataCadastro
				FROM NFModelo5565_itens_IPI WITH (NOLOCK) 
				WHERE GUID = @GUID");
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
            // No row or a failed query falls through to the null return below.
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI();
                classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
                classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                classe.ClasseEnquadramento = dt.Rows[0]["ClasseEnquadramento"].ToString();
                classe.CNPJProdutor = dt.Rows[0]["CNPJProdutor"].ToString();
                classe.CodigoSelo = dt.Rows[0]["CodigoSelo"].ToString();
                classe.QuantidadeSelo = (decimal)dt.Rows[0]["QuantidadeSelo"];
                classe.CodigoEnquadramento = dt.Rows[0]["CodigoEnquadramento"].ToString();
                classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                classe.CST = (int)dt.Rows[0]["CST"];
                classe.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                classe.Quantidade = (decimal)dt.Rows[0]["Quantidade"];
                classe.Valor = (decimal)dt.Rows[0]["Valor"];
                classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                return classe;
            }
            return null;
        }

        /// <summary>
        /// The XYZ argument is sent as an untyped parameter and compared against an XYZ column in
        /// the WHERE clause.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }
            string comandoSQL = String.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, ClasseEnquadramento, CNPJProdutor, CodigoSelo, 
				QuantidadeSelo, CodigoEnquadramento, Tipo, CST, BaseCalculo, Quantidade, Valor, 
				Aliquota, CadastroID, DataCadastro
				FROM NFModelo5565_itens_IPI WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
            if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                // The list is created only when at least one row comes back, so an empty result is
                // null here, not an empty list, unlike SelectDataToDatatable.
                List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI> lista = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI>();
                foreach (DataRow dr in dt.Rows)
                {
                    AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI();
                    classe.ID = long.Parse(dr["ID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NFItenID = (long)dr["NFItenID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.ClasseEnquadramento = dr["ClasseEnquadramento"].ToString();
                    classe.CNPJProdutor = dr["CNPJProdutor"].ToString();
                    classe.CodigoSelo = dr["CodigoSelo"].ToString();
                    classe.QuantidadeSelo = (decimal)dr["QuantidadeSelo"];
                    classe.CodigoEnquadramento = dr["CodigoEnquadramento"].ToString();
                    classe.Tipo = dr["Tipo"].ToString();
                    classe.CST = (int)dr["CST"];
                    classe.BaseCalculo = (decimal)dr["BaseCalculo"];
                    classe.Quantidade = (decimal)dr["Quantidade"];
                    classe.Valor = (decimal)dr["Valor"];
                    classe.Aliquota = (decimal)dr["Aliquota"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];
                    lista.Add(classe);
                }
                return lista;
            }
            return null;
        }

        /// <summary>
        /// The Nome argument is the row's CST as text, so a row with CST 50 gives
        /// "NFModelo5565_itens_IPI '50' excluído.".
        /// </summary>
        string getLogDelete(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");
            return sb.ToString();
        }

        /// <summary>
        /// Same shape as the delete message with "inserido." at the end; Insert passes the CST of
        /// the object being saved.
        /// </summary>
        string getLogInsert(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' inserido.");
            return sb.ToString();
        }

        /// <summary>
        /// Compares each field of the stored row with the incoming one and adds one line per
        /// difference. When nothing differs it returns an empty string, and when something does it
        /// puts a header with the new CST in front.
        /// </summary>
        string getLogUpdate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI OLD, AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI NEW)
        {
            StringBuilder sb = new StringBuilder();

            // Update finds the old row by this same GUID, so in that path this comparison does not
            // differ.
            if (OLD.GUID != NEW.GUID)
            {
                sb.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }

            // NFItenID, NotaFiscalID, CadastroID and DataCadastro are compared as well, although
            // Update does not write those columns.
            if (OLD.NFItenID != NEW.NFItenID)
            {
                sb.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            }

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                sb.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }

            if (OLD.ClasseEnquadramento != NEW.ClasseEnquadramento)
            {
                sb.Append("ClasseEnquadramento do " + strItem.ToLower() + " alterado de '" + OLD.ClasseEnquadramento + "' para '" + NEW.ClasseEnquadramento + "'.\n");
            }

            if (OLD.CNPJProdutor != NEW.CNPJProdutor)
            {
                sb.Append("CNPJProdutor do " + strItem.ToLower() + " alterado de '" + OLD.CNPJProdutor + "' para '" + NEW.CNPJProdutor + "'.\n");
            }

            if (OLD.CodigoSelo != NEW.CodigoSelo)
            {
                sb.Append("CodigoSelo do " + strItem.ToLower() + " alterado de '" + OLD.CodigoSelo + "' para '" + NEW.CodigoSelo + "'.\n");
            }

            // Decimal values are written with ToString(), so the text follows the current
            // culture's decimal separator.
            if (OLD.QuantidadeSelo != NEW.QuantidadeSelo)
            {
                sb.Append("QuantidadeSelo do " + strItem.ToLower() + " alterado de '" + OLD.QuantidadeSelo.ToString() + "' para '" + NEW.QuantidadeSelo.ToString() + "'.\n");
            }

            if (OLD.CodigoEnquadramento != NEW.CodigoEnquadramento)
            {
                sb.Append("CodigoEnquadramento do " + strItem.ToLower() + " alterado de '" + OLD.CodigoEnquadramento + "' para '" + NEW.CodigoEnquadramento + "'.\n");
            }

            if (OLD.Tipo != NEW.Tipo)
            {
                sb.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
            }

            if (OLD.CST != NEW.CST)
            {
                sb.Append("CST do " + strItem.ToLower() + " alterado de '" + OLD.CST.ToString() + "' para '" + NEW.CST.ToString() + "'.\n");
            }

            if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                sb.Append("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
            }

            if (OLD.Quantidade != NEW.Quantidade)
            {
                sb.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
            }

            if (OLD.Valor != NEW.Valor)
            {
                sb.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");
            }

            if (OLD.Aliquota != NEW.Aliquota)
            {
                sb.Append("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
            }

            if (OLD.CadastroID != NEW.CadastroID)
            {
                sb.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }

            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                sb.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header is added only when at least one line was written, so an update that
            // changes nothing logs an empty string.
            if (sb.ToString() != "")
            {
                // Inserted at position 0 so the header comes before the change lines; with Valor
                // changed from 10 to 12 on CST 50 the result is "NFModelo5565_itens_IPI '50'
                // alterado:\n" followed by "Valor do nfmodelo5565_itens_ipi alterado de '10' para
                // '12'.\n".
                sb.Insert(0, strItem + " '" + NEW.CST.ToString() + "' alterado:\n");
            }
            return sb.ToString();
        }
    }
}
