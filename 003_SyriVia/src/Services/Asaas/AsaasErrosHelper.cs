/*
 * Translates Asaas API error codes and payment statuses into the application's Portuguese messages
 * and internal status values, and answers card and status rules. ObterMensagemClientePrincipal
 * picks one error from an AsException using a fixed priority list and resolves its text through
 * ObterDescricaoErro. ObterStatusInterno reads the status table, while the two StatusPermite
 * checks use their own fixed lists. Every lookup ignores case, and blank or unknown inputs fall
 * back to generic messages or neutral values instead of throwing.
 */
using System.Linq;
using System.Text.RegularExpressions;
using SyriVia.Services.Asaas.SDK;

namespace SyriVia.Services.Asaas
{
    public static class AsaasErrosHelper
    {
        /// <summary>
        /// Keys are matched case-insensitively, so INVALID_EMAIL finds the same entry as
        /// invalid_email.
        /// </summary>
        private static readonly Dictionary<string, string> _erros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["invalid_access_token"] = "Access token do Asaas invalido.",
            ["unauthorized"] = "Nao foi possivel autenticar no Asaas.",
            ["invalid_customer"] = "Cliente invalido para a operacao no Asaas.",
            ["customer_not_found"] = "Cliente nao encontrado no Asaas.",
            ["invalid_payment"] = "Pagamento invalido no Asaas.",
            ["payment_not_found"] = "Pagamento nao encontrado no Asaas.",
            ["invalid_credit_card"] = "Dados do cartao invalidos.",
            ["credit_card_tokenization_disabled"] = "A tokenizacao de cartao nao esta habilitada nesta conta do Asaas.",
            ["invalid_remote_ip"] = "IP remoto nao informado ou invalido.",
            ["invalid_due_date"] = "Data de vencimento invalida.",
            ["webhook_not_found"] = "Webhook nao encontrado no Asaas.",
            ["invalid_name"] = "O nome informado e invalido.",
            ["invalid_email"] = "O e-mail informado e invalido.",
            ["invalid_phone"] = "O telefone informado e invalido.",
            ["invalid_mobilePhone"] = "O celular informado e invalido.",
            ["invalid_cpfCnpj"] = "O CPF/CNPJ informado e invalido.",
            ["invalid_postalCode"] = "O CEP informado e invalido.",
            ["invalid_address"] = "O endereco informado e invalido.",
            ["invalid_addressNumber"] = "O numero do endereco informado e invalido.",
            ["invalid_complement"] = "O complemento informado e invalido.",
            ["invalid_province"] = "A cidade informada e invalida.",
            ["invalid_state"] = "O estado informado e invalido.",
            ["invalid_personType"] = "O tipo de pessoa informado e invalido.",
            ["invalid_value"] = "O valor informado e invalido.",
            ["invalid_description"] = "A descricao informada e invalida.",
            ["invalid_externalReference"] = "A referencia informada e invalida.",
            ["invalid_billingType"] = "O tipo de cobranca informado e invalido.",
            ["invalid_creditCardHolderInfo"] = "Os dados do titular do cartao sao invalidos.",
            ["invalid_creditCardToken"] = "O token do cartao informado e invalido."
        };

        /// <summary>
        /// Order decides which error the customer sees: the earliest code here that appears
        /// anywhere in the exception's errors wins, wherever it sits in that list.
        /// </summary>
        private static readonly string[] _prioridadeErrosCliente = new[]
        {
            "invalid_mobilePhone",
            "invalid_phone",
            "invalid_email",
            "invalid_cpfCnpj",
            "invalid_name",
            "invalid_credit_card",
            "invalid_creditCardHolderInfo",
            "invalid_postalCode",
            "invalid_address",
            "invalid_addressNumber",
            "invalid_complement",
            "invalid_province",
            "invalid_state",
            "invalid_due_date",
            "invalid_billingType",
            "invalid_value",
            "invalid_description",
            "invalid_externalReference"
        };

        /// <summary>
        /// Maps each Asaas payment status to an internal code, a display label, whether deleting is
        /// allowed, and a DarBaixa flag that is set only for the paid statuses. Statuses share
        /// codes: PENDING and OVERDUE both map to 1, and the four received variants map to 2.
        /// </summary>
        private static readonly Dictionary<string, (int Codigo, string Mensagem, bool PermiteDeletar, bool DarBaixa)> _status = new Dictionary<string, (int, string, bool, bool)>(StringComparer.OrdinalIgnoreCase)
        {
            ["PENDING"] = (1, "Aguardando pagamento", true, false),
            ["OVERDUE"] = (1, "Aguardando pagamento", true, false),
            ["BANK_PROCESSING"] = (4, "Em analise", true, false),
            ["AWAITING_RISK_ANALYSIS"] = (4, "Em analise", true, false),
            ["AUTHORIZED"] = (4, "Em analise", true, false),
            ["AWAITING_CHARGEBACK_REVERSAL"] = (4, "Em analise", true, false),
            ["CONFIRMED"] = (2, "Paga", true, true),
            ["RECEIVED"] = (2, "Paga", true, true),
            ["RECEIVED_IN_CASH"] = (2, "Paga", true, true),
            ["DUNNING_RECEIVED"] = (2, "Paga", true, true),
            ["CHARGEBACK_DISPUTE"] = (5, "Em disputa", true, false),
            ["REFUND_REQUESTED"] = (6, "Devolvida", false, false),
            ["REFUND_IN_PROGRESS"] = (6, "Devolvida", false, false),
            ["CHARGEBACK_REQUESTED"] = (6, "Devolvida", false, false),
            ["REFUNDED"] = (7, "Cancelada", false, false),
            ["REPROVED_BY_RISK_ANALYSIS"] = (7, "Recusada", false, false),
            ["CANCELLED"] = (7, "Cancelada", false, false),
            ["DELETED"] = (7, "Cancelada", false, false)
        };

