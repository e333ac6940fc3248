/*
 * Enums for the fiscal console: the document model, the operation to run, and the range filter for
 * pending counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVia.Services.Fiscal;

public enum FiscalConsoleModel
{
    NFe55,
    NFCom62
}

public enum FiscalConsoleOperation
{
    Send,
    Cancel,
    Disablement,
    CorrectionLetter,
    Company
}

public enum FiscalPendingRange
{
    /// <summary>
    /// All is value zero, so it is the default when no range is set.
    /// </summary>
    All,
    UpTo20,
    Above20,
    Below20,
    From20To50,
    From51To100,
    From101To500,
    From501To1000,
    Above1000
}
