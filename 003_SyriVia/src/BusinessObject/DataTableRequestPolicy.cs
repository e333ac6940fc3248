/*
 * Cleans up a DataTables-style ajax request and then reads sort and column-filter values back out
 * of it. Normalize must run first. It replaces a null request and null columns, order and search
 * parts with empty objects, clamps paging, and trims and caps search text. The getters then build
 * on FindColumn, which matches a column's data name case-insensitively, or on the first order
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.BusinessObject
{
    public static class DataTableRequestPolicy
    {
        /// <summary>
        /// Any page size outside this set falls back to 10. For example, 20 becomes 10 and 25 stays
        /// 25.
        /// </summary>
        private static readonly HashSet<int> AllowedPageSizes = new() { 10, 25, 50, 100 };

        public static DataTableAjaxPostModelBO Normalize(DataTableAjaxPostModelBO request)
        {
            request ??= new DataTableAjaxPostModelBO();
            // A negative offset becomes 0.
            request.start = Math.Max(0, request.start);
            request.length = AllowedPageSizes.Contains(request.length) ? request.length : 10;
            request.columns ??= new List<Column>();
            request.order ??= new List<Order>();
            request.search ??= new Search();
            request.search.value = NormalizeText(request.search.value, 200);
            // The comma-separated id text is rebuilt by NormalizeIdList into distinct positive
            // ids.
            request.AvisoErroCancelamentoIDs = NormalizeIdList(request.AvisoErroCancelamentoIDs);

            foreach (var column in request.columns)
            {
                column.search ??= new Search();
                column.search.value = NormalizeText(column.search.value, 200);
                // The regex slot is trimmed and capped like the search value, because
                // GetColumnSearchEnd reads it as a second search value.
                column.search.regex = NormalizeText(column.search.regex, 200);
            }

            return request;
        }

        public static Column FindColumn(DataTableAjaxPostModelBO request, string name)
        {
            return request?.columns?.FirstOrDefault(column => string.Equals(column.data, name, StringComparison.OrdinalIgnoreCase));
        }

        public static string GetColumnSearch(DataTableAjaxPostModelBO request, string name)
        {
            return FindColumn(request, name)?.search?.value ?? string.Empty;
        }

        public static string GetColumnSearchEnd(DataTableAjaxPostModelBO request, string name)
        {
            var value = FindColumn(request, name)?.search?.regex;
            // A literal "false" in the regex slot, in any case, counts as no value and returns an
            // empty string.
            return string.Equals(value, "false", StringComparison.OrdinalIgnoreCase) ? string.Empty : value ?? string.Empty;
        }

        public static string GetRequestedOrderColumn(DataTableAjaxPostModelBO request)
        {
            var order = request?.order?.FirstOrDefault();
            // An order entry whose column index does not point into columns yields an empty string
            // rather than an exception.
            if (order == null || order.column < 0 || order.column >= request.columns.Count)
            {
                return string.Empty;
            }

            var column = request.columns[order.column];
            // A column marked not orderable yields an empty string; a null orderable flag counts
            // as orderable.
            return column?.orderable == false ? string.Empty : column?.data ?? string.Empty;
        }

        public static string GetRequestedOrderDirection(DataTableAjaxPostModelBO request)
        {
            // Only "asc", in any case, gives ascending; anything else, including no order entry,
            // gives DESC.
            return string.Equals(request?.order?.FirstOrDefault()?.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        }

        private static string NormalizeText(string value, int maximumLength)
        {
            var normalized = (value ?? string.Empty).Trim();
            // The trimmed value is cut to its first maximumLength characters, so 250 characters
            // become 200.
            return normalized.Length > maximumLength ? normalized[..maximumLength] : normalized;
        }

        private static string NormalizeIdList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Parts that fail to parse or are not above zero are dropped, and duplicates are
            // removed by parsed value in first-seen order. At most 1000 ids are kept, so " 5,
            // x,05,-3,7" becomes "5,7".
            var ids = value.Split(',')
                .Select(part => long.TryParse(part.Trim(), out var id) && id > 0 ? id.ToString() : null)
                .Where(part => part != null)
                .Distinct()
                .Take(1000);
            return string.Join(",", ids);
        }
    }
}
