/*
 * Stores and reads one fiscal backup request per company and model in SQL Server, and lets a
 * worker take, keep and give up exclusive ownership of that request. Request creates the row.
 * Claim stamps it with a fresh run Guid, and the later worker writes (Update and its wrappers,
 * ClearPendencies, AddPending, EnsureInventory, MarkComplementary) all filter on that Guid and the
 * 'EmProcessamento' state, so a run that lost the row either gets an error or changes nothing.
 * Each method opens its own connection through Open and builds its commands with Command, which
 * binds @modelo from the instance. Model 62 also tracks complementary files beside the notes and
 * pendencies.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;

namespace SyriVia.Services.Backups
{
    /// <summary>
    /// An instance is bound to one model, and every statement it sends is scoped by that model and
    /// the company id passed to each call. The read and request methods are virtual, so a subclass
    /// can replace them; the worker-side methods are not.
    /// </summary>
    public class BackupFiscalRepository
    {
        /// <summary>
        /// Produces a new, unopened connection on each call; Open opens it and the caller disposes
        /// it.
        /// </summary>
        private readonly Func<SqlConnection> connectionFactory;

        private const string Eligibility = @"EXISTS(SELECT 1 FROM dbo.Empresas E
        WHERE E.EmpresaID=@id AND (E.CanceladaData IS NOT NULL OR E.Cancelada=1))
        AND EXISTS(SELECT 1 FROM dbo.EmpresasPlanos P WHERE P.EmpresaID=@id AND P.PlanoID=CASE @modelo WHEN 55 THEN 2 ELSE 3 END)";

        public int Model { get; }

        /// <summary>
        /// Only 55 and 62 get past the constructor, so 62 is the only value that yields 3.
        /// </summary>
        public int Plan => Model == 55 ? 2 : 3;

        /// <summary>
        /// This name is concatenated into SQL text in several queries, and it can only be one of
        /// these two literals because the constructor validates Model.
        /// </summary>
        internal string NotesTable => Model == 55 ? "NFModelo5565" : "NFModelo62";

        public BackupFiscalRepository(int model, Func<SqlConnection>? factory = null)
        {
            // Rejecting every other model keeps Plan, NotesTable and the model-specific SQL
            // branches limited to two cases.
            if (model != 55 && model != 62)
            {
                throw new ArgumentOutOfRangeException(nameof(model));
            }

            Model = model;
            // Without an injected factory, the connection string is resolved each time Open runs
            // the lambda, not once at construction.
            connectionFactory = factory ?? (() => new SqlConnection(Connection.ResolveEffectiveConnectionString()));
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must dispose.
        /// </summary>
        public SqlConnection Open()
        {
            SqlConnection cn = connectionFactory();
            try
            {
                cn.Open();
                return cn;
            }
            catch
            {
                // If opening fails, the connection is disposed here, because the caller never
                // receives it.
                cn.Dispose();
                throw;
            }
        }

        internal SqlCommand Command(SqlConnection cn, string sql, params SqlParameter[] parameters)
        {
            SqlCommand cm = new(sql, cn) { CommandTimeout = 120 };
            cm.Parameters.AddWithValue("@modelo", Model);
            cm.Parameters.AddRange(parameters);
            return cm;
        }

        /// <summary>
        /// Parameter construction is shared with BackupNF2122Events.P.
        /// </summary>
        internal static SqlParameter P(string name, object? value)
        {
            return BackupNF2122Events.P(name, value);
        }

        /// <summary>
        /// Runs the same test as the Eligibility constant as a CASE, and returns true only when the
        /// scalar is 1. Request repeats the check inside its own transaction, so a true here does
        /// not guarantee that Request will succeed.
        /// </summary>
        public virtual bool IsEligible(int id)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Empresas E
        WHERE E.EmpresaID=@id AND (E.CanceladaData IS NOT NULL OR E.Cancelada=1))
        AND EXISTS(SELECT 1 FROM dbo.EmpresasPlanos P WHERE P.EmpresaID=@id AND P.PlanoID=CASE @modelo WHEN 55 THEN 2 ELSE 3 END) THEN 1 ELSE 0 END", P("@id", id));
            return (int)cm.ExecuteScalar()! == 1;
        }

        /// <summary>
        /// True when the model's notes table holds at least one sent note (Enviada=1) for the
        /// company; Request enforces the same condition before it creates a row.
        /// </summary>
        public virtual bool HasNotes(int id)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, "SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo." + NotesTable + " WHERE EmpresaID=@id AND Modelo=@modelo AND Enviada=1) THEN 1 ELSE 0 END", P("@id", id));
            return (int)cm.ExecuteScalar()! == 1;
        }

        /// <summary>
        /// Returns null when no request exists for the company and model. Otherwise it maps the row
        /// and adds a computed Pendencias count.
        /// </summary>
        public virtual BackupFiscalStatus? Get(int id)
        {
            using SqlConnection cn = Open();
            // For model 62 the count adds complementary files still in 'Pendente' to the note
            // pendencies, so 3 pendency rows plus 2 pending files give Pendencias 5. PendingCount
            // applies the same rule.
            string pendencies = Model == 62
                ? @"(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias P
                 WHERE P.EmpresaID=S.EmpresaID AND P.Modelo=S.Modelo)
                +(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares A
                  WHERE A.EmpresaID=S.EmpresaID AND A.Modelo=S.Modelo AND A.Estado='Pendente')"
                : @"(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias P
                 WHERE P.EmpresaID=S.EmpresaID AND P.Modelo=S.Modelo)";
            using SqlCommand cm = Command(cn, @"SELECT S.*, " + pendencies + @" AS Pendencias
            FROM dbo.SolicitacoesBackupFiscal S WHERE S.EmpresaID=@id AND S.Modelo=@modelo", P("@id", id));
            using SqlDataReader r = cm.ExecuteReader();
            // DateTime values come back from the reader with Unspecified kind, so this helper
            // marks non-null dates as UTC; DBNull yields null. PeriodoInicio and PeriodoFim do not
            // go through it and keep the kind the reader returns.
            DateTime? Date(string key) => r[key] is DateTime d ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
            // Request inserts at most one row per company and model, so only the first row is
            // read.
            if (!r.Read())
            {
                return null;
            }

            // Estado, Etapa, the counters, Tentativas and DataSolicitacao are cast or dereferenced
            // directly, so a NULL in any of those columns throws here.
            return new BackupFiscalStatus
            {
                EmpresaID = id,
                Modelo = Model,
                Estado = (string)r["Estado"],
                Etapa = (string)r["Etapa"],
                Total = (long)r["Total"],
                Processados = (long)r["Processados"],
                Tentativas = (int)r["Tentativas"],
                Pendencias = (long)r["Pendencias"],
                DataSolicitacao = Date("DataSolicitacao")!.Value,
                DataReferencia = Date("DataReferencia"),
                PeriodoInicio = r["PeriodoInicio"] as DateTime?,
                PeriodoFim = r["PeriodoFim"] as DateTime?,
                Conclusao = Date("Conclusao"),
                PrimeiroDownload = Date("PrimeiroDownload"),
                Tamanho = r["Tamanho"] as long?,
                CaminhoRelativo = r["CaminhoRelativo"] as string,
                Sha256 = r["Sha256"] as string
            };
        }

        /// <summary>
        /// Applies the same pendency rule as Get as a single scalar, without reading the request
        /// row. It returns 0 when nothing is pending, because COUNT_BIG never yields NULL.
        /// </summary>
        public virtual long PendingCount(int id)
        {
            using SqlConnection cn = Open();
            string pendencySql = Model == 62
                ? @"SELECT (SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo)
                    +(SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares
                      WHERE EmpresaID=@id AND Modelo=@modelo AND Estado='Pendente')"
                : "SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo";
            using SqlCommand cm = Command(cn, pendencySql, P("@id", id));
            // COUNT_BIG returns bigint, which the reader hands back as long, so this cast matches
            // it.
            return (long)cm.ExecuteScalar()!;
        }

        /// <summary>
        /// Pages the pending items ordered by registration time, then by artifact. For example,
        /// offset 200 and take 50 return rows 201 to 250 of that order.
        /// </summary>
        public virtual IReadOnlyList<BackupFiscalPendencia> GetPendencies(int id, int offset, int take)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }

            // Page size is limited to 1 through 100, and a negative offset is refused before any
            // connection is opened.
            if (take is < 1 or > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(take));
            }

            using SqlConnection cn = Open();
            // For model 62, note pendencies and pending complementary files are merged by UNION
            // ALL, so one page can hold both. Complementary rows carry NULL note id, number and
            // series, set ArquivoComplementar to 1 and use the file's last update as RegistradoEm.
            // UNION ALL pairs columns by position, so both branches must keep the same column
            // order.
            string sql = Model == 62
                ? @"SELECT * FROM (
            SELECT P.NotaFiscalID,P.Artefato,P.Motivo,P.RegistradoEm,N.Numero,O.Serie,
                CONVERT(bit,0) AS ArquivoComplementar,CAST(NULL AS nvarchar(260)) AS NomeArquivo
            FROM dbo.SolicitacoesBackupFiscal_Pendencias P
            LEFT JOIN dbo.SolicitacoesBackupFiscal_Notas N ON N.EmpresaID=P.EmpresaID AND N.Modelo=P.Modelo AND N.NotaFiscalID=P.NotaFiscalID
            LEFT JOIN dbo." + NotesTable + @" O ON O.EmpresaID=P.EmpresaID AND O.NotaFiscalID=P.NotaFiscalID
            WHERE P.EmpresaID=@id AND P.Modelo=@modelo
            UNION ALL
            SELECT CAST(NULL AS bigint),A.Tipo,A.Motivo,A.UltimaAtualizacao,CAST(NULL AS bigint),CAST(NULL AS int),
                CONVERT(bit,1),A.NomeArquivo
            FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares A
            WHERE A.EmpresaID=@id AND A.Modelo=@modelo AND A.Estado='Pendente'
            ) P ORDER BY P.RegistradoEm,P.Artefato OFFSET @offset ROWS FETCH NEXT @take ROWS ONLY"
                : @"SELECT P.NotaFiscalID,P.Artefato,P.Motivo,P.RegistradoEm,N.Numero,O.Serie,
                CONVERT(bit,0) AS ArquivoComplementar,CAST(NULL AS nvarchar(260)) AS NomeArquivo
            FROM dbo.SolicitacoesBackupFiscal_Pendencias P
            LEFT JOIN dbo.SolicitacoesBackupFiscal_Notas N ON N.EmpresaID=P.EmpresaID AND N.Modelo=P.Modelo AND N.NotaFiscalID=P.NotaFiscalID
            LEFT JOIN dbo." + NotesTable + @" O ON O.EmpresaID=P.EmpresaID AND O.NotaFiscalID=P.NotaFiscalID
            WHERE P.EmpresaID=@id AND P.Modelo=@modelo
            ORDER BY P.RegistradoEm,P.Artefato OFFSET @offset ROWS FETCH NEXT @take ROWS ONLY";
            using SqlCommand cm = Command(cn, sql,
                P("@id", id),
                P("@offset", offset),
                P("@take", take));
            using SqlDataReader r = cm.ExecuteReader();
            List<BackupFiscalPendencia> result = [];
            while (r.Read())
            {
                // NotaFiscalID falls back to 0 for complementary rows, whose id is NULL. Numero
                // and Serie become null when the LEFT JOINs find no match.
                result.Add(new BackupFiscalPendencia
                {
                    NotaFiscalID = r["NotaFiscalID"] is long n ? n : 0L,
                    Numero = r["Numero"] is long number ? number : null,
                    Serie = r["Serie"] is int serie ? serie : null,
                    Artefato = (string)r["Artefato"],
                    Motivo = (string)r["Motivo"],
                    RegistradoEm = DateTime.SpecifyKind((DateTime)r["RegistradoEm"], DateTimeKind.Utc),
                    ArquivoComplementar = (bool)r["ArquivoComplementar"],
                    NomeArquivo = r["NomeArquivo"] as string
                });
            }

            return result;
        }

        /// <summary>
        /// Creates the request idempotently: if a row already exists, the batch commits without
        /// changes and the existing status is returned. Eligibility is checked again inside the
        /// transaction, and UPDLOCK,HOLDLOCK on the existence check keeps two concurrent calls from
        /// both inserting. Under XACT_ABORT a THROW rolls the transaction back and reaches the
        /// caller as a SqlException. A null email is stored as an empty string.
        /// </summary>
        public virtual BackupFiscalStatus Request(int id, int userId, string email)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SET XACT_ABORT ON; BEGIN TRANSACTION;
            IF NOT (" + Eligibility + @") THROW 51000,N'Backup exige cancelamento registrado e plano do modelo.',1;
            IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal WITH(UPDLOCK,HOLDLOCK) WHERE EmpresaID=@id AND Modelo=@modelo)
            BEGIN
                IF NOT EXISTS(SELECT 1 FROM dbo." + NotesTable + @" WHERE EmpresaID=@id AND Modelo=@modelo AND Enviada=1)
                    THROW 51000,N'Não há notas emitidas deste modelo para backup.',1;
                INSERT dbo.SolicitacoesBackupFiscal(EmpresaID,Modelo,UserID,EmailSolicitante) VALUES(@id,@modelo,@user,@email);
                INSERT dbo.SolicitacoesBackupFiscal_Eventos(EmpresaID,Modelo,Tipo,Ocorrencia) VALUES(@id,@modelo,'Solicitacao',0);
            END; COMMIT;", P("@id", id), P("@user", userId), P("@email", email ?? ""));
            cm.ExecuteNonQuery();
            // Get runs on a new connection after the commit, so it sees either the row just
            // inserted or the one that was already there; the null-forgiving operator relies on
            // that row existing.
            return Get(id)!;
        }

        /// <summary>
        /// Records only the first download. The update matches only while Estado is 'Disponivel'
        /// and PrimeiroDownload is NULL, so a repeated call, or a call before the backup is
        /// available, changes nothing and raises no error.
        /// </summary>
        public virtual void Downloaded(int id, int userId)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"UPDATE dbo.SolicitacoesBackupFiscal SET PrimeiroDownload=SYSUTCDATETIME(),PrimeiroDownloadUserID=@user
            WHERE EmpresaID=@id AND Modelo=@modelo AND Estado='Disponivel' AND PrimeiroDownload IS NULL", P("@id", id), P("@user", userId));
            cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Turns a stored relative path into a full path and accepts it only if it lies inside
        /// Files/Backups/NF{model}/{id}/ under the content root and ends in .zip. For example, with
        /// id 7 and model 55, 'Files/Backups/NF55/7/a.zip' passes, while
        /// 'Files/Backups/NF55/70/a.zip' or a path whose '..' segments leave that folder is
        /// refused.
        /// </summary>
        public static string ResolveDownloadPath(string contentRoot, int id, int model, string relative)
        {
            if (model is not (55 or 62))
            {
                throw new ArgumentOutOfRangeException(nameof(model));
            }

            // Rooted paths are refused before combining, because Path.Combine would otherwise drop
            // the root and use the given path as it stands.
            if (id <= 0 || string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
            {
                throw new InvalidDataException("Caminho inválido.");
            }

            string root = Path.GetFullPath(contentRoot);
            // The trailing separator makes the prefix test end at a folder boundary, so id 7 does
            // not match a folder named 70.
            string prefix = Path.Combine(root, "Files", "Backups",
                "NF" + model, id.ToString()) + Path.DirectorySeparatorChar;
            // Forward slashes are converted first, and GetFullPath collapses '.' and '..' segments
            // before the prefix test runs.
            string candidate = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !candidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O backup não pertence à empresa e ao modelo.");
            }

            // After the textual checks, the root and the candidate are passed to
            // BackupFiscalStorage.RejectLinks, and the path is returned only if that call returns
            // normally.
            BackupFiscalStorage.RejectLinks(root, candidate);
            return candidate;
        }

        /// <summary>
        /// Takes the request for a new run and returns a claim that carries the run Guid, or null
        /// when the row cannot be taken. A row can be claimed only when Tentativas is below 3 and
        /// it is 'Agendada', or 'Falha' with ProximaTentativa unset or already due, or
        /// 'EmProcessamento' with no update for over 10 minutes, so a stalled run can be taken
        /// over. Each claim increments Tentativas and resets the stage and the last error.
        /// </summary>
        public BackupFiscalClaim? Claim(int id)
        {
            using SqlConnection cn = Open();
            // Each call gets a new Guid. Once a takeover overwrites ExecucaoID, the previous
            // owner's later writes no longer match the row.
            Guid run = Guid.NewGuid();
            using SqlCommand cm = Command(cn, @"SET XACT_ABORT ON; BEGIN TRANSACTION;
            UPDATE dbo.SolicitacoesBackupFiscal WITH(UPDLOCK) SET Estado='EmProcessamento',ExecucaoID=@run,
                Tentativas=Tentativas+1,Inicio=SYSUTCDATETIME(),UltimaAtualizacao=SYSUTCDATETIME(),UltimoProgresso=SYSUTCDATETIME(),
                Etapa=N'Preparando inventário',UltimoErro=NULL
            WHERE EmpresaID=@id AND Modelo=@modelo AND Tentativas<3
                AND (Estado='Agendada' OR (Estado='Falha' AND (ProximaTentativa IS NULL OR ProximaTentativa<=SYSUTCDATETIME()))
                    OR (Estado='EmProcessamento' AND UltimaAtualizacao<DATEADD(MINUTE,-10,SYSUTCDATETIME())));
            DECLARE @claimed int=@@ROWCOUNT;
            IF @claimed=1 AND NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Eventos WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo='Processamento')
                INSERT dbo.SolicitacoesBackupFiscal_Eventos(EmpresaID,Modelo,Tipo,Ocorrencia,ExecucaoID) VALUES(@id,@modelo,'Processamento',0,@run);
            COMMIT; SELECT @claimed;", P("@id", id), P("@run", run));
            // @claimed is 0 or 1. The 'Processamento' event is inserted only when no such event
            // exists yet, so taking over a stalled run adds no second event.
            return (int)cm.ExecuteScalar()! == 1 ? new BackupFiscalClaim(id, Model, run) : null;
        }

        /// <summary>
        /// Applies a SET fragment to the request row only while this claim still owns it. The
        /// assignments text is concatenated into the statement, so values go in through parameters.
        /// Any row count other than 1 means ownership was lost and throws.
        /// </summary>
        public void Update(BackupFiscalClaim claim, string assignments, params SqlParameter[] parameters)
        {
            // A claim from another model would never match this instance's @modelo; it is reported
            // here with its own message.
            if (claim.Modelo != Model)
            {
                throw new InvalidOperationException("Modelo divergente.");
            }

            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"UPDATE dbo.SolicitacoesBackupFiscal SET " + assignments + @"
            WHERE EmpresaID=@id AND Modelo=@modelo AND ExecucaoID=@run AND Estado='EmProcessamento'", new[] { P("@id", claim.EmpresaID), P("@run", claim.ExecucaoID) }.Concat(parameters).ToArray());
            if (cm.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("A execução perdeu a posse do backup.");
            }
        }

        /// <summary>
        /// Refreshes UltimaAtualizacao. A run must call this, Progress or another Update at least
        /// every 10 minutes, or Claim may hand the row to another run.
        /// </summary>
        public void Heartbeat(BackupFiscalClaim claim)
        {
            Update(claim, "UltimaAtualizacao=SYSUTCDATETIME()");
        }

        public void Progress(BackupFiscalClaim claim, string stage, long done, long total)
        {
            // Refreshes the same timestamp as Heartbeat and also records the stage and the
            // processed and total counts.
            Update(claim, "Etapa=@stage,Processados=@done,Total=@total,UltimoProgresso=SYSUTCDATETIME(),UltimaAtualizacao=SYSUTCDATETIME()", P("@stage", stage), P("@done", done), P("@total", total));
        }

        public void Fail(BackupFiscalClaim claim, string error)
        {
            // Sets the state to 'Falha'. While Tentativas is below 3, it schedules an automatic
            // retry 10 minutes later. Tentativas was already incremented by Claim, so after the
            // third claim it is 3: the support-needed stage is written, ProximaTentativa becomes
            // NULL, and Claim will refuse the row. The error is cut to 2000 characters. After this
            // write the row is no longer 'EmProcessamento', so later Update calls with this claim
            // throw.
            Update(claim, "Estado='Falha',Etapa=CASE WHEN Tentativas<3 THEN N'Aguardando próxima tentativa automática' ELSE N'Falha após três tentativas; suporte necessário' END,UltimoErro=@error,ProximaTentativa=CASE WHEN Tentativas<3 THEN DATEADD(MINUTE,10,SYSUTCDATETIME()) ELSE NULL END", P("@error", error[..Math.Min(2000, error.Length)]));
        }

        /// <summary>
        /// Support-side reset: the failed request goes back to 'Agendada' with Tentativas 0, and
        /// its failure notifications, failure events and all note pendencies are deleted. The
        /// UPDATE must match exactly one 'Falha' row; otherwise THROW ends the batch before the
        /// deletes run.
        /// </summary>
        public void Retry(int id)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"UPDATE dbo.SolicitacoesBackupFiscal SET Estado='Agendada',Tentativas=0,ProximaTentativa=NULL,
            FalhaNotificada=0,Etapa=N'Retomada solicitada pelo suporte'
            WHERE EmpresaID=@id AND Modelo=@modelo AND Estado='Falha';
            IF @@ROWCOUNT<>1 THROW 51000,N'Somente pedidos com falha podem ser retomados.',1;
            DELETE dbo.SolicitacoesBackupFiscal_Notificacoes WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo='Falha';
            DELETE dbo.SolicitacoesBackupFiscal_Eventos WHERE EmpresaID=@id AND Modelo=@modelo AND Tipo='Falha';
            DELETE dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo;", P("@id", id));
            cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the note pendencies and, for model 62, resets complementary files to
        /// 'Inventariado' with no reason. Both statements join the request row on this run's Guid,
        /// so if ownership was lost nothing changes and no error is raised.
        /// </summary>
        public void ClearPendencies(BackupFiscalClaim claim)
        {
            using SqlConnection cn = Open();
            string complementary = Model == 62 ? @"
            UPDATE A SET Estado='Inventariado',Motivo=NULL,UltimaAtualizacao=SYSUTCDATETIME()
            FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares A
            JOIN dbo.SolicitacoesBackupFiscal S ON S.EmpresaID=A.EmpresaID AND S.Modelo=A.Modelo
            WHERE A.EmpresaID=@id AND A.Modelo=@modelo AND S.ExecucaoID=@run AND S.Estado='EmProcessamento';" : string.Empty;
            using SqlCommand cm = Command(cn, @"DELETE P FROM dbo.SolicitacoesBackupFiscal_Pendencias P
            JOIN dbo.SolicitacoesBackupFiscal S ON S.EmpresaID=P.EmpresaID AND S.Modelo=P.Modelo
            WHERE P.EmpresaID=@id AND P.Modelo=@modelo AND S.ExecucaoID=@run AND S.Estado='EmProcessamento';" + complementary, P("@id", claim.EmpresaID), P("@run", claim.ExecucaoID));
            cm.ExecuteNonQuery();
        }

        public void AddPending(BackupFiscalClaim claim, BackupFiscalNote note, string artifact, int? sequence, string reason)
        {
            // A sequence is appended to the artifact name, so artifact A with sequence 2 is stored
            // as 'A:2' and each sequence gets its own pendency row.
            string storedArtifact = sequence.HasValue ? artifact + ":" + sequence.Value : artifact;
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal WHERE EmpresaID=@id AND Modelo=@modelo AND ExecucaoID=@run AND Estado='EmProcessamento')
                THROW 51000,N'Posse do backup perdida.',1;
            IF EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_Pendencias WHERE EmpresaID=@id AND Modelo=@modelo AND NotaFiscalID=@note AND Artefato=@artifact)
                UPDATE dbo.SolicitacoesBackupFiscal_Pendencias SET Motivo=@reason,RegistradoEm=SYSUTCDATETIME()
                WHERE EmpresaID=@id AND Modelo=@modelo AND NotaFiscalID=@note AND Artefato=@artifact;
            ELSE INSERT dbo.SolicitacoesBackupFiscal_Pendencias(EmpresaID,Modelo,NotaFiscalID,Artefato,SequenciaEvento,Motivo)
                VALUES(@id,@modelo,@note,@artifact,@sequence,@reason);",
                P("@id", claim.EmpresaID), P("@run", claim.ExecucaoID), P("@note", note.Id),
                P("@artifact", storedArtifact), P("@sequence", sequence), P("@reason", reason[..Math.Min(2000, reason.Length)]));
            // Throws if the run no longer owns the row. Registering the same note and stored
            // artifact again replaces the reason and the time instead of adding a row. The reason
            // is cut to 2000 characters.
            cm.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds, once per request, the snapshot of sent notes in SolicitacoesBackupFiscal_Notas
        /// and, for model 62, the complementary files, and sets DataReferencia and the emission
        /// period. The snapshot is taken only while DataReferencia is NULL, so a retried or
        /// taken-over run reuses the first inventory. Everything runs in one serializable
        /// transaction after an ownership check.
        /// </summary>
        public void EnsureInventory(BackupFiscalClaim claim)
        {
            // For model 55, each note's sent correction letters are embedded as a JSON array
            // ordered by ID, or '[]' when there are none; the other model always gets '[]'.
            // ReadNotes deserialises this column into Corrections.
            string correctionSelect = Model == 55 ? @"ISNULL((SELECT c.ID,c.SequenciaEvento,c.Protocolo FROM dbo.NFModelo5565_CartaCorrecao c
            WHERE c.EmpresaID=n.EmpresaID AND c.NotaFiscalID=n.NotaFiscalID AND c.Enviada=1 ORDER BY c.ID FOR JSON PATH),N'[]')" : "N'[]'";
            // For model 62, files from the three source tables are copied when DataCadastro is at
            // or before one captured time, and that same time becomes DataReferencia, so files
            // registered later stay out of this backup.
            string complementaryInventory = Model == 62 ? @"
                DECLARE @referencia DATETIME2=SYSUTCDATETIME();
                INSERT dbo.SolicitacoesBackupFiscal_ArquivosComplementares
                    (EmpresaID,Modelo,Tipo,ArquivoGuid,NomeArquivo,Ano,Mes,CaminhoArquivo,ConteudoContingencia)
                SELECT @id,@modelo,src.Tipo,src.GUID,src.NomeArquivo,src.Ano,src.Mes,src.CaminhoArquivo,src.Arquivo
                FROM (
                    SELECT 'DICI' AS Tipo,GUID,CONVERT(nvarchar(260),NomeArquivo) AS NomeArquivo,Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo) AS Arquivo,DataCadastro FROM dbo.NFModelo62_DICI WHERE EmpresaID=@id
                    UNION ALL SELECT 'SPED',GUID,CONVERT(nvarchar(260),NomeArquivo),Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo),DataCadastro FROM dbo.NFModelo62_SPED WHERE EmpresaID=@id
                    UNION ALL SELECT 'Sintegra',GUID,CONVERT(nvarchar(260),NomeArquivo),Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo),DataCadastro FROM dbo.NFModelo62_Sintegra WHERE EmpresaID=@id
                ) src WHERE src.DataCadastro<=@referencia;
                UPDATE dbo.SolicitacoesBackupFiscal SET DataReferencia=@referencia,
                    PeriodoInicio=(SELECT MIN(Emissao) FROM dbo.SolicitacoesBackupFiscal_Notas WHERE EmpresaID=@id AND Modelo=@modelo),
                    PeriodoFim=(SELECT MAX(Emissao) FROM dbo.SolicitacoesBackupFiscal_Notas WHERE EmpresaID=@id AND Modelo=@modelo)
                WHERE EmpresaID=@id AND Modelo=@modelo;" : @"
                UPDATE dbo.SolicitacoesBackupFiscal SET DataReferencia=SYSUTCDATETIME(),
                    PeriodoInicio=(SELECT MIN(Emissao) FROM dbo.SolicitacoesBackupFiscal_Notas WHERE EmpresaID=@id AND Modelo=@modelo),
                    PeriodoFim=(SELECT MAX(Emissao) FROM dbo.SolicitacoesBackupFiscal_Notas WHERE EmpresaID=@id AND Modelo=@modelo)
                WHERE EmpresaID=@id AND Modelo=@modelo;";
            // Covers a model 62 request that already has a DataReferencia but no complementary
            // file rows. Its files are inserted using the stored DataReferencia as the cut-off,
            // and once any complementary row exists this block inserts nothing.
            string lateComplementaryArrivals = Model == 62 ? @"
            IF EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal WHERE EmpresaID=@id AND Modelo=@modelo AND DataReferencia IS NOT NULL)
               AND NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares WHERE EmpresaID=@id AND Modelo=@modelo)
            BEGIN
                DECLARE @referenciaExistente DATETIME2=(SELECT DataReferencia FROM dbo.SolicitacoesBackupFiscal WHERE EmpresaID=@id AND Modelo=@modelo);
                INSERT dbo.SolicitacoesBackupFiscal_ArquivosComplementares
                    (EmpresaID,Modelo,Tipo,ArquivoGuid,NomeArquivo,Ano,Mes,CaminhoArquivo,ConteudoContingencia)
                SELECT @id,@modelo,src.Tipo,src.GUID,src.NomeArquivo,src.Ano,src.Mes,src.CaminhoArquivo,src.Arquivo
                FROM (
                    SELECT 'DICI' AS Tipo,GUID,CONVERT(nvarchar(260),NomeArquivo) AS NomeArquivo,Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo) AS Arquivo,DataCadastro FROM dbo.NFModelo62_DICI WHERE EmpresaID=@id
                    UNION ALL SELECT 'SPED',GUID,CONVERT(nvarchar(260),NomeArquivo),Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo),DataCadastro FROM dbo.NFModelo62_SPED WHERE EmpresaID=@id
                    UNION ALL SELECT 'Sintegra',GUID,CONVERT(nvarchar(260),NomeArquivo),Ano,Mes,CaminhoArquivo,CONVERT(nvarchar(max),Arquivo),DataCadastro FROM dbo.NFModelo62_Sintegra WHERE EmpresaID=@id
                ) src WHERE src.DataCadastro<=@referenciaExistente;
            END;" : string.Empty;
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL SERIALIZABLE; BEGIN TRANSACTION;
            IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal WITH(UPDLOCK,HOLDLOCK)
                WHERE EmpresaID=@id AND Modelo=@modelo AND ExecucaoID=@run AND Estado='EmProcessamento')
                THROW 51000,N'Posse do backup perdida.',1;
            IF EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupFiscal WHERE EmpresaID=@id AND Modelo=@modelo AND DataReferencia IS NULL)
            BEGIN
                INSERT dbo.SolicitacoesBackupFiscal_Notas(EmpresaID,Modelo,NotaFiscalID,NotaGuid,Numero,Emissao,Cancelado,Chave,CNPJ,ProtocoloCancelamento,CartasCorrecao)
                SELECT n.EmpresaID,@modelo,n.NotaFiscalID,n.GUID,n." + (Model == 55 ? "Numero" : "NumeroNF") + @",n.DataEmissao,ISNULL(n.Cancelado,0),
                    ISNULL(e.Chave,''),emp.CNPJ,e.ProtocoloCancelamento," + correctionSelect + @"
                FROM dbo." + NotesTable + @" n JOIN dbo.Empresas emp ON emp.EmpresaID=n.EmpresaID
                OUTER APPLY(SELECT TOP(1) x.Chave,x.ProtocoloCancelamento FROM dbo." + NotesTable + @"_Envio x WHERE x.NotaFiscalID=n.NotaFiscalID ORDER BY x.ID DESC)e
                WHERE n.EmpresaID=@id AND n.Modelo=@modelo AND n.Enviada=1;
                IF @@ROWCOUNT=0 THROW 51000,N'Nenhuma nota emitida encontrada.',1;
                " + complementaryInventory + @"
            END;
            " + lateComplementaryArrivals + @"
            COMMIT;", P("@id", claim.EmpresaID), P("@run", claim.ExecucaoID));
            // The note copy reads the number from Numero for model 55 and from NumeroNF otherwise,
            // and takes the key and cancellation protocol from each note's latest _Envio row. When
            // no sent note is found it throws, and the whole transaction rolls back.
            cm.ExecuteNonQuery();
        }

        public IReadOnlyList<BackupFiscalArquivoComplementar> ReadComplementaryFiles(int id)
        {
            // Returns an empty list for any model other than 62 without touching the database.
            // Otherwise it lists every complementary file of the request, whatever its state, in a
            // stable order.
            if (Model != 62)
            {
                return Array.Empty<BackupFiscalArquivoComplementar>();
            }

            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SELECT ArquivoGuid,Tipo,NomeArquivo,Ano,Mes,CaminhoArquivo,ConteudoContingencia
            FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares WHERE EmpresaID=@id AND Modelo=@modelo
            ORDER BY Ano,Mes,Tipo,NomeArquivo,ArquivoGuid", P("@id", id));
            using SqlDataReader r = cm.ExecuteReader();
            List<BackupFiscalArquivoComplementar> files = [];
            while (r.Read())
            {
                files.Add(new BackupFiscalArquivoComplementar
                {
                    Guid = (Guid)r["ArquivoGuid"],
                    Tipo = (string)r["Tipo"],
                    NomeArquivo = r["NomeArquivo"] as string,
                    Ano = r["Ano"] as int?,
                    Mes = r["Mes"] as int?,
                    CaminhoArquivo = r["CaminhoArquivo"] as string,
                    ConteudoContingencia = r["ConteudoContingencia"] as string
                });
            }

            return files;
        }

        public void MarkComplementary(BackupFiscalClaim claim, BackupFiscalArquivoComplementar file, string state, string? reason = null)
        {
            // Only model 62 claims and only the states 'Incluido' and 'Pendente' are accepted.
            if (claim.Modelo != 62 || state is not ("Incluido" or "Pendente"))
            {
                throw new ArgumentException("Estado complementar inválido.");
            }

            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"UPDATE A SET Estado=@state,Motivo=@reason,UltimaAtualizacao=SYSUTCDATETIME()
            FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares A
            JOIN dbo.SolicitacoesBackupFiscal S ON S.EmpresaID=A.EmpresaID AND S.Modelo=A.Modelo
            WHERE A.EmpresaID=@id AND A.Modelo=@modelo AND A.Tipo=@type AND A.ArquivoGuid=@guid
              AND S.ExecucaoID=@run AND S.Estado='EmProcessamento'; SELECT @@ROWCOUNT;",
                P("@id", claim.EmpresaID), P("@run", claim.ExecucaoID), P("@type", file.Tipo), P("@guid", file.Guid),
                P("@state", state), P("@reason", reason?[..Math.Min(2000, reason.Length)]));
            // The file is identified by type and Guid, and the update joins the request row on
            // this run. If ownership was lost or the file is missing, the row count is not 1 and
            // the call throws. The reason is cut to 2000 characters when present.
            if ((int)cm.ExecuteScalar()! != 1)
            {
                throw new InvalidOperationException("A execução perdeu a posse do backup.");
            }
        }

        /// <summary>
        /// Counts all, included and pending complementary files, and returns zeros for other
        /// models. For example, 4 files of which 3 are 'Incluido' and 1 is 'Inventariado' give (4,
        /// 3, 0).
        /// </summary>
        public BackupFiscalArquivosComplementaresResumo ComplementarySummary(int id)
        {
            if (Model != 62)
            {
                return new BackupFiscalArquivosComplementaresResumo(0, 0, 0);
            }

            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SELECT COUNT_BIG(*),
            SUM(CASE WHEN Estado='Incluido' THEN CONVERT(bigint,1) ELSE CONVERT(bigint,0) END),
            SUM(CASE WHEN Estado='Pendente' THEN CONVERT(bigint,1) ELSE CONVERT(bigint,0) END)
            FROM dbo.SolicitacoesBackupFiscal_ArquivosComplementares WHERE EmpresaID=@id AND Modelo=@modelo", P("@id", id));
            using SqlDataReader r = cm.ExecuteReader();
            // An aggregate without GROUP BY always returns one row. Over no rows the SUMs are NULL
            // and fall back to 0, while COUNT_BIG gives 0.
            r.Read();
            return new(r.GetInt64(0), r.IsDBNull(1) ? 0 : r.GetInt64(1), r.IsDBNull(2) ? 0 : r.GetInt64(2));
        }

        /// <summary>
        /// Counts rows in the inventory snapshot, not in the model's source notes table.
        /// </summary>
        public long NoteCount(int id)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, "SELECT COUNT_BIG(*) FROM dbo.SolicitacoesBackupFiscal_Notas WHERE EmpresaID=@id AND Modelo=@modelo", P("@id", id));
            return (long)cm.ExecuteScalar()!;
        }

        /// <summary>
        /// Keyset paging over the snapshot: returns up to 100 notes with NotaFiscalID above after,
        /// in ascending order. Passing the last Id of one page as after gets the next page, and an
        /// empty list ends the scan.
        /// </summary>
        public IReadOnlyList<BackupFiscalNote> ReadNotes(int id, long after = 0)
        {
            using SqlConnection cn = Open();
            using SqlCommand cm = Command(cn, @"SELECT TOP(100) * FROM dbo.SolicitacoesBackupFiscal_Notas
            WHERE EmpresaID=@id AND Modelo=@modelo AND NotaFiscalID>@after ORDER BY NotaFiscalID", P("@id", id), P("@after", after));
            using SqlDataReader r = cm.ExecuteReader();
            List<BackupFiscalNote> result = [];
            while (r.Read())
            {
                // Key is trimmed, and Cnpj keeps only ASCII digits, so '12.345/6' becomes
                // '123456'. Corrections falls back to an empty list when the JSON deserialises to
                // null.
                result.Add(new BackupFiscalNote
                {
                    Id = (long)r["NotaFiscalID"],
                    Guid = (Guid)r["NotaGuid"],
                    Number = (long)r["Numero"],
                    Date = (DateTime)r["Emissao"],
                    Cancelled = (bool)r["Cancelado"],
                    Key = (Convert.ToString(r["Chave"]) ?? string.Empty).Trim(),
                    Cnpj = new string((Convert.ToString(r["CNPJ"]) ?? string.Empty).Where(char.IsAsciiDigit).ToArray()),
                    Cancellation = r["ProtocoloCancelamento"] as string,
                    Corrections = System.Text.Json.JsonSerializer.Deserialize<List<BackupFiscalCorrection>>(Convert.ToString(r["CartasCorrecao"]) ?? "[]") ?? []
                });
            }

            return result;
        }
    }
}
