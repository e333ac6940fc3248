/*
 * Reads and writes the SQL Server data behind message dispatching: the SMTP settings, the general
 * dispatch settings, the WhatsApp channels, the dispatch rules with their reference days, and the
 * email queue. Each public method opens its own connection through OpenAsync and releases it when
 * it returns. Settings rows under the fixed keys EmpresaID=1 and ConfiguracaoID=1 are written by
 * one batch that updates the row when it exists and inserts it otherwise. Rule saves run in a
 * transaction. GetRulesAsync closes its reader before reusing the same connection to load each
 * rule's days.
 */
#nullable disable
using System.Data.SqlClient;
using System.Data.Common;
using SyriVia.BusinessObject;
using SyriVia.Services.Boletos;
using SyriVia.Services.TorveDor;
using SyriVia.Services.TorveDor.Requests;
namespace SyriVia.Services.Disparos;

public sealed partial class DisparosRepository
{
    /// <summary>
    /// Never blank after construction. A null or whitespace argument falls back to
    /// Connection.ResolveEffectiveConnectionString(), and the default due-date updater captures
    /// this resolved value.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Builds a due-date update service for the given user.
    /// </summary>
    private readonly Func<UsuarioBO, BilletDueDateUpdateService> _dueDateUpdater;
    /// <summary>
    /// Supplies "today", so date-dependent logic can run against a fixed date.
    /// </summary>
    private readonly Func<DateTime> _today;
    /// <summary>
    /// Queries a billet's payment status from TorveDor.
    /// </summary>
    private readonly Func<ConsultBilletRequest, CancellationToken, Task<object>> _consultarTorveDor;

    private const string DiaVencimentoPredicate = " AND (@DiaVencimento IS NULL OR DAY(c.DataVencimento) = @DiaVencimento)";

    // Reenvios confirmam destinatário inválido por marcador estável. Falha técnica vai para retentativa.
    private const string FalhaReenviavelSql = """
                a.Status='falhou'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'Cliente sem%'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'Cliente não encontrado%'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'Sem WhatsApp%'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'Sem e-mail%'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'Modo teste%'
                 AND ISNULL(a.Detalhe,'') NOT LIKE N'%não possui conta ativa no WhatsApp%'
                """;

    /// <summary>
    /// Chains to the full constructor with every dependency null, so all defaults apply.
    /// </summary>
    public DisparosRepository(string connectionString = null) : this(connectionString, null, null, null)
    {
    }

    public DisparosRepository(string connectionString, Func<UsuarioBO, BilletDueDateUpdateService> dueDateUpdater, Func<DateTime> today = null, Func<ConsultBilletRequest, CancellationToken, Task<object>> consultarTorveDor = null)
    {
        // A connection string that is null, empty or only spaces, such as "   ", resolves to the
        // effective one.
        _connectionString = string.IsNullOrWhiteSpace(connectionString) ? Connection.ResolveEffectiveConnectionString() : connectionString;
        // Each dependency can be injected. The defaults are the real due-date service, the system
        // date and the TorveDor gateway.
        _dueDateUpdater = dueDateUpdater ?? (usuario => new BilletDueDateUpdateService(usuario, null, _connectionString));
        _today = today ?? (() => DateTime.Today);
        _consultarTorveDor = consultarTorveDor ?? ((request, ct) => new TorveDorGateway().ConsultarPagamentoAsync(request, ct));
    }

