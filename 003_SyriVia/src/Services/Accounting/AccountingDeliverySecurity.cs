/*
 * Provides URL-safe download tokens with their lookup hash, and reversible encryption for stored
 * values. Protect and Unprotect are a pair: each calls DeriveKeys with the caller's purpose, so
 * Unprotect needs the same purpose string and the same configured system key that Protect used.
 * Both read that key from settings on every call. Unprotect checks the MAC before it decrypts
 * anything.
 */
using System.Security.Cryptography;
using System.Text;

namespace SyriVia.Services.Accounting
{
    /// <summary>
    /// Secrets of the accounting delivery: random download tokens (only their SHA-256 hash is looked up)
    /// and values kept encrypted in the database (the zip password, the token for re-sending). A value is
    /// protected for one purpose ("zip-password:{company}", "download-token:{recipient}"): the keys are
    /// derived from the system's key (Sistema:ChaveCriptografia) and the purpose, so it opens only under
    /// the same purpose. AES-256-CBC with a random IV, authenticated by HMAC-SHA256 over IV and ciphertext.
    /// </summary>
    public static class AccountingDeliverySecurity
    {
        /// <summary>
        /// AES block and IV size in bytes; the IV fills the first 16 bytes of every protected
        /// payload.
        /// </summary>
        private const int IvLength = 16;
        /// <summary>
        /// HMAC-SHA256 output size; the MAC fills the last 32 bytes of the payload.
        /// </summary>
        private const int MacLength = 32;

        public static string CreateToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // 32 random bytes Base64-encode to 44 characters ending in one '='. Trimming it and
            // swapping '+' and '/' for '-' and '_' leaves a 43-character base64url token that
            // needs no escaping in a URL.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string HashToken(string token)
        {
            // A null token is hashed as the empty string instead of throwing. The result is 64
            // uppercase hex characters, the form that is stored and compared.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? string.Empty)));
        }

        public static string Protect(string value, string purpose)
        {
            // Null in gives null out, matching Unprotect.
            if (value == null)
                return null;

            DeriveKeys(purpose, out var encryptionKey, out var macKey);
            using var aes = Aes.Create();
            aes.Key = encryptionKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh IV on each call means protecting the same value twice gives different
            // payloads.
            aes.GenerateIV();
            byte[] cipher;
            using (var encryptor = aes.CreateEncryptor())
            {
                var plain = Encoding.UTF8.GetBytes(value);
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }

            // The layout is IV, then ciphertext, then MAC. Example: a 10-byte UTF-8 value pads to
            // one 16-byte block, so the payload is 16 + 16 + 32 = 64 bytes, or 88 Base64
            // characters.
            var payload = new byte[IvLength + cipher.Length + MacLength];
            Buffer.BlockCopy(aes.IV, 0, payload, 0, IvLength);
            Buffer.BlockCopy(cipher, 0, payload, IvLength, cipher.Length);
            using (var hmac = new HMACSHA256(macKey))
            {
                // The MAC covers only the IV and the ciphertext, and is then written into the
                // 32-byte tail reserved for it.
                var mac = hmac.ComputeHash(payload, 0, IvLength + cipher.Length);
                Buffer.BlockCopy(mac, 0, payload, IvLength + cipher.Length, MacLength);
            }

            return Convert.ToBase64String(payload);
        }

        /// <summary>
        /// Throws CryptographicException when the value was protected for another purpose or altered.
        /// </summary>
        public static string Unprotect(string protectedValue, string purpose)
        {
            if (protectedValue == null)
                return null;

            byte[] payload;
            // Malformed Base64 is rethrown as CryptographicException, so callers catch a single
            // exception type.
            try { payload = Convert.FromBase64String(protectedValue); }
            catch (FormatException ex) { throw new CryptographicException("Valor protegido inválido.", ex); }
            // PKCS7 always emits at least one 16-byte block, so anything shorter than IV + MAC +
            // 16 bytes cannot be a Protect output.
            if (payload.Length < IvLength + MacLength + 16)
                throw new CryptographicException("Valor protegido inválido.");

            DeriveKeys(purpose, out var encryptionKey, out var macKey);
            int cipherLength = payload.Length - IvLength - MacLength;
            using (var hmac = new HMACSHA256(macKey))
            {
                // A wrong purpose or altered bytes fail here, before the padding check is reached.
                // The loop ORs the XOR of all 32 byte pairs and does not stop at the first
                // difference.
                var expected = hmac.ComputeHash(payload, 0, IvLength + cipherLength);
                int diff = 0;
                for (int i = 0; i < MacLength; i++)
                    diff |= expected[i] ^ payload[IvLength + cipherLength + i];
                if (diff != 0)
                    throw new CryptographicException("Valor protegido inválido para esta finalidade.");
            }

            using var aes = Aes.Create();
            aes.Key = encryptionKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            var iv = new byte[IvLength];
            Buffer.BlockCopy(payload, 0, iv, 0, IvLength);
            aes.IV = iv;
            using var decryptor = aes.CreateDecryptor();
            // Only the middle segment, after the IV and before the MAC, is decrypted.
            var plain = decryptor.TransformFinalBlock(payload, IvLength, cipherLength);
            return Encoding.UTF8.GetString(plain);
        }

        private static void DeriveKeys(string purpose, out byte[] encryptionKey, out byte[] macKey)
        {
            // With this setting empty, both Protect and Unprotect throw before any crypto runs.
            var secret = Utils.Configuracoes.Texto("Sistema", "ChaveCriptografia");
            if (string.IsNullOrEmpty(secret))
                throw new InvalidOperationException("Chave de criptografia do sistema não configurada (Sistema:ChaveCriptografia).");

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            // One HMAC keyed by the system key hashes the 'enc:' and 'mac:' prefixed purposes into
            // two different 32-byte values: the AES-256 key and the HMAC key. A null purpose
            // counts as empty.
            encryptionKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("enc:" + (purpose ?? string.Empty)));
            macKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("mac:" + (purpose ?? string.Empty)));
        }
    }
}
