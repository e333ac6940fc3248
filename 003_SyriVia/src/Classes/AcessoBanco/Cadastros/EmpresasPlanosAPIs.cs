/*
 * Reads, inserts, updates and deletes rows of EmpresasPlanosAPIs, which tie a company to an API
 * plan with a value and an active flag, and lists PlanosAPIs as options for a selectize search
 * box. Every public method first requires a user object and then checks that the table it needs
 * exists, returning null, an empty result or a failed ErrorComando instead of touching the
 * database. All SQL runs through one shared Connection command: each method sets CommandText and
 * adds its parameters just before executing. Insert, Update and Delete first build an audit text,
 * then write a Logs row only after the change affected rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using EmpresasPlanosAPIs_Model = SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanosAPIs;
using PlanosAPIs_Model = SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanosAPIs.PlanosAPIs;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Data access for company API plans, bound to the user passed in; the user supplies the
    /// company, user ID and IP written to the audit log.
    /// </summary>
    public class EmpresasPlanosAPIs
    {
        /// <summary>
        /// Single connection whose ComandoSQL is reused by TableExists and by the main query of
        /// each method, so the existence check always runs before the method's own command text is
        /// set.
        /// </summary>
        readonly Connection _cn;
        readonly UsuarioBO _userBO;
        /// <summary>
        /// Holds the key returned by the last Insert; it is reset to 0 before each insert, so it
        /// reads 0 after a failed one.
        /// </summary>
        int _empresaPlanoAPIID;

        /// <summary>
        /// The user is optional here, but with a null user every public method stops at once and
        /// returns null, false or an error.
        /// </summary>
        public EmpresasPlanosAPIs(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public int _EmpresaPlanoAPIID
        {
            get { return _empresaPlanoAPIID; }
            set { _empresaPlanoAPIID = value; }
        }

        /// <summary>
        /// Returns null only when there is no user; a missing table, a failed query or no matching
        /// rows all give an empty list, so callers can tell "not allowed" from "nothing found".
        /// </summary>
        public List<EmpresasPlanosAPIs_Model> SelectListByEmpresaID(int empresaID)
        {
            if (_userBO == null)
                return null;

            if (!TableExists("EmpresasPlanosAPIs"))
                return new List<EmpresasPlanosAPIs_Model>();

            // The WHERE text is a fixed string with a parameter, and the rows come back sorted by
            // plan ID.
            string sql = BuildSelectSql("ea.EmpresaID = @EmpresaID", "ea.PlanoAPIID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            List<EmpresasPlanosAPIs_Model> listClasse = new List<EmpresasPlanosAPIs_Model>();
            if (!retornoDB.Success || retornoDT == null || retornoDT.Rows.Count == 0)
                return listClasse;

            foreach (DataRow dr in retornoDT.Rows)
            {
                listClasse.Add(Map(dr));
            }

            return listClasse;
        }

        /// <summary>
        /// Looks up one link row by its key and maps the first row returned; no user, a missing
        /// table, a failed query or no row give null.
        /// </summary>
        public EmpresasPlanosAPIs_Model SelectByID(int empresaPlanoAPIID)
        {
            if (_userBO == null)
                return null;

            if (!TableExists("EmpresasPlanosAPIs"))
                return null;

            string sql = BuildSelectSql("ea.EmpresaPlanoAPIID = @EmpresaPlanoAPIID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaPlanoAPIID", empresaPlanoAPIID));

            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            if (!retornoDB.Success || retornoDT == null || retornoDT.Rows.Count == 0)
                return null;

            return Map(retornoDT.Rows[0]);
        }

        /// <summary>
        /// Reads the plan catalogue directly, without the join used by BuildSelectSql. A NULL Nome
        /// or Descricao becomes an empty string through ToString on DBNull.
        /// </summary>
        public PlanosAPIs_Model SelectByPlanoAPIID(int planoAPIID)
        {
            if (_userBO == null)
                return null;

            if (!TableExists("PlanosAPIs"))
                return null;

            string sql = @"
                SELECT PlanoAPIID, Nome, Descricao
                FROM PlanosAPIs WITH (NOLOCK)
                WHERE PlanoAPIID = @PlanoAPIID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoAPIID", planoAPIID));

            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            if (!retornoDB.Success || retornoDT == null || retornoDT.Rows.Count == 0)
                return null;

            return new PlanosAPIs_Model
            {
                PlanoAPIID = (int)retornoDT.Rows[0]["PlanoAPIID"],
                Nome = retornoDT.Rows[0]["Nome"].ToString(),
                Descricao = retornoDT.Rows[0]["Descricao"].ToString()
            };
        }

        /// <summary>
        /// Builds the option list for a selectize search. Returns null with no user, and a single
        /// placeholder option when the table is missing, the query fails or nothing matches, so the
        /// box always gets at least one entry.
        /// </summary>
        public List<object> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            List<object> listOutput = new List<object>();

            if (!TableExists("PlanosAPIs"))
            {
                listOutput.Add((new SelectizeAjaxPostModelBOOutput() { ID = "", Text = "Nenhuma API cadastrada!" }));
                return listOutput;
            }

            StringBuilder sql = new StringBuilder();
            // "WHERE 1 = 1" lets every later filter be appended as an "AND ..." line no matter
            // which of them apply.
            sql.AppendLine(@"
                SELECT pa.PlanoAPIID,
                       pa.Nome,
                       pa.Descricao
                  FROM PlanosAPIs pa WITH (NOLOCK)
                 WHERE 1 = 1");

            // With a null request no screen or text filter is added, and all plans are returned.
            if (selectize != null)
            {
                // Screen filter: 2 allows only plan 2, 4 allows plans 1, 3 and 4, 3 allows every
                // plan, and any other value adds "1 = 0" so the query returns no rows.
                if (selectize.idFiltroTela == 2)
                {
                    sql.AppendLine("   AND pa.PlanoAPIID = 2");
                }
                else if (selectize.idFiltroTela == 4)
                {
                    sql.AppendLine("   AND pa.PlanoAPIID IN (1, 3, 4)");
                }
                else if (selectize.idFiltroTela != 3)
                {
                    sql.AppendLine("   AND 1 = 0");
                }

                List<int> valueIds = new List<int>();
                // Collects the IDs already chosen in the box. For example "3; 1,3,x,-2" splits to
                // 3, 1, 3, x and -2; x fails to parse, -2 is not positive and the second 3 is a
                // duplicate, which leaves [3, 1].
                if (!string.IsNullOrWhiteSpace(selectize.inputValue))
                {
                    string[] valueParts = selectize.inputValue.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string valuePart in valueParts)
                    {
                        if (int.TryParse(valuePart.Trim(), out int valueId) && valueId > 0 && !valueIds.Contains(valueId))
                            valueIds.Add(valueId);
                    }
                }

                // The chosen IDs are used only with a search text. They are ORed with the name and
                // description match inside one bracket, so the plans already chosen stay in the
                // list while the user types. The bracket is still ANDed with the screen filter.
                if (!string.IsNullOrWhiteSpace(selectize.inputText))
                {
                    sql.AppendLine(@"   AND (
                                            pa.Nome LIKE '%' + @Text + '%'
                                         OR pa.Descricao LIKE '%' + @Text + '%'");
                    // The search text is trimmed and passed as a parameter; the wildcards are
                    // concatenated inside SQL, not in the value.
                    _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText.Trim());

                    if (valueIds.Count > 0)
                    {
                        // Placeholder names come from BuildIdsInClause with the same count, and
                        // the loop below binds @Value0, @Value1 and so on in the same order, so
                        // names and values line up.
                        sql.AppendLine(" OR pa.PlanoAPIID IN (" + BuildIdsInClause(valueIds.Count) + ")");
                        for (int i = 0; i < valueIds.Count; i++)
                            _cn.ComandoSQL.Parameters.AddWithValue("@Value" + i.ToString(), valueIds[i]);
                    }

                    sql.AppendLine(")");
                }
            }

            sql.AppendLine(" ORDER BY pa.PlanoAPIID");

            _cn.ComandoSQL.CommandText = sql.ToString();
            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            if (retornoDB.Success && retornoDT != null && retornoDT.Rows.Count > 0)
            {
                foreach (DataRow dr in retornoDT.Rows)
                {
                    // Names and descriptions are repaired before display because stored text may
                    // hold UTF-8 read as Windows-1252.
                    string nome = CorrigirTextoMojibake(dr["Nome"].ToString());
                    string descricao = CorrigirTextoMojibake(dr["Descricao"].ToString());
                    // Anonymous option: ID and Text both carry the plan name and Value carries the
                    // numeric key. This shape differs from the placeholder type used for the empty
                    // case.
                    listOutput.Add((new { ID = nome, Value = dr["PlanoAPIID"].ToString(), Text = nome, Descricao = descricao }));
                }

                return listOutput;
            }

            listOutput.Add((new SelectizeAjaxPostModelBOOutput() { ID = "", Text = "Nenhuma API cadastrada!" }));
            return listOutput;
        }

        /// <summary>
        /// Reverses one round of UTF-8 bytes decoded as Windows-1252. For example "Ã©" becomes
        /// bytes C3 A9 again, which decode as UTF-8 to "é". Text without markers is returned as is.
        /// </summary>
        private static string CorrigirTextoMojibake(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto) || !PareceMojibake(texto))
                return texto;

            try
            {
                // Code page 1252 is not built into .NET Core, so the code-pages provider must be
                // registered before GetEncoding(1252) can find it.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding latin1 = Encoding.GetEncoding(1252);
                // The UTF8Encoding is created with error throwing on, so bytes that are not valid
                // UTF-8 throw and the catch returns the original text instead of inserting
                // replacement characters.
                string corrigido = new UTF8Encoding(false, true).GetString(latin1.GetBytes(texto));
                // The repaired string is kept only if it has strictly fewer markers, so text that
                // was already right, or a repair that makes nothing better, is left unchanged.
                return CountMojibakeMarkers(corrigido) < CountMojibakeMarkers(texto) ? corrigido : texto;
            }
            catch
            {
                return texto;
            }
        }

        private static bool PareceMojibake(string texto)
        {
            return CountMojibakeMarkers(texto) > 0;
        }

        /// <summary>
        /// Counts the lead characters that a UTF-8 sequence usually turns into when read as 1252:
        /// "Ã" for accented Latin letters, "Â" for a non-breaking space and similar, and "â€" for
        /// curly quotes and dashes.
        /// </summary>
        private static int CountMojibakeMarkers(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return 0;

            return CountOccurrences(texto, "Ã") +
                   CountOccurrences(texto, "Â") +
                   CountOccurrences(texto, "â€");
        }

        /// <summary>
        /// Counts matches that do not overlap, ordinal and case-sensitive. The search moves past
        /// each match by the pattern length, so "ÃÃ" with pattern "Ã" gives 2.
        /// </summary>
        private static int CountOccurrences(string texto, string pattern)
        {
            int total = 0;
            int index = 0;

            while ((index = texto.IndexOf(pattern, index, StringComparison.Ordinal)) >= 0)
            {
                total++;
                index += pattern.Length;
            }

            return total;
        }

        /// <summary>
        /// Fails with LinhasAfetadas -1 without a user; a missing table gives a failure without
        /// setting the count.
        /// </summary>
        public ErrorComando Delete(int empresaPlanoAPIID)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }

            if (!TableExists("EmpresasPlanosAPIs"))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Tabela EmpresasPlanosAPIs não encontrada."
                };
            }

            // The row is read before deleting so the log can name the API; once deleted it could
            // not be read.
            var dadosAntigoBanco = SelectByID(empresaPlanoAPIID);

            // With no row found GetApiNome gives "API", but no log is written in that case because
            // of the check further down.
            string logTxt = getLogDelete(GetApiNome(dadosAntigoBanco));

            string sql = "DELETE FROM EmpresasPlanosAPIs WHERE EmpresaPlanoAPIID = @EmpresaPlanoAPIID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaPlanoAPIID", empresaPlanoAPIID));
            ErrorComando retornoDB = _cn.ExecutaComando(false);

            // Logs only when something was deleted and the old row had been found. Any exception
            // while logging, including EmpresaID or UserID with no value, is swallowed, so the
            // delete result is returned unchanged.
            if (retornoDB.LinhasAfetadas > 0 && dadosAntigoBanco != null)
            {
                try
                {
                    // The Logs writer is built without a user; the user data is copied into the
                    // log object by hand.
                    Logs classLogs = new Logs(null);
                    AcessoDados.Logs objLog = new AcessoDados.Logs();
                    objLog.EmpresaID = _userBO.EmpresaID.Value;
                    objLog.CadastroID = _userBO.UserID.Value;
                    objLog.IDTabela = dadosAntigoBanco.EmpresaPlanoAPIID;
                    objLog.Tabela = "EmpresasPlanosAPIs";
                    objLog.Tela = "EmpresasPlanosAPIs";
                    objLog.Log = logTxt;
                    objLog.IP = _userBO.IP;
                    classLogs.Insert(objLog);
                }
                catch
                {
                }
            }

            return retornoDB;
        }

        /// <summary>
        /// Deletes every plan link of one company without writing an audit log. Returns true only
        /// if at least one row was removed, so false means no user, no table, a failed command or
        /// no links at all.
        /// </summary>
        public bool DeleteByEmpresaID(int empresaID)
        {
            if (_userBO == null || !TableExists("EmpresasPlanosAPIs"))
                return false;

            string sql = "DELETE FROM EmpresasPlanosAPIs WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            ErrorComando retornoDB = _cn.ExecutaComando(false);
            return retornoDB.LinhasAfetadas > 0;
        }

        /// <summary>
        /// The model is passed by ref so the new key can be written back into it after a successful
        /// insert.
        /// </summary>
        public ErrorComando Insert(ref EmpresasPlanosAPIs_Model classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }

            if (!TableExists("EmpresasPlanosAPIs"))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Tabela EmpresasPlanosAPIs não encontrada."
                };
            }

            // The log text is built from the caller's model before the insert. If its name and
            // description are blank, the name falls back to "Plano API " plus the plan ID.
            string logTxt = getLogInsert(GetApiNome(classe));

            // OUTPUT INSERTED returns the generated key as a result set, which is why the command
            // runs through ExecutaSelect and not ExecutaComando.
            string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("EmpresasPlanosAPIs", "EmpresaPlanoAPIID", @"
                    INSERT INTO EmpresasPlanosAPIs
                        (EmpresaID, PlanoAPIID, Valor, Ativo)
                    OUTPUT INSERTED.EmpresaPlanoAPIID
                    VALUES
                        (@EmpresaID, @PlanoAPIID, @Valor, @Ativo)");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoAPIID", classe.PlanoAPIID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));

            _empresaPlanoAPIID = 0;
            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            // Only on success with a returned row is the key read, stored in the field and in the
            // model, and the audit log written; any logging error is ignored.
            if (retornoDB.Success && retornoDT != null && retornoDT.Rows.Count > 0)
            {
                _empresaPlanoAPIID = int.Parse(retornoDT.Rows[0]["EmpresaPlanoAPIID"].ToString());
                classe.EmpresaPlanoAPIID = _empresaPlanoAPIID;

                try
                {
                    Logs classLogs = new Logs(null);
                    AcessoDados.Logs objLog = new AcessoDados.Logs();
                    objLog.EmpresaID = _userBO.EmpresaID.Value;
                    objLog.CadastroID = _userBO.UserID.Value;
                    objLog.IDTabela = classe.EmpresaPlanoAPIID;
                    objLog.Tabela = "EmpresasPlanosAPIs";
                    objLog.Tela = "EmpresasPlanosAPIs";
                    objLog.Log = logTxt;
                    objLog.IP = _userBO.IP;
                    classLogs.Insert(objLog);
                }
                catch
                {
                }
            }

            return retornoDB;
        }

        /// <summary>
        /// Without a user, returns a failure with LinhasAfetadas -1; a missing table gives a
        /// failure without the count.
        /// </summary>
        public ErrorComando Update(EmpresasPlanosAPIs_Model classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

            if (!TableExists("EmpresasPlanosAPIs"))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Tabela EmpresasPlanosAPIs não encontrada."
                };
            }

            // The stored row is read before the update so getLogUpdate can compare old and new
            // values field by field.
            var oldValue = SelectByID(classe.EmpresaPlanoAPIID);
            string logTxt = getLogUpdate(oldValue, classe);

            // EmpresaID is in the WHERE along with the key, so a model whose key belongs to
            // another company updates no rows. GUID, EmpresaID and DataCadastro are never changed
            // here.
            string sql = @"
                UPDATE EmpresasPlanosAPIs
                   SET PlanoAPIID = @PlanoAPIID,
                       Valor = @Valor,
                       Ativo = @Ativo
                 WHERE EmpresaPlanoAPIID = @EmpresaPlanoAPIID
                   AND EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaPlanoAPIID", classe.EmpresaPlanoAPIID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoAPIID", classe.PlanoAPIID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));

            ErrorComando retornoDB = _cn.ExecutaComando(false);

            // A log row is written whenever rows changed and the old row existed, even if no
            // compared field changed and the text is empty.
            if (retornoDB.LinhasAfetadas > 0 && oldValue != null)
            {
                try
                {
                    Logs classLogs = new Logs(null);
                    AcessoDados.Logs objLog = new AcessoDados.Logs();
                    objLog.EmpresaID = _userBO.EmpresaID.Value;
                    objLog.CadastroID = _userBO.UserID.Value;
                    objLog.IDTabela = oldValue.EmpresaPlanoAPIID;
                    objLog.Tabela = "EmpresasPlanosAPIs";
                    objLog.Tela = "EmpresasPlanosAPIs";
                    objLog.Log = logTxt;
                    objLog.IP = _userBO.IP;
                    classLogs.Insert(objLog);
                }
                catch
                {
                }
            }

            return retornoDB;
        }

        /// <summary>
        /// OBJECT_ID returns NULL when no object has that name in the dbo schema, which the CASE
        /// turns into 0. A failed query also returns false, so callers treat errors the same as a
        /// missing table.
        /// </summary>
        private bool TableExists(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return false;

            string sql = @"
                SELECT CASE WHEN OBJECT_ID(@TableName) IS NULL THEN 0 ELSE 1 END AS Existe";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TableName", "dbo." + tableName));

            ErrorComando retornoDB = new ErrorComando();
            DataTable retornoDT = _cn.ExecutaSelect(ref retornoDB);

            if (!retornoDB.Success || retornoDT == null || retornoDT.Rows.Count == 0)
                return false;

            return retornoDT.Rows[0]["Existe"].ToString() == "1";
        }

        /// <summary>
        /// Builds the shared SELECT for link rows. whereClause and orderBy are pasted in as SQL
        /// text, so callers pass fixed strings with parameters. The order of the columns matches
        /// what Map reads.
        /// </summary>
        private string BuildSelectSql(string whereClause, string orderBy = null)
        {
            // Without PlanosAPIs the name columns are filled with empty strings of the same alias,
            // so Map finds the same columns either way.
            bool hasPlanosAPIs = TableExists("PlanosAPIs");

            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT ea.EmpresaPlanoAPIID,");
            sql.AppendLine("       ea.GUID,");
            sql.AppendLine("       ea.EmpresaID,");
            sql.AppendLine("       ea.PlanoAPIID,");
            if (hasPlanosAPIs)
            {
                sql.AppendLine("       pa.Nome AS NomePlanoAPI,");
                sql.AppendLine("       pa.Descricao AS DescricaoPlanoAPI,");
            }
            else
            {
                sql.AppendLine("       CAST('' AS NVARCHAR(255)) AS NomePlanoAPI,");
                sql.AppendLine("       CAST('' AS NVARCHAR(255)) AS DescricaoPlanoAPI,");
            }
            sql.AppendLine("       ea.Valor,");
            sql.AppendLine("       ea.Ativo,");
            sql.AppendLine("       ea.DataCadastro");
            sql.AppendLine("  FROM EmpresasPlanosAPIs ea WITH (NOLOCK)");
            if (hasPlanosAPIs)
            {
                // LEFT JOIN keeps link rows whose plan is missing; their NULL name and description
                // become empty strings in Map.
                sql.AppendLine("  LEFT JOIN PlanosAPIs pa WITH (NOLOCK) ON pa.PlanoAPIID = ea.PlanoAPIID");
            }
            sql.AppendLine(" WHERE " + whereClause);
            if (!string.IsNullOrWhiteSpace(orderBy))
                sql.AppendLine(" ORDER BY " + orderBy);

            return sql.ToString();
        }

        /// <summary>
        /// Direct casts require non-null Valor, Ativo, DataCadastro and the key columns; a NULL in
        /// any of them throws. Only GUID may be NULL.
        /// </summary>
        private static EmpresasPlanosAPIs_Model Map(DataRow dr)
        {
            return new EmpresasPlanosAPIs_Model
            {
                EmpresaPlanoAPIID = (int)dr["EmpresaPlanoAPIID"],
                GUID = (dr["GUID"] != null && dr["GUID"] != DBNull.Value) ? (Guid?)dr["GUID"] : null,
                EmpresaID = (int)dr["EmpresaID"],
                PlanoAPIID = (int)dr["PlanoAPIID"],
                NomePlanoAPI = dr["NomePlanoAPI"].ToString(),
                DescricaoPlanoAPI = dr["DescricaoPlanoAPI"].ToString(),
                Valor = (decimal)dr["Valor"],
                Ativo = (bool)dr["Ativo"],
                DataCadastro = (DateTime)dr["DataCadastro"]
            };
        }

        /// <summary>
        /// Picks a readable label for the log: the trimmed name, else the trimmed description, else
        /// "Plano API " plus the ID (for example "Plano API 7"), and "API" for a null model.
        /// </summary>
        private static string GetApiNome(EmpresasPlanosAPIs_Model classe)
        {
            if (classe == null)
                return "API";

            if (!string.IsNullOrWhiteSpace(classe.NomePlanoAPI))
                return classe.NomePlanoAPI.Trim();

            if (!string.IsNullOrWhiteSpace(classe.DescricaoPlanoAPI))
                return classe.DescricaoPlanoAPI.Trim();

            return "Plano API " + classe.PlanoAPIID.ToString();
        }

        private static string BuildIdsInClause(int quantidade)
        {
            if (quantidade <= 0)
                return "NULL";

            StringBuilder ids = new StringBuilder();
            for (int i = 0; i < quantidade; i++)
            {
                if (i > 0)
                    ids.Append(", ");
                ids.Append("@Value" + i.ToString());
            }

            return ids.ToString();
        }

        private static string getLogDelete(string nome)
        {
            StringBuilder logTxt = new StringBuilder();
            logTxt.Append("API da empresa '" + nome + "' excluída.");
            return logTxt.ToString();
        }

        private static string getLogInsert(string nome)
        {
            StringBuilder logTxt = new StringBuilder();
            logTxt.Append("API da empresa '" + nome + "' inserida.");
            return logTxt.ToString();
        }

        /// <summary>
        /// Writes one line, ending in "\n", for each change in plan, value or active flag, in that
        /// order. For example Valor 10.00 to 12.50 gives "Valor da API alterado de '10.00' para
        /// '12.50'.". It returns an empty string if either model is null or nothing changed.
        /// </summary>
        private static string getLogUpdate(EmpresasPlanosAPIs_Model oldValue, EmpresasPlanosAPIs_Model newValue)
        {
            StringBuilder logTxt = new StringBuilder();

            if (oldValue == null || newValue == null)
                return logTxt.ToString();

            if (oldValue.PlanoAPIID != newValue.PlanoAPIID)
                logTxt.Append("Plano API alterado de '" + oldValue.PlanoAPIID.ToString() + "' para '" + newValue.PlanoAPIID.ToString() + "'.\n");

            // Decimals are formatted with the current culture, so the decimal separator in the log
            // follows the server's settings.
            if (oldValue.Valor != newValue.Valor)
                logTxt.Append("Valor da API alterado de '" + oldValue.Valor.ToString() + "' para '" + newValue.Valor.ToString() + "'.\n");

            if (oldValue.Ativo != newValue.Ativo)
                logTxt.Append("Status da API alterado de '" + oldValue.Ativo.ToString() + "' para '" + newValue.Ativo.ToString() + "'.\n");

            return logTxt.ToString();
        }
    }
}
