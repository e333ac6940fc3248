/*
 * Reads and updates rows of the NFSeCampinas_RPSRemessa table and turns each DataRow into a
 * data-layer remessa object. The selects return one of four sets, each as null instead of an empty
 * list when nothing qualifies: unsent ABRASF rows in RPS-number order, sent rows flagged for
 * cancellation that have a return row, rows matching an XYZ value, and rows registered on one
 * fixed day. The updates move a row between those sets by changing Enviada, ComErro, Cancelar and
 * Cancelada, or they store its Assinatura. Every method writes CommandText on the shared
 * _cn.ComandoSQL and adds its parameters there before executing, so calls on one instance must not
 * interleave.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq.Expressions;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFServico;
using NFSeCampinas_RPSRemessaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFServico.NFSeCampinas_RPSRemessa;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        #region Selects

        /// <summary>
        /// Returns every remessa whose XYZ column equals the argument and maps all the columns
        /// listed in the SELECT. The value goes in through the object overload of SqlParameter, so
        /// its SQL type is inferred from the runtime type of whatever is passed in.
        /// </summary>
        public List<NFSeCampinas_RPSRemessaDados>? SelectListByXYZ(object XYZ)
        {
            // Without a user context the method returns null before it touches the command.
            // Callers get the same null when nothing matches or the query fails, so null alone
            // does not tell these cases apart.
            if (_userBO == null)
            {
                return null;
            }
            // With no format arguments, string.Format returns the text unchanged as long as it
            // holds no braces. The explicit column list is what the initializer below reads, so a
            // field added to the mapping needs its column added here too. WITH (NOLOCK) reads
            // without taking shared locks, so rows from uncommitted transactions can appear.
            var query = string.Format(@"
				SELECT NFSeCampinas_RPSRemessaID, GUID, EmpresaID, CPFCNPJPrestador, RazaoSocialPrestador, InscricaoMunicipalPrestador, DDDPrestador, TelefonePrestador, CPFCNPJTomador, RazaoSocialTomador, InscricaoMunicipalTomador, DocTomadorEstrangeiro, DDDTomador, TelefoneTomador, TipoLogradouroTomador, LogradouroTomador, NumeroEnderecoTomador, ComplementoEnderecoTomador, TipoBairroTomador, BairroTomador, CidadeTomador, CidadeTomadorDescricao, CEPTomador, EmailTomador, CodigoAtividade, AliquotaAtividade, TipoRecolhimento, MunicipioPrestacao, MunicipioPrestacaoDescricao, Operacao, Tributacao, ValorPIS, ValorCOFINS, ValorINSS, ValorIR, ValorCSLL, AliquotaPIS, AliquotaCOFINS, AliquotaINSS, AliquotaIR, AliquotaCSLL, DescricaoRPS, TipoRPS, SerieRPS, NumeroRPS, DataEmissaoRPS, SituacaoRPS, SerieRPSSubstituido, NumeroRPSSubstituido, NumeroNFSeSubstituida, DataEmissaoNFSeSubstituida, SeriePrestacao, Assinatura, MotCancelamento, CpfCnpjINTermediario, CadastroID, DataCadastro, TipoAmbiente, Enviada, ComErro, Cancelar, Cancelada, CanceladaID, CanceladaData, CanceladaMotivo, CodigoVerificacaoCancelamento, NFSeSyncEnvioAutomatico
			    FROM NFSeCampinas_RPSRemessa WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = query;

            // The parameter is added to the collection on the shared command whose CommandText was
            // set just above, and ExecutaSelect runs the two together.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var erroCmd = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erroCmd);

            // A list is built only when all three conditions hold. A failed command, a null table
            // and an empty table all fall through to the final return null.
            if (erroCmd.Success && dt != null && dt.Rows.Count > 0)
            {
                var result = new List<NFSeCampinas_RPSRemessaDados>();
                // One object is built per row in table order; the query has no ORDER BY, so that
                // order is whatever SQL Server returns.
                foreach (DataRow item in dt.Rows)
                {
                    // Most columns are read with unboxing casts, which need the exact CLR type:
                    // (int) fits an int column, (long) a bigint, (decimal) a decimal and (bool) a
                    // bit, and a NULL in any of them throws InvalidCastException. String columns
                    // never throw on NULL, because DBNull.ToString() gives an empty string.
                    // CanceladaID and CanceladaData rely on that same fact: a NULL CanceladaID
                    // yields "" and maps to null, while 42 yields "42" and is unboxed to 42.
                    var obj = new NFSeCampinas_RPSRemessaDados
                    {
                        NFSeCampinas_RPSRemessaID = long.Parse(item["NFSeCampinas_RPSRemessaID"].ToString()),
                        GUID = Guid.Parse(item["GUID"].ToString()),
                        EmpresaID = (int)item["EmpresaID"],
                        CPFCNPJPrestador = item["CPFCNPJPrestador"].ToString(),
                        RazaoSocialPrestador = item["RazaoSocialPrestador"].ToString(),
                        InscricaoMunicipalPrestador = item["InscricaoMunicipalPrestador"].ToString(),
                        DDDPrestador = item["DDDPrestador"].ToString(),
                        TelefonePrestador = item["TelefonePrestador"].ToString(),
                        CPFCNPJTomador = item["CPFCNPJTomador"].ToString(),
                        RazaoSocialTomador = item["RazaoSocialTomador"].ToString(),
                        InscricaoMunicipalTomador = item["InscricaoMunicipalTomador"].ToString(),
                        DocTomadorEstrangeiro = item["DocTomadorEstrangeiro"].ToString(),
                        DDDTomador = item["DDDTomador"].ToString(),
                        TelefoneTomador = item["TelefoneTomador"].ToString(),
                        TipoLogradouroTomador = item["TipoLogradouroTomador"].ToString(),
                        LogradouroTomador = item["LogradouroTomador"].ToString(),
                        NumeroEnderecoTomador = item["NumeroEnderecoTomador"].ToString(),
                        ComplementoEnderecoTomador = item["ComplementoEnderecoTomador"].ToString(),
                        TipoBairroTomador = item["TipoBairroTomador"].ToString(),
                        BairroTomador = item["BairroTomador"].ToString(),
                        CidadeTomador = (long)item["CidadeTomador"],
                        CidadeTomadorDescricao = item["CidadeTomadorDescricao"].ToString(),
                        CEPTomador = item["CEPTomador"].ToString(),
                        EmailTomador = item["EmailTomador"].ToString(),
                        CodigoAtividade = item["CodigoAtividade"].ToString(),
                        AliquotaAtividade = (decimal)item["AliquotaAtividade"],
                        TipoRecolhimento = Convert.ToChar(item["TipoRecolhimento"].ToString()),
                        MunicipioPrestacao = (long)item["MunicipioPrestacao"],
                        MunicipioPrestacaoDescricao = item["MunicipioPrestacaoDescricao"].ToString(),
                        Operacao = Convert.ToChar(item["Operacao"].ToString()),
                        Tributacao = Convert.ToChar(item["Tributacao"].ToString()),
                        ValorPIS = (decimal)item["ValorPIS"],
                        ValorCOFINS = (decimal)item["ValorCOFINS"],
                        ValorINSS = (decimal)item["ValorINSS"],
                        ValorIR = (decimal)item["ValorIR"],
                        ValorCSLL = (decimal)item["ValorCSLL"],
                        AliquotaPIS = (decimal)item["AliquotaPIS"],
                        AliquotaCOFINS = (decimal)item["AliquotaCOFINS"],
                        AliquotaINSS = (decimal)item["AliquotaINSS"],
                        AliquotaIR = (decimal)item["AliquotaIR"],
                        AliquotaCSLL = (decimal)item["AliquotaCSLL"],
                        DescricaoRPS = item["DescricaoRPS"].ToString(),
                        TipoRPS = item["TipoRPS"].ToString(),
                        SerieRPS = item["SerieRPS"].ToString(),
                        NumeroRPS = (long)item["NumeroRPS"],
                        DataEmissaoRPS = (DateTime)item["DataEmissaoRPS"],
                        SituacaoRPS = Convert.ToChar(item["SituacaoRPS"].ToString()),
                        SerieRPSSubstituido = item["SerieRPSSubstituido"].ToString(),
                        NumeroRPSSubstituido = (int)item["NumeroRPSSubstituido"],
                        NumeroNFSeSubstituida = (int)item["NumeroNFSeSubstituida"],
                        DataEmissaoNFSeSubstituida = (DateTime)item["DataEmissaoNFSeSubstituida"],
                        SeriePrestacao = (int)item["SeriePrestacao"],
                        Assinatura = item["Assinatura"].ToString(),
                        MotCancelamento = item["MotCancelamento"].ToString(),
                        CpfCnpjINTermediario = item["CpfCnpjINTermediario"].ToString(),
                        CadastroID = (int)item["CadastroID"],
                        DataCadastro = (DateTime)item["DataCadastro"],
                        TipoAmbiente = (int)item["TipoAmbiente"],
                        Enviada = (bool)item["Enviada"],
                        ComErro = (bool)item["ComErro"],
                        Cancelar = (bool)item["Cancelar"],
                        Cancelada = (bool)item["Cancelada"],
                        CanceladaID = item["CanceladaID"].ToString() == "" ? (int?)null : (int)item["CanceladaID"],
                        CanceladaData = item["CanceladaData"].ToString() == "" ? (DateTime?)null : (DateTime)item["CanceladaData"],
                        CanceladaMotivo = item["CanceladaMotivo"].ToString(),
                        CodigoVerificacaoCancelamento = item["CodigoVerificacaoCancelamento"].ToString(),
                        NFSeSyncEnvioAutomatico = (bool)item["NFSeSyncEnvioAutomatico"]
                    };

                    result.Add(obj);
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Lists ABRASF remessas that were sent (Enviada = 1), are flagged for cancellation
        /// (Cancelar = 1) and have at least one row in NFSeCampinas_RPSRetorno.
        /// update_CanceladaSucesso clears Cancelar, which takes a row out of this list on the next
        /// call.
        /// </summary>
        public List<NFSeCampinas_RPSRemessaDados>? SelectByCancelamentosPendentes()
        {
            // The inner join only tests that a return row exists, and DISTINCT collapses the
            // copies the join makes, so a remessa with three return rows comes back once. Because
            // of REM.*, the mapping below depends only on column names, not on column order.
            var query = string.Format(@"
                                            SELECT DISTINCT REM.* FROM NFSeCampinas_RPSRemessa REM
                                            INNER JOIN NFSeCampinas_RPSRetorno RET ON RET.NFSeCampinas_RPSRemessaID = REM.NFSeCampinas_RPSRemessaID
                                            WHERE REM.PadraoEmissao = 'ABRASF' AND (REM.Enviada = 1 AND REM.Cancelar = 1)");

            // This query takes no parameters; its filter values are literals in the text.
            _cn.ComandoSQL.CommandText = query;
            var erroCmd = new ErrorComando();
            // The outcome is decided by the returned table alone; erroCmd is filled in but not
            // read afterwards, so a failed query reaches the same return null as an empty result.
            var dt = _cn.ExecutaSelect(ref erroCmd);
            var List = new List<NFSeCampinas_RPSRemessaDados>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    var NFSeCampinas_RPSRemessa = new NFSeCampinas_RPSRemessaDados();
                    // The ID goes through ToString and long.Parse, so it maps whether the column
                    // is int or bigint, unlike the unboxing casts used for most other fields.
                    NFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID = long.Parse(item["NFSeCampinas_RPSRemessaID"].ToString());
                    NFSeCampinas_RPSRemessa.GUID = Guid.Parse(item["GUID"].ToString());
                    NFSeCampinas_RPSRemessa.CPFCNPJPrestador = item["CPFCNPJPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.EmpresaID = (int)item["EmpresaID"];
                    NFSeCampinas_RPSRemessa.RazaoSocialPrestador = item["RazaoSocialPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalPrestador = item["InscricaoMunicipalPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.DDDPrestador = item["DDDPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefonePrestador = item["TelefonePrestador"].ToString();
                    NFSeCampinas_RPSRemessa.CPFCNPJTomador = item["CPFCNPJTomador"].ToString();
                    NFSeCampinas_RPSRemessa.RazaoSocialTomador = item["RazaoSocialTomador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalTomador = item["InscricaoMunicipalTomador"].ToString();
                    NFSeCampinas_RPSRemessa.DocTomadorEstrangeiro = item["DocTomadorEstrangeiro"].ToString();
                    NFSeCampinas_RPSRemessa.DDDTomador = item["DDDTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefoneTomador = item["TelefoneTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoLogradouroTomador = item["TipoLogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.LogradouroTomador = item["LogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroEnderecoTomador = item["NumeroEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.ComplementoEnderecoTomador = item["ComplementoEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoBairroTomador = item["TipoBairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.BairroTomador = item["BairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CidadeTomador = (long)item["CidadeTomador"];
                    NFSeCampinas_RPSRemessa.CidadeTomadorDescricao = item["CidadeTomadorDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.CEPTomador = item["CEPTomador"].ToString();
                    NFSeCampinas_RPSRemessa.EmailTomador = item["EmailTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CodigoAtividade = item["CodigoAtividade"].ToString();
                    NFSeCampinas_RPSRemessa.AliquotaAtividade = (decimal)item["AliquotaAtividade"];
                    // TipoRecolhimento goes through ToString and Convert.ToChar, which throws
                    // FormatException unless the column text is exactly one character;
                    // SelectListByXYZ reads the same column the same way.
                    NFSeCampinas_RPSRemessa.TipoRecolhimento = Convert.ToChar(item["TipoRecolhimento"].ToString());
                    NFSeCampinas_RPSRemessa.MunicipioPrestacao = (long)item["MunicipioPrestacao"];
                    NFSeCampinas_RPSRemessa.MunicipioPrestacaoDescricao = item["MunicipioPrestacaoDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.Operacao = Convert.ToChar(item["Operacao"].ToString());
                    NFSeCampinas_RPSRemessa.Tributacao = Convert.ToChar(item["Tributacao"].ToString());
                    NFSeCampinas_RPSRemessa.ValorPIS = (decimal)item["ValorPIS"];
                    NFSeCampinas_RPSRemessa.ValorCOFINS = (decimal)item["ValorCOFINS"];
                    NFSeCampinas_RPSRemessa.ValorINSS = (decimal)item["ValorINSS"];
                    NFSeCampinas_RPSRemessa.ValorIR = (decimal)item["ValorIR"];
                    NFSeCampinas_RPSRemessa.ValorCSLL = (decimal)item["ValorCSLL"];
                    NFSeCampinas_RPSRemessa.AliquotaPIS = (decimal)item["AliquotaPIS"];
                    NFSeCampinas_RPSRemessa.AliquotaCOFINS = (decimal)item["AliquotaCOFINS"];
                    NFSeCampinas_RPSRemessa.AliquotaINSS = (decimal)item["AliquotaINSS"];
                    NFSeCampinas_RPSRemessa.AliquotaIR = (decimal)item["AliquotaIR"];
                    NFSeCampinas_RPSRemessa.AliquotaCSLL = (decimal)item["AliquotaCSLL"];
                    NFSeCampinas_RPSRemessa.DescricaoRPS = item["DescricaoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.TipoRPS = item["TipoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.SerieRPS = item["SerieRPS"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroRPS = (long)item["NumeroRPS"];
                    NFSeCampinas_RPSRemessa.DataEmissaoRPS = (DateTime)item["DataEmissaoRPS"];
                    NFSeCampinas_RPSRemessa.SituacaoRPS = Convert.ToChar(item["SituacaoRPS"].ToString());
                    NFSeCampinas_RPSRemessa.SeriePrestacao = (int)item["SeriePrestacao"];
                    NFSeCampinas_RPSRemessa.Assinatura = item["Assinatura"].ToString();
                    NFSeCampinas_RPSRemessa.CadastroID = (int)item["CadastroID"];
                    NFSeCampinas_RPSRemessa.DataCadastro = (DateTime)item["DataCadastro"];
                    NFSeCampinas_RPSRemessa.TipoAmbiente = (int)item["TipoAmbiente"];
                    NFSeCampinas_RPSRemessa.Cancelar = (bool)item["Cancelar"];
                    NFSeCampinas_RPSRemessa.Cancelada = (bool)item["Cancelada"];
                    // CanceladaID and CanceladaData are unboxed directly here, without the
                    // empty-string test SelectListByXYZ applies. A row that reaches this point
                    // with either column NULL throws InvalidCastException, and the whole call
                    // fails.
                    NFSeCampinas_RPSRemessa.CanceladaID = (int)item["CanceladaID"];
                    NFSeCampinas_RPSRemessa.CanceladaData = (DateTime)item["CanceladaData"];
                    NFSeCampinas_RPSRemessa.CanceladaMotivo = item["CanceladaMotivo"].ToString();
                    // CanceladaMotivoID is compared with DBNull.Value, so NULL maps to null. Any
                    // other value goes through Convert.ToInt32, which turns a smallint 3 or a
                    // bigint 3 into 3 alike.
                    NFSeCampinas_RPSRemessa.CanceladaMotivoID = item["CanceladaMotivoID"] == DBNull.Value ? null : Convert.ToInt32(item["CanceladaMotivoID"]); 

                    // Fields not assigned above, such as Enviada, ComErro, the substituted-RPS
                    // columns and NFSeSyncEnvioAutomatico, keep whatever value the newly
                    // constructed object starts with, even though REM.* returns those columns.
                    List.Add(NFSeCampinas_RPSRemessa);
                }
                return List;
            }
            return null;
        }


        /// <summary>
        /// Records a successful cancellation: it sets Cancelada, clears Cancelar and stores the
        /// verification code. It returns true only when a row with that ID was updated. With
        /// Cancelar at 0, the row no longer qualifies for SelectByCancelamentosPendentes.
        /// </summary>
        public bool update_CanceladaSucesso(long NFSeCampinas_RPSRemessaID, string codigoverificacaocancelamento) {
            string strQuery = string.Format(@"UPDATE NFSeCampinas_RPSRemessa 
					SET Cancelada = 1, Cancelar = 0, CodigoVerificacaoCancelamento = @CodigoVerificacaoCancelamento
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");
            _cn.ComandoSQL.CommandText = strQuery;

            // The parameters are added in a different order from their appearance in the SQL;
            // SqlClient binds them by name, so the order does not matter.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoVerificacaoCancelamento", codigoverificacaocancelamento));
            // LinhasAfetadas counts the rows the statement touched. A count of 0 means no remessa
            // had that ID, and the method then reports false.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0) { return true; }

            return false;
        }


        /// <summary>
        /// Returns ABRASF remessas that are not yet sent, have no error and are not cancelled,
        /// ordered by NumeroRPS ascending, so RPS 10 comes before RPS 11 whatever their insert
        /// order. Calling Update_Enviada or Update_ComErro on a row removes it from this list on
        /// the next call.
        /// </summary>
        public List<NFSeCampinas_RPSRemessaDados>? SelectByPendentes() {
            // Enviada, ComErro and Cancelada are unqualified but can only come from REM, the sole
            // table in the query.
            var query = string.Format(@"
                SELECT REM.* FROM NFSeCampinas_RPSRemessa REM
                WHERE REM.PadraoEmissao = 'ABRASF' AND Enviada = 0 AND ComErro = 0 AND Cancelada = 0 ORDER BY REM.NumeroRPS ASC");

            _cn.ComandoSQL.CommandText = query;
            var erroCmd = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erroCmd);
            var List = new List<NFSeCampinas_RPSRemessaDados>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows) {
                    var NFSeCampinas_RPSRemessa = new NFSeCampinas_RPSRemessaDados();
                    // Rows are mapped in the order the query sorted them, so the returned list
                    // keeps ascending NumeroRPS.
                    NFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID = long.Parse(item["NFSeCampinas_RPSRemessaID"].ToString());
                    NFSeCampinas_RPSRemessa.GUID = Guid.Parse(item["GUID"].ToString());
                    NFSeCampinas_RPSRemessa.CPFCNPJPrestador = item["CPFCNPJPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.EmpresaID = (int)item["EmpresaID"];
                    NFSeCampinas_RPSRemessa.RazaoSocialPrestador = item["RazaoSocialPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalPrestador = item["InscricaoMunicipalPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.DDDPrestador = item["DDDPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefonePrestador = item["TelefonePrestador"].ToString();
                    NFSeCampinas_RPSRemessa.CPFCNPJTomador = item["CPFCNPJTomador"].ToString();
                    NFSeCampinas_RPSRemessa.RazaoSocialTomador = item["RazaoSocialTomador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalTomador = item["InscricaoMunicipalTomador"].ToString();
                    NFSeCampinas_RPSRemessa.DocTomadorEstrangeiro = item["DocTomadorEstrangeiro"].ToString();
                    NFSeCampinas_RPSRemessa.DDDTomador = item["DDDTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefoneTomador = item["TelefoneTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoLogradouroTomador = item["TipoLogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.LogradouroTomador = item["LogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroEnderecoTomador = item["NumeroEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.ComplementoEnderecoTomador = item["ComplementoEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoBairroTomador = item["TipoBairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.BairroTomador = item["BairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CidadeTomador = (long)item["CidadeTomador"];
                    NFSeCampinas_RPSRemessa.CidadeTomadorDescricao = item["CidadeTomadorDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.CEPTomador = item["CEPTomador"].ToString();
                    NFSeCampinas_RPSRemessa.EmailTomador = item["EmailTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CodigoAtividade = item["CodigoAtividade"].ToString();
                    NFSeCampinas_RPSRemessa.AliquotaAtividade = (decimal)item["AliquotaAtividade"];
                    NFSeCampinas_RPSRemessa.TipoRecolhimento = Convert.ToChar(item["TipoRecolhimento"].ToString());
                    NFSeCampinas_RPSRemessa.MunicipioPrestacao = (long)item["MunicipioPrestacao"];
                    NFSeCampinas_RPSRemessa.MunicipioPrestacaoDescricao = item["MunicipioPrestacaoDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.Operacao = Convert.ToChar(item["Operacao"].ToString());
                    NFSeCampinas_RPSRemessa.Tributacao = Convert.ToChar(item["Tributacao"].ToString());
                    NFSeCampinas_RPSRemessa.ValorPIS = (decimal)item["ValorPIS"];
                    NFSeCampinas_RPSRemessa.ValorCOFINS = (decimal)item["ValorCOFINS"];
                    NFSeCampinas_RPSRemessa.ValorINSS = (decimal)item["ValorINSS"];
                    NFSeCampinas_RPSRemessa.ValorIR = (decimal)item["ValorIR"];
                    NFSeCampinas_RPSRemessa.ValorCSLL = (decimal)item["ValorCSLL"];
                    NFSeCampinas_RPSRemessa.AliquotaPIS = (decimal)item["AliquotaPIS"];
                    NFSeCampinas_RPSRemessa.AliquotaCOFINS = (decimal)item["AliquotaCOFINS"];
                    NFSeCampinas_RPSRemessa.AliquotaINSS = (decimal)item["AliquotaINSS"];
                    NFSeCampinas_RPSRemessa.AliquotaIR = (decimal)item["AliquotaIR"];
                    NFSeCampinas_RPSRemessa.AliquotaCSLL = (decimal)item["AliquotaCSLL"];
                    NFSeCampinas_RPSRemessa.DescricaoRPS = item["DescricaoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.TipoRPS = item["TipoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.SerieRPS = item["SerieRPS"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroRPS = (long)item["NumeroRPS"];
                    NFSeCampinas_RPSRemessa.DataEmissaoRPS = (DateTime)item["DataEmissaoRPS"];
                    NFSeCampinas_RPSRemessa.SituacaoRPS = Convert.ToChar(item["SituacaoRPS"].ToString());
                    NFSeCampinas_RPSRemessa.SeriePrestacao = (int)item["SeriePrestacao"];
                    NFSeCampinas_RPSRemessa.Assinatura = item["Assinatura"].ToString();
                    NFSeCampinas_RPSRemessa.CadastroID = (int)item["CadastroID"];
                    NFSeCampinas_RPSRemessa.DataCadastro = (DateTime)item["DataCadastro"];
                    NFSeCampinas_RPSRemessa.TipoAmbiente = (int)item["TipoAmbiente"];

                    // Status and cancellation columns are not mapped for these rows. The WHERE
                    // clause already fixes Enviada, ComErro and Cancelada at 0, and the unmapped
                    // fields keep whatever the new object starts with.
                    List.Add(NFSeCampinas_RPSRemessa);
                }
                // As in the other selects, no match returns null, so callers must test for null,
                // not for an empty list.
                return List;
            }
            return null;
        }

        /// <summary>
        /// Returns remessas that have a return row and whose DataCadastro falls on the single
        /// calendar day written into the query. Both sides are cast to date, so any time of day on
        /// that day matches.
        /// </summary>
        public List<NFSeCampinas_RPSRemessaDados>? SelectListNfse()
        {
            // There is no DISTINCT here, so a remessa joined to two return rows is added to the
            // list twice, once per join row.
            var query = string.Format(@"
                select rem.* from NFSeCampinas_RPSRemessa rem
                inner join NFSeCampinas_RPSRetorno ret on ret.NFSeCampinas_RPSRemessaID = rem.NFSeCampinas_RPSRemessaID
                where cast(rem.datacadastro as date) = cast('2025-03-01' as date)");

            _cn.ComandoSQL.CommandText = query;
            var erroCmd = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erroCmd);
            var List = new List<NFSeCampinas_RPSRemessaDados>();
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow item in dt.Rows)
                {
                    var NFSeCampinas_RPSRemessa = new NFSeCampinas_RPSRemessaDados();
                    // GUID is not read in this method, and none of the flag columns are mapped.
                    // CanceladaMotivoID further down uses the same DBNull test as in
                    // SelectByCancelamentosPendentes.
                    NFSeCampinas_RPSRemessa.NFSeCampinas_RPSRemessaID = long.Parse(item["NFSeCampinas_RPSRemessaID"].ToString());
                    NFSeCampinas_RPSRemessa.CPFCNPJPrestador = item["CPFCNPJPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.EmpresaID = (int)item["EmpresaID"];
                    NFSeCampinas_RPSRemessa.RazaoSocialPrestador = item["RazaoSocialPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalPrestador = item["InscricaoMunicipalPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.DDDPrestador = item["DDDPrestador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefonePrestador = item["TelefonePrestador"].ToString();
                    NFSeCampinas_RPSRemessa.CPFCNPJTomador = item["CPFCNPJTomador"].ToString();
                    NFSeCampinas_RPSRemessa.RazaoSocialTomador = item["RazaoSocialTomador"].ToString();
                    NFSeCampinas_RPSRemessa.InscricaoMunicipalTomador = item["InscricaoMunicipalTomador"].ToString();
                    NFSeCampinas_RPSRemessa.DocTomadorEstrangeiro = item["DocTomadorEstrangeiro"].ToString();
                    NFSeCampinas_RPSRemessa.DDDTomador = item["DDDTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TelefoneTomador = item["TelefoneTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoLogradouroTomador = item["TipoLogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.LogradouroTomador = item["LogradouroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroEnderecoTomador = item["NumeroEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.ComplementoEnderecoTomador = item["ComplementoEnderecoTomador"].ToString();
                    NFSeCampinas_RPSRemessa.TipoBairroTomador = item["TipoBairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.BairroTomador = item["BairroTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CidadeTomador = (long)item["CidadeTomador"];
                    NFSeCampinas_RPSRemessa.CidadeTomadorDescricao = item["CidadeTomadorDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.CEPTomador = item["CEPTomador"].ToString();
                    NFSeCampinas_RPSRemessa.EmailTomador = item["EmailTomador"].ToString();
                    NFSeCampinas_RPSRemessa.CodigoAtividade = item["CodigoAtividade"].ToString();
                    NFSeCampinas_RPSRemessa.AliquotaAtividade = (decimal)item["AliquotaAtividade"];
                    NFSeCampinas_RPSRemessa.TipoRecolhimento = Convert.ToChar(item["TipoRecolhimento"].ToString());
                    NFSeCampinas_RPSRemessa.MunicipioPrestacao = (long)item["MunicipioPrestacao"];
                    NFSeCampinas_RPSRemessa.MunicipioPrestacaoDescricao = item["MunicipioPrestacaoDescricao"].ToString();
                    NFSeCampinas_RPSRemessa.Operacao = Convert.ToChar(item["Operacao"].ToString());
                    NFSeCampinas_RPSRemessa.Tributacao = Convert.ToChar(item["Tributacao"].ToString());
                    NFSeCampinas_RPSRemessa.ValorPIS = (decimal)item["ValorPIS"];
                    NFSeCampinas_RPSRemessa.ValorCOFINS = (decimal)item["ValorCOFINS"];
                    NFSeCampinas_RPSRemessa.ValorINSS = (decimal)item["ValorINSS"];
                    NFSeCampinas_RPSRemessa.ValorIR = (decimal)item["ValorIR"];
                    NFSeCampinas_RPSRemessa.ValorCSLL = (decimal)item["ValorCSLL"];
                    NFSeCampinas_RPSRemessa.AliquotaPIS = (decimal)item["AliquotaPIS"];
                    NFSeCampinas_RPSRemessa.AliquotaCOFINS = (decimal)item["AliquotaCOFINS"];
                    NFSeCampinas_RPSRemessa.AliquotaINSS = (decimal)item["AliquotaINSS"];
                    NFSeCampinas_RPSRemessa.AliquotaIR = (decimal)item["AliquotaIR"];
                    NFSeCampinas_RPSRemessa.AliquotaCSLL = (decimal)item["AliquotaCSLL"];
                    NFSeCampinas_RPSRemessa.DescricaoRPS = item["DescricaoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.TipoRPS = item["TipoRPS"].ToString();
                    NFSeCampinas_RPSRemessa.SerieRPS = item["SerieRPS"].ToString();
                    NFSeCampinas_RPSRemessa.NumeroRPS = (long)item["NumeroRPS"];
                    NFSeCampinas_RPSRemessa.DataEmissaoRPS = (DateTime)item["DataEmissaoRPS"];
                    NFSeCampinas_RPSRemessa.SituacaoRPS = Convert.ToChar(item["SituacaoRPS"].ToString());
                    NFSeCampinas_RPSRemessa.SeriePrestacao = (int)item["SeriePrestacao"];
                    NFSeCampinas_RPSRemessa.Assinatura = item["Assinatura"].ToString();
                    NFSeCampinas_RPSRemessa.CadastroID = (int)item["CadastroID"];
                    NFSeCampinas_RPSRemessa.DataCadastro = (DateTime)item["DataCadastro"];
                    NFSeCampinas_RPSRemessa.TipoAmbiente = (int)item["TipoAmbiente"];
                    NFSeCampinas_RPSRemessa.CanceladaMotivoID = item["CanceladaMotivoID"] == DBNull.Value ? null : Convert.ToInt32(item["CanceladaMotivoID"]); 

                    List.Add(NFSeCampinas_RPSRemessa);
                }
                return List;
            }
            return null;
        }

        #endregion

        #region Update

        /// <summary>
        /// Stores a signature on one remessa by ID and returns true when a row was changed. Without
        /// a user context it returns false before touching the command.
        /// </summary>
        public bool Update_Assinatura(string Assinatura,long NFSeCampinas_RPSRemessaID)
        {
            if (_userBO == null)
            {
                return false;
            }
            // Both values are bound as parameters, so quotes or other special characters in the
            // signature text travel as part of the value.
            var query = string.Format(@"UPDATE NFSeCampinas_RPSRemessa SET 
					Assinatura = @Assinatura
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");

            _cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Assinatura", Assinatura));

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

            // False covers both an ID with no matching row and the null-user case above.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Marks a remessa as failed. ComErro = 1 keeps it out of SelectByPendentes, and Enviada is
        /// forced back to 0, so it also stays out of SelectByCancelamentosPendentes, which requires
        /// Enviada = 1. Unlike Update_Assinatura, it runs whether or not a user context is set.
        /// </summary>
        public bool Update_ComErro(long NFSeCampinas_RPSRemessaID)
        {
            var query = string.Format(@"UPDATE NFSeCampinas_RPSRemessa 
					SET Enviada = 0 ,ComErro = 1
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");

            _cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

            // true means a row with the given ID was matched; false means no remessa has that ID.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Marks a remessa as sent, which drops it from SelectByPendentes. The row then becomes a
        /// candidate for SelectByCancelamentosPendentes once Cancelar is 1 and a return row exists.
        /// </summary>
        public bool Update_Enviada(long NFSeCampinas_RPSRemessaID)
        {
            // Only Enviada is written, so calling this after Update_ComErro leaves ComErro = 1
            // alongside Enviada = 1.
            var query = string.Format(@"UPDATE NFSeCampinas_RPSRemessa 
					SET Enviada = 1
					WHERE NFSeCampinas_RPSRemessaID = @NFSeCampinas_RPSRemessaID");

            _cn.ComandoSQL.CommandText = query;

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));

            // As with the other updates, success is judged only by the affected-row count of this
            // one statement.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }
            return false;
        }

        #endregion
    }
}
