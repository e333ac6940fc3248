/*
 * Read-only data access for ClassificacaoModelo21 entries: a search feed for a Selectize dropdown,
 * a lookup by ClassificacaoID, and a full list. Each method builds SQL on one shared Connection
 * command, runs it with ExecutaSelect and maps the rows. The search returns a placeholder item
 * when nothing is found, while the lookup and the list return null. Every method returns null when
 * no UsuarioBO was given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class ClassificacaoModelo21
    {
        #region Private Fields
        private Connection _cn;
        private UsuarioBO _userBO;
        private int _classificacaoID = 0;
        #endregion

        #region Public Fields
        public int _ClassificacaoID { get { return _classificacaoID; } set { _classificacaoID = value; } }
        #endregion

        #region Construtores
        public ClassificacaoModelo21(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Builds the dropdown options. Text typed by the user filters the rows, and the value
        /// already selected is added through a UNION so it stays in the list even when the filter
        /// would exclude it. The method never returns an empty list for a valid user: no rows, or a
        /// failed select, gives the placeholder item.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO != null)
            {
                List<SelectizeAjaxPostModelBOOutput> list = new List<SelectizeAjaxPostModelBOOutput>();
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // "WHERE 1 = 1" lets the optional filter below always start with AND.
                sb = sb.AppendLine(@"
				                    SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao
				                    FROM ClassificacaoModelo21 WITH (NOLOCK) 
				                    WHERE 1 = 1 ");

                if (!string.IsNullOrEmpty(selectize.inputText))
                {
                    // A row matches when the text appears in Descricao, in Codigo, or in the
                    // combined "Codigo - Descricao". For example, "1 - Ag" matches a row whose
                    // code ends in 1 and whose description starts with "Ag".
                    sb.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo + ' - ' + Descricao LIKE '%' + @Text + '%')
                                         )");
                    _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
                }

                if (!string.IsNullOrEmpty(selectize.inputValue))
                {
                    // UNION removes duplicates, so the selected row appears once even when the
                    // text filter also matched it.
                    sb.AppendLine(@"
                UNION
				SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao
				FROM ClassificacaoModelo21 WITH (NOLOCK) 
				WHERE ClassificacaoID = @Value");
                    _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
                }

                // This ORDER BY follows the whole UNION, so it sorts the combined result.
                sb.AppendLine("ORDER BY ClassificacaoID");

                _cn.ComandoSQL.CommandText = sb.ToString();

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {

                        foreach (DataRow row in dt.Rows)
                        {
                            SelectizeAjaxPostModelBOOutput itemlist = new SelectizeAjaxPostModelBOOutput();
                            // Items are shown as "Codigo - Descricao", and the ClassificacaoID
                            // string is used as the value Selectize submits.
                            itemlist.Text = row["Codigo"].ToString() + " - " + row["Descricao"].ToString();
                            itemlist.ID = row["ClassificacaoID"].ToString();
                            list.Add(itemlist);
                        }

                        return list;
                    }
                }
                // The placeholder has an empty ID, so choosing it submits no classification.
                if (list == null || list.Count == 0)
                {
                    SelectizeAjaxPostModelBOOutput itemlist = new SelectizeAjaxPostModelBOOutput();
                    itemlist.Text = "Nenhuma classificação cadastrada!";
                    itemlist.ID = "";
                    list.Add(itemlist);
                }
                return list;
            }
            else return null;
        }

        /// <summary>
        /// Returns one classification by ID, or null if the select fails or finds nothing.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21 SelectByID(int ClassificacaoID)
        {
            if (_userBO != null)
            {
                string Query = string.Format(@"
				SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao
				FROM ClassificacaoModelo21 WITH (NOLOCK)  
				WHERE ClassificacaoID = @ClassificacaoID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoID", ClassificacaoID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // A NULL column turns into "" through ToString, so an empty Codigo or
                        // TipoUtilizacao becomes null. Otherwise Codigo is converted to float and
                        // TipoUtilizacao is unboxed, so that column must arrive as int.
                        SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21 classe = new SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21()
                        {
                            ClassificacaoID = int.Parse(dt.Rows[0]["ClassificacaoID"].ToString()),
                            Codigo = !string.IsNullOrEmpty(dt.Rows[0]["Codigo"].ToString()) ? Convert.ToSingle(dt.Rows[0]["Codigo"]) : null,
                            Descricao = dt.Rows[0]["Descricao"].ToString(),
                            TipoUtilizacao = dt.Rows[0]["TipoUtilizacao"].ToString() != "" ? (int)dt.Rows[0]["TipoUtilizacao"] : null
                        };
                        return classe;
                    }
                }
                return null;
            }
            else return null;
        }

        /// <summary>
        /// Returns all classifications, with no ORDER BY, so the server decides their order. It
        /// returns null when the table is empty or the select fails.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21> SelectListByAll()
        {
            if (_userBO != null)
            {
                string Query = string.Format(@"
				SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao
				FROM ClassificacaoModelo21 WITH (NOLOCK) 
				");

                _cn.ComandoSQL.CommandText = Query;

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        var lista = new List<SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21>();
                        foreach (DataRow row in dt.Rows)
                        {
                            SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21 classe = new SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo21()
                            {
                                ClassificacaoID = int.Parse(row["ClassificacaoID"].ToString()),
                                Codigo = row["Codigo"].ToString() != "" ? Convert.ToSingle(row["Codigo"]) : null,
                                Descricao = row["Descricao"].ToString(),
                                TipoUtilizacao = row["TipoUtilizacao"].ToString() != "" ? (int)row["TipoUtilizacao"] : null
                            };
                            lista.Add(classe);
                        }
                        return lista;
                    }
                }
                return null;
            }
            else return null;
        }

        #endregion


    }
}
