using System;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Thrown when the database answers ENVIO_PARADO: the user stopped the note's sending, so the
    /// attempt must end without being reported as a failure. Like NFModelo62JaAutorizadaException
    /// it derives from InvalidOperationException.
    /// </summary>
    public sealed class NFModelo62EnvioParadoException : System.InvalidOperationException
    {
        public NFModelo62EnvioParadoException(string message) : base(message)
        {
        }
    }
}
