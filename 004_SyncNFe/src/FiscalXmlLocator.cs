/*
 * Looks for the XML file of one fiscal note under a model root, trying several places in a fixed
 * order within a single time budget. It first tries the paths the caller registered, accepting
 * them only inside this note's attempt folder. Next it tries model-specific file names in the
 * attempt folder and the company xmls folder, then in guarda, portal and temp together with their
 * immediate subfolders. Last, it takes any XML whose name contains the key in the shared Temp/xml
 * folder. A candidate counts only if it is an existing .xml file inside the folder being searched,
 * is not the ignored path, and has no reparse point in itself or any ancestor folder. Bad input,
 * I/O errors and an expired budget all yield false rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SyncNFe
{
    internal static class FiscalXmlLocator
    {
        /// <summary>
        /// A 20-second budget that callers can pass as limite; TryLocalizar itself only uses the
        /// limite it is given.
        /// </summary>
        internal static readonly TimeSpan LimiteBuscaLocal = TimeSpan.FromSeconds(20);

        internal static bool TryLocalizar(
            string raizModelo,
            int modelo,
            string cnpj,
            long notaFiscalId,
            string chave,
            IEnumerable<string> caminhosRegistrados,
            TimeSpan limite,
            out string caminhoXml,
            string caminhoIgnorado = null)
        {
            // An empty out value means not found, and it is set before any early return.
            caminhoXml = string.Empty;

            string documento = SomenteNumeros(cnpj);
            string chaveFiscal = SomenteNumeros(chave);
            // The CNPJ and the key are reduced to digits before the length checks, so a key
            // written with spaces still counts as 44 digits.
            if (string.IsNullOrWhiteSpace(raizModelo) || documento.Length != 14
                || notaFiscalId <= 0 || chaveFiscal.Length != 44 || limite <= TimeSpan.Zero)
            {
                return false;
            }

            string raiz;
            string tentativa;
            string ignorado;
            // Path.GetFullPath throws on malformed paths, and that is reported as not found.
            try
            {
                raiz = Path.GetFullPath(raizModelo);
                // For example, note 123 of CNPJ 12345678000190 gives
                // <root>/tentativas/12345678000190/123, the only folder where registered paths are
                // accepted.
                tentativa = Path.GetFullPath(Path.Combine(raiz, "tentativas", documento, notaFiscalId.ToString()));
                ignorado = string.IsNullOrWhiteSpace(caminhoIgnorado)
                    ? string.Empty
                    : Path.GetFullPath(caminhoIgnorado);
            }
            catch
            {
                return false;
            }

            // A single stopwatch runs across every stage, so limite caps the whole search, not
            // each folder.
            var stopwatch = Stopwatch.StartNew();
            foreach (string registrado in caminhosRegistrados ?? Enumerable.Empty<string>())
            {
                if (TempoEsgotado(stopwatch, limite)) return false;
                foreach (string candidato in MontarCaminhosExatosTentativa(raiz, tentativa, registrado))
                {
                    if (TempoEsgotado(stopwatch, limite)) return false;
                    if (!CaminhoIgnorado(candidato, ignorado) && ArquivoXmlPermitido(candidato, tentativa))
                    {
                        caminhoXml = candidato;
                        return true;
                    }
                }
            }

            // Registered paths were already tried above for any model, but the name-based search
            // stops here for an unknown model. Model 62 tries three names in order, while 55 and
            // 65 share the same pair.
            string[] nomes = modelo switch
            {
                55 => new[] { $"NFe_{chaveFiscal}.xml", $"procNFe_{chaveFiscal}.xml" },
                62 => new[] { $"NFcom_{chaveFiscal}.xml", $"NFCom_{chaveFiscal}.xml", $"NFe_{chaveFiscal}.xml" },
                65 => new[] { $"NFe_{chaveFiscal}.xml", $"procNFe_{chaveFiscal}.xml" },
                _ => Array.Empty<string>()
            };
            if (nomes.Length == 0) return false;

            // The attempt folder and xmls are searched only at their top level.
            if (TryEncontrarArquivoDireto(tentativa, nomes, ignorado, stopwatch, limite, out caminhoXml)) return true;

            string xmlsAtual = Path.Combine(raiz, "xmls", documento);
            if (TryEncontrarArquivoDireto(xmlsAtual, nomes, ignorado, stopwatch, limite, out caminhoXml)) return true;

            // guarda, portal and temp are also searched one subfolder level deep.
            if (TryEncontrarArquivoAteLotes(Path.Combine(raiz, "guarda", documento), nomes, ignorado, stopwatch, limite, out caminhoXml)) return true;
            if (TryEncontrarArquivoAteLotes(Path.Combine(raiz, "portal", documento), nomes, ignorado, stopwatch, limite, out caminhoXml)) return true;
            if (TryEncontrarArquivoAteLotes(Path.Combine(raiz, "temp", documento), nomes, ignorado, stopwatch, limite, out caminhoXml)) return true;

            // Last resort, not scoped to the company: the first .xml in enumeration order whose
            // name contains the key.
            return TryEncontrarPorChaveNoTemporarioCompartilhado(
                Path.Combine(raiz, "Temp", "xml"),
                chaveFiscal,
                ignorado,
                stopwatch,
                limite,
                out caminhoXml);
        }

        /// <summary>
        /// A rooted registered path is tried as is, and a relative one first under tentativas and
        /// then under the root. Each result is normalised and kept only if it lies inside the
        /// attempt folder, so ".." segments cannot reach outside it. The HashSet drops
        /// case-insensitive duplicates. GetFullPath sits in its own try block because C# does not
        /// allow yield return inside a try that has a catch clause.
        /// </summary>
        private static IEnumerable<string> MontarCaminhosExatosTentativa(
            string raiz,
            string pastaTentativa,
            string caminhoRegistrado)
        {
            if (string.IsNullOrWhiteSpace(caminhoRegistrado)) yield break;

            string[] candidatos = Path.IsPathRooted(caminhoRegistrado)
                ? new[] { caminhoRegistrado }
                : new[]
                {
                    Path.Combine(raiz, "tentativas", caminhoRegistrado),
                    Path.Combine(raiz, caminhoRegistrado)
                };

            var emitidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string candidato in candidatos)
            {
                string caminhoCompleto;
                try
                {
                    caminhoCompleto = Path.GetFullPath(candidato);
                }
                catch
                {
                    continue;
                }

                if (CaminhoEstaDentro(caminhoCompleto, pastaTentativa) && emitidos.Add(caminhoCompleto))
                {
                    yield return caminhoCompleto;
                }
            }
        }

        /// <summary>
        /// The names are tried in the order given, and the first file that passes every check wins.
        /// </summary>
        private static bool TryEncontrarArquivoDireto(
            string diretorio,
            IEnumerable<string> nomes,
            string caminhoIgnorado,
            Stopwatch relogio,
            TimeSpan limite,
            out string caminhoXml)
        {
            caminhoXml = string.Empty;
            if (TempoEsgotado(relogio, limite) || !DiretorioPermitido(diretorio)) return false;

            foreach (string nome in nomes)
            {
                if (TempoEsgotado(relogio, limite)) return false;
                string candidato = Path.Combine(diretorio, nome);
                if (CaminhoIgnorado(candidato, caminhoIgnorado)) continue;
                if (ArquivoXmlPermitido(candidato, diretorio))
                {
                    caminhoXml = candidato;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the folder itself first, then each immediate subfolder, without recursing
        /// further. An I/O error while listing subfolders ends the search with false.
        /// </summary>
        private static bool TryEncontrarArquivoAteLotes(
            string diretorio,
            IEnumerable<string> nomes,
            string caminhoIgnorado,
            Stopwatch relogio,
            TimeSpan limite,
            out string caminhoXml)
        {
            if (TryEncontrarArquivoDireto(diretorio, nomes, caminhoIgnorado, relogio, limite, out caminhoXml))
            {
                return true;
            }

            if (TempoEsgotado(relogio, limite) || !DiretorioPermitido(diretorio)) return false;

            try
            {
                foreach (string lote in Directory.EnumerateDirectories(diretorio, "*", SearchOption.TopDirectoryOnly))
                {
                    if (TempoEsgotado(relogio, limite)) return false;
                    if (DiretorioPermitido(lote)
                        && TryEncontrarArquivoDireto(lote, nomes, caminhoIgnorado, relogio, limite, out caminhoXml))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            // Clears the out value that the failed per-subfolder calls left behind.
            caminhoXml = string.Empty;
            return false;
        }

        /// <summary>
        /// Only the file name is matched, so a file whose content holds the key but whose name does
        /// not is never found.
        /// </summary>
        private static bool TryEncontrarPorChaveNoTemporarioCompartilhado(
            string diretorio,
            string chave,
            string caminhoIgnorado,
            Stopwatch relogio,
            TimeSpan limite,
            out string caminhoXml)
        {
            caminhoXml = string.Empty;
            if (TempoEsgotado(relogio, limite) || !DiretorioPermitido(diretorio)) return false;

            try
            {
                foreach (string arquivo in Directory.EnumerateFiles(diretorio, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    if (TempoEsgotado(relogio, limite)) return false;
                    if (!Path.GetFileName(arquivo).Contains(chave, StringComparison.OrdinalIgnoreCase)
                        || CaminhoIgnorado(arquivo, caminhoIgnorado)
                        || !ArquivoXmlPermitido(arquivo, diretorio))
                    {
                        continue;
                    }

                    caminhoXml = arquivo;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Walks from the folder up to the filesystem root, so a data path lying under any symbolic
        /// link or junction makes every folder below it unusable.
        /// </summary>
        private static bool DiretorioPermitido(string diretorio)
        {
            try
            {
                if (!Directory.Exists(diretorio)) return false;
                var atual = new DirectoryInfo(Path.GetFullPath(diretorio));
                while (atual != null)
                {
                    if ((atual.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    atual = atual.Parent;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A file passes only if it lies inside diretorioPermitido, has a .xml extension, exists,
        /// and neither it nor any ancestor folder is a reparse point. Any exception counts as a
        /// rejection.
        /// </summary>
        private static bool ArquivoXmlPermitido(string arquivo, string diretorioPermitido)
        {
            try
            {
                string arquivoCompleto = Path.GetFullPath(arquivo);
                string diretorioCompleto = Path.GetFullPath(diretorioPermitido);

                if (!CaminhoEstaDentro(arquivoCompleto, diretorioCompleto)
                    || !string.Equals(Path.GetExtension(arquivoCompleto), ".xml", StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(arquivoCompleto))
                {
                    return false;
                }

                if ((File.GetAttributes(arquivoCompleto) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                var diretoriosVerificados = new FileInfo(arquivoCompleto).Directory;
                while (diretoriosVerificados != null)
                {
                    if ((diretoriosVerificados.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    diretoriosVerificados = diretoriosVerificados.Parent;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trailing separators are trimmed and exactly one is added back, so the check works on
        /// whole folder names. For example, folder .../xml does not contain .../xmls/a.xml, because
        /// the prefix .../xml/ does not match. The folder itself also counts as inside.
        /// </summary>
        private static bool CaminhoEstaDentro(string caminho, string diretorio)
        {
            string caminhoCompleto = Path.GetFullPath(caminho);
            string diretorioCompleto = Path.GetFullPath(diretorio)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefixo = diretorioCompleto + Path.DirectorySeparatorChar;

            return string.Equals(caminhoCompleto, diretorioCompleto, StringComparison.OrdinalIgnoreCase)
                || caminhoCompleto.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// caminhoIgnorado is already a full path (see TryLocalizar), and an empty value ignores
        /// nothing.
        /// </summary>
        private static bool CaminhoIgnorado(string caminho, string caminhoIgnorado)
        {
            return !string.IsNullOrWhiteSpace(caminhoIgnorado)
                && string.Equals(Path.GetFullPath(caminho), caminhoIgnorado, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reaching the limit exactly already counts as expired.
        /// </summary>
        private static bool TempoEsgotado(Stopwatch relogio, TimeSpan limite)
        {
            return relogio.Elapsed >= limite;
        }

        /// <summary>
        /// char.IsDigit also accepts non-ASCII Unicode decimal digits, which are kept as they are.
        /// </summary>
        private static string SomenteNumeros(string valor)
        {
            return new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
        }
    }
}
