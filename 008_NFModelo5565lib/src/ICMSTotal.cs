/*
 * Holds invoice-level ICMS totals and related tax totals as decimal fields behind plain get/set
 * properties. Nothing is validated or computed, so each value is zero until set and afterwards is
 * whatever the caller last assigned. The properties fall into groups: general totals, the
 * interstate ICMS shares, the FCP amounts, returned IPI, and the single-phase quantities with
 * their taxed values.
 */
using System;

namespace NFModelo5565_lib;

/// <summary>
/// [Serializable] lets serializers that require this attribute process the class. Every field is a
/// decimal value type, so serializing an instance carries all of the totals with it.
/// </summary>
[Serializable]
public class ICMSTotal
{
   /// <summary>
   /// Explicit parameterless constructor. It sets nothing, so every total starts at 0m, the default
   /// for decimal fields.
   /// </summary>
   public ICMSTotal() { }
   /// <summary>
   /// Backing fields, one for each property below. The properties read and assign them directly and
   /// never touch any other field.
   /// </summary>
   private decimal _bc;
   private decimal _icms;
   private decimal _bc_st;
   private decimal _st;
   private decimal _prod;
   private decimal _frete;
   private decimal _seguro;
   private decimal _desc;
   private decimal _ii;
   private decimal _ipi;
   private decimal _pis;
   private decimal _cofins;
   private decimal _outro;
   private decimal _nf;
   private decimal _icmsdeson;
   private decimal _tottrib;
   private decimal _valor_icms_fcp_uf_destino;
   private decimal _valor_icms_uf_destino;
   private decimal _valor_icms_uf_remetente;
   private decimal _valor_FCP;
   private decimal _valor_FCP_ST;
   private decimal _valor_FCP_Ret;
   private decimal _valor_IPI_Devolvido;
   /// <summary>
   /// The single-phase block keeps a quantity and a value for each of three variants: plain, _reten
   /// and _retido. The quantities are decimal, so fractional amounts are allowed.
   /// </summary>
   private decimal _qtd_tributada_bc_mono;
   private decimal _valor_tributado_bc_mono;
   private decimal _qtd_tributada_bc_mono_reten;
   private decimal _valor_tributado_bc_mono_reten;
   private decimal _qtd_tributada_bc_mono_retido;
   private decimal _valor_tributado_bc_mono_retido;

   /// <summary>
   /// Assigning one total never updates another, so callers must keep related figures consistent
   /// themselves.
   /// </summary>
   public decimal Base_Calculo { get => _bc; set => _bc = value; }
   public decimal Valor_ICMS { get => _icms; set => _icms = value; }
   public decimal Base_Calculo_ST { get => _bc_st; set => _bc_st = value; }
   public decimal Valor_ST { get => _st; set => _st = value; }
   public decimal Total_Produtos_Servicos { get => _prod; set => _prod = value; }
   public decimal Frete { get => _frete; set => _frete = value; }
   public decimal Seguro { get => _seguro; set => _seguro = value; }
   public decimal Desconto { get => _desc; set => _desc = value; }
   public decimal Imposto_Importacao { get => _ii; set => _ii = value; }
   public decimal IPI { get => _ipi; set => _ipi = value; }
   public decimal PIS { get => _pis; set => _pis = value; }
   public decimal COFINS { get => _cofins; set => _cofins = value; }
   public decimal Outro { get => _outro; set => _outro = value; }
   /// <summary>
   /// Total_NF is stored exactly as given. Nothing here checks it against the sum of the other
   /// totals.
   /// </summary>
   public decimal Total_NF { get => _nf; set => _nf = value; }
   public decimal ICMSDeson { get => _icmsdeson; set => _icmsdeson = value; }
   public decimal TotTrib { get => _tottrib; set => _tottrib = value; }

   // Informações referentes ao ICMS Interestadual
   public decimal Valor_ICMS_FCP_UF_Destino { get => _valor_icms_fcp_uf_destino; set => _valor_icms_fcp_uf_destino = value; }
   /// <summary>
   /// The destination and sender shares are separate fields. Neither is derived from the other or
   /// from Valor_ICMS_FCP_UF_Destino.
   /// </summary>
   public decimal Valor_ICMS_UF_Destino { get => _valor_icms_uf_destino; set => _valor_icms_uf_destino = value; }
   public decimal Valor_ICMS_UF_Remetente { get => _valor_icms_uf_remetente; set => _valor_icms_uf_remetente = value; }

   // Informações referentes ao Fundo de Combate a Pobreza (FCP)
   public decimal Valor_FCP { get => _valor_FCP; set => _valor_FCP = value; }
   public decimal Valor_FCP_ST { get => _valor_FCP_ST; set => _valor_FCP_ST = value; }
   public decimal Valor_FCP_Ret { get => _valor_FCP_Ret; set => _valor_FCP_Ret = value; }

   // Informações relativos à devolução de IPI
   public decimal Valor_IPI_Devolvido { get => _valor_IPI_Devolvido; set => _valor_IPI_Devolvido = value; }

   // Informações sobre ICMS na modalidade Monofasica
   public decimal Qtd_Tributada_BC_Mono { get => _qtd_tributada_bc_mono; set => _qtd_tributada_bc_mono = value; }
   public decimal Valor_Tributado_BC_Mono { get => _valor_tributado_bc_mono; set => _valor_tributado_bc_mono = value; }
   public decimal Qtd_Tributada_BC_Mono_Reten { get => _qtd_tributada_bc_mono_reten; set => _qtd_tributada_bc_mono_reten = value; }
   public decimal Valor_Tributado_BC_Mono_Reten { get => _valor_tributado_bc_mono_reten; set => _valor_tributado_bc_mono_reten = value; }
   public decimal Qtd_Tributada_BC_Mono_Retido { get => _qtd_tributada_bc_mono_retido; set => _qtd_tributada_bc_mono_retido = value; }
   public decimal Valor_Tributado_BC_Mono_Retido { get => _valor_tributado_bc_mono_retido; set => _valor_tributado_bc_mono_retido = value; }
}
