// Stand-in for the web system's API (the desktop emitter's server): reads the API key the emitter
// sends, written by 009's CriptografiaService with the shared Sistema+Password secret: AES-256-CBC
// with the fixed IV, the key derived by PBKDF2-SHA256 (1000 rounds, 8 zero bytes of salt) from the
// secret cut or padded with '*' to 32 characters, base64 text. The plain text is a pipe record
// (EmpresaID|... for the company key, e-mail|password for the log-in).
using System.Security.Cryptography;
using System.Text;

namespace EmissorApi
{
    public sealed class ChaveApi
    {
        private static readonly byte[] IV = { 0x0F, 0x6F, 0x13, 0x2E, 0x35, 0xC2, 0xCD, 0xF9, 0x05, 0x46, 0x9C, 0xEA, 0xA8, 0x4B, 0x73, 0xCC };
        private readonly byte[] _chave;

        public ChaveApi(string sistema, string password)
        {
            string segredo = (sistema ?? string.Empty) + (password ?? string.Empty);
            segredo = segredo.Length > 32 ? segredo.Substring(0, 32) : segredo.PadRight(32, '*');
            using var derivacao = new Rfc2898DeriveBytes(segredo, new byte[8], 1000, HashAlgorithmName.SHA256);
            _chave = derivacao.GetBytes(32);
        }

        /// <summary>The record's fields, or null when the text is not a key written with this secret.</summary>
        public string[] Ler(string chave)
        {
            if (string.IsNullOrWhiteSpace(chave)) return null;
            try
            {
                byte[] cifrado = Convert.FromBase64String(chave);
                using var aes = Aes.Create();
                aes.Mode = CipherMode.CBC;
                aes.Key = _chave;
                aes.IV = IV;
                using var decifrador = aes.CreateDecryptor();
                byte[] texto = decifrador.TransformFinalBlock(cifrado, 0, cifrado.Length);
                return Encoding.UTF8.GetString(texto).Split('|');
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
