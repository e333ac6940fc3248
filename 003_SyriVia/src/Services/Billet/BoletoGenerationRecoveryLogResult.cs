/*
 * Holds whether a recovery log reached a file and the database, its path and error.
 */
using Newtonsoft.Json;

namespace SyriVia.Services.Billet
{
    internal sealed class BoletoGenerationRecoveryLogResult
    {
        public bool FileSaved { get; set; }

        public bool DatabaseLogSaved { get; set; }

        public string FilePath { get; set; }

        public string Error { get; set; }
    }
}
