/*
 * Supports reactivating cancelled V1 companies: it checks whether a company qualifies, records a
 * request with its plans, and then tracks that request's state. Every connection comes from Open,
 * which runs only when the configured connection string already points at the production database,
 * and every command comes from Command. Create runs the private Lookup, the request insert and the
 * block rows in one serializable transaction, so they commit or roll back together. Read, Status,
 * PrepareRetry and Progress then work on the stored request by its RequestID.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
namespace SyriVia.Services.Reactivation;
public sealed class LegacyReactivationRepository
{
    /// <summary>
    /// Raised when the company already exists in production, has its database step done, or has its
    /// CNPJ tied to a request for another EmpresaID.
    /// </summary>
    public const string AlreadyExists="Esta empresa já está cadastrada no V2. Para reativá-la, utilize o fluxo normal de reativação do V2 na tela de Empresas.";
    public const string NotFound="Nenhuma empresa encontrada no V1 com o EmpresaID e o CNPJ informados. Confira os dados.";
    public readonly LegacyReactivationSettings Settings;
    public LegacyReactivationRepository(LegacyReactivationSettings settings){Settings=settings;}
    /// <summary>
    /// The catalog check uses the connection string's own catalog, before any override, so a wrong
    /// environment fails even when another database is requested. Turning pooling off gives the
    /// caller a connection that is not shared with the pool. A connection that fails to open is
    /// disposed before the error is rethrown.
    /// </summary>
    public SqlConnection Open(string? database=null,bool dedicated=false){var b=new SqlConnectionStringBuilder(Connection.ResolveEffectiveConnectionString());if(!string.Equals(b.InitialCatalog,Settings.ProductionDb,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Banco de controle da reativação incompatível com o ambiente atual.");b.InitialCatalog=database??Settings.ProductionDb;if(dedicated)b.Pooling=false;var c=new SqlConnection(b.ConnectionString);try{c.Open();return c;}catch{c.Dispose();throw;}}
    /// <summary>
    /// Upper-cases the value, strips dots, slashes, hyphens and whitespace, then requires 12
    /// letters or digits followed by 2 digits; " 12.345.678/0001-95" becomes "12345678000195". The
    /// SQL applies the same stripping to stored CNPJs.
    /// </summary>
    public static string NormalizeCnpj(string?value){var s=Regex.Replace((value??"").Trim().ToUpperInvariant(),@"[./\-\s]","");if(!Regex.IsMatch(s,@"\A[A-Z0-9]{12}[0-9]{2}\z"))throw new InvalidOperationException("Informe o CNPJ completo junto com o EmpresaID.");return s;}
    /// <summary>
    /// Null values are sent as DBNull, and each command joins the given transaction, which may be
    /// null.
    /// </summary>
    public static SqlCommand Command(SqlConnection cn,SqlTransaction?tx,string sql,params(string,object?)[]values){var c=new SqlCommand(sql,cn,tx){CommandTimeout=120};foreach(var v in values)c.Parameters.AddWithValue(v.Item1,v.Item2??DBNull.Value);return c;}
    public LegacyReactivationLookup Lookup(int empresaId,string cnpj){Settings.ValidateDatabases();using var cn=Open();return Lookup(cn,null,empresaId,NormalizeCnpj(cnpj));}
    private LegacyReactivationLookup Lookup(SqlConnection cn,SqlTransaction?tx,int empresaId,string cnpj)
    {
        if(empresaId<=1)throw new InvalidOperationException("Informe um EmpresaID válido.");
        // Puts the request already recorded for this company, or NULL, into the session context
        // under ReativacaoRequestID before the other statements run.
        using(var h=Command(cn,tx,@"DECLARE @r UNIQUEIDENTIFIER=(SELECT RequestID FROM dbo.SolicitacoesReativacaoV1 WHERE EmpresaID=@id);
                EXEC sys.sp_set_session_context @key=N'ReativacaoRequestID',@value=@r;",("@id",empresaId)))h.ExecuteNonQuery();
        string src=LegacyReactivationSettings.Quote(Settings.SourceDb);
        // UPDLOCK with HOLDLOCK keeps the checked rows locked until an active transaction ends, so
        // inside Create no matching company can appear before the commit. A request for the same
        // EmpresaID does not block here; it comes back through RequestID.
        using(var blocked=Command(cn,tx,@"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.Empresas WITH(UPDLOCK,HOLDLOCK)
                WHERE EmpresaID=@id OR UPPER(REPLACE(REPLACE(REPLACE(REPLACE(CNPJ,'.',''),'/',''),'-',''),' ',''))=@cnpj)
                OR EXISTS(SELECT 1 FROM dbo.ReativacaoV1Etapas WHERE EmpresaID=@id AND BancoConcluido=1)
                OR EXISTS(SELECT 1 FROM dbo.SolicitacoesReativacaoV1 WHERE CNPJ=@cnpj AND EmpresaID<>@id) THEN 1 ELSE 0 END",("@id",empresaId),("@cnpj",cnpj)))
            if(Convert.ToInt32(blocked.ExecuteScalar())!=0)throw new InvalidOperationException(AlreadyExists);
        // LoginPrincipal is the lowest-UserID active user with a non-blank login and password, and
        // Usuarios counts those same users.
        using var c=Command(cn,tx,$@"SELECT e.EmpresaID,e.CNPJ,e.RazaoSocial,e.NomeFantasia,e.Cencelada,e.Migrado,
                e.Vendedor,e.EmailContato,e.CenceladaData,
                (SELECT TOP (1) u.Login FROM {src}.dbo.Users u WHERE u.EmpresaID=e.EmpresaID AND u.Ativo=1
                    AND NULLIF(LTRIM(RTRIM(u.Login)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(u.Senha)),'') IS NOT NULL
                    ORDER BY u.UserID) LoginPrincipal,
                e.QUANTNF21,e.QUANTNF55,e.QUANTNOTAFATURA,e.VALORNF21,e.VALORNF55,e.VALORNOTAFATURA,e.API,e.VALORAPI,e.TipoDeCliente,
                CASE WHEN EXISTS(SELECT 1 FROM {src}.dbo.PessoasAgrupadas a
                    JOIN {src}.dbo.Pessoas p ON p.PessoaID IN(a.PessoaPagadoraID,a.PessoaSistemaID)
                    WHERE p.EmpresaOrigemID=e.EmpresaID OR p.EmpresaID=e.EmpresaID) THEN 1 ELSE 0 END Agrupada,
                (SELECT COUNT(*) FROM {src}.dbo.Users u WHERE u.EmpresaID=e.EmpresaID AND u.Ativo=1
                    AND NULLIF(LTRIM(RTRIM(u.Login)),'') IS NOT NULL AND NULLIF(LTRIM(RTRIM(u.Senha)),'') IS NOT NULL) Usuarios
                FROM {src}.dbo.Empresas e WITH(UPDLOCK,HOLDLOCK) WHERE e.EmpresaID=@id
                AND UPPER(REPLACE(REPLACE(REPLACE(REPLACE(e.CNPJ,'.',''),'/',''),'-',''),' ',''))=@cnpj",("@id",empresaId),("@cnpj",cnpj));
        var r=new DataTable();using(var rd=c.ExecuteReader())r.Load(rd);
        if(r.Rows.Count!=1)throw new InvalidOperationException(NotFound);
        var x=r.Rows[0];
        // The checks run in this order, so a company that is both migrated and grouped reports the
        // migration error.
        if(x["Migrado"]!=DBNull.Value&&Convert.ToBoolean(x["Migrado"]))throw new InvalidOperationException("Migração inconsistente. Solicite a conciliação ao suporte.");
        if(Convert.ToInt32(x["Agrupada"])!=0)throw new InvalidOperationException("Empresa agrupada. Utilize o procedimento assistido de migração do grupo.");
        if(x["Cencelada"]==DBNull.Value||!Convert.ToBoolean(x["Cencelada"]))throw new InvalidOperationException("Empresa ativa no V1. Utilize a migração convencional.");
        if(Convert.ToInt32(x["Usuarios"])==0)throw new InvalidOperationException("Empresa sem usuário ativo com login e senha. Solicite correção ao suporte.");
        var l=new LegacyReactivationLookup{EmpresaID=empresaId,CNPJ=cnpj,RazaoSocial=Convert.ToString(x["RazaoSocial"]),NomeFantasia=Convert.ToString(x["NomeFantasia"]),Vendedor=Convert.ToString(x["Vendedor"]),EmailContato=Convert.ToString(x["EmailContato"]),LoginPrincipal=Convert.ToString(x["LoginPrincipal"]),DataCancelada=x["CenceladaData"]!=DBNull.Value?Convert.ToDateTime(x["CenceladaData"]):null,Cancelada=true};
        // Each tuple holds the plan id, the column suffix and the display name; the suffix selects
        // the QUANT and VALOR columns.
        foreach(var p in new[]{(3,"NF21","NFCom 62"),(2,"NF55","NF-e 55"),(4,"NOTAFATURA","Nota Fatura")}){
            int q=x["QUANT"+p.Item2]==DBNull.Value?0:Convert.ToInt32(x["QUANT"+p.Item2]);decimal v=x["VALOR"+p.Item2]==DBNull.Value?0:Convert.ToDecimal(x["VALOR"+p.Item2]);int tipo=x["TipoDeCliente"]==DBNull.Value?0:Convert.ToInt32(x["TipoDeCliente"]);
            // A plan is added when its quantity or value is positive, and plan 3 is also added
            // when TipoDeCliente is 1, 3, 5 or 7. For example, TipoDeCliente 3 with NULL NF21
            // columns still yields plan 3 with Quantidade 0 and Valor 0.
            if(q>0||v>0||p.Item1==3&&new[]{1,3,5,7}.Contains(tipo))l.PlanosReativacao.Add(new ReactivationPlan{PlanoID=p.Item1,Nome=p.Item3,Quantidade=q,Valor=v});}
        int api=x["API"]==DBNull.Value?0:Convert.ToInt32(x["API"]);
        // The API attaches to plan 3 when it is present, otherwise to plan 2 only when API is 2.
        // API 3 with only plan 2, or any API above 4, raises the error.
        if(api>0){var target=l.PlanosReativacao.FirstOrDefault(p=>p.PlanoID==3)??l.PlanosReativacao.FirstOrDefault(p=>p.PlanoID==2&&api==2);if(target==null||api>4)throw new InvalidOperationException("API do V1 sem correspondência segura. Solicite conciliação ao suporte.");target.PlanoAPIID=api;target.ValorAPI=x["VALORAPI"]==DBNull.Value?0:Convert.ToDecimal(x["VALORAPI"]);using var pl=Command(cn,tx,"SELECT Nome FROM dbo.PlanosAPIs WHERE PlanoAPIID=@id",("@id",api));target.NomePlanoAPI=Convert.ToString(pl.ExecuteScalar());}
        using var existing=Command(cn,tx,"SELECT RequestID FROM dbo.SolicitacoesReativacaoV1 WHERE EmpresaID=@id",("@id",empresaId));
        // Null when no request exists yet; Create relies on this to return the existing request
        // instead of inserting a second one.
        l.RequestID=existing.ExecuteScalar() as Guid?;
        return l;
    }
    /// <summary>
    /// Settings, proof file, checker and plans are checked before any connection opens. A repeat
    /// call for a company that already has a request commits and returns that request's id without
    /// inserting anything.
    /// </summary>
    public Guid Create(int empresaId,string cnpj,string plans,string?checker,string? proof,int userId,string login)
    {
        Settings.Validate();
        if(string.IsNullOrWhiteSpace(proof)||!File.Exists(proof))throw new InvalidOperationException("Comprovante obrigatório.");
        if(string.IsNullOrWhiteSpace(checker)||checker!.Length>255)throw new InvalidOperationException("Informe o conferente da reativação (até 255 caracteres).");
        // A null plans string becomes an empty JSON array before ValidatePlans sees it.
        var selected=JsonConvert.DeserializeObject<ReactivationPlan[]>(plans??"[]");
        CompanyReactivationService.ValidatePlans(selected);
        using var cn=Open();using var tx=cn.BeginTransaction(IsolationLevel.Serializable);
        var current=Lookup(cn,tx,empresaId,NormalizeCnpj(cnpj));
        if(current.RequestID.HasValue){tx.Commit();return current.RequestID.Value;}
        CompanyReactivationService.ValidateCatalog(cn,tx,selected);
        var id=Guid.NewGuid();
        using(var c=Command(cn,tx,@"INSERT dbo.SolicitacoesReativacaoV1
                (RequestID,EmpresaID,CNPJ,RazaoSocial,UserID,LoginExecutor,Conferente,PlanosJson,ConfiguracaoJson,Comprovante,DataReferencia)
                VALUES(@request,@id,@cnpj,@name,@user,@login,@checker,@plans,@settings,@proof,GETDATE())",
            ("@request",id),("@id",empresaId),("@cnpj",current.CNPJ),("@name",current.RazaoSocial),("@user",userId),("@login",login),("@checker",checker.Trim()),("@plans",JsonConvert.SerializeObject(selected)),("@settings",JsonConvert.SerializeObject(Settings)),("@proof",proof)))c.ExecuteNonQuery();
        string src=LegacyReactivationSettings.Quote(Settings.SourceDb);
        // Each database must have the ReativacaoV1Protecao policy enabled; otherwise THROW fails
        // the command, and the transaction is disposed without a commit, so the request row is not
        // kept. Only the source row gets a PessoaID.
        foreach(var db in new[]{Settings.SourceDb,Settings.ProductionDb}){var q=LegacyReactivationSettings.Quote(db);using var p=Command(cn,tx,$@"
                    IF NOT EXISTS(SELECT 1 FROM {q}.sys.security_policies WHERE name=N'ReativacaoV1Protecao' AND is_enabled=1)
                        THROW 50000,N'Proteções operacionais não instaladas na origem e em produção.',1;
                    INSERT {q}.dbo.ReativacaoV1Bloqueios(EmpresaID,RequestID,PessoaID)
                    VALUES(@id,@request,CASE WHEN @isSource=1 THEN (SELECT PessoaID FROM {src}.dbo.Pessoas WHERE EmpresaOrigemID=@id) ELSE NULL END);",("@id",empresaId),("@request",id),("@isSource",db==Settings.SourceDb));p.ExecuteNonQuery();}
        tx.Commit();return id;
    }
    public DataRow Read(Guid requestId){using var cn=Open();using var cmd=Command(cn,null,"SELECT * FROM dbo.SolicitacoesReativacaoV1 WHERE RequestID=@id",("@id",requestId));var t=new DataTable();using var r=cmd.ExecuteReader();t.Load(r);if(t.Rows.Count!=1)throw new InvalidOperationException("Solicitação não encontrada.");return t.Rows[0];}
    public LegacyReactivationStatus Status(Guid id)=>ToStatus(Read(id));
    /// <summary>
    /// SpecifyKind marks stored dates as UTC without converting them. UltimoErro and Avisos use
    /// Convert.ToString instead of a cast, so a NULL column does not fail.
    /// </summary>
    public static LegacyReactivationStatus ToStatus(DataRow r)=>new(){RequestID=(Guid)r["RequestID"],EmpresaID=(int)r["EmpresaID"],CNPJ=(string)r["CNPJ"],RazaoSocial=(string)r["RazaoSocial"],Estado=(string)r["Estado"],Etapa=(string)r["Etapa"],UltimoErro=Convert.ToString(r["UltimoErro"]),Avisos=Convert.ToString(r["Avisos"]),NotificacaoInterna=(string)r["NotificacaoInterna"],NotificacaoCliente=(string)r["NotificacaoCliente"],CriadoEm=DateTime.SpecifyKind((DateTime)r["CriadoEm"],DateTimeKind.Utc),AtualizadoEm=DateTime.SpecifyKind((DateTime)r["AtualizadoEm"],DateTimeKind.Utc),ConcluidoEm=r["ConcluidoEm"]==DBNull.Value?null:DateTime.SpecifyKind((DateTime)r["ConcluidoEm"],DateTimeKind.Utc)};
    public bool PrepareRetry(Guid id){using var cn=Open();return PrepareRetry(cn,id);}
    /// <summary>
    /// A failed request returns to Aguardando. A completed request qualifies only when both
    /// notifications ended as Enviada or Falha and at least one failed; each failed one is reset to
    /// Pendente. Every CASE reads the values from before the update. The method returns true only
    /// when exactly one row changed.
    /// </summary>
    private static bool PrepareRetry(SqlConnection cn,Guid id){using var cmd=Command(cn,null,@"
UPDATE dbo.SolicitacoesReativacaoV1 SET
 Etapa=CASE WHEN Estado='Falha' THEN N'Aguardando liberação para iniciar' ELSE Etapa END,
 UltimoErro=NULL,AtualizadoEm=SYSUTCDATETIME(),
 NotificacaoInterna=CASE WHEN Estado='Concluida' AND NotificacaoInterna='Falha' THEN 'Pendente' ELSE NotificacaoInterna END,
 NotificacaoCliente=CASE WHEN Estado='Concluida' AND NotificacaoCliente='Falha' THEN 'Pendente' ELSE NotificacaoCliente END,
 Estado=CASE WHEN Estado='Falha' THEN 'Aguardando' ELSE Estado END
WHERE RequestID=@id AND (Estado='Falha' OR (Estado='Concluida'
 AND NotificacaoInterna IN ('Enviada','Falha') AND NotificacaoCliente IN ('Enviada','Falha')
 AND (NotificacaoInterna='Falha' OR NotificacaoCliente='Falha')));",("@id",id));return cmd.ExecuteNonQuery()==1;}
    /// <summary>
    /// Completed requests are left as they are, and a history row is inserted only when the update
    /// touched a row, inside the same transaction.
    /// </summary>
    public void Progress(Guid id,string stage,string state="EmProcessamento",string? error=null,string? environment=null){using var cn=Open();using var tx=cn.BeginTransaction();using var c=Command(cn,tx,@"UPDATE dbo.SolicitacoesReativacaoV1 SET Etapa=@stage,
                Estado=@state,UltimoErro=@error,AtualizadoEm=SYSUTCDATETIME() WHERE RequestID=@id AND Estado<>'Concluida';
                IF @@ROWCOUNT=1 INSERT dbo.ReativacaoV1Historico(RequestID,Ambiente,Etapa,Estado) VALUES(@id,@environment,@stage,@state);",("@stage",stage),("@state",state),("@error",error),("@id",id),("@environment",environment));c.ExecuteNonQuery();tx.Commit();}
}
