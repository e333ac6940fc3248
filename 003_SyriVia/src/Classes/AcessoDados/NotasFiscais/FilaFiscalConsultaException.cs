/*
 * Holds a send-attempt result with flags derived from its status. It also defines an exception
 * that builds a one-line message from a company id, an operation name, an elapsed time and error
 * text, and keeps the first three as properties.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais
{
    public sealed class TentativaEnvioOperacaoResultado
    {
        public TentativaEnvioOperacaoStatus Status { get; set; }
        public string Mensagem { get; set; } = string.Empty;
        public bool AutorizacaoJaFinalizada { get; set; }
        public bool EnvioAnteriorSubstituido { get; set; }

        /// <summary>
        /// An Idempotente status also counts as success, so checking Sucesso covers it without a
        /// separate test. Conflito and AutorizacaoPersistidaDivergente count as failure.
        /// </summary>
        public bool Sucesso =>
            Status == TentativaEnvioOperacaoStatus.Sucesso ||
            Status == TentativaEnvioOperacaoStatus.Idempotente;

        public bool Idempotente => Status == TentativaEnvioOperacaoStatus.Idempotente;

        public bool Conflito => Status == TentativaEnvioOperacaoStatus.Conflito;

        public bool AutorizacaoPersistidaDivergente =>
            Status == TentativaEnvioOperacaoStatus.AutorizacaoPersistidaDivergente;
    }

    public sealed class FilaFiscalConsultaException : Exception
    {
        public FilaFiscalConsultaException(
            int empresaID,
            string operacao,
            TimeSpan duracao,
            string detalheInterno)
            : base(CriarMensagem(empresaID, operacao, duracao, detalheInterno))
        {
            EmpresaID = empresaID;
            // Null becomes an empty string for the property; the message interpolation also prints
            // a null operacao as empty.
            Operacao = operacao ?? string.Empty;
            Duracao = duracao;
        }

        public int EmpresaID { get; }
        public string Operacao { get; }
        public TimeSpan Duracao { get; }

        private static string CriarMensagem(
            int empresaID,
            string operacao,
            TimeSpan duracao,
            string detalheInterno)
        {
            // CR and LF each become a space before trimming, which keeps the message on one line;
            // "a\r\nb" becomes "a  b", with two spaces. detalheInterno appears only in the
            // message, never in a property.
            string detalheLimpo = (detalheInterno ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            // Milliseconds are rounded to a whole number, so a duration of 1234.6 ms prints as
            // DuracaoMs=1235.
            return $"Fila fiscal indisponivel. EmpresaID={empresaID}; Operacao={operacao}; " +
                   $"DuracaoMs={duracao.TotalMilliseconds:0}; Erro={detalheLimpo}";
        }
    }
}
