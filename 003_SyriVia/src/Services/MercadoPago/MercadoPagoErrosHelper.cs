/*
 * Maps error codes from a payment API to short human-readable descriptions, held in one static
 * dictionary built once when the type is first used. Callers pass a raw code to
 * ObterDescricaoErroIntegracao and get the matching text back. When the code is blank or not in
 * the table they get null, so each caller must supply its own fallback message.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.MercadoPago
{
    public static class MercadoPagoErrosHelper
    {
        /// <summary>
        /// Keys are compared with StringComparer.OrdinalIgnoreCase, so "ORDER_NOT_FOUND" and
        /// "order_not_found" reach the same entry with no culture-specific casing rules. The
        /// collection initializer calls Add, so a duplicate key here would throw during type
        /// initialization and every later use of the class would fail. The table mixes named codes
        /// with the status text "401", so a caller can look up either form. Only the field
        /// reference is readonly; the dictionary itself can still be changed from inside the class.
        /// </summary>
        private static readonly Dictionary<string, string> _errosIntegracao =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "json_syntax_error", "JSON invalido na requisicao." },
                { "required_properties", "Campos obrigatorios ausentes na requisicao." },
                { "unsupported_properties", "Propriedades nao suportadas na requisicao." },
                { "minimum_properties", "Quantidade minima de propriedades nao atendida." },
                { "property_type", "Tipo de propriedade invalido." },
                { "property_value", "Valor de propriedade invalido." },
                { "maximum_items", "Quantidade maxima de itens excedida." },
                { "minimum_items", "Quantidade minima de itens nao atendida." },
                { "invalid_path_param", "Parametro de caminho invalido." },
                { "invalid_properties", "Propriedades invalidas ou mal formadas." },
                { "empty_required_header", "Header obrigatorio vazio." },
                { "invalid_idempotency_key_length", "X-Idempotency-Key com tamanho invalido (1 a 64 caracteres)." },
                { "order_builder_without_transactions", "Order sem transacoes." },
                { "invalid_order_mode_for_operation", "Modo da order invalido para a operacao." },
                { "invalid_order_type", "Tipo da order invalido." },
                { "invalid_transaction_id", "ID da transacao invalido." },
                { "exceeded_number_of_transactions", "A order aceita no maximo 1 transacao." },
                { "invalid_email_for_sandbox", "Email invalido para sandbox. Use @testuser.com." },
                { "order_invalid_sponsor_id", "Sponsor ID da order invalido." },
                { "invalid_header_value", "Caller_id nao encontrado." },
                { "401", "Access Token invalido." },
                { "invalid_credentials", "Credenciais invalidas para o ambiente informado." },
                { "failed", "Falha no processamento de uma das transacoes." },
                { "order_not_found", "Order nao encontrada." },
                { "transaction_not_found", "Transacao nao encontrada." },
                { "cannot_refund_order", "Order nao permite reembolso." },
                { "cannot_capture_order", "Order nao permite captura (processing_mode deve ser automatic)." },
                { "cannot_cancel_order", "Order nao permite cancelamento." },
                { "already_queued_order_for_device", "Ja existe order pendente para o dispositivo informado." },
                { "idempotency_key_already_used", "X-Idempotency-Key ja utilizada." },
                { "operation_not_supported", "Operacao nao suportada." },
                { "order_already_refunded", "Order ja reembolsada." },
                { "order_already_cancelled", "Order ja cancelada." },
                { "order_refund_already_in_process", "Reembolso total ja em processamento." },
                { "resource_locked", "Chave de idempotencia temporariamente bloqueada." },
                { "idempotency_validation_failed", "Falha ao validar idempotencia. Tente com uma nova chave." },
                { "internal_error", "Erro interno do MercadoPago. Tente novamente mais tarde." }
            };

        /// <summary>
        /// Returns the description for the given code or null when nothing matches, so null and
        /// unknown input give null rather than an exception.
        /// </summary>
        public static string ObterDescricaoErroIntegracao(string codigo)
        {
            // Null, empty and whitespace-only codes return null before the lookup, because
            // TryGetValue would throw on a null key.
            if (string.IsNullOrWhiteSpace(codigo))
                return null;

            // Surrounding whitespace is trimmed first, so " resource_locked " finds the same text
            // as "resource_locked". Inner spaces are kept and make the lookup miss, as does any
            // code that is not a key, such as "400".
            return _errosIntegracao.TryGetValue(codigo.Trim(), out var descricao)
                ? descricao
                : null;
        }
    }
}
