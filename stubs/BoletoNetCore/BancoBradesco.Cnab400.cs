// Stand-in for the BoletoNetCore package (served by no registry): Bradesco's CNAB 400 layout
// ("Cobrança Bradesco", registers of 400 positions). Remittance: header 0, one detail 1 per slip,
// trailer 9, records numbered from 1 at 395-400. Return: header 0 ("02RETORNO"), details 1
// (movement code at 109-110), trailer 9.
using System.Collections.Generic;

namespace BoletoNetCore
{
    public partial class BancoBradesco
    {
        private static readonly Dictionary<string, string> Ocorrencias400 = new Dictionary<string, string>
        {
            ["02"] = "Entrada confirmada",
            ["03"] = "Entrada rejeitada",
            ["06"] = "Liquidação normal",
            ["09"] = "Baixado automaticamente via arquivo",
            ["10"] = "Baixado conforme instruções da agência",
            ["11"] = "Em ser - arquivo de títulos pendentes",
            ["12"] = "Abatimento concedido",
            ["13"] = "Abatimento cancelado",
            ["14"] = "Vencimento alterado",
            ["15"] = "Liquidação em cartório",
            ["16"] = "Título pago em cheque - vinculado",
            ["17"] = "Liquidação após baixa ou título não registrado",
            ["18"] = "Acerto de depositária",
            ["19"] = "Confirmação de recebimento de instrução de protesto",
            ["20"] = "Confirmação de recebimento de instrução de sustação de protesto",
            ["21"] = "Acerto do controle do participante",
            ["22"] = "Título com pagamento cancelado",
            ["23"] = "Entrada do título em cartório",
            ["24"] = "Entrada rejeitada por CEP irregular",
            ["27"] = "Baixa rejeitada",
            ["28"] = "Débito de tarifas/custas",
            ["30"] = "Alteração de outros dados rejeitada",
            ["32"] = "Instrução rejeitada",
            ["33"] = "Confirmação de pedido de alteração de outros dados",
            ["34"] = "Retirado de cartório e manutenção em carteira",
            ["35"] = "Desagendamento do débito automático"
        };

        private static string Especie400(TipoEspecieDocumento especie)
        {
            switch (especie)
            {
                case TipoEspecieDocumento.NP: return "02";
                case TipoEspecieDocumento.RC: return "05";
                case TipoEspecieDocumento.DS: return "12";
                case TipoEspecieDocumento.BDP: return "32";
                case TipoEspecieDocumento.OU: return "99";
                default: return "01";
            }
        }

        private IEnumerable<string> Remessa400(Boletos boletos, int numeroArquivo)
        {
            var linhas = new List<string>();
            int sequencial = 1;
            linhas.Add(new LinhaCnab(400)
                .Texto(1, 1, "0")
                .Texto(2, 2, "1")
                .Texto(3, 9, "REMESSA")
                .Texto(10, 11, "01")
                .Texto(12, 26, "COBRANCA")
                .Numero(27, 46, Beneficiario.Codigo)
                .Texto(47, 76, Beneficiario.Nome)
                .Numero(77, 79, Codigo)
                .Texto(80, 94, "BRADESCO")
                .Data(95, 100, DateTime.Today, "ddMMyy")
                .Texto(109, 110, "MX")
                .Numero(111, 117, numeroArquivo)
                .Numero(395, 400, sequencial++)
                .ToString());

            var conta = Beneficiario.ContaBancaria;
            foreach (var boleto in boletos)
            {
                var pagador = boleto.Pagador;
                var endereco = pagador.Endereco ?? new Endereco();
                var cep = LinhaCnab.SoDigitos(endereco.CEP).PadLeft(8, '0');
                decimal multa = boleto.MultaPercentualCalculada;
                linhas.Add(new LinhaCnab(400)
                    .Texto(1, 1, "1")
                    .Numero(2, 6, "0")
                    .Numero(7, 7, "0")
                    .Numero(8, 12, "0")
                    .Numero(13, 19, "0")
                    .Numero(20, 20, "0")
                    // Beneficiary at the bank: zero, wallet (3), agency (5), account (7), account digit.
                    .Numero(21, 21, "0")
                    .Numero(22, 24, boleto.Carteira)
                    .Numero(25, 29, conta.Agencia)
                    .Numero(30, 36, conta.Conta)
                    .Texto(37, 37, conta.DigitoConta)
                    .Texto(38, 62, boleto.NumeroDocumento)
                    .Numero(63, 65, "0")
                    .Numero(66, 66, multa > 0m ? "2" : "0")
                    .Valor(67, 70, multa)
                    .Numero(71, 81, boleto.NossoNumero)
                    .Texto(82, 82, boleto.NossoNumeroDV)
                    .Numero(83, 92, "0")
                    .Texto(93, 93, "2")
                    .Texto(94, 94, "N")
                    .Texto(106, 106, "2")
                    .Texto(109, 110, "01")
                    .Texto(111, 120, boleto.NumeroDocumento)
                    .Data(121, 126, boleto.DataVencimento, "ddMMyy")
                    .Valor(127, 139, boleto.ValorTitulo)
                    .Numero(140, 142, "0")
                    .Numero(143, 147, "0")
                    .Texto(148, 149, Especie400(boleto.EspecieDocumento))
                    .Texto(150, 150, "N")
                    .Data(151, 156, boleto.DataEmissao, "ddMMyy")
                    .Numero(157, 158, "0")
                    .Numero(159, 160, "0")
                    .Valor(161, 173, boleto.JurosDiaCalculado)
                    .Data(174, 179, boleto.ValorDesconto > 0m ? boleto.DataDesconto : DateTime.MinValue, "ddMMyy")
                    .Valor(180, 192, boleto.ValorDesconto)
                    .Valor(193, 205, 0m)
                    .Valor(206, 218, 0m)
                    .Texto(219, 220, TipoInscricao(pagador.CPFCNPJ) == "1" ? "01" : "02")
                    .Numero(221, 234, pagador.CPFCNPJ)
                    .Texto(235, 274, pagador.Nome)
                    .Texto(275, 314, endereco.FormataLogradouro())
                    .Numero(327, 331, cep.Substring(0, 5))
                    .Numero(332, 334, cep.Substring(5, 3))
                    .Numero(395, 400, sequencial++)
                    .ToString());
            }

            linhas.Add(new LinhaCnab(400).Texto(1, 1, "9").Numero(395, 400, sequencial).ToString());
            return linhas;
        }

