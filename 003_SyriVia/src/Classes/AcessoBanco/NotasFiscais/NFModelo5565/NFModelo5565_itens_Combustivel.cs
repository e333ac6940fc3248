/*
 * Stores and reads the fuel details attached to items of model 55/65 invoices, using the SQL table
 * NFModelo5565_itens_Combustivel, and writes an audit entry for each successful change. Each
 * public method first requires a UsuarioBO to have been passed to the constructor; without it, the
 * writes return a failed ErrorComando and the reads return null. Insert and Update run
 * NFModelo5565CombustivelPolicy.TryNormalizeAndValidate before touching the database, then build
 * parameterized SQL on the single Connection held in _cn. Delete and Update call SelectByGUID
 * first, so the audit text can describe the row as it was before the change. The getLog helpers
 * only build text, and the audit record is stored through Logs.Insert inside a catch-all block.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Works on the data class of the same name in
    /// SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565, which is why every signature spells
    /// out that full name.
    /// </summary>
    public class NFModelo5565_itens_Combustivel
    {
        /// <summary>
        /// One Connection is created per instance and shared by every method here, including the
        /// nested SelectByGUID calls made by Delete and Update, so they all fill the same
        /// ComandoSQL.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for audit records and tenant filtering; when it is
        /// null, every public method ends early.
        /// </summary>
        private UsuarioBO _userBO;

        private long _id;
        /// <summary>
        /// Exposes the ID of the last row added by Insert; it is reset to 0 before each insert
        /// attempt and stays 0 when that attempt fails.
        /// </summary>
        public long _ID
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// Prefix placed in the audit text built by getLogDelete, getLogInsert and getLogUpdate,
        /// with getLogUpdate also using a lower-cased copy.
        /// </summary>
        private string strItem = "NFModelo5565_itens_Combustivel";
        
        /// <summary>
        /// userBO may be omitted, but the instance then only answers with failures or nulls,
        /// because every method checks _userBO before doing anything.
        /// </summary>
        public NFModelo5565_itens_Combustivel(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with the given GUID and returns the ErrorComando from the command; a
        /// null user gives LinhasAfetadas -1 and Success false without running any SQL.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // Reads the row before deleting it so the audit entry can show its Descricao_ANP
                // and ID, which no longer exist after the DELETE; a missing row gives null, and
                // the ?. then hands a null name to the log text.
                var classe = SelectByGUID(GUID);

                string log = getLogDelete(classe?.Descricao_ANP);

                // Comparing the parameter to the column in either order gives the same match, so
                // at most the rows carrying this GUID are removed.
                string sql = string.Format("DELETE FROM NFModelo5565_itens_Combustivel WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando COM = _cn.ExecutaComando();

                // An audit entry is written only when the command reports at least one deleted
                // row, so a GUID that matched nothing leaves no trace in the log.
                if (COM.LinhasAfetadas > 0)
                {
                    // Any exception while writing the audit record is swallowed, so a logging
                    // failure never changes the ErrorComando returned to the caller.
                    try
                    {
                        Logs logclass = new Logs();
                        SyriVia.Classes.AcessoDados.Logs l = new SyriVia.Classes.AcessoDados.Logs();

                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        // Uses the ID read by SelectByGUID before the delete, since the row itself
                        // is gone at this point.
                        l.IDTabela = classe.ID;
                        l.Tabela = "NFModelo5565_itens_Combustivel";
                        l.Tela = "NFModelo5565_itens_Combustivel";
                        l.Log = log;
                        l.IP = _userBO.IP;

                        logclass.Insert(l);
                    }
                    catch { }
                }
                return COM;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Adds a new fuel row and, on success, writes the new ID and GUID back into the passed
        /// object and into _ID.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel classe)
        {
            string policyErro;
            // Validation runs even before the user check, so an invalid object fails with
            // LinhasAfetadas 0 and the policy's message, while a missing user fails with -1; the
            // Normalize part of the name suggests the object may be adjusted before its values are
            // bound below.
            if (!NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(classe, out policyErro))
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = policyErro
                };
            }

            if (_userBO != null)
            {


                // The log text is built before the INSERT from the validated object, but it is
                // stored only if the insert returns its key.
                string log = getLogInsert(classe.Descricao_ANP);
                
                // NOCOUNT plus OUTPUT INTO a table variable makes the batch return a single result
                // set holding the generated ID and GUID; GUID is not in the column list, so its
                // value comes from the table itself and has to be read back this way.
                string sql = @"
					SET NOCOUNT ON;
					DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
					INSERT INTO NFModelo5565_itens_Combustivel 
					(NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, Percentual_Petroleo_GLP, 
                    Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, Qtde_Combustivel_Faturada_Temperatura_Ambiente, 
                    UFConsumo, Base_CIDE, Aliquota_CIDE, Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, 
                    Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, Percentual_Mistura_BioDiesel, Indicador_Importacao,
                    Cod_UF_Importador, Percentual_Origem_UF, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
					VALUES 
					(@NFItenID, @NotaFiscalID, @Codigo_ANP, @Descricao_ANP, @Percentual_GasNatural_GLP, @Percentual_Petroleo_GLP, 
                    @Percentual_GasNaturalImportado_GLP, @ValorPartida, @CODIF, @Qtde_Combustivel_Faturada_Temperatura_Ambiente, 
                    @UFConsumo, @Base_CIDE, @Aliquota_CIDE, @Valor_CIDE, @NumeroBico, @NumeroBomba, @NumeroTanque, 
                    @Valor_Inicio_Abastecimento, @Valor_Final_Abastecimento, @Percentual_Mistura_BioDiesel, @Indicador_Importacao,
                    @Cod_UF_Importador, @Percentual_Origem_UF, @CadastroID);
					SELECT ID, GUID FROM @Inserted;";
                _cn.ComandoSQL.CommandText = sql;

                // Each value is bound as a SqlParameter named exactly as in the VALUES list above;
                // adding a column means changing the column list, the VALUES list and this block
                // together.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_ANP", classe.Codigo_ANP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao_ANP", classe.Descricao_ANP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_GasNatural_GLP", classe.Percentual_GasNatural_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Petroleo_GLP", classe.Percentual_Petroleo_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_GasNaturalImportado_GLP", classe.Percentual_GasNaturalImportado_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorPartida", classe.ValorPartida)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CODIF", classe.CODIF));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtde_Combustivel_Faturada_Temperatura_Ambiente", classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFConsumo", classe.UFConsumo));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_CIDE", classe.Base_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_CIDE", classe.Aliquota_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_CIDE", classe.Valor_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroBico", classe.NumeroBico));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroBomba", classe.NumeroBomba));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroTanque", classe.NumeroTanque));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Inicio_Abastecimento", classe.Valor_Inicio_Abastecimento)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Final_Abastecimento", classe.Valor_Final_Abastecimento)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Mistura_BioDiesel", classe.Percentual_Mistura_BioDiesel)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Importacao", classe.Indicador_Importacao)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cod_UF_Importador", classe.Cod_UF_Importador)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Origem_UF", classe.Percentual_Origem_UF)); 
// CadastroID always records the current user, never a value carried in the object.
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));

                _id = 0;
                ErrorComando COM = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the batch returns a row;
                // COM is passed by ref so the call can fill in success and message.
                DataTable dt = _cn.ExecutaSelect(ref COM);
                // Exactly one returned row is required; zero or several rows count as failure even
                // if COM.Success is true.
                if (COM.Success && dt != null && dt.Rows.Count == 1)
                {
                    // ID goes through ToString and long.Parse, so any integer column type
                    // converts, while GUID is cast directly and must come back as a
                    // uniqueidentifier.
                    _id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];
                    try
                    {
                        Logs logclass = new Logs();
                        SyriVia.Classes.AcessoDados.Logs l = new SyriVia.Classes.AcessoDados.Logs();

                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        l.IDTabela = classe.ID;
                        l.Tabela = "NFModelo5565_itens_Combustivel";
                        l.Tela = "NFModelo5565_itens_Combustivel";
                        l.Log = log;
                        l.IP = _userBO.IP;

                        logclass.Insert(l);
                    }
                    catch { }
                }
                else
                {
                    // Forces Success false when the key could not be read, and keeps any message
                    // already set by the connection, adding a fixed one only when none exists.
                    COM.Success = false;
                    if (string.IsNullOrWhiteSpace(COM.Mensagem))
                        COM.Mensagem = "O insert de Combustível não retornou exatamente um ID/GUID.";
                }
                return COM;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites the editable fuel fields of the row whose GUID matches classe.GUID and audits
        /// the differences from the stored version.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel classe)
        {
            string policyErro;
            // Same validation gate as Insert, with the same LinhasAfetadas 0 result when the
            // policy rejects the object.
            if (!NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(classe, out policyErro))
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = policyErro
                };
            }

            if (_userBO != null)
            {
                // The stored row is read before the UPDATE so getLogUpdate can compare old and new
                // values; if no row has this GUID, the log text stays empty.
                var oldclasse = SelectByGUID(classe.GUID);

                string log = oldclasse != null ? getLogUpdate(oldclasse, classe) : "";

                // The SET list leaves NFItenID, NotaFiscalID, CadastroID and DataCadastro
                // untouched, so changing those on the object has no effect on the database, even
                // though getLogUpdate still compares them.
                string sql = string.Format(@"
						UPDATE NFModelo5565_itens_Combustivel SET 
						Codigo_ANP = @Codigo_ANP, 
						Descricao_ANP = @Descricao_ANP, 
						Percentual_GasNatural_GLP = @Percentual_GasNatural_GLP, 
						Percentual_Petroleo_GLP = @Percentual_Petroleo_GLP, 
						Percentual_GasNaturalImportado_GLP = @Percentual_GasNaturalImportado_GLP, 
						ValorPartida = @ValorPartida, 
						CODIF = @CODIF, 
						Qtde_Combustivel_Faturada_Temperatura_Ambiente = @Qtde_Combustivel_Faturada_Temperatura_Ambiente, 
						UFConsumo = @UFConsumo, 
						Base_CIDE = @Base_CIDE, 
						Aliquota_CIDE = @Aliquota_CIDE, 
						Valor_CIDE = @Valor_CIDE, 
						NumeroBico = @NumeroBico, 
						NumeroBomba = @NumeroBomba, 
						NumeroTanque = @NumeroTanque, 
						Valor_Inicio_Abastecimento = @Valor_Inicio_Abastecimento, 
						Valor_Final_Abastecimento = @Valor_Final_Abastecimento,
						Percentual_Mistura_BioDiesel = @Percentual_Mistura_BioDiesel, 
						Indicador_Importacao = @Indicador_Importacao, 
						Cod_UF_Importador = @Cod_UF_Importador,
						Percentual_Origem_UF = @Percentual_Origem_UF
						WHERE GUID = @GUID");
		

                _cn.ComandoSQL.CommandText = sql;

                // @GUID only selects the row in the WHERE clause; the GUID column is never
                // reassigned.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_ANP", classe.Codigo_ANP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao_ANP", classe.Descricao_ANP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_GasNatural_GLP", classe.Percentual_GasNatural_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Petroleo_GLP", classe.Percentual_Petroleo_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_GasNaturalImportado_GLP", classe.Percentual_GasNaturalImportado_GLP)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorPartida", classe.ValorPartida)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CODIF", classe.CODIF));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Qtde_Combustivel_Faturada_Temperatura_Ambiente", classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFConsumo", classe.UFConsumo));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_CIDE", classe.Base_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_CIDE", classe.Aliquota_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_CIDE", classe.Valor_CIDE)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroBico", classe.NumeroBico));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroBomba", classe.NumeroBomba));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroTanque", classe.NumeroTanque));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Inicio_Abastecimento", classe.Valor_Inicio_Abastecimento)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_Final_Abastecimento", classe.Valor_Final_Abastecimento)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Mistura_BioDiesel", classe.Percentual_Mistura_BioDiesel)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Importacao", classe.Indicador_Importacao)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cod_UF_Importador", classe.Cod_UF_Importador)); 
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Origem_UF", classe.Percentual_Origem_UF)); 

                ErrorComando COM = _cn.ExecutaComando();

                // As with Delete, the audit entry is written only when at least one row changed,
                // and its ID comes from the row read before the update.
                if (COM.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logclass = new Logs();
                        SyriVia.Classes.AcessoDados.Logs l = new SyriVia.Classes.AcessoDados.Logs();

                        l.EmpresaID = _userBO.EmpresaID.Value;
                        l.CadastroID = _userBO.UserID.Value;
                        l.IDTabela = oldclasse.ID;
                        l.Tabela = "NFModelo5565_itens_Combustivel";
                        l.Tela = "NFModelo5565_itens_Combustivel";
                        l.Log = log;
                        l.IP = _userBO.IP;

                        logclass.Insert(l);
                    }
                    catch { }
                }

                return COM;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Serves a paged, sortable grid request: it returns one page of rows for the user's
        /// company and writes recordsTotal and recordsFiltered back into the request object.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // A null user makes this return null instead of an empty list, so callers must handle
            // both.
            if (_userBO != null)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel> lstclasse = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel>();

                StringBuilder sb = new StringBuilder();

                // Builds an optional "AND Ativo in (...)" clause from the search text of a grid
                // column named Ativo, if the request has one.
                string filtro_Ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        // string.Join over a one-element array just returns that element, so this
                        // copies the search text as typed.
                        filtro_Ativo = string.Join(",", new string[] { datatable.columns.Find(x => x.data == "Ativo").search.value ?? "" });
                    }
                }
                // Keeps only comma-separated pieces that parse as int, so only digits reach the
                // SQL text; for example "1, 0, x" becomes "1,0", and an empty input splits into
                // one empty piece that is dropped.
                filtro_Ativo = string.Join(",", filtro_Ativo.Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                // Continuing the example, "1,0" turns into " AND Ativo in (1,0)", while an empty
                // result adds no clause at all.
                filtro_Ativo = string.IsNullOrEmpty(filtro_Ativo) ? "" : " AND Ativo in (" + filtro_Ativo + ")";

                // Shared FROM/WHERE text used by both the total count and the page query, so the
                // two always apply the same company, Ativo and description filters; the company
                // filter goes through the parent table, matching NotaFiscalID to invoices whose
                // EmpresaID equals the user's.
                string sFrom = "       FROM NFModelo5565_itens_Combustivel WITH (NOLOCK) \r\n                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) \r\n                                " + filtro_Ativo + "\r\n                                AND (@Descricao_ANP IS NULL OR Descricao_ANP LIKE '%' + @Descricao_ANP + '%' )\r\n                                ";

                // recordsTotal 0 tells the query to count the rows in SQL; any other value is
                // trusted and written into the SELECT as a number, which skips the extra
                // COUNT_BIG.
                if (datatable.recordsTotal == 0)
                {
                    sb.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sb.AppendLine(sFrom + "); ");
                }

                // COUNT_BIG(1) OVER() is computed before OFFSET/FETCH, so every returned row
                // carries the size of the whole filtered set rather than the page size.
                sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, Percentual_Petroleo_GLP, Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, Qtde_Combustivel_Faturada_Temperatura_Ambiente, UFConsumo, Base_CIDE, Aliquota_CIDE, Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, CadastroID, DataCadastro 
                ");

                sb.AppendLine(sFrom);

                // Only the first sort entry is used, and it picks its column by index from
                // datatable.columns.
                if (datatable.order.Count > 0)
                {
                    Order order = datatable.order[0];
                    Column columnOrder = datatable.columns[order.column];
                    string columnOrderValue = columnOrder.data;
                    // A sort on GUID is changed to ID, which makes the order follow the numeric
                    // key instead of the random GUID values.
                    if (columnOrder.data == "GUID")
                        columnOrderValue = "ID";
                    // A column name is accepted only if it looks like a plain SQL identifier;
                    // anything else becomes the ordinal 1, which sorts by the first selected
                    // column, QuantidadeTotal.
                    if (!Regex.IsMatch(columnOrderValue ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                        columnOrderValue = "1";
                    // Any direction other than "asc" in any letter case becomes DESC, so only
                    // these two words ever reach the SQL.
                    string orderDir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                    // OFFSET/FETCH needs an ORDER BY, which is why both branches emit one; for
                    // example start 20 and length 10 return rows 21 to 30 of the sorted set.
                    sb.AppendLine($"ORDER BY {columnOrderValue} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                    sb.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                
                _cn.ComandoSQL.CommandText = sb.ToString();

                // EmpresaID is passed as a parameter and is used in the subquery of sFrom, which
                // limits results to the user's company.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
                // A null search value is turned into an empty string, so "@Descricao_ANP IS NULL"
                // never holds and the filter becomes LIKE '%%', which matches every non-null
                // Descricao_ANP.
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao_ANP", datatable.columns.Find(x => x.data == "Descricao_ANP").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao_ANP").search.value.Trim() );

                ErrorComando COM = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref COM);
                // With no rows, the list comes back empty and recordsTotal and recordsFiltered
                // keep whatever values they had on entry.
                if (COM.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
					{
						// Direct casts require each column to be non-null and of the exact CLR
						// type, such as decimal or int; a DBNull there throws
						// InvalidCastException, while the string columns use ToString, which gives
						// "" for DBNull.
						var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel();
						classe.ID = long.Parse(dr["ID"].ToString());
						classe.GUID = (Guid)dr["GUID"];
						classe.NFItenID = (long)dr["NFItenID"];
						classe.NotaFiscalID = (long)dr["NotaFiscalID"];
						classe.Codigo_ANP = dr["Codigo_ANP"].ToString();
						classe.Descricao_ANP = dr["Descricao_ANP"].ToString();
						classe.Percentual_GasNatural_GLP = (decimal)dr["Percentual_GasNatural_GLP"];
						classe.Percentual_Petroleo_GLP = (decimal)dr["Percentual_Petroleo_GLP"];
						classe.Percentual_GasNaturalImportado_GLP = (decimal)dr["Percentual_GasNaturalImportado_GLP"];
						classe.ValorPartida = (decimal)dr["ValorPartida"];
						classe.CODIF = dr["CODIF"].ToString();
						classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente = (decimal)dr["Qtde_Combustivel_Faturada_Temperatura_Ambiente"];
						classe.UFConsumo = dr["UFConsumo"].ToString();
						classe.Base_CIDE = (decimal)dr["Base_CIDE"];
						classe.Aliquota_CIDE = (decimal)dr["Aliquota_CIDE"];
						classe.Valor_CIDE = (decimal)dr["Valor_CIDE"];
						classe.NumeroBico = dr["NumeroBico"].ToString();
						classe.NumeroBomba = dr["NumeroBomba"].ToString();
						classe.NumeroTanque = dr["NumeroTanque"].ToString();
						classe.Valor_Inicio_Abastecimento = (decimal)dr["Valor_Inicio_Abastecimento"];
						classe.Valor_Final_Abastecimento = (decimal)dr["Valor_Final_Abastecimento"];
						classe.Percentual_Mistura_BioDiesel = (decimal)dr["Percentual_Mistura_BioDiesel"];
						classe.Indicador_Importacao = (int)dr["Indicador_Importacao"];
						classe.Cod_UF_Importador = (int)dr["Cod_UF_Importador"];
						classe.Percentual_Origem_UF = (decimal)dr["Percentual_Origem_UF"];
						classe.CadastroID = (int)dr["CadastroID"];
						classe.DataCadastro = (DateTime)dr["DataCadastro"];
                       lstclasse.Add(classe);
                    }
                    // Both totals are read from the first row, since every row carries the same
                    // values, with 0L passed to SNExtensions.GetValue as the fallback value.
                    datatable.recordsTotal = SNExtensions.GetValue(dt.Rows[0]["QuantidadeTotal"], 0L);
                    datatable.recordsFiltered = SNExtensions.GetValue(dt.Rows[0]["Resultados"], 0L);
                }
                return lstclasse;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads one row by its numeric ID, filtering only on ID, and returns null when the user is
        /// missing, the query fails or nothing matches.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel SelectByID(long ID)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, 
				Percentual_Petroleo_GLP, Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, 
				Qtde_Combustivel_Faturada_Temperatura_Ambiente, UFConsumo, Base_CIDE, Aliquota_CIDE, 
				Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, 
				Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Combustivel WITH (NOLOCK) 
				WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                ErrorComando COM = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref COM);
                
                // More than one row is not treated as an error; only the first row is mapped.
                if (COM.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The mapping uses the same casts as the grid query, so the same non-null
                    // column rules apply here.
                    var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel();
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.GUID = (Guid)dt.Rows[0]["GUID"];
					classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
					classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
					classe.Codigo_ANP = dt.Rows[0]["Codigo_ANP"].ToString();
					classe.Descricao_ANP = dt.Rows[0]["Descricao_ANP"].ToString();
					classe.Percentual_GasNatural_GLP = (decimal)dt.Rows[0]["Percentual_GasNatural_GLP"];
					classe.Percentual_Petroleo_GLP = (decimal)dt.Rows[0]["Percentual_Petroleo_GLP"];
					classe.Percentual_GasNaturalImportado_GLP = (decimal)dt.Rows[0]["Percentual_GasNaturalImportado_GLP"];
					classe.ValorPartida = (decimal)dt.Rows[0]["ValorPartida"];
					classe.CODIF = dt.Rows[0]["CODIF"].ToString();
					classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente = (decimal)dt.Rows[0]["Qtde_Combustivel_Faturada_Temperatura_Ambiente"];
					classe.UFConsumo = dt.Rows[0]["UFConsumo"].ToString();
					classe.Base_CIDE = (decimal)dt.Rows[0]["Base_CIDE"];
					classe.Aliquota_CIDE = (decimal)dt.Rows[0]["Aliquota_CIDE"];
					classe.Valor_CIDE = (decimal)dt.Rows[0]["Valor_CIDE"];
					classe.NumeroBico = dt.Rows[0]["NumeroBico"].ToString();
					classe.NumeroBomba = dt.Rows[0]["NumeroBomba"].ToString();
					classe.NumeroTanque = dt.Rows[0]["NumeroTanque"].ToString();
					classe.Valor_Inicio_Abastecimento = (decimal)dt.Rows[0]["Valor_Inicio_Abastecimento"];
					classe.Valor_Final_Abastecimento = (decimal)dt.Rows[0]["Valor_Final_Abastecimento"];
					classe.Percentual_Mistura_BioDiesel = (decimal)dt.Rows[0]["Percentual_Mistura_BioDiesel"];
					classe.Indicador_Importacao = (int)dt.Rows[0]["Indicador_Importacao"];
					classe.Cod_UF_Importador = (int)dt.Rows[0]["Cod_UF_Importador"];
					classe.Percentual_Origem_UF = (decimal)dt.Rows[0]["Percentual_Origem_UF"];
					classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
					classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                    return classe;
                }
                else
                    return null;
            }
            else
                return null;
        }
        
        /// <summary>
        /// Loads one row by GUID with the same column list and mapping as SelectByID; Delete and
        /// Update use it to capture the row as it was before their change.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, 
				Percentual_Petroleo_GLP, Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, 
				Qtde_Combustivel_Faturada_Temperatura_Ambiente, UFConsumo, Base_CIDE, Aliquota_CIDE, 
				Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, 
				Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Combustivel WITH (NOLOCK) 
				WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando COM = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref COM);
                
                // Returns null for a missing row, which Delete and Update rely on to skip the
                // old-value comparison.
                if (COM.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Any column added to the table has to be added to this SELECT and mapping as
                    // well as to SelectByID, the grid query and SelectListByXYZ, since each keeps
                    // its own copy.
                    var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel();
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.GUID = (Guid)dt.Rows[0]["GUID"];
					classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
					classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
					classe.Codigo_ANP = dt.Rows[0]["Codigo_ANP"].ToString();
					classe.Descricao_ANP = dt.Rows[0]["Descricao_ANP"].ToString();
					classe.Percentual_GasNatural_GLP = (decimal)dt.Rows[0]["Percentual_GasNatural_GLP"];
					classe.Percentual_Petroleo_GLP = (decimal)dt.Rows[0]["Percentual_Petroleo_GLP"];
					classe.Percentual_GasNaturalImportado_GLP = (decimal)dt.Rows[0]["Percentual_GasNaturalImportado_GLP"];
					classe.ValorPartida = (decimal)dt.Rows[0]["ValorPartida"];
					classe.CODIF = dt.Rows[0]["CODIF"].ToString();
					classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente = (decimal)dt.Rows[0]["Qtde_Combustivel_Faturada_Temperatura_Ambiente"];
					classe.UFConsumo = dt.Rows[0]["UFConsumo"].ToString();
					classe.Base_CIDE = (decimal)dt.Rows[0]["Base_CIDE"];
					classe.Aliquota_CIDE = (decimal)dt.Rows[0]["Aliquota_CIDE"];
					classe.Valor_CIDE = (decimal)dt.Rows[0]["Valor_CIDE"];
					classe.NumeroBico = dt.Rows[0]["NumeroBico"].ToString();
					classe.NumeroBomba = dt.Rows[0]["NumeroBomba"].ToString();
					classe.NumeroTanque = dt.Rows[0]["NumeroTanque"].ToString();
					classe.Valor_Inicio_Abastecimento = (decimal)dt.Rows[0]["Valor_Inicio_Abastecimento"];
					classe.Valor_Final_Abastecimento = (decimal)dt.Rows[0]["Valor_Final_Abastecimento"];
					classe.Percentual_Mistura_BioDiesel = (decimal)dt.Rows[0]["Percentual_Mistura_BioDiesel"];
					classe.Indicador_Importacao = (int)dt.Rows[0]["Indicador_Importacao"];
					classe.Cod_UF_Importador = (int)dt.Rows[0]["Cod_UF_Importador"];
					classe.Percentual_Origem_UF = (decimal)dt.Rows[0]["Percentual_Origem_UF"];
					classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
					classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                    return classe;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Unlike the grid method, this returns null rather than an empty list when no rows come
        /// back.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                string sql = string.Format(@"
				SELECT 
				ID, GUID, NFItenID, NotaFiscalID, Codigo_ANP, Descricao_ANP, Percentual_GasNatural_GLP, 
				Percentual_Petroleo_GLP, Percentual_GasNaturalImportado_GLP, ValorPartida, CODIF, 
				Qtde_Combustivel_Faturada_Temperatura_Ambiente, UFConsumo, Base_CIDE, Aliquota_CIDE, 
				Valor_CIDE, NumeroBico, NumeroBomba, NumeroTanque, Valor_Inicio_Abastecimento, Valor_Final_Abastecimento, 
				Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, CadastroID, DataCadastro
				FROM NFModelo5565_itens_Combustivel WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando COM = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref COM);
                
                if (COM.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel> lstclasse = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel>();
                    
                    foreach (DataRow dr in dt.Rows)
                    {
                        var classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel();
						classe.ID = long.Parse(dr["ID"].ToString());
						classe.GUID = (Guid)dr["GUID"];
						classe.NFItenID = (long)dr["NFItenID"];
						classe.NotaFiscalID = (long)dr["NotaFiscalID"];
						classe.Codigo_ANP = dr["Codigo_ANP"].ToString();
						classe.Descricao_ANP = dr["Descricao_ANP"].ToString();
						classe.Percentual_GasNatural_GLP = (decimal)dr["Percentual_GasNatural_GLP"];
						classe.Percentual_Petroleo_GLP = (decimal)dr["Percentual_Petroleo_GLP"];
						classe.Percentual_GasNaturalImportado_GLP = (decimal)dr["Percentual_GasNaturalImportado_GLP"];
						classe.ValorPartida = (decimal)dr["ValorPartida"];
						classe.CODIF = dr["CODIF"].ToString();
						classe.Qtde_Combustivel_Faturada_Temperatura_Ambiente = (decimal)dr["Qtde_Combustivel_Faturada_Temperatura_Ambiente"];
						classe.UFConsumo = dr["UFConsumo"].ToString();
						classe.Base_CIDE = (decimal)dr["Base_CIDE"];
						classe.Aliquota_CIDE = (decimal)dr["Aliquota_CIDE"];
						classe.Valor_CIDE = (decimal)dr["Valor_CIDE"];
						classe.NumeroBico = dr["NumeroBico"].ToString();
						classe.NumeroBomba = dr["NumeroBomba"].ToString();
						classe.NumeroTanque = dr["NumeroTanque"].ToString();
						classe.Valor_Inicio_Abastecimento = (decimal)dr["Valor_Inicio_Abastecimento"];
						classe.Valor_Final_Abastecimento = (decimal)dr["Valor_Final_Abastecimento"];
						classe.Percentual_Mistura_BioDiesel = (decimal)dr["Percentual_Mistura_BioDiesel"];
						classe.Indicador_Importacao = (int)dr["Indicador_Importacao"];
						classe.Cod_UF_Importador = (int)dr["Cod_UF_Importador"];
						classe.Percentual_Origem_UF = (decimal)dr["Percentual_Origem_UF"];
						classe.CadastroID = (int)dr["CadastroID"];
						classe.DataCadastro = (DateTime)dr["DataCadastro"];
                        lstclasse.Add(classe);
                    }
                    return lstclasse;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds the deletion audit text, for example "NFModelo5565_itens_Combustivel 'Diesel'
        /// excluído." for Descricao_ANP "Diesel"; a null name leaves the quotes empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluído.");
            return log.ToString();
        }

        /// <summary>
        /// Builds the insertion audit text in the same format as getLogDelete, ending in
        /// "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Compares the stored row with the incoming object one field at a time and writes one line
        /// for each difference, in a fixed field order.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel NEW)
        {
            StringBuilder log = new StringBuilder();

            // Strings are compared with the != operator, which compares by value, so only real
            // text changes are logged; a null and an empty string still count as different.
            if (OLD.GUID != NEW.GUID)
                log.Append("GUID do " + strItem.ToLower() + " alterado de '"+ OLD.GUID.ToString() +"' para '"+ NEW.GUID.ToString() +"'.\n");
            // Each line uses the lower-cased table name, for example "NFItenID do
            // nfmodelo5565_itens_combustivel alterado de '5' para '6'.", followed by a newline.
            if (OLD.NFItenID != NEW.NFItenID)
                log.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            if (OLD.Codigo_ANP != NEW.Codigo_ANP)
                log.Append("Codigo_ANP do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_ANP + "' para '" + NEW.Codigo_ANP + "'.\n");
            if (OLD.Descricao_ANP != NEW.Descricao_ANP)
                log.Append("Descricao_ANP do " + strItem.ToLower() + " alterado de '" + OLD.Descricao_ANP + "' para '" + NEW.Descricao_ANP + "'.\n");
            if (OLD.Percentual_GasNatural_GLP != NEW.Percentual_GasNatural_GLP)
                log.Append("Percentual_GasNatural_GLP do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_GasNatural_GLP.ToString() + "' para '" + NEW.Percentual_GasNatural_GLP.ToString() + "'.\n");
            if (OLD.Percentual_Petroleo_GLP != NEW.Percentual_Petroleo_GLP)
                log.Append("Percentual_Petroleo_GLP do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Petroleo_GLP.ToString() + "' para '" + NEW.Percentual_Petroleo_GLP.ToString() + "'.\n");
            if (OLD.Percentual_GasNaturalImportado_GLP != NEW.Percentual_GasNaturalImportado_GLP)
                log.Append("Percentual_GasNaturalImportado_GLP do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_GasNaturalImportado_GLP.ToString() + "' para '" + NEW.Percentual_GasNaturalImportado_GLP.ToString() + "'.\n");
            if (OLD.ValorPartida != NEW.ValorPartida)
                log.Append("ValorPartida do " + strItem.ToLower() + " alterado de '" + OLD.ValorPartida.ToString() + "' para '" + NEW.ValorPartida.ToString() + "'.\n");
            if (OLD.CODIF != NEW.CODIF)
                log.Append("CODIF do " + strItem.ToLower() + " alterado de '" + OLD.CODIF + "' para '" + NEW.CODIF + "'.\n");
            if (OLD.Qtde_Combustivel_Faturada_Temperatura_Ambiente != NEW.Qtde_Combustivel_Faturada_Temperatura_Ambiente)
                log.Append("Qtde_Combustivel_Faturada_Temperatura_Ambiente do " + strItem.ToLower() + " alterado de '" + OLD.Qtde_Combustivel_Faturada_Temperatura_Ambiente.ToString() + "' para '" + NEW.Qtde_Combustivel_Faturada_Temperatura_Ambiente.ToString() + "'.\n");
            if (OLD.UFConsumo != NEW.UFConsumo)
                log.Append("UFConsumo do " + strItem.ToLower() + " alterado de '" + OLD.UFConsumo + "' para '" + NEW.UFConsumo + "'.\n");
            // Decimal fields are compared by value, so 10 and 10.00 count as equal and produce no
            // line.
            if (OLD.Base_CIDE != NEW.Base_CIDE)
                log.Append("Base_CIDE do " + strItem.ToLower() + " alterado de '" + OLD.Base_CIDE.ToString() + "' para '" + NEW.Base_CIDE.ToString() + "'.\n");
            if (OLD.Aliquota_CIDE != NEW.Aliquota_CIDE)
                log.Append("Aliquota_CIDE do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_CIDE.ToString() + "' para '" + NEW.Aliquota_CIDE.ToString() + "'.\n");
            if (OLD.Valor_CIDE != NEW.Valor_CIDE)
                log.Append("Valor_CIDE do " + strItem.ToLower() + " alterado de '" + OLD.Valor_CIDE.ToString() + "' para '" + NEW.Valor_CIDE.ToString() + "'.\n");
            if (OLD.NumeroBico != NEW.NumeroBico)
                log.Append("NumeroBico do " + strItem.ToLower() + " alterado de '" + OLD.NumeroBico + "' para '" + NEW.NumeroBico + "'.\n");
            if (OLD.NumeroBomba != NEW.NumeroBomba)
                log.Append("NumeroBomba do " + strItem.ToLower() + " alterado de '" + OLD.NumeroBomba + "' para '" + NEW.NumeroBomba + "'.\n");
            if (OLD.NumeroTanque != NEW.NumeroTanque)
                log.Append("NumeroTanque do " + strItem.ToLower() + " alterado de '" + OLD.NumeroTanque + "' para '" + NEW.NumeroTanque + "'.\n");
            if (OLD.Valor_Inicio_Abastecimento != NEW.Valor_Inicio_Abastecimento)
                log.Append("Valor_Inicio_Abastecimento do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Inicio_Abastecimento.ToString() + "' para '" + NEW.Valor_Inicio_Abastecimento.ToString() + "'.\n");
            if (OLD.Valor_Final_Abastecimento != NEW.Valor_Final_Abastecimento)
                log.Append("Valor_Final_Abastecimento do " + strItem.ToLower() + " alterado de '" + OLD.Valor_Final_Abastecimento.ToString() + "' para '" + NEW.Valor_Final_Abastecimento.ToString() + "'.\n");
            if (OLD.Percentual_Mistura_BioDiesel != NEW.Percentual_Mistura_BioDiesel)
                log.Append("Percentual_Mistura_BioDiesel do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Mistura_BioDiesel.ToString() + "' para '" + NEW.Percentual_Mistura_BioDiesel.ToString() + "'.\n");
            if (OLD.Indicador_Importacao != NEW.Indicador_Importacao)
                log.Append("Indicador_Importacao do " + strItem.ToLower() + " alterado de '" + OLD.Indicador_Importacao.ToString() + "' para '" + NEW.Indicador_Importacao.ToString() + "'.\n");
            if (OLD.Cod_UF_Importador != NEW.Cod_UF_Importador)
                log.Append("Cod_UF_Importador do " + strItem.ToLower() + " alterado de '" + OLD.Cod_UF_Importador.ToString() + "' para '" + NEW.Cod_UF_Importador.ToString() + "'.\n");
            if (OLD.Percentual_Origem_UF != NEW.Percentual_Origem_UF)
                log.Append("Percentual_Origem_UF do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Origem_UF.ToString() + "' para '" + NEW.Percentual_Origem_UF.ToString() + "'.\n");
            // CadastroID and DataCadastro are compared too, even though Update does not write
            // them, so a difference here appears in the log without being saved.
            if (OLD.CadastroID != NEW.CadastroID)
                log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            if (OLD.DataCadastro != NEW.DataCadastro)
                log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");

            // The header naming the new Descricao_ANP is added only when at least one field
            // changed, so an update with no changes returns an empty string and the audit entry
            // stores that empty text.
            if (log.ToString() != "")
                log.Insert(0, strItem + " '" + NEW.Descricao_ANP + "' alterado:\n");

            return log.ToString();
        }

    }
}
