namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Monta os recortes SQL internos do espelho DICI do NFCom modelo 62.
    /// </summary>
    internal static class DiciServicoSql62
    {
        /// <summary>
        /// This message is returned when no item in the reference month and year passes the filters
        /// below.
        /// </summary>
        internal const string MensagemSemItensElegiveis = "Arquivo DICI não foi gerado pois não existem itens elegíveis para o DICI nesse mês/ano de referência.";
        private const int TipoBandaPadrao = 1;
        private const int TipoCadastroScm = 2;
        private const int TipoCadastroSva = 3;

        /// <summary>
        /// Verifica se o cadastro possui configurações DICI.
        /// </summary>
        internal static bool TemConfiguracao(
            SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62 cadastro)
        {
            // TipoBanda 1 is the default, so only values above it count as configuration. A record
            // with TipoBanda 1 and every other field at 0 has no DICI configuration.
            return cadastro.TipoBanda > TipoBandaPadrao
                || cadastro.QtdeBanda > 0
                || cadastro.TipoProduto > 0
                || cadastro.MeioAcesso > 0
                || cadastro.TipoAtendimento > 0
                || cadastro.TipoTecnologia > 0;
        }

        /// <summary>
        /// Verifica se o cadastro de servico ou consumo pode vincular DICI.
        /// Cadastros SVA ficam fora.
        /// </summary>
        internal static bool Participa(
            SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62 cadastro)
        {
            // A null record participates, matching the ServicoID IS NULL branch of the SQL
            // overload. SVA is excluded even when configured. SCM always participates, even with
            // no configuration.
            return cadastro == null
                || (cadastro.TipoCadastro != TipoCadastroSva
                    && (cadastro.TipoCadastro == TipoCadastroScm || TemConfiguracao(cadastro)));
        }

        /// <summary>
        /// Monta o filtro SQL equivalente ao Participa para o alias informado.
        /// O filtro aceita registros sem cadastro vinculado.
        /// </summary>
        internal static string Participa(string alias = "servicoDici")
        {
            // This must stay equivalent to Participa(cadastro). Any rule changed in one overload
            // must be changed in the other, or the report and the in-memory check will disagree.
            // The alias is inserted as-is and must be the alias produced by Resolver.
            return $@"
            ({NaoSva(alias)} AND (
                {alias}.ServicoID IS NULL
                OR {alias}.TipoCadastro = {TipoCadastroScm}
                OR {alias}.TipoBanda > {TipoBandaPadrao}
                OR {alias}.QtdeBanda > 0
                OR {alias}.TipoProduto > 0
                OR {alias}.MeioAcesso > 0
                OR {alias}.TipoAtendimento > 0
                OR {alias}.TipoTecnologia > 0
            ))"; }
        /// <summary>
        /// Resolve o cadastro por EmpresaID e Descricao normalizada.
        /// A ordem alinha a consulta ao cadastro ativo quando ha duplicidade.
        /// </summary>
        internal static string Resolver(
            string item,
            string empresa,
            string alias = "servicoDici")
        {
            // item and empresa are inserted verbatim as SQL expressions. Tabs, line feeds,
            // carriage returns and spaces are stripped on both sides, so "Plano 100" matches
            // "Plano100". OUTER APPLY keeps the item when nothing matches, leaving every alias
            // column null. Among duplicates, active records win, then the highest ServicoID.
            return $@"
            OUTER APPLY (
                SELECT TOP (1) cadastro.*
                FROM ServicosModelo62 cadastro
                WHERE cadastro.EmpresaID = {empresa}
                  AND REPLACE(REPLACE(REPLACE(REPLACE(cadastro.Descricao, CHAR(9), ''), CHAR(10), ''), CHAR(13), ''), ' ', '')
                    = REPLACE(REPLACE(REPLACE(REPLACE({item}.Descricao, CHAR(9), ''), CHAR(10), ''), CHAR(13), ''), ' ', '')
                ORDER BY CASE WHEN cadastro.Ativo = 1 THEN 0 ELSE 1 END, cadastro.ServicoID DESC
            ) {alias}";
        }

        /// <summary>
        /// Remove do espelho DICI registros explicitamente marcados como SVA.
        /// Registros antigos com TipoCadastro 0 seguem a regra de configuração.
        /// </summary>
        internal static string NaoSva(string alias = "servicoDici")
        {
            // ISNULL keeps rows with no linked record. Without it, NULL <> 3 evaluates to unknown
            // and those rows would be dropped.
            return $"ISNULL({alias}.TipoCadastro, 0) <> {TipoCadastroSva}";
        }

        /// <summary>
        /// Mantém o alias com dados nulos para ignorados ou inativos.
        /// Quem consulta precisa exigir alias.ServicoID IS NOT NULL.
        /// </summary>
        internal static string DadosAtivos(string alias = "s")
        {
            // This expects an alias named servicoDici already in scope, usually from Resolver.
            // With no FROM, the inner SELECT yields that single row or nothing, so the alias is
            // null when the filter fails.
            return $@"
            OUTER APPLY (
                SELECT servicoDici.*
                WHERE servicoDici.Ativo = 1 AND servicoDici.TipoUtilizacao <> 1
            ) {alias}";
        }

        /// <summary>
        /// Verifica se a nota possui alguma linha fisica elegivel ao DICI.
        /// </summary>
        internal static string TemItemNoArquivo(string nota)
        {
            // nota is the alias of the outer note row. Resolver and Participa both use the default
            // alias servicoDici, so they must keep the same alias. Only items with GrupoDiciBanda
            // above 0, for recipients whose TipoUtilizacao is not 1, count.
            return $@"
            EXISTS (
                SELECT 1
                FROM NFModelo62_Itens itemDici
                INNER JOIN NFModelo62_Itens_DICI dadosDici
                    ON dadosDici.NFItenID = itemDici.NFItenID
                   AND dadosDici.NotaFiscalID = itemDici.NotaFiscalID
                INNER JOIN NFModelo62_Destinatario destinoDici
                    ON destinoDici.NotaFiscalID = itemDici.NotaFiscalID
                {Resolver("itemDici", nota + ".EmpresaID")}
                WHERE itemDici.NotaFiscalID = {nota}.NotaFiscalID
                  AND destinoDici.TipoUtilizacao <> 1
                  AND dadosDici.GrupoDiciBanda > 0
                  AND {Participa()}
            )"; }
    }
}
