namespace Emissor.Core.Models;

/// <summary>
/// Interface para respostas da API. Usada para desserialização em qualquer protocolo (HTTP, gRPC, etc.).
/// </summary>
public interface IApiResponse
{
    /// <summary>
    /// Error and ErrorCode are nullable, so clients should branch on Success and then on ErrorCode,
    /// with Error kept only as human-readable text.
    /// </summary>
    bool Success { get; }
    string? Error { get; }
    string? ErrorCode { get; }
}
