// Stand-in for the BoletoNetCore package (served by no registry):
// the printable slip. MontaHtmlEmbedded gives a whole HTML page (payer's receipt, cut line, and the
// "ficha de compensação") with the Interleaved 2 of 5 barcode embedded as an SVG image, so the page
// needs no other file. Texts are written as given: the caller encodes them for HTML.
using System.Globalization;
using System.Text;

namespace BoletoNetCore
{
    public class BoletoBancario
    {
        public Boleto Boleto { get; set; }
        public IBanco Banco { get; set; }
        /// <summary>Shows the wallet beside the "nosso número" field.</summary>
        public bool MostrarCodigoCarteira { get; set; }
        /// <summary>Shows the instructions as a statement in the payer's receipt.</summary>
        public bool ExibirDemonstrativo { get; set; }

        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <param name="somenteFichaCompensacao">Leaves the payer's receipt out.</param>
        /// <param name="quebraPaginaAoFinal">Ends the slip with a page break, for several slips in one document.</param>
        /// <param name="urlLogoBeneficiario">Beneficiary's logo shown on the receipt, when given.</param>
        /// <param name="textoRodape">Text printed under the barcode, when given.</param>
        /// <param name="escalaCodigoBarras">Barcode size in percent: 100 draws the narrow bar 1 pixel wide.</param>
        public string MontaHtmlEmbedded(bool somenteFichaCompensacao, bool quebraPaginaAoFinal, string urlLogoBeneficiario, string textoRodape, int escalaCodigoBarras)
        {
            if (Boleto == null)
                throw new InvalidOperationException("Boleto não informado.");
            if (Boleto.CodigoBarra == null)
                Boleto.ValidarDados();

            var banco = Banco ?? Boleto.Banco;
            var beneficiario = banco.Beneficiario;
            var conta = beneficiario.ContaBancaria;
            var pagador = Boleto.Pagador;
            string cabecalhoBanco = "<td class=\"BcoNome\">" + banco.Nome + "</td><td class=\"BcoCod\">" + banco.Codigo.ToString("000") + "-" + banco.Digito + "</td>";
            string agenciaCodigo = conta.Agencia + (string.IsNullOrEmpty(conta.DigitoAgencia) ? "" : "-" + conta.DigitoAgencia) + " / " +
                                   conta.Conta + (string.IsNullOrEmpty(conta.DigitoConta) ? "" : "-" + conta.DigitoConta);
            string nossoNumero = MostrarCodigoCarteira
                ? Boleto.NossoNumeroFormatado
                : Boleto.NossoNumero + "-" + Boleto.NossoNumeroDV;
            string beneficiarioTexto = beneficiario.Nome + " - CPF/CNPJ: " + FormataDocumento(beneficiario.CPFCNPJ);
            string pagadorTexto = pagador.Nome + " - CPF/CNPJ: " + FormataDocumento(pagador.CPFCNPJ) + "<br/>" + FormataEndereco(pagador.Endereco);
            string instrucoes = (Boleto.MensagemInstrucoesCaixa ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "<br/>");

            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>Boleto ")
                .Append(banco.Nome).Append("</title><style>")
                .Append("body{font-family:Arial,Helvetica,sans-serif;font-size:10px;color:#000;}")
                .Append("table.Bol{width:666px;border-collapse:collapse;margin-bottom:6px;}")
                .Append("table.Bol td{border:1px solid #000;padding:2px 4px;vertical-align:top;}")
                .Append("td.BcoNome{font-size:16px;font-weight:bold;width:150px;}td.BcoCod{font-size:16px;font-weight:bold;width:70px;text-align:center;}")
                .Append("td.Linha{font-size:13px;font-weight:bold;text-align:right;}")
                .Append(".Ct{display:block;font-size:8px;}.Cp{display:block;font-size:11px;font-weight:bold;}")
                .Append(".Vl{text-align:right;}td.EcdBar{border:none;padding:8px 0;}")
                .Append("div.cut{border-top:1px dashed #000;margin:10px 0;width:666px;font-size:8px;text-align:right;}")
                .Append("</style></head><body>");

            if (!somenteFichaCompensacao)
            {
                html.Append("<table class=\"Bol\"><tr>");
                if (!string.IsNullOrWhiteSpace(urlLogoBeneficiario))
                    html.Append("<td rowspan=\"2\"><img src=\"").Append(urlLogoBeneficiario).Append("\" alt=\"\" style=\"max-height:40px\"/></td>");
                html.Append(cabecalhoBanco).Append("<td class=\"Linha\">Recibo do Pagador</td></tr></table>")
                    .Append("<table class=\"Bol\"><tr>")
                    .Append(Celula("Beneficiário", beneficiarioTexto, 3))
                    .Append(Celula("Agência / Código do Beneficiário", agenciaCodigo))
                    .Append(Celula("Vencimento", Data(Boleto.DataVencimento), 1, true))
                    .Append("</tr><tr>")
                    .Append(Celula("Pagador", pagadorTexto, 3))
                    .Append(Celula("Nosso Número", nossoNumero))
                    .Append(Celula("Valor do Documento", Valor(Boleto.ValorTitulo), 1, true))
                    .Append("</tr><tr>")
                    .Append(Celula("Nº do Documento", Boleto.NumeroDocumento))
                    .Append(Celula("Data do Documento", Data(Boleto.DataEmissao)))
                    .Append(Celula("Data de Processamento", Data(Boleto.DataProcessamento)))
                    .Append(Celula("(-) Desconto", Boleto.ValorDesconto > 0m ? Valor(Boleto.ValorDesconto) : string.Empty))
                    .Append(Celula("(=) Valor Cobrado", string.Empty, 1, true))
                    .Append("</tr>");
                if (ExibirDemonstrativo && instrucoes.Length > 0)
                    html.Append("<tr>").Append(Celula("Demonstrativo", instrucoes, 5)).Append("</tr>");
                html.Append("</table><div class=\"cut\">Autenticação mecânica - corte na linha pontilhada</div>");
            }

            html.Append("<table class=\"Bol\"><tr>").Append(cabecalhoBanco)
                .Append("<td class=\"Linha\">").Append(Boleto.CodigoBarra.LinhaDigitavel).Append("</td></tr></table>")
                .Append("<table class=\"Bol\"><tr>")
                .Append(Celula("Local de Pagamento", conta.LocalPagamento, 5))
                .Append(Celula("Vencimento", Data(Boleto.DataVencimento), 1, true))
                .Append("</tr><tr>")
                .Append(Celula("Beneficiário", beneficiarioTexto + "<br/>" + FormataEndereco(beneficiario.Endereco), 5))
                .Append(Celula("Agência / Código do Beneficiário", agenciaCodigo, 1, true))
                .Append("</tr><tr>")
                .Append(Celula("Data do Documento", Data(Boleto.DataEmissao)))
                .Append(Celula("Nº do Documento", Boleto.NumeroDocumento, 2))
                .Append(Celula("Espécie Doc.", Boleto.EspecieDocumento.ToString()))
                .Append(Celula("Aceite", Boleto.Aceite))
                .Append(Celula("Nosso Número", nossoNumero, 1, true))
                .Append("</tr><tr>")
                .Append(Celula("Data de Processamento", Data(Boleto.DataProcessamento)))
                .Append(Celula("Carteira", Boleto.Carteira))
                .Append(Celula("Espécie", "R$"))
                .Append(Celula("Quantidade", string.Empty))
                .Append(Celula("Valor", string.Empty))
                .Append(Celula("(=) Valor do Documento", Valor(Boleto.ValorTitulo), 1, true))
                .Append("</tr><tr>")
                .Append(Celula("Instruções (texto de responsabilidade do beneficiário)", instrucoes, 5))
                .Append("<td><span class=\"Ct\">(-) Desconto / Abatimento</span><span class=\"Cp Vl\">")
                .Append(Boleto.ValorDesconto > 0m ? Valor(Boleto.ValorDesconto) : "&nbsp;")
                .Append("</span><span class=\"Ct\">(+) Mora / Multa</span><span class=\"Cp\">&nbsp;</span>")
                .Append("<span class=\"Ct\">(=) Valor Cobrado</span><span class=\"Cp\">&nbsp;</span></td>")
                .Append("</tr><tr>")
                .Append(Celula("Pagador", pagadorTexto, 6))
                .Append("</tr><tr><td class=\"EcdBar\" colspan=\"6\">")
                .Append(CodigoBarrasImagem(Boleto.CodigoBarra.CodigoDeBarras, escalaCodigoBarras))
                .Append("</td></tr></table>");
            if (!string.IsNullOrWhiteSpace(textoRodape))
                html.Append("<div>").Append(textoRodape).Append("</div>");
            if (quebraPaginaAoFinal)
                html.Append("<div style=\"page-break-after:always\"></div>");
            html.Append("</body></html>");
            return html.ToString();
        }

