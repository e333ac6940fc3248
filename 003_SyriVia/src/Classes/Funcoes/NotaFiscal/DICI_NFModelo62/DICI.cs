/*
 * Holds one row of DICI (ANATEL access-count report) data for RegistroArquivo to write as a CSV
 * line. The public fields are written through unchanged, except CNPJ and TipoProduto, which
 * RegistroArquivo normalises. The technology is stored as an enum whose Description text, not its
 * name or number, is what reaches the file.
 */
using System.ComponentModel;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62
{
    public class DICI
    {
        public string CNPJ;

        public string CodIBGE;

        public string TipoEmpresa;

        public string TipoAtendimento;

        public string MeioAcesso;

        public string TipoProduto;

        /// <summary>
        /// Written with up to four decimals and no thousands separator, so 2.50 becomes "2.5".
        /// </summary>
        public decimal QtdeBanda;

        /// <summary>
        /// Written as an integer through Convert.ToInt32, which rounds halves to even (2.5 gives 2,
        /// 3.5 gives 4).
        /// </summary>
        public decimal QtdeAcessos;

        eTipoTecnologia tipoTecnologia;

        public eTipoTecnologia TipoTecnologia
        {
            get
            {
                return tipoTecnologia;
            }
            set
            {
                tipoTecnologia = value;
            }
        }

        /// <summary>
        /// RegistroArquivo reads each member's Description by reflection and writes that text.
        /// Renaming a member changes nothing in the output, but editing a Description changes the
        /// file.
        /// </summary>
        public enum eTipoTecnologia
        {
            [Description("0")]
            SEM_DICI = 0,
            [Description("ADSL1")]
            ADSL1 = 1,
            [Description("ADSL2")]
            ADSL2 = 2,
            [Description("AMPS")]
            AMPS = 3,
            [Description("ATM")]
            ATM = 4,
            [Description("Cable Modem")]
            Cable_Modem = 5,
            [Description("CDMA IS 95")]
            CDMA_IS_95 = 6,
            [Description("CDMA2000")]
            CDMA2000 = 7,
            [Description("DTH")]
            DTH = 8,
            [Description("EDGE")]
            EDGE = 9,
            [Description("ETHERNET")]
            ETHERNET = 10,
            [Description("FR")]
            FR = 11,
            [Description("FTTB")]
            FTTB = 12,
            [Description("FTTH")]
            FTTH = 13,
            [Description("FWA")]
            FWA = 14,
            [Description("GPRS")]
            GPRS = 15,
            [Description("GSM")]
            GSM = 16,
            [Description("HDSL")]
            HDSL = 17,
            [Description("HFC")]
            HFC = 18,
            [Description("HSDPA")]
            HSDPA = 19,
            [Description("HSPA")]
            HSPA = 20,
            /// <summary>
            /// Member names cannot contain '+', so the name HSPA_ carries the text "HSPA+". It is a
            /// separate value from HSPAP = 22.
            /// </summary>
            [Description("HSPA+")]
            HSPA_ = 21,
            [Description("HSPAP")]
            HSPAP = 22,
            [Description("HSUPA")]
            HSUPA = 23,
            [Description("LTE")]
            LTE = 24,
            [Description("MMDS")]
            MMDS = 25,
            [Description("NR")]
            NR = 26,
            /// <summary>
            /// The slash in "OFDMA/TDD" cannot appear in an identifier, so the name uses an
            /// underscore and the Description keeps the slash.
            /// </summary>
            [Description("OFDMA/TDD")]
            OFDMA_TDD = 27,
            [Description("PLC")]
            PLC = 28,
            [Description("TDMA")]
            TDMA = 29,
            [Description("VDSL")]
            VDSL = 30,
            [Description("VSAT")]
            VSAT = 31,
            [Description("WCDMA")]
            WCDMA = 32,
            [Description("Wi-Fi")]
            Wi_Fi = 33,
            [Description("WIMAX")]
            WIMAX = 34,
            [Description("NR NSA")]
            NR_NSA = 35,
            [Description("NR SA")]
            NR_SA = 36
        }
    }
}
