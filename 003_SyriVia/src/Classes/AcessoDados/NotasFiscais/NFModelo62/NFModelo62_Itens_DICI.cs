/*
 * Holds one DICI record attached to a Modelo 62 invoice item, linked through NFItenID and
 * NotaFiscalID. It is a plain property bag with no logic, and its int fields read 0 when unset.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region DICI

    public class NFModelo62_Itens_DICI
    {
        #region atributos

        public long NFItenDiciID { get; set; }
        public Guid GUID { get; set; }
        public long NFItenID { get; set; }
        public long NotaFiscalID { get; set; }
        public int GrupoDiciBanda { get; set; }
        public int QtdeDiciBanda { get; set; }
        public int GrupoDiciTipoProduto { get; set; }
        public int GrupoDiciMeioAcesso { get; set; }
        public int GrupoDiciTipoAtendimento { get; set; }
        public int GrupoDiciTipoTecnologia { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }

        #endregion
    }
    #endregion
}