    public async Task<DisparoEmailConfiguracao> GetEmailAsync(CancellationToken ct = default)
    {
        // Returns null when no SMTP settings exist. Callers must handle that separately from
        // settings that are present but empty.
        using var cn = await OpenAsync(ct);
        // Takes the newest row for EmpresaID=1 by ConfiguracaoEmailID, so if several rows exist
        // only the last one inserted is read.
        using var cmd = new SqlCommand("""
            SELECT TOP(1) ServidorSMTP, Porta, SSL, EmailRemetente, Usuario, Senha
            FROM dbo.ConfiguracoesEmail WHERE EmpresaID=1 ORDER BY ConfiguracaoEmailID DESC
            """, cn);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        if (!await rd.ReadAsync(ct)) return null;
        // A null port becomes 25 and a null SSL becomes false. SenhaSalva is true only when a
        // stored password is present and not blank; for "   " it is false.
        return new DisparoEmailConfiguracao
        {
            Servidor = GetString(rd, 0), Porta = rd.IsDBNull(1) ? 25 : rd.GetInt32(1),
            SSL = !rd.IsDBNull(2) && rd.GetBoolean(2), Remetente = GetString(rd, 3),
            Usuario = GetString(rd, 4), Senha = GetString(rd, 5), SenhaSalva = !rd.IsDBNull(5) && !string.IsNullOrWhiteSpace(GetString(rd, 5))
        };
    }

