/*
 * Immutable request for one transmission, made of the signed XML, the key and the batch number.
 * The constructor rejects any of them that is null, empty or whitespace, so every instance carries
 * three non-blank strings. Because it is a record, two requests with equal strings compare equal.
 */
using System;

namespace NFModelo5565_lib;

public sealed record RequisicaoTransmissaoNFe
{
    public RequisicaoTransmissaoNFe(string xmlAssinado, string chave, string numeroLote)
    {
        if (string.IsNullOrWhiteSpace(xmlAssinado))
        {
            throw new ArgumentException("XML assinado da NFe nao informado.", nameof(xmlAssinado));
        }

        if (string.IsNullOrWhiteSpace(chave))
        {
            throw new ArgumentException("Chave canonica da NFe nao informada.", nameof(chave));
        }

        if (string.IsNullOrWhiteSpace(numeroLote))
        {
            throw new ArgumentException("Numero do lote canonico da NFe nao informado.", nameof(numeroLote));
        }

        XmlAssinado = xmlAssinado;
        Chave = chave;
        NumeroLote = numeroLote;
    }

    public string XmlAssinado { get; }
    public string Chave { get; }
    public string NumeroLote { get; }
}
