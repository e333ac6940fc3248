/*
 * Produces queue documents for the emitter tests as XML text. NFe fills an NF-e 55 or NFC-e 65
 * object graph and hands it to NFeSerializer; NFCom does the same for model 62 with
 * NFComSerializer. Each returns the serialized document's OuterXml. NFe builds its two lines
 * through Item, which computes the taxes from quantity and unit price, while NFCom's single line
 * carries fixed amounts. Both pass null for the certificate and set the emission time to five
 * minutes before the call, unless NFe is given a date.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.ItemNF.Impostos;
using NFModelo5565_lib.NF;
using NFModelo5565_lib.SEFAZ;
using Produto62 = NFModelo62_lib.ItemNF.Produto;
using NFModelo62_lib.SEFAZ;
using NF62 = NFModelo62_lib.NF;
using Impostos62 = NFModelo62_lib.ItemNF.Impostos;

namespace Program.Tests.SyncNFe;

/// <summary>
/// Documents as the web system puts them in the emitter's queue: built by the 008/007 serializers
/// without a certificate (unsigned, NotaFiscalID in ide), issued by the company of the tests.
/// </summary>
internal static class DocumentosFila
{
    /// <summary>An NF-e 55 or NFC-e 65 of two items, issued a few minutes ago in homologation.</summary>
    public static string NFe(long notaFiscalID, int modelo, int numero, string gtin = "SEM GTIN", int codigo = 0, DateTime? emissao = null)
    {
        // Model 65 makes the note a consumer one: the consumer is marked final here, and below the
        // recipient gets no IE and indicator 9. Any other model keeps IE 555666777888 with
        // indicator 1.
        bool nfce = modelo == 65;
        // The numeric code defaults to 12345678 + numero, e.g. 12346179 for note 501, so notes
        // with different numbers get different keys. Passing codigo changes only that code, and
        // passing emissao pins the date; together they yield a second key for the same number.
        var info = new NFModelo5565_lib.NF.InfoNFe
        {
            Identificacao = new Identificacao("4.00")
            {
                NotaFiscalID = notaFiscalID, Uf = "SP", Codigo = codigo > 0 ? codigo : 12345678 + numero, NatOp = "VENDA DE MERCADORIA", Modelo = modelo, Serie = 1,
                Numero = numero, Emissao = emissao ?? DateTime.Now.AddMinutes(-5), Tipo = eTipoDocumento.Saida, Codigo_Municipio = 3550308,
                Formato_impressao = eFormatoImpressao.Retrato, Forma_emissao = eFormaEmissao.Normal,
                Ambiente = eAmbiente.Homologacao, Finalidade = eFinalidade.Nfe_normal,
                Consumidor = nfce ? eConsumidorFinal.ConsumidorFinal : eConsumidorFinal.Nao, PresencaConsumidor = ePresencaConsumidor.Presencial,
                Processo = eProcesso.Aplicativo_contribuinte
            },
            Emitente = new Emitente
            {
                Cnpj = SefazFixture.Cnpj, Nome = "EMPRESA TESTE LTDA", Fantasia = "EMPRESA TESTE", IE = "111222333444", CRT = 3,
                Endereco = new Endereco
                {
                    Logradouro = "RUA DAS FLORES", Numero = "100", Bairro = "CENTRO", Codigo_municipio = 3550308,
                    Municipio = "SAO PAULO", Uf = "SP", Cep = "01001000", Codigo_pais = 1058, Pais = "BRASIL", Fone = "1133334444"
                }
            },
            Destinatario = new Destinatario
            {
                Cnpj = "44555666000100", Nome = "CLIENTE EXEMPLO S.A.", IE = nfce ? null : "555666777888", IndicadorIE = nfce ? 9 : 1,
                Email = "compras@cliente.example",
                Endereco = new Endereco
                {
                    Logradouro = "AVENIDA BRASIL", Numero = "2000", Bairro = "JARDIM", Codigo_municipio = 3509502,
                    Municipio = "CAMPINAS", Uf = "SP", Cep = "13010000", Codigo_pais = 1058, Pais = "BRASIL"
                }
            },
            Totais = new Total { ICMS = new ICMSTotal() },
            Transporte = new Transporte { Modalidade = eModalidadeFrete.SemFrete },
            Pagamentos = new List<Pagamentos> { new Pagamentos { IndicadorFormaPagamento = "0", MeioPagamento = "01", ValorPagamento = 165.00m } },
            Informacoes_Adicionais = new InformacoesAdicionais { Info_Contribuinte = "PEDIDO " + numero }
        };
        // Only the first line takes gtin, so a malformed value reaches just one cEAN. The line
        // totals, 10 × 2.50 = 25.00 and 4 × 35.00 = 140.00, add up to the 165.00 payment set
        // above.
        info.Produtos.Add(Item("A1", "PARAFUSO SEXTAVADO", 10m, 2.5m, gtin));
        info.Produtos.Add(Item("B2", "PORCA", 4m, 35m, "SEM GTIN"));
        // NotaFiscalID is set both on the wrapper and in ide; it is the id the tests later read
        // back from the API's finalization reports.
        var nota = new NFModelo5565_lib.NFe { NotaFiscalID = notaFiscalID, InfoNfe = info };
        // The certificate argument is null, and the layout version 4.00 matches the one given to
        // Identificacao.
        return new NFeSerializer(nota, null, false, "4.00").Document.OuterXml;
    }

    /// <summary>
    /// Each tax is derived from valor = quantidade × unitario and rounded to cents. For A1, 25.00
    /// gives ICMS 4.50, PIS 0.4125 → 0.41 and COFINS 1.90; for B2, 140.00 gives 25.20, 2.31 and
    /// 10.64.
    /// </summary>
    private static ItemNFe Item(string codigo, string descricao, decimal quantidade, decimal unitario, string gtin)
    {
        decimal valor = quantidade * unitario;
        return new ItemNFe
        {
            Produto = new Produto
            {
                Codigo = codigo, EAN = gtin, Descricao = descricao, NCM = "73181500", CFOP = 5102, Unidade = "UN",
                Quantidade = quantidade, Valor_unitario = unitario, EAN_Tributario = "SEM GTIN", Unidade_Tributaria = "UN",
                Qtd_Tributaria = quantidade, Valor_Unit_tributaria = unitario
            },
            ICMS = new ICMS
            {
                Origem = eOrigemMercadoria.Nacional, CST = eTributacaoICMS.Integral, Modalidade = eModalidadeBC.ValorOperacao,
                Base_ICMS = valor, Aliquota_ICMS = 18m, Valor_ICMS = Math.Round(valor * 0.18m, 2)
            },
            PIS = new PIS { CST = eCST_PIS.AliquotaNormal, Base_Calculo = valor, Aliquota = 1.65m, Valor = Math.Round(valor * 0.0165m, 2) },
            COFINS = new COFINS { CST = eCST_COFINS.AliquotaNormal, Base_Calculo = valor, Aliquota = 7.6m, Valor = Math.Round(valor * 0.076m, 2) }
        };
    }

    /// <summary>An NFCom 62 billing one subscriber, issued a few minutes ago in homologation.</summary>
    public static string NFCom(long notaFiscalID, int numero)
    {
        // Unlike NFe, the numeric code is fixed at 1234567, so numero is the only caller input
        // that tells two NFComs apart. Competencia_Fat and the due date follow the clock.
        var info = new NF62.InfoNFCom
        {
            Identificacao = new NF62.Identificacao
            {
                NotaFiscalID = notaFiscalID, Uf = "SP", Ambiente = NFModelo62_lib.eAmbienteNFCom.Homologacao, Modelo = 62, Serie = 1,
                Numero = numero, Codigo = 1234567, Emissao = DateTime.Now.AddMinutes(-5), Tipo = NFModelo62_lib.eTipoEmissao.Normal,
                Site_Autorizador = 0, Codigo_Municipio = 3550308, Finalidade = NFModelo62_lib.eFinalidade.NFCom_Normal,
                Faturamento_Tipo = NFModelo62_lib.eTipoFaturamento.Normal
            },
            Emitente = new NF62.Emitente
            {
                Cnpj = SefazFixture.Cnpj, IE = "111222333444", CRT = 3, Nome = "EMPRESA TESTE LTDA", Fantasia = "EMPRESA TESTE",
                Email = "fiscal@empresa.example",
                Endereco = new NF62.Endereco
                {
                    Logradouro = "RUA DAS ANTENAS", Numero = "50", Bairro = "CENTRO", Codigo_municipio = 3550308, Municipio = "SAO PAULO",
                    Uf = "SP", Cep = "01001000", Fone = "1133334444"
                }
            },
            Destinatario = new NF62.Destinatario
            {
                Nome = "ASSINANTE EXEMPLO", Cpf = "12345678909", IndicadorIE = 9,
                Endereco = new NF62.Endereco
                {
                    Logradouro = "AVENIDA PAULISTA", Numero = "1000", Bairro = "BELA VISTA", Codigo_municipio = 3550308,
                    Municipio = "SAO PAULO", Uf = "SP", Cep = "01310100"
                },
                Assinante = new NF62.Assinante
                {
                    Codigo_Assinante = "ASS-0001", Tipo_Assinante = 3, Tipo_Utilizacao = 6, Num_Contrato = "CT-77",
                    Data_Inicio_Contrato = new DateTime(2023, 1, 1)
                }
            },
            Faturamento = new NF62.Faturamento
            {
                Competencia_Fat = DateTime.Now.ToString("yyyyMM"), Data_Vencimento_Fat = DateTime.Today.AddDays(15),
                Codigo_De_Barra = "23790000000000000000000000000000000000000000"
            },
            InformacoesAdicionais = new NF62.InformacoesAdicionais { Info_Contribuinte = "PLANO INTERNET 300 MEGA" }
        };
        // This line's taxes are fixed cents rather than computed values: 99.90 × 18% = 17.982 →
        // 17.98, × 0.65% = 0.649 → 0.65, and × 3% = 2.997 → 3.00.
        info.Produtos.Add(new NFModelo62_lib.ItemNF.ItemNFCom
        {
            N_Item = 1,
            Produto = new Produto62
            {
                Codigo = "INT300", Descricao = "INTERNET 300 MEGA", Cod_Classificacao = "0100101", CFOP = "5307", Unidade_Med = 4,
                Quantidade_Fat = 1m, Valor_unitario_item = 99.90m,
                ICMS = new Impostos62.ICMS { CST = Impostos62.eTributacaoICMS.INTEGRAL, Base_ICMS = 99.90m, Aliquota_ICMS = 18m, Valor_ICMS = 17.98m },
                PIS = new Impostos62.PIS { CST = Impostos62.eTributacaoPIS_COFINS.Trib_Aliq_Basica, Base_PIS = 99.90m, Aliquota_PIS = 0.65m, Valor_PIS = 0.65m },
                COFINS = new Impostos62.COFINS { CST = Impostos62.eTributacaoPIS_COFINS.Trib_Aliq_Basica, Base_COFINS = 99.90m, Aliquota_COFINS = 3m, Valor_COFINS = 3.00m }
            }
        });
        // As in NFe, the wrapper carries NotaFiscalID, and serialization passes a null
        // certificate, here with layout 1.00.
        var nota = new NFModelo62_lib.NFCom { NotaFiscalID = notaFiscalID, InfoNfcom = info };
        return new NFComSerializer(nota, null, "1.00").Document.OuterXml;
    }
}
