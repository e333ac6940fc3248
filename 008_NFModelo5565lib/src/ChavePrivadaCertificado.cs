/*
 * Gets a usable RSA private key from a certificate, trying GetRSAPrivateKey first and the older
 * PrivateKey property second. The key is wrapped in ChavePrivadaRsa, which records whether the
 * wrapper owns the key object. Disposing the wrapper disposes only a key from the first path. A
 * certificate without a private key fails at once. When neither path gives an RSA key, a
 * CryptographicException is thrown that carries the most relevant inner error.
 */
using SyriVia;
using System;


namespace NFModelo5565_lib
{
    internal static class ChavePrivadaCertificado
    {
        public static ChavePrivadaRsa ObterRsa(
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {
            if (certificado == null || !certificado.HasPrivateKey)
            {
                throw new System.Security.Cryptography.CryptographicException(
                    "O certificado digital não possui chave privada RSA acessível.");
            }

            // Keeps the first path's exception so the final error can report it when the fallback
            // simply finds no RSA key.
            System.Exception? erroCapi = null;

            try
            {
                System.Security.Cryptography.RSA? rsa =
                    System.Security.Cryptography.X509Certificates.RSACertificateExtensions
                        .GetRSAPrivateKey(certificado);

                if (rsa != null)
                {
                    return new ChavePrivadaRsa(rsa, true);
                }
            }
            catch (System.Exception ex)
            {
                erroCapi = ex;
            }

            try
            {
                // A null or non-RSA PrivateKey falls through to the throw below. An exception
                // raised here replaces erroCapi as the inner exception.
                if (certificado.PrivateKey is System.Security.Cryptography.RSA rsa)
                {
                    return new ChavePrivadaRsa(rsa, false);
                }
            }
            catch (System.Exception ex)
            {
                throw new System.Security.Cryptography.CryptographicException(
                    "Não foi possível acessar a chave privada RSA do certificado pelos provedores CAPI ou CNG.",
                    ex);
            }

            throw new System.Security.Cryptography.CryptographicException(
                "Não foi possível acessar a chave privada RSA do certificado pelos provedores CAPI ou CNG.",
                erroCapi);
        }
    }

    internal sealed class ChavePrivadaRsa : System.IDisposable
    {
        /// <summary>
        /// True only for keys obtained from GetRSAPrivateKey. A key read from
        /// certificado.PrivateKey is never disposed by this wrapper.
        /// </summary>
        private readonly bool _descartar;

        internal ChavePrivadaRsa(System.Security.Cryptography.RSA valor, bool descartar)
        {
            Valor = valor ?? throw new System.ArgumentNullException(nameof(valor));
            _descartar = descartar;
        }

        public System.Security.Cryptography.RSA Valor { get; }

        public void Dispose()
        {
            if (_descartar)
            {
                Valor.Dispose();
            }
        }
    }
}
