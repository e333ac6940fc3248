/*
 * Decides whether to warn about an A1 certificate's expiry and builds the warning texts. Criar
 * counts whole calendar days from today to the expiry date. Only when that count is one of the
 * fixed alert days does it set severity, short message, title, email subject and HTML message
 * through the private text builders. CriarComplementoHtml then prefixes the HTML message so it can
 * be appended to a sentence already on screen. Without a date, or on a day that is not an alert
 * day, the result keeps DeveAvisar false and empty texts.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.Certificados
{
    /// <summary>
    /// Centraliza o cálculo do aviso de validade do certificado A1.
    /// </summary>
    public static class CertificadoValidadeAvisoHelper
    {
        /// <summary>
        /// Day counts that trigger a warning: positive is before expiry, zero is expiry day,
        /// negative is after. Any other count, such as 20 or -6, gives no warning, so warnings run
        /// from 60 days before expiry to 5 days after and then stop.
        /// </summary>
        private static readonly HashSet<int> DiasAviso = new HashSet<int>
        {
            60,
            45,
            30,
            15,
            10,
            5,
            4,
            3,
            2,
            1,
            0,
            -1,
            -2,
            -3,
            -4,
            -5
        };

        #region Criação de aviso

        public static CertificadoValidadeAviso Criar(DateTime? validade)
        {
            // Uses the local current date; the two-argument overload lets a caller supply a fixed
            // day instead.
            return Criar(validade, DateTime.Today);
        }

        public static CertificadoValidadeAviso Criar(DateTime? validade, DateTime hoje)
        {
            // The date and its formatted text are filled before any check, so they appear on the
            // result even when no warning follows.
            var aviso = new CertificadoValidadeAviso
            {
                Validade = validade,
                ValidadeFormatada = Email.EmailDateFormatter.FormatDateTime(validade, true, string.Empty)
            };

            // Without a date, DiasParaVencimento stays null and DeveAvisar stays false.
            if (!validade.HasValue)
            {
                return aviso;
            }

            // Only the date parts are subtracted, so time of day is ignored: expiry ten days ahead
            // at 23:59, checked today at 08:00, gives 10.
            var dias = (validade.Value.Date - hoje.Date).Days;
            // Stored before the alert-day check, so every dated result carries the count, even one
            // that gives no warning.
            aviso.DiasParaVencimento = dias;

            if (!DiasAviso.Contains(dias))
            {
                return aviso;
            }

            aviso.DeveAvisar = true;
            // Only already-expired counts are "danger"; expiry day (0) is still "warning".
            aviso.Severidade = dias < 0 ? "danger" : "warning";
            aviso.MensagemCurta = CriarMensagemCurta(dias);
            aviso.Titulo = CriarTitulo(dias);
            aviso.AssuntoEmail = aviso.Titulo;
            // The formatted date is passed so the HTML can quote it.
            aviso.MensagemHtml = CriarMensagemHtml(dias, aviso.ValidadeFormatada);

            return aviso;
        }

        /// <summary>
        /// Retorna a mensagem em HTML pronta para ser anexada ao final de uma frase existente na tela.
        /// </summary>
        public static string CriarComplementoHtml(CertificadoValidadeAviso aviso)
        {
            // A null or non-warning result yields an empty string, so callers can append it
            // unconditionally.
            if (aviso == null || !aviso.DeveAvisar)
            {
                return string.Empty;
            }

            return "<br/><br/><strong>Atenção:</strong> " + aviso.MensagemHtml;
        }

        #endregion

        #region Textos

        private static string CriarMensagemCurta(int diasParaVencimento)
        {
            if (diasParaVencimento > 0)
            {
                // Singular wording only for exactly one day: 1 gives "Vence em 1 dia", 15 gives
                // "Vence em 15 dias".
                return diasParaVencimento == 1 ? "Vence em 1 dia" : $"Vence em {diasParaVencimento} dias";
            }

            if (diasParaVencimento == 0)
            {
                return "Vence hoje";
            }

            // Negative counts are turned positive: -3 gives "Expirado há 3 dias".
            var diasVencido = Math.Abs(diasParaVencimento);
            return diasVencido == 1 ? "Expirado há 1 dia" : $"Expirado há {diasVencido} dias";
        }

        private static string CriarTitulo(int diasParaVencimento)
        {
            if (diasParaVencimento > 0)
            {
                return diasParaVencimento == 1
                    ? "Certificado digital vence em 1 dia"
                    : $"Certificado digital vence em {diasParaVencimento} dias";
            }

            if (diasParaVencimento == 0)
            {
                return "Certificado digital vence hoje";
            }

            var diasVencido = Math.Abs(diasParaVencimento);
            return diasVencido == 1
                ? "Certificado digital expirou há 1 dia"
                : $"Certificado digital expirou há {diasVencido} dias";
        }

        private static string CriarMensagemHtml(int diasParaVencimento, string validadeFormatada)
        {
            // The validity sentence is added only when the formatted date has non-whitespace text;
            // the text is inserted into the HTML as is.
            var validade = string.IsNullOrWhiteSpace(validadeFormatada)
                ? string.Empty
                : " Validade: <strong>" + validadeFormatada + "</strong>.";

            if (diasParaVencimento > 0)
            {
                var prazo = diasParaVencimento == 1 ? "em 1 dia" : $"em {diasParaVencimento} dias";
                return $"Seu certificado digital vence {prazo}." + validade + " Acesse as configurações de certificado para renovar ou atualizar o arquivo.";
            }

            if (diasParaVencimento == 0)
            {
                return "Seu certificado digital vence hoje." + validade + " Acesse as configurações de certificado para renovar ou atualizar o arquivo.";
            }

            var diasVencido = Math.Abs(diasParaVencimento);
            var prazoVencido = diasVencido == 1 ? "há 1 dia" : $"há {diasVencido} dias";
            // After expiry the closing sentence asks to regularize invoice emission instead of
            // renewing the file.
            return $"Seu certificado digital expirou {prazoVencido}." + validade + " Acesse as configurações de certificado para regularizar a emissão das notas fiscais.";
        }

        #endregion
    }
}
