/*
 * Records the forced stop of an invoice cancellation and reads data about a company's latest RPS
 * submission. Every method returns early with a fixed value when `_userBO` is null. Each query
 * sets its text and parameters on the shared `_cn.ComandoSQL` command before running it through
 * `_cn`. The query methods handle errors differently: `RetornaUltimoRPS` throws, while
 * `RetornaAmbienteUltimoRPS` falls back to 2. Two private helpers build log messages prefixed with
 * `strItem`.
 */
using SyriVia.BusinessObject;
using System;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFServico
{
    public partial class NFSeCampinas_RPSRemessa
    {
        /// <summary>
        /// Para de forma forçada o cancelamento de uma fatura
        /// </summary>
        /// <param name="GUID">Guid da fatura</param>
        /// <param name="NFSeCampinas_RPSRemessaID">RPSRemessa a ser parado</param>
        public bool PararCancelamento(Guid GUID, Int64 NFSeCampinas_RPSRemessaID)
        {
            // Without a user nothing is written and false is returned, because the user's `UserID`
            // is later bound to `@CadastroID`.
            if (_userBO == null) //userBO
                return false;

            // `COL_LENGTH` checks whether the `CadastroID` column exists, so the same batch runs
            // whether or not that column is present. In both cases a log row with `NumeroLote` '0'
            // is written. The UPDATE then clears the cancel request and its reason and date
            // fields, but only while `Cancelada` = 0, so an already completed cancellation is left
            // as it is.
            string Comando = string.Format(@"
            IF COL_LENGTH('NFSeCampinas_RPSRemessaErrosRetorno', 'CadastroID') IS NOT NULL
            BEGIN
                INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno (NFSeCampinas_RPSRemessaID, Descricao, NumeroLote, CadastroID) 
                VALUES (@NFSeCampinas_RPSRemessaID, 'Cancelamento da nota fiscal parado pelo usuário.', '0', @CadastroID)
            END
            ELSE
            BEGIN
                INSERT INTO NFSeCampinas_RPSRemessaErrosRetorno (NFSeCampinas_RPSRemessaID, Descricao, NumeroLote) 
                VALUES (@NFSeCampinas_RPSRemessaID, 'Cancelamento da nota fiscal parado pelo usuário.', '0')
            END

            UPDATE NFSeCampinas_RPSRemessa SET Cancelar = 0, CanceladaID = NULL, CanceladaMotivo = NULL,
            CanceladaData = NULL, CanceladaMotivoID = NULL
            WHERE GUID = @GUID AND Cancelada = 0
            ");

            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NFSeCampinas_RPSRemessaID", NFSeCampinas_RPSRemessaID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", _userBO.UserID));
            var resultado = _cn.ExecutaComando(false);
            // True only when `ExecutaComando` reports at least one affected row.
            if (resultado.LinhasAfetadas > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns the highest `NumeroRPS` stored for the company; for example, stored numbers 5, 9
        /// and 12 give 12. Because of `NOLOCK`, rows not yet committed can also be counted.
        /// </summary>
        public Int64 RetornaUltimoRPS(int EmpresaID)
        {
            // A return of 0 means there is no user or no submission; a failed query throws.
            if (_userBO == null) //userBO
                return 0;
            try
            {
                string Comando = string.Format(@"
                        SELECT MAX(REM.NumeroRPS) AS NumeroRPS
                        FROM NFSeCampinas_RPSRemessa REM WITH (NOLOCK)
                        WHERE REM.EmpresaID = @EmpresaID");
                _cn.ComandoSQL.CommandText = Comando;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
                var Erro = new ErrorComando();
                var TabelaRetorno = _cn.ExecutaSelect(ref Erro);

                // A failed call, a null table or an empty table is treated as an error. The
                // `DataException` raised here is then wrapped by the catch below.
                if (Erro.Success && TabelaRetorno != null && TabelaRetorno.Rows.Count > 0)
                {
                    // MAX returns one row with NULL when the company has no submissions: 0.
                    return TabelaRetorno.Rows[0]["NumeroRPS"] == DBNull.Value ? 0 : (long)TabelaRetorno.Rows[0]["NumeroRPS"];
                }
                else
                    throw new System.Data.DataException(Erro.Mensagem);
            }
            catch (Exception ex)
            {
                // A failed query must not read as "no submission", or callers would reuse numbers.
                throw new InvalidOperationException("Não foi possível consultar o último número de RPS.", ex);
            }
        }

        /// <summary>
        /// Reads `TipoAmbiente` from the most recent submission, chosen by the highest
        /// `NFSeCampinas_RPSRemessaID` rather than by `NumeroRPS`. It returns 2 when there is no
        /// user, no row, a failed query or any exception, so callers cannot tell a stored 2 from a
        /// failure.
        /// </summary>
        public int RetornaAmbienteUltimoRPS(int EmpresaID)
        {
            if (_userBO == null) //userBO
                return 2;

            string Comando = @"SELECT TOP 1 REM.TipoAmbiente FROM NFSeCampinas_RPSRemessa REM WHERE REM.EmpresaID = @EmpresaID 
                                 ORDER BY REM.NFSeCampinas_RPSRemessaID DESC";
            _cn.ComandoSQL.CommandText = Comando;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));
            try
            {
                var Erro = new ErrorComando();
                var TabelaRetorno = _cn.ExecutaSelect(ref Erro);

                if (Erro.Success && TabelaRetorno != null && TabelaRetorno.Rows.Count > 0)
                {
                    // If the column is not a boxed `int`, this cast throws `InvalidCastException`,
                    // which is caught below and turned into 2.
                    return (int)TabelaRetorno.Rows[0]["TipoAmbiente"];
                }
                else
                    return 2;
            }
            catch (Exception)
            {
                return 2;
            }

        }

        /// <summary>
        /// For example, `Nome` "Cliente" gives `strItem` followed by " 'Cliente' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder Resultado = new StringBuilder();
            Resultado.Append(strItem + " '" + Nome + "' excluído.");

            return Resultado.ToString();
        }

        /// <summary>
        /// Works like `getLogDelete` but ends the message with "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder Resultado = new StringBuilder();
            Resultado.Append(strItem + " '" + Nome + "' inserido.");

            return Resultado.ToString();
        }
    }
}
