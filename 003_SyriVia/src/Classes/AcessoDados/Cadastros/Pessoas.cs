/*
 * Holds one Pessoas row as settable properties, as a DAO reads and writes it, and derives display
 * texts from those values on every read. The derived texts are the registration timestamp and
 * author, the person-type label, the joined phones, the customer-class label and the state name
 * looked up through UFNomes. Nothing is cached, so changing a source property changes the derived
 * text on its next read. No call order is required.
 */
using System;
using System.Linq;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Person row (table Pessoas: clients, suppliers, carriers, staff, accountants; for EmpresaID 1
    /// the vendor's customers and payers) as the DAO AcessoBanco.Cadastros.Pessoas reads and writes
    /// it, with the texts built from it for prints and e-mails.
    /// </summary>
    public class Pessoas
    {
        public long PessoaID { get; set; }
        public Guid? GUID { get; set; }
        public int EmpresaID { get; set; }
        public int? EmpresaOrigemID { get; set; }
        public int Codigo { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        /// <summary>'J' (legal entity) or 'F' (individual).</summary>
        public char TipoEmpresa { get; set; }
        public string CNPJCPF { get; set; }
        public string IERG { get; set; }
        public string IM { get; set; }
        public string Site { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public string Celular { get; set; }
        public string Whatsapp { get; set; }
        public string Fax { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int PaisID { get; set; }
        public string CodigoPais { get; set; }
        public string Pais { get; set; }
        public string NomePais { get; set; }
        public int MunicipioID { get; set; }
        public string CodigoMunicipio { get; set; }
        public string Municipio { get; set; }
        public string NomeMunicipio { get; set; }
        public string MunicipioCodIBGE { get; set; }
        public string UF { get; set; }
        public string UFHabilitacaoAdicional { get; set; }
        public string CEP { get; set; }
        public bool Ativo { get; set; }
        /// <summary>Customer class code "01".."08" or "99".</summary>
        public string TipoCliente { get; set; }
        public bool Cliente { get; set; }
        public bool Fornecedor { get; set; }
        public bool Funcionario { get; set; }
        public bool Pagador { get; set; }
        public bool Transportadora { get; set; }
        public bool Contador { get; set; }
        public string ContadorCRC { get; set; }
        public bool Internacional { get; set; }
        public int? IndicadorIE { get; set; }
        public string IDEstrangeiro { get; set; }
        public decimal BoletoPercentualJurosDiaAtraso { get; set; }
        public decimal BoletoPercentualMultaAtraso { get; set; }
        public bool BoletoPDFEmail { get; set; }
        public bool BoletoHTMLEmail { get; set; }
        public DateTime? ReajustadoEm { get; set; }
        public int? ReajusteMes { get; set; }
        public int FormaPagamento { get; set; }
        public string NomeContato { get; set; }
        public bool ConcluirFinanceiro { get; set; }
        public string NomePagador { get; set; }
        public string ObservacaoINTerna { get; set; }
        public int CobrancaEmpresaContratante { get; set; }
        public string DTNovoVencimento { get; set; }
        public bool CobrarProporcional { get; set; }
        public string CodigoClienteASAAS { get; set; }
        public string CreditCardTokenClienteASAAS { get; set; }
        public string NumeroContrato { get; set; }
        public DateTime? DataInicioContrato { get; set; }
        public DateTime? DataTerminiContrato { get; set; }
        public string NumeroTerminal { get; set; }
        public int CadastroID { get; set; }
        public string Cadastro { get; set; }
        public DateTime DataCadastro { get; set; }

        /// <summary>
        /// In .NET custom formats, "/" and ":" are replaced by the current culture's date and time
        /// separators, so the output follows the thread culture rather than always using slashes
        /// and colons.
        /// </summary>
        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// GeradoPor returns Cadastro unchanged, so setting Cadastro also changes GeradoPor.
        /// </summary>
        public string GeradoPor => Cadastro;

        /// <summary>
        /// Only 'J' gives "Jurídica", and the comparison is case-sensitive. Every other value gives
        /// "Física", including 'j', '\0' and any stray character.
        /// </summary>
        public string TipoEmpresaStr => TipoEmpresa == 'J' ? "Jurídica" : "Física";

        /// <summary>Telefone and Celular, the filled ones, joined by " / ".</summary>
        public string Telefones => string.Join(" / ", new[] { Telefone, Celular }.Where(t => !string.IsNullOrWhiteSpace(t)));

        /// <summary>
        /// Label of the customer class code; an unknown code gives an empty string.
        /// </summary>
        public string TipoClienteStr
        {
            get
            {
                // The string switch matches exactly and is case-sensitive. A null value goes to
                // default, and so do "1", " 01" and "01 ", because they lack the zero padding or
                // carry spaces. Each of these yields "".
                switch (TipoCliente)
                {
                    case "01": return "Comercial";
                    case "02": return "Industrial";
                    case "03": return "Residencial/Pessoa Física";
                    case "04": return "Produtor Rural";
                    case "05": return "Órgão da administração pública estadual direta e suas fundações e autarquias (Convênio ICMS 107/95)";
                    case "06": return "Prestador de serviço de telecomunicação (Convênio ICMS 17/13)";
                    case "07": return "Missões Diplomáticas, Repartições Consulares e Organismos Internacionais (Convênio ICMS 158/94)";
                    case "08": return "Igrejas e Templos de qualquer natureza";
                    case "99": return "Outros não especificados anteriormente";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// State name of UF ("SP" gives "São Paulo"); empty for anything else (EX, blank).
        /// </summary>
        public string UF_Str => UFNomes.Nome(UF);
    }
}
