/*
 * Holds one row of per-state ICMS rates for an ICMS category as a plain property bag, with no
 * checks or defaults of its own. The only computed member, Estado, turns UF into the state's name
 * through UFNomes. The Aliquota, reduction and ad rem fields are stored as given.
 */
using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Per-UF ICMS rates of an NF-e/NFC-e ICMS category (table CategoriaICMSModelo5565_UFs, child
    /// of CategoriaICMSModelo5565 through CategoriaICMSID).
    /// </summary>
    public class CategoriaICMSModelo5565_UFs
    {
        public long ID { get; set; }
        public Guid GUID { get; set; }
        public long CategoriaICMSID { get; set; }
        public string UF { get; set; }
        public decimal Aliquota { get; set; }
        public decimal AliquotaCreditoSimplesNacional { get; set; }
        public decimal IVA { get; set; }
        public decimal Reducao { get; set; }
        public decimal ReducaoST { get; set; }
        public bool ReduzConsumidorFinal { get; set; }
        public decimal AliquotaFCP { get; set; }
        public bool ZerarBC { get; set; }
        public bool ZerarBCST { get; set; }
        public decimal Aliquota_adRem_ICMS { get; set; }
        public decimal Aliquota_adRem_ICMS_Reten { get; set; }
        public decimal Percentual_Reducao_Aliquota_AdRem { get; set; }
        public string Motivo_Reducao_AdRem { get; set; }
        public decimal Aliquota_adRem_ICMS_Retido { get; set; }
        public int CadastroID { get; set; }
        /// <summary>
        /// Stored next to CadastroID as a separate text value; nothing in this class keeps the two
        /// in step.
        /// </summary>
        public string Cadastro { get; set; }
        public DateTime DataCadastro { get; set; }

        /// <summary>State name of UF ("SP" gives "São Paulo").</summary>
        public string Estado => UFNomes.Nome(UF);
    }
}
