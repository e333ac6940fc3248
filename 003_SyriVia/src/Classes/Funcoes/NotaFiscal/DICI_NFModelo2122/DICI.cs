/*
 * Holds one DICI row per instance as public fields, plus an enum of access technologies whose
 * Description attribute carries the exact text written to the export. RegistroArquivo reads the
 * fields and TipoTecnologia, and turns the enum value into that text by reflection.
 */
using System.ComponentModel;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122;

public class DICI
{
    public enum ETipoTecnologia
    {
        /// <summary>
        /// SEM_DICI is exported as the text "0", not as an empty column.
        /// </summary>
        [Description("0")] SEM_DICI = 0,
        [Description("ADSL1")] ADSL1 = 1,
        [Description("ADSL2")] ADSL2 = 2,
        [Description("AMPS")] AMPS = 3,
        [Description("ATM")] ATM = 4,
        [Description("Cable Modem")] Cable_Modem = 5,
        [Description("CDMA IS 95")] CDMA_IS_95 = 6,
        [Description("CDMA2000")] CDMA2000 = 7,
        [Description("DTH")] DTH = 8,
        [Description("EDGE")] EDGE = 9,
        [Description("ETHERNET")] ETHERNET = 10,
        [Description("FR")] FR = 11,
        [Description("FTTB")] FTTB = 12,
        [Description("FTTH")] FTTH = 13,
        [Description("FWA")] FWA = 14,
        [Description("GPRS")] GPRS = 15,
        [Description("GSM")] GSM = 16,
        [Description("HDSL")] HDSL = 17,
        [Description("HFC")] HFC = 18,
        [Description("HSDPA")] HSDPA = 19,
        [Description("HSPA")] HSPA = 20,
        /// <summary>
        /// An identifier cannot contain "+", so the member name ends in an underscore while its
        /// Description keeps "HSPA+" for the export.
        /// </summary>
        [Description("HSPA+")] HSPA_ = 21,
        [Description("HSPAP")] HSPAP = 22,
        [Description("HSUPA")] HSUPA = 23,
        [Description("LTE")] LTE = 24,
        [Description("MMDS")] MMDS = 25,
        [Description("NR")] NR = 26,
        [Description("OFDMA/TDD")] OFDMA_TDD = 27,
        [Description("PLC")] PLC = 28,
        [Description("TDMA")] TDMA = 29,
        [Description("VDSL")] VDSL = 30,
        [Description("VSAT")] VSAT = 31,
        [Description("WCDMA")] WCDMA = 32,
        [Description("Wi-Fi")] Wi_Fi = 33,
        [Description("WIMAX")] WIMAX = 34
    }

    public string CNPJ;
    public string CodIBGE;
    public string TipoEmpresa;

    public string GrupoDiciTipoAtendimento;
    public string GrupoDiciMeioAcesso;
    public string GrupoDiciTipoProduto;
    /// <summary>
    /// RegistroArquivo takes the technology from the TipoTecnologia property and does not read this
    /// int.
    /// </summary>
    public int GrupoDiciTipoTecnologia;
    public decimal QtdeSiciBanda;
    public decimal QtdeAcessos;
    private ETipoTecnologia tipoTecnologia;
    public ETipoTecnologia TipoTecnologia { get => tipoTecnologia; set => tipoTecnologia = value; }

}
