using System;
using System.IO;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo62
{
    public static class ArquivoFiscalPathHelper
    {
        public static string BuildFileName(string tipo, int ano, int mes, Guid guid)
        {
            // With tipo "X", 2024 and 3 this gives "X_202403_" plus the GUID as 32 hex digits
            // without hyphens.
            return $"{tipo}_{ano:0000}{mes:00}_{guid:N}.zip";
        }

        public static string BuildRelativePath(string pasta, string fileName)
        {
            return "/Files/NFModelo62/" + pasta + "/" + fileName;
        }

        /// <summary>
        /// Returns the full path only when the path is under contentRootPath/Files; empty input,
        /// another root or a path that climbs out with ".." gives null.
        /// </summary>
        public static string ToPhysicalPath(string contentRootPath, string caminhoArquivo)
        {
            if (string.IsNullOrWhiteSpace(contentRootPath) || string.IsNullOrWhiteSpace(caminhoArquivo))
            {
                return null;
            }

            // Backslashes become slashes and a leading "~" is dropped, so "~\Files\a.zip" and
            // "/Files/a.zip" resolve alike.
            var normalizado = caminhoArquivo.Trim().Replace('\\', '/');
            if (normalizado.StartsWith("~/", StringComparison.Ordinal))
            {
                normalizado = normalizado.Substring(1);
            }

            var relativo = normalizado.TrimStart('/');
            if (!relativo.StartsWith("Files/", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var caminhoRelativoOs = relativo.Replace('/', Path.DirectorySeparatorChar);
            var candidato = Path.GetFullPath(Path.Combine(contentRootPath, caminhoRelativoOs));
            var pastaPermitida = Path.GetFullPath(Path.Combine(contentRootPath, "Files")) + Path.DirectorySeparatorChar;

            // The check runs on the resolved path, so "Files/../x" fails here even though it
            // passed the prefix test above; the allowed folder ends with a separator, so a sibling
            // folder whose name starts with "Files" fails too.
            if (!candidato.StartsWith(pastaPermitida, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return candidato;
        }
    }
}
