/*
 * Result codes of a sending-attempt operation, from success and idempotent repeat through not
 * found and conflict to mismatches.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais
{
    public enum TentativaEnvioOperacaoStatus
    {
        Sucesso = 1,
        Idempotente = 2,
        NaoEncontrada = 3,
        Conflito = 4,
        NotaIncompativel = 5,
        AutorizacaoPersistidaDivergente = 6
    }
}
