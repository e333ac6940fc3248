/*
 * Builds a status fingerprint for an invoice: its id, its GUID and a StatusVersion hash of its
 * sending and cancellation fields. The three From overloads read those fields from either note
 * model or from a DataRow, and all of them feed Create. Create serializes the fields to JSON in a
 * fixed order and hashes the result with SHA-256, so the version changes when any listed field
 * changes. ValidateIds separately checks and deduplicates a batch of at most 100 invoice ids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.BusinessObject
{
    public sealed class InvoiceStatusSnapshotBO
    {
        public long NotaFiscalID { get; set; }
        public Guid GUID { get; set; }
        /// <summary>
        /// Uppercase hex of a SHA-256 digest, 64 characters long.
        /// </summary>
        public string StatusVersion { get; set; }

        public static long[] ValidateIds(IReadOnlyCollection<long> ids)
        {
            // A null collection, more than 100 entries, or any id of zero or less throws. The
            // count is checked before duplicates are removed, so 101 copies of one id still fail.
            if (ids == null || ids.Count > 100 || ids.Any(id => id <= 0))
            {
                throw new ArgumentException("Informe no máximo 100 identificadores válidos de notas fiscais.", nameof(ids));
            }

            // Duplicates are removed, so {3, 3, 7} becomes [3, 7].
            return ids.Distinct().ToArray();
        }

        public static InvoiceStatusSnapshotBO From(NFModelo5565 note)
        {
            // A null GUID becomes Guid.Empty and a null Cancelado becomes false.
            return Create(note.NotaFiscalID, note.GUID.GetValueOrDefault(), note.Enviada, note.ComErro, note.ParadaEnvio, note.EmProcessamento,
                note.Cancelar, note.Cancelado.GetValueOrDefault(), note.MotivoCancelamento, note.EnvioCancelamentoStatus, note.EnvioCancelamentoMotivo,
                note.EnvioCancelamentoProtocolo, note.EnvioCancelamentoData, note.AvisoErroCancelamento, note.EnvioBloqueadoParaParada);
        }

        public static InvoiceStatusSnapshotBO From(NFModelo62 note)
        {
            return Create(note.NotaFiscalID, note.GUID.GetValueOrDefault(), note.Enviada, note.ComErro, note.ParadaEnvio, note.EmProcessamento,
                note.Cancelar, note.Cancelado.GetValueOrDefault(), note.MotivoCancelamento, note.EnvioCancelamentoStatus, note.EnvioCancelamentoMotivo,
                note.EnvioCancelamentoProtocolo, note.EnvioCancelamentoData, note.AvisoErroCancelamento, note.EnvioBloqueadoParaParada);
        }

        public static InvoiceStatusSnapshotBO From(DataRow row)
        {
            var id = Convert.ToInt64(row["NotaFiscalID"]);
            // A direct cast, so the GUID column must hold a Guid; DBNull there throws.
            var guid = (Guid)row["GUID"];
            var sent = ReadBool(row, "Enviada");
            var error = ReadBool(row, "ComErro");
            var stopped = ReadBool(row, "ParadaEnvio");
            var processing = ReadBool(row, "EmProcessamento");
            var cancel = ReadBool(row, "Cancelar");
            var canceled = ReadBool(row, "Cancelado");
            // DBNull.ToString gives an empty string, so a null text column reads as "".
            var reason = row["MotivoCancelamento"].ToString();
            int? cancelStatus = row["EnvioCancelamentoStatus"] == DBNull.Value ? null : Convert.ToInt32(row["EnvioCancelamentoStatus"]);
            var cancelReason = row["EnvioCancelamentoMotivo"].ToString();
            var protocol = row["EnvioCancelamentoProtocolo"].ToString();
            DateTime? cancelDate = row["EnvioCancelamentoData"] == DBNull.Value
                ? null
                : Convert.ToDateTime(row["EnvioCancelamentoData"]);
            return Create(id, guid, sent, error, stopped, processing, cancel, canceled, reason, cancelStatus, cancelReason, protocol, cancelDate,
                ReadBool(row, "AvisoErroCancelamento"), row.Table.Columns.Contains("EnvioBloqueadoParaParada") && ReadBool(row, "EnvioBloqueadoParaParada"));
        }

        private static bool ReadBool(DataRow row, string field)
        {
            // DBNull counts as false.
            return row[field] != DBNull.Value && Convert.ToBoolean(row[field]);
        }

        private static InvoiceStatusSnapshotBO Create(long id, Guid guid, bool sent, bool error, bool stopped, bool processing, bool cancel,
            bool canceled, string reason, int? cancelStatus, string cancelReason, string protocol, DateTime? cancelDate, bool warning, bool stopBlocked)
        {
            // The element order and the date format define the hash, so reordering, adding a field
            // or changing the format changes every StatusVersion. A null cancelStatus hashes the
            // same as 0, and null text hashes as "". The id and GUID are not hashed.
            object[] values = [sent, error, stopped, processing, cancel, canceled, reason ?? "", cancelStatus.GetValueOrDefault(), cancelReason ?? "",
                protocol ?? "", cancelDate?.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) ?? "", warning, stopBlocked];
            var json = JsonConvert.SerializeObject(values);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
            return new InvoiceStatusSnapshotBO { NotaFiscalID = id, GUID = guid, StatusVersion = Convert.ToHexString(hash) };
        }
    }
}
