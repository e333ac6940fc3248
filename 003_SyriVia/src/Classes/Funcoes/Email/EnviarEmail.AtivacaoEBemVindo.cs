/*
 * Builds HTML email bodies from template files: messages about a request to change commercial data
 * (internal notice, receipt, completion, rejection) and customer messages for activation,
 * activation resend and welcome. Each public builder, directly or through an overload, names a
 * template and hands AplicarPlaceholdersEmail a set of placeholder/value pairs, most values first
 * passed through TextoSeguro, TextoSeguroMultilinha or DataSegura. The welcome builder draws on an
 * Empresas, a Pessoas and a ContasReceber through private helpers that pick the first non-blank
 * candidate, join an address and describe contracted plans and APIs with pt-BR money formatting.
 * The activation builders share one link: Utils.pathSistema, then "Auth/Recovering/", then the
 * client GUID. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Classes.Funcoes.NotaFiscal;

namespace SyriVia.Classes.Funcoes.Email
{
    public partial class EnviarEmail
    {
        /// <summary>
        /// GERA O HTML MODELO DE EMAIL PARA A SOLICITAÇÃO DE ALTERAÇÃO DE DADOS COMERCIAIS
        /// </summary>
        /// <param name="empresa">NOME DA EMPRESA</param>
        /// <param name="cnpj">CNPJ DA EMPRESA</param>
        /// <param name="solicitante">NOME DO USUARIO SOLICITANTE</param>
        /// <param name="emailSolicitante">EMAIL DO SOLICITANTE</param>
        /// <param name="dataSolicitacao">DATA DA SOLICITAÇÃO</param>
        /// <param name="descricaoSolicitacao">DESCRIÇÃO DA SOLICITAÇÃO</param>
        public static string FormatoEmailSolicitacaoAlteracaoDadosComerciaisInterno(string empresa, string cnpj, string solicitante, string emailSolicitante, DateTime dataSolicitacao, string descricaoSolicitacao)
        {
            // Free-text fields go through TextoSeguro, while the request description goes through
            // TextoSeguroMultilinha, so it is handled separately from the single-line values.
            return AplicarPlaceholdersEmail(
                "EmailSolicitacaoAlteracaoDadosComerciaisInterno.html",
                new("[EMPRESA]", TextoSeguro(empresa)),
                new("[CNPJ]", TextoSeguro(cnpj)),
                new("[SOLICITANTE]", TextoSeguro(solicitante)),
                new("[EMAIL_SOLICITANTE]", TextoSeguro(emailSolicitante)),
                new("[DATA_SOLICITACAO]", TextoSeguro(DataSegura(dataSolicitacao, true))),
                new("[DESCRICAO]", TextoSeguroMultilinha(descricaoSolicitacao)));
        }
        /// <summary>
        /// GERA O HTML MODELO DE EMAIL PARA "NOTIFICAÇÃO" DA SOLICITAÇÃO DE ALTERAÇÃO DE DADOS COMERCIAIS
        /// </summary>
        /// <param name="empresa">NOME DA EMPRESA</param>
        /// <param name="solicitante">NOME DO SOLICITANTE</param>
        /// <param name="dataSolicitacao">DATA DA SOLICITAÇÃO</param>
        /// <param name="descricaoSolicitacao">DESCRIÇÃO DA SOLICITAÇÃO</param>
        public static string FormatoEmailSolicitacaoAlteracaoDadosComerciaisRecebida(string empresa, string solicitante, DateTime dataSolicitacao, string descricaoSolicitacao)
        {
            // Uses the same placeholders as the internal version except [CNPJ] and
            // [EMAIL_SOLICITANTE], which this template does not receive.
            return AplicarPlaceholdersEmail(
                "EmailSolicitacaoAlteracaoDadosComerciaisRecebida.html",
                new("[EMPRESA]", TextoSeguro(empresa)),
                new("[SOLICITANTE]", TextoSeguro(solicitante)),
                new("[DATA_SOLICITACAO]", TextoSeguro(DataSegura(dataSolicitacao, true))),
                new("[DESCRICAO]", TextoSeguroMultilinha(descricaoSolicitacao)));
        }
        /// <summary>
        /// GERA O HTML MODELO DE EMAIL PARA "Confirmação" DA CONCLUSÃO DA SOLICITAÇÃO DE ALTERAÇÃO DE DADOS COMERCIAIS
        /// </summary>
        public static string FormatoEmailSolicitacaoAlteracaoDadosComerciaisConcluida(string empresa, string solicitante, DateTime dataSolicitacao, DateTime dataResolucao, string descricaoSolicitacao, string observacaoFinanceiro)
        {
            // When observacaoFinanceiro is null, empty or whitespace, a fixed completion sentence
            // fills [OBSERVACAO], so the block is never blank.
            return AplicarPlaceholdersEmail(
                "EmailSolicitacaoAlteracaoDadosComerciaisConcluida.html",
                new("[EMPRESA]", TextoSeguro(empresa)),
                new("[SOLICITANTE]", TextoSeguro(solicitante)),
                new("[DATA_SOLICITACAO]", TextoSeguro(DataSegura(dataSolicitacao, true))),
                new("[DATA_RESOLUCAO]", TextoSeguro(DataSegura(dataResolucao, true))),
                new("[DESCRICAO]", TextoSeguroMultilinha(descricaoSolicitacao)),
                new("[OBSERVACAO]", TextoSeguroMultilinha(string.IsNullOrWhiteSpace(observacaoFinanceiro) ? "A solicitaçao foi validada e concluida pelo financeiro." : observacaoFinanceiro)));
        }
        /// <summary>
        /// GERA O HTML MODELO DE EMAIL PARA "Reprovar" DA RESOLUÇÃO DA SOLICITAÇÃO DE ALTERAÇÃO DE DADOS COMERCIAIS
        /// </summary>
        public static string FormatoEmailSolicitacaoAlteracaoDadosComerciaisReprovada(string empresa, string solicitante, DateTime dataSolicitacao, DateTime dataResolucao, string descricaoSolicitacao, string observacaoFinanceiro)
        {
            // Same as the completion builder, but with a different template, and a fixed "not
            // approved" sentence when the finance note is blank.
            return AplicarPlaceholdersEmail(
                "EmailSolicitacaoAlteracaoDadosComerciaisReprovada.html",
                new("[EMPRESA]", TextoSeguro(empresa)),
                new("[SOLICITANTE]", TextoSeguro(solicitante)),
                new("[DATA_SOLICITACAO]", TextoSeguro(DataSegura(dataSolicitacao, true))),
                new("[DATA_RESOLUCAO]", TextoSeguro(DataSegura(dataResolucao, true))),
                new("[DESCRICAO]", TextoSeguroMultilinha(descricaoSolicitacao)),
                new("[OBSERVACAO]", TextoSeguroMultilinha(string.IsNullOrWhiteSpace(observacaoFinanceiro) ? "A solicitaçao nao foi aprovada pelo financeiro." : observacaoFinanceiro)));
        }


        #region CLIENTES
        /// <summary>
        /// GERA O HTML MODELO PARA EMAIL DE ATIVAÇÃO DO BOLETO
        /// </summary>
        /// <param name="GUID">GUID DO CLIENTE</param>
        /// <param name="companie">CLASSE DA EMPRESA</param>
        /// <param name="dataCompra">DATA DA COMPRA DO BOLETO</param>
        /// <param name="vencimento">VENCIMENTO DO BOLETO</param>
        /// <param name="valor">VALOR DO BOLETO</param>
        /// <param name="urlBoleto">URL DO BOLETO</param>
        public static string FormatoEmailClienteAtivacaoBoleto(Guid GUID, Empresas companie, DateTime dataCompra, DateTime vencimento, string valor, string urlBoleto, string? responsavel = null)
        {
            // The activation link puts the GUID in its default "D" format, with hyphens, at the
            // end of the recovering route.
            string urlAtivar = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();
            // [VENCIMENTO] falls back to dataCompra when vencimento is DateTime.MinValue, the
            // default of an unset DateTime. The two URLs pass "#" as TextoSeguro's second
            // argument.
            return AplicarPlaceholdersEmail(
                "EmailAtivacaoBoleto.html",
                new("[RAZAOSOCIAL]", TextoSeguro(companie?.RazaoSocial)),
                new("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(responsavel, companie))),
                new("[CNPJ]", TextoSeguro(companie?.CNPJ)),
                new("[EMAIL]", TextoSeguro(companie?.EmailContato)),
                new("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento == DateTime.MinValue ? dataCompra : vencimento, false))),
                new("[VALOR]", TextoSeguro(valor)),
                new("[URLBOLETO]", TextoSeguro(urlBoleto, "#")),
                new("[URLATIVAR]", TextoSeguro(urlAtivar, "#")));
        }
        /// <summary>
        /// GERA O HTML MODELO PARA EMAIL DE ATIVAÇÃO DO PIX
        /// </summary>
        /// <param name="GUID">GUID DO CLIENTE</param>
        /// <param name="companie">CLASSE DA EMPRESA</param>
        /// <param name="dataCompra">DATA DA COMPRA DO PIX</param>
        /// <param name="vencimento">VENCIMENTO DO PIX</param>
        /// <param name="valor">VALOR DO PIX</param>
        /// <param name="urlPix">URL DO PIX</param>
        public static string FormatoEmailClienteAtivacaoPix(Guid GUID, Empresas companie, DateTime dataCompra, DateTime vencimento, string valor, string urlPix, string? responsavel = null)
        {
            // The same steps as the boleto builder. Only the template and the [URLPIX] placeholder
            // differ.
            string urlAtivar = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();
            return AplicarPlaceholdersEmail(
                "EmailAtivacaoPix.html",
                new("[RAZAOSOCIAL]", TextoSeguro(companie?.RazaoSocial)),
                new("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(responsavel, companie))),
                new("[CNPJ]", TextoSeguro(companie?.CNPJ)),
                new("[EMAIL]", TextoSeguro(companie?.EmailContato)),
                new("[VENCIMENTO]", TextoSeguro(DataSegura(vencimento == DateTime.MinValue ? dataCompra : vencimento, false))),
                new("[VALOR]", TextoSeguro(valor)),
                new("[URLPIX]", TextoSeguro(urlPix, "#")),
                new("[URLATIVAR]", TextoSeguro(urlAtivar, "#")));
        }
        /// <summary>
        /// GERA O HTML MODELO PARA EMAIL DE ATIVAÇÃO DO CARTÃO DE CREDITO (Liberado no Futuro...)
        /// </summary>
        /// <param name="GUID">GUID DO CLIENTE</param>
        /// <param name="companie">CLASSE DA EMPRESA</param>
        /// <param name="metodoPagamento">MÉTODO PAGAMENTO</param>
        /// <param name="valor">VALOR COBRADO</param>
        public static string FormatoEmailClienteAtivacaoCartaoCredito(Guid GUID, Empresas companie, string metodoPagamento, string? valor, string? responsavel = null)
        {
            // Unlike boleto and Pix, this one shows no due date and fills [METODO_PAGAMENTO]
            // instead. valor may be null and is passed to TextoSeguro as is.
            string urlAtivar = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();
            return AplicarPlaceholdersEmail(
                "EmailAtivacaoCartaoCredito.html",
                new("[RAZAOSOCIAL]", TextoSeguro(companie?.RazaoSocial)),
                new("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(responsavel, companie))),
                new("[EMAIL]", TextoSeguro(companie?.EmailContato)),
                new("[CNPJ]", TextoSeguro(companie?.CNPJ)),
                new("[METODO_PAGAMENTO]", TextoSeguro(metodoPagamento)),
                new("[VALOR]", TextoSeguro(valor)),
                new("[URLATIVAR]", TextoSeguro(urlAtivar, "#")));
        }
        /// <summary>
        /// GERA O HTML MODELO PARA EMAIL DE BEM VINDOS (Novos Clientes)
        /// </summary>
        /// <param name="nome">NOME CLIENTE</param>
        /// <param name="email">EMAIL CLIENTE</param>
        /// <param name="urlLogin">URL_LOGIN</param>
        public static string FormatoEmailClienteBemVindo(string nome, string email, string urlLogin)
        {
            // With no company, person or receivable, the company fields come out empty, each plan
            // line reads "Não Possui Plano …", the API line reads "Não Possui API.", the total is
            // "R$ 0,00." and the due day is "-".
            return FormatoEmailClienteBemVindo(null, null, null, nome, email, null, urlLogin);
        }

        /// <summary>
        /// Resolves every value before it calls AplicarPlaceholdersEmail. Most candidates are tried
        /// in a fixed order, and the first non-blank one is used, trimmed.
        /// </summary>
        public static string FormatoEmailClienteBemVindo(
            Empresas? empresa,
            Pessoas? pessoa,
            ContasReceber? contaCompra,
            string nome,
            string? email,
            int? diaVencimento,
            string urlLogin,
            string? loginSistema = null)
        {
            // The [NOME] order puts the passed nome first. [RESPONSAVEL], through
            // ResolverResponsavelEmail, puts pessoa.NomeContato before nome, so the two can differ
            // when both are filled.
            string responsavel = PrimeiroTextoBemVindo(nome, pessoa?.NomeContato, empresa?.RazaoSocial, pessoa?.RazaoSocial);
            // The contact email prefers the passed email, then the person's, then the company's.
            string emailContato = PrimeiroTextoBemVindo(email, pessoa?.Email, empresa?.EmailContato);
            // The login shown is loginSistema when it is given, otherwise the contact email
            // resolved above.
            string emailLogin = PrimeiroTextoBemVindo(loginSistema, emailContato);
            // The reverse priority of emailContato: the company address wins here, then the
            // person's, then the resolved contact.
            string emailContatoEmpresa = PrimeiroTextoBemVindo(empresa?.EmailContato, pessoa?.Email, emailContato);
            // Phone, mobile and the contact phone, which is read from Fax, each prefer the company
            // over the person.
            string telefone = PrimeiroTextoBemVindo(empresa?.Telefone, pessoa?.Telefone);
            string celular = PrimeiroTextoBemVindo(empresa?.Celular, pessoa?.Celular);
            string telefoneContato = PrimeiroTextoBemVindo(empresa?.Fax, pessoa?.Fax);
            string sac = TextoSeguro(empresa?.Sac);
            // Joins the address from company fields, each falling back to the matching person
            // field.
            string endereco = MontarEnderecoBemVindo(empresa, pessoa);
            string razaoSocial = TextoSeguro(empresa?.RazaoSocial);
            string nomeFantasia = TextoSeguro(empresa?.NomeFantasia);
            string cnpj = TextoSeguro(empresa?.CNPJ);
            string ie = TextoSeguro(empresa?.IE);
            string im = TextoSeguro(empresa?.IM);
            string site = TextoSeguro(empresa?.Site);
            // Left empty when there is no company. Otherwise the description comes from
            // SistemaTributacaoPolicy.
            string sistemaTributacao = ObterSistemaTributacaoBemVindo(empresa);
            string vendedor = FormatarVendedorBemVindo(empresa?.Vendedor);
            // Date chain: the receivable's DataCadastro, then the person's, then the company's
            // CadastroData.
            string dataCompra = ObterDataCompraBemVindo(contaCompra, pessoa, empresa);
            // Only a positive day is printed, with invariant digits, so 0, negatives and null all
            // show "-".
            string diaVencimentoTexto = diaVencimento.HasValue && diaVencimento.Value > 0
                ? diaVencimento.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "-";
            // Each standard plan line is built by the same helper. Only the match predicate and
            // the label differ.
            string planoModelo62 = MontarLinhaPlanoBemVindo(empresa, IsPlanoModelo62BemVindo, "Modelo 62");
            string planoModelo55 = MontarLinhaPlanoBemVindo(empresa, IsPlanoModelo55BemVindo, "Modelo 55");
            string planoNotaFatura = MontarLinhaPlanoBemVindo(empresa, IsPlanoNotaFaturaBemVindo, "Nota Fatura");
            string planoApi = MontarLinhaApiBemVindo(empresa);
            // Plans that match none of the three standard predicates are listed here as ready HTML
            // paragraphs.
            string planosAdicionaisHtml = MontarPlanosAdicionaisBemVindoHtml(empresa);
            // The total comes from the company's VALORTOTALPLANO field, not from the amounts in
            // the plan lines above.
            string totalContratado = FormatarTotalContratadoBemVindo(empresa);

            // [PLANOS_ADICIONAIS_HTML] goes in without a TextoSeguro wrapper because it is already
            // markup. Its text lines were passed through TextoSeguro inside the builder. The
            // company fields are also inserted directly because they were wrapped above.
            return AplicarPlaceholdersEmail(
                "EmailBemVindo.html",
                new("[NOME]", TextoSeguro(responsavel)),
                new("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(null, empresa, pessoa, nome))),
                new("[EMAIL]", TextoSeguro(emailContato)),
                new("[URLLOGIN]", TextoSeguro(urlLogin, "#")),
                new("[RAZAO_SOCIAL]", razaoSocial),
                new("[NOME_FANTASIA]", nomeFantasia),
                new("[CNPJ]", cnpj),
                new("[IE]", ie),
                new("[IM]", im),
                new("[SITE]", site),
                new("[EMAIL_CONTATO]", TextoSeguro(emailContatoEmpresa)),
                new("[TELEFONE]", TextoSeguro(telefone)),
                new("[CELULAR]", TextoSeguro(celular)),
                new("[TELEFONE_CONTATO]", TextoSeguro(telefoneContato)),
                new("[SAC]", sac),
                new("[ENDERECO]", TextoSeguro(endereco)),
                new("[SIST_TRIBUTACAO]", TextoSeguro(sistemaTributacao)),
                new("[LOGIN_SISTEMA]", TextoSeguro(emailLogin)),
                new("[VENDEDOR]", TextoSeguro(vendedor)),
                new("[DATA_COMPRA]", TextoSeguro(dataCompra)),
                new("[DIA_VENCIMENTO]", TextoSeguro(diaVencimentoTexto)),
                new("[PLANO_MODELO_62]", TextoSeguro(planoModelo62)),
                new("[PLANO_MODELO_55]", TextoSeguro(planoModelo55)),
                new("[PLANO_NOTA_FATURA]", TextoSeguro(planoNotaFatura)),
                new("[PLANO_API]", TextoSeguro(planoApi)),
                new("[PLANOS_ADICIONAIS_HTML]", planosAdicionaisHtml),
                new("[TOTAL_CONTRATADO]", TextoSeguro(totalContratado)));
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. For example
        /// (null, "  ", " Loja ") gives "Loja". Returns string.Empty when no argument qualifies or
        /// the array itself is null.
        /// </summary>
        private static string PrimeiroTextoBemVindo(params string?[] valores)
        {
            foreach (string? valor in valores ?? Array.Empty<string?>())
            {
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Priority: the explicit responsavel, the person's contact name, the fallback name, the
        /// company's corporate name, then the person's corporate name. Empty when none is set.
        /// </summary>
        private static string ResolverResponsavelEmail(string? responsavel, Empresas? empresa = null, Pessoas? pessoa = null, string? nomeFallback = null)
        {
            return PrimeiroTextoBemVindo(responsavel, pessoa?.NomeContato, nomeFallback, empresa?.RazaoSocial, pessoa?.RazaoSocial);
        }

        /// <summary>
        /// Each address part takes the company value first, then the person's. The municipality
        /// also tries pessoa.Municipio last.
        /// </summary>
        private static string MontarEnderecoBemVindo(Empresas? empresa, Pessoas? pessoa = null)
        {
            string logradouro = PrimeiroTextoBemVindo(empresa?.Logradouro, pessoa?.Logradouro);
            string numero = PrimeiroTextoBemVindo(empresa?.Numero, pessoa?.Numero);
            string complemento = PrimeiroTextoBemVindo(empresa?.Complemento, pessoa?.Complemento);
            string bairro = PrimeiroTextoBemVindo(empresa?.Bairro, pessoa?.Bairro);
            string cep = PrimeiroTextoBemVindo(empresa?.CEP, pessoa?.CEP);
            string municipio = PrimeiroTextoBemVindo(empresa?.NomeMunicipio, pessoa?.NomeMunicipio, pessoa?.Municipio);
            string uf = PrimeiroTextoBemVindo(empresa?.UF, pessoa?.UF);

            // Example: "Rua A", "10", no complemento, "Centro", "01000-000", "São Paulo", "SP"
            // gives "Rua A, 10, Centro - 01000-000 - São Paulo/SP". Number and complement are only
            // written when there is a street.
            StringBuilder enderecoCompleto = new();
            if (!string.IsNullOrWhiteSpace(logradouro))
            {
                enderecoCompleto.Append(logradouro);
                if (!string.IsNullOrWhiteSpace(numero))
                    enderecoCompleto.Append($", {numero}");
                if (!string.IsNullOrWhiteSpace(complemento))
                    enderecoCompleto.Append($" {complemento}");
            }
            // Separators are added only when something was already written, so an address with
            // only a district has no leading comma.
            if (!string.IsNullOrWhiteSpace(bairro))
            {
                if (enderecoCompleto.Length > 0) enderecoCompleto.Append(", ");
                enderecoCompleto.Append(bairro);
            }
            if (!string.IsNullOrWhiteSpace(cep))
            {
                if (enderecoCompleto.Length > 0) enderecoCompleto.Append(" - ");
                enderecoCompleto.Append(cep);
            }
            // The block opens when either the city or the state is set. With only the state, the
            // result ends in "/SP" with no city before it.
            if (!string.IsNullOrWhiteSpace(municipio) || !string.IsNullOrWhiteSpace(uf))
            {
                if (enderecoCompleto.Length > 0) enderecoCompleto.Append(" - ");
                enderecoCompleto.Append(municipio);
                if (!string.IsNullOrWhiteSpace(uf)) enderecoCompleto.Append($"/{uf}");
            }

            return enderecoCompleto.ToString();
        }

        /// <summary>
        /// Guards against null because the policy call reads empresa.SistTributacao directly.
        /// </summary>
        private static string ObterSistemaTributacaoBemVindo(Empresas? empresa)
        {
            if (empresa == null)
                return string.Empty;

            return SistemaTributacaoPolicy.ObterDescricao(empresa.SistTributacao);
        }

        /// <summary>
        /// Removes the fixed domain suffix in the code, ignoring case, then trims spaces and
        /// trailing dots. After that it capitalizes the first letter with pt-BR rules and adds one
        /// final dot. For example "vendas." becomes "Vendas.".
        /// </summary>
        private static string FormatarVendedorBemVindo(string? vendedor)
        {
            string vendedorTratado = (vendedor ?? string.Empty)
                .Replace("@valbevo.example", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim()
                .TrimEnd('.');

            if (string.IsNullOrWhiteSpace(vendedorTratado))
                return string.Empty;

            // The [1..] range is only taken when more than one character remains, so a one-letter
            // name gives just that letter plus ".".
            return char.ToUpper(vendedorTratado[0], new System.Globalization.CultureInfo("pt-BR")) + (vendedorTratado.Length > 1 ? vendedorTratado[1..] : string.Empty) + ".";
        }

        /// <summary>
        /// DateTime.MinValue marks "no date" at each step, so a source whose date is the default is
        /// skipped and the next source is tried.
        /// </summary>
        private static string ObterDataCompraBemVindo(ContasReceber? contaCompra, Pessoas? pessoa, Empresas? empresa)
        {
            DateTime dataCompra = contaCompra?.DataCadastro ?? DateTime.MinValue;
            if (dataCompra == DateTime.MinValue)
                dataCompra = pessoa?.DataCadastro ?? DateTime.MinValue;
            if (dataCompra == DateTime.MinValue)
                dataCompra = empresa?.CadastroData ?? DateTime.MinValue;

            // If all three sources are missing, DataSegura still receives DateTime.MinValue.
            return DataSegura(dataCompra, false);
        }

        /// <summary>
        /// Collects the company's non-null plans that match filtro and merges them into one
        /// sentence.
        /// </summary>
        private static string MontarLinhaPlanoBemVindo(Empresas? empresa, Func<EmpresasPlanos, bool> filtro, string nomePlano)
        {
            List<EmpresasPlanos> planos = (empresa?.Planos ?? new List<EmpresasPlanos>())
                .Where(plano => plano != null && filtro(plano))
                .ToList();

            // With no matches, the sentence states that the client has no plan of this kind.
            if (planos.Count == 0)
                return $"Não Possui Plano {nomePlano}.";

            // A quantity of 999999999 or more on any matched plan marks the whole line as
            // unlimited. Otherwise quantities are summed. For example, 100 and 50 notes at R$ 30
            // and R$ 20 give "Plano Modelo 62 150 Notas/Mês por R$ 50,00.".
            int quantidade = planos.Any(plano => plano.Quantidade >= 999999999)
                ? 999999999
                : planos.Sum(plano => plano.Quantidade);
            decimal valorTotal = planos.Sum(plano => plano.Valor);
            string quantidadeTexto = quantidade >= 999999999 ? "Ilimitado" : quantidade.ToString(System.Globalization.CultureInfo.InvariantCulture);

            return $"Plano {nomePlano} {quantidadeTexto} Notas/Mês por R$ {FormatarValorBemVindo(valorTotal)}.";
        }

        /// <summary>
        /// Matches by plan ID 3 or 1, or by the type code "NFE62" or "NF2122".
        /// </summary>
        private static bool IsPlanoModelo62BemVindo(EmpresasPlanos plano)
        {
            return IsPlanoBemVindo(plano, 3, "NFE62")
                || IsPlanoBemVindo(plano, 1, "NF2122");
        }

        /// <summary>
        /// Matches by plan ID 2, or by the type code "NFE55" or "NFE5565".
        /// </summary>
        private static bool IsPlanoModelo55BemVindo(EmpresasPlanos plano)
        {
            return IsPlanoBemVindo(plano, 2, "NFE55", "NFE5565");
        }

        private static bool IsPlanoNotaFaturaBemVindo(EmpresasPlanos plano)
        {
            return IsPlanoBemVindo(plano, 4, "NFFATURA");
        }

        /// <summary>
        /// A plan counts as standard when any of the three predicates accepts it. Standard plans
        /// are left out of the additional-plans list.
        /// </summary>
        private static bool IsPlanoPadraoBemVindo(EmpresasPlanos plano)
        {
            return IsPlanoModelo62BemVindo(plano)
                || IsPlanoModelo55BemVindo(plano)
                || IsPlanoNotaFaturaBemVindo(plano);
        }

        /// <summary>
        /// A plan matches when its PlanoID equals planoId or its trimmed TipoPlano equals any code,
        /// ignoring case. Because ID and type are checked separately, one plan can satisfy two
        /// different predicates.
        /// </summary>
        private static bool IsPlanoBemVindo(EmpresasPlanos plano, int planoId, params string[] tiposPlano)
        {
            if (plano == null)
                return false;

            string tipoPlano = (plano.TipoPlano ?? string.Empty).Trim();
            return plano.PlanoID == planoId
                || (tiposPlano ?? Array.Empty<string>()).Any(tipo => string.Equals(tipoPlano, tipo, StringComparison.OrdinalIgnoreCase));
        }

        private static string MontarLinhaApiBemVindo(Empresas? empresa)
        {
            // Only active APIs are shown, ordered by PlanoAPIID so the sentence order is stable.
            List<EmpresasPlanosAPIs> apis = (empresa?.APIs ?? new List<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.Ativo)
                .OrderBy(api => api.PlanoAPIID)
                .ToList();

            if (apis.Count == 0)
                return "Não Possui API.";

            // Each API becomes "name por R$ value", and the parts are joined with " + ". For
            // example, IDs 1 and 2 with blank names, at R$ 20 and R$ 10, give "API NF 62 por R$
            // 20,00 + API Pessoas por R$ 10,00.".
            List<string> descricoes = apis
                .Select(api => $"{ObterDescricaoApiBemVindo(api)} por R$ {FormatarValorBemVindo(api.Valor)}")
                .ToList();

            return string.Join(" + ", descricoes) + ".";
        }

        private static string ObterDescricaoApiBemVindo(EmpresasPlanosAPIs api)
        {
            if (api == null)
                return "API";

            // NomePlanoAPI wins over DescricaoPlanoAPI. The ID-based labels below are used only
            // when both are blank.
            string descricao = PrimeiroTextoBemVindo(api.NomePlanoAPI, api.DescricaoPlanoAPI);

            if (string.IsNullOrWhiteSpace(descricao))
            {
                descricao = api.PlanoAPIID switch
                {
                    1 => "API NF 62",
                    2 => "API Pessoas",
                    3 => "API NF 62 e Pessoas",
                    4 => "Consulta API de Terceiros p/ Importar NF Modelo 62",
                    _ => "API"
                };
            }

            // Any "21/22" in the label, in any case, is rewritten as "62". For example "API NF
            // 21/22" becomes "API NF 62".
            return descricao
                .Replace("21/22", "62", StringComparison.OrdinalIgnoreCase)
                .Replace("NF Modelo 21/22", "NF Modelo 62", StringComparison.OrdinalIgnoreCase);
        }

        private static string MontarPlanosAdicionaisBemVindoHtml(Empresas? empresa)
        {
            // Ordered by PlanoID, so the paragraphs always come out in the same order.
            List<EmpresasPlanos> planosAdicionais = (empresa?.Planos ?? new List<EmpresasPlanos>())
                .Where(plano => plano != null && !IsPlanoPadraoBemVindo(plano))
                .OrderBy(plano => plano.PlanoID)
                .ToList();

            if (planosAdicionais.Count == 0)
                return string.Empty;

            StringBuilder html = new();
            foreach (EmpresasPlanos plano in planosAdicionais)
            {
                // The plan name falls back from DescricaoPlano to Nome to the literal "Plano
                // adicional".
                string nomePlano = PrimeiroTextoBemVindo(plano.DescricaoPlano, plano.Nome, "Plano adicional");
                // The same unlimited rule as the standard lines, but applied to each plan on its
                // own with no summing.
                string quantidade = plano.Quantidade >= 999999999 ? "Ilimitado" : plano.Quantidade.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string linha = $"Plano {nomePlano} {quantidade} Notas/Mês por R$ {FormatarValorBemVindo(plano.Valor)}.";
                // Each plan becomes a bold paragraph with inline styles and a bullet entity. The
                // sentence text is passed through TextoSeguro with an empty fallback.
                html.Append("<p style=\"margin:0;font-family:'Fira Sans',Arial,Helvetica,sans-serif;font-size:14px;line-height:22px;color:#333333;\"><strong>&bull; ")
                    .Append(TextoSeguro(linha, string.Empty))
                    .Append("</strong></p>");
            }

            return html.ToString();
        }

        private static string FormatarTotalContratadoBemVindo(Empresas? empresa)
        {
            // A missing company or a null total formats as "R$ 0,00.".
            return $"R$ {FormatarValorBemVindo(empresa?.VALORTOTALPLANO ?? 0)}.";
        }

        private static string FormatarValorBemVindo(decimal valor)
        {
            // Two decimals with pt-BR separators. For example 1234.5 gives "1.234,50".
            return valor.ToString("#,##0.00", new System.Globalization.CultureInfo("pt-BR"));
        }

        /// <summary>
        /// Rebuilds the activation link in the same way as the other activation builders. Its date
        /// comes from ultimoDia, with no fallback.
        /// </summary>
        public static string FormatoEmailClienteAtivacaoReenvio(Guid GUID, Empresas companie, DateTime ultimoDia, string? responsavel = null)
        {
            string urlAtivar = Utils.pathSistema + "Auth/Recovering/" + GUID.ToString();
            return AplicarPlaceholdersEmail(
                "EmailAtivacaoReenvio.html",
                new("[RAZAOSOCIAL]", TextoSeguro(companie?.RazaoSocial)),
                new("[RESPONSAVEL]", TextoSeguro(ResolverResponsavelEmail(responsavel, companie))),
                new("[CNPJ]", TextoSeguro(companie?.CNPJ)),
                new("[EMAIL]", TextoSeguro(companie?.EmailContato)),
                new("[ULTIMO_DIA]", TextoSeguro(DataSegura(ultimoDia, false))),
                new("[URLATIVAR]", TextoSeguro(urlAtivar, "#")));
        }
        #endregion CLIENTES

    }
}
