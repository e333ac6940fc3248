/*
 * Builds the sample NF-e with NFeSerializer, signs it with the shared test certificate, and checks
 * the result three ways. Schema validation must pass, and an empty string from Validate means it
 * passed. The signature over infNFe must hold, and must fail once the content changes. Reading the
 * XML back through the document constructor must give the sample's values. Each test makes its own
 * sample with NFeExemplo.Criar, so an edit in one test never reaches another.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo5565;

/// <summary>
/// The NF-e the emitter signs and sends: written by NFeSerializer with a test certificate, checked
/// against the shipped 4.00 schemas, and read back as the emitter reads the web system's XML.
/// </summary>
public class NFeSerializerTests : IClassFixture<CertificadoTeste>
{
    private readonly CertificadoTeste _certificado;

    public NFeSerializerTests(CertificadoTeste certificado) => _certificado = certificado;

    /// <summary>
    /// Signs a fresh sample on each call, so a test may change the returned document freely.
    /// </summary>
    private XmlDocument Assinada() => new NFeSerializer(NFeExemplo.Criar(), _certificado.Certificado, false, "4.00").Document;

    [Fact]
    public void A_signed_NFe_validates_against_the_schema_and_keeps_a_valid_signature()
    {
        var serializer = new NFeSerializer(NFeExemplo.Criar(), _certificado.Certificado, false, "4.00");

        Assert.Equal("", serializer.Validate(serializer.Document, ""));
        Assert.True(NFeExemplo.AssinaturaValida(serializer.Document, "infNFe"));
        var chave = serializer.NFe.InfoNfe.Identificacao.Chave;
        // The signed element's Id is the key with NFe in front, and the signature's reference
        // points at that Id.
        Assert.Equal("NFe" + chave, ((XmlElement)serializer.Document.GetElementsByTagName("infNFe")[0]!).GetAttribute("Id"));
        // The 43 asserted digits cover every field of the 44-digit key except the final check
        // digit, which is left to the serializer; series 1, number 4321 and code 12345678 turn up
        // again in the read-back test.
        Assert.StartsWith("35" + "2405" + "11222333000181" + "55" + "001" + "000004321" + "1" + "12345678", chave);
    }

    [Fact]
    public void A_signed_NFe_whose_content_changed_no_longer_checks()
    {
        var documento = Assinada();
        // Changing the total after signing, from the sample's 165.00 to 1.00, must make the digest
        // over infNFe no longer match.
        documento.GetElementsByTagName("vNF")[0]!.InnerText = "1.00";

        Assert.False(NFeExemplo.AssinaturaValida(documento, "infNFe"));
    }

    [Fact]
    public void An_IPI_item_with_a_control_seal_validates_and_carries_cSelo()
    {
        var nfe = NFeExemplo.Criar();
        // An IPI group with a seal code and quantity must still fit the schema, and its code must
        // come out in cSelo.
        nfe.InfoNfe.Produtos[0].IPI = new NFModelo5565_lib.ItemNF.Impostos.IPI
        {
            CST = NFModelo5565_lib.ItemNF.Impostos.eCST_IPI.SaidaNaoTributada, CNPJ_Produtor = "", Codigo_Selo = "SELO123", Quantidade_Selo = 2
        };
        var serializer = new NFeSerializer(nfe, _certificado.Certificado, false, "4.00");

        Assert.Equal("", serializer.Validate(serializer.Document, ""));
        Assert.Equal("SELO123", serializer.Document.GetElementsByTagName("cSelo")[0]?.InnerText);
    }

    [Theory]
    [InlineData(NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS.ICMS_ST)]
    [InlineData(NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS.Isenta_ST)]
    [InlineData(NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS.Outros)]
    [InlineData(NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS.SN_900)]
    public void An_ST_item_writes_its_own_ST_base_reduction_as_pRedBCST(NFModelo5565_lib.ItemNF.Impostos.eTributacaoICMS cst)
    {
        var nfe = NFeExemplo.Criar();
        var icms = nfe.InfoNfe.Produtos[0].ICMS;
        icms.CST = cst;
        icms.Perc_Reducao_Base = 20m;
        icms.Perc_Reducao_Base_ST = 40m;
        icms.Valor_Base_ST = 15m;
        icms.Aliquota_ICMS_ST = 18m;
        icms.Valor_ICMS_ST = 2.70m;
        var serializer = new NFeSerializer(nfe, _certificado.Certificado, false, "4.00");

        Assert.Equal("", serializer.Validate(serializer.Document, ""));
        Assert.Equal("40.00", serializer.Document.GetElementsByTagName("pRedBCST")[0]?.InnerText);
    }

    /// <summary>
    /// Each row breaks one layout rule after signing: a comma as the decimal sign, a formatted
    /// CNPJ, and a state code the schema rejects; only the first element with that name is changed.
    /// </summary>
    [Theory]
    [InlineData("vProd", "12,50")]
    [InlineData("CNPJ", "11.222.333/0001-81")]
    [InlineData("cUF", "99")]
    public void A_document_with_a_value_out_of_the_layout_fails_the_schema(string elemento, string valor)
    {
        var documento = Assinada();
        documento.GetElementsByTagName(elemento)[0]!.InnerText = valor;

        // A serializer made from the version alone is enough to run Validate on any document.
        Assert.NotEqual("", new NFeSerializer("4.00").Validate(documento, ""));
    }

    [Fact]
    public void A_document_missing_a_required_group_fails_the_schema()
    {
        var documento = Assinada();
        var emit = documento.GetElementsByTagName("emit")[0]!;
        // Removing the whole emit group leaves infNFe without a required child.
        emit.ParentNode!.RemoveChild(emit);

        Assert.NotEqual("", new NFeSerializer("4.00").Validate(documento, ""));
    }

    [Fact]
    public void The_XML_read_back_gives_the_same_values()
    {
        var documento = Assinada();
        // The document constructor reads the XML back into the model, and needs no certificate to
        // do so.
        var lida = new NFeSerializer(documento).NFe.InfoNfe;
        var original = NFeExemplo.Criar().InfoNfe;

        Assert.Equal(44, lida.Identificacao.Chave.Length);
        Assert.Equal(4321, lida.Identificacao.Numero);
        Assert.Equal(1, lida.Identificacao.Serie);
        Assert.Equal(55, lida.Identificacao.Modelo);
        Assert.Equal("SP", lida.Identificacao.Uf);
        Assert.Equal(12345678, lida.Identificacao.Codigo);
        Assert.Equal(eAmbiente.Homologacao, lida.Identificacao.Ambiente);
        // Comparing with a second sample works only because Criar gives the same emission time on
        // every call.
        Assert.Equal(original.Identificacao.Emissao, lida.Identificacao.Emissao);
        Assert.Equal("11222333000181", lida.Emitente.Cnpj);
        Assert.Equal("RUA DAS FLORES", lida.Emitente.Endereco.Logradouro);
        Assert.Equal(3550308, lida.Emitente.Endereco.Codigo_municipio);
        Assert.Equal("44555666000100", lida.Destinatario.Cnpj);
        Assert.Equal(1, lida.Destinatario.IndicadorIE);
        Assert.Equal("compras@cliente.example", lida.Destinatario.Email);
        Assert.Equal(2, lida.Produtos.Count);
        Assert.Equal("B2", lida.Produtos[1].Produto.Codigo);
        Assert.Equal(4m, lida.Produtos[1].Produto.Quantidade);
        // The second item is 4 units at 35 each, 140 in all.
        Assert.Equal(35m, lida.Produtos[1].Produto.Valor_unitario);
        Assert.Equal(5102, lida.Produtos[1].Produto.CFOP);
        Assert.Equal(25.20m, lida.Produtos[1].ICMS.Valor_ICMS);
        // The note's total of 165.00 is covered in full by its single payment.
        Assert.Equal(165.00m, lida.Totais.ICMS.Total_NF);
        Assert.Equal(165.00m, lida.Pagamentos[0].ValorPagamento);
        Assert.Equal("PEDIDO 77 - ENTREGA EM 2 DIAS", lida.Informacoes_Adicionais.Info_Contribuinte);
        Assert.Equal(eModalidadeFrete.SemFrete, lida.Transporte.Modalidade);
    }

    [Fact]
    public void A_single_phase_IBS_CBS_group_without_gIBSCBS_is_read_and_written_back()
    {
        const string ns = "http://www.portalfiscal.inf.br/nfe";
        var documento = Assinada();
        var imposto = documento.GetElementsByTagName("imposto")[0]!;
        var ibscbs = new XmlDocument();
        // The IBS/CBS group holds only the single-phase gIBSCBSMono subgroup, with no gIBSCBS
        // beside it, and it is put in the portal's namespace so the reader finds it.
        ibscbs.LoadXml($"<IBSCBS xmlns=\"{ns}\"><CST>620</CST><cClassTrib>620001</cClassTrib><gIBSCBSMono>" +
            "<vTotIBSMonoItem>1.50</vTotIBSMonoItem><vTotCBSMonoItem>2.50</vTotCBSMonoItem></gIBSCBSMono></IBSCBS>");
        // ImportNode is needed because the group was parsed in another document; it is appended to
        // the first item's imposto, after the groups already there.
        imposto.AppendChild(documento.ImportNode(ibscbs.DocumentElement!, true));

        var lida = new NFeSerializer(documento).NFe;
        var mono = lida.InfoNfe.Produtos[0].IBSCBS.Geral.IBSCBSMono;

        Assert.Equal(1.50m, mono.TotalIBSMonoItem);
        Assert.Equal(2.50m, mono.TotalCBSMonoItem);
        // Writing the model back out shows that the missing gIBSCBS is not created on output.
        var reescrita = new NFeSerializer(lida, _certificado.Certificado, false, "4.00").Document;
        Assert.Single(reescrita.GetElementsByTagName("gIBSCBSMono").Cast<XmlNode>());
        // GetElementsByTagName matches whole names, so gIBSCBSMono is not counted here.
        Assert.Empty(reescrita.GetElementsByTagName("gIBSCBS").Cast<XmlNode>());
    }
}
