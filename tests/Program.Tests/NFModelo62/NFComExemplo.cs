/*
 * Builds the sample NFCom used by the model 62 tests and checks XML signatures. Criar returns a
 * new note on each call with one fixed SP issuer, one subscriber and one internet item. Tests can
 * change it without affecting each other. AssinaturaValida works on a whitespace-preserving copy,
 * so the caller's document is not changed. It requires exactly one signature whose first reference
 * points to the named element's Id, and then checks it with the certificate inside the signature.
 */
using NFModelo62_lib;
using NFModelo62_lib.ItemNF;
using NFModelo62_lib.ItemNF.Impostos;
using NFModelo62_lib.NF;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Program.Tests.NFModelo62;

/// <summary>An NFCom 62 as the web system hands it over: an SP telecom company billing one subscriber.</summary>
internal static class NFComExemplo
{
    public static NFCom Criar()
    {
        var info = new NFModelo62_lib.NF.InfoNFCom
        {
            Identificacao = new Identificacao
            {
                NotaFiscalID = 555,
                Uf = "SP",
                Ambiente = eAmbienteNFCom.Homologacao,
                Modelo = 62,
                Serie = 1,
                Numero = 1200,
                Codigo = 1234567,
                Emissao = new DateTime(2024, 6, 3, 9, 15, 0),
                Tipo = eTipoEmissao.Normal,
                Site_Autorizador = 0,
                Codigo_Municipio = 3550308,
                Finalidade = eFinalidade.NFCom_Normal,
                Faturamento_Tipo = eTipoFaturamento.Normal
            },
            Emitente = new Emitente
            {
                Cnpj = "11222333000181",
                IE = "111222333444",
                CRT = 3,
                Nome = "TELECOM TESTE LTDA",
                Fantasia = "TELECOM TESTE",
                Email = "fiscal@telecom.example",
                Endereco = new Endereco
                {
                    Logradouro = "RUA DAS ANTENAS", Numero = "50", Bairro = "CENTRO", Codigo_municipio = 3550308, Municipio = "SAO PAULO",
                    Uf = "SP", Cep = "01001000", Fone = "1133334444"
                }
            },
            Destinatario = new Destinatario
            {
                Nome = "ASSINANTE EXEMPLO",
                Cpf = "12345678909",
                IndicadorIE = 9,
                Endereco = new Endereco
                {
                    Logradouro = "AVENIDA PAULISTA", Numero = "1000", Complemento = "AP 12", Bairro = "BELA VISTA", Codigo_municipio = 3550308,
                    Municipio = "SAO PAULO", Uf = "SP", Cep = "01310100"
                },
                Assinante = new Assinante
                {
                    Codigo_Assinante = "ASS-0001", Tipo_Assinante = 3, Tipo_Utilizacao = 6, Num_Contrato = "CT-77",
                    Data_Inicio_Contrato = new DateTime(2023, 1, 1)
                }
            },
            Faturamento = new Faturamento
            {
                Competencia_Fat = "202406",
                Data_Vencimento_Fat = new DateTime(2024, 6, 20),
                Codigo_De_Barra = "23790000000000000000000000000000000000000000"
            },
            InformacoesAdicionais = new InformacoesAdicionais { Info_Contribuinte = "PLANO INTERNET 300 MEGA" }
        };
        // The only item is 99.90 at one unit. Its taxes are rounded to cents: 18% gives 17.982 →
        // 17.98, 0.65% gives 0.649 → 0.65, and 3% gives 2.997 → 3.00.
        info.Produtos.Add(new ItemNFCom
        {
            N_Item = 1,
            Produto = new Produto
            {
                Codigo = "INT300", Descricao = "INTERNET 300 MEGA", Cod_Classificacao = "0100101", CFOP = "5307", Unidade_Med = 4,
                Quantidade_Fat = 1m, Valor_unitario_item = 99.90m,
                ICMS = new ICMS { CST = eTributacaoICMS.INTEGRAL, Base_ICMS = 99.90m, Aliquota_ICMS = 18m, Valor_ICMS = 17.98m },
                PIS = new PIS { CST = eTributacaoPIS_COFINS.Trib_Aliq_Basica, Base_PIS = 99.90m, Aliquota_PIS = 0.65m, Valor_PIS = 0.65m },
                COFINS = new COFINS { CST = eTributacaoPIS_COFINS.Trib_Aliq_Basica, Base_COFINS = 99.90m, Aliquota_COFINS = 3m, Valor_COFINS = 3.00m }
            }
        });
        return new NFCom { NotaFiscalID = 555, InfoNfcom = info };
    }

    /// <summary>True when the document carries one signature, over the named element by its Id, that checks against the certificate it holds.</summary>
    public static bool AssinaturaValida(XmlDocument documento, string elementoAssinado)
    {
        var copia = new XmlDocument { PreserveWhitespace = true };
        copia.LoadXml(documento.OuterXml);
        var assinaturas = copia.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        // None or several signatures count as not valid, so an extra signature added by a bug
        // fails too.
        if (assinaturas.Count != 1) return false;
        var assinatura = new SignedXml(copia);
        assinatura.LoadXml((XmlElement)assinaturas[0]!);
        // Takes the first element with that tag name in any namespace. If no such element exists,
        // the cast yields null and GetAttribute throws rather than returning false.
        var alvo = (XmlElement)copia.GetElementsByTagName(elementoAssinado)[0]!;
        var referencia = (Reference)assinatura.SignedInfo.References[0]!;
        // SignedXml.CheckSignature() with no argument uses the key from the signature's own
        // KeyInfo. The reference test makes sure that key signed the intended element and not some
        // other one.
        return referencia.Uri == "#" + alvo.GetAttribute("Id") && assinatura.CheckSignature();
    }
}
