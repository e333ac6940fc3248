/*
 * Classifies a SEFAZ reply from a numeric batch status and a free-text message. A three-digit code
 * at the start of the message, such as "204 - ...", overrides the batch status. The text is
 * stripped of accents and lowercased before keyword checks. Codes 103, 105 and 106, or text about
 * processing, timeouts or connection failure, count as inconclusive and keep the attempt open; any
 * other positive status or rejection text closes it.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NFModelo5565_lib;

public static class RetornoTentativaNFeHelper
{
    public static int ObterStatusFinal(int statusLote, string? mensagem)
    {
        int statusMensagem = ExtrairStatusMensagem(mensagem);
        if (statusMensagem > 0)
        {
            return statusMensagem;
        }

        // A batch status of zero or below collapses to 0, meaning no status is known.
        return statusLote <= 0 ? 0 : statusLote;
    }

    public static bool DeveEncerrarTentativa(int status, string? mensagem)
    {
        string texto = NormalizarTextoBusca(mensagem);
        int statusFinal = ObterStatusFinal(status, mensagem);

        // Checked first, so "105 - Lote em processamento" returns false even though its status is
        // positive.
        if (EhRetornoInconclusivo(statusFinal, texto))
        {
            return false;
        }

        // With no status and none of these keywords, for example status 0 with an empty message,
        // the attempt stays open.
        return statusFinal > 0 ||
            texto.Contains("rejeicao") ||
            texto.Contains("falha no schema xml") ||
            texto.Contains("cvc-");
    }

    public static bool EhRetornoInconclusivo(int status, string? mensagem)
    {
        string texto = NormalizarTextoBusca(mensagem);
        return EhRetornoInconclusivoNormalizado(status, texto);
    }

    private static bool EhRetornoInconclusivoNormalizado(int status, string texto)
    {
        if (status is 103 or 105 or 106)
        {
            return true;
        }

        return texto.Contains("processamento") ||
            texto.Contains("processando") ||
            texto.Contains("lote recebido") ||
            texto.Contains("nao localizado") ||
            texto.Contains("sem retorno") ||
            texto.Contains("timeout") ||
            texto.Contains("time out") ||
            texto.Contains("falha de comunicacao") ||
            texto.Contains("foi impossivel se conectar");
    }

    public static int ExtrairStatusMensagem(string? mensagem)
    {
        // The pattern is anchored at the start: "  539: ..." yields 539, while "Rejeicao 539 -
        // ..." yields 0. Exactly three digits, then optional spaces, then a dash or colon are
        // required, so "1234 -" yields 0.
        Match match = Regex.Match(mensagem ?? string.Empty, @"^\s*(?<status>\d{3})\s*[-:]");
        return match.Success && int.TryParse(match.Groups["status"].Value, out int status) ? status : 0;
    }

    public static string NormalizarTextoBusca(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus a combining mark. Dropping the
        // NonSpacingMark characters turns "Rejeição" into "rejeicao", which matches the plain
        // keywords above.
        string normalizado = texto.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);
        foreach (char caractere in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(caractere);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }
}
