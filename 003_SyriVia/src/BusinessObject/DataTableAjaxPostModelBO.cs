/*
 * Carries the paging, sorting and search values that a table widget posts to the server, plus a
 * few optional filter fields, so one object can be bound from the request. It holds data only,
 * with no logic.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.BusinessObject
{
    public class DataTableAjaxPostModelBO
    {
        public int draw { get; set; }
        public int start { get; set; }
        //how many items to get starting from 'start'
        public int length { get; set; }
        public List<Column> columns { get; set; }
        public Search search { get; set; }
        public List<Order> order { get; set; }
        /// <summary>
        /// Both counts are long, so totals beyond the int range still fit.
        /// </summary>
        public long recordsTotal { get; set; }
        public long recordsFiltered { get; set; }
        public string? searching { get; set; }
        public string? AvisoErroCancelamentoIDs { get; set; }
        public bool? PossuiItemSVA { get; set; }
        public long? PessoaPagadoraId { get; set; }
        public int? EmpresaId { get; set; }
    }

    public class Column
    {
        public string data { get; set; }
        public string name { get; set; }
        public bool searchable { get; set; }
        public bool orderable { get; set; }
        public Search search { get; set; }
    }

    public class Search
    {
        public string value { get; set; }
        public string regex { get; set; }
    }

    public class Order
    {
        public int column { get; set; }
        public string dir { get; set; }
    }
}
