/*
 * Reads classification records from the ClassificacaoModelo62 table, either as text/ID pairs for a
 * selectize-style autocomplete or as populated data objects. Each public query returns null when
 * no user object was supplied. Otherwise it builds SQL on the shared Connection command, runs it
 * through ExecutaSelect and maps the resulting DataTable rows. The optional Telecom column is
 * probed once per instance, and a constant false column is substituted when it is absent, so the
 * same SELECT works with or without that column. Because the probe reuses the shared command, the
 * Telecom fragment is built before any parameters are added or CommandText is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class ClassificacaoModelo62
    {
        #region - atributos
        /// <summary>
        /// Single command object reused by every query in this instance, including the Telecom
        /// column probe.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// When null, every public query returns null without touching the database.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Backing field for _ClassificacaoID; none of the queries here read it.
        /// </summary>
        private int _classificacaoID;
        /// <summary>
        /// Caches the probe result: null means not yet probed, and true or false is kept for the
        /// life of the instance.
        /// </summary>
        private bool? _hasTelecomColumn;

        #endregion

        #region - props

        public int _ClassificacaoID
        {
            get { return _classificacaoID; }
            set { _classificacaoID = value; }
        }


        #endregion

        #region - construct

        /// <summary>
        /// The user object is optional, but without it every public query method returns null.
        /// </summary>
        public ClassificacaoModelo62(UsuarioBO userBO = null)
        {
            _cn = new Connection();

            _userBO = userBO;
        }

        #endregion


        #region - private
         
        /// <summary>
        /// COL_LENGTH yields NULL for a missing column, so HasColumn is 0 or 1. A failed or empty
        /// probe is cached as false, and later calls then always emit the constant column.
        /// </summary>
        private bool HasTelecomColumn()
        {
            if (_hasTelecomColumn.HasValue)
            {
                return _hasTelecomColumn.Value;
            }

            _cn.ComandoSQL.CommandText = @"
				SELECT CASE WHEN COL_LENGTH('ClassificacaoModelo62', 'Telecom') IS NOT NULL
					THEN 1 ELSE 0 END AS HasColumn";

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            _hasTelecomColumn = errorComando.Success && dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["HasColumn"]) == 1;
            return _hasTelecomColumn.Value;
        }

        /// <summary>
        /// Returns the Telecom select-list fragment. For example, alias "c" gives
        /// "ISNULL(c.Telecom, 0) AS Telecom". Without the column it gives a constant 0 bit, so
        /// readers see false either way. Every caller here passes no alias.
        /// </summary>
        private string GetTelecomSelectSql(string alias = "")
        {
            if (!HasTelecomColumn())
            {
                return "CAST(0 AS BIT) AS Telecom";
            }

            if (!string.IsNullOrWhiteSpace(alias))
            {
                return "ISNULL(" + alias + ".Telecom, 0) AS Telecom";
            }

            return "ISNULL(Telecom, 0) AS Telecom";
        }
        #endregion


        #region - desenv

        /// <summary>
        /// Each entry has Text "Codigo - Descricao" and ID set to ClassificacaoID. inputText
        /// filters the list, and inputValue adds the currently selected record.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
            {
                return null;
            }

            List<SelectizeAjaxPostModelBOOutput> lstRetorno = new List<SelectizeAjaxPostModelBOOutput>();

            StringBuilder stbComands = new StringBuilder();

            // GetTelecomSelectSql runs here during interpolation, before any parameter is added.
            // WHERE 1 = 1 lets the optional filter start with AND.
            stbComands = stbComands.AppendLine($@"
				                    SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao, {GetTelecomSelectSql()}
				                    FROM ClassificacaoModelo62 WITH (NOLOCK) 
				                    WHERE 1 = 1 ");

            if (!string.IsNullOrEmpty(selectize.inputText))
            {

                // Three LIKE branches match the description, the code, or the displayed "Codigo -
                // Descricao" text. For example, typing "10 - Ser" matches only through the
                // concatenated branch.
                stbComands.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo + ' - ' + Descricao LIKE '%' + @Text + '%')
                                         )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            // The UNION keeps the selected record in the results even when the text filter
            // excludes it. UNION also removes the duplicate when the record matches both parts.
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {

                stbComands.AppendLine(@"
                UNION
				SELECT ClassificacaoID, Codigo, Descricao, TipoUtilizacao, " + GetTelecomSelectSql() + @"
				FROM ClassificacaoModelo62 WITH (NOLOCK) 
				WHERE ClassificacaoID = @Value");

                // @Value is passed as a string and compared with ClassificacaoID, so SQL Server
                // converts it. A non-numeric value makes the query fail, which ends in the
                // placeholder entry below.
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // This ORDER BY applies to the whole UNION result, not only to the second SELECT.
            stbComands.AppendLine(@"ORDER BY ClassificacaoID");

            _cn.ComandoSQL.CommandText = stbComands.ToString();

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput iemRetorno = new SelectizeAjaxPostModelBOOutput();
                    iemRetorno.Text = dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString();
                    iemRetorno.ID = dr["ClassificacaoID"].ToString();
                    lstRetorno.Add(iemRetorno);
                }
                return lstRetorno;
            }

            // Reached on a query error or zero rows, when the list is still empty. Callers then
            // get one entry with an empty ID and a message as its text, not an empty list.
            if (lstRetorno == null || lstRetorno.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput iemRetorno = new SelectizeAjaxPostModelBOOutput();
                iemRetorno.Text = "Nenhuma classificação cadastrada!";
                iemRetorno.ID = "";
                lstRetorno.Add(iemRetorno);
            }

            return lstRetorno;
        }


        /// <summary>
        /// Same flow as SelectDataToSelectize, but keyed by Codigo. ID holds the code, and
        /// inputValue is matched against Codigo instead of ClassificacaoID.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectizeCodigo(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
            {
                return null;
            }

            List<SelectizeAjaxPostModelBOOutput> lstRetorno = new List<SelectizeAjaxPostModelBOOutput>();

            StringBuilder stbComands = new StringBuilder();

            stbComands.AppendLine($@"
				SELECT Codigo, Descricao
				FROM ClassificacaoModelo62 WITH (NOLOCK)
				WHERE 1 = 1");

            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                stbComands.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo + ' - ' + Descricao LIKE '%' + @Text + '%')
                                         )");

                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                stbComands.AppendLine(@"
                UNION
				SELECT Codigo, Descricao
				FROM ClassificacaoModelo62 WITH (NOLOCK)
				WHERE Codigo = @Value");

                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            stbComands.AppendLine(@"ORDER BY Codigo, Descricao");

            _cn.ComandoSQL.CommandText = stbComands.ToString();

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    SelectizeAjaxPostModelBOOutput iemRetorno = new SelectizeAjaxPostModelBOOutput();
                    iemRetorno.Text = dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString();
                    iemRetorno.ID = dr["Codigo"].ToString();
                    lstRetorno.Add(iemRetorno);
                }
                return lstRetorno;
            }

            if (lstRetorno == null || lstRetorno.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput iemRetorno = new SelectizeAjaxPostModelBOOutput();
                iemRetorno.Text = "Nenhuma classificação cadastrada!";
                iemRetorno.ID = "";
                lstRetorno.Add(iemRetorno);
            }

            return lstRetorno;
        }


        /// <summary>
        /// Returns the first matching row as a data object, or null on error, no row or missing
        /// user. The direct Guid and bool casts require those columns to hold non-null values.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62 SelectByID(int ClassificacaoID)
        {
            if (_userBO == null)
            {
                return null;
            }

            // ISNULL turns a NULL TipoUtilizacao into 6, so the object returned here always has a
            // value. In SelectListByAll, NULL stays null.
            string sql = $@"
				SELECT ClassificacaoID, GUID, GrupoCodigo, Grupo, Codigo, Descricao, ValorDeduzido, PrePago, FatCentral, COFAT, ISNULL([TipoUtilizacao],6) as 'TipoUtilizacao', {GetTelecomSelectSql()}
			    FROM ClassificacaoModelo62 WITH (NOLOCK)  WHERE ClassificacaoID = @ClassificacaoID";
            _cn.ComandoSQL.CommandText = sql;

            // Added after the SQL string is built, so the Telecom probe that may run during
            // interpolation executes before this parameter exists.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoID", ClassificacaoID));

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62 objRetorno = new SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62()
                {
                    ClassificacaoID = int.Parse(dt.Rows[0]["ClassificacaoID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    GrupoCodigo = dt.Rows[0]["GrupoCodigo"].ToString(),
                    Grupo = dt.Rows[0]["Grupo"].ToString(),
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    ValorDeduzido = (bool)dt.Rows[0]["ValorDeduzido"],
                    PrePago = (bool)dt.Rows[0]["PrePago"],
                    FatCentral = (bool)dt.Rows[0]["FatCentral"],
                    COFAT = (bool)dt.Rows[0]["COFAT"],
                    TipoUtilizacao = dt.Rows[0]["TipoUtilizacao"].ToString() == "" ? null : (int?)dt.Rows[0]["TipoUtilizacao"],
                    Telecom = dt.Rows[0]["Telecom"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["Telecom"])
                };
                return objRetorno;
            }
            return null;
        }

        /// <summary>
        /// Loads every row without a filter, but maps only ID, Codigo, Descricao, TipoUtilizacao
        /// and Telecom. The other selected columns keep their defaults on the returned objects.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62> SelectListByAll()
        {
            if (_userBO == null)
            {
                return null;
            }

            string sql = $@"
				SELECT ClassificacaoID, GUID, GrupoCodigo, Grupo, Codigo, Descricao, ValorDeduzido, PrePago, FatCentral, COFAT, TipoUtilizacao, {GetTelecomSelectSql()}
			    FROM ClassificacaoModelo62 WITH (NOLOCK) 
				";

            _cn.ComandoSQL.CommandText = sql;

            ErrorComando errorComando = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62> lstRetorno = new List<SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62>();
                foreach (DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62 objRetorno = new SyriVia.Classes.AcessoDados.Cadastros.ClassificacaoModelo62();

                    objRetorno.ClassificacaoID = int.Parse(dr["ClassificacaoID"].ToString());
                    objRetorno.Codigo = dr["Codigo"].ToString();
                    objRetorno.Descricao = dr["Descricao"].ToString();
                    objRetorno.TipoUtilizacao = dr["TipoUtilizacao"].ToString() == "" ? null : (int?)dr["TipoUtilizacao"];
                    objRetorno.Telecom = dr["Telecom"] != DBNull.Value && Convert.ToBoolean(dr["Telecom"]);

                    lstRetorno.Add(objRetorno);
                }
                return lstRetorno;
            }
            // A failed query and an empty table both return null rather than an empty list.
            return null;
        }
        #endregion
    }

    
}
