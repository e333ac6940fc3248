/*
 * Holds the totals of one fiscal note record, linked by NotaFiscalID: goods and tax amounts,
 * service and ISSQN amounts, retentions, FCP values and the _Mono quantity/value pairs, plus
 * creation data. Every property passes straight through to a private field, so nothing here sums
 * or cross-checks the amounts. Total_NF, TotTrib and the tax values are whatever the caller
 * assigned. Unset decimals read 0, which cannot be told apart from a real zero; only
 * Data_Prestacao_ISSQN is nullable and can mark absence.
 */
using SyriVia.Classes.Funcoes;
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Totais
    {
        private Int64 id;
        private Guid guid;
        private Int64 notaFiscalID;
        /// <summary>
        /// Each ICMS amount is kept apart from its base, so setting BaseCalculo_ICMS alone leaves
        /// Valor_ICMS at 0.
        /// </summary>
        private decimal baseCalculo_ICMS;
        private decimal valor_ICMS;
        private decimal iCMS_Deson;
        private decimal baseCalculo_ICMSST;
        private decimal valor_ICMSST;
        /// <summary>
        /// Total_Prod_Serv is a single stored figure; nothing here sums item values into it.
        /// </summary>
        private decimal total_Prod_Serv;
        private decimal frete;
        private decimal seguro;
        private decimal desconto;
        private decimal iI;
        private decimal iPI;
        private decimal pIS;
        private decimal cOFINS;
        private decimal oUTRO;
        /// <summary>
        /// Stored, not derived: for example, Total_Prod_Serv 100 plus Frete 10 leaves Total_NF at 0
        /// until a caller sets it.
        /// </summary>
        private decimal total_NF;
        /// <summary>
        /// TotTrib is likewise an assigned figure, not a sum of II, IPI, PIS, COFINS or the ICMS
        /// values.
        /// </summary>
        private decimal totTrib;
        /// <summary>
        /// The three TOT_ values are independent fields with no tie to Valor_ICMS.
        /// </summary>
        private decimal tOT_Valor_ICMS_FCP_UF_Destino;
        private decimal tOT_Valor_ICMS_UF_Destino;
        private decimal tOT_Valor_ICMS_UF_Remetente;

        /// <summary>
        /// Service-side amounts form their own group, separate from Total_Prod_Serv; PIS_ISSQN and
        /// COFINS_ISSQN are distinct from PIS and COFINS above.
        /// </summary>
        private decimal total_Servico;
        private decimal base_Calculo_ISSQN;
        private decimal valor_ISSQN;
        private decimal pIS_ISSQN;
        private decimal cOFINS_ISSQN;
        /// <summary>
        /// Nullable, so a missing date stays null instead of defaulting to DateTime.MinValue the
        /// way DataCadastro does.
        /// </summary>
        private DateTime? data_Prestacao_ISSQN;

        /// <summary>
        /// Inicio: retenções ISSQN e IRRF
        /// </summary>
        private decimal deducao_ISSQN;
        private decimal outro_ISSQN;
        private decimal descincond_ISSQN;
        private decimal desccond_ISSQN;
        private decimal issret_ISSQN;
        /// <summary>
        /// The only string in this group; it is stored as text with no check against any list of
        /// codes.
        /// </summary>
        private string regtrib_ISSQN;
        /// <summary>
        /// Each retention base and value is stored on its own; for example, Base_IRRF_Retencao and
        /// IRRF_Retencao are not linked by any rate here.
        /// </summary>
        private decimal pIS_Retencao;
        private decimal cOFINS_Retencao;
        private decimal cSLL_Retencao;
        private decimal base_IRRF_Retencao;
        private decimal iRRF_Retencao;
        private decimal base_INSS_Retencao;
        private decimal iNSS_Retencao;

        /// <summary>
        /// FCP amounts are separate fields and are not included in Valor_ICMS or Valor_ICMSST by
        /// this class.
        /// </summary>
        private decimal valor_FCP;
        private decimal valor_FCP_ST;
        private decimal valor_FCP_Ret;
        private decimal valor_IPI_Devolvido;
        /// <summary>
        /// Three parallel quantity/value pairs use no suffix, _Reten and _Retido; each member of a
        /// pair is set independently.
        /// </summary>
        private decimal qtd_Tributada_BC_Mono;
        private decimal valor_Tributado_BC_Mono;
        private decimal qtd_Tributada_BC_Mono_Reten;
        private decimal valor_Tributado_BC_Mono_Reten;
        private decimal qtd_Tributada_BC_Mono_Retido;
        private decimal valor_Tributado_BC_Mono_Retido;

        private string cadastro;
        /// <summary>
        /// Starts at 0, the same as the int default.
        /// </summary>
        private int cadastroID = 0;
        private DateTime dataCadastro;

        //----------------------------------------------
        public Int64 ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public decimal BaseCalculo_ICMS { get => baseCalculo_ICMS; set => baseCalculo_ICMS = value; }
        public decimal Valor_ICMS { get => valor_ICMS; set => valor_ICMS = value; }
        public decimal ICMS_Deson { get => iCMS_Deson; set => iCMS_Deson = value; }
        public decimal BaseCalculo_ICMSST { get => baseCalculo_ICMSST; set => baseCalculo_ICMSST = value; }
        public decimal Valor_ICMSST { get => valor_ICMSST; set => valor_ICMSST = value; }
        public decimal Total_Prod_Serv { get => total_Prod_Serv; set => total_Prod_Serv = value; }
        public decimal Frete { get => frete; set => frete = value; }
        public decimal Seguro { get => seguro; set => seguro = value; }
        public decimal Desconto { get => desconto; set => desconto = value; }
        public decimal II { get => iI; set => iI = value; }
        public decimal IPI { get => iPI; set => iPI = value; }
        public decimal PIS { get => pIS; set => pIS = value; }
        public decimal COFINS { get => cOFINS; set => cOFINS = value; }
        public decimal OUTRO { get => oUTRO; set => oUTRO = value; }
        public decimal Total_NF { get => total_NF; set => total_NF = value; }
        public decimal TotTrib { get => totTrib; set => totTrib = value; }
        public decimal TOT_Valor_ICMS_FCP_UF_Destino { get => tOT_Valor_ICMS_FCP_UF_Destino; set => tOT_Valor_ICMS_FCP_UF_Destino = value; }
        public decimal TOT_Valor_ICMS_UF_Destino { get => tOT_Valor_ICMS_UF_Destino; set => tOT_Valor_ICMS_UF_Destino = value; }
        public decimal TOT_Valor_ICMS_UF_Remetente { get => tOT_Valor_ICMS_UF_Remetente; set => tOT_Valor_ICMS_UF_Remetente = value; }

        public decimal Total_Servico { get => total_Servico; set => total_Servico = value; }
        public decimal Base_Calculo_ISSQN { get => base_Calculo_ISSQN; set => base_Calculo_ISSQN = value; }
        public decimal Valor_ISSQN { get => valor_ISSQN; set => valor_ISSQN = value; }
        public decimal PIS_ISSQN { get => pIS_ISSQN; set => pIS_ISSQN = value; }
        public decimal COFINS_ISSQN { get => cOFINS_ISSQN; set => cOFINS_ISSQN = value; }
        public DateTime? Data_Prestacao_ISSQN { get => data_Prestacao_ISSQN; set => data_Prestacao_ISSQN = value; }

        /// <summary>
        /// Inicio: retenções ISSQN e IRRF
        /// </summary>
        public decimal Deducao_ISSQN { get => deducao_ISSQN; set => deducao_ISSQN = value; }
        public decimal Outro_ISSQN { get => outro_ISSQN; set => outro_ISSQN = value; }
        public decimal Descincond_ISSQN { get => descincond_ISSQN; set => descincond_ISSQN = value; }
        public decimal Desccond_ISSQN { get => desccond_ISSQN; set => desccond_ISSQN = value; }
        public decimal Issret_ISSQN { get => issret_ISSQN; set => issret_ISSQN = value; }
        public string Regtrib_ISSQN { get => regtrib_ISSQN; set => regtrib_ISSQN = value; }
        public decimal PIS_Retencao { get => pIS_Retencao; set => pIS_Retencao = value; }
        public decimal COFINS_Retencao { get => cOFINS_Retencao; set => cOFINS_Retencao = value; }
        public decimal CSLL_Retencao { get => cSLL_Retencao; set => cSLL_Retencao = value; }
        public decimal Base_IRRF_Retencao { get => base_IRRF_Retencao; set => base_IRRF_Retencao = value; }
        public decimal IRRF_Retencao { get => iRRF_Retencao; set => iRRF_Retencao = value; }
        public decimal Base_INSS_Retencao { get => base_INSS_Retencao; set => base_INSS_Retencao = value; }
        public decimal INSS_Retencao { get => iNSS_Retencao; set => iNSS_Retencao = value; }

        public decimal Valor_FCP { get => valor_FCP; set => valor_FCP = value; }
        public decimal Valor_FCP_ST { get => valor_FCP_ST; set => valor_FCP_ST = value; }
        public decimal Valor_FCP_Ret { get => valor_FCP_Ret; set => valor_FCP_Ret = value; }
        public decimal Valor_IPI_Devolvido { get => valor_IPI_Devolvido; set => valor_IPI_Devolvido = value; }
        public decimal Qtd_Tributada_BC_Mono { get => qtd_Tributada_BC_Mono; set => qtd_Tributada_BC_Mono = value; }
        public decimal Valor_Tributado_BC_Mono { get => valor_Tributado_BC_Mono; set => valor_Tributado_BC_Mono = value; }
        public decimal Qtd_Tributada_BC_Mono_Reten { get => qtd_Tributada_BC_Mono_Reten; set => qtd_Tributada_BC_Mono_Reten = value; }
        public decimal Valor_Tributado_BC_Mono_Reten { get => valor_Tributado_BC_Mono_Reten; set => valor_Tributado_BC_Mono_Reten = value; }
        public decimal Qtd_Tributada_BC_Mono_Retido { get => qtd_Tributada_BC_Mono_Retido; set => qtd_Tributada_BC_Mono_Retido = value; }
        public decimal Valor_Tributado_BC_Mono_Retido { get => valor_Tributado_BC_Mono_Retido; set => valor_Tributado_BC_Mono_Retido = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        /// <summary>
        /// Renders DataCadastro with a two-digit day and month and a 24-hour clock, so 3 PM becomes
        /// 15. The slash and colon take the current culture's separators, and an unset value prints
        /// DateTime.MinValue.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        /// <summary>
        /// Mirrors Cadastro, so it is null until Cadastro is assigned.
        /// </summary>
        public string GeradoPor { get => Cadastro; }

    }
}
