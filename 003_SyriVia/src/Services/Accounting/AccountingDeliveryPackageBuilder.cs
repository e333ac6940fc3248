/*
 * Builds a monthly ZIP package of a company's model 55 and model 62 fiscal documents for its
 * accounting delivery. The company's contracted plans decide which models are queried. The sent
 * documents of the competence month are read from SQL Server. Their authorized and cancellation
 * XML files and/or rendered PDFs are then streamed into an archive, AES-encrypted when a password
 * is given, ending with a Resumo.txt summary. Any file that cannot be found or rendered becomes a
 * text line in the result's Missing list and does not fail the package. The archive is written to
 * a .partial file under FilesPrivate/Contabilidade/<company>/<yyyy-MM> and renamed only once
 * complete; ResolvePrivateFile maps the stored relative path back to a full path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Configuracoes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Services.Invoices;
using SyncNFe_PDF;
using EmpresasDb = SyriVia.Classes.AcessoBanco.Cadastros.Empresas;
using EmpresasPlanosDb = SyriVia.Classes.AcessoBanco.Cadastros.EmpresasPlanos;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryPackageBuilder
    {
        /// <summary>
        /// Validated absolute content root; the output folders, the PDF image folder and the path
        /// masking in SafeMessage all derive from it.
        /// </summary>
        private readonly string _contentRoot;
        /// <summary>
        /// Optional extra search root for model 55 XML files, passed to the resolvers as their only
        /// extra location; it may be null.
        /// </summary>
        private readonly string _model55StorageRoot;
        /// <summary>
        /// Same as the model 55 root, used only for model 62 documents.
        /// </summary>
        private readonly string _model62StorageRoot;

        /// <summary>
        /// The content root is resolved and validated here, so an unusable root makes construction
        /// throw InvalidOperationException before any build; the storage roots are kept as given.
        /// </summary>
        public AccountingDeliveryPackageBuilder(
            string contentRoot = null,
            string model55StorageRoot = null,
            string model62StorageRoot = null)
        {
            _contentRoot = ResolveContentRoot(contentRoot);
            _model55StorageRoot = model55StorageRoot;
            _model62StorageRoot = model62StorageRoot;
        }

        /// <summary>
        /// Derives which models to include from the company's plans, then runs the scoped overload;
        /// a null claim throws before any database access.
        /// </summary>
        public async Task<AccountingDeliveryPackageResult> BuildAsync(
            AccountingDeliveryClaim claim,
            CancellationToken token = default)
        {
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            var modelScope = LoadContractedModels(claim.CompanyId);
            return await BuildAsync(claim, modelScope, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the package for an already resolved model scope. With no documents it returns
        /// only the counts. When nothing but the summary would be written, it returns FileCount
        /// zero and no RelativePath. Otherwise it also returns the relative path and byte length of
        /// the finished ZIP.
        /// </summary>
        internal async Task<AccountingDeliveryPackageResult> BuildAsync(
            AccountingDeliveryClaim claim,
            AccountingDeliveryModelScope modelScope,
            CancellationToken token = default)
        {
            if (claim == null) throw new ArgumentNullException(nameof(claim));
            if (modelScope == null) throw new ArgumentNullException(nameof(modelScope));

            var result = new AccountingDeliveryPackageResult();
            var documents = LoadDocuments(
                claim.CompanyId,
                claim.Competence,
                modelScope.IncludeModel55,
                modelScope.IncludeModel62);
            // Counts are taken before the empty check, so the caller sees zero totals even when no
            // directory or file is created.
            result.Notes55 = documents.Count(item => item.Model == 55);
            result.Notes62 = documents.Count(item => item.Model == 62);
            if (documents.Count == 0) return result;

            // The folder is per company and month, e.g. company 42 gets
            // Contabilidade/42/<yyyy-MM>, and the file name is the delivery GUID in 32-digit form.
            var period = claim.Competence.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var relativeDir = Path.Combine(
                _contentRoot,
                "FilesPrivate",
                "Contabilidade",
                claim.CompanyId.ToString(CultureInfo.InvariantCulture),
                period);
            Directory.CreateDirectory(relativeDir);
            var finalPath = Path.Combine(relativeDir, claim.DeliveryGuid.ToString("N") + ".zip");
            var partialPath = finalPath + ".partial";
            // The partial file is opened with CreateNew below, which throws if the file already
            // exists, so leftovers from an earlier attempt with the same GUID are removed first.
            if (File.Exists(partialPath)) File.Delete(partialPath);
            if (File.Exists(finalPath)) File.Delete(finalPath);

            // Null when no password is requested; an empty value after unprotecting also leaves
            // the archive unencrypted, because the password is applied only when non-empty.
            var password = claim.UsePassword
                ? AccountingDeliverySecurity.Unprotect(
                    claim.ProtectedPassword,
                    "zip-password:" + claim.CompanyId)
                : null;

            try
            {
                // Everything is written to the .partial path and renamed only once complete, so
                // the final name never points at a half-written archive.
                using (var output = new FileStream(
                    partialPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.SequentialScan))
                using (var zip = new ZipOutputStream(output) { IsStreamOwner = false })
                {
                    // The zip stream does not own the file stream, so only the FileStream using
                    // block closes the file, after the explicit flush.
                    zip.SetLevel(6);
                    // With a password set, entries built by NewEntry get a 256-bit AES key size,
                    // and Zip64 headers are written only where entry sizes need them.
                    if (!string.IsNullOrEmpty(password))
                    {
                        zip.Password = password;
                        zip.UseZip64 = UseZip64.Dynamic;
                    }

                    if (IncludesXml(claim.ContentType))
                    {
                        AddXmlFiles(zip, documents, result, token);
                    }
                    if (IncludesPdf(claim.ContentType))
                    {
                        // PDFs are generated in small batches.
                        foreach (var batch in documents.Chunk(100))
                        {
                            // Cancellation is checked between batches of up to 100 documents; each
                            // batch call loads the company and its print configuration again.
                            token.ThrowIfCancellationRequested();
                            await AddPdfFilesAsync(zip, claim.CompanyId, batch, result, token)
                                .ConfigureAwait(false);
                        }
                    }

                    // The summary is written last so it reflects every counted file and every
                    // recorded absence; it is not itself counted in FileCount.
                    var summary = BuildSummary(claim, result, modelScope);
                    AddBytes(zip, "Resumo.txt", new UTF8Encoding(false).GetBytes(summary), true);
                    // Finish writes the ZIP central directory, and the flush then forces the bytes
                    // to disk before the rename.
                    zip.Finish();
                    output.Flush(flushToDisk: true);
                }

                // A package that would hold only Resumo.txt is discarded, and the result carries
                // no path.
                if (result.FileCount == 0)
                {
                    File.Delete(partialPath);
                    return result;
                }

                // RelativePath is relative to FilesPrivate with forward slashes, e.g.
                // Contabilidade/42/<yyyy-MM>/<guid>.zip, which ResolvePrivateFile maps back to a
                // full path.
                File.Move(partialPath, finalPath, overwrite: true);
                result.RelativePath = Path.GetRelativePath(
                    Path.Combine(_contentRoot, "FilesPrivate"),
                    finalPath).Replace('\\', '/');
                result.Length = new FileInfo(finalPath).Length;
                return result;
            }
            catch
            {
                // Any failure, cancellation included, removes the partial file; errors from that
                // cleanup are ignored so the original exception is the one rethrown.
                try { if (File.Exists(partialPath)) File.Delete(partialPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Adds the authorized XML of each document and, for cancelled documents, their
        /// cancellation event. FileCount goes up once per entry, and each file that cannot be found
        /// adds a Missing line.
        /// </summary>
        private void AddXmlFiles(
            ZipOutputStream zip,
            IEnumerable<FiscalDocument> documents,
            AccountingDeliveryPackageResult result,
            CancellationToken token)
        {
            foreach (var item in documents)
            {
                token.ThrowIfCancellationRequested();
                var folder = item.Model == 55 ? "NFe55/XML" : "NFCom62/XML";
                var reference = new FiscalDocumentXmlReference
                {
                    Model = item.Model,
                    Cnpj = item.Cnpj,
                    Key = item.Key,
                };
                // The resolver gets the content root plus the storage root for the document's
                // model; a null, blank or nonexistent result makes AddFile return false.
                var mainPath = FiscalDocumentExportService.ResolveXml(
                    reference,
                    _contentRoot,
                    new[] { item.Model == 55 ? _model55StorageRoot : _model62StorageRoot });
                if (AddFile(zip, folder + "/" + MainXmlName(item), mainPath))
                {
                    result.FileCount++;
                }
                else
                {
                    result.Missing.Add(ModelName(item.Model) + " " + DocumentLabel(item) + ": XML autorizado não localizado.");
                }

                // Only cancelled documents need a cancellation event.
                if (!item.Cancelled) continue;

                var cancelPath = FiscalDocumentExportService.ResolveCancellationXml(
                    reference,
                    _contentRoot,
                    new[] { item.Model == 55 ? _model55StorageRoot : _model62StorageRoot });
                // Order of preference: a separate event file, then the protocol column when its
                // text starts with '<', otherwise a Missing entry.
                if (AddFile(zip, folder + "/CANCELAMENTO_" + item.Key + ".xml", cancelPath))
                {
                    result.FileCount++;
                }
                else if (LooksLikeXml(item.CancellationProtocol))
                {
                    // The cancellation XML may be stored in the protocol column.
                    // Use it only when no separate event file exists.
                    AddBytes(
                        zip,
                        folder + "/CANCELAMENTO_" + item.Key + ".xml",
                        Encoding.UTF8.GetBytes(item.CancellationProtocol),
                        true);
                    result.FileCount++;
                }
                else
                {
                    result.Missing.Add(ModelName(item.Model) + " " + DocumentLabel(item) + ": evento de cancelamento não localizado.");
                }
            }
        }

        /// <summary>
        /// Renders the PDFs of one batch and adds them under NFe55/PDF or NFCom62/PDF. Every
        /// expected document ends up either as a ZIP entry or as a Missing line.
        /// </summary>
        private async Task AddPdfFilesAsync(
            ZipOutputStream zip,
            int companyId,
            IEnumerable<FiscalDocument> documents,
            AccountingDeliveryPackageResult result,
            CancellationToken token)
        {
            // A system user scoped to the company is used for every lookup; a missing company
            // aborts the whole package.
            var user = new UsuarioBO { EmpresaID = companyId, UserID = Utils.SyncUserIDSistema, Login = "sistema" };
            var company = new EmpresasDb(user).SelectByID(companyId);
            if (company == null) throw new InvalidOperationException("Empresa não encontrada para geração do pacote contábil.");
            var imagePath = Path.Combine(_contentRoot, "wwwroot", "img");
            var barcodePath = PdfTemporaryStorage.EnsureDirectory("CodigosBarras") + Path.DirectorySeparatorChar;
            var expected = documents.ToArray();
            // A model's configuration is loaded only when that model appears in this batch;
            // otherwise it stays null.
            var config55 = expected.Any(item => item.Model == 55)
                ? new ConfiguracoesNF55(user).SelectByEmpresaID(companyId)
                : null;
            var config62 = expected.Any(item => item.Model == 62)
                ? new ConfiguracoesNF62(user).SelectByEmpresaID(companyId)
                : null;
            // Logo lookup failures are swallowed, so PDFs are still produced with an empty logo
            // source.
            var logo = string.Empty;
            try
            {
                var personalization = new ConfiguracoesPersonalizacao(user).SelectByEmpresaID();
                logo = InvoicePrintLogoHelper.ToEmbeddableImageSource(personalization?.Logo_Imagem, _contentRoot);
            }
            catch
            {
            }

            var context = new FiscalDocumentPrintContext
            {
                User = user,
                Company = company,
                Configuration55 = config55,
                Configuration62 = config62,
                Logo = logo,
                BarcodePath = barcodePath,
                ImagePath = imagePath,
            };
            // The render scope stays open across all model groups and is disposed when the method
            // returns.
            using var renderScope = PdfRenderScope.Begin(token);
            foreach (var group in expected.GroupBy(document => document.Model))
            {
                // Keyed by GUID; a duplicate GUID within one model would make ToDictionary throw
                // ArgumentException.
                var expectedByGuid = group.ToDictionary(document => document.Guid);
                // Records every GUID the generator answered, successfully or not, so the loop
                // below reports only documents that got no answer at all.
                var generated = new HashSet<Guid>();
                string batchError = null;
                try
                {
                    await foreach (var batch in FiscalDocumentExportService.GeneratePdfBatchesAsync(
                        context,
                        group.Key,
                        group.Select(document => document.Guid).ToArray(),
                        token))
                    {
                        foreach (var item in batch)
                        {
                            token.ThrowIfCancellationRequested();
                            // Results for GUIDs not requested in this group are ignored.
                            if (!expectedByGuid.TryGetValue(item.Guid, out var document)) continue;
                            generated.Add(item.Guid);
                            // A failed render is reported with its sanitized error. It is already
                            // marked as generated, so it is not reported a second time below.
                            if (!item.Success)
                            {
                                result.Missing.Add(ModelName(document.Model) + " " + DocumentLabel(document) + ": PDF indisponível (" + SafeMessage(item.Error) + ").");
                                continue;
                            }
                            var folder = document.Model == 55 ? "NFe55/PDF" : "NFCom62/PDF";
                            AddBytes(zip, folder + "/" + PdfName(document), item.Content, true);
                            result.FileCount++;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates, so BuildAsync deletes the partial file.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed native batch must not fail the whole ZIP; report any GUID
                    // that never enters the output stream.
                    batchError = SafeMessage(ex.Message);
                }

                // Unanswered documents get the batch exception message, or a generic
                // incomplete-data reason when the stream ended normally. For example, if 100 are
                // requested and an exception arrives after 60 results, 40 lines carry that
                // message.
                foreach (var document in group.Where(document => !generated.Contains(document.Guid)))
                {
                    var message = string.IsNullOrWhiteSpace(batchError)
                        ? "dados de impressão incompletos"
                        : batchError;
                    result.Missing.Add(ModelName(document.Model) + " " + DocumentLabel(document) + ": PDF indisponível (" + message + ").");
                }
                batchError = null;
            }
        }

        /// <summary>
        /// Builds the model scope from the company's plan rows, read as a system user; a null list
        /// counts as no plans and gives a scope with both models off.
        /// </summary>
        internal static AccountingDeliveryModelScope LoadContractedModels(int companyId)
        {
            var user = new UsuarioBO
            {
                EmpresaID = companyId,
                UserID = Utils.SyncUserIDSistema,
                Login = "sistema",
            };
            var plans = new EmpresasPlanosDb(user).SelectListByEmpresaID(companyId) ?? new List<EmpresasPlanos>();
            return ResolveContractedModels(plans);
        }

        /// <summary>
        /// Null entries are dropped, and a model is included when any plan matches it.
        /// </summary>
        private static AccountingDeliveryModelScope ResolveContractedModels(IEnumerable<EmpresasPlanos> plans)
        {
            var activePlans = (plans ?? Enumerable.Empty<EmpresasPlanos>())
                .Where(plan => plan != null)
                .ToArray();
            return new AccountingDeliveryModelScope
            {
                IncludeModel55 = activePlans.Any(plan => IsPlan(plan, 2, "NFE55", "NFE5565")),
                IncludeModel62 = activePlans.Any(plan => IsPlan(plan, 3, "NFE62")),
            };
        }

        /// <summary>
        /// Matches on the plan id or on a trimmed, case-insensitive plan type, so PlanoID 2 or
        /// TipoPlano " nfe5565 " both enable model 55.
        /// </summary>
        private static bool IsPlan(EmpresasPlanos plan, int planId, params string[] planTypes)
        {
            return plan.PlanoID == planId || planTypes.Any(type =>
                string.Equals((plan.TipoPlano ?? string.Empty).Trim(), type, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the sent documents issued in the competence month; when neither model is included
        /// it returns an empty list without opening a connection.
        /// </summary>
        private static List<FiscalDocument> LoadDocuments(
            int companyId,
            DateTime competence,
            bool includeModel55,
            bool includeModel62)
        {
            var commandText = BuildDocumentsQuery(includeModel55, includeModel62);
            if (string.IsNullOrWhiteSpace(commandText))
            {
                return new List<FiscalDocument>();
            }

            // The range runs from the first day of the competence month up to, but not including,
            // the first day of the next month. The day and time inside competence are ignored, and
            // December rolls into January of the following year.
            var start = new DateTime(competence.Year, competence.Month, 1);
            var end = start.AddMonths(1);
            using var cn = new SqlConnection(Connection.ResolveEffectiveConnectionString());
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandTimeout = 60;
            cmd.CommandText = commandText;
            cmd.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = companyId;
            cmd.Parameters.Add("@Inicio", SqlDbType.DateTime2).Value = start;
            cmd.Parameters.Add("@Fim", SqlDbType.DateTime2).Value = end;
            var list = new List<FiscalDocument>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Column indexes follow the SELECT order: model, GUID, number, cancelled flag,
                // key, cancellation protocol, CNPJ. Key and CNPJ keep only their digits, and a
                // NULL key from a note with no send row becomes an empty string.
                var key = Digits(rd.IsDBNull(4) ? null : rd.GetString(4));
                list.Add(new FiscalDocument
                {
                    Model = rd.GetInt32(0),
                    Guid = rd.GetGuid(1),
                    Number = Convert.ToInt32(rd.GetValue(2)),
                    Cancelled = !rd.IsDBNull(3) && rd.GetBoolean(3),
                    Key = key,
                    CancellationProtocol = rd.IsDBNull(5) ? null : rd.GetString(5),
                    Cnpj = Digits(rd.GetString(6)),
                });
            }
            return list;
        }

        /// <summary>
        /// Builds one SELECT per included model, joined by UNION ALL. Each SELECT takes only the
        /// latest send row per note through OUTER APPLY TOP (1) by descending ID, so a note with no
        /// send row still appears, with a NULL key and protocol. Returns an empty string when no
        /// model is included.
        /// </summary>
        private static string BuildDocumentsQuery(bool includeModel55, bool includeModel62)
        {
            var selects = new List<string>();
            if (includeModel55)
            {
                selects.Add(@"
SELECT 55 AS Modelo,n.GUID,n.Numero,n.Cancelado,e.Chave,e.ProtocoloCancelamento,emp.CNPJ
FROM dbo.NFModelo5565 n WITH (NOLOCK)
INNER JOIN dbo.Empresas emp WITH (NOLOCK) ON emp.EmpresaID=n.EmpresaID
OUTER APPLY (SELECT TOP (1) x.Chave,x.ProtocoloCancelamento FROM dbo.NFModelo5565_Envio x WITH (NOLOCK)
             WHERE x.NotaFiscalID=n.NotaFiscalID ORDER BY x.ID DESC) e
WHERE n.EmpresaID=@EmpresaID AND n.Modelo=55 AND n.Enviada=1 AND n.DataEmissao>=@Inicio AND n.DataEmissao<@Fim");
            }
            if (includeModel62)
            {
                selects.Add(@"
SELECT 62,n.GUID,n.NumeroNF,n.Cancelado,e.Chave,e.ProtocoloCancelamento,emp.CNPJ
FROM dbo.NFModelo62 n WITH (NOLOCK)
INNER JOIN dbo.Empresas emp WITH (NOLOCK) ON emp.EmpresaID=n.EmpresaID
OUTER APPLY (SELECT TOP (1) x.Chave,x.ProtocoloCancelamento FROM dbo.NFModelo62_Envio x WITH (NOLOCK)
             WHERE x.NotaFiscalID=n.NotaFiscalID ORDER BY x.ID DESC) e
WHERE n.EmpresaID=@EmpresaID AND n.Modelo=62 AND n.Enviada=1 AND n.DataEmissao>=@Inicio AND n.DataEmissao<@Fim");
            }

            return selects.Count == 0
                ? string.Empty
                : string.Join("\nUNION ALL\n", selects) + "\nORDER BY Modelo,Numero;";
        }

        /// <summary>
        /// Copies a file into a new entry. When the path is blank or missing it returns false
        /// without touching the archive, and callers treat that as a missing document.
        /// </summary>
        private static bool AddFile(ZipOutputStream zip, string entryName, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            // Encryption follows whether the archive has a password.
            var entry = NewEntry(entryName, new FileInfo(path).Length, zip.Password != null);
            zip.PutNextEntry(entry);
            using (var input = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan))
            {
                input.CopyTo(zip);
            }
            zip.CloseEntry();
            return true;
        }

        /// <summary>
        /// The encrypted flag takes effect only when the archive has a password.
        /// </summary>
        private static void AddBytes(ZipOutputStream zip, string entryName, byte[] bytes, bool encrypted)
        {
            var entry = NewEntry(entryName, bytes.Length, encrypted && zip.Password != null);
            zip.PutNextEntry(entry);
            zip.Write(bytes, 0, bytes.Length);
            zip.CloseEntry();
        }

        /// <summary>
        /// Backslashes become forward slashes in entry names, and AESKeySize 0 leaves the entry
        /// unencrypted.
        /// </summary>
        private static ZipEntry NewEntry(string name, long size, bool encrypted)
        {
            return new ZipEntry(name.Replace('\\', '/'))
            {
                DateTime = DateTime.Now,
                Size = size,
                AESKeySize = encrypted ? 256 : 0,
            };
        }

        /// <summary>
        /// Produces the Resumo.txt text: competence, requested content, counts for each included
        /// model, totals of included and missing files, then one line per absence.
        /// </summary>
        private static string BuildSummary(
            AccountingDeliveryClaim claim,
            AccountingDeliveryPackageResult result,
            AccountingDeliveryModelScope modelScope)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Envio mensal para contabilidade - SyncNFe");
            sb.AppendLine($"Competência: {claim.Competence:MM/yyyy}");
            sb.AppendLine($"Conteúdo solicitado: {ContentName(claim.ContentType)}");
            if (modelScope.IncludeModel55) sb.AppendLine($"NF-e modelo 55: {result.Notes55}");
            if (modelScope.IncludeModel62) sb.AppendLine($"NFCom modelo 62: {result.Notes62}");
            sb.AppendLine($"Arquivos incluídos: {result.FileCount}");
            sb.AppendLine($"Arquivos ausentes: {result.Missing.Count}");
            if (result.Missing.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Ausências:");
                foreach (var item in result.Missing) sb.AppendLine("- " + item);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A root supplied by the caller takes precedence over the one from Utils. Both are
        /// validated the same way, and the source label only shapes the error messages.
        /// </summary>
        private static string ResolveContentRoot(string configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                return ValidateContentRoot(configured, "informado pelo chamador");
            }

            return ValidateContentRoot(Utils.ResolveSystemContentRoot(), "resolvido pelo Utils");
        }

        /// <summary>
        /// Turns the path into an absolute one, requires the content root markers and makes sure
        /// FilesPrivate exists, wrapping each failure in InvalidOperationException.
        /// </summary>
        private static string ValidateContentRoot(string path, string source)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception innerException)
            {
                throw new InvalidOperationException(
                    "O content root " + source + " é inválido.",
                    innerException);
            }

            if (!IsSystemContentRoot(fullPath))
            {
                throw new InvalidOperationException(
                    "O content root " + source + " não aponta para o diretório System válido.");
            }

            try
            {
                Directory.CreateDirectory(Path.Combine(fullPath, "FilesPrivate"));
            }
            catch (Exception innerException)
            {
                throw new InvalidOperationException(
                    "Não foi possível criar ou acessar FilesPrivate no content root " + source + ".",
                    innerException);
            }

            return fullPath;
        }

        /// <summary>
        /// A directory counts as the content root when it contains wwwroot and either a Views
        /// folder or the project file.
        /// </summary>
        private static bool IsSystemContentRoot(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && Directory.Exists(path)
                && Directory.Exists(Path.Combine(path, "wwwroot"))
                && (Directory.Exists(Path.Combine(path, "Views"))
                    || File.Exists(Path.Combine(path, "SyncNFeSystem.csproj")));
        }

        /// <summary>
        /// Maps a stored relative path to a full path inside FilesPrivate. After normalization the
        /// path must start with the root plus a separator, compared case-insensitively. So "../x",
        /// an absolute path elsewhere, or an empty path that resolves to the root itself all throw
        /// UnauthorizedAccessException.
        /// </summary>
        public static string ResolvePrivateFile(string contentRoot, string relativePath)
        {
            var root = Path.GetFullPath(Path.Combine(ResolveContentRoot(contentRoot), "FilesPrivate"));
            var fullPath = Path.GetFullPath(Path.Combine(
                root,
                (relativePath ?? string.Empty).Replace('/', Path.DirectorySeparatorChar)));
            var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Caminho privado inválido.");
            }
            return fullPath;
        }

        private static bool IncludesXml(AccountingDeliveryContentType type) =>
            type == AccountingDeliveryContentType.Xml || type == AccountingDeliveryContentType.XmlAndPdf;

        private static bool IncludesPdf(AccountingDeliveryContentType type) =>
            type == AccountingDeliveryContentType.Pdf || type == AccountingDeliveryContentType.XmlAndPdf;

        /// <summary>
        /// Only a leading '&lt;' after whitespace is checked; the content is not parsed.
        /// </summary>
        private static bool LooksLikeXml(string value) =>
            !string.IsNullOrWhiteSpace(value) && value.TrimStart().StartsWith("<", StringComparison.Ordinal);

        /// <summary>
        /// Keeps only digit characters, e.g. "ab-12.3" becomes "123", and null becomes an empty
        /// string.
        /// </summary>
        private static string Digits(string value) => new(value?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());

        private static string MainXmlName(FiscalDocument item) =>
            (item.Model == 62 ? "NFCom_" : "NFe_") + item.Key + ".xml";

        /// <summary>
        /// The GUID keeps PDF names distinct when numbers repeat or are zero.
        /// </summary>
        private static string PdfName(FiscalDocument item) =>
            (item.Model == 62 ? "NFCom_" : "NFe_") + item.Number + "_" + item.Guid.ToString("N") + ".pdf";

        private static string ModelName(int model) => model == 62 ? "NFCom 62" : "NF-e 55";

        /// <summary>
        /// Uses the number when it is positive, otherwise the GUID in 32-digit form.
        /// </summary>
        private static string DocumentLabel(FiscalDocument item) =>
            item.Number > 0 ? "nº " + item.Number : item.Guid.ToString("N");

        /// <summary>
        /// Any other value, XmlAndPdf included, reads as XML + PDF.
        /// </summary>
        private static string ContentName(AccountingDeliveryContentType type) => type switch
        {
            AccountingDeliveryContentType.Pdf => "PDF",
            AccountingDeliveryContentType.Xml => "XML",
            _ => "XML + PDF",
        };

        /// <summary>
        /// Replaces line breaks with spaces, replaces the content root case-insensitively with a
        /// placeholder and cuts the text to 180 characters; a null message becomes a generic
        /// failure text.
        /// </summary>
        private string SafeMessage(string message)
        {
            var safe = (message ?? "falha não especificada").Replace('\r', ' ').Replace('\n', ' ');
            foreach (var protectedPath in new[] { _contentRoot })
            {
                if (!string.IsNullOrWhiteSpace(protectedPath))
                    safe = safe.Replace(protectedPath, "[diretório protegido]", StringComparison.OrdinalIgnoreCase);
            }
            return safe.Length <= 180 ? safe : safe[..180];
        }

        /// <summary>
        /// One row of the documents query; Key and Cnpj hold digits only.
        /// </summary>
        private sealed class FiscalDocument
        {
            public int Model { get; set; }
            public Guid Guid { get; set; }
            public int Number { get; set; }
            public bool Cancelled { get; set; }
            public string Key { get; set; }
            public string Cnpj { get; set; }
            public string CancellationProtocol { get; set; }
        }
    }
}
