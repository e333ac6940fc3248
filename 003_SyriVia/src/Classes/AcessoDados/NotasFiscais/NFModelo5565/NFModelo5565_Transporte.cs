/*
 * Holds the transport details of one fiscal note record, linked by NotaFiscalID: the modality, a
 * party's identity and address, retained ICMS amounts, vehicle and trailer identification, and
 * volume data, plus creation data. Each property passes through to its private field with no
 * validation or derivation. A few numeric fields are nullable and stay null when absent, while the
 * decimals read 0 when unset.
 */
using SyriVia.Classes.Funcoes;
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Transporte
    {
        private Int64 id;
        private Guid guid;
        private Int64 notaFiscalID;


        /// <summary>
        /// A string, so any code or text is kept as given.
        /// </summary>
        private string modalidade;

        /// <summary>
        /// A single string serves both kinds named in CNPJCPF; nothing here tells them apart or
        /// checks their digits.
        /// </summary>
        private string cnpjcpf;
        private string nome;
        private string ie;
        private string logradouro;
        private string cEP;
        private string municipio;
        private string uf;
        /// <summary>
        /// The retained amounts are independent: setting BCRet and AliqIcmsRet leaves ICMSRet at 0
        /// until it is assigned, and ValorServico is not linked to them.
        /// </summary>
        private decimal valorServico;
        private decimal bCRet;
        private decimal aliqIcmsRet;
        private decimal iCMSRet;
        private string cfopTransporte;
        /// <summary>
        /// Nullable, so absence reads as null rather than 0.
        /// </summary>
        private int? codigo_MunOcorrencia;
        /// <summary>
        /// Vehicle and trailer use parallel Placa, UF and RTNC strings, so only one trailer can be
        /// recorded.
        /// </summary>
        private string veiculo_Placa;
        private string veiculo_UF;
        private string veiculo_RTNC;
        private string reboque_Placa;
        private string reboque_UF;
        private string reboque_RTNC;
        /// <summary>
        /// Nullable like Codigo_MunOcorrencia, unlike the two weights below, which default to 0.
        /// </summary>
        private long? volume_Quantidade;
        private string volume_Especie;
        private string volume_Marca;
        private string volume_Numeracao;
        private decimal volume_Peso_Liquido;
        private decimal volume_Peso_Bruto;
        /// <summary>
        /// A single string; the class neither splits nor validates multiple entries.
        /// </summary>
        private string volume_Lacres;
        private string cadastro;
        /// <summary>
        /// Initialised to 0, the int default.
        /// </summary>
        private int cadastroID = 0;
        private DateTime dataCadastro;

        //--------------------------------------
        public Int64 ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Modalidade { get => modalidade; set => modalidade = value; }
        public string CNPJCPF { get => cnpjcpf; set => cnpjcpf = value; }
        public string Nome { get => nome; set => nome = value; }
        public string IE { get => ie; set => ie = value; }
        public string Logradouro { get => logradouro; set => logradouro = value; }
        public string CEP { get => cEP; set => cEP = value; }
        public string Municipio { get => municipio; set => municipio = value; }
        public string UF { get => uf; set => uf = value; }
        public decimal ValorServico { get => valorServico; set => valorServico = value; }
        public decimal BCRet { get => bCRet; set => bCRet = value; }
        public decimal AliqIcmsRet { get => aliqIcmsRet; set => aliqIcmsRet = value; }
        public decimal ICMSRet { get => iCMSRet; set => iCMSRet = value; }
        public string CFOPTransporte { get => cfopTransporte; set => cfopTransporte = value; }
        public int? Codigo_MunOcorrencia { get => codigo_MunOcorrencia; set => codigo_MunOcorrencia = value; }
        public string Veiculo_Placa { get => veiculo_Placa; set => veiculo_Placa = value; }
        public string Veiculo_UF { get => veiculo_UF; set => veiculo_UF = value; }
        public string Veiculo_RTNC { get => veiculo_RTNC; set => veiculo_RTNC = value; }
        public string Reboque_Placa { get => reboque_Placa; set => reboque_Placa = value; }
        public string Reboque_UF { get => reboque_UF; set => reboque_UF = value; }
        public string Reboque_RTNC { get => reboque_RTNC; set => reboque_RTNC = value; }
        public long? Volume_Quantidade { get => volume_Quantidade; set => volume_Quantidade = value; }
        public string Volume_Especie { get => volume_Especie; set => volume_Especie = value; }
        public string Volume_Marca { get => volume_Marca; set => volume_Marca = value; }
        public string Volume_Numeracao { get => volume_Numeracao; set => volume_Numeracao = value; }
        public decimal Volume_Peso_Liquido { get => volume_Peso_Liquido; set => volume_Peso_Liquido = value; }
        public decimal Volume_Peso_Bruto { get => volume_Peso_Bruto; set => volume_Peso_Bruto = value; }
        public string Volume_Lacres { get => volume_Lacres; set => volume_Lacres = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }

        /// <summary>
        /// Two-digit day and month with a 24-hour clock and separators taken from the current
        /// culture; an unset DataCadastro prints DateTime.MinValue.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        /// <summary>
        /// Mirrors Cadastro, so it is null until set.
        /// </summary>
        public string GeradoPor { get => Cadastro; }

    }
}
