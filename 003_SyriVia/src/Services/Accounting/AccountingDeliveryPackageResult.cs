/*
 * Holds a package's path, optional size, per-model note counts, file count and a missing list.
 * Missing is get-only but mutable. HasNotes and HasFiles derive from the counts.
 */
using System.Collections.Generic;

namespace SyriVia.Services.Accounting
{
    public sealed class AccountingDeliveryPackageResult
    {
        public string RelativePath { get; set; }
        public long? Length { get; set; }
        public int Notes55 { get; set; }
        public int Notes62 { get; set; }
        public int FileCount { get; set; }
        public List<string> Missing { get; } = new();
        public bool HasNotes => (Notes55 + Notes62) > 0;
        public bool HasFiles => FileCount > 0;
    }
}
