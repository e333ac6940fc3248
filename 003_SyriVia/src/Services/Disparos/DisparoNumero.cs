/*
 * Normalizes a phone number to digits with the DDI 55.
 */
namespace SyriVia.Services.Disparos;

public static class DisparoNumero
{
    public const string DDIPadrao = "55";

    public static string ComDDI(string valor)
    {
        var digitos = new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digitos.Length == 0)
            return string.Empty;

        // Only 12 or 13 digits already starting with 55 are kept as they are; "11987654321"
        // becomes "5511987654321".
        return (digitos.Length is 12 or 13) && digitos.StartsWith(DDIPadrao, StringComparison.Ordinal)
            ? digitos
            : DDIPadrao + digitos;
    }
}
