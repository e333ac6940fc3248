/*
 * Reads and writes rows of the ContatosComerciaisPlanos table, keyed by ContatoComercialID,
 * through one Connection whose command object is reused by every call. Each public method clears
 * that command's parameters, sets its SQL text, binds values and runs it, so calls on one instance
 * must not overlap. Insert and DeleteByLeadID need a UsuarioBO and refuse to run without one,
 * while SelectByLeadID does not. Rows come back as objects through Map, and blank text is stored
 * as NULL through DbString.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.MenuSync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.MenuSync
{
    public class ContatosComerciaisPlanos
    {
        private readonly Connection _cn;
        private readonly UsuarioBO _userBO;

        /// <summary>
        /// userBO may be left null for reading; the writing methods then return LinhasAfetadas -1
        /// with Success false without touching the database.
        /// </summary>
        public ContatosComerciaisPlanos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// item is passed by ref so the generated ContatoComercialPlanoID and the stored GUID can
        /// be written back to the caller's object. It runs through ExecutaSelect rather than
        /// ExecutaComando because the OUTPUT clause returns a row.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.MenuSync.ContatosComerciaisPlanos item)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

            // A missing or empty GUID is replaced on the item itself, so the caller holds the same
            // value that is sent.
            if (item.GUID == null || item.GUID == Guid.Empty)
                item.GUID = Guid.NewGuid();

            // A CadastroID of 0 or less falls back to the user's ID, and to
            // Utils.SyncUserIDSistema when the user has none.
            if (item.CadastroID <= 0)
                item.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO ContatosComerciaisPlanos
                    (GUID, ContatoComercialID, PlanoID, DescricaoPlano, Quantidade, Valor, PlanoAPIID, DescricaoAPI, ValorAPI, CadastroID)
                OUTPUT INSERTED.ContatoComercialPlanoID, INSERTED.GUID
                VALUES
                    (@GUID, @ContatoComercialID, @PlanoID, @DescricaoPlano, @Quantidade, @Valor, @PlanoAPIID, @DescricaoAPI, @ValorAPI, @CadastroID)";

            AddParameters(item);

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // On failure, or when no row comes back, the item's ID is left unchanged and err
            // carries the outcome.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                item.ContatoComercialPlanoID = Convert.ToInt64(dt.Rows[0]["ContatoComercialPlanoID"]);
                item.GUID = (Guid)dt.Rows[0]["GUID"];
            }

            return err;
        }

        /// <summary>
        /// leadId is matched against ContatoComercialID, so one statement removes every plan row of
        /// that contact.
        /// </summary>
        public ErrorComando DeleteByLeadID(long leadId)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = "DELETE FROM ContatosComerciaisPlanos WHERE ContatoComercialID = @ContatoComercialID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));

            ErrorComando err = _cn.ExecutaComando(false);
            // Any non-negative count, including zero rows deleted, is reported as success, so
            // clearing a contact that has no plans is not an error.
            if (err.LinhasAfetadas >= 0)
                err.Success = true;

            return err;
        }

        /// <summary>
        /// Returns an empty list both when the contact has no plans and when the query fails, so
        /// callers cannot tell the two apart. NOLOCK reads without shared locks, and ordering by
        /// ContatoComercialPlanoID returns rows in key order.
        /// </summary>
        public List<AcessoDados.MenuSync.ContatosComerciaisPlanos> SelectByLeadID(long leadId)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT *
                FROM ContatosComerciaisPlanos WITH (NOLOCK)
                WHERE ContatoComercialID = @ContatoComercialID
                ORDER BY ContatoComercialPlanoID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", leadId));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            List<AcessoDados.MenuSync.ContatosComerciaisPlanos> result = new List<AcessoDados.MenuSync.ContatosComerciaisPlanos>();

            if (err.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    result.Add(Map(row));
                }
            }

            return result;
        }

        /// <summary>
        /// Binds every column of the INSERT. Nullable IDs become DBNull, text passes through
        /// DbString, and CadastroID repeats Insert's fallback so the value is set even for an item
        /// that was not prepared.
        /// </summary>
        private void AddParameters(AcessoDados.MenuSync.ContatosComerciaisPlanos item)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", item.GUID ?? Guid.NewGuid()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", item.ContatoComercialID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoID", (object)item.PlanoID ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoPlano", DbString(item.DescricaoPlano)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", item.Quantidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", item.Valor));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoAPIID", (object)item.PlanoAPIID ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoAPI", DbString(item.DescricaoAPI)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorAPI", item.ValorAPI));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID > 0 ? item.CadastroID : (_userBO?.UserID ?? Utils.SyncUserIDSistema)));
        }

        /// <summary>
        /// The non-nullable Field&lt;T&gt; calls expect their column to hold a value and throw
        /// InvalidCastException on NULL; only GUID, PlanoID, PlanoAPIID, the texts and
        /// DataAtualizacao may be NULL.
        /// </summary>
        private static AcessoDados.MenuSync.ContatosComerciaisPlanos Map(DataRow row)
        {
            return new AcessoDados.MenuSync.ContatosComerciaisPlanos
            {
                ContatoComercialPlanoID = row.Field<long>("ContatoComercialPlanoID"),
                GUID = row.Field<Guid?>("GUID"),
                ContatoComercialID = row.Field<long>("ContatoComercialID"),
                PlanoID = row.Field<int?>("PlanoID"),
                DescricaoPlano = row.Field<string>("DescricaoPlano"),
                Quantidade = row.Field<int>("Quantidade"),
                Valor = row.Field<decimal>("Valor"),
                PlanoAPIID = row.Field<int?>("PlanoAPIID"),
                DescricaoAPI = row.Field<string>("DescricaoAPI"),
                ValorAPI = row.Field<decimal>("ValorAPI"),
                CadastroID = row.Field<int>("CadastroID"),
                DataCadastro = row.Field<DateTime>("DataCadastro"),
                DataAtualizacao = row.Field<DateTime?>("DataAtualizacao")
            };
        }

        /// <summary>
        /// Blank input maps to NULL and other text is trimmed, e.g. "  Plano A " is stored as
        /// "Plano A" and "   " as NULL.
        /// </summary>
        private static object DbString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
        }
    }
}
