/*
 * Reads and writes NATOP62 rows in a SQL Server table: delete, insert, full update and a flip of
 * the active flag. Every write first checks that a user object was supplied at construction, then
 * sets the SQL text on the one Connection command, adds parameters and executes. When a row is
 * affected, it writes an audit entry through Logs with the user's company, user id and IP. Any
 * failure while logging is swallowed, so it never changes the result. Delete, Update and
 * UpdateAtivo read the current row through SelectByGUID before changing it, so their log text
 * describes the state before the write.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.BusinessObject;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP62
    {
        /// <summary>
        /// Shared by every method: each write sets CommandText and adds its parameters on this same
        /// ComandoSQL object.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// When null, Delete, Insert, Update and UpdateAtivo do no database work and return an
        /// ErrorComando with LinhasAfetadas -1 and Success false.
        /// </summary>
        UsuarioBO? _userBO;

        /// <summary>
        /// Holds the identity produced by the last Insert. Insert resets it to 0 before running, so
        /// it stays 0 when that insert returns no row.
        /// </summary>
        public long _NATOP62ID
        {
            get
            {
                return _nATOP62ID;
            }
            set
            {
                _nATOP62ID = value;
            }
        }
        private long _nATOP62ID;
        private String strItem = "NATOP Modelo 62";


        /// <summary>
        /// The user is optional here, but every write method returns an error result without it.
        /// </summary>
        public NATOP62(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        /// <summary>
        /// Maps absent or non-positive ids to a database NULL: null -&gt; DBNull, 0 -&gt; DBNull,
        /// -2 -&gt; DBNull, 5 -&gt; 5. Insert and Update use it for NaturezaID, so 0 stores NULL.
        /// </summary>
        private static object ToDbValue(int? value)
        {
            if (!value.HasValue || value.Value <= 0)
                return DBNull.Value;

            return value.Value;
        }

        /// <summary>
        /// Treats null, DBNull and blank text as no value. Anything else goes through
        /// Convert.ToInt32, which throws on text such as "abc".
        /// </summary>
        private static int? GetNullableInt(object value)
        {
            if (value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(value.ToString()))
                return null;

            return Convert.ToInt32(value);
        }

        /// <summary>
        /// A missing value reads as false. Otherwise Convert.ToBoolean decides, so numeric 1 gives
        /// true and the text "False" gives false.
        /// </summary>
        private static bool GetBool(object value)
        {
            if (value == null || value == DBNull.Value)
                return false;

            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Returns an empty string for a missing value instead of null, so callers can use the
        /// result without a null check.
        /// </summary>
        private static string GetString(object value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;

            return value.ToString();
        }

        /// <summary>
        /// Turns a status filter into true, false or null, where null means no filter. Input is
        /// trimmed and compared case-insensitively: " TRUE " -&gt; true, "0" -&gt; false. Anything
        /// with more than one comma-separated value, such as "1,0", gives null. Unknown words such
        /// as "yes" also give null.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            string statusText = Convert.ToString(statusValue)?.Trim();

            if (string.IsNullOrWhiteSpace(statusText))
                return null;

            var values = statusText.Split(',');
            if (values.Length != 1)
                return null;

            string status = values[0].Trim().ToLowerInvariant();

            if (status == "1" || status == "true")
                return true;

            if (status == "0" || status == "false")
                return false;

            return null;
        }

        /// <summary>
        /// With a null or non-positive id, returns the fallback if it has text, otherwise the fixed
        /// "no nature" text. With a positive id, loads the record through
        /// NaturezaOperecao.SelectByID and uses its Descricao. If the lookup gives null or
        /// Descricao is null, it returns the fallback, so id 3 with fallback "" and no match yields
        /// "".
        /// </summary>
        private string GetNaturezaDescricao(int? naturezaID, string fallback = "")
        {
            if (!naturezaID.HasValue || naturezaID.Value <= 0)
            {
                if (!string.IsNullOrWhiteSpace(fallback))
                    return fallback;

                return "Sem natureza de operação";
            }

            var naturezaBO = new SyriVia.Classes.AcessoBanco.Cadastros.NaturezaOperecao(_userBO);
            var natureza = naturezaBO.SelectByID(naturezaID.Value);

            return natureza?.Descricao ?? fallback;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deleting so the log text and IDTabela can still use its
                // Codigo and NATOP62ID.
                var classe = SelectByGUID(GUID);
                string textoLog = getLogDelete(classe.Codigo);

                // The parameter sits on the left of the comparison, but it matches exactly like
                // GUID = @GUID.
                string strQuery = $"DELETE FROM NATOP62 WHERE @GUID = GUID";
                _cn.ComandoSQL.CommandText = strQuery;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var retorno = _cn.ExecutaComando(inTransacao: false);

                // An audit entry is written only if a row was actually removed. When the GUID
                // matches nothing, the result comes back without a log.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Logging errors are ignored, so a failed log never turns a successful delete
                    // into a failure.
                    try
                    {
                        var logs = new SyriVia.Classes.AcessoBanco.Logs();
                        var logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        logClasse.EmpresaID = _userBO.EmpresaID!.Value;
                        logClasse.CadastroID = _userBO.UserID!.Value;
                        logClasse.IDTabela = classe.NATOP62ID;
                        logClasse.Tabela = "NATOP62";
                        logClasse.Tela = "Cadastros/Cadastros de NATOP62 Modelo 62";
                        logClasse.Log = textoLog;
                        logClasse.IP = _userBO.IP;

                        logs.Insert(logClasse);
                    }
                    catch
                    {

                    }
                }

                return retorno;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// The record is passed by ref so the caller receives the generated NATOP62ID and the GUID
        /// assigned by the database.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.NATOP62 classe)
        {
            if (_userBO != null)
            {
                // The log text is built from Codigo before the insert runs. It is used only if a
                // row comes back.
                string textoLog = getLogInsert(classe.Codigo);

                // Comando SQL para inserir o registro e obter o ID gerado
                string strQuery = Utils.Get_InsertSQL_DBCCCHECKIDENT("NATOP62", "NATOP62ID",
                    $@"
					INSERT INTO NATOP62 
					(EmpresaID, NaturezaID, NFComSVA, Codigo, ICMS_CST, PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                     ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID)
					OUTPUT INSERTED.NATOP62ID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @NaturezaID, @NFComSVA, @Codigo, @ICMS_CST, @PIS_CST, @COFINS_CST, @IBSCBS_CST, @IBSCBS_ClassTrib, @IBSCBS_TribRegularPossui, @IBSCBS_CSTReg, @IBSCBS_ClassTribReg,
                     @ICMS_Calc_INTerestadual, @ICMS_Calc_INTerestadualPossui, @Codigo_Beneficio, @Ativo, @CadastroID)
					");

                // Define o texto do comando SQL
                _cn.ComandoSQL.CommandText = strQuery;

                // Adiciona os parâmetros ao comando SQL
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // EmpresaID and CadastroID come from the user, not from the record. Using .Value
                // requires both to be set on the user object.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID!.Value));
                // A NaturezaID of 0 or null is stored as NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", ToDbValue(classe.NaturezaID)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFComSVA", classe.NFComSVA));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_CST", classe.ICMS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_CST", classe.PIS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_CST", classe.COFINS_CST));
                // Null or empty IBSCBS texts are sent as "", so these columns receive empty text.
                // The same applies to the three parameters below.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CST", String.IsNullOrEmpty(classe.IBSCBS_CST) ? "" : classe.IBSCBS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTrib", String.IsNullOrEmpty(classe.IBSCBS_ClassTrib) ? "" : classe.IBSCBS_ClassTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_TribRegularPossui", classe.IBSCBS_TribRegularPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CSTReg", String.IsNullOrEmpty(classe.IBSCBS_CSTReg) ? "" : classe.IBSCBS_CSTReg));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTribReg", String.IsNullOrEmpty(classe.IBSCBS_ClassTribReg) ? "" : classe.IBSCBS_ClassTribReg));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadual", classe.ICMS_Calc_INTerestadual));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadualPossui", classe.ICMS_Calc_INTerestadualPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", classe.Codigo_Beneficio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID!.Value));

                // Cleared before executing so a failed insert cannot leave an earlier insert's id
                // in the property.
                _nATOP62ID = 0;

                // Executa o comando SQL e obtém o retorno
                ErrorComando retorno = new ErrorComando();
                // Runs as a select because the OUTPUT clause returns the new NATOP62ID and GUID as
                // a one-row result set.
                DataTable dt = _cn.ExecutaSelect(ref retorno);
                if (retorno.Success)
                {
                    if (dt != null)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            // The identity is read as text and parsed into long, both for the
                            // property and for the caller's record.
                            _nATOP62ID = long.Parse(dt.Rows[0]["NATOP62ID"].ToString()!);
                            classe.NATOP62ID = long.Parse(dt.Rows[0]["NATOP62ID"].ToString()!);
                            // Overwrites the caller's GUID with the one the database stored.
                            classe.GUID = (Guid)dt.Rows[0]["GUID"];

                            // The audit entry is written only when the new row came back, so a
                            // successful command with no returned row is not logged.
                            try
                            {
                                var logs = new SyriVia.Classes.AcessoBanco.Logs();
                                var logClasse = new SyriVia.Classes.AcessoDados.Logs();

                                logClasse.EmpresaID = _userBO.EmpresaID!.Value;
                                logClasse.CadastroID = _userBO.UserID!.Value;
                                logClasse.IDTabela = classe.NATOP62ID;
                                logClasse.Tabela = "NATOP62";
                                logClasse.Tela = "Cadastros/Cadastros de NATOP62 Modelo 62";
                                logClasse.Log = textoLog;
                                logClasse.IP = _userBO.IP;

                                logs.Insert(logClasse);
                            }
                            catch
                            {

                            }
                        }
                    }
                }

                // The result reports success from the command itself, even when no row was
                // returned and the ids were not filled.
                return retorno;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// The record's GUID must be set, because .Value is read from it to find the row. EmpresaID
        /// and CadastroID are not in the SET list, so an update never changes the company or
        /// creator.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.NATOP62 classe)
        {
            if (_userBO != null)
            {
                // The stored version is loaded first so getLogUpdate can compare old and new
                // values.
                var classeAnterior = SelectByGUID(classe.GUID!.Value);
                string textoLog = getLogUpdate(classeAnterior, classe);

                // Comando SQL para atualizar o registro
                string strQuery = $@"
						UPDATE NATOP62 SET 
						NaturezaID = @NaturezaID, 
						NFComSVA = @NFComSVA,
						Codigo = @Codigo, 
						ICMS_CST = @ICMS_CST, 
						PIS_CST = @PIS_CST, 
						COFINS_CST = @COFINS_CST,
                        IBSCBS_CST = @IBSCBS_CST,
                        IBSCBS_ClassTrib = @IBSCBS_ClassTrib,
                        IBSCBS_TribRegularPossui = @IBSCBS_TribRegularPossui,
                        IBSCBS_CSTReg = @IBSCBS_CSTReg,
                        IBSCBS_ClassTribReg = @IBSCBS_ClassTribReg,
                        ICMS_Calc_INTerestadual = @ICMS_Calc_INTerestadual,
                        ICMS_Calc_INTerestadualPossui = @ICMS_Calc_INTerestadualPossui,
						Codigo_Beneficio = @Codigo_Beneficio,
						Ativo = @Ativo
						WHERE GUID = @GUID";

                // Adiciona os parâmetros ao comando SQL
                _cn.ComandoSQL.CommandText = strQuery;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", ToDbValue(classe.NaturezaID)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFComSVA", classe.NFComSVA));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_CST", classe.ICMS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_CST", classe.PIS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_CST", classe.COFINS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CST", String.IsNullOrEmpty(classe.IBSCBS_CST) ? "" : classe.IBSCBS_CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTrib", String.IsNullOrEmpty(classe.IBSCBS_ClassTrib) ? "" : classe.IBSCBS_ClassTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_TribRegularPossui", classe.IBSCBS_TribRegularPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CSTReg", String.IsNullOrEmpty(classe.IBSCBS_CSTReg) ? "" : classe.IBSCBS_CSTReg));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTribReg", String.IsNullOrEmpty(classe.IBSCBS_ClassTribReg) ? "" : classe.IBSCBS_ClassTribReg));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadual", classe.ICMS_Calc_INTerestadual));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadualPossui", classe.ICMS_Calc_INTerestadualPossui));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", classe.Codigo_Beneficio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));

                // Only rows matching @GUID change. Zero affected rows skips the log.
                var retorno = _cn.ExecutaComando(false);

                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logs = new SyriVia.Classes.AcessoBanco.Logs();
                        var logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        logClasse.EmpresaID = _userBO.EmpresaID!.Value;
                        logClasse.CadastroID = _userBO.UserID!.Value;
                        // The id comes from the stored row because the incoming record is matched
                        // only by GUID.
                        logClasse.IDTabela = classeAnterior.NATOP62ID;
                        logClasse.Tabela = "NATOP62";
                        logClasse.Tela = "Cadastros/Cadastros de NATOP62 Modelo 62";
                        logClasse.Log = textoLog;
                        logClasse.IP = _userBO.IP;

                        logs.Insert(logClasse);
                    }
                    catch
                    {

                    }
                }
                return retorno;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                var classe = SelectByGUID(GUID);
                // The log receives the value after the flip, which is the negation of the stored
                // Ativo. The cast to bool requires that value to be present.
                string textoLog = getLogUpdateAtivo(classe.Codigo, !(bool)classe.Ativo);

                // Comando SQL para alternar o status do registro
                string strQuery = "UPDATE NATOP62 SET Ativo = Ativo^1 WHERE GUID = @GUID";

                // Adiciona os parâmetros ao comando SQL
                _cn.ComandoSQL.CommandText = strQuery;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var retorno = _cn.ExecutaComando(false);

                // The log is written only when the flip hit a row. A missing GUID returns the
                // result with no log entry.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logs = new SyriVia.Classes.AcessoBanco.Logs();
                        var logClasse = new SyriVia.Classes.AcessoDados.Logs();

                        logClasse.EmpresaID = _userBO.EmpresaID!.Value;
                        logClasse.CadastroID = _userBO.UserID!.Value;
                        logClasse.IDTabela = classe.NATOP62ID;
                        logClasse.Tabela = "NATOP62";
                        logClasse.Tela = "Cadastros/Cadastros de NATOP62 Modelo 62";
                        logClasse.Log = textoLog;
                        logClasse.IP = _userBO.IP;

                        logs.Insert(logClasse);
                    }
                    catch
                    {

                    }
                }
                return retorno;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
        }
    }
}
