/*
 * Loads, saves and removes a remembered password keyed by both API base address and email.
 */
using System;

namespace Emissor.Core.Interfaces;

public interface IRememberedPasswordStore
{
    string Load(Uri apiBaseAddress, string email);
    void Save(Uri apiBaseAddress, string email, string password);
    void Remove(Uri apiBaseAddress, string email);
}
