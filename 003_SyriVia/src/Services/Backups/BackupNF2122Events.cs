/*
 * Keeps a per-company timeline of backup request events in SQL Server, using a connection the
 * caller has already opened. Read and Execute run parameterized commands with a 30-second timeout.
 * Reconcile loads the request row through Snapshot and adds completion, failure, deadline and
 * interruption events through Ensure. It then walks the existing events in date order, refreshing
 * the open interruption or resolving events through Resolve.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Services.Backups
{
  // Linha do tempo de eventos: usa o mesmo SqlConnection já aberto por quem chama.
  internal static class BackupNF2122Events
  {
    internal static DataTable Read(SqlConnection cn, string sql, params SqlParameter[] parameters)
    {
      using (var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 })
      {
        cmd.Parameters.AddRange(parameters);
        using (var reader = cmd.ExecuteReader())
        {
          var table = new DataTable();
          // Load consumes the whole reader before it is disposed, so the table stays usable after
          // the connection moves on.
          table.Load(reader);
          return table;
        }
      }
    }

    internal static void Execute(SqlConnection cn, string sql, params SqlParameter[] parameters)
    {
      using (var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 })
      {
        cmd.Parameters.AddRange(parameters);
        cmd.ExecuteNonQuery();
      }
    }

    internal static SqlParameter P(string name, object value)
    {
      // DateTime values are sent as DateTime2 instead of the inferred datetime type, which would
      // round them and reject dates before 1753; a null value, including an empty DateTime?,
      // becomes SQL NULL.
      return value is DateTime
        ? new SqlParameter(name, SqlDbType.DateTime2) { Value = value }
        : new SqlParameter(name, value ?? DBNull.Value);
    }

    internal static DateTime? Date(DataRow row, string name)
    {
      object value = row[name];
      // Stored times are read as UTC, and DBNull gives null.
      return value is DateTime ? DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc) : (DateTime?)null;
    }

    internal static DataRow Snapshot(SqlConnection cn, int id)
    {
      var table = Read(cn,
        @"SELECT S.EmpresaID,S.Estado,S.Tentativas,S.EmailSolicitante,S.DataReferencia,S.Conclusao,S.UltimoErro,
                S.PeriodoInicio,S.PeriodoFim,S.DataSolicitacao,S.Inicio,S.UltimaAtualizacao,S.UltimoProgresso,S.ExecucaoID,
                S.ConclusaoNotificada,S.FalhaNotificada,S.Etapa,S.Processados,S.Total,E.RazaoSocial,E.CNPJ,E.EmailContato
                FROM dbo.SolicitacoesBackupNF2122 S JOIN dbo.Empresas E ON E.EmpresaID=S.EmpresaID WHERE S.EmpresaID=@id",
        P("@id", id));
      // Zero or several rows for the company both throw.
      if (table.Rows.Count != 1)
        throw new InvalidOperationException("Solicitação inexistente.");
      return table.Rows[0];
    }

    internal static DataTable Events(SqlConnection cn, int id)
    {
      return Read(cn, "SELECT * FROM dbo.SolicitacoesBackupNF2122_Eventos WHERE EmpresaID=@id ORDER BY DataEvento,Tipo,Ocorrencia", P("@id", id));
    }

    /// <summary>
    /// The insert is idempotent per company, type and occurrence, so a repeat call keeps the first
    /// row's date and state.
    /// </summary>
    internal static void Ensure(SqlConnection cn, int id, string type, int occurrence, DateTime now, Guid? run = null, string reason = null, bool completed = false)
    {
      Execute(cn,
        @"IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupNF2122_Eventos WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ)
                INSERT dbo.SolicitacoesBackupNF2122_Eventos(EmpresaID,Tipo,Ocorrencia,DataEvento,ExecucaoID,Motivo,Estado)
                VALUES(@id,@type,@occ,@now,@run,@reason,@state)",
        P("@id", id), P("@type", type), P("@occ", occurrence), P("@now", now), P("@run", run), P("@reason", reason),
        P("@state", completed ? "Concluido" : "Pendente"));
    }

    internal static void Reconcile(SqlConnection cn, int id, DateTime now)
    {
      var s = Snapshot(cn, id);
      string state = (string)s["Estado"];
      // A failure counts only from the third attempt: Falha with Tentativas 2 adds no failure
      // event.
      bool falha = state == "Falha" && (int)s["Tentativas"] >= 3;
      if (state == "Disponivel")
        Ensure(cn, id, "Conclusao", 0, now, completed: (bool)s["ConclusaoNotificada"]);
      if (falha)
        Ensure(cn, id, "Falha", 0, now, completed: (bool)s["FalhaNotificada"]);
      // DataSolicitacao must be present here, or Value throws.
      if (state != "Disponivel" && !falha && now > BackupNF2122NotificationService.DeadlineUtc(Date(s, "DataSolicitacao").Value))
        Ensure(cn, id, "PrazoExcedido", 0, now);

      // Rows[0] throws if the AtivacaoUtc property is missing.
      DateTime far = (DateTime)Read(cn,
        @"SELECT CONVERT(datetime2,CONVERT(nvarchar(33),value)) AS Ativacao
                FROM sys.extended_properties WHERE major_id=OBJECT_ID('dbo.SolicitacoesBackupNF2122_Eventos') AND name='AtivacaoUtc'").Rows[0][0];
      DateTime? ultimoProgresso = Date(s, "UltimoProgresso");
      DateTime eff = ultimoProgresso ?? Date(s, "Inicio") ?? far;
      // Progress is floored at activation: progress at 01:00 with activation at 03:00 gives eff
      // 03:00, so progress from before the timeline existed is ignored.
      if (eff < far) eff = far;
      // A non-null reason means an interruption applies now.
      string reason = BackupNF2122NotificationService.StallReason(state, Date(s, "UltimaAtualizacao") ?? Date(s, "Inicio"), eff, now);
      Guid? run = s["ExecucaoID"] as Guid?;
      var timeline = Events(cn, id);
      bool active = false;
      // The highest interruption occurrence, resolved ones included, sets the next number:
      // occurrences 1 and 2 lead to 3.
      int occ = 0;
      foreach (DataRow ev in timeline.Rows)
      {
        string type = (string)ev["Tipo"];
        if (type == "Interrupcao")
        {
          occ = Math.Max(occ, (int)ev["Ocorrencia"]);
          if (ev["ResolvidoEm"] != DBNull.Value)
            continue;
          // An open interruption stays open only for the same ExecucaoID, and two nulls count as
          // equal.
          if (reason != null && Nullable.Equals(run, ev["ExecucaoID"] as Guid?))
          {
            active = true;
            // A mensagem deve seguir o diagnóstico mais recente do mesmo intervalo sem multiplicar o evento.
            Execute(cn, @"UPDATE dbo.SolicitacoesBackupNF2122_Eventos SET Motivo=@reason WHERE EmpresaID=@id AND Tipo='Interrupcao' AND Ocorrencia=@occ",
              P("@reason", reason), P("@id", id), P("@occ", ev["Ocorrencia"]));
          }
          else
          {
            // Sem interrupção atual ou com outra execução, o episódio é encerrado.
            Resolve(cn, id, ev, now);
          }
        }
        else if ((string)ev["Estado"] == "Pendente" && !BackupNF2122NotificationService.CanNotify(state, (int)s["Tentativas"], type))
        {
          // Pending events that can no longer be notified are suppressed.
          Resolve(cn, id, ev, now);
        }
      }
      // A new interruption is opened only when no matching open one was kept.
      if (reason != null && !active)
        Ensure(cn, id, "Interrupcao", occ + 1, now, run, reason);
    }

    private static void Resolve(SqlConnection cn, int id, DataRow ev, DateTime now)
    {
      // Only Pendente becomes Suprimido; a Concluido event keeps its state and only gets a
      // resolution time.
      Execute(cn,
        @"UPDATE dbo.SolicitacoesBackupNF2122_Eventos SET ResolvidoEm=@now,
                Estado=CASE WHEN Estado='Pendente' THEN 'Suprimido' ELSE Estado END
                WHERE EmpresaID=@id AND Tipo=@type AND Ocorrencia=@occ",
        P("@now", now), P("@id", id), P("@type", ev["Tipo"]), P("@occ", ev["Ocorrencia"]));
    }
  }
}
