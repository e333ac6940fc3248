/*
 * Reads and writes company records and their signed-contract rows through one shared command
 * object, _cn.ComandoSQL: each method sets its CommandText, adds parameters, then runs
 * ExecutaSelect or ExecutaComando. Insert and Update need a logged-in user in _userBO. They clean
 * the fiscal fields, make sure the optional SistemaProvedor column is ready, and build SQL with or
 * without that column. After a successful write they add an audit log row, and a logging failure
 * is ignored. InsertTesteContato creates a demo company and then runs follow-up steps that read
 * the new id from the shared _empresaID field, so those steps must run after the insert has set
 * it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Services.Billet;
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
	/// <summary>
	/// Cadastros de EMISSÕES (Empresas)
	/// </summary>
	public partial class Empresas
	{
		/// <summary>
		/// Returns true only when the query succeeds, a table comes back and the count is above
		/// zero. An error, a null table or a zero count all give false.
		/// </summary>
		public bool ContratoAssinadoExiste(int EmpresaID)
		{
			string SQL = string.Format(@"SELECT COUNT(1) AS QTD FROM EmpresasContrato WITH (NOLOCK) WHERE EmpresaID = @EmpresaID");
			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			return error.Success && dt != null && dt.Rows.Count > 0 && (int)dt.Rows[0]["QTD"] > 0;
		}

		/// <summary>
		/// Returns the most recent contract for the company, or null on a query error or when none
		/// exists. The LEFT JOIN keeps a contract whose CadastroID matches no user, and ISNULL
		/// turns the missing user name into an empty string.
		/// </summary>
		public AcessoDados.Cadastros.EmpresasContrato SelectContratoAssinadoByEmpresaID(int EmpresaID)
		{
			// Sorting by DataCadastro and then by EmpresaContratoID, both descending, breaks ties
			// between rows with the same date, so TOP 1 picks a single row every time.
			string SQL = @"
                SELECT TOP 1
                    ec.EmpresaContratoID,
                    ec.GUID,
                    ec.EmpresaID,
                    ec.Aceito,
                    ec.Responsavel,
                    ec.CPF,
                    ec.IP,
                    ec.Navegador,
                    ec.CadastroID,
                    ec.DataCadastro,
                    ISNULL(u.Nome, '') AS Cadastro
                FROM EmpresasContrato ec WITH (NOLOCK)
                LEFT JOIN Users u WITH (NOLOCK) ON u.UserID = ec.CadastroID
                WHERE ec.EmpresaID = @EmpresaID
                ORDER BY ec.DataCadastro DESC, ec.EmpresaContratoID DESC";
			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			ErrorComando error = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref error);
			if (!error.Success || dt == null || dt.Rows.Count == 0)
				return null;

			var row = dt.Rows[0];
			return new AcessoDados.Cadastros.EmpresasContrato
			{
				EmpresaContratoID = row["EmpresaContratoID"].GetValue(0),
				GUID = row["GUID"].GetValue((Guid?)null),
				EmpresaID = row["EmpresaID"].GetValue(0),
				Aceito = row["Aceito"].GetValue(false),
				Responsavel = row["Responsavel"].GetValue(""),
				CPF = row["CPF"].GetValue(""),
				IP = row["IP"].GetValue(""),
				Navegador = row["Navegador"].GetValue(""),
				CadastroID = row["CadastroID"].GetValue(0),
				DataCadastro = row["DataCadastro"].GetValue(DateTime.MinValue),
				Cadastro = row["Cadastro"].GetValue("")
			};
		}

		/// <summary>
		/// The IF guard inserts only when the company has no contract row yet, so calling this
		/// again adds no duplicate. The id reported by ExecutaComando is stored in the shared
		/// _empresaID field as well as returned, so later readers of that field see this call's
		/// result.
		/// </summary>
		public int InsertContratoAssinado(int EmpresaID, string Responsavel, string CPF, string IP, string Navegador, int CadastroID)
		{
			string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("EmpresasContrato", "EmpresaContratoID",
				string.Format(@"
                    IF (SELECT COUNT(EmpresaID) FROM EmpresasContrato WHERE EmpresaID = @EmpresaID) = 0
                    BEGIN
                        INSERT INTO EmpresasContrato (EmpresaID, Responsavel, CPF, IP, Navegador, CadastroID)
                                             VALUES (@EmpresaID, @Responsavel, @CPF, @IP, @Navegador, @CadastroID)
                    END"));

			_cn.ComandoSQL.CommandText = SQL;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Responsavel", Responsavel));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPF", CPF));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IP", IP));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Navegador", Navegador));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", CadastroID));
			_empresaID = 0;
			_cn.ExecutaComando(false, out _empresaID);
			return _empresaID;
		}

		/// <summary>
		/// Executa o insert da classe Empresas
		/// </summary>
		/// <returns>Retorna as linhas afetadas</returns>
		public ErrorComando Insert(ref AcessoDados.Cadastros.Empresas classe)
		{
			// With no user context, nothing is written and the else branch returns a failed
			// ErrorComando with LinhasAfetadas -1.
			if (_userBO != null)
			{
				// QueueDeleteTestCompanies is called only when the company being saved is not a
				// test contact.
				if (!classe.TesteContato)
				{
					QueueDeleteTestCompanies();
				}
				// Cleaning runs before the log text is built and before any parameter reads the
				// fields, so the log and the database see the same values.
				SanitizeCadastroFiscalFields(classe);
				string Log = getLogInsert(classe.RazaoSocial);

				var providerColumnResult = EnsureSistemaProvedorColumn();
				if (!providerColumnResult.Success)
					return providerColumnResult;

				// The column check decides two things together: the extra column name in {0} and
				// the extra parameter name in {1}. Both must stay in step with the
				// @SistemaProvedor parameter added further down, or the column and value counts
				// would not match.
				var providerColumnExists = EmpresaOptionalColumnExists("SistemaProvedor");
				var providerInsertColumn = providerColumnExists ? ", SistemaProvedor" : "";
				var providerInsertParameter = providerColumnExists ? ", @SistemaProvedor" : "";

				// Country and municipality are stored as IDs looked up from their codes by
				// subqueries, so a code with no match stores NULL. SCOPE_IDENTITY returns the
				// identity created by this batch's INSERT.
				string SQL =
					string.Format(@"INSERT INTO Empresas
									(RazaoSocial, NomeFantasia, TipoEmpresa, CNPJ, IE, IM, Site, EmailContato, Telefone, Celular, Fax, Logradouro, 
                                    Numero, Complemento, Bairro, PaisID, MunicipioID, UF, CEP, SistTributacao, SeguimentoEmpresa, SeguimentoOutro, TesteContato, Sac, CodFistel, Skype, 
                                    Vendedor, NFSE, NFSEDescontoISS, NFSETipoRecolhimento, CadastroIP, Cancelada{0}) 
									VALUES 
									(@RazaoSocial, @NomeFantasia, @TipoEmpresa, @CNPJ, @IE, @IM, @Site, @EmailContato, @Telefone, @Celular, @Fax, @Logradouro, 
                                    @Numero, @Complemento, @Bairro, (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @CodigoPais), (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), 
                                    @UF, @CEP, @SistTributacao, @SeguimentoEmpresa, @SeguimentoOutro, @TesteContato, @Sac, @CodFistel, @Skype,
                                    @Vendedor, @NFSE, @NFSEDescontoISS, @NFSETipoRecolhimento, @CadastroIP, @Cancelada{1});
                                    SELECT CAST(SCOPE_IDENTITY() AS INT);", providerInsertColumn, providerInsertParameter);

				_cn.ComandoSQL.CommandText = SQL;
				// parâmetros

				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
				// A null TipoEmpresa is saved as "J".
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa == null ? "J" : classe.TipoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", classe.CNPJ));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", classe.Site));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailContato", classe.EmailContato));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", classe.Celular));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fax", classe.Fax));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SistTributacao", classe.SistTributacao));
				// A segment of 0 is saved as 99. Any other value is saved as given.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeguimentoEmpresa", classe.SeguimentoEmpresa == 0 ? 99 : classe.SeguimentoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeguimentoOutro", SanitizeCadastroFiscalDbValue(classe.SeguimentoOutro)));
				if (providerColumnExists)
					_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SistemaProvedor", SanitizeCadastroFiscalDbValue(classe.SistemaProvedor)));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TesteContato", classe.TesteContato));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Sac", classe.Sac));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodFistel", classe.CodFistel));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Skype", classe.Skype));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vendedor", classe.Vendedor == null ? "" : classe.Vendedor));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSE", classe.NFSE));
				// The decimal parameter is declared with precision 18 and scale 6 rather than
				// inferred from the value, and the rate goes through
				// AuthorizedNfseAmounts.ValidateRate first.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSEDescontoISS", System.Data.SqlDbType.Decimal)
				{
					Precision = 18,
					Scale = 6,
					Value = AuthorizedNfseAmounts.ValidateRate(classe.NFSEDescontoISS)
				});
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSETipoRecolhimento", classe.NFSETipoRecolhimento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroIP", classe.CadastroIP == null ? "" : classe.CadastroIP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));

				// The field is reset so a failed call cannot leave a previous id behind.
				_empresaID = 0;
				// Executa atualização na tabela
				ErrorComando error = _cn.ExecutaComando(false, out _empresaID);
				// A non-positive id counts as a failure even when the command itself succeeded. In
				// that case the caller's object is reset to EmpresaID 0, LinhasAfetadas is set to
				// -1 and a message is always present.
				if (!error.Success || _empresaID <= 0)
				{
					classe.EmpresaID = 0;
					error.LinhasAfetadas = -1;
					error.Success = false;
					if (string.IsNullOrWhiteSpace(error.Mensagem))
						error.Mensagem = "Insert da empresa executado sem retornar um EmpresaID valido.";
					return error;
				}

				// classe is passed by ref, so the caller's object now carries the new EmpresaID.
				classe.EmpresaID = _empresaID;

				try
				{
					// The log row's EmpresaID is the logged-in user's company. The new company
					// appears only as IDTabela. Any exception here is swallowed, so a logging
					// error never turns a successful insert into a failure.
					Logs objLog = new Logs(null);
					AcessoDados.Logs _logs = new AcessoDados.Logs
					{
						EmpresaID = _userBO.EmpresaID.Value,
						CadastroID = _userBO.UserID.Value,
						IDTabela = classe.EmpresaID,
						Tabela = "Empresas",
						Tela = "Cadastros de Empresas",
						Log = Log,
						IP = _userBO.IP
					};
					objLog.Insert(_logs);
				}
				catch { }

				return error;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Executa o insert de TESTE
		/// </summary>
		/// <returns>Retorna as linhas afetadas</returns>
		public int InsertTesteContato(string NomeCompleto, string NomeEmpresa, string Email, string Telefone, int ModeloNFe,
			int? contatoID = null, string parceiro = null, string segmento = null)
		{
			// Every input goes through LimitText with a 255 limit and a default value. razaoSocial
			// comes from the person's full name, but the Empresas RazaoSocial column gets
			// nomeEmpresa. The person's name is used only by the fiscal update and as the CRM
			// observation's requester.
			string nomeEmpresa = LimitText(NomeEmpresa, 255, "Empresa de Teste SyncNFe");
			string razaoSocial = LimitText(NomeCompleto, 255, nomeEmpresa);
			string nomeFantasia = LimitText(nomeEmpresa + " - " + razaoSocial, 255, nomeEmpresa);
			string email = LimitText(Email, 255, "teste@empresa.example");
			string telefone = FormatPhoneForDatabase(Telefone);

			//Insere a empresa de teste na base
			string Log = getLogInsert(nomeEmpresa + " - TESTE");

			// Apart from the names, e-mail, phone and site, every column gets a fixed literal.
			// TesteContato is 1, and Fax and Sac reuse the @Telefone value. The new id comes back
			// through ExecutaComando's out argument.
			string SQL =
				Utils.Get_InsertSQL_DBCCCHECKIDENT("Empresas", "EmpresaID", @"	
                    INSERT INTO Empresas
                                (RazaoSocial, NomeFantasia, TipoEmpresa, CNPJ, IE, IM, 
		                        Site, EmailContato, Telefone, Celular, Fax, 
		                        Logradouro, Numero, Complemento, Bairro, MunicipioID, UF, CEP, SistTributacao,
                                TesteContato,Sac, CodFistel, Skype)
                    VALUES
                        (@RazaoSocial, @NomeFantasia,'J','12.345.678/0001-90','123.456.789.000','123456',
		                @Site, @EmailContato, @Telefone, @Celular, @Telefone,
		                'da Sua Empresa', '123', 'Sua SALA', 'Seu Bairro', 3896, 'SP', '12345-678', 3,
                        1,@Telefone,'00000000000','')");

			_cn.ComandoSQL.CommandText = SQL;
			// parâmetros
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", nomeEmpresa));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", nomeFantasia));
			// The public site base URL is stored without a trailing slash.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", Utils.GetPublicSiteBaseUrl().TrimEnd('/')));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailContato", email));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", telefone));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", telefone));

			_empresaID = 0;
			// Executa atualização na tabela
			if (_cn.ExecutaComando(false, out _empresaID).LinhasAfetadas > 0)
			{
				// The fiscal data is updated before the CRM lead is registered.
				// RegisterCommercialTestLead reads _empresaID, so it must follow the insert.
				AtualizarDadosFiscaisTesteContato(_empresaID, razaoSocial, nomeEmpresa, email, telefone);
				RegisterCommercialTestLead(contatoID, razaoSocial, nomeEmpresa, email, telefone, ModeloNFe, parceiro, segmento);

				// insere LOG
				try
				{
					// The log is credited to the system user, and the new company is both
					// EmpresaID and IDTabela. Anything thrown here, including from reading
					// _userBO.IP, is swallowed so the id is still returned.
					Logs objLog = new Logs(null);
					AcessoDados.Logs _logs = new AcessoDados.Logs
					{
						EmpresaID = _empresaID,
						CadastroID = (int)Utils.SyncUserIDSistema,
						IDTabela = _empresaID,
						Tabela = "Empresas",
						Tela = "Cadastros de Empresas",
						Log = Log,
						IP = _userBO.IP
					};

					objLog.Insert(_logs);
				}
				catch { }
			}

			return _empresaID;
		}

		/// <summary>
		/// Here nomeResponsavel carries the person's name and razaoSocial carries the company name.
		/// That is the order InsertTesteContato passes them in.
		/// </summary>
		private void RegisterCommercialTestLead(int? contatoID, string nomeResponsavel, string razaoSocial, string email, string telefone,
			int modeloNFe, string parceiro, string segmento)
		{
			// Does nothing unless the preceding insert left a positive id in _empresaID.
			if (_empresaID <= 0)
				return;

			try
			{
				// The CRM service runs under a built-in system identity (the system company and
				// user IDs) rather than the caller's. It takes the caller's IP when _userBO exists
				// and "TESTE-SISTEMA" otherwise.
				var crmService = new Services.Commercial.CommercialCrmService(new UsuarioBO
				{
					EmpresaID = (int)Utils.SyncEmpresaID,
					UserID = (int)Utils.SyncUserIDSistema,
					UserNome = "CRM Comercial Automático",
					Login = "crm-comercial@empresa.example",
					IP = _userBO?.IP ?? "TESTE-SISTEMA",
					Ativo = true,
					Confirmado = true,
					UserPrincipal = true,
					TipoAcesso = 1,
					TipoEmpresa = SyriVia.Enuns.eTipoEmpresa.Juridica
				});

				// The lead is keyed by the optional contatoID plus the company name, phone and
				// e-mail, with no PessoaID or EmpresaID. The empty catch below means a CRM failure
				// never undoes or blocks creating the test company.
				crmService.EnsureLeadAndAttendance(new Services.Commercial.CommercialCrmSource
				{
					ContatoID = contatoID,
					PessoaID = null,
					EmpresaID = null,
					Cliente = razaoSocial,
					Telefone = telefone,
					Email = email,
					Origem = "Teste do Sistema",
					Parceiro = parceiro,
					Plano = ResolveCommercialPlan(modeloNFe),
					StatusComercial = 1,
					Vendedor = "web@empresa.example",
					Observacao = BuildCommercialTestObservation(nomeResponsavel, segmento),
					DataAtendimento = DateTime.Now,
					RestrictWeakMatchToSameDay = true,
					RegistrarAtendimento = true
				});
			}
			catch
			{
			}
		}

		/// <summary>
		/// Example: segmento "  Varejo " appends " Segmento: Varejo." to the sentence, while a null
		/// or blank segmento appends nothing.
		/// </summary>
		internal static string BuildCommercialTestObservation(string nomeResponsavel, string segmento)
		{
			var observation = $"Teste do sistema solicitado por {LimitText(nomeResponsavel, 255, "cliente")}.";
			if (!string.IsNullOrWhiteSpace(segmento))
				observation += $" Segmento: {segmento.Trim()}.";

			return observation;
		}

		/// <summary>
		/// Maps the requested model to a plan label. Example: modeloNFe 2 gives "55", and 1, 0 or
		/// any other value gives "62".
		/// </summary>
		private static string ResolveCommercialPlan(int modeloNFe)
		{
			return modeloNFe == 2
				? "55"
				: "62";
		}

		/// <summary>
		/// A non-positive id returns success with zero rows and never touches the database.
		/// </summary>
		public ErrorComando InserirPlanosTesteContato(int empresaID)
		{
			if (empresaID <= 0)
				return new ErrorComando { Success = true, LinhasAfetadas = 0 };

			// Clearing first keeps parameters left on the shared command by earlier calls from
			// mixing into this insert.
			_cn.ComandoSQL.Parameters.Clear();

			// Inserts two zero-value plan rows for the company, PlanoID 2 and 3, each with
			// quantity 300. They go in one statement, so calling this twice inserts them twice.
			_cn.ComandoSQL.CommandText =
				@"
                INSERT INTO EmpresasPlanos
                    (EmpresaID, PlanoID, DescricaoPlano, TipoPlano, Quantidade, Valor, DataAdesao)
                VALUES
                    (@EmpresaID, 2, 'Nota Fiscal modelo 55', 'NFe55', 300, 0.00, GETDATE()),
                    (@EmpresaID, 3, 'Nota Fiscal modelo 62', 'NFe62', 300, 0.00, GETDATE());";

			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

			return _cn.ExecutaComando(false);
		}


		private static string WithActivationPendingActor(string commandText)
		{
			return @"
DECLARE @previousActivationActor sql_variant=SESSION_CONTEXT(N'PendenciaAtivacaoUsuarioID');
BEGIN TRY
    EXEC sys.sp_set_session_context @key=N'PendenciaAtivacaoUsuarioID',@value=@ActivationPendingActor;
" + commandText + @";
    EXEC sys.sp_set_session_context @key=N'PendenciaAtivacaoUsuarioID',@value=@previousActivationActor;
END TRY
BEGIN CATCH
    EXEC sys.sp_set_session_context @key=N'PendenciaAtivacaoUsuarioID',@value=@previousActivationActor;
    THROW;
END CATCH;";
		}

		/// <summary>
		/// Executa o update da classe Empresas
		/// </summary>
		/// <returns>Retorna as linhas afetadas</returns>
		public ErrorComando Update(AcessoDados.Cadastros.Empresas classe)
		{
			if (_userBO != null)
			{
				// The current row is read before the update so getLogUpdate can compare old and
				// new values. The log text is built before anything is written.
				SanitizeCadastroFiscalFields(classe);
				//pega a empresa atual
				AcessoDados.Cadastros.Empresas _Old_Empresas = SelectByID(classe.EmpresaID);

				string Log = getLogUpdate(_Old_Empresas, classe);

				var providerColumnResult = EnsureSistemaProvedorColumn();
				if (!providerColumnResult.Success)
					return providerColumnResult;

				var providerColumnExists = EmpresaOptionalColumnExists("SistemaProvedor");
				// The fragment carries its own trailing comma, so leaving it empty still yields
				// valid SQL before "Sac =".
				var providerUpdateColumn = providerColumnExists ? "SistemaProvedor = @SistemaProvedor," : "";

				string SQL = string.Format(@"
						UPDATE Empresas SET 
						RazaoSocial = @RazaoSocial, 
						NomeFantasia = @NomeFantasia, 
						TipoEmpresa = @TipoEmpresa, 
						CNPJ = @CNPJ, 
						IE = @IE, 
						IM = @IM, 
						Site = @Site, 
						EmailContato = @EmailContato, 
						Telefone = @Telefone, 
						Celular = @Celular, 
						Fax = @Fax, 
						Logradouro = @Logradouro, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						PaisID = (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @CodigoPais), 
						MunicipioID = (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), 
						UF = @UF, 
						CEP = @CEP, 
						SistTributacao = @SistTributacao, 
						SeguimentoEmpresa = @SeguimentoEmpresa,
						SeguimentoOutro = @SeguimentoOutro,
						{0}
						Sac = @Sac,
						CodFistel = @CodFistel, 
						Skype = @Skype, 
						Vendedor = @Vendedor, 
						NFSE = @NFSE, 
						NFSEDescontoISS = @NFSEDescontoISS, 
						NFSETipoRecolhimento = @NFSETipoRecolhimento, 
						CadastroIP = @CadastroIP,
                        Cancelada = @Cancelada
						WHERE EmpresaID = @EmpresaID", providerUpdateColumn);

				// The UPDATE runs inside the session-context wrapper, and the acting user ID is
				// the first parameter added.
				_cn.ComandoSQL.CommandText = WithActivationPendingActor(SQL);
				// parâmetros
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ActivationPendingActor", _userBO.UserID.Value));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa == null ? "J" : classe.TipoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", classe.CNPJ));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", classe.Site));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailContato", classe.EmailContato));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", classe.Celular));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fax", classe.Fax));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SistTributacao", classe.SistTributacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeguimentoEmpresa", classe.SeguimentoEmpresa == 0 ? 99 : classe.SeguimentoEmpresa));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeguimentoOutro", SanitizeCadastroFiscalDbValue(classe.SeguimentoOutro)));
				if (providerColumnExists)
					_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SistemaProvedor", SanitizeCadastroFiscalDbValue(classe.SistemaProvedor)));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Sac", classe.Sac));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodFistel", classe.CodFistel));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Skype", classe.Skype));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Vendedor", classe.Vendedor == null ? "" : classe.Vendedor));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSE", classe.NFSE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSEDescontoISS", System.Data.SqlDbType.Decimal)
				{
					Precision = 18,
					Scale = 6,
					Value = AuthorizedNfseAmounts.ValidateRate(classe.NFSEDescontoISS)
				});
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSETipoRecolhimento", classe.NFSETipoRecolhimento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroIP", classe.CadastroIP == null ? "0.0.0.0" : classe.CadastroIP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", classe.Cancelada));

				// Executa atualização na tabela
				ErrorComando error = _cn.ExecutaComando(false);
				// The audit row is written only when at least one row changed. An EmpresaID that
				// matches no row returns the result unchanged and logs nothing.
				if (error.LinhasAfetadas > 0)
				{
					// insere LOG
					try
					{
						Logs objLog = new Logs(null);
						AcessoDados.Logs _logs = new AcessoDados.Logs
						{
							EmpresaID = _userBO.EmpresaID.Value,
							CadastroID = _userBO.UserID.Value,
							IDTabela = _Old_Empresas.EmpresaID,
							Tabela = "Empresas",
							Tela = "Cadastros de Empresas",
							Log = Log,
							IP = _userBO.IP
						};
						objLog.Insert(_logs);
					}
					catch { }
				}

				return error;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}


	}
}
