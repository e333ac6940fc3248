/*
 * Holds the identity and address data of the issuing party for one note, linked by NotaFiscalID.
 * It uses the same private-field-plus-property shape as NFModelo5565_Destinatario, without its
 * email, export and foreign-id fields and with an extra CRT code. No setter validates or
 * normalizes input, so strings keep whatever value the caller assigns, null or empty included.
 * GeradoEm and GeradoPor are read-only and computed on each read from DataCadastro and Cadastro.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Emitente
    {
        /// <summary>
        /// Row key, 0 until the caller assigns it.
        /// </summary>
        private long id;
        /// <summary>
        /// A non-nullable Guid, so it cannot be null even if never set.
        /// </summary>
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// CNPJCPF, Razao and NomeFantasia are plain strings; the class does not check a document
        /// number's length or format.
        /// </summary>
        private string cnpjcpf, razao, nomeFantasia;
        private string ie;
        private string iest, im, cnae;
        /// <summary>
        /// Numero is text, so house numbers that contain letters stay intact.
        /// </summary>
        private string logradouro, numero, complemento;
        private string bairro;
        /// <summary>
        /// Non-nullable and defaults to 0 when not assigned, whereas Codigo_Pais below is nullable
        /// and defaults to null.
        /// </summary>
        private int codigo_Mun;
        /// <summary>
        /// UF and CEP are free strings; nothing trims them or changes their case.
        /// </summary>
        private string municipio, uf, cep;
        private int? codigo_Pais;
        /// <summary>
        /// Telefone is stored as text and keeps any punctuation the caller includes.
        /// </summary>
        private string pais, telefone;
        /// <summary>
        /// Plain int with no range check; an unset instance reports 0.
        /// </summary>
        private int crt;
        /// <summary>
        /// Cadastro feeds GeradoPor directly. CadastroID is a separate number, and the class does
        /// not keep the two consistent.
        /// </summary>
        private string cadastro;
        private int cadastroID;
        /// <summary>
        /// Defaults to DateTime.MinValue when unassigned, which is what GeradoEm would then format.
        /// </summary>
        private DateTime dataCadastro;

        public long ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public Guid GUID
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }
        public long NotaFiscalID
        {
            get
            {
                return notaFiscalID;
            }
            set
            {
                notaFiscalID = value;
            }
        }
        public string CNPJCPF
        {
            get
            {
                return cnpjcpf;
            }
            set
            {
                cnpjcpf = value;
            }
        }
        public string Razao
        {
            get
            {
                return razao;
            }
            set
            {
                razao = value;
            }
        }
        public string NomeFantasia
        {
            get
            {
                return nomeFantasia;
            }
            set
            {
                nomeFantasia = value;
            }
        }
        public string IE
        {
            get
            {
                return ie;
            }
            set
            {
                ie = value;
            }
        }
        public string IEST
        {
            get
            {
                return iest;
            }
            set
            {
                iest = value;
            }
        }
        public string IM
        {
            get
            {
                return im;
            }
            set
            {
                im = value;
            }
        }
        public string CNAE
        {
            get
            {
                return cnae;
            }
            set
            {
                cnae = value;
            }
        }
        public string Logradouro
        {
            get
            {
                return logradouro;
            }
            set
            {
                logradouro = value;
            }
        }
        public string Numero
        {
            get
            {
                return numero;
            }
            set
            {
                numero = value;
            }
        }
        public string Complemento
        {
            get
            {
                return complemento;
            }
            set
            {
                complemento = value;
            }
        }
        public string Bairro
        {
            get
            {
                return bairro;
            }
            set
            {
                bairro = value;
            }
        }
        public int Codigo_Mun
        {
            get
            {
                return codigo_Mun;
            }
            set
            {
                codigo_Mun = value;
            }
        }
        public string Municipio
        {
            get
            {
                return municipio;
            }
            set
            {
                municipio = value;
            }
        }
        public string UF
        {
            get
            {
                return uf;
            }
            set
            {
                uf = value;
            }
        }
        public string CEP
        {
            get
            {
                return cep;
            }
            set
            {
                cep = value;
            }
        }
        public int? Codigo_Pais
        {
            get
            {
                return codigo_Pais;
            }
            set
            {
                codigo_Pais = value;
            }
        }
        public string Pais
        {
            get
            {
                return pais;
            }
            set
            {
                pais = value;
            }
        }
        public string Telefone
        {
            get
            {
                return telefone;
            }
            set
            {
                telefone = value;
            }
        }
        public int CRT
        {
            get {
                return crt;
            }
            set
            {
                crt = value;
            }
        }
        public string Cadastro
        {
            get
            {
                return cadastro;
            }
            set
            {
                cadastro = value;
            }
        }
        public int CadastroID
        {
            get
            {
                return cadastroID;
            }
            set
            {
                cadastroID = value;
            }
        }
        public DateTime DataCadastro
        {
            get
            {
                return dataCadastro;
            }
            set
            {
                dataCadastro = value;
            }
        }
        /// <summary>
        /// Formats DataCadastro with a fixed pattern whose '/' and ':' take the current culture's
        /// separators, so the output can differ between machines with different culture settings.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Mirrors Cadastro and has no setter of its own.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }
    }
}
