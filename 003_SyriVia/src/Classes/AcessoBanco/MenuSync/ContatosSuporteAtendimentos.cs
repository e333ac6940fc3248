/*
 * Stores and queries support attendance records in ContatosSuporteAtendimentos through one
 * Connection whose command is reset and refilled by every call, so an instance serves one call at
 * a time. Insert and Update share AddParameters, which normalizes dates and text before binding,
 * and both refuse to run without a UsuarioBO. The reads return objects built by Map: one row by
 * GUID, a calendar range, the distinct types, and a filtered, sorted page for a
 * DataTableAjaxPostModelBO grid request, whose column searches become SQL parameters and whose
 * recordsTotal and recordsFiltered are written back.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.MenuSync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.MenuSync
{
    public class ContatosSuporteAtendimentos
    {
        private readonly Connection _cn;
        private readonly UsuarioBO _userBO;

        public ContatosSuporteAtendimentos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Fills defaults on the caller's item before binding: a new GUID when missing, today's
        /// date when DataAtendimento is unset, and the user's ID or Utils.SyncUserIDSistema as
        /// CadastroID. The OUTPUT row then writes the generated ID and the stored GUID back into
        /// item through ref.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.MenuSync.ContatosSuporteAtendimentos item)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

            if (item.GUID == null || item.GUID == Guid.Empty)
                item.GUID = Guid.NewGuid();

            // DateTime.MinValue marks an unset date; it is replaced with today on the item,
            // matching what AddParameters would bind.
            if (item.DataAtendimento == DateTime.MinValue)
                item.DataAtendimento = DateTime.Today;

            if (item.CadastroID <= 0)
                item.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO ContatosSuporteAtendimentos
                    (GUID, DataAtendimento, HoraInicio, HoraFim, Entrada, Chamadas, Modelo, CNPJContato, Tipo, Descricao, SuporteResponsavel, CadastroID)
                OUTPUT INSERTED.ContatoSuporteAtendimentoID, INSERTED.GUID
                VALUES
                    (@GUID, @DataAtendimento, @HoraInicio, @HoraFim, @Entrada, @Chamadas, @Modelo, @CNPJContato, @Tipo, @Descricao, @SuporteResponsavel, @CadastroID)";

            AddParameters(item);

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                item.ContatoSuporteAtendimentoID = Convert.ToInt64(dt.Rows[0]["ContatoSuporteAtendimentoID"]);
                item.GUID = (Guid)dt.Rows[0]["GUID"];
            }

            return err;
        }

        /// <summary>
        /// Rewrites the editable columns of the row matched by ContatoSuporteAtendimentoID and
        /// stamps DataAtualizacao with the server clock; GUID and CadastroID are left as stored
        /// even though AddParameters binds them. Unlike Insert, no defaults are written back to
        /// item, and an ID that matches nothing updates no rows.
        /// </summary>
        public ErrorComando Update(AcessoDados.MenuSync.ContatosSuporteAtendimentos item)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContatosSuporteAtendimentos
                   SET DataAtendimento = @DataAtendimento,
                       HoraInicio = @HoraInicio,
                       HoraFim = @HoraFim,
                       Entrada = @Entrada,
                       Chamadas = @Chamadas,
                       Modelo = @Modelo,
                       CNPJContato = @CNPJContato,
                       Tipo = @Tipo,
                       Descricao = @Descricao,
                       SuporteResponsavel = @SuporteResponsavel,
                       DataAtualizacao = GETDATE()
                 WHERE ContatoSuporteAtendimentoID = @ContatoSuporteAtendimentoID";

            AddParameters(item);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoSuporteAtendimentoID", item.ContatoSuporteAtendimentoID));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns null when no row matches or the query fails; TOP 1 keeps a single row if a GUID
        /// appears more than once.
        /// </summary>
        public AcessoDados.MenuSync.ContatosSuporteAtendimentos SelectByGUID(Guid guid)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                FROM ContatosSuporteAtendimentos WITH (NOLOCK)
                WHERE GUID = @GUID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (!err.Success || dt == null || dt.Rows.Count == 0)
                return null;

            return Map(dt.Rows[0]);
        }

        /// <summary>
        /// Trimming before DISTINCT collapses values that differ only by surrounding spaces, e.g. "
        /// Remoto" and "Remoto" give one entry, and blank or NULL types are left out. A failed
        /// query throws instead of returning an empty list.
        /// </summary>
        public List<string> SelectDistinctTypes()
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT LTRIM(RTRIM(Tipo)) AS Tipo
                FROM ContatosSuporteAtendimentos
                WHERE Tipo IS NOT NULL AND LTRIM(RTRIM(Tipo)) <> N''
                ORDER BY Tipo";

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            if (!err.Success)
                throw new InvalidOperationException("Não foi possível carregar os tipos de atendimento de suporte.");
            
            List<string> result = new List<string>();

            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(row.Field<string>("Tipo"));
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one page for a grid request, replacing a null request with a default one. Each
        /// column filter is looked up by the column's data name, and an empty string means no
        /// filter.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosSuporteAtendimentos> SelectDataToDatatableAttendances(DataTableAjaxPostModelBO datatable)
        {
            if (datatable == null)
                datatable = new DataTableAjaxPostModelBO();

            List<AcessoDados.MenuSync.ContatosSuporteAtendimentos> result = new List<AcessoDados.MenuSync.ContatosSuporteAtendimentos>();
            string entradaSearch = GetColumnSearch(datatable, "Entrada");
            string chamadasSearch = GetColumnSearch(datatable, "Chamadas");
            string modeloSearch = GetColumnSearch(datatable, "Modelo");
            string cnpjContatoSearch = GetColumnSearch(datatable, "CNPJContato");
            string tipoSearch = GetColumnSearch(datatable, "Tipo");
            string suporteSearch = GetColumnSearch(datatable, "SuporteResponsavel");
            // The DataAtendimento column carries a range: its search value is the start date and
            // its regex field the end date. Each bound enters the SQL only when its text yields a
            // date through GetValue.
            string dataAtendimentoSearch = GetColumnSearch(datatable, "DataAtendimento");
            string dataAtendimentoRegex = GetColumnSearchRegex(datatable, "DataAtendimento");
            DateTime? dataInicial = dataAtendimentoSearch.GetValue<DateTime?>();
            DateTime? dataFinal = dataAtendimentoRegex.GetValue<DateTime?>();

            // Shared FROM/WHERE for both the count and the page. Each text filter reads "@x = ''
            // OR ...", so an empty parameter switches it off. Chamadas goes through TRY_CONVERT,
            // so text that does not convert to BIT yields NULL and matches no row. CNPJContato is
            // tried as a plain substring, then with both sides passed through each database
            // function, each of those only when the function's result for the search keeps at
            // least 3 characters.
            string sqlWhere = $@"
                FROM ContatosSuporteAtendimentos sa WITH (NOLOCK)
                WHERE 1 = 1
                  {(dataInicial.HasValue ? " AND CAST(sa.DataAtendimento AS DATE) >= CAST(@DataInicial AS DATE)" : string.Empty)}
                  {(dataFinal.HasValue ? " AND CAST(sa.DataAtendimento AS DATE) <= CAST(@DataFinal AS DATE)" : string.Empty)}
                  AND (@Entrada = '' OR sa.Entrada = @Entrada)
                  AND (@Chamadas = '' OR sa.Chamadas = TRY_CONVERT(BIT, @Chamadas))
                  AND (@Modelo = '' OR sa.Modelo = @Modelo)
                  AND (@CNPJContato = ''
                       OR sa.CNPJContato LIKE '%' + @CNPJContato + '%'
                       OR (LEN(dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJContato)) >= 3 AND dbo.fn_NormalizaDocumentoAlfanumerico(ISNULL(sa.CNPJContato, '')) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJContato) + '%')
                       OR (LEN(dbo.fn_FiltraNumeros(@CNPJContato)) >= 3 AND dbo.fn_FiltraNumeros(ISNULL(sa.CNPJContato, '')) LIKE '%' + dbo.fn_FiltraNumeros(@CNPJContato) + '%'))
                  AND (@Tipo = '' OR sa.Tipo = @Tipo)
                  AND (@SuporteResponsavel = '' OR sa.SuporteResponsavel LIKE '%' + @SuporteResponsavel + '%')
                  AND (@Search = ''
                       OR sa.Entrada LIKE '%' + @Search + '%'
                       OR sa.Modelo LIKE '%' + @Search + '%'
                       OR sa.CNPJContato LIKE '%' + @Search + '%'
                       OR sa.Tipo LIKE '%' + @Search + '%'
                       OR sa.Descricao LIKE '%' + @Search + '%'
                       OR sa.SuporteResponsavel LIKE '%' + @Search + '%')";

            // When recordsTotal is 0 the total is counted in the same batch into @QuantidadeTotal;
            // otherwise the caller's known total is written into the SELECT as a literal and the
            // count is skipped. The count uses the same filtered WHERE as the page.
            StringBuilder sb = new StringBuilder();
            if (datatable.recordsTotal == 0)
            {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1)");
                sb.AppendLine(sqlWhere + ");");
            }

            // COUNT_BIG(1) OVER() is computed over all filtered rows before OFFSET/FETCH applies,
            // so Resultados is the filtered count, not the page size.
            sb.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       sa.*");
            sb.AppendLine(sqlWhere);
            // Newest first; the ID tie-breaker gives a fixed order so rows do not shift between
            // pages.
            sb.AppendLine("ORDER BY sa.DataAtendimento DESC, sa.HoraInicio DESC, sa.ContatoSuporteAtendimentoID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sb.ToString();
            AddListParameters(datatable, entradaSearch, chamadasSearch, modeloSearch, cnpjContatoSearch, tipoSearch, suporteSearch, dataInicial, dataFinal);

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // Counts are read only when the page has rows; an empty page, e.g. a start past the
            // last row, leaves recordsTotal and recordsFiltered as they came in the request.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(Map(row));
                }

                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return result;
        }

        /// <summary>
        /// Returns rows from start's date up to but not including end's date, e.g. the first of a
        /// month and the first of the next yield that one month. CONVERT(DATE) drops the time of
        /// both bounds. A failed query throws rather than returning an empty list.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosSuporteAtendimentos> SelectCalendarAttendances(DateTime start, DateTime end)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT *
                FROM ContatosSuporteAtendimentos
                WHERE DataAtendimento >= CONVERT(DATE, @Start)
                  AND DataAtendimento < CONVERT(DATE, @End)
                ORDER BY DataAtendimento, HoraInicio, ContatoSuporteAtendimentoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            if (!err.Success || dt == null)
                throw new InvalidOperationException("Não foi possível carregar os atendimentos do calendário de suporte.");
            
            List<AcessoDados.MenuSync.ContatosSuporteAtendimentos> result = new List<AcessoDados.MenuSync.ContatosSuporteAtendimentos>();

            if (err.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(Map(row));
                }
            }

            return result;
        }

        /// <summary>
        /// Shared by Insert and Update. Required text columns get an empty string rather than NULL
        /// through RequiredString, while CNPJContato may be NULL through DbString. DataAtendimento
        /// is cut to its date part, and MinValue becomes today.
        /// </summary>
        private void AddParameters(AcessoDados.MenuSync.ContatosSuporteAtendimentos item)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", item.GUID ?? Guid.NewGuid()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAtendimento", item.DataAtendimento == DateTime.MinValue ? DateTime.Today : item.DataAtendimento.Date));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraInicio", item.HoraInicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HoraFim", item.HoraFim));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Entrada", RequiredString(item.Entrada)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chamadas", item.Chamadas));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", RequiredString(item.Modelo)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJContato", DbString(item.CNPJContato)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", RequiredString(item.Tipo)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", RequiredString(item.Descricao)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SuporteResponsavel", RequiredString(item.SuporteResponsavel)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID > 0 ? item.CadastroID : (_userBO?.UserID ?? Utils.SyncUserIDSistema)));
        }

        /// <summary>
        /// AddWithValue infers the SQL types from the values. Null filters become empty strings
        /// because the WHERE tests each one against ''. A length of 0 or less falls back to 10
        /// rows, and start is passed as given.
        /// </summary>
        private void AddListParameters(DataTableAjaxPostModelBO datatable, string entrada, string chamadas, string modelo, string cnpjContato, string tipo, string suporte, DateTime? dataInicial, DateTime? dataFinal)
        {
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length <= 0 ? 10 : datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null && !string.IsNullOrWhiteSpace(datatable.search.value) ? datatable.search.value.Trim() : string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Entrada", entrada ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Chamadas", chamadas ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", modelo ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJContato", cnpjContato ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Tipo", tipo ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@SuporteResponsavel", suporte ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataInicial", (object)dataInicial ?? DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataFinal", (object)dataFinal ?? DBNull.Value);
        }

        /// <summary>
        /// Takes the first column whose data equals name exactly and returns its trimmed search
        /// value, or an empty string when the request, the column list, the column or its search is
        /// missing or blank.
        /// </summary>
        private static string GetColumnSearch(DataTableAjaxPostModelBO datatable, string name)
        {
            Column column = datatable?.columns?.Find(x => x.data == name);
            return column?.search != null && !string.IsNullOrWhiteSpace(column.search.value)
                ? column.search.value.Trim()
                : string.Empty;
        }

        /// <summary>
        /// Reads the regex field as a second value for the column: blank text and "false" in any
        /// letter case, e.g. "False", give an empty string; anything else comes back trimmed.
        /// </summary>
        private static string GetColumnSearchRegex(DataTableAjaxPostModelBO datatable, string name)
        {
            Column column = datatable?.columns?.Find(x => x.data == name);
            return column?.search != null && !string.IsNullOrWhiteSpace(column.search.regex) && column.search.regex.ToLower() != "false"
                ? column.search.regex.Trim()
                : string.Empty;
        }

        /// <summary>
        /// Blank becomes NULL and other text is trimmed; used for CNPJContato, the one text column
        /// that may stay empty.
        /// </summary>
        private static object DbString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Blank becomes an empty string rather than NULL, e.g. null or "  " gives "", and other
        /// text is trimmed.
        /// </summary>
        private static string RequiredString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// HoraInicio and HoraFim are read as TimeSpan and Chamadas as bool; the non-nullable
        /// fields throw InvalidCastException when their column is NULL.
        /// </summary>
        private static AcessoDados.MenuSync.ContatosSuporteAtendimentos Map(DataRow row)
        {
            return new AcessoDados.MenuSync.ContatosSuporteAtendimentos
            {
                ContatoSuporteAtendimentoID = row.Field<long>("ContatoSuporteAtendimentoID"),
                GUID = row.Field<Guid?>("GUID"),
                DataAtendimento = row.Field<DateTime>("DataAtendimento"),
                HoraInicio = row.Field<TimeSpan>("HoraInicio"),
                HoraFim = row.Field<TimeSpan>("HoraFim"),
                Entrada = row.Field<string>("Entrada"),
                Chamadas = row.Field<bool>("Chamadas"),
                Modelo = row.Field<string>("Modelo"),
                CNPJContato = row.Field<string>("CNPJContato"),
                Tipo = row.Field<string>("Tipo"),
                Descricao = row.Field<string>("Descricao"),
                SuporteResponsavel = row.Field<string>("SuporteResponsavel"),
                CadastroID = row.Field<int>("CadastroID"),
                DataCadastro = row.Field<DateTime>("DataCadastro"),
                DataAtualizacao = row.Field<DateTime?>("DataAtualizacao")
            };
        }
    }
}
