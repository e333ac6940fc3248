using System;
using System.IO;
using System.Text;

namespace SyriVia
{
    /// <summary>
    /// Members of newer .NET that the code calls and net48 lacks, as extension members so the
    /// calls stay as written.
    /// </summary>
    internal static class Net48Extensions
    {
        extension(Path)
        {
            /// <summary>
            /// True for a path that does not depend on the current drive or directory: rooted, and
            /// neither root-relative ("\x") nor drive-relative ("C:x").
            /// </summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return false;
                string root = Path.GetPathRoot(path);
                if (Path.DirectorySeparatorChar == '/') return root.StartsWith("/", StringComparison.Ordinal);
                return root.StartsWith(@"\\", StringComparison.Ordinal) || root.StartsWith("//", StringComparison.Ordinal)
                    || (root.Length >= 3 && root[1] == ':' && (root[2] == '\\' || root[2] == '/'));
            }
        }

        extension(string texto)
        {
            /// <summary>Replaces every occurrence of oldValue found with the given comparison.</summary>
            public string Replace(string oldValue, string newValue, StringComparison comparisonType)
            {
                if (oldValue == null) throw new ArgumentNullException(nameof(oldValue));
                if (oldValue.Length == 0) throw new ArgumentException("O valor a substituir não pode ser vazio.", nameof(oldValue));
                var sb = new StringBuilder();
                int inicio = 0, posicao;
                while ((posicao = texto.IndexOf(oldValue, inicio, comparisonType)) >= 0)
                {
                    sb.Append(texto, inicio, posicao - inicio).Append(newValue);
                    inicio = posicao + oldValue.Length;
                }
                return sb.Append(texto, inicio, texto.Length - inicio).ToString();
            }
        }
    }
}
