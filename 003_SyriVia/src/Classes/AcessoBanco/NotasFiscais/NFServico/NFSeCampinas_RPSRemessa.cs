/*
 * Data-access class that writes and removes NFSe remittance records (RPS) for Campinas, using one
 * Connection per instance whose shared command each method fills with SQL text and parameters
 * before running it. Insert first normalizes the object's text fields in place, then inserts the
 * row and reads back the generated ID and GUID. Delete loads the record by GUID so it can log it,
 * then deletes it. Both methods write an audit log entry only after the database reports success,
 * and both refuse to run without a user. Static helpers build SQL fragments: a latest-error
 * lookup, a filter for sends stopped by the user, and a mapping of list sort names to fixed column
 * expressions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using SyriVia.Classes.AcessoDados;
using SyriVia.Models.Funcoes;
using NFSeCampinas_RPSRemessaClasse = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;
using LogsClasse = SyriVia.Classes.AcessoDados.Logs;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        /// <summary>
        /// LIKE pattern whose % wildcards let the accented and variable parts of the stored message
        /// match. It is used by GetFiltroEnvioParado and compared against the latest error
        /// description.
        /// </summary>
        private const string ErroEnvioParadoPrefixSql = "Envio da nota fiscal%parado pelo usu%";
        /// <summary>
        /// Adds one UltimoErro row per remittance holding the newest error description, with the
        /// row ID as tiebreaker when two errors share a DataCadastro. The description is NULL
        /// unless the remittance is unsent and flagged with error. The query using it must alias
        /// the remittance table as REM.
        /// </summary>
        private const string UltimoErroEnvioApplySql = @"
                                OUTER APPLY (
                                    SELECT TOP (1) Err.Descricao
                                    FROM NFSeCampinas_RPSRemessaErrosRetorno Err WITH (NOLOCK)
                                    WHERE Err.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                                      AND REM.Enviada = 0
                                      AND REM.ComErro = 1
                                    ORDER BY Err.DataCadastro DESC, Err.NFSeCampinas_RPSRemessaErrosRetornoID DESC
                                ) UltimoErro";

        /// <summary>
        /// Created in the constructor and reused by every method of the instance, each of which
        /// sets CommandText and adds parameters on its ComandoSQL.
        /// </summary>
        Connection _cn = null;

        /// <summary>
        /// Supplies EmpresaID, UserID and IP for inserts and audit logs. When it is null, Insert
        /// and Delete return a failure result without touching the database.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO = null;

        public NFSeCampinas_RPSRemessa(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        private long _nFSeCampinas_RPSRemessaID;
        /// <summary>
        /// Set by Insert to the generated key. It is reset to 0 before the insert runs, so a failed
        /// or empty insert leaves it at 0.
        /// </summary>
        public long _NFSeCampinas_RPSRemessaID
        {
            set { _nFSeCampinas_RPSRemessaID = value; }
            get { return _nFSeCampinas_RPSRemessaID; }
        }

        private string strItem = "NFSeCampinas_RPSRemessa";

        /// <summary>
        /// Null passes through unchanged so nullable columns stay NULL. Any other value is handed
        /// to StringUtils.NormalizeFiscalText.
        /// </summary>
        private static string SanitizeFiscalText(string value, bool preserveLineBreaks = false)
        {
            return value == null
                ? null
                : StringUtils.NormalizeFiscalText(value, preserveLineBreaks);
        }

        /// <summary>
        /// Overwrites the text fields of the given object in place, so after Insert the caller's
        /// object holds the normalized values that were stored. Only DescricaoRPS keeps its line
        /// breaks. Fields not listed here, such as CidadeTomador, MunicipioPrestacao, the amounts
        /// and the IDs, go to the database as given.
        /// </summary>
        private static void SanitizeFiscalFields(NFSeCampinas_RPSRemessaClasse classe)
        {
            classe.CPFCNPJPrestador = SanitizeFiscalText(classe.CPFCNPJPrestador);
            classe.RazaoSocialPrestador = SanitizeFiscalText(classe.RazaoSocialPrestador);
            classe.InscricaoMunicipalPrestador = SanitizeFiscalText(classe.InscricaoMunicipalPrestador);
            classe.DDDPrestador = SanitizeFiscalText(classe.DDDPrestador);
            classe.TelefonePrestador = SanitizeFiscalText(classe.TelefonePrestador);

            classe.CPFCNPJTomador = SanitizeFiscalText(classe.CPFCNPJTomador);
            classe.RazaoSocialTomador = SanitizeFiscalText(classe.RazaoSocialTomador);
            classe.InscricaoMunicipalTomador = SanitizeFiscalText(classe.InscricaoMunicipalTomador);
            classe.DocTomadorEstrangeiro = SanitizeFiscalText(classe.DocTomadorEstrangeiro);
            classe.DDDTomador = SanitizeFiscalText(classe.DDDTomador);
            classe.TelefoneTomador = SanitizeFiscalText(classe.TelefoneTomador);
            classe.TipoLogradouroTomador = SanitizeFiscalText(classe.TipoLogradouroTomador);
            classe.LogradouroTomador = SanitizeFiscalText(classe.LogradouroTomador);
            classe.NumeroEnderecoTomador = SanitizeFiscalText(classe.NumeroEnderecoTomador);
            classe.ComplementoEnderecoTomador = SanitizeFiscalText(classe.ComplementoEnderecoTomador);
            classe.TipoBairroTomador = SanitizeFiscalText(classe.TipoBairroTomador);
            classe.BairroTomador = SanitizeFiscalText(classe.BairroTomador);
            classe.CidadeTomadorDescricao = SanitizeFiscalText(classe.CidadeTomadorDescricao);
            classe.CEPTomador = SanitizeFiscalText(classe.CEPTomador);
            classe.EmailTomador = SanitizeFiscalText(classe.EmailTomador);

            classe.CodigoAtividade = SanitizeFiscalText(classe.CodigoAtividade);
            classe.MunicipioPrestacaoDescricao = SanitizeFiscalText(classe.MunicipioPrestacaoDescricao);
            classe.DescricaoRPS = SanitizeFiscalText(classe.DescricaoRPS, true);

            classe.TipoRPS = SanitizeFiscalText(classe.TipoRPS);
            classe.SerieRPS = SanitizeFiscalText(classe.SerieRPS);
            classe.SerieRPSSubstituido = SanitizeFiscalText(classe.SerieRPSSubstituido);
            classe.MotCancelamento = SanitizeFiscalText(classe.MotCancelamento);
            classe.CpfCnpjINTermediario = SanitizeFiscalText(classe.CpfCnpjINTermediario);
        }

        /// <summary>
        /// The alias is placed straight into the SQL text, and the filter reads
        /// UltimoErro.Descricao. It therefore only works in a query that also includes
        /// UltimoErroEnvioApplySql. For example, "REM" yields "REM.Enviada = 0 AND REM.ComErro = 1
        /// AND UltimoErro.Descricao LIKE N'...'".
        /// </summary>
        private static string GetFiltroEnvioParado(string alias)
        {
            return $"{alias}.Enviada = 0 AND {alias}.ComErro = 1 AND UltimoErro.Descricao LIKE N'{ErroEnvioParadoPrefixSql}'";
        }

        /// <summary>
        /// Turns a requested sort name into a fixed SQL expression, so the ORDER BY text never
        /// contains caller input. Matching is case-sensitive after trimming: " ValorTotal " gives
        /// TotalOrdem.Total, while "valortotal", null or an empty string fall to the primary key.
        /// The query must define the F and TotalOrdem aliases.
        /// </summary>
        private static string GetSafeListOrderColumn(string column)
        {
            switch ((column ?? string.Empty).Trim())
            {
                case "NumeroRPS":
                    return "F.NumeroRPS";
                case "NumeroNFe":
                    return "F.NumeroNFe";
                case "CPFCNPJTomador":
                    return "F.CPFCNPJTomador";
                case "RazaoSocialTomador":
                    return "F.RazaoSocialTomador";
                case "MunicipioID":
                    return "F.MunicipioID";
                case "TipoEmpresa":
                    return "F.TipoEmpresa";
                case "DescricaoRPS":
                    return "F.DescricaoRPS";
                case "DataEmissaoRPS":
                    return "F.DataEmissaoRPS";
                case "DataCadastro":
                case "GeradoEm":
                    return "F.DataCadastro";
                case "GeradoPor":
                case "Cadastro":
                    return "F.Cadastro";
                case "TotalServico":
                case "ValorTotal":
                    // Sorting by total uses the TotalOrdem source rather than a column of F, so
                    // that source must be joined or applied in the list query.
                    return "TotalOrdem.Total";
                case "Status":
                    // Status sorts on a derived StatusOrdenacao column, which the list query must
                    // project in F.
                    return "F.StatusOrdenacao";
                case "GUID":
                case "NFSeCampinas_RPSRemessaID":
                // GUID shares the primary-key ordering, so any unknown name still gives a stable
                // order.
                default:
                    return "F.NFSeCampinas_RPSRemessaID";
            }
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The record is loaded before deletion because its numeric ID is needed for the
                // log text and IDTabela after the row is gone.
                NFSeCampinas_RPSRemessaClasse item = SelectByGUID(GUID);
                string log = getLogDelete(item.NFSeCampinas_RPSRemessaID.ToString());

                // Deletes the remittance identified by the @GUID parameter.
                string stSql =
                    string.Format("DELETE FROM NFSeCampinas_RPSRemessa WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = stSql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));



                // ExecutaComando is used because DELETE returns no rows; only LinhasAfetadas is
                // checked afterwards.
                ErrorComando errorComand = _cn.ExecutaComando(false);

                // A log entry is written only when a row was actually deleted, so deleting an
                // unknown GUID leaves no log.
                if (errorComand.LinhasAfetadas > 0)
                {
                    // Any failure while logging is swallowed, so the delete's own result is still
                    // returned.
                    try
                    {
                        // Cadastrando Log
                        Logs objModelLogs = new Logs();
                        LogsClasse objModelClasseLogs = new LogsClasse();

                        objModelClasseLogs.EmpresaID = _userBO.EmpresaID.Value;
                        objModelClasseLogs.CadastroID = _userBO.UserID.Value;
                        objModelClasseLogs.IDTabela = item.NFSeCampinas_RPSRemessaID;
                        objModelClasseLogs.Tabela = "NFSeCampinas_RPSRemessa";
                        objModelClasseLogs.Tela = "NFSeCampinas_RPSRemessa";
                        objModelClasseLogs.Log = log;
                        objModelClasseLogs.IP = _userBO.IP;
                        objModelLogs.Insert(objModelClasseLogs);
                    }
                    catch { }
                }
                return errorComand;
            }
            // LinhasAfetadas -1 tells this rejection apart from a delete that ran and matched zero
            // rows.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        public ErrorComando Insert(NFSeCampinas_RPSRemessaClasse classe)
        {
            if (_userBO != null)
            {
                // Normalizing comes before the parameters are built, so the stored values and the
                // returned object match.
                SanitizeFiscalFields(classe);
                // The log text is built from the ID the object carries before the insert, since
                // the generated ID is only known afterwards.
                string log = getLogInsert(classe.NFSeCampinas_RPSRemessaID.ToString());

                // OUTPUT INSERTED returns the new identity and the GUID in the same round trip,
                // which is why this statement is run through ExecutaSelect.
                string stSql =
                    @"
					INSERT INTO NFSeCampinas_RPSRemessa 
					(EmpresaID, CPFCNPJPrestador, RazaoSocialPrestador, InscricaoMunicipalPrestador, DDDPrestador, TelefonePrestador, CPFCNPJTomador, RazaoSocialTomador, InscricaoMunicipalTomador,
                    DocTomadorEstrangeiro, DDDTomador, TelefoneTomador, TipoLogradouroTomador, LogradouroTomador, NumeroEnderecoTomador, ComplementoEnderecoTomador, TipoBairroTomador, BairroTomador, CidadeTomador, CidadeTomadorDescricao, CEPTomador, EmailTomador, CodigoAtividade, AliquotaAtividade, TipoRecolhimento, MunicipioPrestacao, MunicipioPrestacaoDescricao, Operacao, Tributacao, ValorPIS, ValorCOFINS, ValorINSS, ValorIR, ValorCSLL, AliquotaPIS, AliquotaCOFINS, AliquotaINSS, AliquotaIR, AliquotaCSLL, DescricaoRPS, TipoRPS, SerieRPS, NumeroRPS, DataEmissaoRPS, SituacaoRPS,
                    SeriePrestacao, Assinatura, MotCancelamento, CpfCnpjINTermediario, CadastroID, TipoAmbiente, Enviada, ComErro, CodigoVerificacaoCancelamento, NFSeSyncEnvioAutomatico,
                    CompetenciaFaturamento, PessoaID, ContaReceberID, EstadoFaturamento, EmailEnviado, EmailEnviadoQtde, PadraoEmissao)
					OUTPUT INSERTED.NFSeCampinas_RPSRemessaID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @CPFCNPJPrestador, @RazaoSocialPrestador, @InscricaoMunicipalPrestador, @DDDPrestador, @TelefonePrestador, @CPFCNPJTomador, @RazaoSocialTomador,
                    @InscricaoMunicipalTomador, @DocTomadorEstrangeiro, @DDDTomador, @TelefoneTomador, @TipoLogradouroTomador, @LogradouroTomador, @NumeroEnderecoTomador, @ComplementoEnderecoTomador, @TipoBairroTomador, @BairroTomador, @CidadeTomador, @CidadeTomadorDescricao, @CEPTomador, @EmailTomador, @CodigoAtividade, @AliquotaAtividade, @TipoRecolhimento, @MunicipioPrestacao, @MunicipioPrestacaoDescricao, @Operacao, @Tributacao, @ValorPIS, @ValorCOFINS, @ValorINSS, @ValorIR, @ValorCSLL, @AliquotaPIS, @AliquotaCOFINS, @AliquotaINSS, @AliquotaIR, @AliquotaCSLL, @DescricaoRPS, @TipoRPS, @SerieRPS, @NumeroRPS, @DataEmissaoRPS, @SituacaoRPS,
                     @SeriePrestacao, @Assinatura, @MotCancelamento, @CpfCnpjINTermediario, @CadastroID, @TipoAmbiente, @Enviada, @ComErro, @CodigoVerificacaoCancelamento, @NFSeSyncEnvioAutomatico,
                     @CompetenciaFaturamento, @PessoaID, @ContaReceberID, @EstadoFaturamento, @EmailEnviado, @EmailEnviadoQtde, @PadraoEmissao);";

                _cn.ComandoSQL.CommandText = stSql;
                // EmpresaID and CadastroID come from the logged-in user, not from the object, so
                // callers cannot set them.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJPrestador", classe.CPFCNPJPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialPrestador", classe.RazaoSocialPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoMunicipalPrestador", classe.InscricaoMunicipalPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DDDPrestador", classe.DDDPrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefonePrestador", classe.TelefonePrestador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFCNPJTomador", classe.CPFCNPJTomador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocialTomador", classe.RazaoSocialTomador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InscricaoMunicipalTomador", classe.InscricaoMunicipalTomador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DocTomadorEstrangeiro", classe.DocTomadorEstrangeiro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DDDTomador", classe.DDDTomador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TelefoneTomador", classe.TelefoneTomador));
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
                // Declared explicitly as decimal(18,6), which allows up to 12 integer and 6
                // fractional digits: 2.5 is stored as 2.500000. The value first passes through
                // AuthorizedNfseAmounts.ValidateRate.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAtividade", SqlDbType.Decimal) { Precision = 18, Scale = 6, Value = SyriVia.Services.Billet.AuthorizedNfseAmounts.ValidateRate(classe.AliquotaAtividade) });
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
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoRPS", classe.TipoRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieRPS", classe.SerieRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroRPS", classe.NumeroRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissaoRPS", classe.DataEmissaoRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SituacaoRPS", classe.SituacaoRPS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SeriePrestacao", classe.SeriePrestacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Assinatura", classe.Assinatura));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotCancelamento", classe.MotCancelamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CpfCnpjINTermediario", classe.CpfCnpjINTermediario));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Enviada", classe.Enviada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", classe.ComErro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelar", classe.Cancelar));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoVerificacaoCancelamento", classe.CodigoVerificacaoCancelamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeSyncEnvioAutomatico", classe.NFSeSyncEnvioAutomatico));
                // Optional columns are sent as DBNull when absent, because a SqlParameter with a
                // null value is not sent at all and the query would fail for a missing parameter.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaFaturamento", classe.CompetenciaFaturamento ?? (object)DBNull.Value));
                // Zero or negative PessoaID means no person: 0 is stored as NULL and 15 as 15.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID > 0 ? classe.PessoaID : (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", classe.ContaReceberID ?? (object)DBNull.Value));
                // Typed as NVarChar(40), so a null EstadoFaturamento is still sent as an explicit
                // DBNull.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EstadoFaturamento", SqlDbType.NVarChar, 40) { Value = (object)classe.EstadoFaturamento ?? DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailEnviado", classe.EmailEnviado));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmailEnviadoQtde", classe.EmailEnviadoQtde));
                // Blank or whitespace-only PadraoEmissao defaults to "ABRASF"; for example "  " is
                // stored as ABRASF.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PadraoEmissao", string.IsNullOrWhiteSpace(classe.PadraoEmissao) ? "ABRASF" : classe.PadraoEmissao));

                _nFSeCampinas_RPSRemessaID = 0;
                ErrorComando objEc = new ErrorComando();
                // objEc is filled by ExecutaSelect, and the returned table holds the OUTPUT row.
                DataTable dt = _cn.ExecutaSelect(ref objEc);
                // Success alone is not enough: the ID and GUID are read only when a row came back,
                // otherwise the object keeps its previous values.
                if (objEc.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The generated key goes both to this instance's property and to the caller's
                    // object, and the GUID is copied back as well.
                    _nFSeCampinas_RPSRemessaID = Int64.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaID"].ToString());
                    classe.NFSeCampinas_RPSRemessaID = Int64.Parse(dt.Rows[0]["NFSeCampinas_RPSRemessaID"].ToString());
                    classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                    // As in Delete, logging errors are ignored so they cannot turn a completed
                    // insert into a failure.
                    try
                    {
                        // Cadastrando Log
                        Logs objModelLogs = new Logs();
                        LogsClasse objModelClasseLogs = new LogsClasse();

                        objModelClasseLogs.EmpresaID = _userBO.EmpresaID.Value;
                        objModelClasseLogs.CadastroID = _userBO.UserID.Value;
                        objModelClasseLogs.IDTabela = classe.NFSeCampinas_RPSRemessaID;
                        objModelClasseLogs.Tabela = "NFSeCampinas_RPSRemessa";
                        objModelClasseLogs.Tela = "NFSeCampinas_RPSRemessa";
                        objModelClasseLogs.Log = log;
                        objModelClasseLogs.IP = _userBO.IP;
                        objModelLogs.Insert(objModelClasseLogs);
                    }
                    catch { }
                }

                // The caller gets the same ErrorComando that ExecutaSelect filled, whether or not
                // a row was returned.
                return objEc;
            }

            // Returned before any normalization or SQL, so without a user the object is left
            // unchanged.
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }
    }
}
