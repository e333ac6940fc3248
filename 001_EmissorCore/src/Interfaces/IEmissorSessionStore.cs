/*
 * Loads, saves and clears a session token keyed by API base address.
 */
using System;

namespace Emissor.Core.Interfaces;

public interface IEmissorSessionStore
{
    string Load(Uri apiBaseAddress);
    void Save(Uri apiBaseAddress, string sessionToken);
    void Clear(Uri apiBaseAddress);
}
