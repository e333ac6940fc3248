using System.Security.Cryptography;

namespace Criptografia
{
    /// <summary>
    /// Enumeration of supported encryption providers.
    /// </summary>
    public enum CryptProvider
    {
        /// <summary>
        /// AES encryption.
        /// </summary>
        Rijndael,
        /// <summary>
        /// RC2 encryption algorithm.
        /// </summary>
        RC2,
        /// <summary>
        /// DES encryption.
        /// </summary>
        DES,
        /// <summary>
        /// 3DES encryption.
        /// </summary>
        TripleDES,
    }
}
