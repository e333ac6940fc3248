/*
 * Runs a two-stage lookup for protocol evidence. Local candidates are processed first. Server
 * candidates are fetched, with the local list passed in, only when processar returns false for the
 * local ones. A null list from either source is treated as an empty array.
 */
namespace SyncNFe;

internal static class RecuperacaoEvidenciaProtocolo
{
    public static void Executar<TCandidato>(
        Func<IReadOnlyList<TCandidato>> consultarLocal,
        Func<OrigemEvidenciaProtocolo, IReadOnlyList<TCandidato>, bool> processar,
        Func<IReadOnlyList<TCandidato>, IReadOnlyList<TCandidato>> consultarServidor)
    {
        ArgumentNullException.ThrowIfNull(consultarLocal);
        ArgumentNullException.ThrowIfNull(processar);
        ArgumentNullException.ThrowIfNull(consultarServidor);

        var locais = consultarLocal() ?? Array.Empty<TCandidato>();
        if (processar(OrigemEvidenciaProtocolo.Local, locais))
        {
            return;
        }

        var servidor = consultarServidor(locais) ?? Array.Empty<TCandidato>();
        processar(OrigemEvidenciaProtocolo.Servidor, servidor);
    }
}
