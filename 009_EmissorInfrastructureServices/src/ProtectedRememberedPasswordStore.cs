/*
 * Keeps at most one remembered password per API authority and e-mail pair, each with a seven-day
 * expiry, in one DPAPI-protected JSON file for the current user. Each public call reads the whole
 * file through ReadCredentials, edits the list in memory and writes it back through Persist.
 * Persist replaces the file from a uniquely named temporary file, or deletes it once the list is
 * empty. Load and Save purge expired entries, and an unreadable or wrong-version file is deleted
 * rather than repaired. Addresses and e-mails are normalized before storing and compared ignoring
 * case, and I/O or crypto failures are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;

/// <summary>
/// Armazena, no máximo, a senha do último login bem-sucedido para cada host + e-mail,
/// protegida com DPAPI no escopo do utilizador.
/// </summary>
public sealed class ProtectedRememberedPasswordStore : IRememberedPasswordStore
{
    private const int Version = 1;

    /// <summary>
    /// Added to the save time, so an entry saved now expires exactly seven days later; it already
    /// counts as expired at that instant, because the checks use &lt;=.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyncNFe.Emissor.RememberedPassword.v1");

    private readonly string _path;
    /// <summary>
    /// Clock source that can be injected so a fixed time drives expiry; it defaults to the current
    /// UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    public ProtectedRememberedPasswordStore(string? path = null, Func<DateTimeOffset>? utcNow = null)
    {
        _path = path ?? Path.Combine(ConfigManagerService.DataPath(), "RememberedCredentials.dat");
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public string? Load(Uri apiBaseAddress, string email)
    {
        // Runs before the e-mail check, so a null address throws ArgumentNullException even when
        // the e-mail is blank.
        var normalizedApi = NormalizeApi(apiBaseAddress);
        var normalizedEmail = NormalizeEmail(email);
        if (string.IsNullOrEmpty(normalizedEmail))
        {
            return null;
        }

        var credentials = ReadCredentials();
        var now = _utcNow();
        // Purging rewrites the file only when something was actually removed; otherwise a lookup
        // leaves the file untouched.
        if (credentials.RemoveAll(credential => credential.ExpiresAtUtc <= now) > 0)
        {
            Persist(credentials);
        }

        // Returns null when no entry matches the normalized pair.
        return credentials.FirstOrDefault(credential =>
                string.Equals(credential.ApiBaseAddress, normalizedApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(credential.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase))
            ?.Password;
    }

    public void Save(Uri apiBaseAddress, string email, string password)
    {
        var normalizedApi = NormalizeApi(apiBaseAddress);
        var normalizedEmail = NormalizeEmail(email);
        // A blank e-mail or an empty password saves nothing, and the password is stored exactly as
        // given, without trimming.
        if (string.IsNullOrEmpty(normalizedEmail) || string.IsNullOrEmpty(password))
        {
            return;
        }

        var credentials = ReadCredentials();
        // Dropping the old entry for the same pair before adding the new one keeps the
        // one-per-pair rule, and expired entries go in the same pass.
        credentials.RemoveAll(credential => credential.ExpiresAtUtc <= _utcNow() ||
            (string.Equals(credential.ApiBaseAddress, normalizedApi, StringComparison.OrdinalIgnoreCase) &&
             string.Equals(credential.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)));
        credentials.Add(new StoredCredential
        {
            ApiBaseAddress = normalizedApi,
            Email = normalizedEmail,
            Password = password,
            ExpiresAtUtc = _utcNow().Add(Lifetime)
        });
        Persist(credentials);
    }

    public void Remove(Uri apiBaseAddress, string email)
    {
        var normalizedApi = NormalizeApi(apiBaseAddress);
        var normalizedEmail = NormalizeEmail(email);
        if (string.IsNullOrEmpty(normalizedEmail))
        {
            return;
        }

        var credentials = ReadCredentials();
        // The file is rewritten only if a matching entry existed, and removing the last entry
        // deletes the file through Persist.
        if (credentials.RemoveAll(credential =>
                string.Equals(credential.ApiBaseAddress, normalizedApi, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(credential.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            Persist(credentials);
        }
    }

    /// <summary>
    /// Returns an empty list for a missing file and never returns null.
    /// </summary>
    private List<StoredCredential> ReadCredentials()
    {
        if (!File.Exists(_path))
        {
            return new List<StoredCredential>();
        }

        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            try
            {
                var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var stored = JsonSerializer.Deserialize<StoredCredentialsFile>(plainBytes);
                    // A null document or any other version discards the whole file instead of
                    // migrating it.
                    if (stored?.Version != Version)
                    {
                        DiscardInvalidFile();
                        return new List<StoredCredential>();
                    }

                    // Entries that fail IsValid are dropped here and disappear from disk at the
                    // next Persist.
                    return (stored.Credentials ?? new List<StoredCredential>())
                        .Where(IsValid)
                        .ToList();
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plainBytes);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as a file protected for another user or malformed JSON, deletes
            // the file, so later calls start from an empty list.
            DiscardInvalidFile();
            EmissorDataPaths.WriteDiagnostic("Falha ao carregar senhas lembradas", ex);
            return new List<StoredCredential>();
        }
    }

    private void Persist(List<StoredCredential> credentials)
    {
        try
        {
            // An empty list deletes the file instead of writing an empty record.
            if (credentials.Count == 0)
            {
                if (File.Exists(_path))
                {
                    File.Delete(_path);
                }

                return;
            }

            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var plainBytes = JsonSerializer.SerializeToUtf8Bytes(new StoredCredentialsFile
            {
                Version = Version,
                Credentials = credentials
            });
            try
            {
                var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    // A fresh GUID in each temporary name keeps simultaneous writers from sharing
                    // one temporary file.
                    var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(temporaryPath, protectedBytes);
                        File.Move(temporaryPath, _path, overwrite: true);
                    }
                    finally
                    {
                        // Removes the temporary file when the write or the move failed; after a
                        // successful move it no longer exists.
                        if (File.Exists(temporaryPath))
                        {
                            File.Delete(temporaryPath);
                        }
                    }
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
            EmissorDataPaths.WriteDiagnostic("Falha ao salvar senhas lembradas", ex);
        }
    }

    private void DiscardInvalidFile()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (Exception ex)
        {
            EmissorDataPaths.WriteDiagnostic("Falha ao descartar senhas lembradas inválidas", ex);
        }
    }

    /// <summary>
    /// An ExpiresAtUtc equal to default marks an entry read without an expiry, and such entries are
    /// rejected like those with blank fields.
    /// </summary>
    private static bool IsValid(StoredCredential credential)
    {
        return credential is not null &&
               !string.IsNullOrWhiteSpace(credential.ApiBaseAddress) &&
               !string.IsNullOrWhiteSpace(credential.Email) &&
               !string.IsNullOrEmpty(credential.Password) &&
               credential.ExpiresAtUtc != default;
    }

    private static string NormalizeApi(Uri apiBaseAddress)
    {
        // Keeps the scheme, host and any non-default port, without a trailing slash.
        return apiBaseAddress?.GetLeftPart(UriPartial.Authority).TrimEnd('/') ??
               throw new ArgumentNullException(nameof(apiBaseAddress));
    }

    private static string NormalizeEmail(string? email)
    {
        return (email ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Top-level JSON shape, holding the version number and the credential list.
    /// </summary>
    private sealed class StoredCredentialsFile
    {
        public int Version { get; set; }
        public List<StoredCredential> Credentials { get; set; } = new();
    }

    private sealed class StoredCredential
    {
        public string ApiBaseAddress { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Absolute UTC instant after which the entry is discarded.
        /// </summary>
        public DateTimeOffset ExpiresAtUtc { get; set; }
    }
}
