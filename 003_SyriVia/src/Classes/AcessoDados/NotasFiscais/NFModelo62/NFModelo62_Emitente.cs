/*
 * Holds the issuer of a model 62 note, linked to the note through NotaFiscalID. It carries
 * identity, registrations, CRT, contact details and address. Its address and registration fields
 * mirror the recipient's, but it has no contract or terminal data. It adds IE_UF_Destino. Each
 * value is a pass-through property over a private field, except for GUID, CadastroID and
 * DataCadastro, which are auto-properties.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{

    public class NFModelo62_Emitente
    {
        private long iD;
        private long notaFiscalID;
        private string cNPJCPF;
        private string razao;
        private string nomeFantasia;
        private string iE;
        private string pais;
        private string telefone;
        /// <summary>
        /// CRT is a plain int, so it reads 0 until assigned. Codigo_Pais is the only nullable
        /// number in this class.
        /// </summary>
        private int cRT;
        private string email;
        private string bairro;
        private int codigo_Mun;
        private string municipio;
        private string uF;
        private string cEP;
        private int? codigo_Pais;
        private string iEST;
        private string iM;
        private string cNAE;
        private string logradouro;
        private string numero;
        private string complemento;

        /// <summary>
        /// Stored as a string, like IE. It is separate from IE and nothing here derives one from
        /// the other.
        /// </summary>
        private string ie_UF_Destino;
        public long ID { get => iD; set => iD = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string CNPJCPF { get => cNPJCPF; set => cNPJCPF = value; }
        public string Razao { get => razao; set => razao = value; }
        public string NomeFantasia { get => nomeFantasia; set => nomeFantasia = value; }
        public string IE { get => iE; set => iE = value; }
        public string Pais { get => pais; set => pais = value; }
        public string Telefone { get => telefone; set => telefone = value; }
        public int CRT { get => cRT; set => cRT = value; }
        public string Email { get => email; set => email = value; }
        public string Bairro { get => bairro; set => bairro = value; }
        public int Codigo_Mun { get => codigo_Mun; set => codigo_Mun = value; }
        public string Municipio { get => municipio; set => municipio = value; }
        public string UF { get => uF; set => uF = value; }
        public string CEP { get => cEP; set => cEP = value; }
        public int? Codigo_Pais { get => codigo_Pais; set => codigo_Pais = value; }
        public string IEST { get => iEST; set => iEST = value; }
        public string IM { get => iM; set => iM = value; }
        public string CNAE { get => cNAE; set => cNAE = value; }
        public string Logradouro { get => logradouro; set => logradouro = value; }
        public string Numero { get => numero; set => numero = value; }
        public string Complemento { get => complemento; set => complemento = value; }
        public string IE_UF_Destino { get => ie_UF_Destino; set => ie_UF_Destino = value; }
        /// <summary>
        /// GUID here is a non-nullable Guid, unlike NFModelo62.GUID, which is Guid?.
        /// </summary>
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
