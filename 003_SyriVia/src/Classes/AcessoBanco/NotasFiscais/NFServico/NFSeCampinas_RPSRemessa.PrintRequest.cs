/*
 * Builds a DataTableAjaxPostModelBO for printing from a loosely typed command object. An object
 * that already is such a request is returned unchanged. For any other command, each filter is read
 * by property name through reflection and added as a searchable column. A final order column is
 * then appended, along with one Order entry that points at it. A property the command lacks yields
 * an empty string.
 */
using System;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        private static DataTableAjaxPostModelBO CreatePrintDataTableRequest(object command)
        {
            // A ready request keeps its own paging, columns and order, and none of the defaults
            // below are applied.
            if (command is DataTableAjaxPostModelBO request)
            {
                return request;
            }

            // Built requests always start at row 0 with a length of 10.
            request = new DataTableAjaxPostModelBO
            {
                start = 0,
                length = 10,
                search = new Search
                {
                    value = GetPrintCommandValue(command, "Search")
                },
                columns = new System.Collections.Generic.List<Column>(),
                order = new System.Collections.Generic.List<Order>()
            };

            AddPrintFilterColumn(request, "Status", GetPrintCommandValue(command, "Status"));
            // Range filters send the start value as search.value and the end value as
            // search.regex.
            AddPrintFilterColumn(request, "NumeroNFe", GetPrintCommandValue(command, "NumeroNFSeInicial"), GetPrintCommandValue(command, "NumeroNFSeFinal"));
            AddPrintFilterColumn(request, "NumeroRPS", GetPrintCommandValue(command, "NumeroRPSInicial"), GetPrintCommandValue(command, "NumeroRPSFinal"));
            AddPrintFilterColumn(request, "RazaoSocialTomador", GetPrintCommandValue(command, "RazaoSocialTomador"));
            AddPrintFilterColumn(request, "CPFCNPJTomador", GetPrintCommandValue(command, "CPFCNPJTomador"));
            AddPrintFilterColumn(request, "Estado", GetPrintCommandValue(command, "Estado"));
            AddPrintFilterColumn(request, "MunicipioID", GetPrintCommandValue(command, "Cidade"));
            AddPrintFilterColumn(request, "TipoEmpresa", GetPrintCommandValue(command, "Pessoa"));
            AddPrintFilterColumn(request, "DataEmissaoRPS", GetPrintCommandValue(command, "DataIni"), GetPrintCommandValue(command, "DataFim"));

            // A qualified name such as "r.NumeroRPS" is reduced to "NumeroRPS", and an empty value
            // falls back to the ID column.
            var orderColumn = NormalizePrintOrderColumn(GetPrintCommandValue(command, "OrderColumn"));
            // The count is read before the Add, so it equals the new column's position, which is 9
            // after the nine filter columns.
            int orderColumnIndex = request.columns.Count;
            request.columns.Add(new Column
            {
                data = orderColumn,
                orderable = true,
                search = new Search()
            });

            request.order.Add(new Order
            {
                column = orderColumnIndex,
                dir = GetPrintCommandValue(command, "Order")
            });

            return request;
        }

        /// <summary>
        /// The endValue argument travels in the regex field, and null values on either side are
        /// stored as empty strings.
        /// </summary>
        private static void AddPrintFilterColumn(DataTableAjaxPostModelBO request, string columnName, string value, string endValue = "")
        {
            request.columns.Add(new Column
            {
                data = columnName,
                searchable = true,
                orderable = true,
                search = new Search
                {
                    value = value ?? string.Empty,
                    regex = endValue ?? string.Empty
                }
            });
        }

        private static string GetPrintCommandValue(object command, string propertyName)
        {
            if (command == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return string.Empty;
            }

            // The lookup ignores case and sees only public instance properties, so a missing name
            // gives null and then an empty string.
            var property = command.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            // The invariant culture keeps the text form of numbers and dates independent of the
            // thread's culture.
            return Convert.ToString(property?.GetValue(command), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string NormalizePrintOrderColumn(string orderColumn)
        {
            var safeOrderColumn = (orderColumn ?? string.Empty).Trim();
            var lastDot = safeOrderColumn.LastIndexOf('.');
            // A trailing dot, as in "Nome.", fails the second test and leaves the text whole.
            if (lastDot >= 0 && lastDot < safeOrderColumn.Length - 1)
            {
                safeOrderColumn = safeOrderColumn.Substring(lastDot + 1);
            }

            return string.IsNullOrWhiteSpace(safeOrderColumn)
                ? "NFSeCampinas_RPSRemessaID"
                : safeOrderColumn;
        }
    }
}
