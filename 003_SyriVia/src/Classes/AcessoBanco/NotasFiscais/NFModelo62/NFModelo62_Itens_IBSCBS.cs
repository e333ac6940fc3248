/*
 * Writes IBS/CBS tax item objects to the NFModelo62_Itens_IBSCBS table with parameterized SQL, and
 * supports insert, update and delete by ID. Each instance creates one Connection in its
 * constructor. Every method sets that connection's command text and appends parameters to its
 * ComandoSQL, then runs ExecutaComando or ExecutaSelect. Insert is the only method that reads
 * results back: it takes the database-generated ID and GUID from a one-row result, keeps the ID in
 * this instance and copies both onto the object passed in. All three methods return an
 * ErrorComando.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public class NFModelo62_Itens_IBSCBS
    {
        /// <summary>
        /// All methods of this instance share this connection, and each call writes its command
        /// text and parameters into the same ComandoSQL object.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Holds the ID produced by the last Insert call on this instance. Insert resets it to 0
        /// before running, so it stays 0 when the insert does not return exactly one row.
        /// </summary>
        private long _id;

        /// <summary>
        /// Exposes _id. After a successful Insert it equals the ID that was also written to the
        /// inserted object's ID.
        /// </summary>
        public long ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The connection is created once per instance, so every later call on the same instance
        /// goes through that one Connection object.
        /// </summary>
        public NFModelo62_Itens_IBSCBS()
        {
            _cn = new Connection();
        }

        /// <summary>
        /// Removes the row whose ID matches the given id. The result of ExecutaComando(false) is
        /// returned unchanged, so the caller gets whatever success and message it reports.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string cmdSql = "DELETE FROM NFModelo62_Itens_IBSCBS WHERE ID = @ID";
            _cn.ComandoSQL.CommandText = cmdSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Inserts one row from the given object and, on success, fills the object's ID and GUID
        /// with the values the database generated for that row.
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS classe)
        {
            // SET NOCOUNT ON stops the INSERT from sending a row-count message, so the final
            // SELECT is the result set that comes back. OUTPUT ... INTO @Inserted captures the new
            // ID and GUID in a table variable, which SQL Server allows even when the target table
            // has triggers, unlike a bare OUTPUT clause. GUID is not in the column list, so its
            // value comes from the table's own definition.
            string cmdSql = $@"
                                SET NOCOUNT ON;

                                DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);

                                INSERT INTO NFModelo62_Itens_IBSCBS (NFItenID, NotaFiscalID, CST, ClassificacaoTrib, IndicadorDoacao, BaseCalculo, ValorIBS, AliqIBSUF, ValorIBSUF, IBSUF_Diferimento, IBSUF_Devolucao,
                                    AliqIBSMun, ValorIBSMun, IBSMun_Diferimento, IBSMun_Devolucao, AliqCBS, ValorCBS, CBS_Diferimento, CBS_Devolucao,
                                    TribGov_AliqIBSUF, TribGov_ValorIBSUF, TribGov_AliqIBSMun, TribGov_ValorIBSMun, TribGov_AliqCBS, TribGov_ValorCBS,
                                    CSTReg, ClassTribReg, AliqEfetUF, ValorUF, AliqEfetMun, ValorMun, AliqEfetCBS, ValorCBSReg, IBS_Estorno, CBS_Estorno, CBS_PercRed, IBSUF_PercRed, IBSMun_PercRed, CadastroID)
                                OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
                                VALUES
                                    (@NFItenID, @NotaFiscalID, @CST, @ClassificacaoTrib, @IndicadorDoacao, @BaseCalculo, @ValorIBS, @AliqIBSUF, @ValorIBSUF, @IBSUF_Diferimento, @IBSUF_Devolucao,
                                    @AliqIBSMun, @ValorIBSMun, @IBSMun_Diferimento, @IBSMun_Devolucao, @AliqCBS, @ValorCBS, @CBS_Diferimento, @CBS_Devolucao,
                                    @TribGov_AliqIBSUF, @TribGov_ValorIBSUF, @TribGov_AliqIBSMun, @TribGov_ValorIBSMun, @TribGov_AliqCBS, @TribGov_ValorCBS,
                                    @CSTReg, @ClassTribReg, @AliqEfetUF, @ValorUF, @AliqEfetMun, @ValorMun, @AliqEfetCBS, @ValorCBSReg, @IBS_Estorno, @CBS_Estorno, @CBS_PercRed, @IBSUF_PercRed, @IBSMun_PercRed, @CadastroID);

                                SELECT ID, GUID FROM @Inserted;";

            _cn.ComandoSQL.CommandText = cmdSql;

            // NFItenID, NotaFiscalID, CST, ClassificacaoTrib, BaseCalculo, ValorIBS and CadastroID
            // are passed as they are, with no DBNull fallback. All the other fields fall back to
            // SQL NULL when unset.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoTrib", classe.ClassificacaoTrib));
            // The DBNull fallback is needed because ADO.NET treats a parameter whose Value is null
            // as not supplied, and the command then fails. For example, a null IndicadorDoacao is
            // sent as DBNull.Value and stored as NULL in that column.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDoacao", classe.IndicadorDoacao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBS", classe.ValorIBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSUF", classe.AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSUF", classe.ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Diferimento", classe.IBSUF_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Devolucao", classe.IBSUF_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSMun", classe.AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSMun", classe.ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Diferimento", classe.IBSMun_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Devolucao", classe.IBSMun_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqCBS", classe.AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBS", classe.ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", classe.CBS_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", classe.CBS_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqIBSUF", classe.TribGov_AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorIBSUF", classe.TribGov_ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqIBSMun", classe.TribGov_AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorIBSMun", classe.TribGov_ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqCBS", classe.TribGov_AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorCBS", classe.TribGov_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSTReg", classe.CSTReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassTribReg", classe.ClassTribReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetUF", classe.AliqEfetUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUF", classe.ValorUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetMun", classe.AliqEfetMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorMun", classe.ValorMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetCBS", classe.AliqEfetCBS ?? (object)DBNull.Value));
            // This line also adds @IBS_Estorno after @ValorCBSReg. Removing or splitting it
            // carelessly would leave the statement's @IBS_Estorno placeholder without a value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBSReg", classe.ValorCBSReg ?? (object)DBNull.Value)); _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercRed", classe.CBS_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercRed", classe.IBSUF_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercRed", classe.IBSMun_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));

            // Reset before executing, so a failed or unexpected insert never leaves the ID of an
            // earlier insert on this instance.
            _id = 0;
            ErrorComando retorno = new ErrorComando();
            // retorno is passed by reference so the select can report its outcome in it. Its
            // Success is then checked together with the returned table and its row count.
            DataTable dt = _cn.ExecutaSelect(ref retorno);
            // Only exactly one returned row counts as success. Zero rows, several rows, a null
            // table or an unsuccessful select all go to the else branch.
            if (retorno.Success && dt != null && dt.Rows.Count == 1)
            {
                _id = Convert.ToInt64(dt.Rows[0]["ID"]);
                classe.ID = _id;
                // A NULL GUID becomes Guid.Empty instead of reaching Guid.Parse. Otherwise the
                // value's string form is parsed back into a Guid.
                classe.GUID = dt.Rows[0]["GUID"] is DBNull ? Guid.Empty : Guid.Parse(dt.Rows[0]["GUID"].ToString());
            }
            else
            {
                // Forced to false because the select itself may have succeeded yet returned no row
                // or several rows.
                retorno.Success = false;

                // A message already set by the select is kept, so a database error text is not
                // overwritten by the generic message below.
                if (string.IsNullOrWhiteSpace(retorno.Mensagem))
                {
                    retorno.Mensagem = "O insert de IBS/CBS não retornou exatamente um ID/GUID.";
                }
            }

            return retorno;
        }

        /// <summary>
        /// Overwrites the tax fields of the row identified by classe.ID with the object's current
        /// values. NFItenID, NotaFiscalID, CadastroID and GUID are not in the SET list, so an
        /// update never changes those columns.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS classe)
        {
            string cmdSql = $@"UPDATE NFModelo62_Itens_IBSCBS SET
                                    CST = @CST, ClassificacaoTrib = @ClassificacaoTrib, IndicadorDoacao = @IndicadorDoacao, BaseCalculo = @BaseCalculo, ValorIBS = @ValorIBS, AliqIBSUF = @AliqIBSUF, ValorIBSUF = @ValorIBSUF, IBSUF_Diferimento = @IBSUF_Diferimento, IBSUF_Devolucao = @IBSUF_Devolucao,
                                    AliqIBSMun = @AliqIBSMun, ValorIBSMun = @ValorIBSMun, IBSMun_Diferimento = @IBSMun_Diferimento, IBSMun_Devolucao = @IBSMun_Devolucao, AliqCBS = @AliqCBS, ValorCBS = @ValorCBS, CBS_Diferimento = @CBS_Diferimento, CBS_Devolucao = @CBS_Devolucao,
                                    TribGov_AliqIBSUF = @TribGov_AliqIBSUF, TribGov_ValorIBSUF = @TribGov_ValorIBSUF, TribGov_AliqIBSMun = @TribGov_AliqIBSMun, TribGov_ValorIBSMun = @TribGov_ValorIBSMun, TribGov_AliqCBS = @TribGov_AliqCBS, TribGov_ValorCBS = @TribGov_ValorCBS,
                                    CSTReg = @CSTReg, ClassTribReg = @ClassTribReg, AliqEfetUF = @AliqEfetUF, ValorUF = @ValorUF, AliqEfetMun = @AliqEfetMun, ValorMun = @ValorMun, AliqEfetCBS = @AliqEfetCBS, ValorCBSReg = @ValorCBSReg, IBS_Estorno = @IBS_Estorno, CBS_Estorno = @CBS_Estorno,
                                    CBS_PercRed = @CBS_PercRed, IBSUF_PercRed = @IBSUF_PercRed, IBSMun_PercRed = @IBSMun_PercRed
                                WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = cmdSql;

            // Null handling matches Insert. A field with the DBNull fallback is written as NULL
            // when unset, which clears any value stored earlier in that column.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoTrib", classe.ClassificacaoTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDoacao", classe.IndicadorDoacao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBS", classe.ValorIBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSUF", classe.AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSUF", classe.ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Diferimento", classe.IBSUF_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Devolucao", classe.IBSUF_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqIBSMun", classe.AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorIBSMun", classe.ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Diferimento", classe.IBSMun_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Devolucao", classe.IBSMun_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqCBS", classe.AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBS", classe.ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", classe.CBS_Diferimento ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", classe.CBS_Devolucao ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqIBSUF", classe.TribGov_AliqIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorIBSUF", classe.TribGov_ValorIBSUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqIBSMun", classe.TribGov_AliqIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorIBSMun", classe.TribGov_ValorIBSMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_AliqCBS", classe.TribGov_AliqCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TribGov_ValorCBS", classe.TribGov_ValorCBS ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CSTReg", classe.CSTReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassTribReg", classe.ClassTribReg ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetUF", classe.AliqEfetUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUF", classe.ValorUF ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetMun", classe.AliqEfetMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorMun", classe.ValorMun ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqEfetCBS", classe.AliqEfetCBS ?? (object)DBNull.Value));
            // This line also adds @IBS_Estorno, matching the IBS_Estorno = @IBS_Estorno assignment
            // in the SET list.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCBSReg", classe.ValorCBSReg ?? (object)DBNull.Value)); _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", classe.IBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", classe.CBS_Estorno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_PercRed", classe.CBS_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_PercRed", classe.IBSUF_PercRed ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_PercRed", classe.IBSMun_PercRed ?? (object)DBNull.Value));
            // @ID comes from classe.ID, which Insert fills in. The object must therefore carry the
            // ID of an existing row for the update to reach it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            // Returns the ExecutaComando result without reading anything back, so unlike Insert
            // the object passed in is left unchanged.
            return _cn.ExecutaComando(false);
        }
    }
}
