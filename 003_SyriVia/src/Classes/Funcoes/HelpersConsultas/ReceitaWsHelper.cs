/*
 * Looks up a company by CNPJ across four public HTTP services, queried in list order. It returns
 * the first usable answer as compact JSON with one common field set, or an empty string. Input is
 * reduced to digits and must have exactly 14. Each provider call logs its failure to the console
 * and moves on. A response counts only if normalisation finds a name, trade name, e-mail, CEP or
 * street. Each field is read from several alternative paths because the services name and nest
 * fields differently.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyriVia.Classes.Funcoes.HelpersConsultas
{
  /// <summary>
  /// Consulta empresa por CNPJ em fontes publicas gratuitas que exigem o CNPJ completo.
  /// </summary>
  public static class ReceitaWsHelper
  {
    /// <summary>
    /// List order is the query order, and the first usable answer wins.
    /// </summary>
    private static readonly IReadOnlyList<CnpjProvider> Providers = new List<CnpjProvider>
    {
      new CnpjProvider("ReceitaWS", cnpj => $"https://www.receitaws.com.br/v1/cnpj/{cnpj}"),
      new CnpjProvider("BrasilAPI", cnpj => $"https://brasilapi.com.br/api/cnpj/v1/{cnpj}"),
      new CnpjProvider("Minha Receita", cnpj => $"https://minhareceita.org/{cnpj}"),
      new CnpjProvider("CNPJ.ws", cnpj => $"https://publica.cnpj.ws/cnpj/{cnpj}"),
    };

    /// <summary>
    /// Applied through HttpClient.Timeout to each request, so four timeouts in a row take roughly
    /// 32 seconds.
    /// </summary>
    private const int TimeoutSeconds = 8;

    private sealed class CnpjProvider
    {
      public CnpjProvider(string nome, Func<string, string> obterUrl)
      {
        Nome = nome;
        ObterUrl = obterUrl;
      }

      public string Nome { get; }

      public Func<string, string> ObterUrl { get; }
    }

    public static async Task<string> ConsultarCnpjAsync(string cnpj)
    {
      string cnpjNumeros = Utils.FiltraNumeros(cnpj);

      // An empty string means invalid input as well as no result, and callers cannot tell the two
      // apart.
      if (cnpjNumeros.Length != 14)
        return string.Empty;

      // One client per lookup, shared by all providers and disposed at the end.
      using (HttpClientHandler handler = new HttpClientHandler())
      {
        using (HttpClient client = new HttpClient(handler))
        {
          client.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
          client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ValbeVo/2.0");
          client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");

          foreach (CnpjProvider provider in Providers)
          {
            string json = await ConsultarProviderAsync(client, provider, cnpjNumeros);

            // An empty body means that provider failed; try the next.
            if (string.IsNullOrWhiteSpace(json))
              continue;

            JObject normalizado = NormalizarResposta(provider.Nome, cnpjNumeros, json);

            if (normalizado != null)
              return normalizado.ToString(Formatting.None);
          }
        }
      }

      return string.Empty;
    }

    private static async Task<string> ConsultarProviderAsync(HttpClient client, CnpjProvider provider, string cnpj)
    {
      try
      {
        // Builds the provider-specific URL from the digits-only CNPJ.
        using (HttpResponseMessage response = await client.GetAsync(provider.ObterUrl(cnpj)))
        {
          // Non-success statuses are logged with the numeric code and treated as no answer.
          if (!response.IsSuccessStatusCode)
          {
            Console.WriteLine("Falha ao consultar CNPJ em " + provider.Nome + ": " + ((int)response.StatusCode).ToString());
            return string.Empty;
          }

          return await response.Content.ReadAsStringAsync();
        }
      }
      catch (TaskCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested)
      {
        Console.WriteLine("Timeout ao consultar CNPJ em " + provider.Nome + ": " + ex.Message);
      }
      catch (HttpRequestException ex)
      {
        Console.WriteLine("Erro HTTP ao consultar CNPJ em " + provider.Nome + ": " + ex.Message);
      }
      catch (Exception ex)
      {
        Console.WriteLine("Erro ao consultar CNPJ em " + provider.Nome + ": " + ex.Message);
      }

      return string.Empty;
    }

    private static JObject NormalizarResposta(string providerNome, string cnpj, string json)
    {
      try
      {
        // A top-level value that is not an object throws JsonException here and leads to null, so
        // the next provider is tried.
        JObject payload = JObject.Parse(json);

        // Some services report errors in the body with a "status" of ERROR, even on a successful
        // HTTP status.
        if (string.Equals(ObterTexto(payload, "status"), "ERROR", StringComparison.OrdinalIgnoreCase))
          return null;

        // For each field the first non-blank path wins; dotted paths reach into the nested
        // "estabelecimento" object.
        string nome = ObterTexto(payload, "nome", "razao_social", "razaoSocial");
        string fantasia = ObterTexto(payload, "fantasia", "nome_fantasia", "nomeFantasia", "estabelecimento.nome_fantasia");
        string email = ObterTexto(payload, "email", "correio_eletronico", "estabelecimento.email");
        // CEP keeps only digits.
        string cep = Utils.FiltraNumeros(ObterTexto(payload, "cep", "estabelecimento.cep"));
        string numero = ObterTexto(payload, "numero", "estabelecimento.numero");
        string complemento = ObterTexto(payload, "complemento", "estabelecimento.complemento");
        string logradouro = MontarLogradouro(payload);
        string bairro = ObterTexto(payload, "bairro", "estabelecimento.bairro");
        string municipio = ObterTexto(payload, "municipio", "cidade", "estabelecimento.cidade.nome");
        // The IBGE code is written under two keys in the result.
        string codigoIbge = ObterTexto(payload, "codigo_municipio_ibge", "codigoMunicipioIbge", "ibge", "estabelecimento.cidade.ibge_id");
        string uf = ObterTexto(payload, "uf", "estado", "estabelecimento.estado.sigla");
        string telefone = MontarTelefones(payload);

        // A response with none of these five fields is rejected, and the next provider is tried.
        if (string.IsNullOrWhiteSpace(nome) && string.IsNullOrWhiteSpace(fantasia) && string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(cep) && string.IsNullOrWhiteSpace(logradouro))
          return null;

        return new JObject
        {
          ["status"] = "OK",
          ["provider"] = providerNome,
          ["cnpj"] = cnpj,
          ["nome"] = nome,
          ["fantasia"] = fantasia,
          ["email"] = email,
          ["telefone"] = telefone,
          ["cep"] = cep,
          ["logradouro"] = logradouro,
          ["numero"] = numero,
          ["complemento"] = complemento,
          ["bairro"] = bairro,
          ["municipio"] = municipio,
          ["codigo_municipio_ibge"] = codigoIbge,
          ["ibge"] = codigoIbge,
          ["uf"] = uf,
        };
      }
      catch (JsonException ex)
      {
        Console.WriteLine("Erro ao interpretar resposta de CNPJ em " + providerNome + ": " + ex.Message);
      }
      catch (Exception ex)
      {
        Console.WriteLine("Erro ao normalizar resposta de CNPJ em " + providerNome + ": " + ex.Message);
      }

      return null;
    }

    /// <summary>
    /// Adds the street type in front unless it is already there. Type "RUA" with "DAS FLORES" gives
    /// "RUA DAS FLORES", and "RUA DAS FLORES" stays unchanged. A blank type or a blank street
    /// returns the street as is.
    /// </summary>
    private static string MontarLogradouro(JObject payload)
    {
      string logradouro = ObterTexto(payload, "logradouro", "estabelecimento.logradouro");
      string tipoLogradouro = ObterTexto(payload, "tipo_logradouro", "descricao_tipo_de_logradouro", "estabelecimento.tipo_logradouro");

      if (string.IsNullOrWhiteSpace(tipoLogradouro) || string.IsNullOrWhiteSpace(logradouro))
        return logradouro;

      if (logradouro.StartsWith(tipoLogradouro + " ", StringComparison.OrdinalIgnoreCase))
        return logradouro;

      return (tipoLogradouro + " " + logradouro).Trim();
    }

    /// <summary>
    /// Collects phones from flat and nested fields and skips blanks. Duplicates are removed
    /// ignoring case, in first-seen order, and the rest are joined with " / ".
    /// </summary>
    private static string MontarTelefones(JObject payload)
    {
      List<string> telefones = new List<string>();

      AdicionarTelefone(telefones, ObterTexto(payload, "telefone"));
      AdicionarTelefone(telefones, ObterTexto(payload, "ddd_telefone_1"));
      AdicionarTelefone(telefones, ObterTexto(payload, "ddd_telefone_2"));
      AdicionarTelefone(telefones, MontarTelefoneComDdd(ObterTexto(payload, "estabelecimento.ddd1"), ObterTexto(payload, "estabelecimento.telefone1")));
      AdicionarTelefone(telefones, MontarTelefoneComDdd(ObterTexto(payload, "estabelecimento.ddd2"), ObterTexto(payload, "estabelecimento.telefone2")));

      return string.Join(" / ", System.Linq.Enumerable.Distinct(telefones, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// DDD "11" with phone "5555" gives "(11) 5555". Without a phone the result is empty even if a
    /// DDD is present, and without a DDD the phone stands alone.
    /// </summary>
    private static string MontarTelefoneComDdd(string ddd, string telefone)
    {
      ddd = (ddd ?? string.Empty).Trim();
      telefone = (telefone ?? string.Empty).Trim();

      if (string.IsNullOrWhiteSpace(telefone))
        return string.Empty;

      if (string.IsNullOrWhiteSpace(ddd))
        return telefone;

      return "(" + ddd + ") " + telefone;
    }

    private static void AdicionarTelefone(ICollection<string> telefones, string telefone)
    {
      telefone = (telefone ?? string.Empty).Trim();

      if (!string.IsNullOrWhiteSpace(telefone))
        telefones.Add(telefone);
    }

    /// <summary>
    /// Strings are returned as they are. Other token types use their compact JSON text with quotes
    /// trimmed, so the number 12345 becomes "12345". Null, undefined, missing and whitespace-only
    /// values fall through to the next path.
    /// </summary>
    private static string ObterTexto(JToken payload, params string[] caminhos)
    {
      foreach (string caminho in caminhos)
      {
        JToken valor = payload.SelectToken(caminho);

        if (valor == null || valor.Type == JTokenType.Null || valor.Type == JTokenType.Undefined)
          continue;

        string texto = valor.Type == JTokenType.String ? valor.Value<string>() : valor.ToString(Formatting.None).Trim('"');

        if (!string.IsNullOrWhiteSpace(texto))
          return texto.Trim();
      }

      return string.Empty;
    }
  }
}
