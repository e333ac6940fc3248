/*
 * Stores and reads attendance records linked to commercial contacts, joining each record with the
 * contact's identifying fields when reading. Insert fills in default values, checks the new record
 * against the contact's most recent attendance through CommercialCrmService, and then inserts it.
 * The read methods cover one contact's history, that contact's latest record, duplicate and status
 * checks, a paged and filtered grid query, and a date-range calendar query. All methods share one
 * Connection command object. Each method clears the parameters and replaces the command text
 * before it runs, so calls on the same instance must not interleave. Rows that become objects all
 * go through Map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Services.Commercial;

namespace SyriVia.Classes.AcessoBanco.MenuSync
{
    public class ContatosComerciaisAtendimentos
    {
        /// <summary>
        /// One command object reused by every method, so each query overwrites whatever parameters
        /// and SQL the previous call left behind.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// May be null. Insert refuses to run without it, and AddParameters uses it only as a
        /// fallback source for CadastroID.
        /// </summary>
        private readonly UsuarioBO _userBO;

        /// <summary>
        /// The user is optional because only Insert depends on it. All the read methods work with a
        /// null user.
        /// </summary>
        public ContatosComerciaisAtendimentos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Mutates the caller's item through ref. It fills GUID, DataAtendimento and CadastroID
        /// defaults in place, and on success writes back the generated ID and stored GUID.
        /// LinhasAfetadas is -1 when there is no user and 0 when the sequence check rejects the
        /// record.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.MenuSync.ContatosComerciaisAtendimentos item)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }

            // GUID is nullable here, so both null and Guid.Empty count as unset and get a fresh
            // value.
            if (item.GUID == null || item.GUID == Guid.Empty)
                item.GUID = Guid.NewGuid();

            // DateTime.MinValue is treated as "no date given" and becomes today's date with a zero
            // time part.
            if (item.DataAtendimento == DateTime.MinValue)
                item.DataAtendimento = DateTime.Today;

            // Any non-positive CadastroID is replaced by the user's ID, or by
            // Utils.SyncUserIDSistema when the user has no UserID.
            if (item.CadastroID <= 0)
                item.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;

            // This lookup must happen before the insert command is prepared, because
            // SelectLatestByLeadID clears the parameters and replaces CommandText on the same
            // shared _cn.
            var latest = SelectLatestByLeadID(item.ContatoComercialID);
            // The latest record is null when the contact has no attendance yet. Item1 of the
            // returned tuple decides acceptance and Item2 carries the rejection message.
            var sequence = CommercialCrmService.ValidateAttendanceSequence(
                item.ContatoComercialID,
                item.DataAtendimento,
                item.HoraInicio,
                latest);

            if (!sequence.Item1)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = 0,
                    Success = false,
                    Mensagem = sequence.Item2
                };
            }

            // Removes the @ContatoComercialID parameter left over from the latest-record lookup
            // before the insert parameters are added.
            _cn.ComandoSQL.Parameters.Clear();
            // OUTPUT returns the generated key and the stored GUID as a result set, which is why
            // the insert runs through ExecutaSelect.
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO ContatosComerciaisAtendimentos
                    (GUID, ContatoComercialID, DataAtendimento, HoraInicio, HoraFim, Vendedor, Origem, Parceiro, Plano, StatusResultado, Observacao, CadastroID)
                OUTPUT INSERTED.ContatoComercialAtendimentoID, INSERTED.GUID
                VALUES
                    (@GUID, @ContatoComercialID, @DataAtendimento, @HoraInicio, @HoraFim, @Vendedor, @Origem, @Parceiro, @Plano, @StatusResultado, @Observacao, @CadastroID)";

            AddParameters(item);

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);

            // If the insert reports success but returns no row, the item keeps whatever ID it had
            // before the call.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                item.ContatoComercialAtendimentoID = Convert.ToInt64(dt.Rows[0]["ContatoComercialAtendimentoID"]);
                item.GUID = (Guid)dt.Rows[0]["GUID"];
            }

            return retorno;
        }

        /// <summary>
        /// Returns the contact's records newest first, breaking ties by start time and then by ID.
        /// Both a failed query and a contact with no records produce an empty list.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos> SelectByLeadID(long leadId)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT ca.*, cc.GUID AS ContatoComercialGUID, cc.Cliente, cc.Telefone, cc.CNPJCPF, cc.Email, cc.CidadeUF
                FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                INNER JOIN ContatosComerciais cc WITH (NOLOCK) ON cc.ContatoComercialID = ca.ContatoComercialID
                WHERE ca.ContatoComercialID = @ContatoComercialID
                ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));

            return ExecuteAttendanceList();
        }

        /// <summary>
        /// Uses the same ordering as SelectByLeadID with TOP 1, so it returns the row that would
        /// head that list. It returns null when there are no rows or the query fails.
        /// </summary>
        public AcessoDados.MenuSync.ContatosComerciaisAtendimentos SelectLatestByLeadID(long leadId)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 ca.*, cc.GUID AS ContatoComercialGUID, cc.Cliente, cc.Telefone, cc.CNPJCPF, cc.Email, cc.CidadeUF
                FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                INNER JOIN ContatosComerciais cc WITH (NOLOCK) ON cc.ContatoComercialID = ca.ContatoComercialID
                WHERE ca.ContatoComercialID = @ContatoComercialID
                ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));

            var retorno = ExecuteAttendanceList();
            return retorno.Count > 0 ? retorno[0] : null;
        }

        /// <summary>
        /// Detects an already stored record with the same content for the contact. The date is
        /// compared without its time, times match when both sides are NULL or equal, the status
        /// must match exactly, and text fields are compared after trimming.
        /// </summary>
        public bool ExistsEquivalent(long leadId, DateTime dataAtendimento, TimeSpan? horaInicio, TimeSpan? horaFim, string vendedor, string origem, string parceiro, string plano, int statusResultado, string observacao)
        {
            _cn.ComandoSQL.Parameters.Clear();
            // ISNULL on both sides makes NULL and blank equivalent. For example, a stored NULL
            // Vendedor matches an argument of "   ", because DbString sends DBNull and both sides
            // become ''.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 1
                FROM ContatosComerciaisAtendimentos WITH (NOLOCK)
                WHERE ContatoComercialID = @ContatoComercialID
                  AND DataAtendimento = @DataAtendimento
                  AND ((@HoraInicio IS NULL AND HoraInicio IS NULL) OR HoraInicio = @HoraInicio)
                  AND ((@HoraFim IS NULL AND HoraFim IS NULL) OR HoraFim = @HoraFim)
                  AND ISNULL(LTRIM(RTRIM(Vendedor)), '') = ISNULL(LTRIM(RTRIM(@Vendedor)), '')
                  AND ISNULL(LTRIM(RTRIM(Origem)), '') = ISNULL(LTRIM(RTRIM(@Origem)), '')
                  AND ISNULL(LTRIM(RTRIM(Parceiro)), '') = ISNULL(LTRIM(RTRIM(@Parceiro)), '')
                  AND ISNULL(LTRIM(RTRIM(Plano)), '') = ISNULL(LTRIM(RTRIM(@Plano)), '')
                  AND StatusResultado = @StatusResultado
                  AND ISNULL(LTRIM(RTRIM(Observacao)), '') = ISNULL(LTRIM(RTRIM(@Observacao)), '')";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));
            // Only the date part is sent so that a time-of-day component in the argument cannot
            // prevent the equality match.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAtendimento", dataAtendimento.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraInicio", horaInicio ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraFim", horaFim ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vendedor", DbString(vendedor)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", DbString(origem)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parceiro", DbString(parceiro)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Plano", DbString(plano)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusResultado", statusResultado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", DbString(observacao)));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // Returns false both when nothing matches and when the query fails, and the caller
            // cannot tell the two apart.
            return retorno.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Reports whether any attendance of the contact has exactly the given status code.
        /// </summary>
        public bool ExistsByLeadAndStatus(long leadId, int statusResultado)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 1
                FROM ContatosComerciaisAtendimentos WITH (NOLOCK)
                WHERE ContatoComercialID = @ContatoComercialID
                  AND StatusResultado = @StatusResultado";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusResultado", statusResultado));

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            return retorno.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Serves one page of a server-side grid. It reads per-column filters, builds a shared
        /// FROM/WHERE clause, optionally counts the matches first, and returns mapped rows. It
        /// writes recordsTotal and recordsFiltered back into the datatable argument.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos> SelectDataToDatatableAttendances(DataTableAjaxPostModelBO datatable)
        {
            // A null request becomes a default one. With a non-positive length, AddListParameters
            // then falls back to a page of 10 rows.
            if (datatable == null)
                datatable = new DataTableAjaxPostModelBO();

            var list = new List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos>();
            var vendedorSearch = GetColumnSearch(datatable, "Vendedor");
            var clienteSearch = GetColumnSearch(datatable, "Cliente");
            var origemSearch = GetColumnSearch(datatable, "Origem");
            var parceiroSearch = GetColumnSearch(datatable, "Parceiro");
            var planoSearch = GetColumnSearch(datatable, "Plano");
            var statusSearch = GetColumnSearch(datatable, "StatusResultado");
            // The DataAtendimento column carries the start date in search.value and the end date
            // in search.regex, which GetColumnSearchRegex reads.
            var dataInicialSearch = GetColumnSearch(datatable, "DataAtendimento");
            var dataFinalSearch = GetColumnSearchRegex(datatable, "DataAtendimento");
            DateTime? dataInicialParam = dataInicialSearch.GetValue<DateTime?>();
            DateTime? dataFinalParam = dataFinalSearch.GetValue<DateTime?>();

            // The date clauses are emitted only when their values are present. Every other filter
            // is always in the SQL and is switched off by an empty-string parameter. The
            // normalized document and phone comparisons apply only when at least 3 characters
            // survive normalization. A Status value of "1,x,3" filters to IN (1,3), because
            // TRY_CONVERT drops non-integers.
            var filtroSql = $@"
                FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                INNER JOIN ContatosComerciais cc WITH (NOLOCK) ON cc.ContatoComercialID = ca.ContatoComercialID
                WHERE 1 = 1
                  {(dataInicialParam == null ? string.Empty : " AND CAST(ca.DataAtendimento AS DATE) >= CAST(@DataInicial AS DATE)")}
                  {(dataFinalParam == null ? string.Empty : " AND CAST(ca.DataAtendimento AS DATE) <= CAST(@DataFinal AS DATE)")}
                  AND (@Vendedor = '' OR ca.Vendedor LIKE '%' + @Vendedor + '%')
                  AND (@Cliente = ''
                       OR cc.Cliente LIKE '%' + @Cliente + '%'
                       OR cc.CNPJCPF LIKE '%' + @Cliente + '%'
                       OR cc.Email LIKE '%' + @Cliente + '%'
                       OR cc.Telefone LIKE '%' + @Cliente + '%'
                       OR (LEN(dbo.fn_NormalizaDocumentoAlfanumerico(@Cliente)) >= 3 AND dbo.fn_NormalizaDocumentoAlfanumerico(cc.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Cliente) + '%')
                       OR (LEN(dbo.fn_FiltraNumeros(@Cliente)) >= 3 AND dbo.fn_FiltraNumeros(cc.Telefone) LIKE '%' + dbo.fn_FiltraNumeros(@Cliente) + '%'))
                  AND (@Origem = '' OR ca.Origem = @Origem)
                  AND (@Parceiro = '' OR ca.Parceiro = @Parceiro)
                  AND (@Plano = '' OR ca.Plano = @Plano OR ca.Plano LIKE '%' + @Plano + '%')
                  AND (@Status = '' OR ca.StatusResultado IN (SELECT TRY_CONVERT(INT, value) FROM STRING_SPLIT(@Status, ',') WHERE TRY_CONVERT(INT, value) IS NOT NULL))
                  AND (@Search = ''
                       OR cc.Cliente LIKE '%' + @Search + '%'
                       OR cc.CNPJCPF LIKE '%' + @Search + '%'
                       OR cc.Email LIKE '%' + @Search + '%'
                       OR cc.Telefone LIKE '%' + @Search + '%'
                       OR ca.Observacao LIKE '%' + @Search + '%')";

            var sql = new StringBuilder();
            // A recordsTotal of 0 means the count is not yet known, so the batch first counts the
            // matches into @QuantidadeTotal using the same filters. A nonzero value from an
            // earlier call is inlined as a literal and the count is skipped.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1)");
                sql.AppendLine(filtroSql + ");");
            }

            // COUNT_BIG(1) OVER() is evaluated over all filtered rows before OFFSET/FETCH, so it
            // gives the match count rather than the page size.
            sql.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       ca.*, cc.GUID AS ContatoComercialGUID, cc.Cliente, cc.Telefone, cc.CNPJCPF, cc.Email, cc.CidadeUF");
            sql.AppendLine(filtroSql);
            // Uses the same ordering as SelectByLeadID. OFFSET/FETCH needs this ORDER BY to page
            // deterministically.
            sql.AppendLine("ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql.ToString();
            AddListParameters(datatable, vendedorSearch, clienteSearch, origemSearch, parceiroSearch, planoSearch, statusSearch, dataInicialParam, dataFinalParam);

            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            // When the page comes back empty, or the query fails, recordsTotal and recordsFiltered
            // keep their incoming values.
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                    list.Add(Map(row));

                // Example: with recordsTotal 0, 57 matching rows, start 50 and length 10, the
                // query returns 7 rows and both counters become 57.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return list;
        }

        /// <summary>
        /// Selects records in a half-open range of whole days. A start at any time on day D
        /// includes all of D, while an end on day E excludes E entirely, because both bounds are
        /// cut to DATE.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos> SelectCalendarAttendances(DateTime start, DateTime end)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT ca.*, cc.GUID AS ContatoComercialGUID, cc.Cliente, cc.Telefone, cc.CNPJCPF, cc.Email, cc.CidadeUF
                FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                INNER JOIN ContatosComerciais cc WITH (NOLOCK) ON cc.ContatoComercialID = ca.ContatoComercialID
                WHERE ca.DataAtendimento >= CONVERT(DATE, @Start)
                  AND ca.DataAtendimento < CONVERT(DATE, @End)
                ORDER BY ca.DataAtendimento, ca.HoraInicio, ca.ContatoComercialAtendimentoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end));

            return ExecuteAttendanceList();
        }

        /// <summary>
        /// Runs whatever command the caller prepared and maps every row. A failed execution yields
        /// an empty list, just like a query with no rows.
        /// </summary>
        private List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos> ExecuteAttendanceList()
        {
            var retorno = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref retorno);
            var list = new List<AcessoDados.MenuSync.ContatosComerciaisAtendimentos>();

            if (retorno.Success && dt != null)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                    list.Add(Map(row));
            }

            return list;
        }

        /// <summary>
        /// Fills the parameters for the INSERT. Text values go through DbString, so blank strings
        /// are stored as NULL and other strings are stored trimmed.
        /// </summary>
        private void AddParameters(AcessoDados.MenuSync.ContatosComerciaisAtendimentos item)
        {
            // Insert has already replaced a null GUID, so this fallback only matters if the method
            // is reached another way.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", item.GUID ?? Guid.NewGuid()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", item.ContatoComercialID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAtendimento", item.DataAtendimento.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraInicio", item.HoraInicio ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraFim", item.HoraFim ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vendedor", DbString(item.Vendedor)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", DbString(item.Origem)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parceiro", DbString(item.Parceiro)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Plano", DbString(item.Plano)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusResultado", item.StatusResultado));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", DbString(item.Observacao)));
            // Repeats Insert's fallback chain, so CadastroID is never sent as zero or negative
            // while a user ID or the system ID is available.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID > 0 ? item.CadastroID : _userBO?.UserID ?? Utils.SyncUserIDSistema));
        }

        private void AddListParameters(
            DataTableAjaxPostModelBO datatable,
            string vendedor,
            string cliente,
            string origem,
            string parceiro,
            string plano,
            string status,
            DateTime? dataInicial,
            DateTime? dataFinal)
        {
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            // Any length of 0 or less, such as -1, becomes a page of 10 rows.
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length <= 0 ? 10 : datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrWhiteSpace(datatable.search.value) ? datatable.search.value.Trim() : string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Vendedor", vendedor ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Cliente", cliente ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Origem", origem ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Parceiro", parceiro ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Plano", plano ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", status ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataInicial", dataInicial ?? (object)DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataFinal", dataFinal ?? (object)DBNull.Value);
        }

        /// <summary>
        /// Returns the trimmed search.value of the first column whose data name matches. It returns
        /// an empty string when the column, its search object or its value is missing or blank.
        /// </summary>
        private static string GetColumnSearch(DataTableAjaxPostModelBO datatable, string name)
        {
            var column = datatable?.columns?.Find(x => x.data == name);
            return column?.search != null && !string.IsNullOrWhiteSpace(column.search.value) ? column.search.value.Trim() : string.Empty;
        }

        /// <summary>
        /// Reads the regex field of the column's search object as a second value. A blank field or
        /// the text "false" in any letter case counts as absent.
        /// </summary>
        private static string GetColumnSearchRegex(DataTableAjaxPostModelBO datatable, string name)
        {
            var column = datatable?.columns?.Find(x => x.data == name);
            return column?.search != null && !string.IsNullOrWhiteSpace(column.search.regex) && column.search.regex.ToLower() != "false"
                ? column.search.regex.Trim()
                : string.Empty;
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into DBNull and trims everything else. Inserts
        /// and ExistsEquivalent both rely on it for consistent comparisons.
        /// </summary>
        private static object DbString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Requires every listed column to exist in the row, which holds because each feeding query
        /// selects ca.* plus the same contact columns. DataRow.Field throws when a non-nullable
        /// type such as long, int or DateTime meets a NULL value.
        /// </summary>
        private static AcessoDados.MenuSync.ContatosComerciaisAtendimentos Map(System.Data.DataRow row)
        {
            return new AcessoDados.MenuSync.ContatosComerciaisAtendimentos
            {
                ContatoComercialAtendimentoID = row.Field<long>("ContatoComercialAtendimentoID"),
                GUID = row.Field<Guid?>("GUID"),
                ContatoComercialID = row.Field<long>("ContatoComercialID"),
                DataAtendimento = row.Field<DateTime>("DataAtendimento"),
                HoraInicio = row.Field<TimeSpan?>("HoraInicio"),
                HoraFim = row.Field<TimeSpan?>("HoraFim"),
                Vendedor = row.Field<string>("Vendedor"),
                Origem = row.Field<string>("Origem"),
                Parceiro = row.Field<string>("Parceiro"),
                Plano = row.Field<string>("Plano"),
                StatusResultado = row.Field<int>("StatusResultado"),
                Observacao = row.Field<string>("Observacao"),
                CadastroID = row.Field<int>("CadastroID"),
                DataCadastro = row.Field<DateTime>("DataCadastro"),
                ContatoComercialGUID = row.Field<Guid?>("ContatoComercialGUID"),
                Cliente = row.Field<string>("Cliente"),
                Telefone = row.Field<string>("Telefone"),
                CNPJCPF = row.Field<string>("CNPJCPF"),
                Email = row.Field<string>("Email"),
                CidadeUF = row.Field<string>("CidadeUF")
            };
        }
    }
}
