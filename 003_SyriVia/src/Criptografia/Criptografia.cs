using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Criptografia
{
    /// <summary>
    /// Wraps one symmetric algorithm in CBC mode. The byte key is derived again from the Key string
    /// on every Encrypt and Decrypt call.
    /// </summary>
    public class Criptografia
    {
        #region private
        private CryptProvider _cryptProvider;
        private SymmetricAlgorithm _algorithm;
        
        /// <summary>
        /// The IV length must match the block size. Rijndael gets 16 bytes and the other providers
        /// get 8. Encrypt and Decrypt use the same array, so ciphertext decrypts only with the same
        /// provider.
        /// </summary>
        private void SetIV()
        {
            switch (_cryptProvider)
            {
                case CryptProvider.Rijndael:
                    {
                        _algorithm.IV = new byte[] { 15, 111, 19, 0x2e, 0x35, 0xc2, 0xcd, 0xf9, 5, 70, 0x9c, 0xea, 0xa8, 0x4b, 0x73, 0xcc };
                        break;
                    }
                default:
                    {
                        _algorithm.IV = new byte[] { 15, 111, 19, 0x2e, 0x35, 0xc2, 0xcd, 0xf9 };
                        break;
                    }
            }
        }
        #endregion

        #region Propriedades
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }
        #endregion

        #region Campos
        private string _key = string.Empty;
        #endregion

        #region contrutores

        /// <summary>
        /// Cria o objeto de criptografia setando como provedor de criptografia o Rijndael e o 
        /// modo de criptografia como CipherMode.CBC
        /// </summary>
        public Criptografia()
        {
            _algorithm = new RijndaelManaged();
            _algorithm.Mode = CipherMode.CBC;
            _cryptProvider = CryptProvider.Rijndael;
        }

        /// <summary>
        /// Cria um objeto de criptografia, mas verifica qual foi o provedor selecionado.
        /// </summary>
        /// <param name="cryptProvider">Provedor escolhido, sendo ele: CryptProvider.Rijndael, CryptProvider.RC2, CryptProvider.DES ou CryptProvider.TripleDES.</param>
        public Criptografia(CryptProvider cryptProvider)
        {
            // Any value other than these four leaves _algorithm null, so setting Mode below
            // throws.
            switch (cryptProvider)
            {
                case CryptProvider.Rijndael:
                    _algorithm = new RijndaelManaged();
                    _cryptProvider = CryptProvider.Rijndael;
                    break;

                case CryptProvider.RC2:
                    _algorithm = new RC2CryptoServiceProvider();
                    _cryptProvider = CryptProvider.RC2;
                    break;
                case CryptProvider.DES:
                    _algorithm = new DESCryptoServiceProvider();
                    _cryptProvider = CryptProvider.DES;
                    break;
                case CryptProvider.TripleDES:
                    _algorithm = new TripleDESCryptoServiceProvider();
                    _cryptProvider = CryptProvider.TripleDES;
                    break;
            }

            _algorithm.Mode = CipherMode.CBC;
        }
        #endregion

        #region metodos

        /// <summary>
        /// Obtem a chave da criptografia
        /// </summary>
        /// <returns>Array de bytes da chave derivada</returns>
        public virtual byte[] GetKey()
        {
            string salt = string.Empty;
            // Pads or cuts _key until its length times 8 is a legal size. It counts one byte per
            // character and overwrites _key, so Key reads back the adjusted value.
            if (_algorithm.LegalKeySizes.Length > 0)
            {
                //tamanho da chave
                int keySize = _key.Length * 8;
                int minSize = _algorithm.LegalKeySizes[0].MinSize;
                int maxSize = _algorithm.LegalKeySizes[0].MaxSize;
                int skipSize = _algorithm.LegalKeySizes[0].SkipSize;
                if (keySize > maxSize)
                {
                    // Characters past maxSize/8 are dropped. For Rijndael (max 256) a 40-character
                    // key keeps only its first 32.
                    _key = _key.Substring(0, maxSize / 8);
                }
                else
                {
                    if (keySize < maxSize)
                    {
                        // Example for Rijndael (min 128, max 256, skip 64): 3 chars = 24 bits,
                        // which becomes 128. 20 chars = 160 bits gives 128 + 64 = 192. An exact
                        // multiple also moves up, so 24 chars = 192 gives 256.
                        int validSize = (keySize <= minSize) ? minSize : (keySize - keySize % skipSize) + skipSize;
                        if (keySize < validSize)
                        {
                            _key = _key.PadRight(validSize / 8, '*');
                        }
                    }
                }
            }

            PasswordDeriveBytes passwordDeriveBytes = new PasswordDeriveBytes(_key, Encoding.ASCII.GetBytes(salt));
            // Asks for as many bytes as _key has characters, so the derived key length equals the
            // legal size chosen above.
            return passwordDeriveBytes.GetBytes(_key.Length);
        }

        /// <summary>
        /// Realiza a criptografia da string passada
        /// </summary>
        /// <param name="texto">texto que deve ser criptografado</param>
        /// <returns>string em criptografado em base64</returns>
        public virtual string Encrypt(string texto)
        {
            //converte o texto em um array de bytes
            byte[] plainText = System.Text.Encoding.UTF8.GetBytes(texto);

            //carrega a chave
            byte[] key = GetKey();
            _algorithm.Key = key;

            //seta o vi de acordo com o provider usado
            SetIV();

            // criptografa
            ICryptoTransform encryptor = _algorithm.CreateEncryptor();

            // Escreve a string criptografada num array de bytes
            MemoryStream msEncrypt = new MemoryStream();
            CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);
            csEncrypt.Write(plainText, 0, plainText.Length);
            //esvazia o buffer e escreve a string criptografada no array
            csEncrypt.FlushFinalBlock();
            byte[] cipherText = msEncrypt.ToArray();

            //converte o array para uma string base 64
            return Convert.ToBase64String(cipherText, 0, cipherText.GetLength(0));
        }

        /// <summary>
        /// Descriptografa a string passada
        /// </summary>
        /// <param name="textoCriptografado">texto base 64 que deve ser descriptografado</param>
        /// <returns>texto descriptografado</returns>
        public virtual string Decrypt(string textoCriptografado)
        {
            // Invalid Base64 throws here, outside the try, instead of returning null.
            byte[] fromEncrypt = Convert.FromBase64String(textoCriptografado);

            //carrega a chave
            byte[] key = GetKey();
            _algorithm.Key = key;
            SetIV();

            ICryptoTransform decryptor = _algorithm.CreateDecryptor();
            try
            {
                //le o array de string e descriptografa-a
                StreamReader srDecrypt = new StreamReader(new CryptoStream(new MemoryStream(fromEncrypt, 0, fromEncrypt.Length), decryptor, CryptoStreamMode.Read));
                return srDecrypt.ReadToEnd();
            }
            catch
            {
                // A wrong key or corrupt ciphertext ends up here, so callers must handle null.
                return null;
            }
        }
        #endregion
    }
}
