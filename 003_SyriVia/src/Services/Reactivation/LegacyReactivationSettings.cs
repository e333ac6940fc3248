/*
 * Holds the database names and absolute paths that V1 reactivation needs, filled from Utils by
 * Load, and checks them before use. Lookups need only ValidateDatabases, while Validate, which
 * runs before a request is created, adds the path, file and distinct-root checks. The repository
 * also uses Quote to place database names in SQL text.
 */
using System.Text.RegularExpressions;
namespace SyriVia.Services.Reactivation;
public sealed class LegacyReactivationSettings
{
    public string SourceDb { get; set; } = Utils.ReativacaoV1BancoOrigem;
    public string ProductionDb { get; set; } = Utils.ReativacaoV1BancoProducao;
    public string ScriptsDirectory { get; set; } = null!;
    public string StorageDirectory { get; set; } = null!;
    public string V1Root { get; set; } = null!;
    public string ProductionRoot { get; set; } = null!;
    public string ConsoleExecutable { get; set; } = null!;
    public string? V1ConsoleNF55Root { get; set; }
    public string? V1ConsoleNFComRoot { get; set; }
    public string? ProductionConsoleNFe55Root { get; set; }
    public string? ProductionConsoleNFCom62Root { get; set; }
    public static LegacyReactivationSettings Load()=>new(){SourceDb=Utils.ReativacaoV1BancoOrigem,ProductionDb=Utils.ReativacaoV1BancoProducao,ConsoleExecutable=Path.Combine(Utils.ReativacaoV1DiretorioConsole,"ConsolePequenasFuncoes.exe"),ScriptsDirectory=Path.Combine(Utils.ReativacaoV1DiretorioConsole,"ReativacaoV1"),StorageDirectory=Path.Combine(Utils.ReativacaoV1RaizProducao,"FilesPrivate","ReativacaoV1"),V1Root=Utils.ReativacaoV1RaizOrigem,ProductionRoot=Utils.ReativacaoV1RaizProducao,V1ConsoleNF55Root=Utils.ReativacaoV1Console55Origem,V1ConsoleNFComRoot=Utils.ReativacaoV1Console62Origem,ProductionConsoleNFe55Root=Utils.ReativacaoV1Console55Producao,ProductionConsoleNFCom62Root=Utils.ReativacaoV1Console62Producao};
    /// <summary>
    /// Quote is called only for its check, and its result is discarded. The two names must differ,
    /// ignoring case.
    /// </summary>
    public void ValidateDatabases(){foreach(var name in new[]{SourceDb,ProductionDb})Quote(name);if(string.Equals(SourceDb,ProductionDb,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Os bancos de origem e produção devem ser distintos.");}
    /// <summary>
    /// Every required path must be absolute, and the console executable and all three scripts must
    /// exist. The two roots must differ after GetFullPath and trimming a trailing separator, so
    /// C:\V1\ and C:\V1 count as the same root. The four console roots are optional, but each must
    /// be absolute when set.
    /// </summary>
    public void Validate(){ValidateDatabases();foreach(var path in new[]{ScriptsDirectory,StorageDirectory,V1Root,ProductionRoot,ConsoleExecutable})if(string.IsNullOrWhiteSpace(path)||!Path.IsPathFullyQualified(path))throw new InvalidOperationException("Configure os caminhos absolutos da reativação V1.");if(!File.Exists(ConsoleExecutable)||new[]{"MigrarArquivosFisicosV1ParaV2.ps1","migracao_v1_para_v2_por_empresaid.sql","suporte_tabelas_legadas_v1.sql"}.Any(n=>!File.Exists(Path.Combine(ScriptsDirectory,n))))throw new InvalidOperationException("Worker ou scripts da reativação não encontrados.");if(new[]{V1Root,ProductionRoot}.Select(p=>Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar)).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=2)throw new InvalidOperationException("As raízes físicas de origem e produção devem ser distintas.");foreach(var root in new[]{V1ConsoleNF55Root,V1ConsoleNFComRoot,ProductionConsoleNFe55Root,ProductionConsoleNFCom62Root})if(!string.IsNullOrWhiteSpace(root)&&!Path.IsPathFullyQualified(root))throw new InvalidOperationException("Raiz de console fiscal deve ser absoluta.");}
    /// <summary>
    /// Only letters, digits and underscores pass, so the bracketed result holds no bracket or
    /// quote; Producao_01 becomes [Producao_01].
    /// </summary>
    public static string Quote(string database){if(string.IsNullOrWhiteSpace(database)||!Regex.IsMatch(database,@"\A[A-Za-z0-9_]+\z"))throw new InvalidOperationException("Nome de banco inválido.");return "["+database+"]";}
}
