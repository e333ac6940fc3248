/*
 * Stores and reads the state-level IBS settings of a CategoriaCBSIBS record in table
 * CategoriaCBSIBSModelo55_UFs, using one shared Connection command for all statements. Each public
 * method first looks up the table's key column in INFORMATION_SCHEMA and splices its name into the
 * SQL it then builds. Insert and Update need the user passed to the constructor and stamp its
 * UserID as CadastroID on insert. The UF value is stored as given, with no lookup.
 * SelectByCategoriaCBSIBSID returns plain rows, while SelectDataToDatatable adds the creator's
 * name, applies the grid's sort request and writes counts back to the DataTables request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Insert, Update and SelectDataToDatatable return early when no user was given; Delete and
    /// SelectByCategoriaCBSIBSID do not need one.
    /// </summary>
    public class CategoriaCBSIBSModelo55_UFs
    {
        /// <summary>
        /// Shared by every method, and each method replaces its CommandText, so
        /// GetPrimaryKeyColumnName must run before the main statement's text is assigned.
        /// </summary>
        private readonly Connection _cn;
        private readonly UsuarioBO _userBO;

        public CategoriaCBSIBSModelo55_UFs(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// On success classe.ID is set to the generated key. A missing user returns LinhasAfetadas
        /// -1 and Success false without any database call.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            // Looked up before the INSERT text is placed on the shared command, since this helper
            // overwrites CommandText.
            string pk = GetPrimaryKeyColumnName();

            // The plain INSERT is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT with the table and
            // key column names, and the text it returns is what runs.
            string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                "CategoriaCBSIBSModelo55_UFs",
                pk,
                @"INSERT INTO CategoriaCBSIBSModelo55_UFs
                    (CategoriaCBSIBSID, UF, AliquotaIBSUF, ReducaoAliquotaIBSUF, DiferimentoIBSUF,
                     UsaReducaoIBSUF, UsaDiferimentoIBSUF, UsaDevTribIBSUF, ZerarAliquotaIBSUF,
                     CadastroID)
                  VALUES
                    (@CategoriaCBSIBSID, @UF, @AliquotaIBSUF, @ReducaoAliquotaIBSUF, @DiferimentoIBSUF,
                     @UsaReducaoIBSUF, @UsaDiferimentoIBSUF, @UsaDevTribIBSUF, @ZerarAliquotaIBSUF,
                     @CadastroID)"
            );

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSUF", classe.AliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSUF", classe.ReducaoAliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSUF", classe.DiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSUF", classe.UsaReducaoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSUF", classe.UsaDiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSUF", classe.UsaDevTribIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSUF", classe.ZerarAliquotaIBSUF));
            // CadastroID comes from the constructor's user, not from classe.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

            long generatedID = 0;
            // The generated key reaches classe.ID only when the command succeeds; otherwise
            // classe.ID is left as it was.
            ErrorComando ret = _cn.ExecutaComando(false, out generatedID);
            if (ret.Success)
            {
                classe.ID = generatedID;
            }

            return ret;
        }

        /// <summary>
        /// The row is matched by classe.ID against the detected key column. A missing user returns
        /// LinhasAfetadas -1 and Success false.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            string pk = GetPrimaryKeyColumnName();

            // CategoriaCBSIBSID, CadastroID and DataCadastro are not updated, so a row stays in
            // its category and keeps its audit fields.
            string sql = @"UPDATE CategoriaCBSIBSModelo55_UFs SET
                    UF = @UF,
                    AliquotaIBSUF = @AliquotaIBSUF,
                    ReducaoAliquotaIBSUF = @ReducaoAliquotaIBSUF,
                    DiferimentoIBSUF = @DiferimentoIBSUF,
                    UsaReducaoIBSUF = @UsaReducaoIBSUF,
                    UsaDiferimentoIBSUF = @UsaDiferimentoIBSUF,
                    UsaDevTribIBSUF = @UsaDevTribIBSUF,
                    ZerarAliquotaIBSUF = @ZerarAliquotaIBSUF
                WHERE " + pk + " = @ID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSUF", classe.AliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSUF", classe.ReducaoAliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSUF", classe.DiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSUF", classe.UsaReducaoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSUF", classe.UsaDiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSUF", classe.UsaDevTribIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSUF", classe.ZerarAliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Needs no user. ExecutaComando's result is returned unchanged.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string pk = GetPrimaryKeyColumnName();
            string sql = "DELETE FROM CategoriaCBSIBSModelo55_UFs WHERE " + pk + " = @ID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns an empty list, never null, when the query fails or there are no rows. Rows are
        /// sorted by the key column in ascending order.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs> SelectByCategoriaCBSIBSID(long categoriaCBSIBSID)
        {
            string pk = GetPrimaryKeyColumnName();

            string sql = @"
                SELECT c." + pk + @" AS ID, c.CategoriaCBSIBSID, c.UF, c.AliquotaIBSUF, c.ReducaoAliquotaIBSUF, c.DiferimentoIBSUF,
                       c.UsaReducaoIBSUF, c.UsaDiferimentoIBSUF, c.UsaDevTribIBSUF, c.ZerarAliquotaIBSUF,
                       c.CadastroID, c.DataCadastro
                  FROM CategoriaCBSIBSModelo55_UFs c WITH (NOLOCK)
                 WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID
                 ORDER BY c." + pk;

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);
            List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs> list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs>();

            if (ret.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    list.Add(MapUF(dr));
                }
            }

            return list;
        }

        /// <summary>
        /// Returns null with no user; otherwise it returns all of the category's rows, since no
        /// paging is applied, sorted as the grid asked. On a non-empty result it also updates
        /// recordsTotal and recordsFiltered in datatable.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs> SelectDataToDatatable(DataTableAjaxPostModelBO datatable, long categoriaCBSIBSID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs>();
            var sb = new StringBuilder();

            string pk = GetPrimaryKeyColumnName();
            // Used by both the count and the main query. The inner join to Users leaves out rows
            // whose CadastroID matches no user, in both.
            string fromJoin = @"FROM CategoriaCBSIBSModelo55_UFs c WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID";

            sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sb.AppendLine(fromJoin + "); ");

            // A recordsTotal of 0 uses the @QuantidadeTotal count computed above. Any other value
            // is inlined as a literal and reported back unchanged, for example 57 stays 57.
            // Resultados counts the rows this query returns.
            sb.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       c.{pk} AS ID, c.CategoriaCBSIBSID, c.UF, c.AliquotaIBSUF, c.ReducaoAliquotaIBSUF, c.DiferimentoIBSUF,
                       c.UsaReducaoIBSUF, c.UsaDiferimentoIBSUF, c.UsaDevTribIBSUF, c.ZerarAliquotaIBSUF,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
            ");
            sb.AppendLine(fromJoin);

            if (datatable.order != null && datatable.order.Count > 0)
            {
                var ordem = datatable.order[0];
                // Only the first sort entry is used, and its index picks the grid column whose
                // data name becomes the sort field.
                var coluna = datatable.columns[ordem.column];
                string campo = coluna.data;

                if (coluna.data == "ID" || coluna.data == "GUID")
                {
                    campo = "c." + pk;
                }

                // Only a bare, optionally dotted identifier is spliced into ORDER BY. 'c.UF'
                // passes, while null, empty or anything with spaces or punctuation falls back to
                // the key column.
                if (!System.Text.RegularExpressions.Regex.IsMatch(campo ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    campo = "c." + pk;
                }
                // Anything other than DESC, in any letter case, becomes ASC.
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
                    var classe = MapUF(dr);
                    classe.Cadastro = dr["Cadastro"].ToString();
                    list.Add(classe);
                }

                // Both counts repeat on every row, so the first row is read. With no rows, the
                // request keeps its earlier totals.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return list;
        }

        /// <summary>
        /// Reads the columns both selects return. Cadastro is left unset and is filled only by
        /// SelectDataToDatatable.
        /// </summary>
        private AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs MapUF(DataRow dr)
        {
            return new AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs
            {
                ID = dr["ID"].GetValue<long>(),
                CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(),
                UF = dr["UF"].ToString(),
                AliquotaIBSUF = dr["AliquotaIBSUF"].GetValue<decimal>(),
                ReducaoAliquotaIBSUF = dr["ReducaoAliquotaIBSUF"].GetValue<decimal>(),
                DiferimentoIBSUF = dr["DiferimentoIBSUF"].GetValue<decimal>(),
                UsaReducaoIBSUF = dr["UsaReducaoIBSUF"].GetValue<bool>(),
                UsaDiferimentoIBSUF = dr["UsaDiferimentoIBSUF"].GetValue<bool>(),
                UsaDevTribIBSUF = dr["UsaDevTribIBSUF"].GetValue<bool>(),
                ZerarAliquotaIBSUF = dr["ZerarAliquotaIBSUF"].GetValue<bool>(),
                CadastroID = dr["CadastroID"].GetValue<int>(),
                DataCadastro = dr["DataCadastro"].GetValue<DateTime>()
            };
        }

        /// <summary>
        /// Returns CategoriaCBSIBSUFID when the table has it, otherwise ID. If the query fails or
        /// finds neither column, it falls back to ID. The lookup runs again on every call.
        /// </summary>
        private string GetPrimaryKeyColumnName()
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                WHERE TABLE_NAME = 'CategoriaCBSIBSModelo55_UFs'
                  AND COLUMN_NAME IN ('CategoriaCBSIBSUFID', 'ID')
                ORDER BY CASE WHEN COLUMN_NAME = 'CategoriaCBSIBSUFID' THEN 0 ELSE 1 END";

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
