using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SyriVia.Models.Enums;

namespace SyriVia
{
    /// <summary>
    /// Shared settings and helpers of the web system: the system's own identity (vendor company
    /// and system user), database names, addresses, and the text, number and document formatting
    /// used by the DAOs, fixed-width fiscal files and prints.
    /// </summary>
    public static partial class Utils
    {
        private const string Sistema = "Sistema";

        #region configuracoes do sistema
        /// <summary>EmpresaID of the vendor company, which bills the other companies.</summary>
        public static int SyncEmpresaID => Configuracoes.Inteiro(Sistema, nameof(SyncEmpresaID), 1);
        /// <summary>UserID recorded as author of the work the system does by itself.</summary>
        public static int SyncUserIDSistema => Configuracoes.Inteiro(Sistema, nameof(SyncUserIDSistema), 1);
        public static string DATABASE => Configuracoes.Texto(Sistema, nameof(DATABASE), "SyncNFe");
        public static string DATABASEV1 => Configuracoes.Texto(Sistema, nameof(DATABASEV1), "SyncNFeV1");
        public static string DATABASELEGADO => Configuracoes.Texto(Sistema, nameof(DATABASELEGADO), "SyncNFeLegado");
        public static string ConnectionStringV1 => Configuracoes.Texto(Sistema, nameof(ConnectionStringV1));
        /// <summary>Name of the environment the system runs in (Producao, Homologacao, Sandbox).</summary>
        public static string NomeAmbiente => Configuracoes.Texto(Sistema, nameof(NomeAmbiente), "Producao");
        public static bool Homologacao => Configuracoes.Logico(Sistema, nameof(Homologacao), false);
        public static bool Debug => Configuracoes.Logico(Sistema, nameof(Debug), false);
        /// <summary>Base address of the web system, ending in "/".</summary>
        public static string pathSistema => ComBarraFinal(Configuracoes.Texto(Sistema, nameof(pathSistema)));
        /// <summary>Base address of the public site, ending in "/".</summary>
        public static string pathSite => ComBarraFinal(Configuracoes.Texto(Sistema, nameof(pathSite)));
        /// <summary>Base address of the API, ending in "/".</summary>
        public static string pathNovoApi => ComBarraFinal(Configuracoes.Texto(Sistema, nameof(pathNovoApi)));
        public static string NomeSistema => Configuracoes.Texto(Sistema, nameof(NomeSistema), "SyncNFe");
        public static string DescricaoSistema => Configuracoes.Texto(Sistema, nameof(DescricaoSistema));
        /// <summary>Suffix appended to the title of every generated PDF.</summary>
        public static string TituloFiles => Configuracoes.Texto(Sistema, nameof(TituloFiles));
        /// <summary>tpAmb used when sending NFS-e: 1 production, 2 homologation.</summary>
        public static int AmbienteEnvioNFSe => Configuracoes.Inteiro(Sistema, nameof(AmbienteEnvioNFSe), Homologacao ? 2 : 1);
        public static string PublicLoginBridgeSecret => Configuracoes.Texto(Sistema, nameof(PublicLoginBridgeSecret));
        public static int GatewayPagamentoAsaasPadraoID => Configuracoes.Inteiro(Sistema, nameof(GatewayPagamentoAsaasPadraoID), 0);
        public static bool GatewayPagamentoAsaasPadraoSandbox => Configuracoes.Logico(Sistema, nameof(GatewayPagamentoAsaasPadraoSandbox), Homologacao);
        public static string DisparosGatewayUrlWhatsapp => Configuracoes.Texto(Sistema, nameof(DisparosGatewayUrlWhatsapp));
        public static string DisparosGatewayTokenWhatsapp => Configuracoes.Texto(Sistema, nameof(DisparosGatewayTokenWhatsapp));
        public static string DisparosCallbackSecretWhatsapp => Configuracoes.Texto(Sistema, nameof(DisparosCallbackSecretWhatsapp));
        public static string ReativacaoV1BancoOrigem => Configuracoes.Texto(Sistema, nameof(ReativacaoV1BancoOrigem), DATABASEV1);
        public static string ReativacaoV1BancoProducao => Configuracoes.Texto(Sistema, nameof(ReativacaoV1BancoProducao), DATABASE);
        public static string ReativacaoV1DiretorioConsole => Configuracoes.Texto(Sistema, nameof(ReativacaoV1DiretorioConsole));
        public static string ReativacaoV1RaizOrigem => Configuracoes.Texto(Sistema, nameof(ReativacaoV1RaizOrigem));
        public static string ReativacaoV1RaizProducao => Configuracoes.Texto(Sistema, nameof(ReativacaoV1RaizProducao));
        public static string ReativacaoV1Console55Origem => Configuracoes.Texto(Sistema, nameof(ReativacaoV1Console55Origem));
        public static string ReativacaoV1Console55Producao => Configuracoes.Texto(Sistema, nameof(ReativacaoV1Console55Producao));
        public static string ReativacaoV1Console62Origem => Configuracoes.Texto(Sistema, nameof(ReativacaoV1Console62Origem));
        public static string ReativacaoV1Console62Producao => Configuracoes.Texto(Sistema, nameof(ReativacaoV1Console62Producao));
        private static string ChaveCriptografia => Configuracoes.Texto(Sistema, nameof(ChaveCriptografia));
        private static string RecaptchaSecret => Configuracoes.Texto(Sistema, nameof(RecaptchaSecret));
        private static string RecaptchaUrl => Configuracoes.Texto(Sistema, nameof(RecaptchaUrl));
        private static string LogsPath => Configuracoes.Texto(Sistema, nameof(LogsPath));
        private static string UrlInfoIP => Configuracoes.Texto(Sistema, nameof(UrlInfoIP));
        #endregion

