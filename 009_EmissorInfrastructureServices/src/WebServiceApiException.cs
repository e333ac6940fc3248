/*
 * Exception raised for a failed HTTP call to the web service API; it carries the endpoint, the
 * status, and the API's error code and text, plus a readable message built from them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;

public sealed class WebServiceApiException : Exception
{
    public WebServiceApiException(
        string endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string apiErrorCode,
        string apiError,
        string? technicalError = null)
        : base(CriarMensagemTecnica(endpoint, statusCode, reasonPhrase, apiError, technicalError))
    {
        Endpoint = endpoint;
        StatusCode = statusCode;
        // Null arguments become empty strings, so these properties are never null.
        ApiErrorCode = apiErrorCode ?? string.Empty;
        ApiError = apiError ?? string.Empty;
        TechnicalError = technicalError ?? string.Empty;
    }

    public string Endpoint { get; }
    /// <summary>
    /// Nullable in type, but the constructor always sets it.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }
    public string ApiErrorCode { get; }
    public string ApiError { get; }
    public string TechnicalError { get; }

    private static string CriarMensagemTecnica(
        string endpoint,
        HttpStatusCode statusCode,
        string reasonPhrase,
        string apiError,
        string? technicalError)
    {
        // A non-blank technical error takes precedence over the API error text in the message.
        var erro = string.IsNullOrWhiteSpace(technicalError) ? apiError ?? string.Empty : technicalError!;
        var detalhe = string.IsNullOrWhiteSpace(erro) ? string.Empty : $" Erro: {erro.Trim()}";
        // With endpoint /notas, status 404, reason Not Found, API error ' missing ' and no
        // technical error, this yields: Falha HTTP ao chamar '/notas'. Status: 404 (Not Found).
        // Erro: missing
        return $"Falha HTTP ao chamar '{endpoint}'. Status: {(int)statusCode} ({reasonPhrase}).{detalhe}";
    }
}
