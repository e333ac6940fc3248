// Stand-in for the BoletoNetCore package (served by no registry):
// one bank slip. ValidarDados checks it against its bank's rules and works out the check digit of the
// "nosso número", the barcode and the digitable line; a slip read from a return file carries the
// bank's answer (movement code, reasons, amount paid, credit date).
using System.Collections.Generic;

namespace BoletoNetCore
{
    public class Boleto
    {
        public Boleto(IBanco banco)
        {
            Banco = banco ?? throw new ArgumentNullException(nameof(banco));
        }

        public IBanco Banco { get; }
        public Pagador Pagador { get; set; }

        public string NumeroDocumento { get; set; }
        /// <summary>The bank's number of the slip, without check digit.</summary>
        public string NossoNumero { get; set; }
        public string NossoNumeroDV { get; set; }
        /// <summary>As printed on the slip (Bradesco: "09/00000012345-P").</summary>
        public string NossoNumeroFormatado { get; set; }
        public string Carteira { get; set; }

        public DateTime DataEmissao { get; set; }
        public DateTime DataProcessamento { get; set; }
        public DateTime DataVencimento { get; set; }
        public decimal ValorTitulo { get; set; }
        public TipoEspecieDocumento EspecieDocumento { get; set; } = TipoEspecieDocumento.DM;
        public string Aceite { get; set; } = "N";
        public string MensagemInstrucoesCaixa { get; set; }

        public decimal ValorDesconto { get; set; }
        public DateTime DataDesconto { get; set; }
        /// <summary>Interest per day of delay, as a percentage of the amount.</summary>
        public decimal PercentualJurosDia { get; set; }
        public decimal ValorJurosDia { get; set; }
        /// <summary>Fine after the due date, as a percentage of the amount.</summary>
        public decimal PercentualMulta { get; set; }
        public decimal ValorMulta { get; set; }

        /// <summary>Set by ValidarDados.</summary>
        public CodigoBarra CodigoBarra { get; set; }

        // Filled when the slip is read from a return file.
        public decimal ValorPago { get; set; }
        public DateTime DataCredito { get; set; }
        public DateTime DataOcorrencia { get; set; }
        public string CodigoMovimentoRetorno { get; set; }
        public string DescricaoMovimentoRetorno { get; set; }
        public List<string> ListMotivosOcorrencia { get; set; } = new List<string>();

        /// <summary>Interest per day in money: the fixed amount, or the percentage applied to the amount.</summary>
        public decimal JurosDiaCalculado =>
            ValorJurosDia > 0m ? ValorJurosDia : Math.Round(ValorTitulo * PercentualJurosDia / 100m, 2, MidpointRounding.AwayFromZero);

        /// <summary>Fine as a percentage: the percentage, or the fixed amount in proportion to the amount.</summary>
        public decimal MultaPercentualCalculada =>
            PercentualMulta > 0m ? PercentualMulta : ValorTitulo > 0m ? Math.Round(ValorMulta * 100m / ValorTitulo, 2, MidpointRounding.AwayFromZero) : 0m;

        /// <summary>
        /// Checks the slip and completes it: "nosso número" padded and its check digit, the formatted
        /// number, the barcode and the digitable line. Throws InvalidOperationException naming what is wrong.
        /// </summary>
        public void ValidarDados()
        {
            if (Banco.Beneficiario == null)
                throw new InvalidOperationException("Beneficiário não informado.");
            if (Banco.Beneficiario.ContaBancaria == null)
                throw new InvalidOperationException("Conta bancária do beneficiário não informada.");
            if (Pagador == null)
                throw new InvalidOperationException("Pagador não informado.");
            if (ValorTitulo < 0m)
                throw new InvalidOperationException("Valor do título negativo.");
            if (string.IsNullOrWhiteSpace(Carteira))
                Carteira = Banco.Beneficiario.ContaBancaria.CarteiraPadrao;

            Banco.ValidaBoleto(this);
            Banco.FormataNossoNumero(this);
            CodigoBarra = CodigoBarra.Montar(Banco, this);
        }
    }

    public class Boletos : List<Boleto>
    {
    }

    /// <summary>
    /// The 44-digit barcode (bank, currency 9, check digit, due-date factor, amount, bank's free field)
    /// and the 47-digit digitable line built from it.
    /// </summary>
    public class CodigoBarra
    {
        private static readonly DateTime DataBaseFator = new DateTime(1997, 10, 7);

        public string CampoLivre { get; set; }
        public string CodigoDeBarras { get; set; }
        /// <summary>Formatted "AAAAA.AAAAA BBBBB.BBBBBB CCCCC.CCCCCC D EEEEEEEEEEEEEE".</summary>
        public string LinhaDigitavel { get; set; }

        internal static CodigoBarra Montar(IBanco banco, Boleto boleto)
        {
            string campoLivre = banco.CampoLivre(boleto);
            if (campoLivre.Length != 25)
                throw new InvalidOperationException("Campo livre do código de barras deve ter 25 dígitos.");

            long centavos = (long)Math.Round(boleto.ValorTitulo * 100m, 0, MidpointRounding.AwayFromZero);
            if (centavos > 9_999_999_999L)
                throw new InvalidOperationException("Valor do título excede o limite do código de barras.");

            string banco3 = banco.Codigo.ToString("000");
            string fatorValor = FatorVencimento(boleto.DataVencimento).ToString("0000") + centavos.ToString("0000000000");
            string semDv = banco3 + "9" + fatorValor + campoLivre;
            string dv = Modulo11CodigoBarras(semDv).ToString();
            string codigo = banco3 + "9" + dv + fatorValor + campoLivre;

            string campo1 = banco3 + "9" + campoLivre.Substring(0, 5);
            string campo2 = campoLivre.Substring(5, 10);
            string campo3 = campoLivre.Substring(15, 10);
            campo1 += Modulo10(campo1);
            campo2 += Modulo10(campo2);
            campo3 += Modulo10(campo3);
            string linha = campo1.Substring(0, 5) + "." + campo1.Substring(5) + " " +
                           campo2.Substring(0, 5) + "." + campo2.Substring(5) + " " +
                           campo3.Substring(0, 5) + "." + campo3.Substring(5) + " " +
                           dv + " " + fatorValor;

            return new CodigoBarra { CampoLivre = campoLivre, CodigoDeBarras = codigo, LinhaDigitavel = linha };
        }

        /// <summary>
        /// Days since 07/10/1997; the factor runs 1000..9999 and starts again at 1000 after 21/02/2025.
        /// </summary>
        public static int FatorVencimento(DateTime vencimento)
        {
            int dias = (int)(vencimento.Date - DataBaseFator).TotalDays;
            if (dias < 1000)
                throw new InvalidOperationException("Data de vencimento anterior ao início do fator de vencimento.");
            while (dias > 9999)
                dias -= 9000;
            return dias;
        }

        /// <summary>Check digit of the digitable line's fields: weights 2,1 from the right, digits of the products summed.</summary>
        public static int Modulo10(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                int produto = (numero[i] - '0') * peso;
                soma += produto / 10 + produto % 10;
                peso = peso == 2 ? 1 : 2;
            }
            int resto = soma % 10;
            return resto == 0 ? 0 : 10 - resto;
        }

        /// <summary>General check digit of the barcode: weights 2..9 from the right; 0, 10 and 11 become 1.</summary>
        public static int Modulo11CodigoBarras(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += (numero[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int dv = 11 - soma % 11;
            return dv == 0 || dv == 10 || dv == 11 ? 1 : dv;
        }
    }
}
