// Stand-in for the BoletoNetCore package (served by no registry): Bradesco's CNAB 240 layout
// (FEBRABAN 240, file layout 084, batch layout 042). Remittance: file header 0, batch header 1,
// segments P, Q and R per slip (type 3), batch trailer 5, file trailer 9. Return: file header with
// code 2 at 143, segments T (title) and U (amounts and dates) per slip.
using System.Collections.Generic;

namespace BoletoNetCore
{
    public partial class BancoBradesco
    {
        private static readonly Dictionary<string, string> Ocorrencias240 = new Dictionary<string, string>
        {
            ["02"] = "Entrada confirmada",
            ["03"] = "Entrada rejeitada",
            ["04"] = "Transferência de carteira/entrada",
            ["05"] = "Transferência de carteira/baixa",
            ["06"] = "Liquidação",
            ["09"] = "Baixa",
            ["12"] = "Confirmação de recebimento de instrução de abatimento",
            ["13"] = "Confirmação de recebimento de instrução de cancelamento de abatimento",
            ["14"] = "Confirmação de recebimento de instrução de alteração de vencimento",
            ["17"] = "Liquidação após baixa ou liquidação de título não registrado",
            ["19"] = "Confirmação de recebimento de instrução de protesto",
            ["20"] = "Confirmação de recebimento de instrução de sustação de protesto",
            ["23"] = "Remessa a cartório",
            ["24"] = "Retirada de cartório e manutenção em carteira",
            ["25"] = "Protestado e baixado",
            ["26"] = "Instrução rejeitada",
            ["27"] = "Confirmação do pedido de alteração de outros dados",
            ["28"] = "Débito de tarifas/custas",
            ["30"] = "Alteração de dados rejeitada"
        };

        private static string Especie240(TipoEspecieDocumento especie)
        {
            switch (especie)
            {
                case TipoEspecieDocumento.DS: return "04";
                case TipoEspecieDocumento.NP: return "12";
                case TipoEspecieDocumento.RC: return "17";
                case TipoEspecieDocumento.BDP: return "32";
                case TipoEspecieDocumento.OU: return "99";
                default: return "02";
            }
        }

        private LinhaCnab Registro240(int lote, string tipo) =>
            new LinhaCnab(240).Numero(1, 3, Codigo).Numero(4, 7, lote).Texto(8, 8, tipo);

        /// <summary>Agency (5) + digit, account (12) + digit, and the blank agency/account digit.</summary>
        private LinhaCnab ContaCorrente240(LinhaCnab linha, int inicio)
        {
            var conta = Beneficiario.ContaBancaria;
            return linha.Numero(inicio, inicio + 4, conta.Agencia)
                .Texto(inicio + 5, inicio + 5, conta.DigitoAgencia)
                .Numero(inicio + 6, inicio + 17, conta.Conta)
                .Texto(inicio + 18, inicio + 18, conta.DigitoConta)
                .Texto(inicio + 19, inicio + 19, string.Empty);
        }

