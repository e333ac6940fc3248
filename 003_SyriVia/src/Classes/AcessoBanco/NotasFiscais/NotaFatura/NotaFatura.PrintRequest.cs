/*
 * Turns a print command into a DataTables-style paging request. CreatePrintDataTableRequest passes
 * an existing request through unchanged. Any other object has its public properties read by name
 * through reflection. Each filter becomes one searchable column, and range filters carry their
 * upper bound in the column's regex field. A sort column is appended last, with an order entry
 * pointing at it by index.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Reflection;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;
using System.Net.Mail;
using System.Net.Mime;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura
{
    public partial class NotaFatura
    {
        private static DataTableAjaxPostModelBO CreatePrintDataTableRequest(object command)
        {
            // An object that is already a request skips all mapping below.
            if (command is DataTableAjaxPostModelBO request)
                return request;

            // Paging is fixed at start 0 and length 10, and the command's Search property becomes
            // the global search text.
            request = new DataTableAjaxPostModelBO
            {
                start = 0,
                length = 10,
                search = new Search { value = GetPrintCommandValue(command, "Search") },
                columns = new List<Column>(),
                order = new List<Order>()
            };

            // Command property names differ from column names (Status feeds Cancelado, Cidade
            // feeds MunicipioID), and columns are added in this fixed order.
            AddPrintFilterColumn(request, "Cancelado", GetPrintCommandValue(command, "Status"));
            AddPrintFilterColumn(
                request,
                "NumeroNF",
                GetPrintCommandValue(command, "NumeroNFInicial"),
                GetPrintCommandValue(command, "NumeroNFFinal"));
            AddPrintFilterColumn(request, "RazaoSocial", GetPrintCommandValue(command, "RazaoSocial"));
            AddPrintFilterColumn(request, "CNPJCPF", GetPrintCommandValue(command, "CNPJCPF"));
            AddPrintFilterColumn(
                request,
                "DataEmissao",
                GetPrintCommandValue(command, "EmissaoInicial"),
                GetPrintCommandValue(command, "EmissaoFinal"));
            AddPrintFilterColumn(
                request,
                "DataPrestacao",
                GetPrintCommandValue(command, "PrestacaoInicial"),
                GetPrintCommandValue(command, "PrestacaoFinal"));
            AddPrintFilterColumn(request, "UF", GetPrintCommandValue(command, "Estado"));
            AddPrintFilterColumn(request, "MunicipioID", GetPrintCommandValue(command, "Cidade"));
            AddPrintFilterColumn(request, "TipoEmpresa", GetPrintCommandValue(command, "Pessoa"));
            AddPrintFilterColumn(request, "DescricaoServico", GetPrintCommandValue(command, "Descricao"));
            AddPrintFilterColumn(
                request,
                "DataCadastro",
                GetPrintCommandValue(command, "DataIni"),
                GetPrintCommandValue(command, "DataFim"));

            string orderColumn = NormalizePrintOrderColumn(GetPrintCommandValue(command, "OrderColumn"));
            // Captured before the Add so the order entry points at the sort column; after the
            // eleven filter columns above it is 11.
            int orderColumnIndex = request.columns.Count;

            request.columns.Add(new Column
            {
                data = orderColumn,
                orderable = true,
                search = new Search()
            });

            // The direction is copied as read, so a missing Order property yields an empty dir.
            request.order.Add(new Order
            {
                column = orderColumnIndex,
                dir = GetPrintCommandValue(command, "Order")
            });

            return request;
        }

        private static void AddPrintFilterColumn(
            DataTableAjaxPostModelBO request,
            string columnName,
            string value,
            string endValue = "")
        {
            // The lower or only value goes in search.value and a range's upper bound in
            // search.regex; single-value filters get an empty regex, and nulls become empty
            // strings.
            request.columns.Add(new Column
            {
                data = columnName,
                searchable = true,
                orderable = true,
                search = new Search { value = value ?? string.Empty, regex = endValue ?? string.Empty }
            });
        }

        private static string GetPrintCommandValue(object command, string propertyName)
        {
            if (command == null || string.IsNullOrWhiteSpace(propertyName))
                return string.Empty;

            // The lookup is case-insensitive, and a missing property leaves property null, which
            // becomes an empty string below.
            var property = command.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

            // Invariant culture keeps formatted dates and numbers independent of the thread's
            // culture.
            return Convert.ToString(property?.GetValue(command), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string NormalizePrintOrderColumn(string orderColumn)
        {
            string normalized = (orderColumn ?? string.Empty).Trim();

            // Keeps only the text after the last dot, so "nf.NumeroNF" becomes "NumeroNF"; a
            // trailing dot, as in "nf.", leaves the string unchanged.
            int aliasSeparator = normalized.LastIndexOf('.');
            if (aliasSeparator >= 0 && aliasSeparator < normalized.Length - 1)
                normalized = normalized.Substring(aliasSeparator + 1);

            // Blank input, including null, sorts by NotaFaturaID.
            return string.IsNullOrWhiteSpace(normalized) ? "NotaFaturaID" : normalized;
        }
    }
}
