/*
 * Works out the interstate ICMS split for one item when sender and recipient states differ and the
 * classification is one of the listed codes. The constructor does all the work. It normalizes the
 * recipient IE, decides whether a split applies and, if so, fills the base, rates and both states'
 * values from the two rate records. Otherwise TemPartilhaICMS ends false and every value stays
 * zero.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public class IcmsInterEstadual
    {
        private bool _temPartilhaICMS = false;
        private decimal _base_calculo_icms_uf_destino = 0;
        private decimal _aliquota_icms_uf_destino = 0;
        private decimal _valor_icms_uf_destino = 0;
        private decimal _valor_icms_uf_remetente = 0;
        private decimal _base_calculo_fcp_uf_destino = 0;
        private decimal _perc_icms_FCP_uf_destino = 0;
        private decimal _valor_icms_FCP_uf_destino = 0;

        public bool TemPartilhaICMS { get => _temPartilhaICMS; set => _temPartilhaICMS = value; }
        public decimal Base_calculo_icms_uf_destino { get => _base_calculo_icms_uf_destino; set => _base_calculo_icms_uf_destino = value; }
        public decimal Aliquota_ICMS_uf_destino { get => _aliquota_icms_uf_destino; set => _aliquota_icms_uf_destino = value; }
        public decimal valor_icms_uf_destino { get => _valor_icms_uf_destino; set => _valor_icms_uf_destino = value; }
        public decimal Valor_ICMS_uf_remetente { get => _valor_icms_uf_remetente; set => _valor_icms_uf_remetente = value; }
        public decimal Base_Calculo_FCP_UF_Destino { get => _base_calculo_fcp_uf_destino; set => _base_calculo_fcp_uf_destino = value; }
        public decimal Perc_ICMS_FCP_uf_destino { get => _perc_icms_FCP_uf_destino; set => _perc_icms_FCP_uf_destino = value; }
        public decimal Valor_icms_FCP_uf_destino { get => _valor_icms_FCP_uf_destino; set => _valor_icms_FCP_uf_destino = value; }

        public IcmsInterEstadual(decimal _base_calculo, CategoriaICMSModelo62_UFs _icms_uf_destino, CategoriaICMSModelo62_UFs _icms_uf_remetente, string CodigoClassificacao, string ie_UF_Dest)
        {
            // Normaliza a IE: vazia ou só com zeros vira string vazia
            int converteNum;
            // Blank, "000" and " 0 " all become "" and count as no IE. The int parse catches forms
            // like " 0 " or "+0" that Trim('0') misses because of the spaces or sign. "00123" is
            // kept, trimmed.
            ie_UF_Dest = string.IsNullOrWhiteSpace(ie_UF_Dest) || 
                        ie_UF_Dest.Trim('0').Length == 0 || 
                        (int.TryParse(ie_UF_Dest, out converteNum) && converteNum == 0) 
                        ? "" : ie_UF_Dest.Trim();

            // Only these exact strings allow a split. Matching is exact, so a code with spaces
            // around it won't match.
            HashSet<string> classificacoesConsumidorFinal = new HashSet<string>
            {
                    "0400101",
                    "0400201",
                    "0400301",
                    "0400401",
                    "0400501",
        
            };

            // The states are compared case-insensitively, and both rate records must be present.
            TemPartilhaICMS = _icms_uf_remetente != null && 
                             _icms_uf_destino != null && 
                            _icms_uf_remetente.UF.ToUpper() != _icms_uf_destino.UF.ToUpper() &&
                             classificacoesConsumidorFinal.Contains(CodigoClassificacao);

            // A split also needs a non-empty IE and a positive base. Failing any condition resets
            // TemPartilhaICMS, so it never reports a split with zero values.
            if (!string.IsNullOrWhiteSpace(ie_UF_Dest?.Trim()) && TemPartilhaICMS && _base_calculo > 0 )
            {
                // Each state gets half the base. With a base of 1000, destination rate 18, FCP 2
                // and remitter rate 12: both bases are 500, destination ICMS 90, FCP 10, remitter
                // 60.
                Base_calculo_icms_uf_destino = _base_calculo / 2;
                Aliquota_ICMS_uf_destino = _icms_uf_destino.Aliquota;
                Perc_ICMS_FCP_uf_destino = _icms_uf_destino.AliquotaFCP;
                Base_Calculo_FCP_UF_Destino = _base_calculo / 2;
                Valor_icms_FCP_uf_destino = Base_calculo_icms_uf_destino * (Perc_ICMS_FCP_uf_destino / 100);
                valor_icms_uf_destino = Base_calculo_icms_uf_destino * (_aliquota_icms_uf_destino / 100);
                Valor_ICMS_uf_remetente = (_base_calculo / 2) * (_icms_uf_remetente.Aliquota / 100);
            }
            else
            {
                TemPartilhaICMS = false;
            }
        }
    }
}