        #region enums
        /// <summary>Environment of a municipal NFS-e (ABRASF) send, as stored in TipoAmbiente.</summary>
        public enum eAmbiente
        {
            Producao = 1,
            Homologacao = 2
        }

        /// <summary>RPS type as stored in TipoRPS; the value is the ABRASF Tipo code.</summary>
        public enum eTipoCodRPS
        {
            RPS = 1,
            RPSM = 2,
            RPSC = 3
        }

        /// <summary>RPS situation as stored in SituacaoRPS (N normal, C cancelled); the value is the ABRASF Status code.</summary>
        public enum eSituacaoRPS
        {
            N = 1,
            C = 2
        }
        #endregion

        #region SQL
        /// <summary>
        /// Puts ahead of an INSERT the re-alignment of the table's identity: when the current
        /// identity value is behind the largest key already stored (rows copied in with
        /// IDENTITY_INSERT, a restored backup), DBCC CHECKIDENT moves it up to that key so the
        /// insert does not collide. An empty table is left alone.
        /// </summary>
        public static string Get_InsertSQL_DBCCCHECKIDENT(string tabela, string colunaIdentidade, string sqlInsert)
        {
            string tabelaSql = "[" + tabela.Replace("]", "]]") + "]";
            string tabelaTexto = tabelaSql.Replace("'", "''");
            string coluna = "[" + colunaIdentidade.Replace("]", "]]") + "]";
            return $@"IF (SELECT MAX({coluna}) FROM {tabelaSql}) > ISNULL(IDENT_CURRENT('{tabelaTexto}'), 0)
    DBCC CHECKIDENT ('{tabelaTexto}', RESEED) WITH NO_INFOMSGS;
{sqlInsert}";
        }
        #endregion

