/*
 * Defines a sealed exception type, derived from InvalidOperationException, that carries only a
 * message.
 */
using System;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public sealed class NFModelo62JaAutorizadaException : System.InvalidOperationException
    {
        public NFModelo62JaAutorizadaException(string message) : base(message)
        {
        }
    }
}
