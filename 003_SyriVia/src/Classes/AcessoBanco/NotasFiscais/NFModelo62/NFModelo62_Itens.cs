/*
 * Reads and writes the item rows of NFModelo62_Itens and runs the monthly SICI/DICI reports that
 * join those items with their notes, recipients, tax tables and services. Every database call goes
 * through the one Connection made by the constructor. Each call sets the command text and adds
 * parameters, then calls ExecutaComando for writes or ExecutaSelect for reads. Insert, Update and
 * Delete first normalise or look up the item, then write an audit entry through the Logs classes
 * once the write succeeds, and they swallow any failure while logging. Each reader maps its own
 * rows, and all of them share ParseCfopValue. The report queries splice in SQL fragments from
 * DiciServicoSql62 and use placeholder OUTER APPLY blocks when optional tables are absent.
 */
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Policy;
using System.Text;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Each instance holds one Connection and an optional user. Without a user, most public methods
    /// return null, an empty list or a failed ErrorComando. The SICI/DICI period methods run
    /// whether or not a user is present.
    /// </summary>
    public class NFModelo62_Itens
    {
        /// <summary>
        /// Created once in the constructor. Every query method writes its SQL into _cn.ComandoSQL
        /// and runs it, so all calls on one instance share the command text and the parameter
        /// collection.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Supplies EmpresaID and UserID for filters, for CadastroID and for log entries. Both are
        /// read with .Value, so a user whose id is null throws InvalidOperationException wherever
        /// that happens outside the log try blocks.
        /// </summary>
        SyriVia.BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the key produced by the last Insert on this instance. Insert resets it to 0 at the
        /// start and sets it from the OUTPUT value only when the insert returns a row.
        /// </summary>
        private long _nFItenID;
        public long _NFItenID
        {
            get { return _nFItenID; }
            set { _nFItenID = value; }
        }
        /// <summary>
        /// Label at the start of the texts built by the getLog helpers. getLogUpdate also
        /// lower-cases it inside each change line, giving nfmodelo62_itens.
        /// </summary>
        private string strItem = "NFModelo62_Itens";
        /// <summary>
        /// The user is optional, so the object can still be built for the period methods that never
        /// read _userBO. Without a user, writes are refused and most reads return null.
        /// </summary>
        public NFModelo62_Itens(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Turns a CFOP cell of any type into an int. Null becomes an empty string before
        /// Utils.FiltraNumeros, and the filtered text is parsed with int.TryParse, so text that
        /// does not parse yields 0 instead of throwing. For example, a filtered text of 5307 gives
        /// 5307, while a digit string too long for int makes TryParse fail and also returns 0.
        /// </summary>
        private static int ParseCfopValue(object value)
        {
            string cfopDigits = Utils.FiltraNumeros(value?.ToString() ?? string.Empty);
            return int.TryParse(cfopDigits, out int cfop) ? cfop : 0;
        }

        /// <summary>
        /// Runs on every description before Insert and Update. Null becomes empty, the text is
        /// trimmed, passed through Utils.RemoveTwoTab and trimmed again, then cut to its first 120
        /// characters. A 150-character description keeps characters 0 to 119, and one of 120
        /// characters or fewer is kept whole. Truncation comes last, so a cut can end on a space.
        /// </summary>
        private static string NormalizarDescricaoItem(string descricao)
        {
            descricao = Utils.RemoveTwoTab((descricao ?? string.Empty).Trim()).Trim();
            return descricao.Length > 120 ? descricao.Substring(0, 120) : descricao;
        }

        /// <summary>
        /// Reads the row before deleting it, because the audit entry takes its IDTabela from that
        /// row and the row cannot be read once it is gone. The ErrorComando from ExecutaComando is
        /// returned unchanged, so the caller sees the database outcome whether or not the log was
        /// written.
        /// </summary>
        public ErrorComando Delete(long NFItenID)
        {
            if (_userBO != null)
            {
                // SelectByID returns null when no row has this key. The DELETE below then removes
                // nothing, and the audit step is skipped.
                var notaFiscalItem = SelectByID(NFItenID);
                string log = getLogDelete(NFItenID.ToString());

                string sql = string.Format(@"DELETE FROM NFModelo62_Itens WHERE @NFItenID = NFItenID");

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));

                ErrorComando objErro = _cn.ExecutaComando();

                // Only a delete that removed at least one row is logged. Zero affected rows skips
                // the audit step entirely.
                if (objErro.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logBanco = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        // EmpresaID and UserID are read with .Value inside the try block. A null
                        // id here loses only the log entry and does not fail the delete, which has
                        // already been committed.
                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = notaFiscalItem.NFItenID;
                        logClasse.Tabela = "NFModelo62_Itens";
                        logClasse.Tela = "NFModelo62_Itens";
                        logClasse.Log = log;
                        logBanco.Insert(logClasse);
                    }
                    catch
                    {
                        // Falha de log não deve impactar a operação principal.
                    }
                }

                return objErro;
            }
            else
            {
                // No SQL runs without a user. LinhasAfetadas -1 and Success false mark the
                // refusal, and the message names the action.
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }
        }
        /// <summary>
        /// Normalises the description and the third-party CNPJ before binding, so the values
        /// written and the values left on classe match. On success the generated key goes back to
        /// both classe.NFItenID and _NFItenID. A run that succeeds without returning the key is
        /// turned into an error.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens classe)
        {
            if (_userBO != null)
            {
                classe.Descricao = NormalizarDescricaoItem(classe.Descricao);
                // Normalizar receives the classification code as well as the current CNPJ. A null
                // result is sent as DBNull when the parameters are bound below.
                classe.CNPJCobrTerc = CnpjCobrancaTerceiros62.Normalizar(classe.CodigoClassificacao, classe.CNPJCobrTerc);

                string log = getLogInsert(classe.NFItenID.ToString());
                // OUTPUT INSERTED.NFItenID makes the INSERT return the key the database assigned
                // as a one-row result. That is why this statement runs through ExecutaSelect
                // rather than ExecutaComando.
                string sql = @"INSERT INTO NFModelo62_Itens
										(NotaFiscalID, IDIntegracaoNota, IDIntegracaoItem, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro, CadastroID)
										OUTPUT INSERTED.NFItenID
										VALUES 
										(@NotaFiscalID, @IDIntegracaoNota, @IDIntegracaoItem, @Codigo, @Descricao, @CNPJLD, @CNPJCobrTerc, @CodigoClassificacao, @CFOP, @Unidade, @QuantidadeFat, @ValorUnit, @ValorTotal, @UnidadeTrib, @QuantidadeTrib, @ValorUnitTrib, @Desconto, @Outro, @CadastroID)";
                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                // The integration ids are optional. A null reference is replaced by DBNull.Value
                // because SqlClient does not send a parameter whose Value is null as SQL NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDIntegracaoNota", (object)classe.IDIntegracaoNota ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDIntegracaoItem", (object)classe.IDIntegracaoItem ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                // A CNPJLD that is empty or only whitespace is stored as NULL, not as blank text.
                // Update applies the same rule.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJLD", !string.IsNullOrWhiteSpace(classe.CNPJLD) ? classe.CNPJLD : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCobrTerc", (object)classe.CNPJCobrTerc ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClassificacao", classe.CodigoClassificacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", classe.CFOP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeFat", classe.QuantidadeFat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeTrib", classe.QuantidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitTrib", classe.ValorUnitTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
                // CadastroID records the inserting user. Update leaves this column out of its SET
                // list, so the creator stays on the row.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Cleared before the insert runs, so a failed insert leaves 0 here instead of the
                // key from an earlier insert on the same instance.
                this._nFItenID = 0;

                ErrorComando objErro = new ErrorComando();
                // ExecutaSelect reports success or failure through the ref argument and returns
                // the result table separately.
                DataTable dt = _cn.ExecutaSelect(ref objErro);

                // Success needs both a successful command and at least one returned row. The key
                // is read as text and parsed, so int and bigint key columns both work.
                if (objErro.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Both the instance property and the caller's object receive the new key. The
                    // caller can keep using classe knowing its NFItenID is now set.
                    this._nFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());
                    classe.NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());

                    // The audit entry is written only after the key is known, so IDTabela points
                    // at the row just created.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logBanco = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = classe.NFItenID;
                        logClasse.Tabela = "NFModelo62_Itens";
                        logClasse.Tela = "NFModelo62_Itens";
                        logClasse.Log = log;
                        logBanco.Insert(logClasse);
                    }
                    catch
                    {
                        // Falha de log não deve impactar a operação principal.
                    }
                }
                else if (objErro.Success)
                {
                    // A successful command that returned no row becomes a failure with
                    // LinhasAfetadas -1 and a message. A command that failed keeps its own
                    // ErrorComando as it came back.
                    objErro.LinhasAfetadas = -1;
                    objErro.Success = false;
                    objErro.Mensagem = "O insert do item da NFCom não retornou o NFItenID gerado.";
                }

                return objErro;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }
        /// <summary>
        /// Normalises the same two fields as Insert and reads the current row to build a change
        /// log. It then overwrites the editable columns of the row with this NFItenID. The audit
        /// entry is written only when the database reports a changed row.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens classe)
        {
            if (_userBO != null)
            {
                classe.Descricao = NormalizarDescricaoItem(classe.Descricao);
                classe.CNPJCobrTerc = CnpjCobrancaTerceiros62.Normalizar(classe.CodigoClassificacao, classe.CNPJCobrTerc);

                // Fetched before the UPDATE so that getLogUpdate can compare the stored values
                // with the already normalised new values.
                var notaFiscalItem = SelectByID(classe.NFItenID);

                // When no stored row is found, the log text stays empty and no old values are
                // compared.
                string log = notaFiscalItem != null ? getLogUpdate(notaFiscalItem, classe) : string.Empty;

                // The columns absent from this SET list (NotaFiscalID, IDIntegracaoNota,
                // IDIntegracaoItem and CadastroID) keep the values written by Insert.
                string sql = $@"
						UPDATE NFModelo62_Itens SET 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						CNPJLD = @CNPJLD, CNPJCobrTerc = @CNPJCobrTerc,
						CodigoClassificacao = @CodigoClassificacao, 
						CFOP = @CFOP, 
						Unidade = @Unidade, 
						QuantidadeFat = @QuantidadeFat, 
						ValorUnit = @ValorUnit, 
						ValorTotal = @ValorTotal, 
						Desconto = @Desconto, 
						UnidadeTrib = @UnidadeTrib, 
						QuantidadeTrib = @QuantidadeTrib, 
						ValorUnitTrib = @ValorUnitTrib, 
						Outro = @Outro
						WHERE NFItenID = @NFItenID";

                _cn.ComandoSQL.CommandText = sql;

                // SqlClient binds parameters by name, so the order of these Add calls does not
                // have to follow the placeholders in the statement.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJLD", !string.IsNullOrWhiteSpace(classe.CNPJLD) ? classe.CNPJLD : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCobrTerc", (object)classe.CNPJCobrTerc ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClassificacao", classe.CodigoClassificacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", classe.CFOP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeFat", classe.QuantidadeFat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeTrib", classe.QuantidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitTrib", classe.ValorUnitTrib));

                ErrorComando objErro = _cn.ExecutaComando();

                // Logged only when a row changed. The entry's IDTabela is taken from the row read
                // before the update.
                if (objErro.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logBanco = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        logClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logClasse.CadastroID = _userBO.UserID.Value;
                        logClasse.IDTabela = notaFiscalItem.NFItenID;
                        logClasse.Tabela = "NFModelo62_Itens";
                        logClasse.Tela = "NFModelo62_Itens";
                        logClasse.Log = log;
                        logBanco.Insert(logClasse);
                    }
                    catch
                    {
                        // Falha de log não deve impactar a operação principal.
                    }
                }

                return objErro;
            }
            else
            {
                // Refusal without a user: nothing is read or written, and the result is marked
                // with -1 and Success false.
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }
        /// <summary>
        /// Returns every item of the user's company as a raw DataTable. ORDER BY 1 sorts by
        /// NFItenID, the first selected column, highest key first. Without a user it returns null
        /// rather than an empty table.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                // WITH (NOLOCK) reads without taking shared locks, so results can include
                // uncommitted rows. The same hint appears on most table reads in this class.
                // string.Format has no arguments here and leaves the text unchanged.
                string sql = string.Format(@"
				SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro
				FROM NFModelo62_Itens WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                // The ErrorComando filled by ExecutaSelect is not inspected, so a caller can judge
                // failure only from the returned table.
                ErrorComando objErro = new ErrorComando();

                return _cn.ExecutaSelect(ref objErro);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Serves one page of a grid paging request. It builds the filter, an optional total count,
        /// the page query and the ordering as text, binds the paging values, maps the rows, and
        /// writes recordsTotal and recordsFiltered back into the request object. Without a user it
        /// returns null. When no row matches, it returns an empty list and leaves both counters as
        /// they were.
        /// </summary>
        public List<Dados.NFModelo62_Itens> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            List<Dados.NFModelo62_Itens> listarDados = new List<Dados.NFModelo62_Itens>();

            StringBuilder sql = new StringBuilder();

            string queryAtivo = "";

            // Takes the search value of the column named Ativo, if that column exists, as the
            // candidate status list. It is used only if it passes the character check below.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value)) queryAtivo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));

            // The status list is concatenated into the SQL instead of bound as a parameter, so
            // only digits and commas are accepted and anything else removes the filter. For
            // example, 1,0 becomes AND Ativo in (1,0), while 1;x is discarded and items of every
            // status are listed.
            if (!System.Text.RegularExpressions.Regex.IsMatch(queryAtivo ?? "", "^[0-9,]*$"))
                queryAtivo = "";

            queryAtivo = (string.IsNullOrEmpty(queryAtivo) ? "" : " AND Ativo in (" + queryAtivo + ")");

            // Shared FROM/WHERE tail used by both the total count and the page query, so both
            // apply the same company and status filter. The key is compared as text with LIKE, so
            // searching 12 matches keys such as 12, 112 or 1203.
            string sqlBASE = @"       FROM NFModelo62_Itens WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + queryAtivo + @"
                                AND (@NFItenID IS NULL OR NFItenID LIKE '%' + @NFItenID + '%' )
                                ";

            // A recordsTotal of 0 tells this method that no total is known yet. The batch then
            // declares @QuantidadeTotal and counts every row under the same filter. When the
            // caller passes a non-zero total, it is written into the SELECT as a literal and the
            // count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(sqlBASE + "); ");
            }
            // COUNT_BIG(1) OVER() is evaluated over all rows that pass the WHERE clause, before
            // OFFSET/FETCH trims the page. So every returned row carries the full filtered count
            // in Resultados.
            sql.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro,
                {sqlBASE}");

            // Default ordering and page window. With start 20 and length 10, OFFSET/FETCH returns
            // the 21st to 30th rows of the ordered result.
            string textOrdenacao = "ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY";

            // Only the first requested sort column is used. order.column indexes the request's
            // columns list, so an index outside that list throws ArgumentOutOfRangeException.
            if (datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var column = datatable.columns[order.column];

                string columnName = column.data;

                // The grid's GUID column is sorted by NFItenID, because GUID is not among the
                // selected columns.
                if (column.data == "GUID")
                {
                    columnName = "NFItenID";
                }

                // The column name is pasted into ORDER BY, so only letters, digits and underscores
                // are allowed. An empty name, or one with any other character, falls back to
                // ordinal 1.
                if (string.IsNullOrEmpty(columnName) || !System.Text.RegularExpressions.Regex.IsMatch(columnName, "^[A-Za-z0-9_]+$"))
                    columnName = "1";

                // The direction is limited the same way: asc or ASC in any case gives ASC, and
                // every other value, empty included, gives DESC.
                string direcao = string.Equals(order.dir, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                textOrdenacao = $"ORDER BY {columnName} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY";
            }

            sql.AppendLine(textOrdenacao);


            _cn.ComandoSQL.CommandText = sql.ToString();

            // AddWithValue infers each SQL type from the CLR value. Start and length are bound
            // exactly as received in the request.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@NFItenID", datatable.columns.Find(x => x.data == "NFItenID").search.value != null ? datatable.columns.Find(x => x.data == "NFItenID").search.value.Trim() : "");

            ErrorComando objErro = new ErrorComando();

            DataTable dt = _cn.ExecutaSelect(ref objErro);

            // Unboxing casts such as (long) and (decimal) need the column to arrive as exactly
            // that CLR type, or InvalidCastException is thrown. CFOP goes through ParseCfopValue,
            // so there a number or text is accepted.
            if (objErro.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    Dados.NFModelo62_Itens classeDados = new Dados.NFModelo62_Itens();
                    classeDados.NFItenID = long.Parse(row["NFItenID"].ToString());
                    classeDados.NotaFiscalID = (long)row["NotaFiscalID"];
                    classeDados.Codigo = row["Codigo"].ToString();
                    classeDados.Descricao = row["Descricao"].ToString();
                    classeDados.CNPJLD = row["CNPJLD"].ToString();
                    classeDados.CNPJCobrTerc = row["CNPJCobrTerc"] == DBNull.Value ? null : row["CNPJCobrTerc"].ToString();
                    classeDados.CodigoClassificacao = row["CodigoClassificacao"].ToString();
                    classeDados.CFOP = ParseCfopValue(row["CFOP"]);
                    // Unidade is unboxed straight to the enum. This succeeds only when the stored
                    // value's boxed type is the enum's underlying integer type.
                    classeDados.Unidade = (Enuns.eUnidadeModelo62)row["Unidade"];
                    classeDados.QuantidadeFat = (decimal)row["QuantidadeFat"];
                    classeDados.ValorUnit = (decimal)row["ValorUnit"];
                    classeDados.ValorTotal = (decimal)row["ValorTotal"];
                    classeDados.UnidadeTrib = row["UnidadeTrib"].ToString();
                    classeDados.QuantidadeTrib = (decimal)row["QuantidadeTrib"];
                    classeDados.ValorUnitTrib = (decimal)row["ValorUnitTrib"];
                    classeDados.Desconto = (decimal)row["Desconto"];
                    classeDados.Outro = (decimal)row["Outro"];

                    listarDados.Add(classeDados);
                }

                // The counters come from the first row, since every row carries the same
                // QuantidadeTotal and Resultados. 0L is passed to GetValue as the fallback value.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }

            return listarDados;
        }
        /// <summary>
        /// Fetches one item by key and maps it with the same casts as the grid reader. It returns
        /// null when there is no user, the query fails or no row has the key. Delete and Update
        /// call it to capture the row before changing it.
        /// </summary>
        public Dados.NFModelo62_Itens SelectByID(long NFItenID)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro
				FROM NFModelo62_Itens WITH (NOLOCK)  WHERE NFItenID = @NFItenID");

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));

                ErrorComando objErro = new ErrorComando();

                DataTable dt = _cn.ExecutaSelect(ref objErro);

                if (objErro.Success && dt != null && dt.Rows.Count > 0)
                {
                    Dados.NFModelo62_Itens classe = new Dados.NFModelo62_Itens();
                    classe.NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());
                    classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    classe.Codigo = dt.Rows[0]["Codigo"].ToString();
                    classe.Descricao = dt.Rows[0]["Descricao"].ToString();
                    classe.CNPJLD = dt.Rows[0]["CNPJLD"].ToString();
                    classe.CNPJCobrTerc = dt.Rows[0]["CNPJCobrTerc"] == DBNull.Value ? null : dt.Rows[0]["CNPJCobrTerc"].ToString();
                    classe.CodigoClassificacao = dt.Rows[0]["CodigoClassificacao"].ToString();
                    classe.CFOP = ParseCfopValue(dt.Rows[0]["CFOP"]);
                    classe.Unidade = (Enuns.eUnidadeModelo62)dt.Rows[0]["Unidade"];
                    classe.QuantidadeFat = (decimal)dt.Rows[0]["QuantidadeFat"];
                    classe.ValorUnit = (decimal)dt.Rows[0]["ValorUnit"];
                    classe.ValorTotal = (decimal)dt.Rows[0]["ValorTotal"];
                    classe.UnidadeTrib = dt.Rows[0]["UnidadeTrib"].ToString();
                    classe.QuantidadeTrib = (decimal)dt.Rows[0]["QuantidadeTrib"];
                    classe.ValorUnitTrib = (decimal)dt.Rows[0]["ValorUnitTrib"];
                    classe.Desconto = (decimal)dt.Rows[0]["Desconto"];
                    classe.Outro = (decimal)dt.Rows[0]["Outro"];
                    return classe;
                }
                else
                {
                    return null; // Retorna null se não houver dados
                }
            }

            return null;
        }
        /// <summary>
        /// Lists a note's items in key order, using the internal query builder and row mapper. A
        /// failed query and a note without items both give null, not an empty list.
        /// </summary>
        public List<Dados.NFModelo62_Itens> SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO != null)
            {
                string sql = BuildItems62PrintQuery();

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

                ErrorComando objErro = new ErrorComando();

                DataTable dt = _cn.ExecutaSelect(ref objErro);

                // Only the status is checked here. An empty table reaches MapItems62PrintRows,
                // which also returns null for it.
                if (!objErro.Success)
                    return null;

                return MapItems62PrintRows(dt);
            }

            return null;
        }

        internal string BuildItems62PrintQuery()
        {
            return string.Format(@"
				SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro
				FROM NFModelo62_Itens WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID
				ORDER BY NFItenID ASC");
        }

        /// <summary>
        /// Static, so it needs neither a connection nor a user. It maps the rows in table order and
        /// returns null for a null or empty table, never an empty list.
        /// </summary>
        internal static List<Dados.NFModelo62_Itens> MapItems62PrintRows(DataTable dt)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                List<Dados.NFModelo62_Itens> listarDados = new List<Dados.NFModelo62_Itens>();

                foreach (DataRow row in dt.Rows)
                {
                    Dados.NFModelo62_Itens classe = new Dados.NFModelo62_Itens();
                    classe.NFItenID = long.Parse(row["NFItenID"].ToString());
                    classe.NotaFiscalID = (long)row["NotaFiscalID"];
                    classe.Codigo = row["Codigo"].ToString();
                    classe.Descricao = row["Descricao"].ToString();
                    classe.CNPJLD = row["CNPJLD"].ToString();
                    classe.CNPJCobrTerc = row["CNPJCobrTerc"] == DBNull.Value ? null : row["CNPJCobrTerc"].ToString();
                    classe.CodigoClassificacao = row["CodigoClassificacao"].ToString();
                    classe.CFOP = ParseCfopValue(row["CFOP"]);
                    classe.Unidade = (Enuns.eUnidadeModelo62)row["Unidade"];
                    classe.QuantidadeFat = (decimal)row["QuantidadeFat"];
                    classe.ValorUnit = (decimal)row["ValorUnit"];
                    classe.ValorTotal = (decimal)row["ValorTotal"];
                    classe.UnidadeTrib = row["UnidadeTrib"].ToString();
                    classe.QuantidadeTrib = (decimal)row["QuantidadeTrib"];
                    classe.ValorUnitTrib = (decimal)row["ValorUnitTrib"];
                    classe.Desconto = (decimal)row["Desconto"];
                    classe.Outro = (decimal)row["Outro"];

                    listarDados.Add(classe);
                }

                return listarDados;
            }
            else
            {
                return null; // Retorna null se não houver dados
            }
        }
        /// <summary>
        /// Same mapping as SelectByID, but the row is found by its GUID column. If several rows
        /// shared a GUID, only the first returned row would be mapped.
        /// </summary>
        public Dados.NFModelo62_Itens SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro
				FROM NFModelo62_Itens WITH (NOLOCK) 
				WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando objErro = new ErrorComando();

                DataTable dt = _cn.ExecutaSelect(ref objErro);

                if (objErro.Success && dt != null && dt.Rows.Count > 0)
                {
                    Dados.NFModelo62_Itens classe = new Dados.NFModelo62_Itens();
                    classe.NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());
                    classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    classe.Codigo = dt.Rows[0]["Codigo"].ToString();
                    classe.Descricao = dt.Rows[0]["Descricao"].ToString();
                    classe.CNPJLD = dt.Rows[0]["CNPJLD"].ToString();
                    classe.CNPJCobrTerc = dt.Rows[0]["CNPJCobrTerc"] == DBNull.Value ? null : dt.Rows[0]["CNPJCobrTerc"].ToString();
                    classe.CodigoClassificacao = dt.Rows[0]["CodigoClassificacao"].ToString();
                    classe.CFOP = ParseCfopValue(dt.Rows[0]["CFOP"]);
                    classe.Unidade = (Enuns.eUnidadeModelo62)dt.Rows[0]["Unidade"];
                    classe.QuantidadeFat = (decimal)dt.Rows[0]["QuantidadeFat"];
                    classe.ValorUnit = (decimal)dt.Rows[0]["ValorUnit"];
                    classe.ValorTotal = (decimal)dt.Rows[0]["ValorTotal"];
                    classe.UnidadeTrib = dt.Rows[0]["UnidadeTrib"].ToString();
                    classe.QuantidadeTrib = (decimal)dt.Rows[0]["QuantidadeTrib"];
                    classe.ValorUnitTrib = (decimal)dt.Rows[0]["ValorUnitTrib"];
                    classe.Desconto = (decimal)dt.Rows[0]["Desconto"];
                    classe.Outro = (decimal)dt.Rows[0]["Outro"];
                    return classe;
                }
                else
                {
                    return null; // Retorna null se não houver dados
                }
            }

            return null;
        }
        /// <summary>
        /// Método para selecionar de registros no forme de lista com base no XYZ fornecido.
        /// </summary>
        /// <param name="XYZ">Valor XYZ para filtrar registros na consulta</param>
        /// <returns>List + NFModelo62_Itens</returns>
        public List<Dados.NFModelo62_Itens> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT NFItenID, NotaFiscalID, Codigo, Descricao, CNPJLD, CNPJCobrTerc, CodigoClassificacao, CFOP, Unidade, QuantidadeFat, ValorUnit, ValorTotal, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Desconto, Outro
				FROM NFModelo62_Itens WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.CommandText = sql;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando objErro = new ErrorComando();

                DataTable dt = _cn.ExecutaSelect(ref objErro);

                if (objErro.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<Dados.NFModelo62_Itens> listarDados = new List<Dados.NFModelo62_Itens>();

                    foreach (DataRow row in dt.Rows)
                    {
                        Dados.NFModelo62_Itens classe = new Dados.NFModelo62_Itens();
                        classe.NFItenID = long.Parse(row["NFItenID"].ToString());
                        classe.NotaFiscalID = (long)row["NotaFiscalID"];
                        classe.Codigo = row["Codigo"].ToString();
                        classe.Descricao = row["Descricao"].ToString();
                        classe.CNPJLD = row["CNPJLD"].ToString();
                        classe.CNPJCobrTerc = row["CNPJCobrTerc"] == DBNull.Value ? null : row["CNPJCobrTerc"].ToString();
                        classe.CodigoClassificacao = row["CodigoClassificacao"].ToString();
                        classe.CFOP = ParseCfopValue(row["CFOP"]);
                        classe.Unidade = (Enuns.eUnidadeModelo62)row["Unidade"];
                        classe.QuantidadeFat = (decimal)row["QuantidadeFat"];
                        classe.ValorUnit = (decimal)row["ValorUnit"];
                        classe.ValorTotal = (decimal)row["ValorTotal"];
                        classe.UnidadeTrib = row["UnidadeTrib"].ToString();
                        classe.QuantidadeTrib = (decimal)row["QuantidadeTrib"];
                        classe.ValorUnitTrib = (decimal)row["ValorUnitTrib"];
                        classe.Desconto = (decimal)row["Desconto"];
                        classe.Outro = (decimal)row["Outro"];

                        listarDados.Add(classe);
                    }

                    return listarDados;
                }
                else
                {
                    return null; // Retorna null se não houver dados
                }
            }

            return null;
        }

        /// <summary>
        /// Checks INFORMATION_SCHEMA.TABLES for the name, bound as a parameter, in any schema. A
        /// blank name is rejected without a query, and a failed query also counts as not existing.
        /// </summary>
        private bool TableExists(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return false;

            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 1
                FROM INFORMATION_SCHEMA.TABLES WITH (NOLOCK)
                WHERE TABLE_NAME = @TableName";

            // The parameter collection is cleared because the shared command may still hold
            // another call's parameters, and this query binds only @TableName.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TableName", tableName));

            ErrorComando objErro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref objErro);
            return objErro.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// For one company and month, loads the items of sent, non-cancelled notes that
        /// DiciServicoSql62.Participa accepts. Each row carries the recipient's state and type, the
        /// resolved municipality and one rate per tax group, and becomes a DICIBootstrapItem62. A
        /// missing user or invalid company or month gives an empty list, while a failed query
        /// throws.
        /// </summary>
        public List<Dados.DICIBootstrapItem62> SelectBootstrapDICIPorPeriodo(int empresaID, int mes, int ano)
        {
            // The list is created first, so every early exit returns an empty list rather than
            // null.
            List<Dados.DICIBootstrapItem62> listaDados = new List<Dados.DICIBootstrapItem62>();

            if (_userBO == null)
                return listaDados;

            // Only the company and the month are checked. The year is not, and new DateTime below
            // throws ArgumentOutOfRangeException for a year outside 1 to 9999.
            if (empresaID <= 0 || mes < 1 || mes > 12)
                return listaDados;

            // The IBS/CBS table is optional. When it is missing, a constant OUTER APPLY supplies
            // the same three column names as zeros, so the outer SELECT compiles either way.
            bool possuiTabelaIBSCBS = TableExists("NFModelo62_Itens_IBSCBS");

            // MAX over each item's child rows collapses them into one row per item, so several
            // IBS/CBS rows never repeat the item; the highest rate wins. The ISNULL inside MAX
            // turns a null rate into 0.
            string ibsApply = possuiTabelaIBSCBS
                ? @"
				OUTER APPLY (
					SELECT
						MAX(ISNULL(x.AliqCBS, 0)) AS AliquotaCBS,
						MAX(ISNULL(x.AliqIBSUF, 0)) AS AliquotaIBSUF,
						MAX(ISNULL(x.AliqIBSMun, 0)) AS AliquotaIBSMunicipio
					FROM NFModelo62_Itens_IBSCBS x WITH (NOLOCK)
					WHERE x.NFItenID = i.NFItenID
				) ibs"
                : @"
				OUTER APPLY (
					SELECT
						CAST(0 AS DECIMAL(18, 8)) AS AliquotaCBS,
						CAST(0 AS DECIMAL(18, 8)) AS AliquotaIBSUF,
						CAST(0 AS DECIMAL(18, 8)) AS AliquotaIBSMunicipio
				) ibs";

            // Each tax comes from its own OUTER APPLY that yields at most one aggregated row,
            // which keeps one output row per item, and ISNULL supplies 0 or an empty string when
            // nothing is found. The recipient is the one with the highest ID. A municipality in
            // the recipient's state is matched by numeric code when Codigo_Mun is positive, or by
            // name. Code matches sort first, then the lowest MunicipioID, so a name match is used
            // only when no code match exists.
            string sql = $@"
					SELECT
					n.NotaFiscalID,
					i.NFItenID,
					ISNULL(servicoDici.ServicoID, 0) AS ServicoDiciID,
					i.Descricao,
					i.CFOP,
					i.ValorUnit,
					i.ValorUnitTrib,
					i.ValorTotal,
					ISNULL(dest.UF, '') AS UF,
					ISNULL(dest.TipoAssinante, 0) AS TipoAssinante,
					ISNULL(municipio.MunicipioID, 0) AS MunicipioID,
					ISNULL(pis.Aliquota, 0) AS AliquotaPIS,
					ISNULL(cofins.Aliquota, 0) AS AliquotaCOFINS,
					ISNULL(icms.Aliquota, 0) AS AliquotaICMS,
					ISNULL(icms.ReducaoBaseCalculo, 0) AS ReducaoBaseCalculoICMS,
					ISNULL(icms.AliquotaFCP, 0) AS AliquotaFCP,
					ISNULL(ibs.AliquotaCBS, 0) AS AliquotaCBS,
					ISNULL(ibs.AliquotaIBSUF, 0) AS AliquotaIBSUF,
					ISNULL(ibs.AliquotaIBSMunicipio, 0) AS AliquotaIBSMunicipio,
					ISNULL(ret.PIS, 0) AS AliquotaPISRetTrib,
					ISNULL(ret.COFINS, 0) AS AliquotaCOFINSRetTrib,
					ISNULL(ret.CSLL, 0) AS AliquotaCSLLRetTrib,
					ISNULL(ret.IRRF, 0) AS AliquotaIRRFRetTrib
				FROM NFModelo62 n WITH (NOLOCK)
				INNER JOIN NFModelo62_Itens i WITH (NOLOCK) ON i.NotaFiscalID = n.NotaFiscalID
				{DiciServicoSql62.Resolver("i", "n.EmpresaID", "servicoDici")}
				OUTER APPLY (
					SELECT TOP 1 d.UF, d.Municipio, d.Codigo_Mun, d.TipoAssinante
					FROM NFModelo62_Destinatario d WITH (NOLOCK)
					WHERE d.NotaFiscalID = n.NotaFiscalID
					ORDER BY d.ID DESC
				) dest
				OUTER APPLY (
					SELECT TOP 1 m.MunicipioID
					FROM Municipios m WITH (NOLOCK)
					WHERE m.UFSigla = dest.UF
					  AND (
						(dest.Codigo_Mun > 0 AND m.Codigo = CONVERT(VARCHAR(20), dest.Codigo_Mun))
						OR m.Nome = dest.Municipio
					  )
					ORDER BY CASE WHEN dest.Codigo_Mun > 0 AND m.Codigo = CONVERT(VARCHAR(20), dest.Codigo_Mun) THEN 0 ELSE 1 END,
						m.MunicipioID
				) municipio
				OUTER APPLY (
					SELECT MAX(ISNULL(p.Aliquota, 0)) AS Aliquota
					FROM NFModelo62_itens_PIS_COFINS p WITH (NOLOCK)
					WHERE p.NFItenID = i.NFItenID AND p.Tipo = 'PIS'
				) pis
				OUTER APPLY (
					SELECT MAX(ISNULL(c.Aliquota, 0)) AS Aliquota
					FROM NFModelo62_itens_PIS_COFINS c WITH (NOLOCK)
					WHERE c.NFItenID = i.NFItenID AND c.Tipo = 'COFINS'
				) cofins
				OUTER APPLY (
					SELECT
						MAX(ISNULL(x.Aliquota, 0)) AS Aliquota,
						MAX(ISNULL(x.ReducaoBaseCalculo, 0)) AS ReducaoBaseCalculo,
						MAX(ISNULL(x.Aliquota_FCP, 0)) AS AliquotaFCP
					FROM NFModelo62_Itens_ICMS x WITH (NOLOCK)
					WHERE x.NFItenID = i.NFItenID
				) icms
				{ibsApply}
				OUTER APPLY (
					SELECT
						MAX(ISNULL(r.PIS_Retencao, 0)) AS PIS,
						MAX(ISNULL(r.COFINS_Retencao, 0)) AS COFINS,
						MAX(ISNULL(r.CSLL_Retencao, 0)) AS CSLL,
						MAX(ISNULL(r.IRRF_Retencao, 0)) AS IRRF
					FROM NFModelo62_itens_RetTrib r WITH (NOLOCK)
					WHERE r.NFItenID = i.NFItenID
				) ret
				WHERE n.EmpresaID = @EmpresaID
				  AND {DiciServicoSql62.Participa("servicoDici")}
				  AND ISNULL(n.Cancelado, 0) = 0
				  AND ISNULL(n.Enviada, 0) = 1
				  AND n.DataEmissao >= @Inicio
				  AND n.DataEmissao < @Fim
				ORDER BY n.NumeroNF, i.NFItenID";

            // Half-open month window: @Inicio is the first day of the month and @Fim the first day
            // of the next, so every time on the last day is included. For mes 12, AddMonths(1)
            // moves @Fim into January of the following year.
            DateTime dataBase = new DateTime(ano, mes, 1);
            _cn.ComandoSQL.CommandText = sql;
            // Cleared because TableExists left @TableName on the shared command.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", dataBase));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", dataBase.AddMonths(1)));

            ErrorComando objErro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref objErro);
            // Unlike the other readers, a failed query here throws InvalidOperationException. It
            // uses the connection's message, or a fixed text when that message is blank.
            if (!objErro.Success)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(objErro.Mensagem)
                    ? "Não foi possível carregar os itens do período para o DICI."
                    : objErro.Mensagem);

            // A successful status with a null table still returns the empty list.
            if (dt == null)
                return listaDados;

            foreach (DataRow row in dt.Rows)
            {
                // Convert.To* accepts any numeric SQL type, where an unboxing cast would not. The
                // joined values are protected from DBNull by ISNULL in the query, while the item's
                // own columns are read as stored.
                listaDados.Add(new Dados.DICIBootstrapItem62
                {
                    NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                    NFItenID = Convert.ToInt64(row["NFItenID"]),
                    ServicoDiciID = Convert.ToInt64(row["ServicoDiciID"]),
                    Descricao = row["Descricao"]?.ToString(),
                    CFOP = ParseCfopValue(row["CFOP"]),
                    ValorUnit = Convert.ToDecimal(row["ValorUnit"]),
                    ValorUnitTrib = Convert.ToDecimal(row["ValorUnitTrib"]),
                    ValorTotal = Convert.ToDecimal(row["ValorTotal"]),
                    UF = row["UF"]?.ToString(),
                    MunicipioID = Convert.ToInt32(row["MunicipioID"]),
                    TipoAssinante = Convert.ToInt32(row["TipoAssinante"]),
                    AliquotaPIS = Convert.ToDecimal(row["AliquotaPIS"]),
                    AliquotaCOFINS = Convert.ToDecimal(row["AliquotaCOFINS"]),
                    AliquotaICMS = Convert.ToDecimal(row["AliquotaICMS"]),
                    ReducaoBaseCalculoICMS = Convert.ToDecimal(row["ReducaoBaseCalculoICMS"]),
                    AliquotaFCP = Convert.ToDecimal(row["AliquotaFCP"]),
                    AliquotaCBS = Convert.ToDecimal(row["AliquotaCBS"]),
                    AliquotaIBSUF = Convert.ToDecimal(row["AliquotaIBSUF"]),
                    AliquotaIBSMunicipio = Convert.ToDecimal(row["AliquotaIBSMunicipio"]),
                    AliquotaPISRetTrib = Convert.ToDecimal(row["AliquotaPISRetTrib"]),
                    AliquotaCOFINSRetTrib = Convert.ToDecimal(row["AliquotaCOFINSRetTrib"]),
                    AliquotaCSLLRetTrib = Convert.ToDecimal(row["AliquotaCSLLRetTrib"]),
                    AliquotaIRRFRetTrib = Convert.ToDecimal(row["AliquotaIRRFRetTrib"])
                });
            }

            return listaDados;
        }

        /// <summary>
        /// Used when NFModelo62_Itens_DICI is absent. It is an OUTER APPLY of one row of typed
        /// NULLs under the given alias, taking the place of the LEFT JOIN, so references such as
        /// dici.GrupoDiciBanda still resolve and read as NULL.
        /// </summary>
        private string BuildNullApplyForDici(string alias)
        {
            return @"
                                OUTER APPLY (
                                    SELECT
                                        CAST(NULL AS BIGINT) AS NFItenDiciID,
                                        CAST(NULL AS UNIQUEIDENTIFIER) AS GUID,
                                        CAST(NULL AS INT) AS GrupoDiciBanda,
                                        CAST(NULL AS INT) AS QtdeDiciBanda,
                                        CAST(NULL AS INT) AS GrupoDiciTipoProduto,
                                        CAST(NULL AS INT) AS GrupoDiciMeioAcesso,
                                        CAST(NULL AS INT) AS GrupoDiciTipoAtendimento,
                                        CAST(NULL AS INT) AS GrupoDiciTipoTecnologia
                                ) " + alias;
        }

        /// <summary>
        /// Same technique for NFModelo62_Itens_IBSCBS: one row of NULLs typed like the IBS/CBS
        /// columns. The mapper then sees an empty ID, and its nullable fields would stay null.
        /// </summary>
        private string BuildNullApplyForIbsCbs(string alias)
        {
            return @"
                                OUTER APPLY (
                                    SELECT
                                        CAST(NULL AS BIGINT) AS ID,
                                        CAST(NULL AS VARCHAR(3)) AS CST,
                                        CAST(NULL AS VARCHAR(6)) AS ClassificacaoTrib,
                                        CAST(NULL AS INT) AS IndicadorDoacao,
                                        CAST(NULL AS DECIMAL(18, 8)) AS BaseCalculo,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorIBS,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqIBSUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorIBSUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSUF_Diferimento,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSUF_Devolucao,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqIBSMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorIBSMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSMun_Diferimento,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSMun_Devolucao,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqCBS,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorCBS,
                                        CAST(NULL AS DECIMAL(18, 8)) AS CBS_Diferimento,
                                        CAST(NULL AS DECIMAL(18, 8)) AS CBS_Devolucao,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_AliqIBSUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_ValorIBSUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_AliqIBSMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_ValorIBSMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_AliqCBS,
                                        CAST(NULL AS DECIMAL(18, 8)) AS TribGov_ValorCBS,
                                        CAST(NULL AS VARCHAR(3)) AS CSTReg,
                                        CAST(NULL AS VARCHAR(6)) AS ClassTribReg,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqEfetUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorUF,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqEfetMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorMun,
                                        CAST(NULL AS DECIMAL(18, 8)) AS AliqEfetCBS,
                                        CAST(NULL AS DECIMAL(18, 8)) AS ValorCBSReg,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBS_Estorno,
                                        CAST(NULL AS DECIMAL(18, 8)) AS CBS_Estorno,
                                        CAST(NULL AS DECIMAL(18, 8)) AS CBS_PercRed,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSUF_PercRed,
                                        CAST(NULL AS DECIMAL(18, 8)) AS IBSMun_PercRed
                                ) " + alias;
        }

        /// <summary>
        /// Loads a note's items together with all their tax groups in one round trip, then folds
        /// the joined rows back into one object per item. It returns null when there is no user,
        /// the query fails or the note has no items.
        /// </summary>
        public List<Dados.NFModelo62_Itens> Itens_SelectByNotaFiscalID(long notaFiscalID)
        {
            if (_userBO == null)
                return null;

            // Both optional tables are checked before the SQL is built. Each check is a separate
            // query on the shared command.
            bool possuiTabelaDICI = TableExists("NFModelo62_Itens_DICI");
            bool possuiTabelaIBSCBS = TableExists("NFModelo62_Itens_IBSCBS");

            string diciApplyClause = possuiTabelaDICI
                ? "LEFT JOIN NFModelo62_Itens_DICI dici WITH (NOLOCK) ON i.NFItenID = dici.NFItenID"
                : BuildNullApplyForDici("dici");

            string ibsCbsApplyClause = possuiTabelaIBSCBS
                ? "LEFT JOIN NFModelo62_Itens_IBSCBS ibs WITH (NOLOCK) ON i.NFItenID = ibs.NFItenID"
                : BuildNullApplyForIbsCbs("ibs");

            // Retention uses TOP (1) ordered by ID descending, so only the newest RETTRIB row for
            // the item and note is joined. It therefore never repeats the item's row.
            string retApply = @"
                                OUTER APPLY (
                                    SELECT TOP (1) retTop.*
                                    FROM NFModelo62_itens_RetTrib retTop WITH (NOLOCK)
                                    WHERE retTop.NFItenID = i.NFItenID
                                      AND retTop.NotaFiscalID = @NotaFiscalID
                                      AND retTop.Tipo = 'RETTRIB'
                                    ORDER BY retTop.ID DESC
                                ) ret";

            // The note's items are first copied into #PrintItems62, indexed by NFItenID, and the
            // wide join starts from that small set. The temp table is dropped at the end of the
            // same batch. The LEFT JOINs to ICMS, interstate ICMS, PIS/COFINS and FUST/FUNTTEL can
            // yield several rows per item, which the loop merges.
            string sql = $@"
                                SELECT * INTO #PrintItems62
                                FROM NFModelo62_Itens WITH (NOLOCK)
                                WHERE NotaFiscalID = @NotaFiscalID;
                                CREATE UNIQUE CLUSTERED INDEX IX_PrintItems62 ON #PrintItems62(NFItenID);

		                        SELECT 
			                        i.NFItenID,
			                        i.NotaFiscalID,
                                    i.IDIntegracaoNota,
                                    i.IDIntegracaoItem,
			                        i.Codigo,
			                        i.Descricao,
			                        i.CNPJLD, i.CNPJCobrTerc,
			                        i.CodigoClassificacao,
			                        i.CFOP,
			                        i.Unidade,
			                        i.QuantidadeFat,
			                        i.ValorUnit,
			                        i.ValorTotal,
			                        i.UnidadeTrib,
			                        i.QuantidadeTrib,
			                        i.ValorUnitTrib,
			                        i.Desconto,
			                        i.Outro,

			                        -- ICMS
                                    icms.ID AS ICMSID,
	                                icms.CST AS ICMSCST,
	                                icms.Tipo,
	                                icms.Aliquota AS ICMSAliquota,
	                                icms.ReducaoBaseCalculo,
	                                icms.BaseCalculo AS ICMSBaseCalculo,
	                                icms.Valor AS ICMSValor,
	                                icms.PercReducaoBase,
	                                icms.AliquotaCreditoSimplesNacional,
	                                icms.ValorCreditoSimplesNacional,
	                                icms.ICMSDeson,
	                                icms.MotivoDeson,
	                                icms.ValorICMSOperacao,
	                                icms.PercentualDiferimento,
	                                icms.ValoICMSDiferido,
	                                icms.Base_FCP,
	                                icms.Aliquota_FCP,
	                                icms.Valor_FCP,
	                                icms.Base_FCP_Ret,
	                                icms.Aliquota_FCP_Ret,
			                        icms.Valor_FCP_Ret,
                                    icms.CodBeneficioFiscal AS ICMSCodBeneficioFiscal,

			                        -- PIS
			                        ISNULL(pispc.ID, 0) AS PISID,
			                        pispc.GUID AS PISGuid,
			                        ISNULL(NULLIF(LTRIM(RTRIM(pispc.CST)), ''), '') AS PISCST,
			                        ISNULL(pispc.Aliquota, 0) AS PISAliquota,
			                        ISNULL(pispc.BaseCalculo, 0) AS PISBaseCalculo,
			                        ISNULL(pispc.Valor, 0) AS PISValor,

			                        -- COFINS
			                        ISNULL(cofpc.ID, 0) AS COFINSID,
			                        cofpc.GUID AS COFINSGuid,
			                        ISNULL(NULLIF(LTRIM(RTRIM(cofpc.CST)), ''), '') AS COFINSCST,
			                        ISNULL(cofpc.Aliquota, 0) AS COFINSAliquota,
			                        ISNULL(cofpc.BaseCalculo, 0) AS COFINSBaseCalculo,
			                        ISNULL(cofpc.Valor, 0) AS COFINSValor,

                                    -- ICMS Interestadual
                                    icmsInter.ID AS ICMSInterID,
                                    icmsInter.Tipo AS ICMSInterTipo,
                                    icmsInter.CodigoUFDestino AS ICMSInterCodigoUFDestino,
                                    icmsInter.BaseCalculoICMSUFDestino AS ICMSInterBaseCalculoUFDestino,
                                    icmsInter.AliquotaICMSUFDestino AS ICMSInterAliquotaUFDestino,
                                    icmsInter.ValorICMSUFDestino AS ICMSInterValorUFDestino,
                                    icmsInter.ValorICMSUFRemetente AS ICMSInterValorUFRemetente,
                                    icmsInter.PercICMSFCPUFDestino AS ICMSInterPercFCPUFDestino,
                                    icmsInter.ValorFCPUFDestino AS ICMSInterValorFCPUFDestino,
                                    icmsInter.CodigoBeneficioFiscalUFDest AS ICMSInterCodigoBeneficio,
                                    icmsInter.GUID AS ICMSInterGuid,
                                    icmsInter.CadastroID AS ICMSInterCadastroID,

                                    -- FUST
                                    fust.ID AS FUSTID,
                                    fust.GUID AS FUSTGuid,
                                    fust.Tipo AS FUSTTipo,
                                    fust.Aliquota AS FUSTAliquota,
                                    fust.BaseCalculo AS FUSTBaseCalculo,
                                    fust.Valor AS FUSTValor,
                                    fust.CadastroID AS FUSTCadastroID,

                                    -- FUNTTEL
                                    funttel.ID AS FUNTTELID,
                                    funttel.GUID AS FUNTTELGuid,
                                    funttel.Tipo AS FUNTTELTipo,
                                    funttel.Aliquota AS FUNTTELAliquota,
                                    funttel.BaseCalculo AS FUNTTELBaseCalculo,
                                    funttel.Valor AS FUNTTELValor,
                                    funttel.CadastroID AS FUNTTELCadastroID,

                                    -- Retenção
                                    ret.ID AS RetTribID,
                                    ret.GUID AS RetTribGuid,
                                    ret.Tipo AS RetTribTipo,
                                    ret.PIS_Retencao AS RetTribPISRetido,
                                    ret.COFINS_Retencao AS RetTribCOFINSRetido,
                                    ret.CSLL_Retencao AS RetTribCSLLRetido,
                                    ret.Base_IRRF_Retencao AS RetTribBaseIRRF,
                                    ret.IRRF_Retencao AS RetTribIRRFRetido,

                                    -- DICI
                                    dici.NFItenDiciID AS DiciID,
                                    dici.GUID AS DiciGuid,
                                    dici.GrupoDiciBanda AS DiciGrupoBanda,
                                    dici.QtdeDiciBanda AS DiciQtdeBanda,
                                    dici.GrupoDiciTipoProduto AS DiciTipoProduto,
                                    dici.GrupoDiciMeioAcesso AS DiciMeioAcesso,
                                    dici.GrupoDiciTipoAtendimento AS DiciTipoAtendimento,
                                    dici.GrupoDiciTipoTecnologia AS DiciTipoTecnologia,
                                    dici.CadastroID AS DiciCadastroID,

                                    -- IBS/CBS
                                    ibs.ID AS IBSID,
                                    ibs.GUID AS IBSGuid,
                                    ibs.CST AS IBS_CST,
                                    ibs.ClassificacaoTrib AS IBS_ClassificacaoTrib,
                                    ibs.IndicadorDoacao AS IBS_IndicadorDoacao,
                                    ibs.BaseCalculo AS IBS_BaseCalculo,
                                    ibs.ValorIBS AS IBS_ValorIBS,
                                    ibs.AliqIBSUF AS IBS_AliqIBSUF,
                                    ibs.ValorIBSUF AS IBS_ValorIBSUF,
                                    ibs.IBSUF_Diferimento AS IBS_UF_Diferimento,
                                    ibs.IBSUF_Devolucao AS IBS_UF_Devolucao,
                                    ibs.AliqIBSMun AS IBS_AliqIBSMun,
                                    ibs.ValorIBSMun AS IBS_ValorIBSMun,
                                    ibs.IBSMun_Diferimento AS IBS_Mun_Diferimento,
                                    ibs.IBSMun_Devolucao AS IBS_Mun_Devolucao,
                                    ibs.AliqCBS AS IBS_AliqCBS,
                                    ibs.ValorCBS AS IBS_ValorCBS,
                                    ibs.CBS_Diferimento AS IBS_CBS_Diferimento,
                                    ibs.CBS_Devolucao AS IBS_CBS_Devolucao,
                                    ibs.TribGov_AliqIBSUF AS IBS_TribGov_AliqIBSUF,
                                    ibs.TribGov_ValorIBSUF AS IBS_TribGov_ValorIBSUF,
                                    ibs.TribGov_AliqIBSMun AS IBS_TribGov_AliqIBSMun,
                                    ibs.TribGov_ValorIBSMun AS IBS_TribGov_ValorIBSMun,
                                    ibs.TribGov_AliqCBS AS IBS_TribGov_AliqCBS,
                                    ibs.TribGov_ValorCBS AS IBS_TribGov_ValorCBS,
                                    ibs.CSTReg AS IBS_CSTReg,
                                    ibs.ClassTribReg AS IBS_ClassTribReg,
                                    ibs.AliqEfetUF AS IBS_AliqEfetUF,
                                    ibs.ValorUF AS IBS_ValorUF,
                                    ibs.AliqEfetMun AS IBS_AliqEfetMun,
                                    ibs.ValorMun AS IBS_ValorMun,
                                    ibs.AliqEfetCBS AS IBS_AliqEfetCBS,
                                    ibs.ValorCBSReg AS IBS_ValorCBSReg,
                                    ibs.IBS_Estorno AS IBS_Estorno,
                                    ibs.CBS_Estorno AS IBS_CBS_Estorno,
                                    ibs.CBS_PercRed AS IBS_CBS_PercRed,
                                    ibs.IBSUF_PercRed AS IBS_UF_PercRed,
                                    ibs.IBSMun_PercRed AS IBS_Mun_PercRed,
                                    ibs.CadastroID AS IBS_CadastroID

		                        FROM #PrintItems62 i
		                        LEFT JOIN NFModelo62_Itens_ICMS icms WITH (NOLOCK) ON i.NFItenID = icms.NFItenID
                                {"LEFT JOIN NFModelo62_itens_PIS_COFINS pispc WITH (NOLOCK) ON i.NFItenID = pispc.NFItenID AND pispc.Tipo = 'PIS'"}
                                {"LEFT JOIN NFModelo62_itens_PIS_COFINS cofpc WITH (NOLOCK) ON i.NFItenID = cofpc.NFItenID AND cofpc.Tipo = 'COFINS'"}
                                LEFT JOIN NFModelo62_Itens_ICMS_InterEstaduais icmsInter WITH (NOLOCK) ON i.NFItenID = icmsInter.NFItenID
                                LEFT JOIN NFModelo62_itens_FUST_FUNTTEL fust WITH (NOLOCK) ON i.NFItenID = fust.NFItenID AND fust.Tipo = 'FUST'
                                LEFT JOIN NFModelo62_itens_FUST_FUNTTEL funttel WITH (NOLOCK) ON i.NFItenID = funttel.NFItenID AND funttel.Tipo = 'FUNTTEL'
                                {retApply}
                                {diciApplyClause}
                                {ibsCbsApplyClause}
		                        WHERE i.NotaFiscalID = @NotaFiscalID
		                        ORDER BY i.NFItenID ASC;
                                DROP TABLE #PrintItems62;";

            // Clearing is needed because the TableExists calls above left their own parameter on
            // the command.
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            ErrorComando objErro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref objErro);

            // A failed query and a note without items both come back as null.
            if (!objErro.Success || dt == null || dt.Rows.Count == 0)
                return null;

            List<Dados.NFModelo62_Itens> listaItens = new List<Dados.NFModelo62_Itens>();

            // Each joined row is folded into the item it belongs to. The item's own columns are
            // read only on its first row, and each tax group is filled from the first row that has
            // data for it.
            foreach (DataRow row in dt.Rows)
            {
                // Convert.ToInt64 accepts int or bigint keys, which the unboxing casts in the
                // simpler readers would not.
                long nfItemID = Convert.ToInt64(row["NFItenID"]);

                // Evita múltiplos itens quando houver mais de um ICMS/DICI configurado.
                var itemExistente = listaItens.Find(x => x != null && x.NFItenID == nfItemID);
                // ORDER BY NFItenID keeps an item's rows together, but Find scans the whole list
                // on every row, so the work grows with the square of the row count. novoItem
                // records whether the object still has to be appended.
                bool novoItem = itemExistente == null;

                if (itemExistente == null)
                {
                    // Item columns are read with Convert rather than unboxing casts. Unidade goes
                    // through Convert.ToInt32 before the enum cast, so any integer column type
                    // works.
                    itemExistente = new Dados.NFModelo62_Itens
                    {
                        NFItenID = nfItemID,
                        NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                        IDIntegracaoNota = row["IDIntegracaoNota"] != DBNull.Value ? row["IDIntegracaoNota"].ToString() : null,
                        IDIntegracaoItem = row["IDIntegracaoItem"] != DBNull.Value ? row["IDIntegracaoItem"].ToString() : null,
                        Codigo = row["Codigo"].ToString(),
                        Descricao = row["Descricao"].ToString(),
                        CNPJLD = row["CNPJLD"].ToString(),
                        CNPJCobrTerc = row["CNPJCobrTerc"] == DBNull.Value ? null : row["CNPJCobrTerc"].ToString(),
                        CodigoClassificacao = row["CodigoClassificacao"].ToString(),
                        CFOP = ParseCfopValue(row["CFOP"]),
                        Unidade = (Enuns.eUnidadeModelo62)Convert.ToInt32(row["Unidade"]),
                        QuantidadeFat = Convert.ToDecimal(row["QuantidadeFat"]),
                        ValorUnit = Convert.ToDecimal(row["ValorUnit"]),
                        ValorTotal = Convert.ToDecimal(row["ValorTotal"]),
                        UnidadeTrib = row["UnidadeTrib"].ToString(),
                        QuantidadeTrib = Convert.ToDecimal(row["QuantidadeTrib"]),
                        ValorUnitTrib = Convert.ToDecimal(row["ValorUnitTrib"]),
                        Desconto = Convert.ToDecimal(row["Desconto"]),
                        Outro = Convert.ToDecimal(row["Outro"])
                    };
                }

                // ICMS
                if (!string.IsNullOrWhiteSpace(row["ICMSID"].ToString()) &&
                    (itemExistente.Itens_ICMS == null || itemExistente.Itens_ICMS.ID <= 0))
                {
                    // Single-valued groups keep the first row with an id, and a later row is
                    // ignored once Itens_ICMS.ID is positive. DBNull.ToString() returns an empty
                    // string, which is how the IsNullOrWhiteSpace test detects a missing ICMS row.
                    // CST is parsed from text and cast to the enum, so a blank or non-numeric CST
                    // throws FormatException.
                    itemExistente.Itens_ICMS = new Dados.NFModelo62_Itens_ICMS
                    {
                        ID = Convert.ToInt64(row["ICMSID"]),
                        NFItenID = itemExistente.NFItenID,
                        NotaFiscalID = itemExistente.NotaFiscalID,
                        Tipo = row["Tipo"].ToString(),
                        CST = (Enuns.eTributacaoICMS)Convert.ToInt32(row["ICMSCST"].ToString()),
                        Aliquota = Convert.ToDecimal(row["ICMSAliquota"]),
                        ReducaoBaseCalculo = Convert.ToDecimal(row["ReducaoBaseCalculo"]),
                        BaseCalculo = Convert.ToDecimal(row["ICMSBaseCalculo"]),
                        Valor = Convert.ToDecimal(row["ICMSValor"]),
                        PercReducaoBase = Convert.ToDecimal(row["PercReducaoBase"]),
                        AliquotaCreditoSimplesNacional = Convert.ToDecimal(row["AliquotaCreditoSimplesNacional"]),
                        ValorCreditoSimplesNacional = Convert.ToDecimal(row["ValorCreditoSimplesNacional"]),
                        ICMSDeson = Convert.ToDecimal(row["ICMSDeson"]),
                        MotivoDeson = row["MotivoDeson"].ToString(),
                        ValorICMSOperacao = Convert.ToDecimal(row["ValorICMSOperacao"]),
                        PercentualDiferimento = Convert.ToDecimal(row["PercentualDiferimento"]),
                        ValoICMSDiferido = Convert.ToDecimal(row["ValoICMSDiferido"]),
                        Base_FCP = Convert.ToDecimal(row["Base_FCP"]),
                        Aliquota_FCP = Convert.ToDecimal(row["Aliquota_FCP"]),
                        Valor_FCP = Convert.ToDecimal(row["Valor_FCP"]),
                        Base_FCP_Ret = Convert.ToDecimal(row["Base_FCP_Ret"]),
                        Aliquota_FCP_Ret = Convert.ToDecimal(row["Aliquota_FCP_Ret"]),
                        Valor_FCP_Ret = Convert.ToDecimal(row["Valor_FCP_Ret"]),
                        CodBeneficioFiscal = row["ICMSCodBeneficioFiscal"] == DBNull.Value ? string.Empty : row["ICMSCodBeneficioFiscal"].ToString()
                    };
                }

                // The SQL already turns a missing PIS row into id 0, blank CST and zero amounts.
                // Each cell is still checked for DBNull before conversion.
                long pisId = row["PISID"] == DBNull.Value ? 0 : Convert.ToInt64(row["PISID"]);
                string pisCst = row["PISCST"] == DBNull.Value ? string.Empty : row["PISCST"].ToString();
                decimal pisAliquota = row["PISAliquota"] == DBNull.Value ? 0 : Convert.ToDecimal(row["PISAliquota"]);
                decimal pisBaseCalculo = row["PISBaseCalculo"] == DBNull.Value ? 0 : Convert.ToDecimal(row["PISBaseCalculo"]);
                decimal pisValor = row["PISValor"] == DBNull.Value ? 0 : Convert.ToDecimal(row["PISValor"]);

                // SetPisCofins is called only when the row carries some PIS data. A row whose id,
                // CST and amounts are all empty or zero leaves the item's PIS untouched, and the
                // same item can reach this call once for each of its joined rows.
                if (pisId > 0 || !string.IsNullOrWhiteSpace(pisCst) || pisAliquota != 0 || pisBaseCalculo != 0 || pisValor != 0)
                {
                    itemExistente.SetPisCofins(
                        "PIS",
                        pisCst,
                        pisAliquota,
                        pisBaseCalculo,
                        pisValor,
                        pisId,
                        row["PISGuid"] != DBNull.Value ? Guid.Parse(row["PISGuid"].ToString()) : (Guid?)null);
                }

                // COFINS is read from its own join with the same null handling and the same
                // calling rule as PIS.
                long cofinsId = row["COFINSID"] == DBNull.Value ? 0 : Convert.ToInt64(row["COFINSID"]);
                string cofinsCst = row["COFINSCST"] == DBNull.Value ? string.Empty : row["COFINSCST"].ToString();
                decimal cofinsAliquota = row["COFINSAliquota"] == DBNull.Value ? 0 : Convert.ToDecimal(row["COFINSAliquota"]);
                decimal cofinsBaseCalculo = row["COFINSBaseCalculo"] == DBNull.Value ? 0 : Convert.ToDecimal(row["COFINSBaseCalculo"]);
                decimal cofinsValor = row["COFINSValor"] == DBNull.Value ? 0 : Convert.ToDecimal(row["COFINSValor"]);

                if (cofinsId > 0 || !string.IsNullOrWhiteSpace(cofinsCst) || cofinsAliquota != 0 || cofinsBaseCalculo != 0 || cofinsValor != 0)
                {
                    itemExistente.SetPisCofins(
                        "COFINS",
                        cofinsCst,
                        cofinsAliquota,
                        cofinsBaseCalculo,
                        cofinsValor,
                        cofinsId,
                        row["COFINSGuid"] != DBNull.Value ? Guid.Parse(row["COFINSGuid"].ToString()) : (Guid?)null);
                }

                // ICMS Interestadual
                if (!string.IsNullOrWhiteSpace(row["ICMSInterID"].ToString()) &&
                    (itemExistente.Itens_ICMS_InterEstaduais == null || itemExistente.Itens_ICMS_InterEstaduais.ID <= 0))
                {
                    // The first interstate ICMS row with an id wins. Null cells become 0, 0M or an
                    // empty string, and a missing GUID becomes Guid.Empty.
                    itemExistente.Itens_ICMS_InterEstaduais = new Dados.NFModelo62_Itens_ICMS_InterEstaduais
                    {
                        ID = Convert.ToInt64(row["ICMSInterID"]),
                        GUID = row["ICMSInterGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["ICMSInterGuid"].ToString()),
                        NFItenID = itemExistente.NFItenID,
                        NotaFiscalID = itemExistente.NotaFiscalID,
                        Tipo = row["ICMSInterTipo"].ToString(),
                        CodigoUFDestino = row["ICMSInterCodigoUFDestino"] == DBNull.Value ? 0 : Convert.ToInt32(row["ICMSInterCodigoUFDestino"]),
                        BaseCalculoICMSUFDestino = row["ICMSInterBaseCalculoUFDestino"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterBaseCalculoUFDestino"]),
                        AliquotaICMSUFDestino = row["ICMSInterAliquotaUFDestino"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterAliquotaUFDestino"]),
                        ValorICMSUFDestino = row["ICMSInterValorUFDestino"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterValorUFDestino"]),
                        ValorICMSUFRemetente = row["ICMSInterValorUFRemetente"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterValorUFRemetente"]),
                        PercICMSFCPUFDestino = row["ICMSInterPercFCPUFDestino"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterPercFCPUFDestino"]),
                        ValorFCPUFDestino = row["ICMSInterValorFCPUFDestino"] == DBNull.Value ? 0M : Convert.ToDecimal(row["ICMSInterValorFCPUFDestino"]),
                        CodigoBeneficioFiscalUFDest = row["ICMSInterCodigoBeneficio"] == DBNull.Value ? string.Empty : row["ICMSInterCodigoBeneficio"].ToString(),
                        CadastroID = row["ICMSInterCadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["ICMSInterCadastroID"])
                    };
                }

                // FUST
                if (itemExistente.Itens_FUST_FUNTTEL == null)
                    itemExistente.Itens_FUST_FUNTTEL = new List<Dados.NFModelo62_itens_FUST_FUNTTEL>();

                // FUST and FUNTTEL share one list. An entry is added only if no entry with the
                // same ID is already present, so the repeats caused by other joins add each row
                // once, and the check compares IDs across both types. The list is created even
                // when empty, so Itens_FUST_FUNTTEL is never null on returned items.
                if (!string.IsNullOrWhiteSpace(row["FUSTID"].ToString()))
                {
                    long fustId = Convert.ToInt64(row["FUSTID"]);
                    if (!itemExistente.Itens_FUST_FUNTTEL.Exists(x => x != null && x.ID == fustId))
                    {
                        itemExistente.Itens_FUST_FUNTTEL.Add(new Dados.NFModelo62_itens_FUST_FUNTTEL
                        {
                            ID = fustId,
                            GUID = row["FUSTGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["FUSTGuid"].ToString()),
                            NFItenID = itemExistente.NFItenID,
                            NotaFiscalID = itemExistente.NotaFiscalID,
                            Tipo = string.IsNullOrWhiteSpace(row["FUSTTipo"].ToString()) ? "FUST" : row["FUSTTipo"].ToString(),
                            Aliquota = row["FUSTAliquota"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUSTAliquota"]),
                            BaseCalculo = row["FUSTBaseCalculo"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUSTBaseCalculo"]),
                            Valor = row["FUSTValor"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUSTValor"]),
                            CadastroID = row["FUSTCadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["FUSTCadastroID"])
                        });
                    }
                }

                // FUNTTEL
                if (!string.IsNullOrWhiteSpace(row["FUNTTELID"].ToString()))
                {
                    // Tipo falls back to FUNTTEL when the stored type is blank, as FUST falls back
                    // to FUST.
                    long funttelId = Convert.ToInt64(row["FUNTTELID"]);
                    if (!itemExistente.Itens_FUST_FUNTTEL.Exists(x => x != null && x.ID == funttelId))
                    {
                        itemExistente.Itens_FUST_FUNTTEL.Add(new Dados.NFModelo62_itens_FUST_FUNTTEL
                        {
                            ID = funttelId,
                            GUID = row["FUNTTELGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["FUNTTELGuid"].ToString()),
                            NFItenID = itemExistente.NFItenID,
                            NotaFiscalID = itemExistente.NotaFiscalID,
                            Tipo = string.IsNullOrWhiteSpace(row["FUNTTELTipo"].ToString()) ? "FUNTTEL" : row["FUNTTELTipo"].ToString(),
                            Aliquota = row["FUNTTELAliquota"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUNTTELAliquota"]),
                            BaseCalculo = row["FUNTTELBaseCalculo"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUNTTELBaseCalculo"]),
                            Valor = row["FUNTTELValor"] == DBNull.Value ? 0M : Convert.ToDecimal(row["FUNTTELValor"]),
                            CadastroID = row["FUNTTELCadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["FUNTTELCadastroID"])
                        });
                    }
                }

                // RetTrib (retenção tributária)
                if (!string.IsNullOrWhiteSpace(row["RetTribID"].ToString()) &&
                    (itemExistente.Itens_RetTrib == null || itemExistente.Itens_RetTrib.ID <= 0))
                {
                    // The retention apply returns at most one row per item, so this object is set
                    // from the item's first row and later rows carry the same values. A blank Tipo
                    // becomes RETTRIB.
                    itemExistente.Itens_RetTrib = new Dados.NFModelo62_itens_RetTrib
                    {
                        ID = Convert.ToInt64(row["RetTribID"]),
                        GUID = row["RetTribGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["RetTribGuid"].ToString()),
                        NFItenID = itemExistente.NFItenID,
                        NotaFiscalID = itemExistente.NotaFiscalID,
                        Tipo = string.IsNullOrWhiteSpace(row["RetTribTipo"].ToString()) ? "RETTRIB" : row["RetTribTipo"].ToString(),
                        PIS_Retencao = row["RetTribPISRetido"] == DBNull.Value ? 0M : Convert.ToDecimal(row["RetTribPISRetido"]),
                        COFINS_Retencao = row["RetTribCOFINSRetido"] == DBNull.Value ? 0M : Convert.ToDecimal(row["RetTribCOFINSRetido"]),
                        CSLL_Retencao = row["RetTribCSLLRetido"] == DBNull.Value ? 0M : Convert.ToDecimal(row["RetTribCSLLRetido"]),
                        Base_IRRF_Retencao = row["RetTribBaseIRRF"] == DBNull.Value ? 0M : Convert.ToDecimal(row["RetTribBaseIRRF"]),
                        IRRF_Retencao = row["RetTribIRRFRetido"] == DBNull.Value ? 0M : Convert.ToDecimal(row["RetTribIRRFRetido"])
                    };
                }

                // DICI
                if (!string.IsNullOrWhiteSpace(row["DiciID"].ToString()) &&
                    (itemExistente.Itens_DICI == null || itemExistente.Itens_DICI.NFItenDiciID <= 0))
                {
                    // DICI checks NFItenDiciID instead of ID. When the DICI table is absent, the
                    // placeholder apply gives a NULL id and the group stays unset. Null numeric
                    // cells become 0.
                    itemExistente.Itens_DICI = new Dados.NFModelo62_Itens_DICI
                    {
                        NFItenDiciID = Convert.ToInt64(row["DiciID"]),
                        GUID = row["DiciGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["DiciGuid"].ToString()),
                        NFItenID = itemExistente.NFItenID,
                        NotaFiscalID = itemExistente.NotaFiscalID,
                        GrupoDiciBanda = row["DiciGrupoBanda"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciGrupoBanda"]),
                        QtdeDiciBanda = row["DiciQtdeBanda"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciQtdeBanda"]),
                        GrupoDiciTipoProduto = row["DiciTipoProduto"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciTipoProduto"]),
                        GrupoDiciMeioAcesso = row["DiciMeioAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciMeioAcesso"]),
                        GrupoDiciTipoAtendimento = row["DiciTipoAtendimento"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciTipoAtendimento"]),
                        GrupoDiciTipoTecnologia = row["DiciTipoTecnologia"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciTipoTecnologia"]),
                        CadastroID = row["DiciCadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["DiciCadastroID"])
                    };
                }

                // IBS/CBS
                if (!string.IsNullOrWhiteSpace(row["IBSID"].ToString()) &&
                    (itemExistente.Itens_IBSCBS == null || itemExistente.Itens_IBSCBS.ID <= 0))
                {
                    // Most IBS/CBS amounts are nullable decimals, so NULL stays null instead of
                    // becoming 0. Only BaseCalculo and ValorIBS default to 0M, and IndicadorDoacao
                    // stays null when the cell is empty.
                    itemExistente.Itens_IBSCBS = new Dados.NFModelo62_Itens_IBSCBS
                    {
                        ID = Convert.ToInt64(row["IBSID"]),
                        GUID = row["IBSGuid"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["IBSGuid"].ToString()),
                        NFItenID = itemExistente.NFItenID,
                        NotaFiscalID = itemExistente.NotaFiscalID,
                        CST = row["IBS_CST"].ToString(),
                        ClassificacaoTrib = row["IBS_ClassificacaoTrib"].ToString(),
                        IndicadorDoacao = row["IBS_IndicadorDoacao"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["IBS_IndicadorDoacao"]),
                        BaseCalculo = row["IBS_BaseCalculo"] == DBNull.Value ? 0M : Convert.ToDecimal(row["IBS_BaseCalculo"]),
                        ValorIBS = row["IBS_ValorIBS"] == DBNull.Value ? 0M : Convert.ToDecimal(row["IBS_ValorIBS"]),
                        AliqIBSUF = row["IBS_AliqIBSUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqIBSUF"]),
                        ValorIBSUF = row["IBS_ValorIBSUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorIBSUF"]),
                        IBSUF_Diferimento = row["IBS_UF_Diferimento"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_UF_Diferimento"]),
                        IBSUF_Devolucao = row["IBS_UF_Devolucao"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_UF_Devolucao"]),
                        AliqIBSMun = row["IBS_AliqIBSMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqIBSMun"]),
                        ValorIBSMun = row["IBS_ValorIBSMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorIBSMun"]),
                        IBSMun_Diferimento = row["IBS_Mun_Diferimento"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_Mun_Diferimento"]),
                        IBSMun_Devolucao = row["IBS_Mun_Devolucao"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_Mun_Devolucao"]),
                        AliqCBS = row["IBS_AliqCBS"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqCBS"]),
                        ValorCBS = row["IBS_ValorCBS"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorCBS"]),
                        CBS_Diferimento = row["IBS_CBS_Diferimento"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_CBS_Diferimento"]),
                        CBS_Devolucao = row["IBS_CBS_Devolucao"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_CBS_Devolucao"]),
                        TribGov_AliqIBSUF = row["IBS_TribGov_AliqIBSUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_AliqIBSUF"]),
                        TribGov_ValorIBSUF = row["IBS_TribGov_ValorIBSUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_ValorIBSUF"]),
                        TribGov_AliqIBSMun = row["IBS_TribGov_AliqIBSMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_AliqIBSMun"]),
                        TribGov_ValorIBSMun = row["IBS_TribGov_ValorIBSMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_ValorIBSMun"]),
                        TribGov_AliqCBS = row["IBS_TribGov_AliqCBS"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_AliqCBS"]),
                        TribGov_ValorCBS = row["IBS_TribGov_ValorCBS"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_TribGov_ValorCBS"]),
                        CSTReg = row["IBS_CSTReg"].ToString(),
                        ClassTribReg = row["IBS_ClassTribReg"].ToString(),
                        AliqEfetUF = row["IBS_AliqEfetUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqEfetUF"]),
                        ValorUF = row["IBS_ValorUF"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorUF"]),
                        AliqEfetMun = row["IBS_AliqEfetMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqEfetMun"]),
                        ValorMun = row["IBS_ValorMun"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorMun"]),
                        AliqEfetCBS = row["IBS_AliqEfetCBS"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_AliqEfetCBS"]),
                        ValorCBSReg = row["IBS_ValorCBSReg"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_ValorCBSReg"]),
                        IBS_Estorno = row["IBS_Estorno"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_Estorno"]),
                        CBS_Estorno = row["IBS_CBS_Estorno"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_CBS_Estorno"]),
                        CBS_PercRed = row["IBS_CBS_PercRed"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_CBS_PercRed"]),
                        IBSUF_PercRed = row["IBS_UF_PercRed"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_UF_PercRed"]),
                        IBSMun_PercRed = row["IBS_Mun_PercRed"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["IBS_Mun_PercRed"]),
                        CadastroID = row["IBS_CadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["IBS_CadastroID"])
                    };
                }

                // Appended only on the item's first row. Later rows change the same object through
                // itemExistente, so the listed item ends up with every group.
                if (novoItem)
                    listaItens.Add(itemExistente);
            }

            return listaItens;
        }
        /// <summary>
        /// Counts, for one company and calendar month, the items of non-cancelled notes that
        /// DiciServicoSql62.NaoSva accepts, split by the TipoBanda and TipoTecnologia of the
        /// resolved active service. A null TipoBanda counts as 0, meaning without SICI. For
        /// example, TipoBanda 2 with TipoTecnologia 0 adds 1 to TotalServicosComSici and to
        /// TotalServicosComSiciESemTecnologia. It does not check _userBO.
        /// </summary>
        public DataTable SelectByTotaisServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            // YEAR() and MONTH() on DataEmissao select the same month as the half-open range used
            // elsewhere. nf.Cancelado = 0 excludes notes whose Cancelado is NULL, while
            // ISNULL(n.Cancelado, 0) = 0 in the bootstrap query includes them. Enviada is not
            // filtered in this query.
            string sql = $@"
                SELECT
                    COUNT(1) AS TotalServicos,
                    ISNULL(SUM(CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN 0 ELSE 1 END), 0) AS TotalServicosComSici,
                    ISNULL(SUM(CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) > 0 THEN 1 ELSE 0 END), 0) AS TotalServicosComSiciEComTecnologia,
                    ISNULL(SUM(CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) <= 0 THEN 1 ELSE 0 END), 0) AS TotalServicosComSiciESemTecnologia,
                    ISNULL(SUM(CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN 1 ELSE 0 END), 0) AS TotalServicosSemSici
                FROM NFModelo62_Itens i WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = i.NotaFiscalID
                {DiciServicoSql62.Resolver("i", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.NaoSva("servicoDici")}
                  AND YEAR(nf.DataEmissao) = @Ano
                  AND MONTH(nf.DataEmissao) = @Mes
                  AND nf.Cancelado = 0";

            _cn.ComandoSQL.CommandText = sql;
            // Cleared because the shared command may still hold parameters from an earlier call on
            // this instance.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando objErro = new ErrorComando();
            // The ErrorComando is not inspected, so callers see only the returned DataTable.
            return _cn.ExecutaSelect(ref objErro);
        }

        public DataTable SelectByDescricaoServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            string sql = $@"
                SELECT DISTINCT
                    i.Descricao,
                    CAST(1 AS BIT) AS Todos,
                    CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS ComSici,
                    CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) > 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciComTecnologia,
                    CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) <= 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciSemTecnologia,
                    CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS SemSici
                FROM NFModelo62_Itens i WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = i.NotaFiscalID
                {DiciServicoSql62.Resolver("i", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.NaoSva("servicoDici")}
                  AND YEAR(nf.DataEmissao) = @Ano
                  AND MONTH(nf.DataEmissao) = @Mes
                  AND nf.Cancelado = 0
                ORDER BY i.Descricao";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando objErro = new ErrorComando();
            return _cn.ExecutaSelect(ref objErro);
        }

        /// <summary>
        /// Same flags as the description list, but taken per note number and description. A
        /// description billed on three notes yields three rows, ordered by NumeroNF.
        /// </summary>
        public DataTable SelectByNFServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            string sql = $@"
                SELECT DISTINCT
                    nf.NumeroNF,
                    i.Descricao,
                    CAST(1 AS BIT) AS Todos,
                    CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS ComSici,
                    CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) > 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciComTecnologia,
                    CASE WHEN ISNULL(s.TipoBanda, 0) >= 1 AND ISNULL(s.TipoTecnologia, 0) <= 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciSemTecnologia,
                    CASE WHEN ISNULL(s.TipoBanda, 0) = 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS SemSici
                FROM NFModelo62_Itens i WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = i.NotaFiscalID
                {DiciServicoSql62.Resolver("i", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.NaoSva("servicoDici")}
                  AND YEAR(nf.DataEmissao) = @Ano
                  AND MONTH(nf.DataEmissao) = @Mes
                  AND nf.Cancelado = 0
                ORDER BY nf.NumeroNF";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando objErro = new ErrorComando();
            return _cn.ExecutaSelect(ref objErro);
        }

        /// <summary>
        /// Brings the month's DICI rows in line with the current service data in one batch. The
        /// INSERT creates a row for each qualifying item that has none. The UPDATE then copies the
        /// service's TipoBanda, QtdeBanda, TipoProduto, MeioAcesso, TipoAtendimento and
        /// TipoTecnologia onto every qualifying row, including the rows just inserted. Both
        /// statements apply the same filters.
        /// </summary>
        public bool Update_AtSICIDICI(int EmpresaID, int Ano, int Mes, int UserID)
        {
            // The LEFT JOIN to NFModelo62_Itens_DICI with d.NFItenDiciID IS NULL keeps only items
            // without a DICI row, so items that already have one are skipped by the INSERT and
            // handled by the UPDATE.
            string sql = $@"
                INSERT INTO NFModelo62_Itens_DICI
                (
                    NotaFiscalID,
                    NFItenID,
                    GrupoDiciBanda,
                    QtdeDiciBanda,
                    GrupoDiciTipoProduto,
                    GrupoDiciMeioAcesso,
                    GrupoDiciTipoAtendimento,
                    GrupoDiciTipoTecnologia,
                    CadastroID,
                    DataCadastro
                )
                SELECT
                    nf.NotaFiscalID,
                    it.NFItenID,
                    s1.TipoBanda,
                    s1.QtdeBanda,
                    s1.TipoProduto,
                    s1.MeioAcesso,
                    s1.TipoAtendimento,
                    s1.TipoTecnologia,
                    @UserID,
                    GETDATE()
                FROM NFModelo62 nf WITH (NOLOCK)
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK)
                    ON dest.NotaFiscalID = nf.NotaFiscalID
                INNER JOIN NFModelo62_Itens it WITH (NOLOCK)
                    ON it.NotaFiscalID = nf.NotaFiscalID
                {DiciServicoSql62.Resolver("it", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s1")}
                LEFT JOIN NFModelo62_Itens_DICI d WITH (NOLOCK)
                    ON d.NotaFiscalID = nf.NotaFiscalID
                   AND d.NFItenID = it.NFItenID
                WHERE nf.EmpresaID = @EmpresaID
				  AND nf.DataEmissao >= @Inicio
				  AND nf.DataEmissao < @Fim
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND nf.Cancelado = 0
                  AND dest.TipoUtilizacao <> 1
                  AND d.NFItenDiciID IS NULL
                  AND s1.ServicoID IS NOT NULL
                  AND {DiciServicoSql62.Participa("servicoDici")};

                UPDATE d
                SET
                    d.GrupoDiciBanda = s1.TipoBanda,
                    d.QtdeDiciBanda = s1.QtdeBanda,
                    d.GrupoDiciTipoProduto = s1.TipoProduto,
                    d.GrupoDiciMeioAcesso = s1.MeioAcesso,
                    d.GrupoDiciTipoAtendimento = s1.TipoAtendimento,
                    d.GrupoDiciTipoTecnologia = s1.TipoTecnologia
                FROM NFModelo62_Itens_DICI d WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK)
                    ON nf.NotaFiscalID = d.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK)
                    ON dest.NotaFiscalID = nf.NotaFiscalID
                INNER JOIN NFModelo62_Itens it WITH (NOLOCK)
                    ON it.NFItenID = d.NFItenID
                   AND it.NotaFiscalID = d.NotaFiscalID
                {DiciServicoSql62.Resolver("it", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s1")}
                WHERE nf.EmpresaID = @EmpresaID
				  AND nf.DataEmissao >= @Inicio
				  AND nf.DataEmissao < @Fim
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND nf.Cancelado = 0
                  AND dest.TipoUtilizacao <> 1
                  AND s1.ServicoID IS NOT NULL
                  AND {DiciServicoSql62.Participa("servicoDici")};";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            // Same half-open month window as the bootstrap query. UserID comes from the argument,
            // not from _userBO, and is stored as CadastroID on inserted rows only.
            DateTime dataBase = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", dataBase));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", dataBase.AddMonths(1)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", UserID));

            // The method returns true when ExecutaComando reports a positive affected-row count
            // and false otherwise, with no message or error detail.
            return _cn.ExecutaComando().LinhasAfetadas > 0;
        }
        /// <summary>
        /// Counts the month's item rows whose resolved active service has TipoProduto 0, the
        /// condition SelectByDescricaoServicosParaDICI labels Sem DICI. It covers only sent,
        /// non-cancelled notes of the company, and only services and recipients whose
        /// TipoUtilizacao is not 1.
        /// </summary>
        public int SelectByQtdeServNaoAtualizados(int EmpresaID, int Ano, int Mes)
        {
            // COUNT(sm.Descricao) skips rows whose service description is NULL, so the result can
            // be lower than the number of matching items.
            string sql = $@"
                SELECT COUNT(sm.Descricao) AS Qtde
                FROM NFModelo62_Itens nfi WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON dest.NotaFiscalID = nf.NotaFiscalID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("sm")}
                WHERE sm.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.Participa("servicoDici")}
                  AND nf.EmpresaID = @EmpresaID
                  AND sm.TipoProduto = 0
                  AND sm.TipoUtilizacao <> 1
                  AND sm.Ativo = 1
                  AND dest.TipoUtilizacao <> 1
                  AND YEAR(nf.DataEmissao) = @Ano
                  AND MONTH(nf.DataEmissao) = @Mes
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND nf.Cancelado = 0";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando objErro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref objErro);

            if (objErro.Success && dt != null && dt.Rows.Count > 0)
            {
                // The count is read as text and parsed with int.Parse. A failed query or an empty
                // table returns 0.
                return int.Parse(dt.Rows[0]["Qtde"].ToString());
            }
            return 0;
        }
        /// <summary>
        /// Counts the month's participating items that still lack DICI data: either no
        /// NFModelo62_Itens_DICI row, or one whose GrupoDiciTipoProduto is NULL or 0. Only sent,
        /// non-cancelled notes whose recipient TipoUtilizacao is not 1 are counted.
        /// </summary>
        public int SelectByQtdeItensNaoAtualizados(int EmpresaID, int Ano, int Mes)
        {
            string sql = $@"
                SELECT COUNT_BIG(nfi.NFItenID) AS Qtde
                FROM NFModelo62_Itens nfi WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON dest.NotaFiscalID = nf.NotaFiscalID
                LEFT JOIN NFModelo62_Itens_DICI d WITH (NOLOCK) ON d.NFItenID = nfi.NFItenID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.Participa("servicoDici")}
                  AND YEAR(nf.DataEmissao) = @Ano
                  AND MONTH(nf.DataEmissao) = @Mes
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND nf.Cancelado = 0
                  AND dest.TipoUtilizacao <> 1
                  AND (d.NFItenDiciID IS NULL OR ISNULL(d.GrupoDiciTipoProduto, 0) = 0)";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando objErro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref objErro);

            if (objErro.Success && dt != null && dt.Rows.Count > 0)
            {
                // COUNT_BIG returns a bigint, and a count above int.MaxValue would make int.Parse
                // throw OverflowException.
                return int.Parse(dt.Rows[0]["Qtde"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Lists the month's participating items that still need attention: no resolved service,
        /// any of the service's six DICI fields at zero, no DICI row, or any DICI row field at
        /// zero. For example, an item with a complete DICI row whose service has TipoTecnologia 0
        /// is still listed. An item drops out only when the service and its DICI row both have all
        /// six values non-zero.
        /// </summary>
        public DataTable SelectPendenciasServicosDICI(int EmpresaID, int Ano, int Mes)
        {
            // Service columns fall back to the item's own description and unit when the service is
            // missing or its description is blank, and other service numbers default to 0.
            // Classificacao is empty when either the code or the description is NULL, because
            // concatenation with NULL yields NULL.
            string sql = $@"
                SELECT
                    nfi.NFItenID,
                    nf.NumeroNF,
                    nfi.Descricao AS DescricaoItem,
                    s.ServicoID,
                    s.GUID AS ServicoGUID,
                    ISNULL(s.Codigo, '') AS Codigo,
                    COALESCE(NULLIF(s.Descricao, ''), nfi.Descricao) AS Descricao,
                    ISNULL(s.Unidade, nfi.Unidade) AS Unidade,
                    ISNULL(s.ValorSugerido, 0) AS ValorSugerido,
                    ISNULL(s.TipoAssinante, 0) AS TipoAssinante,
                    ISNULL(s.TipoUtilizacao, 0) AS TipoUtilizacao,
                    ISNULL(s.ClassificacaoID, 0) AS ClassificacaoID,
                    ISNULL(c.Codigo + ' - ' + c.Descricao, '') AS Classificacao,
                    ISNULL(s.TipoBanda, 0) AS TipoBanda,
                    ISNULL(s.QtdeBanda, 0) AS QtdeBanda,
                    ISNULL(s.TipoProduto, 0) AS TipoProduto,
                    ISNULL(s.MeioAcesso, 0) AS MeioAcesso,
                    ISNULL(s.TipoAtendimento, 0) AS TipoAtendimento,
                    ISNULL(s.TipoTecnologia, 0) AS TipoTecnologia,
                    ISNULL(s.Ativo, CAST(0 AS BIT)) AS Ativo,
                    d.NFItenDiciID,
                    ISNULL(d.GrupoDiciBanda, 0) AS DiciTipoBanda,
                    ISNULL(d.QtdeDiciBanda, 0) AS DiciQtdeBanda,
                    ISNULL(d.GrupoDiciTipoProduto, 0) AS DiciTipoProduto,
                    ISNULL(d.GrupoDiciMeioAcesso, 0) AS DiciMeioAcesso,
                    ISNULL(d.GrupoDiciTipoAtendimento, 0) AS DiciTipoAtendimento,
                    ISNULL(d.GrupoDiciTipoTecnologia, 0) AS DiciTipoTecnologia
                FROM NFModelo62_Itens nfi WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON dest.NotaFiscalID = nf.NotaFiscalID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s")}
                LEFT JOIN ClassificacaoModelo62 c WITH (NOLOCK) ON c.ClassificacaoID = s.ClassificacaoID
                LEFT JOIN NFModelo62_Itens_DICI d WITH (NOLOCK)
                    ON d.NotaFiscalID = nf.NotaFiscalID
                   AND d.NFItenID = nfi.NFItenID
                WHERE nf.EmpresaID = @EmpresaID
				  AND nf.DataEmissao >= @Inicio
				  AND nf.DataEmissao < @Fim
                  AND ISNULL(nf.Enviada, 0) = 1
                  AND nf.Cancelado = 0
                  AND dest.TipoUtilizacao <> 1
                  AND (
                        s.ServicoID IS NULL
                     OR ISNULL(s.TipoBanda, 0) = 0
                     OR ISNULL(s.QtdeBanda, 0) = 0
                     OR ISNULL(s.TipoProduto, 0) = 0
                     OR ISNULL(s.MeioAcesso, 0) = 0
                     OR ISNULL(s.TipoAtendimento, 0) = 0
                     OR ISNULL(s.TipoTecnologia, 0) = 0
                     OR d.NFItenDiciID IS NULL
                     OR ISNULL(d.GrupoDiciBanda, 0) = 0
                     OR ISNULL(d.QtdeDiciBanda, 0) = 0
                     OR ISNULL(d.GrupoDiciTipoProduto, 0) = 0
                     OR ISNULL(d.GrupoDiciMeioAcesso, 0) = 0
                     OR ISNULL(d.GrupoDiciTipoAtendimento, 0) = 0
                     OR ISNULL(d.GrupoDiciTipoTecnologia, 0) = 0
                  )
                  AND {DiciServicoSql62.Participa("servicoDici")}
                ORDER BY Descricao, nf.NumeroNF;";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            DateTime dataBase = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", dataBase));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", dataBase.AddMonths(1)));

            ErrorComando objErro = new ErrorComando();
            return _cn.ExecutaSelect(ref objErro);
        }
        /// <summary>
        /// Labels each distinct description among the month's items without a DICI row. The label
        /// is Nao cadastrado when no service resolves, Sem DICI when the service's TipoProduto is
        /// 0, and OK otherwise. Ordem 0, 1 and 2 sorts them in that sequence, then by NumeroNF and
        /// label. A NULL TipoProduto falls into the OK branch, because the equality test is not
        /// true for NULL.
        /// </summary>
        public DataTable SelectByDescricaoServicosParaDICI(int EmpresaID, int Ano, int Mes)
        {
            string sql = $@"
                SELECT DISTINCT
                    CASE WHEN s.ServicoID IS NULL THEN 'Nao cadastrado - '
                         WHEN s.TipoProduto = 0 THEN 'Sem DICI - ' ELSE 'OK - ' END + nfi.Descricao AS Descricao,
                    nf.NumeroNF,
                    CASE WHEN s.ServicoID IS NULL THEN 0 WHEN s.TipoProduto = 0 THEN 1 ELSE 2 END AS Ordem
                FROM NFModelo62_Itens nfi WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON dest.NotaFiscalID = nf.NotaFiscalID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                {DiciServicoSql62.DadosAtivos("s")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND nf.DataEmissao >= @Inicio AND nf.DataEmissao < @Fim
                  AND dest.TipoUtilizacao <> 1
                  AND nf.Enviada = 1 AND nf.Cancelado = 0
                  AND {DiciServicoSql62.Participa("servicoDici")}
                  AND NOT EXISTS (
                      SELECT 1 FROM NFModelo62_Itens_DICI d WITH (NOLOCK)
                      WHERE d.NFItenID = nfi.NFItenID AND d.NotaFiscalID = nf.NotaFiscalID
                  )
                ORDER BY Ordem, NumeroNF, Descricao;";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            DateTime dataBase = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", dataBase));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", dataBase.AddMonths(1)));

            ErrorComando objErro = new ErrorComando();
            return _cn.ExecutaSelect(ref objErro);
        }
        /// <summary>
        /// Returns the distinct note numbers of the month that contain at least one participating
        /// item without a DICI row. Here NOT EXISTS matches the DICI row by NFItenID alone, not by
        /// note as well.
        /// </summary>
        public DataTable SelectNumeroNFParaDICI(int EmpresaID, int Ano, int Mes)
        {
            string sql = $@"
                SELECT DISTINCT
                    nf.NumeroNF
                FROM NFModelo62_Itens nfi WITH (NOLOCK)
                INNER JOIN NFModelo62 nf WITH (NOLOCK) ON nf.NotaFiscalID = nfi.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON nf.NotaFiscalID = dest.NotaFiscalID
                {DiciServicoSql62.Resolver("nfi", "nf.EmpresaID", "servicoDici")}
                WHERE nf.EmpresaID = @EmpresaID
                  AND {DiciServicoSql62.Participa("servicoDici")}
				  AND nf.DataEmissao >= @Inicio
				  AND nf.DataEmissao < @Fim
                  AND dest.TipoUtilizacao <> 1
                  AND nf.Enviada = 1
                  AND nf.Cancelado = 0
                  AND NOT EXISTS (
                      SELECT 1
                      FROM NFModelo62_Itens_DICI d WITH (NOLOCK)
                      WHERE d.NFItenID = nfi.NFItenID
                  )
                ORDER BY nf.NumeroNF;";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            DateTime dataBase = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", dataBase));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", dataBase.AddMonths(1)));

            ErrorComando objErro = new ErrorComando();
            return _cn.ExecutaSelect(ref objErro);
        }

        /// <summary>
        /// Builds the one-line delete text from strItem and the value passed as Nome; an id of 42
        /// gives NFModelo62_Itens '42' excluído.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }

        /// <summary>
        /// Builds the matching insert text; an id of 42 gives NFModelo62_Itens '42' inserido.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Adds one line ending in \n for each field whose old and new values differ, comparing
        /// strings ordinally. The header with NEW.NFItenID is inserted at position 0 only when at
        /// least one line exists, so an unchanged item yields an empty string. For example,
        /// ValorUnit going from 10 to 12.5 gives the header plus ValorUnit do nfmodelo62_itens
        /// alterado de '10' para '12.5'. Decimals follow the current culture, so a comma may be the
        /// separator.
        /// </summary>
        private string getLogUpdate(Dados.NFModelo62_Itens OLD, Dados.NFModelo62_Itens NEW)
        {
            StringBuilder log = new StringBuilder();

            if (OLD.NotaFiscalID != NEW.NotaFiscalID) { log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n"); }
            if (OLD.Codigo != NEW.Codigo) { log.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n"); }
            if (OLD.Descricao != NEW.Descricao) { log.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n"); }
            // The CNPJCobrTerc line uses fixed wording without strItem, unlike the other lines.
            if (OLD.CNPJCobrTerc != NEW.CNPJCobrTerc) { log.Append("CNPJ de cobrança de terceiros alterado de '" + OLD.CNPJCobrTerc + "' para '" + NEW.CNPJCobrTerc + "'.\n"); }
            if (OLD.CNPJLD != NEW.CNPJLD) { log.Append("CNPJLD do " + strItem.ToLower() + " alterado de '" + OLD.CNPJLD + "' para '" + NEW.CNPJLD + "'.\n"); }
            if (OLD.CodigoClassificacao != NEW.CodigoClassificacao) { log.Append("CodigoClassificacao do " + strItem.ToLower() + " alterado de '" + OLD.CodigoClassificacao + "' para '" + NEW.CodigoClassificacao + "'.\n"); }
            if (OLD.CFOP != NEW.CFOP) { log.Append("CFOP do " + strItem.ToLower() + " alterado de '" + OLD.CFOP.ToString() + "' para '" + NEW.CFOP.ToString() + "'.\n"); }
            if (OLD.Unidade != NEW.Unidade) { log.Append("Unidade do " + strItem.ToLower() + " alterado de '" + OLD.Unidade.ToString() + "' para '" + NEW.Unidade.ToString() + "'.\n"); }
            if (OLD.QuantidadeFat != NEW.QuantidadeFat) { log.Append("QuantidadeFat do " + strItem.ToLower() + " alterado de '" + OLD.QuantidadeFat.ToString() + "' para '" + NEW.QuantidadeFat.ToString() + "'.\n"); }
            if (OLD.ValorUnit != NEW.ValorUnit) { log.Append("ValorUnit do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnit.ToString() + "' para '" + NEW.ValorUnit.ToString() + "'.\n"); }
            if (OLD.ValorTotal != NEW.ValorTotal) { log.Append("ValorTotal do " + strItem.ToLower() + " alterado de '" + OLD.ValorTotal.ToString() + "' para '" + NEW.ValorTotal.ToString() + "'.\n"); }
            if (OLD.UnidadeTrib != NEW.UnidadeTrib) { log.Append("UnidadeTrib do " + strItem.ToLower() + " alterado de '" + OLD.UnidadeTrib + "' para '" + NEW.UnidadeTrib + "'.\n"); }
            if (OLD.QuantidadeTrib != NEW.QuantidadeTrib) { log.Append("QuantidadeTrib do " + strItem.ToLower() + " alterado de '" + OLD.QuantidadeTrib.ToString() + "' para '" + NEW.QuantidadeTrib.ToString() + "'.\n"); }
            if (OLD.ValorUnitTrib != NEW.ValorUnitTrib) { log.Append("ValorUnitTrib do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnitTrib.ToString() + "' para '" + NEW.ValorUnitTrib.ToString() + "'.\n"); }
            if (OLD.Desconto != NEW.Desconto) { log.Append("Desconto do " + strItem.ToLower() + " alterado de '" + OLD.Desconto.ToString() + "' para '" + NEW.Desconto.ToString() + "'.\n"); }
            if (OLD.Outro != NEW.Outro) { log.Append("Outro do " + strItem.ToLower() + " alterado de '" + OLD.Outro.ToString() + "' para '" + NEW.Outro.ToString() + "'.\n"); }

            if (log.ToString() != "")
                log.Insert(0, strItem + " '" + NEW.NFItenID.ToString() + "' alterado:\n");

            return log.ToString();
        }

        /// <summary>
        /// Builds a status text naming the item and ending in ATIVO when the flag is true, or
        /// INATIVO when it is false.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder log = new StringBuilder();
            log.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return log.ToString();
        }
    }
}
