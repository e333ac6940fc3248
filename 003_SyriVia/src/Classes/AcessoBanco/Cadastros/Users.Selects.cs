/*
 * Reads single user records from the Users table through the shared command object _cn. Each
 * lookup sets ComandoSQL.CommandText, adds its parameters and runs ExecutaSelect with an
 * ErrorComando. Only the first returned row is turned into a Classes.AcessoDados.Cadastros.Users
 * object, and the lookup returns null when the call reports failure or finds no rows. The ID and
 * GUID lookups map columns inline, while the login lookups hand the row to BuildUserFromRow, and
 * SelectByLogin passes that result with an IP on to BuildUsuarioBOFromUser. Two static helpers
 * turn loosely typed status and access-type filter values into nullable values, where null means
 * no filtering.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Users
    {
        /// <summary>
        /// Maps a status filter to a nullable flag: "1" gives true and "0" gives false. Null, an
        /// empty or blank value, "0,1" (both states together) and any other text all give null,
        /// meaning no filtering by status.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            if (statusValue == null)
                return null;

            // The value is read as a string through SNExtensions.GetValue with an empty default
            // and trimmed, so " 1 " is handled the same as "1".
            string status = SNExtensions.GetValue<string>(statusValue, "").Trim();

            if (string.IsNullOrEmpty(status) || status == "0,1")
                return null;

            if (status == "1")
                return true;

            if (status == "0")
                return false;

            // Unrecognised text such as "2" or "yes" falls through to null rather than raising an
            // error, so it is treated the same as having no status filter at all.
            return null;
        }

        /// <summary>
        /// Accepts only the access types 1 and 2, returned as an int; null, blank, non-numeric text
        /// and any other number yield null. For example " 2 " trims to "2" and returns 2, while "3"
        /// parses but is rejected and gives null.
        /// </summary>
        private static int? NormalizeTipoAcessoFilter(object tipoAcessoValue)
        {
            if (tipoAcessoValue == null)
                return null;

            string raw = SNExtensions.GetValue<string>(tipoAcessoValue, "").Trim();

            if (string.IsNullOrEmpty(raw))
                return null;

            // TryParse keeps text such as "abc" from throwing; such input simply leaves the result
            // null.
            if (int.TryParse(raw, out int tipo))
            {
                if (tipo == 1 || tipo == 2)
                    return tipo;
            }

            return null;
        }

        /// <summary>
        /// Loads one user by primary key together with the name of the user referenced by
        /// CadastroID, or returns null when the query fails or no row matches.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByID(Int32 UserID)
        {
            // String.Format is called with no arguments, so the text passes through unchanged, and
            // any literal brace added to this query would have to be doubled. The LEFT JOIN keeps
            // the user even when CadastroID points to no existing user; the Cadastro column then
            // comes back as DBNull and maps to an empty string.
            string sql = String.Format(@"
				SELECT u.UserID, u.EmpresaID, u.Login, u.Senha, u.Ativo, u.GUID, u.Nome, u.UserPrincipal, 
                u.Recovery, u.RecoveryGUID, u.RecoveryData, u.Confirmado, u.ConfirmadoGUID, u.ConfirmadoDataValidade, 
                u.Thumb_Imagem, u.Thumb_ImagemNome, u.Thumb_ImagemExtencao, u.Thumb_ImagemTamanho, u.CadastroID, u.DataCadastro,
                uc.Nome as Cadastro, u.TipoAcesso, u.CNPJCPF
				FROM Users u WITH (NOLOCK) 
                LEFT JOIN Users uc WITH (NOLOCK) ON uc.UserID = u.CadastroID  
                WHERE u.UserID = @UserID");

            _cn.ComandoSQL.CommandText = sql;
            // The ID is sent as a SQL parameter on the shared _cn.ComandoSQL rather than spliced
            // into the text; every method here writes its query and parameters into this same
            // command object.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", UserID));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // A failed call and a missing user both lead to null, so callers cannot tell them
            // apart from the return value alone.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Nullable columns are detected by ToString() returning an empty string, which is
                // what DBNull gives: an EmpresaID of DBNull becomes null, while 7 is unboxed to 7,
                // and Thumb_ImagemTamanho falls back to 0 instead of null. Columns read with a
                // direct cast, such as Ativo, GUID, CadastroID and DataCadastro, must be non-null,
                // because unboxing DBNull throws InvalidCastException. UserID and TipoAcesso go
                // through text and Int32.Parse, so any column whose text is an integer is
                // accepted.
                Classes.AcessoDados.Cadastros.Users obj = new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = Int32.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = dt.Rows[0]["EmpresaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["EmpresaID"],
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = (Boolean)dt.Rows[0]["Ativo"],
                    GUID = (System.Guid)dt.Rows[0]["GUID"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UserPrincipal = (Boolean)dt.Rows[0]["UserPrincipal"],
                    Recovery = (Boolean)dt.Rows[0]["Recovery"],
                    RecoveryGUID = dt.Rows[0]["RecoveryGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["RecoveryGUID"],
                    RecoveryData = dt.Rows[0]["RecoveryData"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["RecoveryData"],
                    Confirmado = (Boolean)dt.Rows[0]["Confirmado"],
                    ConfirmadoGUID = dt.Rows[0]["ConfirmadoGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["ConfirmadoGUID"],
                    ConfirmadoDataValidade = dt.Rows[0]["ConfirmadoDataValidade"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["ConfirmadoDataValidade"],
                    Thumb_Imagem = dt.Rows[0]["Thumb_Imagem"].ToString(),
                    Thumb_ImagemNome = dt.Rows[0]["Thumb_ImagemNome"].ToString(),
                    Thumb_ImagemExtencao = dt.Rows[0]["Thumb_ImagemExtencao"].ToString(),
                    Thumb_ImagemTamanho = dt.Rows[0]["Thumb_ImagemTamanho"].ToString() == "" ? 0 : (Int64)dt.Rows[0]["Thumb_ImagemTamanho"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (Int32)dt.Rows[0]["CadastroID"],
                    DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"],
                    TipoAcesso = Int32.Parse(dt.Rows[0]["TipoAcesso"].ToString()),
                    CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString()
                };

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads one user by its GUID, selecting the same columns and mapping them the same way as
        /// SelectByID.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByGUID(System.Guid GUID)
        {
            // Unlike SelectByID this uses an INNER JOIN. A user whose CadastroID matches no row in
            // Users is therefore not found, and the method returns null even though the user row
            // itself exists.
            string sql = String.Format(@"
				SELECT u.UserID, u.EmpresaID, u.Login, u.Senha, u.Ativo, u.GUID, u.Nome, u.UserPrincipal, 
                u.Recovery, u.RecoveryGUID, u.RecoveryData, u.Confirmado, u.ConfirmadoGUID, u.ConfirmadoDataValidade, 
                u.Thumb_Imagem, u.Thumb_ImagemNome, u.Thumb_ImagemExtencao, u.Thumb_ImagemTamanho, u.CadastroID, u.DataCadastro,
                uc.Nome as Cadastro, u.TipoAcesso, u.CNPJCPF
				FROM Users u WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = u.CadastroID
				WHERE u.GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // Only row 0 is read; any further rows matching the same GUID are ignored.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.Cadastros.Users obj = new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = Int32.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = dt.Rows[0]["EmpresaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["EmpresaID"],
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = (Boolean)dt.Rows[0]["Ativo"],
                    GUID = (System.Guid)dt.Rows[0]["GUID"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UserPrincipal = (Boolean)dt.Rows[0]["UserPrincipal"],
                    Recovery = (Boolean)dt.Rows[0]["Recovery"],
                    RecoveryGUID = dt.Rows[0]["RecoveryGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["RecoveryGUID"],
                    RecoveryData = dt.Rows[0]["RecoveryData"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["RecoveryData"],
                    Confirmado = (Boolean)dt.Rows[0]["Confirmado"],
                    ConfirmadoGUID = dt.Rows[0]["ConfirmadoGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["ConfirmadoGUID"],
                    ConfirmadoDataValidade = dt.Rows[0]["ConfirmadoDataValidade"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["ConfirmadoDataValidade"],
                    Thumb_Imagem = dt.Rows[0]["Thumb_Imagem"].ToString(),
                    Thumb_ImagemNome = dt.Rows[0]["Thumb_ImagemNome"].ToString(),
                    Thumb_ImagemExtencao = dt.Rows[0]["Thumb_ImagemExtencao"].ToString(),
                    Thumb_ImagemTamanho = dt.Rows[0]["Thumb_ImagemTamanho"].ToString() == "" ? 0 : (Int64)dt.Rows[0]["Thumb_ImagemTamanho"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (Int32)dt.Rows[0]["CadastroID"],
                    DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"],
                    TipoAcesso = Int32.Parse(dt.Rows[0]["TipoAcesso"].ToString()),
                    CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString()
                };

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up a user by GUID without joining to the creating user; Cadastro is filled from
        /// the user's own Nome, aliased in the query.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByGUIDforPass(System.Guid GUID)
        {
            // TipoAcesso and CNPJCPF are not selected here, so this method leaves those properties
            // unassigned on the returned object. SelectByGUID reads them, but it also requires the
            // creator row to exist.
            string sql = String.Format(@"
				SELECT u.UserID, u.EmpresaID, u.Login, u.Senha, u.Ativo, u.GUID, u.Nome, u.UserPrincipal, 
                u.Recovery, u.RecoveryGUID, u.RecoveryData, u.Confirmado, u.ConfirmadoGUID, u.ConfirmadoDataValidade, 
                u.Thumb_Imagem, u.Thumb_ImagemNome, u.Thumb_ImagemExtencao, u.Thumb_ImagemTamanho, u.CadastroID, u.DataCadastro,
                u.Nome as Cadastro
				FROM Users u WITH (NOLOCK) 
				WHERE u.GUID = @GUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.Cadastros.Users obj = new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = Int32.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = dt.Rows[0]["EmpresaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["EmpresaID"],
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = (Boolean)dt.Rows[0]["Ativo"],
                    GUID = (System.Guid)dt.Rows[0]["GUID"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UserPrincipal = (Boolean)dt.Rows[0]["UserPrincipal"],
                    Recovery = (Boolean)dt.Rows[0]["Recovery"],
                    RecoveryGUID = dt.Rows[0]["RecoveryGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["RecoveryGUID"],
                    RecoveryData = dt.Rows[0]["RecoveryData"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["RecoveryData"],
                    Confirmado = (Boolean)dt.Rows[0]["Confirmado"],
                    ConfirmadoGUID = dt.Rows[0]["ConfirmadoGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["ConfirmadoGUID"],
                    ConfirmadoDataValidade = dt.Rows[0]["ConfirmadoDataValidade"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["ConfirmadoDataValidade"],
                    Thumb_Imagem = dt.Rows[0]["Thumb_Imagem"].ToString(),
                    Thumb_ImagemNome = dt.Rows[0]["Thumb_ImagemNome"].ToString(),
                    Thumb_ImagemExtencao = dt.Rows[0]["Thumb_ImagemExtencao"].ToString(),
                    Thumb_ImagemTamanho = dt.Rows[0]["Thumb_ImagemTamanho"].ToString() == "" ? 0 : (Int64)dt.Rows[0]["Thumb_ImagemTamanho"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (Int32)dt.Rows[0]["CadastroID"],
                    DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"]
                };

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the user whose ConfirmadoGUID equals the given value, returning an object built
        /// from the first matching row, or null.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByConfirmadoGUID(System.Guid ConfirmadoGUID)
        {
            // This query reads Users without the NOLOCK hint used by the lookups above. It selects
            // neither Cadastro, TipoAcesso nor CNPJCPF, so those properties are not set on the
            // returned object.
            string sql = String.Format(@"
			    SELECT UserID, EmpresaID, Login, Senha, Ativo, GUID, Nome, UserPrincipal, Recovery, RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, ConfirmadoDataValidade, Thumb_Imagem, Thumb_ImagemNome, Thumb_ImagemExtencao, Thumb_ImagemTamanho, CadastroID, DataCadastro
				FROM Users
                WHERE ConfirmadoGUID = @ConfirmadoGUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfirmadoGUID", ConfirmadoGUID));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.Cadastros.Users obj = new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = Int32.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = dt.Rows[0]["EmpresaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["EmpresaID"],
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = (Boolean)dt.Rows[0]["Ativo"],
                    GUID = (System.Guid)dt.Rows[0]["GUID"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UserPrincipal = (Boolean)dt.Rows[0]["UserPrincipal"],
                    Recovery = (Boolean)dt.Rows[0]["Recovery"],
                    RecoveryGUID = dt.Rows[0]["RecoveryGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["RecoveryGUID"],
                    RecoveryData = dt.Rows[0]["RecoveryData"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["RecoveryData"],
                    Confirmado = (Boolean)dt.Rows[0]["Confirmado"],
                    ConfirmadoGUID = dt.Rows[0]["ConfirmadoGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["ConfirmadoGUID"],
                    ConfirmadoDataValidade = dt.Rows[0]["ConfirmadoDataValidade"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["ConfirmadoDataValidade"],
                    Thumb_Imagem = dt.Rows[0]["Thumb_Imagem"].ToString(),
                    Thumb_ImagemNome = dt.Rows[0]["Thumb_ImagemNome"].ToString(),
                    Thumb_ImagemExtencao = dt.Rows[0]["Thumb_ImagemExtencao"].ToString(),
                    Thumb_ImagemTamanho = dt.Rows[0]["Thumb_ImagemTamanho"].ToString() == "" ? 0 : (Int64)dt.Rows[0]["Thumb_ImagemTamanho"],
                    CadastroID = (Int32)dt.Rows[0]["CadastroID"],
                    DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"]
                };

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the user whose RecoveryGUID equals the given value. The column list and mapping
        /// match SelectByConfirmadoGUID, including the properties that method leaves unset.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByRecoveryGUID(System.Guid RecoveryGUID)
        {
            string sql = String.Format(@"
				SELECT UserID, EmpresaID, Login, Senha, Ativo, GUID, Nome, UserPrincipal, Recovery, RecoveryGUID, RecoveryData, Confirmado, ConfirmadoGUID, ConfirmadoDataValidade, Thumb_Imagem, Thumb_ImagemNome, Thumb_ImagemExtencao, Thumb_ImagemTamanho, CadastroID, DataCadastro
				FROM Users
                WHERE RecoveryGUID = @RecoveryGUID");

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecoveryGUID", RecoveryGUID));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // If the recovery GUID matches more than one user, only the first row returned is
            // mapped.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                Classes.AcessoDados.Cadastros.Users obj = new Classes.AcessoDados.Cadastros.Users()
                {
                    UserID = Int32.Parse(dt.Rows[0]["UserID"].ToString()),
                    EmpresaID = dt.Rows[0]["EmpresaID"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["EmpresaID"],
                    Login = dt.Rows[0]["Login"].ToString(),
                    Senha = dt.Rows[0]["Senha"].ToString(),
                    Ativo = (Boolean)dt.Rows[0]["Ativo"],
                    GUID = (System.Guid)dt.Rows[0]["GUID"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                    UserPrincipal = (Boolean)dt.Rows[0]["UserPrincipal"],
                    Recovery = (Boolean)dt.Rows[0]["Recovery"],
                    RecoveryGUID = dt.Rows[0]["RecoveryGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["RecoveryGUID"],
                    RecoveryData = dt.Rows[0]["RecoveryData"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["RecoveryData"],
                    Confirmado = (Boolean)dt.Rows[0]["Confirmado"],
                    ConfirmadoGUID = dt.Rows[0]["ConfirmadoGUID"].ToString() == "" ? (System.Guid?)null : (System.Guid)dt.Rows[0]["ConfirmadoGUID"],
                    ConfirmadoDataValidade = dt.Rows[0]["ConfirmadoDataValidade"].ToString() == "" ? (System.DateTime?)null : (System.DateTime)dt.Rows[0]["ConfirmadoDataValidade"],
                    Thumb_Imagem = dt.Rows[0]["Thumb_Imagem"].ToString(),
                    Thumb_ImagemNome = dt.Rows[0]["Thumb_ImagemNome"].ToString(),
                    Thumb_ImagemExtencao = dt.Rows[0]["Thumb_ImagemExtencao"].ToString(),
                    Thumb_ImagemTamanho = dt.Rows[0]["Thumb_ImagemTamanho"].ToString() == "" ? 0 : (Int64)dt.Rows[0]["Thumb_ImagemTamanho"],
                    CadastroID = (Int32)dt.Rows[0]["CadastroID"],
                    DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"]
                };

                return obj;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up the user by login or document plus password, then builds the business object
        /// from that user and the caller's IP.
        /// </summary>
        public UsuarioBO SelectByLogin(String Login, String Senha, String IP)
        {
            // user is null when no row matches or the query fails, and that null is passed on
            // unchanged to BuildUsuarioBOFromUser.
            Classes.AcessoDados.Cadastros.Users user = SelectByLoginSenha(Login, Senha);
            return BuildUsuarioBOFromUser(user, IP);
        }

        /// <summary>
        /// Returns the first user whose Login equals the given text, or whose CNPJCPF matches it
        /// after normalisation, and whose Senha equals the given password and whose TipoAcesso is
        /// not 3; otherwise returns null.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectByLoginSenha(String Login, String Senha)
        {
            // Both the stored CNPJCPF and the supplied login go through
            // dbo.fn_NormalizaDocumentoAlfanumerico, so the two sides are compared on that
            // function's output. The OR sits inside parentheses because AND binds tighter than OR;
            // without them, a Login match alone would satisfy the filter and skip the Senha and
            // TipoAcesso checks. TOP 1 has no ORDER BY, so when several rows match, SQL Server
            // does not define which one comes back.
            string sql = @"
                SELECT TOP 1
                    UserID,
                    EmpresaID,
                    Login,
                    Senha,
                    Ativo,
                    GUID,
                    Nome,
                    UserPrincipal,
                    Recovery,
                    RecoveryGUID,
                    RecoveryData,
                    Confirmado,
                    ConfirmadoGUID,
                    ConfirmadoDataValidade,
                    Thumb_Imagem,
                    Thumb_ImagemNome,
                    Thumb_ImagemExtencao,
                    Thumb_ImagemTamanho,
                    CadastroID,
                    DataCadastro,
                    CNPJCPF,
                    TipoAcesso
                FROM Users WITH (NOLOCK)
                WHERE (
                        Login = @Login
                        OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@Login)
                      )
                  AND Senha = @Senha
                  AND TipoAcesso <> 3";

            _cn.ComandoSQL.CommandText = sql;
            // The same @Login value feeds both the plain Login comparison and the normalised
            // document comparison.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Login", Login));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Senha", Senha));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // A failed query and a wrong login or password both end in null, and callers cannot
            // tell them apart.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Mapping is delegated to BuildUserFromRow, which SelectPendingConfirmationByEmail
                // also uses, so both methods build their objects the same way from the same column
                // list.
                return BuildUserFromRow(dt.Rows[0]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a not-yet-confirmed user with exactly the given Login and a TipoAcesso other
        /// than 3, or null if there is none or the query fails.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Users SelectPendingConfirmationByEmail(String login)
        {
            // Unlike SelectByLoginSenha, matching here is on Login alone, with no document
            // normalisation and no password check. Only rows with Confirmado = 0 qualify, so a
            // user who has already confirmed is never returned.
            string sql = @"
                SELECT TOP 1
                    UserID,
                    EmpresaID,
                    Login,
                    Senha,
                    Ativo,
                    GUID,
                    Nome,
                    UserPrincipal,
                    Recovery,
                    RecoveryGUID,
                    RecoveryData,
                    Confirmado,
                    ConfirmadoGUID,
                    ConfirmadoDataValidade,
                    Thumb_Imagem,
                    Thumb_ImagemNome,
                    Thumb_ImagemExtencao,
                    Thumb_ImagemTamanho,
                    CadastroID,
                    DataCadastro,
                    CNPJCPF,
                    TipoAcesso
                FROM Users WITH (NOLOCK)
                WHERE Login = @Login
                  AND Confirmado = 0
                  AND TipoAcesso <> 3";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Login", login));

            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return BuildUserFromRow(dt.Rows[0]);
            }
            else
            {
                return null;
            }
        }
    }
}
