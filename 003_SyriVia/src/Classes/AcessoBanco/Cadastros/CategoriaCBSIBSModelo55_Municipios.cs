/*
 * Stores and reads the municipality-level IBS settings of a CategoriaCBSIBS record in table
 * CategoriaCBSIBSModelo55_Municipios, using one shared Connection command for every statement.
 * Insert and Update first turn the incoming MunicipioID into a real Municipios key, accepting
 * either that key or a municipality Codigo, and refuse the write if none is found. Each public
 * method first asks INFORMATION_SCHEMA which key column the table has, then splices that name into
 * its SQL. Both readers join Municipios to add the name and UF, and the grid reader also joins
 * Users and writes counts back into the DataTables request object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// The user is given in the constructor; without it Insert, Update and SelectDataToDatatable
    /// return early, while Delete and SelectByCategoriaCBSIBSID still run.
    /// </summary>
    public class CategoriaCBSIBSModelo55_Municipios
    {
        /// <summary>
        /// Every method reuses this one command and overwrites its CommandText, so helper lookups
        /// such as GetPrimaryKeyColumnName and ResolveMunicipioID must run before the main
        /// statement's text is assigned.
        /// </summary>
        private readonly Connection _cn;
        private readonly UsuarioBO _userBO;

        public CategoriaCBSIBSModelo55_Municipios(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// On success classe comes back with MunicipioID replaced by the resolved Municipios key
        /// and ID set to the generated key. A missing user or an unresolved municipality returns
        /// LinhasAfetadas -1 and Success false, and the insert is not run.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            // Example: 1234567 matches no MunicipioID but matches Codigo '1234567' on a row whose
            // MunicipioID is 42, so it becomes 42. Zero, negative or unmatched input becomes 0 and
            // stops here.
            int municipioID = ResolveMunicipioID(classe.MunicipioID);
            if (municipioID <= 0)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "MunicipioID invalido para insercao." };
            }
            classe.MunicipioID = municipioID;

            // Called before CommandText is set below, because this helper reuses the same command
            // and would replace the INSERT text.
            string pk = GetPrimaryKeyColumnName();

            // The plain INSERT is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with the
            // table and key column names, and the text it returns is what runs.
            string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                "CategoriaCBSIBSModelo55_Municipios",
                pk,
                @"INSERT INTO CategoriaCBSIBSModelo55_Municipios
                    (CategoriaCBSIBSID, MunicipioID,
                     AliquotaIBSMun, ReducaoAliquotaIBSMun, DiferimentoIBSMun,
                     UsaReducaoIBSMun, UsaDiferimentoIBSMun, UsaDevTribIBSMun, ZerarAliquotaIBSMun,
                     CadastroID)
                  VALUES
                    (@CategoriaCBSIBSID, @MunicipioID,
                     @AliquotaIBSMun, @ReducaoAliquotaIBSMun, @DiferimentoIBSMun,
                     @UsaReducaoIBSMun, @UsaDiferimentoIBSMun, @UsaDevTribIBSMun, @ZerarAliquotaIBSMun,
                     @CadastroID)"
            );

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", municipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSMun", classe.AliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSMun", classe.ReducaoAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSMun", classe.DiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSMun", classe.UsaReducaoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSMun", classe.UsaDiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSMun", classe.UsaDevTribIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSMun", classe.ZerarAliquotaIBSMun));
            // The audit column takes the constructor's user, not classe.CadastroID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

            long generatedID = 0;
            // The generated key is copied into classe.ID only when the command reports success; on
            // failure classe.ID keeps its earlier value.
            ErrorComando ret = _cn.ExecutaComando(false, out generatedID);
            if (ret.Success)
            {
                classe.ID = generatedID;
            }

            return ret;
        }

        /// <summary>
        /// Runs the same guards as Insert and writes the resolved MunicipioID back into classe. The
        /// row is matched by classe.ID against whichever key column GetPrimaryKeyColumnName
        /// reports.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            int municipioID = ResolveMunicipioID(classe.MunicipioID);
            if (municipioID <= 0)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "MunicipioID invalido para alteracao." };
            }
            classe.MunicipioID = municipioID;

            string pk = GetPrimaryKeyColumnName();

            // CategoriaCBSIBSID, CadastroID and DataCadastro are not in the SET list, so an update
            // cannot move a row to another category or change its audit fields.
            string sql = @"UPDATE CategoriaCBSIBSModelo55_Municipios SET
                    MunicipioID = @MunicipioID,
                    AliquotaIBSMun = @AliquotaIBSMun,
                    ReducaoAliquotaIBSMun = @ReducaoAliquotaIBSMun,
                    DiferimentoIBSMun = @DiferimentoIBSMun,
                    UsaReducaoIBSMun = @UsaReducaoIBSMun,
                    UsaDiferimentoIBSMun = @UsaDiferimentoIBSMun,
                    UsaDevTribIBSMun = @UsaDevTribIBSMun,
                    ZerarAliquotaIBSMun = @ZerarAliquotaIBSMun
                WHERE " + pk + " = @ID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", municipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSMun", classe.AliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSMun", classe.ReducaoAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSMun", classe.DiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSMun", classe.UsaReducaoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSMun", classe.UsaDiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSMun", classe.UsaDevTribIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSMun", classe.ZerarAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Needs no user. The id is compared with the detected key column, and ExecutaComando's
        /// result is returned unchanged.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string pk = GetPrimaryKeyColumnName();
            string sql = "DELETE FROM CategoriaCBSIBSModelo55_Municipios WHERE " + pk + " = @ID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns an empty list, never null, when the query fails or the category has no rows.
        /// Rows are sorted by the key column in ascending order.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios> SelectByCategoriaCBSIBSID(long categoriaCBSIBSID)
        {
            string pk = GetPrimaryKeyColumnName();

            // The inner join leaves out any row whose MunicipioID has no match in Municipios.
            string sql = @"
                SELECT c." + pk + @" AS ID, c.CategoriaCBSIBSID, c.MunicipioID, m.Nome AS Municipio, m.UFSigla AS UF,
                       c.AliquotaIBSMun, c.ReducaoAliquotaIBSMun, c.DiferimentoIBSMun,
                       c.UsaReducaoIBSMun, c.UsaDiferimentoIBSMun, c.UsaDevTribIBSMun, c.ZerarAliquotaIBSMun,
                       c.CadastroID, c.DataCadastro
                  FROM CategoriaCBSIBSModelo55_Municipios c WITH (NOLOCK)
                  INNER JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = c.MunicipioID
                 WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID
                 ORDER BY c." + pk;

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios> list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios>();

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(MapMunicipio(dr));
                }
            }

            return list;
        }

        /// <summary>
        /// Fills a DataTables grid. It returns null when there is no user; otherwise it returns the
        /// category's rows, possibly none, sorted by the requested column. No paging is applied, so
        /// every matching row comes back. On a non-empty result it writes recordsTotal and
        /// recordsFiltered back into datatable.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios> SelectDataToDatatable(DataTableAjaxPostModelBO datatable, long categoriaCBSIBSID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios>();
            var sb = new StringBuilder();

            string pk = GetPrimaryKeyColumnName();
            // Used by both the count and the main query so that both see the same rows. The inner
            // join to Users also leaves out rows whose CadastroID has no user.
            string fromJoin = @"FROM CategoriaCBSIBSModelo55_Municipios c WITH (NOLOCK)
                    INNER JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = c.MunicipioID
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID";

            sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sb.AppendLine(fromJoin + "); ");

            // A recordsTotal of 0 selects the @QuantidadeTotal count computed above. Any other
            // value is inlined as a literal, so a request carrying 57 reports 57 whatever the
            // current count is. Resultados counts the rows this query returns.
            sb.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       c.{pk} AS ID, c.CategoriaCBSIBSID, c.MunicipioID, m.Nome AS Municipio, m.UFSigla AS UF,
                       c.AliquotaIBSMun, c.ReducaoAliquotaIBSMun, c.DiferimentoIBSMun,
                       c.UsaReducaoIBSMun, c.UsaDiferimentoIBSMun, c.UsaDevTribIBSMun, c.ZerarAliquotaIBSMun,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
            ");
            sb.AppendLine(fromJoin);

            if (datatable.order != null && datatable.order.Count > 0)
            {
                var ordem = datatable.order[0];
                // Only the first sort entry is used. ordem.column indexes datatable.columns, and
                // that column's data name becomes the ORDER BY expression.
                var coluna = datatable.columns[ordem.column];
                string campo = coluna.data;

                if (coluna.data == "ID" || coluna.data == "GUID")
                {
                    campo = "c." + pk;
                }

                // Only a bare identifier, optionally dotted, can reach ORDER BY. For example
                // 'm.Nome' passes, while null, empty or 'Nome DESC; x' fails and falls back to the
                // key column.
                if (!System.Text.RegularExpressions.Regex.IsMatch(campo ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    campo = "c." + pk;
                }
                // Any direction other than DESC, in any letter case, becomes ASC.
                string direcao = string.Equals(ordem.dir, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                sb.AppendLine($"ORDER BY {campo} {direcao}");
            }
            else
            {
                sb.AppendLine($"ORDER BY c.{pk} ASC");
            }

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@CategoriaCBSIBSID", categoriaCBSIBSID);

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var classe = MapMunicipio(dr);
                    classe.Cadastro = dr["Cadastro"].ToString();
                    list.Add(classe);
                }

                // Both counts are the same on every row, so the first row is read. When no row
                // comes back, the request keeps its earlier totals.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return list;
        }

        /// <summary>
        /// Municipio and UF are read only when the result has those columns; otherwise they are set
        /// to null. Cadastro is not set here, and SelectDataToDatatable fills it separately.
        /// </summary>
        private AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios MapMunicipio(DataRow dr)
        {
            return new AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios
            {
                ID = dr["ID"].GetValue<long>(),
                CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(),
                MunicipioID = dr["MunicipioID"].GetValue<int>(),
                Municipio = dr.Table.Columns.Contains("Municipio") ? dr["Municipio"].ToString() : null,
                UF = dr.Table.Columns.Contains("UF") ? dr["UF"].ToString() : null,
                AliquotaIBSMun = dr["AliquotaIBSMun"].GetValue<decimal>(),
                ReducaoAliquotaIBSMun = dr["ReducaoAliquotaIBSMun"].GetValue<decimal>(),
                DiferimentoIBSMun = dr["DiferimentoIBSMun"].GetValue<decimal>(),
                UsaReducaoIBSMun = dr["UsaReducaoIBSMun"].GetValue<bool>(),
                UsaDiferimentoIBSMun = dr["UsaDiferimentoIBSMun"].GetValue<bool>(),
                UsaDevTribIBSMun = dr["UsaDevTribIBSMun"].GetValue<bool>(),
                ZerarAliquotaIBSMun = dr["ZerarAliquotaIBSMun"].GetValue<bool>(),
                CadastroID = dr["CadastroID"].GetValue<int>(),
                DataCadastro = dr["DataCadastro"].GetValue<DateTime>()
            };
        }

        /// <summary>
        /// Returns 0 for input of zero or below, for no match, or when the query fails.
        /// </summary>
        private int ResolveMunicipioID(int rawMunicipioID)
        {
            if (rawMunicipioID <= 0)
            {
                return 0;
            }

            string rawCodigo = rawMunicipioID.ToString();

            // If one row matches by MunicipioID and another by Codigo, the CASE ordering puts the
            // MunicipioID match first, so a direct key wins over a code.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 MunicipioID
                  FROM Municipios WITH (NOLOCK)
                 WHERE MunicipioID = @MunicipioID
                    OR Codigo = @Codigo
                 ORDER BY CASE WHEN MunicipioID = @MunicipioID THEN 0 ELSE 1 END";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", rawMunicipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", rawCodigo));

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (!ret.Success || dt == null || dt.Rows.Count == 0)
            {
                return 0;
            }

            return dt.Rows[0]["MunicipioID"].GetValue<int>();
        }

        /// <summary>
        /// Returns CategoriaCBSIBSMunicipioID if the table has that column, otherwise ID. If
        /// neither is found or the query fails, it falls back to ID. The schema query runs again on
        /// every call.
        /// </summary>
        private string GetPrimaryKeyColumnName()
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                WHERE TABLE_NAME = 'CategoriaCBSIBSModelo55_Municipios'
                  AND COLUMN_NAME IN ('CategoriaCBSIBSMunicipioID', 'ID')
                ORDER BY CASE WHEN COLUMN_NAME = 'CategoriaCBSIBSMunicipioID' THEN 0 ELSE 1 END";

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                string col = dt.Rows[0]["COLUMN_NAME"]?.ToString();
                if (!string.IsNullOrWhiteSpace(col))
                {
                    return col;
                }
            }

            return "ID";
        }
    }
}
