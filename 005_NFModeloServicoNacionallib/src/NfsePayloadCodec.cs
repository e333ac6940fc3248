/*
 * Utilities for moving NFS-e XML as gzip-compressed Base64 text in both directions, plus a SHA-256
 * fingerprint of a string given as uppercase hexadecimal. The decompressor caps its output size.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace NFModeloServicoNacional_lib;

public static class NfsePayloadCodec
{
    public static string CompressBase64(string xml)
    {
        var utf8 = new UTF8Encoding(false);
        var bytes = utf8.GetBytes(xml);
        using var output = new MemoryStream();
        // The gzip stream is left open over the memory stream and closed first, so its trailer is
        // flushed before ToArray reads the bytes.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
        {
            gzip.Write(bytes);
        }
        return Convert.ToBase64String(output.ToArray());
    }

    public static string DecompressBase64(string value, int maxBytes = 16 * 1024 * 1024)
    {
        using var input = new MemoryStream(Convert.FromBase64String(value));
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = gzip.Read(buffer)) > 0)
        {
            // The limit is checked before each write, so output never passes maxBytes. With the
            // default of 16,777,216 bytes, 16,700,000 already written plus an 81,920-byte chunk is
            // 16,781,920, and that throws.
            if (output.Length + read > maxBytes)
            {
                throw new InvalidDataException("XML compactado excede o limite permitido.");
            }

            output.Write(buffer, 0, read);
        }

        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, so the result is always 64 uppercase hex characters.
    /// </summary>
    public static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
