/*
 * Manages the links between users and companies in the UsersEmpresas table. It inserts a link only
 * when the pair is absent, tests whether an active link exists, and lists the companies a user can
 * reach. That list is the user's own company from Users plus the extra active links. Every method
 * reuses the one Connection created in the constructor, setting its command text and adding
 * parameters. A log entry is written only when a UsuarioBO was supplied, and a logging failure is
 * swallowed.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using UsersEmpresasModel = SyriVia.Classes.AcessoDados.Cadastros.UsersEmpresas;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class UsersEmpresas
    {
        /// <summary>
        /// One connection per instance, shared by every query this class runs.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Optional. When it is null, Insert still runs but writes no log.
        /// </summary>
        private UsuarioBO _userBO;
        private int _userEmpresaID;

        public int _UserEmpresaID { get { return _userEmpresaID; } set { _userEmpresaID = value; } }

        public UsersEmpresas(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// The IF NOT EXISTS guard makes inserting an existing pair do nothing, so calling this
        /// twice leaves one row. The check ignores Ativo, so an existing inactive link stays
        /// inactive.
        /// </summary>
        public ErrorComando Insert(int userId, int empresaId)
        {
            string strcomando = @"
                IF NOT EXISTS (
                    SELECT 1
                    FROM UsersEmpresas WITH (NOLOCK)
                    WHERE UserID = @UserID
                      AND EmpresaID = @EmpresaID
                )
                BEGIN
                    INSERT INTO UsersEmpresas (UserID, EmpresaID)
                    VALUES (@UserID, @EmpresaID)
                END";

            _cn.ComandoSQL.CommandText = strcomando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", userId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            ErrorComando retorno = _cn.ExecutaComando(false);

            // Success also covers the case where the pair already existed, so the log entry is
            // written then too.
            if (retorno.Success && _userBO != null)
            {
                TryInsertLog(userId, empresaId, $"Vinculo de acesso inserido para o usuario {userId} na empresa {empresaId}.");
            }

            return retorno;
        }

        /// <summary>
        /// Counts only active links (Ativo = 1). It returns false both when no link exists and when
        /// the query fails, so a caller cannot tell these apart.
        /// </summary>
        public bool ExistsUserEmpresa(int userId, int empresaId)
        {
            string strcomando = @"
                SELECT TOP 1 UserEmpresaID
                FROM UsersEmpresas WITH (NOLOCK)
                WHERE UserID = @UserID
                  AND EmpresaID = @EmpresaID
                  AND Ativo = 1";

            _cn.ComandoSQL.CommandText = strcomando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", userId));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));

            ErrorComando erro = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);

            return erro.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// The first part of the UNION returns the user's own company as the principal row, with a
        /// made-up UserEmpresaID of 0 and Ativo of 1. The second part adds the active extra links
        /// and leaves out the principal company, so it does not appear twice. Cancelled companies
        /// are dropped from both parts. For example, a user with EmpresaID 5 and links to 5 and 8
        /// gets row 5 (principal) first and then row 8.
        /// </summary>
        public List<UsersEmpresasModel> SelectEmpresasAtivasByUserID(int userId)
        {
            string strcomando = @"
                SELECT
                    CAST(0 AS INT) AS UserEmpresaID,
                    u.UserID,
                    e.EmpresaID,
                    CAST(1 AS BIT) AS Ativo,
                    u.DataCadastro,
                    e.NomeFantasia,
                    e.RazaoSocial,
                    e.CNPJ,
                    CAST(1 AS BIT) AS EmpresaPrincipal
                FROM Users u WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = u.EmpresaID
                WHERE u.UserID = @UserID
                  AND u.EmpresaID IS NOT NULL
                  AND ISNULL(e.Cancelada, 0) = 0

                UNION ALL

                SELECT
                    ue.UserEmpresaID,
                    ue.UserID,
                    e.EmpresaID,
                    ue.Ativo,
                    ue.DataCadastro,
                    e.NomeFantasia,
                    e.RazaoSocial,
                    e.CNPJ,
                    CAST(0 AS BIT) AS EmpresaPrincipal
                FROM UsersEmpresas ue WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = ue.EmpresaID
                INNER JOIN Users u WITH (NOLOCK) ON u.UserID = ue.UserID
                WHERE ue.UserID = @UserID
                  AND ue.Ativo = 1
                  AND ISNULL(e.Cancelada, 0) = 0
                  AND (u.EmpresaID IS NULL OR ue.EmpresaID <> u.EmpresaID)
                ORDER BY EmpresaPrincipal DESC, NomeFantasia, RazaoSocial";

            _cn.ComandoSQL.CommandText = strcomando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", userId));

            ErrorComando erro = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref erro);
            List<UsersEmpresasModel> retorno = new List<UsersEmpresasModel>();

            // Always returns a list and never null, even when the query fails.
            if (!erro.Success || dt == null || dt.Rows.Count == 0)
            {
                return retorno;
            }

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // For the principal row, DataCadastro is the user's own registration date, because
                // the first part of the query reads u.DataCadastro.
                retorno.Add(new UsersEmpresasModel()
                {
                    UserEmpresaID = int.Parse(dr["UserEmpresaID"].ToString()),
                    UserID = int.Parse(dr["UserID"].ToString()),
                    EmpresaID = int.Parse(dr["EmpresaID"].ToString()),
                    Ativo = bool.Parse(dr["Ativo"].ToString()),
                    DataCadastro = System.DateTime.Parse(dr["DataCadastro"].ToString()),
                    NomeFantasia = dr["NomeFantasia"].ToString(),
                    RazaoSocial = dr["RazaoSocial"].ToString(),
                    CNPJ = dr["CNPJ"].ToString(),
                    EmpresaPrincipal = bool.Parse(dr["EmpresaPrincipal"].ToString())
                });
            }

            return retorno;
        }

        private void TryInsertLog(int userId, int empresaId, string mensagem)
        {
            if (_userBO == null)
            {
                return;
            }

            try
            {
                Logs oLogs = new Logs(null);
                SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs
                {
                    EmpresaID = _userBO.EmpresaID ?? Utils.SyncEmpresaID,
                    CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema,
                    IDTabela = userId,
                    Tabela = "UsersEmpresas",
                    Tela = "UsersEmpresas",
                    Log = mensagem,
                    IP = string.IsNullOrWhiteSpace(_userBO.IP) ? "0.0.0.0" : _userBO.IP
                };

                oLogs.Insert(log);
            }
            catch
            {
            }
        }
    }
}
