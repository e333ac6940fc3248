/*
 * Reads service records from the ServicosModelo62 table and builds the Portuguese log text for
 * changes to them. Each query sets CommandText and adds its parameters on the shared
 * _cn.ComandoSQL, then calls ExecutaSelect with an ErrorComando passed by ref. The caller checks
 * Error.Success before mapping rows into Classes.AcessoDados.Cadastros.ServicosModelo62 objects.
 * HasTipoCadastroColumn and HasTransparenciaFiscalColumns decide whether real columns or constant
 * placeholders are selected, so the result always carries the same column aliases. The log helpers
 * join strItem with field values; getLogUpdate compares an old and a new object field by field.
 */
using Newtonsoft.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
        #region SELECT

        /// <summary>
        /// Returns null when there is no user context, when the query fails, or when no row
        /// matches; otherwise it maps only the first row. Because Users is an INNER JOIN, a service
        /// whose CadastroID has no matching user row is not found at all.
        /// </summary>
        public Classes.AcessoDados.Cadastros.ServicosModelo62 SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            // When the approximate-tax columns are absent, zero rates and a NULL source are
            // selected under the same aliases. The mapping below therefore reads these values the
            // same way in either case, giving 0m and null.
            bool hasTransparenciaFiscal = HasTransparenciaFiscalColumns();

            string selectTransparenciaFiscal = hasTransparenciaFiscal
                ? "s.AliquotaAproximadaFederal, s.AliquotaAproximadaEstadual, s.AliquotaAproximadaMunicipal, s.FonteTributosAproximados,"
                : "CAST(0 AS DECIMAL(18,4)) AS AliquotaAproximadaFederal, CAST(0 AS DECIMAL(18,4)) AS AliquotaAproximadaEstadual, CAST(0 AS DECIMAL(18,4)) AS AliquotaAproximadaMunicipal, CAST(NULL AS NVARCHAR(255)) AS FonteTributosAproximados,";
            // The placeholder value 1 matches the fallback of 1 that the mapping uses for a NULL
            // TipoCadastro, so a missing column and a NULL value give the same result.
            bool hasTipoCadastro = HasTipoCadastroColumn();
            string selectTipoCadastro = hasTipoCadastro
                ? "s.TipoCadastro,"
                : "CAST(1 AS INT) AS TipoCadastro,";

            // Each inserted fragment ends with a comma because another column follows it; dropping
            // that comma produces invalid SQL. Only the fixed fragments chosen above are
            // concatenated, and the GUID itself travels as a parameter.
            string Select = @"
                SELECT s.ServicoID, s.GUID, s.EmpresaID, s.Codigo, s.Descricao, s.Unidade, s.ValorSugerido, s.TipoAssinante, s.TipoUtilizacao, " + selectTipoCadastro + @" s.ServicoTelecom,
                s.ClassificacaoID, s.CNPJCobrTerc, s.CategoriaICMSModelo62ID, s.CategoriaCBSIBSID, s.AliquotaPISPASEP, s.AliquotaCOFINS,
                s.PermiteRetencaoFederal, s.AliquotaPISRetTrib, s.AliquotaCOFINSRetTrib, s.AliquotaCSLLRetTrib, s.AliquotaIRRFRetTrib,
                s.TipoBanda, s.QtdeBanda, s.TipoProduto, s.MeioAcesso, s.TipoAtendimento, s.TipoTecnologia,
                s.Ativo, s.CadastroID, s.DataCadastro,
                " + selectTransparenciaFiscal + @"
                uc.Nome AS 'Cadastro', cl.Descricao AS 'Classificacao', cat.Descricao AS 'CategoriaICMS'
                FROM ServicosModelo62 s WITH (NOLOCK)  
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
                LEFT JOIN ClassificacaoModelo62 cl  WITH (NOLOCK) ON cl.ClassificacaoID = s.ClassificacaoID
                LEFT JOIN CategoriaICMSModelo62 cat WITH (NOLOCK) ON cat.CategoriaICMSModelo62ID = s.CategoriaICMSModelo62ID
                WHERE s.GUID = @GUID";
            _cn.ComandoSQL.CommandText = Select;
            // The parameter name must match @GUID in the WHERE clause.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando Error = new ErrorComando();
            // Failure is reported through Error.Success rather than by an exception, so the check
            // below covers both a failed query and an empty result.
            DataTable dt = _cn.ExecutaSelect(ref Error);

            if (Error.Success && dt != null && dt.Rows.Count > 0)
            {
                // Direct casts such as (int), (decimal), (long) and (bool) require the exact CLR
                // type and throw on DBNull, so they are used only for columns the query always
                // fills. Columns that may be NULL go through a DBNull check with a fallback: a
                // NULL TipoBanda becomes 0, and a NULL CategoriaCBSIBSID stays null. ServicoID is
                // parsed from its string form, so it maps whether the column is int or bigint.
                var obj = new Classes.AcessoDados.Cadastros.ServicosModelo62
                {
                    ServicoID = long.Parse(dt.Rows[0]["ServicoID"].ToString()),
                    GUID = GetGuidValue(dt.Rows[0]["GUID"]),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    Codigo = dt.Rows[0]["Codigo"].ToString(),
                    Descricao = dt.Rows[0]["Descricao"].ToString(),
                    Unidade = int.Parse(dt.Rows[0]["Unidade"].ToString()),
                    ValorSugerido = (decimal)dt.Rows[0]["ValorSugerido"],
                    TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
                    TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
                    TipoCadastro = dt.Rows[0].Table.Columns.Contains("TipoCadastro") && dt.Rows[0]["TipoCadastro"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["TipoCadastro"]) : 1,
                    ServicoTelecom = dt.Rows[0].Table.Columns.Contains("ServicoTelecom") && dt.Rows[0]["ServicoTelecom"] != DBNull.Value ? Convert.ToBoolean(dt.Rows[0]["ServicoTelecom"]) : false,
                    ClassificacaoID = (int)dt.Rows[0]["ClassificacaoID"],
                    CNPJCobrTerc = dt.Rows[0]["CNPJCobrTerc"] == DBNull.Value ? null : dt.Rows[0]["CNPJCobrTerc"].ToString(),
                    CategoriaICMSModelo62ID = (long)dt.Rows[0]["CategoriaICMSModelo62ID"],
                    CategoriaCBSIBSID = dt.Rows[0]["CategoriaCBSIBSID"] == DBNull.Value ? null : Convert.ToInt64(dt.Rows[0]["CategoriaCBSIBSID"]),
                    AliquotaPISPASEP = (decimal)dt.Rows[0]["AliquotaPISPASEP"],
                    AliquotaCOFINS = (decimal)dt.Rows[0]["AliquotaCOFINS"],
                    PermiteRetencaoFederal = dt.Rows[0].Table.Columns.Contains("PermiteRetencaoFederal") && dt.Rows[0]["PermiteRetencaoFederal"] != DBNull.Value ? Convert.ToBoolean(dt.Rows[0]["PermiteRetencaoFederal"]) : false,
                    AliquotaPISRetTrib = dt.Rows[0].Table.Columns.Contains("AliquotaPISRetTrib") && dt.Rows[0]["AliquotaPISRetTrib"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaPISRetTrib"]) : 0m,
                    AliquotaCOFINSRetTrib = dt.Rows[0].Table.Columns.Contains("AliquotaCOFINSRetTrib") && dt.Rows[0]["AliquotaCOFINSRetTrib"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaCOFINSRetTrib"]) : 0m,
                    AliquotaCSLLRetTrib = dt.Rows[0].Table.Columns.Contains("AliquotaCSLLRetTrib") && dt.Rows[0]["AliquotaCSLLRetTrib"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaCSLLRetTrib"]) : 0m,
                    AliquotaIRRFRetTrib = dt.Rows[0].Table.Columns.Contains("AliquotaIRRFRetTrib") && dt.Rows[0]["AliquotaIRRFRetTrib"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaIRRFRetTrib"]) : 0m,
                    TipoBanda = dt.Rows[0].Table.Columns.Contains("TipoBanda") && dt.Rows[0]["TipoBanda"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["TipoBanda"]) : 0,
                    QtdeBanda = dt.Rows[0].Table.Columns.Contains("QtdeBanda") && dt.Rows[0]["QtdeBanda"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["QtdeBanda"]) : 0,
                    TipoProduto = dt.Rows[0].Table.Columns.Contains("TipoProduto") && dt.Rows[0]["TipoProduto"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["TipoProduto"]) : 0,
                    MeioAcesso = dt.Rows[0].Table.Columns.Contains("MeioAcesso") && dt.Rows[0]["MeioAcesso"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["MeioAcesso"]) : 0,
                    TipoAtendimento = dt.Rows[0].Table.Columns.Contains("TipoAtendimento") && dt.Rows[0]["TipoAtendimento"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["TipoAtendimento"]) : 0,
                    TipoTecnologia = dt.Rows[0].Table.Columns.Contains("TipoTecnologia") && dt.Rows[0]["TipoTecnologia"] != DBNull.Value ? Convert.ToInt32(dt.Rows[0]["TipoTecnologia"]) : 0,
                    Ativo = (bool)dt.Rows[0]["Ativo"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    ClassificaoStr = dt.Rows[0]["Classificacao"].ToString(),
                    CategoriaICMSStr = dt.Rows[0]["CategoriaICMS"].ToString(),
                    AliquotaAproximadaFederal = dt.Rows[0].Table.Columns.Contains("AliquotaAproximadaFederal") && dt.Rows[0]["AliquotaAproximadaFederal"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaAproximadaFederal"]) : 0m,
                    AliquotaAproximadaEstadual = dt.Rows[0].Table.Columns.Contains("AliquotaAproximadaEstadual") && dt.Rows[0]["AliquotaAproximadaEstadual"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaAproximadaEstadual"]) : 0m,
                    AliquotaAproximadaMunicipal = dt.Rows[0].Table.Columns.Contains("AliquotaAproximadaMunicipal") && dt.Rows[0]["AliquotaAproximadaMunicipal"] != DBNull.Value ? Convert.ToDecimal(dt.Rows[0]["AliquotaAproximadaMunicipal"]) : 0m,
                    FonteTributosAproximados = dt.Rows[0].Table.Columns.Contains("FonteTributosAproximados") && dt.Rows[0]["FonteTributosAproximados"] != DBNull.Value ? dt.Rows[0]["FonteTributosAproximados"].ToString() : null
                };

                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns null only when there is no user context. On a failed query or no rows it returns
        /// an empty list. Only the base columns are read: there is no join, so Cadastro,
        /// ClassificaoStr, CategoriaICMSStr, CategoriaCBSIBSID, the retention rates, the band
        /// fields and the approximate-tax fields are not set here.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.ServicosModelo62> SelectListByEmpresaID(int EmpresaID)
        {
            if (_userBO == null)
                return null;

            // The fallback constant 1 keeps the TipoCadastro alias in the result when the column
            // is missing, so the mapping at 142 reads 1.
            string selectTipoCadastro = HasTipoCadastroColumn()
                ? "TipoCadastro,"
                : "CAST(1 AS INT) AS TipoCadastro,";

            string Select = @"SELECT ServicoID, GUID, EmpresaID, Codigo, Descricao, Unidade, ValorSugerido, TipoAssinante, TipoUtilizacao, " + selectTipoCadastro + @" ServicoTelecom,
				ClassificacaoID, CNPJCobrTerc, CategoriaICMSModelo62ID, AliquotaPISPASEP, AliquotaCOFINS, Ativo, CadastroID, DataCadastro
			    FROM ServicosModelo62 WITH (NOLOCK) 
				WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.CommandText = Select;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando Error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Error);

            // The list is created before the success check, so callers get an empty list instead
            // of null when nothing matches.
            List<Classes.AcessoDados.Cadastros.ServicosModelo62> List = new List<Classes.AcessoDados.Cadastros.ServicosModelo62>();

            if (Error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    var obj = new Classes.AcessoDados.Cadastros.ServicosModelo62();
                    obj.ServicoID = long.Parse(r["ServicoID"].ToString());
                    obj.GUID = GetGuidValue(r["GUID"]);
                    obj.EmpresaID = (int)r["EmpresaID"];
                    obj.Codigo = r["Codigo"].ToString();
                    obj.Descricao = r["Descricao"].ToString();
                    obj.Unidade = int.Parse(r["Unidade"].ToString());
                    obj.ValorSugerido = (decimal)r["ValorSugerido"];
                    obj.TipoAssinante = (int)r["TipoAssinante"];
                    obj.TipoUtilizacao = (int)r["TipoUtilizacao"];
                    // The row mapping matches SelectByGUID's for the columns read here, including
                    // the defaults of 1 for TipoCadastro and false for ServicoTelecom when the
                    // value is NULL.
                    obj.TipoCadastro = r.Table.Columns.Contains("TipoCadastro") && r["TipoCadastro"] != DBNull.Value ? Convert.ToInt32(r["TipoCadastro"]) : 1;
                    obj.ServicoTelecom = r.Table.Columns.Contains("ServicoTelecom") && r["ServicoTelecom"] != DBNull.Value ? Convert.ToBoolean(r["ServicoTelecom"]) : false;
                    obj.ClassificacaoID = (int)r["ClassificacaoID"];
                    obj.CNPJCobrTerc = r["CNPJCobrTerc"] == DBNull.Value ? null : r["CNPJCobrTerc"].ToString();
                    obj.CategoriaICMSModelo62ID = (long)r["CategoriaICMSModelo62ID"];
                    obj.AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"];
                    obj.AliquotaCOFINS = (decimal)r["AliquotaCOFINS"];
                    obj.Ativo = (bool)r["Ativo"];
                    obj.CadastroID = (int)r["CadastroID"];
                    obj.DataCadastro = (DateTime)r["DataCadastro"];

                    List.Add(obj);
                }
            }

            return List;
        }

        /// <summary>
        /// Filters on the column named XYZ. Unlike SelectListByEmpresaID, it returns null rather
        /// than an empty list on failure or when no rows match. SqlParameter infers the SQL type
        /// from the runtime type of the object passed in.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.ServicosModelo62> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            // Same TipoCadastro placeholder as the other selects, keeping the mapped default at 1.
            string selectTipoCadastro = HasTipoCadastroColumn()
                ? "TipoCadastro,"
                : "CAST(1 AS INT) AS TipoCadastro,";

            string Select = string.Format(@"
				SELECT ServicoID, GUID, EmpresaID, Codigo, Descricao, Unidade, ValorSugerido, TipoAssinante, TipoUtilizacao, " + selectTipoCadastro + @" ServicoTelecom,
				ClassificacaoID, CNPJCobrTerc, CategoriaICMSModelo62ID, AliquotaPISPASEP, AliquotaCOFINS, Ativo, CadastroID, DataCadastro
			    FROM ServicosModelo62 WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
            _cn.ComandoSQL.CommandText = Select;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando Error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref Error);

            if (Error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<Classes.AcessoDados.Cadastros.ServicosModelo62> List = new List<Classes.AcessoDados.Cadastros.ServicosModelo62>();

                foreach (DataRow r in dt.Rows)
                {
                    // Maps the same column set as SelectListByEmpresaID. Keep the two mappings in
                    // step when columns change.
                    var obj = new Classes.AcessoDados.Cadastros.ServicosModelo62();
                    obj.ServicoID = long.Parse(r["ServicoID"].ToString());
                    obj.GUID = GetGuidValue(r["GUID"]);
                    obj.EmpresaID = (int)r["EmpresaID"];
                    obj.Codigo = r["Codigo"].ToString();
                    obj.Descricao = r["Descricao"].ToString();
                    obj.Unidade = int.Parse(r["Unidade"].ToString());
                    obj.ValorSugerido = (decimal)r["ValorSugerido"];
                    obj.TipoAssinante = (int)r["TipoAssinante"];
                    obj.TipoUtilizacao = (int)r["TipoUtilizacao"];
                    obj.TipoCadastro = r.Table.Columns.Contains("TipoCadastro") && r["TipoCadastro"] != DBNull.Value ? Convert.ToInt32(r["TipoCadastro"]) : 1;
                    obj.ServicoTelecom = r.Table.Columns.Contains("ServicoTelecom") && r["ServicoTelecom"] != DBNull.Value ? Convert.ToBoolean(r["ServicoTelecom"]) : false;
                    obj.ClassificacaoID = (int)r["ClassificacaoID"];
                    obj.CNPJCobrTerc = r["CNPJCobrTerc"] == DBNull.Value ? null : r["CNPJCobrTerc"].ToString();
                    obj.CategoriaICMSModelo62ID = (long)r["CategoriaICMSModelo62ID"];
                    obj.AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"];
                    obj.AliquotaCOFINS = (decimal)r["AliquotaCOFINS"];
                    obj.Ativo = (bool)r["Ativo"];
                    obj.CadastroID = (int)r["CadastroID"];
                    obj.DataCadastro = (DateTime)r["DataCadastro"];

                    List.Add(obj);
                }

                return List;
            }
            else
                return null;
        }

        /// <summary>
        /// Checks whether another record already uses Codigo. It does not return early without a
        /// user: with no user or no EmpresaID the check spans every company. Passing GUID excludes
        /// that record. For example, when editing record G whose code "A1" exists only on G, the
        /// clause GUID &lt;&gt; G removes it and the result is false.
        /// </summary>
        public bool SelectByCodigoExists(string Codigo, Guid? GUID = null)
        {
            // The company restriction applies only when a user with an EmpresaID is present.
            bool RestriveEmpresa = _userBO != null && _userBO.EmpresaID.HasValue;

            StringBuilder Select = new StringBuilder();

            Select.AppendLine(@"SELECT TOP 1 Codigo");
            Select.AppendLine(@"FROM ServicosModelo62 WITH (NOLOCK)");
            Select.AppendLine(@"WHERE Codigo = @Codigo");


            // The condition here and the one at 237 must stay identical. Otherwise the SQL text
            // and the parameter collection disagree, and the command fails on an undeclared
            // @EmpresaID.
            if (RestriveEmpresa)
                Select.AppendLine(@"AND EmpresaID = @EmpresaID");

            // Used when updating, so the record being edited does not count as a duplicate of
            // itself. The matching parameter is added at 240 under the same condition.
            if (GUID != null)
                Select.AppendLine(@"AND GUID <> @GUID");

            _cn.ComandoSQL.CommandText = Select.ToString();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", Codigo));


            if (RestriveEmpresa)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            if (GUID != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID.Value));

            ErrorComando Error = new ErrorComando();

            // A failed query returns false, the same as "code not in use".
            DataTable dt = _cn.ExecutaSelect(ref Error);

            // Verifica se encontrou resultados
            if (Error.Success && dt != null && dt.Rows.Count > 0)
                return true;
            else
                return false;
        }
        #endregion

        #region GERAR LOG


        #region LOG

        /// <summary>
        /// Builds one sentence from strItem and the given name. For example, Nome "Internet" gives
        /// strItem + " 'Internet' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " '" + Nome + "' excluído.");

            return Log.ToString();
        }

        /// <summary>
        /// Same shape as getLogDelete but with the word "inserido".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append(strItem + " '" + Nome + "' inserido.");

            return Log.ToString();
        }

        /// <summary>
        /// Adds one line, ending in \n, for each compared field that differs. Only the fields
        /// tested below are compared, so changes to TipoCadastro, ServicoTelecom, the retention
        /// rates, the band fields or the approximate rates leave no entry. When nothing differs it
        /// returns an empty string without a header.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Cadastros.ServicosModelo62 OLD, Classes.AcessoDados.Cadastros.ServicosModelo62 NEW)
        {
            StringBuilder Log = new StringBuilder();

            if (OLD.Codigo != NEW.Codigo)
                Log.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");

            if (OLD.Descricao != NEW.Descricao)
                Log.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");

            // The integer values are compared, but the text descriptions from UnidadeStr are
            // written to the log.
            if (OLD.Unidade != NEW.Unidade)
                Log.Append("Unidade do " + strItem.ToLower() + " alterado de '" + OLD.UnidadeStr + "' para '" + NEW.UnidadeStr + "'.\n");

            // decimal.ToString uses the current culture. For example, 1.65 is written as "1,65"
            // under a Portuguese culture.
            if (OLD.ValorSugerido != NEW.ValorSugerido)
                Log.Append("Valor Sugerido do " + strItem.ToLower() + " alterado de '" + OLD.ValorSugerido.ToString() + "' para '" + NEW.ValorSugerido.ToString() + "'.\n");

            if (OLD.TipoAssinante != NEW.TipoAssinante)
                Log.Append("Tipo Assinante do " + strItem.ToLower() + " alterado de '" + OLD.TipoAssinanteStr + "' para '" + NEW.TipoAssinanteStr + "'.\n");

            if (OLD.TipoUtilizacao != NEW.TipoUtilizacao)
                Log.Append("Tipo Utilizacao do " + strItem.ToLower() + " alterado de '" + OLD.TipoUtilizacaoStr + "' para '" + NEW.TipoUtilizacaoStr + "'.\n");

            if (OLD.CNPJCobrTerc != NEW.CNPJCobrTerc)
                Log.Append("CNPJ de cobrança de terceiros alterado de '" + OLD.CNPJCobrTerc + "' para '" + NEW.CNPJCobrTerc + "'.\n");

            // The old description comes from OLD.ClassificaoStr, which SelectByGUID fills from its
            // join. The new one is read from the database by ClassificacaoID through
            // ClassificacaoModelo62.SelectByID rather than taken from NEW.
            if (OLD.ClassificacaoID != NEW.ClassificacaoID)
                Log.Append("Classificacao do " + strItem.ToLower() + " alterado de '" + OLD.ClassificaoStr + "' para '" + new ClassificacaoModelo62(_userBO).SelectByID(NEW.ClassificacaoID).Descricao + "'.\n");

            // Unlike the classification line, both sides come from the objects' CategoriaICMSStr
            // values, so NEW must have that text set for the new side to appear.
            if (OLD.CategoriaICMSModelo62ID != NEW.CategoriaICMSModelo62ID)
                Log.Append("Categoria ICMS do " + strItem.ToLower() + " alterado de '" + OLD.CategoriaICMSStr + "' para '" + NEW.CategoriaICMSStr + "'.\n");

            if (OLD.AliquotaPISPASEP != NEW.AliquotaPISPASEP)
                Log.Append("AliquotaPISPASEP do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaPISPASEP.ToString() + "' para '" + NEW.AliquotaPISPASEP.ToString() + "'.\n");

            if (OLD.AliquotaCOFINS != NEW.AliquotaCOFINS)
                Log.Append("AliquotaCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCOFINS.ToString() + "' para '" + NEW.AliquotaCOFINS.ToString() + "'.\n");

            // This line names the record by OLD.Descricao and keeps strItem's original case,
            // unlike the lowercased lines above.
            if (OLD.Ativo != NEW.Ativo)
                Log.Append("Status do " + strItem + " '" + OLD.Descricao + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n");

            // The header goes in only after all lines are built, so it appears only when at least
            // one field changed. For example, with Codigo changed from "A" to "B" the result is
            // strItem + " 'Desc' alterado:\n" followed by the Codigo line.
            if (Log.ToString() != "")
                Log.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");

            return Log.ToString();
        }

        /// <summary>
        /// Produces the same sentence as the Ativo line in getLogUpdate, but without the trailing
        /// newline.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder Log = new StringBuilder();
            Log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return Log.ToString();
        }
        #endregion
        #endregion
    }

}
