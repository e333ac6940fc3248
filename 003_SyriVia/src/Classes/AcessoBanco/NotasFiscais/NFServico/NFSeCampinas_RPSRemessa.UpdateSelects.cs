/*
 * Saves edits to rows of the NFSeCampinas_RPSRemessa table and reads those rows back for a
 * company, all through the command object shared in _cn. Update needs a user context in _userBO.
 * It sanitizes the incoming object, loads the stored row by GUID to build an audit message, binds
 * every column as a parameter and runs the UPDATE. An audit log row is written only when the
 * update changed at least one row. SelectDataByEmpresaID filters by the user's EmpresaID on the
 * same shared command, and SelectDataToDatatable hands its work to SelectDataToDatatableCore.
 */
using RPSRemessaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;
using SyriVia.Services.Billet;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
	public partial class NFSeCampinas_RPSRemessa
	{
		/// <summary>
		/// Returns the ErrorComando from the command run. Without a user context it returns
		/// LinhasAfetadas -1 and Success false, and never touches the database.
		/// </summary>
		public ErrorComando Update(RPSRemessaDados classe)
		{
			if (_userBO != null)
			{
				// Sanitizing comes before the old row is read and the log text is built. The audit
				// message and the bound parameters therefore both reflect the cleaned values, not
				// the raw input.
				SanitizeFiscalFields(classe);

				// The stored row is read before the UPDATE runs, so the log compares the old state
				// with the new one. Running this after the update would compare the row with
				// itself. GUID must carry a value, because .Value is read here.
				RPSRemessaDados oldObj = SelectByGUID(classe.GUID.Value);
				string logMessage = getLogUpdate(oldObj, classe);
				// string.Format is given no arguments, so the text is used as written. Columns
				// absent from this SET list, such as EmpresaID, CadastroID, TipoRPS, Assinatura
				// and the sending and cancellation flags, keep their stored values.
				string sql = string.Format(@"
						UPDATE NFSeCampinas_RPSRemessa SET 
                        TipoAmbiente = @TipoAmbiente,
						CPFCNPJPrestador = @CPFCNPJPrestador,
                        RazaoSocialPrestador = @RazaoSocialPrestador,
                        InscricaoMunicipalPrestador = @InscricaoMunicipalPrestador,
                        CPFCNPJTomador = @CPFCNPJTomador,
                        RazaoSocialTomador = @RazaoSocialTomador,
                        InscricaoMunicipalTomador = @InscricaoMunicipalTomador,
                        DocTomadorEstrangeiro = @DocTomadorEstrangeiro,
                        TipoLogradouroTomador = @TipoLogradouroTomador,
                        LogradouroTomador = @LogradouroTomador,
                        NumeroEnderecoTomador = @NumeroEnderecoTomador,
                        ComplementoEnderecoTomador = @ComplementoEnderecoTomador,
                        TipoBairroTomador = @TipoBairroTomador,
                        BairroTomador = @BairroTomador,
                        CidadeTomador = @CidadeTomador,
                        CidadeTomadorDescricao = @CidadeTomadorDescricao,
                        CEPTomador = @CEPTomador,
                        EmailTomador = @EmailTomador,
                        CodigoAtividade = @CodigoAtividade,
                        AliquotaAtividade = @AliquotaAtividade,
                        TipoRecolhimento = @TipoRecolhimento,
                        MunicipioPrestacao = @MunicipioPrestacao,
                        MunicipioPrestacaoDescricao = @MunicipioPrestacaoDescricao,
                        Operacao = @Operacao,
                        Tributacao = @Tributacao,
                        ValorPIS = @ValorPIS,
                        ValorCOFINS = @ValorCOFINS,
                        ValorINSS = @ValorINSS,
                        ValorIR = @ValorIR,
                        ValorCSLL = @ValorCSLL,
                        AliquotaPIS = @AliquotaPIS,
                        AliquotaCOFINS = @AliquotaCOFINS,
                        AliquotaINSS = @AliquotaINSS,
                        AliquotaIR = @AliquotaIR,
                        AliquotaCSLL = @AliquotaCSLL,
                        DescricaoRPS = @DescricaoRPS,
                        SerieRPS = @SerieRPS,
                        NumeroRPS = @NumeroRPS,
                        DataEmissaoRPS = @DataEmissaoRPS,
                        SituacaoRPS = @SituacaoRPS,
                        SerieRPSSubstituido = @SerieRPSSubstituido,
                        NumeroRPSSubstituido = @NumeroRPSSubstituido,
                        NumeroNFSeSubstituida = @NumeroNFSeSubstituida,
                        DataEmissaoNFSeSubstituida = @DataEmissaoNFSeSubstituida,
                        SeriePrestacao = @SeriePrestacao,
                        CpfCnpjINTermediario = @CpfCnpjINTermediario
                        WHERE GUID = @GUID
                        ");
				// The command text and parameters go on the shared _cn.ComandoSQL. Each
				// placeholder in the SQL needs a parameter of the same name, and @GUID selects the
				// single row that the WHERE clause updates.
				_cn.ComandoSQL.CommandText = sql;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJPrestador", classe.CPFCNPJPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoMunicipalPrestador", classe.InscricaoMunicipalPrestador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJTomador", classe.CPFCNPJTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialTomador", classe.RazaoSocialTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoMunicipalTomador", classe.InscricaoMunicipalTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DocTomadorEstrangeiro", classe.DocTomadorEstrangeiro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoLogradouroTomador", classe.TipoLogradouroTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@LogradouroTomador", classe.LogradouroTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroEnderecoTomador", classe.NumeroEnderecoTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComplementoEnderecoTomador", classe.ComplementoEnderecoTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoBairroTomador", classe.TipoBairroTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@BairroTomador", classe.BairroTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CidadeTomador", classe.CidadeTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CidadeTomadorDescricao", classe.CidadeTomadorDescricao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEPTomador", classe.CEPTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailTomador", classe.EmailTomador));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoAtividade", classe.CodigoAtividade));
				// Unlike the other parameters, whose SQL type is inferred from the value, this one
				// is sent explicitly as decimal(18,6). Its value passes through
				// AuthorizedNfseAmounts.ValidateRate first.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAtividade", SqlDbType.Decimal) 
				{ 
					Precision = 18, 
					Scale = 6, 
					Value = AuthorizedNfseAmounts.ValidateRate(classe.AliquotaAtividade) 
				});
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRecolhimento", classe.TipoRecolhimento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioPrestacao", classe.MunicipioPrestacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioPrestacaoDescricao", classe.MunicipioPrestacaoDescricao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Operacao", classe.Operacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tributacao", classe.Tributacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorPIS", classe.ValorPIS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCOFINS", classe.ValorCOFINS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorINSS", classe.ValorINSS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIR", classe.ValorIR));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCSLL", classe.ValorCSLL));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPIS", classe.AliquotaPIS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaINSS", classe.AliquotaINSS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIR", classe.AliquotaIR));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCSLL", classe.AliquotaCSLL));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoRPS", classe.DescricaoRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SituacaoRPS", classe.SituacaoRPS));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPSSubstituido", classe.SerieRPSSubstituido));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPSSubstituido", classe.NumeroRPSSubstituido));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNFSeSubstituida", classe.NumeroNFSeSubstituida));
				// SQL datetime cannot hold dates before SqlDateTime.MinValue, so earlier values
				// are raised to that minimum instead of making the command fail. For example, an
				// unset DateTime.MinValue is sent as SqlDateTime.MinValue.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoNFSeSubstituida", 
					classe.DataEmissaoNFSeSubstituida < (System.DateTime)System.Data.SqlTypes.SqlDateTime.MinValue ? 
					(object)System.Data.SqlTypes.SqlDateTime.MinValue : classe.DataEmissaoNFSeSubstituida));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeriePrestacao", classe.SeriePrestacao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CpfCnpjINTermediario", classe.CpfCnpjINTermediario));

				// The UPDATE runs here; the returned object carries the affected-row count checked
				// below.
				ErrorComando retorno = _cn.ExecutaComando(false);
				// When no row matches the GUID, zero rows are affected and no audit entry is
				// written.
				if (retorno.LinhasAfetadas > 0)
				{
					// Any exception while writing the log is swallowed. A completed update is
					// therefore still returned as it came from ExecutaComando.
					try
					{
						Logs logBO = new Logs(null);
						AcessoDados.Logs log = new AcessoDados.Logs();
						log.EmpresaID = _userBO.EmpresaID.Value;
						log.CadastroID = _userBO.UserID.Value;
						// The table ID comes from the row loaded before the update, since the
						// incoming object is matched only by GUID.
						log.IDTabela = oldObj.NFSeCampinas_RPSRemessaID;
						log.Tabela = "NFSeCampinas_RPSRemessa";
						log.Tela = "NFSeCampinas_RPSRemessa";
						log.Log = logMessage;
						log.IP = _userBO.IP;
						logBO.Insert(log);
					}
					catch { }
				}
				return retorno;
			}

			// This is reached only when _userBO is null; the -1 row count sets this case apart
			// from an update that matched nothing.
			return new ErrorComando
			{
				LinhasAfetadas = -1,
				Success = false,
				Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
			};
		}

		/// <summary>
		/// Select data base on EmpresaID
		/// </summary>
		/// <returns>DataTable</returns>
		public DataTable SelectDataByEmpresaID()
		{
			// Without a user context the method returns null rather than an empty table, so
			// callers must check for null.
			if (_userBO == null)
				return null;

			// NOLOCK reads without waiting on locks and may see uncommitted rows. "order by 1"
			// sorts by the first selected column, NFSeCampinas_RPSRemessaID, so the highest ID
			// comes first.
			string sql = string.Format(@"
				SELECT NFSeCampinas_RPSRemessaID, GUID, EmpresaID, CPFCNPJPrestador, RazaoSocialPrestador, InscricaoMunicipalPrestador, DDDPrestador, TelefonePrestador, CPFCNPJTomador, RazaoSocialTomador, InscricaoMunicipalTomador, DocTomadorEstrangeiro, DDDTomador, TelefoneTomador, TipoLogradouroTomador, LogradouroTomador, NumeroEnderecoTomador, ComplementoEnderecoTomador, TipoBairroTomador, BairroTomador, CidadeTomador, CidadeTomadorDescricao, CEPTomador, EmailTomador, CodigoAtividade, AliquotaAtividade, TipoRecolhimento, MunicipioPrestacao, MunicipioPrestacaoDescricao, Operacao, Tributacao, ValorPIS, ValorCOFINS, ValorINSS, ValorIR, ValorCSLL, AliquotaPIS, AliquotaCOFINS, AliquotaINSS, AliquotaIR, AliquotaCSLL, DescricaoRPS, TipoRPS, SerieRPS, NumeroRPS, DataEmissaoRPS, SituacaoRPS, SerieRPSSubstituido, NumeroRPSSubstituido, NumeroNFSeSubstituida, DataEmissaoNFSeSubstituida, SeriePrestacao, Assinatura, MotCancelamento, CpfCnpjINTermediario, CadastroID, DataCadastro, TipoAmbiente, Enviada, ComErro, Cancelar, Cancelada, CanceladaID, CanceladaData, CanceladaMotivo, CodigoVerificacaoCancelamento, NFSeSyncEnvioAutomatico,
                       EmProcessamento, DataProcessamentoInicio, DataProcessamentoFim, AvisoErroCancelamento, CompetenciaFaturamento, PessoaID, ContaReceberID, EstadoFaturamento, EmailEnviado, EmailEnviadoQtde, DataEmailEnviado
				FROM NFSeCampinas_RPSRemessa WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

			_cn.ComandoSQL.CommandText = sql;
			// The filter uses the EmpresaID of the current user, so only that company's rows are
			// returned.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
			// The ErrorComando filled by ExecutaSelect stays local, so only the DataTable reaches
			// the caller.
			ErrorComando retorno = new ErrorComando();
			return _cn.ExecutaSelect(ref retorno);
		}

		/// <summary>
		/// This method does not check _userBO itself; any such check belongs to the core method.
		/// </summary>
		public List<RPSRemessaDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			// The true flag is passed unchanged to SelectDataToDatatableCore, which builds the
			// list from the datatable request model.
			return SelectDataToDatatableCore(datatable, true);
		}

	}
}
