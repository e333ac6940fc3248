/*
 * Writes, rewrites, deletes, counts and reads rows of the NFModelo5565_Itens_IBSCBS table, one set
 * of IBS/CBS values per item of a fiscal note, and maps them to and from the ItemIBSCBS data
 * object imported under that alias. Each method puts its SQL text and parameters into the command
 * held by the instance's own Connection, then runs it through ExecutaComando or ExecutaSelect and
 * reports through ErrorComando or a plain return value. Insert first resolves CadastroID, using
 * the session user when the object has none. It then reads back the ID and GUID that the table
 * generates, storing them both on the object and on this instance's ID. SelectByNotaFiscalID does
 * the reverse mapping, turning database NULLs into C# nulls column by column. Insert, Update and
 * the reader all list the same tax columns, so a column added to the table has to be added to each
 * SQL text, each parameter list and the row mapping.
 */
using SyriVia.BusinessObject;
using System.Data;
using System.Data.SqlClient;
using ItemIBSCBS = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Data-access class for one table. Each instance owns one Connection, and Insert can also use
    /// an optional session user to fill CadastroID when the object has none. Insert is the only
    /// method that keeps a result on the instance, the ID of the row it created. The other methods
    /// return their outcome directly.
    /// </summary>
    public class NFModelo5565_Itens_IBSCBS
    {
        /// <summary>
        /// Every method writes CommandText and adds SqlParameters to _cn.ComandoSQL before
        /// executing, so all methods of an instance share this one command object. The parameter
        /// names added must match the @ placeholders in whatever SQL text was last assigned.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Optional session user. Only Insert reads it, and only when the object being inserted has
        /// CadastroID 0. With a null user there is no fallback, so such an insert stops with an
        /// error before any SQL is built.
        /// </summary>
        private readonly UsuarioBO? _userBO;

        /// <summary>
        /// Holds the ID of the row created by the last Insert on this instance. Insert resets it to
        /// 0 just before executing, so a failed execution leaves 0 here rather than an ID from an
        /// earlier call.
        /// </summary>
        private long _id;
        /// <summary>
        /// Exposes _id. Within this class only Insert assigns _id. Delete takes its own id argument
        /// and Update uses classe.ID, so neither of them reads this property.
        /// </summary>
        public long ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The user argument is optional. Without it, Insert can only succeed for objects that
        /// already carry a nonzero CadastroID.
        /// </summary>
        public NFModelo5565_Itens_IBSCBS(UsuarioBO? userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the single row whose primary key is the given id. An id that matches no row
        /// deletes nothing, and the DELETE statement itself raises no error for that case. Whatever
        /// the caller sees then depends on the ErrorComando that ExecutaComando returns, which is
        /// handed back unchanged.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string sql = @"DELETE FROM NFModelo5565_Itens_IBSCBS WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = sql;
            // The id travels as a SqlParameter instead of being concatenated into the text, so the
            // value is sent as data and never parsed as SQL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Inserts one IBS/CBS row for an item and, on success, fills classe.ID, classe.GUID and
        /// this instance's ID with the values the database generated. It fails early, without
        /// touching the command, when no CadastroID can be resolved. It also fails when the batch
        /// does not return exactly one ID/GUID row.
        /// </summary>
        public ErrorComando Insert(ItemIBSCBS classe)
        {
            // A CadastroID of 0 counts as unset. A nonzero value supplied by the caller is kept as
            // it is and the session user is ignored.
            if (classe.CadastroID == 0)
            {
                // The null-conditional makes a missing user yield null, and ?? turns that into 0.
                // For example, CadastroID 0 with a session user whose UserID is 17 becomes 17,
                // while CadastroID 0 with no user stays 0 and is caught by the next check.
                classe.CadastroID = _userBO?.UserID ?? 0;
            }

            // Second check after the fallback. Returning here happens before any SQL text or
            // parameter is set and before _id is reset, so the instance's ID keeps its previous
            // value. The returned LinhasAfetadas of -1 and the NotaFiscalID/NFItenID in the
            // message identify which item failed.
            if (classe.CadastroID == 0)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = $"CadastroID do IBS/CBS do item não foi resolvido pela sessão. NotaFiscalID={classe.NotaFiscalID}, NFItenID={classe.NFItenID}."
                };
            }

            // ID and GUID are not in the insert column list, so their values come from the table
            // itself and are only known through the OUTPUT clause, captured here into a table
            // variable. SET NOCOUNT ON suppresses row-count messages, leaving the final SELECT
            // from @Inserted as the batch's result set. The column list and the VALUES list pair
            // up by position, so both must keep the same order.
            string sql = @"SET NOCOUNT ON;
                    DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
                    INSERT INTO NFModelo5565_Itens_IBSCBS (
                        NFItenID, NotaFiscalID, CST, ClassificacaoTributaria, IndicadorDoacao, BaseCalculo, ValorIBS,
                        AliqIBSUF, ValorIBSUF, IBSUF_Dif, IBSUF_PercDif, IBSUF_Dev, IBSUF_PercRed,
                        AliqIBSMun, ValorIBSMun, IBSMun_Dif, IBSMun_PercDif, IBSMun_Dev, IBSMun_PercRed,
                        AliqCBS, ValorCBS, CBS_Dif, CBS_PercDif, CBS_Dev, CBS_PercRed,
                        IBS_Estorno, CBS_Estorno,
                        Mono_Qtd, Mono_AdRemIBS, Mono_AdRemCBS, Mono_ValorIBS, Mono_ValorCBS,
                        MonoReten_Qtd, MonoReten_AdRemIBS, MonoReten_ValorIBS, MonoReten_AdRemCBS, MonoReten_ValorCBS,
                        MonoRet_Qtd, MonoRet_AdRemIBS, MonoRet_ValorIBS, MonoRet_AdRemCBS, MonoRet_ValorCBS,
                        MonoDif_PercIBS, MonoDif_ValorIBS, MonoDif_PercCBS, MonoDif_ValorCBS,
                        Mono_TotIBSMonoItem, Mono_TotCBSMonoItem,
                        TransfCred_ValorIBS, TransfCred_ValorCBS,
                        AjusteCompet_CompetApur, AjusteCompet_ValorIBS, AjusteCompet_ValorCBS,
                        TribCompraGov_AliqIBSUF, TribCompraGov_ValorIBSUF, TribCompraGov_AliqIBSMun, TribCompraGov_ValorIBSMun,
                        TribCompraGov_AliqCBS, TribCompraGov_ValorCBS,
                        TribReg_CSTReg, TribReg_ClassificacaoTributariaReg, TribReg_AliqEfetUF, TribReg_ValorUF, TribReg_AliqEfetMun,
                        TribReg_ValorMun, TribReg_AliqEfetCBS, TribReg_ValorCBS,
                        CredPres_Base, CredPres_Codigo, CredPres_IBS, CredPres_PercIBS, CredPres_IBS_CondSus,
                        CredPres_CBS, CredPres_PercCBS, CredPres_CBS_CondSus,
                        CredPresZFM_CompetApur, CredPresZFM_Tipo, CredPresZFM_Valor, CadastroID)
                    OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
                    VALUES (
                        @NFItenID, @NotaFiscalID, @CST, @ClassificacaoTributaria, @IndicadorDoacao, @BaseCalculo, @ValorIBS,
                        @AliqIBSUF, @ValorIBSUF, @IBSUF_Dif, @IBSUF_PercDif, @IBSUF_Dev, @IBSUF_PercRed,
                        @AliqIBSMun, @ValorIBSMun, @IBSMun_Dif, @IBSMun_PercDif, @IBSMun_Dev, @IBSMun_PercRed,
                        @AliqCBS, @ValorCBS, @CBS_Dif, @CBS_PercDif, @CBS_Dev, @CBS_PercRed,
                        @IBS_Estorno, @CBS_Estorno,
                        @Mono_Qtd, @Mono_AdRemIBS, @Mono_AdRemCBS, @Mono_ValorIBS, @Mono_ValorCBS,
                        @MonoReten_Qtd, @MonoReten_AdRemIBS, @MonoReten_ValorIBS, @MonoReten_AdRemCBS, @MonoReten_ValorCBS,
                        @MonoRet_Qtd, @MonoRet_AdRemIBS, @MonoRet_ValorIBS, @MonoRet_AdRemCBS, @MonoRet_ValorCBS,
                        @MonoDif_PercIBS, @MonoDif_ValorIBS, @MonoDif_PercCBS, @MonoDif_ValorCBS,
                        @Mono_TotIBSMonoItem, @Mono_TotCBSMonoItem,
                        @TransfCred_ValorIBS, @TransfCred_ValorCBS,
                        @AjusteCompet_CompetApur, @AjusteCompet_ValorIBS, @AjusteCompet_ValorCBS,
                        @TribCompraGov_AliqIBSUF, @TribCompraGov_ValorIBSUF, @TribCompraGov_AliqIBSMun, @TribCompraGov_ValorIBSMun,
                        @TribCompraGov_AliqCBS, @TribCompraGov_ValorCBS,
                        @TribReg_CSTReg, @TribReg_ClassificacaoTributariaReg, @TribReg_AliqEfetUF, @TribReg_ValorUF, @TribReg_AliqEfetMun,
                        @TribReg_ValorMun, @TribReg_AliqEfetCBS, @TribReg_ValorCBS,
                        @CredPres_Base, @CredPres_Codigo, @CredPres_IBS, @CredPres_PercIBS, @CredPres_IBS_CondSus,
                        @CredPres_CBS, @CredPres_PercCBS, @CredPres_CBS_CondSus,
                        @CredPresZFM_CompetApur, @CredPresZFM_Tipo, @CredPresZFM_Valor, @CadastroID);
                    SELECT ID, GUID FROM @Inserted;";

            // The whole multi-statement batch is sent as one command text, so the table variable,
            // the INSERT and the final SELECT all run together.
            _cn.ComandoSQL.CommandText = sql;

            // NFItenID, NotaFiscalID, CST, ClassificacaoTributaria, BaseCalculo, ValorIBS and
            // CadastroID are passed as they are, without the DBNull mapping that the optional
            // columns get below.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoTributaria", classe.ClassificacaoTributaria));
            // The cast to object lets ?? combine a nullable value with DBNull.Value. A null
            // property is stored as SQL NULL, while a real value, including 0, is stored as given.
            // For example, IndicadorDoacao null becomes NULL and 0 stays 0, so the two cases
            // remain distinguishable when read back.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDoacao", classe.IndicadorDoacao ?? (object)DBNull.Value));
            // BaseCalculo and ValorIBS have no null fallback here and are always written with the
            // object's value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBS", classe.ValorIBS));
            // From here on, every optional tax field follows the same rule: a null property
            // becomes DBNull.Value and the column is written as NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSUF", classe.AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSUF", classe.ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Dif", classe.IBSUF_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercDif", classe.IBSUF_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Dev", classe.IBSUF_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercRed", classe.IBSUF_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSMun", classe.AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSMun", classe.ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Dif", classe.IBSMun_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercDif", classe.IBSMun_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Dev", classe.IBSMun_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercRed", classe.IBSMun_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqCBS", classe.AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBS", classe.ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Dif", classe.CBS_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercDif", classe.CBS_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Dev", classe.CBS_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercRed", classe.CBS_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_Qtd", classe.Mono_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_AdRemIBS", classe.Mono_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_AdRemCBS", classe.Mono_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_ValorIBS", classe.Mono_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_ValorCBS", classe.Mono_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_Qtd", classe.MonoReten_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_AdRemIBS", classe.MonoReten_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_ValorIBS", classe.MonoReten_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_AdRemCBS", classe.MonoReten_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_ValorCBS", classe.MonoReten_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_Qtd", classe.MonoRet_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_AdRemIBS", classe.MonoRet_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_ValorIBS", classe.MonoRet_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_AdRemCBS", classe.MonoRet_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_ValorCBS", classe.MonoRet_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_PercIBS", classe.MonoDif_PercIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_ValorIBS", classe.MonoDif_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_PercCBS", classe.MonoDif_PercCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_ValorCBS", classe.MonoDif_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_TotIBSMonoItem", classe.Mono_TotIBSMonoItem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_TotCBSMonoItem", classe.Mono_TotCBSMonoItem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TransfCred_ValorIBS", classe.TransfCred_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TransfCred_ValorCBS", classe.TransfCred_ValorCBS ?? (object)DBNull.Value));
            // AjusteCompet_CompetApur is read back with ToNullableString in SelectByNotaFiscalID,
            // so it is stored and returned as text rather than as a date or number.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_CompetApur", classe.AjusteCompet_CompetApur ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_ValorIBS", classe.AjusteCompet_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_ValorCBS", classe.AjusteCompet_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqIBSUF", classe.TribCompraGov_AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorIBSUF", classe.TribCompraGov_ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqIBSMun", classe.TribCompraGov_AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorIBSMun", classe.TribCompraGov_ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqCBS", classe.TribCompraGov_AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorCBS", classe.TribCompraGov_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_CSTReg", classe.TribReg_CSTReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ClassificacaoTributariaReg", classe.TribReg_ClassificacaoTributariaReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetUF", classe.TribReg_AliqEfetUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorUF", classe.TribReg_ValorUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetMun", classe.TribReg_AliqEfetMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorMun", classe.TribReg_ValorMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetCBS", classe.TribReg_AliqEfetCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorCBS", classe.TribReg_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_Base", classe.CredPres_Base ?? (object)DBNull.Value));
            // CredPres_Codigo is likewise stored and read back as text, unlike the neighbouring
            // CredPres amounts, which are read as decimals.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_Codigo", classe.CredPres_Codigo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_IBS", classe.CredPres_IBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_PercIBS", classe.CredPres_PercIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_IBS_CondSus", classe.CredPres_IBS_CondSus ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_CBS", classe.CredPres_CBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_PercCBS", classe.CredPres_PercCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_CBS_CondSus", classe.CredPres_CBS_CondSus ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_CompetApur", classe.CredPresZFM_CompetApur ?? (object)DBNull.Value));
            // CredPresZFM_Tipo is read back through ToNullableInt, matching IndicadorDoacao as the
            // other integer-coded field.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_Tipo", classe.CredPresZFM_Tipo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_Valor", classe.CredPresZFM_Valor ?? (object)DBNull.Value));
            // By this point the guard above ensures CadastroID is nonzero, so this column always
            // receives either the caller's value or the session user's ID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));

            // Cleared before executing so that _id only ever holds an ID confirmed by this
            // insert's returned row.
            _id = 0;

            // Created empty and passed by ref, so ExecutaSelect can record success and any message
            // on the same object that this method later adjusts and returns.
            ErrorComando err = new ErrorComando();
            // The table returned is expected to be the single result set of the batch, the ID/GUID
            // rows selected from @Inserted.
            DataTable dtInsert = _cn.ExecutaSelect(ref err);
            // Success needs three things: the execution reported success, a table came back, and
            // it has exactly one row. A successful execution that returns zero rows, or more than
            // one, falls to the failure branch.
            if (err.Success && dtInsert != null && dtInsert.Rows.Count == 1)
            {
                // Convert.ToInt64 accepts the boxed BIGINT that the table variable declares, and
                // the result goes into both _id and the object.
                _id = Convert.ToInt64(dtInsert.Rows[0]["ID"]);
                // Writing the new key back onto the caller's object lets that same object be
                // passed to Update later, since Update locates the row by classe.ID.
                classe.ID = _id;
                // A NULL GUID becomes Guid.Empty. Otherwise the value is turned into text and
                // parsed back into a Guid, so the object always ends up with a non-null Guid.
                classe.GUID = dtInsert.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dtInsert.Rows[0]["GUID"].ToString()!);
            }
            else
            {
                // Forces failure even when ExecutaSelect itself reported success but the row count
                // was wrong, so callers only see Success for a confirmed single insert.
                err.Success = false;
                // A message already set by ExecutaSelect is kept. The generic text is filled in
                // only when there is none, so an error from the database is not overwritten.
                if (string.IsNullOrWhiteSpace(err.Mensagem))
                {
                    err.Mensagem = "O insert de IBS/CBS do item não retornou exatamente um ID/GUID.";
                }
            }
            // On success this is the ErrorComando as ExecutaSelect left it, after classe.ID,
            // classe.GUID and _id have been set.
            return err;
        }

        /// <summary>
        /// Overwrites every tax column of the row whose ID equals classe.ID. NFItenID,
        /// NotaFiscalID, CadastroID and GUID are not in the SET list, so they keep the values from
        /// the insert. Because each optional property is written, a null on the object clears the
        /// stored value. Passing a partly filled object therefore erases the columns it leaves
        /// empty.
        /// </summary>
        public ErrorComando Update(ItemIBSCBS classe)
        {
            // The SET list uses the same parameter names as Insert, minus the key, item, note and
            // CadastroID columns, plus @ID for the WHERE.
            string sql = $@"UPDATE NFModelo5565_Itens_IBSCBS SET
                        CST = @CST, ClassificacaoTributaria = @ClassificacaoTributaria, IndicadorDoacao = @IndicadorDoacao, BaseCalculo = @BaseCalculo, ValorIBS = @ValorIBS,
                        AliqIBSUF = @AliqIBSUF, ValorIBSUF = @ValorIBSUF, IBSUF_Dif = @IBSUF_Dif, IBSUF_PercDif = @IBSUF_PercDif, IBSUF_Dev = @IBSUF_Dev, IBSUF_PercRed = @IBSUF_PercRed,
                        AliqIBSMun = @AliqIBSMun, ValorIBSMun = @ValorIBSMun, IBSMun_Dif = @IBSMun_Dif, IBSMun_PercDif = @IBSMun_PercDif, IBSMun_Dev = @IBSMun_Dev, IBSMun_PercRed = @IBSMun_PercRed,
                        AliqCBS = @AliqCBS, ValorCBS = @ValorCBS, CBS_Dif = @CBS_Dif, CBS_PercDif = @CBS_PercDif, CBS_Dev = @CBS_Dev, CBS_PercRed = @CBS_PercRed,
                        IBS_Estorno = @IBS_Estorno, CBS_Estorno = @CBS_Estorno,
                        Mono_Qtd = @Mono_Qtd, Mono_AdRemIBS = @Mono_AdRemIBS, Mono_AdRemCBS = @Mono_AdRemCBS, Mono_ValorIBS = @Mono_ValorIBS, Mono_ValorCBS = @Mono_ValorCBS,
                        MonoReten_Qtd = @MonoReten_Qtd, MonoReten_AdRemIBS = @MonoReten_AdRemIBS, MonoReten_ValorIBS = @MonoReten_ValorIBS, MonoReten_AdRemCBS = @MonoReten_AdRemCBS, MonoReten_ValorCBS = @MonoReten_ValorCBS,
                        MonoRet_Qtd = @MonoRet_Qtd, MonoRet_AdRemIBS = @MonoRet_AdRemIBS, MonoRet_ValorIBS = @MonoRet_ValorIBS, MonoRet_AdRemCBS = @MonoRet_AdRemCBS, MonoRet_ValorCBS = @MonoRet_ValorCBS,
                        MonoDif_PercIBS = @MonoDif_PercIBS, MonoDif_ValorIBS = @MonoDif_ValorIBS, MonoDif_PercCBS = @MonoDif_PercCBS, MonoDif_ValorCBS = @MonoDif_ValorCBS,
                        Mono_TotIBSMonoItem = @Mono_TotIBSMonoItem, Mono_TotCBSMonoItem = @Mono_TotCBSMonoItem,
                        TransfCred_ValorIBS = @TransfCred_ValorIBS, TransfCred_ValorCBS = @TransfCred_ValorCBS,
                        AjusteCompet_CompetApur = @AjusteCompet_CompetApur, AjusteCompet_ValorIBS = @AjusteCompet_ValorIBS, AjusteCompet_ValorCBS = @AjusteCompet_ValorCBS,
                        TribCompraGov_AliqIBSUF = @TribCompraGov_AliqIBSUF, TribCompraGov_ValorIBSUF = @TribCompraGov_ValorIBSUF, TribCompraGov_AliqIBSMun = @TribCompraGov_AliqIBSMun, TribCompraGov_ValorIBSMun = @TribCompraGov_ValorIBSMun,
                        TribCompraGov_AliqCBS = @TribCompraGov_AliqCBS, TribCompraGov_ValorCBS = @TribCompraGov_ValorCBS,
                        TribReg_CSTReg = @TribReg_CSTReg, TribReg_ClassificacaoTributariaReg = @TribReg_ClassificacaoTributariaReg, TribReg_AliqEfetUF = @TribReg_AliqEfetUF, TribReg_ValorUF = @TribReg_ValorUF, TribReg_AliqEfetMun = @TribReg_AliqEfetMun,
                        TribReg_ValorMun = @TribReg_ValorMun, TribReg_AliqEfetCBS = @TribReg_AliqEfetCBS, TribReg_ValorCBS = @TribReg_ValorCBS,
                        CredPres_Base = @CredPres_Base, CredPres_Codigo = @CredPres_Codigo, CredPres_IBS = @CredPres_IBS, CredPres_PercIBS = @CredPres_PercIBS, CredPres_IBS_CondSus = @CredPres_IBS_CondSus,
                        CredPres_CBS = @CredPres_CBS, CredPres_PercCBS = @CredPres_PercCBS, CredPres_CBS_CondSus = @CredPres_CBS_CondSus,
                        CredPresZFM_CompetApur = @CredPresZFM_CompetApur, CredPresZFM_Tipo = @CredPresZFM_Tipo, CredPresZFM_Valor = @CredPresZFM_Valor
                    WHERE ID = @ID";

            // Only CommandText is replaced here. The parameters that follow must cover every
            // placeholder in this UPDATE text.
            _cn.ComandoSQL.CommandText = sql;

            // Same value mapping as Insert: CST, ClassificacaoTributaria, BaseCalculo and ValorIBS
            // go in directly, and every other field sends DBNull.Value when its property is null.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoTributaria", classe.ClassificacaoTributaria));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDoacao", classe.IndicadorDoacao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBS", classe.ValorIBS));
            // A nullable rate or amount left null on the object turns the column into NULL rather
            // than leaving the stored value untouched.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSUF", classe.AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSUF", classe.ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Dif", classe.IBSUF_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercDif", classe.IBSUF_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Dev", classe.IBSUF_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercRed", classe.IBSUF_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSMun", classe.AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSMun", classe.ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Dif", classe.IBSMun_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercDif", classe.IBSMun_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Dev", classe.IBSMun_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercRed", classe.IBSMun_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqCBS", classe.AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBS", classe.ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Dif", classe.CBS_Dif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercDif", classe.CBS_PercDif ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Dev", classe.CBS_Dev ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercRed", classe.CBS_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_Qtd", classe.Mono_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_AdRemIBS", classe.Mono_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_AdRemCBS", classe.Mono_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_ValorIBS", classe.Mono_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_ValorCBS", classe.Mono_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_Qtd", classe.MonoReten_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_AdRemIBS", classe.MonoReten_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_ValorIBS", classe.MonoReten_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_AdRemCBS", classe.MonoReten_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoReten_ValorCBS", classe.MonoReten_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_Qtd", classe.MonoRet_Qtd ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_AdRemIBS", classe.MonoRet_AdRemIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_ValorIBS", classe.MonoRet_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_AdRemCBS", classe.MonoRet_AdRemCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoRet_ValorCBS", classe.MonoRet_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_PercIBS", classe.MonoDif_PercIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_ValorIBS", classe.MonoDif_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_PercCBS", classe.MonoDif_PercCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MonoDif_ValorCBS", classe.MonoDif_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_TotIBSMonoItem", classe.Mono_TotIBSMonoItem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mono_TotCBSMonoItem", classe.Mono_TotCBSMonoItem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TransfCred_ValorIBS", classe.TransfCred_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TransfCred_ValorCBS", classe.TransfCred_ValorCBS ?? (object)DBNull.Value));
            // AjusteCompet_CompetApur is passed as whatever type the property holds, the same as
            // in Insert, so the stored text round-trips through SelectByNotaFiscalID unchanged.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_CompetApur", classe.AjusteCompet_CompetApur ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_ValorIBS", classe.AjusteCompet_ValorIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AjusteCompet_ValorCBS", classe.AjusteCompet_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqIBSUF", classe.TribCompraGov_AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorIBSUF", classe.TribCompraGov_ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqIBSMun", classe.TribCompraGov_AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorIBSMun", classe.TribCompraGov_ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_AliqCBS", classe.TribCompraGov_AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribCompraGov_ValorCBS", classe.TribCompraGov_ValorCBS ?? (object)DBNull.Value));
            // The TribReg_CSTReg and TribReg_ClassificacaoTributariaReg codes are strings on the
            // read side, and like the rest they are set to NULL when absent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_CSTReg", classe.TribReg_CSTReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ClassificacaoTributariaReg", classe.TribReg_ClassificacaoTributariaReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetUF", classe.TribReg_AliqEfetUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorUF", classe.TribReg_ValorUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetMun", classe.TribReg_AliqEfetMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorMun", classe.TribReg_ValorMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_AliqEfetCBS", classe.TribReg_AliqEfetCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribReg_ValorCBS", classe.TribReg_ValorCBS ?? (object)DBNull.Value));
            // The CredPres group mixes a text code (CredPres_Codigo) with decimal amounts and
            // percentages. Each one keeps the null-to-DBNull rule.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_Base", classe.CredPres_Base ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_Codigo", classe.CredPres_Codigo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_IBS", classe.CredPres_IBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_PercIBS", classe.CredPres_PercIBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_IBS_CondSus", classe.CredPres_IBS_CondSus ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_CBS", classe.CredPres_CBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_PercCBS", classe.CredPres_PercCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPres_CBS_CondSus", classe.CredPres_CBS_CondSus ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_CompetApur", classe.CredPresZFM_CompetApur ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_Tipo", classe.CredPresZFM_Tipo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CredPresZFM_Valor", classe.CredPresZFM_Valor ?? (object)DBNull.Value));
            // The row is found only by classe.ID. For an object never inserted, whose ID is
            // typically 0, or an ID with no row, the WHERE matches nothing and no row changes.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
            // The result of ExecutaComando is returned unchanged, so the caller reads success and
            // any message from it.
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns how many IBS/CBS rows exist for one fiscal note, across all its items. The err
        /// filled by ExecutaSelect is not inspected, so a failed query that yields no table is
        /// reported as 0, the same as a note with no rows.
        /// </summary>
        public int SelectByQtdeCBSIBS(long notaFiscalID)
        {
            // COUNT(*) always yields exactly one row, even when no row matches, so on a successful
            // query the result is 0 for an empty note rather than a missing row.
            string sql = "SELECT COUNT(*) AS Quantidade FROM NFModelo5565_Itens_IBSCBS WHERE NotaFiscalID = @NotaFiscalID";
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // Guards against a null or empty table before reading the first row.
            if (dt != null && dt.Rows.Count > 0)
            {
                // COUNT(*) returns a SQL int, which arrives boxed as Int32, so the direct (int)
                // unboxing matches the stored type.
                return (int)dt.Rows[0]["Quantidade"];
            }
            return 0;
        }

        /// <summary>
        /// Returns the IBS/CBS values for one item of one fiscal note, or null when there is no
        /// such row. When several rows exist for the same note and item, the one with the highest
        /// ID is returned.
        /// </summary>
        public ItemIBSCBS? SelectByNotaFiscalID(long notaFiscalID, long nfItemID)
        {
            // TOP 1 with ORDER BY ID DESC picks the newest row. For example, with rows 40 and 52
            // for the same note and item, 52 is returned. WITH (NOLOCK) reads without shared
            // locks, so the query can also see rows from transactions that have not yet committed.
            string sql = @"SELECT TOP 1 ID, GUID, NFItenID, NotaFiscalID, CST, ClassificacaoTributaria, IndicadorDoacao, BaseCalculo, ValorIBS,
                        AliqIBSUF, ValorIBSUF, IBSUF_Dif, IBSUF_PercDif, IBSUF_Dev, IBSUF_PercRed,
                        AliqIBSMun, ValorIBSMun, IBSMun_Dif, IBSMun_PercDif, IBSMun_Dev, IBSMun_PercRed,
                        AliqCBS, ValorCBS, CBS_Dif, CBS_PercDif, CBS_Dev, CBS_PercRed,
                        IBS_Estorno, CBS_Estorno,
                        Mono_Qtd, Mono_AdRemIBS, Mono_AdRemCBS, Mono_ValorIBS, Mono_ValorCBS,
                        MonoReten_Qtd, MonoReten_AdRemIBS, MonoReten_ValorIBS, MonoReten_AdRemCBS, MonoReten_ValorCBS,
                        MonoRet_Qtd, MonoRet_AdRemIBS, MonoRet_ValorIBS, MonoRet_AdRemCBS, MonoRet_ValorCBS,
                        MonoDif_PercIBS, MonoDif_ValorIBS, MonoDif_PercCBS, MonoDif_ValorCBS,
                        Mono_TotIBSMonoItem, Mono_TotCBSMonoItem,
                        TransfCred_ValorIBS, TransfCred_ValorCBS,
                        AjusteCompet_CompetApur, AjusteCompet_ValorIBS, AjusteCompet_ValorCBS,
                        TribCompraGov_AliqIBSUF, TribCompraGov_ValorIBSUF, TribCompraGov_AliqIBSMun, TribCompraGov_ValorIBSMun,
                        TribCompraGov_AliqCBS, TribCompraGov_ValorCBS,
                        TribReg_CSTReg, TribReg_ClassificacaoTributariaReg, TribReg_AliqEfetUF, TribReg_ValorUF, TribReg_AliqEfetMun,
                        TribReg_ValorMun, TribReg_AliqEfetCBS, TribReg_ValorCBS,
                        CredPres_Base, CredPres_Codigo, CredPres_IBS, CredPres_PercIBS, CredPres_IBS_CondSus,
                        CredPres_CBS, CredPres_PercCBS, CredPres_CBS_CondSus,
                        CredPresZFM_CompetApur, CredPresZFM_Tipo, CredPresZFM_Valor, CadastroID
                    FROM NFModelo5565_Itens_IBSCBS WITH (NOLOCK)
                    WHERE NotaFiscalID = @NotaFiscalID AND NFItenID = @NFItenID
                    ORDER BY ID DESC";

            _cn.ComandoSQL.CommandText = sql;
            // Both filters are needed. Filtering on NotaFiscalID alone would let TOP 1 return the
            // latest row of any item of the note.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            // The nfItemID argument feeds the NFItenID column, the same column that Insert fills
            // from classe.NFItenID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", nfItemID));

            // As in the count method, err is filled but not examined afterwards. A failure that
            // leaves no table ends in the same null return as a missing row.
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // A null table and an empty table are treated alike: the method reports that no
            // IBS/CBS values exist for the item.
            if (dt == null || dt.Rows.Count == 0)
                return null;

            // Only the first row is read, which after TOP 1 is the only one.
            DataRow row = dt.Rows[0];

            // Local helpers that capture row. A database NULL maps to null and any other value is
            // converted. For example, a NULL AliqIBSUF gives null, and 12.5 gives 12.5m.
            decimal? ToNullableDecimal(string column) 
                => row[column] != DBNull.Value ? Convert.ToDecimal(row[column]) : null;
                
            // Used for the integer-coded fields, IndicadorDoacao and CredPresZFM_Tipo. A NULL
            // stays null instead of becoming 0.
            int? ToNullableInt(string column) 
                => row[column] != DBNull.Value ? Convert.ToInt32(row[column]) : null;

            // Used for code and period columns. A NULL stays null, and any other value is taken
            // through ToString.
            string? ToNullableString(string column) 
                => row[column] != DBNull.Value ? row[column].ToString() : null;

            // ID, NFItenID, NotaFiscalID, CadastroID, BaseCalculo and ValorIBS are read with plain
            // Convert and no DBNull check. These columns are expected to hold values, and Convert
            // throws InvalidCastException on DBNull. Every key used below must be a column in the
            // SELECT list above, or the row indexer throws.
            return new ItemIBSCBS
            {
                ID = Convert.ToInt64(row["ID"]),
                GUID = row["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(row["GUID"].ToString()!),
                NFItenID = Convert.ToInt64(row["NFItenID"]),
                NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                CadastroID = Convert.ToInt32(row["CadastroID"]),
                
                CST = ToNullableString("CST"),
                ClassificacaoTributaria = ToNullableString("ClassificacaoTributaria"),
                IndicadorDoacao = ToNullableInt("IndicadorDoacao"),
                BaseCalculo = Convert.ToDecimal(row["BaseCalculo"]),
                ValorIBS = Convert.ToDecimal(row["ValorIBS"]),

                AliqIBSUF = ToNullableDecimal("AliqIBSUF"),
                ValorIBSUF = ToNullableDecimal("ValorIBSUF"),
                IBSUF_Dif = ToNullableDecimal("IBSUF_Dif"),
                IBSUF_PercDif = ToNullableDecimal("IBSUF_PercDif"),
                IBSUF_Dev = ToNullableDecimal("IBSUF_Dev"),
                IBSUF_PercRed = ToNullableDecimal("IBSUF_PercRed"),

                AliqIBSMun = ToNullableDecimal("AliqIBSMun"),
                ValorIBSMun = ToNullableDecimal("ValorIBSMun"),
                IBSMun_Dif = ToNullableDecimal("IBSMun_Dif"),
                IBSMun_PercDif = ToNullableDecimal("IBSMun_PercDif"),
                IBSMun_Dev = ToNullableDecimal("IBSMun_Dev"),
                IBSMun_PercRed = ToNullableDecimal("IBSMun_PercRed"),

                AliqCBS = ToNullableDecimal("AliqCBS"),
                ValorCBS = ToNullableDecimal("ValorCBS"),
                CBS_Dif = ToNullableDecimal("CBS_Dif"),
                CBS_PercDif = ToNullableDecimal("CBS_PercDif"),
                CBS_Dev = ToNullableDecimal("CBS_Dev"),
                CBS_PercRed = ToNullableDecimal("CBS_PercRed"),

                IBS_Estorno = ToNullableDecimal("IBS_Estorno"),
                CBS_Estorno = ToNullableDecimal("CBS_Estorno"),

                Mono_Qtd = ToNullableDecimal("Mono_Qtd"),
                Mono_AdRemIBS = ToNullableDecimal("Mono_AdRemIBS"),
                Mono_AdRemCBS = ToNullableDecimal("Mono_AdRemCBS"),
                Mono_ValorIBS = ToNullableDecimal("Mono_ValorIBS"),
                Mono_ValorCBS = ToNullableDecimal("Mono_ValorCBS"),

                MonoReten_Qtd = ToNullableDecimal("MonoReten_Qtd"),
                MonoReten_AdRemIBS = ToNullableDecimal("MonoReten_AdRemIBS"),
                MonoReten_ValorIBS = ToNullableDecimal("MonoReten_ValorIBS"),
                MonoReten_AdRemCBS = ToNullableDecimal("MonoReten_AdRemCBS"),
                MonoReten_ValorCBS = ToNullableDecimal("MonoReten_ValorCBS"),

                MonoRet_Qtd = ToNullableDecimal("MonoRet_Qtd"),
                MonoRet_AdRemIBS = ToNullableDecimal("MonoRet_AdRemIBS"),
                MonoRet_ValorIBS = ToNullableDecimal("MonoRet_ValorIBS"),
                MonoRet_AdRemCBS = ToNullableDecimal("MonoRet_AdRemCBS"),
                MonoRet_ValorCBS = ToNullableDecimal("MonoRet_ValorCBS"),

                MonoDif_PercIBS = ToNullableDecimal("MonoDif_PercIBS"),
                MonoDif_ValorIBS = ToNullableDecimal("MonoDif_ValorIBS"),
                MonoDif_PercCBS = ToNullableDecimal("MonoDif_PercCBS"),
                MonoDif_ValorCBS = ToNullableDecimal("MonoDif_ValorCBS"),

                Mono_TotIBSMonoItem = ToNullableDecimal("Mono_TotIBSMonoItem"),
                Mono_TotCBSMonoItem = ToNullableDecimal("Mono_TotCBSMonoItem"),

                TransfCred_ValorIBS = ToNullableDecimal("TransfCred_ValorIBS"),
                TransfCred_ValorCBS = ToNullableDecimal("TransfCred_ValorCBS"),

                AjusteCompet_CompetApur = ToNullableString("AjusteCompet_CompetApur"),
                AjusteCompet_ValorIBS = ToNullableDecimal("AjusteCompet_ValorIBS"),
                AjusteCompet_ValorCBS = ToNullableDecimal("AjusteCompet_ValorCBS"),

                TribCompraGov_AliqIBSUF = ToNullableDecimal("TribCompraGov_AliqIBSUF"),
                TribCompraGov_ValorIBSUF = ToNullableDecimal("TribCompraGov_ValorIBSUF"),
                TribCompraGov_AliqIBSMun = ToNullableDecimal("TribCompraGov_AliqIBSMun"),
                TribCompraGov_ValorIBSMun = ToNullableDecimal("TribCompraGov_ValorIBSMun"),
                TribCompraGov_AliqCBS = ToNullableDecimal("TribCompraGov_AliqCBS"),
                TribCompraGov_ValorCBS = ToNullableDecimal("TribCompraGov_ValorCBS"),

                TribReg_CSTReg = ToNullableString("TribReg_CSTReg"),
                TribReg_ClassificacaoTributariaReg = ToNullableString("TribReg_ClassificacaoTributariaReg"),
                TribReg_AliqEfetUF = ToNullableDecimal("TribReg_AliqEfetUF"),
                TribReg_ValorUF = ToNullableDecimal("TribReg_ValorUF"),
                TribReg_AliqEfetMun = ToNullableDecimal("TribReg_AliqEfetMun"),
                TribReg_ValorMun = ToNullableDecimal("TribReg_ValorMun"),
                TribReg_AliqEfetCBS = ToNullableDecimal("TribReg_AliqEfetCBS"),
                TribReg_ValorCBS = ToNullableDecimal("TribReg_ValorCBS"),

                CredPres_Base = ToNullableDecimal("CredPres_Base"),
                CredPres_Codigo = ToNullableString("CredPres_Codigo"),
                CredPres_IBS = ToNullableDecimal("CredPres_IBS"),
                CredPres_PercIBS = ToNullableDecimal("CredPres_PercIBS"),
                CredPres_IBS_CondSus = ToNullableDecimal("CredPres_IBS_CondSus"),
                CredPres_CBS = ToNullableDecimal("CredPres_CBS"),
                CredPres_PercCBS = ToNullableDecimal("CredPres_PercCBS"),
                CredPres_CBS_CondSus = ToNullableDecimal("CredPres_CBS_CondSus"),

                CredPresZFM_CompetApur = ToNullableString("CredPresZFM_CompetApur"),
                CredPresZFM_Tipo = ToNullableInt("CredPresZFM_Tipo"),
                CredPresZFM_Valor = ToNullableDecimal("CredPresZFM_Valor")
            };
        }
    }
}
