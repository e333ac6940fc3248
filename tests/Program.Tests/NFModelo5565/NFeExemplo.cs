/*
 * Builds the sample NF-e that the send and duplicate tests sign, and checks an XML signature the
 * way those tests need. Criar fills every group the tests touch with fixed values, and each item's
 * taxes are worked out from its quantity, unit price and rate. AssinaturaValida checks a single
 * signature on a whitespace-preserving copy, so the caller's document is left unchanged.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.ItemNF.Impostos;
using NFModelo5565_lib.NF;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Program.Tests.NFModelo5565;

/// <summary>An NF-e 55 as the web system hands it over: SP issuer, SP recipient, two items.</summary>
internal static class NFeExemplo
{
    /// <summary>
    /// NotaFiscalID 987 is set both in Identificacao and on the NFe itself.
    /// </summary>
    public static NFe Criar()
    {
        var info = new NFModelo5565_lib.NF.InfoNFe
        {
            Identificacao = new Identificacao("4.00")
            {
                NotaFiscalID = 987,
                Uf = "SP",
                Codigo = 12345678,
                NatOp = "VENDA DE MERCADORIA",
                Modelo = 55,
                Serie = 1,
                Numero = 4321,
                Emissao = new DateTime(2024, 5, 10, 14, 30, 0),
                Tipo = eTipoDocumento.Saida,
                Codigo_Municipio = 3550308,
                Formato_impressao = eFormatoImpressao.Retrato,
                Forma_emissao = eFormaEmissao.Normal,
                Ambiente = eAmbiente.Homologacao,
                Finalidade = eFinalidade.Nfe_normal,
                Consumidor = eConsumidorFinal.Nao,
                PresencaConsumidor = ePresencaConsumidor.Presencial,
                Processo = eProcesso.Aplicativo_contribuinte
            },
            Emitente = new Emitente
            {
                Cnpj = "11222333000181",
                Nome = "EMPRESA TESTE LTDA",
                Fantasia = "TESTE",
                IE = "111222333444",
                CRT = 3,
                Endereco = new Endereco
                {
                    Logradouro = "RUA DAS FLORES", Numero = "100", Bairro = "CENTRO", Codigo_municipio = 3550308,
                    Municipio = "SAO PAULO", Uf = "SP", Cep = "01001000", Codigo_pais = 1058, Pais = "BRASIL", Fone = "1133334444"
                }
            },
            Destinatario = new Destinatario
            {
                Cnpj = "44555666000100",
                Nome = "CLIENTE EXEMPLO S.A.",
                IE = "555666777888",
                IndicadorIE = 1,
                Email = "compras@cliente.example",
                Endereco = new Endereco
                {
                    Logradouro = "AVENIDA BRASIL", Numero = "2000", Complemento = "SALA 5", Bairro = "JARDIM", Codigo_municipio = 3509502,
                    Municipio = "CAMPINAS", Uf = "SP", Cep = "13010000", Codigo_pais = 1058, Pais = "BRASIL"
                }
            },
            Totais = new Total { ICMS = new ICMSTotal() },
            Transporte = new Transporte { Modalidade = eModalidadeFrete.SemFrete },
            Pagamentos = new List<Pagamentos>
            {
                new Pagamentos { IndicadorFormaPagamento = "0", MeioPagamento = "01", ValorPagamento = 165.00m }
            },
            Informacoes_Adicionais = new InformacoesAdicionais { Info_Contribuinte = "PEDIDO 77 - ENTREGA EM 2 DIAS" },
            ResponsavelTecnico = new ResponsavelTecnico { CNPJ = "11222333000181", Contato = "SUPORTE", Email = "suporte@empresa.example", TeleFone = "1133334444" }
        };
        // The line values are 10 × 2.50 = 25.00 and 4 × 35.00 = 140.00, which add up to the 165.00
        // payment above.
        info.Produtos.Add(Item("A1", "PARAFUSO SEXTAVADO", 10m, 2.5m, 18m));
        info.Produtos.Add(Item("B2", "PORCA", 4m, 35m, 18m));
        return new NFe { NotaFiscalID = 987, InfoNfe = info };
    }

    private static ItemNFe Item(string codigo, string descricao, decimal quantidade, decimal unitario, decimal aliquota)
    {
        // The line value serves as the base for ICMS, PIS and COFINS alike.
        decimal valor = quantidade * unitario;
        // Taxes round to cents with Math.Round's default round-to-even rule: for the 25.00 line,
        // ICMS at 18% is 4.50, PIS is 25 × 0.0165 = 0.4125 → 0.41 and COFINS is 25 × 0.076 = 1.90;
        // for the 140.00 line they are 25.20, 2.31 and 10.64.
        return new ItemNFe
        {
            Produto = new Produto
            {
                Codigo = codigo, EAN = "SEM GTIN", Descricao = descricao, NCM = "73181500", CFOP = 5102, Unidade = "UN",
                Quantidade = quantidade, Valor_unitario = unitario, EAN_Tributario = "SEM GTIN", Unidade_Tributaria = "UN",
                Qtd_Tributaria = quantidade, Valor_Unit_tributaria = unitario
            },
            ICMS = new ICMS
            {
                Origem = eOrigemMercadoria.Nacional, CST = eTributacaoICMS.Integral, Modalidade = eModalidadeBC.ValorOperacao,
                Base_ICMS = valor, Aliquota_ICMS = aliquota, Valor_ICMS = Math.Round(valor * aliquota / 100, 2)
            },
            PIS = new PIS { CST = eCST_PIS.AliquotaNormal, Base_Calculo = valor, Aliquota = 1.65m, Valor = Math.Round(valor * 0.0165m, 2) },
            COFINS = new COFINS { CST = eCST_COFINS.AliquotaNormal, Base_Calculo = valor, Aliquota = 7.6m, Valor = Math.Round(valor * 0.076m, 2) }
        };
    }

    /// <summary>True when the document carries one signature, over infNFe by its Id, that checks against the certificate it holds.</summary>
    public static bool AssinaturaValida(XmlDocument documento, string elementoAssinado)
    {
        // Loading a copy with PreserveWhitespace keeps the signed text exactly as it was, since a
        // reformatted copy would fail the digest.
        var copia = new XmlDocument { PreserveWhitespace = true };
        copia.LoadXml(documento.OuterXml);
        var assinaturas = copia.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        // No signature, or more than one, counts as invalid.
        if (assinaturas.Count != 1) return false;
        var assinatura = new SignedXml(copia);
        assinatura.LoadXml((XmlElement)assinaturas[0]!);
        // The first element with the given tag name is taken as the signed one.
        var alvo = (XmlElement)copia.GetElementsByTagName(elementoAssinado)[0]!;
        // Only the first reference is checked, and it must point at that element's Id with '#'.
        var referencia = (Reference)assinatura.SignedInfo.References[0]!;
        // CheckSignature() without arguments verifies against the key in the signature's KeyInfo;
        // the Uri test runs first, so a reference to another element fails without any
        // cryptographic check.
        return referencia.Uri == "#" + alvo.GetAttribute("Id") && assinatura.CheckSignature();
    }
}
