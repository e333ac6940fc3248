/*
 * Turns a receivable ID into a BoletoGenerationRequest after checking that the receivable can be
 * billed by boleto. Create loads the receivable, then its payer, and throws
 * InvalidOperationException at the first failed check. Payer contact and address fields are copied
 * with fallbacks and empty-string defaults. The caller's origin, bank account and gateway values
 * are passed through unchanged.
 */
using System;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.BusinessObject;
using SyriVia.Models.Billet;

namespace SyriVia.Services.Billet
{
    public sealed class BoletoGenerationRequestFactory
    {
        private readonly UsuarioBO _usuario;

        public BoletoGenerationRequestFactory(UsuarioBO usuario)
        {
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
        }

        public BoletoGenerationRequest Create(
            int contaReceberId,
            string origemCobrancaTipo,
            int? contaBancariaId,
            int? gatewayPagamentoId)
        {
            var contasReceberBo = new ContasReceber(_usuario);
            var pessoasBo = new Pessoas(_usuario);
            var contaReceber = contasReceberBo.SelectByID(contaReceberId);

            // Checks run in a fixed order: the receivable exists, its payment form is boleto, its
            // value is positive, it is not settled, it is not cancelled, and its payer exists.
            // Only the first failure is reported.
            if (contaReceber == null || contaReceber.ContaReceberID <= 0)
            {
                throw new InvalidOperationException("Conta a receber não encontrada.");
            }

            if (contaReceber.FormaPagamento != (int)FormaPagamento.Boleto)
            {
                throw new InvalidOperationException("A conta selecionada não está configurada para boleto.");
            }

            if (contaReceber.Valor <= 0)
            {
                throw new InvalidOperationException("A conta selecionada não possui valor válido para geração do boleto.");
            }

            if (contaReceber.Quitado)
            {
                throw new InvalidOperationException("A conta selecionada já está quitada.");
            }

            // Only an explicit true blocks generation.
            if (contaReceber.Cancelado == true)
            {
                throw new InvalidOperationException("A conta selecionada está cancelada.");
            }

            var sacado = pessoasBo.SelectByID(contaReceber.PessoaID);
            if (sacado == null || sacado.PessoaID <= 0)
            {
                throw new InvalidOperationException("Sacado não encontrado para a conta selecionada.");
            }

            return new BoletoGenerationRequest
            {
                ContaReceberID = contaReceber.ContaReceberID,
                OrigemCobrancaTipo = origemCobrancaTipo,
                ContaBancariaID = contaBancariaId,
                GatewayPagamentoID = gatewayPagamentoId,
                ValorDocumento = contaReceber.Valor,
                DataVencimento = contaReceber.DataVencimento,
                Sacado = string.IsNullOrWhiteSpace(sacado.RazaoSocial) ? sacado.NomeFantasia : sacado.RazaoSocial,
                Documento = Utils.FiltraNumeros(sacado.CNPJCPF ?? string.Empty),
                Email = sacado.Email ?? string.Empty,
                Telefone = Utils.FiltraNumeros(string.IsNullOrWhiteSpace(sacado.Telefone) ? sacado.Celular : sacado.Telefone),
                Endereco = sacado.Logradouro ?? string.Empty,
                Numero = sacado.Numero ?? string.Empty,
                Complemento = sacado.Complemento ?? string.Empty,
                Bairro = sacado.Bairro ?? string.Empty,
                Cidade = sacado.Municipio ?? string.Empty,
                UF = sacado.UF ?? string.Empty,
                CEP = Utils.FiltraNumeros(sacado.CEP ?? string.Empty),
                Instrucoes = !string.IsNullOrWhiteSpace(contaReceber.Descricao) ? contaReceber.Descricao : contaReceber.Parcela,
                NumeroDocumento = !string.IsNullOrWhiteSpace(contaReceber.NumeroLancamento) ? contaReceber.NumeroLancamento : contaReceber.ContaReceberID.ToString(),
                PercentualJurosDiaAtraso = sacado.BoletoPercentualJurosDiaAtraso,
                PercentualMultaAtraso = sacado.BoletoPercentualMultaAtraso
            };
        }
    }
}
