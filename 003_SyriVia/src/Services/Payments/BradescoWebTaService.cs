/*
 * Runs the download and upload steps of the file exchange for every active account that the data
 * layer returns for the user's company. For each account it reads the connection settings, skips
 * or fails accounts with incomplete settings, and opens one client session that is closed when the
 * account is done. Downloads write each file to a dated audit folder, then to a processing folder
 * and a legacy folder. Uploads send every file at the top of the remittance folder with retries,
 * copy it to a dated audit folder and move it to a dated Concluidos folder. The counts and errors
 * go into one FinanceiroEtapaResultado per run.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Services.RegistrosOnlineBancarios.Bradesco;
using ContasBancariasAcesso = SyriVia.Classes.AcessoBanco.Cadastros.ContasBancarias;

namespace SyriVia.Services.Payments;

public sealed class BradescoWebTaService
{
    /// <summary>
    /// Each remittance file gets up to this many upload attempts, with one second between them.
    /// </summary>
    private const int UploadMaxAttempts = 10;
    private readonly UsuarioBO _usuario;
    private readonly ContasBancariasAcesso _dtContasBancarias;

    public BradescoWebTaService(UsuarioBO usuario = null)
    {
        // Without a caller-supplied user, a fixed system user built from the Utils sync ids is
        // used; its EmpresaID selects which accounts are processed.
        _usuario = usuario ?? new UsuarioBO
        {
            EmpresaID = Utils.SyncEmpresaID,
            UserID = Utils.SyncUserIDSistema,
            UserNome = "Console Financeiro WebTA",
            Login = "financeiro.webta@empresa.example",
            IP = "127.0.0.1",
            Ativo = true,
            Confirmado = true
        };
        _dtContasBancarias = new ContasBancariasAcesso(_usuario);
    }

    public async Task<FinanceiroEtapaResultado> ExecuteDownloadAsync()
    {
        var result = CreateResult("Bradesco WebTA download");
        // The try covers one account, so an exception there is recorded as a failure and the loop
        // moves on to the next account.
        foreach (var conta in ResolveBradescoAccounts(result))
        {
            try
            {
                var config = BradescoRegistroOnlineConfig.FromContaBancariaForWebTa(conta);
                if (!ValidateWebTaConfig(conta, config, result))
                {
                    continue;
                }

                // The using block closes the remote session and the HTTP client when this
                // account's iteration ends, including on exceptions.
                using var client = new BradescoWebTaClient(config.WebTaEndpoint, config.WebTaChaveCaminho, config.WebTaChaveSenha, config.WebTaTamanhoBloco);
                await client.OpenAsync();
                var returnFiles = await client.DownloadReturnFilesAsync();
                // An account with nothing to download counts as Ignored rather than Processed.
                if (returnFiles == null || returnFiles.Count == 0)
                {
                    result.Ignored++;
                    continue;
                }

                var auditDir = ResolveWebTaReturnAuditDirectory(conta);
                var processingDir = ResolveReturnProcessingDirectory(conta, config);
                Directory.CreateDirectory(auditDir);
                Directory.CreateDirectory(processingDir);

                foreach (var returnFile in returnFiles)
                {
                    // One timestamped name is used for both copies, but each path is made unique
                    // separately, so the two stored names can differ.
                    var storedFileName = BuildTimestampedFileName(returnFile.FileName);
                    var auditPath = ResolveUniqueFilePath(Path.Combine(auditDir, storedFileName));
                    await File.WriteAllBytesAsync(auditPath, returnFile.Content ?? Array.Empty<byte>());
                    var processPath = ResolveUniqueFilePath(Path.Combine(processingDir, storedFileName));
                    // The processing copy is made from the audit file just written, so both hold
                    // the same bytes.
                    File.Copy(auditPath, processPath);
                    // Errors in the legacy copy are recorded inside that method and do not stop
                    // the remaining files.
                    CopyReturnToLegacyDirectory(conta, config, auditPath, storedFileName, result);
                    result.Processed++;
                }
            }
            catch (Exception ex)
            {
                RegisterFailure(result, $"Conta {conta.ContaBancariaID}: falha no download WebTA. {ex.Message}");
            }
        }

        result.Message = $"Bradesco WebTA download finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
        return result;
    }

    public async Task<FinanceiroEtapaResultado> ExecuteUploadAsync()
    {
        var result = CreateResult("Bradesco WebTA upload");
        foreach (var conta in ResolveBradescoAccounts(result))
        {
            try
            {
                var config = BradescoRegistroOnlineConfig.FromContaBancariaForWebTa(conta);
                if (!ValidateWebTaConfig(conta, config, result))
                {
                    continue;
                }

                var remessaDir = ResolveRemittanceDirectory(conta, config);
                Directory.CreateDirectory(remessaDir);
                // The folder is listed before any session is opened; File.Exists drops entries
                // that disappear after listing, and subfolders such as Concluidos are not
                // included.
                var remessaFiles = Directory.GetFiles(remessaDir, "*", SearchOption.TopDirectoryOnly).Where(File.Exists).ToList();
                if (!remessaFiles.Any())
                {
                    result.Ignored++;
                    continue;
                }

                // A session is opened only when there is at least one file to send, and it is
                // reused for every file of the account.
                using var client = new BradescoWebTaClient(config.WebTaEndpoint, config.WebTaChaveCaminho, config.WebTaChaveSenha, config.WebTaTamanhoBloco);
                await client.OpenAsync();
                var auditDir = ResolveWebTaRemittanceAuditDirectory(conta);
                var completedDir = ResolveRemittanceCompletedDirectory(remessaDir);
                Directory.CreateDirectory(auditDir);
                Directory.CreateDirectory(completedDir);

                foreach (var remessaPath in remessaFiles)
                {
                    try
                    {
                        // Each file has its own try, so one rejected remittance is recorded and
                        // the next file is still sent.
                        await UploadWithRetryAsync(client, remessaPath);
                        var auditPath = ResolveUniqueFilePath(Path.Combine(auditDir, BuildTimestampedFileName(Path.GetFileName(remessaPath))));
                        File.Copy(remessaPath, auditPath);
                        var completedPath = ResolveUniqueFilePath(Path.Combine(completedDir, BuildTimestampedFileName(Path.GetFileName(remessaPath))));
                        // Moving the file out of the remittance folder keeps the next run from
                        // sending it again.
                        File.Move(remessaPath, completedPath);
                        result.Processed++;
                    }
                    catch (Exception ex)
                    {
                        RegisterFailure(result, $"Conta {conta.ContaBancariaID}: falha ao enviar remessa {Path.GetFileName(remessaPath)}. {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                RegisterFailure(result, $"Conta {conta.ContaBancariaID}: falha no upload WebTA. {ex.Message}");
            }
        }

        result.Message = $"Bradesco WebTA upload finalizado. Processados: {result.Processed}. Ignorados: {result.Ignored}. Falhas: {result.Failed}.";
        return result;
    }

    private List<ContasBancarias> ResolveBradescoAccounts(FinanceiroEtapaResultado result)
    {
        // A null list from the data layer is treated as no accounts.
        var contas = _dtContasBancarias.SelectActiveBradescoRegistroOnlineList(Convert.ToInt32(_usuario.EmpresaID)) ?? new List<ContasBancarias>();
        if (!contas.Any())
        {
            result.Message = "Nenhuma conta Bradesco com registro online ativo encontrada.";
        }

        return contas;
    }

    private static bool ValidateWebTaConfig(ContasBancarias conta, BradescoRegistroOnlineConfig config, FinanceiroEtapaResultado result)
    {
        // Missing settings count as Ignored, while settings that name a key file which does not
        // exist count as a failure.
        if (config == null || string.IsNullOrWhiteSpace(config.WebTaEndpoint) || string.IsNullOrWhiteSpace(config.WebTaChaveCaminho) || string.IsNullOrWhiteSpace(config.WebTaChaveSenha))
        {
            result.Ignored++;
            return false;
        }

        if (!File.Exists(config.WebTaChaveCaminho))
        {
            RegisterFailure(result, $"Conta {conta.ContaBancariaID}: arquivo de chave WebTA nao encontrado em {config.WebTaChaveCaminho}.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each attempt calls UploadRemittanceAsync again, including its restart query, on the same
    /// open session; there is no wait after the last attempt.
    /// </summary>
    private static async Task UploadWithRetryAsync(BradescoWebTaClient client, string remessaPath)
    {
        Exception lastError = null;
        for (var attempt = 1; attempt <= UploadMaxAttempts; attempt++)
        {
            try
            {
                await client.UploadRemittanceAsync(remessaPath);
                return;
            }
            catch (Exception ex)
            {
                lastError = ex;
                if (attempt < UploadMaxAttempts)
                {
                    await Task.Delay(1000);
                }
            }
        }

        // The last exception is rethrown so the caller records the error from the final attempt.
        throw lastError ?? new InvalidOperationException("Falha ao enviar remessa WebTA.");
    }

    private static FinanceiroEtapaResultado CreateResult(string etapa)
    {
        return new FinanceiroEtapaResultado { Etapa = etapa };
    }

    /// <summary>
    /// Any recorded failure turns Success to false for the whole run, even when other accounts or
    /// files succeed.
    /// </summary>
    private static void RegisterFailure(FinanceiroEtapaResultado result, string message)
    {
        result.Failed++;
        result.Success = false;
        result.Errors.Add(message);
    }

    private static void CopyReturnToLegacyDirectory(ContasBancarias conta, BradescoRegistroOnlineConfig config, string sourcePath, string fileName, FinanceiroEtapaResultado result)
    {
        try
        {
            var legacyDir = ResolveLegacyReturnDirectory(config);
            Directory.CreateDirectory(legacyDir);
            // The Concluidos and NaoConcluidos subfolders are created next to the copied file on
            // every call.
            Directory.CreateDirectory(Path.Combine(legacyDir, "Concluidos"));
            Directory.CreateDirectory(Path.Combine(legacyDir, "NaoConcluidos"));
            var targetPath = Path.Combine(legacyDir, fileName);
            // An existing file of the same name is never overwritten; it counts as Ignored, so a
            // file can count as both Processed and Ignored in one run.
            if (File.Exists(targetPath))
            {
                result.Ignored++;
                return;
            }

            File.Copy(sourcePath, targetPath);
        }
        catch (Exception ex)
        {
            RegisterFailure(result, $"Conta {conta.ContaBancariaID}: falha ao copiar retorno WebTA para a pasta legada da V1. {ex.Message}");
        }
    }

    private static string ResolveReturnProcessingDirectory(ContasBancarias conta, BradescoRegistroOnlineConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.WebTaDiretorioRetorno))
        {
            return config.WebTaDiretorioRetorno;
        }

        // The default folder is relative to the process's current directory and keyed by account
        // id; a configured folder overrides it.
        return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "Retornos", $"Bradesco_{conta.ContaBancariaID}");
    }

    private static string ResolveLegacyReturnDirectory(BradescoRegistroOnlineConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.WebTaDiretorioRetornoLegado))
        {
            return config.WebTaDiretorioRetornoLegado;
        }

        // Used only when no legacy folder is configured.
        return @"C:\WebTaBradesco\Retorno";
    }

    private static string ResolveRemittanceDirectory(ContasBancarias conta, BradescoRegistroOnlineConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.WebTaDiretorioRemessa))
        {
            return config.WebTaDiretorioRemessa;
        }

        return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "Remessas", $"Bradesco_{conta.ContaBancariaID}");
    }

    private static string ResolveWebTaReturnAuditDirectory(ContasBancarias conta)
    {
        var today = DateTime.Today;
        // Audit folders are grouped by account, then by year and month of the local date, using
        // invariant culture for the folder names.
        return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "WebTa", $"Bradesco_{conta.ContaBancariaID}", "Retornos", "Recebidos", today.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture), today.ToString("MM", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string ResolveWebTaRemittanceAuditDirectory(ContasBancarias conta)
    {
        var today = DateTime.Today;
        return Path.Combine(Directory.GetCurrentDirectory(), "FilesPrivate", "Boletos", "WebTa", $"Bradesco_{conta.ContaBancariaID}", "Remessas", "Enviadas", today.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture), today.ToString("MM", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string ResolveRemittanceCompletedDirectory(string remessaDir)
    {
        var today = DateTime.Today;
        // Completed remittances are filed under the remittance folder itself, by year and month.
        return Path.Combine(remessaDir, "Concluidos", today.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture), today.ToString("MM", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string BuildTimestampedFileName(string fileName)
    {
        var safe = SanitizeFileName(fileName);
        var name = Path.GetFileNameWithoutExtension(safe);
        var extension = Path.GetExtension(safe);
        // Produces yyyyMMdd_HHmmss_name.ext from the local clock, so two files with the same name
        // in the same second rely on ResolveUniqueFilePath.
        return $"{DateTime.Now:yyyyMMdd_HHmmss}_{name}{extension}";
    }

    private static string SanitizeFileName(string fileName)
    {
        // A blank name becomes "arquivo.ret"; any directory part is dropped, and each character in
        // Path.GetInvalidFileNameChars is replaced with an underscore.
        var safe = string.IsNullOrWhiteSpace(fileName) ? "arquivo.ret" : Path.GetFileName(fileName);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            safe = safe.Replace(invalid, '_');
        }

        return safe;
    }

    private static string ResolveUniqueFilePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        var directory = Path.GetDirectoryName(path) ?? Directory.GetCurrentDirectory();
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // An existing "x.ret" leads to "x_001.ret", then "x_002.ret", and so on through index
        // 9999.
        for (var index = 1; index < 10000; index++)
        {
            var candidate = Path.Combine(directory, $"{name}_{index:000}{extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        // When all numbered names are taken, a 32-digit hex GUID suffix is used instead.
        return Path.Combine(directory, $"{name}_{Guid.NewGuid():N}{extension}");
    }
}
