// Stand-in converter program of the OpenHtmlToPdf replacement (the package is served by no registry).
// 002_SyncNFePDF extracts it from OpenHtmlToPdf.dll and runs it (under Mono): standard input carries, in
// Base64, the JSON {Html, GlobalSettings, ObjectSettings}; the PDF goes to the file GlobalSettings["out"].
// The rendering is handed on to Debian's wkhtmltopdf; a failure exits non-zero with its message in Base64
// on standard error.
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace OpenHtmlToPdf.WkHtmlToPdf
{
    internal static class Program
    {
        private const string WkHtmlToPdf = "/usr/bin/wkhtmltopdf";

        private static readonly Dictionary<string, string> GlobalOptions = new Dictionary<string, string>
        {
            ["documentTitle"] = "--title",
            ["orientation"] = "--orientation",
            ["size.paperSize"] = "--page-size",
            ["size.width"] = "--page-width",
            ["size.height"] = "--page-height",
            ["margin.top"] = "--margin-top",
            ["margin.bottom"] = "--margin-bottom",
            ["margin.left"] = "--margin-left",
            ["margin.right"] = "--margin-right",
        };

        private static int Main()
        {
            try
            {
                ConversionSource source;
                using (var json = new MemoryStream(Convert.FromBase64String(Console.In.ReadToEnd().Trim())))
                {
                    source = (ConversionSource)new DataContractJsonSerializer(typeof(ConversionSource)).ReadObject(json);
                }

                var arguments = new List<string> { "--quiet" };
                string output = null;
                // Only the global and object keys listed here are turned into wkhtmltopdf
                // command-line switches, and any other key stops the conversion with
                // NotSupportedException before wkhtmltopdf starts; the library's own converter
                // instead passes each setting by name to the wkhtmltox settings API, so keys that
                // work with the real package can fail in this stub.
                foreach (var setting in source.GlobalSettings ?? new Dictionary<string, string>())
                {
                    if (setting.Key == "out") output = setting.Value;
                    else if (GlobalOptions.TryGetValue(setting.Key, out var option)) arguments.AddRange(new[] { option, setting.Value });
                    else if (setting.Key == "outline") arguments.Add(IsTrue(setting.Value) ? "--outline" : "--no-outline");
                    else if (setting.Key == "useCompression") { if (!IsTrue(setting.Value)) arguments.Add("--no-pdf-compression"); }
                    else throw new NotSupportedException("Configuração global não suportada pelo conversor: " + setting.Key);
                }
                foreach (var setting in source.ObjectSettings ?? new Dictionary<string, string>())
                {
                    if (setting.Key == "web.defaultEncoding") arguments.AddRange(new[] { "--encoding", setting.Value });
                    else if (setting.Key == "load.zoomFactor") arguments.AddRange(new[] { "--zoom", setting.Value });
                    else if (setting.Key == "web.enableIntelligentShrinking")
                        arguments.Add(IsTrue(setting.Value) ? "--enable-smart-shrinking" : "--disable-smart-shrinking");
                    else throw new NotSupportedException("Configuração de objeto não suportada pelo conversor: " + setting.Key);
                }
                if (string.IsNullOrEmpty(output)) throw new ArgumentException("Arquivo de saída não informado.");

                // Local files may be read only from the caller's temporary folder (where list images are
                // written); the HTML itself comes on standard input.
                var temp = Environment.GetEnvironmentVariable("TEMP");
                if (!string.IsNullOrEmpty(temp)) arguments.AddRange(new[] { "--allow", temp });
                arguments.AddRange(new[] { "-", output });

                var startInfo = new ProcessStartInfo(WkHtmlToPdf, string.Join(" ", arguments.Select(Quote)))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var ignored = process.StandardOutput.ReadToEndAsync();
                    var html = new UTF8Encoding(false).GetBytes(source.Html ?? string.Empty);
                    process.StandardInput.BaseStream.Write(html, 0, html.Length);
                    process.StandardInput.Close();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new IOException("wkhtmltopdf terminou com código " + process.ExitCode + ": " + error.Result.Trim());
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(exception.Message)));
                return 1;
            }
        }

        private static bool IsTrue(string value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>Double quotes, escaped as Mono splits a process's argument string on Unix.</summary>
        private static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            foreach (var character in value)
            {
                if (character == '"' || character == '\\' || character == '$' || character == '`') quoted.Append('\\');
                quoted.Append(character);
            }
            return quoted.Append('"').ToString();
        }

        [DataContract] private sealed class ConversionSource
        {
            [DataMember] public string Html { get; set; }
            [DataMember] public IDictionary<string, string> GlobalSettings { get; set; }
            [DataMember] public IDictionary<string, string> ObjectSettings { get; set; }
        }
    }
}
