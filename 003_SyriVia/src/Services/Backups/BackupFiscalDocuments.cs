/*
 * Collects the files for a fiscal document backup. It renders PDFs in streamed batches, resolves
 * the main and cancellation XML through FiscalDocumentExportService, and finds correction XML
 * files by probing candidate paths. The print context is built on the first PDF request and reused
 * after that; the XML lookups never use it. The model number given to the constructor picks which
 * configuration is loaded and goes into every XML reference.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Configuracoes;
using SyriVia.Services.Invoices;
using SyriVia.Services.XmlFiscal;
using System.Xml;

namespace SyriVia.Services.Backups;

public sealed class BackupFiscalDocuments : IBackupFiscalDocuments
{
    readonly int model;
    readonly string contentRoot;
    readonly string storageRoot;
    /// <summary>
    /// Lazy defers the company and configuration queries until Pdfs first reads Value. If
    /// CreateContext throws, Lazy caches the exception, so later reads throw it again.
    /// </summary>
    readonly Lazy<FiscalDocumentPrintContext> context;

    public BackupFiscalDocuments(int company, int model, string contentRoot, string storageRoot)
    {
        this.model = model;
        this.contentRoot = contentRoot;
        this.storageRoot = storageRoot;
        context = new(() => CreateContext(company));
    }

    FiscalDocumentPrintContext CreateContext(int companyId)
    {
        // Every lookup that follows runs as this system user, scoped to companyId.
        var user = new UsuarioBO { EmpresaID = companyId, UserID = Utils.SyncUserIDSistema, Login = "sistema" };
        var empresa = new Empresas(user).SelectByID(companyId) ?? throw new InvalidOperationException("Empresa não encontrada.");
        var personalization = new ConfiguracoesPersonalizacao(user).SelectByEmpresaID();
        // Only the configuration for the current model is loaded. For any model other than 55 or
        // 62, both stay null.
        return new FiscalDocumentPrintContext
        {
            User = user,
            Company = empresa,
            Configuration55 = model == 55 ? new ConfiguracoesNF55(user).SelectByEmpresaID(companyId) : null,
            Configuration62 = model == 62 ? new ConfiguracoesNF62(user).SelectByEmpresaID(companyId) : null,
            Logo = InvoicePrintLogoHelper.ToEmbeddableImageSource(personalization?.Logo_Imagem, contentRoot),
            ImagePath = Path.Combine(contentRoot, "wwwroot", "img"),
            BarcodePath = SyncNFe_PDF.PdfTemporaryStorage.EnsureDirectory("CodigosBarras") + Path.DirectorySeparatorChar
        };
    }

    public async Task<IReadOnlyList<FiscalDocumentPdfResult>> Pdfs(IReadOnlyList<BackupFiscalNote> notes, CancellationToken token)
    {
        var result = new List<FiscalDocumentPdfResult>();
        // The scope is opened before enumeration and disposed after all batches are collected, so
        // it covers the whole generation.
        using var scope = SyncNFe_PDF.PdfRenderScope.Begin(token);
        await foreach (var batch in FiscalDocumentExportService.GeneratePdfBatchesAsync(
            context.Value,
            model,
            notes.Select(n => n.Guid).ToArray(),
            token))
        {
            // Batches are appended in the order the generator yields them.
            result.AddRange(batch);
        }

        return result;
    }

    /// <summary>
    /// Shared by Xml and Cancellation so both resolve against the same model, CNPJ and key.
    /// </summary>
    FiscalDocumentXmlReference Reference(BackupFiscalNote n) => new()
    {
        Model = model,
        Cnpj = n.Cnpj,
        Key = n.Key
    };

    public string Xml(BackupFiscalNote n)
        => FiscalDocumentExportService.ResolveXml(Reference(n), contentRoot, storageRoot);

    public string? Cancellation(BackupFiscalNote n)
        => FiscalDocumentExportService.ResolveCancellationXml(Reference(n), contentRoot, storageRoot);

    public string? Correction(BackupFiscalNote n, BackupFiscalCorrection c)
    {
        // Candidate names are tried in this order. The last two carry no sequence number, but each
        // file is still validated against c.SequenciaEvento.
        string[] names =
        {
            $"CCE{n.Key}_CARTACORRECAO_{c.SequenciaEvento}.xml",
            $"CARTACORRECAO_{n.Key}_{c.SequenciaEvento}.xml",
            $"CARTACORRECAO_{n.Key}.xml",
            $"CCE{n.Key}_CARTACORRECAO.xml"
        };
        // Search roots always come from XmlFiscalModelo.NFe55, whatever the model field holds. The
        // loop goes root by root, "xmls" before "guarda", and the first file that validates wins.
        foreach (var root in XmlFiscalPathResolver.GetDownloadSearchRoots(XmlFiscalModelo.NFe55, contentRoot, storageRoot))
            foreach (var folder in new[] { "xmls", "guarda" })
                foreach (var name in names)
                {
                    var path = BackupFiscalStorage.Under(root, Path.Combine(folder, n.Cnpj, name));
                    if (!File.Exists(path)) continue;
                    // A file that fails with XmlException or InvalidDataException is skipped and
                    // the search goes on; any other exception propagates.
                    try { BackupFiscalStorage.ValidateXml(path, n.Key, "CartaCorrecao", c.SequenciaEvento); return path; }
                    catch (XmlException) { } catch (InvalidDataException) { }
                }
        // Reached when no candidate exists or none validates.
        return null;
    }
}
