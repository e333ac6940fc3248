/*
 * Loads invoice print data in batches for model 62 and model 55/65 notes, one database round trip
 * per batch, with at most two batches being prepared at once. Each loader takes a slot and calls
 * ReadAsync with its per-note queries. ReadAsync checks the company and the GUID list, copies the
 * chosen notes into a temp table and rewrites each query to read from it, returning one DataTable
 * per query in the same order. The loaders map detail tables note by note, then header rows, and
 * build a GUID-keyed result. A shared set collects notes whose data failed to map, and those notes
 * are left out.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SyriVia.Services.Invoices;
public static class InvoicePrintDataBatchShared
{
    /// <summary>
    /// Allows two concurrent preparations; a third caller waits in WaitAsync until a lease is
    /// disposed.
    /// </summary>
    private static readonly SemaphoreSlim PreparationSlots = new(2, 2);
    /// <summary>
    /// Interlocked.Exchange lets only the first Dispose release the slot. Disposing twice therefore
    /// cannot push the count past two, which would make Release throw SemaphoreFullException.
    /// </summary>
    private sealed class Lease : IDisposable { private int _released; public void Dispose(){ if(Interlocked.Exchange(ref _released,1)==0) PreparationSlots.Release(); } }
    /// <summary>
    /// If the token is cancelled while waiting, WaitAsync throws before a lease exists, so nothing
    /// needs releasing.
    /// </summary>
    public static async Task<IDisposable> AcquirePreparationSlotAsync(CancellationToken token)
    { await PreparationSlots.WaitAsync(token).ConfigureAwait(false); return new Lease(); }
    public static async Task<IReadOnlyDictionary<Guid, InvoicePrintData62>> Load62Async(UsuarioBO user, IReadOnlyList<Guid> guids, CancellationToken token)
    {
        using var _ = await AcquirePreparationSlotAsync(token).ConfigureAwait(false);
        // Starts after the slot is taken, so the recorded time leaves out the wait but covers the
        // query and all mapping below.
        var started = Stopwatch.StartNew();
        var reader = new NFModelo62GetNFe();
        // Table indices follow this array: 0 header, 1 items, 2 ICMS, 3 PIS/COFINS, 4 retentions,
        // 5 interstate, 6 FUST, 7 IBS/CBS. If the IBS/CBS table is missing, the ELSE branch
        // returns an empty set with a NotaFiscalID column, so there are still eight tables.
        using var ds = await ReadAsync(user, guids, nameof(NFModelo62), new[]
        {
            new NFModelo62(user).BuildHeader62PrintQuery(),
            new NFModelo62_Itens(user).BuildItems62PrintQuery(),
            new NFModelo62_Itens_ICMS(user).BuildIcms62PrintQuery(),
            new NFModelo62_itens_PIS_COFINS(user).BuildPisCofins62PrintQuery(),
            "SELECT ID, GUID, NFItenID, NotaFiscalID, Tipo, PIS_Retencao, COFINS_Retencao, CSLL_Retencao, Base_IRRF_Retencao, IRRF_Retencao\n              FROM NFModelo62_itens_RetTrib WITH (NOLOCK) WHERE NotaFiscalID = @NotaFiscalID",
            reader.BuildInterstate62PrintQuery(), reader.BuildFust62PrintQuery(),
            "IF OBJECT_ID('dbo.NFModelo62_Itens_IBSCBS') IS NOT NULL BEGIN " + reader.BuildIbs62PrintQuery() + "; END ELSE SELECT CAST(NULL AS bigint) AS NotaFiscalID WHERE 1 = 0"
        }, token).ConfigureAwait(false);
        // Filled by every MapByNote call and by the header loop; any note placed here gets no
        // entry at all, not a partial one.
        var invalid = new HashSet<long>();
        var items = MapByNote(ds.Tables[1], NFModelo62_Itens.MapItems62PrintRows, invalid);
        // Arguments are matched by position, not table index: retentions (table 4) are passed
        // after interstate (5) and FUST (6).
        NFModelo62PrintItemEnricher.Attach(items, MapByNote(ds.Tables[2], NFModelo62_Itens_ICMS.MapIcms62PrintRows, invalid),
            MapByNote(ds.Tables[3], NFModelo62_itens_PIS_COFINS.MapPisCofins62PrintRows, invalid),
            MapByNote(ds.Tables[5], NFModelo62GetNFe.MapInterstate62PrintRows, invalid),
            MapByNote(ds.Tables[6], NFModelo62GetNFe.MapFust62PrintRows, invalid),
            MapByNote(ds.Tables[4], rows => rows.Rows.Cast<DataRow>().Select(NFModelo62_itens_RetTrib.MapRow).ToList(), invalid),
            MapByNote(ds.Tables[7], NFModelo62GetNFe.MapIbs62PrintRows, invalid));
        // A note with no item rows gets an empty sequence from the lookup, not an exception.
        var byNote = items.ToLookup(x => x.NotaFiscalID);
        var result = new Dictionary<Guid, InvoicePrintData62>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            token.ThrowIfCancellationRequested();
            var guid = (Guid)row["GUID"];
            // Skips a GUID already added and any note marked invalid while its detail rows were
            // mapped.
            if (result.ContainsKey(guid) || invalid.Contains(Convert.ToInt64(row["NotaFiscalID"]))) continue;
            // A header that fails to map marks its note invalid. Other exception types propagate
            // and fail the whole batch.
            try { var header = NFModelo62.MapHeader62PrintRow(row); result.Add(guid, new InvoicePrintData62 { Note = header, Items = byNote[header.NotaFiscalID].ToList() }); }
            catch (Exception ex) when (IsInvalidData(ex)) { invalid.Add(Convert.ToInt64(row["NotaFiscalID"])); }
        }
        // The batch timing goes on the first entry only, as one figure for all notes.
        if (result.Count > 0) result.Values.First().DatabaseMilliseconds = started.ElapsedMilliseconds;
        return result;
    }
    /// <summary>
    /// These exception types count as bad row data for a single note; anything else ends the load.
    /// </summary>
    private static bool IsInvalidData(Exception ex) => ex is FormatException or InvalidCastException or OverflowException or ArgumentException;
    /// <summary>
    /// Maps each note's rows on their own, so one bad note does not lose the rest. Example: rows
    /// for notes 10, 10 and 11 form two groups. If mapping 11 throws FormatException, 11 goes into
    /// invalid and both rows for 10 are kept.
    /// </summary>
    private static List<T> MapByNote<T>(DataTable source, Func<DataTable, List<T>> map, HashSet<long> invalid)
    {
        var result = new List<T>();
        foreach (var group in source.Rows.Cast<DataRow>().GroupBy(row => Convert.ToInt64(row["NotaFiscalID"])))
        using (var rows = source.Clone())
        {
            // Clone copies only the schema, so the mapper sees a table holding this note's rows
            // alone.
            foreach (var row in group) rows.ImportRow(row);
            // A null result from the mapper counts as no rows.
            try { result.AddRange(map(rows) ?? new List<T>()); } catch (Exception ex) when (IsInvalidData(ex)) { invalid.Add(group.Key); }
        }
        return result;
    }
    /// <summary>
    /// Same flow as Load62Async with three tables: 0 header, 1 items, 2 charges.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, InvoicePrintData55>> Load55Async(UsuarioBO user, IReadOnlyList<Guid> guids, CancellationToken token)
    {
        using var _ = await AcquirePreparationSlotAsync(token).ConfigureAwait(false);
        var started = Stopwatch.StartNew();
        var header = new NFModelo5565(user);
        var items = new NFModelo5565_Itens(user);
        var charges = new NFModelo5565_Cobranca(user);
        using var ds = await ReadAsync(user, guids, nameof(NFModelo5565), new[] { header.BuildHeader55PrintQuery(), items.BuildItems55PrintQuery(), charges.BuildCharges55PrintQuery() }, token).ConfigureAwait(false);
        var result = new Dictionary<Guid, InvoicePrintData55>();
        var invalid = new HashSet<long>();
        var byNoteItems = MapByNote(ds.Tables[1], NFModelo5565_Itens.MapItems55PrintRows, invalid).ToLookup(x => x.NotaFiscalID);
        var byNoteCharges = MapByNote(ds.Tables[2], NFModelo5565_Cobranca.MapCharges55PrintRows, invalid).ToLookup(x => x.NotaFiscalID);
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            token.ThrowIfCancellationRequested();
            var guid = (Guid)row["GUID"];
            if (result.ContainsKey(guid) || invalid.Contains(Convert.ToInt64(row["NotaFiscalID"]))) continue;
            try
            {
                var note = NFModelo5565.MapHeader55PrintRow(row);
                result.Add(guid, new InvoicePrintData55 { Note = note, Items = byNoteItems[note.NotaFiscalID].ToList(), Charges = byNoteCharges[note.NotaFiscalID].ToList() });
            }
            catch (Exception ex) when (IsInvalidData(ex)) { invalid.Add(Convert.ToInt64(row["NotaFiscalID"])); }
        }
        if (result.Count > 0) result.Values.First().DatabaseMilliseconds = started.ElapsedMilliseconds;
        return result;
    }
    private static async Task<DataSet> ReadAsync(UsuarioBO user, IReadOnlyList<Guid> guids, string table, IReadOnlyList<string> queries, CancellationToken token)
    {
        // Throws for a null user or for an EmpresaID that is null or not positive, because a
        // lifted comparison with null gives false.
        if (user?.EmpresaID > 0 == false) throw new UnauthorizedAccessException();
        // Empty GUIDs and duplicates are dropped before the limit check. For example, [a, a,
        // Empty] becomes [a], which counts as one note.
        var distinct = (guids ?? Array.Empty<Guid>()).Where(g => g != Guid.Empty).Distinct().ToArray();
        if (distinct.Length == 0 || distinct.Length > 100) throw new ArgumentException("Selecione de 1 a 100 notas.", nameof(guids));
        using var connection = new SqlConnection(Connection.ResolveEffectiveConnectionString());
        using var command = connection.CreateCommand();
        command.CommandTimeout = 30;
        // One parameter per GUID, named @g0, @g1 and so on up to @gN-1.
        var parameters = distinct.Select((_, index) => "@g" + index).ToArray();
        // The temp table holds only the requested notes that belong to this company. Because the
        // GUIDs are distinct, a row count different from @Count means at least one GUID did not
        // match, and error 50001 is raised. The statements before the queries return no result
        // sets, so result i is queries[i].
        command.CommandText = $"""
SET NOCOUNT ON;
SELECT NotaFiscalID, GUID INTO #PrintSelection
FROM {table} WHERE EmpresaID = @EmpresaID AND GUID IN ({string.Join(",", parameters)});
IF (SELECT COUNT(*) FROM #PrintSelection) <> @Count
    THROW 50001, N'Uma ou mais notas não estão disponíveis para esta empresa.', 1;
CREATE UNIQUE CLUSTERED INDEX IX_PrintSelection ON #PrintSelection(NotaFiscalID);
{string.Join(";\n", queries.Select(ForSelection))}
""";
        command.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = user.EmpresaID.Value;
        command.Parameters.Add("@Count", SqlDbType.Int).Value = distinct.Length;
        for (var i = 0; i < distinct.Length; i++) command.Parameters.Add(parameters[i], SqlDbType.UniqueIdentifier).Value = distinct[i];
        // Cancelling the token cancels the running command. InvalidOperationException from Cancel
        // is swallowed so the callback never throws.
        using var cancellation = token.Register(() => { try { command.Cancel(); } catch (InvalidOperationException) { } });
        var ds = new DataSet();
        // On failure the DataSet is disposed. A pending cancellation wins over the SqlException it
        // caused. Error 50001 maps to UnauthorizedAccessException, number -2 maps to
        // TimeoutException, and any other SQL error becomes InvoicePrintDataBatchException.
        try
        {
            await connection.OpenAsync(token).ConfigureAwait(false);
            using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            for (var i = 0; i < queries.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var resultTable = new DataTable("Result" + i);
                // Load reads the current result set and moves the reader on to the next one, so
                // each pass stores one query's rows.
                resultTable.Load(reader);
                ds.Tables.Add(resultTable);
            }
            token.ThrowIfCancellationRequested();
            // On success the caller owns the DataSet and disposes it.
            return ds;
        }
        catch (SqlException ex) when (ex.Number == 50001) { ds.Dispose(); throw new UnauthorizedAccessException("Uma ou mais notas não estão disponíveis para esta empresa.", ex); }
        catch (SqlException ex) { ds.Dispose(); token.ThrowIfCancellationRequested(); if (ex.Number == -2) throw new TimeoutException("O carregamento das notas excedeu o tempo permitido.", ex); throw new InvoicePrintDataBatchException("Não foi possível carregar os dados das notas para impressão.", ex); }
        catch { ds.Dispose(); token.ThrowIfCancellationRequested(); throw; }
    }
    private static string ForSelection(string sql) => Regex.Replace(Regex.Replace(sql, @"=\s*@NotaFiscalID\b", "IN (SELECT NotaFiscalID FROM #PrintSelection)", RegexOptions.IgnoreCase), @"=\s*@GUID\b", "IN (SELECT GUID FROM #PrintSelection)", RegexOptions.IgnoreCase);
}