        private static string Celula(string titulo, string conteudo, int colunas = 1, bool valor = false) =>
            "<td" + (colunas > 1 ? " colspan=\"" + colunas + "\"" : "") + "><span class=\"Ct\">" + titulo + "</span><span class=\"Cp" +
            (valor ? " Vl" : "") + "\">" + (string.IsNullOrEmpty(conteudo) ? "&nbsp;" : conteudo) + "</span></td>";

        private static string Data(DateTime data) => data == DateTime.MinValue ? string.Empty : data.ToString("dd/MM/yyyy", PtBr);

        private static string Valor(decimal valor) => valor.ToString("N2", PtBr);

        private static string FormataDocumento(string documento)
        {
            var digitos = LinhaCnab.SoDigitos(documento);
            if (digitos.Length == 11)
                return long.Parse(digitos).ToString(@"000\.000\.000\-00");
            if (digitos.Length == 14)
                return long.Parse(digitos).ToString(@"00\.000\.000\/0000\-00");
            return documento;
        }

        private static string FormataEndereco(Endereco endereco)
        {
            if (endereco == null)
                return string.Empty;
            var cep = LinhaCnab.SoDigitos(endereco.CEP);
            return endereco.FormataLogradouro() +
                   (string.IsNullOrWhiteSpace(endereco.Bairro) ? "" : " - " + endereco.Bairro) +
                   (string.IsNullOrWhiteSpace(endereco.Cidade) ? "" : " - " + endereco.Cidade) +
                   (string.IsNullOrWhiteSpace(endereco.UF) ? "" : "/" + endereco.UF) +
                   (cep.Length == 8 ? " - CEP " + cep.Substring(0, 5) + "-" + cep.Substring(5) : "");
        }