        #region numeros e textos
        /// <summary>Only the digits of the text, e.g. "12.345-6" gives "123456"; null gives "".</summary>
        public static string FiltraNumeros(string texto)
        {
            return string.IsNullOrEmpty(texto) ? string.Empty : new string(texto.Where(c => c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// The digits of the text read as a number; text with no digits gives 0, e.g. an IE
        /// "ISENTO" or "000" gives 0.
        /// </summary>
        public static long FiltraNumeros(string texto, long formatoNumerico)
        {
            string digitos = FiltraNumeros(texto).TrimStart('0');
            return digitos.Length == 0 ? 0L : long.TryParse(digitos, NumberStyles.None, CultureInfo.InvariantCulture, out long numero) ? numero : 0L;
        }

        /// <summary>
        /// Fixed-width numeric field: the digits of the value, zero-padded on the left to the
        /// width and cut to it, e.g. ("12.3", 5) gives "00123".
        /// </summary>
        public static string GetNumeros(object valor, int tamanho)
        {
            string digitos = FiltraNumeros(Convert.ToString(valor, CultureInfo.InvariantCulture));
            return Cortar(digitos.PadLeft(tamanho, '0'), tamanho);
        }

        /// <summary>Fixed-width field of digits aligned left and filled with spaces, e.g. ("19 3333-4444", 12) gives "1933334444  ".</summary>
        public static string GetNumerosRight(object valor, int tamanho)
        {
            string digitos = FiltraNumeros(Convert.ToString(valor, CultureInfo.InvariantCulture));
            return Cortar(digitos.PadRight(tamanho, ' '), tamanho);
        }

        /// <summary>Fixed-width alphanumeric field: the text filled with spaces on the right and cut to the width.</summary>
        public static string GetString(string texto, int tamanho)
        {
            return Cortar((texto ?? string.Empty).PadRight(tamanho, ' '), tamanho);
        }

        /// <summary>The trimmed text cut to at most the given length, without padding.</summary>
        public static string GetStringSemEspacos(string texto, int tamanho)
        {
            return Cortar((texto ?? string.Empty).Trim(), tamanho).TrimEnd();
        }

        /// <summary>
        /// Fixed-width amount with implied decimals: (12.34, 2, 11) gives "00000001234". The sign
        /// is not written.
        /// </summary>
        public static string GetDecimal(decimal? valor, int casasDecimais, int tamanho)
        {
            decimal inteiro = Math.Round(Math.Abs(valor ?? 0m) * (decimal)Math.Pow(10, casasDecimais), 0, MidpointRounding.AwayFromZero);
            return Cortar(inteiro.ToString("0", CultureInfo.InvariantCulture).PadLeft(tamanho, '0'), tamanho);
        }

        /// <summary>Date field as AAAAMMDD; no date gives "00000000".</summary>
        public static string GetData(DateTime? data)
        {
            return data.HasValue ? data.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "00000000";
        }

        /// <summary>Uppercase hex MD5 of the text's UTF-8 bytes.</summary>
        public static string GetMD5(string texto)
        {
            return GetMD5(texto, Encoding.UTF8);
        }

        /// <summary>Uppercase hex MD5 of the text's bytes in the given encoding.</summary>
        public static string GetMD5(string texto, Encoding encoding)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToHexString(md5.ComputeHash(encoding.GetBytes(texto ?? string.Empty)));
            }
        }

        /// <summary>True when the text has at least one letter, e.g. a series "A1".</summary>
        public static bool contemLetras(string texto)
        {
            return !string.IsNullOrEmpty(texto) && texto.Any(char.IsLetter);
        }

        /// <summary>
        /// The number at the start of the text, before the first letter or other character, e.g.
        /// "123A" gives "123"; text that does not start with a digit ("S/N") gives "0".
        /// </summary>
        public static string GetSubStringLetrasCarac(string texto)
        {
            string numero = new string((texto ?? string.Empty).Trim().TakeWhile(c => c >= '0' && c <= '9').ToArray());
            return numero.Length == 0 ? "0" : numero;
        }

        /// <summary>Trims both ends and reduces runs of spaces inside to one; null gives "".</summary>
        public static string TiraEspacosInicialFinal(string texto)
        {
            return Regex.Replace((texto ?? string.Empty).Trim(), " {2,}", " ");
        }

        /// <summary>Turns tabs into spaces and reduces double spaces to one.</summary>
        public static string RemoveTwoTab(string texto)
        {
            return Regex.Replace((texto ?? string.Empty).Replace('\t', ' '), " {2,}", " ");
        }

        /// <summary>
        /// Normal form of a free text for storing and comparing: null becomes "", line breaks
        /// become "\r\n" and the ends are trimmed.
        /// </summary>
        public static string Normalize(string texto)
        {
            return Regex.Replace(texto ?? string.Empty, "\r\n|\r|\n", "\r\n").Trim();
        }

        /// <summary>The text without accents or whitespace, e.g. "São João" gives "SaoJoao".</summary>
        public static string GetStringNoAccents2SemEspaco(string texto)
        {
            return Regex.Replace(RemoverAcentos(texto), @"\s+", string.Empty);
        }

        private static string RemoverAcentos(string texto)
        {
            var sb = new StringBuilder();
            foreach (char c in (texto ?? string.Empty).Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Breaks each line at spaces so no line is longer than the width; a word longer than
        /// the width is cut. Lines are joined with "\r\n".
        /// </summary>
        public static string WordWrap(string texto, int largura)
        {
            if (string.IsNullOrEmpty(texto) || largura < 1) return texto ?? string.Empty;
            var linhas = new System.Collections.Generic.List<string>();
            foreach (string linha in texto.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                var atual = new StringBuilder();
                foreach (string palavra in linha.Split(' '))
                {
                    string resto = palavra;
                    while (resto.Length > largura)
                    {
                        if (atual.Length > 0) { linhas.Add(atual.ToString()); atual.Clear(); }
                        linhas.Add(resto.Substring(0, largura));
                        resto = resto.Substring(largura);
                    }
                    if (atual.Length > 0 && atual.Length + 1 + resto.Length > largura) { linhas.Add(atual.ToString()); atual.Clear(); }
                    if (atual.Length > 0) atual.Append(' ');
                    atual.Append(resto);
                }
                linhas.Add(atual.ToString());
            }
            return string.Join("\r\n", linhas);
        }

        /// <summary>Month name in Portuguese for "01".."12" (or 1..12), e.g. "03" gives "Março"; anything else gives "".</summary>
        public static string getMesPorExtenso(string mes)
        {
            return int.TryParse(mes, out int numero) && numero >= 1 && numero <= 12
                ? CultureInfo.GetCultureInfo("pt-BR").TextInfo.ToTitleCase(CultureInfo.GetCultureInfo("pt-BR").DateTimeFormat.GetMonthName(numero))
                : string.Empty;
        }

        /// <summary>
        /// Contract number as sent in the fiscal documents: control characters removed, runs of
        /// spaces reduced to one, trimmed and cut to the maximum length.
        /// </summary>
        public static string NormalizaNumeroContrato(string valor, int tamanhoMaximo)
        {
            string texto = Regex.Replace(new string((valor ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()), @"\s+", " ").Trim();
            return Cortar(texto, tamanhoMaximo).Trim();
        }
        #endregion

        #region documentos
        /// <summary>
        /// A CPF/CNPJ reduced to its letters and digits in upper case, so the numeric and the
        /// alphanumeric CNPJ compare alike: "12.ABC.345/01DE-35" gives "12ABC34501DE35".
        /// </summary>
        public static string NormalizarDocumentoAlfanumerico(string documento)
        {
            return string.IsNullOrEmpty(documento)
                ? string.Empty
                : new string(documento.ToUpperInvariant().Where(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')).ToArray());
        }

        /// <summary>
        /// Check digits of a CNPJ, numeric or alphanumeric: each of the first twelve characters
        /// counts as its code minus 48 ("0".."9" are 0..9, "A" is 17), weighted 2..9 from the
        /// right, modulo 11.
        /// </summary>
        public static bool IsCnpjAlfanumericoValido(string cnpj)
        {
            string valor = NormalizarDocumentoAlfanumerico(cnpj);
            if (valor.Length != 14 || !char.IsDigit(valor[12]) || !char.IsDigit(valor[13])) return false;
            if (valor.Distinct().Count() == 1) return false;
            return DigitoCnpj(valor.Substring(0, 12)) == valor[12] - '0'
                && DigitoCnpj(valor.Substring(0, 13)) == valor[13] - '0';
        }

        private static int DigitoCnpj(string baseCnpj)
        {
            int soma = 0, peso = 2;
            for (int i = baseCnpj.Length - 1; i >= 0; i--)
            {
                soma += (baseCnpj[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>CNPJ mask 00.000.000/0000-00 over the 14 letters and digits; other lengths are returned as given.</summary>
        public static string FormatarCnpjAlfanumerico(string documento)
        {
            string valor = NormalizarDocumentoAlfanumerico(documento);
            return valor.Length == 14
                ? $"{valor.Substring(0, 2)}.{valor.Substring(2, 3)}.{valor.Substring(5, 3)}/{valor.Substring(8, 4)}-{valor.Substring(12, 2)}"
                : documento ?? string.Empty;
        }

        /// <summary>CPF mask for 11 digits, CNPJ mask for 14 letters and digits; anything else is returned as given.</summary>
        public static string FormatarDocumentoCpfCnpjAlfanumerico(string documento)
        {
            string valor = NormalizarDocumentoAlfanumerico(documento);
            if (valor.Length == 11 && valor.All(char.IsDigit))
                return $"{valor.Substring(0, 3)}.{valor.Substring(3, 3)}.{valor.Substring(6, 3)}-{valor.Substring(9, 2)}";
            return FormatarCnpjAlfanumerico(documento);
        }

        /// <summary>CPF or CNPJ mask chosen by the document's length (11 or 14); see FormatarDocumentoCpfCnpjAlfanumerico.</summary>
        public static string MascaraDocumento(string documento)
        {
            return FormatarDocumentoCpfCnpjAlfanumerico(documento);
        }

        /// <summary>CNPJ mask 00.000.000/0000-00; see FormatarCnpjAlfanumerico.</summary>
        public static string MascaraCnpj(string cnpj)
        {
            return FormatarCnpjAlfanumerico(cnpj);
        }

        /// <summary>
        /// Phone mask by number of digits: 8 "0000-0000", 9 "00000-0000", 10 "(00) 0000-0000",
        /// 11 "(00) 00000-0000"; other lengths are returned as given.
        /// </summary>
        public static string MascaraTelefone(string telefone)
        {
            string d = FiltraNumeros(telefone);
            switch (d.Length)
            {
                case 8: return $"{d.Substring(0, 4)}-{d.Substring(4)}";
                case 9: return $"{d.Substring(0, 5)}-{d.Substring(5)}";
                case 10:
                case 11: return MascaraTelefone2(d);
                default: return telefone ?? string.Empty;
            }
        }

        /// <summary>Phone with area code: 10 digits "(00) 0000-0000", 11 digits "(00) 00000-0000"; other input is returned as given.</summary>
        public static string MascaraTelefone2(string telefone)
        {
            string d = FiltraNumeros(telefone);
            if (d.Length != 10 && d.Length != 11) return telefone ?? string.Empty;
            return $"({d.Substring(0, 2)}) {d.Substring(2, d.Length - 6)}-{d.Substring(d.Length - 4)}";
        }

        private static readonly HttpClient _httpInfoIP = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Text of the IPs recorded at a sign-up (comma-separated), one block per address: the
        /// address and, when UrlInfoIP is set, what that service tells of it (ViewObject.IP:
        /// host, city, region, country, location, organisation). A failed look-up leaves just the
        /// address; no IP gives "Não informado".
        /// </summary>
        public static string TotalInfoIP(string ip)
        {
            var enderecos = (ip ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            if (enderecos.Length == 0) return "Não informado";
            return string.Join("\n\n", enderecos.Select(endereco =>
            {
                var texto = new StringBuilder("IP: " + endereco);
                var info = ConsultarInfoIP(endereco);
                if (info != null)
                {
                    if (!string.IsNullOrWhiteSpace(info.hostname)) texto.Append("\nHost: " + info.hostname);
                    string local = string.Join(" - ", new[] { info.city, info.region, info.country }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (local.Length > 0) texto.Append("\nLocal: " + local);
                    if (!string.IsNullOrWhiteSpace(info.loc)) texto.Append("\nCoordenadas: " + info.loc);
                    if (!string.IsNullOrWhiteSpace(info.org)) texto.Append("\nOrganização: " + info.org);
                }
                return texto.ToString();
            }));
        }

        private static ViewObject.IP ConsultarInfoIP(string endereco)
        {
            if (string.IsNullOrWhiteSpace(UrlInfoIP) || !System.Net.IPAddress.TryParse(endereco, out _)) return null;
            try
            {
                string json = _httpInfoIP.GetStringAsync(CombineUrl(UrlInfoIP, Uri.EscapeDataString(endereco) + "/json")).GetAwaiter().GetResult();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ViewObject.IP>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Description of the fiscal model a trial sign-up asked for, by its trial code: 2 is the
        /// NF-e (model 55), any other code the NFCom (model 62), as the trial plans are chosen.
        /// With comModelo the model number follows, e.g. "NF-e (Modelo 55)".
        /// </summary>
        public static string GetDescricaoModeloTeste(int? modelo, bool comModelo)
        {
            bool nfe = modelo == 2;
            string descricao = nfe ? "NF-e" : "NFCom";
            return comModelo ? descricao + " (Modelo " + (nfe ? "55" : "62") + ")" : descricao;
        }
        #endregion

        #region enderecos
        /// <summary>Joins a base address and a relative path with exactly one "/" between them.</summary>
        public static string CombineUrl(string baseUrl, string relativePath)
        {
            string inicio = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
            string fim = (relativePath ?? string.Empty).Trim().TrimStart('/');
            if (inicio.Length == 0) return fim;
            return fim.Length == 0 ? inicio + "/" : inicio + "/" + fim;
        }

        public static string GetPublicSiteBaseUrl()
        {
            return pathSite;
        }

        public static string GetPublicSiteUrl(string caminho)
        {
            return CombineUrl(GetPublicSiteBaseUrl(), caminho);
        }

        /// <summary>The path on the public site's host served on another port, e.g. ("chat.php", 8443) gives "http://host:8443/chat.php".</summary>
        public static string GetPublicSiteUrl(string caminho, int porta)
        {
            var site = new UriBuilder(GetPublicSiteBaseUrl()) { Port = porta };
            return CombineUrl(site.Uri.GetLeftPart(UriPartial.Authority), caminho);
        }

        public static string GetPublicSiteLoginUrl()
        {
            return GetPublicSiteUrl("login.html");
        }

        /// <summary>Address the payment gateway calls back for a payment of the given kind.</summary>
        public static string GetPaymentNotificationUrl(GatewayTipo gateway, PagamentoTipo tipo)
        {
            return CombineUrl(pathSistema, "Payments/Notification/" + gateway + "/" + tipo);
        }

        private static string ComBarraFinal(string url)
        {
            url = (url ?? string.Empty).Trim();
            return url.Length == 0 || url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }
        #endregion

        #region recursos
        /// <summary>PNG of the QR code of the text, as base64.</summary>
        public static string QrcodeToStringBase64(string texto)
        {
            using (var gerador = new QRCoder.QRCodeGenerator())
            using (var dados = gerador.CreateQrCode(texto ?? string.Empty, QRCoder.QRCodeGenerator.ECCLevel.M))
            {
                return Convert.ToBase64String(new QRCoder.PngByteQRCode(dados).GetGraphic(5));
            }
        }

        /// <summary>Encrypts a text with the system's key (see ChaveCriptografia in the settings); base64 result.</summary>
        public static string Encriptar(string texto)
        {
            return new global::Criptografia.Criptografia { Key = ChaveCriptografia }.Encrypt(texto);
        }

        private static readonly HttpClient _httpRecaptcha = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Checks a reCAPTCHA token with the verification service (RecaptchaUrl, RecaptchaSecret).
        /// Without a secret, an address or a token the check fails: a blank setting never lets a
        /// request through. Item2 tells why it failed.
        /// </summary>
        public static async Task<(bool, string)> ValidarRecaptchaAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return (false, "Token do reCAPTCHA não informado.");
            if (string.IsNullOrWhiteSpace(RecaptchaSecret) || string.IsNullOrWhiteSpace(RecaptchaUrl))
                return (false, "reCAPTCHA não configurado.");
            try
            {
                using (var conteudo = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("secret", RecaptchaSecret),
                    new System.Collections.Generic.KeyValuePair<string, string>("response", token)
                }))
                using (var resposta = await _httpRecaptcha.PostAsync(RecaptchaUrl, conteudo).ConfigureAwait(false))
                {
                    string corpo = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resposta.IsSuccessStatusCode) return (false, "Falha na validação do reCAPTCHA: HTTP " + (int)resposta.StatusCode + ".");
                    using (var json = System.Text.Json.JsonDocument.Parse(corpo))
                    {
                        bool ok = json.RootElement.TryGetProperty("success", out var success) && success.ValueKind == System.Text.Json.JsonValueKind.True;
                        return ok ? (true, string.Empty) : (false, "reCAPTCHA inválido.");
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, "Falha na validação do reCAPTCHA: " + ex.Message);
            }
        }

        private static readonly object _logLock = new object();

        /// <summary>Appends a line to the day's log (LogsPath, or Logs beside the program), named yyyyMMdd.txt.</summary>
        public static void Write(string texto)
        {
            string pasta = string.IsNullOrWhiteSpace(LogsPath) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") : LogsPath;
            lock (_logLock)
            {
                Directory.CreateDirectory(pasta);
                File.AppendAllText(Path.Combine(pasta, DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".txt"),
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " - " + texto + Environment.NewLine);
            }
        }
        #endregion

        #region banco
        private static readonly Lazy<string> _municipiosJson = new Lazy<string>(CarregarMunicipiosJson, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// All rows of Municipios as a JSON array (MunicipioID, Codigo, Nome, NomeX, UFCodigo,
        /// UFNome, UFSigla, CodSIAFI), read once from the database.
        /// </summary>
        public static string MunicipiosJson => _municipiosJson.Value;

        private static string CarregarMunicipiosJson()
        {
            var cn = new Connection();
            cn.ComandoSQL.CommandText = "SELECT MunicipioID, Codigo, Nome, NomeX, UFCodigo, UFNome, UFSigla, CodSIAFI FROM Municipios WITH (NOLOCK) ORDER BY UFSigla, Nome";
            var erro = new ErrorComando();
            DataTable dt = cn.ExecutaSelect(ref erro);
            if (dt == null) throw new InvalidOperationException("Não foi possível carregar os municípios: " + erro.Mensagem);
            // The codes go out as text whatever the column type, as the Municipios model holds them.
            return Newtonsoft.Json.JsonConvert.SerializeObject(dt.AsEnumerable().Select(r => new
            {
                MunicipioID = Convert.ToInt32(r["MunicipioID"], CultureInfo.InvariantCulture),
                Codigo = Convert.ToString(r["Codigo"], CultureInfo.InvariantCulture),
                Nome = Convert.ToString(r["Nome"], CultureInfo.InvariantCulture),
                NomeX = Convert.ToString(r["NomeX"], CultureInfo.InvariantCulture),
                UFCodigo = Convert.ToString(r["UFCodigo"], CultureInfo.InvariantCulture),
                UFNome = Convert.ToString(r["UFNome"], CultureInfo.InvariantCulture),
                UFSigla = Convert.ToString(r["UFSigla"], CultureInfo.InvariantCulture),
                CodSIAFI = Convert.ToString(r["CodSIAFI"], CultureInfo.InvariantCulture)
            }));
        }

        /// <summary>Last RPS number the company used in NFSeCampinas_RPSRemessa; 0 when it has none.</summary>
        public static long getUltimoNumeroRPS(int empresaID)
        {
            var cn = new Connection();
            cn.ComandoSQL.CommandText = "SELECT ISNULL(MAX(CAST(NumeroRPS AS bigint)), 0) FROM NFSeCampinas_RPSRemessa WHERE EmpresaID = @EmpresaID";
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));
            double ultimo = cn.ExecutaScalar();
            if (ultimo < 0) throw new InvalidOperationException("Não foi possível consultar o último número de RPS.");
            return (long)ultimo;
        }

        /// <summary>Description of the CFOP in NaturezaOperecao, matched by its digits; "" when not found.</summary>
        public static string getNatureza(string cfop)
        {
            string codigo = FiltraNumeros(cfop);
            if (codigo.Length == 0) return string.Empty;
            var cn = new Connection();
            cn.ComandoSQL.CommandText = "SELECT TOP 1 Descricao FROM NaturezaOperecao WITH (NOLOCK) WHERE REPLACE(Codigo, '.', '') = @Codigo";
            cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo", codigo));
            var erro = new ErrorComando();
            DataTable dt = cn.ExecutaSelect(ref erro);
            return dt != null && dt.Rows.Count > 0 ? Convert.ToString(dt.Rows[0][0]) : string.Empty;
        }
        #endregion

        private static string Cortar(string texto, int tamanho)
        {
            return tamanho >= 0 && texto.Length > tamanho ? texto.Substring(0, tamanho) : texto;
        }
    }
}
