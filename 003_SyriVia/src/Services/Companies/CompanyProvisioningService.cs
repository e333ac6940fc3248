/*
 * Registers a new customer company inside one serializable shared transaction. It validates and
 * normalizes the requested plans and APIs, then inserts the company and its plans and APIs. It
 * also inserts a person record linked to it under company 1, a purchase receivable and a principal
 * login user, and can seed default CBS/IBS categories. ProvisionNewCompany opens and locks the
 * scope, then ProvisionNewCompanyCore runs the steps in a fixed order, because each later insert
 * needs ids or GUIDs produced by earlier ones. Every failure after the company insert returns
 * through RollbackWithMessage, and the scope is completed only when the whole result succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services.Payments;
using AcessoBancoCadastros = SyriVia.Classes.AcessoBanco.Cadastros;
using AcessoBancoFinanceiro = SyriVia.Classes.AcessoBanco.Financeiro;
using FuncoesCadastros = SyriVia.Classes.Funcoes.Cadastros;

namespace SyriVia.Services.Companies
{
    public sealed class CompanyProvisioningService
    {
        /// <summary>
        /// Cutoff for category seeding: once DateTime.Today is past this date,
        /// InserirCategoriasCBSIBSPadraoTransicao2026 returns success without inserting anything.
        /// </summary>
        private static readonly DateTime DataFimPeriodoTransicaoCBSIBS = new DateTime(2026, 12, 31);
        private const string DescricaoCategoriaPadraoTransicao2026 = "Padrão Transição 2026";
        private const string CodigoCategoriaPadraoTransicao2026 = "001";
        /// <summary>
        /// The three rates below are written into the seeded categories: CBS on the category
        /// header, IBS UF on its UF row and IBS municipal on its municipality row.
        /// </summary>
        private static readonly decimal AliquotaCBSPadraoTransicao2026 = 0.90m;
        private static readonly decimal AliquotaIBSUFPadraoTransicao2026 = 0.10m;
        private static readonly decimal AliquotaIBSMunicipioPadraoTransicao2026 = 0.00m;
        /// <summary>
        /// Seller text used in the receivable's Documento when the request supplies no
        /// VendedorDocumento.
        /// </summary>
        private const string VendedorPadrao = "web@vendas.example";
        /// <summary>
        /// Fixed Parcela label written on the single purchase receivable built by
        /// BuildContaReceber.
        /// </summary>
        private const string ParcelaCompraSistema = "Compra do Sistema";
        /// <summary>
        /// Logged-in user; every repository below is built with it, and ResolveCadastroUserId and
        /// the category seeding read its UserID, UserNome and IP.
        /// </summary>
        private readonly UsuarioBO _usuario;
        private readonly AcessoBancoCadastros.Users _dtUsers;
        private readonly AcessoBancoCadastros.Empresas _dtEmpresas;
        private readonly AcessoBancoCadastros.EmpresasPlanos _dtEmpresasPlanos;
        private readonly AcessoBancoCadastros.EmpresasPlanosAPIs _dtEmpresasPlanosApis;
        private readonly AcessoBancoCadastros.Pessoas _dtPessoas;
        private readonly AcessoBancoFinanceiro.ContasReceber _dtContasReceber;

        /// <summary>
        /// Rejects a null user up front, so later code that reads _usuario never meets a null
        /// reference from the constructor side.
        /// </summary>
        public CompanyProvisioningService(UsuarioBO usuario)
        {
            _usuario = usuario ?? throw new ArgumentNullException(nameof(usuario));
            _dtUsers = new AcessoBancoCadastros.Users(_usuario);
            _dtEmpresas = new AcessoBancoCadastros.Empresas(_usuario);
            _dtEmpresasPlanos = new AcessoBancoCadastros.EmpresasPlanos(_usuario);
            _dtEmpresasPlanosApis = new AcessoBancoCadastros.EmpresasPlanosAPIs(_usuario);
            _dtPessoas = new AcessoBancoCadastros.Pessoas(_usuario);
            _dtContasReceber = new AcessoBancoFinanceiro.ContasReceber(_usuario);
        }

        /// <summary>
        /// Turns tabs, CR and LF into spaces, trims, then collapses runs of spaces until none
        /// remain. For example "  a\t\tb\n" becomes "  a  b " after the replacements, "a  b" after
        /// Trim and "a b" after the loop. Null, empty or whitespace-only input returns
        /// string.Empty.
        /// </summary>
        private static string NormalizeSingleLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value
                .Replace("\t", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Drops null entries and entries with PlanoID &lt;= 0, then keeps one entry per PlanoID.
        /// With input {PlanoID 2, Quantidade 1} and {PlanoID 2, Quantidade 5}, only the first
        /// survives, so the quantity 5 is lost. The kept objects are changed in place: their
        /// description and type are single-lined.
        /// </summary>
        private static List<EmpresasPlanos> NormalizePlanosCadastro(IEnumerable<EmpresasPlanos> planos)
        {
            return (planos ?? Enumerable.Empty<EmpresasPlanos>())
                .Where(plano => plano != null && plano.PlanoID > 0)
                .GroupBy(plano => plano.PlanoID)
                .Select(group =>
                {
                    var plano = group.First();
                    plano.DescricaoPlano = NormalizeSingleLine(plano.DescricaoPlano);
                    plano.TipoPlano = NormalizeSingleLine(plano.TipoPlano);
                    return plano;
                })
                .ToList();
        }

        /// <summary>
        /// Same dedup rule as NormalizePlanosCadastro, keyed by PlanoAPIID: the first entry per id
        /// wins and its name and description are normalized in place.
        /// </summary>
        private static List<EmpresasPlanosAPIs> NormalizeApisCadastro(IEnumerable<EmpresasPlanosAPIs> apis)
        {
            return (apis ?? Enumerable.Empty<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.PlanoAPIID > 0)
                .GroupBy(api => api.PlanoAPIID)
                .Select(group =>
                {
                    var api = group.First();
                    api.NomePlanoAPI = NormalizeSingleLine(api.NomePlanoAPI);
                    api.DescricaoPlanoAPI = NormalizeSingleLine(api.DescricaoPlanoAPI);
                    return api;
                })
                .ToList();
        }

        /// <summary>
        /// Runs on the raw, not yet deduplicated list and checks three rules in order: at least one
        /// non-null plan, every PlanoID above zero, and every Quantidade above zero. A null list
        /// counts as empty and fails with the first message.
        /// </summary>
        private static ErrorComando ValidatePlanosCadastro(IEnumerable<EmpresasPlanos> planos)
        {
            var itens = (planos ?? Enumerable.Empty<EmpresasPlanos>())
                .Where(plano => plano != null)
                .ToList();

            if (itens.Count == 0)
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Informe ao menos um plano válido para cadastrar a empresa."
                };
            }

            if (itens.Any(plano => plano.PlanoID <= 0))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Informe um plano válido para cadastrar a empresa."
                };
            }

            if (itens.Any(plano => plano.Quantidade <= 0))
            {
                return new ErrorComando
                {
                    Success = false,
                    Mensagem = "Informe uma quantidade válida para o plano selecionado."
                };
            }

            return new ErrorComando
            {
                Success = true,
                Mensagem = string.Empty
            };
        }

        /// <summary>
        /// Public entry point. It checks only the company object and the WhatsApp contact before
        /// any database work, so these failures return through Fail with RollbackApplied false.
        /// </summary>
        public CompanyProvisioningResult ProvisionNewCompany(CompanyProvisioningRequest request)
        {
            if (request?.Empresa == null)
            {
                return Fail("Dados da empresa não informados.");
            }

            // The WhatsApp contact is read from the Skype field, validated, and written back in
            // formatted form; BuildPessoa later copies it from the same field.
            var whatsappRaw = request.Empresa.Skype;
            if (!FuncoesCadastros.Pessoas.WhatsappContato.Valido(whatsappRaw))
            {
                return Fail("Informe um WhatsApp válido com DDD (10 ou 11 dígitos).");
            }

            // Formatting runs only for non-blank input, so a blank value accepted by Valido is
            // left as it is.
            if (!string.IsNullOrWhiteSpace(whatsappRaw))
            {
                request.Empresa.Skype = FuncoesCadastros.Pessoas.WhatsappContato.Formatar(whatsappRaw);
            }

            // Everything from here on shares one serializable scope. Complete is called only when
            // the core result succeeds, so any failure result or exception leaves the scope
            // uncompleted when the using block disposes it.
            using var sharedScope = Connection.BeginSharedSerializableTransactionScope();

            // Taken inside the scope and before any insert, so the lock is held for the whole
            // provisioning sequence.
            AnnualReceivablesService.LockCurrentTransaction();
            var result = ProvisionNewCompanyCore(request);
            if (result.Success)
            {
                sharedScope.Complete();
            }

            return result;
        }

        /// <summary>
        /// Runs the provisioning steps in dependency order: company, then plans and APIs, then a
        /// reload of the company, the person, the receivable, the user and the categories. Before
        /// the company insert, failures use Fail; after it, they use RollbackWithMessage with the
        /// new EmpresaID.
        /// </summary>
        private CompanyProvisioningResult ProvisionNewCompanyCore(CompanyProvisioningRequest request)
        {
            var empresa = request.Empresa;
            // Validation runs before normalization, so a zero PlanoID or zero quantity is reported
            // rather than silently dropped by NormalizePlanosCadastro.
            var planosValidation = ValidatePlanosCadastro(empresa.Planos);
            if (!planosValidation.Success)
            {
                return Fail(planosValidation.Mensagem, planosValidation);
            }

            empresa.Planos = NormalizePlanosCadastro(empresa.Planos);
            empresa.APIs = NormalizeApisCadastro(empresa.APIs);

            // Cross-checks plans against APIs on the deduplicated lists, so a duplicate entry
            // cannot trigger a rule twice.
            var ruleValidation = CompanyPlanApiRules.Validate(empresa.Planos, empresa.APIs);
            if (!ruleValidation.Success)
            {
                return Fail(ruleValidation.Mensagem, ruleValidation);
            }

            empresa.CNPJ = FormatCompanyDocument(empresa.CNPJ);
            // The email is normalized before ResolveLogin runs, so the login fallback sees the
            // cleaned value.
            empresa.EmailContato = NormalizeSingleLine(empresa.EmailContato);

            var login = ResolveLogin(request, empresa);
            var nomeContato = NormalizeSingleLine(request.NomeContato);
            var vendedorDocumento = string.IsNullOrWhiteSpace(request.VendedorDocumento)
                ? VendedorPadrao
                : request.VendedorDocumento.Trim();

            // The duplicate-login check runs only when the request asks for it; otherwise a clash
            // would surface later as a failed user insert after everything else was written.
            if (request.ValidarLoginExistente && _dtUsers.SelectByLoginExists(login))
            {
                return Fail("Já existe um usuário cadastrado com este e-mail.");
            }

            var planosInformados = empresa.Planos
                .Select(p => p.PlanoID)
                .ToList();

            // PlanoIDs 1 and 3 are rejected together, as the message states. The check uses the
            // deduplicated list, so a repeated id does not change the outcome.
            if (planosInformados.Contains(1) && planosInformados.Contains(3))
            {
                return Fail("Não é permitido cadastrar os planos 'NF-e 21/22' e 'NF-e 62' juntos.");
            }

            try
            {
                // Later steps read empresa.EmpresaID after this call and use it as the key for
                // every child row and for rollback.
                var insertEmpresa = _dtEmpresas.Insert(ref empresa);
                if (!insertEmpresa.Success)
                {
                    return Fail(BuildInsertErrorMessage("Erro ao cadastrar empresa.", insertEmpresa), insertEmpresa);
                }

                // Each requested plan is looked up in the catalog by PlanoID. The stored row takes
                // its description and type from the catalog, but its quantity and value from the
                // request.
                foreach (var planoSelecionado in empresa.Planos)
                {
                    var plano = _dtEmpresasPlanos.SelectByPlanoID(planoSelecionado.PlanoID);
                    if (plano == null)
                    {
                        var erroPlano = new ErrorComando
                        {
                            Success = false,
                            Mensagem = $"Plano selecionado não encontrado (PlanoID {planoSelecionado.PlanoID})."
                        };
                        return RollbackWithMessage(empresa.EmpresaID, BuildInsertErrorMessage("Erro ao cadastrar planos da empresa.", erroPlano, true), erroPlano);
                    }

                    var planoEmpresa = new EmpresasPlanos
                    {
                        EmpresaID = empresa.EmpresaID,
                        PlanoID = plano.PlanoID,
                        DescricaoPlano = plano.Descricao,
                        TipoPlano = plano.Tipo,
                        Quantidade = planoSelecionado.Quantidade,
                        Valor = planoSelecionado.Valor
                    };

                    var insertPlano = _dtEmpresasPlanos.Insert(ref planoEmpresa);
                    if (!insertPlano.Success)
                    {
                        return RollbackWithMessage(empresa.EmpresaID, BuildInsertErrorMessage("Erro ao cadastrar planos da empresa.", insertPlano, true), insertPlano);
                    }
                }

                // APIs are copied from the request as they are, inactive ones included; only
                // active ones count toward the receivable value.
                foreach (var apiSelecionada in empresa.APIs)
                {
                    var apiEmpresa = new EmpresasPlanosAPIs
                    {
                        EmpresaID = empresa.EmpresaID,
                        PlanoAPIID = apiSelecionada.PlanoAPIID,
                        NomePlanoAPI = apiSelecionada.NomePlanoAPI,
                        DescricaoPlanoAPI = apiSelecionada.DescricaoPlanoAPI,
                        Valor = apiSelecionada.Valor,
                        Ativo = apiSelecionada.Ativo
                    };

                    var insertApi = _dtEmpresasPlanosApis.Insert(ref apiEmpresa);
                    if (!insertApi.Success)
                    {
                        return RollbackWithMessage(empresa.EmpresaID, BuildInsertErrorMessage("Erro ao cadastrar APIs da empresa.", insertApi, true), insertApi);
                    }
                }

                // Reloads the company from the database. The request's plan and API lists are then
                // attached to it, because BuildContaReceber reads them from the company it is
                // given.
                var empresaPersistida = _dtEmpresas.SelectByID(empresa.EmpresaID);
                if (empresaPersistida == null)
                {
                    return RollbackWithMessage(empresa.EmpresaID, "Erro ao carregar os dados da empresa após o cadastro. Cadastro revertido.");
                }

                empresaPersistida.Planos = empresa.Planos;
                empresaPersistida.APIs = empresa.APIs;
                empresaPersistida.Vendedor = vendedorDocumento;

                // The person's Codigo comes from Max_Codigo_Pessoa, read while the serializable
                // scope is held.
                var pessoa = BuildPessoa(empresaPersistida, request.FormaPagamento, nomeContato);
                var insertPessoa = _dtPessoas.Insert(ref pessoa);
                if (!insertPessoa.Success)
                {
                    return RollbackWithMessage(empresa.EmpresaID, BuildInsertErrorMessage("Erro ao cadastrar pessoa vinculada a empresa.", insertPessoa, true), insertPessoa);
                }

                // The person must end up with both an id and a GUID, because the receivable is
                // keyed by PessoaID and the caller receives this object.
                pessoa = ResolvePessoaAposInsert(pessoa);
                if (pessoa == null || pessoa.PessoaID <= 0 || pessoa.GUID == null)
                {
                    return RollbackWithMessage(empresa.EmpresaID, "Erro ao carregar a pessoa vinculada a empresa após o cadastro. Cadastro revertido.");
                }

                // Built before the pending check because the pending record needs cr.Valor.
                var cr = BuildContaReceber(empresaPersistida, pessoa, request.FormaPagamento, vendedorDocumento);
                // Pending activation is allowed only when the logged-in user belongs to company 1
                // and the plans include PlanoID 2 or 3. Otherwise the exception thrown here is
                // caught below and turned into the generic rollback result, with its message
                // appended.
                if (request.PendenciaAtivacao)
                {
                    if (_usuario.EmpresaID != 1 ||
                        !empresa.Planos.Any(p => p.PlanoID == 2 || p.PlanoID == 3))
                    {
                        throw new InvalidOperationException("Pendência disponível apenas para vendas internas de NF-e 55 ou NFCom 62.");
                    }

                    new ActivationPendingService().Create(
                        empresa.EmpresaID,
                        pessoa.PessoaID,
                        request.PendenciaMotivo,
                        request.PendenciaDescricao,
                        cr.Valor,
                        Convert.ToInt32(_usuario.UserID));
                }

                // The new receivable id is not returned on the ErrorComando. It is read from the
                // repository's _ContaReceberID right after this call, so nothing may use
                // _dtContasReceber in between.
                var insertCr = _dtContasReceber.up_insContasReceberCompraSync(cr);
                if (!insertCr.Success)
                {
                    return RollbackWithMessage(empresa.EmpresaID, BuildInsertErrorMessage("Erro ao gerar conta a receber.", insertCr, true), insertCr);
                }

                cr = _dtContasReceber.SelectByID(_dtContasReceber._ContaReceberID);
                if (cr == null || cr.GUID == null)
                {
                    return RollbackWithMessage(empresa.EmpresaID, "Erro ao carregar a conta a receber gerada. Cadastro revertido.");
                }

                // Created last among the core records, after the receivable exists, with a random
                // password and the company's legal name.
                var user = BuildUser(empresaPersistida, login);
                var insertUser = _dtUsers.Insert(ref user);
                if (!insertUser.Success)
                {
                    return RollbackWithMessage(empresa.EmpresaID, "Erro ao cadastrar o usuário de acesso. Todo o cadastro foi revertido.", insertUser);
                }

                user = ResolveUsuarioAposInsert(user);
                if (user == null || user.GUID == null)
                {
                    return RollbackWithMessage(empresa.EmpresaID, "Erro ao carregar o usuário principal após o cadastro. Cadastro revertido.");
                }

                // Category seeding is optional. It runs with the new user's id, and any failure
                // rolls back the whole registration with the seeding message appended.
                if (request.CriarCategoriasTransicaoCBSIBS)
                {
                    var insertCategoriasPadraoTransicao = InserirCategoriasCBSIBSPadraoTransicao2026(empresaPersistida, user);
                    if (!insertCategoriasPadraoTransicao.Success)
                    {
                        var erroCategoria = "Erro ao criar categorias CBS/IBS padrão na nova empresa. Todo o cadastro foi revertido." +
                            (string.IsNullOrWhiteSpace(insertCategoriasPadraoTransicao.Mensagem)
                                ? string.Empty
                                : " " + insertCategoriasPadraoTransicao.Mensagem);
                        return RollbackWithMessage(empresa.EmpresaID, erroCategoria, insertCategoriasPadraoTransicao);
                    }
                }

                return new CompanyProvisioningResult
                {
                    Success = true,
                    RollbackApplied = false,
                    Message = "Cadastro realizado com sucesso!",
                    Empresa = empresaPersistida,
                    Pessoa = pessoa,
                    ContaReceber = cr,
                    User = user
                };
            }
            catch (Exception ex)
            {
                return RollbackWithMessage(empresa.EmpresaID, "Erro ao cadastrar a nova venda. Cadastro da empresa foi revertido. Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes a new sale by company id through DeleteNewSale; ids of zero or below are refused
        /// without any database call.
        /// </summary>
        public ErrorComando RollbackNewSale(int empresaId)
        {
            if (empresaId <= 0)
            {
                return new ErrorComando { Success = false, Mensagem = "Empresa inválida para rollback." };
            }

            return _dtEmpresas.DeleteNewSale(empresaId);
        }

        /// <summary>
        /// Builds the failure result used after the company insert. RollbackApplied is derived only
        /// from empresaId &gt; 0; undoing the writes rests on ProvisionNewCompany leaving the scope
        /// uncompleted.
        /// </summary>
        private CompanyProvisioningResult RollbackWithMessage(int empresaId, string message, ErrorComando error = null)
        {
            return new CompanyProvisioningResult
            {
                Success = false,
                RollbackApplied = empresaId > 0,
                Message = message,
                Error = error
            };
        }

        /// <summary>
        /// Failure result for checks that run before anything is inserted, so RollbackApplied is
        /// always false.
        /// </summary>
        private static CompanyProvisioningResult Fail(string message, ErrorComando error = null)
        {
            return new CompanyProvisioningResult
            {
                Success = false,
                RollbackApplied = false,
                Message = message,
                Error = error
            };
        }

        /// <summary>
        /// Appends the rollback note and then the trimmed command message when they are present.
        /// For example ("Erro ao gerar conta a receber.", Mensagem " x ", true) gives "Erro ao
        /// gerar conta a receber. Cadastro da empresa foi revertido. Detalhes: x".
        /// </summary>
        private static string BuildInsertErrorMessage(string baseMessage, ErrorComando commandResult, bool cadastroRevertido = false)
        {
            var message = baseMessage;

            if (cadastroRevertido)
            {
                message += " Cadastro da empresa foi revertido.";
            }

            if (!string.IsNullOrWhiteSpace(commandResult?.Mensagem))
            {
                message += " Detalhes: " + commandResult.Mensagem.Trim();
            }

            return message;
        }

        private static string FormatCompanyDocument(string documento)
        {
            return Utils.FormatarCnpjAlfanumerico(documento);
        }

        /// <summary>
        /// Uses the normalized request login, and falls back to the normalized contact email when
        /// the login is blank. If both are blank the result is string.Empty.
        /// </summary>
        private static string ResolveLogin(CompanyProvisioningRequest request, Empresas empresa)
        {
            var login = NormalizeSingleLine(request?.Login);
            return string.IsNullOrWhiteSpace(login)
                ? NormalizeSingleLine(empresa?.EmailContato)
                : login;
        }

        /// <summary>
        /// The person is owned by company 1 (EmpresaID = 1), with EmpresaOrigemID pointing to the
        /// new company. This lets ResolvePessoaAposInsert find it again by that origin id. A blank
        /// WhatsApp value is stored as null rather than as an empty string.
        /// </summary>
        private Pessoas BuildPessoa(Empresas empresa, int formaPagamento, string nomeContato)
        {
            return new Pessoas
            {
                EmpresaID = 1,
                EmpresaOrigemID = empresa.EmpresaID,
                Codigo = _dtPessoas.Max_Codigo_Pessoa(),
                RazaoSocial = empresa.RazaoSocial,
                NomeFantasia = empresa.NomeFantasia,
                TipoEmpresa = Convert.ToChar(empresa.TipoEmpresa),
                CNPJCPF = empresa.CNPJ,
                IERG = empresa.IE,
                IM = empresa.IM,
                Site = empresa.Site,
                Email = empresa.EmailContato,
                Telefone = empresa.Telefone,
                Celular = empresa.Celular,
                Whatsapp = string.IsNullOrWhiteSpace(empresa.Skype) ? null : empresa.Skype,
                Fax = empresa.Fax,
                Logradouro = empresa.Logradouro,
                Numero = empresa.Numero,
                Complemento = empresa.Complemento,
                Bairro = empresa.Bairro,
                CodigoMunicipio = empresa.CodigoMunicipio,
                MunicipioID = empresa.MunicipioID,
                Municipio = empresa.NomeMunicipio,
                CodigoPais = empresa.CodigoPais,
                UF = empresa.UF,
                CEP = empresa.CEP,
                CadastroID = ResolveCadastroUserId(),
                Cliente = true,
                Fornecedor = false,
                Funcionario = false,
                Transportadora = false,
                ContadorCRC = string.Empty,
                TipoCliente = "99",
                FormaPagamento = formaPagamento,
                NomeContato = nomeContato,
                Ativo = true
            };
        }

        /// <summary>
        /// The receivable is raised under company 1 against the new person. It is dated
        /// ReceivableCalendar.Today and falls due on SaleReceivableCalendar.PurchaseDueDate of that
        /// day, with a value equal to the plan total plus the active APIs.
        /// </summary>
        private ContasReceber BuildContaReceber(Empresas empresa, Pessoas pessoa, int formaPagamento, string vendedorDocumento)
        {
            var dataHoje = ReceivableCalendar.Today;

            return new ContasReceber
            {
                EmpresaID = 1,
                PessoaID = pessoa.PessoaID,
                Descricao = BuildContasReceberDescricao(empresa.Planos, empresa.APIs),
                Documento = "Venda - Vendedor: " + vendedorDocumento,
                DataTitulo = dataHoje,
                DataVencimento = SaleReceivableCalendar.PurchaseDueDate(dataHoje),
                Parcela = ParcelaCompraSistema,
                Valor = BuildContasReceberValor(empresa.Planos, empresa.APIs),
                CadastroID = ResolveCadastroUserId(),
                FormaPagamento = formaPagamento
            };
        }

        /// <summary>
        /// The password is 15 random bytes from RandomNumberGenerator, hex-encoded by
        /// Convert.ToHexString into 30 uppercase characters. The GUID is assigned here, before the
        /// insert.
        /// </summary>
        private static Users BuildUser(Empresas empresa, string login)
        {
            return new Users
            {
                Login = login,
                EmpresaID = empresa.EmpresaID,
                Senha = Convert.ToHexString(RandomNumberGenerator.GetBytes(15)),
                Ativo = true,
                GUID = System.Guid.NewGuid(),
                Nome = empresa.RazaoSocial,
                CNPJCPF = empresa.CNPJ,
                UserPrincipal = true,
                TipoAcesso = 1
            };
        }

        /// <summary>
        /// Tries to get a person with a GUID in this order: the object itself, a reload by
        /// PessoaID, then a lookup by EmpresaOrigemID. If none has a GUID it returns the input
        /// unchanged, and the caller treats a null GUID or PessoaID &lt;= 0 as failure.
        /// </summary>
        private Pessoas ResolvePessoaAposInsert(Pessoas pessoa)
        {
            if (pessoa == null)
            {
                return null;
            }

            if (pessoa.GUID != null)
            {
                return pessoa;
            }

            if (pessoa.PessoaID > 0)
            {
                var resolved = _dtPessoas.SelectByID(pessoa.PessoaID);

                if (resolved?.GUID != null)
                {
                    return resolved;
                }
            }

            if (pessoa.EmpresaOrigemID != null && pessoa.EmpresaOrigemID.Value > 0)
            {
                var resolvedByEmpresaOrigem = _dtPessoas.SelectByEmpresaID(pessoa.EmpresaOrigemID.Value);

                if (resolvedByEmpresaOrigem?.GUID != null)
                {
                    return resolvedByEmpresaOrigem;
                }
            }

            return pessoa;
        }

        /// <summary>
        /// Same lookup cascade for the user: the object itself, then by UserID, then by trimmed
        /// login. Because BuildUser sets a GUID, the first branch returns the passed user as long
        /// as its GUID is still set after the insert.
        /// </summary>
        private Users ResolveUsuarioAposInsert(Users user)
        {
            if (user == null)
            {
                return null;
            }

            if (user.GUID != null)
            {
                return user;
            }

            if (user.UserID > 0)
            {
                var resolvedById = _dtUsers.SelectByID(user.UserID);
                if (resolvedById?.GUID != null)
                {
                    return resolvedById;
                }
            }

            if (!string.IsNullOrWhiteSpace(user.Login))
            {
                var resolvedByLogin = _dtUsers.SelectByLogin(user.Login.Trim());
                if (resolvedByLogin?.GUID != null)
                {
                    return resolvedByLogin;
                }
            }

            return user;
        }

        /// <summary>
        /// Falls back to Utils.SyncUserIDSistema only when the logged-in user's UserID is null.
        /// </summary>
        private int ResolveCadastroUserId()
        {
            return _usuario?.UserID ?? Utils.SyncUserIDSistema;
        }

        /// <summary>
        /// Seeds one default category per sale model the company's plans enable: model 55 for
        /// PlanoID 2 and model 62 for PlanoID 3. A model that already has a category is skipped,
        /// and a company with neither plan returns success with nothing inserted. Success starts
        /// false, so each early validation return below reports failure with its message.
        /// </summary>
        private ErrorComando InserirCategoriasCBSIBSPadraoTransicao2026(Empresas empresa, Users usuarioEmpresa)
        {
            var retorno = new ErrorComando { Success = false };

            if (DateTime.Today > DataFimPeriodoTransicaoCBSIBS)
            {
                retorno.Success = true;
                retorno.Mensagem = string.Empty;
                return retorno;
            }

            if (empresa == null || empresa.EmpresaID <= 0)
            {
                retorno.Mensagem = "Empresa inválida para cadastro das categorias CBS/IBS.";
                return retorno;
            }

            // Both seed helpers need a non-blank UF and a positive MunicipioID, so both are
            // checked before any insert.
            var ufNormalizada = (empresa.UF ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(ufNormalizada))
            {
                retorno.Mensagem = "A empresa não possui UF válida para cadastro automático da categoria CBS/IBS.";
                return retorno;
            }

            if (empresa.MunicipioID <= 0)
            {
                retorno.Mensagem = "A empresa não possui município válido para cadastro automático da categoria CBS/IBS.";
                return retorno;
            }

            // Acting user id: the new company's user if its id is positive, otherwise the
            // logged-in user, otherwise Utils.SyncUserIDSistema.
            var usuarioIDTransacao = usuarioEmpresa?.UserID > 0
                ? usuarioEmpresa.UserID
                : (_usuario?.UserID > 0 ? _usuario.UserID.Value : Utils.SyncUserIDSistema);

            // A user scoped to the new company, so every repository built from it works under the
            // new EmpresaID rather than the caller's company.
            var usuarioSeed = new UsuarioBO
            {
                EmpresaID = empresa.EmpresaID,
                UserID = usuarioIDTransacao,
                UserNome = string.IsNullOrWhiteSpace(usuarioEmpresa?.Nome)
                    ? _usuario?.UserNome ?? "Sistema"
                    : usuarioEmpresa.Nome,
                IP = _usuario?.IP ?? string.Empty
            };

            var empresaPlanos = new AcessoBancoCadastros.EmpresasPlanos(usuarioSeed);
            // Plans are read back from the database, inside the same transaction as their inserts,
            // instead of from the request lists.
            var planosEmpresa = empresaPlanos.SelectListByEmpresaID(empresa.EmpresaID) ?? new List<EmpresasPlanos>();

            var planosIdsValidos = planosEmpresa
                .Where(plano => plano != null)
                .Select(p => p.PlanoID)
                .ToList();

            var planosNormalizados = planosIdsValidos.ToHashSet();
            var possuiVendaModelo55 = planosNormalizados.Contains(2);
            var possuiVendaModelo62 = planosNormalizados.Contains(3);

            if (!possuiVendaModelo55 && !possuiVendaModelo62)
            {
                retorno.Success = true;
                retorno.Mensagem = string.Empty;
                return retorno;
            }

            var repoCategoriaModelo55 = new AcessoBancoCadastros.CategoriaCBSIBSModelo55(usuarioSeed);
            var repoCategoriaModelo62 = new AcessoBancoCadastros.CategoriaCBSIBSModelo62(usuarioSeed);

            // A model the company does not sell counts as already having a category, so only the
            // missing ones are inserted.
            var temCategoriaModelo55 = !possuiVendaModelo55 || (repoCategoriaModelo55.SelectListByEmpresaID(empresa.EmpresaID)?.Any() == true);
            var temCategoriaModelo62 = !possuiVendaModelo62 || (repoCategoriaModelo62.SelectListByEmpresaID(empresa.EmpresaID)?.Any() == true);

            long categoriaModelo55CriadaId = 0;
            long categoriaModelo62CriadaId = 0;

            if (possuiVendaModelo55 && !temCategoriaModelo55)
            {
                var insertModelo55Padrao = InserirCategoriaCBSIBSModelo55Padrao(empresa, usuarioSeed, out categoriaModelo55CriadaId);
                if (!insertModelo55Padrao.Success)
                {
                    return insertModelo55Padrao;
                }
            }

            if (possuiVendaModelo62 && !temCategoriaModelo62)
            {
                var insertModelo62Padrao = InserirCategoriaCBSIBSModelo62Padrao(empresa, usuarioSeed, out categoriaModelo62CriadaId);
                // If model 62 fails after model 55 was created in this call, the model-55 header
                // is deleted before returning the model-62 error.
                if (!insertModelo62Padrao.Success)
                {
                    if (categoriaModelo55CriadaId > 0)
                    {
                        repoCategoriaModelo55.Delete(categoriaModelo55CriadaId);
                    }

                    if (categoriaModelo62CriadaId > 0)
                    {
                        repoCategoriaModelo62.Delete(categoriaModelo62CriadaId);
                    }

                    return insertModelo62Padrao;
                }
            }

            retorno.Success = true;
            retorno.Mensagem = string.Empty;
            return retorno;
        }

        /// <summary>
        /// Inserts a category header, then its UF row, then its municipality row; each child row is
        /// keyed by the id that the header insert writes back. If a child insert fails, the header
        /// is deleted. The header id is still reported through the out parameter once the header
        /// insert succeeds.
        /// </summary>
        private ErrorComando InserirCategoriaCBSIBSModelo55Padrao(Empresas empresa, UsuarioBO usuarioSeed, out long categoriaInseridaId)
        {
            categoriaInseridaId = 0;

            var repoCategoria = new AcessoBancoCadastros.CategoriaCBSIBSModelo55(usuarioSeed);
            var repoUFs = new AcessoBancoCadastros.CategoriaCBSIBSModelo55_UFs(usuarioSeed);
            var repoMunicipios = new AcessoBancoCadastros.CategoriaCBSIBSModelo55_Municipios(usuarioSeed);

            var categoria = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo55
            {
                EmpresaID = empresa.EmpresaID,
                Codigo = CodigoCategoriaPadraoTransicao2026,
                Transicao = true,
                Descricao = DescricaoCategoriaPadraoTransicao2026,
                Ativo = true,
                AliquotaCBS = AliquotaCBSPadraoTransicao2026,
                ReducaoAliquotaCBS = 0,
                DiferimentoCBS = 0,
                UsaReducaoCBS = false,
                UsaDiferimentoCBS = false,
                UsaDevTribCBS = false,
                ZerarAliquotaCBS = false,
                UsaTribRegular = false,
                TribReg_CSTReg = null,
                TribReg_ClassificacaoTributariaReg = null,
                UsaCredPresOper = false,
                CredPres_Codigo = null,
                CredPres_PercIBS = null,
                CredPres_PercCBS = null,
                UsaCredPresIBSZFM = false,
                CredPresZFM_Tipo = null,
                UsaIBSCBSMono = false,
                Mono_AdRemIBS = null,
                Mono_AdRemCBS = null,
                MonoReten_AdRemIBS = null,
                MonoReten_AdRemCBS = null,
                MonoRet_AdRemIBS = null,
                MonoRet_AdRemCBS = null,
                MonoDif_PercIBS = null
            };

            var insertCategoria = repoCategoria.Insert(ref categoria);
            if (!insertCategoria.Success)
            {
                return insertCategoria;
            }

            categoriaInseridaId = categoria.CategoriaCBSIBSID;

            var categoriaUf = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo55_UFs
            {
                CategoriaCBSIBSID = categoriaInseridaId,
                UF = (empresa.UF ?? string.Empty).Trim().ToUpperInvariant(),
                AliquotaIBSUF = AliquotaIBSUFPadraoTransicao2026,
                ReducaoAliquotaIBSUF = 0,
                DiferimentoIBSUF = 0,
                UsaReducaoIBSUF = false,
                UsaDiferimentoIBSUF = false,
                UsaDevTribIBSUF = false,
                ZerarAliquotaIBSUF = false
            };

            var insertUf = repoUFs.Insert(ref categoriaUf);
            if (!insertUf.Success)
            {
                repoCategoria.Delete(categoriaInseridaId);
                return insertUf;
            }

            var categoriaMunicipio = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo55_Municipios
            {
                CategoriaCBSIBSID = categoriaInseridaId,
                MunicipioID = empresa.MunicipioID,
                AliquotaIBSMun = AliquotaIBSMunicipioPadraoTransicao2026,
                ReducaoAliquotaIBSMun = 0,
                DiferimentoIBSMun = 0,
                UsaReducaoIBSMun = false,
                UsaDiferimentoIBSMun = false,
                UsaDevTribIBSMun = false,
                ZerarAliquotaIBSMun = false
            };

            var insertMunicipio = repoMunicipios.Insert(ref categoriaMunicipio);
            if (!insertMunicipio.Success)
            {
                repoCategoria.Delete(categoriaInseridaId);
                return insertMunicipio;
            }

            return new ErrorComando { Success = true, Mensagem = string.Empty };
        }

        /// <summary>
        /// Mirrors the model-55 seeding with the model-62 repositories; its header carries only the
        /// CBS fields, without the extra fields set for model 55.
        /// </summary>
        private ErrorComando InserirCategoriaCBSIBSModelo62Padrao(Empresas empresa, UsuarioBO usuarioSeed, out long categoriaInseridaId)
        {
            categoriaInseridaId = 0;

            var repoCategoria = new AcessoBancoCadastros.CategoriaCBSIBSModelo62(usuarioSeed);
            var repoUFs = new AcessoBancoCadastros.CategoriaCBSIBSModelo62_UFs(usuarioSeed);
            var repoMunicipios = new AcessoBancoCadastros.CategoriaCBSIBSModelo62_Municipios(usuarioSeed);

            var categoria = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62
            {
                EmpresaID = empresa.EmpresaID,
                Codigo = CodigoCategoriaPadraoTransicao2026,
                Transicao = true,
                Descricao = DescricaoCategoriaPadraoTransicao2026,
                Ativo = true,
                AliquotaCBS = AliquotaCBSPadraoTransicao2026,
                ReducaoAliquotaCBS = 0,
                DiferimentoCBS = 0,
                UsaReducaoCBS = false,
                UsaDiferimentoCBS = false,
                UsaDevTribCBS = false,
                ZerarAliquotaCBS = false
            };

            var insertCategoria = repoCategoria.Insert(ref categoria);
            if (!insertCategoria.Success)
            {
                return insertCategoria;
            }

            categoriaInseridaId = categoria.CategoriaCBSIBSID;

            var categoriaUf = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62_UFs
            {
                CategoriaCBSIBSID = categoriaInseridaId,
                UF = (empresa.UF ?? string.Empty).Trim().ToUpperInvariant(),
                AliquotaIBSUF = AliquotaIBSUFPadraoTransicao2026,
                ReducaoAliquotaIBSUF = 0,
                DiferimentoIBSUF = 0,
                UsaReducaoIBSUF = false,
                UsaDiferimentoIBSUF = false,
                UsaDevTribIBSUF = false,
                ZerarAliquotaIBSUF = false
            };

            var insertUf = repoUFs.Insert(ref categoriaUf);
            if (!insertUf.Success)
            {
                repoCategoria.Delete(categoriaInseridaId);
                return insertUf;
            }

            var categoriaMunicipio = new Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62_Municipios
            {
                CategoriaCBSIBSID = categoriaInseridaId,
                MunicipioID = empresa.MunicipioID,
                AliquotaIBSMun = AliquotaIBSMunicipioPadraoTransicao2026,
                ReducaoAliquotaIBSMun = 0,
                DiferimentoIBSMun = 0,
                UsaReducaoIBSMun = false,
                UsaDiferimentoIBSMun = false,
                UsaDevTribIBSMun = false,
                ZerarAliquotaIBSMun = false
            };

            var insertMunicipio = repoMunicipios.Insert(ref categoriaMunicipio);
            if (!insertMunicipio.Success)
            {
                repoCategoria.Delete(categoriaInseridaId);
                return insertMunicipio;
            }

            return new ErrorComando { Success = true, Mensagem = string.Empty };
        }

        /// <summary>
        /// All plan values are summed, with null plans counting as 0, but only active APIs are
        /// added. For example plans 100 and 50 plus APIs 30 (active) and 20 (inactive) give 180.
        /// </summary>
        private static decimal BuildContasReceberValor(IEnumerable<EmpresasPlanos> planos, IEnumerable<EmpresasPlanosAPIs> apis)
        {
            var valorPlanos = (planos ?? Enumerable.Empty<EmpresasPlanos>()).Sum(p => p?.Valor ?? 0);
            var valorApis = (apis ?? Enumerable.Empty<EmpresasPlanosAPIs>())
                .Where(api => api != null && api.Ativo)
                .Sum(api => api.Valor);

            return valorPlanos + valorApis;
        }

        /// <summary>
        /// Delegates the receivable description to ReceivableDescriptionFormatter using the same
        /// plan and API lists that BuildContasReceberValor sums.
        /// </summary>
        private static string BuildContasReceberDescricao(IEnumerable<EmpresasPlanos> planos, IEnumerable<EmpresasPlanosAPIs> apis)
        {
            return ReceivableDescriptionFormatter.Format(planos, apis);
        }
    }
}
