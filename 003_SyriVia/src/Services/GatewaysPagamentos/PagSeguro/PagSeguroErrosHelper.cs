/*
 * Turns error identifiers from PagSeguro/PagBank API replies into short Portuguese messages.
 * ObterDescricao tries the error code against the larger table first and falls back to the error
 * description against the smaller one, returning the first hit. Both tables ignore letter case and
 * are filled once when the class is first used, then only read. When neither value matches,
 * callers receive null and must supply their own message.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.GatewaysPagamentos.PagSeguro
{
    /// <summary>
    /// Has no state besides the two static tables, which are never written after initialization.
    /// </summary>
    public static class PagSeguroErrosHelper
    {
        /// <summary>
        /// Table keyed by error code: numeric codes, lower-case snake_case tokens and upper-case
        /// card-field tokens such as INVALID_NUMBER. With OrdinalIgnoreCase, 'invalid_number' would
        /// also hit INVALID_NUMBER, and two keys differing only in case count as duplicates, so
        /// adding one would make the initializer's Add throw when the type is first used. Several
        /// keys share one message, e.g. parameter_required_missing and parameter_required_empty
        /// both give the same text as 40001.
        /// </summary>
        private static readonly Dictionary<string, string> _porCodigo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "40001", "Parametro obrigatorio nao informado." },
            { "40002", "Parametro invalido ou em formato incorreto." },
            { "40003", "Parametro desconhecido ou nao esperado." },
            { "40004", "Limite de uso da API excedido." },
            { "40005", "Chave de idempotencia ja esta em uso." },
            { "40006", "Captura nao permitida para este status/transacao." },
            { "40007", "Reembolso nao permitido ou valor acima do permitido." },
            { "40008", "Reembolso temporariamente indisponivel. Tente novamente mais tarde." },
            { "40009", "Wallet key ja utilizada em outra transacao." },
            { "invalid_authorization_header", "Credencial invalida. Verifique o header Authorization." },
            { "allowlist_access_required", "Acesso nao liberado (allowlist). Contate o PagBank." },
            { "access_denied", "Acesso negado. Contate o PagBank." },
            { "invalid_request_body", "Erros de sintaxe no corpo da requisicao." },
            { "field_cannot_be_empty", "Campo nao pode ser vazio." },
            { "invalid_length", "Campo com tamanho invalido." },
            { "invalid_list_element_length", "Lista contem elemento com tamanho invalido." },
            { "invalid_enum", "Valor informado nao e aceito para o campo." },
            { "invalid_format", "Campo com formato invalido." },
            { "invalid_value", "Campo com valor invalido." },
            { "invalid_list_element_value", "Lista contem elemento com valor invalido." },
            { "invalid_shipping_config", "Configuracao de shipping invalida." },
            { "checkout_not_found", "Checkout nao encontrado." },
            { "checkout_expired", "Checkout expirado." },
            { "invalid_discount_value", "Valor de desconto invalido." },
            { "invalid_cart_total_value", "Valor total do carrinho excede o maximo permitido." },
            { "invalid_calculate_shipping_config", "Nao e possivel calcular frete com o tipo informado." },
            { "inconsistent_brand_configurations", "Configuracao de bandeiras duplicada." },
            { "invalid_payment_method", "Meio de pagamento informado nao suporta configuracao." },
            { "field_brands_is_not_compatible_with_payment_method", "Meio de pagamento informado nao possui bandeiras." },
            { "invalid_config_option", "Opcao de configuracao de pagamento invalida." },
            { "repeated_options", "Configuracao de pagamento repetida." },
            { "inconsistent_checkout_payment_method_configs", "Configuracoes de meio de pagamento conflitantes." },
            { "invalid_fixed_shipping_configuration", "Frete fixo exige valor informado." },
            { "invalid_unmodifiable_address", "Endereco deve estar completo quando nao for modificavel." },
            { "recurrent_checkout_disabled", "Checkout recorrente desativado." },
            { "more_than_one_item_not_allowed_for_recurrence", "Checkout recorrente nao pode ter mais de um item." },
            { "shipping_type_not_allowed_for_recurrence", "Checkout recorrente aceita apenas frete fixo ou gratis." },
            { "payment_method_not_allowed_for_recurrence", "Checkout recorrente aceita apenas cartao de credito." },
            { "installments_not_allowed_for_recurrence", "Checkout recorrente nao aceita parcelamento." },
            { "parameter_required_missing", "Parametro obrigatorio nao informado." },
            { "parameter_required_empty", "Parametro obrigatorio nao informado." },
            { "invalid_id", "Identificador informado nao encontrado." },
            { "invalid_amount", "Valor informado invalido." },
            { "invalid_min_receivers", "Informe pelo menos dois recebedores no split." },
            { "invalid_max_receivers", "A transacao deve ter 2 recebedores." },
            { "invalid_receivers_list", "Lista de recebedores invalida." },
            { "seller_account_required", "Um ou mais recebedores nao podem receber pagamentos." },
            { "account_inactive", "Um ou mais recebedores estao inativos." },
            { "forbidden", "Operacao nao autorizada." },
            { "invalid_parameter", "Parametro invalido." },
            { "amount_too_large", "Somatorio dos valores/percentuais nao confere com o total." },
            { "amount_too_smal", "Somatorio dos valores/percentuais nao confere com o total." },
            { "amount_too_small", "Somatorio dos valores/percentuais nao confere com o total." },
            { "payment_methods_is_required", "Parametro payment_methods e obrigatorio." },
            { "payment_methods_is_invalid", "Parametro payment_methods invalido." },
            { "max_installments_no_interest_must_not_be_1", "max_installments_no_interest deve ser 0 ou maior que 1." },
            { "max_installments_no_interest_outside_range", "max_installments_no_interest deve estar entre 0 e 12." },
            { "max_installments_no_interest_is_invalid", "max_installments_no_interest invalido." },
            { "max_installments_outside_range", "max_installments deve estar entre 1 e 12." },
            { "max_installments_is_invalid", "max_installments invalido." },
            { "credit_card_bin_invalid_length", "BIN do cartao deve ter 6 ou 8 digitos." },
            { "credit_card_bin_is_invalid", "BIN do cartao invalido." },
            { "value_is_required", "Parametro value e obrigatorio." },
            { "value_is_invalid", "Parametro value invalido." },
            { "credit_card_bin_data_not_found", "BIN do cartao nao encontrado." },
            { "fees_not_configured", "Nao ha plano de parcelamento configurado para este parametro." },
            { "internal_server_error", "Erro interno no PagSeguro/PagBank." },
            { "card_cannot_be_stored", "Cartao nao pode ser armazenado." },
            { "card_brand_not_supported", "Bandeira do cartao nao suportada." },
            { "payment_method_not_supported", "Meio de pagamento nao suportado." },
            { "number_is_required", "Numero do cartao e obrigatorio." },
            { "number_is_invalid", "Numero do cartao invalido." },
            { "number_invalid_length", "Numero do cartao deve ter entre 14 e 19 digitos." },
            { "exp_month_is_required", "Mes de expiracao e obrigatorio." },
            { "exp_year_is_required", "Ano de expiracao e obrigatorio." },
            { "exp_year_is_invalid", "Ano de expiracao invalido." },
            { "exp_year_invalid_length", "Ano de expiracao deve ter 4 digitos." },
            { "security_code_is_required", "Codigo de seguranca e obrigatorio." },
            { "security_code_is_invalid", "Codigo de seguranca invalido." },
            { "security_code_invalid_length", "Codigo de seguranca deve ter 3 ou 4 digitos." },
            { "INVALID_NUMBER", "Numero do cartao invalido." },
            { "INVALID_SECURITY_CODE", "Codigo de seguranca invalido." },
            { "INVALID_EXPIRATION_MONTH", "Mes de expiracao invalido." },
            { "INVALID_EXPIRATION_YEAR", "Ano de expiracao invalido." },
            { "INVALID_PUBLIC_KEY", "Public key invalida." },
            { "INVALID_HOLDER", "Titular do cartao invalido." }
        };

        /// <summary>
        /// Table keyed by the error description text, consulted only when the code table gave
        /// nothing. Some tokens, such as access_denied and internal_server_error, appear in both
        /// tables with identical messages, so they translate the same whether the reply puts them
        /// in the code or in the description field.
        /// </summary>
        private static readonly Dictionary<string, string> _porDescricao = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "required_parameter", "Parametro obrigatorio nao informado." },
            { "invalid_parameter", "Parametro invalido." },
            { "parameter_unknow", "Parametro desconhecido ou nao esperado." },
            { "rate_limit", "Limite de uso da API excedido." },
            { "idempotency_key_in_use", "Chave de idempotencia ja esta em uso." },
            { "unabled_capture", "Captura nao permitida para este status/transacao." },
            { "unabled_refund", "Reembolso nao permitido ou valor acima do permitido." },
            { "refund_temporarily_unavailable", "Reembolso temporariamente indisponivel. Tente novamente mais tarde." },
            { "wallet_key_already_used", "Wallet key ja utilizada em outra transacao." },
            { "invalid_authorization_header", "Credencial invalida. Verifique o header Authorization." },
            { "allowlist_access_required", "Acesso nao liberado (allowlist). Contate o PagBank." },
            { "access_denied", "Acesso negado. Contate o PagBank." },
            { "invalid_request_body", "Erros de sintaxe no corpo da requisicao." },
            { "internal_server_error", "Erro interno no PagSeguro/PagBank." }
        };

        /// <summary>
        /// Returns the message for a code, else for a description, else null. Trace: ('40002',
        /// anything) gives the invalid-parameter text from the code table; ('99999', 'RATE_LIMIT')
        /// misses by code, then matches rate_limit case-insensitively; (null, ' ') returns null
        /// without any lookup.
        /// </summary>
        public static string ObterDescricao(string code, string description)
        {
            // The blank check runs before TryGetValue because Dictionary throws
            // ArgumentNullException on a null key; whitespace-only codes are skipped too, so they
            // fall through to the description lookup.
            if (!string.IsNullOrWhiteSpace(code) && _porCodigo.TryGetValue(code, out var porCodigo))
            {
                return porCodigo;
            }

            // Reached only when the code was blank or unknown; the same null guard applies to the
            // description.
            if (!string.IsNullOrWhiteSpace(description) && _porDescricao.TryGetValue(description, out var porDescricao))
            {
                return porDescricao;
            }

            // Null, not an empty string, signals that no translation exists, so callers can test
            // for it and keep the gateway's original text or a default.
            return null;
        }
    }
}
