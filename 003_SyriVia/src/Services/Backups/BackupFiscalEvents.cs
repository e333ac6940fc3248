/*
 * Base class for event bookkeeping on fiscal backup requests in SQL Server, with every command
 * scoped to the model through @modelo. Reconcile reads a request snapshot and its event rows. It
 * then inserts completion, failure, deadline and stall events through Ensure, which skips existing
 * keys. It refreshes the reason on the open stall of the current run and resolves stale or
 * no-longer-notifiable events. Callers pass an open connection; the class opens nothing and starts
 * no transaction.
 */
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Services.Backups;

public class BackupFiscalEvents
{
    protected readonly int model;

    /// <summary>
    /// Protected, so only subclasses create instances.
    /// </summary>
    protected BackupFiscalEvents(int model)
    {
        this.model = model;
    }

    protected DataTable Read(SqlConnection cn, string sql, params SqlParameter[] parameters)
    {
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
        // @modelo is added to every command, so callers never pass it themselves.
        cmd.Parameters.AddWithValue("@modelo", model);
        cmd.Parameters.AddRange(parameters);
        using var reader = cmd.ExecuteReader();
        DataTable result = new();
        result.Load(reader);
        return result;
    }

    protected void Execute(SqlConnection cn, string sql, params SqlParameter[] parameters)
    {
        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@modelo", model);
        cmd.Parameters.AddRange(parameters);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// DateTime values are typed DateTime2 explicitly; inferred typing would send SQL datetime with
    /// its coarser precision and narrower range. A null becomes DBNull so it is sent as SQL NULL.
    /// </summary>
    protected static SqlParameter P(string name, object? value)
        => value is DateTime ? new SqlParameter(name, SqlDbType.DateTime2) { Value = value } : new SqlParameter(name, value ?? DBNull.Value);

    /// <summary>
    /// Stored values are stamped as UTC without conversion; a DBNull gives null.
    /// </summary>
    protected static DateTime? Date(DataRow row, string name)
        => row[name] is DateTime date ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : null;

    protected DataRow Snapshot(SqlConnection cn, int id)
    {
        // For model 62 the pending count also adds complementary files in state 'Pendente'. Other
        // models count only Pendencias rows.
        var pendingCorrections = model == 62
            ? """
            (SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias P WHERE P.EmpresaID=S.EmpresaID AND P.Modelo=S.Modelo)
                    +(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares A WHERE A.EmpresaID=S.EmpresaID AND A.Modelo=S.Modelo AND A.Estado='Pendente')
            """
            : "(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias P WHERE P.EmpresaID=S.EmpresaID AND P.Modelo=S.Modelo)";
        var table = Read(cn, $"""
            SELECT S.EmpresaID,S.Estado,S.Tentativas,S.EmailSolicitante,S.DataReferencia,S.Conclusao,S.UltimoErro,
                S.PeriodoInicio,S.PeriodoFim,S.DataSolicitacao,S.Inicio,S.UltimaAtualizacao,S.UltimoProgresso,S.ExecucaoID,
                S.ConclusaoNotificada,S.FalhaNotificada,S.Etapa,S.Processados,S.Total,E.RazaoSocial,E.CNPJ,E.EmailContato,
                {pendingCorrections} AS Pendencias
                FROM dbo.SolicitacoesBackupFiscal S JOIN dbo.Empresas E ON E.EmpresaID=S.EmpresaID WHERE S.EmpresaID=@id AND S.Modelo=@modelo
            """, P("@id", id));
        // Exactly one row is required; zero or duplicate rows throw.
        return table.Rows.Count == 1 ? table.Rows[0] : throw new InvalidOperationException("Solicitação inexistente.");
    }

    protected DataTable Events(SqlConnection cn, int id)
        => Read(cn, "SELECT * FROM dbo.SolicitacoesBackupFiscal_Eventos WHERE EmpresaID=@id AND Modelo=@modelo ORDER BY DataEvento,Tipo,Ocorrencia", P("@id", id));

    /// <summary>
    /// Inserts only when (EmpresaID, Modelo, Tipo, Ocorrencia) is absent. A repeat call leaves the
    /// existing row's state and reason unchanged.
    /// </summary>
    protected void Ensure(SqlConnection cn, int id, string type, int occurrence, DateTime now, Guid? run = null, string? reason = null, bool completed = false)
        => Execute(cn, """
            IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Eventos WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ)
                INSERT dbo.SolicitacoesBackupFiscal_Eventos(EmpresaID,Modelo,Tipo,Ocorrencia,DataEvento,ExecucaoID,Motivo,Estado)
                VALUES(@id,@modelo,@type,@occ,@now,@run,@reason,@state)
            """, P("@id", id), P("@type", type), P("@occ", occurrence), P("@now", now), P("@run", run), P("@reason", reason), P("@state", completed ? "Concluido" : "Pendente"));

    protected void Reconcile(SqlConnection cn, int id, DateTime now)
    {
        var row = Snapshot(cn, id);
        var state = (string)row["Estado"];
        // Failure counts only from the third attempt: Falha with Tentativas 2 is not failed, so
        // the deadline check below can still fire.
        var failed = state == "Falha" && (int)row["Tentativas"] >= 3;
        // Occurrence 0 marks a one-time event. It is inserted as Concluido when the matching
        // notified flag is already set.
        if (state == "Disponivel") Ensure(cn, id, "Conclusao", 0, now, completed: (bool)row["ConclusaoNotificada"]);
        if (failed) Ensure(cn, id, "Falha", 0, now, completed: (bool)row["FalhaNotificada"]);
        // A null DataSolicitacao makes .Value throw here.
        if (state != "Disponivel" && !failed && now > BackupFiscalNotificationService.DeadlineUtc(Date(row, "DataSolicitacao")!.Value))
            Ensure(cn, id, "PrazoExcedido", 0, now);

        // Reads the AtivacaoUtc extended property of the events table. If the property is missing,
        // Rows[0] throws.
        var activation = (DateTime)Read(cn, "SELECT CONVERT(datetime2,CONVERT(nvarchar(33),value)) AS Ativacao\r\n                FROM sys.extended_properties WHERE major_id=OBJECT_ID('dbo.SolicitacoesBackupFiscal_Eventos') AND name='AtivacaoUtc'").Rows[0][0];
        // The baseline falls back from UltimoProgresso to Inicio to activation, then is clamped.
        // For example, progress at 08:00 with activation at 10:00 gives a baseline of 10:00.
        var progressBaseline = Date(row, "UltimoProgresso") ?? Date(row, "Inicio") ?? activation;
        if (progressBaseline < activation) progressBaseline = activation;
        var stallReason = BackupFiscalNotificationService.StallReason(state, Date(row, "UltimaAtualizacao") ?? Date(row, "Inicio"), progressBaseline, now);
        var runId = row["ExecucaoID"] as Guid?;
        var events = Events(cn, id);
        var activeStall = false;
        // Holds the highest stall occurrence seen, so a new stall gets the next number.
        var maxStall = 0;
        foreach (DataRow ev in events.Rows)
        {
            var type = (string)ev["Tipo"];
            if (type == "Interrupcao")
            {
                maxStall = Math.Max(maxStall, (int)ev["Ocorrencia"]);
                if (ev["ResolvidoEm"] == DBNull.Value)
                {
                    // An open stall is kept, with its reason refreshed, only while still stalled
                    // on the same run. A null run id matches a null ExecucaoID.
                    if (stallReason != null && runId == ev["ExecucaoID"] as Guid?)
                    {
                        activeStall = true;
                        Execute(cn, "UPDATE dbo.SolicitacoesBackupFiscal_Eventos SET Motivo=@reason WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo='Interrupcao' AND Ocorrencia=@occ", P("@reason", stallReason), P("@id", id), P("@occ", ev["Ocorrencia"]));
                    }
                    else Resolve(cn, id, ev, now);
                }
            }
            else if ((string)ev["Estado"] == "Pendente" && !BackupFiscalNotificationService.CanNotify(state, (int)row["Tentativas"], type))
                Resolve(cn, id, ev, now);
        }
        // A new stall is numbered maxStall + 1: with occurrences 1 and 2 on record, it becomes 3.
        if (stallReason != null && !activeStall) Ensure(cn, id, "Interrupcao", maxStall + 1, now, runId, stallReason);
    }

    /// <summary>
    /// Stamps ResolvidoEm. A pending event becomes Suprimido, while Concluido and other states keep
    /// their value.
    /// </summary>
    void Resolve(SqlConnection cn, int id, DataRow ev, DateTime now)
        => Execute(cn, """
            UPDATE dbo.SolicitacoesBackupFiscal_Eventos SET ResolvidoEm=@now,
                Estado=CASE WHEN Estado='Pendente' THEN 'Suprimido' ELSE Estado END
                WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo=@type AND Ocorrencia=@occ
            """, P("@now", now), P("@id", id), P("@type", ev["Tipo"]), P("@occ", ev["Ocorrencia"]));
}
