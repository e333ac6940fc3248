/*
 * Reads and writes the item rows of imported Modelo 21/22 invoices in SQL Server. It covers
 * single-item insert, update and delete with audit records, lookups by key, GUID or parent
 * invoice, a paged grid query, and month-level SICI/DICI classification updates and counts. Every
 * method builds its SQL on the one Connection held by the instance, so a lookup made inside
 * another method (SelectByID inside Delete and Update) finishes before the outer statement's text
 * and parameters are set. Insert, Update, Delete and the reads that map full item rows need the
 * UsuarioBO given to the constructor. A NotasAntigas argument sends several methods to an item
 * table in the database named by Utils.DATABASELEGADO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados;
using System.Data.SqlClient;
using System.Data;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    /// <summary>
    /// Each instance owns one Connection and one optional user, and keeps the key of its last
    /// successful Insert in _NFItenID. Every call reuses the same command object, so calls on one
    /// instance are meant to run one after another rather than at the same time.
    /// </summary>
    public class NFModelo2122_Importada_Itens
    {
        /// <summary>
        /// Created once in the constructor and shared by every method. Each method overwrites
        /// ComandoSQL.CommandText and adds its own parameters to ComandoSQL.Parameters before
        /// executing; only SelectByDataNotaFiscalID clears the parameter list first.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Caller identity used in several places: the EmpresaID filter of the grid query,
        /// CadastroID on insert, and EmpresaID, UserID and IP of the audit records. When it is
        /// null, the methods that check it stop before sending any SQL.
        /// </summary>
        private UsuarioBO _userBO;

        /// <summary>
        /// Holds the NFItenID returned by the most recent Insert on this instance, and is also the
        /// key quoted in that insert's notification e-mail.
        /// </summary>
        private long _nfItenID;
        public long _NFItenID
        {
            get { return _nfItenID; }
            set { _nfItenID = value; }
        }

        //Nome do item sendo manipulado pela classe
        private string strItem = "Itens das Notas Fiscais 2122";

        /// <summary>
        /// The user is optional, so an instance can also serve the methods that never read _userBO.
        /// These are DeleteByNotaFiscalID, SelectByDescricaoUnico and the SICI/DICI update and
        /// count methods. Every other public method either refuses the work or returns null or an
        /// empty list without a user.
        /// </summary>
        public NFModelo2122_Importada_Itens(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes one item by NFItenID but never removes the last item of an invoice: the DELETE
        /// runs only while the invoice given by NotaFiscalID still has more than one item in the
        /// chosen table. Example: an invoice holding items 7 and 8. Deleting 7 succeeds; a later
        /// delete of 8 runs no DELETE, no row is affected and no audit record is written. The count
        /// uses the NotaFiscalID argument, while the DELETE itself matches on NFItenID alone.
        /// </summary>
        public ErrorComando Delete(long NFItenID, long NotaFiscalID, string NotasAntigas = "")
        {
            if (_userBO != null)
            {
                string NFModelo2122_Importada_Itens = "NFModelo2122_Importada_Itens";
                // Only the exact lower-case text "true" switches to the table in the database
                // named by Utils.DATABASELEGADO. Any other value, including "True" or "1", uses
                // the current table.
                if (NotasAntigas == "true")
                {
                    NFModelo2122_Importada_Itens = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Itens_Menor_2022]";
                }

                // Read before CommandText is set, because SelectByID uses the same _cn.ComandoSQL.
                // The row supplies the description for the log text and the key for the audit
                // record. If SelectByID returns null, reading SELECT.Descricao on the next line
                // throws before any delete is attempted.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens SELECT = SelectByID(NFItenID, NotasAntigas);
                string log = getLogDelete(SELECT.Descricao);
                // The COUNT and the DELETE travel in one batch, so the more-than-one check and the
                // removal are evaluated together on the server. The table name is formatted into
                // both {0} placeholders, while both ids stay parameters.
                var comandoSQL = String.Format(@"
				IF (SELECT COUNT(1) FROM {0} WHERE NotaFiscalID = @NotaFiscalID) > 1
					DELETE FROM {0} WHERE NFItenID = @NFItenID", NFModelo2122_Importada_Itens);

                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

                // The result goes back to the caller unchanged. When the IF condition is false no
                // DELETE runs, so a row count above zero means the item really was removed.
                ErrorComando _retorno = _cn.ExecutaComando(false);

                if (_retorno.LinhasAfetadas > 0)
                {
                    // Audit failures are swallowed, so a completed delete is still reported as
                    // done. This includes a null EmpresaID or UserID, whose .Value access throws
                    // inside this try.
                    try
                    {
                        Logs logs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs LOGINSTANCE = new SyriVia.Classes.AcessoDados.Logs();
                        LOGINSTANCE.EmpresaID = _userBO.EmpresaID.Value;
                        LOGINSTANCE.CadastroID = _userBO.UserID.Value;
                        LOGINSTANCE.IDTabela = SELECT.NFItenID;
                        // The Tabela text names the current table even when the row came from the
                        // legacy one, so audit records from the two tables carry the same label.
                        LOGINSTANCE.Tabela = "NFModelo2122_Importada_Itens";
                        LOGINSTANCE.Tela = "Notas Fiscais/NFModelo2122";
                        LOGINSTANCE.Log = log;
                        LOGINSTANCE.IP = _userBO.IP;

                        logs.Insert(LOGINSTANCE);
                    }
                    catch
                    {
                    }
                }
                return _retorno;
            }
            else
            {
                // LinhasAfetadas -1 together with Success false marks the missing-user case. No
                // lookup and no SQL happen on this path.
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }

        }

        /// <summary>
        /// Removes every item of one invoice from the current table in one statement. It has no
        /// user check, no last-item guard and writes no audit record. The result is true when at
        /// least one row went, so an invoice that already has no items yields false.
        /// </summary>
        public bool DeleteByNotaFiscalID(long NotaFiscalID)
        {
            var comandoSQL = String.Format(@"DELETE FROM NFModelo2122_Importada_Itens WHERE NotaFiscalID = @NotaFiscalID");
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            ErrorComando _retorno = _cn.ExecutaComando(false);

            return _retorno.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Inserts one item into the current or legacy table and fills classe.NFItenID and
        /// classe.GUID from the row the database returns. A non-empty LoginSuporte also sends a
        /// notification e-mail after the audit record, using UsuarioSuporte and strItem.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens classe, string LoginSuporte = null, int UsuarioSuporte = 0, string SessionUser = null, string NotasAntigas = "")
        {
            if (_userBO != null)
            {
                string NFModelo2122_Importada_Itens = "NFModelo2122_Importada_Itens";
                // As in Delete, only the exact text "true" selects the legacy table.
                if (NotasAntigas == "true")
                {
                    NFModelo2122_Importada_Itens = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Itens_Menor_2022]";
                }

                // The log text is built from the description as received, before the trimming and
                // shortening applied to the @Descricao parameter below. The logged name can
                // therefore differ from the stored one.
                string log = getLogInsert(classe.Descricao);

                // The OUTPUT clause makes the INSERT return the new NFItenID and the GUID the
                // table filled in for the row; GUID is not in the column list. That returned row
                // is why the command runs through ExecutaSelect below.
                // Utils.Get_InsertSQL_DBCCCHECKIDENT receives the table name and the identity
                // column name along with this statement.
                var comandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT(NFModelo2122_Importada_Itens, "NFItenID", String.Format(@"
					INSERT INTO {0} 
					(NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, 
					AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, 
					ValorAproxTribEstaduais, AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, 
					CodigoClassificacao, CadastroID, GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, 
					QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, 
					IndicadorDescontoJudicial, DescontoIncondicional, CST, 
					GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP) 
					OUTPUT INSERTED.NFItenID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @ID, @IDVSCOMSyncNFe, @Descricao, @ValorUnit, @BaseCalculo, @ICMS, @ReducaoBC, @Unidade, @QtdeContratada, @QtdeFornecida, 
					@AliquotaICMS, @ServIsento, @OutrosValores, @Desconto, @ValorAproxTribFederais, @AliqValorAproxTribFederais, @ValorAproxTribEstaduais, 
					@AliqValorAproxTribEstaduais, @ValorAproxTribMunicipais, @AliqValorAproxTribMunicipais, 
					@CodigoClassificacao, @CadastroID, @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada, @NumeroContrato, 
					@QtdeFaturada, @TarifaAplicada, @AliquotaPISPASEP, @PISPASEP, @AliquotaCOFINS, @COFINS, @TipoIsencao, 
					@IndicadorDescontoJudicial, @DescontoIncondicional, @CST, 
					@GrupoDiciTipoProduto, @GrupoDiciMeioAcesso, @GrupoDiciTipoAtendimento, @GrupoDiciTipoTecnologia, @BaseCalculoPISPASEP)", NFModelo2122_Importada_Itens));
                
                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDVSCOMSyncNFe", classe.IDVSCOMSyncNFe));
                // The description goes through Utils.TiraEspacosInicialFinal, Utils.GetString with
                // 255 and Utils.RemoveTwoTab. Update uses the same chain, so both paths store the
                // text in the same form.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Utils.RemoveTwoTab(Utils.GetString(Utils.TiraEspacosInicialFinal(classe.Descricao), 255))));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS", classe.ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBC", classe.ReducaoBC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeContratada", classe.QtdeContratada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFornecida", classe.QtdeFornecida));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMS", classe.AliquotaICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServIsento", classe.ServIsento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OutrosValores", classe.OutrosValores));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribFederais", classe.ValorAproxTribFederais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribFederais", classe.AliqValorAproxTribFederais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribEstaduais", classe.ValorAproxTribEstaduais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribEstaduais", classe.AliqValorAproxTribEstaduais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribMunicipais", classe.ValorAproxTribMunicipais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribMunicipais", classe.AliqValorAproxTribMunicipais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClassificacao", classe.CodigoClassificacao));
                // CadastroID comes from the logged user, not from classe, so a value the caller
                // set on classe.CadastroID has no effect on the stored row.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciBanda", classe.GrupoSiciBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciTecnologia", classe.GrupoSiciTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBanda", classe.QtdeSiciBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBandaDedicada", classe.QtdeSiciBandaDedicada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", classe.NumeroContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", classe.QtdeFaturada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", classe.TarifaAplicada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PISPASEP", classe.PISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", classe.TipoIsencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", classe.IndicadorDescontoJudicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescontoIncondicional", classe.DescontoIncondicional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", classe.GrupoDiciTipoProduto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", classe.GrupoDiciMeioAcesso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", classe.GrupoDiciTipoAtendimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", classe.GrupoDiciTipoTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoPISPASEP", classe.BaseCalculoPISPASEP));
                // Cleared before executing. A failed insert or an empty result leaves it at 0 and
                // skips the audit block, so it never keeps the key of an earlier item after this
                // call.
                _nfItenID = 0;

                ErrorComando _result = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // returns a result row. _result carries the success flag and any error details
                // back to the caller.
                DataTable _retorno = _cn.ExecutaSelect(ref _result);
                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    // Both the field and the caller's object receive the new key, so the caller
                    // can keep using classe afterwards without a second lookup.
                    _nfItenID = long.Parse(_retorno.Rows[0]["NFItenID"].ToString());
                    classe.NFItenID = long.Parse(_retorno.Rows[0]["NFItenID"].ToString());
                    classe.GUID = (Guid)_retorno.Rows[0]["GUID"];

                    // Everything after the key is read is best-effort. Failures in the audit
                    // insert, the parent lookup or the e-mail are swallowed, and the insert is
                    // still reported as successful.
                    try
                    {
                        Logs logs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs LOGINSTANCE = new SyriVia.Classes.AcessoDados.Logs();
                        LOGINSTANCE.EmpresaID = _userBO.EmpresaID.Value;
                        LOGINSTANCE.CadastroID = _userBO.UserID.Value;
                        LOGINSTANCE.IDTabela = classe.NFItenID;
                        LOGINSTANCE.Tabela = "NFModelo2122_Importada_Itens";
                        LOGINSTANCE.Tela = "Notas Fiscais/NFModelo2122";
                        LOGINSTANCE.Log = log;
                        LOGINSTANCE.IP = _userBO.IP;

                        logs.Insert(LOGINSTANCE);

                        // The e-mail needs the company of the parent invoice, fetched through a
                        // separate NFModelo2122_Importada lookup. A null classe.NotaFiscalID makes
                        // the (long) cast throw, and the empty catch then skips the e-mail without
                        // notice.
                        if (!string.IsNullOrEmpty(LoginSuporte))
                        {
                            string assunto = "Inserção de novo item da Nota Fiscal Modelo 21/22 ";
                            var emp = new NFModelo2122_Importada().SelectByID((long)classe.NotaFiscalID).EmpresaID;
                            Utils.EnviarEmailLog(LoginSuporte, UsuarioSuporte, log, strItem, _nfItenID, emp, (long)classe.NotaFiscalID, _userBO, assunto);
                        }
                    }
                    catch
                    {
                    }
                }

                // Returned whether or not the audit record and e-mail succeeded; Success and the
                // error text reflect only the INSERT.
                return _result;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Overwrites the editable columns of one item, identified by classe.NFItenID.
        /// NotaFiscalID, ID, IDVSCOMSyncNFe, GUID, CadastroID and DataCadastro stay as stored. Any
        /// non-empty NotasAntigas selects the legacy table here, unlike Delete, Insert and
        /// SelectByID, which need exactly "true". The SelectByID calls below convert it to "true",
        /// so the reads and the update hit the same table.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens classe, string LoginSuporte, int UsuarioSuporte, string NotasAntigas = "")
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens OLD = null;
                // With a support login, OLD is loaded so the e-mail block can find the invoice's
                // company through OLD.NotaFiscalID. Without one, OLD stays null and the e-mail
                // block is never reached.
                if (!String.IsNullOrEmpty(LoginSuporte))
                {
                    OLD = SelectByID(classe.NFItenID, string.IsNullOrEmpty(NotasAntigas) ? "" : "true");
                    getLogUpdate(OLD, classe);
                }

                string NFModelo2122_Importada_Itens = "NFModelo2122_Importada_Itens";
                if (!string.IsNullOrEmpty(NotasAntigas))
                {
                    NFModelo2122_Importada_Itens = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Itens_Menor_2022]";
                }

                // This second read provides the audit key, the ids quoted in the e-mail and the
                // old values for the change text. It must run before CommandText is set, because
                // it shares the command object. getLogUpdate dereferences it, so the item has to
                // exist in the selected table.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens _SELECT = SelectByID(classe.NFItenID, string.IsNullOrEmpty(NotasAntigas) ? "" : "true");
                // An empty string means none of the compared fields changed. The UPDATE still
                // runs, and the audit record below is still written with that empty text.
                string log = getLogUpdate(_SELECT, classe);

                // Every listed column is overwritten, so the caller must send a fully populated
                // object: a field left at its default in classe replaces the stored value.
                var comandoSQL = String.Format(@"
						UPDATE {0} SET 
						Descricao = @Descricao, 
						ValorUnit = @ValorUnit, 
						BaseCalculo = @BaseCalculo, 
						ICMS = @ICMS, 
						ReducaoBC = @ReducaoBC, 
						Unidade = @Unidade, 
						QtdeContratada = @QtdeContratada, 
						QtdeFornecida = @QtdeFornecida, 
						AliquotaICMS = @AliquotaICMS, 
						ServIsento = @ServIsento, 
						OutrosValores = @OutrosValores, 
						Desconto = @Desconto, 
						ValorAproxTribFederais = @ValorAproxTribFederais, 
						AliqValorAproxTribFederais = @AliqValorAproxTribFederais, 
						ValorAproxTribEstaduais = @ValorAproxTribEstaduais, 
						AliqValorAproxTribEstaduais = @AliqValorAproxTribEstaduais, 
						ValorAproxTribMunicipais = @ValorAproxTribMunicipais, 
						AliqValorAproxTribMunicipais = @AliqValorAproxTribMunicipais, 
						CodigoClassificacao = @CodigoClassificacao, 
						GrupoSiciBanda = @GrupoSiciBanda, 
						GrupoSiciTecnologia = @GrupoSiciTecnologia, 
						QtdeSiciBanda = @QtdeSiciBanda, 
						QtdeSiciBandaDedicada = @QtdeSiciBandaDedicada, 
						NumeroContrato = @NumeroContrato, 
						QtdeFaturada = @QtdeFaturada, 
						TarifaAplicada = @TarifaAplicada, 
						AliquotaPISPASEP = @AliquotaPISPASEP, 
						PISPASEP = @PISPASEP, 
						AliquotaCOFINS = @AliquotaCOFINS, 
						COFINS = @COFINS, 
						TipoIsencao = @TipoIsencao, 
						IndicadorDescontoJudicial = @IndicadorDescontoJudicial, 
						DescontoIncondicional = @DescontoIncondicional, 
						CST = @CST, 
						GrupoDiciTipoProduto = @GrupoDiciTipoProduto, 
						GrupoDiciMeioAcesso = @GrupoDiciMeioAcesso, 
						GrupoDiciTipoAtendimento = @GrupoDiciTipoAtendimento, 
						GrupoDiciTipoTecnologia = @GrupoDiciTipoTecnologia, 
						BaseCalculoPISPASEP = @BaseCalculoPISPASEP
						WHERE NFItenID = @NFItenID", NFModelo2122_Importada_Itens);

                _cn.ComandoSQL.CommandText = comandoSQL;

                // The key is bound from classe.NFItenID. A key that matches no row leaves
                // LinhasAfetadas at 0, so neither the e-mail nor the audit record follows.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                // Same description normalisation as Insert, so editing an item that was inserted
                // through this class keeps its stored form consistent.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", Utils.RemoveTwoTab(Utils.GetString(Utils.TiraEspacosInicialFinal(classe.Descricao), 255))));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS", classe.ICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBC", classe.ReducaoBC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeContratada", classe.QtdeContratada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFornecida", classe.QtdeFornecida));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMS", classe.AliquotaICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServIsento", classe.ServIsento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OutrosValores", classe.OutrosValores));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribFederais", classe.ValorAproxTribFederais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribFederais", classe.AliqValorAproxTribFederais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribEstaduais", classe.ValorAproxTribEstaduais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribEstaduais", classe.AliqValorAproxTribEstaduais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAproxTribMunicipais", classe.ValorAproxTribMunicipais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribMunicipais", classe.AliqValorAproxTribMunicipais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClassificacao", classe.CodigoClassificacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciBanda", classe.GrupoSiciBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciTecnologia", classe.GrupoSiciTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBanda", classe.QtdeSiciBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBandaDedicada", classe.QtdeSiciBandaDedicada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", classe.NumeroContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", classe.QtdeFaturada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", classe.TarifaAplicada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PISPASEP", classe.PISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS", classe.COFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", classe.TipoIsencao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", classe.IndicadorDescontoJudicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescontoIncondicional", classe.DescontoIncondicional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", classe.GrupoDiciTipoProduto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", classe.GrupoDiciMeioAcesso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", classe.GrupoDiciTipoAtendimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", classe.GrupoDiciTipoTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculoPISPASEP", classe.BaseCalculoPISPASEP));

                ErrorComando _retorno = _cn.ExecutaComando(false);

                // Logging and e-mail happen only when the UPDATE actually touched a row.
                if (_retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        // The e-mail goes out only for a support login together with a non-empty
                        // change text, so an update that alters none of the compared fields sends
                        // nothing.
                        if (!string.IsNullOrEmpty(LoginSuporte) && log != "")
                        {
                            string assunto = "Alteração de itens da Nota Fiscal Modelo 21/22 ";
                            // The company comes from OLD, which is non-null here because
                            // LoginSuporte is non-empty. The item and invoice ids quoted in the
                            // e-mail come from _SELECT.
                            var emp = new NFModelo2122_Importada().SelectByID((long)OLD.NotaFiscalID).EmpresaID;
                            Utils.EnviarEmailLog(LoginSuporte, UsuarioSuporte, log, strItem, _SELECT.NFItenID, emp, (long)_SELECT.NotaFiscalID, _userBO, assunto);
                        }
                        // The audit record is written for every update that affected a row,
                        // whether or not an e-mail was sent and even when the change text is
                        // empty.
                        Logs logs = new Logs();
                        SyriVia.Classes.AcessoDados.Logs LOGINSTANCE = new SyriVia.Classes.AcessoDados.Logs();
                        LOGINSTANCE.EmpresaID = _userBO.EmpresaID.Value;
                        LOGINSTANCE.CadastroID = _userBO.UserID.Value;
                        LOGINSTANCE.IDTabela = _SELECT.NFItenID;
                        LOGINSTANCE.Tabela = "NFModelo2122_Importada_Itens";
                        LOGINSTANCE.Tela = "Notas Fiscais/NFModelo2122";
                        LOGINSTANCE.Log = log;
                        LOGINSTANCE.IP = _userBO.IP;

                        logs.Insert(LOGINSTANCE);
                    }
                    catch
                    {
                    }
                }

                return _retorno;
            }
            else
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }
        }

        /// <summary>
        /// Serves one page of a grid request. It filters by the user's company, an optional Ativo
        /// list and a Descricao substring, sorts by the requested column, and pages with
        /// OFFSET/FETCH. It then writes the totals back into the datatable object. It returns an
        /// empty list when nothing matches and null when there is no user.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens>();

                StringBuilder sbSql = new StringBuilder();

                // The Ativo filter is read from the column whose data name is "Ativo". A missing
                // column or an empty search value adds no condition.
                var Ativo = datatable.columns.Find(x => x.data == "Ativo");
                string _Ativo = "";
                if (Ativo != null)
                {
                    if (!String.IsNullOrEmpty(Ativo.search.value))
                    {
                        _Ativo = String.Join(",", Ativo.search.value.GetValue(""));
                    }
                }
                // The text is split on commas and each piece is trimmed; each value later becomes
                // its own parameter instead of being pasted into the SQL.
                List<string> _AtivoValores = string.IsNullOrEmpty(_Ativo) ? new List<string>() : _Ativo.Split(',').Select(v => v.Trim()).ToList();
                // Example: if _Ativo holds "1,0", the list is ["1","0"] and the fragment becomes "
                // AND Ativo in (@Ativo0,@Ativo1)". The loop after the other parameters then binds
                // @Ativo0 = "1" and @Ativo1 = "0". An empty list yields an empty fragment.
                _Ativo = _AtivoValores.Count == 0 ? "" : " AND Ativo in (" + String.Join(",", _AtivoValores.Select((v, indice) => "@Ativo" + indice)) + ")";

                // This shared FROM/WHERE text feeds both the optional total count and the page
                // query, so both apply the same filters. WITH (NOLOCK) reads without taking shared
                // locks.
                var _from = @"       FROM NFModelo2122_Importada_Itens WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + _Ativo + @"
                                AND (@Descricao IS NULL OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

                // A recordsTotal of zero marks the first request, and the batch then counts the
                // filtered rows into @QuantidadeTotal. On later requests the caller's total is
                // written into the SELECT as a literal and the count is skipped.
                if (datatable.recordsTotal == 0)
                {
                    sbSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sbSql.AppendLine(_from + "); ");
                }

                // COUNT_BIG(1) OVER() is evaluated over all filtered rows before OFFSET/FETCH cuts
                // the page, so Resultados is the full filtered count repeated on each row.
                // Example: 45 matching rows with start 20 and length 10 return 10 rows, each
                // carrying Resultados = 45.
                sbSql.AppendLine(string.Format(@"
				SELECT {0} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFItenID, GUID, NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, DataCadastro, GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, DescontoIncondicional, CST, GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP
                ", datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString()));

                sbSql.AppendLine(_from);

                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    // order.column is an index into datatable.columns. The sort uses that column's
                    // data name, which is the property name, as the SQL column.
                    var column = datatable.columns[order.column];//order por nome da propriedade em vez de numero da coluna do datatable na classe

                    var orderBy = column.data;
                    // A sort requested on GUID is mapped to NFItenID.
                    if (column.data == "GUID")
                    {
                        orderBy = "NFItenID";
                    }
                    // Only a plain identifier may be pasted into ORDER BY: a letter or underscore,
                    // then letters, digits or underscores. Anything else, including a null name,
                    // falls back to NFItenID. Example: "Descricao" passes, "Valor Unit" fails
                    // because of the space.
                    if (!Regex.IsMatch(orderBy ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$"))
                    {
                        orderBy = "NFItenID";
                    }
                    // Any direction other than DESC (case-insensitive) becomes ASC, so the text
                    // pasted into the SQL is always one of two fixed words.
                    string direcao = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";

                    // @Start is the number of rows to skip and @Length is the page size, both
                    // taken from the request.
                    sbSql.AppendLine($"ORDER BY {orderBy} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    sbSql.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                _cn.ComandoSQL.CommandText = sbSql.ToString();
                // Results are limited to rows whose EmpresaID is the logged user's company.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim()));
				// The request must contain a column named Descricao. A null search value is sent
				// as "", and LIKE '%' + '' + '%' matches every non-null Descricao, so that filter
				// then only drops rows with a NULL description.
				_cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());
                // Binds one parameter per value collected for the Ativo fragment, using the same
                // index numbering so the names line up.
                for (int i = 0; i < _AtivoValores.Count; i++)
                {
                    _cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, _AtivoValores[i]);
                }

				ErrorComando _result = new ErrorComando();
                DataTable _retorno = _cn.ExecutaSelect(ref _result);

                // Each returned row becomes one entity, in the order the SQL sorted them.
                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    foreach (DataRow r in _retorno.Rows)
                    {
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens();
                        data.NFItenID = long.Parse(r["NFItenID"].ToString());
                        data.GUID = (Guid)r["GUID"];
                        // Nullable columns such as NotaFiscalID, ID, IDVSCOMSyncNFe and
                        // CodigoClassificacao map DBNull to null by testing ToString() == "",
                        // because DBNull converts to an empty string.
                        data.NotaFiscalID = (r["NotaFiscalID"].ToString() == "" ? (long?)null : (long)r["NotaFiscalID"]);
                        data.ID = (r["ID"].ToString() == "" ? (long?)null : (long)r["ID"]);
                        data.IDVSCOMSyncNFe = (r["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)r["IDVSCOMSyncNFe"]);
                        data.Descricao = r["Descricao"].ToString();
                        // The remaining columns are unboxed directly. Each must be non-null in the
                        // database and of exactly the cast type, such as decimal or int, or the
                        // cast throws.
                        data.ValorUnit = (decimal)r["ValorUnit"];
                        data.BaseCalculo = (decimal)r["BaseCalculo"];
                        data.ICMS = (decimal)r["ICMS"];
                        data.ReducaoBC = (decimal)r["ReducaoBC"];
                        data.Unidade = r["Unidade"].ToString();
                        data.QtdeContratada = (decimal)r["QtdeContratada"];
                        data.QtdeFornecida = (decimal)r["QtdeFornecida"];
                        data.AliquotaICMS = (decimal)r["AliquotaICMS"];
                        data.ServIsento = (decimal)r["ServIsento"];
                        data.OutrosValores = (decimal)r["OutrosValores"];
                        data.Desconto = (decimal)r["Desconto"];
                        data.ValorAproxTribFederais = (decimal)r["ValorAproxTribFederais"];
                        data.AliqValorAproxTribFederais = (decimal)r["AliqValorAproxTribFederais"];
                        data.ValorAproxTribEstaduais = (decimal)r["ValorAproxTribEstaduais"];
                        data.AliqValorAproxTribEstaduais = (decimal)r["AliqValorAproxTribEstaduais"];
                        data.ValorAproxTribMunicipais = (decimal)r["ValorAproxTribMunicipais"];
                        data.AliqValorAproxTribMunicipais = (decimal)r["AliqValorAproxTribMunicipais"];
                        data.CodigoClassificacao = (r["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)r["CodigoClassificacao"]);
                        data.CadastroID = (int)r["CadastroID"];
                        data.DataCadastro = (DateTime)r["DataCadastro"];
                        data.GrupoSiciBanda = (int)r["GrupoSiciBanda"];
                        data.GrupoSiciTecnologia = (int)r["GrupoSiciTecnologia"];
                        data.QtdeSiciBanda = (int)r["QtdeSiciBanda"];
                        data.QtdeSiciBandaDedicada = (bool)r["QtdeSiciBandaDedicada"];
                        data.NumeroContrato = r["NumeroContrato"].ToString();
                        data.QtdeFaturada = (decimal)r["QtdeFaturada"];
                        data.TarifaAplicada = (decimal)r["TarifaAplicada"];
                        data.AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"];
                        data.PISPASEP = (decimal)r["PISPASEP"];
                        data.AliquotaCOFINS = (decimal)r["AliquotaCOFINS"];
                        data.COFINS = (decimal)r["COFINS"];
                        data.TipoIsencao = r["TipoIsencao"].ToString();
                        data.IndicadorDescontoJudicial = r["IndicadorDescontoJudicial"].ToString();
                        data.DescontoIncondicional = (decimal)r["DescontoIncondicional"];
                        data.CST = r["CST"].ToString();
                        data.GrupoDiciTipoProduto = (int)r["GrupoDiciTipoProduto"];
                        data.GrupoDiciMeioAcesso = (int)r["GrupoDiciMeioAcesso"];
                        data.GrupoDiciTipoAtendimento = (int)r["GrupoDiciTipoAtendimento"];
                        data.GrupoDiciTipoTecnologia = (int)r["GrupoDiciTipoTecnologia"];
                        data.BaseCalculoPISPASEP = (decimal)r["BaseCalculoPISPASEP"];

                        lista.Add(data);
                    }

                    // Totals are read from the first row and written back into the request object
                    // for the grid response. When the page is empty they are left as received.
                    datatable.recordsTotal = _retorno.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = _retorno.Rows[0]["Resultados"].GetValue(0L);
                }
                return lista;
            }
            else
            {
                // No user means null here, not an empty list.
                return null;
            }
        }

        /// <summary>
        /// Returns all items of the invoice with the given GUID, joined with that invoice row.
        /// Start and length are not applied, so every item comes back in one list, although the
        /// totals are still written back. Sorting follows the request.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> SelectByDataNotaFiscalID(DataTableAjaxPostModelBO datatable, Guid GUID, bool? NotasAntigas)
        {
            // Without a user this returns an empty list, unlike the other guarded reads, which
            // return null.
            if (_userBO == null)
                return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens>();

            string NFModelo2122_Importada_Itens = "NFModelo2122_Importada_Itens";
            string NFModelo2122_Importada = "NFModelo2122_Importada";

            // Only true selects the legacy invoice and item tables; null and false use the current
            // ones. Both names switch together, so the join always stays within one database.
            if (NotasAntigas == true)
            {
                NFModelo2122_Importada_Itens = Utils.DATABASELEGADO + ".dbo.NFModelo2122_Importada_Itens_Menor_2022";
                NFModelo2122_Importada = Utils.DATABASELEGADO + ".dbo.NFModelo2122_Importada_Menor_2022";
            }

            StringBuilder sbSql = new StringBuilder();


            // Items are selected through the parent invoice's GUID, not through an item key.
            var _from = $@"
					FROM {NFModelo2122_Importada_Itens} i WITH (NOLOCK)
					INNER JOIN {NFModelo2122_Importada} n WITH (NOLOCK) on i.NotaFiscalID = n.NotaFiscalID
					WHERE n.GUID = @GUID";

            // Same first-request total count as in SelectDataToDatatable, here counting the items
            // of that one invoice.
            if (datatable.recordsTotal == 0)
            {
                sbSql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSql.AppendLine(_from + "); ");
            }

            // Two values are computed in SQL: Desconto is returned as Desconto +
            // DescontoIncondicional, and Total as ValorUnit * QtdeFornecida. Example: ValorUnit
            // 10.50, QtdeFornecida 3, Desconto 2 and DescontoIncondicional 1 give Total 31.50 and
            // a returned Desconto of 3. DescontoIncondicional itself is still returned as 1.
            sbSql.AppendLine($@"
				   SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
					COUNT_BIG(1) OVER() AS Resultados,
					i.NFItenID, i.GUID, i.NotaFiscalID, i.ID, i.IDVSCOMSyncNFe, i.Descricao, i.CST, i.ValorUnit, i.BaseCalculo, i.ICMS, i.ReducaoBC, 
				   i.Unidade, i.QtdeContratada, i.QtdeFornecida, i.AliquotaICMS, i.ServIsento, i.OutrosValores, i.DescontoIncondicional,
				   i.Desconto + i.DescontoIncondicional as Desconto, 
				   i.ValorAproxTribFederais, i.AliqValorAproxTribFederais, i.ValorAproxTribEstaduais, i.AliqValorAproxTribEstaduais, 
				   i.ValorAproxTribMunicipais, i.AliqValorAproxTribMunicipais, i.CodigoClassificacao, i.CadastroID, i.DataCadastro,
				   (i.ValorUnit * i.QtdeFornecida) as Total, n.Cancelado, n.NumeroNF,
				   i.GrupoSiciBanda, i.GrupoSiciTecnologia, i.QtdeSiciBanda, i.QtdeSiciBandaDedicada,
				   i.NumeroContrato, i.QtdeFaturada, i.TarifaAplicada, i.BaseCalculoPISPASEP, i.AliquotaPISPASEP, i.PISPASEP, 
				   i.AliquotaCOFINS, i.COFINS, i.TipoIsencao, i.IndicadorDescontoJudicial,
				   i.GrupoDiciTipoProduto, i.GrupoDiciMeioAcesso, i.GrupoDiciTipoAtendimento, i.GrupoDiciTipoTecnologia
			");
            sbSql.AppendLine(_from);

            // Unlike SelectDataToDatatable, a null order list is tolerated here and falls back to
            // the default sort.
            if (datatable.order != null && datatable.order.Count > 0)
            {
                var order = datatable.order[0];
                var columnName = datatable.columns[order.column].data;

                // The grid-only columns Inserting and Updated, and the GUID column, are mapped to
                // i.NotaFiscalID.
                if (columnName == "Inserting" || columnName == "Updated" || columnName == "GUID")
                    columnName = "i.NotaFiscalID";

                // The pattern also allows dots, so aliased names such as i.Descricao or n.NumeroNF
                // pass. Invalid or null names fall back to i.NotaFiscalID.
                if (!Regex.IsMatch(columnName ?? "", @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                    columnName = "i.NotaFiscalID";

                string direcao = order.dir.ToUpper() == "DESC" ? "DESC" : "ASC";

                // No OFFSET/FETCH is added, so the whole item list comes back in the chosen order.
                sbSql.AppendLine($"ORDER BY {columnName} {direcao} ");
            }
            else
            {
                sbSql.AppendLine($"ORDER BY i.NotaFiscalID ASC");
            }

            _cn.ComandoSQL.CommandText = sbSql.ToString();
            // The parameter list is emptied first, so parameters left on the shared command by an
            // earlier call on this instance cannot mix with @GUID.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando _result = new ErrorComando();
            DataTable _retorno = _cn.ExecutaSelect(ref _result);

            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens>();

            if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
            {
                foreach (DataRow r in _retorno.Rows)
                {
                    // ID is read with Convert.ToInt32 and becomes 0 for DBNull, whereas the other
                    // readers give null. ValorTotal comes from the SQL Total column and falls back
                    // to zero. Desconto here is the summed value computed in SQL.
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens
                    {
                        NFItenID = long.Parse(r["NFItenID"].ToString()),
                        GUID = (Guid)r["GUID"],
                        NotaFiscalID = r["NotaFiscalID"].ToString() == "" ? (long?)null : (long)r["NotaFiscalID"],
                        ID = new long?(r["ID"] != DBNull.Value ? Convert.ToInt32(r["ID"]) : 0),
                        IDVSCOMSyncNFe = r["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)r["IDVSCOMSyncNFe"],
                        Descricao = r["Descricao"].ToString(),
                        ValorUnit = (decimal)r["ValorUnit"],
                        BaseCalculo = (decimal)r["BaseCalculo"],
                        ICMS = (decimal)r["ICMS"],
                        ReducaoBC = (decimal)r["ReducaoBC"],
                        Unidade = r["Unidade"].ToString(),
                        QtdeContratada = (decimal)r["QtdeContratada"],
                        QtdeFornecida = (decimal)r["QtdeFornecida"],
                        AliquotaICMS = (decimal)r["AliquotaICMS"],
                        ServIsento = (decimal)r["ServIsento"],
                        OutrosValores = (decimal)r["OutrosValores"],
                        Desconto = (decimal)r["Desconto"],
                        ValorTotal = r["Total"] != DBNull.Value ? Convert.ToDecimal(r["Total"]) : Decimal.Zero,
                        ValorAproxTribFederais = (decimal)r["ValorAproxTribFederais"],
                        AliqValorAproxTribFederais = (decimal)r["AliqValorAproxTribFederais"],
                        ValorAproxTribEstaduais = (decimal)r["ValorAproxTribEstaduais"],
                        AliqValorAproxTribEstaduais = (decimal)r["AliqValorAproxTribEstaduais"],
                        ValorAproxTribMunicipais = (decimal)r["ValorAproxTribMunicipais"],
                        AliqValorAproxTribMunicipais = (decimal)r["AliqValorAproxTribMunicipais"],
                        CodigoClassificacao = r["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)r["CodigoClassificacao"],
                        CadastroID = (int)r["CadastroID"],
                        DataCadastro = (DateTime)r["DataCadastro"],
                        GrupoSiciBanda = (int)r["GrupoSiciBanda"],
                        GrupoSiciTecnologia = (int)r["GrupoSiciTecnologia"],
                        QtdeSiciBanda = (int)r["QtdeSiciBanda"],
                        QtdeSiciBandaDedicada = (bool)r["QtdeSiciBandaDedicada"],
                        NumeroContrato = r["NumeroContrato"].ToString(),
                        QtdeFaturada = (decimal)r["QtdeFaturada"],
                        TarifaAplicada = (decimal)r["TarifaAplicada"],
                        AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"],
                        PISPASEP = (decimal)r["PISPASEP"],
                        AliquotaCOFINS = (decimal)r["AliquotaCOFINS"],
                        COFINS = (decimal)r["COFINS"],
                        TipoIsencao = r["TipoIsencao"].ToString(),
                        IndicadorDescontoJudicial = r["IndicadorDescontoJudicial"].ToString(),
                        DescontoIncondicional = (decimal)r["DescontoIncondicional"],
                        CST = r["CST"].ToString(),
                        GrupoDiciTipoProduto = (int)r["GrupoDiciTipoProduto"],
                        GrupoDiciMeioAcesso = (int)r["GrupoDiciMeioAcesso"],
                        GrupoDiciTipoAtendimento = (int)r["GrupoDiciTipoAtendimento"],
                        GrupoDiciTipoTecnologia = (int)r["GrupoDiciTipoTecnologia"],
                        BaseCalculoPISPASEP = (decimal)r["BaseCalculoPISPASEP"],
                    };

                    lista.Add(data);
                }

                // As in SelectDataToDatatable, the totals return to the request object from the
                // first row. Resultados equals the number of items returned.
                datatable.recordsTotal = _retorno.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = _retorno.Rows[0]["Resultados"].GetValue(0L);
            }

            return lista;
        }

        /// <summary>
        /// Reads one item by NFItenID from the current table, or from the legacy table when
        /// NotasAntigas is exactly "true". It returns null when there is no user, the query fails
        /// or no row matches. Delete and Update rely on it for the old values.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens SelectByID(long NFItenID, string NotasAntigas = "")
        {
            if (_userBO != null)
            {
                string NFModelo2122_Importada_Itens = "NFModelo2122_Importada_Itens";
                if (NotasAntigas == "true")
                {
                    // Same legacy-table rule as Delete and Insert.
                    NFModelo2122_Importada_Itens = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Itens_Menor_2022]";
                }

                var comandoSQL = String.Format(@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, 
				AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, 
				AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, DataCadastro, 
				GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, 
				AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, DescontoIncondicional, CST, 
				GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP
				FROM {0} WITH (NOLOCK) 
				WHERE NFItenID = @NFItenID", NFModelo2122_Importada_Itens);
                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));

                ErrorComando _result = new ErrorComando();
                DataTable _retorno = _cn.ExecutaSelect(ref _result);

                // At most one row is expected, since the filter is on the key; only the first row
                // is mapped.
                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    // The mapping matches the grid reader: nullable id columns via the empty-text
                    // test, and the rest unboxed directly.
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens
                    {
                        NFItenID = long.Parse(_retorno.Rows[0]["NFItenID"].ToString()),
                        GUID = (Guid)_retorno.Rows[0]["GUID"],
                        NotaFiscalID = _retorno.Rows[0]["NotaFiscalID"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["NotaFiscalID"],
                        ID = _retorno.Rows[0]["ID"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["ID"],
                        IDVSCOMSyncNFe = _retorno.Rows[0]["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["IDVSCOMSyncNFe"],
                        Descricao = _retorno.Rows[0]["Descricao"].ToString(),
                        ValorUnit = (decimal)_retorno.Rows[0]["ValorUnit"],
                        BaseCalculo = (decimal)_retorno.Rows[0]["BaseCalculo"],
                        ICMS = (decimal)_retorno.Rows[0]["ICMS"],
                        ReducaoBC = (decimal)_retorno.Rows[0]["ReducaoBC"],
                        Unidade = _retorno.Rows[0]["Unidade"].ToString(),
                        QtdeContratada = (decimal)_retorno.Rows[0]["QtdeContratada"],
                        QtdeFornecida = (decimal)_retorno.Rows[0]["QtdeFornecida"],
                        AliquotaICMS = (decimal)_retorno.Rows[0]["AliquotaICMS"],
                        ServIsento = (decimal)_retorno.Rows[0]["ServIsento"],
                        OutrosValores = (decimal)_retorno.Rows[0]["OutrosValores"],
                        Desconto = (decimal)_retorno.Rows[0]["Desconto"],
                        ValorAproxTribFederais = (decimal)_retorno.Rows[0]["ValorAproxTribFederais"],
                        AliqValorAproxTribFederais = (decimal)_retorno.Rows[0]["AliqValorAproxTribFederais"],
                        ValorAproxTribEstaduais = (decimal)_retorno.Rows[0]["ValorAproxTribEstaduais"],
                        AliqValorAproxTribEstaduais = (decimal)_retorno.Rows[0]["AliqValorAproxTribEstaduais"],
                        ValorAproxTribMunicipais = (decimal)_retorno.Rows[0]["ValorAproxTribMunicipais"],
                        AliqValorAproxTribMunicipais = (decimal)_retorno.Rows[0]["AliqValorAproxTribMunicipais"],
                        CodigoClassificacao = _retorno.Rows[0]["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)_retorno.Rows[0]["CodigoClassificacao"],
                        CadastroID = (int)_retorno.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)_retorno.Rows[0]["DataCadastro"],
                        GrupoSiciBanda = (int)_retorno.Rows[0]["GrupoSiciBanda"],
                        GrupoSiciTecnologia = (int)_retorno.Rows[0]["GrupoSiciTecnologia"],
                        QtdeSiciBanda = (int)_retorno.Rows[0]["QtdeSiciBanda"],
                        QtdeSiciBandaDedicada = (bool)_retorno.Rows[0]["QtdeSiciBandaDedicada"],
                        NumeroContrato = _retorno.Rows[0]["NumeroContrato"].ToString(),
                        QtdeFaturada = (decimal)_retorno.Rows[0]["QtdeFaturada"],
                        TarifaAplicada = (decimal)_retorno.Rows[0]["TarifaAplicada"],
                        AliquotaPISPASEP = (decimal)_retorno.Rows[0]["AliquotaPISPASEP"],
                        PISPASEP = (decimal)_retorno.Rows[0]["PISPASEP"],
                        AliquotaCOFINS = (decimal)_retorno.Rows[0]["AliquotaCOFINS"],
                        COFINS = (decimal)_retorno.Rows[0]["COFINS"],
                        TipoIsencao = _retorno.Rows[0]["TipoIsencao"].ToString(),
                        IndicadorDescontoJudicial = _retorno.Rows[0]["IndicadorDescontoJudicial"].ToString(),
                        DescontoIncondicional = (decimal)_retorno.Rows[0]["DescontoIncondicional"],
                        CST = _retorno.Rows[0]["CST"].ToString(),
                        GrupoDiciTipoProduto = (int)_retorno.Rows[0]["GrupoDiciTipoProduto"],
                        GrupoDiciMeioAcesso = (int)_retorno.Rows[0]["GrupoDiciMeioAcesso"],
                        GrupoDiciTipoAtendimento = (int)_retorno.Rows[0]["GrupoDiciTipoAtendimento"],
                        GrupoDiciTipoTecnologia = (int)_retorno.Rows[0]["GrupoDiciTipoTecnologia"],
                        BaseCalculoPISPASEP = (decimal)_retorno.Rows[0]["BaseCalculoPISPASEP"],
                    };

                    return data;
                }
                else
                {
                    // A failed query and a missing row are both reported as null, so callers
                    // cannot tell them apart from the return value.
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every item of one invoice from the current table, with ValorTotal computed in C#
        /// as ValorUnit * QtdeFornecida. An invoice with no items, a failed query or a missing user
        /// all give null rather than an empty list, so callers must check for null before
        /// iterating.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO != null)
            {
                var comandoSQL = String.Format(@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, 
				AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, 
				AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, DataCadastro, 
				GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, 
				AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, DescontoIncondicional, CST, 
				GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP
				FROM NFModelo2122_Importada_Itens WITH (NOLOCK) 
				WHERE NotaFiscalID = @NotaFiscalID");
                _cn.ComandoSQL.CommandText = comandoSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

                ErrorComando _result = new ErrorComando();
                DataTable _retorno = _cn.ExecutaSelect(ref _result);

                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens>();
                    foreach (DataRow r in _retorno.Rows)
                    {
                        // Example of the computed total: ValorUnit 2.5 and QtdeFornecida 4 give
                        // ValorTotal 10.0; Desconto is the stored value, not summed with
                        // DescontoIncondicional as in SelectByDataNotaFiscalID.
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens
                        {
                            NFItenID = long.Parse(r["NFItenID"].ToString()),
                            GUID = (Guid)r["GUID"],
                            NotaFiscalID = r["NotaFiscalID"].ToString() == "" ? (long?)null : (long)r["NotaFiscalID"],
                            ID = r["ID"].ToString() == "" ? (long?)null : (long)r["ID"],
                            IDVSCOMSyncNFe = r["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)r["IDVSCOMSyncNFe"],
                            Descricao = r["Descricao"].ToString(),
                            ValorUnit = (decimal)r["ValorUnit"],
                            BaseCalculo = (decimal)r["BaseCalculo"],
                            ICMS = (decimal)r["ICMS"],
                            ReducaoBC = (decimal)r["ReducaoBC"],
                            Unidade = r["Unidade"].ToString(),
                            QtdeContratada = (decimal)r["QtdeContratada"],
                            QtdeFornecida = (decimal)r["QtdeFornecida"],
                            AliquotaICMS = (decimal)r["AliquotaICMS"],
                            ServIsento = (decimal)r["ServIsento"],
                            OutrosValores = (decimal)r["OutrosValores"],
                            Desconto = (decimal)r["Desconto"],
                            ValorAproxTribFederais = (decimal)r["ValorAproxTribFederais"],
                            AliqValorAproxTribFederais = (decimal)r["AliqValorAproxTribFederais"],
                            ValorAproxTribEstaduais = (decimal)r["ValorAproxTribEstaduais"],
                            AliqValorAproxTribEstaduais = (decimal)r["AliqValorAproxTribEstaduais"],
                            ValorAproxTribMunicipais = (decimal)r["ValorAproxTribMunicipais"],
                            AliqValorAproxTribMunicipais = (decimal)r["AliqValorAproxTribMunicipais"],
                            CodigoClassificacao = r["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)r["CodigoClassificacao"],
                            CadastroID = (int)r["CadastroID"],
                            DataCadastro = (DateTime)r["DataCadastro"],
                            GrupoSiciBanda = (int)r["GrupoSiciBanda"],
                            GrupoSiciTecnologia = (int)r["GrupoSiciTecnologia"],
                            QtdeSiciBanda = (int)r["QtdeSiciBanda"],
                            QtdeSiciBandaDedicada = (bool)r["QtdeSiciBandaDedicada"],
                            NumeroContrato = r["NumeroContrato"].ToString(),
                            QtdeFaturada = (decimal)r["QtdeFaturada"],
                            TarifaAplicada = (decimal)r["TarifaAplicada"],
                            AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"],
                            PISPASEP = (decimal)r["PISPASEP"],
                            AliquotaCOFINS = (decimal)r["AliquotaCOFINS"],
                            COFINS = (decimal)r["COFINS"],
                            TipoIsencao = r["TipoIsencao"].ToString(),
                            IndicadorDescontoJudicial = r["IndicadorDescontoJudicial"].ToString(),
                            DescontoIncondicional = (decimal)r["DescontoIncondicional"],
                            CST = r["CST"].ToString(),
                            GrupoDiciTipoProduto = (int)r["GrupoDiciTipoProduto"],
                            GrupoDiciMeioAcesso = (int)r["GrupoDiciMeioAcesso"],
                            GrupoDiciTipoAtendimento = (int)r["GrupoDiciTipoAtendimento"],
                            GrupoDiciTipoTecnologia = (int)r["GrupoDiciTipoTecnologia"],
                            BaseCalculoPISPASEP = (decimal)r["BaseCalculoPISPASEP"],
                            ValorTotal = (decimal)(r["ValorUnit"]) * (decimal)(r["QtdeFornecida"]),
                        };

                        lista.Add(data);
                    }

                    return lista;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up one item by its GUID in the current table only. It returns null for no user, no
        /// match or a failed query, and maps columns the same way as SelectByID.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var comandoSQL = String.Format(@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, 
				AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, 
				AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, DataCadastro, 
				GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, 
				AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, DescontoIncondicional, CST, 
				GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP
				FROM NFModelo2122_Importada_Itens WITH (NOLOCK) 
				WHERE GUID = @GUID");
                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando _result = new ErrorComando();
                DataTable _retorno = _cn.ExecutaSelect(ref _result);

                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    // If several rows ever shared a GUID, only the first returned row would be
                    // mapped.
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens
                    {
                        NFItenID = long.Parse(_retorno.Rows[0]["NFItenID"].ToString()),
                        GUID = (Guid)_retorno.Rows[0]["GUID"],
                        NotaFiscalID = _retorno.Rows[0]["NotaFiscalID"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["NotaFiscalID"],
                        ID = _retorno.Rows[0]["ID"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["ID"],
                        IDVSCOMSyncNFe = _retorno.Rows[0]["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)_retorno.Rows[0]["IDVSCOMSyncNFe"],
                        Descricao = _retorno.Rows[0]["Descricao"].ToString(),
                        ValorUnit = (decimal)_retorno.Rows[0]["ValorUnit"],
                        BaseCalculo = (decimal)_retorno.Rows[0]["BaseCalculo"],
                        ICMS = (decimal)_retorno.Rows[0]["ICMS"],
                        ReducaoBC = (decimal)_retorno.Rows[0]["ReducaoBC"],
                        Unidade = _retorno.Rows[0]["Unidade"].ToString(),
                        QtdeContratada = (decimal)_retorno.Rows[0]["QtdeContratada"],
                        QtdeFornecida = (decimal)_retorno.Rows[0]["QtdeFornecida"],
                        AliquotaICMS = (decimal)_retorno.Rows[0]["AliquotaICMS"],
                        ServIsento = (decimal)_retorno.Rows[0]["ServIsento"],
                        OutrosValores = (decimal)_retorno.Rows[0]["OutrosValores"],
                        Desconto = (decimal)_retorno.Rows[0]["Desconto"],
                        ValorAproxTribFederais = (decimal)_retorno.Rows[0]["ValorAproxTribFederais"],
                        AliqValorAproxTribFederais = (decimal)_retorno.Rows[0]["AliqValorAproxTribFederais"],
                        ValorAproxTribEstaduais = (decimal)_retorno.Rows[0]["ValorAproxTribEstaduais"],
                        AliqValorAproxTribEstaduais = (decimal)_retorno.Rows[0]["AliqValorAproxTribEstaduais"],
                        ValorAproxTribMunicipais = (decimal)_retorno.Rows[0]["ValorAproxTribMunicipais"],
                        AliqValorAproxTribMunicipais = (decimal)_retorno.Rows[0]["AliqValorAproxTribMunicipais"],
                        CodigoClassificacao = _retorno.Rows[0]["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)_retorno.Rows[0]["CodigoClassificacao"],
                        CadastroID = (int)_retorno.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)_retorno.Rows[0]["DataCadastro"],
                        GrupoSiciBanda = (int)_retorno.Rows[0]["GrupoSiciBanda"],
                        GrupoSiciTecnologia = (int)_retorno.Rows[0]["GrupoSiciTecnologia"],
                        QtdeSiciBanda = (int)_retorno.Rows[0]["QtdeSiciBanda"],
                        QtdeSiciBandaDedicada = (bool)_retorno.Rows[0]["QtdeSiciBandaDedicada"],
                        NumeroContrato = _retorno.Rows[0]["NumeroContrato"].ToString(),
                        QtdeFaturada = (decimal)_retorno.Rows[0]["QtdeFaturada"],
                        TarifaAplicada = (decimal)_retorno.Rows[0]["TarifaAplicada"],
                        AliquotaPISPASEP = (decimal)_retorno.Rows[0]["AliquotaPISPASEP"],
                        PISPASEP = (decimal)_retorno.Rows[0]["PISPASEP"],
                        AliquotaCOFINS = (decimal)_retorno.Rows[0]["AliquotaCOFINS"],
                        COFINS = (decimal)_retorno.Rows[0]["COFINS"],
                        TipoIsencao = _retorno.Rows[0]["TipoIsencao"].ToString(),
                        IndicadorDescontoJudicial = _retorno.Rows[0]["IndicadorDescontoJudicial"].ToString(),
                        DescontoIncondicional = (decimal)_retorno.Rows[0]["DescontoIncondicional"],
                        CST = _retorno.Rows[0]["CST"].ToString(),
                        GrupoDiciTipoProduto = (int)_retorno.Rows[0]["GrupoDiciTipoProduto"],
                        GrupoDiciMeioAcesso = (int)_retorno.Rows[0]["GrupoDiciMeioAcesso"],
                        GrupoDiciTipoAtendimento = (int)_retorno.Rows[0]["GrupoDiciTipoAtendimento"],
                        GrupoDiciTipoTecnologia = (int)_retorno.Rows[0]["GrupoDiciTipoTecnologia"],
                        BaseCalculoPISPASEP = (decimal)_retorno.Rows[0]["BaseCalculoPISPASEP"],
                    };

                    return data;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the items whose XYZ column equals the given value; the parameter's SQL type is
        /// inferred from the runtime type of the argument. It gives null when nothing matches or
        /// there is no user.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var comandoSQL = String.Format(@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, 
				AliquotaICMS, ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, 
				AliqValorAproxTribEstaduais, ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, DataCadastro, 
				GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, 
				AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, DescontoIncondicional, CST, 
				GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, BaseCalculoPISPASEP
				FROM NFModelo2122_Importada_Itens WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
                _cn.ComandoSQL.CommandText = comandoSQL;

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando _result = new ErrorComando();
                DataTable _retorno = _cn.ExecutaSelect(ref _result);

                if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
                {
                    List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens>();
                    foreach (DataRow r in _retorno.Rows)
                    {
                        SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens
                        {
                            NFItenID = long.Parse(r["NFItenID"].ToString()),
                            GUID = (Guid)r["GUID"],
                            NotaFiscalID = r["NotaFiscalID"].ToString() == "" ? (long?)null : (long)r["NotaFiscalID"],
                            ID = r["ID"].ToString() == "" ? (long?)null : (long)r["ID"],
                            IDVSCOMSyncNFe = r["IDVSCOMSyncNFe"].ToString() == "" ? (long?)null : (long)r["IDVSCOMSyncNFe"],
                            Descricao = r["Descricao"].ToString(),
                            ValorUnit = (decimal)r["ValorUnit"],
                            BaseCalculo = (decimal)r["BaseCalculo"],
                            ICMS = (decimal)r["ICMS"],
                            ReducaoBC = (decimal)r["ReducaoBC"],
                            Unidade = r["Unidade"].ToString(),
                            QtdeContratada = (decimal)r["QtdeContratada"],
                            QtdeFornecida = (decimal)r["QtdeFornecida"],
                            AliquotaICMS = (decimal)r["AliquotaICMS"],
                            ServIsento = (decimal)r["ServIsento"],
                            OutrosValores = (decimal)r["OutrosValores"],
                            Desconto = (decimal)r["Desconto"],
                            ValorAproxTribFederais = (decimal)r["ValorAproxTribFederais"],
                            AliqValorAproxTribFederais = (decimal)r["AliqValorAproxTribFederais"],
                            ValorAproxTribEstaduais = (decimal)r["ValorAproxTribEstaduais"],
                            AliqValorAproxTribEstaduais = (decimal)r["AliqValorAproxTribEstaduais"],
                            ValorAproxTribMunicipais = (decimal)r["ValorAproxTribMunicipais"],
                            AliqValorAproxTribMunicipais = (decimal)r["AliqValorAproxTribMunicipais"],
                            CodigoClassificacao = r["CodigoClassificacao"].ToString() == "" ? (int?)null : (int)r["CodigoClassificacao"],
                            CadastroID = (int)r["CadastroID"],
                            DataCadastro = (DateTime)r["DataCadastro"],
                            GrupoSiciBanda = (int)r["GrupoSiciBanda"],
                            GrupoSiciTecnologia = (int)r["GrupoSiciTecnologia"],
                            QtdeSiciBanda = (int)r["QtdeSiciBanda"],
                            QtdeSiciBandaDedicada = (bool)r["QtdeSiciBandaDedicada"],
                            NumeroContrato = r["NumeroContrato"].ToString(),
                            QtdeFaturada = (decimal)r["QtdeFaturada"],
                            TarifaAplicada = (decimal)r["TarifaAplicada"],
                            AliquotaPISPASEP = (decimal)r["AliquotaPISPASEP"],
                            PISPASEP = (decimal)r["PISPASEP"],
                            AliquotaCOFINS = (decimal)r["AliquotaCOFINS"],
                            COFINS = (decimal)r["COFINS"],
                            TipoIsencao = r["TipoIsencao"].ToString(),
                            IndicadorDescontoJudicial = r["IndicadorDescontoJudicial"].ToString(),
                            DescontoIncondicional = (decimal)r["DescontoIncondicional"],
                            CST = r["CST"].ToString(),
                            GrupoDiciTipoProduto = (int)r["GrupoDiciTipoProduto"],
                            GrupoDiciMeioAcesso = (int)r["GrupoDiciMeioAcesso"],
                            GrupoDiciTipoAtendimento = (int)r["GrupoDiciTipoAtendimento"],
                            GrupoDiciTipoTecnologia = (int)r["GrupoDiciTipoTecnologia"],
                            BaseCalculoPISPASEP = (decimal)r["BaseCalculoPISPASEP"],
                        };

                        lista.Add(data);
                    }

                    return lista;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Counts the items of one company's invoices issued in a given year and month, split by
        /// SICI classification. It returns the raw DataTable from ExecutaSelect and does not check
        /// the user.
        /// </summary>
        public DataTable SelectByTotaisServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            // The categories follow GrupoSiciBanda and GrupoSiciTecnologia. Band 0 counts in
            // TotalServicosSemSici. Band >= 1 with technology > 1 counts in ComSiciEComTecnologia,
            // and band >= 1 with technology <= 1 in ComSiciESemTecnologia. TotalServicosComSici
            // counts every non-zero band, so a negative band lands there but in neither technology
            // split. ISNULL turns the NULL that SUM returns over no rows into 0. Example: (band,
            // technology) pairs (0,0), (2,3) and (1,1) give totals 3, 2, 1, 1 and 1.
            var comandoSQL = String.Format(@"
            select count(1) as TotalServicos, 
	        ISNULL(SUM(CASE WHEN GrupoSiciBanda = 0 THEN 0 ELSE 1 END),0) as TotalServicosComSici, 
			ISNULL(SUM(CASE WHEN GrupoSiciBanda >= 1 and GrupoSiciTecnologia > 1 THEN 1 ELSE 0 END),0) as TotalServicosComSiciEComTecnologia, 
			ISNULL(SUM(CASE WHEN GrupoSiciBanda >= 1 and GrupoSiciTecnologia <= 1 THEN 1 ELSE 0 END),0) as TotalServicosComSiciESemTecnologia, 
	        ISNULL(SUM(CASE WHEN GrupoSiciBanda = 0 THEN 1 ELSE 0 END),0) as TotalServicosSemSici
            from NFModelo2122_Importada_Itens WITH (NOLOCK)
            where NotaFiscalID in (select NotaFiscalID from NFModelo2122_Importada WITH (NOLOCK) where EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)");

            // The month filter applies YEAR() and MONTH() to each invoice's DataEmissao, so Ano is
            // the full year and Mes runs 1 to 12.
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = new ErrorComando();
            return _cn.ExecutaSelect(ref _result);

        }

        public DataTable SelectByDescricaoServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            // DISTINCT applies to the whole row, so one description whose items carry different
            // classifications appears once per combination. Example: two items named "Plano A"
            // with bands 0 and 2 produce two rows, one with SemSici = 1 and one with ComSici = 1.
            var comandoSQL = String.Format(@"
            SELECT DISTINCT Descricao,
            CAST(1 AS BIT) AS Todos,
            CASE WHEN GrupoSiciBanda = 0 THEN CAST(0 AS BIT) ELSE CAST(1 AS BIT) END AS ComSici, 

            CASE WHEN GrupoSiciBanda >= 1 and GrupoSiciTecnologia > 1 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciComTecnologia, 
            CASE WHEN GrupoSiciBanda >= 1 and GrupoSiciTecnologia <= 1 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS ComSiciSemTecnologia, 

            CASE WHEN GrupoSiciBanda = 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS SemSici
            FROM NFModelo2122_Importada_Itens WITH (NOLOCK)
            WHERE NotaFiscalID in (SELECT NotaFiscalID from NFModelo2122_Importada WITH (NOLOCK) WHERE EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)
            ORDER BY Descricao");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = new ErrorComando();
            return _cn.ExecutaSelect(ref _result);

        }

        /// <summary>
        /// Returns one row per item of the month, with its invoice number and three category flags.
        /// There is no DISTINCT and no ORDER BY, so repeated descriptions are kept and the row
        /// order is whatever the server returns.
        /// </summary>
        public DataTable SelectByNFServicosParaSICI(int EmpresaID, int Ano, int Mes)
        {
            var comandoSQL = $@"
							SELECT
								it.Descricao,
								nf.NumeroNF,
								CAST(CASE WHEN it.GrupoSiciBanda = 0 THEN 1 ELSE 0 END AS bit) AS SemSici,
								CAST(CASE WHEN it.GrupoSiciBanda >= 1 THEN 1 ELSE 0 END AS bit) AS ComSici,
								CAST(CASE WHEN it.GrupoSiciBanda >= 1 AND it.GrupoSiciTecnologia > 1 THEN 1 ELSE 0 END AS bit) AS ComSiciComTecnologia
							FROM NFModelo2122_Importada_Itens it WITH (NOLOCK)
							INNER JOIN NFModelo2122_Importada nf WITH (NOLOCK)
								ON nf.NotaFiscalID = it.NotaFiscalID
							WHERE nf.EmpresaID = @EmpresaID
							  AND YEAR(nf.DataEmissao) = @Ano
							  AND MONTH(nf.DataEmissao) = @Mes";
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = new ErrorComando();
            return _cn.ExecutaSelect(ref _result);

        }

        /// <summary>
        /// Copies SICI classification from the company's ServicosModelo2122 rows onto the items of
        /// invoices issued in the given month. It works in two passes: a substring match per
        /// service, then an exact-description join. It returns true when the connection reports
        /// affected rows.
        /// </summary>
        public Boolean Update_AtSICI(int EmpresaID, int Ano, int Mes)
        {
            // The cursor visits services in Descricao order, and each step overwrites every item
            // whose description contains that service name. An item that matches several names
            // therefore keeps the values of the last one in that order. The final join then
            // overwrites items whose description equals a service exactly. Example: services
            // "Internet" and "Internet 100M" with an item "Internet 100M Plus". The "Internet"
            // step sets it, "Internet 100M" overwrites it, and no exact match follows. LIKE treats
            // %, _ and [ inside a service name as pattern characters.
            var comandoSQL = String.Format(@"
            DECLARE @Nome					varchar(max),
		            @GrupoSiciBanda			int,
		            @GrupoSiciTecnologia	int,
		            @QtdeSiciBanda			int,
		            @QtdeSiciBandaDedicada	bit

            DECLARE servicos CURSOR FOR   
            SELECT Descricao, GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada FROM ServicosModelo2122 WITH (NOLOCK)
            WHERE EmpresaID = @EmpresaID  
            ORDER BY Descricao

            OPEN servicos  
            FETCH NEXT FROM servicos   
            INTO @Nome, @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada
            WHILE @@FETCH_STATUS = 0  
            BEGIN  

            update NFModelo2122_Importada_Itens set GrupoSiciBanda = @GrupoSiciBanda, GrupoSiciTecnologia = @GrupoSiciTecnologia, 
											            QtdeSiciBanda = @QtdeSiciBanda, QtdeSiciBandaDedicada = @QtdeSiciBandaDedicada
            where Descricao like '%' +@Nome +'%'
            AND NotaFiscalID in (select NotaFiscalID from NFModelo2122_Importada  WITH (NOLOCK) where EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)

            FETCH NEXT FROM servicos   
            INTO @Nome, @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada
            END   
            CLOSE servicos;  
            DEALLOCATE servicos; 

            update i set GrupoSiciBanda = s.GrupoSiciBanda, GrupoSiciTecnologia = s.GrupoSiciTecnologia, 
                        QtdeSiciBanda = s.QtdeSiciBanda, QtdeSiciBandaDedicada = s.QtdeSiciBandaDedicada
            from NFModelo2122_Importada_Itens i  WITH (NOLOCK)
            INNER JOIN ServicosModelo2122 s WITH (NOLOCK) ON i.Descricao = s.Descricao and s.EmpresaID = @EmpresaID 
            where NotaFiscalID in (select NotaFiscalID from NFModelo2122_Importada  WITH (NOLOCK) where EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = _cn.ExecutaComando(false);
            // The boolean depends only on the LinhasAfetadas that ExecutaComando reports for the
            // whole batch.
            if (_result.LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the same two-pass copy as Update_AtSICI, extended to the four GrupoDici columns.
        /// The cursor pass differs in two ways: services with TipoUtilizacao = 1 are skipped, and
        /// names must equal the item description exactly instead of being contained in it.
        /// </summary>
        public Boolean Update_AtSICIDICI(int EmpresaID, int Ano, int Mes)
        {
            // The final join has no TipoUtilizacao condition, so it copies values from any service
            // of the company whose Descricao equals the item's, including services the cursor
            // skipped. Since both passes now match on equality, every item the cursor updates is
            // updated again by the join, and its final values come from the join.
            var comandoSQL = String.Format(@"
            DECLARE @Nome					varchar(max),
		            @GrupoSiciBanda			int,
		            @GrupoSiciTecnologia	int,
		            @QtdeSiciBanda			int,
		            @QtdeSiciBandaDedicada	bit,
					@GrupoDiciTipoProduto   int,
					@GrupoDiciMeioAcesso    int,
					@GrupoDiciTipoAtendimento int,
                    @GrupoDiciTipoTecnologia int

            DECLARE servicos CURSOR FOR   
            SELECT Descricao, GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, 
					GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia FROM ServicosModelo2122 WITH (NOLOCK)
            WHERE EmpresaID = @EmpresaID and TipoUtilizacao <> 1  
            ORDER BY Descricao

            OPEN servicos  
            FETCH NEXT FROM servicos   
            INTO @Nome, @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada,
					@GrupoDiciTipoProduto, @GrupoDiciMeioAcesso, @GrupoDiciTipoAtendimento, @GrupoDiciTipoTecnologia
            WHILE @@FETCH_STATUS = 0  
            BEGIN  

            update NFModelo2122_Importada_Itens set GrupoSiciBanda = @GrupoSiciBanda, GrupoSiciTecnologia = @GrupoSiciTecnologia, 
											            QtdeSiciBanda = @QtdeSiciBanda, QtdeSiciBandaDedicada = @QtdeSiciBandaDedicada,
															GrupoDiciTipoProduto = @GrupoDiciTipoProduto, GrupoDiciMeioAcesso = @GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento = @GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia = @GrupoDiciTipoTecnologia
            where Descricao = @Nome
            AND NotaFiscalID in (select NotaFiscalID from NFModelo2122_Importada  WITH (NOLOCK) where EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)

            FETCH NEXT FROM servicos   
            INTO @Nome, @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada,
					@GrupoDiciTipoProduto, @GrupoDiciMeioAcesso, @GrupoDiciTipoAtendimento, @GrupoDiciTipoTecnologia
            END   
            CLOSE servicos;  
            DEALLOCATE servicos; 

            update i set GrupoSiciBanda = s.GrupoSiciBanda, GrupoSiciTecnologia = s.GrupoSiciTecnologia, 
                        QtdeSiciBanda = s.QtdeSiciBanda, QtdeSiciBandaDedicada = s.QtdeSiciBandaDedicada,
						GrupoDiciTipoProduto = s.GrupoDiciTipoProduto, GrupoDiciMeioAcesso = s.GrupoDiciMeioAcesso, 
                        GrupoDiciTipoAtendimento = s.GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia = s.GrupoDiciTipoTecnologia
            from NFModelo2122_Importada_Itens i  WITH (NOLOCK)
            INNER JOIN ServicosModelo2122 s WITH (NOLOCK) ON i.Descricao = s.Descricao and s.EmpresaID = @EmpresaID 
            where NotaFiscalID in (select NotaFiscalID from NFModelo2122_Importada  WITH (NOLOCK) where EmpresaID = @EmpresaID and year(DataEmissao) = @Ano and month(DataEmissao) = @Mes)");

            // Ano and Mes filter on the invoice's DataEmissao in both passes, so only that month's
            // items change.
            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = _cn.ExecutaComando(false);
            if (_result.LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts the month's items that still have GrupoDiciTipoProduto = 0, on non-cancelled
        /// invoices of the company whose TipoUtilizacao is not 1. It returns 0 when the query
        /// fails.
        /// </summary>
        public int SelectByQtdeItensNaoAtualizados(int EmpresaID, int Ano, int Mes)
        {
            var comandoSQL = String.Format(@"
            SELECT COUNT_BIG(nfi.NFItenID) AS Qtde
            FROM NFModelo2122_Importada_Itens nfi
			INNER JOIN NFModelo2122_Importada nf ON (nf.NotaFiscalID = nfi.NotaFiscalID) 
            WHERE nfi.GrupoDiciTipoProduto = 0 and nf.TipoUtilizacao <> 1 and nf.EmpresaID = @EmpresaID
			and year(nf.DataEmissao) = @Ano and month(nf.DataEmissao) = @Mes and nf.Cancelado = 0 ");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = new ErrorComando();
            DataTable _retorno = _cn.ExecutaSelect(ref _result);

            if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
            {
                // COUNT_BIG yields a bigint; Int32.Parse of its text throws once the count exceeds
                // the int range.
                return Int32.Parse(_retorno.Rows[0]["Qtde"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Counts join rows, not distinct services: a service with GrupoDiciTipoProduto = 0 is
        /// counted once for each month item whose description equals its own. Example: one such
        /// service used by 3 items on non-cancelled invoices gives 3.
        /// </summary>
        public int SelectByQtdeServNaoAtualizados(int EmpresaID, int Ano, int Mes)
        {
            var comandoSQL = String.Format(@"
            SELECT COUNT(sm.Descricao) AS Qtde
            FROM ServicosModelo2122 sm
            INNER JOIN NFModelo2122_Importada_Itens nfi ON (sm.Descricao = nfi.Descricao)
			INNER JOIN NFModelo2122_Importada nf ON (nf.NotaFiscalID = nfi.NotaFiscalID)
            WHERE sm.EmpresaID = @EmpresaID and nf.EmpresaID = @EmpresaID and sm.GrupoDiciTipoProduto = 0 and nf.TipoUtilizacao <> 1
            and year(nf.DataEmissao) = @Ano and month(nf.DataEmissao) = @Mes and nf.Cancelado = 0");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));

            ErrorComando _result = new ErrorComando();
            DataTable _retorno = _cn.ExecutaSelect(ref _result);

            if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
            {
                // Same conversion as SelectByQtdeItensNaoAtualizados; COUNT returns int here, so
                // the parse stays within range.
                return Int32.Parse(_retorno.Rows[0]["Qtde"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Lists the distinct Descricao and IDVSCOMSyncNFe pairs across all of a company's
        /// invoices, ordered by IDVSCOMSyncNFe. It returns null when there are none or the query
        /// fails.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens.ProdCod> SelectByDescricaoUnico(int EmpresaID)
        {
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens.ProdCod> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens.ProdCod>();

            var comandoSQL = String.Format(@"
            SELECT DISTINCT Descricao, IDVSCOMSyncNFe
            FROM   NFModelo2122_Importada_Itens WITH (NOLOCK) 
            WHERE NotaFiscalID in (SELECT NotaFiscalID from NFModelo2122_Importada WHERE EmpresaID = @EmpresaID)
            ORDER BY IDVSCOMSyncNFe");

            _cn.ComandoSQL.CommandText = comandoSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando _result = new ErrorComando();
            DataTable _retorno = _cn.ExecutaSelect(ref _result);

            if (_result.Success && _retorno != null && _retorno.Rows.Count > 0)
            {
                foreach (DataRow r in _retorno.Rows)
                {
                    // long.Parse needs a non-null IDVSCOMSyncNFe: DBNull converts to "", the parse
                    // throws FormatException, and nothing here catches it.
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens.ProdCod data = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens.ProdCod
                    {
                        Codigo = long.Parse(r["IDVSCOMSyncNFe"].ToString()),
                        Nome = r["Descricao"].ToString()
                    };

                    lista.Add(data);
                }

                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the audit text for a deletion. Example: Nome "Plano A" gives "Itens das Notas
        /// Fiscais 2122 'Plano A' excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder _retorno = new StringBuilder();

            _retorno.Append(strItem + " '" + Nome + "' excluído.");

            return _retorno.ToString();
        }

        /// <summary>
        /// Builds the audit text for an insertion in the same shape as getLogDelete, ending in
        /// "inserido." instead.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder _retorno = new StringBuilder();

            _retorno.Append(strItem + " '" + Nome + "' inserido.");

            return _retorno.ToString();
        }

        /// <summary>
        /// Compares old and new values field by field and appends one line per difference, with
        /// strItem lower-cased as the item label. NumeroContrato, IndicadorDescontoJudicial and the
        /// key columns are not compared, so changes to them leave no line. It returns "" when
        /// nothing differs, which Update uses to skip the e-mail.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens NEW)
        {
            StringBuilder _retorno = new StringBuilder();

            // String fields are compared by exact, case-sensitive value, so changing only letter
            // case counts as a change.
            if (OLD.Descricao != NEW.Descricao)
            {
                // Example: Descricao changed from "Plano A" to "Plano B" appends "Descrição do
                // itens das notas fiscais 2122 alterado de 'Plano A' para 'Plano B'." followed by
                // a newline.
                _retorno.Append("Descrição do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.ValorUnit != NEW.ValorUnit)
            {
                // Decimals are compared by value, so 10.0 and 10.00 count as equal, while ToString
                // keeps the stored scale and follows the current culture.
                _retorno.Append("Valor Unit. do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnit.ToString() + "' para '" + NEW.ValorUnit.ToString() + "'.\n");
            }
            if (OLD.BaseCalculo != NEW.BaseCalculo)
            {
                _retorno.Append("Base de Calculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");
            }
            if (OLD.ICMS != NEW.ICMS)
            {
                _retorno.Append("ICMS do " + strItem.ToLower() + " alterado de '" + OLD.ICMS.ToString() + "' para '" + NEW.ICMS.ToString() + "'.\n");
            }
            if (OLD.ReducaoBC != NEW.ReducaoBC)
            {
                _retorno.Append("Redução de BC do " + strItem.ToLower() + " alterado de '" + OLD.ReducaoBC.ToString() + "' para '" + NEW.ReducaoBC.ToString() + "'.\n");
            }
            if (OLD.Unidade != NEW.Unidade)
            {
                _retorno.Append("Unidade do " + strItem.ToLower() + " alterado de '" + OLD.Unidade + "' para '" + NEW.Unidade + "'.\n");
            }
            if (OLD.QtdeContratada != NEW.QtdeContratada)
            {
                _retorno.Append("Qtde. Contratada do " + strItem.ToLower() + " alterado de '" + OLD.QtdeContratada.ToString() + "' para '" + NEW.QtdeContratada.ToString() + "'.\n");
            }
            if (OLD.QtdeFornecida != NEW.QtdeFornecida)
            {
                _retorno.Append("Qtde. Fornecida do " + strItem.ToLower() + " alterado de '" + OLD.QtdeFornecida.ToString() + "' para '" + NEW.QtdeFornecida.ToString() + "'.\n");
            }
            if (OLD.AliquotaICMS != NEW.AliquotaICMS)
            {
                _retorno.Append("Aliquota de ICMS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaICMS.ToString() + "' para '" + NEW.AliquotaICMS.ToString() + "'.\n");
            }
            if (OLD.ServIsento != NEW.ServIsento)
            {
                _retorno.Append("Serv. Isento do " + strItem.ToLower() + " alterado de '" + OLD.ServIsento.ToString() + "' para '" + NEW.ServIsento.ToString() + "'.\n");
            }
            if (OLD.OutrosValores != NEW.OutrosValores)
            {
                _retorno.Append("Outros Valores do " + strItem.ToLower() + " alterado de '" + OLD.OutrosValores.ToString() + "' para '" + NEW.OutrosValores.ToString() + "'.\n");
            }
            if (OLD.Desconto != NEW.Desconto)
            {
                _retorno.Append("Desconto do " + strItem.ToLower() + " alterado de '" + OLD.Desconto.ToString() + "' para '" + NEW.Desconto.ToString() + "'.\n");
            }
            if (OLD.ValorAproxTribFederais != NEW.ValorAproxTribFederais)
            {
                _retorno.Append("ValorAproxTribFederais do " + strItem.ToLower() + " alterado de '" + OLD.ValorAproxTribFederais.ToString() + "' para '" + NEW.ValorAproxTribFederais.ToString() + "'.\n");
            }
            if (OLD.AliqValorAproxTribFederais != NEW.AliqValorAproxTribFederais)
            {
                _retorno.Append("AliqValorAproxTribFederais do " + strItem.ToLower() + " alterado de '" + OLD.AliqValorAproxTribFederais.ToString() + "' para '" + NEW.AliqValorAproxTribFederais.ToString() + "'.\n");
            }
            if (OLD.ValorAproxTribEstaduais != NEW.ValorAproxTribEstaduais)
            {
                _retorno.Append("ValorAproxTribEstaduais do " + strItem.ToLower() + " alterado de '" + OLD.ValorAproxTribEstaduais.ToString() + "' para '" + NEW.ValorAproxTribEstaduais.ToString() + "'.\n");
            }
            if (OLD.AliqValorAproxTribEstaduais != NEW.AliqValorAproxTribEstaduais)
            {
                _retorno.Append("AliqValorAproxTribEstaduais do " + strItem.ToLower() + " alterado de '" + OLD.AliqValorAproxTribEstaduais.ToString() + "' para '" + NEW.AliqValorAproxTribEstaduais.ToString() + "'.\n");
            }
            if (OLD.ValorAproxTribMunicipais != NEW.ValorAproxTribMunicipais)
            {
                _retorno.Append("ValorAproxTribMunicipais do " + strItem.ToLower() + " alterado de '" + OLD.ValorAproxTribMunicipais.ToString() + "' para '" + NEW.ValorAproxTribMunicipais.ToString() + "'.\n");
            }
            if (OLD.AliqValorAproxTribMunicipais != NEW.AliqValorAproxTribMunicipais)
            {
                _retorno.Append("AliqValorAproxTribMunicipais do " + strItem.ToLower() + " alterado de '" + OLD.AliqValorAproxTribMunicipais.ToString() + "' para '" + NEW.AliqValorAproxTribMunicipais.ToString() + "'.\n");
            }
            if (OLD.CodigoClassificacao != NEW.CodigoClassificacao)
            {
                // CodigoClassificacao is a nullable int. Null compares unequal to any number, and
                // ToString of null gives "", so a change from null to 5 is logged as from '' to
                // '5'.
                _retorno.Append("Codigo de Classificacao do " + strItem.ToLower() + " alterado de '" + OLD.CodigoClassificacao.ToString() + "' para '" + NEW.CodigoClassificacao.ToString() + "'.\n");
            }
            if (OLD.GrupoSiciBanda != NEW.GrupoSiciBanda)
            {
                _retorno.Append("GrupoSiciBanda do " + strItem.ToLower() + " alterado de '" + OLD.GrupoSiciBanda.ToString() + "' para '" + NEW.GrupoSiciBanda.ToString() + "'.\n");
            }
            if (OLD.GrupoSiciTecnologia != NEW.GrupoSiciTecnologia)
            {
                _retorno.Append("GrupoSiciTecnologia do " + strItem.ToLower() + " alterado de '" + OLD.GrupoSiciTecnologia.ToString() + "' para '" + NEW.GrupoSiciTecnologia.ToString() + "'.\n");
            }
            if (OLD.QtdeSiciBanda != NEW.QtdeSiciBanda)
            {
                _retorno.Append("QtdeSiciBanda do " + strItem.ToLower() + " alterado de '" + OLD.QtdeSiciBanda.ToString() + "' para '" + NEW.QtdeSiciBanda.ToString() + "'.\n");
            }
            if (OLD.QtdeSiciBandaDedicada != NEW.QtdeSiciBandaDedicada)
            {
                // The boolean prints as True or False, so a change reads as "alterado de 'False'
                // para 'True'".
                _retorno.Append("QtdeSiciBandaDedicada do " + strItem.ToLower() + " alterado de '" + OLD.QtdeSiciBandaDedicada.ToString() + "' para '" + NEW.QtdeSiciBandaDedicada.ToString() + "'.\n");
            }
            if (OLD.QtdeFaturada != NEW.QtdeFaturada)
            {
                _retorno.Append("QtdeFaturada do " + strItem.ToLower() + " alterado de '" + OLD.QtdeFaturada.ToString() + "' para '" + NEW.QtdeFaturada.ToString() + "'.\n");
            }
            if (OLD.TarifaAplicada != NEW.TarifaAplicada)
            {
                _retorno.Append("TarifaAplicada do " + strItem.ToLower() + " alterado de '" + OLD.TarifaAplicada.ToString() + "' para '" + NEW.TarifaAplicada.ToString() + "'.\n");
            }
            if (OLD.AliquotaPISPASEP != NEW.AliquotaPISPASEP)
            {
                _retorno.Append("AliquotaPISPASEP do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaPISPASEP.ToString() + "' para '" + NEW.AliquotaPISPASEP.ToString() + "'.\n");
            }
            if (OLD.PISPASEP != NEW.PISPASEP)
            {
                _retorno.Append("PISPASEP do " + strItem.ToLower() + " alterado de '" + OLD.PISPASEP.ToString() + "' para '" + NEW.PISPASEP.ToString() + "'.\n");
            }
            if (OLD.AliquotaCOFINS != NEW.AliquotaCOFINS)
            {
                _retorno.Append("AliquotaCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCOFINS.ToString() + "' para '" + NEW.AliquotaCOFINS.ToString() + "'.\n");
            }
            if (OLD.COFINS != NEW.COFINS)
            {
                _retorno.Append("COFINS do " + strItem.ToLower() + " alterado de '" + OLD.COFINS.ToString() + "' para '" + NEW.COFINS.ToString() + "'.\n");
            }
            if (OLD.TipoIsencao != NEW.TipoIsencao)
            {
                _retorno.Append("TipoIsencao do " + strItem.ToLower() + " alterado de '" + OLD.TipoIsencao + "' para '" + NEW.TipoIsencao + "'.\n");
            }
            if (OLD.DescontoIncondicional != NEW.DescontoIncondicional)
            {
                _retorno.Append("DescontoIncondicional do " + strItem.ToLower() + " alterado de '" + OLD.DescontoIncondicional.ToString() + "' para '" + NEW.DescontoIncondicional.ToString() + "'.\n");
            }
            if (OLD.CST != NEW.CST)
            {
                _retorno.Append("CST do " + strItem.ToLower() + " alterado de '" + OLD.CST + "' para '" + NEW.CST + "'.\n");
            }
            if (OLD.GrupoDiciTipoProduto != NEW.GrupoDiciTipoProduto)
            {
                _retorno.Append("GrupoDiciTipoProduto do " + strItem.ToLower() + " alterado de '" + OLD.GrupoDiciTipoProduto.ToString() + "' para '" + NEW.GrupoDiciTipoProduto.ToString() + "'.\n");
            }
            if (OLD.GrupoDiciMeioAcesso != NEW.GrupoDiciMeioAcesso)
            {
                _retorno.Append("GrupoDiciMeioAcesso do " + strItem.ToLower() + " alterado de '" + OLD.GrupoDiciMeioAcesso.ToString() + "' para '" + NEW.GrupoDiciMeioAcesso.ToString() + "'.\n");
            }
            if (OLD.GrupoDiciTipoAtendimento != NEW.GrupoDiciTipoAtendimento)
            {
                _retorno.Append("GrupoDiciTipoAtendimento do " + strItem.ToLower() + " alterado de '" + OLD.GrupoDiciTipoAtendimento.ToString() + "' para '" + NEW.GrupoDiciTipoAtendimento.ToString() + "'.\n");
            }
            if (OLD.GrupoDiciTipoTecnologia != NEW.GrupoDiciTipoTecnologia)
            {
                _retorno.Append("GrupoDiciTipoTecnologia do " + strItem.ToLower() + " alterado de '" + OLD.GrupoDiciTipoTecnologia.ToString() + "' para '" + NEW.GrupoDiciTipoTecnologia.ToString() + "'.\n");
            }
            if (OLD.BaseCalculoPISPASEP != NEW.BaseCalculoPISPASEP)
            {
                _retorno.Append("BaseCalculoPISPASEP do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculoPISPASEP.ToString() + "' para '" + NEW.BaseCalculoPISPASEP.ToString() + "'.\n");
            }

            // The header naming the item by its new description is prepended only when at least
            // one line was written. The result is therefore either empty or the header followed by
            // the change lines.
            if (_retorno.ToString() != "")
            {
                _retorno.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }

            return _retorno.ToString();
        }
    }
}