        private IEnumerable<string> Remessa240(Boletos boletos, int numeroArquivo)
        {
            var agora = DateTime.Now;
            var linhas = new List<string>();
            string inscricao = TipoInscricao(Beneficiario.CPFCNPJ);

            linhas.Add(ContaCorrente240(Registro240(0, "0")
                    .Texto(18, 18, inscricao)
                    .Numero(19, 32, Beneficiario.CPFCNPJ)
                    .Numero(33, 52, Beneficiario.Codigo), 53)
                .Texto(73, 102, Beneficiario.Nome)
                .Texto(103, 132, "BRADESCO")
                .Texto(143, 143, "1")
                .Data(144, 151, agora, "ddMMyyyy")
                .Data(152, 157, agora, "HHmmss")
                .Numero(158, 163, numeroArquivo)
                .Numero(164, 166, "084")
                .Numero(167, 171, "0")
                .ToString());

            linhas.Add(ContaCorrente240(Registro240(1, "1")
                    .Texto(9, 9, "R")
                    .Numero(10, 11, "01")
                    .Texto(12, 13, string.Empty)
                    .Numero(14, 16, "042")
                    .Texto(18, 18, inscricao)
                    .Numero(19, 33, Beneficiario.CPFCNPJ)
                    .Numero(34, 53, Beneficiario.Codigo), 54)
                .Texto(74, 103, Beneficiario.Nome)
                .Numero(184, 191, numeroArquivo)
                .Data(192, 199, agora, "ddMMyyyy")
                .Numero(200, 207, "0")
                .ToString());

            int registroLote = 0;
            decimal total = 0m;
            foreach (var boleto in boletos)
            {
                var pagador = boleto.Pagador;
                var endereco = pagador.Endereco ?? new Endereco();
                var cep = LinhaCnab.SoDigitos(endereco.CEP).PadLeft(8, '0');
                decimal juros = boleto.JurosDiaCalculado;
                decimal multa = boleto.MultaPercentualCalculada;
                total += boleto.ValorTitulo;

                linhas.Add(ContaCorrente240(Registro240(1, "3")
                        .Numero(9, 13, ++registroLote)
                        .Texto(14, 14, "P")
                        .Numero(16, 17, "01"), 18)
                    // Nosso número: wallet (3), zeros (5), number (11), check digit.
                    .Numero(38, 40, boleto.Carteira)
                    .Numero(41, 45, "0")
                    .Numero(46, 56, boleto.NossoNumero)
                    .Texto(57, 57, boleto.NossoNumeroDV)
                    .Texto(58, 58, "1")
                    .Texto(59, 59, "1")
                    .Texto(60, 60, "1")
                    .Texto(61, 61, "2")
                    .Texto(62, 62, "2")
                    .Texto(63, 77, boleto.NumeroDocumento)
                    .Data(78, 85, boleto.DataVencimento, "ddMMyyyy")
                    .Valor(86, 100, boleto.ValorTitulo)
                    .Numero(101, 105, "0")
                    .Texto(107, 108, Especie240(boleto.EspecieDocumento))
                    .Texto(109, 109, "N")
                    .Data(110, 117, boleto.DataEmissao, "ddMMyyyy")
                    .Texto(118, 118, juros > 0m ? "1" : "3")
                    .Data(119, 126, juros > 0m ? boleto.DataVencimento.AddDays(1) : DateTime.MinValue, "ddMMyyyy")
                    .Valor(127, 141, juros)
                    .Texto(142, 142, boleto.ValorDesconto > 0m ? "1" : "0")
                    .Data(143, 150, boleto.ValorDesconto > 0m ? boleto.DataDesconto : DateTime.MinValue, "ddMMyyyy")
                    .Valor(151, 165, boleto.ValorDesconto)
                    .Valor(166, 180, 0m)
                    .Valor(181, 195, 0m)
                    .Texto(196, 220, boleto.NumeroDocumento)
                    .Texto(221, 221, "3")
                    .Numero(222, 223, "0")
                    .Texto(224, 224, "2")
                    .Numero(225, 227, "0")
                    .Numero(228, 229, "09")
                    .Numero(230, 239, "0")
                    .ToString());

                linhas.Add(Registro240(1, "3")
                    .Numero(9, 13, ++registroLote)
                    .Texto(14, 14, "Q")
                    .Numero(16, 17, "01")
                    .Texto(18, 18, TipoInscricao(pagador.CPFCNPJ))
                    .Numero(19, 33, pagador.CPFCNPJ)
                    .Texto(34, 73, pagador.Nome)
                    .Texto(74, 113, endereco.FormataLogradouro())
                    .Texto(114, 128, endereco.Bairro)
                    .Numero(129, 133, cep.Substring(0, 5))
                    .Numero(134, 136, cep.Substring(5, 3))
                    .Texto(137, 151, endereco.Cidade)
                    .Texto(152, 153, endereco.UF)
                    .Numero(154, 154, "0")
                    .Numero(155, 169, "0")
                    .Numero(210, 212, "0")
                    .ToString());

                linhas.Add(Registro240(1, "3")
                    .Numero(9, 13, ++registroLote)
                    .Texto(14, 14, "R")
                    .Numero(16, 17, "01")
                    .Numero(18, 18, "0")
                    .Numero(19, 41, "0")
                    .Numero(42, 42, "0")
                    .Numero(43, 65, "0")
                    .Texto(66, 66, multa > 0m ? "2" : "0")
                    .Data(67, 74, multa > 0m ? boleto.DataVencimento.AddDays(1) : DateTime.MinValue, "ddMMyyyy")
                    .Valor(75, 89, multa)
                    .Numero(200, 207, "0")
                    .Numero(208, 230, "0")
                    .ToString());
            }

            linhas.Add(Registro240(1, "5")
                .Numero(18, 23, registroLote + 2)
                .Numero(24, 29, boletos.Count)
                .Valor(30, 46, total)
                .Numero(47, 115, "0")
                .ToString());

            linhas.Add(Registro240(9999, "9")
                .Numero(18, 23, 1)
                .Numero(24, 29, linhas.Count + 1)
                .Numero(30, 35, "0")
                .ToString());
            return linhas;
        }

