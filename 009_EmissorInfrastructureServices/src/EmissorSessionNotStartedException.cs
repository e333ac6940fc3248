using System;

namespace Emissor.Infrastructure.Services;

/// <summary>
/// Thrown by WebServiceNFeClient, before any request is sent, when an authenticated call is made
/// while no login or session resume has started a session.
/// </summary>
public sealed class EmissorSessionNotStartedException : Exception
{
    public EmissorSessionNotStartedException()
        : base("A sessão do Emissor não foi iniciada. Faça login novamente.")
    {
    }
}
