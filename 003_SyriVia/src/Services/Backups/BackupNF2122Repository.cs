/*
 * Stores and reads one backup request per company, allowed only when the company's
 * PossuiHistoricoNF2122V1 flag is set. Each instance method opens its own connection through the
 * factory. Request creates the row once and returns Get's view of it, and Downloaded stamps the
 * first download. The static helpers resolve a stored relative path to the company's .zip and
 * recognise request paths into Files/Backups.
 */
using System.Data;
using System.Data.SqlClient;
namespace SyriVia.Services.Backups;

public class BackupNF2122Repository {
 private readonly Func<SqlConnection> connectionFactory;
 public BackupNF2122Repository():this(()=>new SqlConnection(Connection.ResolveEffectiveConnectionString())){}
 public BackupNF2122Repository(Func<SqlConnection> connectionFactory){this.connectionFactory=connectionFactory;}
 /// <summary>
 /// The caller owns and disposes the returned connection. If Open throws, the new connection is
 /// disposed before rethrowing.
 /// </summary>
 public SqlConnection Open(){var c=connectionFactory();try{c.Open();return c;}catch{c.Dispose();throw;}}
 /// <summary>
 /// No row or a NULL flag gives a non-bool scalar, which reads as false.
 /// </summary>
 public virtual bool HasHistory(int empresaID){using(var c=Open())using(var cmd=new SqlCommand("SELECT PossuiHistoricoNF2122V1 FROM dbo.Empresas WHERE EmpresaID=@EmpresaID",c)){cmd.Parameters.Add("@EmpresaID",SqlDbType.Int).Value=empresaID;return cmd.ExecuteScalar() is bool v&&v;}}
 /// <summary>
 /// Estado, Etapa, Total, Processados, Tentativas and DataSolicitacao are cast directly and must be
 /// non-null. The other columns map NULL to null.
 /// </summary>
 public virtual BackupNF2122Status? Get(int empresaID){using(var c=Open())using(var cmd=new SqlCommand(@"SELECT EmpresaID,Estado,Etapa,Total,Processados,Tentativas,DataSolicitacao,
                Conclusao,DataReferencia,PrimeiroDownload,Tamanho,CaminhoRelativo,Sha256
                FROM dbo.SolicitacoesBackupNF2122 WHERE EmpresaID=@EmpresaID",c)){cmd.Parameters.Add("@EmpresaID",SqlDbType.Int).Value=empresaID;using var r=cmd.ExecuteReader();if(!r.Read())return null;return new BackupNF2122Status{EmpresaID=empresaID,Estado=(string)r["Estado"],Etapa=(string)r["Etapa"],Total=(long)r["Total"],Processados=(long)r["Processados"],Tentativas=(int)r["Tentativas"],DataSolicitacao=Utc(r["DataSolicitacao"])!.Value,Conclusao=Utc(r["Conclusao"]),DataReferencia=Utc(r["DataReferencia"]),PrimeiroDownload=Utc(r["PrimeiroDownload"]),Tamanho=r["Tamanho"] as long?,CaminhoRelativo=r["CaminhoRelativo"] as string,Sha256=r["Sha256"] as string};}}
 /// <summary>
 /// Only relabels the stored value as UTC without converting it; DBNull gives null.
 /// </summary>
 private static DateTime? Utc(object value)=>value is DateTime d?DateTime.SpecifyKind(d,DateTimeKind.Utc):null;
 /// <summary>
 /// The insert runs only when no row exists, under UPDLOCK/HOLDLOCK, so concurrent calls create one
 /// row. A repeat request returns the existing row unchanged. Without the history flag, THROW
 /// raises an exception to the caller and XACT_ABORT rolls back.
 /// </summary>
 public virtual BackupNF2122Status Request(int empresaID,int userID,string email){using(var c=Open())using(var cmd=new SqlCommand(@"SET XACT_ABORT ON;
                BEGIN TRANSACTION;
                IF NOT EXISTS(SELECT 1 FROM dbo.Empresas WHERE EmpresaID=@EmpresaID AND PossuiHistoricoNF2122V1=1)
                    THROW 51000, N'Empresa sem histórico NF 21/22 no V1.', 1;
                IF NOT EXISTS(SELECT 1 FROM dbo.SolicitacoesBackupNF2122 WITH(UPDLOCK,HOLDLOCK) WHERE EmpresaID=@EmpresaID)
                BEGIN
                    INSERT dbo.SolicitacoesBackupNF2122(EmpresaID,UserID,EmailSolicitante) VALUES(@EmpresaID,@UserID,@Email);
                    INSERT dbo.SolicitacoesBackupNF2122_Eventos(EmpresaID,Tipo,Ocorrencia) VALUES(@EmpresaID,'Solicitacao',0);
                END;
                COMMIT;",c)){cmd.Parameters.Add("@EmpresaID",SqlDbType.Int).Value=empresaID;cmd.Parameters.Add("@UserID",SqlDbType.Int).Value=userID;cmd.Parameters.Add("@Email",SqlDbType.NVarChar,320).Value=email??"";cmd.ExecuteNonQuery();}return Get(empresaID)!;}
 /// <summary>
 /// Records only the first download, and only when Estado is Disponivel; other calls change
 /// nothing.
 /// </summary>
 public virtual void Downloaded(int empresaID,int userID){using var c=Open();using var cmd=new SqlCommand(@"UPDATE dbo.SolicitacoesBackupNF2122 SET PrimeiroDownload=SYSUTCDATETIME(),
                PrimeiroDownloadUserID=@UserID WHERE EmpresaID=@EmpresaID AND Estado='Disponivel' AND PrimeiroDownload IS NULL",c);cmd.Parameters.Add("@EmpresaID",SqlDbType.Int).Value=empresaID;cmd.Parameters.Add("@UserID",SqlDbType.Int).Value=userID;cmd.ExecuteNonQuery();}

 /// <summary>
 /// relative is resolved from contentRoot and must land under Files/Backups/NF2122/{empresaID}/ as
 /// a .zip. With empresaID 7, Files/Backups/NF2122/7/../8/a.zip resolves into folder 8 and throws.
 /// The trailing separator keeps folder 70 from passing as 7.
 /// </summary>
 public static string ResolveDownloadPath(string contentRoot,int empresaID,string relative){
    if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative))throw new InvalidDataException("Caminho de backup inválido.");
    var root=Path.GetFullPath(Path.Combine(contentRoot,"Files","Backups","NF2122",empresaID.ToString()))+Path.DirectorySeparatorChar;
    var full=Path.GetFullPath(Path.Combine(contentRoot,relative.Replace('/',Path.DirectorySeparatorChar)));
    if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetExtension(full),".zip",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("O backup não pertence à empresa.");
    // Walks from the file up through its parents while the path is no shorter than contentRoot's
    // full path, rejecting any existing entry marked as a reparse point.
    for(var stop=full;!string.IsNullOrEmpty(stop)&&stop.Length>=Path.GetFullPath(contentRoot).Length;stop=Path.GetDirectoryName(stop))
     if((File.Exists(stop)||Directory.Exists(stop))&&(File.GetAttributes(stop)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Atalhos não são permitidos no armazenamento do backup.");
    return full;
 }

 // Normaliza segmentos como /Files/logos/../Backups/... antes de comparar com /Files/Backups.
 public static bool IsStaticBackupPath(string requestPath){
    // The input is percent-decoded and backslashes become slashes. Segments lose trailing spaces
    // and dots, and a .. with no segment to remove is ignored. For example,
    // /Files/logos/../Backups./x.zip gives Files, Backups, x.zip, so the method returns true.
    var parts=new System.Collections.Generic.List<string>();
    foreach(var raw in Uri.UnescapeDataString(requestPath??"").Replace('\\','/').Split('/')){
     if(raw.TrimEnd(' ')==".."){ if(parts.Count>0) parts.RemoveAt(parts.Count-1); continue; }
     var normalized=raw.TrimEnd(' ','.'); if(normalized.Length>0)parts.Add(normalized);
    }
    return parts.Count>=2&&parts[0].Equals("Files",StringComparison.OrdinalIgnoreCase)&&parts[1].Equals("Backups",StringComparison.OrdinalIgnoreCase);
 }
}
