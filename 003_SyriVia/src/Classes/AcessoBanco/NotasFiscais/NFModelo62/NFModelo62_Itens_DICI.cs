/*
 * Reads and writes rows of the NFModelo62_Itens_DICI table for the data object of the same name in
 * the AcessoDados namespace. Each method loads its SQL text and parameters into the one command
 * held by the instance's Connection. It then runs the command through ExecutaSelect or
 * ExecutaComando and turns the result into an ErrorComando or an object. Insert copies the new
 * row's NFItenDiciID and GUID back into the passed item. Update needs that ID for its WHERE
 * clause, and SelectByNotaFiscalIDNFItenID rebuilds an item from a note ID and an item ID.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
	public class NFModelo62_Itens_DICI
	{
        /// <summary>
        /// All methods share one connection and its one command, and each method overwrites the
        /// command text and parameters, so calls on the same instance must not overlap.
        /// </summary>
        private readonly Connection _cn;

        public NFModelo62_Itens_DICI()
        {
            _cn = new Connection();
        }

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_DICI item)
        {
            // NFItenDiciID and GUID are left out of the column list, so the database supplies
            // both; OUTPUT captures them into the table variable and the final SELECT returns them
            // as a single row, while NOCOUNT keeps row-count messages out of the result.
            const string query = @"SET NOCOUNT ON;
                DECLARE @Inserted TABLE (NFItenDiciID BIGINT, GUID UNIQUEIDENTIFIER);
                INSERT INTO NFModelo62_Itens_DICI
                (NotaFiscalID, NFItenID, GrupoDiciBanda, QtdeDiciBanda, GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia, CadastroID)
                OUTPUT INSERTED.NFItenDiciID, INSERTED.GUID INTO @Inserted
                VALUES
                (@NotaFiscalID, @NFItenID, @GrupoDiciBanda, @QtdeDiciBanda, @GrupoDiciTipoProduto, @GrupoDiciMeioAcesso, @GrupoDiciTipoAtendimento, @GrupoDiciTipoTecnologia, @CadastroID);
                SELECT NFItenDiciID, GUID FROM @Inserted;";

            _cn.ComandoSQL.CommandText = query;
            // Clearing first keeps parameters from an earlier call on the shared command from
            // being sent again with this query.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", item.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", item.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciBanda", item.GrupoDiciBanda));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeDiciBanda", item.QtdeDiciBanda));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", item.GrupoDiciTipoProduto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", item.GrupoDiciMeioAcesso));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", item.GrupoDiciTipoAtendimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", item.GrupoDiciTipoTecnologia));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID));

            long novoID = 0;
            ErrorComando erro = new ErrorComando();
            // ExecutaSelect fills erro by reference, so both erro and the returned table are
            // checked below.
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Only exactly one row counts as success; for example, Success true with 0 rows falls
            // to the else branch, becomes a failure, and leaves item's ID and GUID untouched.
            if (erro.Success && dt != null && dt.Rows.Count == 1)
            {
                novoID = Convert.ToInt64(dt.Rows[0]["NFItenDiciID"]);
                item.NFItenDiciID = novoID;
                // A NULL GUID becomes Guid.Empty; otherwise the column's text form is parsed back
                // into a Guid.
                item.GUID = dt.Rows[0]["GUID"] == DBNull.Value
                    ? Guid.Empty
                    : Guid.Parse(dt.Rows[0]["GUID"].ToString());
            }
            else
            {
                // A message already set by ExecutaSelect is kept, and the generic text is added
                // only when none exists.
                erro.Success = false;
                if (string.IsNullOrWhiteSpace(erro.Mensagem))
                    erro.Mensagem = "O insert de DICI não retornou exatamente um ID/GUID.";
            }

            return erro;
        }

        /// <summary>
        /// Overwrites every column except NFItenDiciID and GUID on the row whose NFItenDiciID
        /// matches the item, so the item must carry the ID assigned by Insert or read by the select
        /// method.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_DICI item)
        {
            const string query = @"UPDATE NFModelo62_Itens_DICI SET
                    NotaFiscalID = @NotaFiscalID,
                    NFItenID = @NFItenID,
                    GrupoDiciBanda = @GrupoDiciBanda,
                    QtdeDiciBanda = @QtdeDiciBanda,
                    GrupoDiciTipoProduto = @GrupoDiciTipoProduto,
                    GrupoDiciMeioAcesso = @GrupoDiciMeioAcesso,
                    GrupoDiciTipoAtendimento = @GrupoDiciTipoAtendimento,
                    GrupoDiciTipoTecnologia = @GrupoDiciTipoTecnologia,
                    CadastroID = @CadastroID
                WHERE NFItenDiciID = @NFItenDiciID";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", item.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", item.NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciBanda", item.GrupoDiciBanda));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeDiciBanda", item.QtdeDiciBanda));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", item.GrupoDiciTipoProduto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", item.GrupoDiciMeioAcesso));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", item.GrupoDiciTipoAtendimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", item.GrupoDiciTipoTecnologia));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenDiciID", item.NFItenDiciID));

            // The ErrorComando from ExecutaComando is returned unchanged to the caller.
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns null both when the query fails and when no row matches, so the return value
        /// alone does not tell the two cases apart.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_DICI SelectByNotaFiscalIDNFItenID(long notaFiscalID, long nfItemID)
        {
            // When several rows share the same note and item IDs, TOP 1 with ORDER BY NFItenDiciID
            // ASC picks the one with the lowest ID; NOLOCK reads without waiting on locks and can
            // see uncommitted rows.
            const string query = @"
                SELECT TOP 1
                       d.NFItenDiciID,
                       d.GUID,
                       d.NotaFiscalID,
                       d.NFItenID,
                       d.GrupoDiciBanda,
                       d.QtdeDiciBanda,
                       d.GrupoDiciTipoProduto,
                       d.GrupoDiciMeioAcesso,
                       d.GrupoDiciTipoAtendimento,
                       d.GrupoDiciTipoTecnologia,
                       d.CadastroID,
                       d.DataCadastro
                FROM NFModelo62_Itens_DICI d WITH (NOLOCK)
                WHERE d.NotaFiscalID = @NotaFiscalID
                  AND d.NFItenID = @NFItenID
                ORDER BY d.NFItenDiciID ASC";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", nfItemID));

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (!erro.Success || dt == null || dt.Rows.Count == 0)
                return null;

            DataRow dr = dt.Rows[0];
            // The three ID columns are converted with no NULL check; the other integer columns
            // turn NULL into 0, and DataCadastro turns NULL into DateTime.MinValue.
            return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_DICI
            {
                NFItenDiciID = Convert.ToInt64(dr["NFItenDiciID"]),
                GUID = dr["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dr["GUID"].ToString()),
                NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]),
                NFItenID = Convert.ToInt64(dr["NFItenID"]),
                GrupoDiciBanda = dr["GrupoDiciBanda"] == DBNull.Value ? 0 : Convert.ToInt32(dr["GrupoDiciBanda"]),
                QtdeDiciBanda = dr["QtdeDiciBanda"] == DBNull.Value ? 0 : Convert.ToInt32(dr["QtdeDiciBanda"]),
                GrupoDiciTipoProduto = dr["GrupoDiciTipoProduto"] == DBNull.Value ? 0 : Convert.ToInt32(dr["GrupoDiciTipoProduto"]),
                GrupoDiciMeioAcesso = dr["GrupoDiciMeioAcesso"] == DBNull.Value ? 0 : Convert.ToInt32(dr["GrupoDiciMeioAcesso"]),
                GrupoDiciTipoAtendimento = dr["GrupoDiciTipoAtendimento"] == DBNull.Value ? 0 : Convert.ToInt32(dr["GrupoDiciTipoAtendimento"]),
                GrupoDiciTipoTecnologia = dr["GrupoDiciTipoTecnologia"] == DBNull.Value ? 0 : Convert.ToInt32(dr["GrupoDiciTipoTecnologia"]),
                CadastroID = dr["CadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["CadastroID"]),
                DataCadastro = dr["DataCadastro"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(dr["DataCadastro"])
            };
        }
	}
}