    public async Task SaveEmailAsync(DisparoEmailConfiguracao item, int userID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        // When @Senha is null or empty, NULLIF turns it into NULL and the UPDATE keeps the stored
        // password, so a form can leave the password empty without erasing it. CadastroID is
        // written only on insert.
        using var cmd = new SqlCommand("""
            IF EXISTS(SELECT 1 FROM dbo.ConfiguracoesEmail WHERE EmpresaID=1)
             UPDATE dbo.ConfiguracoesEmail SET ServidorSMTP=@Servidor, Porta=@Porta, SSL=@SSL, EmailRemetente=@Remetente,
               Usuario=@Usuario, Senha=CASE WHEN NULLIF(@Senha,'') IS NULL THEN Senha ELSE @Senha END WHERE EmpresaID=1;
            ELSE
             INSERT dbo.ConfiguracoesEmail(EmpresaID,ServidorSMTP,Porta,SSL,EmailRemetente,Usuario,Senha,CadastroID)
             VALUES(1,@Servidor,@Porta,@SSL,@Remetente,@Usuario,@Senha,@CadastroID);
            """, cn);
        // Servidor, Remetente and Usuario are trimmed here, so they must not be null or a
        // NullReferenceException is thrown before anything is written.
        cmd.Parameters.AddWithValue("@Servidor", item.Servidor.Trim());
        cmd.Parameters.AddWithValue("@Porta", item.Porta);
        cmd.Parameters.AddWithValue("@SSL", item.SSL);
        cmd.Parameters.AddWithValue("@Remetente", item.Remetente.Trim());
        cmd.Parameters.AddWithValue("@Usuario", item.Usuario.Trim());
        // A null password becomes an empty string, which the UPDATE branch treats as "keep the
        // current password".
        cmd.Parameters.AddWithValue("@Senha", item.Senha ?? string.Empty);
        cmd.Parameters.AddWithValue("@CadastroID", userID);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<DisparoConfiguracao> GetConfiguracaoAsync(CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
            SELECT TOP(1) IntervaloDisparoSegundos, NumerosTeste, LimiteDiarioWhatsapp FROM dbo.DisparosConfiguracao WHERE ConfiguracaoID=1
            """, cn);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // With no settings row, a default-constructed DisparoConfiguracao is returned instead of
        // null.
        if (!await rd.ReadAsync(ct)) return new DisparoConfiguracao();
        return new DisparoConfiguracao
        {
            IntervaloDisparoSegundos = rd.IsDBNull(0) ? 30 : rd.GetInt32(0),
            NumerosTeste = rd.IsDBNull(1) ? null : rd.GetString(1),
            LimiteDiarioWhatsapp = rd.IsDBNull(2) ? DisparoProtecaoEnvio.LimiteDiarioPadrao : rd.GetInt32(2)
        };
    }

    public async Task SaveConfiguracaoAsync(DisparoConfiguracao item, int userID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("""
            IF EXISTS(SELECT 1 FROM dbo.DisparosConfiguracao WHERE ConfiguracaoID=1)
             UPDATE dbo.DisparosConfiguracao SET IntervaloDisparoSegundos=@Intervalo, NumerosTeste=@NumerosTeste, LimiteDiarioWhatsapp=@Limite, AtualizadoEm=SYSUTCDATETIME(), ModificaID=@UserID WHERE ConfiguracaoID=1;
            ELSE
             INSERT dbo.DisparosConfiguracao(ConfiguracaoID, IntervaloDisparoSegundos, NumerosTeste, LimiteDiarioWhatsapp, AtualizadoEm, ModificaID) VALUES(1,@Intervalo,@NumerosTeste,@Limite,SYSUTCDATETIME(),@UserID);
            """, cn);
        // Keeps the interval within 0 to 3600 seconds: 5000 is saved as 3600 and -5 as 0.
        cmd.Parameters.AddWithValue("@Intervalo", Math.Clamp(item.IntervaloDisparoSegundos, 0, 3600));
        // Blank or whitespace test numbers are stored as NULL, which GetConfiguracaoAsync reads
        // back as null.
        cmd.Parameters.AddWithValue("@NumerosTeste", string.IsNullOrWhiteSpace(item.NumerosTeste) ? DBNull.Value : item.NumerosTeste.Trim());
        // Keeps the daily WhatsApp limit within 1 to 1000, so 0 is saved as 1 and can never turn
        // sending off.
        cmd.Parameters.AddWithValue("@Limite", Math.Clamp(item.LimiteDiarioWhatsapp, 1, 1000));
        cmd.Parameters.AddWithValue("@UserID", userID);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<DisparoCanalWhatsapp>> GetWhatsappChannelsAsync(CancellationToken ct = default)
    {
        var result = new List<DisparoCanalWhatsapp>();
        using var cn = await OpenAsync(ct);
        // Newest channels first. The pause columns may be NULL and are read as not paused with no
        // code, reason or end date.
        using var cmd = new SqlCommand("SELECT CanalWhatsappID, GUID, Numero, Status, AtivoDisparos, AtualizadoEm, EnvioPausado, EnvioPausaCodigo, EnvioPausaMotivo, EnvioPausadoAte FROM dbo.DisparosCanaisWhatsapp ORDER BY CanalWhatsappID DESC", cn);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) result.Add(new DisparoCanalWhatsapp { CanalWhatsappID = rd.GetInt32(0), GUID = rd.GetGuid(1), Numero = GetString(rd,2), Status = GetString(rd,3), AtivoDisparos = rd.GetBoolean(4), AtualizadoEm = GetDate(rd,5), EnvioPausado = !rd.IsDBNull(6) && rd.GetBoolean(6), EnvioPausaCodigo = rd.IsDBNull(7) ? null : rd.GetString(7), EnvioPausaMotivo = rd.IsDBNull(8) ? null : rd.GetString(8), EnvioPausadoAte = GetUtcDate(rd,9) });
        return result;
    }

    public async Task<DisparoCanalWhatsapp> UpsertWhatsappChannelAsync(string numero, int userID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        // The OUTPUT rows are collected in a table variable so both branches return the same shape
        // through the final SELECT. An existing number is reactivated but keeps its Status. A new
        // number starts as 'pendente'.
        using var cmd = new SqlCommand("""
            DECLARE @out TABLE(CanalWhatsappID INT, GUID UNIQUEIDENTIFIER, Numero VARCHAR(20), Status VARCHAR(30), AtivoDisparos BIT, AtualizadoEm DATETIME2);
            IF EXISTS(SELECT 1 FROM dbo.DisparosCanaisWhatsapp WHERE Numero=@Numero)
             UPDATE dbo.DisparosCanaisWhatsapp SET AtivoDisparos=1, AtualizadoEm=SYSUTCDATETIME() OUTPUT inserted.CanalWhatsappID,inserted.GUID,inserted.Numero,inserted.Status,inserted.AtivoDisparos,inserted.AtualizadoEm INTO @out WHERE Numero=@Numero;
            ELSE
             INSERT dbo.DisparosCanaisWhatsapp(Numero,Status,AtivoDisparos,AtualizadoEm) OUTPUT inserted.CanalWhatsappID,inserted.GUID,inserted.Numero,inserted.Status,inserted.AtivoDisparos,inserted.AtualizadoEm INTO @out VALUES(@Numero,'pendente',1,SYSUTCDATETIME());
            SELECT TOP(1) * FROM @out;
            """, cn);
        cmd.Parameters.AddWithValue("@Numero", numero);
        // The result of ReadAsync is not checked; reading the columns relies on the batch always
        // returning one row.
        using var rd = await cmd.ExecuteReaderAsync(ct); await rd.ReadAsync(ct);
        return new DisparoCanalWhatsapp{CanalWhatsappID=rd.GetInt32(0),GUID=rd.GetGuid(1),Numero=GetString(rd,2),Status=GetString(rd,3),AtivoDisparos=rd.GetBoolean(4),AtualizadoEm=GetDate(rd,5)};
    }

    public async Task SetWhatsappStatusAsync(Guid guid, string status, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("UPDATE dbo.DisparosCanaisWhatsapp SET Status=@Status, AtualizadoEm=SYSUTCDATETIME() WHERE GUID=@GUID", cn);
        // No result is returned, so an unknown GUID updates nothing without any signal.
        cmd.Parameters.AddWithValue("@GUID", guid); cmd.Parameters.AddWithValue("@Status", status); await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<bool> SetWhatsappActiveAsync(Guid guid, bool ativo, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var cmd = new SqlCommand("UPDATE dbo.DisparosCanaisWhatsapp SET AtivoDisparos=@Ativo, AtualizadoEm=SYSUTCDATETIME() WHERE GUID=@GUID", cn);
        // True when at least one row with this GUID was updated, false for an unknown GUID.
        cmd.Parameters.AddWithValue("@GUID", guid); cmd.Parameters.AddWithValue("@Ativo", ativo); return await cmd.ExecuteNonQueryAsync(ct)>0;
    }

    public async Task<bool> RemoveWhatsappChannelAsync(Guid guid, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        // References to the channel in the WhatsApp technical log and in campaigns are set to NULL
        // before the delete, so those rows remain but no longer point at it. The final SELECT
        // returns 1 only when the GUID existed.
        using var cmd = new SqlCommand("""
            DECLARE @id INT = (SELECT CanalWhatsappID FROM dbo.DisparosCanaisWhatsapp WHERE GUID=@GUID);
            IF @id IS NOT NULL
            BEGIN
                UPDATE dbo.DisparosWhatsappTecnico SET CanalWhatsappID=NULL WHERE CanalWhatsappID=@id;
                UPDATE dbo.DisparosCampanhas SET CanalWhatsappID=NULL WHERE CanalWhatsappID=@id;
                DELETE FROM dbo.DisparosCanaisWhatsapp WHERE CanalWhatsappID=@id;
            END
            SELECT CASE WHEN @id IS NULL THEN 0 ELSE 1 END;
            """, cn);
        cmd.Parameters.AddWithValue("@GUID", guid);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    public async Task<List<DisparoRegra>> GetRulesAsync(string search = null, CancellationToken ct = default)
    {
        var rules = new List<DisparoRegra>();
        using var cn = await OpenAsync(ct);
        // Envios adds rows in the email history and the WhatsApp technical log whose status is not
        // 'falhou'; Falhas adds the rows with 'falhou'. Example: 4 sent emails, 1 failed email and
        // 2 failed WhatsApp messages give Envios=4, Falhas=3. Soft-deleted rules are excluded.
        using var cmd = new SqlCommand("""
            SELECT r.RegraID,r.Nome,r.Evento,r.Ativa,r.Horario,r.LimiteDiarioWhatsapp,r.LimiteDiarioEmail,
            r.MensagemWhatsapp,r.AssuntoEmail,r.MensagemEmail,
            ((SELECT COUNT(*) FROM dbo.DisparosHistoricoEmail h WHERE h.RegraID=r.RegraID AND h.Status<>'falhou')
             + (SELECT COUNT(*) FROM dbo.DisparosWhatsappTecnico w WHERE w.RegraID=r.RegraID AND w.Status<>'falhou')) Envios,
            ((SELECT COUNT(*) FROM dbo.DisparosHistoricoEmail h WHERE h.RegraID=r.RegraID AND h.Status='falhou')
             + (SELECT COUNT(*) FROM dbo.DisparosWhatsappTecnico w WHERE w.RegraID=r.RegraID AND w.Status='falhou')) Falhas
            FROM dbo.DisparosRegras r WHERE r.Excluida=0 AND (@Search='' OR r.Nome LIKE '%'+@Search+'%' OR r.Evento LIKE '%'+@Search+'%') ORDER BY r.DataCadastro DESC
            """, cn);
        // A null or blank search becomes '' after trimming, and the SQL then matches every rule.
        // Otherwise the text is matched as a substring of Nome or Evento.
        cmd.Parameters.AddWithValue("@Search", search?.Trim() ?? string.Empty);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct)) rules.Add(new DisparoRegra { RegraID=rd.GetInt32(0),Nome=GetString(rd,1),Evento=GetString(rd,2),Ativa=rd.GetBoolean(3),Horario=rd.GetTimeSpan(4),LimiteDiarioWhatsapp=GetInt(rd,5),LimiteDiarioEmail=GetInt(rd,6),MensagemWhatsapp=GetString(rd,7),AssuntoEmail=GetString(rd,8),MensagemEmail=GetString(rd,9),Envios=rd.GetInt32(10),Falhas=rd.GetInt32(11) });
        // The reader must be closed before GetRuleDaysAsync runs more commands on the same
        // connection. One extra query runs per rule.
        rd.Close();
        foreach (var r in rules) r.Dias = await GetRuleDaysAsync(cn,r.RegraID,ct);
        return rules;
    }

    /// <summary>
    /// Loads every non-deleted rule and filters in memory. Returns null for an unknown or
    /// soft-deleted id.
    /// </summary>
    public async Task<DisparoRegra> GetRuleAsync(int id, CancellationToken ct = default) { var rules = await GetRulesAsync(null, ct); return rules.FirstOrDefault(x => x.RegraID==id); }
    public async Task<int> SaveRuleAsync(DisparoRegra rule, int userID, CancellationToken ct = default)
    {
        using var cn = await OpenAsync(ct);
        using var tx = cn.BeginTransaction();
        try{
            // An id greater than 0 updates the existing rule; 0 or a negative id inserts one and
            // takes the new RegraID from OUTPUT.
            int id = rule.RegraID;
            if(id>0){
                // Matches only rules not soft-deleted, so saving a deleted id changes no rule
                // columns, though its days are still replaced below.
                using var cmd=BuildRuleCommand("UPDATE dbo.DisparosRegras SET Nome=@Nome,Evento=@Evento,Ativa=@Ativa,Horario=@Horario,\r\nLimiteDiarioWhatsapp=@Whatsapp,LimiteDiarioEmail=@Email,MensagemWhatsapp=@MensagemWhatsapp,AssuntoEmail=@AssuntoEmail,MensagemEmail=@MensagemEmail,ModificaID=@UserID,DataModifica=SYSUTCDATETIME() WHERE RegraID=@Id AND Excluida=0",cn,tx,rule,userID);
                cmd.Parameters.AddWithValue("@Id",id);
                await cmd.ExecuteNonQueryAsync(ct);
            }else{
                using var cmd=BuildRuleCommand("INSERT dbo.DisparosRegras(Nome,Evento,Ativa,Horario,LimiteDiarioWhatsapp,LimiteDiarioEmail,MensagemWhatsapp,AssuntoEmail,MensagemEmail,CadastroID)\r\nOUTPUT inserted.RegraID VALUES(@Nome,@Evento,@Ativa,@Horario,@Whatsapp,@Email,@MensagemWhatsapp,@AssuntoEmail,@MensagemEmail,@UserID)",cn,tx,rule,userID);
                id=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            // The days are replaced, not merged: all existing rows for the rule are deleted, then
            // each distinct value is inserted. Dias [3, 3, 7] stores 3 and 7. A null Dias throws
            // here, which rolls back the whole save.
            using(var cmd=new SqlCommand("DELETE dbo.DisparosRegrasDias WHERE RegraID=@Id",cn,tx)){cmd.Parameters.AddWithValue("@Id",id);await cmd.ExecuteNonQueryAsync(ct);}
            foreach(int day in rule.Dias.Distinct()) {
                using var cmd=new SqlCommand("INSERT dbo.DisparosRegrasDias(RegraID,DiasReferencia) VALUES(@Id,@Dia)",cn,tx);
                cmd.Parameters.AddWithValue("@Id",id);cmd.Parameters.AddWithValue("@Dia",day);await cmd.ExecuteNonQueryAsync(ct);
            }
            // Commits the rule row and its days together; any exception above rolls both back and
            // is rethrown.
            tx.Commit();
            return id;
        }catch{tx.Rollback();throw;}
    }

    /// <summary>
    /// Only rules not soft-deleted are affected.
    /// </summary>
    public async Task<bool> SetRuleActiveAsync(int id, bool active, int userID, CancellationToken ct = default)
        => await ExecuteRuleMutationAsync("UPDATE dbo.DisparosRegras SET Ativa=@Value,ModificaID=@UserID,DataModifica=SYSUTCDATETIME() WHERE RegraID=@Id AND Excluida=0", id, active, userID, ct);

    /// <summary>
    /// Soft delete: the row stays with Excluida=1. A second delete of the same id matches no row
    /// because of Excluida=0.
    /// </summary>
    public async Task<bool> DeleteRuleAsync(int id, int userID, CancellationToken ct = default)
        => await ExecuteRuleMutationAsync("UPDATE dbo.DisparosRegras SET Excluida=1,DataExclusao=SYSUTCDATETIME(),ModificaID=@UserID WHERE RegraID=@Id AND Excluida=0", id, true, userID, ct);

    public async Task<long?> EnqueueEmailAsync(DisparoRegra rule, DisparoContextoFinanceiro context, string destination, string subject, string message, DateTime reference, CancellationToken ct = default)
    {
        using var cn=await OpenAsync(ct);
        // The insert is skipped when a row with the same IdempotencyKey already exists.
        // SCOPE_IDENTITY() is then NULL, because no insert ran in this batch.
        using var cmd=new SqlCommand("INSERT dbo.DisparosFilaEmail(RegraID,Evento,EmpresaClienteID,PessoaID,ContaReceberID,Destino,Assunto,Mensagem,IdempotencyKey)\r\nSELECT @RegraID,@Evento,@EmpresaID,@PessoaID,@ContaID,@Destino,@Assunto,@Mensagem,@Key\r\nWHERE NOT EXISTS(SELECT 1 FROM dbo.DisparosFilaEmail WHERE IdempotencyKey=@Key); SELECT CAST(SCOPE_IDENTITY() AS BIGINT);",cn);
        // Binds the rule, event, client, person, receivable and @Key parameters from the rule, the
        // context, the "email" channel and the reference date.
        FillDispatchParameters(cmd, rule, context, "email", reference);
        cmd.Parameters.AddWithValue("@Destino",destination);cmd.Parameters.AddWithValue("@Assunto",subject);cmd.Parameters.AddWithValue("@Mensagem",message);
        object r=await cmd.ExecuteScalarAsync(ct);
        // Returns the new queue id, or null when the message was already queued under the same
        // key.
        return r==null||r==DBNull.Value?null:Convert.ToInt64(r);
    }
}
