/*
 * Inserts, updates, deletes and reads rows of NFModelo62_itens_FUST_FUNTTEL by their ID column for
 * the data object of the same name. Each method writes its SQL and parameters into the command of
 * the instance's Connection and runs it through ExecutaSelect or ExecutaComando. Insert also
 * records the new key in the ID property and copies ID and GUID back into the passed object.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public class NFModelo62_itens_FUST_FUNTTEL
    {
        /// <summary>
        /// All methods share this connection, and each one replaces CommandText before running.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Insert resets this to 0 before running and stores the generated ID only when it
        /// succeeds, so after a failed insert ID reads 0.
        /// </summary>
        private long _id;
        public long ID
        {
            get { return _id; }
            set { _id = value; }
        }
        public NFModelo62_itens_FUST_FUNTTEL()
        {
            _cn = new Connection();
        }
        /// <summary>
        /// Removes the rows whose ID matches, and returns the ErrorComando from ExecutaComando
        /// unchanged.
        /// </summary>
        public ErrorComando Delete(long id)
        {
            string query = "DELETE FROM NFModelo62_itens_FUST_FUNTTEL WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL classe)
        {
            // ID and GUID are not in the column list, so the database supplies them; OUTPUT INTO
            // the table variable plus the final SELECT returns them as one row, and NOCOUNT keeps
            // row counts out of the result.
            string query = "SET NOCOUNT ON;" + Environment.NewLine +
                           "DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);" + Environment.NewLine +
                           "INSERT INTO NFModelo62_itens_FUST_FUNTTEL (NFItenID, NotaFiscalID, Tipo, Aliquota, BaseCalculo, Valor, CadastroID)" + Environment.NewLine +
                           "OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted" + Environment.NewLine +
                           "VALUES " + Environment.NewLine +
                           "(@NFItenID, @NotaFiscalID, @Tipo, @Aliquota, @BaseCalculo, @Valor, @CadastroID);" + Environment.NewLine +
                           "SELECT ID, GUID FROM @Inserted;";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));
            _id = 0;
            ErrorComando erroComando = new ErrorComando();
            System.Data.DataTable retorno = _cn.ExecutaSelect(ref erroComando);
            // Exactly one returned row counts as success; a failed select, a null table, or any
            // other row count becomes a failure in the else branch.
            if (erroComando.Success && retorno != null && retorno.Rows.Count == 1)
            {
                _id = Convert.ToInt64(retorno.Rows[0]["ID"]);
                classe.ID = _id;
                // A NULL GUID becomes Guid.Empty; otherwise its string form is parsed.
                classe.GUID = retorno.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(retorno.Rows[0]["GUID"].ToString());
            }
            else
            {
                erroComando.Success = false;
                // A message already set by ExecutaSelect is preserved, and the generic text is
                // used only when none exists.
                if (string.IsNullOrWhiteSpace(erroComando.Mensagem))
                    erroComando.Mensagem = "O insert de FUST/FUNTTEL não retornou exatamente um ID/GUID.";
            }
            return erroComando;
        }
        /// <summary>
        /// Only Tipo, Aliquota, BaseCalculo and Valor change, so NFItenID, NotaFiscalID and
        /// CadastroID keep their stored values; the row is chosen by classe.ID.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL classe)
        {
            string query = "UPDATE NFModelo62_itens_FUST_FUNTTEL SET " + Environment.NewLine +
                           "Tipo = @Tipo," + Environment.NewLine +
                           "Aliquota = @Aliquota," + Environment.NewLine +
                           "BaseCalculo = @BaseCalculo," + Environment.NewLine +
                           "Valor = @Valor" + Environment.NewLine +
                           "WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
            return _cn.ExecutaComando(false);
        }
        /// <summary>
        /// Returns null if the select fails or no row has that ID.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL SelectByID(long id)
        {
            // GUID and CadastroID are not selected, so the returned object does not receive them
            // from the row.
            string query = "SELECT ID, NFItenID, NotaFiscalID, Tipo, Aliquota, BaseCalculo, Valor" + Environment.NewLine +
                           "FROM NFModelo62_itens_FUST_FUNTTEL WITH (NOLOCK)" + Environment.NewLine +
                           "WHERE ID = @ID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", id));

            ErrorComando erroComando = new ErrorComando();
            DataTable result = _cn.ExecutaSelect(ref erroComando);

            if (!erroComando.Success || result == null || result.Rows.Count == 0)
                return null;

            DataRow dr = result.Rows[0];

            // The casts unbox directly, so ID, NFItenID and NotaFiscalID must arrive as bigint and
            // the three amounts as decimal; a NULL or any other type makes a cast throw, while
            // Tipo is read as text through ToString.
            return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL
            {
                ID = (long)dr["ID"],
                NFItenID = (long)dr["NFItenID"],
                NotaFiscalID = (long)dr["NotaFiscalID"],
                Tipo = dr["Tipo"].ToString(),
                Aliquota = (decimal)dr["Aliquota"],
                BaseCalculo = (decimal)dr["BaseCalculo"],
                Valor = (decimal)dr["Valor"],
            };
        }
    }
}
