/*
 * Holds one row of dbo.DisparoCampanhaItens as a property bag and writes it with one parameterized
 * INSERT. atInsert binds every property except the key to a parameter of the same name and reads
 * back the key the database assigns. A caller can pass its own connection and transaction, so the
 * insert joins a larger unit of work. The status enum fixes the numeric code for a pending item.
 */
using System.Data.SqlClient;

namespace SyriVia.Services.Disparos
{
    /// <summary>
    /// One queued item of a campaign in dbo.DisparoCampanhaItens (the per-person queue that
    /// DisparosRepository.CreateCampanhaFilaAsync rebuilds), with its insert.
    /// </summary>
    public sealed class DisparosCampanhaItensBD
    {
        /// <summary>
        /// The database assigns this key. atInsert returns the new value but does not write it back
        /// into this property.
        /// </summary>
        public long CampanhaItemID { get; set; }
        public long CampanhaID { get; set; }
        public int CidadeID { get; set; }
        public string CidadeNome { get; set; } = string.Empty;
        public int EstadoID { get; set; }
        public long ClienteID { get; set; }
        public string NomeCliente { get; set; } = string.Empty;
        public string TelefoneCliente { get; set; } = string.Empty;
        public string MensagemOriginal { get; set; } = string.Empty;
        public string MensagemEnviada { get; set; } = string.Empty;
        public int CodigoResposta { get; set; }
        public int CodigoStatus { get; set; }
        public string MensagemRetorno { get; set; } = string.Empty;
        public string Destino { get; set; } = string.Empty;
        public string ChatID { get; set; } = string.Empty;
        public DateTime? DataHoraEnvio { get; set; }
        public long TipoMensagem { get; set; }
        public int ViaPessoa { get; set; }
        public bool EnviarWhatsApp { get; set; }
        public int Envido { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Left null when the item has no pending-item link, and then stored as SQL NULL.
        /// </summary>
        public long? CampanhaItemPendenciaID { get; set; }

        /// <summary>
        /// Inserts the item and returns the new CampanhaItemID: on the given connection and transaction,
        /// or on its own connection when none is given.
        /// </summary>
        public static long atInsert(DisparosCampanhaItensBD item, SqlConnection? conn = null, SqlTransaction? transaction = null)
        {
            // When conn is given, cn is null and the using does nothing, so the caller's
            // connection stays open and stays the caller's to close. Only a connection opened here
            // is disposed when the method ends.
            using var cn = conn == null ? new SqlConnection(Connection.ResolveEffectiveConnectionString()) : null;
            cn?.Open();
            // OUTPUT inserted.CampanhaItemID makes the INSERT itself return the new key as its
            // only row, so no second query is needed. The command runs on conn when it is given,
            // otherwise on cn.
            using var cmd = new SqlCommand("""
INSERT dbo.DisparoCampanhaItens(CampanhaID,CidadeID,CidadeNome,EstadoID,ClienteID,NomeCliente,TelefoneCliente,MensagemOriginal,MensagemEnviada,
    CodigoResposta,CodigoStatus,MensagemRetorno,Destino,ChatID,DataHoraEnvio,TipoMensagem,ViaPessoa,EnviarWhatsApp,Envido,Status,CampanhaItemPendenciaID)
OUTPUT inserted.CampanhaItemID
VALUES(@CampanhaID,@CidadeID,@CidadeNome,@EstadoID,@ClienteID,@NomeCliente,@TelefoneCliente,@MensagemOriginal,@MensagemEnviada,
    @CodigoResposta,@CodigoStatus,@MensagemRetorno,@Destino,@ChatID,@DataHoraEnvio,@TipoMensagem,@ViaPessoa,@EnviarWhatsApp,@Envido,@Status,@CampanhaItemPendenciaID)
""", conn ?? cn, transaction);
            cmd.Parameters.AddWithValue("@CampanhaID", item.CampanhaID);
            cmd.Parameters.AddWithValue("@CidadeID", item.CidadeID);
            // Null strings are stored as empty strings rather than NULL, so these columns hold ''
            // when a caller sets a property to null.
            cmd.Parameters.AddWithValue("@CidadeNome", item.CidadeNome ?? string.Empty);
            cmd.Parameters.AddWithValue("@EstadoID", item.EstadoID);
            cmd.Parameters.AddWithValue("@ClienteID", item.ClienteID);
            cmd.Parameters.AddWithValue("@NomeCliente", item.NomeCliente ?? string.Empty);
            cmd.Parameters.AddWithValue("@TelefoneCliente", item.TelefoneCliente ?? string.Empty);
            cmd.Parameters.AddWithValue("@MensagemOriginal", item.MensagemOriginal ?? string.Empty);
            cmd.Parameters.AddWithValue("@MensagemEnviada", item.MensagemEnviada ?? string.Empty);
            cmd.Parameters.AddWithValue("@CodigoResposta", item.CodigoResposta);
            cmd.Parameters.AddWithValue("@CodigoStatus", item.CodigoStatus);
            cmd.Parameters.AddWithValue("@MensagemRetorno", item.MensagemRetorno ?? string.Empty);
            cmd.Parameters.AddWithValue("@Destino", item.Destino ?? string.Empty);
            cmd.Parameters.AddWithValue("@ChatID", item.ChatID ?? string.Empty);
            // A plain C# null would leave the parameter unsupplied and make the command fail, so
            // DBNull.Value is passed to store SQL NULL.
            cmd.Parameters.AddWithValue("@DataHoraEnvio", (object?)item.DataHoraEnvio ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@TipoMensagem", item.TipoMensagem);
            cmd.Parameters.AddWithValue("@ViaPessoa", item.ViaPessoa);
            cmd.Parameters.AddWithValue("@EnviarWhatsApp", item.EnviarWhatsApp);
            cmd.Parameters.AddWithValue("@Envido", item.Envido);
            cmd.Parameters.AddWithValue("@Status", item.Status);
            cmd.Parameters.AddWithValue("@CampanhaItemPendenciaID", (object?)item.CampanhaItemPendenciaID ?? DBNull.Value);
            // ExecuteScalar reads the first column of the first OUTPUT row. Convert.ToInt64 turns
            // the returned key into a long.
            return Convert.ToInt64(cmd.ExecuteScalar());
        }
    }
}

namespace SyriVia
{
    /// <summary>Status of a campaign queue item; 1 (pending) is what CreateCampanhaFilaAsync rebuilds.</summary>
    public enum DisparosCampanhaItensStatus
    {
        /// <summary>
        /// The number, not the name, goes into the int Status column, so this value must stay 1.
        /// </summary>
        Pendente = 1
    }
}
