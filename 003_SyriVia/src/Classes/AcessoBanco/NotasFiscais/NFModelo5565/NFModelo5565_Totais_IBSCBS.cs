/*
 * Stores, changes, deletes and reads the IBS/CBS totals row kept for an invoice in the
 * NFModelo5565_Totais_IBSCBS table. Each method writes its SQL text and parameters into the
 * command of the one Connection built in the constructor. It then runs that command with
 * ExecutaComando for writes or ExecutaSelect for reads, and reports back through an ErrorComando
 * or a mapped data object. Insert is the only method that reads the optional session user, and the
 * only one that writes _id.
 */
using System;
using SyriVia.BusinessObject;
using TotaisIBSCBSDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais_IBSCBS;
using System.Data.SqlClient;
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Totais_IBSCBS
    {
        /// <summary>
        /// Connection shared by every method of this instance; each call sets CommandText and adds
        /// parameters on its ComandoSQL before executing.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Optional session user, read only by Insert to supply a missing CadastroID; may be null
        /// when the constructor gets no argument.
        /// </summary>
        private readonly UsuarioBO _userBO;
        /// <summary>
        /// Key of the last row inserted through this instance; Insert sets it to 0 before running
        /// and leaves it at 0 unless exactly one row comes back.
        /// </summary>
        private long _id;
        public long ID { get => _id; set => _id = value; }

        /// <summary>
        /// Passing no user is allowed, but then Insert can only succeed when the caller has already
        /// set CadastroID.
        /// </summary>
        public NFModelo5565_Totais_IBSCBS(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes by the table's own ID, not by NotaFiscalID, so the caller needs the row key, for
        /// example from Insert or SelectByNotaFiscalID; the result is whatever ExecutaComando
        /// reports.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string strSql = @"DELETE FROM NFModelo5565_Totais_IBSCBS WHERE ID = @ID";
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Inserts one totals row and writes the generated ID and GUID back onto the passed object
        /// and into ID. A missing CadastroID is returned as a failure before any SQL runs, not
        /// thrown.
        /// </summary>
        public ErrorComando Insert(TotaisIBSCBSDados classe)
        {
            // A CadastroID of 0 counts as unset and falls back to the session user's UserID; with
            // no session user it stays 0.
            if (classe.CadastroID == 0)
                classe.CadastroID = _userBO?.UserID ?? 0;

            // Still 0 means neither the caller nor the session gave a CadastroID, so the row is
            // refused without touching the database, with LinhasAfetadas -1 and the NotaFiscalID
            // in the message.
            if (classe.CadastroID == 0)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = $"CadastroID dos totais IBS/CBS não foi resolvido pela sessão. NotaFiscalID={classe.NotaFiscalID}."
                };
            }

            // NOCOUNT ON keeps row-count messages out of the batch, and OUTPUT INTO the table
            // variable captures the generated ID and GUID. The final SELECT returns them as a
            // one-row result for ExecutaSelect. GUID is not in the column list, so its value comes
            // from the table; DBNull is handled below.
            string strSql = @"SET NOCOUNT ON;
                    DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
                    INSERT INTO NFModelo5565_Totais_IBSCBS (
                        NotaFiscalID, Base_IBSCBS, Valor_IBS, Valor_IBS_UF, Valor_IBS_Mun, Valor_IBS_Total,
                        Valor_CBS, IBS_UF_Diferimento, IBS_Mun_Diferimento, CBS_Diferimento,
                        IBS_UF_Devolucao, IBS_Mun_Devolucao, CBS_Devolucao,
                        IBS_Estorno, CBS_Estorno, Total_IBS_Mono, Total_CBS_Mono,
                        IBS_CredPres, IBS_CredPresCondSus, CBS_CredPres, CBS_CredPresCondSus,
                        Total_IBS_MonoReten, Total_CBS_MonoReten, Total_IBS_MonoRet, Total_CBS_MonoRet, CadastroID)
                    OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
                    VALUES (
                        @NotaFiscalID, @Base_IBSCBS, @Valor_IBS, @Valor_IBS_UF, @Valor_IBS_Mun, @Valor_IBS_Total,
                        @Valor_CBS, @IBS_UF_Diferimento, @IBS_Mun_Diferimento, @CBS_Diferimento,
                        @IBS_UF_Devolucao, @IBS_Mun_Devolucao, @CBS_Devolucao,
                        @IBS_Estorno, @CBS_Estorno, @Total_IBS_Mono, @Total_CBS_Mono,
                        @IBS_CredPres, @IBS_CredPresCondSus, @CBS_CredPres, @CBS_CredPresCondSus,
                        @Total_IBS_MonoReten, @Total_CBS_MonoReten, @Total_IBS_MonoRet, @Total_CBS_MonoRet, @CadastroID);
                    SELECT ID, GUID FROM @Inserted;";

            _cn.ComandoSQL.CommandText = strSql;
            // Parameter names match the VALUES list one to one; each value is passed as typed on
            // the data object, so SqlParameter infers the SQL type from it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IBSCBS", classe.Base_IBSCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS", classe.Valor_IBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_UF", classe.Valor_IBS_UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_Mun", classe.Valor_IBS_Mun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_Total", classe.Valor_IBS_Total));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_CBS", classe.Valor_CBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_UF_Diferimento", classe.IBS_UF_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Mun_Diferimento", classe.IBS_Mun_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", classe.CBS_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_UF_Devolucao", classe.IBS_UF_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Mun_Devolucao", classe.IBS_Mun_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", classe.CBS_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_Mono", classe.Total_IBS_Mono));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_Mono", classe.Total_CBS_Mono));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_CredPres", classe.IBS_CredPres));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_CredPresCondSus", classe.IBS_CredPresCondSus));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_CredPres", classe.CBS_CredPres));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_CredPresCondSus", classe.CBS_CredPresCondSus));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_MonoReten", classe.Total_IBS_MonoReten));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_MonoReten", classe.Total_CBS_MonoReten));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_MonoRet", classe.Total_IBS_MonoRet));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_MonoRet", classe.Total_CBS_MonoRet));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));

            // Reset first, so a failed or ambiguous insert leaves ID at 0 rather than a key from
            // an earlier call.
            _id = 0;
            ErrorComando retorno = new ErrorComando();
            // ExecutaSelect reports its own failure through retorno, which is passed by reference
            // and may already hold Success and Mensagem on return.
            var dtb = _cn.ExecutaSelect(ref retorno);
            // Exactly one row is required. For example, a successful call that returns zero rows
            // falls to the else branch and is treated as a failure.
            if (retorno.Success && dtb != null && dtb.Rows.Count == 1)
            {
                // Copies the key onto the caller's object, so Update or Delete can follow with
                // that same object or ID.
                _id = Convert.ToInt64(dtb.Rows[0]["ID"]);
                classe.ID = _id;
                // GUID comes back through ToString and Guid.Parse; a NULL column becomes
                // Guid.Empty instead of throwing.
                classe.GUID = dtb.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dtb.Rows[0]["GUID"].ToString());
            }
            else
            {
                // Forces failure even when ExecutaSelect succeeded but the row count was wrong. A
                // message already set by ExecutaSelect is kept, and the generic one is used only
                // when none exists.
                retorno.Success = false;
                if (string.IsNullOrWhiteSpace(retorno.Mensagem))
                    retorno.Mensagem = "O insert dos totais IBS/CBS não retornou exatamente um ID/GUID.";
            }
            return retorno;
        }

        /// <summary>
        /// Rewrites every amount column of the row whose ID equals classe.ID, so the object must
        /// carry a key from Insert or SelectByNotaFiscalID. NotaFiscalID, CadastroID and GUID are
        /// not in the SET list, so they keep their inserted values.
        /// </summary>
        public ErrorComando Update(TotaisIBSCBSDados classe)
        {
            string strSql = $@"UPDATE NFModelo5565_Totais_IBSCBS SET
                        Base_IBSCBS = @Base_IBSCBS, Valor_IBS = @Valor_IBS, Valor_IBS_UF = @Valor_IBS_UF, Valor_IBS_Mun = @Valor_IBS_Mun, Valor_IBS_Total = @Valor_IBS_Total,
                        Valor_CBS = @Valor_CBS, IBS_UF_Diferimento = @IBS_UF_Diferimento, IBS_Mun_Diferimento = @IBS_Mun_Diferimento, CBS_Diferimento = @CBS_Diferimento,
                        IBS_UF_Devolucao = @IBS_UF_Devolucao, IBS_Mun_Devolucao = @IBS_Mun_Devolucao, CBS_Devolucao = @CBS_Devolucao,
                        IBS_Estorno = @IBS_Estorno, CBS_Estorno = @CBS_Estorno, Total_IBS_Mono = @Total_IBS_Mono, Total_CBS_Mono = @Total_CBS_Mono,
                        IBS_CredPres = @IBS_CredPres, IBS_CredPresCondSus = @IBS_CredPresCondSus, CBS_CredPres = @CBS_CredPres, CBS_CredPresCondSus = @CBS_CredPresCondSus,
                        Total_IBS_MonoReten = @Total_IBS_MonoReten, Total_CBS_MonoReten = @Total_CBS_MonoReten, Total_IBS_MonoRet = @Total_IBS_MonoRet, Total_CBS_MonoRet = @Total_CBS_MonoRet
                    WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_IBSCBS", classe.Base_IBSCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS", classe.Valor_IBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_UF", classe.Valor_IBS_UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_Mun", classe.Valor_IBS_Mun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IBS_Total", classe.Valor_IBS_Total));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_CBS", classe.Valor_CBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_UF_Diferimento", classe.IBS_UF_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Mun_Diferimento", classe.IBS_Mun_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", classe.CBS_Diferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_UF_Devolucao", classe.IBS_UF_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Mun_Devolucao", classe.IBS_Mun_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", classe.CBS_Devolucao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_Mono", classe.Total_IBS_Mono));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_Mono", classe.Total_CBS_Mono));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_CredPres", classe.IBS_CredPres));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_CredPresCondSus", classe.IBS_CredPresCondSus));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_CredPres", classe.CBS_CredPres));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_CredPresCondSus", classe.CBS_CredPresCondSus));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_MonoReten", classe.Total_IBS_MonoReten));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_MonoReten", classe.Total_CBS_MonoReten));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_IBS_MonoRet", classe.Total_IBS_MonoRet));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Total_CBS_MonoRet", classe.Total_CBS_MonoRet));
            // @ID drives the WHERE clause, so an ID of 0 or a stale key changes some other row or
            // none at all; the result is whatever ExecutaComando reports.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            return _cn.ExecutaComando();
        }

        /// <summary>
        /// Returns the totals for one invoice as a new data object, or null when there is none.
        /// When several rows share the NotaFiscalID, ORDER BY ID DESC with TOP 1 picks the one with
        /// the highest ID. NOLOCK lets the read see rows that are not yet committed.
        /// </summary>
        public TotaisIBSCBSDados SelectByNotaFiscalID(long notaFiscalID)
        {
            string strSql = @"SELECT TOP 1 ID, GUID, NotaFiscalID, Base_IBSCBS, Valor_IBS, Valor_IBS_UF, Valor_IBS_Mun, Valor_IBS_Total,
                                        Valor_CBS, IBS_UF_Diferimento, IBS_Mun_Diferimento, CBS_Diferimento,
                                        IBS_UF_Devolucao, IBS_Mun_Devolucao, CBS_Devolucao,
                                        IBS_Estorno, CBS_Estorno, Total_IBS_Mono, Total_CBS_Mono,
                                        IBS_CredPres, IBS_CredPresCondSus, CBS_CredPres, CBS_CredPresCondSus,
                                        Total_IBS_MonoReten, Total_CBS_MonoReten, Total_IBS_MonoRet, Total_CBS_MonoRet, CadastroID
                                FROM NFModelo5565_Totais_IBSCBS WITH (NOLOCK)
                                WHERE NotaFiscalID = @NotaFiscalID
                                ORDER BY ID DESC";

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            // The retorno filled here is never returned, so a failed select and an invoice with no
            // totals both end up as null for the caller.
            ErrorComando retorno = new ErrorComando();
            var dataset = _cn.ExecutaSelect(ref retorno);
            if (dataset != null && dataset.Rows.Count > 0)
            {
                System.Data.DataRow dr = dataset.Rows[0];
                // Only GUID tolerates DBNull. Convert.ToInt64, ToInt32 and ToDecimal throw on
                // DBNull, so every other selected column must be non-null for the mapping to
                // finish. CadastroID is read as a 32-bit integer.
                return new TotaisIBSCBSDados()
                {
                    ID = Convert.ToInt64(dr["ID"]),
                    GUID = dr["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dr["GUID"].ToString()),
                    NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                    CadastroID = Convert.ToInt32(dr["CadastroID"]),
                    Base_IBSCBS = Convert.ToDecimal(dr["Base_IBSCBS"]),
                    Valor_IBS = Convert.ToDecimal(dr["Valor_IBS"]),
                    Valor_IBS_UF = Convert.ToDecimal(dr["Valor_IBS_UF"]),
                    Valor_IBS_Mun = Convert.ToDecimal(dr["Valor_IBS_Mun"]),
                    Valor_IBS_Total = Convert.ToDecimal(dr["Valor_IBS_Total"]),
                    Valor_CBS = Convert.ToDecimal(dr["Valor_CBS"]),
                    IBS_UF_Diferimento = Convert.ToDecimal(dr["IBS_UF_Diferimento"]),
                    IBS_Mun_Diferimento = Convert.ToDecimal(dr["IBS_Mun_Diferimento"]),
                    CBS_Diferimento = Convert.ToDecimal(dr["CBS_Diferimento"]),
                    IBS_UF_Devolucao = Convert.ToDecimal(dr["IBS_UF_Devolucao"]),
                    IBS_Mun_Devolucao = Convert.ToDecimal(dr["IBS_Mun_Devolucao"]),
                    CBS_Devolucao = Convert.ToDecimal(dr["CBS_Devolucao"]),
                    IBS_Estorno = Convert.ToDecimal(dr["IBS_Estorno"]),
                    CBS_Estorno = Convert.ToDecimal(dr["CBS_Estorno"]),
                    Total_IBS_Mono = Convert.ToDecimal(dr["Total_IBS_Mono"]),
                    Total_CBS_Mono = Convert.ToDecimal(dr["Total_CBS_Mono"]),
                    IBS_CredPres = Convert.ToDecimal(dr["IBS_CredPres"]),
                    IBS_CredPresCondSus = Convert.ToDecimal(dr["IBS_CredPresCondSus"]),
                    CBS_CredPres = Convert.ToDecimal(dr["CBS_CredPres"]),
                    CBS_CredPresCondSus = Convert.ToDecimal(dr["CBS_CredPresCondSus"]),
                    Total_IBS_MonoReten = Convert.ToDecimal(dr["Total_IBS_MonoReten"]),
                    Total_CBS_MonoReten = Convert.ToDecimal(dr["Total_CBS_MonoReten"]),
                    Total_IBS_MonoRet = Convert.ToDecimal(dr["Total_IBS_MonoRet"]),
                    Total_CBS_MonoRet = Convert.ToDecimal(dr["Total_CBS_MonoRet"])
                };
            }
            // Null covers a missing or empty result; callers must check for it before reading any
            // field.
            return null;
        }
    }
}
