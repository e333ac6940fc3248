/*
 * Reads NATOP records and natureza-of-operation options from the database, and builds the
 * audit-log text for NATOP changes. Every query method follows the same order on the shared _cn
 * command: set CommandText, add the parameters it names, then call ExecutaSelect with a fresh
 * ErrorComando and map each DataRow to a NATOP object using direct casts. Every query method
 * except SelectByCodigoExists returns null at once when _userBO is null, and no query runs in that
 * case. The log helpers do not touch the database, except getLogUpdate when NaturezaID changed.
 * They combine the strItem label with the given values into readable messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Data.SqlClient;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class  NATOP
    {
        /// <summary>
        /// Builds the option list for a selectize dropdown of NaturezaOperecao rows. The SQL is
        /// assembled piece by piece, and parameters are added to _cn.ComandoSQL only for the pieces
        /// that use them. Each option's Text is "Codigo - Descricao" and its ID is NaturezaID. Data
        /// carries the five boolean flags so the client can react to the chosen row. If the query
        /// fails or finds nothing, the result is a single placeholder option with an empty ID
        /// instead of an empty list.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectNaturezaOperacaoDataToSelectize(SelectizeAjaxPostModelBOInput selectize, bool NaturezaOnly212262)
        {
            if (_userBO == null) { return null; }

            List<SelectizeAjaxPostModelBOOutput> lstSelectize = new List<SelectizeAjaxPostModelBOOutput>();

            StringBuilder sb = new StringBuilder();
            // The WHERE 1 = 1 lets each optional filter below start with AND, whether or not an
            // earlier filter was added.
            sb.AppendLine($@"
				                    SELECT n.NaturezaID, n.Descricao, n.Codigo, n.ForaEstado, n.Devolucao, n.Entrada, n.Importacao, n.Exportacao
				                    FROM NaturezaOperecao n WITH (NOLOCK) 
				                    WHERE 1 = 1 ");
            // When the flag is set, the first SELECT is limited to the fixed set of NaturezaID
            // values listed. The UNION branch below does not carry this limit.
            if (NaturezaOnly212262)
            {
                sb.AppendLine("AND (n.NaturezaID IN (3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26))");
            }
            // The search text matches Descricao, Codigo or the combined "Codigo - Descricao" form.
            // For example, a row with Codigo "X1" and Descricao "Compra" is found by "Com", by
            // "X1", and by "X1 - Com". The COALESCE guards in the SQL never come into play from
            // this code, because the block is only added when the text is non-empty.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                sb.AppendLine(@"AND (
                                            (COALESCE(@Text, '') = '' OR n.Descricao LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR n.Codigo LIKE '%' + @Text + '%')
                                         OR (COALESCE(@Text, '') = '' OR n.Codigo + ' - ' + n.Descricao LIKE '%' + @Text + '%')
                                         )");
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", (selectize.inputText ?? ""));
            }
            //Busca a linha atual escolhida
            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                sb.AppendLine(@"
                UNION
				SELECT n.NaturezaID, n.Descricao, n.Codigo, n.ForaEstado, n.Devolucao, n.Entrada, n.Importacao, n.Exportacao
				FROM NaturezaOperecao n WITH (NOLOCK) 
				WHERE n.NaturezaID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", (selectize.inputValue ?? ""));
            }

            // The ORDER BY comes after any UNION, so it sorts the combined result.
            sb.AppendLine("ORDER BY n.Codigo, n.Descricao");
            _cn.ComandoSQL.CommandText = sb.ToString();

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);

            // The lookup flags are cast straight to bool, so these five columns must be non-null
            // for every returned row, or the cast throws.
            if (err.Success && dtb != null && dtb.Rows.Count > 0)
            {
                foreach (DataRow dr in dtb.Rows)
                {
                    SelectizeAjaxPostModelBOOutput modelBO = new SelectizeAjaxPostModelBOOutput();
                    modelBO.Text = dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString();
                    modelBO.ID = dr["NaturezaID"].ToString();
                    modelBO.Data = new
                    {
                        ForaEstado = (bool)dr["ForaEstado"],
                        Devolucao = (bool)dr["Devolucao"],
                        Entrada = (bool)dr["Entrada"],
                        Importacao = (bool)dr["Importacao"],
                        Exportacao = (bool)dr["Exportacao"]
                    };

                    lstSelectize.Add(modelBO);
                }

                return lstSelectize;
            }
            // This branch is reached only when the query failed or returned no rows. Because
            // lstSelectize was never filled in that case, the placeholder becomes its only entry.
            if (lstSelectize == null || lstSelectize.Count == 0)
            {
                SelectizeAjaxPostModelBOOutput modelBO = new SelectizeAjaxPostModelBOOutput();
                modelBO.Text = "Nenhuma NATOP cadastrada!";
                modelBO.ID = "";
                lstSelectize.Add(modelBO);
            }

            return lstSelectize;
        }



        /// <summary>
        /// Loads one NATOP by primary key. It returns null when there is no user context, when the
        /// query reports an error, or when no row matches. Only the first row is mapped. NATOPID is
        /// read through ToString and Int64.Parse instead of a cast, so any numeric column type that
        /// formats as an integer is accepted. The other non-string columns use direct casts, so
        /// they must hold non-null values of exactly those types.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.NATOP SelectByID(Int64 NATOPID)
		{
			if (_userBO == null) { return null; }

			string SQL = $@"
				SELECT NATOPID, GUID, EmpresaID, NaturezaID, Codigo, ICMS_CST, IPI_Sujeito, IPI_CST, IPI_CodEnquadramento, 
                PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
				FROM NATOP WITH (NOLOCK)  
                WHERE NATOPID = @NATOPID";
			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NATOPID", NATOPID));

			ErrorComando err = new ErrorComando();
			DataTable dtb = _cn.ExecutaSelect(ref err);

			if (err.Success && dtb != null && dtb.Rows.Count > 0)
			{
				SyriVia.Classes.AcessoDados.Cadastros.NATOP item = new Classes.AcessoDados.Cadastros.NATOP
				{
					NATOPID = Int64.Parse(dtb.Rows[0]["NATOPID"].ToString()),
					GUID = (Guid)dtb.Rows[0]["GUID"],
                    EmpresaID = (int)dtb.Rows[0]["EmpresaID"],
                    NaturezaID = (Int32)dtb.Rows[0]["NaturezaID"],
                    Codigo = dtb.Rows[0]["Codigo"].ToString(),
                    ICMS_CST = dtb.Rows[0]["ICMS_CST"].ToString(),
                    IPI_Sujeito = (bool)dtb.Rows[0]["IPI_Sujeito"],
                    IPI_CST = dtb.Rows[0]["IPI_CST"].ToString(),
                    IPI_CodEnquadramento = dtb.Rows[0]["IPI_CodEnquadramento"].ToString(),
                    PIS_CST = dtb.Rows[0]["PIS_CST"].ToString(),
                    COFINS_CST = dtb.Rows[0]["COFINS_CST"].ToString(),
                    IBSCBS_CST = dtb.Rows[0]["IBSCBS_CST"].ToString(),
                    IBSCBS_ClassTrib = dtb.Rows[0]["IBSCBS_ClassTrib"].ToString(),
                    IBSCBS_TribRegularPossui = (bool)dtb.Rows[0]["IBSCBS_TribRegularPossui"],
                    IBSCBS_CSTReg = dtb.Rows[0]["IBSCBS_CSTReg"].ToString(),
                    IBSCBS_ClassTribReg = dtb.Rows[0]["IBSCBS_ClassTribReg"].ToString(),
                    ICMS_Calc_INTerestadual = (bool)dtb.Rows[0]["ICMS_Calc_INTerestadual"],
                    ICMS_Calc_INTerestadualPossui = (bool)dtb.Rows[0]["ICMS_Calc_INTerestadualPossui"],
                    Codigo_Beneficio = dtb.Rows[0]["Codigo_Beneficio"].ToString(),
                    Ativo = (bool)dtb.Rows[0]["Ativo"],
                    CadastroID = (Int32)dtb.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dtb.Rows[0]["DataCadastro"]
				};

				return item;
			}

			return null;
		}
        /// <summary>
        /// Loads every NATOP of one EmpresaID. Unlike SelectListByXYZ, it returns an empty list,
        /// not null, when the query fails or finds no rows. Null is returned only when there is no
        /// user context.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> SelectListByEmpresaID(int EmpresaID)
        {
            if (_userBO == null) { return null; }

            string SQL = @"SELECT NATOPID, GUID, EmpresaID, NaturezaID, Codigo, ICMS_CST, IPI_Sujeito, IPI_CST, IPI_CodEnquadramento,
                PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
			    FROM NATOP WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);
            // The list is created before the result check, so callers get an empty list rather
            // than null on error or no rows.
            List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> lst = new List<SyriVia.Classes.AcessoDados.Cadastros.NATOP>();

            if (err.Success && dtb != null && dtb.Rows.Count > 0)
            {
                foreach (DataRow dr in dtb.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.NATOP item = new Classes.AcessoDados.Cadastros.NATOP();
                    item.NATOPID = Int64.Parse(dr["NATOPID"].ToString());
                    item.GUID = (Guid)dr["GUID"];
                    item.EmpresaID = (int)dr["EmpresaID"];
                    item.NaturezaID = (Int32)dr["NaturezaID"];
                    item.Codigo = dr["Codigo"].ToString();
                    item.ICMS_CST = dr["ICMS_CST"].ToString();
                    item.IPI_Sujeito = (bool)dr["IPI_Sujeito"];
                    item.IPI_CST = dr["IPI_CST"].ToString();
                    item.IPI_CodEnquadramento = dr["IPI_CodEnquadramento"].ToString();
                    item.PIS_CST = dr["PIS_CST"].ToString();
                    item.COFINS_CST = dr["COFINS_CST"].ToString();
                    item.IBSCBS_CST = dr["IBSCBS_CST"].ToString();
                    item.IBSCBS_ClassTrib = dr["IBSCBS_ClassTrib"].ToString();
                    item.IBSCBS_TribRegularPossui = (bool)dr["IBSCBS_TribRegularPossui"];
                    item.IBSCBS_CSTReg = dr["IBSCBS_CSTReg"].ToString();
                    item.IBSCBS_ClassTribReg = dr["IBSCBS_ClassTribReg"].ToString();
                    item.ICMS_Calc_INTerestadual = (bool)dr["ICMS_Calc_INTerestadual"];
                    item.ICMS_Calc_INTerestadualPossui = (bool)dr["ICMS_Calc_INTerestadualPossui"];
                    item.Codigo_Beneficio = dr["Codigo_Beneficio"].ToString();
                    item.Ativo = (bool)dr["Ativo"];
                    item.CadastroID = (Int32)dr["CadastroID"];
                    item.DataCadastro = (DateTime)dr["DataCadastro"];

                    lst.Add(item);
                }
            }

            return lst;
        }
        /// <summary>
        /// Loads one NATOP by GUID, together with the name of the user who created it and the CFOP
        /// code and description from NaturezaOperecao. Besides the columns the other loaders read,
        /// it also fills Cadastro, Cfop and CfopDescricao.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.NATOP SelectByGUID(Guid GUID)
        {
            if (_userBO == null) { return null; }

            // The INNER JOIN on Users means a NATOP whose CadastroID has no matching user returns
            // no row, so the method gives null. The LEFT JOIN keeps the record even without a
            // matching NaturezaOperecao row. In that case CFOP and Descricao come back as DBNull,
            // and ToString turns them into empty strings. The alias CFOP keeps no.Codigo apart
            // from the NATOP's own n.Codigo.
            string SQL = $@"
				SELECT n.NATOPID, n.GUID, n.EmpresaID, n.NaturezaID, no.Codigo as CFOP, no.Descricao, n.Codigo, n.ICMS_CST, n.IPI_Sujeito, n.IPI_CST, n.IPI_CodEnquadramento, 
                n.PIS_CST, n.COFINS_CST, n.IBSCBS_CST, n.IBSCBS_ClassTrib, n.IBSCBS_TribRegularPossui, n.IBSCBS_CSTReg, n.IBSCBS_ClassTribReg,
                n.ICMS_Calc_INTerestadual, n.ICMS_Calc_INTerestadualPossui, n.Codigo_Beneficio, n.Ativo, n.CadastroID, n.DataCadastro, uc.Nome as Cadastro
				FROM NATOP n WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = n.CadastroID
                LEFT JOIN NaturezaOperecao no WITH (NOLOCK) ON no.NaturezaID = n.NaturezaID
				WHERE n.GUID = @GUID";
			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

			ErrorComando err = new ErrorComando();
			DataTable dtb = _cn.ExecutaSelect(ref err);

			if (err.Success && dtb != null && dtb.Rows.Count > 0)
			{
				SyriVia.Classes.AcessoDados.Cadastros.NATOP item = new Classes.AcessoDados.Cadastros.NATOP
				{
					NATOPID = Int64.Parse(dtb.Rows[0]["NATOPID"].ToString()),
					GUID = (Guid)dtb.Rows[0]["GUID"],
                    EmpresaID = (int)dtb.Rows[0]["EmpresaID"],
                    NaturezaID = (Int32)dtb.Rows[0]["NaturezaID"],
                    Codigo = dtb.Rows[0]["Codigo"].ToString(),
                    ICMS_CST = dtb.Rows[0]["ICMS_CST"].ToString(),
                    IPI_Sujeito = (bool)dtb.Rows[0]["IPI_Sujeito"],
                    IPI_CST = dtb.Rows[0]["IPI_CST"].ToString(),
                    IPI_CodEnquadramento = dtb.Rows[0]["IPI_CodEnquadramento"].ToString(),
                    PIS_CST = dtb.Rows[0]["PIS_CST"].ToString(),
                    COFINS_CST = dtb.Rows[0]["COFINS_CST"].ToString(),
                    IBSCBS_CST = dtb.Rows[0]["IBSCBS_CST"].ToString(),
                    IBSCBS_ClassTrib = dtb.Rows[0]["IBSCBS_ClassTrib"].ToString(),
                    IBSCBS_TribRegularPossui = (bool)dtb.Rows[0]["IBSCBS_TribRegularPossui"],
                    IBSCBS_CSTReg = dtb.Rows[0]["IBSCBS_CSTReg"].ToString(),
                    IBSCBS_ClassTribReg = dtb.Rows[0]["IBSCBS_ClassTribReg"].ToString(),
                    ICMS_Calc_INTerestadual = (bool)dtb.Rows[0]["ICMS_Calc_INTerestadual"],
                    ICMS_Calc_INTerestadualPossui = (bool)dtb.Rows[0]["ICMS_Calc_INTerestadualPossui"],
                    Codigo_Beneficio = dtb.Rows[0]["Codigo_Beneficio"].ToString(),
                    Ativo = (bool)dtb.Rows[0]["Ativo"],
                    Cadastro = dtb.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (Int32)dtb.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dtb.Rows[0]["DataCadastro"],
                    Cfop = dtb.Rows[0]["CFOP"].ToString(),
                    CfopDescricao = dtb.Rows[0]["Descricao"].ToString()
                };

				return item;
			}

			return null;
		}
		/// <summary>
		/// Returns the NATOP rows whose XYZ column equals the given value, passed as an untyped
		/// SqlParameter. It returns null, not an empty list, when the query fails or matches
		/// nothing, so callers must check for null as well as for count.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> SelectListByXYZ(Object XYZ)
		{
			if (_userBO == null) { return null; }

			string SQL = $@"
				SELECT NATOPID, GUID, EmpresaID, NaturezaID, Codigo, ICMS_CST, IPI_Sujeito, IPI_CST, IPI_CodEnquadramento, 
                PIS_CST, COFINS_CST, IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID, DataCadastro
				FROM NATOP WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

			ErrorComando err = new ErrorComando();
			DataTable dtb = _cn.ExecutaSelect(ref err);

			if (err.Success && dtb != null && dtb.Rows.Count > 0)
			{
				List<SyriVia.Classes.AcessoDados.Cadastros.NATOP> lst = new List<SyriVia.Classes.AcessoDados.Cadastros.NATOP>();

				foreach (DataRow dr in dtb.Rows)
				{
					SyriVia.Classes.AcessoDados.Cadastros.NATOP item = new Classes.AcessoDados.Cadastros.NATOP
					{
						NATOPID = Int64.Parse(dr["NATOPID"].ToString()),
						GUID = (Guid)dr["GUID"],
                        EmpresaID = (int)dr["EmpresaID"],
                        NaturezaID = (Int32)dr["NaturezaID"],
                        Codigo = dr["Codigo"].ToString(),
                        ICMS_CST = dr["ICMS_CST"].ToString(),
                        IPI_Sujeito = (bool)dr["IPI_Sujeito"],
                        IPI_CST = dr["IPI_CST"].ToString(),
                        IPI_CodEnquadramento = dr["IPI_CodEnquadramento"].ToString(),
                        PIS_CST = dr["PIS_CST"].ToString(),
                        COFINS_CST = dr["COFINS_CST"].ToString(),
                        IBSCBS_CST = dr["IBSCBS_CST"].ToString(),
                        IBSCBS_ClassTrib = dr["IBSCBS_ClassTrib"].ToString(),
                        IBSCBS_TribRegularPossui = (bool)dr["IBSCBS_TribRegularPossui"],
                        IBSCBS_CSTReg = dr["IBSCBS_CSTReg"].ToString(),
                        IBSCBS_ClassTribReg = dr["IBSCBS_ClassTribReg"].ToString(),
                        ICMS_Calc_INTerestadual = (bool)dr["ICMS_Calc_INTerestadual"],
                        ICMS_Calc_INTerestadualPossui = (bool)dr["ICMS_Calc_INTerestadualPossui"],
                        Codigo_Beneficio = dr["Codigo_Beneficio"].ToString(),
                        Ativo = (bool)dr["Ativo"],
                        CadastroID = (Int32)dr["CadastroID"],
						DataCadastro = (DateTime)dr["DataCadastro"]
					};

					lst.Add(item);
				}

				return lst;
			}

			return null;
		}

        /// <summary>
        /// Reports whether a NATOP with the given Codigo already exists, returning true as soon as
        /// at least one row comes back. With a user context, the check is limited to that user's
        /// EmpresaID, and EmpresaID must then have a value, because .Value is read. Without a user,
        /// every company is checked. Passing the GUID of the record being edited excludes that
        /// record, so saving it with its own unchanged code is not counted as a duplicate.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            string emp = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;

            // The optional filters go into the interpolated SQL, and the matching parameters are
            // added below under the same conditions. The SQL text and the parameter list have to
            // stay in step.
            string SQL = $@"
                                    SELECT NATOPID 
                                    FROM NATOP WITH (NOLOCK) 
                                    WHERE Codigo = @Codigo
                                    {emp}
                                    {(GUID == null ? "" : " AND GUID <> @GUID")}
                                ";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));
            if (_userBO != null)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            }
            if (GUID != null)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID.Value));
            }

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);

            if (err.Success && dtb != null && dtb.Rows.Count > 0)
            {
                return true;
            }

            return false;
        }


        #region Método para LOG

        /// <summary>
        /// Builds the log message for a deleted item, labelled with strItem and the given name.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strLog = new StringBuilder();

            strLog.Append(strItem + " '" + Nome + "' excluída.");

            return strLog.ToString();
        }
        /// <summary>
        /// Builds the log message for an inserted item, in the same "strItem 'Nome' ..." format as
        /// the delete message.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder strLog = new StringBuilder();

            strLog.Append(strItem + " '" + Nome + "' inserido.");

            return strLog.ToString();
        }
        /// <summary>
        /// Compares OLD and NEW field by field and adds one line, ending in "\n", for each compared
        /// field that differs. It returns an empty string when nothing differs. CST fields are
        /// compared by their raw codes, but the message shows their _Descricao texts.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.NATOP OLD, SyriVia.Classes.AcessoDados.Cadastros.NATOP NEW)
        {
            StringBuilder text = new StringBuilder();

            // The old natureza description comes from OLD.NaturezaOperacao, but the new one is
            // read from the database through NaturezaOperecao.SelectByID. So this branch runs an
            // extra query, and it relies on that lookup returning a row for NEW.NaturezaID.
            if (OLD.NaturezaID != NEW.NaturezaID)
            {
                text.Append("Natureza da " + strItem.ToLower() + " alterado de '" + OLD.NaturezaOperacao + "' para '" + new NaturezaOperecao(_userBO).SelectByID(NEW.NaturezaID).Descricao + "'.\n");
            }
            if (OLD.Codigo != NEW.Codigo)
            {
                text.Append("Codigo da " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
            }
            if (OLD.ICMS_CST != NEW.ICMS_CST)
            {
                text.Append("CST de ICMS da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_CST_Descricao + "' para '" + NEW.ICMS_CST_Descricao + "'.\n");
            }
            if (OLD.IPI_Sujeito != NEW.IPI_Sujeito)
            {
                text.Append("Sujeito de IPI da " + strItem.ToLower() + " alterado de '" + OLD.IPI_Sujeito.ToString() + "' para '" + NEW.IPI_Sujeito.ToString() + "'.\n");
            }
            if (OLD.IPI_CST != NEW.IPI_CST)
            {
                text.Append("CST de IPI da " + strItem.ToLower() + " alterado de '" + OLD.IPI_CST_Descricao + "' para '" + NEW.IPI_CST_Descricao + "'.\n");
            }
            if (OLD.IPI_CodEnquadramento != NEW.IPI_CodEnquadramento)
            {
                text.Append("Código de Enquadramento de IPI da " + strItem.ToLower() + " alterado de '" + OLD.IPI_CodEnquadramento + "' para '" + NEW.IPI_CodEnquadramento + "'.\n");
            }
            if (OLD.PIS_CST != NEW.PIS_CST)
            {
                text.Append("CST de PIS da " + strItem.ToLower() + " alterado de '" + OLD.PIS_CST_Descricao + "' para '" + NEW.PIS_CST_Descricao + "'.\n");
            }
            if (OLD.COFINS_CST != NEW.COFINS_CST)
            {
                text.Append("CST de COFINS da " + strItem.ToLower() + " alterado de '" + OLD.COFINS_CST_Descricao + "' para '" + NEW.COFINS_CST_Descricao + "'.\n");
            }
            if (OLD.ICMS_Calc_INTerestadual != NEW.ICMS_Calc_INTerestadual)
            {
                text.Append("Cálculo de Interestadual da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Calc_INTerestadual.ToString() + "' para '" + NEW.ICMS_Calc_INTerestadual.ToString() + "'.\n");
            }
            if (OLD.ICMS_Calc_INTerestadualPossui != NEW.ICMS_Calc_INTerestadualPossui)
            {
                text.Append("Campo de Interestadual vísivel da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Calc_INTerestadualPossui.ToString() + "' para '" + NEW.ICMS_Calc_INTerestadualPossui.ToString() + "'.\n");
            }
            if (OLD.Codigo_Beneficio != NEW.Codigo_Beneficio)
            {
                text.Append("Codigo do Beneficio da " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Beneficio + "' para '" + NEW.Codigo_Beneficio + "'.\n");
            }
            // This line uses strItem unchanged and OLD.Codigo, so it reads like the text
            // getLogUpdateAtivo produces.
            if (OLD.Ativo != NEW.Ativo)
            {
                text.Append("Status da " + strItem + " '" + OLD.Codigo + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");
            }
            // The header naming the item is put at the front only when at least one change line
            // was written. So "no change" stays an empty string, which callers can test for.
            if (text.ToString() != "")
            {
                text.Insert(0, strItem + " '" + NEW.Codigo + "' alterado:\n");
            }
            return text.ToString();
        }
        /// <summary>
        /// Builds the message for a status-only change. Ativo true is written as ATIVO and false as
        /// INATIVO, in the same form getLogUpdate uses for its Ativo line.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder strLog = new StringBuilder();

            strLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return strLog.ToString();
        }
        #endregion
    }
}
