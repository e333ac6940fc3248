/*
 * Adds an optional Assinante, starting null, to the shared Pessoa fields for the recipient.
 */
using System;

namespace NFModelo62_lib.NF
{
    [Serializable]
    public class Destinatario : Pessoa
    {
        private Assinante _assinante;

        public Assinante Assinante
        {
            get { return _assinante; }
            set { _assinante = value; }
        }
    }
}
