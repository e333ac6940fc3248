/*
 * Holds one FUST or FUNTTEL tax entry of an invoice item, with a base, a rate and a value, linked
 * by NFItenID and NotaFiscalID; an item keeps these entries in a list. The sample shows the rate
 * as a percentage: 212433.43 × 0.6 / 100 gives 1274.60. This class stores the three figures
 * without computing any of them.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region itens_FUST_FUNTTEL

    #region Exemplo
    /*
<det nItem="1">
	<serv>
		<impostoDevol>
			<FUST>
				<vBCFUST>212433.43</vBCFUST>
				<pFUST>0.6</pFUST>
				<vFUST>1274.60</vFUST>
			</FUST>
			<FUNTTEL>
				<vBCFUNTTEL>212433.43</vBCFUNTTEL>
				<pFUNTTEL>0.155</pFUNTTEL>
				<vFUNTTEL>329.27</vFUNTTEL>
			</FUNTTEL>
		</impostoDevol>
	</serv>
</det>
*/
    #endregion

    public class NFModelo62_itens_FUST_FUNTTEL
    {
        #region atributos
        private long iD = new();
        public Guid GUID { get; set; }
        private long nFItenID = new();
        private long notaFiscalID;
        /// <summary>
        /// Tipo is free text and has no normalising helper like the PIS/COFINS one, so case and
        /// spaces count when it is compared.
        /// </summary>
        private string tipo;    //FUST ou FUNTTEL
        private decimal aliquota = new();    //pFUST ou pFUNTTEL
        private decimal baseCalculo = new();    //vBCFUST ou vBCFUNTTEL
        private decimal valor = new();    //vFUST ou vFUNTTEL
        #endregion

        #region propriedades adicionais

        public long ID { get => iD; set => iD = value; }
        public long NFItenID { get => nFItenID; set => nFItenID = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Tipo { get => tipo; set => tipo = value; }
        public decimal Aliquota { get => aliquota; set => aliquota = value; }
        public decimal BaseCalculo { get => baseCalculo; set => baseCalculo = value; }
        public decimal Valor { get => valor; set => valor = value; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        #endregion
    }
    #endregion
}
