/*
 * Settings come from a JSON file whose top-level sections hold key/value pairs. The file is read
 * into a case-insensitive dictionary keyed "Secao:Chave" the first time any setting is asked for.
 * Texto, Inteiro and Logico look up one key, and an environment variable wins over the file's
 * value. The Infraestrutura properties call them on every read, so they see environment changes
 * made while the program runs. The emitter settings are built once into a SyncNFeSettings object,
 * and its values stay as they were at the first read of Emissor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Emissor.Core.Models;

namespace SyriVia
{
    public static partial class Utils
    {
        /// <summary>
        /// Settings of the system, read once from SyriVia.settings.json beside the program (sections
        /// Sistema, Infraestrutura and Emissor). An environment variable SYRIVIA__Secao__Chave,
        /// e.g. SYRIVIA__Infraestrutura__ConnectionString, overrides the file's value.
        /// </summary>
        public static class Configuracoes
        {
            public const string NomeArquivo = "SyriVia.settings.json";
            public const string PrefixoVariavelAmbiente = "SYRIVIA__";

            /// <summary>
            /// Lazy's default mode runs Carregar once, even with concurrent first reads. If the
            /// file is malformed, that first read throws, and the Lazy rethrows the same exception
            /// on every later read.
            /// </summary>
            private static readonly Lazy<Dictionary<string, string>> _valores =
                new Lazy<Dictionary<string, string>>(() => Carregar(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, NomeArquivo)));

            /// <summary>
            /// Reads the file into "Secao:Chave" keys; a missing file gives no values, so every
            /// setting takes its default.
            /// </summary>
            internal static Dictionary<string, string> Carregar(string caminho)
            {
                // OrdinalIgnoreCase lets "sistema:debug" find "Sistema:Debug". Keys that repeat or
                // differ only in case overwrite one another, and the last one in the file wins.
                var valores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(caminho))
                {
                    using (var documento = JsonDocument.Parse(File.ReadAllText(caminho)))
                    {
                        foreach (var secao in documento.RootElement.EnumerateObject())
                        {
                            // Only object sections become keys. A top-level scalar or array is
                            // skipped.
                            if (secao.Value.ValueKind != JsonValueKind.Object) continue;
                            foreach (var chave in secao.Value.EnumerateObject())
                            {
                                // Strings are stored without quotes. Numbers, booleans and nested
                                // objects or arrays keep their raw JSON text, so 30 becomes "30"
                                // and true becomes "true", which Inteiro and Logico can parse. A
                                // JSON null is stored as null, and Ler then falls back to the
                                // default.
                                valores[secao.Name + ":" + chave.Name] = chave.Value.ValueKind == JsonValueKind.String
                                    ? chave.Value.GetString()
                                    : chave.Value.ValueKind == JsonValueKind.Null ? null : chave.Value.GetRawText();
                            }
                        }
                    }
                }

                return valores;
            }

            /// <summary>The environment variable wins over the file; neither set gives the default.</summary>
            internal static string Texto(string secao, string chave, string padrao = "")
            {
                return Ler(_valores.Value, secao, chave, padrao);
            }

            internal static string Ler(Dictionary<string, string> valores, string secao, string chave, string padrao)
            {
                // For example, ("Infraestrutura", "ConnectionString") reads
                // SYRIVIA__Infraestrutura__ConnectionString. A variable that is set but empty is
                // not null, so it still wins and gives "".
                var variavel = Environment.GetEnvironmentVariable(PrefixoVariavelAmbiente + secao + "__" + chave);
                if (variavel != null) return variavel;
                return valores.TryGetValue(secao + ":" + chave, out var valor) && valor != null ? valor : padrao;
            }

            internal static int Inteiro(string secao, string chave, int padrao)
            {
                // Passing null as the default makes a missing key fail TryParse, so the integer
                // default applies. NumberStyles.Integer accepts " 45 " and "-3", but "4.5" falls
                // back to padrao.
                return int.TryParse(Texto(secao, chave, null), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var valor) ? valor : padrao;
            }

            internal static bool Logico(string secao, string chave, bool padrao)
            {
                var texto = Texto(secao, chave, null);
                // bool.TryParse takes "True" or "false" in any case. Otherwise "1" gives true and
                // "0" gives false. A missing key or any other text, such as "sim", gives padrao.
                return bool.TryParse(texto, out var valor) ? valor : texto == "1" || (texto != "0" && padrao);
            }

            /// <summary>Settings of the web system's infrastructure: database, certificate and realtime hosts.</summary>
            public static class Infraestrutura
            {
                /// <summary>
                /// Unset text settings give "", and TimeoutComandoSqlSegundos defaults to 30.
                /// </summary>
                public static string ConnectionString => Texto(nameof(Infraestrutura), nameof(ConnectionString));
                public static int TimeoutComandoSqlSegundos => Inteiro(nameof(Infraestrutura), nameof(TimeoutComandoSqlSegundos), 30);
                public static string CaminhoCertificado => Texto(nameof(Infraestrutura), nameof(CaminhoCertificado));
                public static string SenhaCertificado => Texto(nameof(Infraestrutura), nameof(SenhaCertificado));
                public static string ThumbprintCertificado => Texto(nameof(Infraestrutura), nameof(ThumbprintCertificado));
                public static string RaizCertificados => Texto(nameof(Infraestrutura), nameof(RaizCertificados));
                public static string RaizAuditoriaEmail => Texto(nameof(Infraestrutura), nameof(RaizAuditoriaEmail));
                public static string UrlFinanceiroRealtime => Texto(nameof(Infraestrutura), nameof(UrlFinanceiroRealtime));
                public static string SegredoFinanceiroRealtime => Texto(nameof(Infraestrutura), nameof(SegredoFinanceiroRealtime));
                public static string UrlCertificadoRealtime => Texto(nameof(Infraestrutura), nameof(UrlCertificadoRealtime));
                public static string SegredoCertificadoRealtime => Texto(nameof(Infraestrutura), nameof(SegredoCertificadoRealtime));
                public static string UrlContabilidadeRealtime => Texto(nameof(Infraestrutura), nameof(UrlContabilidadeRealtime));
                public static string SegredoContabilidadeRealtime => Texto(nameof(Infraestrutura), nameof(SegredoContabilidadeRealtime));
            }

            /// <summary>
            /// The certificate entries use flat keys such as CertificadoTipo inside the Emissor
            /// section. A nested object would be stored as raw JSON text, not as separate keys. The
            /// defaults are type "A1" and timeouts of 120 and 420 seconds.
            /// </summary>
            private static readonly Lazy<SyncNFeSettings> _emissor = new Lazy<SyncNFeSettings>(() => new SyncNFeSettings
            {
                AtualizacaoAutomatica = Logico(nameof(Emissor), nameof(SyncNFeSettings.AtualizacaoAutomatica), false),
                UrlAtualizacao = Texto(nameof(Emissor), nameof(SyncNFeSettings.UrlAtualizacao)),
                UrlSite = Texto(nameof(Emissor), nameof(SyncNFeSettings.UrlSite)),
                UrlSiteEsqueciSenha = Texto(nameof(Emissor), nameof(SyncNFeSettings.UrlSiteEsqueciSenha)),
                UrlSiteAjuda = Texto(nameof(Emissor), nameof(SyncNFeSettings.UrlSiteAjuda)),
                UrlApi = Texto(nameof(Emissor), nameof(SyncNFeSettings.UrlApi)),
                AtualizacaoTimeoutSegundos = Inteiro(nameof(Emissor), nameof(SyncNFeSettings.AtualizacaoTimeoutSegundos), 120),
                FinalizacaoNFComTimeoutSegundos = Inteiro(nameof(Emissor), nameof(SyncNFeSettings.FinalizacaoNFComTimeoutSegundos), 420),
                Sistema = Texto(nameof(Emissor), nameof(SyncNFeSettings.Sistema)),
                Password = Texto(nameof(Emissor), nameof(SyncNFeSettings.Password)),
                Certificado = new CertificadoSettings
                {
                    Tipo = Texto(nameof(Emissor), "CertificadoTipo", "A1"),
                    CaminhoPfx = Texto(nameof(Emissor), "CertificadoCaminhoPfx"),
                    SenhaPfx = Texto(nameof(Emissor), "CertificadoSenhaPfx")
                }
            });

            /// <summary>The desktop emitter's settings (API and update addresses, API key parts).</summary>
            public static SyncNFeSettings Emissor => _emissor.Value;
        }
    }
}
