/*
 * Builds the zip names and virtual paths used for stored fiscal files, and maps a virtual path
 * back to a disk path. It refuses any path that does not resolve under the Files folder of the
 * content root.
 */
using System;
using System.IO;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo62
{
    public static class ArquivoFiscalPathHelper
    {
        /// <summary>
        /// Monta o nome do arquivo no padrão {TIPO}_{AAAAMM}_{GUID}.zip.
        /// Ex.: GERAL_201607_10EE240BEA5C47C3B55B00D46AAECFC6.zip
        /// </summary>
        public static string BuildFileName(string tipo, int ano, int mes, Guid guid)
        {
            // Year is written in four digits, month in two, and the guid as 32 hex digits without
            // hyphens. For example, year 2020 and month 3 give X_202003_<guid>.zip.
            return $"{tipo}_{ano:0000}{mes:00}_{guid:N}.zip";
        }

        public static string BuildRelativePath(string pasta, string fileName)
        {
            // "Links virtuais" (sem /wwwroot)
            return "/Files/NFModelo62/" + pasta + "/" + fileName;
        }

        public static string ToPhysicalPath(string contentRootPath, string caminhoArquivo)
        {
            if (string.IsNullOrWhiteSpace(contentRootPath) || string.IsNullOrWhiteSpace(caminhoArquivo))
                return null;

            // "~/Files/NFModelo62/a/b.zip" and "\Files\NFModelo62\a\b.zip" both reduce to
            // Files/NFModelo62/a/b.zip before joining. A path whose ".." segments resolve outside
            // the Files folder's full path returns null.
            string rel = caminhoArquivo.Trim().Replace('\\', '/');
            if (rel.StartsWith("~/", StringComparison.Ordinal))
                rel = rel.Substring(1);

            rel = rel.TrimStart('/');

            if (!rel.StartsWith("Files/", StringComparison.OrdinalIgnoreCase))
                return null;

            string caminhoRelativoOs = rel.Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(contentRootPath, caminhoRelativoOs));
            string filesRoot = Path.GetFullPath(Path.Combine(contentRootPath, "Files"));

            if (!full.StartsWith(filesRoot, StringComparison.OrdinalIgnoreCase))
                return null;

            return full;
        }
    }
}
