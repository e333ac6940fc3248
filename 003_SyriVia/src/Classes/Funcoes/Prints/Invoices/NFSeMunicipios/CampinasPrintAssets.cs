using System;
using System.IO;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios;

/// <summary>
/// Images and fonts of the Campinas ABRASF print as data URIs, read once from the embedded
/// "SyriVia.Assets.*" resources (the same Nimbus Sans files the DANFSe font resolver embeds).
/// A missing resource throws when the print asks for it.
/// </summary>
public static class CampinasPrintAssets
{
    private static readonly Lazy<string> Crest = new(() => DataUri("BrasaoCampinas.png", "image/png"));
    private static readonly Lazy<string> SyncProviderLogo = new(() => DataUri("LogoSyncNFe.png", "image/png"));
    private static readonly Lazy<string> RegularFont = new(() => DataUri("NimbusSans-Campinas-Regular.ttf", "font/ttf"));
    private static readonly Lazy<string> BoldFont = new(() => DataUri("NimbusSans-Campinas-Bold.ttf", "font/ttf"));

    public static string CrestDataUri => Crest.Value;
    public static string SyncProviderLogoDataUri => SyncProviderLogo.Value;
    public static string RegularFontDataUri => RegularFont.Value;
    public static string BoldFontDataUri => BoldFont.Value;

    private static string DataUri(string name, string mimeType)
    {
        using var stream = typeof(CampinasPrintAssets).Assembly.GetManifestResourceStream("SyriVia.Assets." + name)
            ?? throw new InvalidOperationException("Recurso da impressão de Campinas não encontrado: " + name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return "data:" + mimeType + ";base64," + Convert.ToBase64String(memory.ToArray());
    }
}
