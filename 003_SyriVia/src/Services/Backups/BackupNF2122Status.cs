/*
 * Holds the state of one company's NF 21/22 backup request for display, with derived flags for
 * availability and for a first-download alert.
 */
using System;
using System.Data.SqlClient;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace SyriVia.Services.Backups
{
    public sealed class BackupNF2122Status
    {
        public int EmpresaID { get; set; }
        public string Estado { get; set; }
        public string Etapa { get; set; }
        public long Total { get; set; }
        public long Processados { get; set; }
        public int Tentativas { get; set; }
        public DateTime DataSolicitacao { get; set; }
        public DateTime? Conclusao { get; set; }
        public DateTime? DataReferencia { get; set; }
        public DateTime? PrimeiroDownload { get; set; }
        public long? Tamanho { get; set; }
        /// <summary>
        /// The stored path and hash are kept out of both Newtonsoft and System.Text.Json output.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string CaminhoRelativo { get; set; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string Sha256 { get; set; }
        public bool Disponivel => Estado == "Disponivel";
        /// <summary>
        /// True only while the backup is available and no download has been recorded.
        /// </summary>
        public bool ExibirAlerta => Disponivel && !PrimeiroDownload.HasValue;
    }
}
