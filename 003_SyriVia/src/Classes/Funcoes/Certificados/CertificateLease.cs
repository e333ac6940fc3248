/*
 * Holds a certificate together with the action that releases it when disposed.
 */
using System;
using System.Threading;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificateLease : IDisposable
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; }
        private Action? release;
        internal CertificateLease(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, Action release)
        {
            Certificate = certificate;
            this.release = release;
        }
        /// <summary>
        /// Swapping the action for null runs release at most once, even on repeated or concurrent
        /// Dispose.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}
