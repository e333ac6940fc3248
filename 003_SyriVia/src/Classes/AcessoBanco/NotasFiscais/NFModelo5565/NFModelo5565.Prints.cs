/*
 * Builds the print query for these fiscal notes by turning an arbitrary command object into a
 * DataTables-style request, then hands it to the shared select routine with false as its second
 * argument. A request that already has the right type is used unchanged. Otherwise public
 * properties are read by name through reflection, and each filter becomes a column whose search
 * value holds the single or starting value and whose regex field holds the range end. The sort
 * column is appended last, so the single order entry can point at its index.
 */
using SyriVia.BusinessObject;
using System.Reflection;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectDataToDatatablePrint(dynamic datatable)
        {
            // The dynamic argument is passed as object, so any shape of command is accepted here.
            DataTableAjaxPostModelBO request = CreatePrintDataTableRequest(datatable);
            return SelectDataToDatatableCore(request, false);
        }

        private static DataTableAjaxPostModelBO CreatePrintDataTableRequest(object command)
        {
            if (command is DataTableAjaxPostModelBO request)
            {
                return request;
            }

            // Paging is fixed at the first ten rows; the search text and the cancellation-notice
            // IDs come straight from the command.
            DataTableAjaxPostModelBO dataTableRequest = new()
            {
                start = 0,
                length = 10,
                search = new Search
                {
                    value = GetPrintCommandValue(command, "Search")
                },
                columns = new List<Column>(),
                order = new List<Order>(),
                AvisoErroCancelamentoIDs = GetPrintCommandValue(command, "AvisoErroCancelamentoIDs")
            };

            // Range filters pass both bounds; single-value filters leave the end as an empty
            // string.
            AddPrintFilterColumn(dataTableRequest, "Numero", GetPrintCommandValue(command, "NumeroNFInicial"), GetPrintCommandValue(command, "NumeroNFFinal"));
            AddPrintFilterColumn(dataTableRequest, "Serie", GetPrintCommandValue(command, "Serie"));
            AddPrintFilterColumn(dataTableRequest, "DataEmissao", GetPrintCommandValue(command, "EmissaoInicial"), GetPrintCommandValue(command, "EmissaoFinal"));
            AddPrintFilterColumn(dataTableRequest, "Razao", GetPrintCommandValue(command, "RazaoSocial"));
            AddPrintFilterColumn(dataTableRequest, "CNPJCPF", GetPrintCommandValue(command, "CNPJCPF"));
            AddPrintFilterColumn(dataTableRequest, "Estado", GetPrintCommandValue(command, "Estado"));
            AddPrintFilterColumn(dataTableRequest, "Cidade", GetPrintCommandValue(command, "Cidade"));
            AddPrintFilterColumn(dataTableRequest, "TipoEmpresa", GetPrintCommandValue(command, "Pessoa"));
            AddPrintFilterColumn(dataTableRequest, "DataCadastro", GetPrintCommandValue(command, "DataIni"), GetPrintCommandValue(command, "DataFim"));
            AddPrintFilterColumn(dataTableRequest, "Status", GetPrintCommandValue(command, "Status"));

            string orderColumn = NormalizePrintOrderColumn(GetPrintCommandValue(command, "OrderColumn"));
            // Read before the Add, so it equals the new column's index: after the ten filter
            // columns above it is 10.
            int columnIndex = dataTableRequest.columns.Count;
            dataTableRequest.columns.Add(new Column
            {
                data = orderColumn,
                orderable = true,
                search = new Search()
            });

            dataTableRequest.order.Add(new Order
            {
                column = columnIndex,
                dir = GetPrintCommandValue(command, "Order")
            });

            return dataTableRequest;
        }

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

            // The lookup ignores case, so "search" or "SEARCH" match too; a missing property gives
            // null and ends as an empty string.
            PropertyInfo? property = command.GetType().GetProperty(
                propertyName,
                BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);

            object? value = property?.GetValue(command);

            // Invariant culture keeps numbers and dates formatted the same whatever the server
            // culture.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string NormalizePrintOrderColumn(string orderColumn)
        {
            string normalizedColumn = (orderColumn ?? string.Empty).Trim();

            int dotIndex = normalizedColumn.LastIndexOf('.');
            // Keeps the text after the last dot, e.g. "Nota.Numero" gives "Numero"; a trailing dot
            // as in "Nota." leaves the text unchanged.
            if (dotIndex >= 0 && dotIndex < normalizedColumn.Length - 1)
            {
                normalizedColumn = normalizedColumn[(dotIndex + 1)..];
            }

            // Blank or absent input falls back to sorting by NotaFiscalID.
            return string.IsNullOrWhiteSpace(normalizedColumn)
                ? "NotaFiscalID"
                : normalizedColumn;
        }
    }
}
