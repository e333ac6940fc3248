namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    /// <summary>
    /// Limits of the NFCom additional information kept in the settings.
    /// </summary>
    public static class NFModelo62AdditionalInfoPolicy
    {
        /// <summary>Size of the ConfiguracoesNF62.ObservacaoPadrao column (VarChar(3000)).</summary>
        public const int MaxObservacao = 3000;

        /// <summary>
        /// Cuts the default note to the column size; null stays null and shorter text is kept as
        /// it is.
        /// </summary>
        public static string TruncateObservacao(string observacao)
        {
            return observacao != null && observacao.Length > MaxObservacao
                ? observacao.Substring(0, MaxObservacao)
                : observacao;
        }
    }
}
