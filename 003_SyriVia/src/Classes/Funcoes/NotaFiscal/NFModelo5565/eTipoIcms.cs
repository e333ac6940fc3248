/*
 * ICMS tax codes: two-digit situation codes, three-digit CSOSN codes from 101 to 900, and extra
 * codes 2, 15, 53 and 61. Values are explicit, so member order does not affect conversions.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public enum eTipoIcms
    {
        INTEGRAL = 0,
        ST = 10,
        REDUCAOBC = 20,
        ISENTA_ST = 30,
        ISENTA = 40,
        N_TRIBUTADA = 41,
        SUSPENSAO = 50,
        DIFERIMENTO = 51,
        ANTERIOR_ST = 60,
        REDUCAOBC_ST = 70,
        OUTROS = 90,

        CSOSN_101 = 101,
        CSOSN_102 = 102,
        CSOSN_103 = 103,
        CSOSN_201 = 201,
        CSOSN_202 = 202,
        CSOSN_203 = 203,
        CSOSN_300 = 300,
        CSOSN_400 = 400,
        CSOSN_500 = 500,
        CSOSN_900 = 900,

        ICMS02 = 2,
        ICMS15 = 15,
        ICMS53 = 53,
        ICMS61 = 61
    }
}