        /// <summary>
        /// Interleaved 2 of 5: start (narrow bar, space, bar, space), digit pairs (first digit in the bars,
        /// second in the spaces, 2 of 5 elements wide), stop (wide bar, narrow space, narrow bar).
        /// Wide elements are 3 narrow ones.
        /// </summary>
        internal static string CodigoBarrasImagem(string codigo, int escala)
        {
            string[] padroes = { "nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw", "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn" };
            var elementos = new StringBuilder("nnnn");
            for (int i = 0; i + 1 < codigo.Length; i += 2)
            {
                string barras = padroes[codigo[i] - '0'], espacos = padroes[codigo[i + 1] - '0'];
                for (int j = 0; j < 5; j++)
                    elementos.Append(barras[j]).Append(espacos[j]);
            }
            elementos.Append("wnn");

            var svg = new StringBuilder();
            int x = 0;
            for (int i = 0; i < elementos.Length; i++)
            {
                int largura = elementos[i] == 'w' ? 3 : 1;
                if (i % 2 == 0)
                    svg.Append("<rect x=\"").Append(x).Append("\" y=\"0\" width=\"").Append(largura).Append("\" height=\"50\"/>");
                x += largura;
            }

            string documento = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + x + "\" height=\"50\" viewBox=\"0 0 " + x +
                               " 50\" shape-rendering=\"crispEdges\"><rect width=\"" + x + "\" height=\"50\" fill=\"#fff\"/><g fill=\"#000\">" +
                               svg + "</g></svg>";
            double fator = (escala <= 0 ? 100 : escala) / 100.0;
            return "<img src=\"data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(documento)) +
                   "\" width=\"" + Math.Round(x * fator) + "\" height=\"" + Math.Round(50 * fator) + "\" alt=\"" + codigo + "\"/>";
        }
    }
}
