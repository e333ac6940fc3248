using System.Security.Cryptography;
using System.Text;
using Emissor.Infrastructure.Services;
using Xunit;

namespace Program.Tests.EmissorInfrastructure;

/// <summary>The API key (EmpresaID|now and the pipe records) the emitter sends and the web system reads back.</summary>
public class CriptografiaServiceTests
{
    private const string Record = "7|15|2025-01-02 10:00:00";

    [Fact]
    public void The_key_is_read_back_with_the_shared_secret()
    {
        var key = new CriptografiaService("SyncNFe", "segredo").Encrypt(Record);

        // The web system holds the same Sistema+Password...
        Assert.Equal(Record, new CriptografiaService("SyncNFe", "segredo").Decrypt(key));

        // ...and reads the key as AES-256-CBC, key PBKDF2-SHA256 over the secret padded with '*' to 32
        // characters (8 zero bytes of salt, 1000 rounds), with the fixed IV.
        using var derive = new Rfc2898DeriveBytes("SyncNFesegredo".PadRight(32, '*'), new byte[8], 1000, HashAlgorithmName.SHA256);
        using var aes = Aes.Create();
        aes.Key = derive.GetBytes(32);
        aes.IV = new byte[] { 0x0F, 0x6F, 0x13, 0x2E, 0x35, 0xC2, 0xCD, 0xF9, 0x05, 0x46, 0x9C, 0xEA, 0xA8, 0x4B, 0x73, 0xCC };
        var cipher = Convert.FromBase64String(key);
        var plain = aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
        Assert.Equal(Record, Encoding.UTF8.GetString(plain));
    }

    [Fact]
    public void Another_secret_or_a_broken_key_reads_nothing_back()
    {
        var key = new CriptografiaService("SyncNFe", "segredo").Encrypt(Record);

        Assert.NotEqual(Record, new CriptografiaService("SyncNFe", "outro").Decrypt(key));
        Assert.Equal(string.Empty, new CriptografiaService("SyncNFe", "segredo").Decrypt("isto não é uma chave"));
    }
}