        private Boletos Retorno400(IList<string> linhas, out DateTime? dataGeracao, out int? numeroSequencial)
        {
            var header = linhas[0];
            if (header.Length < 400 || !header.StartsWith("02RETORNO", StringComparison.Ordinal))
                throw new InvalidOperationException("Arquivo não é um retorno CNAB 400 (header 02RETORNO).");
            if (LinhaCnab.Campo(header, 77, 79) != Codigo.ToString("000"))
                throw new InvalidOperationException($"Retorno CNAB 400 de outro banco ({LinhaCnab.Campo(header, 77, 79)}).");

            var data = LinhaCnab.LeData(header, 95, 100, "ddMMyy");
            dataGeracao = data == DateTime.MinValue ? (DateTime?)null : data;
            numeroSequencial = int.TryParse(LinhaCnab.Campo(header, 109, 113), out var aviso) && aviso > 0 ? aviso : (int?)null;

            var boletos = new Boletos();
            foreach (var linha in linhas)
            {
                if (linha.Length < 400 || linha[0] != '1')
                    continue;

                var carteira = LinhaCnab.Campo(linha, 22, 24).TrimStart('0').PadLeft(2, '0');
                var boleto = new Boleto(this)
                {
                    Carteira = carteira,
                    NossoNumero = LinhaCnab.Campo(linha, 71, 81),
                    NossoNumeroDV = LinhaCnab.Campo(linha, 82, 82).Trim(),
                    NumeroDocumento = LinhaCnab.Campo(linha, 117, 126).Trim(),
                    CodigoMovimentoRetorno = LinhaCnab.Campo(linha, 109, 110),
                    DataOcorrencia = LinhaCnab.LeData(linha, 111, 116, "ddMMyy"),
                    DataVencimento = LinhaCnab.LeData(linha, 147, 152, "ddMMyy"),
                    ValorTitulo = LinhaCnab.LeValor(linha, 153, 165),
                    ValorPago = LinhaCnab.LeValor(linha, 254, 266),
                    DataCredito = LinhaCnab.LeData(linha, 296, 301, "ddMMyy"),
                    ListMotivosOcorrencia = Motivos(LinhaCnab.Campo(linha, 319, 328))
                };
                boleto.NossoNumeroFormatado = carteira + "/" + boleto.NossoNumero + "-" + boleto.NossoNumeroDV;
                boleto.DescricaoMovimentoRetorno = Descricao(Ocorrencias400, boleto.CodigoMovimentoRetorno);
                boletos.Add(boleto);
            }
            return boletos;
        }
    }
}
