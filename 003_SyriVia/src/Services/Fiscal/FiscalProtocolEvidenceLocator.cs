/*
 * Searches a storage root for XML files that cite a given protocol number, then collects the
 * signed NFe or NFCom documents those files point to. Search validates the request and walks a
 * priority list of the company's folders. It loads each XML under time, count and size limits,
 * keeps those that mention the protocol, and then looks for matching signed documents near them
 * and under names built from their keys. One SearchState per call carries the request, counters,
 * candidates and violation messages through every helper. Every loaded file passes IsAllowedFile,
 * and keys seen with differing digests become conflicts instead of candidates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace SyriVia.Services.Fiscal
{
    public static class FiscalProtocolEvidenceLocator
    {
        /// <summary>
        /// Public defaults a caller can place in the request; Search itself reads every limit from
        /// the request only.
        /// </summary>
        public const int DefaultMaxFiles = 2000;
        public const long DefaultMaxFileBytes = 10L * 1024L * 1024L;
        public static readonly TimeSpan DefaultTimeLimit = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Finds "nProt:" followed by digits inside free text, used on xMotivo; for "... nProt:
        /// 123456" the group holds 123456. The 250 ms timeout throws RegexMatchTimeoutException,
        /// which MarkerMatches turns into "no match".
        /// </summary>
        private static readonly Regex ProtocolMarker = new Regex(@"\bnProt\s*:\s*(?<numero>[0-9]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled, TimeSpan.FromMilliseconds(250));
        /// <summary>
        /// Accepts Protocolo_, Protocolo_Consulta_, Protocolo_ConsultaNFe_,
        /// Protocolo_ConsultaNFCom_ and Recibo_ names ending in .xml and captures the rest as the
        /// lot, e.g. "Recibo_000123.xml" gives "000123".
        /// </summary>
        private static readonly Regex ProtocolFileName = new Regex(@"^(?:Protocolo(?:_Consulta(?:NFe|NFCom)?)?|Recibo)_(?<lote>[A-Za-z0-9_-]+)\.xml$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled, TimeSpan.FromMilliseconds(250));

        /// <summary>
        /// Holds everything one Search call shares; the helpers read the request and mutate the
        /// counters and sets in place.
        /// </summary>
        private sealed class SearchState
        {
            public SearchState(FiscalProtocolEvidenceSearchRequest request, string root, string cnpj, string protocol, Stopwatch stopwatch)
            {
                Request = request;
                Root = root;
                Cnpj = cnpj;
                Protocol = protocol;
                Stopwatch = stopwatch;
            }

            public FiscalProtocolEvidenceSearchRequest Request { get; }
            public string Root { get; }
            public string Cnpj { get; }
            public string Protocol { get; }
            public Stopwatch Stopwatch { get; }
            /// <summary>
            /// May hold the same key several times; Search groups them at the end.
            /// </summary>
            public List<FiscalProtocolEvidenceCandidate> Candidates { get; } = new List<FiscalProtocolEvidenceCandidate>();
            /// <summary>
            /// A set, so a message repeated for the same path is reported once.
            /// </summary>
            public HashSet<string> SecurityViolationReasons { get; } = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Full paths outside the company areas that IsAllowedFile must still accept; only
            /// EnumerateSharedTemporaryKeyFiles fills it, so such a file can load only after that
            /// method has yielded it.
            /// </summary>
            public HashSet<string> AllowedSharedExactFiles { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Counts files that reached the XML reader, while EnumeratedFiles counts directory
            /// entries listed; each is compared to MaxFiles on its own.
            /// </summary>
            public int InspectedFiles { get; set; }
            public int EnumeratedFiles { get; set; }
            public bool LimitReached { get; set; }

            /// <summary>
            /// Blank reasons are dropped.
            /// </summary>
            public void AddSecurityViolation(string reason)
            {
                if (!string.IsNullOrWhiteSpace(reason))
                    SecurityViolationReasons.Add(reason);
            }
        }

        /// <summary>
        /// Returns an empty result, not an exception, for any invalid field or unusable root; only
        /// a null request throws.
        /// </summary>
        public static FiscalProtocolEvidenceSearchResult Search(FiscalProtocolEvidenceSearchRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Formatting is stripped first, so "12.345.678/0001-90" still gives 14 digits and
            // passes the length check.
            var cnpj = DigitsOnly(request.Cnpj);
            var protocol = DigitsOnly(request.ProtocolNumber);
            if ((request.Model != 55 && request.Model != 62) ||
                cnpj.Length != 14 ||
                protocol.Length == 0 ||
                protocol.Length > 50 ||
                request.NotaFiscalID <= 0 ||
                request.Environment is not (1 or 2) ||
                request.Series < 0 ||
                request.Number <= 0 ||
                request.TimeLimit <= TimeSpan.Zero ||
                request.MaxFiles <= 0 ||
                request.MaxFileBytes <= 0)
                return new FiscalProtocolEvidenceSearchResult();

            string root;
            // A null, empty or malformed root makes GetFullPath throw, which ends the search with
            // an empty result.
            try { root = Path.GetFullPath(request.RootPath); } catch { return new FiscalProtocolEvidenceSearchResult(); }
            // Started after validation, so TimeLimit covers only enumeration and loading.
            var stopwatch = Stopwatch.StartNew();
            var state = new SearchState(request, root, cnpj, protocol, stopwatch);
            // Lots that fail NormalizeLot (empty, over 50 chars, or holding other characters such
            // as path separators) are dropped before they are joined into paths.
            var knownLots = (request.KnownLots ?? Array.Empty<string>()).Select(NormalizeLot).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // ToList runs the whole enumeration first, so the EnumeratedFiles budget is spent
            // before any file is loaded.
            foreach (var file in EnumerateEvidenceFiles(state, knownLots).ToList())
            {
                // Once a limit is reached TryLoadXml returns false for every further file, so the
                // rest of the loop only skips.
                if (!TryLoadXml(state, file, out var evidence))
                    continue;
                if (!ContainsProtocol(evidence, protocol))
                    continue;
                // The lot comes from the evidence file's location and is reused for the correlated
                // search and for every candidate it yields.
                var lot = GetLotNumber(file, cnpj);
                var keys = ExtractProtocolKeys(evidence, protocol, request.Model);
                // The evidence document can itself hold the signed element beside the protocol, so
                // it is scanned before other files.
                AddSignedCandidatesFromDocument(state, evidence, file, file, lot, keys);
                // Lazily enumerated, so each shared temporary file is registered as allowed just
                // before TryLoadXml checks it. The evidence file's own directory is listed here
                // too, so it can be loaded again and add candidates with equal digests, which the
                // grouping below merges.
                foreach (var signedFile in EnumerateCorrelatedSignedFiles(state, file, lot, keys))
                {
                    if (TryLoadXml(state, signedFile, out var signedDocument))
                        AddSignedCandidatesFromDocument(state, signedDocument, signedFile, file, lot, keys);
                }
            }

            // A key is a conflict when its candidates carry more than one distinct digest, e.g.
            // key K seen with digests "a" and "b".
            var conflicts = state.Candidates
                .GroupBy(x => x.Key, StringComparer.Ordinal)
                .Where(group => group.Select(x => x.DigestValue).Distinct(StringComparer.Ordinal).Skip(1).Any())
                .Select(group => group.Key)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToArray();

            // Keeps one candidate per key that is not in conflict; First takes the earliest found,
            // since Candidates follows the search order.
            var candidates = state.Candidates
                .Where(x => !conflicts.Contains(x.Key, StringComparer.Ordinal))
                .GroupBy(x => x.Key, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .ToArray();

            return new FiscalProtocolEvidenceSearchResult
            {
                Candidates = candidates,
                ConflictingKeys = conflicts,
                InspectedFiles = state.InspectedFiles,
                LimitReached = state.LimitReached,
                SecurityViolationReasons = state.SecurityViolationReasons.OrderBy(x => x, StringComparer.Ordinal).ToArray()
            };
        }

        /// <summary>
        /// Lists directories in priority order: each known lot in guarda, temp and portal, this
        /// invoice's attempt folder, xmls, then each area root followed by its direct subfolders
        /// newest first. Files in each directory are also taken newest first.
        /// </summary>
        private static IEnumerable<string> EnumerateEvidenceFiles(SearchState state, IReadOnlyCollection<string> knownLots)
        {
            var priority = new List<string>();
            foreach (var lot in knownLots)
            {
                priority.Add(Path.Combine(state.Root, "guarda", state.Cnpj, lot));
                priority.Add(Path.Combine(state.Root, "temp", state.Cnpj, lot));
                priority.Add(Path.Combine(state.Root, "portal", state.Cnpj, lot));
            }
            priority.Add(Path.Combine(state.Root, "tentativas", state.Cnpj, state.Request.NotaFiscalID.ToString()));
            priority.Add(Path.Combine(state.Root, "xmls", state.Cnpj));

            foreach (var area in new[] { "guarda", "temp", "portal" })
            {
                var root = Path.Combine(state.Root, area, state.Cnpj);
                priority.Add(root);
                // Only one level of subfolders is listed; deeper files are never reached here.
                priority.AddRange(EnumerateDirectoriesSafe(state, root).OrderByDescending(GetLastWriteTimeUtcSafe));
            }

            // A directory can appear twice (a known lot reappears among the subfolders); this set
            // yields each path once, though EnumerateFilesSafe counts the repeated entries again.
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var directory in priority)
            {
                foreach (var file in EnumerateFilesSafe(state, directory).OrderByDescending(GetLastWriteTimeUtcSafe))
                {
                    if (emitted.Add(file)) yield return file;
                }
            }
        }

        /// <summary>
        /// Yields files that may hold the signed document for one evidence file. It looks first in
        /// the evidence file's directory, then the same lot in guarda, temp and portal, then files
        /// named after each key from the protocol. Paths are deduplicated case-insensitively.
        /// </summary>
        private static IEnumerable<string> EnumerateCorrelatedSignedFiles(SearchState state, string evidenceFile, string evidenceLot, IReadOnlyCollection<string> directKeys)
        {
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directories = new List<string>();
            var evidenceDirectory = Path.GetDirectoryName(evidenceFile) ?? string.Empty;
            if (evidenceDirectory.Length > 0)
                directories.Add(evidenceDirectory);
            if (!string.IsNullOrWhiteSpace(evidenceLot))
            {
                directories.Add(Path.Combine(state.Root, "guarda", state.Cnpj, evidenceLot));
                directories.Add(Path.Combine(state.Root, "temp", state.Cnpj, evidenceLot));
                directories.Add(Path.Combine(state.Root, "portal", state.Cnpj, evidenceLot));
            }

            foreach (var directory in directories)
            {
                foreach (var file in EnumerateFilesSafe(state, directory))
                {
                    if (emitted.Add(file)) yield return file;
                }
            }

            // The name-based lookups need a key to build names from; without keys only the
            // directory scans above run.
            if (directKeys.Count == 0)
                yield break;

            foreach (var key in directKeys)
            {
                foreach (var file in EnumerateExactKeyFiles(state, key))
                {
                    if (emitted.Add(file)) yield return file;
                }

                foreach (var sharedFile in EnumerateSharedTemporaryKeyFiles(state, key))
                {
                    if (emitted.Add(sharedFile)) yield return sharedFile;
                }
            }
        }

        /// <summary>
        /// Probes fixed names built from the key instead of listing directories, so these checks do
        /// not add to EnumeratedFiles. For model 55 and key K the names are NFe_K.xml and
        /// procNFe_K.xml. For the other model, both casings of the NFCom_ prefix plus NFe_ are
        /// tried.
        /// </summary>
        private static IEnumerable<string> EnumerateExactKeyFiles(SearchState state, string key)
        {
            var names = state.Request.Model == 55
                ? new[] { "NFe_" + key + ".xml", "procNFe_" + key + ".xml" }
                : new[] { "NFcom_" + key + ".xml", "NFCom_" + key + ".xml", "NFe_" + key + ".xml" };
            var directories = new List<string>
            {
                Path.Combine(state.Root, "tentativas", state.Cnpj, state.Request.NotaFiscalID.ToString()),
                Path.Combine(state.Root, "xmls", state.Cnpj)
            };
            foreach (var area in new[] { "guarda", "temp", "portal" })
            {
                var areaRoot = Path.Combine(state.Root, area, state.Cnpj);
                directories.Add(areaRoot);
                // Subfolders are re-listed for every key, so each call costs one directory listing
                // per area.
                directories.AddRange(EnumerateDirectoriesSafe(state, areaRoot));
            }
            foreach (var directory in directories)
            {
                foreach (var name in names)
                {
                    var candidate = Path.Combine(directory, name);
                    // IsAllowedFile also checks existence, so names that are absent are skipped
                    // without error.
                    if (IsAllowedFile(state, candidate))
                        yield return Path.GetFullPath(candidate);
                }
            }
        }

        /// <summary>
        /// Lists the shared Root/Temp/xml folder, which lies outside the company areas, for XML
        /// files whose names contain the key. Each one that passes the checks is added to
        /// AllowedSharedExactFiles so IsAllowedFile accepts it when TryLoadXml loads it.
        /// </summary>
        private static IEnumerable<string> EnumerateSharedTemporaryKeyFiles(SearchState state, string key)
        {
            // Checked before any disk access, so an expired budget skips the shared folder
            // entirely.
            if (state.Stopwatch.Elapsed >= state.Request.TimeLimit) { state.LimitReached = true; yield break; }
            var sharedDirectoryRoot = Path.Combine(state.Root, "Temp", "xml");
            if (!Directory.Exists(sharedDirectoryRoot)) yield break;
            DirectoryInfo sharedDirectory;
            try
            {
                sharedDirectory = new DirectoryInfo(Path.GetFullPath(sharedDirectoryRoot));
                // ContainsReparsePointUntil also returns true when Root is not an ancestor, so a
                // folder resolving outside the root is blocked as well.
                if ((sharedDirectory.Attributes & FileAttributes.ReparsePoint) != 0 || ContainsReparsePointUntil(state.Root, sharedDirectory))
                {
                    state.AddSecurityViolation("Temporário compartilhado em reparse point bloqueado.");
                    yield break;
                }
            }
            catch { yield break; }
            // The checks sit in try blocks and the yields outside them because C# does not allow
            // yield return inside a try block that has a catch clause.
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(sharedDirectory.FullName, "*.xml", SearchOption.TopDirectoryOnly); }
            catch { yield break; }
            foreach (var file in files)
            {
                // Shares the EnumeratedFiles budget with EnumerateFilesSafe, so entries listed
                // here reduce what other folders can list.
                if (state.Stopwatch.Elapsed >= state.Request.TimeLimit || state.EnumeratedFiles >= state.Request.MaxFiles)
                {
                    state.LimitReached = true;
                    break;
                }
                state.EnumeratedFiles++;
                // A case-insensitive substring test: any file name containing the 44 key digits
                // matches.
                if (!Path.GetFileName(file).Contains(key, StringComparison.OrdinalIgnoreCase))
                    continue;
                string fullPath;
                try
                {
                    fullPath = Path.GetFullPath(file);
                    var info = new FileInfo(fullPath);
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || ContainsReparsePointUntil(state.Root, info.Directory))
                    {
                        state.AddSecurityViolation("Arquivo compartilhado em reparse point bloqueado: " + GetRelativePathSafe(state.Root, fullPath));
                        continue;
                    }
                    // Empty files are skipped without a violation message, as in IsAllowedFile.
                    if (info.Length <= 0) continue;
                    if (info.Length > state.Request.MaxFileBytes)
                    {
                        state.AddSecurityViolation("XML compartilhado acima do limite permitido: " + GetRelativePathSafe(state.Root, fullPath));
                        continue;
                    }
                }
                catch { continue; }
                // Registered before the yield so the check in TryLoadXml already sees it.
                state.AllowedSharedExactFiles.Add(fullPath);
                yield return fullPath;
            }
        }

        /// <summary>
        /// Adds a candidate for every info element whose enclosing NFe or NFCom element has a
        /// 44-digit key that matches the request. When the protocol supplied keys, the key must
        /// also be one of them. The enclosing element is copied into its own document and its first
        /// DigestValue is recorded. Elements without a digest are skipped, so the conflict check
        /// only compares real digests.
        /// </summary>
        private static void AddSignedCandidatesFromDocument(SearchState state, XmlDocument document, string signedPath, string protocolPath, string evidenceLot, IReadOnlyCollection<string> directKeys)
        {
            var infoName = state.Request.Model == 55 ? "infNFe" : "infNFCom";
            var rootName = state.Request.Model == 55 ? "NFe" : "NFCom";
            var infoNodes = document.SelectNodes("//*[local-name()='" + infoName + "']");
            if (infoNodes == null) return;
            foreach (XmlNode infoNode in infoNodes)
            {
                // The root element must be an ancestor of the info element; an info element
                // standing alone is ignored.
                var root = FindAncestorElement(infoNode, rootName);
                if (root == null) continue;
                // The key is read from the Id attribute, e.g. "NFe" followed by 44 digits yields
                // those 44 digits.
                var key = ExtractKeyFromId(infoNode.Attributes?["Id"]?.Value, rootName);
                if (key.Length != 44 || (directKeys.Count > 0 && !directKeys.Contains(key, StringComparer.Ordinal)))
                    continue;
                if (!MatchesExpectedFiscalData(state, infoNode, key))
                    continue;
                var standalone = CreateStandaloneDocument(root);
                var digest = ReadText(standalone.DocumentElement, ".//*[local-name()='DigestValue']").Trim();
                if (string.IsNullOrWhiteSpace(digest)) continue;
                // The evidence file's lot wins; the signed file's own path is used only when the
                // evidence lot is empty.
                var lot = !string.IsNullOrWhiteSpace(evidenceLot) ? evidenceLot : GetLotNumber(signedPath, state.Cnpj);
                state.Candidates.Add(new FiscalProtocolEvidenceCandidate
                {
                    Key = key,
                    SignedXml = standalone.OuterXml,
                    DigestValue = digest,
                    LotNumber = lot,
                    RelativeXmlPath = GetRelativePathSafe(state.Root, signedPath),
                    RelativeProtocolPath = GetRelativePathSafe(state.Root, protocolPath),
                    AbsoluteXmlPath = Path.GetFullPath(signedPath)
                });
            }
        }

        /// <summary>
        /// A missing or non-numeric field reads as -1, which never equals a request value after
        /// Search's validation, so incomplete documents always fail. The key's embedded fields must
        /// agree as well.
        /// </summary>
        private static bool MatchesExpectedFiscalData(SearchState state, XmlNode infoNode, string key)
        {
            var emitCnpj = ReadText(infoNode, "./*[local-name()='emit']/*[local-name()='CNPJ']");
            var environment = ReadInt(infoNode, "./*[local-name()='ide']/*[local-name()='tpAmb']");
            var model = ReadInt(infoNode, "./*[local-name()='ide']/*[local-name()='mod']");
            var series = ReadInt(infoNode, "./*[local-name()='ide']/*[local-name()='serie']");
            var number = ReadInt(infoNode, "./*[local-name()='ide']/*[local-name()='nNF']");
            return DigitsOnly(emitCnpj) == state.Cnpj &&
                   environment == state.Request.Environment &&
                   model == state.Request.Model &&
                   series == state.Request.Series &&
                   number == state.Request.Number &&
                   KeyMatchesFields(key, state.Cnpj, model, series, number);
        }

        /// <summary>
        /// The key embeds the CNPJ at positions 6-19, model at 20-21, series at 22-24 and number at
        /// 25-33. For a key whose slices read "55", "001" and "000000123", model 55, series 1 and
        /// number 123 match, since int parsing drops leading zeros.
        /// </summary>
        private static bool KeyMatchesFields(string key, string cnpj, int model, int series, int number)
        {
            if (key.Length != 44) return false;
            return key.Substring(6, 14) == cnpj &&
                   int.TryParse(key.Substring(20, 2), out var keyModel) && keyModel == model &&
                   int.TryParse(key.Substring(22, 3), out var keySeries) && keySeries == series &&
                   int.TryParse(key.Substring(25, 9), out var keyNumber) && keyNumber == number;
        }

        /// <summary>
        /// True when any nProt holds exactly the protocol digits; otherwise looks for an "nProt:
        /// digits" marker inside any xMotivo text.
        /// </summary>
        private static bool ContainsProtocol(XmlDocument document, string protocol)
        {
            var nProt = document.SelectNodes("//*[local-name()='nProt']");
            if (nProt != null && nProt.Cast<XmlNode>().Any(node => DigitsOnly(node.InnerText) == protocol)) return true;
            var reasons = document.SelectNodes("//*[local-name()='xMotivo']");
            return reasons != null && reasons.Cast<XmlNode>().Any(node => MarkerMatches(node.InnerText, protocol));
        }

        /// <summary>
        /// Collects the 44-digit keys only from infProt elements whose own nProt or xMotivo refers
        /// to the protocol, using chNFe or chNFCom by model. An empty set leaves the correlated
        /// search filtered by fiscal data alone.
        /// </summary>
        private static HashSet<string> ExtractProtocolKeys(XmlDocument document, string protocol, int model)
        {
            var keyName = model == 55 ? "chNFe" : "chNFCom";
            var nodes = document.SelectNodes("//*[local-name()='infProt']");
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (nodes == null) return result;
            foreach (XmlNode node in nodes)
            {
                var nodeProtocol = DigitsOnly(ReadText(node, "./*[local-name()='nProt']"));
                var reason = ReadText(node, "./*[local-name()='xMotivo']");
                if (nodeProtocol != protocol && !MarkerMatches(reason, protocol))
                    continue;
                var key = DigitsOnly(ReadText(node, "./*[local-name()='" + keyName + "']"));
                if (key.Length == 44) result.Add(key);
            }
            return result;
        }

        private static bool MarkerMatches(string text, string protocol)
        {
            // Null text is treated as empty, and a regex timeout counts as no match.
            try { return ProtocolMarker.Matches(text ?? string.Empty).Cast<Match>().Any(match => DigitsOnly(match.Groups["numero"].Value) == protocol); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        /// <summary>
        /// The document is created before any check, so the out value is never null even when false
        /// is returned.
        /// </summary>
        private static bool TryLoadXml(SearchState state, string file, out XmlDocument document)
        {
            document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            // The limit check comes before IsAllowedFile, so once the budget is spent no further
            // disk checks run.
            if (state.Stopwatch.Elapsed >= state.Request.TimeLimit || state.InspectedFiles >= state.Request.MaxFiles)
            {
                state.LimitReached = true;
                return false;
            }
            if (!IsAllowedFile(state, file)) return false;
            try
            {
                // Counted before parsing, so a file that fails to parse still uses up the MaxFiles
                // budget.
                state.InspectedFiles++;
                // DTDs are refused, so a document with a DOCTYPE fails to load and is skipped;
                // nothing external is resolved. The size cap counts characters, not bytes.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = state.Request.MaxFileBytes,
                    IgnoreComments = true
                };
                // The reader is disposed when the method returns, including when Load throws.
                using var reader = XmlReader.Create(file, settings);
                document.Load(reader);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Checks in order: the file exists and ends in .xml, and it lies in a company area or was
        /// registered as a shared file. It must not be a reparse point, must be 1..MaxFileBytes
        /// long, and must have no reparse point between its folder and Root. Only empty files and
        /// missing or out-of-area paths fail silently; the others record a violation. Any exception
        /// returns false.
        /// </summary>
        private static bool IsAllowedFile(SearchState state, string file)
        {
            try
            {
                var fullPath = Path.GetFullPath(file);
                if (!File.Exists(fullPath)) return false;
                if (!string.Equals(Path.GetExtension(fullPath), ".xml", StringComparison.OrdinalIgnoreCase)) return false;
                if (!IsInsideAllowedCompanyArea(state, fullPath) && !state.AllowedSharedExactFiles.Contains(fullPath)) return false;
                if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
                {
                    state.AddSecurityViolation("Arquivo em reparse point bloqueado: " + GetRelativePathSafe(state.Root, fullPath));
                    return false;
                }
                var info = new FileInfo(fullPath);
                if (info.Length <= 0) return false;
                if (info.Length > state.Request.MaxFileBytes)
                {
                    state.AddSecurityViolation("XML acima do limite permitido: " + GetRelativePathSafe(state.Root, fullPath));
                    return false;
                }
                if (ContainsReparsePointUntil(state.Root, info.Directory))
                {
                    state.AddSecurityViolation("Caminho com reparse point bloqueado: " + GetRelativePathSafe(state.Root, fullPath));
                    return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only this invoice's attempt folder counts, so attempt folders of other invoice IDs are
        /// rejected; the guarda, temp, xmls and portal folders count under this CNPJ only.
        /// </summary>
        private static bool IsInsideAllowedCompanyArea(SearchState state, string file)
        {
            var transmissionRoot = Path.Combine(state.Root, "tentativas", state.Cnpj, state.Request.NotaFiscalID.ToString());
            if (IsInside(file, transmissionRoot)) return true;
            return new[] { "guarda", "temp", "xmls", "portal" }.Select(area => Path.Combine(state.Root, area, state.Cnpj)).Any(area => IsInside(file, area));
        }

        /// <summary>
        /// Lists only direct subfolders and keeps those that pass IsAllowedDirectory; ToArray runs
        /// inside the try so errors during listing are caught here.
        /// </summary>
        private static IEnumerable<string> EnumerateDirectoriesSafe(SearchState state, string directory)
        {
            if (!IsAllowedDirectory(state, directory)) return Array.Empty<string>();
            try { return Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly).Where(path => IsAllowedDirectory(state, path)).ToArray(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Lists *.xml entries, stopping at the time or MaxFiles limit. Every listed entry counts
        /// toward EnumeratedFiles even if IsAllowedFile rejects it. An error during listing returns
        /// nothing, dropping entries already gathered.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesSafe(SearchState state, string directory)
        {
            if (state.Stopwatch.Elapsed >= state.Request.TimeLimit) { state.LimitReached = true; return Array.Empty<string>(); }
            if (!IsAllowedDirectory(state, directory)) return Array.Empty<string>();
            try
            {
                var files = new List<string>();
                foreach (var file in Directory.EnumerateFiles(directory, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    if (state.Stopwatch.Elapsed >= state.Request.TimeLimit || state.EnumeratedFiles >= state.Request.MaxFiles)
                    {
                        state.LimitReached = true;
                        break;
                    }
                    state.EnumeratedFiles++;
                    if (IsAllowedFile(state, file))
                        files.Add(file);
                }
                return files;
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Tests a made-up file path inside the directory, so a directory is allowed when files
        /// placed directly in it would be.
        /// </summary>
        private static bool IsAllowedDirectory(SearchState state, string directory)
        {
            try
            {
                var fullPath = Path.GetFullPath(directory);
                if (!Directory.Exists(fullPath) || !IsInsideAllowedCompanyArea(state, Path.Combine(fullPath, "arquivo.xml"))) return false;
                var info = new DirectoryInfo(fullPath);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || ContainsReparsePointUntil(state.Root, info))
                {
                    state.AddSecurityViolation("Diretório com reparse point bloqueado: " + GetRelativePathSafe(state.Root, fullPath));
                    return false;
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks from the directory up through its parents. It returns true at the first reparse
        /// point, including one on Root itself, and false on reaching Root. If the walk runs out of
        /// parents without meeting Root, the path is outside it and counts as blocked too.
        /// </summary>
        private static bool ContainsReparsePointUntil(string root, DirectoryInfo? directory)
        {
            var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            while (directory != null)
            {
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                if (string.Equals(directory.FullName.TrimEnd(Path.DirectorySeparatorChar), normalizedRoot, StringComparison.OrdinalIgnoreCase)) return false;
                directory = directory.Parent;
            }
            return true;
        }

        /// <summary>
        /// The separator is appended before the prefix test so that ".../guarda/123" is not treated
        /// as inside ".../guarda/12". Comparisons ignore case.
        /// </summary>
        private static bool IsInside(string path, string root)
        {
            var fullPath = Path.GetFullPath(path);
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, fullRoot, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the parent folder name as the lot, e.g. root/guarda/&lt;cnpj&gt;/L42/x.xml gives
        /// "L42". Otherwise, e.g. for root/tentativas/&lt;cnpj&gt;/77/Recibo_L42.xml, it falls back
        /// to the file name pattern, which also gives "L42".
        /// </summary>
        private static string GetLotNumber(string file, string cnpj)
        {
            var parent = Path.GetFileName(Path.GetDirectoryName(file));
            var companyDirectory = Path.GetDirectoryName(Path.GetDirectoryName(file));
            var isAttemptFolder = string.Equals(Path.GetFileName(companyDirectory), cnpj, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(Path.GetFileName(Path.GetDirectoryName(companyDirectory)), "tentativas", StringComparison.OrdinalIgnoreCase);
            // The folder named for the CNPJ is an area root, and an attempt folder is named for the
            // invoice ID; neither is a lot. In that case the lot comes from a Protocolo_/Recibo_
            // file name, or is empty.
            if (!isAttemptFolder && !string.IsNullOrWhiteSpace(parent) && !string.Equals(parent, cnpj, StringComparison.OrdinalIgnoreCase))
            {
                var lot = NormalizeLot(parent);
                if (lot.Length > 0) return lot;
            }
            try
            {
                var match = ProtocolFileName.Match(Path.GetFileName(file));
                return match.Success ? NormalizeLot(match.Groups["lote"].Value) : string.Empty;
            }
            catch (RegexMatchTimeoutException) { return string.Empty; }
        }

        /// <summary>
        /// Trims, then returns the value only when it is 1 to 50 letters, digits, '-' or '_', else
        /// empty. "../x" becomes empty, so a lot can never add a parent segment when joined into a
        /// path.
        /// </summary>
        private static string NormalizeLot(string value)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0 || value.Length > 50) return string.Empty;
            return value.All(character => char.IsLetterOrDigit(character) || character == '-' || character == '_') ? value : string.Empty;
        }

        /// <summary>
        /// Starts at the node itself and compares local names case-sensitively, ignoring
        /// namespaces.
        /// </summary>
        private static XmlElement? FindAncestorElement(XmlNode node, string localName)
        {
            for (var current = node; current != null; current = current.ParentNode)
            {
                if (current is XmlElement element && string.Equals(element.LocalName, localName, StringComparison.Ordinal))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Deep-imports the element into a new document, leaving the source document unchanged;
        /// whitespace nodes are kept as loaded.
        /// </summary>
        private static XmlDocument CreateStandaloneDocument(XmlElement element)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.AppendChild(document.ImportNode(element, true));
            return document;
        }

        /// <summary>
        /// Strips the prefix case-insensitively, then keeps only ASCII digits.
        /// </summary>
        private static string ExtractKeyFromId(string? id, string prefix)
        {
            id = (id ?? string.Empty).Trim();
            if (id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) id = id.Substring(prefix.Length);
            return DigitsOnly(id);
        }

        /// <summary>
        /// -1 marks a missing or non-numeric value.
        /// </summary>
        private static int ReadInt(XmlNode node, string xpath) { return int.TryParse(ReadText(node, xpath), out var value) ? value : -1; }
        /// <summary>
        /// A null node, a missing match or an XPath error all give an empty string; InnerText joins
        /// all descendant text.
        /// </summary>
        private static string ReadText(XmlNode? node, string xpath)
        {
            try { return node?.SelectSingleNode(xpath)?.InnerText ?? string.Empty; }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Empty on failure, so messages and candidates still get a value.
        /// </summary>
        private static string GetRelativePathSafe(string root, string path) { try { return Path.GetRelativePath(root, Path.GetFullPath(path)); } catch { return string.Empty; } }
        /// <summary>
        /// DateTime.MinValue on failure, which sorts last in the newest-first orderings.
        /// </summary>
        private static DateTime GetLastWriteTimeUtcSafe(string path) { try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : Directory.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; } }
        /// <summary>
        /// Keeps only '0'-'9'; null gives an empty string.
        /// </summary>
        private static string DigitsOnly(string? value) { return new string((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray()); }
    }
}
