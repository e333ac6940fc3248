/*
 * Defines the exceptions used during fiscal sending. One marks a send attempt that is blocked. The
 * other marks local fiscal XML that failed validation, and carries the validation detail, the
 * rejected document and a list of secondary failures. Both derive from InvalidOperationException,
 * so a catch for that type also catches them.
 */
using System.Xml;
using Emissor.Core.Models;

namespace SyncNFe;

internal sealed class TentativaEnvioBloqueadaException : InvalidOperationException
{
    public TentativaEnvioBloqueadaException(string message)
        : base(message)
    {
    }
}

internal sealed class XmlFiscalLocalInvalidoException : InvalidOperationException
{
    /// <summary>
    /// The short form reuses the message as the validation detail and carries no document.
    /// </summary>
    public XmlFiscalLocalInvalidoException(string message, Exception innerException)
        : this(message, message, null, innerException)
    {
    }

    public XmlFiscalLocalInvalidoException(
        string message,
        string detalheValidacao,
        XmlDocument? documento,
        Exception? innerException = null)
        : base(message, innerException)
    {
        DetalheValidacao = detalheValidacao ?? string.Empty;
        Documento = documento;
    }

    public string DetalheValidacao { get; }

    public XmlDocument? Documento { get; }

    private readonly List<string> _falhasSecundarias = new();

    public IReadOnlyList<string> FalhasSecundarias => _falhasSecundarias.AsReadOnly();

    /// <summary>
    /// Blank entries are ignored and the rest are stored trimmed, in the order they are added.
    /// </summary>
    public void AdicionarFalhaSecundaria(string falha)
    {
        if (!string.IsNullOrWhiteSpace(falha))
        {
            _falhasSecundarias.Add(falha.Trim());
        }
    }
}
