/*
 * Holds the recipient of a model 62 note, linked to the note through NotaFiscalID. It carries
 * identity and registrations, the service contract and its period, the main terminal and its UF,
 * contact details, and a Brazilian-style address. Each value is a pass-through property over a
 * private field, except for the audit and verification auto-properties at the end. Two read-only
 * properties format the optional contract dates.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{

    public class NFModelo62_Destinatario
    {
        /// <summary>
        /// ID identifies this recipient row. NotaFiscalID holds the parent note's NotaFiscalID,
        /// which is how the row is tied to NFModelo62.Destinatario.
        /// </summary>
        private long iD;
        private long notaFiscalID;
        private string cNPJCPF;
        private string razao;
        private string nomeFantasia;
        /// <summary>
        /// IndicadorIE and Codigo_Pais can be null, but TipoUtilizacao, TipoAssinante and
        /// Codigo_Mun are plain ints and read 0 when unset.
        /// </summary>
        private int? indicadorIE;
        private int tipoUtilizacao;
        private string numContrato;
        /// <summary>
        /// The contract start and end are optional. The ...Str properties below depend on them.
        /// </summary>
        private DateTime? inicioContrato;
        private DateTime? fimContrato;
        private string numTerminalPrincipal;
        private string uFTerminalPrincipal;
        private int? codigo_Pais;
        private string pais;
        private string telefone;
        private string email;
        private string codigoConsumidor;
        private int tipoAssinante;
        private string complemento;
        private string bairro;
        private int codigo_Mun;
        private string municipio;
        private string uF;
        private string cEP;
        private string iE;
        private string iEST;
        private string iM;
        private string cNAE;
        private string logradouro;
        private string numero;

        private string idestrangeiro;

        public long ID { get => iD; set => iD = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string CNPJCPF { get => cNPJCPF; set => cNPJCPF = value; }
        public string Razao { get => razao; set => razao = value; }
        public string NomeFantasia { get => nomeFantasia; set => nomeFantasia = value; }
        public int? IndicadorIE { get => indicadorIE; set => indicadorIE = value; }
        public int TipoUtilizacao { get => tipoUtilizacao; set => tipoUtilizacao = value; }
        public string NumContrato { get => numContrato; set => numContrato = value; }
        public DateTime? InicioContrato { get => inicioContrato; set => inicioContrato = value; }
        public DateTime? FimContrato { get => fimContrato; set => fimContrato = value; }
        public string NumTerminalPrincipal { get => numTerminalPrincipal; set => numTerminalPrincipal = value; }
        public string UFTerminalPrincipal { get => uFTerminalPrincipal; set => uFTerminalPrincipal = value; }
        public int? Codigo_Pais { get => codigo_Pais; set => codigo_Pais = value; }
        public string Pais { get => pais; set => pais = value; }
        public string Telefone { get => telefone; set => telefone = value; }
        public string Email { get => email; set => email = value; }
        public string CodigoConsumidor { get => codigoConsumidor; set => codigoConsumidor = value; }
        public int TipoAssinante { get => tipoAssinante; set => tipoAssinante = value; }
        public string Complemento { get => complemento; set => complemento = value; }
        public string Bairro { get => bairro; set => bairro = value; }
        public int Codigo_Mun { get => codigo_Mun; set => codigo_Mun = value; }
        public string Municipio { get => municipio; set => municipio = value; }
        public string UF { get => uF; set => uF = value; }
        public string CEP { get => cEP; set => cEP = value; }
        public string IE { get => iE; set => iE = value; }
        public string IEST { get => iEST; set => iEST = value; }
        public string IM { get => iM; set => iM = value; }
        public string CNAE { get => cNAE; set => cNAE = value; }
        public string Logradouro { get => logradouro; set => logradouro = value; }
        public string Numero { get => numero; set => numero = value; }
        public string InicioContratoStr
        {
            // When InicioContrato is null, the ?. operator makes this return null rather than an
            // empty string. This differs from the DICI date strings, which return "".
            // FimContratoStr behaves the same way.
            get { return this.InicioContrato?.ToString("dd/MM/yyyy"); }
        }
        public string FimContratoStr
        {
            get { return this.FimContrato?.ToString("dd/MM/yyyy"); }
        }
        /// <summary>
        /// The property keeps the lowercase name idEstrangeiro and reads the idestrangeiro field.
        /// Serializers and binders that match names exactly will see it spelled that way.
        /// </summary>
        public string idEstrangeiro { get => idestrangeiro; set => idestrangeiro = value; }

        public Guid GUID { get; set; }
        /// <summary>
        /// MunicipioVerificado is a stored flag only. Nothing in this class sets it or checks it
        /// against Codigo_Mun.
        /// </summary>
        public bool MunicipioVerificado { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
