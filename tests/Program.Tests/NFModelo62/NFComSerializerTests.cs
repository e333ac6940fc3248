/*
 * Tests NFComSerializer in both directions. Given a note, a certificate and version "1.00", it
 * builds and signs the document. Given a document, it reads the note back into NF.
 * Validate(document, "") returns an empty string when the schema accepts the document, and text
 * otherwise. The parameterless Validate returns a bool. Several tests change the signed document
 * after it is built and before validating or checking it. Others set extra groups on the sample
 * note before serializing: IBS/CBS reduction, substitution and previous key.
 */
using NFModelo62_lib;
using NFModelo62_lib.SEFAZ;
using System.Xml;
using Xunit;

namespace Program.Tests.NFModelo62;

/// <summary>
/// The NFCom the emitter signs and sends: written by NFComSerializer with a test certificate,
/// checked against the shipped 1.00 schemas, and read back as the emitter reads the web system's XML.
/// </summary>
public class NFComSerializerTests : IClassFixture<CertificadoTeste>
{
    private readonly CertificadoTeste _certificado;

    public NFComSerializerTests(CertificadoTeste certificado) => _certificado = certificado;

    /// <summary>
    /// Builds a newly signed sample each time, so a test that edits the document cannot affect
    /// another.
    /// </summary>
    private XmlDocument Assinada() => new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00").Document;

    [Fact]
    public void A_signed_NFCom_validates_against_the_schema_and_keeps_a_valid_signature()
    {
        var serializer = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00");

        Assert.Equal("", serializer.Validate(serializer.Document, ""));
        Assert.True(NFComExemplo.AssinaturaValida(serializer.Document, "infNFCom"));
        var chave = serializer.NF.InfoNfcom.Identificacao.Chave;
        // The infNFCom Id must be "NFCom" plus the 44-digit key, which is also what the signature
        // reference points to.
        Assert.Equal("NFCom" + chave, ((XmlElement)serializer.Document.GetElementsByTagName("infNFCom")[0]!).GetAttribute("Id"));
        // The key is built from the sample's fields in this order: 2406 from the June 2024
        // emission, the CNPJ, model 62, series 1 padded to 3 digits, number 1200 padded to 9, two
        // one-digit fields, then code 1234567.
        Assert.StartsWith("35" + "2406" + "11222333000181" + "62" + "001" + "000001200" + "1" + "0" + "1234567", chave);
        Assert.Contains("chNFCom=" + chave, serializer.Document.GetElementsByTagName("qrCodNFCom")[0]!.InnerText);
    }

    [Fact]
    public void A_signed_NFCom_whose_content_changed_no_longer_checks()
    {
        var documento = Assinada();
        // Changing vNF after signing changes the digest of infNFCom, so the signature check must
        // fail.
        documento.GetElementsByTagName("vNF")[0]!.InnerText = "1.00";

        Assert.False(NFComExemplo.AssinaturaValida(documento, "infNFCom"));
    }

    [Theory]
    [InlineData("vProd", "99,90")]
    [InlineData("cClass", "ABC")]
    [InlineData("mod", "55")]
    public void A_document_with_a_value_out_of_the_layout_fails_the_schema(string elemento, string valor)
    {
        var serializer = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00");
        serializer.Document.GetElementsByTagName(elemento)[0]!.InnerText = valor;

        Assert.False(serializer.Validate());
    }

    [Fact]
    public void A_document_missing_a_required_group_fails_the_schema()
    {
        var serializer = new NFComSerializer(NFComExemplo.Criar(), _certificado.Certificado, "1.00");
        var assinante = serializer.Document.GetElementsByTagName("assinante")[0]!;
        // Removing the required assinante group must produce error text from Validate.
        assinante.ParentNode!.RemoveChild(assinante);

        Assert.NotEqual("", serializer.Validate(serializer.Document, ""));
    }

