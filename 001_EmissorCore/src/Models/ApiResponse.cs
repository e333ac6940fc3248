/*
 * Generic response envelope with a Success flag, an optional payload of type T and a nullable
 * Error; ErrorCode and TechnicalError start as empty strings, not null.
 */
namespace Emissor.Core.Models
{
    public class ApiResponse<T> : IApiResponse
    {
        public bool Success { get; set; }
        public T? Data { get; set; }
        public string? Error { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string TechnicalError { get; set; } = string.Empty;
    }
}
