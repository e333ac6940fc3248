/*
 * Reads and changes the state flags of NFSeCampinas_RPSRemessa rows: stopping an unsent remessa,
 * requesting cancellation, releasing an errored row for resend, and setting or resetting
 * NumeroRPS. Each method builds a parameterized T-SQL text on the shared _cn.ComandoSQL command
 * and runs it through _cn.ExecutaComando or _cn.ExecutaSelect. It then turns the reported
 * affected-row count into a bool or maps the single result row into an object. Methods that record
 * who acted, or scope by company, read _userBO and return false or null when it is unset.
 * Parameters are appended to the shared command's collection; only SelectByDetailsGUID clears it
 * before adding its own.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        #region Metodos

        /// <summary>
        /// Seta o campo ComErro como TRUE para Thread parar de processar a nota
        /// </summary>
        public bool Parar(Guid GUID, long NFSeCampinas_RPSRemessaID, string Descricao = "")
        {
            // Without a user object there is no UserID to store as CadastroID, so the method
            // reports failure without touching the database.
            if (this._userBO == null) return false;

            // A null or empty Descricao falls back to the standard stop message, so the error row
            // always gets a text.
            if (string.IsNullOrEmpty(Descricao))
                Descricao = @"Envio da nota fiscal interrompido/parado pelo usuário. Caso a nota esteja correta, ela pode ser liberada novamente para envio.";

            // Atualiza a nota e, somente se ela foi parada, insere mensagem de erro
            // Utiliza CadastroID se a coluna existir (DB novo), senão usa versão antiga
            string strQuery = $@"
            UPDATE NFSeCampinas_RPSRemessa SET ComErro = 1
            WHERE GUID = @GUID AND Enviada = 0 and ComErro = 0

            IF @@ROWCOUNT > 0
            BEGIN
                IF COL_LENGTH('NFSeCampinas_RPSRemessaErrosRetorno', 'CadastroID') IS NOT NULL
                BEGIN
                    INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno (NFSeCampinas_RPSRemessaID, Descricao, NumeroLote, CadastroID) 
                    VALUES (@NFSeCampinas_RPSRemessaID, @Descricao, '0', @CadastroID)
                END
                ELSE
                BEGIN
                    INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno (NFSeCampinas_RPSRemessaID, Descricao, NumeroLote) 
                    VALUES (@NFSeCampinas_RPSRemessaID, @Descricao, '0')
                END
            END";

            // The batch only flips ComErro on a row that is neither sent nor already in error.
            // @@ROWCOUNT then gates the insert, so calling Parar twice for the same GUID writes
            // one error row, not two. COL_LENGTH returns NULL when the CadastroID column is
            // absent, and the INSERT without that column runs instead. The row is matched by GUID
            // while the error row is keyed by the separately passed NFSeCampinas_RPSRemessaID, so
            // both arguments must refer to the same remessa.
            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Descricao));
            // CadastroID is bound every time, even when the batch takes the branch that does not
            // use it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));

            // When the UPDATE matches no row the insert branch is skipped as well, so nothing
            // changes and the method returns false.
            if (_cn.ExecutaComando().LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Seta Cancelar como 0 para nao ficar em Loop
        /// </summary>
        public bool Update_Cancelar_ComErro(long NFSeCampinas_RPSRemessaID)
        {
            // Matches by primary key only, with no state check: any existing row gets Cancelar
            // cleared and ComErro set, whatever its Enviada or Cancelada values. Unlike the other
            // writers, it does not require _userBO.
            string strQuery =
                $@"UPDATE NFSeCampinas_RPSRemessa 
					SET Cancelar = 0 ,ComErro = 1
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID";

            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

            if (_cn.ExecutaComando().LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Resets NumeroRPS to 0 for the given row; it returns false only when no row has that ID.
        /// </summary>
        public bool Update_NumeroRPS(long NFSeCampinas_RPSRemessaID)
        {
            string strQuery =
                $@"UPDATE NFSeCampinas_RPSRemessa 
					SET NumeroRPS = 0
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID";

            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

            return (_cn.ExecutaComando().LinhasAfetadas > 0);
        }

        /// <summary>
        /// Writes a caller-supplied NumeroRPS. Parameters bind by name, so the order in which the
        /// two are added does not matter.
        /// </summary>
        public bool Update_NumeroRPS(long NumeroRPS, long NFSeCampinas_RPSRemessaID)
        {
            string strQuery =
                $@"UPDATE NFSeCampinas_RPSRemessa 
					SET NumeroRPS = @NumeroRPS
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID";

            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", NumeroRPS));

            return (_cn.ExecutaComando().LinhasAfetadas > 0);
        }

        /// <summary>
        /// Retorna a ultima nota enviada para a SEFAZ, em Campinas determinada por Empresa
        /// </summary>
        public long RetornaUltimoNumeroNFeByEmpresaID(int EmpresaID)
        {
            // MAX over the joined return rows gives the highest NumeroNFe for the company. It
            // counts only remessas with TipoAmbiente 2 that have at least one return row. ISNULL
            // turns an empty set into 0, so the query still yields exactly one row.
            string strQuery =
                @"SELECT ISNULL(MAX(RET.NumeroNFe),0) AS NumeroNFe FROM NFSeCampinas_RPSRemessa REM
                            INNER JOIN NFSeCampinas_RPSRetorno RET ON RET.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                            WHERE  REM.TipoAmbiente = 2 AND EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            // Retorno is filled by ExecutaSelect but not inspected here; a null or empty table
            // falls through to 0.
            ErrorComando Retorno = new ErrorComando();
            DataTable DtbResultado = _cn.ExecutaSelect(ref Retorno);

            if (DtbResultado != null && DtbResultado.Rows.Count > 0)
            {
                // The unboxing cast needs the column to arrive as a 64-bit integer; any other
                // boxed numeric type throws InvalidCastException.
                return (long)DtbResultado.Rows[0]["NumeroNFe"];
            }

            return 0;
        }

        public Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa SelectByDetailsGUID(Guid GUID)
        {
            // With no user object the method returns null, the same result as a GUID that is not
            // found.
            if (this._userBO == null) return null;

            // Cidade do Tomador é INT no SQL. Aceita código IBGE completo (7 dígitos, Campinas 3509502)
            // ou código SIAFI (4 dígitos, Campinas 6291). Verifica Municipios.Codigo e usa Municipios.UFSigla.
            string strQuery = @"
        SELECT
            /* REMESSA (R) */
            R.NFSeCampinas_RPSRemessaID, R.GUID, R.EmpresaID, R.CPFCNPJPrestador, R.RazaoSocialPrestador, R.InscricaoMunicipalPrestador,
            R.DDDPrestador, R.TelefonePrestador, R.CPFCNPJTomador, R.RazaoSocialTomador, R.InscricaoMunicipalTomador, R.DocTomadorEstrangeiro,
            R.DDDTomador, R.TelefoneTomador, R.TipoLogradouroTomador, R.LogradouroTomador, R.NumeroEnderecoTomador, R.ComplementoEnderecoTomador,
            R.TipoBairroTomador, R.BairroTomador, R.CidadeTomador, R.CidadeTomadorDescricao, R.CEPTomador, R.EmailTomador, R.CodigoAtividade,
            R.AliquotaAtividade, R.TipoRecolhimento, R.MunicipioPrestacao, R.MunicipioPrestacaoDescricao, R.Operacao, R.Tributacao, R.ValorPIS,
            R.ValorCOFINS, R.ValorINSS, R.ValorIR, R.ValorCSLL, R.AliquotaPIS, R.AliquotaCOFINS, R.AliquotaINSS, R.AliquotaIR, R.AliquotaCSLL,
            R.DescricaoRPS, R.TipoRPS, R.SerieRPS, R.NumeroRPS, R.DataEmissaoRPS, R.SituacaoRPS, R.SerieRPSSubstituido, R.NumeroRPSSubstituido,
            R.NumeroNFSeSubstituida, R.DataEmissaoNFSeSubstituida, R.SeriePrestacao, R.Assinatura, R.MotCancelamento, R.CpfCnpjINTermediario, R.CadastroID,
            R.DataCadastro, R.TipoAmbiente, R.Enviada, R.ComErro, R.Cancelar, R.Cancelada, R.CanceladaID, R.CanceladaData, R.CanceladaMotivo,
            R.CodigoVerificacaoCancelamento, R.NFSeSyncEnvioAutomatico, R.AvisoErroCancelamento,
            R.EmProcessamento, R.DataProcessamentoInicio, R.DataProcessamentoFim,
            R.CompetenciaFaturamento, R.PessoaID, R.ContaReceberID, R.EstadoFaturamento, R.EmailEnviado, R.EmailEnviadoQtde, R.DataEmailEnviado, R.PadraoEmissao, R.IdDPS,
            MTomador.UFSigla as UF, MTomador.Codigo as CidadeTomadorCodigo,
            
            /* USERS */ 
            U.Nome AS Cadastro,

            /* RETORNO (RET) - mais recente */
            RET.NFSeCampinas_RPSRetornoID AS RET_ID, RET.GUID AS RET_GUID, RET.NFSeCampinas_RPSRemessaID AS RET_RemessaID,
            RET.NumeroLote AS RET_NumeroLote, RET.DataEnvioLote AS RET_DataEnvioLote, RET.RetornoItem AS RET_RetornoItem,
            RET.InscricaoPrestador AS RET_InscricaoPrestador, RET.NumeroNFe AS RET_NumeroNFe, RET.CodigoVerificacao AS RET_CodigoVerificacao,
            RET.RazaoSocialPrestador AS RET_RazaoSocialPrestador, RET.SerieRPS AS RET_SerieRPS, RET.NumeroRPS AS RET_NumeroRPS,
            RET.DataEmissaoRPS AS RET_DataEmissaoRPS, RET.DataCadastro AS RET_DataCadastro

        FROM NFSeCampinas_RPSRemessa R WITH (NOLOCK)
        INNER JOIN Users U WITH (NOLOCK) ON U.UserID = R.CadastroID
        OUTER APPLY (SELECT TOP 1 * FROM NFSeCampinas_RPSRetorno RRET WITH (NOLOCK) WHERE RRET.NFSeCampinas_RPSRemessaID = R.NFSeCampinas_RPSRemessaID ORDER BY RRET.DataCadastro DESC) RET
        OUTER APPLY (
            SELECT TOP 1 M.Codigo, M.UFSigla
            FROM Municipios M WITH (NOLOCK)
            WHERE TRY_CONVERT(BIGINT, M.Codigo) = R.CidadeTomador
               OR TRY_CONVERT(BIGINT, M.CodSIAFI) = R.CidadeTomador
            ORDER BY CASE WHEN TRY_CONVERT(BIGINT, M.Codigo) = R.CidadeTomador THEN 0 ELSE 1 END
        ) MTomador
        WHERE R.GUID = @GUID";

            // The INNER JOIN on Users drops a remessa whose CadastroID has no matching user, so
            // the method returns null for it. The first OUTER APPLY keeps only the newest return
            // row by DataCadastro. The second finds the tomador's city by Codigo or CodSIAFI; its
            // ORDER BY puts a Codigo match first when two rows match. TRY_CONVERT yields NULL for
            // non-numeric codes, so those rows never match. NOLOCK reads may see uncommitted data.
            _cn.ComandoSQL.CommandText = strQuery;
            // This is the only method here that clears the shared parameter collection before
            // binding its own.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando Erro = new ErrorComando();
            DataTable DtbResultado = _cn.ExecutaSelect(ref Erro);

            // A failed select, a null table or an empty result all yield null. Only the first row
            // is mapped and any further rows are ignored.
            if (Erro.Success && DtbResultado != null && DtbResultado.Rows.Count > 0)
            {
                DataRow Linha = DtbResultado.Rows[0];

                // DBNull.Value is not a null reference, so the ?.ToString() string fields map a
                // NULL column to an empty string; IdDPS is the only column mapped to null
                // explicitly. PadraoEmissao and UF also give empty strings on NULL. Numeric and
                // char columns fall back to 0 or '\0', non-nullable dates to DateTime.MinValue,
                // and flag columns to false. Example: CidadeTomadorCodigo NULL and CidadeTomador
                // NULL gives CidadeTomador 0. An unmatched city gives an empty UF.
                var Remessa = new Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa
                {
                    NFSeCampinas_RPSRemessaID = Convert.ToInt64(Linha["NFSeCampinas_RPSRemessaID"]),
                    GUID = Guid.Parse(Linha["GUID"].ToString()),
                    EmpresaID = Convert.ToInt32(Linha["EmpresaID"]),

                    CPFCNPJPrestador = Linha["CPFCNPJPrestador"]?.ToString(),
                    RazaoSocialPrestador = Linha["RazaoSocialPrestador"]?.ToString(),
                    InscricaoMunicipalPrestador = Linha["InscricaoMunicipalPrestador"]?.ToString(),
                    DDDPrestador = Linha["DDDPrestador"]?.ToString(),
                    TelefonePrestador = Linha["TelefonePrestador"]?.ToString(),

                    CPFCNPJTomador = Linha["CPFCNPJTomador"]?.ToString(),
                    RazaoSocialTomador = Linha["RazaoSocialTomador"]?.ToString(),
                    InscricaoMunicipalTomador = Linha["InscricaoMunicipalTomador"]?.ToString(),
                    DocTomadorEstrangeiro = Linha["DocTomadorEstrangeiro"]?.ToString(),
                    DDDTomador = Linha["DDDTomador"]?.ToString(),
                    TelefoneTomador = Linha["TelefoneTomador"]?.ToString(),
                    TipoLogradouroTomador = Linha["TipoLogradouroTomador"]?.ToString(),
                    LogradouroTomador = Linha["LogradouroTomador"]?.ToString(),
                    NumeroEnderecoTomador = Linha["NumeroEnderecoTomador"]?.ToString(),
                    ComplementoEnderecoTomador = Linha["ComplementoEnderecoTomador"]?.ToString(),
                    TipoBairroTomador = Linha["TipoBairroTomador"]?.ToString(),
                    BairroTomador = Linha["BairroTomador"]?.ToString(),
                    // CidadeTomador: usa o código do município encontrado em Municipios (Codigo IBGE).
                    // Se não encontrado, mantém o valor numérico do banco.
                    CidadeTomador = Linha["CidadeTomadorCodigo"] != DBNull.Value ? Convert.ToInt64(Linha["CidadeTomadorCodigo"]) : (Linha["CidadeTomador"] != DBNull.Value ? Convert.ToInt64(Linha["CidadeTomador"]) : 0),
                    CidadeTomadorDescricao = Linha["CidadeTomadorDescricao"]?.ToString(),
                    CEPTomador = Linha["CEPTomador"]?.ToString(),
                    EmailTomador = Linha["EmailTomador"]?.ToString(),
                    CodigoAtividade = Linha["CodigoAtividade"]?.ToString(),
                    AliquotaAtividade = Linha["AliquotaAtividade"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaAtividade"]),
                    TipoRecolhimento = Linha["TipoRecolhimento"] == DBNull.Value ? '\0' : Convert.ToChar(Linha["TipoRecolhimento"]),
                    MunicipioPrestacao = Linha["MunicipioPrestacao"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["MunicipioPrestacao"]),
                    MunicipioPrestacaoDescricao = Linha["MunicipioPrestacaoDescricao"]?.ToString(),
                    Operacao = Linha["Operacao"] == DBNull.Value ? '\0' : Convert.ToChar(Linha["Operacao"]),
                    Tributacao = Linha["Tributacao"] == DBNull.Value ? '\0' : Convert.ToChar(Linha["Tributacao"]),
                    ValorPIS = Linha["ValorPIS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["ValorPIS"]),
                    ValorCOFINS = Linha["ValorCOFINS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["ValorCOFINS"]),
                    ValorINSS = Linha["ValorINSS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["ValorINSS"]),
                    ValorIR = Linha["ValorIR"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["ValorIR"]),
                    ValorCSLL = Linha["ValorCSLL"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["ValorCSLL"]),
                    AliquotaPIS = Linha["AliquotaPIS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaPIS"]),
                    AliquotaCOFINS = Linha["AliquotaCOFINS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaCOFINS"]),
                    AliquotaINSS = Linha["AliquotaINSS"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaINSS"]),
                    AliquotaIR = Linha["AliquotaIR"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaIR"]),
                    AliquotaCSLL = Linha["AliquotaCSLL"] == DBNull.Value ? 0 : Convert.ToDecimal(Linha["AliquotaCSLL"]),
                    DescricaoRPS = Linha["DescricaoRPS"]?.ToString(),
                    TipoRPS = Linha["TipoRPS"]?.ToString(),
                    SerieRPS = Linha["SerieRPS"]?.ToString(),
                    NumeroRPS = Linha["NumeroRPS"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["NumeroRPS"]),
                    DataEmissaoRPS = Linha["DataEmissaoRPS"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["DataEmissaoRPS"]),
                    SituacaoRPS = Linha["SituacaoRPS"] == DBNull.Value ? '\0' : Convert.ToChar(Linha["SituacaoRPS"]),
                    SerieRPSSubstituido = Linha["SerieRPSSubstituido"]?.ToString(),
                    NumeroRPSSubstituido = Linha["NumeroRPSSubstituido"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["NumeroRPSSubstituido"]),
                    NumeroNFSeSubstituida = Linha["NumeroNFSeSubstituida"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["NumeroNFSeSubstituida"]),
                    DataEmissaoNFSeSubstituida = Linha["DataEmissaoNFSeSubstituida"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["DataEmissaoNFSeSubstituida"]),
                    SeriePrestacao = Linha["SeriePrestacao"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["SeriePrestacao"]),
                    Assinatura = Linha["Assinatura"]?.ToString(),
                    MotCancelamento = Linha["MotCancelamento"]?.ToString(),
                    CpfCnpjINTermediario = Linha["CpfCnpjINTermediario"]?.ToString(),
                    CadastroID = Linha["CadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["CadastroID"]),
                    DataCadastro = Linha["DataCadastro"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["DataCadastro"]),
                    TipoAmbiente = Linha["TipoAmbiente"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["TipoAmbiente"]),
                    Enviada = Linha["Enviada"] != DBNull.Value && Convert.ToBoolean(Linha["Enviada"]),
                    ComErro = Linha["ComErro"] != DBNull.Value && Convert.ToBoolean(Linha["ComErro"]),
                    Cancelar = Linha["Cancelar"] != DBNull.Value && Convert.ToBoolean(Linha["Cancelar"]),
                    Cancelada = Linha["Cancelada"] != DBNull.Value && Convert.ToBoolean(Linha["Cancelada"]),
                    CanceladaID = Linha["CanceladaID"] != DBNull.Value ? Convert.ToInt32(Linha["CanceladaID"]) : (int?)null,
                    CanceladaData = Linha["CanceladaData"] != DBNull.Value ? Convert.ToDateTime(Linha["CanceladaData"]) : (DateTime?)null,
                    CanceladaMotivo = Linha["CanceladaMotivo"]?.ToString(),
                    CodigoVerificacaoCancelamento = Linha["CodigoVerificacaoCancelamento"]?.ToString(),
                    NFSeSyncEnvioAutomatico = Linha["NFSeSyncEnvioAutomatico"] != DBNull.Value && Convert.ToBoolean(Linha["NFSeSyncEnvioAutomatico"]),
                    AvisoErroCancelamento = Linha["AvisoErroCancelamento"]?.ToString(),

                    EmProcessamento = Linha["EmProcessamento"] != DBNull.Value && Convert.ToBoolean(Linha["EmProcessamento"]),
                    DataProcessamentoInicio = Linha["DataProcessamentoInicio"] != DBNull.Value ? Convert.ToDateTime(Linha["DataProcessamentoInicio"]) : (DateTime?)null,
                    DataProcessamentoFim = Linha["DataProcessamentoFim"] != DBNull.Value ? Convert.ToDateTime(Linha["DataProcessamentoFim"]) : (DateTime?)null,

                    CompetenciaFaturamento = Linha["CompetenciaFaturamento"] != DBNull.Value ? Convert.ToDateTime(Linha["CompetenciaFaturamento"]) : (DateTime?)null,
                    PadraoEmissao = Linha["PadraoEmissao"].ToString(),
                    IdDPS = Linha["IdDPS"] == DBNull.Value ? null : Linha["IdDPS"].ToString(),
                    PessoaID = Linha["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["PessoaID"]),
                    ContaReceberID = Linha["ContaReceberID"] == DBNull.Value ? (long?)null : Convert.ToInt64(Linha["ContaReceberID"]),
                    EstadoFaturamento = Linha["EstadoFaturamento"]?.ToString(),
                    EmailEnviado = Linha["EmailEnviado"] != DBNull.Value && Convert.ToBoolean(Linha["EmailEnviado"]),
                    EmailEnviadoQtde = Linha["EmailEnviadoQtde"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["EmailEnviadoQtde"]),
                    DataEmailEnviado = Linha["DataEmailEnviado"] != DBNull.Value ? Convert.ToDateTime(Linha["DataEmailEnviado"]) : (DateTime?)null,

                    Cadastro = Linha["Cadastro"]?.ToString(),
                    UF = Linha["UF"].ToString()
                };

                // Mapeia RPSRetorno se existir
                if (Linha["RET_ID"] != DBNull.Value)
                {
                    // RET_ID is NULL only when the OUTER APPLY found no return row, and in that
                    // case RPSRetorno stays unset. Among the return fields only NumeroNFe maps
                    // NULL to null; the others fall back to 0, Guid.Empty or DateTime.MinValue.
                    Remessa.RPSRetorno = new AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRetorno
                    {
                        NFSeCampinas_RPSRetornoID = Convert.ToInt64(Linha["RET_ID"]),
                        GUID = Linha["RET_GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(Linha["RET_GUID"].ToString()),
                        NFSeCampinas_RPSRemessaID = Linha["RET_RemessaID"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["RET_RemessaID"]),
                        NumeroLote = Linha["RET_NumeroLote"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["RET_NumeroLote"]),
                        DataEnvioLote = Linha["RET_DataEnvioLote"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["RET_DataEnvioLote"]),
                        RetornoItem = Linha["RET_RetornoItem"] == DBNull.Value ? 0 : Convert.ToInt32(Linha["RET_RetornoItem"]),
                        InscricaoPrestador = Linha["RET_InscricaoPrestador"]?.ToString(),
                        NumeroNFe = Linha["RET_NumeroNFe"] != DBNull.Value ? Convert.ToInt64(Linha["RET_NumeroNFe"]) : (long?)null,
                        CodigoVerificacao = Linha["RET_CodigoVerificacao"]?.ToString(),
                        RazaoSocialPrestador = Linha["RET_RazaoSocialPrestador"]?.ToString(),
                        SerieRPS = Linha["RET_SerieRPS"]?.ToString(),
                        NumeroRPS = Linha["RET_NumeroRPS"] == DBNull.Value ? 0 : Convert.ToInt64(Linha["RET_NumeroRPS"]),
                        DataEmissaoRPS = Linha["RET_DataEmissaoRPS"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["RET_DataEmissaoRPS"]),
                        DataCadastro = Linha["RET_DataCadastro"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(Linha["RET_DataCadastro"])
                    };
                }

                return Remessa;
            }
            return null;
        }

        /// <summary>
        /// Seta o campo Cancelar como True para o loop processar depois, como se chama na tabela de remessa algumas rotinas mantiveram erro
        /// </summary>
        public bool Cancelar(Guid GUID, string CanceladaMotivo, int CanceladaMotivoID)
        {
            // Without a user there is no CanceladaID to record, so the request is refused.
            if (this._userBO == null) return false;

            // Em DPS, CanceladaData fica NULL
            string strQuery = $@"
            UPDATE NFSeCampinas_RPSRemessa SET Cancelar = 1, CanceladaID = @CanceladaID, CanceladaMotivo = @CanceladaMotivo,
            CanceladaData = CASE WHEN PadraoEmissao = 'DPS' THEN NULL ELSE GETDATE() END, CanceladaMotivoID = @CanceladaMotivoID
            WHERE GUID = @GUID AND Enviada = 1 AND Cancelada = 0";

            // Only a sent, not yet cancelled row accepts the request; an unsent note, an already
            // cancelled one or an unknown GUID leaves the table untouched and yields false.
            // Cancelar is not in the WHERE clause, so a second call while Cancelar is already 1
            // still matches. It then overwrites the motive, user and date. For PadraoEmissao 'DPS'
            // CanceladaData is stored as NULL; for any other value the server's GETDATE() is used.
            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladaMotivo", CanceladaMotivo));
            // The acting user's ID is stored as CanceladaID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladaID", _userBO.UserID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladaMotivoID", CanceladaMotivoID));

            if (_cn.ExecutaComando().LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Libera uma nota com erro para reenvio (remove o flag ComErro)
        /// </summary>
        public bool Liberar(Guid GUID)
        {
            // The user's EmpresaID scopes the update, so without a user object nothing can be
            // released.
            if (this._userBO == null) return false;

            // Libera nota com erro: seta ComErro = 0 (se nao ja processada/autorizada)
            string strQuery = $@"
            UPDATE NFSeCampinas_RPSRemessa SET ComErro = 0
            WHERE GUID = @GUID AND EmpresaID = @EmpresaID AND Enviada = 0 AND Cancelada = 0 AND Cancelar = 0
              AND NOT EXISTS (SELECT 1 FROM NFSeCampinas_RPSRetorno T WHERE T.NFSeCampinas_RPSRemessaID = NFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID)
              AND NOT EXISTS (SELECT 1 FROM NFSeCampinas_RPSTentativa T WHERE T.NFSeCampinas_RPSRemessaID = NFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID AND T.Operacao = 'Envio' AND T.Status IN (N'Autorizada', N'Authorized'))";

            // A row is released only if every condition holds. It must be unsent and neither
            // cancelled nor pending cancellation. It must have no return row, and no 'Envio'
            // attempt whose Status is Autorizada or Authorized; both spellings are checked. Each
            // NOT EXISTS has its own alias T in a separate subquery scope. If any condition fails,
            // ComErro stays as it was and the method returns false. ComErro itself is not in the
            // WHERE clause, so a row already at 0 still matches the UPDATE.
            _cn.ComandoSQL.CommandText = strQuery;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            // EmpresaID comes from the user object, not from the caller, so a GUID belonging to
            // another company matches no row and is not released.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            if (_cn.ExecutaComando().LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        #endregion
    }
}
