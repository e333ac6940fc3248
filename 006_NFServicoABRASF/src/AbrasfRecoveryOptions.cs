/*
 * Filters dates by optional year and month; a null part matches everything.
 */
namespace NFServicoABRASF;

public sealed record AbrasfRecoveryOptions(int? Year, int? Month, string? Prestador)
{
    public bool Includes(DateTime date)
    {
        return (Year is null || date.Year == Year.Value) && (Month is null || date.Month == Month.Value);
    }
}
