using System.Diagnostics;

namespace Program.Tests;

/// <summary>
/// What a PDF made by the prints says: its text read back with poppler's pdftotext, and a folder of this
/// run's own for 002's converter (SYNCNFE_PDF_TEMP), so the converter extracted is the one just built.
/// </summary>
internal static class PdfTexto
{
    static PdfTexto()
    {
        var root = Path.Combine(Path.GetTempPath(), "syncnfe-pdf-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("SYNCNFE_PDF_TEMP", root);
    }

    /// <summary>Sets up the converter's folder; call before the first print of a test class.</summary>
    public static void Preparar() { }

    public static string Texto(byte[] pdf)
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, pdf);
            using var process = Process.Start(new ProcessStartInfo("pdftotext", "-layout \"" + file + "\" -")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            });
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return text;
        }
        finally { File.Delete(file); }
    }
}
