/*
 * Holds one destination-state entry of the NF62 partilha list. It stores the destination UF and
 * its state registration, the ICMS and FCP rates there, and the audit fields, with no checks on
 * any value.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Configuracoes
{
    public class ConfiguracoesNF62Partilha
    {
        //GERAL
        private int configuracoesNF62PartilhaID;
        private long configuracaoID;
        private int empresaID;
        private string uFDest;
        private string iEUFDest;
        /// <summary>
        /// Rates are plain decimals stored as given, so whether they hold percentages or fractions
        /// depends on the code that fills them.
        /// </summary>
        private decimal aliquotaICMSDest;
        private decimal aliquotaFCPDest;

        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;

        #region GETSET
        public int ConfiguracoesNF62PartilhaID { get => configuracoesNF62PartilhaID; set => configuracoesNF62PartilhaID = value; }
        public long ConfiguracaoID { get => configuracaoID; set => configuracaoID = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string UFDest { get => uFDest; set => uFDest = value; }
        public string IEUFDest { get => iEUFDest; set => iEUFDest = value; }

        public decimal AliquotaICMSDest { get => aliquotaICMSDest; set => aliquotaICMSDest = value; }
        public decimal AliquotaFCPDest { get => aliquotaFCPDest; set => aliquotaFCPDest = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public string GeradoEm => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        public string GeradoPor => cadastro;
        #endregion
    }

}
