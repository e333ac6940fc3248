/*
 * Maps fiscal model codes to display names and builds the Portuguese messages for connection
 * failures, cancellations and rejections. Every builder names the document through ObterNome.
 */
namespace SyncNFe;

internal static class DocumentoFiscalMensagem
{
    internal const string FalhaConexaoSefazAposTentativas =
        "Não foi possível conectar à SEFAZ após várias tentativas. Tente novamente mais tarde.";

    /// <summary>
    /// Any code not listed, including 55 and 0, is named "NF-e".
    /// </summary>
    internal static string ObterNome(int modelo)
    {
        return modelo switch
        {
            62 => "NFCom",
            65 => "NFC-e",
            100 => "NFS-e Nacional",
            _ => "NF-e"
        };
    }

    /// <summary>
    /// A positive model always wins. For zero or a negative model, only "NFCom" (in any case) is
    /// recognised: (0, "nfcom") gives "NFCom", while (0, null) gives "NF-e".
    /// </summary>
    internal static string ObterNome(int modelo, string? tipoFallback)
    {
        if (modelo > 0)
        {
            return ObterNome(modelo);
        }

        return string.Equals(tipoFallback, "NFCom", StringComparison.OrdinalIgnoreCase)
            ? "NFCom"
            : "NF-e";
    }

    internal static string CriarFalhaConexaoSefaz(int numero, int serie)
    {
        return "Houve um problema de conexão com a SEFAZ. A nota nº " +
               $"{numero}, série {serie}, não foi enviada. Tente novamente mais tarde.";
    }

    internal static string Identificar(int modelo, long? numero, string serie)
    {
        // A null number is shown as a dash. The series is printed exactly as passed.
        return $"{ObterNome(modelo)} Número: {(numero.HasValue ? numero.Value.ToString() : "—")} Série: {serie}";
    }

    internal static string CriarCancelamento(int modelo, long? numero, string serie)
    {
        return Identificar(modelo, numero, serie) + " Cancelada com sucesso.";
    }

    internal static string CriarRecusa(int modelo, long? numero, string serie, bool cancelamento, string motivo)
    {
        return cancelamento
            ? Identificar(modelo, numero, serie) + " não foi Cancelada pelo motivo: " + motivo + " ."
            : Identificar(modelo, numero, serie) + " foi recusada. Motivo: " + motivo;
    }
}
