/*
 * Values match the fiscal model numbers. No member is zero, so the default value has no name.
 */
namespace SyriVia.Services.XmlFiscal;

public enum XmlFiscalModelo
{
    NFe55 = 55,
    NFe65 = 65,
    NFCom62 = 62,
    NFSeNacional = 100
}
