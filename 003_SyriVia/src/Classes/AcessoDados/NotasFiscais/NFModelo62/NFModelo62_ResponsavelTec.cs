/*
 * Holds a contact record of CNPJ, contact name, email and phone as four string fields with no
 * validation or formatting.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_ResponsavelTec
    {
        #region Campos

        private String cNPJ;
        /// <summary>
        /// Campo Atual 18/07/2022 pode ser vazio em determinadas situações
        /// </summary>
        public String CNPJ
        {
            get { return cNPJ; }
            set { cNPJ = value; }
        }

        /// <summary>
        /// NomeContato, Email and Fone accept any string, including null, so callers that format
        /// them for output must handle missing values themselves.
        /// </summary>
        private String nomeContato;

        public String NomeContato
        {
            get { return nomeContato; }
            set { nomeContato = value; }
        }

        private String email;

        public String Email
        {
            get { return email; }
            set { email = value; }
        }

        private String fone;

        public String Fone
        {
            get { return fone; }
            set { fone = value; }
        }

        #endregion
    }
}
