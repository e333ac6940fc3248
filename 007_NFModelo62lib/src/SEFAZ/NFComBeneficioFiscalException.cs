/*
 * Internal InvalidOperationException subtype that carries only a message text.
 */
using System;

namespace NFModelo62_lib.SEFAZ;

internal sealed class NFComBeneficioFiscalException : InvalidOperationException
{
    internal NFComBeneficioFiscalException(string message) : base(message)
    {
    }
}
