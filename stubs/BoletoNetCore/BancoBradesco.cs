// Stand-in for the BoletoNetCore package (served by no registry):
// Bradesco's (237) rules for its slips: "nosso número" of 11 digits with a modulo-11 (base 7) check
// digit over wallet and number ("P" when the remainder is 1), and the barcode's free field
// agency(4) + wallet(2) + nosso número(11) + account(7) + 0. The file layouts are in
// BancoBradesco.Cnab400.cs and BancoBradesco.Cnab240.cs.
using System.Collections.Generic;
using System.Linq;

namespace BoletoNetCore
{
    public partial class BancoBradesco : IBanco
    {
        public int Codigo => 237;
        public string Digito => "2";
        public string Nome => "Bradesco";
        public Beneficiario Beneficiario { get; set; }

        public void ValidaBoleto(Boleto boleto)
        {
            var conta = Beneficiario.ContaBancaria;
            var nossoNumero = LinhaCnab.SoDigitos(boleto.NossoNumero);
            if (nossoNumero.Length == 0 || nossoNumero != (boleto.NossoNumero ?? string.Empty).Trim())
                throw new InvalidOperationException("Nosso número deve conter somente dígitos.");
            if (nossoNumero.Length > 11)
                throw new InvalidOperationException($"Nosso número ({nossoNumero}) excede 11 dígitos.");
            if (Carteira2(boleto).Length != 2)
                throw new InvalidOperationException($"Carteira inválida para o Bradesco: {boleto.Carteira}.");
            var agencia = LinhaCnab.SoDigitos(conta.Agencia);
            if (agencia.Length == 0 || agencia.Length > 4)
                throw new InvalidOperationException($"Agência inválida para o Bradesco: {conta.Agencia}.");
            var numeroConta = LinhaCnab.SoDigitos(conta.Conta);
            if (numeroConta.Length == 0 || numeroConta.Length > 7)
                throw new InvalidOperationException($"Conta inválida para o Bradesco: {conta.Conta}.");
            var documento = LinhaCnab.SoDigitos(boleto.Pagador.CPFCNPJ);
            if (documento.Length != 11 && documento.Length != 14)
                throw new InvalidOperationException("CPF/CNPJ do pagador inválido.");
        }

        public void FormataNossoNumero(Boleto boleto)
        {
            boleto.NossoNumero = LinhaCnab.SoDigitos(boleto.NossoNumero).PadLeft(11, '0');
            boleto.NossoNumeroDV = DigitoNossoNumero(Carteira2(boleto), boleto.NossoNumero);
            boleto.NossoNumeroFormatado = Carteira2(boleto) + "/" + boleto.NossoNumero + "-" + boleto.NossoNumeroDV;
        }

        public string CampoLivre(Boleto boleto)
        {
            var conta = Beneficiario.ContaBancaria;
            return LinhaCnab.SoDigitos(conta.Agencia).PadLeft(4, '0')
                   + Carteira2(boleto)
                   + boleto.NossoNumero
                   + LinhaCnab.SoDigitos(conta.Conta).PadLeft(7, '0')
                   + "0";
        }

        /// <summary>
        /// Modulo 11 with weights 2..7 from the right over wallet (2) + number (11): remainder 0 gives "0",
        /// remainder 1 gives "P", otherwise 11 minus the remainder.
        /// </summary>
        public static string DigitoNossoNumero(string carteira, string nossoNumero)
        {
            var numero = carteira + nossoNumero;
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == 7 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto == 0 ? "0" : resto == 1 ? "P" : (11 - resto).ToString();
        }

        /// <summary>The wallet as two digits ("9" and "009" are "09").</summary>
        private static string Carteira2(Boleto boleto)
        {
            var digitos = LinhaCnab.SoDigitos(boleto.Carteira).TrimStart('0');
            return digitos.Length > 2 ? digitos : digitos.PadLeft(2, '0');
        }

        private static string TipoInscricao(string documento) => LinhaCnab.SoDigitos(documento).Length == 11 ? "1" : "2";

        private static void ValidaLote(Boletos boletos)
        {
            if (boletos == null || boletos.Count == 0)
                throw new InvalidOperationException("Nenhum boleto para a remessa.");
            if (boletos.Any(b => b.CodigoBarra == null))
                throw new InvalidOperationException("Boleto sem dados validados na remessa (ValidarDados).");
        }

        public IEnumerable<string> GerarRemessa(TipoArquivo tipo, Boletos boletos, int numeroArquivo)
        {
            ValidaLote(boletos);
            if (Beneficiario?.ContaBancaria == null)
                throw new InvalidOperationException("Beneficiário não informado para a remessa.");
            if (LinhaCnab.SoDigitos(Beneficiario.Codigo).Length == 0)
                throw new InvalidOperationException("Código do beneficiário no Bradesco não informado para a remessa.");
            return tipo == TipoArquivo.CNAB400
                ? Remessa400(boletos, numeroArquivo)
                : Remessa240(boletos, numeroArquivo);
        }

        public Boletos LerRetorno(TipoArquivo tipo, IList<string> linhas, out DateTime? dataGeracao, out int? numeroSequencial)
        {
            if (linhas == null || linhas.Count == 0)
                throw new InvalidOperationException("Arquivo de retorno vazio.");
            return tipo == TipoArquivo.CNAB400
                ? Retorno400(linhas, out dataGeracao, out numeroSequencial)
                : Retorno240(linhas, out dataGeracao, out numeroSequencial);
        }

        private static string Descricao(Dictionary<string, string> tabela, string codigo) =>
            tabela.TryGetValue(codigo ?? string.Empty, out var descricao) ? descricao : "Ocorrência " + codigo;

        private static List<string> Motivos(string campo)
        {
            var motivos = new List<string>();
            for (int i = 0; i + 2 <= campo.Length; i += 2)
            {
                var motivo = campo.Substring(i, 2).Trim();
                if (motivo.Length > 0 && motivo != "00")
                    motivos.Add(motivo);
            }
            return motivos;
        }
    }
}
