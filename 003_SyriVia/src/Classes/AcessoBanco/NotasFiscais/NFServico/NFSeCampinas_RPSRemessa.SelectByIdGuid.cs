/*
 * Loads one NFSe RPS batch row from NFSeCampinas_RPSRemessa into the data-layer entity, either by
 * numeric ID or by GUID. Both methods return null early when _userBO is unset. Otherwise they
 * write their SQL and parameter into the shared _cn.ComandoSQL, run it through _cn.ExecutaSelect
 * and map only the first row returned. SelectByID reads a fixed column list and maps it strictly.
 * SelectByGUID also joins users, item totals and the latest return record, and leaves several
 * processing, billing and e-mail properties unset. Either method returns null on a query error or
 * when no row matches.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        /// <summary>
        /// Returns the batch whose NFSeCampinas_RPSRemessaID column equals the argument, or null
        /// when there is no user context, the select reports failure, or no row matches.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa SelectByID(long NFSeCampinas_RPSRemessaID)
        {
			// With no user loaded the method returns before touching the connection, so no command
			// text or parameter is set.
			if (_userBO == null)
			{
				return null;
			}

			// The column list is explicit, so a column added to the table is not read here until
			// it is added both to this list and to the mapping below. WITH (NOLOCK) lets the read
			// see uncommitted changes instead of waiting on locks.
			string spstring = $@"
				SELECT NFSeCampinas_RPSRemessaID, GUID, EmpresaID, CPFCNPJPrestador, RazaoSocialPrestador, InscricaoMunicipalPrestador, DDDPrestador, TelefonePrestador, CPFCNPJTomador, RazaoSocialTomador, InscricaoMunicipalTomador, DocTomadorEstrangeiro, DDDTomador, TelefoneTomador, TipoLogradouroTomador, LogradouroTomador, NumeroEnderecoTomador, ComplementoEnderecoTomador, TipoBairroTomador, BairroTomador, CidadeTomador, CidadeTomadorDescricao, CEPTomador, EmailTomador, CodigoAtividade, AliquotaAtividade, TipoRecolhimento, MunicipioPrestacao, MunicipioPrestacaoDescricao, Operacao, Tributacao, ValorPIS, ValorCOFINS, ValorINSS, ValorIR, ValorCSLL, AliquotaPIS, AliquotaCOFINS, AliquotaINSS, AliquotaIR, AliquotaCSLL, DescricaoRPS, TipoRPS, SerieRPS, NumeroRPS, DataEmissaoRPS, SituacaoRPS, SerieRPSSubstituido, NumeroRPSSubstituido, NumeroNFSeSubstituida, DataEmissaoNFSeSubstituida, SeriePrestacao, Assinatura, MotCancelamento, CpfCnpjINTermediario, CadastroID, DataCadastro, TipoAmbiente, Enviada, ComErro, Cancelar, Cancelada, CanceladaID, CanceladaData, CanceladaMotivo, CodigoVerificacaoCancelamento, NFSeSyncEnvioAutomatico,
                       EmProcessamento, DataProcessamentoInicio, DataProcessamentoFim, AvisoErroCancelamento, CompetenciaFaturamento, PessoaID, ContaReceberID, EstadoFaturamento, EmailEnviado, EmailEnviadoQtde, DataEmailEnviado, PadraoEmissao, IdDPS
			    FROM NFSeCampinas_RPSRemessa WITH (NOLOCK)  
				WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID";

			// The command object lives on _cn and both methods here use it, so the text must be
			// set and the parameter added before ExecutaSelect runs.
			_cn.ComandoSQL.CommandText = spstring;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

			ErrorComando erro = new ErrorComando();
			// erro is passed by reference so ExecutaSelect can record its outcome alongside the
			// returned table; only Rows[0] is read afterwards and any further rows are ignored.
			System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);

			if (erro.Success && dt != null && dt.Rows.Count > 0)
			{
				// Mapping is strict: direct casts such as (int), (decimal), (DateTime) and (bool)
				// throw InvalidCastException on a NULL column, and char.Parse throws unless the
				// text is exactly one character, so such rows make the call throw rather than
				// return null. CanceladaID and CanceladaData become null because DBNull.ToString()
				// is empty. PessoaID and EmailEnviadoQtde fall back to 0. AvisoErroCancelamento
				// and EstadoFaturamento come back as an empty string for NULL, since the row holds
				// DBNull, not null.
				var retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa
				{
					NFSeCampinas_RPSRemessaID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaID"].ToString()),
					GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()),
					EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					CPFCNPJPrestador = dt.Rows[0]["CPFCNPJPrestador"].ToString(),
					RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString(),
					InscricaoMunicipalPrestador = dt.Rows[0]["InscricaoMunicipalPrestador"].ToString(),
					DDDPrestador = dt.Rows[0]["DDDPrestador"].ToString(),
					TelefonePrestador = dt.Rows[0]["TelefonePrestador"].ToString(),
					CPFCNPJTomador = dt.Rows[0]["CPFCNPJTomador"].ToString(),
					RazaoSocialTomador = dt.Rows[0]["RazaoSocialTomador"].ToString(),
					InscricaoMunicipalTomador = dt.Rows[0]["InscricaoMunicipalTomador"].ToString(),
					DocTomadorEstrangeiro = dt.Rows[0]["DocTomadorEstrangeiro"].ToString(),
					DDDTomador = dt.Rows[0]["DDDTomador"].ToString(),
					TelefoneTomador = dt.Rows[0]["TelefoneTomador"].ToString(),
					TipoLogradouroTomador = dt.Rows[0]["TipoLogradouroTomador"].ToString(),
					LogradouroTomador = dt.Rows[0]["LogradouroTomador"].ToString(),
					NumeroEnderecoTomador = dt.Rows[0]["NumeroEnderecoTomador"].ToString(),
					ComplementoEnderecoTomador = dt.Rows[0]["ComplementoEnderecoTomador"].ToString(),
					TipoBairroTomador = dt.Rows[0]["TipoBairroTomador"].ToString(),
					BairroTomador = dt.Rows[0]["BairroTomador"].ToString(),
					CidadeTomador = (long)dt.Rows[0]["CidadeTomador"],
					CidadeTomadorDescricao = dt.Rows[0]["CidadeTomadorDescricao"].ToString(),
					CEPTomador = dt.Rows[0]["CEPTomador"].ToString(),
					EmailTomador = dt.Rows[0]["EmailTomador"].ToString(),
					CodigoAtividade = dt.Rows[0]["CodigoAtividade"].ToString(),
					AliquotaAtividade = (decimal)dt.Rows[0]["AliquotaAtividade"],
					TipoRecolhimento = char.Parse(dt.Rows[0]["TipoRecolhimento"].ToString()),
					MunicipioPrestacao = (long)dt.Rows[0]["MunicipioPrestacao"],
					MunicipioPrestacaoDescricao = dt.Rows[0]["MunicipioPrestacaoDescricao"].ToString(),
					Operacao = char.Parse(dt.Rows[0]["Operacao"].ToString()),
					Tributacao = char.Parse(dt.Rows[0]["Tributacao"].ToString()),
					ValorPIS = (decimal)dt.Rows[0]["ValorPIS"],
					ValorCOFINS = (decimal)dt.Rows[0]["ValorCOFINS"],
					ValorINSS = (decimal)dt.Rows[0]["ValorINSS"],
					ValorIR = (decimal)dt.Rows[0]["ValorIR"],
					ValorCSLL = (decimal)dt.Rows[0]["ValorCSLL"],
					AliquotaPIS = (decimal)dt.Rows[0]["AliquotaPIS"],
					AliquotaCOFINS = (decimal)dt.Rows[0]["AliquotaCOFINS"],
					AliquotaINSS = (decimal)dt.Rows[0]["AliquotaINSS"],
					AliquotaIR = (decimal)dt.Rows[0]["AliquotaIR"],
					AliquotaCSLL = (decimal)dt.Rows[0]["AliquotaCSLL"],
					DescricaoRPS = dt.Rows[0]["DescricaoRPS"].ToString(),
					TipoRPS = dt.Rows[0]["TipoRPS"].ToString(),
					SerieRPS = dt.Rows[0]["SerieRPS"].ToString(),
					NumeroRPS = (long)dt.Rows[0]["NumeroRPS"],
					DataEmissaoRPS = (DateTime)dt.Rows[0]["DataEmissaoRPS"],
					SituacaoRPS = char.Parse(dt.Rows[0]["SituacaoRPS"].ToString()),
					SerieRPSSubstituido = dt.Rows[0]["SerieRPSSubstituido"].ToString(),
					NumeroRPSSubstituido = (int)dt.Rows[0]["NumeroRPSSubstituido"],
					NumeroNFSeSubstituida = (int)dt.Rows[0]["NumeroNFSeSubstituida"],
					DataEmissaoNFSeSubstituida = (DateTime)dt.Rows[0]["DataEmissaoNFSeSubstituida"],
					SeriePrestacao = (int)dt.Rows[0]["SeriePrestacao"],
					Assinatura = dt.Rows[0]["Assinatura"].ToString(),
					MotCancelamento = dt.Rows[0]["MotCancelamento"].ToString(),
					CpfCnpjINTermediario = dt.Rows[0]["CpfCnpjINTermediario"].ToString(),
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
					TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
					Enviada = (bool)dt.Rows[0]["Enviada"],
					ComErro = (bool)dt.Rows[0]["ComErro"],
					Cancelar = (bool)dt.Rows[0]["Cancelar"],
					Cancelada = (bool)dt.Rows[0]["Cancelada"],

					CanceladaID = dt.Rows[0]["CanceladaID"].ToString() != "" ? (int?)dt.Rows[0]["CanceladaID"] : null,
					CanceladaData = dt.Rows[0]["CanceladaData"].ToString() != "" ? (DateTime?)dt.Rows[0]["CanceladaData"] : null,
					CanceladaMotivo = dt.Rows[0]["CanceladaMotivo"].ToString(),
					CodigoVerificacaoCancelamento = dt.Rows[0]["CodigoVerificacaoCancelamento"].ToString(),
					NFSeSyncEnvioAutomatico = (bool)dt.Rows[0]["NFSeSyncEnvioAutomatico"],
					EmProcessamento = dt.Rows[0]["EmProcessamento"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["EmProcessamento"]),
					DataProcessamentoInicio = dt.Rows[0]["DataProcessamentoInicio"] != DBNull.Value ? Convert.ToDateTime(dt.Rows[0]["DataProcessamentoInicio"]) : (DateTime?)null,
					DataProcessamentoFim = dt.Rows[0]["DataProcessamentoFim"] != DBNull.Value ? Convert.ToDateTime(dt.Rows[0]["DataProcessamentoFim"]) : (DateTime?)null,
					AvisoErroCancelamento = dt.Rows[0]["AvisoErroCancelamento"]?.ToString(),
					CompetenciaFaturamento = dt.Rows[0]["CompetenciaFaturamento"] != DBNull.Value ? Convert.ToDateTime(dt.Rows[0]["CompetenciaFaturamento"]) : (DateTime?)null,
					PessoaID = dt.Rows[0]["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(dt.Rows[0]["PessoaID"]),
					ContaReceberID = dt.Rows[0]["ContaReceberID"] != DBNull.Value ? Convert.ToInt64(dt.Rows[0]["ContaReceberID"]) : (long?)null,
					EstadoFaturamento = dt.Rows[0]["EstadoFaturamento"]?.ToString(),
					EmailEnviado = dt.Rows[0]["EmailEnviado"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["EmailEnviado"]),
					EmailEnviadoQtde = dt.Rows[0]["EmailEnviadoQtde"] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[0]["EmailEnviadoQtde"]),
					DataEmailEnviado = dt.Rows[0]["DataEmailEnviado"] != DBNull.Value ? Convert.ToDateTime(dt.Rows[0]["DataEmailEnviado"]) : (DateTime?)null,
					PadraoEmissao = dt.Rows[0]["PadraoEmissao"].ToString(),
					IdDPS = dt.Rows[0]["IdDPS"] == DBNull.Value ? null : dt.Rows[0]["IdDPS"].ToString(),
				};

				// This method does not assign Cadastro, Cancelador, ParadaEnvio, ValorTotal,
				// TotalServico, NumeroNFe or RPSRetorno; only SelectByGUID sets them.
				return retorno;
			}
			else
				return null;

		}

        /// <summary>
        /// Looks up a batch by GUID. Besides the stored columns, it returns formatted item totals,
        /// the latest invoice number and verification code, the stalled-sending flag and the
        /// registering and cancelling users' names.
        /// </summary>
        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa SelectByGUID(Guid GUID) 
        {
			if (_userBO == null)
			{
				return null;
			}

			// The returned text is spliced into CASE WHEN, so it has to be a SQL boolean
			// expression; it is given REM, the alias the FROM clause uses.
			var filtroEnvioParado = GetFiltroEnvioParado("REM");
			// The GUID goes in as a parameter, but the stalled-send filter and
			// UltimoErroEnvioApplySql are interpolated as raw SQL text, so the latter must be a
			// clause that fits between the OUTER APPLY blocks and WHERE.
			string spstring = $@"
				SELECT  REM.*,
                        COALESCE(SUMS.ValorTotal, 0)  AS ValorTotal,
                        COALESCE(SUMS.TotalServico, 0) AS TotalServico,
                        ISNULL(RET.NumeroNFe, 0) AS NumeroNFe,
                        RET.CodigoVerificacao,
                        CAST(CASE WHEN {filtroEnvioParado} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                        uc.Nome As Cadastro,
                        uca.Nome As Cancelador
                FROM    NFSeCampinas_RPSRemessa AS REM WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = REM.CadastroID
                LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = REM.CanceladaID
                OUTER APPLY (
                    SELECT SUM(IT.ValorTotal) AS ValorTotal,
                           SUM(IT.ValorTotal) AS TotalServico
                    FROM   NFSeCampinas_RPSRemessa_Itens AS IT WITH (NOLOCK)
                    WHERE  IT.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                ) AS SUMS
                OUTER APPLY (
                    SELECT TOP (1) R.NumeroNFe, R.CodigoVerificacao
                    FROM   NFSeCampinas_RPSRetorno AS R WITH (NOLOCK)
                    WHERE  R.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                    ORDER BY R.NFSeCampinas_RPSRetornoID DESC 
                ) AS RET
                {UltimoErroEnvioApplySql}
                WHERE   REM.GUID = @GUID
                ";


			_cn.ComandoSQL.CommandText = spstring;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

			ErrorComando erro = new ErrorComando();
			System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);

			// Users is inner-joined on CadastroID, so a batch whose CadastroID has no Users row
			// produces no row and the method returns null even though the batch exists.
			if (erro.Success && dt != null && dt.Rows.Count > 0)
			{
				// Unlike SelectByID, properties are assigned one by one, blank code columns are
				// tolerated, and the joined columns Cadastro, Cancelador, ParadaEnvio, the totals
				// and NumeroNFe are read as well.
				Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa retorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa();

				retorno.NFSeCampinas_RPSRemessaID = long.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaID"].ToString());
				retorno.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
				retorno.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
				retorno.CPFCNPJPrestador = dt.Rows[0]["CPFCNPJPrestador"].ToString();
				retorno.RazaoSocialPrestador = dt.Rows[0]["RazaoSocialPrestador"].ToString();
				retorno.InscricaoMunicipalPrestador = dt.Rows[0]["InscricaoMunicipalPrestador"].ToString();
				retorno.DDDPrestador = dt.Rows[0]["DDDPrestador"].ToString();
				retorno.TelefonePrestador = dt.Rows[0]["TelefonePrestador"].ToString();

				retorno.CPFCNPJTomador = dt.Rows[0]["CPFCNPJTomador"].ToString();
				retorno.RazaoSocialTomador = dt.Rows[0]["RazaoSocialTomador"].ToString();
				retorno.InscricaoMunicipalTomador = dt.Rows[0]["InscricaoMunicipalTomador"].ToString();
				retorno.DocTomadorEstrangeiro = dt.Rows[0]["DocTomadorEstrangeiro"].ToString();
				retorno.DDDTomador = dt.Rows[0]["DDDTomador"].ToString();
				retorno.TelefoneTomador = dt.Rows[0]["TelefoneTomador"].ToString();
				retorno.TipoLogradouroTomador = dt.Rows[0]["TipoLogradouroTomador"].ToString();
				retorno.LogradouroTomador = dt.Rows[0]["LogradouroTomador"].ToString();
				retorno.NumeroEnderecoTomador = dt.Rows[0]["NumeroEnderecoTomador"].ToString();
				retorno.ComplementoEnderecoTomador = dt.Rows[0]["ComplementoEnderecoTomador"].ToString();
				retorno.TipoBairroTomador = dt.Rows[0]["TipoBairroTomador"].ToString();
				retorno.BairroTomador = dt.Rows[0]["BairroTomador"].ToString();
				retorno.CidadeTomador = (long)dt.Rows[0]["CidadeTomador"];
				retorno.CidadeTomadorDescricao = dt.Rows[0]["CidadeTomadorDescricao"].ToString();
				retorno.CEPTomador = dt.Rows[0]["CEPTomador"].ToString();
				retorno.EmailTomador = dt.Rows[0]["EmailTomador"].ToString();

				retorno.CodigoAtividade = dt.Rows[0]["CodigoAtividade"].ToString();
				retorno.AliquotaAtividade = (decimal)dt.Rows[0]["AliquotaAtividade"];
				// Blank or NULL text gives '\0'; otherwise the first non-space character is kept.
				// For example, ' T ' becomes 'T', and 'TX' becomes 'T' instead of throwing as
				// char.Parse would. Operacao, Tributacao and SituacaoRPS follow the same rule.
				retorno.TipoRecolhimento = string.IsNullOrWhiteSpace(dt.Rows[0]["TipoRecolhimento"]?.ToString()) ? '\0' : dt.Rows[0]["TipoRecolhimento"].ToString().Trim()[0];
				retorno.MunicipioPrestacao = (long)dt.Rows[0]["MunicipioPrestacao"];
				retorno.MunicipioPrestacaoDescricao = dt.Rows[0]["MunicipioPrestacaoDescricao"].ToString();
				retorno.Operacao = string.IsNullOrWhiteSpace(dt.Rows[0]["Operacao"]?.ToString()) ? '\0' : dt.Rows[0]["Operacao"].ToString().Trim()[0];
				retorno.Tributacao = string.IsNullOrWhiteSpace(dt.Rows[0]["Tributacao"]?.ToString()) ? '\0' : dt.Rows[0]["Tributacao"].ToString().Trim()[0];
				retorno.ValorPIS = (decimal)dt.Rows[0]["ValorPIS"];
				retorno.ValorCOFINS = (decimal)dt.Rows[0]["ValorCOFINS"];
				retorno.ValorINSS = (decimal)dt.Rows[0]["ValorINSS"];
				retorno.ValorIR = (decimal)dt.Rows[0]["ValorIR"];
				retorno.ValorCSLL = (decimal)dt.Rows[0]["ValorCSLL"];
				retorno.AliquotaPIS = (decimal)dt.Rows[0]["AliquotaPIS"];
				retorno.AliquotaCOFINS = (decimal)dt.Rows[0]["AliquotaCOFINS"];
				retorno.AliquotaINSS = (decimal)dt.Rows[0]["AliquotaINSS"];
				retorno.AliquotaIR = (decimal)dt.Rows[0]["AliquotaIR"];
				retorno.AliquotaCSLL = (decimal)dt.Rows[0]["AliquotaCSLL"];

				retorno.DescricaoRPS = dt.Rows[0]["DescricaoRPS"].ToString();
				retorno.TipoRPS = dt.Rows[0]["TipoRPS"].ToString();
				retorno.SerieRPS = dt.Rows[0]["SerieRPS"].ToString();
				retorno.NumeroRPS = (long)dt.Rows[0]["NumeroRPS"];
				retorno.DataEmissaoRPS = (DateTime)dt.Rows[0]["DataEmissaoRPS"];
				retorno.SituacaoRPS = string.IsNullOrWhiteSpace(dt.Rows[0]["SituacaoRPS"]?.ToString()) ? '\0' : dt.Rows[0]["SituacaoRPS"].ToString().Trim()[0];
				retorno.SerieRPSSubstituido = dt.Rows[0]["SerieRPSSubstituido"].ToString();
				retorno.NumeroRPSSubstituido = (int)dt.Rows[0]["NumeroRPSSubstituido"];
				retorno.NumeroNFSeSubstituida = (int)dt.Rows[0]["NumeroNFSeSubstituida"];
				retorno.DataEmissaoNFSeSubstituida = (DateTime)dt.Rows[0]["DataEmissaoNFSeSubstituida"];
				retorno.SeriePrestacao = (int)dt.Rows[0]["SeriePrestacao"];
				retorno.Assinatura = dt.Rows[0]["Assinatura"].ToString();
				retorno.MotCancelamento = dt.Rows[0]["MotCancelamento"].ToString();
				retorno.CpfCnpjINTermediario = dt.Rows[0]["CpfCnpjINTermediario"].ToString();
				retorno.CadastroID = (int)dt.Rows[0]["CadastroID"];
				retorno.Cadastro = dt.Rows[0]["Cadastro"].ToString();
				retorno.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
				retorno.TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"];
				retorno.Enviada = (bool)dt.Rows[0]["Enviada"];
				retorno.ComErro = (bool)dt.Rows[0]["ComErro"];
				// The CASE yields 0 or 1 cast to bit, so the DBNull test only guards the
				// conversion.
				retorno.ParadaEnvio = dt.Rows[0]["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["ParadaEnvio"]);
				retorno.Cancelar = (bool)dt.Rows[0]["Cancelar"];
				retorno.Cancelada = (bool)dt.Rows[0]["Cancelada"];

				// A NULL column gives null because DBNull.ToString() is empty, while a stored
				// value such as 42 is unboxed as int?.
				retorno.CanceladaID = dt.Rows[0]["CanceladaID"].ToString() != "" ? (int?)dt.Rows[0]["CanceladaID"] : null;
				retorno.CanceladaData = dt.Rows[0]["CanceladaData"].ToString() != "" ? (DateTime?)dt.Rows[0]["CanceladaData"] : null;
				retorno.CanceladaMotivo = dt.Rows[0]["CanceladaMotivo"].ToString();
				// Cancelador comes from the LEFT JOIN on CanceladaID, so a batch with no canceller
				// gets an empty string.
				retorno.Cancelador = dt.Rows[0]["Cancelador"].ToString();
				retorno.CodigoVerificacaoCancelamento = dt.Rows[0]["CodigoVerificacaoCancelamento"].ToString();
				retorno.NFSeSyncEnvioAutomatico = (bool)dt.Rows[0]["NFSeSyncEnvioAutomatico"];
				// The SUMS apply adds every item's ValorTotal, and ValorTotal and TotalServico are
				// that same sum. COALESCE turns a batch with no items into 0. The decimal is
				// formatted as pt-BR currency, so 1234.5 becomes R$ 1.234,50.
				retorno.ValorTotal = dt.Rows[0]["ValorTotal"] == DBNull.Value ? "R$ 0,00" : Convert.ToDecimal(dt.Rows[0]["ValorTotal"]).ToString("C", new CultureInfo("pt-BR"));
				retorno.TotalServico = dt.Rows[0]["TotalServico"] == DBNull.Value ? "R$ 0,00" : Convert.ToDecimal(dt.Rows[0]["TotalServico"]).ToString("C", new CultureInfo("pt-BR"));
                // NumeroNFe comes from the RET apply, which picks the return row with the highest
                // NFSeCampinas_RPSRetornoID; with no return row ISNULL gives 0. The (long)
                // unboxing only succeeds if the column arrives as bigint.
                retorno.NumeroNFe = (long)dt.Rows[0]["NumeroNFe"];

                // RPSRetorno is built from the joined values and is not loaded separately. It
                // holds only the batch ID, NumeroNFe and the latest CodigoVerificacao, which is an
                // empty string when no return row exists because the row holds DBNull.
                retorno.RPSRetorno = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno
                {
                    NFSeCampinas_RPSRemessaID = retorno.NFSeCampinas_RPSRemessaID,
                    NumeroNFe = retorno.NumeroNFe,
                    CodigoVerificacao = dt.Rows[0]["CodigoVerificacao"]?.ToString()
                };
				retorno.PadraoEmissao = dt.Rows[0]["PadraoEmissao"].ToString();
				// IdDPS is null for a NULL column, unlike most text properties here, which become
				// empty strings.
				retorno.IdDPS = dt.Rows[0]["IdDPS"] == DBNull.Value ? null : dt.Rows[0]["IdDPS"].ToString();

				// Columns such as EmProcessamento, PessoaID, ContaReceberID and EmailEnviado
				// arrive through REM.* but are not copied, so those properties keep whatever the
				// entity initialises them to.
				return retorno;
			}
			else
				return null;

		}
	}
}
