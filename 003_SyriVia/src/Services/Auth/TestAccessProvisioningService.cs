/*
 * Creates a trial account as a fixed chain of data-layer calls. It inserts a contact, then a test
 * company, then a user with a generated login and random numeric password. It then confirms that
 * user, seeds test data, links test plans and reloads the user by login. Each stage sets
 * currentStep before it runs, so a failed result or a caught exception reports where the chain
 * stopped. Every failure path returns a result built by Fail instead of throwing.
 */
using SyriVia.Domain.Commands;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Services.Auth;
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace SyriVia.Services.Auth
{
    public sealed class TestAccessProvisioningService
    {
        /// <summary>
        /// Returns only the user. Fail never sets Usuario, so callers of this method lose the
        /// failed step and message.
        /// </summary>
        public SyriVia.BusinessObject.UsuarioBO Provision(AcessoCommand command)
        {
            var result = ProvisionDetailed(command);
            return result.Usuario;
        }

        public TestAccessProvisioningResult ProvisionDetailed(AcessoCommand command)
        {
            // Kept current across the try block so the catch handler can name the stage that
            // threw.
            string currentStep = "Validação";

            try
            {
                if (command == null)
                {
                    return Fail("Validação", "AcessoCommand não informado.");
                }

                // A value of 2 stays 2. Anything else, including null, becomes 3.
                int modeloTeste = NormalizeTestModel(command.ModeloNFe);

                // Built without a user context. It handles the contact insert and the final
                // SelectByLogin.
                var usersDao = new Users(null);

                currentStep = "InsertContato";
                var contatoResult = usersDao.InsertContato(
                    command.NomeCompleto,
                    command.NomeEmpresa,
                    command.Email,
                    command.Telefone,
                    Utils.GetDescricaoModeloTeste(modeloTeste, true),
                    out int contatoId);

                // Only the affected-row count is checked for the contact, not a Success flag.
                if (contatoResult.LinhasAfetadas <= 0)
                {
                    return Fail(currentStep, BuildErrorMessage(contatoResult, "Contato de teste não foi gravado."));
                }

                // EmpresaID is 0 because the company does not exist yet. The call runs as the
                // system user.
                var empresaCommand = new SyriVia.BusinessObject.UsuarioBO
                {
                    EmpresaID = 0,
                    UserID = Utils.SyncUserIDSistema,
                    IP = command.IP
                };

                currentStep = "InsertTesteContato";
                var empresas = new SyriVia.Classes.AcessoBanco.Cadastros.Empresas(empresaCommand);

                int empresaId = empresas.InsertTesteContato(
                    command.NomeCompleto,
                    command.NomeEmpresa,
                    command.Email,
                    command.Telefone,
                    modeloTeste,
                    contatoId,
                    command.Parceiro,
                    command.Segmento);

                // A non-positive id counts as failure. No data-layer message is available, so a
                // fixed text is used.
                if (empresaId <= 0)
                {
                    return Fail(currentStep, "Empresa de teste não foi criada.");
                }

                // The format yields 21 digits of local time down to ten-millionths of a second.
                // The login is "teste", those digits, then the domain.
                string generatedLogin =
                    "teste" +
                    DateTime.Now.ToString("yyyyMMddHHmmssfffffff");

                // Scoped to the new company while still acting as the system user.
                var scopedUsersDao = new Users(new SyriVia.BusinessObject.UsuarioBO
                {
                    EmpresaID = empresaId,
                    UserID = Utils.SyncUserIDSistema,
                    IP = command.IP
                });

                var user = new SyriVia.Classes.AcessoDados.Cadastros.Users
                {
                    EmpresaID = empresaId,
                    Login = generatedLogin + "@acesso-teste.example",
                    Nome = command.NomeCompleto,
                    CNPJCPF = string.Empty,
                    Senha = RandomNumberGenerator.GetInt32(99999999, 999999999).ToString(),
                    Ativo = true,
                    UserPrincipal = true
                };

                currentStep = "InsertUsuarioTeste";
                // Passed by ref, so the DAO may replace the object. Later steps read UserID and
                // Login from whatever user holds afterwards.
                var insertResult = scopedUsersDao.Insert(ref user);

                if (!insertResult.Success)
                {
                    return Fail(
                        currentStep,
                        BuildErrorMessage(insertResult, "Usuário de teste não foi criado."),
                        empresaID: empresaId,
                        userID: user?.UserID,
                        generatedLogin: user?.Login);
                }

                currentStep = "UpdateAtivoConfirmado";
                var confirmResult = scopedUsersDao.UpdateAtivoConfirmado(user.UserID);

                if (!confirmResult.Success)
                {
                    return Fail(
                        currentStep,
                        BuildErrorMessage(confirmResult, "Usuário de teste não foi ativado/confirmado."),
                        empresaID: empresaId,
                        userID: user.UserID,
                        generatedLogin: user.Login);
                }

                // Built with the same EmpresaID, UserID and IP as scopedUsersDao.
                var systemScopedUsersDao = new Users(new SyriVia.BusinessObject.UsuarioBO
                {
                    EmpresaID = empresaId,
                    UserID = Utils.SyncUserIDSistema,
                    IP = command.IP
                });

                currentStep = "InsertDadosParaTestes";
                // No result is inspected here. Only an exception stops the chain at this step.
                systemScopedUsersDao.InsertDadosParaTestes(empresaId);

                currentStep = "InserePlanosTeste";
                var testePlanoResult = empresas.InserirPlanosTesteContato(empresaId);

                if (!testePlanoResult.Success)
                {
                    return Fail(
                        currentStep,
                        BuildErrorMessage(testePlanoResult, "Planos de teste não foram vinculados à empresa."),
                        empresaID: empresaId,
                        userID: user.UserID,
                        generatedLogin: user.Login);
                }

                currentStep = "SelectByLogin";
                // Reloads the user through the normal login query with the plain generated
                // password. The returned object is that full login context, not the inserted row.
                var usuario = usersDao.SelectByLogin(
                    user.Login,
                    user.Senha,
                    command.IP);

                if (usuario == null)
                {
                    return Fail(
                        currentStep,
                        "Usuário de teste foi criado, mas o contexto final de login não foi encontrado.",
                        empresaID: empresaId,
                        userID: user.UserID,
                        generatedLogin: user.Login);
                }

                // Set only on the returned object after lookup.
                usuario.EmpresaTesteContato = true;

                return new TestAccessProvisioningResult
                {
                    Usuario = usuario,
                    EmpresaID = usuario.EmpresaID,
                    UserID = usuario.UserID,
                    GeneratedLogin = user.Login
                };
            }
            catch (Exception ex)
            {
                // Exceptions carry only the step and message. Any company or user already created
                // is not reported here.
                return Fail(currentStep, ex.Message);
            }
        }

        private static int NormalizeTestModel(int? modeloNFe)
        {
            return modeloNFe == 2 ? 2 : 3;
        }

        private static TestAccessProvisioningResult Fail(
            string failedStep,
            string failureMessage,
            int? empresaID = null,
            int? userID = null,
            string generatedLogin = null)
        {
            // A blank message is replaced with a fixed text, so a failure never has an empty
            // description.
            return new TestAccessProvisioningResult
            {
                FailedStep = failedStep,
                FailureMessage = string.IsNullOrWhiteSpace(failureMessage)
                    ? "Falha sem detalhes retornados pela camada de dados."
                    : failureMessage,
                EmpresaID = empresaID,
                UserID = userID,
                GeneratedLogin = generatedLogin
            };
        }

        private static string BuildErrorMessage(ErrorComando error, string fallbackMessage)
        {
            // With no error object, the fallback is returned without the Success and row-count
            // suffix.
            if (error == null)
            {
                return fallbackMessage;
            }

            var message = string.IsNullOrWhiteSpace(error.Mensagem)
                ? fallbackMessage
                : error.Mensagem.Trim();

            // For example, Mensagem " Erro " with Success false and 0 rows gives "Erro
            // (Success=False, LinhasAfetadas=0)".
            return $"{message} (Success={error.Success}, LinhasAfetadas={error.LinhasAfetadas})";
        }
    }
}
