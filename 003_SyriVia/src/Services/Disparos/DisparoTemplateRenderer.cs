/*
 * Fills message templates with a customer's financial data. {{token}} placeholders are replaced,
 * case-insensitively, from a table built from DisparoContextoFinanceiro, and unknown tokens become
 * empty. RenderizarEmailHtml encodes the values, then turns URLs into links and newlines into <br
 * />. SepararEmMensagens splits a template at {{quebra}} markers and breaks long text into
 * messages of at most 4096 characters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Disparos
{
  public static class DisparoTemplateRenderer
  {
    /// <summary>
    /// Token names are letters, digits and underscores, with optional whitespace inside the braces.
    /// </summary>
    private static readonly Regex Token = new Regex(@"\{\{\s*([a-z0-9_]+)\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Url = new Regex(@"https?://[^\s<]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Quebra = new Regex(@"\{\{\s*quebra\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Renderizar(string modelo,
      DisparoContextoFinanceiro contexto,
      bool html = false)
    {
      // Keeps digits only, so a digitable line typed with dots or spaces renders as one digit run.
      var linha = NormalizarLinhaDigitavel(contexto.LinhaDigitavel);
      // primeiro_nome is the text before the first space of the trimmed name; boleto joins the
      // link and the line with a newline and drops blank parts.
      var valores = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
      {
        ["nome_cliente"] = contexto.Cliente,
        ["nome"] = contexto.Cliente,
        ["primeiro_nome"] = string.IsNullOrWhiteSpace(contexto.Cliente) ? string.Empty : contexto.Cliente.Trim().Split(' ')[0],
        ["empresa_nome"] = "ValbeVo",
        ["valor"] = contexto.Valor.ToString("C", CultureInfo.GetCultureInfo("pt-BR")),
        ["vencimento"] = contexto.Vencimento.ToString("dd/MM/yyyy"),
        ["numero_fatura"] = contexto.NumeroFatura,
        ["titulo"] = contexto.NumeroFatura,
        ["mes_referencia"] = contexto.Vencimento.ToString("MMMM/yyyy", CultureInfo.GetCultureInfo("pt-BR")),
        ["email_usuario"] = contexto.Email,
        ["nome_usuario"] = contexto.Cliente,
        ["link_boleto"] = contexto.LinkBoleto,
        ["link_pagamento"] = contexto.LinkBoleto,
        ["linha_digitavel"] = linha,
        ["boleto"] = string.Join("\n", new[] { contexto.LinkBoleto, linha }.Where(v => !string.IsNullOrWhiteSpace(v))),
        ["resumo_pendencias"] = DisparoInadimplentesMensagem.Resumo(contexto),
        ["pagamento_pendencias"] = DisparoInadimplentesMensagem.Pagamento(contexto)
      };
      return Token.Replace(modelo ?? string.Empty, match =>
      {
        // Unknown tokens and null values both render as empty.
        var valor = valores.TryGetValue(match.Groups[1].Value, out var item) ? item ?? string.Empty : string.Empty;
        // Only substituted values are encoded; the template text itself passes through as is.
        return html ? WebUtility.HtmlEncode(valor) : valor;
      });
    }

    public static string RenderizarEmailHtml(string modelo, DisparoContextoFinanceiro contexto)
    {
      var html = Renderizar(modelo, contexto, true);
      // Runs after HTML encoding, so "&" inside a link is already "&amp;", which is valid inside
      // href; "<" stops the match, so a link ends before any encoded tag.
      html = Url.Replace(html, m => $"<a href=\"{m.Value}\" target=\"_blank\" rel=\"noopener noreferrer\">{m.Value}</a>");
      return html.Replace("\n", "<br />");
    }

    public static System.Collections.Generic.IReadOnlyList<string> SepararEmMensagens(string modelo,
      DisparoContextoFinanceiro contexto)
    {
      // Splitting first removes the markers; otherwise Token would render {{quebra}} as empty
      // text.
      var blocos = Quebra.Split(modelo ?? string.Empty);
      var mensagens = new System.Collections.Generic.List<string>();
      foreach (var bloco in blocos)
      {
        var renderizado = Renderizar(bloco, contexto).Trim();
        if (string.IsNullOrWhiteSpace(renderizado)) continue;
        // Cuts at the last newline within the first 4096 characters, or at exactly 4096 when there
        // is none or it sits at index 0. For example, 5000 characters with a newline at 3000 give
        // pieces of 3000 and about 2000.
        while (renderizado.Length > 4096)
        {
          var quebra = renderizado.LastIndexOf('\n', 4095);
          if (quebra <= 0) quebra = 4096;
          mensagens.Add(renderizado[..quebra].Trim());
          renderizado = renderizado[quebra..].Trim();
        }
        if (renderizado.Length > 0) mensagens.Add(renderizado);
      }
      // When every block renders blank, the whole template is rendered once, so at least one
      // message, possibly empty, is returned.
      if (mensagens.Count == 0) mensagens.Add(Renderizar(modelo, contexto).Trim());
      return mensagens;
    }

    public static string NormalizarLinhaDigitavel(string valor)
    {
      // Keeps only ASCII digits; null gives an empty string.
      return new string((valor ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray());
    }
  }
}
