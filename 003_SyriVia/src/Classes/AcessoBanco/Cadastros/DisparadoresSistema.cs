using SyriVia.BusinessObject;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Each instance holds one connection and one command; the methods replace its text, so an
    /// instance should not be shared between concurrent callers.
    /// </summary>
    public class DisparadoresSistema
    {
        private Connection _cn;
        private UsuarioBO _userBO;

        /// <summary>
        /// The user is optional here, but every method returns false while it is null.
        /// </summary>
        public DisparadoresSistema(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Método responsável por atualizar o registro da tabela DisparadoresSistema com o parâmetro de ativação do shell do windows para realizar o restart do IIS.
        /// </summary>        
        /// <param name="ReniciarIISSQL">Parâmetro que ativa o shell do windows para realizar o restart do IIS.</param>
        /// <returns>False caso o usuário seja null e true caso o update seja efetuado!</returns>
        public bool UpdateReniciarIISSQL(bool ReniciarIISSQL)
        {
            // Without a user the flag is neither written nor checked, and the caller gets the same
            // false as a failed update.
            if (_userBO == null)
            {
                return false;
            }

            // The UPDATE has no WHERE clause, so it writes every row of DisparadoresSistema; the
            // table is treated as a single global row of flags shared by all users.
            string sql = string.Format(@"UPDATE DisparadoresSistema SET ReniciarIISSQL = @ReniciarIISSQL");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReniciarIISSQL", ReniciarIISSQL));
            // Returns false when no row exists, since the UPDATE never inserts one; the flag can
            // only be set after the row has been created elsewhere.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Método responsável por consultar o registro da tabela DisparadoresSistema com o parâmetro de ativação do shell do windows para realizar o restart do IIS.
        /// </summary>        
        /// <returns>False caso o usuário seja null ou a consulta falhe; caso contrário, o valor de ReniciarIISSQL.</returns>
        public bool SelectReniciarIISSQL()
        {
            // A missing user, a failed query and a stored false all return false, so callers
            // cannot tell them apart.
            if (_userBO == null)
            {
                return false;
            }

            // NOLOCK reads without waiting on writers, so a flag being changed concurrently may be
            // seen before its transaction commits.
            string sql = string.Format(@"SELECT ReniciarIISSQL FROM DisparadoresSistema WITH (NOLOCK)");

            _cn.ComandoSQL.CommandText = sql;
            ErrorComando erroComand = new ErrorComando();
            // The select reuses the same command object as the updates, so any parameters added
            // earlier on this instance stay on it.
            DataTable dt = _cn.ExecutaSelect(ref erroComand);

            // Only the first row is read; with several rows the result depends on the order SQL
            // Server returns them.
            if (erroComand.Success && dt != null && dt.Rows.Count > 0)
            {
                // The cast assumes a non-null bit column; a DBNull value would throw
                // InvalidCastException here instead of returning false.
                return (bool)dt.Rows[0]["ReniciarIISSQL"];
            }

            return false;
        }

        /// <summary>
        /// Método responsável por atualizar o registro da tabela DisparadoresSistema com o parâmetro de ativação do shell do windows para reprocessar registros com CodigoCidade = 0.
        /// </summary>        
        /// <param name="CorrigirMunicipios">Parâmetro que ativa o shell do windows para reprocessar registros com CodigoCidade = 0.</param>
        /// <returns>False caso o usuário seja null e true caso o update seja efetuado!</returns>
        public bool UpdateCorrigirMunicipios(bool CorrigirMunicipios)
        {
            if (_userBO == null)
            {
                return false;
            }

            string sql = string.Format(@"UPDATE DisparadoresSistema SET CorrigirMunicipios = @CorrigirMunicipios");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CorrigirMunicipios", CorrigirMunicipios));
            // Same single-row assumption as the IIS restart flag: zero affected rows means no row
            // exists.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Método responsável por consultar o registro da tabela DisparadoresSistema com o parâmetro de ativação do shell do windows para reprocessar registros com CodigoCidade = 0.
        /// </summary>        
        /// <returns>False caso o usuário seja null ou a consulta falhe; caso contrário, o valor de CorrigirMunicipios.</returns>
        public bool SelectCorrigirMunicipios()
        {
            if (_userBO == null)
            {
                return false;
            }

            string sql = string.Format(@"SELECT CorrigirMunicipios FROM DisparadoresSistema WITH (NOLOCK)");

            _cn.ComandoSQL.CommandText = sql;
            ErrorComando erroComand = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroComand);

            if (erroComand.Success && dt != null && dt.Rows.Count > 0)
            {
                return (bool)dt.Rows[0]["CorrigirMunicipios"];
            }

            return false;
        }

        /// <summary>
        /// Método responsável por atualizar o registro da tabela DisparadoresSistema com o parâmetro para disparar envios de NFSe a partir do SyncNFeWin.
        /// </summary>        
        /// <param name="EnviarNFSe">Parâmetro para disparar envio de NFSe a partir do SyncNFeWin.</param>
        /// <returns>False caso o usuário seja null e true caso o update seja efetuado!</returns>
        public bool UpdateEnviarNFSe(bool EnviarNFSe)
        {
            if (_userBO == null)
            {
                return false;
            }

            string sql = string.Format(@"UPDATE DisparadoresSistema SET EnviarNFSe = @EnviarNFSe");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnviarNFSe", EnviarNFSe));
            // Setting true only asks the service to send; this call does not wait for any invoice
            // to be sent.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Método responsável por consultar o registro da tabela DisparadoresSistema com o parâmetro para disparar envios de NFSe a partir do SyncNFeWin.
        /// </summary>        
        /// <returns>False caso o usuário seja null ou a consulta falhe; caso contrário, o valor de EnviarNFSe.</returns>
        public bool SelectEnviarNFSe()
        {
            if (_userBO == null)
            {
                return false;
            }

            string sql = string.Format(@"SELECT EnviarNFSe FROM DisparadoresSistema WITH (NOLOCK)");

            _cn.ComandoSQL.CommandText = sql;
            ErrorComando erroComand = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erroComand);

            if (erroComand.Success && dt != null && dt.Rows.Count > 0)
            {
                return (bool)dt.Rows[0]["EnviarNFSe"];
            }

            return false;
        }
    }
}
