/*
 * Reads and writes per-state rows of the CategoriaCBSIBSModelo62_UFs table, each tied to a parent
 * CategoriaCBSIBSID, and maps them to the aliased model type. Every public method first looks up
 * which key column the table has, then sets its own statement and parameters on the command of one
 * shared Connection and runs it. Insert, Update and the grid query need a UsuarioBO, while Delete
 * and SelectByCategoriaCBSIBSID do not. Both select methods build models through MapUF, and the
 * grid query also writes its record counts back into the request object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using CategoriaCBSIBSModelo62_UFsModel = SyriVia.Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62_UFs;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class CategoriaCBSIBSModelo62_UFs
    {
        /// <summary>
        /// One Connection per instance. The key-column lookup and the main statement run one after
        /// the other on its single ComandoSQL.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Optional. When null, Insert and Update return a failed ErrorComando and
        /// SelectDataToDatatable returns null, but Delete and SelectByCategoriaCBSIBSID still run.
        /// </summary>
        private readonly UsuarioBO _userBO;

        public CategoriaCBSIBSModelo62_UFs(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// classe is passed by ref so the new key from ExecutaComando can be written into
        /// classe.ID. That happens only when Success is true, so on failure the ID keeps its
        /// previous value.
        /// </summary>
        public ErrorComando Insert(ref CategoriaCBSIBSModelo62_UFsModel classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            // The lookup must run before the main CommandText is set, because it overwrites
            // CommandText on the same command.
            var columnName = GetPrimaryKeyColumnName();
            // The statement that runs is whatever Utils.Get_InsertSQL_DBCCCHECKIDENT builds from
            // the table name, the key column and this INSERT.
            var queryInsert = Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaCBSIBSModelo62_UFs", columnName, @"INSERT INTO CategoriaCBSIBSModelo62_UFs
                    (CategoriaCBSIBSID, UF, AliquotaIBSUF, ReducaoAliquotaIBSUF, DiferimentoIBSUF,
                     UsaReducaoIBSUF, UsaDiferimentoIBSUF, UsaDevTribIBSUF, ZerarAliquotaIBSUF,
                     CadastroID)
                  VALUES
                    (@CategoriaCBSIBSID, @UF, @AliquotaIBSUF, @ReducaoAliquotaIBSUF, @DiferimentoIBSUF,
                     @UsaReducaoIBSUF, @UsaDiferimentoIBSUF, @UsaDevTribIBSUF, @ZerarAliquotaIBSUF,
                     @CadastroID)");

            _cn.ComandoSQL.CommandText = queryInsert;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSUF", classe.AliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSUF", classe.ReducaoAliquotaIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSUF", classe.DiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSUF", classe.UsaReducaoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSUF", classe.UsaDiferimentoIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSUF", classe.UsaDevTribIBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSUF", classe.ZerarAliquotaIBSUF));
            // CadastroID comes from the current user, not from classe. If UserID has no value,
            // .Value throws InvalidOperationException before the command runs.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

            long id = 0;
            var errorInsert = _cn.ExecutaComando(false, out id);
            if (errorInsert.Success) classe.ID = id;
            return errorInsert;
        }

        /// <summary>
        /// Only the editable columns of the row whose key equals classe.ID are changed.
        /// CategoriaCBSIBSID and CadastroID keep their stored values, so this cannot move a row to
        /// another category.
        /// </summary>
        public ErrorComando Update(CategoriaCBSIBSModelo62_UFsModel classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            var columnName = GetPrimaryKeyColumnName();
            // The key column is put into the text rather than passed as a parameter because it
            // names a column. It comes only from the schema lookup or the literal "ID".
            var queryUpdate = $@"UPDATE CategoriaCBSIBSModelo62_UFs SET
                    UF = @UF,
                    AliquotaIBSUF = @AliquotaIBSUF,
                    ReducaoAliquotaIBSUF = @ReducaoAliquotaIBSUF,
                    DiferimentoIBSUF = @DiferimentoIBSUF,
                    UsaReducaoIBSUF = @UsaReducaoIBSUF,
                    UsaDiferimentoIBSUF = @UsaDiferimentoIBSUF,
                    UsaDevTribIBSUF = @UsaDevTribIBSUF,
                    ZerarAliquotaIBSUF = @ZerarAliquotaIBSUF
                WHERE {columnName} = @ID";

            _cn.ComandoSQL.CommandText = queryUpdate;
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

        public ErrorComando Delete(long id)
        {
            var columnName = GetPrimaryKeyColumnName();
            var queryDelete = $"DELETE FROM CategoriaCBSIBSModelo62_UFs WHERE {columnName} = @ID";
            _cn.ComandoSQL.CommandText = queryDelete;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns one parent's rows ordered by key. The list is empty, never null, when the query
        /// fails or matches nothing. There is no join to Users here, so Cadastro stays unset.
        /// </summary>
        public List<CategoriaCBSIBSModelo62_UFsModel> SelectByCategoriaCBSIBSID(long categoriaCBSIBSID)
        {
            var columnName = GetPrimaryKeyColumnName();
            var query = $@"
                SELECT c.{columnName} AS ID, c.CategoriaCBSIBSID, c.UF, c.AliquotaIBSUF, c.ReducaoAliquotaIBSUF, c.DiferimentoIBSUF,
                       c.UsaReducaoIBSUF, c.UsaDiferimentoIBSUF, c.UsaDevTribIBSUF, c.ZerarAliquotaIBSUF,
                       c.CadastroID, c.DataCadastro
                  FROM CategoriaCBSIBSModelo62_UFs c WITH (NOLOCK)
                 WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID
                 ORDER BY c.{columnName}";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            var listaRetorno = new List<CategoriaCBSIBSModelo62_UFsModel>();

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    listaRetorno.Add(MapUF(dr));
                }
            }

            return listaRetorno;
        }

        /// <summary>
        /// Only the first sort entry of the request is used.
        /// </summary>
        public List<CategoriaCBSIBSModelo62_UFsModel> SelectDataToDatatable(DataTableAjaxPostModelBO datatable, long categoriaCBSIBSID)
        {
            if (_userBO == null)
            {
                return null;
            }

            var dadosRetorno = new List<CategoriaCBSIBSModelo62_UFsModel>();
            var sqlSelect = new StringBuilder();
            var columnName = GetPrimaryKeyColumnName();
            // The INNER JOIN leaves out rows whose CadastroID has no match in Users, both from the
            // count and from the list.
            var sqlBase = $@"FROM CategoriaCBSIBSModelo62_UFs c WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID";

            // The batch first stores the filtered count in @QuantidadeTotal and then selects the
            // rows. Both parts share sqlBase, so they apply the same filter.
            sqlSelect.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sqlSelect.AppendLine(sqlBase + "); ");
            // A nonzero recordsTotal from the caller is written in as a literal, and the declared
            // count then goes unused. COUNT_BIG(1) OVER() repeats the number of returned rows on
            // every row: four matching rows give Resultados = 4 on each.
            sqlSelect.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       c.{columnName} AS ID, c.CategoriaCBSIBSID, c.UF, c.AliquotaIBSUF, c.ReducaoAliquotaIBSUF, c.DiferimentoIBSUF,
                       c.UsaReducaoIBSUF, c.UsaDiferimentoIBSUF, c.UsaDevTribIBSUF, c.ZerarAliquotaIBSUF,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
            ");
            sqlSelect.AppendLine(sqlBase);

            if (datatable.order != null && datatable.order.Count > 0)
            {
                var orderby = datatable.order[0];
                // orderby.column is an index into datatable.columns. The column's data name
                // becomes the sort expression.
                var column = datatable.columns[orderby.column];
                var orderColumn = column.data;
                var columnData = column.data;
                // Any direction other than "desc", in any letter case and including null, sorts
                // ascending.
                var orderDir = string.Equals(orderby.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                if (columnData == "ID" || columnData == "GUID")
                {
                    orderColumn = $"c.{columnName}";
                }
                else if (!Regex.IsMatch(orderColumn ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    orderColumn = $"c.{columnName}";
                }

                sqlSelect.AppendLine($"ORDER BY {orderColumn} {orderDir}");
            }
            else
            {
                sqlSelect.AppendLine($"ORDER BY c.{columnName} ASC");
            }

            _cn.ComandoSQL.CommandText = sqlSelect.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@CategoriaCBSIBSID", categoriaCBSIBSID);

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    var item = MapUF(dr);
                    item.Cadastro = dr["Cadastro"].ToString();
                    dadosRetorno.Add(item);
                }

                // The counts are read from the first row only, since every row carries the same
                // two values. When no rows come back, recordsTotal and recordsFiltered keep
                // whatever the caller sent.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
            }

            return dadosRetorno;
        }

        /// <summary>
        /// Each column goes through GetValue with a fallback: 0 for ids and rates, false for flags,
        /// and DateTime.MinValue for DataCadastro. UF uses ToString, so DBNull becomes an empty
        /// string. Cadastro is left for the caller to set.
        /// </summary>
        private CategoriaCBSIBSModelo62_UFsModel MapUF(DataRow dr)
        {
            return new CategoriaCBSIBSModelo62_UFsModel
            {
                ID = dr["ID"].GetValue<long>(0),
                CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(0),
                UF = dr["UF"].ToString(),
                AliquotaIBSUF = dr["AliquotaIBSUF"].GetValue<decimal>(0),
                ReducaoAliquotaIBSUF = dr["ReducaoAliquotaIBSUF"].GetValue<decimal>(0),
                DiferimentoIBSUF = dr["DiferimentoIBSUF"].GetValue<decimal>(0),
                UsaReducaoIBSUF = dr["UsaReducaoIBSUF"].GetValue<bool>(false),
                UsaDiferimentoIBSUF = dr["UsaDiferimentoIBSUF"].GetValue<bool>(false),
                UsaDevTribIBSUF = dr["UsaDevTribIBSUF"].GetValue<bool>(false),
                ZerarAliquotaIBSUF = dr["ZerarAliquotaIBSUF"].GetValue<bool>(false),
                CadastroID = dr["CadastroID"].GetValue<int>(0),
                DataCadastro = dr["DataCadastro"].GetValue<DateTime>(DateTime.MinValue)
            };
        }

        /// <summary>
        /// The ORDER BY CASE prefers CategoriaCBSIBSUFID when both candidate columns exist. A
        /// failed query, no matching column or a blank name all give "ID". This lookup adds one
        /// extra query to every public call.
        /// </summary>
        private string GetPrimaryKeyColumnName()
        {
            const string sql = @"
                SELECT TOP 1 COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                WHERE TABLE_NAME = 'CategoriaCBSIBSModelo62_UFs'
                  AND COLUMN_NAME IN ('CategoriaCBSIBSUFID', 'ID')
                ORDER BY CASE WHEN COLUMN_NAME = 'CategoriaCBSIBSUFID' THEN 0 ELSE 1 END";

            _cn.ComandoSQL.CommandText = sql;
            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                var columnName = dt.Rows[0]["COLUMN_NAME"]?.ToString();
                if (!string.IsNullOrWhiteSpace(columnName))
                {
                    return columnName;
                }
            }

            return "ID";
        }
    }
}
