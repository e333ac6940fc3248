/*
 * Deletes every topic link of one training through a Connection owned by the instance and returns
 * the ErrorComando that ExecutaComando reports.
 */
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class TrainingTopicsMaintenance
    {
        private readonly Connection _cn;

        public TrainingTopicsMaintenance(UsuarioBO userBO = null)
        {
            _cn = new Connection();
        }

        public ErrorComando DeleteByTreinamentoID(long treinamentoID)
        {
            // Matching no rows is not an error here; the statement simply deletes nothing.
            _cn.ComandoSQL.CommandText = @"DELETE FROM TreinamentosTopicosTreinamentos WHERE TreinamentoID = @TreinamentoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TreinamentoID", treinamentoID));
            return _cn.ExecutaComando(false);
        }

    }
}
