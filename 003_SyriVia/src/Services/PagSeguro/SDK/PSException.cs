/*
 * Turns a failed response body and status into one exception with a numeric code, an error type
 * and a readable message. Build tries the formats in order: non-JSON text, an error_messages
 * array, an errors array, then a single code and message. The first format that matches wins.
 * Error texts come from PagSeguroErrosHelper first and fall back to the API's description when it
 * returns null. Any parsing exception becomes a generic 401 or 500 exception.
 */
using Newtonsoft.Json;
using SyriVia.Services.GatewaysPagamentos.PagSeguro;
using System.Collections.Generic;
using System.Text;

namespace SyriVia.Services.PagSeguro.SDK
{
    public class PSException : System.Exception
    {
        public int Code { get; }
        public string ErrorType { get; }

        /// <summary>
        /// Build sets ErrorType from the response format or from the API's own code.
        /// </summary>
        public PSException(int code, string errorType, string message) : base(message)
        {
            Code = code;
            ErrorType = errorType;
        }

        /// <summary>
        /// A null json throws inside the try and lands in the catch, as does malformed text that
        /// starts with '{'.
        /// </summary>
        public static PSException Build(string json, int statusCode)
        {
            try
            {
                // Caso a resposta não seja JSON (< erros genéricos simples >)
                if (!json.TrimStart().StartsWith("{"))
                {
                    // Any body not starting with '{', including a JSON array or an HTML page, is
                    // returned verbatim as raw_error, with surrounding double quotes trimmed.
                    return new PSException(statusCode, "raw_error", json.Trim('"'));
                }

                // Novo modelo de erro estruturado: { "error_messages": [...] }
                var newErrorFormat = new
                {
                    error_messages = new[]
                    {
                        new { code = "", error = "", description = "", parameter_name = "" }
                    }
                };
                // The anonymous template only gives the shape; a body without error_messages gets
                // a null array and falls through to the next format.
                var obj = JsonConvert.DeserializeAnonymousType(json, newErrorFormat);

                if (obj?.error_messages != null && obj.error_messages.Length > 0)
                {
                    var mensagens = new StringBuilder();

                    foreach (var erro in obj.error_messages)
                    {
                        var detalhes = new List<string>();

                        if (!string.IsNullOrWhiteSpace(erro.parameter_name))
                            detalhes.Add(erro.parameter_name);

                        if (!string.IsNullOrWhiteSpace(erro.error))
                            detalhes.Add(erro.error);

                        // For code "E1", parameter_name "amount", error "invalid" and description
                        // "bad", detalhe is " (amount - invalid)". If the helper maps E1 to other
                        // text, the line reads "E1 - <that text> (amount - invalid) (origem:
                        // bad)".
                        var detalhe = detalhes.Count > 0 ? $" ({string.Join(" - ", detalhes)})" : string.Empty;

                        // When code is blank, the error field serves as the code.
                        var codigo = !string.IsNullOrWhiteSpace(erro.code) ? erro.code : erro.error;

                        var descricao = PagSeguroErrosHelper.ObterDescricao(codigo, erro.description)
                                        ?? erro.description;

                        // The origin note is added only when the resolved text differs from the
                        // description, ignoring case, so a null helper result never prints the
                        // description twice.
                        if (!string.IsNullOrWhiteSpace(erro.description) &&
                            !string.Equals(descricao, erro.description, System.StringComparison.OrdinalIgnoreCase))
                        {
                            detalhe = $"{detalhe} (origem: {erro.description})";
                        }

                        mensagens.AppendLine($"{codigo} - {descricao}{detalhe}");
                    }

                    return new PSException(statusCode, "pagseguro_error_messages", mensagens.ToString().Trim());
                }

                // Novo formato PagSeguro mais detalhado: { "errors": [...] }
                var multipleErrorsFormat = new
                {
                    code = "",
                    message = "",
                    error_description = "",
                    errors = new[]
                    {
                        new { code = "", description = "" }
                    }
                };
                var objMultiplo = JsonConvert.DeserializeAnonymousType(json, multipleErrorsFormat);

                // Same lookup and origin rule as above, but each line has only the code and the
                // text, with no parameter details.
                if (objMultiplo?.errors != null && objMultiplo.errors.Length > 0)
                {
                    var mensagens = new StringBuilder();

                    foreach (var erro in objMultiplo.errors)
                    {
                        var descricao = PagSeguroErrosHelper.ObterDescricao(erro.code, erro.description)
                                        ?? erro.description;

                        if (!string.IsNullOrWhiteSpace(erro.description) &&
                            !string.Equals(descricao, erro.description, System.StringComparison.OrdinalIgnoreCase))
                        {
                            mensagens.AppendLine($"{erro.code} - {descricao} (origem: {erro.description})");
                        }
                        else
                        {
                            mensagens.AppendLine($"{erro.code} - {descricao}");
                        }
                    }

                    return new PSException(statusCode, "pagseguro_multiple_errors", mensagens.ToString().Trim());
                }

                // Erro único tradicional da API: { "code": "...", "message": "..." }
                var codigoUnico = objMultiplo?.code ?? "pagseguro_error";
                // With neither array present, the top-level code becomes ErrorType (default
                // pagseguro_error), and the message falls back from the helper's text to message
                // to a fixed default.
                var mensagemUnica = PagSeguroErrosHelper.ObterDescricao(codigoUnico, objMultiplo?.message)
                                   ?? objMultiplo?.message
                                   ?? "Erro desconhecido ao processar resposta do PagSeguro";

                return new PSException(statusCode, codigoUnico, mensagemUnica);
            }
            catch (System.Exception)
            {
                // A parsing failure keeps a 401 status as an authentication error; any other
                // status is reported as 500.
                if (statusCode == 401)
                {
                    return new PSException(401, "authorization_error", "Não foi possível autenticar no PagSeguro. Verifique seu token ou ambiente.");
                }

                return new PSException(500, "internal_server_error", "Erro interno ao processar resposta do PagSeguro.");
            }
        }
    }
}
