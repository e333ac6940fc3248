/*
 * Reads and writes NFCom header rows of table NFModelo62 through one Connection, whose shared
 * command each method fills with SQL and parameters before running ExecutaSelect (for rows back)
 * or ExecutaComando (for a count). Insert and Update share AddEditableParameters. The period read,
 * SelectByID and the print query share HeaderColumnsSql, and all of them map rows through
 * MapHeaderRow. The SPED, Sintegra and DICI links pick their column through StatusColumn or a
 * fixed name, and the listed-ID updates run through UpdateIdsColumn. Insert, Update and
 * DeleteAllTables write an audit row through InsertLog, which needs _userBO.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Header rows of NFCom (model 62), table NFModelo62: insert/update of a note, removal of a
    /// draft with its child rows, the send flags, the e-mail counter, the period reads and links of
    /// the SPED/Sintegra/DICI files, and the print/detail read (header with emitter, recipient,
    /// send, billing and totals).
    /// </summary>
    public class NFModelo62
    {
        /// <summary>
        /// Created once in the constructor and reused by every method; each call overwrites
        /// ComandoSQL's CommandText and parameters, so one instance can only run one command at a
        /// time.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Optional. Insert, Update, SelectByID and SelectByDetailsGUID return early when it is
        /// null. It supplies EmpresaID and UserID to Insert, and EmpresaID, UserID and IP to
        /// InsertLog.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Set by Insert to the new row's ID, or to 0 when the insert returned no row.
        /// </summary>
        private long _notaFiscalID;
        public long _NotaFiscalID { get => _notaFiscalID; set => _notaFiscalID = value; }

        /// <summary>
        /// Used as the Tabela and Tela of every log row and as the prefix of its message.
        /// </summary>
        private string strItem = "NFModelo62";

        /// <summary>
        /// Every query that uses this list must alias NFModelo62 as n, and MapHeaderRow reads each
        /// of these columns by name. A column removed here makes that lookup throw, and a column
        /// added here stays unread until it is mapped there.
        /// </summary>
        private const string HeaderColumnsSql = @"
                n.NotaFiscalID, n.GUID, n.EmpresaID, n.TipoAmbiente, n.Modelo, n.Serie, n.NumeroNF, n.DataEmissao, n.DataSaidaOuEntrada,
                n.TipoEmissao, n.Finalidade, n.TipoFaturamento, n.Enviada, n.ComErro, n.EmailEnviado, n.EmailEnviadoQtde,
                n.Data_Contingencia, n.Just_Contingencia, n.CadastroID, n.DataCadastro, n.Cancelar, n.Cancelado, n.CanceladoID,
                n.DataCancelado, n.MotivoCancelamento, n.Observacao, n.CodigoMunicipioFatoGerador, n.IndPrePago, n.InfoAdFisco,
                n.InfoAdAnatel, n.CompraGov_TipoEnte, n.CompraGov_pRedutor, n.SPEDID";

        /// <summary>
        /// Only builds the connection; a null userBO is allowed for the methods that do not read
        /// it.
        /// </summary>
        public NFModelo62(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Inserts the header. NumeroNF is the next number of the company's series and environment
        /// (MAX + 1), or the caller's NumeroNF for the first note. NotaFiscalID, GUID and NumeroNF are
        /// written back into classe and NotaFiscalID into _NotaFiscalID.
        /// </summary>
        public ErrorComando Insert(Dados.NFModelo62 classe)
        {
            // Checked first because EmpresaID and UserID come from the user, not from classe.
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

            // The subquery numbers the note within the same EmpresaID, Serie and TipoAmbiente. For
            // example, if that series already holds 1 to 41, the new note gets 42; if it holds no
            // note, it gets the caller's NumeroNF. UPDLOCK and HOLDLOCK keep the scanned range
            // locked for the statement, so a concurrent insert cannot read the same MAX. Enviada
            // always starts at 0. OUTPUT returns the generated values, which is why this runs
            // through ExecutaSelect.
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO NFModelo62
                    (EmpresaID, TipoAmbiente, Modelo, Serie, NumeroNF, DataEmissao, DataSaidaOuEntrada, TipoEmissao, Finalidade,
                     TipoFaturamento, Enviada, ComErro, Observacao, CodigoMunicipioFatoGerador, IndPrePago, InfoAdFisco, InfoAdAnatel,
                     CompraGov_TipoEnte, CompraGov_pRedutor, CadastroID)
                OUTPUT INSERTED.NotaFiscalID, INSERTED.GUID, INSERTED.NumeroNF
                VALUES
                    (@EmpresaID, @TipoAmbiente, @Modelo, @Serie,
                     (SELECT CASE WHEN MAX(NumeroNF) IS NULL THEN @NumeroNF ELSE MAX(NumeroNF) + 1 END
                        FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
                       WHERE EmpresaID = @EmpresaID AND Serie = @Serie AND TipoAmbiente = @TipoAmbiente),
                     @DataEmissao, @DataSaidaOuEntrada, @TipoEmissao, @Finalidade,
                     @TipoFaturamento, 0, @ComErro, @Observacao, @CodigoMunicipioFatoGerador, @IndPrePago, @InfoAdFisco, @InfoAdAnatel,
                     @CompraGov_TipoEnte, @CompraGov_pRedutor, @CadastroID)";
            // Nullable .Value throws InvalidOperationException when the user has no EmpresaID;
            // UserID below behaves the same.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            // Only takes effect when the series is still empty; otherwise the MAX + 1 branch
            // ignores it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
            // Adds the 16 parameters that Insert shares with Update; the SQL above must name every
            // one of them.
            AddEditableParameters(classe);

            // Reset before running, so a failed insert leaves 0 rather than the ID of an earlier
            // call.
            _notaFiscalID = 0;
            var retorno = new ErrorComando();
            // retorno is filled by reference, so its Success and message describe this insert even
            // when dt comes back null.
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            if (retorno.Success && dt != null && dt.Rows.Count > 0)
            {
                _notaFiscalID = Convert.ToInt64(dt.Rows[0]["NotaFiscalID"]);
                classe.NotaFiscalID = _notaFiscalID;
                // Direct cast of the GUID the database generated; the OUTPUT column must arrive as
                // a Guid.
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                classe.NumeroNF = Convert.ToInt32(dt.Rows[0]["NumeroNF"]);
                // Logged only after the IDs are copied back, so the message shows the final
                // NumeroNF and not the caller's.
                InsertLog(classe.NotaFiscalID, $"{strItem} '{classe.NumeroNF}' inserido.");
            }

            // Returned as it is, including when the select succeeded but produced no row.
            return retorno;
        }

        /// <summary>
        /// Rewrites the editable header fields of the note classe.NotaFiscalID.
        /// </summary>
        public ErrorComando Update(Dados.NFModelo62 classe)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };

            // Matches by NotaFiscalID alone and writes NumeroNF exactly as passed. EmpresaID,
            // Enviada and CadastroID are not in the SET list, so they keep their inserted values.
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62 SET
                    TipoAmbiente = @TipoAmbiente, Modelo = @Modelo, Serie = @Serie, NumeroNF = @NumeroNF, DataEmissao = @DataEmissao,
                    DataSaidaOuEntrada = @DataSaidaOuEntrada, TipoEmissao = @TipoEmissao, Finalidade = @Finalidade,
                    TipoFaturamento = @TipoFaturamento, ComErro = @ComErro, Observacao = @Observacao,
                    CodigoMunicipioFatoGerador = @CodigoMunicipioFatoGerador, IndPrePago = @IndPrePago, InfoAdFisco = @InfoAdFisco,
                    InfoAdAnatel = @InfoAdAnatel, CompraGov_TipoEnte = @CompraGov_TipoEnte, CompraGov_pRedutor = @CompraGov_pRedutor
                WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
            AddEditableParameters(classe);

            // LinhasAfetadas is 0 when no row has that ID, and then nothing is logged.
            var retorno = _cn.ExecutaComando(false);
            if (retorno.LinhasAfetadas > 0)
                InsertLog(classe.NotaFiscalID, $"{strItem} '{classe.NumeroNF}' alterado.");
            return retorno;
        }

        /// <summary>
        /// Removes an unsent note (Enviada = 0) with every child row, in one transaction; a sent note
        /// is left untouched (0 rows). Runs without a user, as the insert rollback of
        /// NFModelo62SetNFe.Delete_NFModelo62 needs.
        /// </summary>
        public ErrorComando DeleteAllTables(long NotaFiscalID)
        {
            // Cleared first because the command's parameters may still hold a previous call's
            // values.
            _cn.ComandoSQL.Parameters.Clear();
            // XACT_ABORT ON makes any error roll back the whole transaction, so no note is left
            // half-deleted. The UPDLOCK and HOLDLOCK on the existence check hold the header row,
            // so it cannot turn sent between the check and the deletes. The OBJECT_ID guards skip
            // tables that do not exist in this database. The child rows go first and the header
            // row last. When the note is sent or missing, the block is skipped and the transaction
            // commits with nothing changed.
            _cn.ComandoSQL.CommandText = @"
                SET XACT_ABORT ON;
                BEGIN TRAN;
                IF EXISTS (SELECT 1 FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK) WHERE NotaFiscalID = @NotaFiscalID AND ISNULL(Enviada, 0) = 0)
                BEGIN
                    IF OBJECT_ID('NFModelo62_TentativaEnvio') IS NOT NULL DELETE FROM NFModelo62_TentativaEnvio WHERE NotaFiscalID = @NotaFiscalID;
                    IF OBJECT_ID('NFModelo62_Itens_IBSCBS') IS NOT NULL DELETE FROM NFModelo62_Itens_IBSCBS WHERE NotaFiscalID = @NotaFiscalID;
                    IF OBJECT_ID('NFModelo62_Totais_IBSCBS') IS NOT NULL DELETE FROM NFModelo62_Totais_IBSCBS WHERE NotaFiscalID = @NotaFiscalID;
                    IF OBJECT_ID('NFModelo62_Itens_DICI') IS NOT NULL DELETE FROM NFModelo62_Itens_DICI WHERE NotaFiscalID = @NotaFiscalID;
                    IF OBJECT_ID('NFModelo62_itens_RetTrib') IS NOT NULL DELETE FROM NFModelo62_itens_RetTrib WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_itens_FUST_FUNTTEL WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_itens_PIS_COFINS WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Itens_ICMS_InterEstaduais WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Itens_ICMS WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Itens WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Totais WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Faturamento WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Substituicao WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Envio WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Erros WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Destinatario WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62_Emitente WHERE NotaFiscalID = @NotaFiscalID;
                    DELETE FROM NFModelo62 WHERE NotaFiscalID = @NotaFiscalID;
                END;
                COMMIT TRAN;";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = _cn.ExecutaComando(false);
            // InsertLog reads _userBO, so logging needs both a positive count and a user; the
            // delete itself does not need one.
            if (retorno.LinhasAfetadas > 0 && _userBO != null)
                InsertLog(NotaFiscalID, $"{strItem} '{NotaFiscalID}' excluído.");
            return retorno;
        }

        /// <summary>
        /// Records the outcome of a send (Enviada/ComErro) and ends the note's processing reservation.
        /// </summary>
        public bool Update_Enviada_ComErro(bool Enviada, bool ComErro, long NotaFiscalID)
        {
            // Clears leftover parameters before the three below are added.
            _cn.ComandoSQL.Parameters.Clear();
            // Besides the flags, this clears EmProcessamento and stamps DataProcessamentoFim with
            // the server clock. That ends the reservation whatever the outcome.
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62
                   SET Enviada = @Enviada, ComErro = @ComErro, EmProcessamento = 0, DataProcessamentoFim = GETDATE()
                 WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Enviada", Enviada));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", ComErro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            // False only when no row has that NotaFiscalID.
            return _cn.ExecutaComando(false).LinhasAfetadas > 0;
        }

        /// <summary>
        /// Counts one more e-mail sent for the note and marks it EmailEnviado; false when no row of
        /// that company changed.
        /// </summary>
        public bool Update_EmailEnviadoQtde(int EmpresaID, long NotaFiscalID)
        {
            _cn.ComandoSQL.Parameters.Clear();
            // ISNULL is needed because NULL + 1 stays NULL; a NULL counter becomes 1 and a counter
            // of 3 becomes 4. The EmpresaID filter keeps a note of another company from being
            // counted.
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62
                   SET EmailEnviadoQtde = ISNULL(EmailEnviadoQtde, 0) + 1, EmailEnviado = 1
                 WHERE EmpresaID = @EmpresaID AND NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = _cn.ExecutaComando(false);
            // Also cleared after the command, so these two parameters do not stay on the shared
            // command.
            _cn.ComandoSQL.Parameters.Clear();
            return retorno.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Returns null when there is no user, when the select fails or when the ID is not found.
        /// NOLOCK may return uncommitted data.
        /// </summary>
        public Dados.NFModelo62 SelectByID(long NotaFiscalID)
        {
            if (_userBO == null)
                return null;

            _cn.ComandoSQL.Parameters.Clear();
            // Concatenated so that the shared column list and its alias n stay in one place.
            _cn.ComandoSQL.CommandText = "SELECT " + HeaderColumnsSql + " FROM NFModelo62 n WITH (NOLOCK) WHERE n.NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            return retorno.Success && dt != null && dt.Rows.Count > 0 ? MapHeaderRow(dt.Rows[0]) : null;
        }

        /// <summary>
        /// The note with its emitter, recipient, send, billing and totals, as printed and e-mailed.
        /// </summary>
        public Dados.NFModelo62 SelectByDetailsGUID(Guid GUID)
        {
            // Returns null, as SelectByID does, when there is no user, on failure or when no note
            // has this GUID.
            if (_userBO == null)
                return null;

            _cn.ComandoSQL.Parameters.Clear();
            // The text ends in "n.GUID = @GUID", so the parameter added next must be named exactly
            // @GUID.
            _cn.ComandoSQL.CommandText = BuildHeader62PrintQuery();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Only the first row is mapped; if a joined child table held several rows for the
            // note, the join would repeat the header and the others would be dropped.
            return retorno.Success && dt != null && dt.Rows.Count > 0 ? MapHeader62PrintRow(dt.Rows[0]) : null;
        }

        /// <summary>
        /// Every note of the company issued between Inicio and Fim (both inclusive), by NumeroNF; an
        /// empty list when there is none.
        /// </summary>
        public List<Dados.NFModelo62> SelectByPeriodoEmissao(DateTime Inicio, DateTime Fim, int EmpresaID)
        {
            // Created before the query, so a failed select returns an empty list, the same as a
            // period with no notes.
            var lista = new List<Dados.NFModelo62>();
            _cn.ComandoSQL.Parameters.Clear();
            // BETWEEN includes both ends at their exact time; a Fim at midnight leaves out the
            // notes issued later that same day.
            _cn.ComandoSQL.CommandText = "SELECT " + HeaderColumnsSql + @"
                FROM NFModelo62 n WITH (NOLOCK)
                WHERE n.EmpresaID = @EmpresaID AND n.DataEmissao BETWEEN @Inicio AND @Fim
                ORDER BY n.NumeroNF";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            // A failure is not reported to the caller; it only shows as the empty list.
            if (retorno.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                    lista.Add(MapHeaderRow(row));
            }
            return lista;
        }

        /// <summary>
        /// The sent, not cancelled notes of one month for the DICI: NotaFiscalID, NumeroNF, the
        /// recipient's Razao and NomeFantasia and TotalItens (0 for a note without items).
        /// </summary>
        public DataTable SelectResumoNotasDICIPorPeriodo(int EmpresaID, int Mes, int Ano)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException for a Mes outside 1 to
            // 12.
            var competencia = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Clear();
            // The range is half-open, from the first day up to but not including the next month's
            // first day, so every time on the last day counts. ISNULL treats NULL Enviada as not
            // sent and NULL Cancelado as not cancelled. The LEFT JOIN keeps a note without a
            // recipient, with NULL names. TotalItens is a correlated COUNT, so it never comes back
            // NULL.
            _cn.ComandoSQL.CommandText = @"
                SELECT nf.NotaFiscalID, nf.NumeroNF, dest.Razao, dest.NomeFantasia,
                       (SELECT COUNT(*) FROM NFModelo62_Itens i WITH (NOLOCK) WHERE i.NotaFiscalID = nf.NotaFiscalID) AS TotalItens
                  FROM NFModelo62 nf WITH (NOLOCK)
                  LEFT JOIN NFModelo62_Destinatario dest WITH (NOLOCK) ON dest.NotaFiscalID = nf.NotaFiscalID
                 WHERE nf.EmpresaID = @EmpresaID
                   AND nf.DataEmissao >= @DataInicio AND nf.DataEmissao < @DataFim
                   AND ISNULL(nf.Enviada, 0) = 1 AND ISNULL(nf.Cancelado, 0) = 0
                 ORDER BY nf.NumeroNF";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicio", competencia));
            // AddMonths handles the year change: Mes 12 ends at January of Ano + 1.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFim", competencia.AddMonths(1)));
            var retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Unlike the list reads, a failure returns null here, so callers must check for it.
            return retorno.Success ? dt : null;
        }

        /// <summary>
        /// Links the month's sent, not cancelled notes to a DICI file. Status picks the column as
        /// Update_NFModelo62_Importada_DICIId_SetNUll does: text with "Substit" DICIID_Substituta,
        /// anything else DICIID_Normal.
        /// </summary>
        public bool Update_NFModelo62_DICIIdPorPeriodo(int EmpresaID, int Mes, int Ano, int DICIID, object Status)
        {
            // campo is always one of the two literal names passed here, which is what makes the
            // interpolation below take only known column names.
            string campo = StatusColumn(Status, "DICIID_Normal", "DICIID_Substituta");
            var competencia = new DateTime(Ano, Mes, 1);
            _cn.ComandoSQL.Parameters.Clear();
            // Uses the same month window and Enviada/Cancelado filters as
            // SelectResumoNotasDICIPorPeriodo, so it links the notes that the summary lists. Any
            // earlier link in the chosen column is overwritten.
            _cn.ComandoSQL.CommandText = $@"
                UPDATE NFModelo62 SET {campo} = @DICIID
                 WHERE EmpresaID = @EmpresaID
                   AND DataEmissao >= @DataInicio AND DataEmissao < @DataFim
                   AND ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelado, 0) = 0";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIID", DICIID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicio", competencia));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFim", competencia.AddMonths(1)));
            // True when at least one note of the month was linked.
            return _cn.ExecutaComando(false).LinhasAfetadas > 0;
        }

        /// <summary>
        /// Links the listed notes ("12,15,20") to a Sintegra file, in SintegraID_Substituta when
        /// Status reads "Substit..." and SintegraID_Normal otherwise.
        /// </summary>
        public bool Update_NFModelo62_SintegraID(string NotaFiscalIDs, int SintegraID, object Status)
        {
            // Only this fixed pair of column names can reach the interpolated SQL in
            // UpdateIdsColumn.
            return UpdateIdsColumn(StatusColumn(Status, "SintegraID_Normal", "SintegraID_Substituta"), "@SintegraID", SintegraID, NotaFiscalIDs);
        }

        /// <summary>
        /// Links the listed notes ("12,15,20") to a SPED file.
        /// </summary>
        public bool Update_NFModelo62_SPEDID(string NotaFiscalIDs, int SPEDID)
        {
            // No Status here; SPED has only the single SPEDID column.
            return UpdateIdsColumn("SPEDID", "@SPEDID", SPEDID, NotaFiscalIDs);
        }

        /// <summary>
        /// The header with emitter, recipient, send, billing and totals of the note @GUID (the batch
        /// print turns "= @GUID" into its selection).
        /// </summary>
        internal string BuildHeader62PrintQuery()
        {
            // Each child column gets an alias prefixed with its table (Emitente, Destinatario,
            // Envio, Faturamento, Totais), which MapHeader62PrintRow reads by name; the two must
            // change together. The header part reuses HeaderColumnsSql and its alias n. The
            // closing "= @GUID" must stay as written for the batch print's replacement to find it.
            return "SELECT " + HeaderColumnsSql + @",
                em.ID AS EmitenteID, em.CNPJCPF AS EmitenteCNPJCPF, em.Razao AS EmitenteRazao, em.IE AS EmitenteIE,
                em.Logradouro AS EmitenteLogradouro, em.Numero AS EmitenteNumero, em.Complemento AS EmitenteComplemento,
                em.Bairro AS EmitenteBairro, em.CEP AS EmitenteCEP, em.Municipio AS EmitenteMunicipio, em.UF AS EmitenteUF,
                d.ID AS DestinatarioID, d.CNPJCPF AS DestinatarioCNPJCPF, d.Razao AS DestinatarioRazao, d.IE AS DestinatarioIE,
                d.IndicadorIE AS DestinatarioIndicadorIE, d.Logradouro AS DestinatarioLogradouro, d.Numero AS DestinatarioNumero,
                d.Complemento AS DestinatarioComplemento, d.Bairro AS DestinatarioBairro, d.CEP AS DestinatarioCEP,
                d.Municipio AS DestinatarioMunicipio, d.UF AS DestinatarioUF, d.Telefone AS DestinatarioTelefone,
                d.Email AS DestinatarioEmail, d.CodigoConsumidor AS DestinatarioCodigoConsumidor,
                e.ID AS EnvioID, e.Chave AS EnvioChave, e.NumeroProtocolo AS EnvioNumeroProtocolo,
                e.DataAprovacao AS EnvioDataAprovacao, e.QRCodeURLNota AS EnvioQRCodeURLNota,
                f.ID AS FaturamentoID, f.CompetenciaFaturamento AS FaturamentoCompetencia, f.DataVencimento AS FaturamentoDataVencimento,
                f.PeriodoUsoInicial AS FaturamentoPeriodoUsoInicial, f.PeriodoUsoFinal AS FaturamentoPeriodoUsoFinal,
                t.ID AS TotaisID, t.Total_Prod_Serv AS TotaisTotal_Prod_Serv, t.Total_NF AS TotaisTotal_NF
              FROM NFModelo62 n WITH (NOLOCK)
              LEFT JOIN NFModelo62_Emitente em WITH (NOLOCK) ON em.NotaFiscalID = n.NotaFiscalID
              LEFT JOIN NFModelo62_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = n.NotaFiscalID
              LEFT JOIN NFModelo62_Envio e WITH (NOLOCK) ON e.NotaFiscalID = n.NotaFiscalID
              LEFT JOIN NFModelo62_Faturamento f WITH (NOLOCK) ON f.NotaFiscalID = n.NotaFiscalID
              LEFT JOIN NFModelo62_Totais t WITH (NOLOCK) ON t.NotaFiscalID = n.NotaFiscalID
             WHERE n.GUID = @GUID";
        }

        /// <summary>
        /// Maps one row of BuildHeader62PrintQuery; a child that has no row stays null.
        /// </summary>
        internal static Dados.NFModelo62 MapHeader62PrintRow(DataRow row)
        {
            // The header fields are mapped the same way as in the plain reads.
            var nota = MapHeaderRow(row);
            // Each child is built only when its ID column is not NULL, which is how the LEFT JOIN
            // shows that the note has no row in that table.
            if (row["EmitenteID"] != DBNull.Value)
            {
                // ToString on DBNull gives an empty string, so NULL text columns come out as ""
                // and not null.
                nota.Emitente = new Dados.NFModelo62_Emitente
                {
                    NotaFiscalID = nota.NotaFiscalID,
                    CNPJCPF = row["EmitenteCNPJCPF"].ToString(),
                    Razao = row["EmitenteRazao"].ToString(),
                    IE = row["EmitenteIE"].ToString(),
                    Logradouro = row["EmitenteLogradouro"].ToString(),
                    Numero = row["EmitenteNumero"].ToString(),
                    Complemento = row["EmitenteComplemento"].ToString(),
                    Bairro = row["EmitenteBairro"].ToString(),
                    CEP = row["EmitenteCEP"].ToString(),
                    Municipio = row["EmitenteMunicipio"].ToString(),
                    UF = row["EmitenteUF"].ToString()
                };
            }
            // Same test on the recipient; IndicadorIE below is the only recipient field that keeps
            // NULL as null.
            if (row["DestinatarioID"] != DBNull.Value)
            {
                nota.Destinatario = new Dados.NFModelo62_Destinatario
                {
                    NotaFiscalID = nota.NotaFiscalID,
                    CNPJCPF = row["DestinatarioCNPJCPF"].ToString(),
                    Razao = row["DestinatarioRazao"].ToString(),
                    IE = row["DestinatarioIE"].ToString(),
                    IndicadorIE = row["DestinatarioIndicadorIE"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["DestinatarioIndicadorIE"]),
                    Logradouro = row["DestinatarioLogradouro"].ToString(),
                    Numero = row["DestinatarioNumero"].ToString(),
                    Complemento = row["DestinatarioComplemento"].ToString(),
                    Bairro = row["DestinatarioBairro"].ToString(),
                    CEP = row["DestinatarioCEP"].ToString(),
                    Municipio = row["DestinatarioMunicipio"].ToString(),
                    UF = row["DestinatarioUF"].ToString(),
                    Telefone = row["DestinatarioTelefone"].ToString(),
                    Email = row["DestinatarioEmail"].ToString(),
                    CodigoConsumidor = row["DestinatarioCodigoConsumidor"].ToString()
                };
            }
            // Same test on the send row.
            if (row["EnvioID"] != DBNull.Value)
            {
                // A NULL DataAprovacao reads as DateTime.MinValue, so callers test for that value,
                // not for null.
                nota.Envio = new Dados.NFModelo62_Envio
                {
                    NotaFiscalID = nota.NotaFiscalID,
                    Chave = row["EnvioChave"].ToString(),
                    NumeroProtocolo = row["EnvioNumeroProtocolo"].ToString(),
                    DataAprovacao = row["EnvioDataAprovacao"] == DBNull.Value ? DateTime.MinValue : (DateTime)row["EnvioDataAprovacao"],
                    QRCodeURLNota = row["EnvioQRCodeURLNota"].ToString()
                };
            }
            // Same test on the billing row.
            if (row["FaturamentoID"] != DBNull.Value)
            {
                // DataVencimento falls back to DateTime.MinValue, while the two usage-period dates
                // stay null when empty.
                nota.Faturamento = new Dados.NFModelo62_Faturamento
                {
                    NotaFiscalID = nota.NotaFiscalID,
                    CompetenciaFaturamento = row["FaturamentoCompetencia"].ToString(),
                    DataVencimento = row["FaturamentoDataVencimento"] == DBNull.Value ? DateTime.MinValue : (DateTime)row["FaturamentoDataVencimento"],
                    PeriodoUsoInicial = row["FaturamentoPeriodoUsoInicial"] == DBNull.Value ? (DateTime?)null : (DateTime)row["FaturamentoPeriodoUsoInicial"],
                    PeriodoUsoFinal = row["FaturamentoPeriodoUsoFinal"] == DBNull.Value ? (DateTime?)null : (DateTime)row["FaturamentoPeriodoUsoFinal"]
                };
            }
            // Same test on the totals row.
            if (row["TotaisID"] != DBNull.Value)
            {
                // NULL totals read as 0m; the direct cast requires the column to arrive as
                // decimal.
                nota.Totais = new Dados.NFModelo62_Totais
                {
                    NotaFiscalID = nota.NotaFiscalID,
                    Total_Prod_Serv = row["TotaisTotal_Prod_Serv"] == DBNull.Value ? 0m : (decimal)row["TotaisTotal_Prod_Serv"],
                    Total_NF = row["TotaisTotal_NF"] == DBNull.Value ? 0m : (decimal)row["TotaisTotal_NF"]
                };
            }
            // Children without a row stay null on the returned note.
            return nota;
        }

        /// <summary>
        /// Maps the HeaderColumnsSql columns. NULL numbers read as 0 and NULL nullable fields as null.
        /// </summary>
        private static Dados.NFModelo62 MapHeaderRow(DataRow row)
        {
            // NotaFiscalID is the only numeric column without a NULL guard, so a NULL there makes
            // Convert.ToInt64 throw. NULL flags read as false, except Cancelado, which stays null.
            // The direct casts require the DataTable to carry Guid and DateTime values.
            return new Dados.NFModelo62
            {
                NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                GUID = row["GUID"] == DBNull.Value ? (Guid?)null : (Guid)row["GUID"],
                EmpresaID = IntOrZero(row["EmpresaID"]),
                TipoAmbiente = IntOrZero(row["TipoAmbiente"]),
                Modelo = IntOrZero(row["Modelo"]),
                Serie = IntOrZero(row["Serie"]),
                NumeroNF = IntOrZero(row["NumeroNF"]),
                DataEmissao = row["DataEmissao"] == DBNull.Value ? DateTime.MinValue : (DateTime)row["DataEmissao"],
                DataSaidaOuEntrada = row["DataSaidaOuEntrada"] == DBNull.Value ? (DateTime?)null : (DateTime)row["DataSaidaOuEntrada"],
                TipoEmissao = IntOrZero(row["TipoEmissao"]),
                Finalidade = IntOrZero(row["Finalidade"]),
                TipoFaturamento = IntOrZero(row["TipoFaturamento"]),
                Enviada = row["Enviada"] != DBNull.Value && Convert.ToBoolean(row["Enviada"]),
                ComErro = row["ComErro"] != DBNull.Value && Convert.ToBoolean(row["ComErro"]),
                EmailEnviado = row["EmailEnviado"] != DBNull.Value && Convert.ToBoolean(row["EmailEnviado"]),
                EmailEnviadoQtde = IntOrZero(row["EmailEnviadoQtde"]),
                Data_Contingencia = row["Data_Contingencia"] == DBNull.Value ? (DateTime?)null : (DateTime)row["Data_Contingencia"],
                Just_Contingencia = row["Just_Contingencia"].ToString(),
                CadastroID = IntOrZero(row["CadastroID"]),
                DataCadastro = row["DataCadastro"] == DBNull.Value ? DateTime.MinValue : (DateTime)row["DataCadastro"],
                Cancelar = row["Cancelar"] != DBNull.Value && Convert.ToBoolean(row["Cancelar"]),
                Cancelado = row["Cancelado"] == DBNull.Value ? (bool?)null : Convert.ToBoolean(row["Cancelado"]),
                CanceladoID = row["CanceladoID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CanceladoID"]),
                DataCancelado = row["DataCancelado"] == DBNull.Value ? (DateTime?)null : (DateTime)row["DataCancelado"],
                MotivoCancelamento = row["MotivoCancelamento"].ToString(),
                Observacao = row["Observacao"].ToString(),
                CodigoMunicipioFatoGerador = IntOrZero(row["CodigoMunicipioFatoGerador"]),
                IndPrePago = IntOrZero(row["IndPrePago"]),
                InfoAdFisco = row["InfoAdFisco"].ToString(),
                InfoAdAnatel = row["InfoAdAnatel"].ToString(),
                CompraGov_TipoEnte = row["CompraGov_TipoEnte"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["CompraGov_TipoEnte"]),
                CompraGov_pRedutor = row["CompraGov_pRedutor"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(row["CompraGov_pRedutor"]),
                SPEDID = row["SPEDID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["SPEDID"])
            };
        }

        /// <summary>
        /// Collapses NULL and DBNull to 0, so an empty column and a stored 0 look alike; for
        /// example, DBNull gives 0 and 7 gives 7.
        /// </summary>
        private static int IntOrZero(object value) => value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);

        /// <summary>
        /// "Substituto"/"Substituta" (any case, enum or text) picks the substitute column.
        /// </summary>
        internal static string StatusColumn(object Status, string normal, string substituta)
        {
            // A null Status counts as "Normal". An enum gives its member name through ToString, so
            // both text and enum values reach the same test.
            var texto = Status == null ? "Normal" : Status.ToString();
            // The substring match makes "Substituta", "SUBSTITUTO" or an enum member named
            // Substituto pick the substitute column; "Normal", or anything else, picks the normal
            // one.
            return texto.IndexOf("Substit", StringComparison.OrdinalIgnoreCase) >= 0 ? substituta : normal;
        }

        /// <summary>
        /// Sets one file-link column on the notes listed in NotaFiscalIDs, passed as a parameter and
        /// split by the server; true when a row changed.
        /// </summary>
        private bool UpdateIdsColumn(string campo, string parametro, int valor, string NotaFiscalIDs)
        {
            // Returns false without touching the database when the list is empty or only
            // whitespace.
            if (string.IsNullOrWhiteSpace(NotaFiscalIDs))
                return false;

            _cn.ComandoSQL.Parameters.Clear();
            // campo and parametro are placed into the SQL text, so callers pass only fixed names;
            // the IDs themselves travel as a parameter. STRING_SPLIT needs SQL Server database
            // compatibility level 130 or higher. TRY_CONVERT turns a bad entry into NULL, which
            // never matches IN. For example, "12, 15,x" updates notes 12 and 15 and skips x.
            _cn.ComandoSQL.CommandText = $@"
                UPDATE NFModelo62 SET {campo} = {parametro}
                 WHERE NotaFiscalID IN (SELECT TRY_CONVERT(bigint, LTRIM(RTRIM(value))) FROM STRING_SPLIT(@NotaFiscalIDs, ','))";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter(parametro, valor));
            // Size -1 declares varchar(max), so a long list is not cut short.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalIDs", SqlDbType.VarChar, -1) { Value = NotaFiscalIDs });
            // True when at least one listed note existed and was updated.
            return _cn.ExecutaComando(false).LinhasAfetadas > 0;
        }

        /// <summary>
        /// Adds parameters only, to whatever CommandText the caller has set; it must cover every
        /// shared name used by both the INSERT and the UPDATE.
        /// </summary>
        private void AddEditableParameters(Dados.NFModelo62 classe)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
            // A null reference becomes DBNull.Value because a SqlParameter whose Value is null
            // counts as not supplied and the command fails; the same holds for each nullable field
            // below.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataSaidaOuEntrada", (object)classe.DataSaidaOuEntrada ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", classe.TipoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Finalidade", classe.Finalidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoFaturamento", classe.TipoFaturamento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", classe.ComErro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", (object)classe.Observacao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipioFatoGerador", classe.CodigoMunicipioFatoGerador));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndPrePago", classe.IndPrePago));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InfoAdFisco", (object)classe.InfoAdFisco ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InfoAdAnatel", (object)classe.InfoAdAnatel ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompraGov_TipoEnte", (object)classe.CompraGov_TipoEnte ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompraGov_pRedutor", (object)classe.CompraGov_pRedutor ?? DBNull.Value));
        }

        /// <summary>
        /// Audit row of a header change; a failure to log never changes the result.
        /// </summary>
        private void InsertLog(long notaFiscalID, string log)
        {
            // The empty catch keeps a failure to log from turning a completed insert, update or
            // delete into an error.
            try
            {
                // The log row is written through its own Logs instance, not through _cn, so the
                // shared command of this class is left as it was.
                new Logs(null).Insert(new AcessoDados.Logs
                {
                    EmpresaID = _userBO.EmpresaID.Value,
                    CadastroID = _userBO.UserID.Value,
                    IDTabela = notaFiscalID,
                    Tabela = strItem,
                    Tela = strItem,
                    Log = log,
                    IP = _userBO.IP
                });
            }
            catch
            {
            }
        }
    }
}
