/*
 * Runs lookup queries on the NaturezaOperecao table: a filtered list of code-and-description pairs
 * for a Selectize dropdown, and the full row for one NaturezaID. Each instance owns one
 * Connection, and its command object gets the SQL text and parameters before ExecutaSelect runs
 * it. Errors come back through an ErrorComando passed by reference. Both queries need a user
 * object passed to the constructor and return null without one.
 */
using System;
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Data.Common;
using SyriVia.BusinessObject;
using System.Security.Policy;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class NaturezaOperecao
    {
        private Connection _cn;

        SyriVia.BusinessObject.UsuarioBO _userBO;

        int _naturezaID;

        public int _NaturezaID
        {
            get { return _naturezaID; }
            set { _naturezaID = value; }
        }

        /// <summary>
        /// userBO may be left out, but then SelectDataToSelectize and SelectByID both return null
        /// at once.
        /// </summary>
        public NaturezaOperecao(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            this._cn = new Connection();
            this._userBO = userBO;
        }

        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null) { return null; }

            List<SelectizeAjaxPostModelBOOutput> lstSelectizeAjaxPostModelBOOutput = new List<SelectizeAjaxPostModelBOOutput>();

            System.Text.StringBuilder cSQL = new System.Text.StringBuilder();
            // WHERE 1 = 1 lets the optional text filter below be appended as a plain AND clause
            // whether or not it is present.
            cSQL = cSQL.AppendLine(string.Format(@"
				                    SELECT NaturezaID, Codigo, Descricao, ForaEstado, Devolucao, Entrada, Importacao, Exportacao, ISSQN
				                    FROM NaturezaOperecao WITH (NOLOCK) 
				                    WHERE 1 = 1 "));

            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                // Matches rows whose description, code, or "Codigo - Descricao" combination
                // contains the typed text; for input "102", a row with Codigo "5102" matches
                // through the code test.
                cSQL.AppendLine($@"AND (
                                            (COALESCE(@Text, '') = '' OR Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR Codigo + ' - ' + Descricao LIKE '%' + @Text + '%')
                                         )");
                this._cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");

            }
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // Adds the row with the already selected ID through a UNION, so the current choice
                // stays in the list even when it fails the text filter; UNION also drops the
                // duplicate if the first query already returned that row.
                cSQL.AppendLine($@"
                UNION
				SELECT NaturezaID, Codigo, Descricao, ForaEstado, Devolucao, Entrada, Importacao, Exportacao, ISSQN
				FROM NaturezaOperecao WITH (NOLOCK) 
				WHERE NaturezaID = @Value");
                this._cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // Appended last, so it orders the combined result of both SELECTs.
            cSQL.AppendLine("ORDER BY NaturezaID");

            this._cn.ComandoSQL.CommandText = cSQL.ToString();
            ErrorComando erroComando = new ErrorComando();
            DataTable dtRetornoData = _cn.ExecutaSelect(ref erroComando);
            if (erroComando.Success && dtRetornoData != null && dtRetornoData.Rows.Count > 0)
            {
                foreach (DataRow item in dtRetornoData.Rows)
                {
                    SelectizeAjaxPostModelBOOutput selectizeItem = new SelectizeAjaxPostModelBOOutput();
                    // The displayed text uses the same "Codigo - Descricao" form that the text
                    // filter searches.
                    selectizeItem.Text = item["Codigo"].ToString() + " - " + item["Descricao"].ToString();
                    selectizeItem.ID = item["NaturezaID"].ToString();

                    lstSelectizeAjaxPostModelBOOutput.Add(selectizeItem);
                }

                return lstSelectizeAjaxPostModelBOOutput;
            }

            // Reached only when the query failed or returned no rows, so the list is empty here
            // and receives a single placeholder entry with an empty ID.
            if (lstSelectizeAjaxPostModelBOOutput == null || lstSelectizeAjaxPostModelBOOutput.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput selectizeItemSemNaturezaOperacao = new SelectizeAjaxPostModelBOOutput();
                selectizeItemSemNaturezaOperacao.Text = "Nenhuma natureza de operação cadastrada!";
                selectizeItemSemNaturezaOperacao.ID = "";
                lstSelectizeAjaxPostModelBOOutput.Add(selectizeItemSemNaturezaOperacao);
            }

            return lstSelectizeAjaxPostModelBOOutput;
        }

        public SyriVia.Classes.AcessoDados.Cadastros.NaturezaOperecao SelectByID(int NaturezaID)
        {
            if (_userBO == null) { return null; }

            // Descricao comes back already prefixed with the code and a space, so Codigo "5102"
            // with Descricao "Venda" is returned as Descricao "5102 Venda".
            string cSQL = String.Format($@"
				SELECT NaturezaID, Codigo, Codigo +' ' + Descricao as 'Descricao', ForaEstado, Devolucao, Entrada, Importacao, Exportacao, ISSQN
			    FROM NaturezaOperecao WITH (NOLOCK)  
				WHERE NaturezaID = @NaturezaID");

            this._cn.ComandoSQL.CommandText = cSQL;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", NaturezaID));

            ErrorComando erroComando = new ErrorComando();
            DataTable dtRetornoData = _cn.ExecutaSelect(ref erroComando);

            if (erroComando.Success && dtRetornoData != null && dtRetornoData.Rows.Count > 0)
            {
                // Only the first row is read; each flag column is cast straight to bool, so a NULL
                // in any of them raises InvalidCastException.
                return new SyriVia.Classes.AcessoDados.Cadastros.NaturezaOperecao()
                {
                    NaturezaID = int.Parse(dtRetornoData.Rows[0]["NaturezaID"].ToString()),
                    Codigo = dtRetornoData.Rows[0]["Codigo"].ToString(),
                    Descricao = dtRetornoData.Rows[0]["Descricao"].ToString(),
                    ForaEstado = (bool)dtRetornoData.Rows[0]["ForaEstado"],
                    Devolucao = (bool)dtRetornoData.Rows[0]["Devolucao"],
                    Entrada = (bool)dtRetornoData.Rows[0]["Entrada"],
                    Importacao = (bool)dtRetornoData.Rows[0]["Importacao"],
                    Exportacao = (bool)dtRetornoData.Rows[0]["Exportacao"],
                    ISSQN = (bool)dtRetornoData.Rows[0]["ISSQN"]
                };
            }

            // Returned for a failed query or when no row has that NaturezaID.
            return null;
        }
    }
}
