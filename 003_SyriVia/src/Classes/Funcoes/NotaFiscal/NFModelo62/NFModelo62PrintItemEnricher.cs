/*
 * Attaches tax detail records to invoice items in place, matching each record to an item by
 * NFItenID. Each detail collection is first grouped into a dictionary keyed by item ID. ICMS,
 * interstate ICMS, retention and IBS/CBS keep only the record with the lowest ID per item, while
 * PIS/COFINS and FUST/FUNTTEL keep all records ordered by ID. Items with no matching record keep
 * their existing values.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

    public static class NFModelo62PrintItemEnricher
    {
        public static void Attach(
            IList<NFModelo62_Itens> itens,
            IEnumerable<NFModelo62_Itens_ICMS> itensIcms,
            IEnumerable<NFModelo62_itens_PIS_COFINS> itensPisCofins,
            IEnumerable<NFModelo62_Itens_ICMS_InterEstaduais> itensIcmsInter = null,
            IEnumerable<NFModelo62_itens_FUST_FUNTTEL> itensFustFunttel = null,
            IEnumerable<NFModelo62_itens_RetTrib> itensRetencao = null,
            IEnumerable<NFModelo62_Itens_IBSCBS> itensIbsCbs = null)
        {
            // Returns before any grouping, so the detail collections are never enumerated when
            // there are no items.
            if (itens == null || itens.Count == 0)
                return;

            var icmsByItem = GroupSingle(itensIcms,
                item => item.NFItenID,
                item => item.ID);

            var pisCofinsByItem = GroupMany(itensPisCofins,
                item => item.NFItenID,
                item => item.ID);

            var icmsInterByItem = GroupSingle(itensIcmsInter,
                item => item.NFItenID,
                item => item.ID);

            var fustFunttelByItem = GroupMany(itensFustFunttel,
                item => item.NFItenID,
                item => item.ID);

            var retencaoByItem = GroupSingle(itensRetencao,
                item => item.NFItenID,
                item => item.ID);

            var ibsCbsByItem = GroupSingle(itensIbsCbs,
                item => item.NFItenID,
                item => item.ID);

            foreach (var item in itens.Where(item => item != null))
            {
                if (icmsByItem.TryGetValue(item.NFItenID, out var icms))
                    item.Itens_ICMS = icms;

                if (pisCofinsByItem.TryGetValue(item.NFItenID, out var pisCofins))
                {
                    item.Itens_Pis_Cofins = pisCofins;
                    // SortPisCofins runs only when a PIS/COFINS list was just assigned to this
                    // item.
                    item.SortPisCofins();
                }

                if (icmsInterByItem.TryGetValue(item.NFItenID, out var icmsInter))
                    item.Itens_ICMS_InterEstaduais = icmsInter;

                if (fustFunttelByItem.TryGetValue(item.NFItenID, out var fustFunttel))
                    item.Itens_FUST_FUNTTEL = fustFunttel;

                if (retencaoByItem.TryGetValue(item.NFItenID, out var retencao))
                    item.Itens_RetTrib = retencao;

                if (ibsCbsByItem.TryGetValue(item.NFItenID, out var ibsCbs))
                    item.Itens_IBSCBS = ibsCbs;
            }
        }

        /// <summary>
        /// A null source yields an empty dictionary, and null entries are dropped. Per item ID the
        /// lowest-ID record wins: records with IDs 9 and 4 for item 1 map item 1 to the record with
        /// ID 4. Because OrderBy is stable, equal IDs keep their source order.
        /// </summary>
        private static Dictionary<long, T> GroupSingle<T>(
            IEnumerable<T> source,
            Func<T, long> itemId,
            Func<T, long> orderId) where T : class
        {
            return (source ?? Enumerable.Empty<T>())
                .Where(item => item != null)
                .GroupBy(itemId)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(orderId).First());
        }

        /// <summary>
        /// Same grouping as GroupSingle, but keeps every record for each item as a new list sorted
        /// by ID.
        /// </summary>
        private static Dictionary<long, List<T>> GroupMany<T>(
            IEnumerable<T> source,
            Func<T, long> itemId,
            Func<T, long> orderId) where T : class
        {
            return (source ?? Enumerable.Empty<T>())
                .Where(item => item != null)
                .GroupBy(itemId)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderBy(orderId).ToList());
        }
    }
}
