/*
 * Defines the data shapes of a JSON snapshot manifest for legacy file imports, and a DateTime
 * converter that reads dates written either as ordinary ISO 8601 strings or as
 * "/Date(milliseconds)/" strings. The manifest holds a summary of import counters and one entry
 * per file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyncNFe;

internal sealed class LegacyV1ImportSummary
{
    public int SnapshotFiles { get; set; }
    public int ImportedFiles { get; set; }
    public int IdenticalFiles { get; set; }
    public int ConflictFiles { get; set; }
}

/// <summary>
/// SchemaVersion defaults to 1 and CreatedAtUtc to the moment of construction, so a fresh manifest
/// carries both without being set.
/// </summary>
internal sealed class LegacyV1SnapshotManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string MigrationId { get; set; } = string.Empty;
    public string SourceRoot { get; set; } = string.Empty;
    public string DestinationRoot { get; set; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public LegacyV1ImportSummary Summary { get; set; } = new LegacyV1ImportSummary();
    public List<LegacyV1SnapshotEntry> Files { get; set; } = new List<LegacyV1SnapshotEntry>();
}

internal sealed class LegacyV1SnapshotEntry
{
    public string Source { get; set; } = string.Empty;
    public string Snapshot { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Category { get; set; } = string.Empty;
}

internal sealed class LegacyV1DateTimeJsonConverter : JsonConverter<DateTime>
{
    private const string Prefix = "/Date(";
    private const string Suffix = ")/";

    public override DateTime Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numbers, nulls and objects are rejected before any string parsing.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("A data do arquivo legado deve ser uma string.");

        // Ordinary ISO 8601 strings are taken here, so the "/Date(...)/" handling below runs only
        // when this fails.
        if (reader.TryGetDateTime(out DateTime dataDireta))
            return dataDireta;

        string? valor = reader.GetString();
        if (valor is null)
            throw new JsonException("A data do arquivo legado não foi informada.");

        // Both markers must match exactly and case-sensitively; the two markers cannot overlap, so
        // the substring length below is never negative.
        if (!valor.StartsWith(Prefix, StringComparison.Ordinal)
            || !valor.EndsWith(Suffix, StringComparison.Ordinal))
        {
            throw new JsonException("A data do arquivo legado possui formato inválido.");
        }

        // For "/Date(1000)/" this takes "1000". For "/Date()/" it takes an empty string, and a
        // suffix such as "1000+0300" fails the integer parse; both throw.
        string milissegundos = valor.Substring(Prefix.Length, valor.Length - Prefix.Length - Suffix.Length);
        if (!long.TryParse(
                milissegundos,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long unixMilliseconds))
        {
            throw new JsonException("A data do arquivo legado possui milissegundos inválidos.");
        }

        try
        {
            // 1000 gives one second after the Unix epoch, converted to the machine's local time
            // zone. Milliseconds outside the DateTimeOffset range throw and are rewrapped as
            // JsonException.
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds).LocalDateTime;
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new JsonException("A data do arquivo legado está fora da faixa permitida.", exception);
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        DateTime value,
        JsonSerializerOptions options)
    {
        // Dates are always written in ISO 8601 form, which Read accepts through TryGetDateTime.
        writer.WriteStringValue(value);
    }
}