        /// <summary>
        /// A known code returns the table text. Otherwise a non-blank fallback is used, and only
        /// when both are missing does the generic unknown-error text come back.
        /// </summary>
        public static string ObterDescricaoErro(string? codigoErro, string? fallback = null)
        {
            if (!string.IsNullOrWhiteSpace(codigoErro) && _erros.TryGetValue(codigoErro, out var descricao))
            {
                return descricao;
            }

            return string.IsNullOrWhiteSpace(fallback) ? "Erro desconhecido retornado pelo Asaas." : fallback!;
        }

        /// <summary>
        /// With no errors, the exception's own message is used, or a generic text when that message
        /// is blank or the exception is null. For example, errors [invalid_value, invalid_email]
        /// yield the invalid_email message, because invalid_email comes before invalid_value in the
        /// priority list.
        /// </summary>
        public static string ObterMensagemClientePrincipal(AsException? exception)
        {
            if (exception?.Errors == null || exception.Errors.Count == 0)
            {
                return string.IsNullOrWhiteSpace(exception?.Message) ? "Erro ao processar o pagamento no Asaas." : exception.Message;
            }

            foreach (var codigo in _prioridadeErrosCliente)
            {
                var erroCliente = exception.Errors.FirstOrDefault(item => item != null && !string.IsNullOrWhiteSpace(item.Code) &&
                                                                          item.Code.Equals(codigo, StringComparison.OrdinalIgnoreCase));
                if (erroCliente != null)
                {
                    // A non-blank NormalizedMessage wins over the table; otherwise the table is
                    // tried, with the error's Description as the fallback.
                    return string.IsNullOrWhiteSpace(erroCliente.NormalizedMessage)
                        ? ObterDescricaoErro(erroCliente.Code, erroCliente.Description)
                        : erroCliente.NormalizedMessage;
                }
            }

            // No prioritized code matched, so the first non-null error is used with the same
            // message rules.
            var erroGenerico = exception.Errors.FirstOrDefault(item => item != null);
            if (erroGenerico != null)
            {
                return string.IsNullOrWhiteSpace(erroGenerico.NormalizedMessage)
                    ? ObterDescricaoErro(erroGenerico.Code, erroGenerico.Description)
                    : erroGenerico.NormalizedMessage;
            }

            // Reached only when every entry in Errors is null.
            return "Erro ao processar o pagamento no Asaas.";
        }

        /// <summary>
        /// Blank or unmapped statuses return code 0 with both flags false.
        /// </summary>
        public static (int Codigo, string Mensagem, bool PermiteDeletar, bool DarBaixa) ObterStatusInterno(string? status)
        {
            if (!string.IsNullOrWhiteSpace(status) && _status.TryGetValue(status, out var statusInfo))
            {
                return statusInfo;
            }

            return (0, "Status desconhecido", false, false);
        }

        /// <summary>
        /// Answers from its own list of pending and in-analysis statuses rather than from the
        /// PermiteDeletar flag in _status. For example, CONFIRMED has PermiteDeletar true in the
        /// table but returns false here, and editing the table does not change this method.
        /// </summary>
        public static bool StatusPermiteExclusao(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            return status.Equals("PENDING", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("OVERDUE", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("AWAITING_RISK_ANALYSIS", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("AUTHORIZED", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("BANK_PROCESSING", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for the four paid statuses, the same ones that map to code 2; blank input
        /// returns false.
        /// </summary>
        public static bool StatusPermiteEstorno(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            return status.Equals("CONFIRMED", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("RECEIVED", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("RECEIVED_IN_CASH", StringComparison.OrdinalIgnoreCase) ||
                   status.Equals("DUNNING_RECEIVED", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the maximum installment count: 21 for Visa or Mastercard, 12 otherwise. A
        /// non-blank brand decides alone, so any other brand name gives 12 even when the BIN starts
        /// with 4.
        /// </summary>
        public static int ObterLimiteParcelasBandeira(string? cardBrand, string? cartaoBin)
        {
            if (!string.IsNullOrWhiteSpace(cardBrand))
            {
                if (cardBrand.Equals("visa", StringComparison.OrdinalIgnoreCase) ||
                    cardBrand.Equals("mastercard", StringComparison.OrdinalIgnoreCase) ||
                    cardBrand.Equals("master", StringComparison.OrdinalIgnoreCase))
                {
                    return 21;
                }

                return 12;
            }

            // Without a brand, the BIN is reduced to digits and matched against Visa (leading 4)
            // and Mastercard (51–55 or 2221–2720) prefixes. For example, "5412-34" becomes
            // "541234" and prefix 54 gives 21, while "6011" or an empty BIN gives 12.
            var bin = Regex.Replace(cartaoBin ?? string.Empty, "[^0-9]", string.Empty);
            if (bin.StartsWith("4"))
            {
                return 21;
            }

            if (bin.Length >= 2 &&
                int.TryParse(bin.Substring(0, 2), out var prefixo2) &&
                prefixo2 >= 51 &&
                prefixo2 <= 55)
            {
                return 21;
            }

            if (bin.Length >= 4 &&
                int.TryParse(bin.Substring(0, 4), out var prefixo4) &&
                prefixo4 >= 2221 &&
                prefixo4 <= 2720)
            {
                return 21;
            }

            return 12;
        }
    }
}
