/*
 * Government level for approximate taxes: federal, state or municipal.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public enum TipoTributosAprox
    {
        Federal,
        Estadual,
        Municipal
    }
}
