using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Representa as adicoes, bloqueios, renovacoes e cobrancas de um plano da empresa.
    /// </summary>
    public class EmpresasPlanosAdicoes
    {
        /// <summary>
        /// Identificador unico da adicao/cobranca de plano da empresa.
        /// </summary>
        public long EmpresaPlanoAdicaoID { get; set; }

        /// <summary>
        /// GUID da adicao/cobranca gerado no backend para integracoes externas.
        /// </summary>
        public Guid GUID { get; set; }

        /// <summary>
        /// Empresa principal a qual este plano/adicao pertence.
        /// </summary>
        public int EmpresaID { get; set; }

        /// <summary>
        /// Empresa ou pessoa que efetivamente usufrui do plano.
        /// </summary>
        public long PessoaID { get; set; }

        /// <summary>
        /// Agrupamento de pagadores quando a cobranca for distribuida por unidades.
        /// </summary>
        public long? PessoaPagadoraAgrupamentoID { get; set; }

        /// <summary>
        /// Tipo do item adicionado ao plano.
        /// </summary>
        public EmpresaPlanoAdicaoTipo TipoItem { get; set; }

        /// <summary>
        /// Plano web quando se trata de consumo web.
        /// </summary>
        public int? PlanoID { get; set; }

        /// <summary>
        /// Plano de API quando se trata de consumo de API.
        /// </summary>
        public int? PlanoAPIID { get; set; }

        /// <summary>
        /// Registro legado de plano da empresa, quando houver.
        /// </summary>
        public int? EmpresaPlanoID { get; set; }

        /// <summary>
        /// Conta a receber relacionada para ativar/bloquear a cota.
        /// </summary>
        public int? ContaReceberID { get; set; }

        /// <summary>
        /// Gateway utilizado na cobranca desta adicao/renovacao.
        /// </summary>
        public int? GatewayPagamentoID { get; set; }

        /// <summary>
        /// Vigencia mensal ou anual da cobranca.
        /// </summary>
        public EmpresaPlanoAdicaoVigencia Vigencia { get; set; }

        /// <summary>
        /// Quantidade contratada pelo cliente.
        /// </summary>
        public int Quantidade { get; set; }

        /// <summary>
        /// Valor final contratado para cobranca.
        /// </summary>
        public decimal ValorContratado { get; set; }

        /// <summary>
        /// Valor proporcional calculado para novas adicoes com vencimento mensal.
        /// </summary>
        public decimal ValorProporcional { get; set; }

        /// <summary>
        /// Valor efetivamente recebido pelo gateway.
        /// </summary>
        public decimal ValorRecebido { get; set; }

        /// <summary>
        /// Usuario da empresa que realizou a solicitacao no portal.
        /// </summary>
        public string Solicitante { get; set; }

        /// <summary>
        /// Vendedor, representante ou parceiro atribuido a venda.
        /// </summary>
        public string Vendedor { get; set; }

        /// <summary>
        /// Status interno da adicao/cobranca.
        /// </summary>
        public EmpresaPlanoAdicaoStatus Status { get; set; }

        /// <summary>
        /// Status financeiro retornado pelo gateway.
        /// </summary>
        public string StatusPagamento { get; set; }

        /// <summary>
        /// Referencia externa antiga ou customizada do pagamento.
        /// </summary>
        public string ReferenciaExterna { get; set; }

        /// <summary>
        /// ID da cobranca criada no gateway Asaas.
        /// </summary>
        public string AsaasPagamentoID { get; set; }

        /// <summary>
        /// Data de vencimento enviada ao gateway.
        /// </summary>
        public DateTime? DataVencimento { get; set; }

        /// <summary>
        /// Data em que a solicitacao foi feita no portal.
        /// </summary>
        public DateTime DataSolicitacao { get; set; }

        /// <summary>
        /// Data em que o pagamento foi confirmado pelo gateway.
        /// </summary>
        public DateTime? DataPagamento { get; set; }

        /// <summary>
        /// Data em que a cota ficou disponivel na empresa.
        /// </summary>
        public DateTime? DataAtivacao { get; set; }

        /// <summary>
        /// Data de liberacao/ativacao da cota, caso fique separada da data de ativacao.
        /// </summary>
        public DateTime? DataExpiracao { get; set; }

        /// <summary>
        /// Data em que a cota foi expirada pela rotina do gateway.
        /// </summary>
        public DateTime? DataExpirada { get; set; }

        /// <summary>
        /// Link publico da fatura do gateway.
        /// </summary>
        public string LinkCobranca { get; set; }

        /// <summary>
        /// Link do boleto retornado pelo gateway.
        /// </summary>
        public string LinkBoleto { get; set; }

        /// <summary>
        /// Linha digitavel do boleto bancario.
        /// </summary>
        public string LinhaDigitavel { get; set; }

        /// <summary>
        /// Copia e cola do Pix.
        /// </summary>
        public string PixCopiaCola { get; set; }

        /// <summary>
        /// QR Code Pix em Base64.
        /// </summary>
        public string PixQrCodeBase64 { get; set; }

        /// <summary>
        /// Ultimo erro retornado ao processar o pagamento.
        /// </summary>
        public string UltimoErro { get; set; }

        /// <summary>
        /// Snapshot em JSON da resposta do provedor, sem segredos.
        /// </summary>
        public string PayloadGateway { get; set; }

        /// <summary>
        /// Usuario do sistema responsavel pelo cadastro inicial do registro.
        /// </summary>
        public int CadastroID { get; set; }

        /// <summary>
        /// Data/hora do cadastro inicial do registro.
        /// </summary>
        public DateTime DataCadastro { get; set; }

        /// <summary>
        /// Data/hora da ultima atualizacao do registro.
        /// </summary>
        public DateTime DataAtualizacao { get; set; }

        /// <summary>
        /// Nome do plano resolvido na consulta de leitura.
        /// </summary>
        public string PlanoNome { get; set; }

        /// <summary>
        /// Razao social da empresa beneficiaria quando retornada na consulta.
        /// </summary>
        public string EmpresaRazaoSocial { get; set; }

        /// <summary>
        /// CNPJ da empresa beneficiaria quando retornado na consulta.
        /// </summary>
        public string CNPJ { get; set; }

        /// <summary>
        /// Email da empresa beneficiaria quando retornado na consulta.
        /// </summary>
        public string Email { get; set; }
    }
}
