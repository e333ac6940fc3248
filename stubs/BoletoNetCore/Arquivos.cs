// Stand-in for the BoletoNetCore package (served by no registry):
// the remittance file written for a batch of slips and the return file read back from the bank.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BoletoNetCore
{
    public class ArquivoRemessa
    {
        private readonly IBanco _banco;

        public ArquivoRemessa(IBanco banco, TipoArquivo tipoArquivo, int numeroArquivoRemessa)
        {
            _banco = banco ?? throw new ArgumentNullException(nameof(banco));
            TipoArquivo = tipoArquivo;
            NumeroArquivoRemessa = numeroArquivoRemessa;
        }

        public TipoArquivo TipoArquivo { get; }
        public int NumeroArquivoRemessa { get; }

        /// <summary>
        /// Writes the file (ASCII, records ended by CR LF) to the stream; the stream is closed only when asked.
        /// </summary>
        public void GerarArquivoRemessa(Boletos boletos, Stream arquivo, bool fecharArquivo = true)
        {
            var writer = new StreamWriter(arquivo, Encoding.ASCII);
            foreach (var linha in _banco.GerarRemessa(TipoArquivo, boletos, NumeroArquivoRemessa))
            {
                writer.Write(linha);
                writer.Write("\r\n");
            }
            writer.Flush();
            if (fecharArquivo)
                writer.Dispose();
        }
    }

    public class ArquivoRetorno
    {
        private readonly IBanco _banco;

        /// <param name="exigirBeneficiario">When true, a bank without a Beneficiario is refused before reading.</param>
        public ArquivoRetorno(IBanco banco, TipoArquivo tipoArquivo, bool exigirBeneficiario = false)
        {
            _banco = banco ?? throw new ArgumentNullException(nameof(banco));
            TipoArquivo = tipoArquivo;
            if (exigirBeneficiario && banco.Beneficiario == null)
                throw new InvalidOperationException("Beneficiário não informado para ler o retorno.");
        }

        public TipoArquivo TipoArquivo { get; }
        public DateTime? DataGeracao { get; private set; }
        public int? NumeroSequencial { get; private set; }

        /// <summary>Reads every slip of the file; the header's date and sequence are kept on this object.</summary>
        public Boletos LerArquivoRetorno(Stream arquivo)
        {
            var linhas = new List<string>();
            using (var reader = new StreamReader(arquivo, Encoding.GetEncoding("ISO-8859-1"), false, 4096, true))
            {
                string linha;
                while ((linha = reader.ReadLine()) != null)
                {
                    if (linha.Length > 0)
                        linhas.Add(linha);
                }
            }

            var boletos = _banco.LerRetorno(TipoArquivo, linhas, out var dataGeracao, out var numeroSequencial);
            DataGeracao = dataGeracao;
            NumeroSequencial = numeroSequencial;
            return boletos;
        }
    }
}
