/*
 * Reads and writes product records in the ProdutosModelo5565 table for the company of the current
 * user, and writes an audit entry after each successful insert, update, status toggle or delete.
 * Each write first gathers what its audit text needs. For update, toggle and delete that means
 * reading the existing row through SelectByGUID. It then sets the command text and parameters on
 * the shared _cn command and runs it. Read methods copy DataTable rows into
 * ProdutosModelo5565Dados objects, and the two grid methods build filtered and sorted SQL from a
 * request object; the screen grid also pages it. Most methods need the UsuarioBO given to the
 * constructor and return null or a failure result without it, because its company id filters their
 * queries.
 */
using Newtonsoft.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Models.Funcoes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ProdutosModelo5565Dados = SyriVia.Classes.AcessoDados.Cadastros.ProdutosModelo5565;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data-access class for one product table. An instance owns one Connection created in the
    /// constructor, so all of its methods run their SQL through the same ComandoSQL object, one
    /// call after another.
    /// </summary>
    public class ProdutosModelo5565
    {
        /// <summary>
        /// Canonical text stored in EAN when a product has no barcode. NormalizeEAN maps empty
        /// input and any casing of this text to exactly this value.
        /// </summary>
        private const string SemGtinValue = "SEM GTIN";

        /// <summary>
        /// Created once per instance. Every method sets ComandoSQL.CommandText and adds its
        /// parameters here, so calls made on one instance share this command object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// May be null. When set, it supplies EmpresaID for the company filter in the queries,
        /// UserID as creator on insert and as author of audit entries, and IP for audit entries.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Holds the ProdutoID generated by the latest Insert. Insert resets it to 0 before
        /// running, so it stays 0 when the insert returns no row.
        /// </summary>
        private long _produtoID = 0;
        /// <summary>
        /// Public access to the id captured by Insert. The setter lets a caller overwrite it, and
        /// nothing else in this class reads the value.
        /// </summary>
        public long _ProdutoID
        {
            get { return _produtoID; }
            set { _produtoID = value; }
        }

        /// <summary>
        /// Label that starts every audit text. Inside the per-field lines of getLogUpdate it is
        /// lower-cased, giving lines such as "Codigo do produto modelo 55 alterado de ...".
        /// </summary>
        private string strItem = "Produto Modelo 55";

        /// <summary>
        /// The user context is optional. Without it the write methods return a failure result and
        /// most read methods return null before touching the database.
        /// </summary>
        public ProdutosModelo5565(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Returns the value to store in the EAN column. Null, empty or blank input gives "SEM
        /// GTIN", any casing of "sem gtin" gives "SEM GTIN", and other text is returned trimmed.
        /// For example, " 123 " becomes "123" and " Sem Gtin " becomes "SEM GTIN".
        /// </summary>
        private static string NormalizeEAN(string ean)
        {
            // Null is turned into an empty string before trimming, so the checks below never
            // receive null.
            string value = (ean ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(value))
            {
                return SemGtinValue;
            }

            // The comparison ignores case, so "sem gtin" typed in any casing is stored in the
            // single canonical form.
            if (string.Equals(value, SemGtinValue, StringComparison.OrdinalIgnoreCase))
            {
                return SemGtinValue;
            }

            // Any other text is kept as it was after trimming. No check of length or digits is
            // made here.
            return value;
        }

        /// <summary>
        /// Deletes one product of the current company by GUID and records an audit entry. The
        /// result is LinhasAfetadas -1 when there is no user, 0 with a not-found message when
        /// SelectByGUID finds nothing, and otherwise the result of the DELETE itself.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The old row is read before the DELETE because afterwards its description and
                // ProdutoID no longer exist for the audit text. If the GUID is not found for this
                // company OLD is null, and a failure result is returned before the delete runs.
                var OLD = SelectByGUID(GUID);
                if (OLD == null)
                {
                    return new ErrorComando
                    {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = @"Erro ao processar a ação Delete. Registro não encontrado."
                    };
                }
                string Log = getLogDelete(OLD.Descricao);

                // Both GUID and EmpresaID must match, so a GUID that belongs to another company
                // deletes nothing. Writing the test as @GUID = GUID compares the same way as GUID
                // = @GUID.
                var sql = string.Format(@"DELETE FROM ProdutosModelo5565 WHERE @GUID = GUID AND EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                // ExecutaComando returns the affected-row count. Only a count above zero leads to
                // an audit entry.
                ErrorComando retorno = _cn.ExecutaComando();
                if (retorno.LinhasAfetadas > 0)
                {
                    // The empty catch swallows any failure while writing the audit entry. A delete
                    // that succeeded is therefore still returned as successful even when logging
                    // throws.
                    try
                    {
                        Logs daLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs dadosLog = new SyriVia.Classes.AcessoDados.Logs();
                        // EmpresaID and UserID are cast to int for the log record, while the
                        // queries in this class pass EmpresaID as long.
                        dadosLog.EmpresaID = (int)_userBO.EmpresaID;
                        dadosLog.CadastroID = (int)_userBO.UserID;
                        // The audit entry points at the deleted ProdutoID, which is available only
                        // from the row read before the delete.
                        dadosLog.IDTabela = OLD.ProdutoID;
                        dadosLog.Tabela = "ProdutosModelo5565";
                        dadosLog.Tela = "Cadastros/Cadastros de Produtos Modelo 55";
                        dadosLog.Log = Log;
                        dadosLog.IP = _userBO.IP;
                        daLog.Insert(dadosLog);
                    }
                    catch { }
                }
                // Returns the DELETE result whether or not the audit entry was written.
                return retorno;
            }
            // LinhasAfetadas -1 separates the missing-user case from the not-found case, which
            // returns 0.
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = @"Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

		/// <summary>
		/// Inserts a new product for the current company, with the current user recorded as
		/// creator. The object is passed by ref and is modified in place: EAN is normalized, and on
		/// success ProdutoID and GUID are filled from the row that the INSERT outputs.
		/// </summary>
		public ErrorComando Insert(ref ProdutosModelo5565Dados classe)
        {
            if (_userBO != null)
            {
                // EAN is normalized before the log text and the parameters are built, so the
                // stored value is always the canonical one. For example, "" or " sem gtin " is
                // stored as "SEM GTIN".
                classe.EAN = NormalizeEAN(classe.EAN);
                // The insert audit text uses only the description, and it is built before the
                // insert runs.
                string Log = getLogInsert(classe.Descricao);

                // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table name and the identity column name, and the text that function returns
                // is what runs. The OUTPUT clause returns ProdutoID and GUID as a one-row result
                // set, which is why this statement runs through ExecutaSelect rather than
                // ExecutaComando. GUID is not in the column list, so the value read back is the
                // one the database assigned.
                var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("ProdutosModelo5565", "ProdutoID", string.Format(@"
                    INSERT INTO ProdutosModelo5565 
					(EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, ICMSCategoriaID, CategoriaCBSIBSID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, 
                     AliquotaAproximadaTributos, FonteAproximadaTributos, Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, 
                     UnidadeTrib, UnidadeTribPossui, Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID) 
					OUTPUT INSERTED.ProdutoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Modelo, @Codigo, @Descricao, @Unidade, @ValorSugerido, @NCM, @EAN, @Peso, @Origem, @ICMSCategoriaID, @CategoriaCBSIBSID, @IPI_Aliquota, @PIS_Aliquota, @COFINS_Aliquota, 
                     @AliquotaAproximadaTributos, @FonteAproximadaTributos, @Codigo_ANP, @Descricao_ANP, @CEST, @AliqGNP_ANP, @AliqGNn_ANP, @AliqGNi_ANP, 
                     @UnidadeTrib, @UnidadeTribPossui, @Percentual_Mistura_BioDiesel, @Indicador_Importacao, @Cod_UF_Importador, @Percentual_Origem_UF, @Ativo, @CadastroID)"));
                // The @names in the VALUES list must match the parameters added below. The column
                // list and the VALUES list each name 31 items, in the same order.
                _cn.ComandoSQL.CommandText = sql;
                // The company comes from the user context, not from classe.EmpresaID, so the row
                // always lands in the caller's company.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
                // Optional text columns such as NCM are sent as empty strings rather than null
                // when they are not set. The same rule is used for FonteAproximadaTributos,
                // Codigo_ANP, Descricao_ANP, CEST and Indicador_Importacao.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NCM", string.IsNullOrEmpty(classe.NCM) ? "" : classe.NCM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EAN", classe.EAN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Peso", classe.Peso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSCategoriaID", classe.ICMSCategoriaID));
                // CategoriaCBSIBSID is nullable. When it has no value it is sent as DBNull.Value,
                // so the column stores NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID.HasValue ? (object)classe.CategoriaCBSIBSID.Value : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_Aliquota", classe.IPI_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Aliquota", classe.PIS_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Aliquota", classe.COFINS_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaTributos", classe.AliquotaAproximadaTributos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteAproximadaTributos", string.IsNullOrEmpty(classe.FonteAproximadaTributos) ? "" : classe.FonteAproximadaTributos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_ANP", string.IsNullOrEmpty(classe.Codigo_ANP) ? "" : classe.Codigo_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao_ANP", string.IsNullOrEmpty(classe.Descricao_ANP) ? "" : classe.Descricao_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEST", string.IsNullOrEmpty(classe.CEST) ? "" : classe.CEST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNP_ANP", classe.AliqGNP_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNn_ANP", classe.AliqGNn_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNi_ANP", classe.AliqGNi_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTribPossui", classe.UnidadeTribPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Mistura_BioDiesel", classe.Percentual_Mistura_BioDiesel));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Importacao", string.IsNullOrEmpty(classe.Indicador_Importacao) ? "" : classe.Indicador_Importacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cod_UF_Importador", classe.Cod_UF_Importador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Origem_UF", classe.Percentual_Origem_UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                // CadastroID records the creating user. Update never changes this column
                // afterwards.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID));
                // The id is cleared before running the insert, so a failed insert cannot leave the
                // id of an earlier insert in _ProdutoID.
                _produtoID = 0;
                ErrorComando Retorno = new ErrorComando();
                // ExecutaSelect fills Retorno by reference and returns the table holding the
                // OUTPUT row.
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                // Both conditions must hold: the command succeeded and at least one row came back.
                // When they do not, classe.ProdutoID and classe.GUID are left untouched and no
                // audit entry is written.
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    // The id is parsed through ToString, so this works whatever integer type the
                    // provider returns for the identity column.
                    _produtoID = long.Parse(Table.Rows[0]["ProdutoID"].ToString());
                    classe.ProdutoID = long.Parse(Table.Rows[0]["ProdutoID"].ToString());
                    // The direct cast needs a uniqueidentifier value in this column of the OUTPUT
                    // row.
                    classe.GUID = (Guid)Table.Rows[0]["GUID"];

                    // As in Delete, an exception while writing the audit entry is swallowed and
                    // does not change the insert result.
                    try
                    {
                        Logs daLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs dadosLog = new SyriVia.Classes.AcessoDados.Logs();

                        dadosLog.EmpresaID = (int)_userBO.EmpresaID;
                        dadosLog.CadastroID = (int)_userBO.UserID;
                        dadosLog.IDTabela = classe.ProdutoID;
                        dadosLog.Tabela = "ProdutosModelo5565";
                        dadosLog.Tela = "Cadastros/Cadastros de Produtos Modelo 55";
                        dadosLog.Log = Log;
                        dadosLog.IP = _userBO.IP;
                        daLog.Insert(dadosLog);
                    }
                    catch { }
                }
                // Returned whether or not a row came back. Callers check Success and read
                // ProdutoID and GUID from the ref object.
                return Retorno;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = @"Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

		/// <summary>
		/// Overwrites all editable columns of the product identified by classe.GUID within the
		/// current company, then logs a field-by-field diff. EmpresaID, CadastroID and DataCadastro
		/// are not in the SET list, so they keep their stored values. Ativo is in the SET list, so
		/// this method can also change the status.
		/// </summary>
		public ErrorComando Update(ProdutosModelo5565Dados classe)
        {
            if (_userBO != null)
            {
                // EAN is normalized before getLogUpdate runs, so the diff compares the value that
                // will actually be stored. For example, an EAN sent as "" on a row that already
                // holds "SEM GTIN" produces no EAN line.
                classe.EAN = NormalizeEAN(classe.EAN);
                // The current row must be read before the UPDATE so the audit text can list old
                // and new values. OLD is null when the GUID is not in this company, and a
                // failure result is then returned before anything is written.
                ProdutosModelo5565Dados OLD = SelectByGUID(classe.GUID);
                if (OLD == null)
                {
                    return new ErrorComando
                    {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = @"Erro ao processar a ação Update. Registro não encontrado."
                    };
                }
                // The diff must be built after the pre-read and before the UPDATE, while OLD still
                // holds the stored values.
                string Log = getLogUpdate(OLD, classe);

                var sql = string.Format(@"
						UPDATE ProdutosModelo5565 SET 
						Modelo = @Modelo, 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						Unidade = @Unidade, 
						ValorSugerido = @ValorSugerido, 
						NCM = @NCM, 
						EAN = @EAN, 
						Peso = @Peso, 
						Origem = @Origem, 
						ICMSCategoriaID = @ICMSCategoriaID, 
                        CategoriaCBSIBSID = @CategoriaCBSIBSID,
						IPI_Aliquota = @IPI_Aliquota, 
						PIS_Aliquota = @PIS_Aliquota, 
						COFINS_Aliquota = @COFINS_Aliquota, 
						AliquotaAproximadaTributos = @AliquotaAproximadaTributos, 
						FonteAproximadaTributos = @FonteAproximadaTributos, 
						Codigo_ANP = @Codigo_ANP, 
						Descricao_ANP = @Descricao_ANP, 
						CEST = @CEST, 
						AliqGNP_ANP = @AliqGNP_ANP, 
						AliqGNn_ANP = @AliqGNn_ANP, 
						AliqGNi_ANP = @AliqGNi_ANP, 
						UnidadeTrib = @UnidadeTrib, 
						UnidadeTribPossui = @UnidadeTribPossui, 
						Percentual_Mistura_BioDiesel = @Percentual_Mistura_BioDiesel, 
						Indicador_Importacao = @Indicador_Importacao, 
						Cod_UF_Importador = @Cod_UF_Importador, 
						Percentual_Origem_UF = @Percentual_Origem_UF, 
						Ativo = @Ativo
						WHERE GUID = @GUID AND EmpresaID = @EmpresaID");
                // The parameters follow the same rules as in Insert: optional text columns that
                // are null become "", and CategoriaCBSIBSID without a value becomes DBNull.Value.
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NCM", string.IsNullOrEmpty(classe.NCM) ? "" : classe.NCM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EAN", classe.EAN));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Peso", classe.Peso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSCategoriaID", classe.ICMSCategoriaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID.HasValue ? (object)classe.CategoriaCBSIBSID.Value : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_Aliquota", classe.IPI_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_Aliquota", classe.PIS_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_Aliquota", classe.COFINS_Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaTributos", classe.AliquotaAproximadaTributos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteAproximadaTributos", string.IsNullOrEmpty(classe.FonteAproximadaTributos) ? "" : classe.FonteAproximadaTributos));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_ANP", string.IsNullOrEmpty(classe.Codigo_ANP) ? "" : classe.Codigo_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao_ANP", string.IsNullOrEmpty(classe.Descricao_ANP) ? "" : classe.Descricao_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEST", string.IsNullOrEmpty(classe.CEST) ? "" : classe.CEST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNP_ANP", classe.AliqGNP_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNn_ANP", classe.AliqGNn_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqGNi_ANP", classe.AliqGNi_ANP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTribPossui", classe.UnidadeTribPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Mistura_BioDiesel", classe.Percentual_Mistura_BioDiesel));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Importacao", string.IsNullOrEmpty(classe.Indicador_Importacao) ? "" : classe.Indicador_Importacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cod_UF_Importador", classe.Cod_UF_Importador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_Origem_UF", classe.Percentual_Origem_UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                // GUID and EmpresaID together select the row. classe.ProdutoID is not used to pick
                // the target.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                ErrorComando retorno = _cn.ExecutaComando();

                // A count of zero means no row matched, for instance when the row was removed
                // between the pre-read and the UPDATE. No audit entry is written in that case.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs daLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs dadosLog = new SyriVia.Classes.AcessoDados.Logs();

                        dadosLog.EmpresaID = (int)_userBO.EmpresaID;
                        dadosLog.CadastroID = (int)_userBO.UserID;
                        // The logged id comes from the stored row rather than from the incoming
                        // object.
                        dadosLog.IDTabela = OLD.ProdutoID;
                        dadosLog.Tabela = "ProdutosModelo5565";
                        dadosLog.Tela = "Cadastros/Cadastros de Produtos Modelo 55";
                        // When nothing changed, Log is an empty string, and an entry with that
                        // empty text is still written.
                        dadosLog.Log = Log;
                        dadosLog.IP = _userBO.IP;
                        daLog.Insert(dadosLog);
                    }
                    catch { }
                }
                return retorno;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = @"Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

		/// <summary>
		/// Flips the Ativo flag of one product inside the current company and logs the resulting
		/// status. The not-found and missing-user results follow the same pattern as Delete.
		/// </summary>
		public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                ProdutosModelo5565Dados OLD = SelectByGUID(GUID);
                if (OLD == null)
                {
                    return new ErrorComando
                    {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = @"Erro ao processar a ação UpdateAtivo. Registro não encontrado."
                    };
                }

                // OLD.Ativo negated is the status after the toggle. For example, OLD.Ativo true
                // gives "INATIVO" in the log, while the SQL turns 1 into 0.
                string Log = getLogUpdateAtivo(OLD.Descricao, ((OLD.Ativo == true) ? false : true));

                // Ativo^1 is a bitwise XOR in SQL Server that turns 1 into 0 and 0 into 1 inside
                // the database, so no new value is sent. Calling this twice restores the original
                // state and writes two audit entries.
                var sql = "UPDATE ProdutosModelo5565 SET Ativo = Ativo^1 WHERE GUID = @GUID AND EmpresaID = @EmpresaID";
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                ErrorComando retorno = _cn.ExecutaComando();

                // The audit entry is written only when a row was actually toggled.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs daLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs dadosLog = new SyriVia.Classes.AcessoDados.Logs();

                        dadosLog.EmpresaID = (int)_userBO.EmpresaID;
                        dadosLog.CadastroID = (int)_userBO.UserID;
                        dadosLog.IDTabela = OLD.ProdutoID;
                        dadosLog.Tabela = "ProdutosModelo5565";
                        dadosLog.Tela = "Cadastros/Cadastros de Produtos Modelo 55";
                        dadosLog.Log = Log;
                        dadosLog.IP = _userBO.IP;
                        daLog.Insert(dadosLog);
                    }
                    catch { }
                }
                return retorno;
            }
            return new ErrorComando
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = @"Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Serves one page of the product grid from a DataTables-style request. It builds filters
        /// from the column searches and the global search, adds ordering and OFFSET/FETCH paging,
        /// and writes recordsTotal and recordsFiltered back into the same request object. It
        /// returns an empty list when nothing matches and null when there is no user.
        /// </summary>
        public List<ProdutosModelo5565Dados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<ProdutosModelo5565Dados> ListaRetorno = new List<ProdutosModelo5565Dados>();
                var sql = new StringBuilder();
                string condStatus = "";
                // The Ativo column's search value is a comma-separated list, and only tokens that
                // parse as integers are kept. For example, "1, 0, x" becomes "1,0". The outer
                // check only confirms that the column exists, so its search object is expected to
                // be set.
                if(datatable.columns.Find(x => x.data == "Ativo") != null)

                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                        condStatus = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
                            .Split(',').Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));

                // With the sample above this appends " AND p.Ativo in (1,0)". When no token is
                // valid, no status condition is added.
                condStatus = string.IsNullOrEmpty(condStatus) ? "" : " AND p.Ativo in (" + condStatus + ")";

                // The DataCadastro column carries two bounds: the start date in search.value and
                // the end date in search.regex. Each bound is optional.
                DateTime? DataIni = null;
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                        if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                            DataIni = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);

                // A regex value of "false", in any case, means no end date. Other text is
                // converted by GetValue with null as the fallback.
                DateTime? DataFim = null;
                if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
                        if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                            if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                                DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);


                // This FROM/WHERE body is shared by the count query and the page query, so both
                // see the same filters. Dates are written as yyyy-MM-dd and compared with
                // CAST(DataCadastro AS DATE), so both bounds cover whole days inclusively. The
                // column filters are always given a string, empty when unused, and LIKE '%' + '' +
                // '%' matches every non-null value, so an empty filter does not narrow the result.
                var query = $@"       FROM ProdutosModelo5565 p WITH (NOLOCK) 
                                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
                                WHERE p.EmpresaID = @EmpresaID 
                                {(!DataIni.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                                {condStatus}
                                AND (@Descricao IS NULL OR p.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR p.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Unidade IS NULL OR p.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@NCM IS NULL OR p.NCM LIKE '%' + @NCM + '%' )
                                AND (@Modelo IS NULL OR p.Modelo LIKE '%' + @Modelo + '%' )
                                AND (@Search = '' 
                                    OR p.Descricao LIKE '%' + @Search + '%' 
                                    OR p.Codigo LIKE '%' + @Search + '%' 
                                    OR p.Unidade LIKE '%' + @Search + '%' 
                                    OR p.NCM LIKE '%' + @Search + '%'
                                    OR p.ValorSugerido LIKE '%' + @Search + '%'
                                )
                                ";

                // A recordsTotal of 0 marks a request with no known total. In that case the number
                // of rows matching the filters is counted once into @QuantidadeTotal. Otherwise
                // the total sent by the client is written into the SELECT as a literal and that
                // count is skipped.
                if (datatable.recordsTotal == 0)
                {
                    sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                     sql.AppendLine(query + "); ");
                }

                // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row
                // carries the number of rows that match the filters, not the page size. For
                // example, 230 matches with length 10 give Resultados 230 on each of the 10 rows.
                sql.AppendLine(
                    $@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                p.ProdutoID,
                p.GUID,
                p.Codigo,
                p.Descricao,
                p.Unidade,
                p.ValorSugerido,
                p.NCM,
                p.Modelo,
                p.Ativo,
                p.DataCadastro,
                uc.Nome AS Cadastro 
            ");
                sql.AppendLine(query);
                // Only the first sort entry is used. Its column index is looked up in columns, and
                // that column's data name is used as the SQL sort expression.
                if (datatable.order.Count > 0)
                {
                    var pedido = datatable.order[0];
                    var colunaOrder = datatable.columns[pedido.column];
                    var colunaOrderDB = colunaOrder.data;
                    // Sorting by GUID is mapped to p.ProdutoID.
                    if (colunaOrder.data == "GUID")
                        colunaOrderDB = "p.ProdutoID";
                    // Any name with characters other than letters, digits, underscore and dot
                    // falls back to ordinal 1. That is the QuantidadeTotal column, which holds the
                    // same value on every row.
                    if (!Regex.IsMatch(colunaOrderDB ?? "", @"^[A-Za-z0-9_\.]+$"))
                        colunaOrderDB = "1";
                    // Any direction other than "asc", in any case, sorts descending.
                    var direcao = string.Equals(pedido.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    sql.AppendLine($"ORDER BY {colunaOrderDB} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // With no sort entries the query orders by ordinal 1, descending.
                    sql.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();
                // AddWithValue infers each SQL type from the .NET value passed in.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // start is the number of rows to skip and length is the page size. For example,
                // start 20 with length 10 returns matching rows 21 to 30.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                // A null or empty global search becomes "", which the @Search = '' test in the
                // WHERE treats as no search. Other text is trimmed first.
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : !string.IsNullOrEmpty(datatable.search.value) ?
                    datatable.search.value.Trim() ?? "" : "");
                // Each of these named columns must be present in the request with a search object,
                // because the result of Find is used without a null check. A null search value
                // becomes "".
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.columns.Find(x => x.data == "Codigo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Codigo").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable.columns.Find(x => x.data == "Unidade").search.value == null ? "" : datatable.columns.Find(x => x.data == "Unidade").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@NCM", datatable.columns.Find(x => x.data == "NCM").search.value == null ? "" : datatable.columns.Find(x => x.data == "NCM").search.value.Trim() ?? "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", datatable.columns.Find(x => x.data == "Modelo").search.value == null ? "" : datatable.columns.Find(x => x.data == "Modelo").search.value.Trim() ?? "");


                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                // The casts below expect non-null values in ValorSugerido, Modelo, Ativo and
                // DataCadastro for every returned row.
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    foreach (DataRow row in Table.Rows)
                    {
                        ProdutosModelo5565Dados p = new ProdutosModelo5565Dados();
                        p.ProdutoID = long.Parse(row["ProdutoID"].ToString());
                        p.GUID = (Guid)row["GUID"];
                        p.Codigo = row["Codigo"].ToString();
                        p.Descricao = row["Descricao"].ToString();
                        p.Unidade = row["Unidade"].ToString();
                        p.ValorSugerido = (decimal)row["ValorSugerido"];
                        p.NCM = row["NCM"].ToString();
                        p.Modelo = (int)row["Modelo"];
                        p.Ativo = (bool)row["Ativo"];
                        p.DataCadastro = (DateTime)row["DataCadastro"];
                        p.Cadastro = row["Cadastro"].ToString();
                        ListaRetorno.Add(p);
                    }
                    // Both totals are taken from the first row, since every row holds the same
                    // values. When no row matches, the request keeps whatever totals it arrived
                    // with.
                    datatable.recordsTotal = Table.Rows[0]["QuantidadeTotal"].GetValue<long>();
                    datatable.recordsFiltered = Table.Rows[0]["Resultados"].GetValue<long>();
                }
                return ListaRetorno;
            }
            return null;
        }

        /// <summary>
        /// Returns every product matching the filters, with no paging, and reads all table columns
        /// plus the creator's name. Input is a dynamic object with flat properties: Status,
        /// DataIni, DataFim, Search, Order, OrderColumn and the column filters.
        /// </summary>
        public List<ProdutosModelo5565Dados> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO != null)
            {
                List<ProdutosModelo5565Dados> ListaRetorno = new List<ProdutosModelo5565Dados>();
                var sql = new StringBuilder();

                // The status text becomes a single true, false or null value for the @Status test.
                bool? Status = NormalizeStatusFilter(datatable.Status);
                DateTime? DataIni = null;
                // The dates are optional strings, converted by SNExtensions.GetValue with null as
                // the fallback.
                if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                    DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

                DateTime? DataFim = null;
                if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                    DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
                
                // Same filter body as the grid method, except that status is a single @Status
                // value, and NULL skips that test.
                var query = $@"       FROM ProdutosModelo5565 p WITH (NOLOCK) 
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
                                WHERE p.EmpresaID = @EmpresaID 
                                {(!DataIni.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                                AND (@Status IS NULL OR p.Ativo = @Status)
                                AND (@Descricao IS NULL OR p.Descricao LIKE '%' + @Descricao + '%' )
                                AND (@Codigo IS NULL OR p.Codigo LIKE '%' + @Codigo + '%' )
                                AND (@Unidade IS NULL OR p.Unidade LIKE '%' + @Unidade + '%' )
                                AND (@NCM IS NULL OR p.NCM LIKE '%' + @NCM + '%' )
                                AND (@Modelo IS NULL OR p.Modelo LIKE '%' + @Modelo + '%' )
                                AND (@Search = '' 
                                    OR p.Descricao LIKE '%' + @Search + '%' 
                                    OR p.Codigo LIKE '%' + @Search + '%' 
                                    OR p.Unidade LIKE '%' + @Search + '%' 
                                    OR p.NCM LIKE '%' + @Search + '%'
                                    OR p.ValorSugerido LIKE '%' + @Search + '%'
                                )
                                ";


                // The unpaged count is always computed here, because this request carries no
                // earlier total.
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(query + "); ");
                
                sql.AppendLine(
                    $@"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                p.ProdutoID, p.GUID, p.EmpresaID, p.Modelo, p.Codigo, p.Descricao, p.Unidade, p.ValorSugerido, p.NCM, p.EAN, p.Peso, p.Origem, 
                p.ICMSCategoriaID, p.CategoriaCBSIBSID, p.IPI_Aliquota, p.PIS_Aliquota, p.COFINS_Aliquota, p.AliquotaAproximadaTributos, p.FonteAproximadaTributos, 
                p.Codigo_ANP, p.Descricao_ANP, p.CEST, p.AliqGNP_ANP, p.AliqGNn_ANP, p.AliqGNi_ANP, p.UnidadeTrib, p.UnidadeTribPossui, p.Percentual_Mistura_BioDiesel,
                p.Indicador_Importacao, p.Cod_UF_Importador, p.Percentual_Origem_UF, p.Ativo, 
                p.CadastroID, p.DataCadastro, uc.Nome as Cadastro 
                ");
                sql.AppendLine(query);
                // Sorting uses OrderColumn only when Order is set. The column name passes the same
                // GUID mapping and character check as the grid method.
                if (datatable.Order != null)
                {
                    string orderColuna  = datatable.OrderColumn;
                    var orderDB = orderColuna;
                    if (orderColuna == "GUID")
                        orderDB = "p.ProdutoID";
                    if (!Regex.IsMatch(orderDB ?? "", @"^[A-Za-z0-9_\.]+$"))
                        orderDB = "1";
                    string ordem = datatable.Order;
                    var direcao = string.Equals(ordem, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    sql.AppendLine($"ORDER BY {orderDB} {direcao} ");
                }
                else
                {
                    // Without Order, the query orders by ordinal 1, ascending.
                    sql.AppendLine($"ORDER BY 1 ASC ");
                }

                _cn.ComandoSQL.CommandText = sql.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // A null Status is sent as DBNull.Value, so @Status IS NULL is true and the status
                // test is skipped.
                _cn.ComandoSQL.Parameters.AddWithValue("@Status", Status == null ? DBNull.Value : Status);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable != null && !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "");
                // Missing column filters become "", which matches any non-null value through the
                // LIKE pattern.
                _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable != null && datatable.Descricao != null ? datatable.Descricao.Trim() ?? "" : "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable != null && datatable.Codigo != null ? datatable.Codigo.Trim() ?? "" : "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Unidade", datatable != null && datatable.Unidade != null ? datatable.Unidade.Trim() ?? "" : "");
                _cn.ComandoSQL.Parameters.AddWithValue("@NCM", datatable != null && datatable.NCM != null ? datatable.NCM.Trim() ?? "" : "");
                _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", datatable != null && datatable.Modelo != null ? datatable.Modelo.Trim() ?? "" : "");


                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                // The totals are selected but not kept anywhere; only the list is returned.
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    foreach (DataRow row in Table.Rows)
                    {
                        ProdutosModelo5565Dados p = new ProdutosModelo5565Dados();
                        p.ProdutoID = long.Parse(row["ProdutoID"].ToString());
                        p.GUID = (Guid)row["GUID"];
                        p.EmpresaID = (int)row["EmpresaID"];
                        p.Modelo = (int)row["Modelo"];
                        p.Codigo = row["Codigo"].ToString();
                        p.Descricao = row["Descricao"].ToString();
                        p.Unidade = row["Unidade"].ToString();
                        p.ValorSugerido = (decimal)row["ValorSugerido"];
                        p.NCM = row["NCM"].ToString();
                        p.EAN = row["EAN"].ToString();
                        p.Peso = (decimal)row["Peso"];
                        p.Origem = (int)row["Origem"];
                        p.ICMSCategoriaID = (long)row["ICMSCategoriaID"];
                        // CategoriaCBSIBSID is mapped with a DBNull check because it may hold
                        // NULL; the other columns are cast directly.
                        p.CategoriaCBSIBSID = row["CategoriaCBSIBSID"] == DBNull.Value ? (long?)null : (long?)row["CategoriaCBSIBSID"];
                        p.IPI_Aliquota = (decimal)row["IPI_Aliquota"];
                        p.PIS_Aliquota = (decimal)row["PIS_Aliquota"];
                        p.COFINS_Aliquota = (decimal)row["COFINS_Aliquota"];
                        p.AliquotaAproximadaTributos = (decimal)row["AliquotaAproximadaTributos"];
                        p.FonteAproximadaTributos = row["FonteAproximadaTributos"].ToString();
                        p.Codigo_ANP = row["Codigo_ANP"].ToString();
                        p.Descricao_ANP = row["Descricao_ANP"].ToString();
                        p.CEST = row["CEST"].ToString();
                        p.AliqGNP_ANP = (decimal)row["AliqGNP_ANP"];
                        p.AliqGNn_ANP = (decimal)row["AliqGNn_ANP"];
                        p.AliqGNi_ANP = (decimal)row["AliqGNi_ANP"];
                        p.UnidadeTrib = row["UnidadeTrib"].ToString();
                        p.UnidadeTribPossui = (bool)row["UnidadeTribPossui"];
                        p.Percentual_Mistura_BioDiesel = (decimal)row["Percentual_Mistura_BioDiesel"];
                        p.Indicador_Importacao = row["Indicador_Importacao"].ToString();
                        p.Cod_UF_Importador = (int)row["Cod_UF_Importador"];
                        p.Percentual_Origem_UF = (decimal)row["Percentual_Origem_UF"];
                        p.Ativo = (bool)row["Ativo"];
                        p.Cadastro = row["Cadastro"].ToString();
                        p.CadastroID = (int)row["CadastroID"];
                        p.DataCadastro = (DateTime)row["DataCadastro"];
                        ListaRetorno.Add(p);
                    }
                }
                return ListaRetorno;
            }
            return null;
        }

        private static bool? NormalizeStatusFilter(object statusValue)
        {
            if (statusValue == null)
                return null;

            // GetValue, with "" as the fallback, turns the object into text before trimming, so "
            // 1 " is treated as "1".
            string statusText = statusValue.GetValue<string>("").Trim();
            if (string.IsNullOrEmpty(statusText) || statusText == "0,1")
                return null;
            if (statusText == "1")
                return true;
            if (statusText == "0")
                return false;
            return null;
        }


        /// <summary>
        /// Loads one product by numeric id within the current company. It returns null when there
        /// is no user, the query fails, or no row matches. Cadastro and CategoriaICMS_Descricao are
        /// not selected, so they keep their defaults on the returned object.
        /// </summary>
        public ProdutosModelo5565Dados SelectByID(long ProdutoID)
        {
            if (_userBO != null)
            {
                var sql = string.Format(@"
				SELECT ProdutoID, GUID, EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, 
                ICMSCategoriaID, CategoriaCBSIBSID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, AliquotaAproximadaTributos, FonteAproximadaTributos, 
                Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, UnidadeTrib, UnidadeTribPossui, 
                Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID, DataCadastro
				FROM ProdutosModelo5565 WITH (NOLOCK)  
                WHERE ProdutoID = @ProdutoID AND EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProdutoID", ProdutoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                // In this mapping only CategoriaCBSIBSID is read with a DBNull check; every other
                // column is cast directly and must hold a value.
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    ProdutosModelo5565Dados ret = new ProdutosModelo5565Dados()
                    {
                        ProdutoID = long.Parse(Table.Rows[0]["ProdutoID"].ToString()),
                        GUID = (Guid)Table.Rows[0]["GUID"],
                        EmpresaID = (int)Table.Rows[0]["EmpresaID"],
                        Modelo = (int)Table.Rows[0]["Modelo"],
                        Codigo = Table.Rows[0]["Codigo"].ToString(),
                        Descricao = Table.Rows[0]["Descricao"].ToString(),
                        Unidade = Table.Rows[0]["Unidade"].ToString(),
                        ValorSugerido = (decimal)Table.Rows[0]["ValorSugerido"],
                        NCM = Table.Rows[0]["NCM"].ToString(),
                        EAN = Table.Rows[0]["EAN"].ToString(),
                        Peso = (decimal)Table.Rows[0]["Peso"],
                        Origem = (int)Table.Rows[0]["Origem"],
                        ICMSCategoriaID = (long)Table.Rows[0]["ICMSCategoriaID"],
                        CategoriaCBSIBSID = Table.Rows[0]["CategoriaCBSIBSID"] == DBNull.Value ? (long?)null : (long?)Table.Rows[0]["CategoriaCBSIBSID"],
                        IPI_Aliquota = (decimal)Table.Rows[0]["IPI_Aliquota"],
                        PIS_Aliquota = (decimal)Table.Rows[0]["PIS_Aliquota"],
                        COFINS_Aliquota = (decimal)Table.Rows[0]["COFINS_Aliquota"],
                        AliquotaAproximadaTributos = (decimal)Table.Rows[0]["AliquotaAproximadaTributos"],
                        FonteAproximadaTributos = Table.Rows[0]["FonteAproximadaTributos"].ToString(),
                        Codigo_ANP = Table.Rows[0]["Codigo_ANP"].ToString(),
                        Descricao_ANP = Table.Rows[0]["Descricao_ANP"].ToString(),
                        CEST = Table.Rows[0]["CEST"].ToString(),
                        AliqGNP_ANP = (decimal)Table.Rows[0]["AliqGNP_ANP"],
                        AliqGNn_ANP = (decimal)Table.Rows[0]["AliqGNn_ANP"],
                        AliqGNi_ANP = (decimal)Table.Rows[0]["AliqGNi_ANP"],
                        UnidadeTrib = Table.Rows[0]["UnidadeTrib"].ToString(),
                        UnidadeTribPossui = (bool)Table.Rows[0]["UnidadeTribPossui"],
                        Percentual_Mistura_BioDiesel = (decimal)Table.Rows[0]["Percentual_Mistura_BioDiesel"],
                        Indicador_Importacao = Table.Rows[0]["Indicador_Importacao"].ToString(),
                        Cod_UF_Importador = (int)Table.Rows[0]["Cod_UF_Importador"],
                        Percentual_Origem_UF = (decimal)Table.Rows[0]["Percentual_Origem_UF"],
                        Ativo = (bool)Table.Rows[0]["Ativo"],
                        CadastroID = (int)Table.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)Table.Rows[0]["DataCadastro"]
                    };
                    return ret;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Loads one product by GUID within the current company, together with the creator's name
        /// and an ICMS category label. Delete, Update and UpdateAtivo treat its null result as "not
        /// found".
        /// </summary>
        public ProdutosModelo5565Dados SelectByGUID(Guid? GUID)
        {
            if (_userBO != null)
            {
                // The INNER JOIN with Users means a product whose CadastroID has no user row is
                // not returned, so the write methods report it as not found. The subquery builds
                // the label as "Codigo - Descricao" from CategoriaICMSModelo5565. When no category
                // matches it yields NULL, which ToString turns into an empty string.
                var sql = string.Format(@"
				SELECT p.ProdutoID, p.GUID, p.EmpresaID, p.Modelo, p.Codigo, p.Descricao, p.Unidade, p.ValorSugerido, p.NCM, p.EAN, p.Peso, p.Origem, 
                p.ICMSCategoriaID, p.CategoriaCBSIBSID, (SELECT c.Codigo + ' - ' + c.Descricao FROM CategoriaICMSModelo5565 c WITH (NOLOCK) WHERE c.CategoriaICMSID = p.ICMSCategoriaID) as CategoriaDescricao , p.IPI_Aliquota, p.PIS_Aliquota, p.COFINS_Aliquota, p.AliquotaAproximadaTributos, p.FonteAproximadaTributos, 
                p.Codigo_ANP, p.Descricao_ANP, p.CEST, p.AliqGNP_ANP, p.AliqGNn_ANP, p.AliqGNi_ANP, p.UnidadeTrib, p.UnidadeTribPossui, 
                p.Percentual_Mistura_BioDiesel, p.Indicador_Importacao, p.Cod_UF_Importador, p.Percentual_Origem_UF, p.Ativo, p.CadastroID, p.DataCadastro, uc.Nome as Cadastro
				FROM ProdutosModelo5565 p WITH (NOLOCK)  
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
				WHERE p.GUID = @GUID AND p.EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID));
                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    ProdutosModelo5565Dados ret = new ProdutosModelo5565Dados()
                    {
                        ProdutoID = long.Parse(Table.Rows[0]["ProdutoID"].ToString()),
                        GUID = (Guid)Table.Rows[0]["GUID"],
                        EmpresaID = (int)Table.Rows[0]["EmpresaID"],
                        Modelo = (int)Table.Rows[0]["Modelo"],
                        Codigo = Table.Rows[0]["Codigo"].ToString(),
                        Descricao = Table.Rows[0]["Descricao"].ToString(),
                        Unidade = Table.Rows[0]["Unidade"].ToString(),
                        ValorSugerido = (decimal)Table.Rows[0]["ValorSugerido"],
                        NCM = Table.Rows[0]["NCM"].ToString(),
                        EAN = Table.Rows[0]["EAN"].ToString(),
                        Peso = (decimal)Table.Rows[0]["Peso"],
                        Origem = (int)Table.Rows[0]["Origem"],
                        ICMSCategoriaID = (long)Table.Rows[0]["ICMSCategoriaID"],
                        CategoriaCBSIBSID = Table.Rows[0]["CategoriaCBSIBSID"] == DBNull.Value ? (long?)null : (long?)Table.Rows[0]["CategoriaCBSIBSID"],
                        CategoriaICMS_Descricao = (Table.Rows[0]["CategoriaDescricao"]).ToString(),
                        IPI_Aliquota = (decimal)Table.Rows[0]["IPI_Aliquota"],
                        PIS_Aliquota = (decimal)Table.Rows[0]["PIS_Aliquota"],
                        COFINS_Aliquota = (decimal)Table.Rows[0]["COFINS_Aliquota"],
                        AliquotaAproximadaTributos = (decimal)Table.Rows[0]["AliquotaAproximadaTributos"],
                        FonteAproximadaTributos = Table.Rows[0]["FonteAproximadaTributos"].ToString(),
                        Codigo_ANP = Table.Rows[0]["Codigo_ANP"].ToString(),
                        Descricao_ANP = Table.Rows[0]["Descricao_ANP"].ToString(),
                        CEST = Table.Rows[0]["CEST"].ToString(),
                        AliqGNP_ANP = (decimal)Table.Rows[0]["AliqGNP_ANP"],
                        AliqGNn_ANP = (decimal)Table.Rows[0]["AliqGNn_ANP"],
                        AliqGNi_ANP = (decimal)Table.Rows[0]["AliqGNi_ANP"],
                        UnidadeTrib = Table.Rows[0]["UnidadeTrib"].ToString(),
                        UnidadeTribPossui = (bool)Table.Rows[0]["UnidadeTribPossui"],
                        Percentual_Mistura_BioDiesel = (decimal)Table.Rows[0]["Percentual_Mistura_BioDiesel"],
                        Indicador_Importacao = Table.Rows[0]["Indicador_Importacao"].ToString(),
                        Cod_UF_Importador = (int)Table.Rows[0]["Cod_UF_Importador"],
                        Percentual_Origem_UF = (decimal)Table.Rows[0]["Percentual_Origem_UF"],
                        Ativo = (bool)Table.Rows[0]["Ativo"],
                        Cadastro = Table.Rows[0]["Cadastro"].ToString(),
                        CadastroID = (int)Table.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)Table.Rows[0]["DataCadastro"]
                    };
                    return ret;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Reports whether a product with the given Codigo already exists. With a user, the search
        /// is limited to that company; without one, all companies are searched. Passing the GUID of
        /// the record being edited excludes that record, so re-saving a product under its own code
        /// is not counted as a duplicate.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            var empresaFiltro = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            var sql = $@"
                                    SELECT ProdutoID 
                                    FROM ProdutosModelo5565 WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo
                                    {empresaFiltro}
                                    {(GUID != null ? " AND GUID <> '" + GUID + "'" : "")}
                                ";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
            if (_userBO != null)
            {
                // EmpresaID.Value is read here, so a user passed to this class must have EmpresaID
                // set.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            }
            ErrorComando Retorno = new ErrorComando();
            DataTable Table = _cn.ExecutaSelect(ref Retorno);
            // Any returned row means the code is taken. An unsuccessful query returns false.
            if (Retorno.Success && Table != null && Table.Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Seleciona um produto por código e empresa
        /// </summary>
        /// <param name="Codigo">Código do produto</param>
        /// <param name="EmpresaID">ID da empresa</param>
        /// <returns>Produto encontrado ou null</returns>
        public ProdutosModelo5565Dados SelectByCodigo(string Codigo, int EmpresaID)
        {
            // The company comes from the EmpresaID argument, not from the user context, yet a user
            // must still be set or null is returned. TOP 1 returns a single row even if several
            // products share the code.
            if (_userBO != null)
            {
                string sql = @"
                SELECT TOP 1 ProdutoID, GUID, EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, 
                       ICMSCategoriaID, CategoriaCBSIBSID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, AliquotaAproximadaTributos, FonteAproximadaTributos, 
                       Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, UnidadeTrib, UnidadeTribPossui, 
                       Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID, DataCadastro
                FROM ProdutosModelo5565 WITH (NOLOCK)
                WHERE Codigo = @Codigo AND EmpresaID = @EmpresaID";

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);

                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    var row = Table.Rows[0];
                    // Unlike the other loaders, this mapping tolerates DBNull and falls back to 0,
                    // false, DateTime.MinValue or null. The ANP, CEST, UnidadeTrib and import
                    // columns are selected but not copied, so those properties keep the defaults
                    // of a new object.
                    return new ProdutosModelo5565Dados
                    {
                        ProdutoID = long.Parse(row["ProdutoID"].ToString()),
                        GUID = row["GUID"] != DBNull.Value ? (Guid)row["GUID"] : (Guid?)null,
                        EmpresaID = (int)row["EmpresaID"],
                        Modelo = row["Modelo"] == DBNull.Value ? 0 : (int)row["Modelo"],
                        Codigo = row["Codigo"].ToString(),
                        Descricao = row["Descricao"].ToString(),
                        Unidade = row["Unidade"].ToString(),
                        ValorSugerido = row["ValorSugerido"] == DBNull.Value ? 0 : (decimal)row["ValorSugerido"],
                        NCM = row["NCM"].ToString(),
                        EAN = row["EAN"].ToString(),
                        Peso = row["Peso"] == DBNull.Value ? 0 : (decimal)row["Peso"],
                        Origem = row["Origem"] == DBNull.Value ? 0 : (int)row["Origem"],
                        ICMSCategoriaID = row["ICMSCategoriaID"] == DBNull.Value ? 0 : long.Parse(row["ICMSCategoriaID"].ToString()),
                        CategoriaCBSIBSID = row["CategoriaCBSIBSID"] != DBNull.Value ? Convert.ToInt64(row["CategoriaCBSIBSID"]) : (long?)null,
                        IPI_Aliquota = row["IPI_Aliquota"] == DBNull.Value ? 0 : (decimal)row["IPI_Aliquota"],
                        PIS_Aliquota = row["PIS_Aliquota"] == DBNull.Value ? 0 : (decimal)row["PIS_Aliquota"],
                        COFINS_Aliquota = row["COFINS_Aliquota"] == DBNull.Value ? 0 : (decimal)row["COFINS_Aliquota"],
                        AliquotaAproximadaTributos = row["AliquotaAproximadaTributos"] == DBNull.Value ? 0 : (decimal)row["AliquotaAproximadaTributos"],
                        FonteAproximadaTributos = row["FonteAproximadaTributos"].ToString(),
                        Ativo = row["Ativo"] != DBNull.Value && (bool)row["Ativo"],
                        CadastroID = row["CadastroID"] == DBNull.Value ? 0 : (int)row["CadastroID"],
                        DataCadastro = row["DataCadastro"] == DBNull.Value ? DateTime.MinValue : (DateTime)row["DataCadastro"]
                    };
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Seleciona uma lista de produtos por XYZ
        /// </summary>
        /// <param name="XYZ">Parâmetro XYZ</param>
        /// <returns>Lista de produtos</returns>
        public List<ProdutosModelo5565Dados> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var sql = string.Format(@"
				SELECT ProdutoID, GUID, EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, 
                ICMSCategoriaID, CategoriaCBSIBSID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, AliquotaAproximadaTributos, FonteAproximadaTributos, 
                Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, UnidadeTrib, UnidadeTribPossui, 
                Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID, DataCadastro
				FROM ProdutosModelo5565 WITH (NOLOCK)  
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);
                // Returns null, not an empty list, when no row matches.
                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    List<ProdutosModelo5565Dados> ListaRetorno = new List<ProdutosModelo5565Dados>();
                    foreach (DataRow row in Table.Rows)
                    {
                        ProdutosModelo5565Dados ret = new ProdutosModelo5565Dados();
                        ret.ProdutoID = long.Parse(row["ProdutoID"].ToString());
                        ret.GUID = (Guid)row["GUID"];
                        ret.EmpresaID = (int)row["EmpresaID"];
                        ret.Modelo = (int)row["Modelo"];
                        ret.Codigo = row["Codigo"].ToString();
                        ret.Descricao = row["Descricao"].ToString();
                        ret.Unidade = row["Unidade"].ToString();
                        ret.ValorSugerido = (decimal)row["ValorSugerido"];
                        ret.NCM = row["NCM"].ToString();
                        ret.EAN = row["EAN"].ToString();
                        ret.Peso = (decimal)row["Peso"];
                        ret.Origem = (int)row["Origem"];
                        ret.ICMSCategoriaID = (long)row["ICMSCategoriaID"];
                        ret.CategoriaCBSIBSID = row["CategoriaCBSIBSID"] == DBNull.Value ? (long?)null : (long?)row["CategoriaCBSIBSID"];
                        ret.IPI_Aliquota = (decimal)row["IPI_Aliquota"];
                        ret.PIS_Aliquota = (decimal)row["PIS_Aliquota"];
                        ret.COFINS_Aliquota = (decimal)row["COFINS_Aliquota"];
                        ret.AliquotaAproximadaTributos = (decimal)row["AliquotaAproximadaTributos"];
                        ret.FonteAproximadaTributos = row["FonteAproximadaTributos"].ToString();
                        ret.Codigo_ANP = row["Codigo_ANP"].ToString();
                        ret.Descricao_ANP = row["Descricao_ANP"].ToString();
                        ret.CEST = row["CEST"].ToString();
                        ret.AliqGNP_ANP = (decimal)row["AliqGNP_ANP"];
                        ret.AliqGNn_ANP = (decimal)row["AliqGNn_ANP"];
                        ret.AliqGNi_ANP = (decimal)row["AliqGNi_ANP"];
                        ret.UnidadeTrib = row["UnidadeTrib"].ToString();
                        ret.UnidadeTribPossui = (bool)row["UnidadeTribPossui"];
                        ret.Percentual_Mistura_BioDiesel = (decimal)row["Percentual_Mistura_BioDiesel"];
                        ret.Indicador_Importacao = row["Indicador_Importacao"].ToString();
                        ret.Cod_UF_Importador = (int)row["Cod_UF_Importador"];
                        ret.Percentual_Origem_UF = (decimal)row["Percentual_Origem_UF"];
                        ret.Ativo = (bool)row["Ativo"];
                        ret.CadastroID = (int)row["CadastroID"];
                        ret.DataCadastro = (DateTime)row["DataCadastro"];
                        ListaRetorno.Add(ret);
                    }
                    return ListaRetorno;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Conta o total de produtos por empresa
        /// </summary>
        /// <param name="empresaId">ID da empresa</param>
        /// <returns>Total de produtos</returns>
        public int SelectTotalByEmpresaID(long empresaId)
        {
            // Counts the products of whatever company id is passed. It does not need a user
            // context and returns 0 when the query fails or returns no row.
            int total = 0;

            string sql = "SELECT COUNT(1) AS Total FROM ProdutosModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            ErrorComando Retorno = new ErrorComando();
            DataTable Table = _cn.ExecutaSelect(ref Retorno);

            if (Retorno.Success && Table != null && Table.Rows.Count > 0)
            {
                // COUNT returns an int, read through ToString and parsed.
                total = int.Parse(Table.Rows[0]["Total"].ToString());
            }

            return total;
        }
        
        /// <summary>
        /// Busca onde é exibido no Campo de text a descrição e o Campo VALUE: o Id do Produto Modelo 55, para ser usado nos campos SELECTAJAX
        /// PreencheSelectComSelectizeAjax
        /// </summary>
        /// <param name="selectize">objeto do EASY SELECTIZE</param>
        /// <returns>SelectizeAjaxPostModelBOOutput</returns>
        public List<SelectizeAjaxPostModelBOOutput> SelectProductsDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            // Feeds a searchable select box. Each item's Text is "Codigo - Descricao" and its ID
            // is ProdutoID. Results are filtered by the typed text, and when inputValue is given,
            // that product is added through a UNION branch even if it does not match the text.
            if (_userBO != null)
            {
                List<SelectizeAjaxPostModelBOOutput> ListaRetorno = new List<SelectizeAjaxPostModelBOOutput>();

                var sql = new StringBuilder();
                // WHERE 1 = 1 lets the optional conditions below be appended, each starting with
                // AND.
                sql = sql.AppendLine(
                    $@"
				                    SELECT ProdutoID, GUID, EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, 
                                    ICMSCategoriaID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, AliquotaAproximadaTributos, FonteAproximadaTributos, 
                                    Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, UnidadeTrib, UnidadeTribPossui, 
                                    Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID, DataCadastro
				                    FROM ProdutosModelo5565 p WITH (NOLOCK)  
				                    WHERE 1 = 1 AND EmpresaID = @EmpresaID "
                );

                // The text filter is added only for non-empty input, so the COALESCE guards never
                // see an empty value here. With no input, every product of the company is
                // returned. Typed text such as "A1 - Pa" can match through the combined Codigo + '
                // - ' + Descricao expression even though it appears in neither column alone.
                if (!string.IsNullOrEmpty(selectize.inputText))
                {
                    sql.AppendLine("AND (\r\n" +
                    "                            (COALESCE(@Text, '') = '' OR p.Descricao LIKE '%' + @Text + '%')\r\n" +
                    "                         OR (COALESCE(@Text, '') = '' OR p.Codigo LIKE '%' + @Text + '%')\r\n" +
                    "                         OR (COALESCE(@Text, '') = '' OR p.Codigo + ' - ' + p.Descricao LIKE '%' + @Text + '%')\r\n" +
                    "                         )");
                    _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
                }
                // Both SELECT lists must keep the same columns in the same order for the UNION to
                // work. UNION also removes duplicate rows, so the selected product appears once
                // even when it also matches the text.
                if (!string.IsNullOrEmpty(selectize.inputValue))
                {
                    sql.AppendLine("\r\n" +
                "UNION\r\n" +
                "                                    SELECT ProdutoID, GUID, EmpresaID, Modelo, Codigo, Descricao, Unidade, ValorSugerido, NCM, EAN, Peso, Origem, " +
                "                                    ICMSCategoriaID, IPI_Aliquota, PIS_Aliquota, COFINS_Aliquota, AliquotaAproximadaTributos, FonteAproximadaTributos, " +
                "                                    Codigo_ANP, Descricao_ANP, CEST, AliqGNP_ANP, AliqGNn_ANP, AliqGNi_ANP, UnidadeTrib, UnidadeTribPossui, " +
                "                                    Percentual_Mistura_BioDiesel, Indicador_Importacao, Cod_UF_Importador, Percentual_Origem_UF, Ativo, CadastroID, DataCadastro" +
                "				                    FROM ProdutosModelo5565 p WITH (NOLOCK) " +
                "				WHERE p.ProdutoID = @Value AND EmpresaID = @EmpresaID");
                    // inputValue is compared with the numeric ProdutoID, so it is expected to hold
                    // the id as numeric text.
                    _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
                }

                // Rows are sorted by code, then by description.
                sql.AppendLine("ORDER BY p.Codigo, p.Descricao");

                _cn.ComandoSQL.CommandText = sql.ToString();
                // @EmpresaID is added after the optional @Text and @Value. SqlClient matches
                // parameters by name, so the order in which they are added does not matter.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);          

                ErrorComando Retorno = new ErrorComando();
                DataTable Table = _cn.ExecutaSelect(ref Retorno);

                if (Retorno.Success && Table != null && Table.Rows.Count > 0)
                {
                    foreach (DataRow row in Table.Rows)
                    {
                        SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();
                        // The description is normalized once by
                        // StringUtils.NormalizeCadastroDescricao55_62, and that result is used in
                        // both Text and Data, so the two always show the same text. A NULL
                        // description is normalized from an empty string.
                        var descricaoNormalizada = StringUtils.NormalizeCadastroDescricao55_62((row["Descricao"] == DBNull.Value ? string.Empty : row["Descricao"].ToString()));
                        outputData.Text = row["Codigo"].ToString() + " - " + descricaoNormalizada;
                        outputData.ID = row["ProdutoID"].ToString();
                        // Data carries extra fields for the page. ValorSugerido is the raw column
                        // value and may be DBNull, while ValorSugeridoDecimal falls back to 0.
                        outputData.Data =
                        new
                        {
                            Codigo = row["Codigo"] == DBNull.Value ? string.Empty : row["Codigo"].ToString(),
                            Descricao = descricaoNormalizada,
                            NCM = row["NCM"] == DBNull.Value ? string.Empty : row["NCM"].ToString(),
                            Unidade = row["Unidade"] == DBNull.Value ? string.Empty : row["Unidade"].ToString(),
                            ValorSugerido = row["ValorSugerido"],
                            ValorSugeridoDecimal = row["ValorSugerido"] == DBNull.Value ? 0m : Convert.ToDecimal(row["ValorSugerido"])
                        };

                        ListaRetorno.Add(outputData);
                    }
                    return ListaRetorno;
                }
                
                // Reached only when the query failed or found nothing. A single placeholder item
                // with an empty ID is returned, so the select box shows a message instead of an
                // empty list.
                if (ListaRetorno == null || ListaRetorno.Count == 0)
                {
                    SelectizeAjaxPostModelBOOutput outputData = new SelectizeAjaxPostModelBOOutput();
                    outputData.Text = "Nenhum produto cadastrado!";
                    outputData.ID = "";
                    ListaRetorno.Add(outputData);
                }
                return ListaRetorno;
            }
            return null;
        }

        #region Sub_Rotinas

        /// <summary>
        /// Builds the delete audit text. For example, Nome "X" gives "Produto Modelo 55 'X'
        /// excluída.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' excluída.");
            return log.ToString();
        }

        /// <summary>
        /// Builds the insert audit text. For example, Nome "X" gives "Produto Modelo 55 'X'
        /// inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder log = new StringBuilder();
            log.Append(strItem + " '" + Nome + "' inserido.");
            return log.ToString();
        }

        /// <summary>
        /// Compares the stored and incoming values field by field and writes one line per
        /// difference, each ending in "\n". Only the fields tested below can appear in the text.
        /// </summary>
        private string getLogUpdate(ProdutosModelo5565Dados OLD, ProdutosModelo5565Dados NEW)
        {
            StringBuilder log = new StringBuilder();

            // String comparisons are exact and case-sensitive, and null differs from "". For
            // example, a stored CEST of "" and an incoming null CEST produce a CEST line, even
            // though Update stores "" in both cases.
            if (OLD.Codigo != NEW.Codigo)
            {
                log.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao)
            {
                log.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.Unidade != NEW.Unidade)
            {
                log.Append("Unidade do " + strItem.ToLower() + " alterado de '" + OLD.Unidade + "' para '" + NEW.Unidade + "'.\n");
            }
            if (OLD.ValorSugerido != NEW.ValorSugerido)
            {
                // Numbers are formatted with ToString in the current culture, so the same decimal
                // may read "1.5" or "1,5" depending on server settings.
                log.Append("Valor Sugerido do " + strItem.ToLower() + " alterado de '" + OLD.ValorSugerido.ToString() + "' para '" + NEW.ValorSugerido.ToString() + "'.\n");
            }
            if (OLD.NCM != NEW.NCM)
            {
                log.Append("NCM do " + strItem.ToLower() + " alterado de '" + OLD.NCM + "' para '" + NEW.NCM + "'.\n");
            }
            if (OLD.EAN != NEW.EAN)
            {
                log.Append("EAN do " + strItem.ToLower() + " alterado de '" + OLD.EAN + "' para '" + NEW.EAN + "'.\n");
            }
            if (OLD.Peso != NEW.Peso)
            {
                log.Append("Peso do " + strItem.ToLower() + " alterado de '" + OLD.Peso.ToString() + "' para '" + NEW.Peso.ToString() + "'.\n");
            }
            if (OLD.Origem != NEW.Origem)
            {
                log.Append("Origem do " + strItem.ToLower() + " alterado de '" + OLD.Origem.ToString() + "' para '" + NEW.Origem.ToString() + "'.\n");
            }
            if (OLD.ICMSCategoriaID != NEW.ICMSCategoriaID)
            {
                log.Append("Identificação da Categoria de ICMS do " + strItem.ToLower() + " alterado de '" + OLD.ICMSCategoriaID.ToString() + "' para '" + NEW.ICMSCategoriaID.ToString() + "'.\n");
            }
            if (OLD.IPI_Aliquota != NEW.IPI_Aliquota)
            {
                log.Append("IPI_Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.IPI_Aliquota.ToString() + "' para '" + NEW.IPI_Aliquota.ToString() + "'.\n");
            }
            if (OLD.PIS_Aliquota != NEW.PIS_Aliquota)
            {
                log.Append("PIS_Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.PIS_Aliquota.ToString() + "' para '" + NEW.PIS_Aliquota.ToString() + "'.\n");
            }
            if (OLD.COFINS_Aliquota != NEW.COFINS_Aliquota)
            {
                log.Append("COFINS_Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.COFINS_Aliquota.ToString() + "' para '" + NEW.COFINS_Aliquota.ToString() + "'.\n");
            }
            if (OLD.AliquotaAproximadaTributos != NEW.AliquotaAproximadaTributos)
            {
                log.Append("Aliquota Aproximada Tributos do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaAproximadaTributos.ToString() + "' para '" + NEW.AliquotaAproximadaTributos.ToString() + "'.\n");
            }
            if (OLD.FonteAproximadaTributos != NEW.FonteAproximadaTributos)
            {
                log.Append("Fonte Aproximada Tributos do " + strItem.ToLower() + " alterado de '" + OLD.FonteAproximadaTributos + "' para '" + NEW.FonteAproximadaTributos + "'.\n");
            }
            if (OLD.Codigo_ANP != NEW.Codigo_ANP)
            {
                log.Append("Codigo_ANP do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_ANP + "' para '" + NEW.Codigo_ANP + "'.\n");
            }
            if (OLD.Descricao_ANP != NEW.Descricao_ANP)
            {
                log.Append("Descricao_ANP do " + strItem.ToLower() + " alterado de '" + OLD.Descricao_ANP + "' para '" + NEW.Descricao_ANP + "'.\n");
            }
            if (OLD.CEST != NEW.CEST)
            {
                log.Append("CEST do " + strItem.ToLower() + " alterado de '" + OLD.CEST + "' para '" + NEW.CEST + "'.\n");
            }
            if (OLD.AliqGNP_ANP != NEW.AliqGNP_ANP)
            {
                log.Append("AliqGNP_ANP do " + strItem.ToLower() + " alterado de '" + OLD.AliqGNP_ANP.ToString() + "' para '" + NEW.AliqGNP_ANP.ToString() + "'.\n");
            }
            if (OLD.AliqGNn_ANP != NEW.AliqGNn_ANP)
            {
                log.Append("AliqGNn_ANP do " + strItem.ToLower() + " alterado de '" + OLD.AliqGNn_ANP.ToString() + "' para '" + NEW.AliqGNn_ANP.ToString() + "'.\n");
            }
            if (OLD.AliqGNi_ANP != NEW.AliqGNi_ANP)
            {
                log.Append("AliqGNi_ANP do " + strItem.ToLower() + " alterado de '" + OLD.AliqGNi_ANP.ToString() + "' para '" + NEW.AliqGNi_ANP.ToString() + "'.\n");
            }
            if (OLD.UnidadeTrib != NEW.UnidadeTrib)
            {
                log.Append("Unidade Tributária do " + strItem.ToLower() + " alterado de '" + OLD.UnidadeTrib + "' para '" + NEW.UnidadeTrib + "'.\n");
            }
            if (OLD.UnidadeTribPossui != NEW.UnidadeTribPossui)
            {
                log.Append("Possui Unidade Tributária do " + strItem.ToLower() + " alterado de '" + OLD.UnidadeTribPossui.ToString() + "' para '" + NEW.UnidadeTribPossui.ToString() + "'.\n");
            }
            if (OLD.Percentual_Mistura_BioDiesel != NEW.Percentual_Mistura_BioDiesel)
            {
                log.Append("Percentual_Mistura_BioDiesel do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Mistura_BioDiesel.ToString() + "' para '" + NEW.Percentual_Mistura_BioDiesel.ToString() + "'.\n");
            }
            if (OLD.Indicador_Importacao != NEW.Indicador_Importacao)
            {
                log.Append("Indicador_Importacao do " + strItem.ToLower() + " alterado de '" + OLD.Indicador_Importacao + "' para '" + NEW.Indicador_Importacao + "'.\n");
            }
            if (OLD.Cod_UF_Importador != NEW.Cod_UF_Importador)
            {
                log.Append("Cod_UF_Importador do " + strItem.ToLower() + " alterado de '" + OLD.Cod_UF_Importador.ToString() + "' para '" + NEW.Cod_UF_Importador.ToString() + "'.\n");
            }
            if (OLD.Percentual_Origem_UF != NEW.Percentual_Origem_UF)
            {
                log.Append("Percentual_Origem_UF do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Origem_UF.ToString() + "' para '" + NEW.Percentual_Origem_UF.ToString() + "'.\n");
            }
            // The status line keeps strItem in its original case and shows the new state as ATIVO
            // or INATIVO.
            if (OLD.Ativo != NEW.Ativo)
            {
                log.Append("Status do " + strItem + " '" + OLD.Descricao + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");
            }

            // The header is added only when at least one difference was found; otherwise the
            // method returns "". For example, Codigo changing from "A1" to "A2" on description "X"
            // yields "Produto Modelo 55 'X' alterado:\nCodigo do produto modelo 55 alterado de
            // 'A1' para 'A2'.\n".
            if (log.ToString() != "")
            {
                // The header uses NEW.Descricao, so a renamed product is logged under its new
                // name, and the Descricao line shows the old one.
                log.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }

            return log.ToString();
        }

        /// <summary>
        /// Ativo here is the status after the toggle, as UpdateAtivo computes it from the stored
        /// row.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder log = new StringBuilder();
            log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return log.ToString();
        }

        #endregion
    }
}
