using NFModelo5565_lib.ItemNF.Impostos;

namespace NFModelo5565_lib
{
    /// <summary>One item (det): the product and its taxes.</summary>
    [System.Serializable]
    public class ItemNFe
    {
        /// <summary>nItem; the serializer renumbers the items from 1 on every write.</summary>
        public int N_Item { get; set; }
        public Produto Produto { get; set; }
        public ICMS ICMS { get; set; }
        public ICMSINTERESTAUAL ICMSInter { get; set; }
        public IPI IPI { get; set; }
        public II II { get; set; }
        public PIS PIS { get; set; }
        public PISST PIS_ST { get; set; }
        public COFINS COFINS { get; set; }
        public COFINSST COFINS_ST { get; set; }
        public ISSQN ISSQN { get; set; }
        public IS IS { get; set; }
        public IBSCBS IBSCBS { get; set; }
        /// <summary>impostoDevol: returned-goods percentage and the IPI returned with it.</summary>
        public decimal Percentual_IPI_Devolvido { get; set; }
        public decimal Valor_IPI_Devolvido { get; set; }
        public InformacoesAdicionaisProd Informacao_Adic { get; set; }
    }
}
