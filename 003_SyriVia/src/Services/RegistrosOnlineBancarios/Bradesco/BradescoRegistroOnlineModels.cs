/*
 * Checks a Bradesco title-registration request before it is sent, and builds a diagnostic summary
 * of that request. Validate passes each field to small private helpers that append a message to a
 * shared list instead of throwing, so one call reports every problem at once. It then throws a
 * single exception built from the distinct messages. The diagnostic summary gives lengths and
 * yes/no flags for payer fields and prints the title number, dates and amount as they are.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace SyriVia.Services.RegistrosOnlineBancarios.Bradesco
{
    public class BradescoRegistroOnlineResponse
    {
        /// <summary>
        /// Each property is a plain string, and nothing here parses or checks these values.
        /// </summary>
        public string cdErro { get; set; }
        public string msgErro { get; set; }
        public string nuTituloGerado { get; set; }
        public string statusTitulo { get; set; }
        public string descStatusTitulo { get; set; }
        public string linhaDigitavel { get; set; }
        public string cdBarras { get; set; }
    }

    /// <summary>
    /// Deriving from InvalidOperationException means handlers that catch that base type also catch
    /// this one.
    /// </summary>
    internal sealed class BradescoPayloadValidationException : InvalidOperationException
    {
        public BradescoPayloadValidationException(string message) : base(message) { }
    }

    internal static class BradescoRegistroRequestValidator
    {
        public static void Validate(BradescoTituloRegistroRequest payload)
        {
            // A null payload throws at once, because every later check reads a property of it.
            if (payload == null) throw new BradescoPayloadValidationException("Cadastro/payload Bradesco invalido: payload nao informado.");
            var errors = new List<string>();

            // The root accepts either 8 or 9 digits: "12345678" passes, while "1234567" adds "deve
            // possuir 8 ou 9 caracteres".
            RequiredNumeric(payload.nuCPFCNPJ, "raiz do CPF/CNPJ do beneficiario", errors, 8, 9);
            RequiredNumeric(payload.filialCPFCNPJ, "filial do CPF/CNPJ do beneficiario", errors, 4);
            RequiredNumeric(payload.ctrlCPFCNPJ, "controle do CPF/CNPJ do beneficiario", errors, 2);
            RequiredLength(payload.cdTipoAcesso, "tipo de acesso", 1, errors);
            RequiredLength(payload.idProduto, "produto", 2, errors);
            RequiredNumeric(payload.nuNegociacao, "numero da negociacao", errors, 18);
            RequiredNumeric(payload.cdBanco, "codigo do banco", errors, 3);
            RequiredNumeric(payload.tpRegistro, "tipo de registro", errors, 3);
            RequiredNumericRange(payload.nuTitulo, "Nosso Numero", 1, 11, errors);
            RequiredNumericRange(payload.nuCliente, "numero do cliente", 1, 10, errors);
            var emissao = RequiredDate(payload.dtEmissaoTitulo, "data de emissao", errors);
            var vencimento = RequiredDate(payload.dtVencimentoTitulo, "data de vencimento", errors);
            // Dates are compared only when both parsed, since RequiredDate returns
            // DateTime.MinValue on failure and has already recorded that error.
            if (emissao != DateTime.MinValue && vencimento != DateTime.MinValue && vencimento.Date < emissao.Date)
                errors.Add("data de vencimento anterior a data de emissao");
            RequiredLength(payload.tpVencimento, "tipo de vencimento", 1, errors);
            RequiredPositiveNumeric(payload.vlNominalTitulo, "valor nominal", 17, errors);
            RequiredLength(payload.cdEspecieTitulo, "especie do titulo", 2, errors);
            RequiredText(payload.nomePagador, "nome do pagador", 70, errors);
            RequiredText(payload.logradouroPagador, "logradouro do pagador", 40, errors);
            RequiredText(payload.nuLogradouroPagador, "numero do endereco do pagador", 10, errors);
            RequiredNumeric(payload.cepPagador, "CEP do pagador", errors, 5);
            RequiredNumeric(payload.complementoCepPagador, "complemento do CEP do pagador", errors, 3);
            // These lines repeat the length checks above with different wording, so a 4-digit CEP
            // adds two messages and Distinct keeps both. The value is not trimmed here, so a CEP
            // with surrounding spaces passes RequiredNumeric but still fails this check.
            if ((payload.cepPagador ?? string.Empty).Length != 5) errors.Add("CEP do pagador deve possuir exatamente 5 digitos");
            if ((payload.complementoCepPagador ?? string.Empty).Length != 3) errors.Add("complemento do CEP do pagador deve possuir exatamente 3 digitos");
            RequiredText(payload.bairroPagador, "bairro do pagador", 40, errors);
            RequiredText(payload.municipioPagador, "municipio do pagador", 30, errors);
            RequiredText(payload.ufPagador, "UF do pagador", 2, errors, exactLength: true);
            // Indicator "1" requires an 11-digit document and "2" requires 14 digits. Any other
            // indicator skips the document check and records only this error.
            if (payload.cdIndCpfcnpjPagador != "1" && payload.cdIndCpfcnpjPagador != "2")
                errors.Add("indicador de CPF/CNPJ do pagador invalido");
            else RequiredNumeric(payload.nuCpfcnpjPagador, "CPF/CNPJ do pagador", errors, payload.cdIndCpfcnpjPagador == "1" ? 11 : 14);
            // The optional fields are checked only when they are not blank, and each check covers
            // only digits and maximum length.
            OptionalNumeric(payload.vlDesconto1, "valor do desconto", 17, errors);
            OptionalDate(payload.dataLimiteDesconto1, "data limite do desconto", errors);
            OptionalNumeric(payload.qtdeDiasMulta, "dias para multa", 3, errors);
            OptionalNumeric(payload.percentualMulta, "percentual de multa", 8, errors);
            OptionalNumeric(payload.vlMulta, "valor da multa", 17, errors);
            OptionalNumeric(payload.qtdeDiasJuros, "dias para juros", 2, errors);
            OptionalNumeric(payload.percentualJuros, "percentual de juros", 8, errors);
            OptionalNumeric(payload.vlJuros, "valor dos juros", 17, errors);
            // Distinct drops identical messages before they are joined with "; ", so a message is
            // never repeated in the exception text.
            if (errors.Count > 0) throw new BradescoPayloadValidationException("Cadastro/payload Bradesco invalido: " + string.Join("; ", errors.Distinct()) + ".");
        }

        /// <summary>
        /// Payer name, document and address appear only as trimmed lengths or presence flags.
        /// Missing title number, dates and amount show as "--".
        /// </summary>
        public static string BuildSanitizedDiagnostics(BradescoTituloRegistroRequest payload)
        {
            if (payload == null) return "Payload indisponivel para diagnostico.";
            return string.Join("; ",
                "NossoNumero=" + (payload.nuTitulo ?? "--"),
                "NomeCaracteres=" + Length(payload.nomePagador),
                "DocumentoDigitos=" + Length(payload.nuCpfcnpjPagador),
                "LogradouroCaracteres=" + Length(payload.logradouroPagador),
                "NumeroEnderecoInformado=" + YesNo(payload.nuLogradouroPagador),
                "CepDigitos=" + (Length(payload.cepPagador) + Length(payload.complementoCepPagador)),
                "BairroCaracteres=" + Length(payload.bairroPagador),
                "MunicipioCaracteres=" + Length(payload.municipioPagador),
                "UfCaracteres=" + Length(payload.ufPagador),
                "Emissao=" + (payload.dtEmissaoTitulo ?? "--"),
                "Vencimento=" + (payload.dtVencimentoTitulo ?? "--"),
                "ValorCentavos=" + (payload.vlNominalTitulo ?? "--"));
        }

        /// <summary>
        /// Trims before counting, so null or whitespace-only input counts as 0.
        /// </summary>
        private static int Length(string value) => (value ?? string.Empty).Trim().Length;
        private static string YesNo(string value) => string.IsNullOrWhiteSpace(value) ? "Nao" : "Sim";

        private static void RequiredLength(string value, string field, int length, ICollection<string> errors)
        {
            // Only the trimmed length is checked, not which characters are used: " 01 " passes for
            // length 2, while a whitespace-only value fails.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length != length) errors.Add($"{field} deve possuir {length} caracteres");
        }

        private static void RequiredText(string value, string field, int maxLength, ICollection<string> errors, bool exactLength = false)
        {
            var length = Length(value);
            // A missing value returns early, so each field produces at most one message.
            if (length == 0) { errors.Add(field + " nao informado"); return; }
            // With exactLength the limit must be matched exactly; otherwise it is only an upper
            // bound.
            if ((exactLength && length != maxLength) || (!exactLength && length > maxLength))
                errors.Add(exactLength ? $"{field} deve possuir {maxLength} caracteres" : $"{field} excede {maxLength} caracteres");
        }

        private static void RequiredNumeric(string value, string field, ICollection<string> errors, params int[] validLengths)
        {
            var normalized = (value ?? string.Empty).Trim();
            // An empty value fails as non-numeric and returns before the length check.
            // char.IsDigit also accepts Unicode decimal digits outside 0-9.
            if (normalized.Length == 0 || normalized.Any(character => !char.IsDigit(character)))
            {
                errors.Add(field + " deve conter somente numeros");
                return;
            }
            // With no lengths given, only the digit check applies.
            if (validLengths != null && validLengths.Length > 0 && !validLengths.Contains(normalized.Length))
                errors.Add(field + " deve possuir " + string.Join(" ou ", validLengths) + " caracteres");
        }

        private static void RequiredNumericRange(string value, string field, int minLength, int maxLength, ICollection<string> errors)
        {
            var normalized = (value ?? string.Empty).Trim();
            // Length and digit failures share one combined message.
            if (normalized.Length < minLength || normalized.Length > maxLength || normalized.Any(character => !char.IsDigit(character)))
                errors.Add($"{field} deve conter somente numeros e possuir entre {minLength} e {maxLength} caracteres");
        }

        private static void RequiredPositiveNumeric(string value, string field, int maxLength, ICollection<string> errors)
        {
            var normalized = (value ?? string.Empty).Trim();
            // A value of at most 17 digits always fits in a long, so TryParse fails here only on
            // unexpected input. The numeric <= 0 test rejects all-zero strings such as "000",
            // while "1500" parses to 1500 and passes.
            if (normalized.Length == 0 || normalized.Length > maxLength || normalized.Any(character => !char.IsDigit(character)) || !long.TryParse(normalized, out var numeric) || numeric <= 0)
                errors.Add($"{field} deve ser numerico, positivo e possuir no maximo {maxLength} caracteres");
        }

        private static DateTime RequiredDate(string value, string field, ICollection<string> errors)
        {
            // Only the exact dd.MM.yyyy pattern is accepted: "31.12.2024" parses, but "2024-12-31"
            // or a null value records an error.
            if (DateTime.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return date;
            errors.Add(field + " invalida");
            // MinValue acts as the failure marker that Validate checks before comparing dates.
            return DateTime.MinValue;
        }

        private static void OptionalDate(string value, string field, ICollection<string> errors)
        {
            // The parsed date is discarded; this only records an error when a non-blank value does
            // not parse.
            if (!string.IsNullOrWhiteSpace(value)) RequiredDate(value, field, errors);
        }

        private static void OptionalNumeric(string value, string field, int maxLength, ICollection<string> errors)
        {
            // Null or whitespace means the field is absent and no error is added.
            if (string.IsNullOrWhiteSpace(value)) return;
            var normalized = value.Trim();
            if (normalized.Length > maxLength || normalized.Any(character => !char.IsDigit(character)))
                errors.Add($"{field} deve conter somente numeros e possuir no maximo {maxLength} caracteres");
        }
    }
}
