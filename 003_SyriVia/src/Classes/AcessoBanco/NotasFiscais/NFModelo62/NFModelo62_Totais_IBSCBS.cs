/*
 * Reads and writes the IBS/CBS totals row of a Model 62 fiscal note in the
 * NFModelo62_Totais_IBSCBS table, converting between database rows and the data-layer object of
 * the same name. Each instance owns one Connection created in its constructor, and every method
 * sets that connection's command text, appends SqlParameters and runs it through ExecutaComando or
 * ExecutaSelect. Insert writes a row and reads back its generated ID and GUID into both the object
 * and the ID property. Update rewrites the amounts by ID, Delete removes a row by ID, and
 * SelectByNotaFiscalID loads the row for a note.
 */
using SyriVia.BusinessObject;
using System;
using System.Data;
using System.Data.SqlClient;
using NFModelo62_Totais_IBSCBSDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Camada de acesso a dados da tabela filha de totais IBS/CBS da Nota Fiscal Modelo 62.
    /// </summary>
    public class NFModelo62_Totais_IBSCBS
    {
        /// <summary>
        /// Connection whose ComandoSQL each method configures and executes; it is created per
        /// instance, not passed in.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Optional user, read only by Insert as the fallback source of CadastroID; may be null.
        /// </summary>
        private readonly UsuarioBO _userBO;
        /// <summary>
        /// Backing value for ID; Insert resets it to 0 and sets it only when the database returns
        /// exactly one new row.
        /// </summary>
        private long _id;

        public long ID
        {
            get => _id;
            set => _id = value;
        }

        /// <summary>
        /// Passing no user is allowed; Insert then records CadastroID as 0 unless the data object
        /// already carries one.
        /// </summary>
        public NFModelo62_Totais_IBSCBS(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Exclui um registro da tabela NFModelo62_Totais_IBSCBS.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            // Deletes by primary key ID, not by NotaFiscalID, so callers need the ID from Insert
            // or SelectByNotaFiscalID.
            string cmd = "DELETE FROM NFModelo62_Totais_IBSCBS WHERE ID = @ID";
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Insere um registro de totais IBS/CBS da Nota Fiscal Modelo 62.
        /// </summary>
        public ErrorComando Insert(NFModelo62_Totais_IBSCBSDados classe)
        {
            // GUID is not in the column list, so the value the database assigns is read back.
            // Routing OUTPUT through a table variable and selecting from it returns ID and GUID as
            // a normal result set, a form SQL Server also accepts when the table has enabled
            // triggers. NOCOUNT keeps row-count messages out of the result.
            string cmd = @"
                                SET NOCOUNT ON;

                                DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);

                                INSERT INTO NFModelo62_Totais_IBSCBS (NotaFiscalID, BaseCalculo, IBSUF, IBSMun, IBS, CBS, IBSUF_Diferimento, IBSMun_Diferimento, CBS_Diferimento,
                                    IBSUF_Devolucao, IBSMun_Devolucao, CBS_Devolucao, IBS_Estorno, CBS_Estorno, CadastroID)
                                OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
                                VALUES
                                    (@NotaFiscalID, @BaseCalculo, @IBSUF, @IBSMun, @IBS, @CBS, @IBSUF_Diferimento, @IBSMun_Diferimento, @CBS_Diferimento,
                                    @IBSUF_Devolucao, @IBSMun_Devolucao, @CBS_Devolucao, @IBS_Estorno, @CBS_Estorno, @CadastroID);

                                SELECT ID, GUID FROM @Inserted;";

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF", classe.IBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun", classe.IBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS", classe.IBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS", classe.CBS));
            // The deferral, return and reversal amounts are nullable; a null becomes DBNull so the
            // column is stored as NULL rather than failing parameter conversion.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Diferimento", (object)classe.IBSUF_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Diferimento", (object)classe.IBSMun_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", (object)classe.CBS_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Devolucao", (object)classe.IBSUF_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Devolucao", (object)classe.IBSMun_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", (object)classe.CBS_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", (object)classe.IBS_Estorno ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", (object)classe.CBS_Estorno ?? DBNull.Value));
            // Chooses the author: a positive CadastroID on the object wins, otherwise the
            // constructor's user, otherwise 0. Example: CadastroID 0 with a user whose UserID is
            // 17 stores 17; CadastroID 0 and no user stores 0.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID > 0 ? classe.CadastroID : (_userBO?.UserID ?? 0)));

            // Cleared before executing so that a failed insert leaves ID at 0 instead of a value
            // from an earlier insert.
            _id = 0;

            var ret = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref ret);

            // Success requires the command to succeed and return exactly one row; zero or several
            // rows are treated as failure.
            if (ret.Success && dt != null && dt.Rows.Count == 1)
            {
                _id = Convert.ToInt64(dt.Rows[0]["ID"]);
                classe.ID = _id;
                // A NULL GUID becomes Guid.Empty; otherwise the value is parsed from its string
                // form.
                classe.GUID = dt.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dt.Rows[0]["GUID"].ToString());
            }
            else
            {
                // Forces failure even when the command itself reported success, keeping any error
                // message the connection already set and adding a default one only if none exists.
                ret.Success = false;
                if (string.IsNullOrWhiteSpace(ret.Mensagem))
                    ret.Mensagem = "O insert dos totais IBS/CBS não retornou exatamente um ID/GUID.";
            }

            return ret;
        }

        /// <summary>
        /// Atualiza um registro de totais IBS/CBS da Nota Fiscal Modelo 62.
        /// </summary>
        public ErrorComando Update(NFModelo62_Totais_IBSCBSDados classe)
        {
            // NotaFiscalID and CadastroID are not in the SET list, so an update never moves the
            // totals to another note or changes who created them.
            string cmd = $@"UPDATE NFModelo62_Totais_IBSCBS SET
                                    BaseCalculo = @BaseCalculo, IBSUF = @IBSUF, IBSMun = @IBSMun, IBS = @IBS, CBS = @CBS,
                                    IBSUF_Diferimento = @IBSUF_Diferimento, IBSMun_Diferimento = @IBSMun_Diferimento, CBS_Diferimento = @CBS_Diferimento,
                                    IBSUF_Devolucao = @IBSUF_Devolucao, IBSMun_Devolucao = @IBSMun_Devolucao, CBS_Devolucao = @CBS_Devolucao,
                                    IBS_Estorno = @IBS_Estorno, CBS_Estorno = @CBS_Estorno
                                WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF", classe.IBSUF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun", classe.IBSMun));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS", classe.IBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS", classe.CBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Diferimento", (object)classe.IBSUF_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Diferimento", (object)classe.IBSMun_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Diferimento", (object)classe.CBS_Diferimento ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSUF_Devolucao", (object)classe.IBSUF_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSMun_Devolucao", (object)classe.IBSMun_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Devolucao", (object)classe.CBS_Devolucao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBS_Estorno", (object)classe.IBS_Estorno ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CBS_Estorno", (object)classe.CBS_Estorno ?? DBNull.Value));
            // The row is located solely by classe.ID; an ID of 0 or one that does not exist
            // updates nothing.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Seleciona os totais IBS/CBS de uma Nota Fiscal Modelo 62 específica.
        /// </summary>
        public NFModelo62_Totais_IBSCBSDados SelectByNotaFiscalID(long notaFiscalID)
        {
            // NOLOCK reads without shared locks, so the result can include uncommitted changes.
            // CadastroID and GUID are not selected, so the returned object leaves them at their
            // defaults.
            string cmd = @"SELECT TOP 1 ID, NotaFiscalID, BaseCalculo, IBSUF, IBSMun, IBS, CBS, IBSUF_Diferimento, IBSMun_Diferimento, CBS_Diferimento,
                                        IBSUF_Devolucao, IBSMun_Devolucao, CBS_Devolucao, IBS_Estorno, CBS_Estorno
                                FROM NFModelo62_Totais_IBSCBS WITH (NOLOCK)
                                WHERE NotaFiscalID = @NotaFiscalID";

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            var ret = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref ret);

            // A failed query and a note with no totals both yield null; the error in ret is not
            // passed to the caller.
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                // The five main amounts map NULL to 0, while the eight deferral, return and
                // reversal amounts keep NULL as null, matching how Insert and Update store them.
                var item = new NFModelo62_Totais_IBSCBSDados
                {
                    ID = Convert.ToInt64(dr["ID"]),
                    NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                    BaseCalculo = dr["BaseCalculo"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["BaseCalculo"]),
                    IBSUF = dr["IBSUF"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["IBSUF"]),
                    IBSMun = dr["IBSMun"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["IBSMun"]),
                    IBS = dr["IBS"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["IBS"]),
                    CBS = dr["CBS"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["CBS"]),
                    IBSUF_Diferimento = dr["IBSUF_Diferimento"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["IBSUF_Diferimento"]) : null,
                    IBSMun_Diferimento = dr["IBSMun_Diferimento"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["IBSMun_Diferimento"]) : null,
                    CBS_Diferimento = dr["CBS_Diferimento"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["CBS_Diferimento"]) : null,
                    IBSUF_Devolucao = dr["IBSUF_Devolucao"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["IBSUF_Devolucao"]) : null,
                    IBSMun_Devolucao = dr["IBSMun_Devolucao"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["IBSMun_Devolucao"]) : null,
                    CBS_Devolucao = dr["CBS_Devolucao"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["CBS_Devolucao"]) : null,
                    IBS_Estorno = dr["IBS_Estorno"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["IBS_Estorno"]) : null,
                    CBS_Estorno = dr["CBS_Estorno"] != DBNull.Value ? (decimal?)Convert.ToDecimal(dr["CBS_Estorno"]) : null
                };

                return item;
            }

            return null;
        }
    }
}
