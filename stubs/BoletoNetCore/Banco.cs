// Stand-in for the BoletoNetCore package (served by no registry):
// a bank's rules for its slips and files. Banco.Instancia gives the bank for a code; only Bradesco
// (237), the bank the system bills through, is implemented, any other code is refused.
using System.Collections.Generic;

namespace BoletoNetCore
{
    public interface IBanco
    {
        int Codigo { get; }
        string Digito { get; }
        string Nome { get; }
        Beneficiario Beneficiario { get; set; }

        /// <summary>Throws InvalidOperationException when the slip breaks the bank's rules.</summary>
        void ValidaBoleto(Boleto boleto);
        /// <summary>Pads the "nosso número" and sets its check digit and printed form.</summary>
        void FormataNossoNumero(Boleto boleto);
        /// <summary>The bank's 25-digit free field of the barcode.</summary>
        string CampoLivre(Boleto boleto);

        /// <summary>The records of a remittance file, header to trailer.</summary>
        IEnumerable<string> GerarRemessa(TipoArquivo tipo, Boletos boletos, int numeroArquivo);
        /// <summary>Reads a return file's records; throws InvalidOperationException when it is not one of this bank.</summary>
        Boletos LerRetorno(TipoArquivo tipo, IList<string> linhas, out DateTime? dataGeracao, out int? numeroSequencial);
    }

    public static class Banco
    {
        public static IBanco Instancia(int codigo)
        {
            switch (codigo)
            {
                case 237:
                    return new BancoBradesco();
                default:
                    throw new NotSupportedException($"Banco {codigo:000} não implementado.");
            }
        }
    }
}
