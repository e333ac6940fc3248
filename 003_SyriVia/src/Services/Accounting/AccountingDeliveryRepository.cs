/*
 * Stores each company's settings for monthly accounting deliveries and runs a SQL Server queue of
 * delivery jobs, one job per company and competence month. SaveConfiguration writes a settings row
 * and its recipient rows. The queue methods then create or reset a delivery row through
 * QueueForConfiguration, which copies those recipients onto the delivery. A worker claims a
 * delivery with a lease through TryClaim, renews it with RenewLease, and ends with CompleteClaim
 * or FailClaim, both matched on the claim GUID. Other methods handle recipient sends, download
 * tokens, access events, expiry cleanup and the 12-month purge over the same tables, and
 * multi-step writes run in transactions that roll back and rethrow on error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace SyriVia.Services.Accounting;
public sealed class AccountingDeliveryRepository
{
    /// <summary>
    /// Raised by EnsureSchemaInstalled on write paths when any of the five delivery tables is
    /// absent. Read-only and background paths call IsSchemaInstalled instead and return empty, null
    /// or zero results.
    /// </summary>
    const string SchemaPendingMessage = "A atualização do banco de dados necessária para o envio à contabilidade ainda não foi aplicada.";

    /// <summary>
    /// Resolves the connection string on every call and returns a connection that is already open.
    /// Callers own it and dispose it through using declarations, so each public method works on its
    /// own connection.
    /// </summary>
    static SqlConnection Open()
    { var c = new SqlConnection(Connection.ResolveEffectiveConnectionString()); c.Open(); return c; }

    /// <summary>
    /// Fills the view in up to three queries on one connection: the settings row, the eligible
    /// accountants, then the saved recipients. The accountant list is loaded even when the schema
    /// is missing, because that query only reads Pessoas and Municipios. Saved recipients are read
    /// only when the schema exists and an enabled settings row was found.
    /// </summary>
    public AccountingDeliveryConfigurationDto GetConfiguration(int companyId)
    {
        using var c = Open();
        var dto = new AccountingDeliveryConfigurationDto();
        // Stays null when the settings row is missing or disabled. That skips the recipient query,
        // so AccountantIds, ExtraEmails and CanSendNow keep their defaults.
        long? id = null;
        var schemaInstalled = IsSchemaInstalled(c);
        // Without the schema, this query is skipped and dto keeps its default values except for
        // the accountant list.
        if (schemaInstalled) using (var cmd = Create(c,null,@"
SELECT ConfiguracaoEnvioContabilidadeID, Ativo, DiaEnvio, HorarioEnvio, TipoConteudo,
       ValidadeDias, UsarSenha, CASE WHEN SenhaProtegida IS NULL THEN 0 ELSE 1 END AS HasPassword
FROM dbo.ConfiguracoesEnvioContabilidade WITH (NOLOCK)
WHERE EmpresaID = @EmpresaID;",("@EmpresaID",companyId)))
        using (var r = cmd.ExecuteReader()) if (r.Read())
        {
            dto.Enabled=r.GetBoolean(1);
            // Only an enabled row fills the remaining fields, so a disabled row returns
            // Enabled=false and nothing else. Time is formatted invariantly, so a stored 06:00:00
            // becomes "06:00". HasPassword comes from the CASE column, so the protected password
            // itself is not read here.
            if(dto.Enabled){id=r.GetInt64(0);dto.Day=r.GetByte(2);dto.Time=r.GetTimeSpan(3).ToString(@"hh\:mm",CultureInfo.InvariantCulture);dto.ContentType=(AccountingDeliveryContentType)r.GetByte(4);dto.ExpirationDays=r.GetByte(5);dto.UsePassword=r.GetBoolean(6);dto.HasPassword=Convert.ToBoolean(r.GetValue(7));}
        }
        // Eligible accountants are active, flagged Contador and have a nonblank email. They are
        // ordered by the same display-name expression, with PessoaID breaking ties so the order is
        // stable. TipoEmpresaStr returns fixed text depending on whether TipoEmpresa is 'J'.
        using (var cmd = Create(c,null,@"
SELECT p.PessoaID,
       COALESCE(NULLIF(p.RazaoSocial, N''), NULLIF(p.NomeFantasia, N''), N'Pessoa') AS Nome,
       p.Email, p.Codigo, p.NomeFantasia, p.CNPJCPF, p.IERG, p.TipoEmpresa,
       IIF(p.TipoEmpresa = 'J', N'Jurídica, Juridica, PJ', N'Física, Fisica, PF') AS TipoEmpresaStr,
       m.Nome AS Municipio, p.UF
FROM dbo.Pessoas p WITH (NOLOCK)
LEFT JOIN dbo.Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
WHERE p.EmpresaID = @EmpresaID
  AND p.Ativo = 1
  AND p.Contador = 1
  AND NULLIF(LTRIM(RTRIM(p.Email)), N'') IS NOT NULL
ORDER BY COALESCE(NULLIF(p.RazaoSocial, N''), NULLIF(p.NomeFantasia, N''), N'Pessoa'), p.PessoaID;",("@EmpresaID",companyId)))
        using (var r = cmd.ExecuteReader()) while (r.Read())
        {
            // The query only filters out blank emails. IsValidEmail also drops any address that
            // does not parse as exactly one plain address, so such a person is left out of the
            // list with no error.
            var email = r.GetString(2).Trim();
            if (IsValidEmail(email))
            dto.Accountants.Add(new AccountingDeliveryAccountantDto
            {
                Id=r.GetInt64(0),
                Name=r.IsDBNull(1)?"Pessoa":r.GetString(1),
                Email=email,
                Code=r.IsDBNull(3)?null:Convert.ToString(r.GetValue(3),CultureInfo.InvariantCulture),
                TradeName=r.IsDBNull(4)?null:r.GetString(4),
                Document=r.IsDBNull(5)?null:r.GetString(5),
                StateRegistration=r.IsDBNull(6)?null:r.GetString(6),
                CompanyType=r.IsDBNull(7)?null:r.GetString(7),
                CompanyTypeDescription=r.IsDBNull(8)?null:r.GetString(8),
                City=r.IsDBNull(9)?null:r.GetString(9),
                State=r.IsDBNull(10)?null:r.GetString(10)
            });
        }
        // Without an enabled settings row, the caller gets the accountant list with no selections
        // and CanSendNow false.
        if (!schemaInstalled || !id.HasValue) return dto;
        // Saved 'C' recipients whose person is no longer in the eligible list (inactive, unflagged
        // or with a bad email) are not returned in AccountantIds. Their rows remain in the
        // database until the next save replaces them.
        var availableAccountants=dto.Accountants.Select(accountant=>accountant.Id).ToHashSet();
        using (var cmd = Create(c,null,@"
SELECT PessoaID, Email, Tipo
FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios WITH (NOLOCK)
WHERE ConfiguracaoEnvioContabilidadeID = @ID ORDER BY ConfiguracaoEnvioContabilidadeDestinatarioID;",("@ID",id.Value)))
        using (var r = cmd.ExecuteReader()) while (r.Read())
        { var type=r.GetString(2); if(type=="C"&&!r.IsDBNull(0)&&availableAccountants.Contains(r.GetInt64(0)))dto.AccountantIds.Add(r.GetInt64(0)); if(type=="E")dto.ExtraEmails.Add(r.GetString(1)); }
        // At least one recipient must survive the filtering. For example, if every saved
        // accountant went inactive and there are no extra emails, this is false even though the
        // settings row is enabled.
        dto.CanSendNow = dto.Enabled && (dto.AccountantIds.Count > 0 || dto.ExtraEmails.Count > 0);
        return dto;
    }

    /// <summary>
    /// Validates and normalizes the input before opening a connection. Then, in one serializable
    /// transaction, it rechecks the chosen accountants, inserts or updates the settings row,
    /// replaces all recipient rows and, when disabling, cancels pending deliveries. A disabled save
    /// stores fixed defaults (day 5, 06:00, XML, 7 days, no password) and no recipients.
    /// </summary>
    public void SaveConfiguration(int companyId,int userId,AccountingDeliveryConfigurationDto input)
    {
        if(input == null) throw new ArgumentNullException(nameof(input));
        // Validate checks nothing when Enabled is false, so a disabling request passes with any
        // field values.
        Validate(input);
        // Drops non-positive IDs and duplicates before the count check below. For example, [3, 3,
        // 0] becomes [3] and is compared with one returned row.
        var ids = input.Enabled ? (input.AccountantIds ?? new List<long>()).Where(id=>id>0).Distinct().ToArray() : Array.Empty<long>();
        // NormalizeEmails throws ArgumentException on the first unparseable extra address, before
        // any database work.
        var extra = input.Enabled ? NormalizeEmails(input.ExtraEmails ?? new List<string>()) : new List<string>();
        // Checks the schema before the transaction starts. Serializable isolation plus the
        // UPDLOCK/HOLDLOCK reads keep two saves for the same company from interleaving.
        using var c=Open(); EnsureSchemaInstalled(c); using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // LoadSelectedPeople locks the matching Pessoas rows, so their eligibility cannot
            // change before commit.
            var selected = input.Enabled ? LoadSelectedPeople(c,tx,companyId,ids) : new List<(long Id,string Name,string Email)>();
            // Any requested ID that comes back missing makes the counts differ and aborts the
            // whole save. A person can be missing because they belong to another company, are
            // inactive, are not flagged Contador, or have an invalid email.
            if(selected.Count!=ids.Length) throw new InvalidOperationException("Um ou mais contadores não pertencem à empresa, estão inativos, não possuem e-mail válido ou não estão marcados como contador.");
            var recipients=new List<(long? PersonId,string Email,string Type)>();
            // Stores accountant emails in lowercase through NormalizeEmail, which throws on an
            // unparseable address and so also rolls back the save. The name is used only in the
            // error message.
            foreach(var p in selected){var norm=NormalizeEmail(p.Email);if(string.IsNullOrEmpty(norm))throw new InvalidOperationException($"A pessoa {p.Name} não possui um e-mail válido.");recipients.Add((p.Id,norm,"C"));}
            recipients.AddRange(extra.Select(email=>((long?)null,email,"E")));
            recipients=recipients.GroupBy(item=>item.Email, StringComparer.OrdinalIgnoreCase).Select(group=>group.First()).ToList();
            // An enabled configuration must end up with at least one recipient after duplicates
            // are removed.
            if(input.Enabled&&recipients.Count==0) throw new InvalidOperationException("Selecione ao menos um contador ou informe um e-mail adicional antes de ativar o envio.");

            long? existingId = null;
            string existingPassword = null;
            // The UPDLOCK/HOLDLOCK read locks the row, or the empty key range when there is none.
            // This stops two first-time saves for one company from both taking the insert branch.
            using (var cmd=Create(c,tx,@"
SELECT ConfiguracaoEnvioContabilidadeID, SenhaProtegida
FROM dbo.ConfiguracoesEnvioContabilidade WITH (UPDLOCK, HOLDLOCK)
WHERE EmpresaID = @EmpresaID;",("@EmpresaID",companyId)))
            using (var reader=cmd.ExecuteReader())
            {
                if(reader.Read()){existingId=reader.GetInt64(0);existingPassword=reader.IsDBNull(1)?null:reader.GetString(1);} 
            }
            // Returns null when passwords are off or removal is requested, a newly protected value
            // when a password was typed, and the stored protected value otherwise. Leaving the
            // password field empty therefore keeps the old password.
            var newPassword = input.Enabled ? ResolvePassword(input,existingPassword,companyId) : null;
            // Turning passwords on fails when no new password was typed and none is stored.
            if(input.Enabled&&input.UsePassword&&string.IsNullOrEmpty(newPassword)) throw new InvalidOperationException("Informe a senha do ZIP ou preserve uma senha já cadastrada.");
            // The ! operators rely on Validate having rejected missing values for enabled input.
            // TimeSpan.Parse receives a string already checked against the hh:mm format.
            var day = input.Enabled ? input.Day!.Value : 5;
            var time = input.Enabled ? TimeSpan.Parse(input.Time!,CultureInfo.InvariantCulture) : TimeSpan.FromHours(6);
            var content = input.Enabled ? input.ContentType!.Value : AccountingDeliveryContentType.Xml;
            var expiration = input.Enabled ? input.ExpirationDays!.Value : 7;
            var usePassword = input.Enabled && input.UsePassword;

            long configId;
            // An existing row is updated in place and all its recipient rows are deleted, to be
            // inserted again below. A new row is inserted and its identity is read back from
            // OUTPUT.
            if(existingId.HasValue)
            {
                configId=existingId.Value;
                using (var cmd=Create(c,tx,@"
UPDATE dbo.ConfiguracoesEnvioContabilidade
SET Ativo=@Ativo, DiaEnvio=@Dia, HorarioEnvio=@Horario, TipoConteudo=@Conteudo,
    ValidadeDias=@Validade, UsarSenha=@UsarSenha, SenhaProtegida=@Senha,
    AlteracaoID=@UsuarioID, DataAlteracao=SYSUTCDATETIME()
WHERE ConfiguracaoEnvioContabilidadeID=@ID;",("@Ativo",input.Enabled),("@Dia",day),("@Horario",time),("@Conteudo",(byte)content),("@Validade",expiration),("@UsarSenha",usePassword),("@Senha",(object)newPassword??DBNull.Value),("@UsuarioID",userId),("@ID",configId))) cmd.ExecuteNonQuery();
                using (var cmd=Create(c,tx,"DELETE FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios WHERE ConfiguracaoEnvioContabilidadeID=@ID;",("@ID",configId))) cmd.ExecuteNonQuery();
            }
            else
            {
                using (var cmd=Create(c,tx,@"
INSERT dbo.ConfiguracoesEnvioContabilidade
    (EmpresaID,Ativo,DiaEnvio,HorarioEnvio,TipoConteudo,ValidadeDias,UsarSenha,SenhaProtegida,CadastroID)
OUTPUT INSERTED.ConfiguracaoEnvioContabilidadeID
VALUES (@EmpresaID,@Ativo,@Dia,@Horario,@Conteudo,@Validade,@UsarSenha,@Senha,@UsuarioID);",("@EmpresaID",companyId),("@Ativo",input.Enabled),("@Dia",day),("@Horario",time),("@Conteudo",(byte)content),("@Validade",expiration),("@UsarSenha",usePassword),("@Senha",(object)newPassword??DBNull.Value),("@UsuarioID",userId)))
                configId=Convert.ToInt64(cmd.ExecuteScalar());
            }
            // Email and EmailNormalizado get the same lowercased value. QueueForConfiguration
            // later matches delivery recipients to configuration recipients on EmailNormalizado.
            foreach(var recipient in recipients)
            using (var cmd=Create(c,tx,@"
INSERT dbo.ConfiguracoesEnvioContabilidadeDestinatarios
    (ConfiguracaoEnvioContabilidadeID,PessoaID,Email,EmailNormalizado,Tipo)
VALUES (@ID,@PessoaID,@Email,@EmailNormalizado,@Tipo);",("@ID",configId),("@PessoaID",(object)recipient.PersonId??DBNull.Value),("@Email",recipient.Email),("@EmailNormalizado",recipient.Email),("@Tipo",recipient.Type))) cmd.ExecuteNonQuery();

            // Disabling moves every 'Pendente' delivery of the company to 'Cancelado', clears its
            // claim and lease, and records a reason. Deliveries in any other state keep their
            // state.
            if(!input.Enabled)
            using (var cmd=Create(c,tx,@"
UPDATE dbo.EnviosContabilidade
SET Situacao=N'Cancelado',ClaimID=NULL,LeaseAte=NULL,
    UltimoErro=N'Envio cancelado porque o envio mensal para a contabilidade foi desativado.',
    DataConclusao=COALESCE(DataConclusao,SYSUTCDATETIME()),DataAlteracao=SYSUTCDATETIME()
WHERE EmpresaID=@EmpresaID AND Situacao=N'Pendente';",("@EmpresaID",companyId))) cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch{tx.Rollback();throw;}
    }

    /// <summary>
    /// Always confirms a resend and returns only the delivery ID, dropping the queue state.
    /// </summary>
    public long QueuePreviousCompetence(int companyId,int userId,DateTime brasilNow)
        => QueuePreviousCompetenceForImmediateSend(companyId,userId,brasilNow,true).DeliveryId;

    /// <summary>
    /// Queues the month before brasilNow. It throws if there is no settings row, if the row is
    /// disabled, or if it has no recipients. A 'Pendente' delivery is refreshed and reported as
    /// AlreadyQueued, and a 'Processando' one is left alone and also reported as AlreadyQueued. Any
    /// other non-'Cancelado' delivery returns ConfirmationRequired unless confirmResend is set;
    /// otherwise the delivery is queued and reported as Queued.
    /// </summary>
    public AccountingDeliveryQueueResult QueuePreviousCompetenceForImmediateSend(
        int companyId,int userId,DateTime brasilNow,bool confirmResend)
    {
        // Takes the first day of the current month and subtracts one month. Day 15 of month 3
        // gives day 1 of month 2, and any day of month 1 gives day 1 of month 12 of the previous
        // year.
        var competence=new DateTime(brasilNow.Year,brasilNow.Month,1).AddMonths(-1);
        using var c=Open();
        EnsureSchemaInstalled(c);
        using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // The LEFT JOIN returns the settings row even when no delivery exists yet for the
            // competence, so column 0 is null in that case. Both locks last until commit, so a
            // parallel request cannot insert the same competence meanwhile.
            const string configSql=@"
SELECT e.EnvioContabilidadeID,e.Situacao,c.Ativo,
       CASE WHEN EXISTS
       (
           SELECT 1 FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios d
           WHERE d.ConfiguracaoEnvioContabilidadeID=c.ConfiguracaoEnvioContabilidadeID
       ) THEN 1 ELSE 0 END
FROM dbo.ConfiguracoesEnvioContabilidade c WITH (UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.EnviosContabilidade e WITH (UPDLOCK,HOLDLOCK)
       ON e.EmpresaID=c.EmpresaID AND e.Competencia=@Competencia
WHERE c.EmpresaID=@EmpresaID;";

            long? existingId=null;
            string status=null;
            using(var command=Create(c,tx,configSql,("@EmpresaID",companyId),("@Competencia",competence.Date)))
            using(var reader=command.ExecuteReader())
            {
                // Runs the same three checks as the THROW statements in QueueForConfiguration, but
                // raises them as InvalidOperationException before any write.
                if(!reader.Read()) throw new InvalidOperationException("Configure o envio para contabilidade antes de solicitar o envio.");
                if(!reader.GetBoolean(2)) throw new InvalidOperationException("Ative e configure o envio para contabilidade antes de solicitar o envio.");
                // Uses Convert.ToBoolean because the CASE expression returns an int, not a bit.
                if(!Convert.ToBoolean(reader.GetValue(3))) throw new InvalidOperationException("Configure ao menos um destinatário antes de solicitar o envio.");
                if(!reader.IsDBNull(0))
                {
                    existingId=reader.GetInt64(0);
                    status=reader.GetString(1);
                }
            }

            // Re-running QueueForConfiguration with a user ID resets the pending row and syncs its
            // recipients with the current configuration. It returns the same delivery ID.
            if(existingId.HasValue&&string.Equals(status,"Pendente",StringComparison.OrdinalIgnoreCase))
            {
                var id=QueueForConfiguration(c,tx,companyId,competence,userId);
                tx.Commit();
                return new AccountingDeliveryQueueResult
                {
                    DeliveryId=id,
                    State=AccountingDeliveryQueueState.AlreadyQueued
                };
            }
            // A delivery being processed is left unchanged, so the ClaimID and lease of the worker
            // holding it stay valid. The commit only releases the read locks.
            if(existingId.HasValue&&string.Equals(status,"Processando",StringComparison.OrdinalIgnoreCase))
            {
                tx.Commit();
                return new AccountingDeliveryQueueResult
                {
                    DeliveryId=existingId.Value,
                    State=AccountingDeliveryQueueState.AlreadyQueued
                };
            }
            // A finished or failed delivery needs explicit confirmation before it is sent again,
            // while a 'Cancelado' one is re-queued without it. The commit only releases the locks.
            if(existingId.HasValue&&!string.Equals(status,"Cancelado",StringComparison.OrdinalIgnoreCase)&&!confirmResend)
            {
                tx.Commit();
                return new AccountingDeliveryQueueResult
                {
                    DeliveryId=existingId.Value,
                    State=AccountingDeliveryQueueState.ConfirmationRequired
                };
            }

            // Reached when no delivery exists yet (QueueForConfiguration inserts one) or when a
            // resend is confirmed or the delivery was cancelled. Because userId is set, an
            // existing row is reset to 'Pendente'.
            var requestedId=QueueForConfiguration(c,tx,companyId,competence,userId);
            tx.Commit();
            return new AccountingDeliveryQueueResult
            {
                DeliveryId=requestedId,
                State=AccountingDeliveryQueueState.Queued
            };
        }
        catch{tx.Rollback();throw;}
    }

    /// <summary>
    /// Queues the previous competence for every enabled company whose send time has arrived this
    /// month, and returns how many companies got a delivery ID. Each company runs in its own
    /// transaction. An exception for one company stops the loop, while companies already processed
    /// stay committed.
    /// </summary>
    public int QueueDue(DateTime brasilNow)
    {
        int queued=0;
        // A company is due when DiaEnvio is before today's day, or is today and HorarioEnvio is at
        // or before the current time. With DiaEnvio 5 and 06:00, day 5 at 05:59 is not due, 06:00
        // is due, and every later day of the month is due.
        var competence=new DateTime(brasilNow.Year,brasilNow.Month,1).AddMonths(-1);
        using var c=Open();
        if(!IsSchemaInstalled(c)) return 0;
        // All IDs are read before any writes, because the reader must close before the same
        // connection can run other commands.
        var ids=new List<int>();
        using (var cmd=Create(c,null,@"
SELECT EmpresaID FROM dbo.ConfiguracoesEnvioContabilidade WITH (NOLOCK)
WHERE Ativo=1 AND (DiaEnvio < @Dia OR (DiaEnvio = @Dia AND HorarioEnvio <= @Horario));",("@Dia",brasilNow.Day),("@Horario",brasilNow.TimeOfDay)))
        using (var r=cmd.ExecuteReader()) while(r.Read())ids.Add(r.GetInt32(0));
        foreach(var id in ids)
        {
            using var tx=c.BeginTransaction(IsolationLevel.Serializable);
            // With a null userId, QueueForConfiguration only inserts when the competence has no
            // delivery yet. An existing one is returned unchanged, so repeated runs in the same
            // month do not send again. The counter still rises for each positive ID, including
            // deliveries that already existed.
            try{var deliveryId=QueueForConfiguration(c,tx,id,competence,null);tx.Commit();if(deliveryId>0)queued++;}catch{tx.Rollback();throw;}
        }
        return queued;
    }

    /// <summary>
    /// Picks the oldest claimable delivery and marks it 'Processando' in one UPDATE with OUTPUT,
    /// under a fresh claim GUID. It returns null when the schema is missing or nothing can be
    /// claimed. A pending row whose LeaseAte is in the future, which is how SetRecipientEmailResult
    /// schedules retries, is skipped until that time passes.
    /// </summary>
    public AccountingDeliveryClaim TryClaim(TimeSpan lease)
    {
        var claimId=Guid.NewGuid();
        using var c=Open(); if(!IsSchemaInstalled(c)) return null;
        // READPAST skips rows locked by other claimers, so parallel workers get different rows
        // instead of waiting. A row can be claimed when it is pending with an enabled
        // configuration, or processing with a missing or expired lease. The lease is at least 60
        // seconds, so a 10-second TimeSpan still gives 60. Each claim adds one to
        // TentativasProcessamento, while DataInicio keeps its first value.
        using var cmd=Create(c,null,@"
SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
;WITH nextItem AS
(
    SELECT TOP (1) e.* FROM dbo.EnviosContabilidade e WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE
    (
        e.Situacao=N'Pendente'
        AND (e.LeaseAte IS NULL OR e.LeaseAte < SYSUTCDATETIME())
        AND EXISTS
        (
            SELECT 1
            FROM dbo.ConfiguracoesEnvioContabilidade c WITH (NOLOCK)
            WHERE c.EmpresaID=e.EmpresaID AND c.Ativo=1
        )
    )
    OR (e.Situacao=N'Processando' AND (e.LeaseAte IS NULL OR e.LeaseAte < SYSUTCDATETIME()))
    ORDER BY e.DataSolicitacao, e.EnvioContabilidadeID
)
UPDATE nextItem
SET Situacao=N'Processando', ClaimID=@ClaimID, LeaseAte=DATEADD(SECOND,@LeaseSeconds,SYSUTCDATETIME()),
    TentativasProcessamento=TentativasProcessamento+1, DataInicio=COALESCE(DataInicio,SYSUTCDATETIME()), DataAlteracao=SYSUTCDATETIME()
OUTPUT INSERTED.EnvioContabilidadeID,INSERTED.GUID,INSERTED.EmpresaID,INSERTED.Competencia,
       INSERTED.TipoConteudo,INSERTED.ValidadeDias,INSERTED.UsarSenha,INSERTED.SenhaProtegida,
       INSERTED.CaminhoRelativo,INSERTED.TamanhoBytes,INSERTED.ExpiraEm,INSERTED.TotalNotas55,INSERTED.TotalNotas62,
       INSERTED.TotalArquivos,INSERTED.DetalhesAusencias;",("@ClaimID",claimId),("@LeaseSeconds",Math.Max(60,(int)lease.TotalSeconds)));
        // An empty result means no row matched or every candidate was locked by another claimer.
        using var r=cmd.ExecuteReader(); if(!r.Read()) return null;
        return ReadClaim(r,claimId);
    }

    /// <summary>
    /// Claims one specific delivery, and only when it belongs to the given company. The rules match
    /// the general TryClaim, except that here a pending row becomes claimable when LeaseAte is
    /// exactly now. READPAST makes it return null immediately when another transaction has the row
    /// locked.
    /// </summary>
    public AccountingDeliveryClaim TryClaim(long deliveryId,int companyId,TimeSpan lease)
    {
        var claimId=Guid.NewGuid();
        using var c=Open();
        if(!IsSchemaInstalled(c)) return null;
        using var cmd=Create(c,null,@"
SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
;WITH requestedItem AS
(
    SELECT TOP (1) e.* FROM dbo.EnviosContabilidade e WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE e.EnvioContabilidadeID=@ID AND e.EmpresaID=@EmpresaID AND
    (
        (
            e.Situacao=N'Pendente'
            AND (e.LeaseAte IS NULL OR e.LeaseAte<=SYSUTCDATETIME())
            AND EXISTS
            (
                SELECT 1 FROM dbo.ConfiguracoesEnvioContabilidade c WITH (NOLOCK)
                WHERE c.EmpresaID=e.EmpresaID AND c.Ativo=1
            )
        )
        OR
        (e.Situacao=N'Processando' AND (e.LeaseAte IS NULL OR e.LeaseAte<SYSUTCDATETIME()))
    )
)
UPDATE requestedItem
SET Situacao=N'Processando', ClaimID=@ClaimID, LeaseAte=DATEADD(SECOND,@LeaseSeconds,SYSUTCDATETIME()),
    TentativasProcessamento=TentativasProcessamento+1, DataInicio=COALESCE(DataInicio,SYSUTCDATETIME()), DataAlteracao=SYSUTCDATETIME()
OUTPUT INSERTED.EnvioContabilidadeID,INSERTED.GUID,INSERTED.EmpresaID,INSERTED.Competencia,
       INSERTED.TipoConteudo,INSERTED.ValidadeDias,INSERTED.UsarSenha,INSERTED.SenhaProtegida,
       INSERTED.CaminhoRelativo,INSERTED.TamanhoBytes,INSERTED.ExpiraEm,INSERTED.TotalNotas55,INSERTED.TotalNotas62,
       INSERTED.TotalArquivos,INSERTED.DetalhesAusencias;",
            ("@ID",deliveryId),("@EmpresaID",companyId),("@ClaimID",claimId),
            ("@LeaseSeconds",Math.Max(60,(int)lease.TotalSeconds)));
        using var r=cmd.ExecuteReader();
        return r.Read()?ReadClaim(r,claimId):null;
    }

    /// <summary>
    /// The column order follows the OUTPUT list of both TryClaim queries. The Existing* fields
    /// carry a package that QueueForConfiguration kept rather than cleared. Nullable columns become
    /// null, and the note totals are read as non-null ints.
    /// </summary>
    static AccountingDeliveryClaim ReadClaim(SqlDataReader r,Guid claimId)
        => new AccountingDeliveryClaim{Id=r.GetInt64(0),DeliveryGuid=r.GetGuid(1),ClaimId=claimId,CompanyId=r.GetInt32(2),Competence=r.GetDateTime(3),ContentType=(AccountingDeliveryContentType)r.GetByte(4),ExpirationDays=r.GetByte(5),UsePassword=r.GetBoolean(6),ProtectedPassword=r.IsDBNull(7)?null:r.GetString(7),ExistingRelativePath=r.IsDBNull(8)?null:r.GetString(8),ExistingLength=r.IsDBNull(9)?(long?)null:r.GetInt64(9),ExistingExpiresAt=r.IsDBNull(10)?(DateTimeOffset?)null:r.GetDateTimeOffset(10),ExistingNotes55=r.GetInt32(11),ExistingNotes62=r.GetInt32(12),ExistingFileCount=r.GetInt32(13),ExistingMissingDetails=r.IsDBNull(14)?null:r.GetString(14)};

    /// <summary>
    /// Re-queues the competence of a given delivery without asking for confirmation. It throws
    /// KeyNotFoundException when the delivery is not this company's or has no settings row (the
    /// INNER JOIN finds nothing), and InvalidOperationException when the configuration is disabled.
    /// If the configuration has no recipients, the THROW inside QueueForConfiguration surfaces as a
    /// SqlException.
    /// </summary>
    public AccountingDeliveryQueueResult RequestResend(int companyId,long deliveryId,int userId)
    {
        using var c=Open(); EnsureSchemaInstalled(c); using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            DateTime competence;string status;
            using(var cmd=Create(c,tx,@"
SELECT e.Competencia,e.Situacao,c.Ativo
FROM dbo.EnviosContabilidade e WITH (UPDLOCK,HOLDLOCK)
INNER JOIN dbo.ConfiguracoesEnvioContabilidade c WITH (UPDLOCK,HOLDLOCK) ON c.EmpresaID=e.EmpresaID
WHERE e.EnvioContabilidadeID=@ID AND e.EmpresaID=@EmpresaID;",("@ID",deliveryId),("@EmpresaID",companyId)))
            using(var r=cmd.ExecuteReader())
            {
                if(!r.Read()) throw new KeyNotFoundException("Envio não encontrado.");
                competence=r.GetDateTime(0);status=r.GetString(1);
                if(!r.GetBoolean(2)) throw new InvalidOperationException("Ative e configure o envio para contabilidade antes de solicitar um reenvio.");
            }
            // The competence is the delivery's own, so QueueForConfiguration returns this same ID
            // after refreshing the row.
            if(string.Equals(status,"Pendente",StringComparison.OrdinalIgnoreCase))
            {
                var id=QueueForConfiguration(c,tx,companyId,competence,userId);
                tx.Commit();
                return new AccountingDeliveryQueueResult{DeliveryId=id,State=AccountingDeliveryQueueState.AlreadyQueued};
            }
            if(string.Equals(status,"Processando",StringComparison.OrdinalIgnoreCase))
            {
                tx.Commit();
                return new AccountingDeliveryQueueResult{DeliveryId=deliveryId,State=AccountingDeliveryQueueState.AlreadyQueued};
            }
            var queuedId=QueueForConfiguration(c,tx,companyId,competence,userId);
            tx.Commit();
            return new AccountingDeliveryQueueResult{DeliveryId=queuedId,State=AccountingDeliveryQueueState.Queued};
        }catch{tx.Rollback();throw;}
    }
    /// <summary>
    /// Extends the lease only while the caller's claim GUID still matches and the row is still
    /// 'Processando'. A false result means the row was reclaimed or left that state, so the caller
    /// no longer owns it.
    /// </summary>
    public bool RenewLease(long deliveryId,Guid claimId,TimeSpan lease)
    {using var c=Open();using var cmd=Create(c,null,"UPDATE dbo.EnviosContabilidade SET LeaseAte=DATEADD(SECOND,@Seconds,SYSUTCDATETIME()),DataAlteracao=SYSUTCDATETIME() WHERE EnvioContabilidadeID=@ID AND ClaimID=@ClaimID AND Situacao=N'Processando';",("@Seconds",Math.Max(60,(int)lease.TotalSeconds)),("@ID",deliveryId),("@ClaimID",claimId));return cmd.ExecuteNonQuery()==1;}

    /// <summary>
    /// Stores the caller's status and results, and clears the claim, lease and error. Matching on
    /// ClaimID means a worker whose lease expired and whose row was reclaimed gets an exception
    /// instead of overwriting the newer claim. The missing list is stored joined by newlines, and a
    /// null or empty list stores NULL with a count of 0.
    /// </summary>
    public void CompleteClaim(AccountingDeliveryClaim claim,string status,string relativePath,long? length,int notes55,int notes62,int fileCount,IReadOnlyCollection<string> missing,DateTimeOffset? expiresAt)
    {
        using var c=Open();
        using var cmd=Create(c,null,@"
UPDATE dbo.EnviosContabilidade
SET Situacao=@Situacao,CaminhoRelativo=@Caminho,TamanhoBytes=@Tamanho,TotalNotas55=@Notas55,TotalNotas62=@Notas62,
    TotalArquivos=@Arquivos,TotalAusentes=@Ausentes,DetalhesAusencias=@Detalhes,ExpiraEm=@ExpiraEm,
    ClaimID=NULL,LeaseAte=NULL,UltimoErro=NULL,DataConclusao=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME()
WHERE EnvioContabilidadeID=@ID AND ClaimID=@ClaimID;",
            ("@Situacao",status),("@Caminho",(object)relativePath??DBNull.Value),("@Tamanho",(object)length??DBNull.Value),("@Notas55",notes55),("@Notas62",notes62),("@Arquivos",fileCount),("@Ausentes",missing?.Count??0),("@Detalhes",(object)(missing!=null&&missing.Count>0?string.Join(Environment.NewLine,missing):null)??DBNull.Value),("@ExpiraEm",(object)expiresAt??DBNull.Value),("@ID",claim.Id),("@ClaimID",claim.ClaimId));
        if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("O claim do envio expirou antes da conclusão.");
    }
    /// <summary>
    /// Sets the row to 'Falha' and stores the message cut to 2000 characters; a null error stores
    /// NULL. With a stale claim the UPDATE affects no rows and nothing is raised.
    /// </summary>
    public void FailClaim(AccountingDeliveryClaim claim,Exception error){using var c=Open();using var cmd=Create(c,null,"UPDATE dbo.EnviosContabilidade SET Situacao=N'Falha',ClaimID=NULL,LeaseAte=NULL,UltimoErro=@Erro,DataAlteracao=SYSUTCDATETIME() WHERE EnvioContabilidadeID=@ID AND ClaimID=@ClaimID;",("@Erro",Truncate(error?.Message,2000)),("@ID",claim.Id),("@ClaimID",claim.ClaimId));cmd.ExecuteNonQuery();}

    /// <summary>
    /// Runs in one serializable transaction. First it repairs recipients that have DataAceiteSmtp
    /// but are not 'Aceito', adding the missing Email/Aceito event dated at that acceptance. It
    /// then sets them to 'Aceito', lowers TentativasEmail by one (not below 0) and sets CodigoSmtp
    /// to 250 if it was null. Finally it returns the recipients still due a send, with download
    /// tokens when requested.
    /// </summary>
    public IReadOnlyList<AccountingDeliveryRecipient> PrepareRecipients(long deliveryId,bool createTokens)
    {
        using var c=Open();using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            using(var recoverCmd=Create(c,tx,@"
INSERT dbo.EnviosContabilidadeAcessos
    (EnvioContabilidadeID,EnvioContabilidadeDestinatarioID,TipoEvento,Resultado,Detalhes,DataEvento)
SELECT d.EnvioContabilidadeID,d.EnvioContabilidadeDestinatarioID,N'Email',N'Aceito',
       N'Aceite SMTP recuperado após falha de auditoria.',d.DataAceiteSmtp
FROM dbo.EnviosContabilidadeDestinatarios d
WHERE d.EnvioContabilidadeID=@ID AND d.DataAceiteSmtp IS NOT NULL AND d.Situacao<>N'Aceito'
  AND NOT EXISTS
  (
      SELECT 1 FROM dbo.EnviosContabilidadeAcessos a
      WHERE a.EnvioContabilidadeDestinatarioID=d.EnvioContabilidadeDestinatarioID
        AND a.TipoEvento=N'Email' AND a.Resultado=N'Aceito'
  );

UPDATE dbo.EnviosContabilidadeDestinatarios
SET Situacao=N'Aceito',
    TentativasEmail=CASE WHEN TentativasEmail>0 THEN TentativasEmail-1 ELSE 0 END,
    ProximaTentativaEm=NULL,CodigoSmtp=COALESCE(CodigoSmtp,250),UltimoErro=NULL
WHERE EnvioContabilidadeID=@ID AND DataAceiteSmtp IS NOT NULL AND Situacao<>N'Aceito';",("@ID",deliveryId)))
                recoverCmd.ExecuteNonQuery();
            // Leaves out 'Aceito', 'Removido' and 'Ignorado' rows and any whose ProximaTentativaEm
            // is still in the future. The selected rows stay locked until commit.
            var list=new List<AccountingDeliveryRecipient>();
            using(var cmd=Create(c,tx,@"
SELECT EnvioContabilidadeDestinatarioID,PessoaID,Email,TokenProtegido,Situacao,TentativasEmail
FROM dbo.EnviosContabilidadeDestinatarios WITH (UPDLOCK,HOLDLOCK)
WHERE EnvioContabilidadeID=@ID AND Situacao NOT IN (N'Aceito',N'Removido',N'Ignorado')
  AND (ProximaTentativaEm IS NULL OR ProximaTentativaEm<=SYSUTCDATETIME())
ORDER BY EnvioContabilidadeDestinatarioID;",("@ID",deliveryId)))
            using(var r=cmd.ExecuteReader())while(r.Read())list.Add(new AccountingDeliveryRecipient{Id=r.GetInt64(0),PersonId=r.IsDBNull(1)?(long?)null:r.GetInt64(1),Email=r.GetString(2),Token=r.IsDBNull(3)?null:r.GetString(3),Status=r.GetString(4),Attempts=r.GetByte(5)});
            // When createTokens is false, no token is returned. A stored token is unprotected with
            // a purpose string that includes the recipient ID. Otherwise a new token is made: its
            // hash is stored for FindPublicDocument and a protected copy is stored so later sends
            // reuse the same link.
            foreach(var recipient in list)
            {
                if(!createTokens){recipient.Token=null;continue;}
                if(!string.IsNullOrWhiteSpace(recipient.Token))recipient.Token=AccountingDeliverySecurity.Unprotect(recipient.Token,"download-token:"+recipient.Id);
                else
                {
                    var token=AccountingDeliverySecurity.CreateToken();
                    using var cmd=Create(c,tx,"UPDATE dbo.EnviosContabilidadeDestinatarios SET TokenHash=@Hash,TokenProtegido=@Protegido WHERE EnvioContabilidadeDestinatarioID=@ID AND TokenHash IS NULL;",("@Hash",AccountingDeliverySecurity.HashToken(token)),("@Protegido",AccountingDeliverySecurity.Protect(token,"download-token:"+recipient.Id)),("@ID",recipient.Id));cmd.ExecuteNonQuery();recipient.Token=token;
                }
            }
            tx.Commit();return list;
        }catch{tx.Rollback();throw;}
    }
    /// <summary>
    /// Records one send attempt. TentativasEmail rises by one but stops at 255, the top of the byte
    /// range read as Attempts, and the error is cut to 1000 characters. When retryAt is given, the
    /// parent delivery goes back to 'Pendente' with LeaseAte and DataSolicitacao both set to
    /// retryAt. TryClaim then ignores it until that time and afterwards orders it by that time.
    /// </summary>
    public void SetRecipientEmailResult(long recipientId,string status,int? smtpCode,string error,DateTime? retryAt)
    {
        using var c=Open();
        using var cmd=Create(c,null,@"
DECLARE @EnvioID bigint=(SELECT EnvioContabilidadeID FROM dbo.EnviosContabilidadeDestinatarios WHERE EnvioContabilidadeDestinatarioID=@ID);
UPDATE dbo.EnviosContabilidadeDestinatarios
SET Situacao=@Situacao,TentativasEmail=CASE WHEN TentativasEmail<255 THEN TentativasEmail+1 ELSE TentativasEmail END,
    ProximaTentativaEm=@Proxima,CodigoSmtp=@Codigo,UltimoErro=@Erro,DataUltimaTentativa=SYSUTCDATETIME(),
    DataAceiteSmtp=CASE WHEN @Situacao=N'Aceito' THEN SYSUTCDATETIME() ELSE DataAceiteSmtp END
WHERE EnvioContabilidadeDestinatarioID=@ID;
IF @Proxima IS NOT NULL
 UPDATE dbo.EnviosContabilidade SET Situacao=N'Pendente',LeaseAte=@Proxima,DataSolicitacao=@Proxima,DataAlteracao=SYSUTCDATETIME()
 WHERE EnvioContabilidadeID=@EnvioID;",
            ("@Situacao",status),("@Proxima",(object)retryAt??DBNull.Value),("@Codigo",(object)smtpCode??DBNull.Value),("@Erro",(object)Truncate(error,1000)??DBNull.Value),("@ID",recipientId));cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// 'Ignorado' keeps the recipient out of later PrepareRecipients results. The retry time, SMTP
    /// code and error are cleared, while the attempt count is kept.
    /// </summary>
    public void MarkRecipientIgnored(long recipientId){using var c=Open();using var cmd=Create(c,null,@"
UPDATE dbo.EnviosContabilidadeDestinatarios
SET Situacao=N'Ignorado',ProximaTentativaEm=NULL,CodigoSmtp=NULL,UltimoErro=NULL
WHERE EnvioContabilidadeDestinatarioID=@ID;",("@ID",recipientId));cmd.ExecuteNonQuery();}
    /// <summary>
    /// Returns packages whose ExpiraEm passed more than 24 hours ago (UTC) and that still have a
    /// path, skipping locked rows. A row keeps appearing here until MarkArtifactDeleted clears
    /// CaminhoRelativo.
    /// </summary>
    public IReadOnlyList<(long Id,string Path)> GetExpiredArtifacts(){var result=new List<(long,string)>();using var c=Open();if(!IsSchemaInstalled(c))return result;using var cmd=Create(c,null,@"
SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
SELECT EnvioContabilidadeID,CaminhoRelativo FROM dbo.EnviosContabilidade WITH (READPAST)
WHERE CaminhoRelativo IS NOT NULL AND ExpiraEm<DATEADD(HOUR,-24,SYSUTCDATETIME());");using var r=cmd.ExecuteReader();while(r.Read())result.Add((r.GetInt64(0),r.GetString(1)));return result;}
    /// <summary>
    /// Clears every recipient token and the package path and size in one transaction, while
    /// ExpiraEm is kept. Once the hashes are gone, FindPublicDocument can no longer match the old
    /// links.
    /// </summary>
    public void MarkArtifactDeleted(long deliveryId){using var c=Open();using var tx=c.BeginTransaction();try{using(var cmd=Create(c,tx,"UPDATE dbo.EnviosContabilidadeDestinatarios SET TokenHash=NULL,TokenProtegido=NULL WHERE EnvioContabilidadeID=@ID;",("@ID",deliveryId)))cmd.ExecuteNonQuery();using(var cmd=Create(c,tx,"UPDATE dbo.EnviosContabilidade SET CaminhoRelativo=NULL,TamanhoBytes=NULL,DataAlteracao=SYSUTCDATETIME() WHERE EnvioContabilidadeID=@ID;",("@ID",deliveryId)))cmd.ExecuteNonQuery();tx.Commit();}catch{tx.Rollback();throw;}}
    /// <summary>
    /// Deletes access events, then delivery recipients, then deliveries whose DataSolicitacao is
    /// more than 12 months before now (UTC). Child rows go first so their joins to the deliveries
    /// still work. Re-queuing resets DataSolicitacao, so a resent delivery's age counts from its
    /// latest request.
    /// </summary>
    public void PurgeMetadataOlderThan12Months(){using var c=Open();if(!IsSchemaInstalled(c))return;using var cmd=Create(c,null,@"
DECLARE @Limite datetime2(0)=DATEADD(MONTH,-12,SYSUTCDATETIME());
DELETE a FROM dbo.EnviosContabilidadeAcessos a INNER JOIN dbo.EnviosContabilidade e ON e.EnvioContabilidadeID=a.EnvioContabilidadeID WHERE e.DataSolicitacao<@Limite;
DELETE d FROM dbo.EnviosContabilidadeDestinatarios d INNER JOIN dbo.EnviosContabilidade e ON e.EnvioContabilidadeID=d.EnvioContabilidadeID WHERE e.DataSolicitacao<@Limite;
DELETE FROM dbo.EnviosContabilidade WHERE DataSolicitacao<@Limite;");cmd.ExecuteNonQuery();}
    /// <summary>
    /// Clears tokens without touching the package. The old links stop resolving, and the next
    /// PrepareRecipients call with createTokens set creates new ones.
    /// </summary>
    public void InvalidateTokens(long deliveryId){using var c=Open();using var cmd=Create(c,null,"UPDATE dbo.EnviosContabilidadeDestinatarios SET TokenHash=NULL,TokenProtegido=NULL WHERE EnvioContabilidadeID=@ID;",("@ID",deliveryId));cmd.ExecuteNonQuery();}

    /// <summary>
    /// Clamps months to 1 to 24 and starts the window that many months before the first day of the
    /// current month, using the server's local GETDATE. With months=12 in month 6, the window
    /// starts at month 6 of the previous year, so up to 13 competences appear. The counts are
    /// recipients other than 'Removido', accepted emails, and successful downloads.
    /// </summary>
    public IReadOnlyList<AccountingDeliveryHistoryDto> GetHistory(int companyId,int months=12)
    {
        var list=new List<AccountingDeliveryHistoryDto>();using var c=Open();if(!IsSchemaInstalled(c))return list;
        using var cmd=Create(c,null,@"
SELECT e.EnvioContabilidadeID,e.Competencia,e.TipoConteudo,e.Situacao,e.TotalArquivos,e.TotalAusentes,e.ExpiraEm,
       e.DataSolicitacao,e.DataConclusao,e.UltimoErro,
       (SELECT COUNT(*) FROM dbo.EnviosContabilidadeDestinatarios d WITH (NOLOCK) WHERE d.EnvioContabilidadeID=e.EnvioContabilidadeID AND d.Situacao<>N'Removido'),
       (SELECT COUNT(*) FROM dbo.EnviosContabilidadeDestinatarios d WITH (NOLOCK) WHERE d.EnvioContabilidadeID=e.EnvioContabilidadeID AND d.Situacao=N'Aceito'),
       (SELECT COUNT(*) FROM dbo.EnviosContabilidadeAcessos a WITH (NOLOCK) WHERE a.EnvioContabilidadeID=e.EnvioContabilidadeID AND a.TipoEvento=N'Download' AND a.Resultado=N'Sucesso')
FROM dbo.EnviosContabilidade e WITH (NOLOCK)
WHERE e.EmpresaID=@EmpresaID AND e.Competencia>=DATEADD(MONTH,-@Meses,DATEFROMPARTS(YEAR(GETDATE()),MONTH(GETDATE()),1))
ORDER BY e.Competencia DESC,e.EnvioContabilidadeID DESC;",("@EmpresaID",companyId),("@Meses",Math.Clamp(months,1,24)));
        // The stored times come from SYSUTCDATETIME, and AsUtc marks the values read back as UTC.
        using var r=cmd.ExecuteReader();while(r.Read())list.Add(new AccountingDeliveryHistoryDto{Id=r.GetInt64(0),Competence=r.GetDateTime(1),ContentType=(AccountingDeliveryContentType)r.GetByte(2),Status=r.GetString(3),FileCount=r.GetInt32(4),MissingCount=r.GetInt32(5),ExpiresAt=r.IsDBNull(6)?(DateTimeOffset?)null:r.GetDateTimeOffset(6),RequestedAt=AsUtc(r.GetDateTime(7)),CompletedAt=r.IsDBNull(8)?(DateTime?)null:AsUtc(r.GetDateTime(8)),LastError=r.IsDBNull(9)?null:r.GetString(9),RecipientCount=r.GetInt32(10),EmailAcceptedCount=r.GetInt32(11),AccessCount=r.GetInt32(12)});
        return list;
    }

    /// <summary>
    /// Joins through the delivery's EmpresaID, so a delivery ID from another company returns an
    /// empty list. Email is null for events with no recipient, and events come newest first.
    /// </summary>
    public IReadOnlyList<AccountingDeliveryEventDto> GetEvents(int companyId,long deliveryId)
    {
        var list=new List<AccountingDeliveryEventDto>();using var c=Open();if(!IsSchemaInstalled(c))return list;
        using var cmd=Create(c,null,@"
SELECT d.Email,a.TipoEvento,a.Resultado,a.Detalhes,a.DataEvento
FROM dbo.EnviosContabilidadeAcessos a WITH (NOLOCK)
INNER JOIN dbo.EnviosContabilidade e WITH (NOLOCK) ON e.EnvioContabilidadeID=a.EnvioContabilidadeID
LEFT JOIN dbo.EnviosContabilidadeDestinatarios d WITH (NOLOCK) ON d.EnvioContabilidadeDestinatarioID=a.EnvioContabilidadeDestinatarioID
WHERE e.EmpresaID=@EmpresaID AND e.EnvioContabilidadeID=@ID ORDER BY a.DataEvento DESC;",("@EmpresaID",companyId),("@ID",deliveryId));
        using var r=cmd.ExecuteReader();while(r.Read())list.Add(new AccountingDeliveryEventDto{Email=r.IsDBNull(0)?null:r.GetString(0),Type=r.GetString(1),Result=r.GetString(2),Details=r.IsDBNull(3)?null:r.GetString(3),Date=AsUtc(r.GetDateTime(4))});
        return list;
    }

    /// <summary>
    /// Only relabels Kind and never shifts the clock. 10:00 with Unspecified kind stays 10:00, now
    /// marked UTC.
    /// </summary>
    static DateTime AsUtc(DateTime value)=>value.Kind==DateTimeKind.Utc?value:DateTime.SpecifyKind(value,DateTimeKind.Utc);

    /// <summary>
    /// Looks up the hash of the presented token, so only hashes are compared in SQL, and skips
    /// 'Removido' recipients. It returns status, expiry and password data without judging them. The
    /// company name falls back from RazaoSocial to NomeFantasia to a fixed word.
    /// </summary>
    public AccountingDeliveryPublicDocument FindPublicDocument(string token)
    {
        var hash=AccountingDeliverySecurity.HashToken(token);
        using var c=Open();if(!IsSchemaInstalled(c))return null;
        using var cmd=Create(c,null,@"
SELECT e.EnvioContabilidadeID,d.EnvioContabilidadeDestinatarioID,e.EmpresaID,COALESCE(NULLIF(emp.RazaoSocial,N''),emp.NomeFantasia,N'Empresa'),
       e.Competencia,e.TipoConteudo,e.CaminhoRelativo,e.TamanhoBytes,e.ExpiraEm,e.UsarSenha,e.SenhaProtegida,e.Situacao
FROM dbo.EnviosContabilidadeDestinatarios d WITH (NOLOCK)
INNER JOIN dbo.EnviosContabilidade e WITH (NOLOCK) ON e.EnvioContabilidadeID=d.EnvioContabilidadeID
INNER JOIN dbo.Empresas emp WITH (NOLOCK) ON emp.EmpresaID=e.EmpresaID
WHERE d.TokenHash=@Hash AND d.Situacao<>N'Removido';",("@Hash",hash));
        using var r=cmd.ExecuteReader();if(!r.Read())return null;
        return new AccountingDeliveryPublicDocument{DeliveryId=r.GetInt64(0),RecipientId=r.GetInt64(1),CompanyId=r.GetInt32(2),CompanyName=r.GetString(3),Competence=r.GetDateTime(4),ContentType=(AccountingDeliveryContentType)r.GetByte(5),RelativePath=r.IsDBNull(6)?null:r.GetString(6),Length=r.IsDBNull(7)?(long?)null:r.GetInt64(7),ExpiresAt=r.IsDBNull(8)?(DateTimeOffset?)null:r.GetDateTimeOffset(8),PasswordRequired=r.GetBoolean(9),ProtectedPassword=r.IsDBNull(10)?null:r.GetString(10),Status=r.GetString(11)};
    }
    /// <summary>
    /// Counts 'Senha'/'Negada' events for this recipient and IP hash in the last 15 minutes (UTC).
    /// These are the events RecordEvent writes. It returns 0 when the schema is missing.
    /// </summary>
    public int CountRecentPasswordFailures(long recipientId,byte[] ipHash)
    {
        using var c=Open();if(!IsSchemaInstalled(c))return 0;
        using var cmd=Create(c,null,@"
SELECT COUNT(*) FROM dbo.EnviosContabilidadeAcessos WITH (NOLOCK)
WHERE EnvioContabilidadeDestinatarioID=@ID AND IpHash=@IpHash AND TipoEvento=N'Senha' AND Resultado=N'Negada'
AND DataEvento>=DATEADD(MINUTE,-15,SYSUTCDATETIME());",("@ID",recipientId),("@IpHash",ipHash));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
    /// <summary>
    /// Cuts type and result to 40 characters and details to 1000. IpHash is added with an explicit
    /// VarBinary(32) type rather than through Create, and a null hash becomes DBNull. The method
    /// does nothing when the schema is missing.
    /// </summary>
    public void RecordEvent(long deliveryId,long? recipientId,string type,string result,byte[] ipHash=null,string details=null)
    {using var c=Open();if(!IsSchemaInstalled(c))return;using var cmd=Create(c,null,@"
INSERT dbo.EnviosContabilidadeAcessos(EnvioContabilidadeID,EnvioContabilidadeDestinatarioID,TipoEvento,Resultado,IpHash,Detalhes)
VALUES(@EnvioID,@DestinatarioID,@Tipo,@Resultado,@IpHash,@Detalhes);",
        ("@EnvioID",deliveryId),("@DestinatarioID",(object)recipientId??DBNull.Value),("@Tipo",Truncate(type,40)),("@Resultado",Truncate(result,40)),("@Detalhes",(object)Truncate(details,1000)??DBNull.Value));cmd.Parameters.Add("@IpHash",SqlDbType.VarBinary,32).Value=(object)ipHash??DBNull.Value;cmd.ExecuteNonQuery();}

    /// <summary>
    /// Runs inside the caller's transaction. It throws 51000, 51002 or 51001 (seen as SqlException)
    /// when there is no settings row, it is disabled, or it has no recipients. A new competence
    /// inserts a delivery copying the settings and recipients, and an existing one with a null user
    /// is returned unchanged. With a user, it resets the delivery to 'Pendente' and rebuilds the
    /// package if it is expired or its settings changed, otherwise keeping the package; it then
    /// syncs recipients by EmailNormalizado.
    /// </summary>
    long QueueForConfiguration(SqlConnection connection,SqlTransaction transaction,int companyId,DateTime competence,int? userId)
    {
        const string sql=@"
DECLARE @ConfiguracaoID bigint,@Ativo bit,@Conteudo tinyint,@Validade tinyint,@UsarSenha bit,@Senha nvarchar(1000);
SELECT @ConfiguracaoID=ConfiguracaoEnvioContabilidadeID,@Conteudo=TipoConteudo,@Validade=ValidadeDias,
       @Ativo=Ativo,@UsarSenha=UsarSenha,@Senha=SenhaProtegida
FROM dbo.ConfiguracoesEnvioContabilidade WITH (UPDLOCK,HOLDLOCK) WHERE EmpresaID=@EmpresaID;
IF @ConfiguracaoID IS NULL THROW 51000,N'Configure o envio para contabilidade antes de solicitar o envio.',1;
IF @Ativo=0 THROW 51002,N'Ative e configure o envio para contabilidade antes de solicitar o envio.',1;
IF NOT EXISTS (SELECT 1 FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios WHERE ConfiguracaoEnvioContabilidadeID=@ConfiguracaoID)
 THROW 51001,N'Configure ao menos um destinatário antes de solicitar o envio.',1;
DECLARE @ID bigint;
SELECT @ID=EnvioContabilidadeID FROM dbo.EnviosContabilidade WITH (UPDLOCK,HOLDLOCK)
WHERE EmpresaID=@EmpresaID AND Competencia=@Competencia;
IF @ID IS NULL
BEGIN
 INSERT dbo.EnviosContabilidade(EmpresaID,ConfiguracaoEnvioContabilidadeID,Competencia,TipoConteudo,ValidadeDias,UsarSenha,SenhaProtegida,SolicitadoPorID)
 VALUES(@EmpresaID,@ConfiguracaoID,@Competencia,@Conteudo,@Validade,@UsarSenha,@Senha,@UsuarioID);
 SET @ID=SCOPE_IDENTITY();
 INSERT dbo.EnviosContabilidadeDestinatarios(EnvioContabilidadeID,PessoaID,Email,EmailNormalizado)
 SELECT @ID,PessoaID,Email,EmailNormalizado FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios WHERE ConfiguracaoEnvioContabilidadeID=@ConfiguracaoID;
END
ELSE IF @UsuarioID IS NOT NULL
BEGIN
 DECLARE @RecriarPacote bit;
 SELECT @RecriarPacote=CASE
   WHEN e.ExpiraEm IS NULL OR e.ExpiraEm<=SYSUTCDATETIME() THEN 1
   WHEN e.TipoConteudo<>@Conteudo OR e.ValidadeDias<>@Validade OR e.UsarSenha<>@UsarSenha THEN 1
   WHEN ISNULL(e.SenhaProtegida,N'')<>ISNULL(@Senha,N'') THEN 1
   ELSE 0 END
 FROM dbo.EnviosContabilidade e WHERE e.EnvioContabilidadeID=@ID;
 UPDATE e
 SET Situacao=N'Pendente',ClaimID=NULL,LeaseAte=NULL,UltimoErro=NULL,SolicitadoPorID=@UsuarioID,
     DataSolicitacao=SYSUTCDATETIME(),DataAlteracao=SYSUTCDATETIME(),
     CaminhoRelativo=CASE WHEN @RecriarPacote=1 THEN NULL ELSE e.CaminhoRelativo END,
     TamanhoBytes=CASE WHEN @RecriarPacote=1 THEN NULL ELSE e.TamanhoBytes END,
     ExpiraEm=CASE WHEN @RecriarPacote=1 THEN NULL ELSE e.ExpiraEm END,
     TipoConteudo=@Conteudo,ValidadeDias=@Validade,UsarSenha=@UsarSenha,SenhaProtegida=@Senha,
     Versao=CASE WHEN @RecriarPacote=1 THEN e.Versao+1 ELSE e.Versao END
 FROM dbo.EnviosContabilidade e WHERE e.EnvioContabilidadeID=@ID;

 INSERT dbo.EnviosContabilidadeDestinatarios(EnvioContabilidadeID,PessoaID,Email,EmailNormalizado)
 SELECT @ID,d.PessoaID,d.Email,d.EmailNormalizado
 FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios d
 WHERE d.ConfiguracaoEnvioContabilidadeID=@ConfiguracaoID AND NOT EXISTS
  (SELECT 1 FROM dbo.EnviosContabilidadeDestinatarios ed WHERE ed.EnvioContabilidadeID=@ID AND ed.EmailNormalizado=d.EmailNormalizado);

 UPDATE ed
 SET Situacao=N'Removido',ProximaTentativaEm=NULL,UltimoErro=NULL
 FROM dbo.EnviosContabilidadeDestinatarios ed
 WHERE ed.EnvioContabilidadeID=@ID
   AND NOT EXISTS
   (
       SELECT 1 FROM dbo.ConfiguracoesEnvioContabilidadeDestinatarios d
       WHERE d.ConfiguracaoEnvioContabilidadeID=@ConfiguracaoID
         AND d.EmailNormalizado=ed.EmailNormalizado
   );

 UPDATE ed
 SET PessoaID=d.PessoaID,Email=d.Email,Situacao=N'Pendente',TentativasEmail=0,
     ProximaTentativaEm=NULL,UltimoErro=NULL,CodigoSmtp=NULL,DataAceiteSmtp=NULL
 FROM dbo.EnviosContabilidadeDestinatarios ed
 INNER JOIN dbo.ConfiguracoesEnvioContabilidadeDestinatarios d
         ON d.ConfiguracaoEnvioContabilidadeID=@ConfiguracaoID
        AND d.EmailNormalizado=ed.EmailNormalizado
 WHERE ed.EnvioContabilidadeID=@ID;
END
SELECT @ID;";
        // Passes competence.Date so the time part cannot break the equality match on Competencia.
        // A null userId is sent as DBNull, which selects the insert-only branch.
        using var cmd=Create(connection,transaction,sql,("@EmpresaID",companyId),("@Competencia",competence.Date),("@UsuarioID",(object)userId??DBNull.Value));
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Removing the password, or turning it off, returns null. A new password is protected with a
    /// purpose tied to the company ID. If UsePassword is true and Password is empty, the stored
    /// protected value is returned unchanged.
    /// </summary>
    static string ResolvePassword(AccountingDeliveryConfigurationDto input,string existing,int companyId)
    {
        if(input.RemovePassword||!input.UsePassword)return null;
        if(!string.IsNullOrEmpty(input.Password))return AccountingDeliverySecurity.Protect(input.Password,"zip-password:"+companyId);
        return existing;
    }
    /// <summary>
    /// Checks only enabled input. Day must be 1 to 28, days that exist in every month, so QueueDue
    /// can match it in any month. Time must match hh:mm, content type must be a defined enum value,
    /// validity must be 1 to 25 days, and the password at most 128 characters.
    /// </summary>
    static void Validate(AccountingDeliveryConfigurationDto input)
    {
        if(!input.Enabled)return;
        if(!input.Day.HasValue||input.Day<1||input.Day>28)throw new ArgumentOutOfRangeException(nameof(input.Day),"O dia deve estar entre 1 e 28.");
        if(!TimeSpan.TryParseExact(input.Time,@"hh\:mm",CultureInfo.InvariantCulture,out _))throw new ArgumentException("Informe um horário válido no formato HH:mm.");
        if(!input.ContentType.HasValue||!Enum.IsDefined(typeof(AccountingDeliveryContentType),input.ContentType.Value))throw new ArgumentException("Selecione XML, PDF ou XML + PDF.");
        if(!input.ExpirationDays.HasValue||input.ExpirationDays.Value<1||input.ExpirationDays.Value>25)throw new ArgumentOutOfRangeException(nameof(input.ExpirationDays),"A validade deve estar entre 1 e 25 dias.");
        if(input.Password?.Length>128)throw new ArgumentException("A senha do ZIP deve ter no máximo 128 caracteres.");
    }
    static List<(long Id,string Name,string Email)> LoadSelectedPeople(SqlConnection connection,SqlTransaction transaction,int companyId,long[] ids)
    {
        var result=new List<(long,string,string)>();if(ids.Length==0)return result;
        using(var cmd=connection.CreateCommand())
        {
            cmd.Transaction=transaction;
            var parameters=ids.Select((_,index)=>"@P"+index).ToArray();
            cmd.CommandText=@"SELECT PessoaID,COALESCE(NULLIF(RazaoSocial,N''),NULLIF(NomeFantasia,N''),N'Pessoa'),Email FROM dbo.Pessoas WITH (UPDLOCK,HOLDLOCK)
WHERE EmpresaID=@EmpresaID AND Ativo=1 AND Contador=1 AND NULLIF(LTRIM(RTRIM(Email)),N'') IS NOT NULL AND PessoaID IN ("+string.Join(",",parameters)+");";
            cmd.Parameters.Add("@EmpresaID",SqlDbType.Int).Value=companyId;
            for(int i=0;i<ids.Length;i++)cmd.Parameters.Add(parameters[i],SqlDbType.BigInt).Value=ids[i];
            using var reader=cmd.ExecuteReader();
            while(reader.Read())
            {
                var email=reader.IsDBNull(2)?null:reader.GetString(2).Trim();
                if(IsValidEmail(email))result.Add((reader.GetInt64(0),reader.GetString(1),email));
            }
        }
        return result;
    }
    static List<string> NormalizeEmails(IEnumerable<string> values)=>values.SelectMany(v=>(v??string.Empty).Split(new[]{',',';','\r','\n'},StringSplitOptions.RemoveEmptyEntries)).Select(NormalizeEmail).Where(v=>!string.IsNullOrEmpty(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    static string NormalizeEmail(string value)
    {var trimmed=(value??string.Empty).Trim().ToLowerInvariant();if(string.IsNullOrEmpty(trimmed))return null;try{var addr=new System.Net.Mail.MailAddress(trimmed);if(addr.Address.ToLowerInvariant()!=trimmed)throw new FormatException();return trimmed;}catch{throw new ArgumentException("E-mail inválido: "+value);}}
    /// <summary>
    /// Runs the same parse-and-compare check, but case-insensitive and returning false instead of
    /// throwing. It is used to filter rows read from the database.
    /// </summary>
    static bool IsValidEmail(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return false;
        var trimmed=value.Trim();
        try{var addr=new System.Net.Mail.MailAddress(trimmed);return addr.Address.Equals(trimmed,StringComparison.OrdinalIgnoreCase);}catch{return false;}
    }
    /// <summary>
    /// Null or empty values pass through unchanged. A 2500-character message with max 2000 keeps
    /// its first 2000 characters.
    /// </summary>
    static string Truncate(string value,int max)=>!string.IsNullOrEmpty(value)&&value.Length>max?value.Substring(0,max):value;
    /// <summary>
    /// Returns true only when all five tables exist as user tables (type 'U'). This costs one extra
    /// round trip on every call that checks.
    /// </summary>
    static bool IsSchemaInstalled(SqlConnection connection,SqlTransaction transaction=null)
    {
        using var command=Create(connection,transaction,@"
SELECT CASE WHEN
    OBJECT_ID(N'dbo.ConfiguracoesEnvioContabilidade', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.ConfiguracoesEnvioContabilidadeDestinatarios', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.EnviosContabilidade', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.EnviosContabilidadeDestinatarios', N'U') IS NOT NULL AND
    OBJECT_ID(N'dbo.EnviosContabilidadeAcessos', N'U') IS NOT NULL
THEN 1 ELSE 0 END;");
        return Convert.ToInt32(command.ExecuteScalar(),CultureInfo.InvariantCulture)==1;
    }
    static void EnsureSchemaInstalled(SqlConnection connection,SqlTransaction transaction=null)
    {
        if(!IsSchemaInstalled(connection,transaction))throw new InvalidOperationException(SchemaPendingMessage);
    }
    /// <summary>
    /// AddWithValue infers each SQL type from the CLR value, and null becomes DBNull. The command
    /// uses a 60-second timeout and is disposed by the caller.
    /// </summary>
    static SqlCommand Create(SqlConnection connection,SqlTransaction transaction,string sql,params (string,object)[] values)
    {var cmd=connection.CreateCommand();cmd.Transaction=transaction;cmd.CommandText=sql;cmd.CommandTimeout=60;foreach(var v in values)cmd.Parameters.AddWithValue(v.Item1,v.Item2??DBNull.Value);return cmd;}
}