    [Fact]
    public void The_XML_read_back_gives_the_same_values()
    {
        var lida = new NFComSerializer(Assinada()).NF.InfoNfcom;

        Assert.Equal(44, lida.Identificacao.Chave.Length);
        Assert.Equal(1200, lida.Identificacao.Numero);
        Assert.Equal(62, lida.Identificacao.Modelo);
        Assert.Equal(1234567, lida.Identificacao.Codigo);
        Assert.Equal("SP", lida.Identificacao.Uf);
        Assert.Equal(eAmbienteNFCom.Homologacao, lida.Identificacao.Ambiente);
        Assert.Equal(new DateTime(2024, 6, 3, 9, 15, 0), lida.Identificacao.Emissao);
        Assert.Equal("11222333000181", lida.Emitente.Cnpj);
        Assert.Equal("RUA DAS ANTENAS", lida.Emitente.Endereco.Logradouro);
        Assert.Equal("12345678909", lida.Destinatario.Cpf);
        Assert.Equal("AVENIDA PAULISTA", lida.Destinatario.Endereco.Logradouro);
        // The subscriber code is accepted whether the reader puts the Assinante under the
        // recipient or on InfoNFCom itself.
        Assert.Equal("ASS-0001", lida.Destinatario.Assinante?.Codigo_Assinante ?? lida.Assinante.Codigo_Assinante);
        Assert.Single(lida.Produtos);
        Assert.Equal("0100101", lida.Produtos[0].Produto.Cod_Classificacao);
        // Values round-trip as decimals: 99.90 at two places, and the same total and ICMS as the
        // sample.
        Assert.Equal(99.90m, lida.Produtos[0].Produto.Valor_unitario_item);
        Assert.Equal(17.98m, lida.Produtos[0].Produto.ICMS.Valor_ICMS);
        Assert.Equal(99.90m, lida.Totais.Total_NF);
        Assert.Equal("202406", lida.Faturamento.Competencia_Fat);
    }

    [Fact]
    public void A_reduced_IBS_or_CBS_rate_is_declared_as_the_rate_less_the_reduction()
    {
        var nota = NFComExemplo.Criar();
        // Every group has a 60% reduction, so the declared rate is the rate times 0.4: 0.1 → 0.04,
        // 0.05 → 0.02 and 0.9 → 0.36.
        nota.InfoNfcom.Produtos[0].Produto.IBSCBS = new NFModelo62_lib.ItemNF.Impostos.IBSCBS
        {
            CST = "200",
            ClassificacaoTributaria = "200001",
            Geral = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_Geral
            {
                BaseCalculo = 99.90m,
                IBSUF = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_UF { Aliquota = 0.1m, Valor = 0.04m, Reducao = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_Reducao { PercentualReducao = 60m } },
                IBSMun = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_Municipio { Aliquota = 0.05m, Valor = 0.02m, Reducao = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_Reducao { PercentualReducao = 60m } },
                ValorIBS = 0.06m,
                CBS = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_CBS { Aliquota = 0.9m, Valor = 0.36m, Reducao = new NFModelo62_lib.ItemNF.Impostos.IBSCBS_Reducao { PercentualReducao = 60m } }
            }
        };

        var documento = new NFComSerializer(nota, _certificado.Certificado, "1.00").Document;
        string Efetiva(string grupo) => ((XmlElement)documento.GetElementsByTagName(grupo)[0]!).GetElementsByTagName("pAliqEfet")[0]!.InnerText;

        // The effective rate is written with four decimal places, so 0.04 must appear as "0.0400".
        Assert.Equal("0.0400", Efetiva("gIBSUF"));
        Assert.Equal("0.0200", Efetiva("gIBSMun"));
        Assert.Equal("0.3600", Efetiva("gCBS"));
    }

    [Fact]
    public void A_substitution_of_a_model_21_22_document_without_hash_leaves_hash115_out()
    {
        var nota = NFComExemplo.Criar();
        nota.InfoNfcom.Identificacao.Finalidade = eFinalidade.NFCom_Substituicao;
        // Substitution of a model 21 document that has no hash: the fields fill one gNF group, no
        // hash115 element is written, and the document must still pass the schema.
        nota.InfoNfcom.Substituicao = new NFModelo62_lib.NF.Substituicao
        {
            CNPJFiscal_Sub = "11222333000181", ModeloDocumento_Sub = "21", SerieDocumento_Sub = "1", NumeroDocumentoFiscal_Sub = 77,
            CompetenciaEmissao_Sub = "202405", Motivo_Sub = "01"
        };

        var serializer = new NFComSerializer(nota, _certificado.Certificado, "1.00");

        Assert.Single(serializer.Document.GetElementsByTagName("gNF").Cast<XmlNode>());
        Assert.Empty(serializer.Document.GetElementsByTagName("hash115").Cast<XmlNode>());
        Assert.Equal("", serializer.Validate(serializer.Document, ""));
    }

    [Fact]
    public void The_previous_key_and_item_of_an_item_are_read_back()
    {
        var nota = NFComExemplo.Criar();
        nota.InfoNfcom.Produtos[0].Chave_Acesso_Anterior = "35240511222333000181620010000011991012345670";
        nota.InfoNfcom.Produtos[0].N_Item_Anterior = "1";

        // Serializes and reads back in one pass, so the previous key and item number must both be
        // written and then read.
        var lida = new NFComSerializer(new NFComSerializer(nota, _certificado.Certificado, "1.00").Document).NF.InfoNfcom;

        Assert.Equal("35240511222333000181620010000011991012345670", lida.Produtos[0].Chave_Acesso_Anterior);
        Assert.Equal("1", lida.Produtos[0].N_Item_Anterior);
    }
}
