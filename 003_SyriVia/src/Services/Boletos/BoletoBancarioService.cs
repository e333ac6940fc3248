/*
 * Builds Brazilian bank slips (boletos) with BoletoNetCore from the company, payer, bank-account
 * and slip records, and uses them in three ways: to get the values to store for a slip, to render
 * printable HTML, and to write or read CNAB remittance and return files. Each entry point that
 * builds slips goes through BuildDocument, which resolves the bank code, sets the beneficiary on
 * the bank, fills the slip's values, discount, interest and fine, and validates it. The purpose
 * flag decides whether text fields are HTML-encoded. Rendered HTML then passes through a chain of
 * string and regex steps that add a title, a style block, a page wrapper, a logo and a full-width
 * barcode. Each step returns its input unchanged if its marker is already present, so running the
 * chain twice changes nothing.
 */
using BoletoNetCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Services.Boletos
{
    /// <summary>
    /// Has no instance fields. Methods work only on their arguments, the constants below, the
    /// static encoder and the bank lookup in ResolveCodigoBanco.
    /// </summary>
    public class BoletoBancarioService
    {
        /// <summary>
        /// ReplaceDocumentTitle searches for this text to tell whether a page already has the
        /// custom title.
        /// </summary>
        private const string LocalPrintDocumentTitle = "SyncNF-e - Impress&#227;o de Boleto";
        /// <summary>
        /// Wraps the same text as LocalPrintDocumentTitle, so the presence check in
        /// ReplaceDocumentTitle stays true after the first replacement.
        /// </summary>
        private const string LocalPrintTitleTag = "<title>SyncNF-e - Impress&#227;o de Boleto</title>";
        private const string LocalPrintStyleTag = "<style id=\"syncnfe-boleto-print-custom\">\nbody.syncnfe-boleto-body {\n    margin: 0;\n    padding: 16px 0 24px;\n    background-color: #f5f5f5;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page {\n    width: calc(100vw - 24px);\n    max-width: 210mm;\n    margin: 0 auto;\n    padding: 15px;\n    background-color: #ffffff;\n    box-sizing: border-box;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page .syncnfe-boleto-header {\n    display: flex;\n    justify-content: center;\n    align-items: center;\n    padding: 0 0 14px;\n    page-break-inside: avoid;\n    break-inside: avoid;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page .syncnfe-boleto-header img.syncnfe-boleto-logo {\n    display: block;\n    width: 100%;\n    max-width: 280px;\n    height: auto;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page .cut {\n    width: 100% !important;\n    box-sizing: border-box;\n    display: block;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page td.EcdBar {\n    width: 100% !important;\n    padding-left: 0 !important;\n    padding-right: 0 !important;\n}\n\nbody.syncnfe-boleto-body .syncnfe-boleto-page td.EcdBar img {\n    display: block;\n    width: 100% !important;\n    max-width: none !important;\n    height: auto !important;\n}\n\n@page {\n    size: A4 portrait;\n    margin: 8mm;\n}\n\n@media print {\n    body.syncnfe-boleto-body {\n        padding: 0;\n        background-color: #ffffff;\n    }\n\n    body.syncnfe-boleto-body .syncnfe-boleto-page {\n        width: auto;\n        max-width: none;\n        margin: 0;\n    }\n\n    body.syncnfe-boleto-body .syncnfe-boleto-page .syncnfe-boleto-header {\n        padding: 0 0 12px;\n    }\n}\n</style>";
        /// <summary>
        /// Set on, or merged into, the barcode img's style attribute. The !important flags let
        /// these values override width and height rules from the generated page.
        /// </summary>
        private const string LocalPrintBarcodeInlineStyle = "display:block; width:100% !important; max-width:none !important; height:auto !important;";

        /// <summary>
        /// Evaluated on every access rather than cached, so it reflects whatever
        /// Utils.GetPublicSiteUrl returns at that time.
        /// </summary>
        private static string LocalPrintLogoUrl => Utils.GetPublicSiteUrl("assets/images/logo/logo-2.webp");

        /// <summary>
        /// The URL is HTML-encoded before being placed in the src attribute. The header div's exact
        /// opening markup is the marker InsertTopLogo checks.
        /// </summary>
        private static string LocalPrintLogoMarkup =>
            "<div class=\"syncnfe-boleto-header\"><img src=\"" + HtmlTextEncoder.Encode(LocalPrintLogoUrl) + "\" alt=\"Logo SyncNFe\" class=\"syncnfe-boleto-logo\" /></div>";

        /// <summary>
        /// Builds a banking-purpose document, whose text is not HTML-encoded, and returns the
        /// values to persist for the slip. The bank code is resolved once here and passed down, so
        /// BuildDocument does not look it up a second time.
        /// </summary>
        public BoletoBancarioBuildResult PrepararBoleto(Empresas empresa, Pessoas sacado, ContasBancarias contaBancaria, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            int codigoBanco = ResolveCodigoBanco(contaBancaria);
            var document = BuildDocument(empresa, sacado, contaBancaria, boleto, BilletDocumentPurpose.Banking, codigoBanco);
            // NossoNumero prefers the record's non-blank stored value, then the library's value,
            // then its formatted form, and normalizes whichever wins. DataVencimento is copied
            // from the record, not from the document, so a DateTime.MinValue due date is not
            // replaced with today here.
            return new BoletoBancarioBuildResult
            {
                NossoNumero = NormalizeStoredNossoNumero(contaBancaria, (string.IsNullOrWhiteSpace(boleto.NossoNumero) ? null : boleto.NossoNumero) ?? document.Boleto.NossoNumero ?? document.Boleto.NossoNumeroFormatado ?? string.Empty, codigoBanco),
                LinhaDigitavel = document.Boleto.CodigoBarra?.LinhaDigitavel ?? string.Empty,
                Barcode = document.Boleto.CodigoBarra?.CodigoDeBarras ?? string.Empty,
                Link = SyriVia.Services.Billet.PublicBilletUrlHelper.BuildAbsolute(boleto.GUID),
                DataVencimento = boleto.DataVencimento
            };
        }

        /// <summary>
        /// Uses the Html purpose, so names, addresses and instructions are encoded before they
        /// enter the library's markup. The bank code is resolved inside BuildDocument.
        /// </summary>
        public string RenderHtml(Empresas empresa, Pessoas sacado, ContasBancarias contaBancaria, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto)
        {
            var document = BuildDocument(empresa, sacado, contaBancaria, boleto, BilletDocumentPurpose.Html);
            var html = document.BoletoBancario.MontaHtmlEmbedded(false, false, null, null, 200);
            return CustomizeRenderedHtmlForLocalPrint(html);
        }

        /// <summary>
        /// Throws when the company or account is missing, or when no usable entry remains.
        /// Otherwise it builds one banking slip per entry, sums their values and writes the file
        /// into memory. sequenciaArquivo is passed to the library as the file sequence number.
        /// </summary>
        public BoletoRemittanceBuildResult GerarRemessa(Empresas empresa, ContasBancarias contaBancaria, IEnumerable<BoletoRemittanceEntry> itens, int sequenciaArquivo)
        {
            if (empresa == null)
                throw new InvalidOperationException("Empresa nao encontrada para gerar a remessa.");

            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao encontrada para gerar a remessa.");

            // A null collection counts as empty. Null entries and entries without a slip are
            // dropped. Entries with a null Sacado are kept, because BuildPagador then relies on
            // the slip's own payer fields.
            var boletosLote = (itens ?? Enumerable.Empty<BoletoRemittanceEntry>())
                .Where(item => item?.Boleto != null)
                .ToList();

            if (!boletosLote.Any())
                throw new InvalidOperationException("Nenhum boleto disponivel para gerar a remessa.");

            // Resolved once for the whole batch, since every slip in it uses the same account.
            int codigoBanco = ResolveCodigoBanco(contaBancaria);
            var boletos = new BoletoNetCore.Boletos();
            // Sums ValorTitulo as set by BuildDocument, so a slip with a null ValorDocumento adds
            // 0.
            decimal valorTotal = 0m;

            foreach (var item in boletosLote)
            {
                var document = BuildDocument(empresa, item.Sacado, contaBancaria, item.Boleto, BilletDocumentPurpose.Banking, codigoBanco);
                boletos.Add(document.Boleto);
                valorTotal += document.Boleto.ValorTitulo;
            }

            var tipoArquivo = ResolveTipoArquivo(contaBancaria);
            // Takes the bank from the first slip, which is the instance that carries the
            // beneficiary set in BuildDocument. The fallback is a fresh instance without a
            // beneficiary and is used only if that property is null.
            var banco = boletos.FirstOrDefault()?.Banco ?? ResolveBanco(contaBancaria, codigoBanco);
            var arquivoRemessa = new ArquivoRemessa(banco, tipoArquivo, sequenciaArquivo);

            // The file is written to memory and returned as a byte array; the stream is disposed
            // when the method ends.
            using var ms = new System.IO.MemoryStream();
            arquivoRemessa.GerarArquivoRemessa(boletos, ms, false);

            return new BoletoRemittanceBuildResult
            {
                Content = ms.ToArray(),
                QuantidadeBoletos = boletos.Count,
                ValorTotal = valorTotal,
                TipoArquivo = tipoArquivo
            };
        }

        /// <summary>
        /// Reads a return file using the bank and file layout configured on the account, and
        /// flattens each parsed slip into a plain item. Null strings become empty strings and
        /// DateTime.MinValue dates become null. The caller's stream is not disposed here.
        /// </summary>
        public BoletoReturnReadResult LerRetorno(ContasBancarias contaBancaria, System.IO.Stream arquivoStream)
        {
            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao encontrada para ler o retorno.");

            if (arquivoStream == null)
                throw new InvalidOperationException("Arquivo de retorno nao informado.");

            var banco = ResolveBanco(contaBancaria);
            var tipoArquivo = ResolveTipoArquivo(contaBancaria);
            var arquivoRetorno = new ArquivoRetorno(banco, tipoArquivo, false);
            // A null parse result is treated as an empty collection, so Items comes back as an
            // empty list.
            var boletos = arquivoRetorno.LerArquivoRetorno(arquivoStream) ?? new BoletoNetCore.Boletos();

            // NossoNumero prefers the formatted form. The base number and check digit are also
            // kept separately so callers can match against either.
            var items = boletos.Select(item => new BoletoReturnReadItem
            {
                NossoNumero = item.NossoNumeroFormatado ?? item.NossoNumero ?? string.Empty,
                NossoNumeroBase = item.NossoNumero ?? string.Empty,
                NossoNumeroDigito = item.NossoNumeroDV ?? string.Empty,
                NossoNumeroFormatado = item.NossoNumeroFormatado ?? string.Empty,
                NumeroDocumento = item.NumeroDocumento ?? string.Empty,
                LinhaDigitavel = item.CodigoBarra?.LinhaDigitavel ?? string.Empty,
                DataVencimento = item.DataVencimento == DateTime.MinValue ? null : item.DataVencimento,
                ValorTitulo = item.ValorTitulo,
                ValorPago = item.ValorPago,
                DataCredito = item.DataCredito == DateTime.MinValue ? null : item.DataCredito,
                CodigoMovimentoRetorno = item.CodigoMovimentoRetorno ?? string.Empty,
                DescricaoMovimentoRetorno = item.DescricaoMovimentoRetorno ?? string.Empty,
                MotivosOcorrencia = item.ListMotivosOcorrencia?.Where(motivo => !string.IsNullOrWhiteSpace(motivo)).ToList() ?? new List<string>()
            }).ToList();

            // Header values are read from the parser after LerArquivoRetorno has run, since they
            // come from the file just read.
            return new BoletoReturnReadResult
            {
                DataGeracao = arquivoRetorno.DataGeracao,
                NumeroSequencial = arquivoRetorno.NumeroSequencial,
                TipoArquivo = arquivoRetorno.TipoArquivo,
                Items = items
            };
        }

        /// <summary>
        /// The central builder for every output. The company, account and slip must be non-null or
        /// it throws; the payer may be null. A pre-resolved bank code skips the database lookup.
        /// </summary>
        private BilletDocument BuildDocument(Empresas empresa, Pessoas sacado, ContasBancarias contaBancaria, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, BilletDocumentPurpose purpose, int? codigoBancoResolvido = null)
        {
            if (empresa == null)
                throw new InvalidOperationException("Empresa nao encontrada para montar o boleto.");

            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao encontrada para montar o boleto.");

            if (boleto == null)
                throw new InvalidOperationException("Boleto nao encontrado para impressao.");

            int codigoBanco = codigoBancoResolvido ?? ResolveCodigoBanco(contaBancaria);

            var banco = ResolveBanco(contaBancaria, codigoBanco);
            // The beneficiary is set on the bank instance before the slip is built from it; the
            // same instance is later handed to BoletoBancario.
            banco.Beneficiario = BuildBeneficiario(empresa, contaBancaria, purpose);

            var documento = new Boleto(banco)
            {
                Pagador = BuildPagador(sacado, boleto, purpose),
                NumeroDocumento = EncodeForPurpose(string.IsNullOrWhiteSpace(boleto.NumeroDocumento) ? boleto.BoletoID.ToString() : boleto.NumeroDocumento.Trim(), purpose),
                NossoNumero = ResolveNossoNumero(contaBancaria, boleto, codigoBanco),
                Carteira = EncodeForPurpose(ResolveCarteira(contaBancaria), purpose),
                DataEmissao = boleto.DataDocumento == DateTime.MinValue ? DateTime.Today : boleto.DataDocumento,
                DataProcessamento = DateTime.Today,
                DataVencimento = boleto.DataVencimento == DateTime.MinValue ? DateTime.Today : boleto.DataVencimento,
                ValorTitulo = boleto.ValorDocumento ?? 0m,
                EspecieDocumento = ResolveEspecie(contaBancaria.EspecieDocumento),
                Aceite = "N",
                MensagemInstrucoesCaixa = BuildInstructionText(boleto, contaBancaria, purpose)
            };

            // The discount date is the due date minus PrazoDesconto days. A PrazoDesconto of 5
            // puts it five days before the due date; a negative setting is clamped to 0, so the
            // discount date becomes the due date itself.
            var valorDesconto = ResolveValorDesconto(boleto, contaBancaria);
            if (valorDesconto > 0m)
            {
                documento.ValorDesconto = valorDesconto;
                documento.DataDesconto = documento.DataVencimento.AddDays(-Math.Max(0, contaBancaria.PrazoDesconto));
            }

            // A daily interest percentage takes precedence over a fixed daily amount, so at most
            // one of the two is set. Fines follow the same rule below.
            if (boleto.PercentualJurosDiaAtraso > 0m)
            {
                documento.PercentualJurosDia = boleto.PercentualJurosDiaAtraso;
            }
            else if (boleto.ValorJurosDiaAtraso > 0m)
            {
                documento.ValorJurosDia = boleto.ValorJurosDiaAtraso;
            }

            if (boleto.PercentualMultaAtraso > 0m)
            {
                documento.PercentualMulta = boleto.PercentualMultaAtraso;
            }
            else if (boleto.ValorMultaAtraso > 0m)
            {
                documento.ValorMulta = boleto.ValorMultaAtraso;
            }

            // Runs only after every value, including discount, interest and fine, has been
            // assigned. PrepararBoleto and GerarRemessa read the slip's barcode and values after
            // this call.
            documento.ValidarDados();

            // The rendering wrapper used by RenderHtml. It is built for banking purposes as well,
            // though only the slip is used there.
            var boletoBancario = new BoletoBancario
            {
                Boleto = documento,
                Banco = banco,
                MostrarCodigoCarteira = true,
                ExibirDemonstrativo = true
            };

            return new BilletDocument
            {
                Boleto = documento,
                BoletoBancario = boletoBancario
            };
        }

        /// <summary>
        /// Banco.Instancia throws for codes the library does not handle. That exception is
        /// rewrapped as NotSupportedException, naming the code and keeping the original as the
        /// inner exception.
        /// </summary>
        private static IBanco ResolveBanco(ContasBancarias contaBancaria, int? codigoBancoResolvido = null)
        {
            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao informada para resolver o banco do boleto.");

            int codigoBanco = codigoBancoResolvido ?? ResolveCodigoBanco(contaBancaria);

            try
            {
                return Banco.Instancia(codigoBanco);
            }
            catch (Exception ex)
            {
                throw new NotSupportedException($"Banco '{codigoBanco}' nao suportado pelo motor local de boletos no V2.", ex);
            }
        }

        /// <summary>
        /// The name prefers RazaoSocial and falls back to NomeFantasia when it is blank. CNPJ,
        /// account code and CEP are reduced to digits and never encoded. Agency and account are
        /// split into number and check digit by SplitNumberAndDigit. The carteira goes through the
        /// same resolution as the slip's own carteira.
        /// </summary>
        internal static Beneficiario BuildBeneficiario(Empresas empresa, ContasBancarias contaBancaria, BilletDocumentPurpose purpose)
        {
            var agenciaSplit = SplitNumberAndDigit(contaBancaria.Agencia);
            var contaSplit = SplitNumberAndDigit(contaBancaria.Conta);
            var carteira = ResolveCarteira(contaBancaria);

            return new Beneficiario
            {
                Nome = EncodeForPurpose(string.IsNullOrWhiteSpace(empresa.RazaoSocial) ? empresa.NomeFantasia : empresa.RazaoSocial, purpose),
                CPFCNPJ = Utils.FiltraNumeros(empresa.CNPJ ?? string.Empty),
                Codigo = Utils.FiltraNumeros(contaBancaria.Codigo ?? string.Empty),
                ContaBancaria = new ContaBancaria
                {
                    Agencia = agenciaSplit.numero,
                    DigitoAgencia = agenciaSplit.digito,
                    Conta = contaSplit.numero,
                    DigitoConta = contaSplit.digito,
                    CarteiraPadrao = EncodeForPurpose(carteira, purpose),
                    LocalPagamento = "Pagavel em qualquer banco ate o vencimento."
                },
                Endereco = new Endereco
                {
                    LogradouroEndereco = EncodeForPurpose((empresa.Logradouro ?? string.Empty).Trim(), purpose),
                    LogradouroNumero = EncodeForPurpose(empresa.Numero, purpose),
                    LogradouroComplemento = EncodeForPurpose(empresa.Complemento, purpose),
                    Bairro = EncodeForPurpose(empresa.Bairro, purpose),
                    Cidade = EncodeForPurpose(empresa.NomeMunicipio, purpose),
                    UF = EncodeForPurpose(empresa.UF, purpose),
                    CEP = Utils.FiltraNumeros(empresa.CEP ?? string.Empty)
                }
            };
        }

        /// <summary>
        /// The slip's own payer fields take precedence over the person record. Name, CPF/CNPJ and
        /// CEP fall back when the slip's value is blank; the other fields fall back only when it is
        /// null, so an empty string stored on the slip wins.
        /// </summary>
        internal static Pagador BuildPagador(Pessoas sacado, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, BilletDocumentPurpose purpose)
        {
            var nomeSacado = boleto.NomeSacado;
            if (string.IsNullOrWhiteSpace(nomeSacado) && sacado != null)
            {
                nomeSacado = string.IsNullOrWhiteSpace(sacado.RazaoSocial) ? sacado.NomeFantasia : sacado.RazaoSocial;
            }

            return new Pagador
            {
                Nome = EncodeForPurpose(nomeSacado, purpose),
                CPFCNPJ = Utils.FiltraNumeros(string.IsNullOrWhiteSpace(boleto.CPFCNPJSacado) ? sacado?.CNPJCPF ?? string.Empty : boleto.CPFCNPJSacado),
                Telefone = EncodeForPurpose(boleto.TelefoneSacado ?? sacado?.Telefone ?? sacado?.Celular, purpose),
                Endereco = new Endereco
                {
                    LogradouroEndereco = EncodeForPurpose(boleto.EnderecoSacado ?? sacado?.Logradouro, purpose),
                    LogradouroNumero = EncodeForPurpose(boleto.NumeroSacado ?? sacado?.Numero, purpose),
                    LogradouroComplemento = EncodeForPurpose(boleto.ComplementoSacado ?? sacado?.Complemento, purpose),
                    Bairro = EncodeForPurpose(boleto.BairroSacado ?? sacado?.Bairro, purpose),
                    Cidade = EncodeForPurpose(boleto.CidadeSacado ?? sacado?.Municipio, purpose),
                    UF = EncodeForPurpose(boleto.EstadoSacado ?? sacado?.UF, purpose),
                    CEP = Utils.FiltraNumeros(string.IsNullOrWhiteSpace(boleto.CepSacado) ? sacado?.CEP ?? string.Empty : boleto.CepSacado)
                }
            };
        }

        /// <summary>
        /// Returns, in order of preference, the normalized stored number, the positive BoletoID, or
        /// the digits of NumeroDocumento. The last can be empty when no digits are present.
        /// </summary>
        private static string ResolveNossoNumero(ContasBancarias contaBancaria, SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, int codigoBanco)
        {
            if (!string.IsNullOrWhiteSpace(boleto.NossoNumero))
            {
                return NormalizeStoredNossoNumero(contaBancaria, boleto.NossoNumero, codigoBanco);
            }

            if (boleto.BoletoID > 0)
            {
                return boleto.BoletoID.ToString();
            }

            return Utils.FiltraNumeros(boleto.NumeroDocumento ?? string.Empty);
        }

        /// <summary>
        /// Leading zeros are dropped by parsing to long. For example, "000123-4" gives digits
        /// "0001234" and returns "1234". Digit strings too long for a long are returned unchanged,
        /// and input without digits returns an empty string.
        /// </summary>
        private static string NormalizeStoredNossoNumero(ContasBancarias contaBancaria, string nossoNumero, int codigoBanco)
        {
            string digits = ExtractRawNossoNumeroDigits(contaBancaria, nossoNumero, codigoBanco);

            if (string.IsNullOrWhiteSpace(digits))
                return string.Empty;

            if (long.TryParse(digits, out long sequencial))
                return sequencial.ToString();

            return digits;
        }

        /// <summary>
        /// Only bank code 237 is reshaped. With 15 or more digits, the first three are skipped and
        /// the next eleven kept: "009/00000001234-5" gives "00000001234". With exactly 12 digits,
        /// the last one is dropped. Any other length, and any other bank, returns all digits.
        /// </summary>
        private static string ExtractRawNossoNumeroDigits(ContasBancarias contaBancaria, string nossoNumero, int codigoBanco)
        {
            var digits = Utils.FiltraNumeros(nossoNumero ?? string.Empty);
            if (string.IsNullOrWhiteSpace(digits))
                return string.Empty;

            if (codigoBanco == 237)
            {
                if (digits.Length >= 15)
                    return digits.Substring(3, 11);

                if (digits.Length == 12)
                    return digits.Substring(0, 11);
            }

            return digits;
        }

        /// <summary>
        /// Uses the carteira code, then its description, then "09" when both are blank. From the
        /// chosen text, the first run of digits wins, so "17 - Registrada" gives "17". Text
        /// containing no digits is returned trimmed.
        /// </summary>
        private static string ResolveCarteira(ContasBancarias contaBancaria)
        {
            var carteira = contaBancaria?.CarteiraCodigo ?? string.Empty;

            if (string.IsNullOrWhiteSpace(carteira))
            {
                carteira = contaBancaria?.CarteiraDescricao ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(carteira))
                return "09";

            var numeroCarteira = ExtractLeadingDigits(carteira);
            if (!string.IsNullOrWhiteSpace(numeroCarteira))
                return numeroCarteira;

            return carteira.Trim();
        }

        /// <summary>
        /// Returns the first contiguous run of digits, skipping any non-digits before it. For
        /// example, "CR 109 A" gives "109" and "A12B34" gives "12".
        /// </summary>
        private static string ExtractLeadingDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            StringBuilder digits = new StringBuilder();
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char current = trimmed[i];
                if (char.IsDigit(current))
                {
                    digits.Append(current);
                }
                else if (digits.Length > 0)
                {
                    break;
                }
            }

            return digits.ToString();
        }

        /// <summary>
        /// Matches enum names case-insensitively. Numeric text is also accepted by Enum.TryParse.
        /// Blank or unmatched text gives DM.
        /// </summary>
        private static TipoEspecieDocumento ResolveEspecie(string especie)
        {
            return Enum.TryParse((especie ?? string.Empty).Trim(), true, out TipoEspecieDocumento tipo)
                ? tipo
                : TipoEspecieDocumento.DM;
        }

        /// <summary>
        /// Starts with the slip description, then adds fine, interest and discount lines taken from
        /// the account settings, formatted with two decimals in the current culture. The final Trim
        /// removes the trailing line break, and encoding happens once, on the whole text.
        /// </summary>
        internal static string BuildInstructionText(SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, ContasBancarias contaBancaria, BilletDocumentPurpose purpose)
        {
            StringBuilder instrucoes = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(boleto.Descricao))
                instrucoes.AppendLine(boleto.Descricao.Trim());

            if (contaBancaria != null)
            {
                if (contaBancaria.PercentualMulta > 0m)
                    instrucoes.AppendLine($"Multa apos vencimento: {contaBancaria.PercentualMulta:N2}%.");

                if (contaBancaria.JuroslMulta > 0m)
                    instrucoes.AppendLine($"Juros apos vencimento: {contaBancaria.JuroslMulta:N2}%.");

                if (contaBancaria.ConcederDesconto && contaBancaria.ValorDesconto > 0m)
                    instrucoes.AppendLine($"Desconto ate o prazo configurado: {contaBancaria.ValorDesconto:N2}.");
            }

            return EncodeForPurpose(instrucoes.ToString().Trim(), purpose);
        }

        /// <summary>
        /// Null becomes an empty string. For Html, the encoder allows all Unicode ranges, so
        /// accented letters pass through while markup characters such as &lt; and &amp; are
        /// escaped. Every other purpose returns the text unchanged.
        /// </summary>
        internal static string EncodeForPurpose(string value, BilletDocumentPurpose purpose)
        {
            var current = value ?? string.Empty;
            return purpose == BilletDocumentPurpose.Html
                ? HtmlTextEncoder.Encode(current)
                : current;
        }

        /// <summary>
        /// A format value of 1 selects CNAB400; any other value, including null and 0, selects
        /// CNAB240.
        /// </summary>
        private static TipoArquivo ResolveTipoArquivo(ContasBancarias contaBancaria)
        {
            return (contaBancaria?.TipoArquivoFormato ?? 0) == 1
                ? TipoArquivo.CNAB400
                : TipoArquivo.CNAB240;
        }

        /// <summary>
        /// Looks up the account's bank record and uses its code, reduced to digits, when that
        /// parses to a positive integer; for example, "033" gives 33. Otherwise it falls back to
        /// BancoID itself if positive, and throws when neither applies.
        /// </summary>
        private static int ResolveCodigoBanco(ContasBancarias contaBancaria)
        {
            var banco = new SyriVia.Classes.AcessoBanco.Cadastros.Bancos(null);
            var bancoInfo = banco.SelectByID(contaBancaria.BancoID);

            if (!string.IsNullOrWhiteSpace(bancoInfo?.Codigo) &&
                int.TryParse(Utils.FiltraNumeros(bancoInfo.Codigo), out var codigo) &&
                codigo > 0)
            {
                return codigo;
            }

            if (contaBancaria.BancoID > 0)
                return contaBancaria.BancoID;

            throw new InvalidOperationException("Nao foi possivel determinar o codigo do banco da conta bancaria.");
        }

        /// <summary>
        /// A percentage on the slip takes precedence and is applied to the slip value, rounded to
        /// cents with halves going away from zero. For example, 333.33 at 1.5% is 4.99995, which
        /// becomes 5.00. Otherwise the account's fixed discount applies when ConcederDesconto is
        /// set. Anything else gives 0.
        /// </summary>
        private static decimal ResolveValorDesconto(SyriVia.Classes.AcessoDados.Financeiro.Boletos boleto, ContasBancarias contaBancaria)
        {
            if (boleto == null)
                return 0m;

            if (boleto.PercentualDesconto > 0m && boleto.ValorDocumento.HasValue && boleto.ValorDocumento.Value > 0m)
            {
                return Math.Round(boleto.ValorDocumento.Value * (boleto.PercentualDesconto / 100m), 2, MidpointRounding.AwayFromZero);
            }

            if (contaBancaria != null && contaBancaria.ConcederDesconto && contaBancaria.ValorDesconto > 0m)
            {
                return contaBancaria.ValorDesconto;
            }

            return 0m;
        }

        /// <summary>
        /// With a separator (dash, slash or space), the first two parts are number and digit:
        /// "1234-5" gives ("1234","5"), and "12 34-5" gives ("12","34") because later parts are
        /// ignored. Without a separator, the last digit is the check digit: "12345" gives
        /// ("1234","5"). A single digit "7" gives ("7",""). Blank input gives two empty strings.
        /// </summary>
        private static (string numero, string digito) SplitNumberAndDigit(string value)
        {
            var current = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(current))
                return (string.Empty, string.Empty);

            var parts = current.Split(new[] { '-', '/', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                return (Utils.FiltraNumeros(parts[0]), Utils.FiltraNumeros(parts[1]));
            }

            var digits = Utils.FiltraNumeros(current);
            if (digits.Length > 1)
            {
                return (digits.Substring(0, digits.Length - 1), digits.Substring(digits.Length - 1));
            }

            return (digits, string.Empty);
        }

        /// <summary>
        /// Pairs the validated slip with the rendering wrapper built from the same bank instance.
        /// </summary>
        private sealed class BilletDocument
        {
            public Boleto Boleto { get; set; }
            public BoletoNetCore.BoletoBancario BoletoBancario { get; set; }
        }

        /// <summary>
        /// The order matters. InsertTopLogo needs the page div opened by WrapBodyWithA4Container,
        /// so a page without a body tag gets neither the wrapper nor the logo. Blank input is
        /// returned as is, with null becoming empty.
        /// </summary>
        internal static string CustomizeRenderedHtmlForLocalPrint(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return html ?? string.Empty;

            string updatedHtml = ReplaceDocumentTitle(html);
            updatedHtml = InjectCustomStyles(updatedHtml);
            updatedHtml = WrapBodyWithA4Container(updatedHtml);
            updatedHtml = InsertTopLogo(updatedHtml);
            updatedHtml = ForceBarcodeImageToFullWidth(updatedHtml);
            return updatedHtml;
        }

        /// <summary>
        /// Returns the page unchanged when the custom title is already present. Otherwise it
        /// replaces any existing title, else inserts the title before the head's closing tag, else
        /// prepends it.
        /// </summary>
        private static string ReplaceDocumentTitle(string html)
        {
            if (html.IndexOf(LocalPrintDocumentTitle, StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            // Singleline lets the pattern span line breaks inside a title, and the lazy match
            // stops at the first closing tag. Every title element is replaced.
            if (Regex.IsMatch(html, @"<title>.*?</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                return Regex.Replace(
                    html,
                    @"<title>.*?</title>",
                    LocalPrintTitleTag,
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }

            if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The comparison-aware Replace inserts before every occurrence of the closing head
                // tag.
                return html.Replace(
                    "</head>",
                    Environment.NewLine + LocalPrintTitleTag + Environment.NewLine + "</head>",
                    StringComparison.OrdinalIgnoreCase);
            }

            return LocalPrintTitleTag + Environment.NewLine + html;
        }

        /// <summary>
        /// The style tag's id is the marker for an earlier injection. Without a head closing tag,
        /// the block is prepended to the page.
        /// </summary>
        private static string InjectCustomStyles(string html)
        {
            if (html.IndexOf("syncnfe-boleto-print-custom", StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            if (html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return html.Replace(
                    "</head>",
                    Environment.NewLine + LocalPrintStyleTag + Environment.NewLine + "</head>",
                    StringComparison.OrdinalIgnoreCase);
            }

            return LocalPrintStyleTag + Environment.NewLine + html;
        }

        /// <summary>
        /// Adds the body class and opens the page div right after the first body tag only, keeping
        /// its other attributes. Only a double-quoted class attribute is extended; otherwise a
        /// class attribute is appended. A page without a body tag is returned unchanged.
        /// </summary>
        private static string WrapBodyWithA4Container(string html)
        {
            if (html.IndexOf("<div class=\"syncnfe-boleto-page\">", StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            var bodyRegex = new Regex("<body(?<attrs>[^>]*)>", RegexOptions.IgnoreCase);
            if (!bodyRegex.IsMatch(html))
                return html;

            var updatedHtml = bodyRegex.Replace(
                html,
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    if (attrs.IndexOf("syncnfe-boleto-body", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        if (Regex.IsMatch(attrs, "\\bclass\\s*=\\s*\"[^\"]*\"", RegexOptions.IgnoreCase))
                        {
                            attrs = Regex.Replace(
                                attrs,
                                "\\bclass\\s*=\\s*\"(?<classes>[^\"]*)\"",
                                classMatch => "class=\"" + classMatch.Groups["classes"].Value + " syncnfe-boleto-body\"",
                                RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            attrs += " class=\"syncnfe-boleto-body\"";
                        }
                    }

                    return "<body" + attrs + "><div class=\"syncnfe-boleto-page\">";
                },
                1);

            // The closing div is placed before every closing body tag.
            if (updatedHtml.IndexOf("</body>", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                updatedHtml = updatedHtml.Replace(
                    "</body>",
                    "</div></body>",
                    StringComparison.OrdinalIgnoreCase);
            }

            return updatedHtml;
        }

        /// <summary>
        /// Places the header right after the first page div, so it sits at the top of the wrapped
        /// content. It does nothing if the header is already present or the page div is missing.
        /// </summary>
        private static string InsertTopLogo(string html)
        {
            if (html.IndexOf("<div class=\"syncnfe-boleto-header\">", StringComparison.OrdinalIgnoreCase) >= 0)
                return html;

            string pageMarker = "<div class=\"syncnfe-boleto-page\">";
            int pageMarkerIndex = html.IndexOf(pageMarker, StringComparison.OrdinalIgnoreCase);
            if (pageMarkerIndex < 0)
                return html;

            return html.Insert(pageMarkerIndex + pageMarker.Length, Environment.NewLine + LocalPrintLogoMarkup + Environment.NewLine);
        }

        /// <summary>
        /// Matches an img that follows a td whose class contains the word EcdBar, with only other
        /// markup-free text between them. Group 1 keeps the td and the "&lt;img" opening, and the
        /// end group keeps any self-closing slash.
        /// </summary>
        private static string ForceBarcodeImageToFullWidth(string html)
        {
            return Regex.Replace(
                html,
                @"(<td[^>]*class=""[^""]*\bEcdBar\b[^""]*""[^>]*>\s*<img\b)(?<attrs>[^>]*)(?<end>/?>)",
                match =>
                {
                    string attrs = match.Groups["attrs"].Value;
                    // The data attribute added below marks an image already handled, so rerunning
                    // leaves it untouched.
                    if (attrs.IndexOf("data-syncnfe-barcode", StringComparison.OrdinalIgnoreCase) >= 0)
                        return match.Value;

                    // Removes the double-quoted width and height attributes, so they cannot
                    // compete with the inline style.
                    attrs = Regex.Replace(attrs, "\\swidth\\s*=\\s*\"[^\"]*\"", string.Empty, RegexOptions.IgnoreCase);
                    attrs = Regex.Replace(attrs, "\\sheight\\s*=\\s*\"[^\"]*\"", string.Empty, RegexOptions.IgnoreCase);

                    // An existing style attribute is merged rather than replaced, so its other
                    // declarations are kept.
                    if (Regex.IsMatch(attrs, "\\sstyle\\s*=\\s*\"[^\"]*\"", RegexOptions.IgnoreCase))
                    {
                        attrs = Regex.Replace(
                            attrs,
                            "\\sstyle\\s*=\\s*\"(?<style>[^\"]*)\"",
                            styleMatch => " style=\"" + MergeInlineStyle(styleMatch.Groups["style"].Value) + "\"",
                            RegexOptions.IgnoreCase);
                    }
                    else
                    {
                        attrs += " style=\"" + LocalPrintBarcodeInlineStyle + "\"";
                    }

                    attrs += " data-syncnfe-barcode=\"true\"";
                    return match.Groups[1].Value + attrs + match.Groups["end"].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Strips whitespace and trailing semicolons, then appends the full-width declarations,
        /// which come last and therefore win. For example, "border:0;" becomes "border:0;
        /// display:block; ..." followed by the rest of the block. An empty style gets the block
        /// alone.
        /// </summary>
        private static string MergeInlineStyle(string existingStyle)
        {
            var current = (existingStyle ?? string.Empty).Trim().TrimEnd(';');
            if (string.IsNullOrWhiteSpace(current))
                return LocalPrintBarcodeInlineStyle;

            return current + "; " + LocalPrintBarcodeInlineStyle;
        }

        /// <summary>
        /// Shared by EncodeForPurpose and LocalPrintLogoMarkup. Both read it on access, after
        /// static initialization has run, so its position at the end of the class has no effect.
        /// </summary>
        private static readonly HtmlEncoder HtmlTextEncoder = HtmlEncoder.Create(UnicodeRanges.All);
    }
}
