/*
 * Encrypts and decrypts strings with a key derived from the system name concatenated with the
 * password. Encrypt uses AES-CBC with a PBKDF2-derived key and returns Base64. Decrypt tries the
 * same AES setup and, on any exception, falls back to DecryptLegado, which uses DES with a
 * PasswordDeriveBytes key. An empty string is returned when both attempts fail. The key is derived
 * again on every call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Emissor.Core.Interfaces;

namespace Emissor.Infrastructure.Services;
public class CriptografiaService : ICriptografiaService
{
    private static readonly byte[] AesIV = new byte[] { 0x0F, 0x6F, 0x13, 0x2E, 0x35, 0xC2, 0xCD, 0xF9, 0x05, 0x46, 0x9C, 0xEA, 0xA8, 0x4B, 0x73, 0xCC };
    private static readonly byte[] DesIV = new byte[] { 0x0F, 0x6F, 0x13, 0x2E, 0x35, 0xC2, 0xCD, 0xF9 };
    
    /// <summary>
    /// Both parts are simply concatenated, so ("ab", "c1") and ("a", "bc1") produce the same key.
    /// </summary>
    private readonly string _key;

    public CriptografiaService(string sistema, string password)
    {
        _key = sistema + password;
    }

    public string Encrypt(string texto)
    {
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.IV = AesIV;

        // LegalKeySizes[0].MaxSize selects the largest AES key size.
        aes.Key = DeriveKey(_key, aes.LegalKeySizes[0]);

        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] data = Encoding.UTF8.GetBytes(texto);
        using var ms = new MemoryStream();
        using (var cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        {
            cryptoStream.Write(data, 0, data.Length);
            cryptoStream.FlushFinalBlock();
        }
        // The Base64 output is what Decrypt expects as input.
        return Convert.ToBase64String(ms.ToArray());
    }

    public string Decrypt(string textoCriptografado)
    {
        // Invalid Base64, a padding error or a wrong key all raise exceptions, and any of them
        // sends the input to the DES path.
        try
        {
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.IV = AesIV;

            aes.Key = DeriveKey(_key, aes.LegalKeySizes[0]);

            byte[] data = Convert.FromBase64String(textoCriptografado);

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            using var ms = new MemoryStream(data);
            using var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            // The reader decodes the result as UTF-8, matching the encoding used in Encrypt.
            using var reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }
        catch
        {
            return DecryptLegado(textoCriptografado);
        }
    }

    /// <summary>
    /// Every failure returns an empty string, so callers cannot tell a failed decryption from an
    /// empty plaintext.
    /// </summary>
    public string DecryptLegado(string textoCriptografado)
    {
        try
        {
            using var des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.IV = DesIV;

            des.Key = DeriveKeyLegado(_key, des.LegalKeySizes[0]);

            byte[] data = Convert.FromBase64String(textoCriptografado);

            using ICryptoTransform decryptor = des.CreateDecryptor();
            using var ms = new MemoryStream(data);
            using var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(cryptoStream);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The password is truncated or padded with '*' to the key length before derivation. For a
    /// 32-byte key, a 10-character password gets 22 '*' added, and a 40-character one keeps its
    /// first 32 characters. GetBytes then returns exactly keyBytes bytes.
    /// </summary>
    private static byte[] DeriveKey(string password, KeySizes keySize)
    {
        // keySize.MaxSize costuma retornar 256 (bits). Dividimos por 8 = 32 bytes para AES-256.
        int keyBytes = keySize.MaxSize / 8;

        // Derivação usando PBKDF2
        // Utilizamos 1000 iterações e SHA-256 para proteger contra ataques de dicionário (brute-force).
        using var deriveBytes = new Rfc2898DeriveBytes(
            password.Length > keyBytes ? password.Substring(0, keyBytes) : password.PadRight(keyBytes, '*'),
            new byte[8],
            1000,
            HashAlgorithmName.SHA256);
            
        return deriveBytes.GetBytes(keyBytes);
    }

    private static byte[] DeriveKeyLegado(string password, KeySizes keySize)
    {
        // For DES the maximum key size is 64 bits, so keyBytes is 8 and "abc123" becomes
        // "abc123**".
        int keyBytes = keySize.MaxSize / 8;

        string passwordTratada = password.Length > keyBytes
            ? password.Substring(0, keyBytes)
            : password.PadRight(keyBytes, '*');

        var pdb = new PasswordDeriveBytes(passwordTratada, Encoding.ASCII.GetBytes(string.Empty));
        // After truncation or padding the length always equals keyBytes, so this yields an 8-byte
        // DES key.
        return pdb.GetBytes(passwordTratada.Length);
    }
}
