/*
 * Reads and writes rows of the PessoasCC table for one person through a single Connection object.
 * SaveSnapshot looks up the person's newest row with SelectByPessoaID and then inserts a new row
 * or updates that row in place. Insert and Update share BindSnapshotParameters for the editable
 * columns, and Map turns a result row into the data-access object. Writing needs the UsuarioBO
 * given to the second constructor. Without it, SaveSnapshot and DeactivateByPessoaID return a
 * failed ErrorComando with LinhasAfetadas set to -1.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados;
using SyriVia.BusinessObject;
namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class PessoasCC
    {
        /// <summary>
        /// Every method sets CommandText and adds parameters on this same ComandoSQL, so one
        /// instance runs its statements one after another through this object.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Null when the parameterless constructor is used. In that case only SelectByPessoaID can
        /// be used, because Insert and Update are reached only through SaveSnapshot, which checks
        /// for null first.
        /// </summary>
        private readonly UsuarioBO _userBO;

        public PessoasCC()
        {
            _cn = new Connection();
        }

        public PessoasCC(UsuarioBO userBO)
        {
            _userBO = userBO;
            _cn = new Connection();
        }


        /// <summary>
        /// Picks the row with the highest PessoaCCID for the person, whether it is active or not.
        /// For example, if rows 5 and 9 belong to the person, row 9 is returned.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.PessoasCC SelectByPessoaID(long pessoaID)
        {
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1
                    PessoaCCID,
                    PessoaID,
                    Bandeira,
                    Ultimos4,
                    NomeTitular,
                    CPFTitular,
                    Validade,
                    Ativo,
                    CadastroID,
                    DataCadastro,
                    ModificaID,
                    DataModifica
                FROM PessoasCC WITH (NOLOCK)
                WHERE PessoaID = @PessoaID
                ORDER BY PessoaCCID DESC";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);

            // A failed query, a null table and an empty result all return null, so callers cannot
            // tell "not found" from an error.
            if (!erro.Success || dt == null || dt.Rows.Count == 0)
                return null;

            return Map(dt.Rows[0]);
        }

        public ErrorComando SaveSnapshot(SyriVia.Classes.AcessoDados.Cadastros.PessoasCC classe)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a acao SaveSnapshot. UsuarioBO e NULL." };

            var atual = SelectByPessoaID(classe.PessoaID);

            // A missing row, or a row whose PessoaCCID is zero or negative, is treated as absent
            // and leads to an insert.
            if (atual == null || atual.PessoaCCID <= 0)
                return Insert(classe);

            // Copies the existing key into the caller's object, so Update's WHERE clause targets
            // that row. The passed object is changed as a side effect.
            classe.PessoaCCID = atual.PessoaCCID;
            return Update(classe);
        }

        /// <summary>
        /// Sets Ativo to 0 on every active row of the person at once. Rows that are already
        /// inactive keep their ModificaID and DataModifica values.
        /// </summary>
        public ErrorComando DeactivateByPessoaID(long pessoaID)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação DeactivateByPessoaID. UsuarioBO é NULL." };

            _cn.ComandoSQL.CommandText = @"
                UPDATE PessoasCC
                SET
                    Ativo = 0,
                    ModificaID = @ModificaID,
                    DataModifica = GETDATE()
                WHERE PessoaID = @PessoaID
                  AND Ativo = 1";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", _userBO.UserID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaID));

            return _cn.ExecutaComando(false);
        }

        private ErrorComando Insert(SyriVia.Classes.AcessoDados.Cadastros.PessoasCC classe)
        {
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO PessoasCC
                (
                    PessoaID,
                    Bandeira,
                    Ultimos4,
                    NomeTitular,
                    CPFTitular,
                    Validade,
                    Ativo,
                    CadastroID
                )
                VALUES
                (
                    @PessoaID,
                    @Bandeira,
                    @Ultimos4,
                    @NomeTitular,
                    @CPFTitular,
                    @Validade,
                    @Ativo,
                    @CadastroID
                )";

            BindSnapshotParameters(classe);
            // Keeps a positive CadastroID supplied by the caller and otherwise uses the current
            // user. For example, CadastroID 0 with UserID 7 stores 7.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID > 0 ? classe.CadastroID : _userBO.UserID.Value));

            return _cn.ExecutaComando(false);
        }

        private ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.PessoasCC classe)
        {
            _cn.ComandoSQL.CommandText = @"
                UPDATE PessoasCC
                SET
                    Bandeira = @Bandeira,
                    Ultimos4 = @Ultimos4,
                    NomeTitular = @NomeTitular,
                    CPFTitular = @CPFTitular,
                    Validade = @Validade,
                    Ativo = @Ativo,
                    ModificaID = @ModificaID,
                    DataModifica = GETDATE()
                WHERE PessoaCCID = @PessoaCCID";

            // Passing true leaves out @PessoaID, because the UPDATE statement never changes which
            // person owns the row.
            BindSnapshotParameters(classe, true);

            // The current user is always recorded as the modifier.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModificaID", _userBO.UserID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaCCID", classe.PessoaCCID));

            return _cn.ExecutaComando(false);
        }
        
        /// <summary>
        /// Text that is null, empty or only whitespace is sent as SQL NULL, and other text is
        /// trimmed. For example, "  ABC " is stored as "ABC", and "   " is stored as NULL. The
        /// value of Ativo is sent as it is.
        /// </summary>
        private void BindSnapshotParameters(SyriVia.Classes.AcessoDados.Cadastros.PessoasCC classe, bool includeMetadata = false)
        {
            if (!includeMetadata)
            {
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
            }

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bandeira", string.IsNullOrWhiteSpace(classe.Bandeira) ? (object)DBNull.Value : classe.Bandeira.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ultimos4", string.IsNullOrWhiteSpace(classe.Ultimos4) ? (object)DBNull.Value : classe.Ultimos4.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeTitular", string.IsNullOrWhiteSpace(classe.NomeTitular) ? (object)DBNull.Value : classe.NomeTitular.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CPFTitular", string.IsNullOrWhiteSpace(classe.CPFTitular) ? (object)DBNull.Value : classe.CPFTitular.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Validade", string.IsNullOrWhiteSpace(classe.Validade) ? (object)DBNull.Value : classe.Validade.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
        }

        /// <summary>
        /// Missing key, CadastroID and DataCadastro values become 0 or DateTime.MinValue, while
        /// ModificaID and DataModifica stay null. NULL text columns come back as empty strings,
        /// because DBNull.ToString() returns "". BindSnapshotParameters turns those empty strings
        /// back into NULL when the object is saved again.
        /// </summary>
        private static SyriVia.Classes.AcessoDados.Cadastros.PessoasCC Map(DataRow row)
        {
            return new SyriVia.Classes.AcessoDados.Cadastros.PessoasCC
            {
                PessoaCCID = row["PessoaCCID"] == DBNull.Value ? 0 : Convert.ToInt32(row["PessoaCCID"]),
                PessoaID = row["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(row["PessoaID"]),
                Bandeira = row["Bandeira"]?.ToString(),
                Ultimos4 = row["Ultimos4"]?.ToString(),
                NomeTitular = row["NomeTitular"]?.ToString(),
                CPFTitular = row["CPFTitular"]?.ToString(),
                Validade = row["Validade"]?.ToString(),
                Ativo = row["Ativo"] != DBNull.Value && Convert.ToBoolean(row["Ativo"]),
                CadastroID = row["CadastroID"] == DBNull.Value ? 0 : Convert.ToInt32(row["CadastroID"]),
                DataCadastro = row["DataCadastro"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataCadastro"]),
                ModificaID = row["ModificaID"] == DBNull.Value ? (int?)null : Convert.ToInt32(row["ModificaID"]),
                DataModifica = row["DataModifica"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(row["DataModifica"])
            };
        }
    }
}
