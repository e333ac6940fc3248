using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Per-UF ICMS rates and deferral (diferimento) rules of an NFCom ICMS category (table
    /// CategoriaICMSModelo62_UFs, child of CategoriaICMSModelo62 through CategoriaICMSModelo62ID).
    /// </summary>
    public class CategoriaICMSModelo62_UFs
    {
        public long ID { get; set; }
        public Guid GUID { get; set; }
        public long CategoriaICMSModelo62ID { get; set; }
        public string UF { get; set; }
        public decimal Aliquota { get; set; }
        public decimal AliquotaCreditoSimplesNacional { get; set; }
        public decimal Reducao { get; set; }
        public decimal AliquotaFCP { get; set; }
        /// <summary>State registration in the destination UF, or null.</summary>
        public string IE_UF_Destino { get; set; }
        public bool DefinirDiferimento { get; set; }
        public decimal PercentualDiferimento { get; set; }
        /// <summary>How the deferral base is formed: 1 normal, 2 "por dentro" (NFModelo62DiferimentoPolicy).</summary>
        public int FormacaoBaseDiferimento { get; set; }
        public bool IncluirFCPDiferimento { get; set; }
        public int CadastroID { get; set; }
        public string Cadastro { get; set; }
        public DateTime DataCadastro { get; set; }

        /// <summary>State name of UF ("SP" gives "São Paulo").</summary>
        public string Estado => UFNomes.Nome(UF);
    }
}
