/*
 * Builds a printable HTML or PDF service-invoice document from a stored RPS submission, its
 * optional authority response, its service line items and the issuing company. The constructor
 * flattens all inputs once into a private NFSeDto, and the header, body and footer builders read
 * that snapshot and fill placeholders in HTML templates embedded as assembly resources. A caller
 * either assembles a body from GetBody, optionally calls SetPaginacao, then calls GetStruct to
 * wrap it with the frame and footer, or calls GetAbrasf to get a complete document from another
 * renderer. Both paths store the result in _htmlFull, which GetHTML returns and GetPDF converts.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using SyncNFe_PDF;

namespace SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios;

public class DefaultPrints
{
    /// <summary>
    /// Ready-made img tag, or empty when no logo path was given, so templates can drop it into
    /// [LOGO_BRASAO] unchanged.
    /// </summary>
    private readonly string _logoPrints;
    private readonly bool _landscape;
    private readonly string _titulo;
    private readonly string _pathTempWeb;
    /// <summary>
    /// Shown in the footer together with _pagina and _totalPaginas; it stays 0 unless SetPaginacao
    /// is called before GetStruct.
    /// </summary>
    private int _totalRegistros;

    private readonly Empresas _empresa;
    private readonly NFSeCampinas_RPSRemessa _item;
    private readonly List<NFSeCampinas_RPSRemessa_Itens> _itens;
    private readonly NFSeCampinas_RPSRetorno _retorno;

    /// <summary>
    /// Final document, written only by GetStruct or GetAbrasf; it stays empty until one of them
    /// runs, so GetHTML and GetPDF get an empty document if called first.
    /// </summary>
    private string _htmlFull = "";
    /// <summary>
    /// Snapshot built once in the constructor; later changes to the source entities are not seen by
    /// the builders.
    /// </summary>
    private readonly NFSeDto _nfse;
    private int _pagina = 1;
    private int _totalPaginas = 1;

    public DefaultPrints(
        NFSeCampinas_RPSRemessa item,
        List<NFSeCampinas_RPSRemessa_Itens> servicosItens,
        NFSeCampinas_RPSRetorno rpsRetono,
        Empresas empresa,
        bool landscape,
        string logoPrints,
        string titulo,
        string pathTempWeb)
    {
        _item = item;
        // A null list becomes empty so the sum loop in MapToDto runs and yields a service value of
        // 0.
        _itens = servicosItens ?? new List<NFSeCampinas_RPSRemessa_Itens>();
        _retorno = rpsRetono;
        _empresa = empresa;
        _landscape = landscape;
        _titulo = titulo;
        _pathTempWeb = pathTempWeb;
        // The path is HTML-encoded because it is placed inside a single-quoted src attribute.
        _logoPrints = string.IsNullOrWhiteSpace(logoPrints)
            ? ""
            : $"<img id='img1' src='{WebUtility.HtmlEncode(logoPrints)}' width='70' height='70' style='border-width:0' />";

        // Mapping reads members of item and empresa directly, so both must be non-null; the
        // response may be null.
        _nfse = MapToDto(_item, _itens, _retorno, _empresa);
    }

    private string GetHeader()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The null-forgiving operator means a missing resource name surfaces as an exception from
        // StreamReader rather than an empty header.
        using var headerStream = assembly.GetManifestResourceStream("SyriVia.Html.Invoices.NFSeMunicipios.DefaultPrints.Header.html");
        using var reader = new StreamReader(headerStream!, Encoding.UTF8);
        var header = reader.ReadToEnd();

        // Keeps at most eight characters, so "A1B2C3D4E5" prints as "A1B2C3D4". An empty code
        // prints eight zeros.
        var codigoVerif = string.IsNullOrEmpty(_nfse.CodigoVerificacao)
            ? "00000000"
            : (_nfse.CodigoVerificacao.Length > 8 ? _nfse.CodigoVerificacao[..8] : _nfse.CodigoVerificacao);

        return header
            .Replace("[LOGO_BRASAO]", _logoPrints)
            .Replace("[NFSE_NUMERO]", string.IsNullOrEmpty(_nfse.NumeroNFSe) ? "00000000" : _nfse.NumeroNFSe.PadLeft(8, '0'))
            .Replace("[DATAHORAEMISSAO]", _nfse.DataHoraEmissao == default ? "" : _nfse.DataHoraEmissao.ToString("dd/MM/yyyy HH:mm:ss"))
            .Replace("[CODIGOVERIFICACAO]", codigoVerif);
    }

    public string GetBody()
    {
        var assembly = Assembly.GetExecutingAssembly();

        var imagemFundo = "";
        // Canceled takes priority: the second assignment overrides the first. A note that was sent
        // and not canceled gets no background.
        if (!_nfse.Enviada && !_nfse.Cancelada) imagemFundo = Path.Combine(_pathTempWeb ?? "", "NFeNaoEnviada.png");
        if (_nfse.Cancelada) imagemFundo = Path.Combine(_pathTempWeb ?? "", "NFeCancelada.png");

        using var bodyStream = assembly.GetManifestResourceStream("SyriVia.Html.Invoices.NFSeMunicipios.DefaultPrints.Body.html");
        using var reader = new StreamReader(bodyStream!, Encoding.UTF8);
        var body = reader.ReadToEnd();

        // The QR image is emitted only when BuildQrUrl produced a link, embedding the generated
        // image as a base64 JPEG data URI.
        var qr = string.IsNullOrEmpty(_nfse.QRCodeUrlAutenticacao)
            ? ""
            : "<img src='data:image/jpeg;base64," + Utils.QrcodeToStringBase64(_nfse.QRCodeUrlAutenticacao) + "' width='90' height='90' style='margin:4px 8px 0 4px'/>";

        return body
            .Replace("[IMAGEMFUNDO]", imagemFundo)
            .Replace("[HIDDEN]", imagemFundo != "" ? "" : "hidden")
            .Replace("[HEADER]", GetHeader())
            .Replace("[QRCODE]", qr)
            // PRESTADOR
            .Replace("[PRESTADOR_RAZAO]", WebUtility.HtmlEncode(_nfse.PrestadorRazao))
            .Replace("[PRESTADOR_END]", WebUtility.HtmlEncode(_nfse.PrestadorEndereco))
            .Replace("[PRESTADOR_CNPJ]", WebUtility.HtmlEncode(_nfse.PrestadorCnpj))
            .Replace("[PRESTADOR_IM]", WebUtility.HtmlEncode(_nfse.PrestadorIM))
            .Replace("[PRESTADOR_TEL]", WebUtility.HtmlEncode(_nfse.PrestadorTelefone ?? ""))
            .Replace("[PRESTADOR_EMAIL]", WebUtility.HtmlEncode(_nfse.PrestadorEmail ?? ""))
            // TOMADOR
            .Replace("[HEADER_DADOS_TOMADOR]", _nfse.TomadorNaoIdentificado ? "TOMADOR DO SERVIÇO NÃO IDENTIFICADO" : "TOMADOR DE SERVIÇO")
            .Replace("[RAZAOSOCIALTOMADOR]", _nfse.TomadorNaoIdentificado ? "-" : WebUtility.HtmlEncode(_nfse.TomadorRazao))
            .Replace("[CPFCNPJTOMADOR]", _nfse.TomadorNaoIdentificado ? "-" : WebUtility.HtmlEncode(_nfse.TomadorCnpjCpf))
            .Replace("[INSCRICAOMUNICIPALTOMADOR]", _nfse.TomadorNaoIdentificado ? "-" : WebUtility.HtmlEncode(_nfse.TomadorIM ?? "-"))
            .Replace("[ENDERECOTOMADOR]", _nfse.TomadorNaoIdentificado ? "--" : WebUtility.HtmlEncode(_nfse.TomadorEndereco))
            .Replace("[MUNICIPIOTOMADOR]", _nfse.TomadorNaoIdentificado ? "-/--" : WebUtility.HtmlEncode(_nfse.TomadorMunicipio))
            .Replace("[UFTOMADOR]", WebUtility.HtmlEncode(_nfse.TomadorUF ?? ""))
            .Replace("[EMAILTOMADOR]", _nfse.TomadorNaoIdentificado ? "-" : WebUtility.HtmlEncode(_nfse.TomadorEmail))
            .Replace("[TELEFONETOMADOR]", _nfse.TomadorNaoIdentificado ? "-" : WebUtility.HtmlEncode(_nfse.TomadorTelefone))
            // DISCRIMINAÇÃO
            .Replace("[DESCRICAOSERVICO]", WebUtility.HtmlEncode(_nfse.DescricaoServicoCabecalho ?? ""));
    }

    /// <summary>
    /// Alternative to GetBody plus GetStruct: it chooses a renderer from the authorized XML and
    /// overwrites _htmlFull with its complete output. With no response the XML argument is null.
    /// </summary>
    public void GetAbrasf()
    {
        _htmlFull = NationalMonthlyPrint.IsNational(_retorno?.XmlAutorizado)
            ? NationalMonthlyPrint.Render(_item, _retorno)
            : CampinasAbrasfPrint.Render(_item, _itens, _retorno, _empresa, _logoPrints);
    }

    private static string FormatarInscricaoMunicipal(string inscricao)
    {
        if (string.IsNullOrWhiteSpace(inscricao)) return "-";
        if (inscricao.Length <= 1) return inscricao;
        return inscricao.Insert(inscricao.Length - 1, "-");
    }

    private static string FormatarTelefone(string ddd, string telefone)
    {
        if (string.IsNullOrWhiteSpace(ddd) && string.IsNullOrWhiteSpace(telefone)) return "";
        return $"({ddd}) {telefone}";
    }

    private string MunicipioEmpresa()
    {
        var cidade = _empresa?.NomeMunicipio ?? "";
        return (cidade + "-" + _empresa?.UF).ToUpperInvariant();
    }

    public string GetFooter()
    {
        // Values come from both the mapped snapshot and the raw submission (_item), so rates and
        // withheld amounts must be consistent between them.
        var assemblyFooter = Assembly.GetExecutingAssembly();
        using var footerStream = assemblyFooter.GetManifestResourceStream("SyriVia.Html.Invoices.NFSeMunicipios.DefaultPrints.Footer.html");
        using var footerReader = new StreamReader(footerStream!, Encoding.UTF8);
        var footerHtml = footerReader.ReadToEnd();

        // Monetary values use Brazilian currency formatting, for example 1234.5 becomes "R$
        // 1.234,50".
        var pt = new CultureInfo("pt-BR");

        return footerHtml
            .Replace("[VALORPIS]", _nfse.ValorPIS.ToString("C", pt))
            .Replace("[VALORCOFINS]", _nfse.ValorCOFINS.ToString("C", pt))
            .Replace("[VALORINSS]", _nfse.ValorINSS.ToString("C", pt))
            .Replace("[VALORIR]", _nfse.ValorIR.ToString("C", pt))
            .Replace("[VALORCSLL]", _nfse.ValorCSLL.ToString("C", pt))
            .Replace("[ALIQUOTAPIS]", _item.AliquotaPIS.ToString("0.####", CultureInfo.InvariantCulture))
            .Replace("[ALIQUOTACOFINS]", _item.AliquotaCOFINS.ToString("0.####", CultureInfo.InvariantCulture))
            .Replace("[ALIQUOTAINSS]", _item.AliquotaINSS.ToString("0.####", CultureInfo.InvariantCulture))
            .Replace("[ALIQUOTAIR]", _item.AliquotaIR.ToString("0.####", CultureInfo.InvariantCulture))
            .Replace("[ALIQUOTACSLL]", _item.AliquotaCSLL.ToString("0.####", CultureInfo.InvariantCulture))
            .Replace("[VALORTOTALNOTA]", _nfse.ValorServicos.ToString("C", pt))
            .Replace("[VALORLIQUIDONFSE]", (_nfse.ValorServicos - (_item.ValorPIS + _item.ValorCOFINS + _item.ValorINSS + _item.ValorIR + _item.ValorCSLL)).ToString("C", pt))
            .Replace("[DEDUCOESISSQN]", _nfse.ValorDeducoesISS.ToString("C", pt))
            .Replace("[BASECALCULOISSQN]", _nfse.BaseCalculoISS.ToString("C", pt))
            .Replace("[ALIQUOTAISSQN]", _nfse.AliquotaISS.ToString("#0.##") + " %")
            .Replace("[ALIQUOTAEFETIVAISSQN]", "***")
            .Replace("[ISSQNDEVIDO]", _nfse.ISSDevido.ToString("C", pt))
            .Replace("[EXIGENCIAISSQN]", "Exigível")
            .Replace("[MUNICIPIOISSQN]", (_empresa.NomeMunicipio + "-" + _empresa.UF).ToUpper())
            .Replace("[RESPONSAVELRECOLHIMENTOISSQN]", _item.TipoRecolhimento == 'A' ? "PRESTADOR DO SERVIÇO" : "TOMADOR")
            .Replace("[VALORISSQN_RET]", (_item.TipoRecolhimento == 'A' ? 0m : _nfse.ValorServicos * (_item.AliquotaAtividade / 100m)).ToString("C", pt))
            // campos opcionais
            .Replace("[DESCONTONFSE]", 0m.ToString("C", pt))
            .Replace("[OUTRASRETENCOES]", 0m.ToString("C", pt))
            .Replace("[CALCULOISSQN]", _nfse.ValorServicos.ToString("C", pt))
            .Replace("[RETENCOESTOTAL]", (_item.TipoRecolhimento == 'A' ? 0m : _nfse.ValorServicos * (_item.AliquotaAtividade / 100m)).ToString("C", pt))
            .Replace("[DESCONTOINCONDICIONADO]", 0m.ToString("C", pt))
            .Replace("[DESCONTOCONDICIONADO]", 0m.ToString("C", pt))
            // Outras informações
            .Replace("[MESCOMPETENCIANFOUTRAS]", _nfse.MesCompetencia ?? "")
            .Replace("[RECOLIMENTOOUTRAS]", _nfse.RecolhimentoISS ?? "")
            .Replace("[TRIBUTACAOOUTRAS]", _nfse.Tributacao ?? "")
            .Replace("[CNAEOUTRAS]", _nfse.CNAE ?? "")
            .Replace("[DESCRICAOATIVIDADEOUTRAS]", _nfse.DescricaoAtividade ?? "")
            .Replace("[SERVICOOUTRAS]", _nfse.ServicoLC116 ?? "")
            .Replace("[INFO_COMPLEMENTARES]", _nfse.ObservacoesHtml ?? "")
            // RPS
            .Replace("[DATAHORARPS]", _retorno == null ? "" : _retorno.DataEmissaoRPS.ToString("dd/MM/yyyy HH:mm:ss"))
            .Replace("[SERIERPS]", WebUtility.HtmlEncode(_retorno?.SerieRPS ?? ""))
            .Replace("[NUMERORPS]", _retorno?.NumeroRPS.ToString() ?? "")
            .Replace("[LOCALSERVICO]", (_empresa.NomeMunicipio + "-" + _empresa.UF).ToUpper())
            .Replace("[PAISSERVICO]", "BRASIL")
            .Replace("[OPTANTESIMPLESNACIONAL]", "OPTANTE")
            .Replace("[REGIMETRIBUTACAO]", "SIMPLES NACIONAL")
            .Replace("[RETENCAOISSQN]", _item.TipoRecolhimento == 'A' ? "NÃO RETIDO" : "RETIDO")
            // Cancelado
            .Replace("[HORARIOCANCELAMENTO]", !_item.Cancelada || !_item.CanceladaData.HasValue ? "" : _item.CanceladaData.Value.ToString("dd/MM/yyyy HH:mm:ss"))
            .Replace("[MOTIVOCANCELAMENTO]", !_item.Cancelada ? "" : WebUtility.HtmlEncode(_item.CanceladaMotivo ?? ""))
            .Replace("[MOSTRARTABLE]", _item.Cancelada ? "style='display:block;'" : "style='display:none;'")
            .Replace("[TOTALREGISTROS]", _totalRegistros.ToString())
            .Replace("[PAG]", _pagina.ToString())
            .Replace("[PAGTOT]", _totalPaginas.ToString());
    }

    /// <summary>
    /// Values are clamped so page numbers start at 1 and the record count is never negative: (0, 0,
    /// -5) stores 1, 1, 0. Call this before GetStruct, because the footer reads these fields when
    /// it is built.
    /// </summary>
    public void SetPaginacao(int pagina, int totalPaginas, int totalRegistros)
    {
        _pagina = Math.Max(1, pagina);
        _totalPaginas = Math.Max(1, totalPaginas);
        _totalRegistros = Math.Max(0, totalRegistros);
    }

    /// <summary>
    /// Wraps an already assembled body in the frame template and attaches the footer, then stores
    /// the result for GetHTML and GetPDF.
    /// </summary>
    public void GetStruct(string bodyFull)
    {
        var assemblyStruct = Assembly.GetExecutingAssembly();
        using var structStream = assemblyStruct.GetManifestResourceStream("SyriVia.Html.Invoices.NFSeMunicipios.DefaultPrints.Struct.html");
        using var structReader = new StreamReader(structStream!, Encoding.UTF8);
        var html = structReader.ReadToEnd();

        // A marker comment in the body signals that the body already contains its footer, which
        // suppresses the appended fallback.
        bool inlineFooter = bodyFull.Contains("<!--INLINE_FOOTER-->");

        // The body is inserted before the [FOOTER] check, so a [FOOTER] token inside the body also
        // counts and is filled.
        html = html.Replace("[TITULO]", _titulo + Utils.TituloFiles)
                   .Replace("[BODY]", bodyFull);

        // A frame with a footer slot always gets the footer, even when the inline marker is
        // present; only the append path honours the marker.
        if (html.Contains("[FOOTER]"))
            html = html.Replace("[FOOTER]", GetFooter());
        else if (!inlineFooter)
            html += GetFooter(); // fallback

        _htmlFull = html;
    }

    public string GetHTML() => _htmlFull;
    /// <summary>
    /// Converts whatever _htmlFull holds at call time, using the same title as the HTML and the
    /// orientation chosen at construction.
    /// </summary>
    public byte[] GetPDF() => PrintPDF.GetPDF(_htmlFull, _titulo + Utils.TituloFiles, _landscape);

    // ---------- Mapping ----------
    private static NFSeDto MapToDto(NFSeCampinas_RPSRemessa rps, List<NFSeCampinas_RPSRemessa_Itens> itens, NFSeCampinas_RPSRetorno ret, Empresas emp)
    {
        decimal somaItens = 0;
        var sb = new StringBuilder();
        foreach (var it in itens)
        {
            somaItens += it.ValorTotal;
            // Each row HTML-encodes the description. Quantity and prices use the current culture's
            // number formatting, and 'S' in Tributavel shows "Sim".
            sb.Append($@"
                    <tr class='impressaoCampo'>
                        <td align='center' class='impressaoTabelaMeio'>{(it.Tributavel == 'S' ? "Sim" : "Não")}</td>
                        <td align='left'   class='impressaoTabelaMeio'>{WebUtility.HtmlEncode(it.DiscriminacaoServico)}</td>
                        <td align='right'  class='impressaoTabelaMeio'>{it.Quantidade:#,##0.##}</td>
                        <td align='right'  class='impressaoTabelaMeio'>{it.ValorUnitario:#,##0.00}</td>
                        <td align='right'  class='impressaoTabelaMeio'>{it.ValorTotal:#,##0.00}</td>
                    </tr>");
        }

        return new NFSeDto
        {
            // PRESTADOR
            PrestadorRazao = rps.RazaoSocialPrestador,
            PrestadorCnpj = Utils.MascaraDocumento(rps.CPFCNPJPrestador),
            PrestadorIM = string.IsNullOrEmpty(rps.InscricaoMunicipalPrestador)
                ? ""
                : rps.InscricaoMunicipalPrestador.Insert(rps.InscricaoMunicipalPrestador.Length - 1, "-"),
            PrestadorEndereco = emp.LogradouroCompleto,
            PrestadorMunicipio = emp.NomeMunicipio,
            PrestadorUF = emp.UF,
            PrestadorTelefone = emp.Telefones,
            PrestadorEmail = emp.EmailContato,

            // TOMADOR
            TomadorNaoIdentificado = rps.CPFCNPJTomador == "77777777777",
            TomadorRazao = rps.RazaoSocialTomador,
            TomadorCnpjCpf = string.IsNullOrEmpty(rps.CPFCNPJTomador) ? "" : Utils.MascaraDocumento(rps.CPFCNPJTomador),
            TomadorIM = rps.InscricaoMunicipalTomador,
            TomadorEndereco = $"{rps.LogradouroTomador}, Nº {rps.NumeroEnderecoTomador}{(string.IsNullOrEmpty(rps.ComplementoEnderecoTomador) ? "" : " " + rps.ComplementoEnderecoTomador)}, BAIRRO {rps.BairroTomador}",
            TomadorMunicipio = rps.CidadeTomadorDescricao,
            TomadorUF = rps.UF,
            TomadorCep = rps.CEPTomador,
            TomadorTelefone = "(" + rps.DDDTomador + ") " + rps.TelefoneTomador,
            TomadorEmail = rps.EmailTomador,

            // NFSe
            NumeroNFSe = ret?.NumeroNFe?.ToString(),
            SerieNota = rps.SeriePrestacao.ToString(),
            DataHoraEmissao = ret?.DataEmissaoRPS ?? rps.DataEmissaoRPS,
            CodigoVerificacao = string.IsNullOrEmpty(ret?.CodigoVerificacao) ? "00000000" : ret.CodigoVerificacao,

            // RPS
            NumeroRps = ret != null ? ret.NumeroRPS.ToString() : null,
            SerieRps = ret?.SerieRPS,
            DataHoraRps = ret?.DataEmissaoRPS ?? rps.DataEmissaoRPS,

            QRCodeUrlAutenticacao = BuildQrUrl(rps, ret),

            // Serviço / Valores
            DescricaoServicoCabecalho = rps.DescricaoRPS,
            ItensHtml = sb.ToString(),
            ValorServicos = somaItens,
            ValorDeducoesISS = 0m,
            BaseCalculoISS = rps.TipoRecolhimento == 'A' ? 0m : somaItens,
            AliquotaISS = Math.Round(rps.AliquotaAtividade, 2),
            ISSDevido = rps.TipoRecolhimento == 'A' ? 0m : somaItens * (rps.AliquotaAtividade / 100m),

            // Retenções
            ValorPIS = rps.ValorPIS,
            ValorCOFINS = rps.ValorCOFINS,
            ValorINSS = rps.ValorINSS,
            ValorIR = rps.ValorIR,
            ValorCSLL = rps.ValorCSLL,
            ValorLiquido = somaItens - (rps.ValorPIS + rps.ValorCOFINS + rps.ValorINSS + rps.ValorIR + rps.ValorCSLL),

            // Outras informações
            MesCompetencia = (ret?.DataEmissaoRPS ?? rps.DataEmissaoRPS).ToString("MM/yyyy"),
            RecolhimentoISS = rps.TipoRecolhimento == 'A' ? "ISS A RECOLHER PELO PRESTADOR" : "ISS RETIDO NA FONTE PELO TOMADOR",
            Tributacao = "TRIBUTÁVEL S.N.",
            CNAE = "6311-9/00-01",
            DescricaoAtividade = "TRATAMENTO DE DADOS, PROVEDORES DE SERVIÇOS DE APLICAÇÃO E SERVIÇOS DE HOSPEDAGEM NA INTERNET",
            ServicoLC116 = "01.03 - Processamento, armazenamento ou hospedagem de dados, textos, imagens, vídeos, páginas eletrônicas, aplicativos e sistemas de informação, entre outros formatos, e congêneres.",

            Enviada = rps.Enviada,
            Cancelada = rps.Cancelada,
            DataCancelamento = rps.Cancelada ? rps.CanceladaData : null,
            MotivoCancelamento = rps.Cancelada ? rps.CanceladaMotivo : "",
            ObservacoesHtml = ""
        };
    }

    /// <summary>
    /// Returns the authentication link encoded in the QR code. An empty string, returned when there
    /// is no response or its submission ID is not positive, makes GetBody omit the QR image.
    /// TipoAmbiente 1 selects the first host and any other value selects the second; both use the
    /// same path layout of document, registration, note number and verification code.
    /// </summary>
    private static string BuildQrUrl(NFSeCampinas_RPSRemessa rps, NFSeCampinas_RPSRetorno ret)
    {
        if (ret == null || ret.NFSeCampinas_RPSRemessaID <= 0) return "";
        if (rps.TipoAmbiente == 1)
            return $"https://novanfse.campinas.sp.gov.br/notafiscal-ws/servico/notafiscal/autenticacao/cpfCnpj/{rps.CPFCNPJPrestador}/inscricaoMunicipal/{rps.InscricaoMunicipalPrestador}/numeroNota/{ret.NumeroNFe}/codigoVerificacao/{ret.CodigoVerificacao}";
        return $"https://homol-rps.ima.sp.gov.br/notafiscal-ws/servico/notafiscal/autenticacao/cpfCnpj/{rps.CPFCNPJPrestador}/inscricaoMunicipal/{rps.InscricaoMunicipalPrestador}/numeroNota/{ret.NumeroNFe}/codigoVerificacao/{ret.CodigoVerificacao}";
    }

    /// <summary>
    /// Flat holder of display-ready values produced by MapToDto. Strings are already masked or
    /// formatted, and decimals keep full precision for the footer's currency formatting.
    /// </summary>
    private sealed class NFSeDto
    {
        // Fornecedor
        public string PrestadorRazao { get; set; }
        public string PrestadorCnpj { get; set; }
        public string PrestadorIM { get; set; }
        public string PrestadorEndereco { get; set; }
        public string PrestadorMunicipio { get; set; }
        public string PrestadorUF { get; set; }
        public string PrestadorTelefone { get; set; }
        public string PrestadorEmail { get; set; }

        // Tomador
        public bool TomadorNaoIdentificado { get; set; }
        public string TomadorRazao { get; set; }
        public string TomadorCnpjCpf { get; set; }
        public string TomadorIM { get; set; }
        public string TomadorEndereco { get; set; }
        public string TomadorMunicipio { get; set; }
        public string TomadorUF { get; set; }
        public string TomadorCep { get; set; }
        public string TomadorEmail { get; set; }
        public string TomadorTelefone { get; set; }

        // NFSe
        public string NumeroNFSe { get; set; }
        public string SerieNota { get; set; }
        /// <summary>
        /// Left at its default only when neither source supplies a date; GetHeader then prints it
        /// blank.
        /// </summary>
        public DateTime DataHoraEmissao { get; set; }
        public string CodigoVerificacao { get; set; }
        /// <summary>
        /// Empty when BuildQrUrl found no usable response; GetBody checks this to decide whether to
        /// render the QR image.
        /// </summary>
        public string QRCodeUrlAutenticacao { get; set; }
        public string NumeroRps { get; set; }
        public string SerieRps { get; set; }
        public DateTime DataHoraRps { get; set; }

        // Discriminação / Valores
        public string DescricaoServicoCabecalho { get; set; }
        /// <summary>
        /// Pre-rendered table rows, with descriptions already HTML-encoded when built.
        /// </summary>
        public string ItensHtml { get; set; }
        public decimal ValorServicos { get; set; }
        public decimal ValorDeducoesISS { get; set; }
        public decimal BaseCalculoISS { get; set; }
        public decimal AliquotaISS { get; set; }
        public decimal ISSDevido { get; set; }
        public decimal ValorPIS { get; set; }
        public decimal ValorCOFINS { get; set; }
        public decimal ValorINSS { get; set; }
        public decimal ValorIR { get; set; }
        public decimal ValorCSLL { get; set; }
        public decimal ValorLiquido { get; set; }

        // Outras info
        public string MesCompetencia { get; set; }
        public string RecolhimentoISS { get; set; }
        public string Tributacao { get; set; }
        public string CNAE { get; set; }
        public string DescricaoAtividade { get; set; }
        public string ServicoLC116 { get; set; }

        // Estados / Cancelamento
        public bool Enviada { get; set; }
        public bool Cancelada { get; set; }
        public DateTime? DataCancelamento { get; set; }
        public string MotivoCancelamento { get; set; }
        public string ObservacoesHtml { get; set; }
    }
}
