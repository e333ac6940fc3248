/*
 * Reads and writes rows of the NFModelo62_Sintegra table and clears the matching references in
 * NFModelo62, all through one Connection whose command text and parameters each method replaces
 * before it runs. Most methods need the UsuarioBO given to the constructor; without it they return
 * null, false or a failed ErrorComando and do not touch the database. Insert adds a row and then
 * reads it back by id to fill in the GUID, while the other updates find their row by GUID. The two
 * listing queries filter the same way, and every SELECT turns its rows into objects through
 * MapRow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using NFModelo62_SintegraClasse = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Sintegra;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Acesso a dados da tabela NFModelo62_Sintegra.
    /// </summary>
    public class NFModelo62_Sintegra
    {
        /// <summary>
        /// Each method clears and replaces the command text and parameters on this one command
        /// object, so calls on one instance must run one at a time.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Supplies the company id used to filter lists and to fill inserts, and the user id saved
        /// as CadastroID; when it is null most methods return early.
        /// </summary>
        private readonly UsuarioBO _userBO;
        /// <summary>
        /// Holds the id of the last Insert; it is set back to 0 at the start of each Insert and
        /// keeps that value if the insert fails.
        /// </summary>
        private int _sintegraID;

        /// <summary>
        /// Exposes the id from the most recent Insert; its public setter lets callers overwrite it.
        /// </summary>
        public int SintegraID
        {
            get => _sintegraID;
            set => _sintegraID = value;
        }

        /// <summary>
        /// A UsuarioBO is optional here, but without one every public method except
        /// SelectByCountAmf and Update_NFModelo62_SintegraID_SetNUll stops before it reaches the
        /// database.
        /// </summary>
        public NFModelo62_Sintegra(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        #region Delete

        /// <summary>
        /// With no user the call returns LinhasAfetadas = -1 and Success = false. Otherwise it
        /// returns the ErrorComando from the delete.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };

            // The row is matched by GUID alone; the company id is not part of the WHERE.
            var sql = @"DELETE FROM NFModelo62_Sintegra WHERE GUID = @GUID";
            _cn.ComandoSQL.CommandText = sql;
            // The parameter list must be cleared because the command object is shared, and
            // parameters from an earlier call would otherwise still be attached.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            return _cn.ExecutaComando(false);
        }

        #endregion

        #region Insert

        /// <summary>
        /// Returns true only when the insert succeeds, yields an id above zero, and the row read
        /// back from the database has a GUID. On success the id, company and GUID are written back
        /// into classe.
        /// </summary>
        public Boolean Insert(NFModelo62_SintegraClasse classe)
        {
            if (_userBO == null) return false;

            // A company id of zero or less in classe falls back to the user's company. For
            // example, EmpresaID = 0 takes _userBO.EmpresaID, which must then have a value because
            // .Value is read.
            var empresaID = classe.EmpresaID > 0 ? classe.EmpresaID : _userBO.EmpresaID.Value;

            // The INSERT text and the table and identity column names go to
            // Utils.Get_InsertSQL_DBCCCHECKIDENT, and the string it returns is the text that gets
            // executed.
            var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo62_Sintegra", "SintegraID", @"
                INSERT INTO NFModelo62_Sintegra
                (EmpresaID, Descricao, Ano, Mes, Status, NomeArquivo, CaminhoArquivo, Arquivo, NomeResponsavel, CadastroID)
                VALUES
                (@EmpresaID, @Descricao, @Ano, @Mes, @Status, @NomeArquivo, @CaminhoArquivo, @Arquivo, @NomeResponsavel, @CadastroID)");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            // The Descricao column is filled from Descricao_Completa, not from Descricao; Update
            // writes Descricao instead.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes ?? (object)DBNull.Value));
            // A blank or whitespace Status is stored as "Normal", which is also the default that
            // SelectByCountAmf uses when it counts by status.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", string.IsNullOrWhiteSpace(classe.Status) ? "Normal" : classe.Status));
            // A null name, file content or responsible name is stored as an empty string, while a
            // null Ano, Mes or CaminhoArquivo is stored as SQL NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeResponsavel", classe.NomeResponsavel ?? ""));
            // The creator is always the current user; classe has no way to supply its own
            // CadastroID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            // The field is reset here so that a failed insert leaves SintegraID at 0 and not at
            // the id of an earlier insert.
            _sintegraID = 0;
            if (_cn.ExecutaComando(false, out int novoID).Success && novoID > 0)
            {
                _sintegraID = novoID;
                classe.SintegraID = _sintegraID;
                classe.EmpresaID = empresaID;
                // GUID is not in the INSERT column list, so the new row is read back by id to
                // learn the GUID the database stored. If that read finds no row or no GUID, the
                // method returns false even though the row exists.
                var obj = SelectByID(novoID);
                if (obj != null && obj.GUID.HasValue)
                {
                    classe.GUID = obj.GUID;
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Update

        /// <summary>
        /// Finds the row by classe.GUID and rewrites only the descriptive and file columns. It
        /// leaves EmpresaID, CadastroID and the cancel and approval fields unchanged.
        /// </summary>
        public ErrorComando Update(NFModelo62_SintegraClasse classe)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

            var sql = @"
                UPDATE NFModelo62_Sintegra SET
                    Descricao = @Descricao,
                    Ano = @Ano,
                    Mes = @Mes,
                    Status = @Status,
                    NomeArquivo = @NomeArquivo,
                    CaminhoArquivo = @CaminhoArquivo,
                    Arquivo = @Arquivo,
                    NomeResponsavel = @NomeResponsavel
                WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            // This writes the plain Descricao, while Insert writes Descricao_Completa; a null
            // value becomes SQL NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes ?? (object)DBNull.Value));
            // Here a null Status is stored as an empty string, while Insert stores a blank Status
            // as "Normal".
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", classe.Status ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", classe.CaminhoArquivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeResponsavel", classe.NomeResponsavel ?? ""));

            return _cn.ExecutaComando(false);
        }

        #endregion

        #region UpdateCancelar

        /// <summary>
        /// Marks the row as cancelled, stores who cancelled it and takes the time from the database
        /// server through GETDATE(). A second call overwrites the earlier canceller and time.
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };

            var sql = @"
                UPDATE NFModelo62_Sintegra SET
                    CanceladoID = @CanceladoID,
                    Cancelado = 1,
                    DataCancelado = GETDATE()
                WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));
            return _cn.ExecutaComando(false);
        }

        #endregion

        #region UpdateAprovar

        /// <summary>
        /// Marks the row as approved in the same way as UpdateCancelar: it sets the flag, stores
        /// the approver id and takes the server time. A repeated call overwrites the earlier
        /// values.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL." };

            var sql = @"
                UPDATE NFModelo62_Sintegra SET
                    AprovadaID = @AprovadaID,
                    Aprovada = 1,
                    DataAprovada = GETDATE()
                WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));
            return _cn.ExecutaComando(false);
        }

        #endregion

        #region UpdateCaminhoArquivo

        /// <summary>
        /// Changes only the stored path of the row with this GUID; passing null clears it to SQL
        /// NULL.
        /// </summary>
        public ErrorComando UpdateCaminhoArquivo(Guid GUID, string caminhoArquivo)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateCaminhoArquivo. UsuarioBO é NULL." };

            var sql = @"
                UPDATE NFModelo62_Sintegra
                   SET CaminhoArquivo = @CaminhoArquivo
                 WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            // The cast to object lets the ?? operator choose between a string and DBNull.Value, so
            // a null path is sent as SQL NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoArquivo", (object)caminhoArquivo ?? DBNull.Value));
            return _cn.ExecutaComando(false);
        }

        #endregion

        #region SelectDataToDatatable

        /// <summary>
        /// Returns one page of rows for the grid request. After a query that returns rows, it also
        /// writes the total and filtered counts back into the same request object. With no rows
        /// found, those counts keep their earlier values and the list is empty.
        /// </summary>
        public List<NFModelo62_SintegraClasse> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null) return null;

            var lRetorno = new List<NFModelo62_SintegraClasse>();
            var sb = new StringBuilder();

            // Filtros opcionais vindos do frontend
            var filtroCancelado = "";
            // Each grid column filter is looked up by its data name; ?. makes a missing column or
            // a missing search count as no filter. The Cancelado value can list several numbers
            // separated by commas, and FiltroCancelado reduces it to the integers it contains.
            if (datatable.columns.Find(x => x.data == "Cancelado")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "Cancelado").search.value))
            {
                filtroCancelado = FiltroCancelado(datatable.columns.Find(x => x.data == "Cancelado").search.value);
            }

            var filtroStatus = "";
            if (datatable.columns.Find(x => x.data == "Status")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "Status").search.value))
            {
                // Only a placeholder is added here; the status value itself is bound later as
                // @StatusArquivo, so it never becomes part of the SQL text.
                filtroStatus = " AND si.Status = @StatusArquivo ";
            }

            DateTime? DataInicio = null;
            if (datatable.columns.Find(x => x.data == "DataCadastro")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
            {
                // The DataCadastro column holds the start date in search.value and the end date in
                // search.regex.
                DataInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue(default(DateTime?));
            }

            DateTime? DataFim = null;
            // A regex value of "false" in any letter case is treated as no end date, so an open
            // end gives no upper bound on the date.
            if (datatable.columns.Find(x => x.data == "DataCadastro")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "DataCadastro").search.regex) &&
                datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
            {
                DataFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue(default(DateTime?));
            }

            int? mes = null;
            if (datatable.columns.Find(x => x.data == "Mes")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "Mes").search.value))
            {
                mes = datatable.columns.Find(x => x.data == "Mes").search.value.GetValue(default(int?));
            }

            int? ano = null;
            if (datatable.columns.Find(x => x.data == "Ano")?.search != null &&
                !string.IsNullOrWhiteSpace(datatable.columns.Find(x => x.data == "Ano").search.value))
            {
                ano = datatable.columns.Find(x => x.data == "Ano").search.value.GetValue(default(int?));
            }

            // This FROM/WHERE text is shared by the count query and the page query, so both use
            // the same filters. Dates go in as 'yyyy-MM-dd' text compared with the date part of
            // DataCadastro, and Mes and Ano go in as quoted numbers compared with integer casts.
            // The free search matches text inside Descricao, Mes, Ano or Status; for example, "3"
            // matches Mes 3 and any Ano whose digits contain a 3.
            var sWhere = $@"FROM NFModelo62_Sintegra si WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                    WHERE si.EmpresaID = @EmpresaID
                    {(DataInicio == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + DataInicio.Value.ToString("yyyy-MM-dd") + "'")}
                    {(DataFim == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
                    {(mes == null ? "" : "AND CAST(si.Mes AS INT) = '" + mes.Value.ToString() + "'")}
                    {(ano == null ? "" : "AND CAST(si.Ano AS INT) = '" + ano.Value.ToString() + "'")}
                    {filtroCancelado}
                    {filtroStatus}
                    AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%')
                    AND (@Search = '' OR si.Descricao LIKE '%' + @Search + '%' OR si.Mes LIKE '%' + @Search + '%' OR si.Ano LIKE '%' + @Search + '%' OR si.Status LIKE '%' + @Search + '%')";

            // When the request says recordsTotal is 0, the filtered row count is computed first
            // into @QuantidadeTotal. When the request already carries a count, that number goes
            // into the SELECT as a literal and the COUNT is skipped.
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1)");
                sb.AppendLine(sWhere + ");");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the number
            // of filtered rows, not the size of the page.
            sb.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                    COUNT_BIG(1) OVER() AS Resultados,
                    si.SintegraID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.Status, si.NomeArquivo, si.CaminhoArquivo, si.Arquivo, si.NomeResponsavel,
                    si.CadastroID, si.DataCadastro, si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada,
                    uc.Nome AS Cadastro");

            sb.AppendLine(sWhere);

            // Sorting uses only the first order entry; its column index picks the data name from
            // the request's column list.
            if (datatable.order.Count > 0)
            {
                var o = datatable.order[0];
                var columnOrder = datatable.columns[o.column].data;
                // The GUID column is sorted by SintegraID.
                if (columnOrder == "GUID")
                    columnOrder = "si.SintegraID";
                // Names that contain anything other than letters, digits, '_' or '.' fall back to
                // si.SintegraID. For example, "DataCadastro" is kept, while "Mes desc" contains a
                // space and is replaced.
                if (string.IsNullOrEmpty(columnOrder) || !columnOrder.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.'))
                    columnOrder = "si.SintegraID";
                // Only "asc" in any letter case sorts ascending; every other value, including
                // null, sorts descending.
                var direcao = string.Equals(o.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                sb.AppendLine($"ORDER BY {columnOrder} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                sb.AppendLine("ORDER BY si.SintegraID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.Clear();
            // The company always comes from the logged-in user, not from the grid request.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing or empty search becomes "", which makes the @Search = '' test in the WHERE
            // true, so the search adds no filter.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()) : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao")?.search?.value != null ? datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() : "");
            // This is bound on every call, but the SQL refers to it only when filtroStatus was
            // added above.
            _cn.ComandoSQL.Parameters.AddWithValue("@StatusArquivo", datatable.columns.Find(x => x.data == "Status")?.search?.value != null ? datatable.columns.Find(x => x.data == "Status").search.value.Trim() : "");

            var errorComando = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref errorComando);
            // The pattern check rejects a null table as well as an empty one before the rows are
            // read.
            if (errorComando.Success && tb is { Rows.Count: > 0 })
            {
                foreach (DataRow dr in tb.Rows)
                {
                    lRetorno.Add(MapRow(dr));
                }
                // Every row carries the same QuantidadeTotal and Resultados, so the values from
                // the first row are enough.
                datatable.recordsTotal = tb.Rows[0]["QuantidadeTotal"].GetValue((long)0);
                datatable.recordsFiltered = tb.Rows[0]["Resultados"].GetValue((long)0);
            }
            return lRetorno;
        }

        #endregion

        #region SelectDataToDatatablePrint

        /// <summary>
        /// Runs the same filters as the grid query but reads them from named properties of a
        /// dynamic object. It returns every matching row in ascending id order, with no paging and
        /// no count columns.
        /// </summary>
        public List<NFModelo62_SintegraClasse> SelectDataToDatatablePrint(dynamic datatable)
        {
            if (_userBO == null) return null;

            var lRetorno = new List<NFModelo62_SintegraClasse>();
            var sb = new StringBuilder();

            var filtroCancelado = "";
            // Cancelado, like the other filters, counts only when it is neither null nor empty; a
            // comma list is reduced to its integers by FiltroCancelado.
            if (datatable.Cancelado != null)
            {
                if (!string.IsNullOrEmpty(datatable.Cancelado))
                    filtroCancelado = FiltroCancelado((string)datatable.Cancelado);
            }

            DateTime? dataIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni))
                dataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);

            DateTime? dataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim))
                dataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);

            int? mes = null;
            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes))
                mes = SNExtensions.GetValue<int?>(datatable.Mes, null);

            int? ano = null;
            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano))
                ano = SNExtensions.GetValue<int?>(datatable.Ano, null);

            var filtroStatus = "";
            if (datatable.Status != null)
            {
                if (!string.IsNullOrEmpty(datatable.Status))
                    filtroStatus = " AND si.Status = @StatusArquivo ";
            }

            // Uses the same FROM/WHERE as the grid query, so a filter change made in one listing
            // should be repeated in the other to keep printed and on-screen results the same.
            var sWhere = $@"FROM NFModelo62_Sintegra si WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                    WHERE si.EmpresaID = @EmpresaID
                    {(dataIni == null ? "" : "AND CAST(si.DataCadastro AS DATE) >= '" + dataIni.Value.ToString("yyyy-MM-dd") + "'")}
                    {(dataFim == null ? "" : "AND CAST(si.DataCadastro AS DATE) <= '" + dataFim.Value.ToString("yyyy-MM-dd") + "'")}
                    {(mes == null ? "" : "AND CAST(si.Mes AS INT) = '" + mes.ToString() + "'")}
                    {(ano == null ? "" : "AND CAST(si.Ano AS INT) = '" + ano.ToString() + "'")}
                    {filtroCancelado}
                    {filtroStatus}
                    AND (@Descricao IS NULL OR si.Descricao LIKE '%' + @Descricao + '%')
                    AND (@Search = '' OR si.Descricao LIKE '%' + @Search + '%' OR si.Mes LIKE '%' + @Search + '%' OR si.Ano LIKE '%' + @Search + '%' OR si.Status LIKE '%' + @Search + '%')";

            sb.AppendLine("SELECT si.SintegraID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.Status, si.NomeArquivo, si.CaminhoArquivo, si.Arquivo, si.NomeResponsavel,");
            sb.AppendLine("       si.CadastroID, si.DataCadastro, si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada, uc.Nome AS Cadastro");
            sb.AppendLine(sWhere);
            sb.AppendLine("ORDER BY si.SintegraID ASC");

            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // The search text is trimmed, and null or empty becomes "", which switches the free
            // search off.
            string search = datatable.Search != null ? (!string.IsNullOrEmpty(datatable.Search) ? ((string)datatable.Search).Trim() : "") : "";
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", search);
            // Descricao and Status are trimmed when present, and a missing value is bound as "".
            string descricao = datatable.Descricao != null ? ((string)datatable.Descricao).Trim() : "";
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", descricao);
            string statusArquivo = datatable.Status != null ? ((string)datatable.Status).Trim() : "";
            _cn.ComandoSQL.Parameters.AddWithValue("@StatusArquivo", statusArquivo);

            var errorComando = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && tb is { Rows.Count: > 0 })
            {
                foreach (DataRow dr in tb.Rows)
                {
                    lRetorno.Add(MapRow(dr));
                }
            }
            return lRetorno;
        }

        #endregion

        #region FiltroCancelado

        /// <summary>
        /// Builds the cancelled-flag clause from a comma list and keeps only the entries that parse
        /// as int, so only numbers reach the SQL text. For example, "0, 1,x" gives " AND
        /// si.Cancelado IN (0,1)", and null or "x" gives "".
        /// </summary>
        private static string FiltroCancelado(string valor)
        {
            var valores = (valor ?? "").Split(',')
                .Select(v => v.Trim())
                .Where(v => int.TryParse(v, out _))
                .ToList();
            return valores.Count == 0 ? "" : " AND si.Cancelado IN (" + string.Join(",", valores) + ")";
        }

        #endregion

        #region SelectByID

        /// <summary>
        /// Reads one row by its identity id without the Users join, so the Cadastro and Cancelador
        /// columns are absent and MapRow leaves them null. The query has no company filter, and
        /// Insert uses it to fetch the GUID of a new row.
        /// </summary>
        public NFModelo62_SintegraClasse SelectByID(int SintegraID)
        {
            if (_userBO == null) return null;

            var sql = @"
                SELECT
                    SintegraID, GUID, EmpresaID, Descricao, Ano, Mes, Status, NomeArquivo, CaminhoArquivo, Arquivo, NomeResponsavel,
                    CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
                FROM NFModelo62_Sintegra WITH (NOLOCK)
                WHERE SintegraID = @SintegraID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SintegraID", SintegraID));

            var errorComando = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && tb is { Rows.Count: > 0 })
            {
                return MapRow(tb.Rows[0]);
            }
            return null;
        }

        #endregion

        #region SelectByGUID

        /// <summary>
        /// Reads one row by GUID along with the creator's name and the canceller's name. Because
        /// the creator join is INNER, a row whose CadastroID has no matching user returns null.
        /// </summary>
        public NFModelo62_SintegraClasse SelectByGUID(Guid GUID)
        {
            if (_userBO == null) return null;

            var sql = @"
                SELECT
                    si.SintegraID, si.GUID, si.EmpresaID, si.Descricao, si.Ano, si.Mes, si.Status, si.NomeArquivo, si.CaminhoArquivo, si.Arquivo, si.NomeResponsavel,
                    si.CadastroID, si.DataCadastro, si.Cancelado, si.CanceladoID, si.DataCancelado, si.Aprovada, si.AprovadaID, si.DataAprovada,
                    uc.Nome AS Cadastro, uca.Nome AS Cancelador
                FROM NFModelo62_Sintegra si WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = si.CadastroID
                LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = si.CanceladoID
                WHERE si.GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var errorComando = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && tb is { Rows.Count: > 0 })
            {
                return MapRow(tb.Rows[0]);
            }
            return null;
        }

        #endregion

        #region SelectByCountAmf

        /// <summary>
        /// Conta quantos registros existem para o Ano/Mes/Status na empresa informada.
        /// </summary>
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes, string Status)
        {
            // Counts the rows of one company for a year, month and status that are not cancelled,
            // and returns 0 when the query fails. It is one of the two public methods that skip
            // the UsuarioBO check, so the company comes only from the argument.
            var sql = @"
                SELECT Count(SintegraID) as SintegraID
                FROM NFModelo62_Sintegra WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID AND Ano = @Ano AND Mes = @Mes AND Status = @Status
                  AND Cancelado = 0";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
            // A blank status counts as "Normal", the same default that Insert stores.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", string.IsNullOrWhiteSpace(Status) ? "Normal" : Status));

            var errorComando = new ErrorComando();
            var tb = _cn.ExecutaSelect(ref errorComando);
            if (errorComando.Success && tb is { Rows.Count: > 0 })
            {
                // The count is returned under the alias SintegraID and parsed from its text form.
                return int.Parse(tb.Rows[0]["SintegraID"].ToString());
            }
            return 0;
        }

        #endregion

        #region Update_NFModelo62_SintegraID_SetNUll

        /// <summary>
        /// Seta NULL na referência do SINTEGRA na tabela NFModelo62. Sem parâmetro, assume uma UPDATE Normal.
        /// </summary>
        public bool Update_NFModelo62_SintegraID_SetNUll(int SintegraID) => Update_NFModelo62_SintegraID_SetNUll(SintegraID, "Normal");

        /// <summary>
        /// Clears the link to this SINTEGRA row in NFModelo62 and returns only whether the command
        /// succeeded. A status whose text contains "Substit" in any letter case selects
        /// SintegraID_Substituta. Any other value, or null read as "Normal", selects
        /// SintegraID_Normal; for example, "Substituta" targets SintegraID_Substituta.
        /// </summary>
        public bool Update_NFModelo62_SintegraID_SetNUll(int SintegraID, object Status)
        {
            var statusClasse = Status == null ? "Normal" : Status.ToString();
            var campoID = statusClasse?.IndexOf("Substit", StringComparison.OrdinalIgnoreCase) >= 0
                ? "SintegraID_Substituta" : "SintegraID_Normal";

            // The column name is inserted into the SQL text, but it can only be one of the two
            // fixed names chosen above.
            var sql = $"UPDATE NFModelo62 SET {campoID} = NULL WHERE {campoID} = @SintegraID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SintegraID", SintegraID));
            return _cn.ExecutaComando(false).Success;
        }

        #endregion

        #region MapRow

        /// <summary>
        /// Expects the column names used by the SELECTs above. Status, CaminhoArquivo,
        /// NomeResponsavel, Cadastro and Cancelador are checked for presence so that result sets
        /// without them still map. A NULL Descricao, NomeArquivo or Arquivo becomes "" because DBNull.ToString()
        /// returns the empty string, and a NULL DataCadastro becomes DateTime.MinValue.
        /// </summary>
        private static NFModelo62_SintegraClasse MapRow(DataRow dr)
        {
            // SintegraID is parsed through its text form, so any numeric column type works. The
            // other fields use direct (int), (bool) and (DateTime) casts, which throw
            // InvalidCastException unless the column has exactly that type. A NULL Cancelado or
            // Aprovada maps to false.
            return new NFModelo62_SintegraClasse
            {
                SintegraID = int.Parse(dr["SintegraID"].ToString()),
                GUID = dr["GUID"] == DBNull.Value ? (Guid?)null : (Guid)dr["GUID"],
                EmpresaID = dr["EmpresaID"] == DBNull.Value ? 0 : (int)dr["EmpresaID"],
                Descricao = dr["Descricao"]?.ToString(),
                Ano = dr["Ano"] == DBNull.Value ? (int?)null : (int)dr["Ano"],
                Mes = dr["Mes"] == DBNull.Value ? (int?)null : (int)dr["Mes"],
                Status = dr.Table.Columns.Contains("Status") ? dr["Status"]?.ToString() : null,
                NomeArquivo = dr["NomeArquivo"]?.ToString(),
                CaminhoArquivo = dr.Table.Columns.Contains("CaminhoArquivo") ? dr["CaminhoArquivo"]?.ToString() : null,
                Arquivo = dr["Arquivo"]?.ToString(),
                NomeResponsavel = dr.Table.Columns.Contains("NomeResponsavel") ? dr["NomeResponsavel"]?.ToString() : null,
                Cadastro = dr.Table.Columns.Contains("Cadastro") ? dr["Cadastro"]?.ToString() : null,
                Cancelador = dr.Table.Columns.Contains("Cancelador") ? dr["Cancelador"]?.ToString() : null,
                CadastroID = dr["CadastroID"] == DBNull.Value ? 0 : (int)dr["CadastroID"],
                DataCadastro = dr["DataCadastro"] == DBNull.Value ? DateTime.MinValue : (DateTime)dr["DataCadastro"],
                Cancelado = dr["Cancelado"] != DBNull.Value && (bool)dr["Cancelado"],
                CanceladoID = dr["CanceladoID"] == DBNull.Value ? (int?)null : (int)dr["CanceladoID"],
                DataCancelado = dr["DataCancelado"] == DBNull.Value ? (DateTime?)null : (DateTime)dr["DataCancelado"],
                Aprovada = dr["Aprovada"] != DBNull.Value && (bool)dr["Aprovada"],
                AprovadaID = dr["AprovadaID"] == DBNull.Value ? (int?)null : (int)dr["AprovadaID"],
                DataAprovada = dr["DataAprovada"] == DBNull.Value ? (DateTime?)null : (DateTime)dr["DataAprovada"],
            };
        }

        #endregion
    }
}
