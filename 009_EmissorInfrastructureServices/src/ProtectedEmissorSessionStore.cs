/*
 * Keeps a single session token in one file, encrypted with Windows DPAPI for the current user plus
 * a fixed entropy value, and tied to the authority of the API that issued it. Save serializes a
 * versioned JSON record, protects it and moves it into place from a temporary file. Load reverses
 * that and returns the token only when the version, authority and token all check out. Clear
 * reuses Load, so it deletes the file only when it holds a usable token for the given address.
 * Failures are logged through the diagnostic writer and swallowed, so callers see null or nothing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;

/// <summary>Guarda o bearer opaco com DPAPI no escopo do utilizador.</summary>
public sealed class ProtectedEmissorSessionStore : IEmissorSessionStore
{
    /// <summary>
    /// Written into each record; a file with any other version number makes Load return null.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Extra DPAPI entropy: Unprotect succeeds only with the same bytes that Protect used, so
    /// changing them makes existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyncNFe.Emissor.Session.v1");
    private readonly string _path;

    public ProtectedEmissorSessionStore(string? path = null)
    {
        // With no path given, the file lives under the shared configuration data folder.
        _path = path ?? Path.Combine(ConfigManagerService.DataPath(), "Session.dat");
    }

    public string? Load(Uri apiBaseAddress)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(_path);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                var stored = JsonSerializer.Deserialize<StoredSession>(plainBytes);
                // A token saved for another host or port is ignored rather than reused, and the
                // authority comparison ignores case.
                return stored?.Version == Version &&
                       string.Equals(stored.ApiBaseAddress, NormalizeApi(apiBaseAddress), StringComparison.OrdinalIgnoreCase) &&
                       !string.IsNullOrWhiteSpace(stored.Token)
                    ? stored.Token.Trim()
                    : null;
            }
            finally
            {
                // Clears the decrypted JSON, token included, whether or not deserialization
                // throws.
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao carregar sessão protegida", ex);
            return null;
        }
    }

    public void Save(Uri apiBaseAddress, string sessionToken)
    {
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var plainBytes = JsonSerializer.SerializeToUtf8Bytes(new StoredSession
            {
                Version = Version,
                ApiBaseAddress = NormalizeApi(apiBaseAddress),
                Token = sessionToken.Trim()
            });
            try
            {
                var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var temporaryPath = _path + ".tmp";
                    File.WriteAllBytes(temporaryPath, protectedBytes);
                    File.Move(temporaryPath, _path, overwrite: true);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(protectedBytes);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plainBytes);
            }
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao salvar sessão protegida", ex);
        }
    }

    public void Clear(Uri apiBaseAddress)
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            // Deleting only when Load finds a matching token leaves a session stored for a
            // different API address on disk.
            if (Load(apiBaseAddress) != null)
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao remover sessão protegida", ex);
        }
    }

    private static string NormalizeApi(Uri apiBaseAddress)
    {
        return apiBaseAddress.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    private sealed class StoredSession
    {
        public int Version { get; set; }
        public string ApiBaseAddress { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }
}
