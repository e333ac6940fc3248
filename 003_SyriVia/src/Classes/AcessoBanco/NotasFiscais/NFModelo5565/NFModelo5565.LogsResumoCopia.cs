/*
 * Helpers for the NFModelo5565 data class: audit-log text, note-ID lookup, a monthly summary
 * query, and the SQL pieces for bulk-copying notes. The log builders turn strItem plus names or
 * field differences into readable messages. GetNotaFiscalID uses IDs already on the objects and,
 * only if none is positive, runs a GUID lookup through the shared _cn connection. The summary
 * query uses its own Connection and maps one aggregate row into ResumoNotasDownload. InsertValue
 * and TableLoader build matching column and value lists for an INSERT…SELECT over source alias S
 * and mapping alias M, and ProgressBulk reports progress through the selection's callback.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System.Collections;
using QRCoder;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Returns "&lt;strItem&gt; '&lt;Nome&gt;' excluído."; for example strItem "Nota" and Nome
        /// "123" give "Nota '123' excluído.". A null Nome leaves the quotes empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder atualizado = new StringBuilder();
            atualizado.Append($"{this.strItem} '{Nome}' excluído.");
            return atualizado.ToString();
        }

        /// <summary>
        /// Same pattern as getLogDelete with "inserido."; for example "Nota '123' inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder atualizado = new StringBuilder();
            atualizado.Append($"{this.strItem} '{Nome}' inserido.");
            return atualizado.ToString();
        }

        /// <summary>
        /// Resolution order is OLD's ID, then NEW's ID, then a database lookup by NEW's GUID; only
        /// positive IDs count. For example, OLD null and NEW with ID 0 but a GUID leads to the
        /// query.
        /// </summary>
        private long GetNotaFiscalID(
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 OLD,
            SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 NEW)
        {
            if (OLD != null && OLD.NotaFiscalID > 0)
                return OLD.NotaFiscalID;

            if (NEW != null && NEW.NotaFiscalID > 0)
                return NEW.NotaFiscalID;

            if (NEW != null && NEW.GUID != null)
            {
                // Runs only when neither object carries a positive ID, and it reuses the shared
                // _cn command.
                long? notaFiscalID = this.SelectNotaFiscalIDByGUID(NEW.GUID.Value);
                if (notaFiscalID != null)
                    return notaFiscalID.Value;
            }

            // 0 means no ID could be resolved by any of the three routes.
            return 0;
        }

        /// <summary>
        /// Reads NotaFiscalID from the first row for the GUID. Returns null on a failed command, no
        /// rows or an empty value.
        /// </summary>
        private long? SelectNotaFiscalIDByGUID(Guid GUID)
        {
            // Type and text of the shared command are overwritten, while @GUID is added to its
            // existing parameter collection.
            this._cn.ComandoSQL.CommandType = CommandType.Text;
            this._cn.ComandoSQL.CommandText =
                "SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE GUID = @GUID" + GetExcluidoInlineFilter(null);
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando err = new ErrorComando();
            DataTable t = this._cn.ExecutaSelect(ref err);

            // DBNull.ToString() is empty, so the IsNullOrEmpty check keeps Convert.ToInt64 from
            // receiving DBNull.
            if (err.Success && t != null && t.Rows.Count > 0 && !string.IsNullOrEmpty(t.Rows[0]["NotaFiscalID"].ToString()))
                return Convert.ToInt64(t.Rows[0]["NotaFiscalID"]);

            return null;
        }

        /// <summary>
        /// Totals sent notes of one company for a calendar month. ativo narrows the result to
        /// active (true) or cancelled (false) notes, and null keeps both.
        /// </summary>
        public ResumoNotasDownload ObterResumoNotasParaDownload(
            int empresaId,
            int mes,
            int ano,
            bool? ativo = null)
        {
            // The range is half-open: mes 12 of year Y gives inicio on 1 December of Y and
            // fimExclusivo on 1 January of Y+1, so every time on the last day is included. A mes
            // outside 1–12 makes the DateTime constructor throw.
            DateTime inicio = new DateTime(ano, mes, 1);
            DateTime fimExclusivo = inicio.AddMonths(1);

            // A new Connection is used here rather than _cn, so this query does not share command
            // state with the lookup above.
            Connection cn = new Connection();
            cn.ComandoSQL.CommandType = CommandType.Text;
            // LEFT JOIN keeps notes with no totals row: they count in TotalProcessadas but add
            // NULL to the sums, which ISNULL turns into 0. A NULL Cancelado counts as active, and
            // only rows with Enviada = 1 are included.
            cn.ComandoSQL.CommandText = @"
                SELECT
                    COUNT(1) AS TotalProcessadas,
                    ISNULL(SUM(t.Total_Prod_Serv), 0) AS ValorProdutosServicos,
                    ISNULL(SUM(t.Total_NF), 0) AS ValorTotalNF,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 0 THEN 1 ELSE 0 END), 0) AS TotalAtivas,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 0 THEN t.Total_Prod_Serv ELSE 0 END), 0) AS ValorProdutosServicosAtivas,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 0 THEN t.Total_NF ELSE 0 END), 0) AS ValorTotalNFAtivas,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 1 THEN 1 ELSE 0 END), 0) AS TotalCanceladas,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 1 THEN t.Total_Prod_Serv ELSE 0 END), 0) AS ValorProdutosServicosCanceladas,
                    ISNULL(SUM(CASE WHEN ISNULL(nf.Cancelado, 0) = 1 THEN t.Total_NF ELSE 0 END), 0) AS ValorTotalNFCanceladas
                FROM NFModelo5565 AS nf WITH (NOLOCK)
                LEFT JOIN NFModelo5565_Totais AS t WITH (NOLOCK)
                    ON t.NotaFiscalID = nf.NotaFiscalID
                WHERE nf.EmpresaID = @EmpresaID
                  " + GetExcluidoFilter("nf") + @"
                  AND nf.DataEmissao >= @Inicio
                  AND nf.DataEmissao < @FimExclusivo
                  AND nf.Enviada = 1
                  AND (@Ativo IS NULL
                       OR (@Ativo = 1 AND ISNULL(nf.Cancelado, 0) = 0)
                       OR (@Ativo = 0 AND ISNULL(nf.Cancelado, 0) = 1));";
            cn.ComandoSQL.Parameters.Add("@EmpresaID", SqlDbType.Int).Value = empresaId;
            cn.ComandoSQL.Parameters.Add("@Inicio", SqlDbType.DateTime).Value = inicio;
            cn.ComandoSQL.Parameters.Add("@FimExclusivo", SqlDbType.DateTime).Value = fimExclusivo;
            // A null ativo becomes DBNull so the "@Ativo IS NULL" branch matches every note. With
            // true only uncancelled notes pass, so the Canceladas columns come back 0, and false
            // does the reverse.
            cn.ComandoSQL.Parameters.Add("@Ativo", SqlDbType.Bit).Value = (object)ativo ?? DBNull.Value;

            ErrorComando err = new ErrorComando();
            DataTable t = cn.ExecutaSelect(ref err);

            // Failure throws, using err.Mensagem when present and otherwise a fixed message.
            if (!err.Success)
                throw new InvalidOperationException(err.Mensagem ?? "Não foi possível calcular o resumo das notas fiscais modelo 55.");

            ResumoNotasDownload resumo = new ResumoNotasDownload();
            // An aggregate with no GROUP BY returns one row even when nothing matches, so this
            // all-zero return covers only a null or rowless table.
            if (t == null || t.Rows.Count == 0)
                return resumo;

            DataRow r = t.Rows[0];
            // Each column is checked for DBNull before conversion, and a DBNull value stays 0.
            resumo.TotalProcessadas = r["TotalProcessadas"] == DBNull.Value ? 0 : Convert.ToInt32(r["TotalProcessadas"]);
            resumo.ValorProdutosServicos = r["ValorProdutosServicos"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorProdutosServicos"]);
            resumo.ValorTotalNF = r["ValorTotalNF"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorTotalNF"]);
            resumo.TotalAtivas = r["TotalAtivas"] == DBNull.Value ? 0 : Convert.ToInt32(r["TotalAtivas"]);
            resumo.ValorProdutosServicosAtivas = r["ValorProdutosServicosAtivas"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorProdutosServicosAtivas"]);
            resumo.ValorTotalNFAtivas = r["ValorTotalNFAtivas"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorTotalNFAtivas"]);
            resumo.TotalCanceladas = r["TotalCanceladas"] == DBNull.Value ? 0 : Convert.ToInt32(r["TotalCanceladas"]);
            resumo.ValorProdutosServicosCanceladas = r["ValorProdutosServicosCanceladas"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorProdutosServicosCanceladas"]);
            resumo.ValorTotalNFCanceladas = r["ValorTotalNFCanceladas"] == DBNull.Value ? 0 : Convert.ToDecimal(r["ValorTotalNFCanceladas"]);
            return resumo;
        }

        /// <summary>
        /// Carries the nine aggregates. When Cancelado holds only 0, 1 or NULL, TotalProcessadas
        /// equals TotalAtivas + TotalCanceladas, and each value total equals its Ativas plus
        /// Canceladas parts.
        /// </summary>
        public sealed class ResumoNotasDownload
        {
            public int TotalProcessadas { get; set; }
            public decimal ValorProdutosServicos { get; set; }
            public decimal ValorTotalNF { get; set; }
            public int TotalAtivas { get; set; }
            public decimal ValorProdutosServicosAtivas { get; set; }
            public decimal ValorTotalNFAtivas { get; set; }
            public int TotalCanceladas { get; set; }
            public decimal ValorProdutosServicosCanceladas { get; set; }
            public decimal ValorTotalNFCanceladas { get; set; }
        }

        /// <summary>
        /// Builds a failed result with LinhasAfetadas -1 whose message names the action and GUID; a
        /// null guid prints as empty.
        /// </summary>
        private ErrorComando GetNotaFiscalNaoEncontradaError(Guid? guid, string acao)
        {
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = $"Erro ao processar a ação {acao}. Nota fiscal não encontrada para o GUID {guid}."
            };
        }

        /// <summary>
        /// Lists each field that differs between OLD and NEW as its own line, then puts a header
        /// naming NEW.Numero first. A null side is replaced by a default instance, so its fields
        /// are compared against default values. Returns an empty string when nothing differs.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 NEW)
        {
            if (OLD == null)
                OLD = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565();
            if (NEW == null)
                NEW = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565();

            StringBuilder atualizado = new StringBuilder();

            // Example: TipoAmbiente 1 → 2 with strItem "Nota" appends "TipoAmbiente do nota
            // alterado de '1' para '2'.\n". strItem is lower-cased here, so it must be non-null
            // whenever a field differs.
            if (OLD.TipoAmbiente != NEW.TipoAmbiente)
                atualizado.Append($"TipoAmbiente do {this.strItem.ToLower()} alterado de '{OLD.TipoAmbiente}' para '{NEW.TipoAmbiente}'.\n");

            if (OLD.NaturezaOperacao != NEW.NaturezaOperacao)
                atualizado.Append($"NaturezaOperacao do {this.strItem.ToLower()} alterado de '{OLD.NaturezaOperacao}' para '{NEW.NaturezaOperacao}'.\n");

            if (OLD.FormaPagamento != NEW.FormaPagamento)
                atualizado.Append($"FormaPagamento do {this.strItem.ToLower()} alterado de '{OLD.FormaPagamento}' para '{NEW.FormaPagamento}'.\n");

            if (OLD.Modelo != NEW.Modelo)
                atualizado.Append($"Modelo do {this.strItem.ToLower()} alterado de '{OLD.Modelo}' para '{NEW.Modelo}'.\n");

            if (OLD.Serie != NEW.Serie)
                atualizado.Append($"Serie do {this.strItem.ToLower()} alterado de '{OLD.Serie}' para '{NEW.Serie}'.\n");

            if (OLD.Numero != NEW.Numero)
                atualizado.Append($"Numero do {this.strItem.ToLower()} alterado de '{OLD.Numero}' para '{NEW.Numero}'.\n");

            if (OLD.DataEmissao != NEW.DataEmissao)
                atualizado.Append($"DataEmissao do {this.strItem.ToLower()} alterado de '{OLD.DataEmissao}' para '{NEW.DataEmissao}'.\n");

            if (OLD.DataSaidaOuEntrada != NEW.DataSaidaOuEntrada)
                atualizado.Append($"DataSaidaOuEntrada do {this.strItem.ToLower()} alterado de '{OLD.DataSaidaOuEntrada}' para '{NEW.DataSaidaOuEntrada}'.\n");

            if (OLD.Tipo != NEW.Tipo)
                atualizado.Append($"Tipo do {this.strItem.ToLower()} alterado de '{OLD.Tipo}' para '{NEW.Tipo}'.\n");

            if (OLD.Finalidade != NEW.Finalidade)
                atualizado.Append($"Finalidade do {this.strItem.ToLower()} alterado de '{OLD.Finalidade}' para '{NEW.Finalidade}'.\n");

            if (OLD.ConsumidorFinal != NEW.ConsumidorFinal)
                atualizado.Append($"ConsumidorFinal do {this.strItem.ToLower()} alterado de '{OLD.ConsumidorFinal.ToString()}' para '{NEW.ConsumidorFinal.ToString()}'.\n");

            if (OLD.PresencaComprador != NEW.PresencaComprador)
                atualizado.Append($"PresencaComprador do {this.strItem.ToLower()} alterado de '{OLD.PresencaComprador}' para '{NEW.PresencaComprador}'.\n");

            if (OLD.Info_Fisco != NEW.Info_Fisco)
                atualizado.Append($"Info_Fisco do {this.strItem.ToLower()} alterado de '{OLD.Info_Fisco}' para '{NEW.Info_Fisco}'.\n");

            if (OLD.Info_ContribuINTe != NEW.Info_ContribuINTe)
                atualizado.Append($"Info_ContribuINTe do {this.strItem.ToLower()} alterado de '{OLD.Info_ContribuINTe}' para '{NEW.Info_ContribuINTe}'.\n");

            if (OLD.Enviada != NEW.Enviada)
                atualizado.Append($"Enviada do {this.strItem.ToLower()} alterado de '{OLD.Enviada.ToString()}' para '{NEW.Enviada.ToString()}'.\n");

            if (OLD.ComErro != NEW.ComErro)
                atualizado.Append($"ComErro do {this.strItem.ToLower()} alterado de '{OLD.ComErro.ToString()}' para '{NEW.ComErro.ToString()}'.\n");

            if (OLD.Data_Contingencia != NEW.Data_Contingencia)
                atualizado.Append($"Data_Contingencia do {this.strItem.ToLower()} alterado de '{OLD.Data_Contingencia}' para '{NEW.Data_Contingencia}'.\n");

            if (OLD.Just_Contingencia != NEW.Just_Contingencia)
                atualizado.Append($"Just_Contingencia do {this.strItem.ToLower()} alterado de '{OLD.Just_Contingencia}' para '{NEW.Just_Contingencia}'.\n");

            if (OLD.Cancelar != NEW.Cancelar)
                atualizado.Append($"Cancelar do {this.strItem.ToLower()} alterado de '{OLD.Cancelar.ToString()}' para '{NEW.Cancelar.ToString()}'.\n");

            if (OLD.Cancelado != NEW.Cancelado)
                atualizado.Append($"Cancelado do {this.strItem.ToLower()} alterado de '{OLD.Cancelado.ToString()}' para '{NEW.Cancelado.ToString()}'.\n");

            if (OLD.CanceladoID != NEW.CanceladoID)
                atualizado.Append($"CanceladoID do {this.strItem.ToLower()} alterado de '{OLD.CanceladoID}' para '{NEW.CanceladoID}'.\n");

            if (OLD.DataCancelado != NEW.DataCancelado)
                atualizado.Append($"DataCancelado do {this.strItem.ToLower()} alterado de '{OLD.DataCancelado}' para '{NEW.DataCancelado}'.\n");

            if (OLD.MotivoCancelamento != NEW.MotivoCancelamento)
                atualizado.Append($"MotivoCancelamento do {this.strItem.ToLower()} alterado de '{OLD.MotivoCancelamento}' para '{NEW.MotivoCancelamento}'.\n");

            if (OLD.GUIDTorveDor != NEW.GUIDTorveDor)
                atualizado.Append($"GUIDTorveDor do {this.strItem.ToLower()} alterado de '{OLD.GUIDTorveDor}' para '{NEW.GUIDTorveDor}'.\n");

            if (OLD.CNPJIntermediador != NEW.CNPJIntermediador)
                atualizado.Append($"CNPJIntermediador do {this.strItem.ToLower()} alterado de '{OLD.CNPJIntermediador}' para '{NEW.CNPJIntermediador}'.\n");

            if (OLD.NomeUsuarioPerfilIntermediador != NEW.NomeUsuarioPerfilIntermediador)
                atualizado.Append($"NomeUsuarioPerfilIntermediador do {this.strItem.ToLower()} alterado de '{OLD.NomeUsuarioPerfilIntermediador}' para '{NEW.NomeUsuarioPerfilIntermediador}'.\n");

            if (OLD.Intermediador != NEW.Intermediador)
                atualizado.Append($"Intermediador do {this.strItem.ToLower()} alterado de '{OLD.Intermediador.ToString()}' para '{NEW.Intermediador.ToString()}'.\n");

            // The header is inserted at index 0 only when at least one difference was recorded, so
            // an unchanged pair yields "".
            if (atualizado.ToString() != "")
                atualizado.Insert(0, $"{this.strItem} '{NEW.Numero.ToString()}' alterado:\n");

            return atualizado.ToString();
        }

        /// <summary>
        /// With a default selection, progresso is null and the null-conditional call skips building
        /// its argument, so selected.Count is never read. When progresso is set, selected must be
        /// non-null, because Total comes from its Count.
        /// </summary>
        private static void ProgressBulk(
            int percent,
            string stage,
            int processed = 0,
            CopyAllNFModelo55CadastroBulkSelection selection = default) =>
            selection.progresso?.Invoke(
                new ProgressoCopiaBulkNFModelo55
                {
                    Percentual = percent,
                    Etapa = stage,
                    Processadas = processed,
                    Total = selection.selected.Count
                });


        /// <summary>
        /// Maps a column name to the SQL expression used in the INSERT…SELECT. Rules for every
        /// table run first, then root-only overrides, and anything left is read from source alias
        /// S. The checks run in order and the first match wins.
        /// </summary>
        internal static string InsertValue(
            string name,
            bool root = false,
            bool itemChild = false)
        {
            // The root row takes its new GUID from S.NewGuid, while child rows get a fresh NEWID()
            // per row.
            if (Eq(name, "GUID")) return root ? "S.NewGuid" : "NEWID()";
            if (Eq(name, "NotaFiscalID")) return "M.NewNotaFiscalID";
            if (Eq(name, "CadastroID")) return "@CadastroID";
            if (Eq(name, "DataCadastro")) return "GETDATE()";
            // NFItenID is remapped through M only for item child tables; elsewhere it falls
            // through to the source value.
            if (itemChild && Eq(name, "NFItenID")) return "M.NewNFItenID";

            if (root)
            {
                if (Eq(name, "EmpresaID")) return "@EmpresaID";
                if (Eq(name, "DataEmissao")) return "@DataEmissao";
                if (Eq(name, "TipoAmbiente")) return "@TipoAmbiente";
                if (Eq(name, "Numero")) return "S.ReservedNumber";
                if (Eq(name, "ComErro")) return "@ComErro";
                // The stop-start time is stored only when @ComErro is 0; otherwise the column is
                // NULL.
                if (Eq(name, "DataInicioParadaUtc")) return "CASE WHEN @ComErro = 0 THEN @InicioParadaUtc ELSE NULL END";
                // On the copied root, sending, e-mail, processing, cancellation and deletion flags
                // all start at 0.
                if (new[]
                {
                    "Enviada", "EmailEnviado", "EmailEnviadoQtde",
                    "EmTransmissao", "EmProcessamento",
                    "Cancelar", "Cancelado", "AvisoErroCancelamento", "Excluido"
                }.Any(x => Eq(x, name))) return "0";
                // Processing times, contingency data and cancellation details are cleared to NULL
                // on the copied root.
                if (new[]
                {
                    "DataProcessamentoInicio", "DataProcessamentoFim",
                    "Data_Contingencia", "Just_Contingencia",
                    "CanceladoID", "DataCancelado", "MotivoCancelamento"
                }.Any(x => Eq(x, name))) return "NULL";
            }

            // Default: copy the same column from the source row S.
            return "S." + Q(name);
        }

        /// <summary>
        /// Holds the source rows and the column names for each table, and builds the matching
        /// column and value lists for each copied table.
        /// </summary>
        private sealed class TableLoader
        {
            public DataTable sources;
            public Dictionary<string, List<string>> columns;
            public Func<string, bool> lbl;

            /// <summary>
            /// Linear scan of sources that matches on both NotaFiscalID and Serie. object.Equals on
            /// boxed values requires the same type as well as the same value.
            /// </summary>
            internal bool IsNotInSources(DataRow r) =>
                     !sources.Rows.Cast<DataRow>().Any(s =>
                        Equals(s["NotaFiscalID"], r["NotaFiscalID"]) &&
                        Equals(s["Serie"], r["Serie"]));

            /// <summary>
            /// On the root, NotaFiscalID and the integration and import identifiers are left out;
            /// other tables keep every column. A table missing from columns throws
            /// KeyNotFoundException, so check HasTable first.
            /// </summary>
            internal IEnumerable<string> GetColumns(string table, bool root = false) =>
            columns[table].Where(name =>
                        !root ||
                        !new[] { "NotaFiscalID", "IDIntegracao", "IDRequisicao", "GUIDImportacao", "GUIDTorveDor" }.Any(x => Eq(x, name)));
            internal string GetColumnList(string table, bool root = false) => string.Join(", ", this.GetColumns(table, root).Select(Q));

            /// <summary>
            /// Uses the same GetColumns call as GetColumnList with the same root flag, so values
            /// line up with columns by position; itemChild changes only the value expressions.
            /// </summary>
            internal string GetInsertValues(string table, bool root = false, bool itemChild = false) => string.Join(", ", this.GetColumns(table, root).Select(n => InsertValue(n, root, itemChild)));

            /// <summary>
            /// True for any loaded table except NFModelo5565_Emitente.
            /// </summary>
            internal bool HasTable(string name) =>
                        columns.ContainsKey(name) && !Eq(name, "NFModelo5565_Emitente");
        }

        /// <summary>
        /// Passed by value; the default instance has a null callback and a null list.
        /// </summary>
        private struct CopyAllNFModelo55CadastroBulkSelection
        {
            public Action<ProgressoCopiaBulkNFModelo55> progresso;
            public List<Guid> selected;
        }
    }
}