        private Boletos Retorno240(IList<string> linhas, out DateTime? dataGeracao, out int? numeroSequencial)
        {
            var header = linhas[0];
            if (header.Length < 240 || LinhaCnab.Campo(header, 8, 8) != "0" || LinhaCnab.Campo(header, 143, 143) != "2")
                throw new InvalidOperationException("Arquivo não é um retorno CNAB 240 (header de arquivo com código 2).");
            if (LinhaCnab.Campo(header, 1, 3) != Codigo.ToString("000"))
                throw new InvalidOperationException($"Retorno CNAB 240 de outro banco ({LinhaCnab.Campo(header, 1, 3)}).");

            var data = LinhaCnab.LeData(header, 144, 151, "ddMMyyyy");
            dataGeracao = data == DateTime.MinValue ? (DateTime?)null : data;
            numeroSequencial = int.TryParse(LinhaCnab.Campo(header, 158, 163), out var sequencia) && sequencia > 0 ? sequencia : (int?)null;

            var boletos = new Boletos();
            Boleto atual = null;
            foreach (var linha in linhas)
            {
                if (linha.Length < 240 || linha[7] != '3')
                    continue;

                switch (linha[13])
                {
                    case 'T':
                        var carteira = LinhaCnab.Campo(linha, 38, 40).TrimStart('0').PadLeft(2, '0');
                        atual = new Boleto(this)
                        {
                            Carteira = carteira,
                            NossoNumero = LinhaCnab.Campo(linha, 46, 56),
                            NossoNumeroDV = LinhaCnab.Campo(linha, 57, 57).Trim(),
                            NumeroDocumento = LinhaCnab.Campo(linha, 59, 73).Trim(),
                            CodigoMovimentoRetorno = LinhaCnab.Campo(linha, 16, 17),
                            DataVencimento = LinhaCnab.LeData(linha, 74, 81, "ddMMyyyy"),
                            ValorTitulo = LinhaCnab.LeValor(linha, 82, 96),
                            ListMotivosOcorrencia = Motivos(LinhaCnab.Campo(linha, 214, 223))
                        };
                        atual.NossoNumeroFormatado = carteira + "/" + atual.NossoNumero + "-" + atual.NossoNumeroDV;
                        atual.DescricaoMovimentoRetorno = Descricao(Ocorrencias240, atual.CodigoMovimentoRetorno);
                        boletos.Add(atual);
                        break;
                    case 'U':
                        if (atual == null)
                            break;
                        atual.ValorPago = LinhaCnab.LeValor(linha, 78, 92);
                        atual.DataOcorrencia = LinhaCnab.LeData(linha, 138, 145, "ddMMyyyy");
                        atual.DataCredito = LinhaCnab.LeData(linha, 146, 153, "ddMMyyyy");
                        atual = null;
                        break;
                }
            }
            return boletos;
        }
    }
}
