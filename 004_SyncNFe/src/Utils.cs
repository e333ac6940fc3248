/*
 * Gathers static helpers used across the emitter. They cover configuration-backed URLs, text
 * encryption through an injected service, a connectivity probe, URL joining, and field and digit
 * cleanup. It also writes XML files one at a time and builds XML elements. Initialize must receive
 * the encryption service before Encriptar or Decriptar is called. All writers of SaveXmlDocument
 * share one semaphore, and the HTTP client is a single shared instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using static SyriVia.Utils;
using Emissor.Infrastructure.Services;
using App = Emissor.Infrastructure.Services.ConfigManagerService;
using Emissor.Core.Interfaces;


namespace SyncNFe
{
    public class Utils
    {
        /// <summary>
        /// Serviço de criptografia injetado
        /// </summary>
        private static ICriptografiaService? _criptografiaService = null;

        /// <summary>
        /// A single-slot semaphore, so only one SaveXmlDocument call writes at a time in this
        /// process.
        /// </summary>
        private static readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One client is shared by every connectivity check, and a request gives up after 10
        /// seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// These properties read the current configuration on every access rather than caching a
        /// value.
        /// </summary>
        public static string URL_Atualizacao => Configuracoes.Emissor.UrlAtualizacao;
        public static string URL_SiteSync => Configuracoes.Emissor.UrlSite;
        public static string URL_SiteSyncEsqueciSenha => Configuracoes.Emissor.UrlSiteEsqueciSenha;
        public static string URL_SiteSyncAjuda => Configuracoes.Emissor.UrlSiteAjuda;
        public static string URL_Api => Configuracoes.Emissor.UrlApi;
        public static bool AtualizacaoAutomatica => Configuracoes.Emissor.AtualizacaoAutomatica;
        public static int AtualizacaoTimeoutSegundos => Configuracoes.Emissor.AtualizacaoTimeoutSegundos;
        public static string Sistema => Configuracoes.Emissor.Sistema;
        public static string Password => Configuracoes.Emissor.Password;

        /// <summary>
        /// Inicializa os serviços necessários
        /// </summary>
        public static void Initialize(ICriptografiaService criptografiaService)
        {
            _criptografiaService = criptografiaService;
        }

        public static string GetVersao()
        {
            return Application.ProductVersion;
        }


        #region Criptografia

        /// <summary>
        /// Encripta um texto utilizando ICriptografiaService.
        /// </summary>
        public static string Encriptar(string texto)
        {
            // The null-forgiving operator hides the precondition: if Initialize was not called
            // first, this dereferences null and throws.
            return _criptografiaService!.Encrypt(texto);
        }

        /// <summary>
        /// Decripta um texto utilizando ICriptografiaService.
        /// </summary>
        public static string Decriptar(string texto)
        {
            return _criptografiaService!.Decrypt(texto);
        }

        #endregion


        public static bool CheckForInternetConnection()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, "https://www.google.com");
                // Send throws only on network failure or timeout, so any HTTP response, including
                // an error status, counts as connected.
                using var response = _httpClient.Send(request);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string CombineUrl(string baseUrl, string relativePath)
        {
            var normalizedBase = (baseUrl ?? string.Empty).Trim();
            // Every leading slash is removed from the path, so the result has exactly one slash at
            // the join.
            var normalizedPath = (relativePath ?? string.Empty).Trim().TrimStart('/');

            if (string.IsNullOrWhiteSpace(normalizedBase))
            {
                // With a null or blank base, the result is a root-relative path, e.g. "v1/nfe"
                // becomes "/v1/nfe".
                return $"/{normalizedPath}";
            }

            if (!normalizedBase.EndsWith("/", StringComparison.Ordinal))
            {
                normalizedBase += "/";
            }

            return normalizedBase + normalizedPath;
        }



        public static string getCampo(string[] campos, int index, string padrao)
        {
            try
            {
                var campo = campos[index];
                // A null entry throws here and falls to the catch, like an out-of-range index.
                if (string.IsNullOrEmpty(campo.Trim()))
                    return padrao.Trim();
                return campo.Trim();
            }
            catch
            {
                // This is also reached when padrao is null and the field is blank, because
                // padrao.Trim() throws; null is then returned.
                return padrao;
            }
        }

        public static string ApplicationPath()
        {
            return ConfigManagerService.ApplicationPath();
        }

        public static string DataPath()
        {
            return ConfigManagerService.DataPath();
        }

        public static string LogsPath()
        {
            return ConfigManagerService.LogsPath();
        }

        public static string limpaNaoNumerico(string texto)
        {
            if (!string.IsNullOrEmpty(texto))
                return Regex.Replace(texto, @"\D", "");
            return "";
        }

        public static void SaveXmlDocument(XmlDocument doc, string fileName)
        {
            SaveXmlDocument(doc, fileName, false);
        }

        public static void SaveXmlDocument(XmlDocument doc, string fileName, bool indentado)
        {
            _saveLock.Wait();
            try
            {
                if (File.Exists(fileName))
                {
                    // Deleting the file first means a failed write leaves no file rather than the
                    // previous content.
                    File.Delete(fileName);
                }

                var settings = new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = indentado
                };

                // The writer is disposed at the end of the try block, so the file is closed before
                // the lock is released.
                using var writer = XmlWriter.Create(fileName, settings);
                doc.WriteTo(writer);
                writer.Flush();
            }
            finally
            {
                _saveLock.Release();
            }
        }

        public static void insertXmlElement(XmlDocument doc, XmlNode parent, string name, string value)
        {
            var child = doc.CreateElement(name);
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Trim();
                // A whitespace-only value trims to empty, leaving an empty element.
                child.InnerText = value;
            }

            if (parent == null)
                doc.AppendChild(child);
            else
                parent.AppendChild(child);
        }

        public static void insertIfNotEmpty(XmlDocument doc, XmlNode parent, string name, string value)
        {
            // Only null or empty is skipped, so a whitespace-only value still produces an empty
            // element.
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Trim();
                insertXmlElement(doc, parent, name, value);
            }
        }
    }
}
