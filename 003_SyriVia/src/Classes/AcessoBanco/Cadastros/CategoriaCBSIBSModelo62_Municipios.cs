/*
 * Stores and reads municipality-level IBS settings tied to a CBS/IBS category, using parameterized
 * SQL on one shared Connection command. Each public method asks the database which key column the
 * table uses (GetPrimaryKeyColumnName) and writes that name into its SQL. Insert and Update also
 * turn the caller's municipality value into a Municipios key with ResolveMunicipioID before
 * building their statement. Those helper queries set CommandText on the same command object, so
 * each public method assigns its own statement text only after they have run. Rows read back
 * become data objects through MapMunicipio, and the paged reader also writes the counts back onto
 * the table model it receives.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class CategoriaCBSIBSModelo62_Municipios
    {
        /// <summary>
        /// Column names a client-supplied sort may use, matched case-insensitively, so "uf" passes
        /// as "UF". Any other name falls back to the key column. Some entries are select-list
        /// aliases (Municipio, UF, Cadastro) rather than table columns.
        /// </summary>
        private static readonly HashSet<string> OrderableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CategoriaCBSIBSID", "MunicipioID", "MunicipioCodigo", "Municipio", "UF",
            "AliquotaIBSMun", "ReducaoAliquotaIBSMun", "DiferimentoIBSMun",
            "UsaReducaoIBSMun", "UsaDiferimentoIBSMun", "UsaDevTribIBSMun", "ZerarAliquotaIBSMun",
            "CadastroID", "DataCadastro", "Cadastro"
        };

        /// <summary>
        /// One connection and command object shared by every query in the instance, helper lookups
        /// included.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Current user. Insert, Update and SelectDataToDatatable refuse to run when it is null.
        /// Delete and SelectByCategoriaCBSIBSID do not check it.
        /// </summary>
        private readonly BusinessObject.UsuarioBO _userBO;

        /// <summary>
        /// The user is optional, so an instance built without one can still delete and list by
        /// category.
        /// </summary>
        public CategoriaCBSIBSModelo62_Municipios(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Taken by ref because on success the caller's object gets its new ID, and MunicipioID is
        /// overwritten with the resolved key.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            // The incoming value may be either a Municipios key or a municipality code. Zero means
            // it was not positive or matched no row, and the insert stops with LinhasAfetadas -1.
            var resolvedMunicipioID = ResolveMunicipioID(classe.MunicipioID);
            if (resolvedMunicipioID <= 0)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "MunicipioID invalido para insercao." };
            }
            // Written back before the insert runs, so the caller sees the resolved key even if the
            // insert later fails.
            classe.MunicipioID = resolvedMunicipioID;

            // Looked up before the statement is built because the helper reuses the shared
            // command, and the key name is passed to the utility together with the table name.
            var pkColumn = GetPrimaryKeyColumnName();
            var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
                "CategoriaCBSIBSModelo62_Municipios",
                pkColumn,
                @"INSERT INTO CategoriaCBSIBSModelo62_Municipios
                    (CategoriaCBSIBSID, MunicipioID,
                     AliquotaIBSMun, ReducaoAliquotaIBSMun, DiferimentoIBSMun,
                     UsaReducaoIBSMun, UsaDiferimentoIBSMun, UsaDevTribIBSMun, ZerarAliquotaIBSMun,
                     CadastroID)
                  VALUES
                    (@CategoriaCBSIBSID, @MunicipioID,
                     @AliquotaIBSMun, @ReducaoAliquotaIBSMun, @DiferimentoIBSMun,
                     @UsaReducaoIBSMun, @UsaDiferimentoIBSMun, @UsaDevTribIBSMun, @ZerarAliquotaIBSMun,
                     @CadastroID)");

            // Set only now, since ResolveMunicipioID and GetPrimaryKeyColumnName have each
            // replaced CommandText on this same command.
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", resolvedMunicipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSMun", classe.AliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSMun", classe.ReducaoAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSMun", classe.DiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSMun", classe.UsaReducaoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSMun", classe.UsaDiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSMun", classe.UsaDevTribIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSMun", classe.ZerarAliquotaIBSMun));
            // The creator is always the current user's ID, never a value from the data object.
            // DataCadastro is not sent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

            long newId = 0;
            // newId is copied into the object only when the command reports success; on failure
            // classe.ID keeps its previous value.
            var retorno = _cn.ExecutaComando(false, out newId);

            if (retorno.Success)
            {
                classe.ID = newId;
            }

            return retorno;
        }

        /// <summary>
        /// Same user and municipality checks as Insert. CategoriaCBSIBSID and CadastroID are not in
        /// the SET list, so a row cannot move to another category or change its creator here.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios classe)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };
            }

            var resolvedMunicipioID = ResolveMunicipioID(classe.MunicipioID);
            if (resolvedMunicipioID <= 0)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "MunicipioID invalido para alteracao." };
            }
            classe.MunicipioID = resolvedMunicipioID;

            var pkColumn = GetPrimaryKeyColumnName();
            // The key name comes from GetPrimaryKeyColumnName, which returns only one of two fixed
            // names, so it is written directly while all values go through parameters.
            var sql = $@"UPDATE CategoriaCBSIBSModelo62_Municipios SET
                    MunicipioID = @MunicipioID,
                    AliquotaIBSMun = @AliquotaIBSMun,
                    ReducaoAliquotaIBSMun = @ReducaoAliquotaIBSMun,
                    DiferimentoIBSMun = @DiferimentoIBSMun,
                    UsaReducaoIBSMun = @UsaReducaoIBSMun,
                    UsaDiferimentoIBSMun = @UsaDiferimentoIBSMun,
                    UsaDevTribIBSMun = @UsaDevTribIBSMun,
                    ZerarAliquotaIBSMun = @ZerarAliquotaIBSMun
                WHERE {pkColumn} = @ID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", resolvedMunicipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIBSMun", classe.AliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaIBSMun", classe.ReducaoAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoIBSMun", classe.DiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoIBSMun", classe.UsaReducaoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoIBSMun", classe.UsaDiferimentoIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribIBSMun", classe.UsaDevTribIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaIBSMun", classe.ZerarAliquotaIBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Deletes one row by the value of whichever key column the table has. No user is required.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            var pkColumn = GetPrimaryKeyColumnName();
            string sql = $"DELETE FROM CategoriaCBSIBSModelo62_Municipios WHERE {pkColumn} = @ID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando();
        }

        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios> SelectByCategoriaCBSIBSID(long categoriaCBSIBSID)
        {
            var pkColumn = GetPrimaryKeyColumnName();
            // The INNER JOIN drops links whose MunicipioID has no Municipios row, so such rows are
            // never returned. Results are ordered by the key column.
            string sql = $@"
                SELECT c.{pkColumn} AS ID, c.CategoriaCBSIBSID, c.MunicipioID, m.Codigo AS MunicipioCodigo, m.Nome AS Municipio, m.UFSigla AS UF,
                       c.AliquotaIBSMun, c.ReducaoAliquotaIBSMun, c.DiferimentoIBSMun,
                       c.UsaReducaoIBSMun, c.UsaDiferimentoIBSMun, c.UsaDevTribIBSMun, c.ZerarAliquotaIBSMun,
                       c.CadastroID, c.DataCadastro
                  FROM CategoriaCBSIBSModelo62_Municipios c WITH (NOLOCK)
                  INNER JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = c.MunicipioID
                 WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID
                 ORDER BY c.{pkColumn}";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);
            var list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios>();

            // On a failed query, a null table or no rows the method returns an empty list, never
            // null.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    list.Add(MapMunicipio(row));
                }
            }

            return list;
        }

        /// <summary>
        /// Server-side paging for a grid: a count of all rows for the category is declared first,
        /// then one page of rows is selected. Returns null when no user is set and an empty list
        /// when nothing matches.
        /// </summary>
        public List<AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable, long categoriaCBSIBSID)
        {
            if (_userBO == null) return null;

            var pkColumn = GetPrimaryKeyColumnName();
            var list = new List<AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios>();

            var sqlInicio = new StringBuilder();
            // Starts a batch whose first statement stores the full count in @QuantidadeTotal,
            // closed after the shared FROM/WHERE text is appended.
            sqlInicio.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");

            // Shared by the count and the page query so both see the same rows. Joining Users
            // leaves out rows whose CadastroID has no user, which SelectByCategoriaCBSIBSID would
            // still list.
            var sql = $@"FROM CategoriaCBSIBSModelo62_Municipios c WITH (NOLOCK)
                    INNER JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = c.MunicipioID
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.CategoriaCBSIBSID = @CategoriaCBSIBSID";

            sqlInicio.AppendLine($@"{sql}); ");

            // A recordsTotal of 0 means the total has not been computed yet, so @QuantidadeTotal
            // is used. Otherwise the value already held by the table model is written back into
            // the query, and the count runs but its result is not used. Resultados counts the rows
            // matched before OFFSET/FETCH via COUNT_BIG OVER(). There is no extra filter here, so
            // it equals the total.
            var sqlSelect =
                $@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       c.{pkColumn} AS ID, c.CategoriaCBSIBSID, c.MunicipioID, m.Codigo AS MunicipioCodigo, m.Nome AS Municipio, m.UFSigla AS UF,
                       c.AliquotaIBSMun, c.ReducaoAliquotaIBSMun, c.DiferimentoIBSMun,
                       c.UsaReducaoIBSMun, c.UsaDiferimentoIBSMun, c.UsaDevTribIBSMun, c.ZerarAliquotaIBSMun,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
            ";

            sqlInicio.AppendLine(sqlSelect);
            sqlInicio.AppendLine(sql);

            // Only the first sort entry is used. Its column index selects the grid column whose
            // data name is checked below.
            if (datatable.order != null && datatable.order.Count > 0)
            {
                var ord = datatable.order[0];
                var colDef = datatable.columns[ord.column];
                var ordColumn = colDef.data;

                // "ID" and "GUID" map to the real key column. Any other name outside
                // OrderableColumns, or a null one, also sorts by the key, so client text reaches
                // ORDER BY only when it is a listed name.
                switch (colDef.data)
                {
                    case "ID":
                    case "GUID":
                        ordColumn = $"c.{pkColumn}";
                        break;
                    default:
                        if (ordColumn == null || !OrderableColumns.Contains(ordColumn))
                        {
                            ordColumn = $"c.{pkColumn}";
                        }
                        break;
                }

                // Only "desc" in any case gives DESC; every other value, null included, gives ASC.
                var ordDir = string.Equals(ord.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
                sqlInicio.AppendLine($@"ORDER BY {ordColumn} {ordDir}");
            }
            else
            {
                sqlInicio.AppendLine($@"ORDER BY c.{pkColumn} ASC");
            }

            // A length of 0 or less skips OFFSET/FETCH and returns all rows. For example, start 20
            // and length 10 return rows 21 to 30 of the sorted result.
            if (datatable.length > 0)
            {
                sqlInicio.AppendLine("OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            }

            _cn.ComandoSQL.CommandText = sqlInicio.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@CategoriaCBSIBSID", categoriaCBSIBSID);

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);

            // The counts are read from the first row only, as every row carries the same values.
            // When nothing comes back, recordsTotal and recordsFiltered keep what the model
            // already held.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var item = MapMunicipio(row);
                    item.Cadastro = row["Cadastro"].ToString();
                    list.Add(item);
                }
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return list;
        }

        /// <summary>
        /// Builds one data object from a row of either query. Municipality code, name and UF are
        /// read only if the result has those columns; all other columns must be present.
        /// </summary>
        private AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios MapMunicipio(DataRow dr)
        {
            return new AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios
            {
                ID = dr["ID"].GetValue<long>(),
                CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(),
                MunicipioID = dr["MunicipioID"].GetValue<int>(),
                MunicipioCodigo = dr.Table.Columns.Contains("MunicipioCodigo") ? dr["MunicipioCodigo"].ToString() : null,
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
        /// Accepts either a Municipios key or a municipality code and returns the key. With input
        /// 42, a row whose MunicipioID is 42 wins through the ORDER BY. Otherwise a row whose
        /// Codigo is "42" supplies its MunicipioID. Zero is returned for input not above zero, a
        /// failed query or no match.
        /// </summary>
        private int ResolveMunicipioID(int rawMunicipioID)
        {
            if (rawMunicipioID <= 0)
            {
                return 0;
            }

            // Codigo is compared as text, so the number is converted once and sent as its own
            // parameter.
            var codigoStr = rawMunicipioID.ToString();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 MunicipioID
                  FROM Municipios WITH (NOLOCK)
                 WHERE MunicipioID = @MunicipioID
                    OR Codigo = @Codigo
                 ORDER BY CASE WHEN MunicipioID = @MunicipioID THEN 0 ELSE 1 END";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioID", rawMunicipioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", codigoStr));

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);
            var success = err.Success;

            // Errors and empty results are not reported to the caller; both become 0, which Insert
            // and Update treat as invalid.
            if (!success || dt == null || dt.Rows.Count == 0)
            {
                return 0;
            }

            return dt.Rows[0]["MunicipioID"].GetValue<int>();
        }

        /// <summary>
        /// Finds which key column the table has by looking in INFORMATION_SCHEMA. It runs on every
        /// call and replaces the shared command's text.
        /// </summary>
        private string GetPrimaryKeyColumnName()
        {
            // When both names exist, the ORDER BY makes CategoriaCBSIBSMunicipioID win over ID.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS WITH (NOLOCK)
                WHERE TABLE_NAME = 'CategoriaCBSIBSModelo62_Municipios'
                  AND COLUMN_NAME IN ('CategoriaCBSIBSMunicipioID', 'ID')
                ORDER BY CASE WHEN COLUMN_NAME = 'CategoriaCBSIBSMunicipioID' THEN 0 ELSE 1 END";

            var err = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                var columnName = dt.Rows[0]["COLUMN_NAME"]?.ToString();
                if (!string.IsNullOrWhiteSpace(columnName))
                {
                    return columnName;
                }
            }

            // Used when the lookup fails, finds neither column or gives a blank name, so callers
            // always get a non-empty column name.
            return "ID";
        }
    }
}
