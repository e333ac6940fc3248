/*
 * Holds the identification, address, contact and export data of one party attached to a note
 * through NotaFiscalID. There is one private field per property, with no validation or formatting
 * on set. Most values are strings kept exactly as given. The numeric values are Codigo_Mun,
 * Codigo_Pais, IndicadorIE and the key and audit fields; of these, Codigo_Pais and IndicadorIE are
 * nullable, so they can be left unset. The read-only GeradoEm and GeradoPor properties build
 * display values from DataCadastro and Cadastro.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Destinatario
    {
        /// <summary>
        /// Row key. It is 0 until set, because the class assigns nothing itself.
        /// </summary>
        private long id;
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// One string field holds either kind of document number, so the class neither records
        /// which kind is stored nor checks its length.
        /// </summary>
        private string cnpjcpf, razao, nomeFantasia;
        private string ie;
        private string iest, im, cnae;
        /// <summary>
        /// The address parts are stored separately. Numero is a string, so values with letters, or
        /// no value at all, are kept as given.
        /// </summary>
        private string logradouro, numero, complemento, bairro;
        /// <summary>
        /// Non-nullable int, so an unset municipality code reads 0. The country code below is
        /// nullable and reads null when unset.
        /// </summary>
        private int codigo_Mun;
        /// <summary>
        /// UF and CEP are strings with no format check; a CEP with or without a hyphen is stored as
        /// typed.
        /// </summary>
        private string municipio, uf, cep;
        private int? codigo_Pais;
        private string pais, telefone;
        /// <summary>
        /// Email is a free string, and no address validation happens here.
        /// </summary>
        private string isuf, email;
        /// <summary>
        /// The three Exportacao_ fields are independent strings; the class does not require them to
        /// be filled together.
        /// </summary>
        private string exportacao_UF;
        /// <summary>
        /// Declared on the same line as the Exportacao_Local_Embarq field but not related to it in
        /// code; this field backs idEstrangeiro.
        /// </summary>
        private string exportacao_Local_Embarq, idestrangeiro;
        private string exportacao_Local_Despacho;
        /// <summary>
        /// Nullable int, so null separates an unset indicator from any numeric value, including 0.
        /// </summary>
        private int? indicadorIE;
        private string cadastro;
        private int cadastroID;
        /// <summary>
        /// Non-nullable, so an instance created without it holds DateTime.MinValue, which GeradoEm
        /// then prints.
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
        public string ISUF
        {
            get
            {
                return isuf;
            }
            set
            {
                isuf = value;
            }
        }
        public string Email
        {
            get
            {
                return email;
            }
            set
            {
                email = value;
            }
        }
        public string Exportacao_UF
        {
            get
            {
                return exportacao_UF;
            }
            set
            {
                exportacao_UF = value;
            }
        }
        public string Exportacao_Local_Embarq
        {
            get
            {
                return exportacao_Local_Embarq;
            }
            set
            {
                exportacao_Local_Embarq = value;
            }
        }
        /// <summary>
        /// Unlike its neighbours, this property name starts in lower case. Reflection or binding by
        /// name must use this exact casing.
        /// </summary>
        public string idEstrangeiro
        {
            get
            {
                return idestrangeiro;
            }
            set
            {
                idestrangeiro = value;
            }
        }
        public string Exportacao_Local_Despacho
        {
            get
            {
                return exportacao_Local_Despacho;
            }
            set
            {
                exportacao_Local_Despacho = value;
            }
        }
        public int? IndicadorIE
        {
            get
            {
                return indicadorIE;
            }
            set
            {
                indicadorIE = value;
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
        /// Shows the creation time as day/month/year hour:minute:second. The separators come from
        /// the current culture, because '/' and ':' are culture placeholders in .NET custom
        /// formats.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Alias of Cadastro with no setter.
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
