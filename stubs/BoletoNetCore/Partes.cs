// Stand-in for the BoletoNetCore package (served by no registry):
// the parties of a boleto (beneficiary with its bank account, payer) and their address.
namespace BoletoNetCore
{
    public class Endereco
    {
        public string LogradouroEndereco { get; set; }
        public string LogradouroNumero { get; set; }
        public string LogradouroComplemento { get; set; }
        public string Bairro { get; set; }
        public string Cidade { get; set; }
        public string UF { get; set; }
        /// <summary>Digits only (8).</summary>
        public string CEP { get; set; }

        /// <summary>"Street, number - complement", the parts that are present.</summary>
        public string FormataLogradouro()
        {
            var texto = (LogradouroEndereco ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(LogradouroNumero))
                texto += ", " + LogradouroNumero.Trim();
            if (!string.IsNullOrWhiteSpace(LogradouroComplemento))
                texto += " - " + LogradouroComplemento.Trim();
            return texto;
        }
    }

    /// <summary>The beneficiary's account at the bank; agency and account split from their check digits.</summary>
    public class ContaBancaria
    {
        public string Agencia { get; set; }
        public string DigitoAgencia { get; set; }
        public string Conta { get; set; }
        public string DigitoConta { get; set; }
        public string CarteiraPadrao { get; set; }
        public string LocalPagamento { get; set; }
    }

    public class Beneficiario
    {
        public string Nome { get; set; }
        /// <summary>CPF (11 digits) or CNPJ (14 digits).</summary>
        public string CPFCNPJ { get; set; }
        /// <summary>The beneficiary's code at the bank (Bradesco: "código da empresa", up to 20 digits).</summary>
        public string Codigo { get; set; }
        public ContaBancaria ContaBancaria { get; set; }
        public Endereco Endereco { get; set; }
    }

    public class Pagador
    {
        public string Nome { get; set; }
        /// <summary>CPF (11 digits) or CNPJ (14 digits).</summary>
        public string CPFCNPJ { get; set; }
        public string Telefone { get; set; }
        public Endereco Endereco { get; set; }
    }
}
