/*
 * Stores and reads company plan and API add-on orders in dbo.EmpresasPlanosAdicoes through one
 * shared Connection, whose command text and parameters each public method fills and then executes.
 * Constructing an instance first checks that the table and three of its columns exist, and throws
 * if they don't. Insert writes a full row and reads back the server-generated key and timestamps.
 * UpdateGatewayData, MarkPaid, MarkActive, MarkExpired and MarkFailure then change a row's numeric
 * status code, each guarded by a WHERE or CASE so that only certain starting codes move. Every
 * read goes through SelectSingle or SelectList, which share one joined SELECT and turn rows into
 * objects through Map.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;
using EmpresasPlanosAdicoesDados = SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanosAdicoes;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public sealed class EmpresasPlanosAdicoes
    {
        private readonly BusinessObject.UsuarioBO _usuario;
        /// <summary>
        /// Every method reuses this one command object: it sets CommandText, adds its parameters,
        /// then executes. Calls on one instance therefore have to run one at a time.
        /// </summary>
        private readonly Connection _cn = new Connection();

        public EmpresasPlanosAdicoes(BusinessObject.UsuarioBO usuario = null)
        {
            _usuario = usuario;
            // The schema check runs on every construction, so a missing table or column fails here
            // rather than at the first insert or select.
            EnsureSchemaAvailable();
        }

        public ErrorComando Insert(ref EmpresasPlanosAdicoesDados item)
        {
            // Caller-supplied values are kept; only an empty GUID or a default request date is
            // filled in before the row is written.
            item.GUID = item.GUID == Guid.Empty ? Guid.NewGuid() : item.GUID;
            item.DataSolicitacao = item.DataSolicitacao == default ? DateTime.Now : item.DataSolicitacao;
            // A blank reference becomes "PLANADD:" plus the GUID in hyphenated D form, so each row
            // gets a lookup key for SelectByExternalReference. A non-blank reference is trimmed,
            // so " ABC " is stored and later matched as "ABC".
            item.ReferenciaExterna = string.IsNullOrWhiteSpace(item.ReferenciaExterna) ? "PLANADD:" + item.GUID.ToString("D") : item.ReferenciaExterna.Trim();

            _cn.ComandoSQL.CommandText = @"
INSERT INTO dbo.EmpresasPlanosAdicoes
(GUID, EmpresaID, PessoaID, PessoaPagadoraAgrupamentoID, TipoItem, PlanoID, PlanoAPIID, EmpresaPlanoID, ContaReceberID, GatewayPagamentoID,
 Vigencia, Quantidade, ValorContratado, ValorProporcional, ValorRecebido, Solicitante,
 Vendedor, Status, StatusPagamento, ReferenciaExterna, AsaasPagamentoID, DataVencimento,
 DataSolicitacao, DataPagamento, DataAtivacao, DataExpiracao, DataExpirada, LinkCobranca,
 LinkBoleto, LinhaDigitavel, PixCopiaCola, PixQrCodeBase64, UltimoErro, PayloadGateway, CadastroID)
OUTPUT INSERTED.EmpresaPlanoAdicaoID, INSERTED.DataCadastro, INSERTED.DataAtualizacao
VALUES
(@GUID, @EmpresaID, @PessoaID, @PessoaPagadoraAgrupamentoID, @TipoItem, @PlanoID, @PlanoAPIID, @EmpresaPlanoID, @ContaReceberID, @GatewayPagamentoID,
 @Vigencia, @Quantidade, @ValorContratado, @ValorProporcional, @ValorRecebido, @Solicitante,
 @Vendedor, @Status, @StatusPagamento, @ReferenciaExterna, @AsaasPagamentoID, @DataVencimento,
 @DataSolicitacao, @DataPagamento, @DataAtivacao, @DataExpiracao, @DataExpirada, @LinkCobranca,
 @LinkBoleto, @LinhaDigitavel, @PixCopiaCola, @PixQrCodeBase64, @UltimoErro, @PayloadGateway, @CadastroID);";

            // Parameters are added after CommandText is set and must cover every @name in the
            // VALUES list, or the command fails.
            AddParameters(item);
            var error = new ErrorComando();
            // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause returns
            // the inserted row's identity and timestamps as a result set.
            var data = _cn.ExecutaSelect(ref error);
            // On failure, or when no row comes back, the item keeps its previous ID and dates; the
            // caller only learns of the failure through the returned error.
            if (error.Success && data?.Rows.Count > 0)
            {
                item.EmpresaPlanoAdicaoID = Convert.ToInt64(data.Rows[0]["EmpresaPlanoAdicaoID"]);
                item.DataCadastro = Convert.ToDateTime(data.Rows[0]["DataCadastro"]);
                item.DataAtualizacao = Convert.ToDateTime(data.Rows[0]["DataAtualizacao"]);
            }
            return error;
        }

        public ErrorComando UpdateGatewayData(EmpresasPlanosAdicoesDados item)
        {
            // Gateway fields are overwritten unconditionally. Status is kept when UltimoErro
            // starts with 'AGRUPAMENTO: ' or the current status is 2, 3, 4 or 6; UltimoErro is
            // kept only in the first case. For example, a row at status 3 stays at 3 even if
            // @Status is 1.
            _cn.ComandoSQL.CommandText = @"
UPDATE dbo.EmpresasPlanosAdicoes
   SET GatewayPagamentoID = @GatewayPagamentoID,
       AsaasPagamentoID = @AsaasPagamentoID,
       Status = CASE WHEN UltimoErro LIKE N'AGRUPAMENTO: %' OR Status IN (2,3,4,6) THEN Status ELSE @Status END,
       StatusPagamento = @StatusPagamento,
       DataVencimento = @DataVencimento,
       LinkCobranca = @LinkCobranca,
       LinkBoleto = @LinkBoleto,
       LinhaDigitavel = @LinhaDigitavel,
       PixCopiaCola = @PixCopiaCola,
       PixQrCodeBase64 = @PixQrCodeBase64,
       UltimoErro = CASE WHEN UltimoErro LIKE N'AGRUPAMENTO: %' THEN UltimoErro ELSE @UltimoErro END,
       PayloadGateway = @PayloadGateway,
       DataAtualizacao = SYSDATETIME()
 WHERE EmpresaPlanoAdicaoID = @EmpresaPlanoAdicaoID;";
            AddNullable("@GatewayPagamentoID", item.GatewayPagamentoID);
            AddNullable("@AsaasPagamentoID", item.AsaasPagamentoID);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Status", (byte)item.Status));
            AddNullable("@StatusPagamento", item.StatusPagamento);
            // Only the date part of the due date is sent, so 2 PM on a day is stored as midnight
            // of that day.
            AddNullable("@DataVencimento", item.DataVencimento?.Date);
            AddNullable("@LinkCobranca", item.LinkCobranca);
            AddNullable("@LinkBoleto", item.LinkBoleto);
            AddNullable("@LinhaDigitavel", item.LinhaDigitavel);
            AddNullable("@PixCopiaCola", item.PixCopiaCola);
            AddNullable("@PixQrCodeBase64", item.PixQrCodeBase64);
            AddNullable("@UltimoErro", item.UltimoErro);
            AddNullable("@PayloadGateway", item.PayloadGateway);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaPlanoAdicaoID", item.EmpresaPlanoAdicaoID));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Records a payment on a row unless its status is 6; the returned error tells whether the
        /// command ran, not how many rows matched.
        /// </summary>
        public ErrorComando MarkPaid(long id, decimal receivedValue, DateTime paidAt, string paymentStatus, string payload)
        {
            // A received value of zero or less falls back to ValorContratado, so receivedValue 0
            // with a contracted 150.00 stores 150.00. COALESCE keeps the first payment date on
            // repeat calls. Status 0, 1 or 5 becomes 2 unless UltimoErro starts with 'AGRUPAMENTO:
            // ', in which case both Status and UltimoErro stay as they are; otherwise UltimoErro
            // is cleared.
            _cn.ComandoSQL.CommandText = @"
UPDATE dbo.EmpresasPlanosAdicoes
   SET ValorRecebido = CASE WHEN @ValorRecebido > 0 THEN @ValorRecebido ELSE ValorContratado END,
       DataPagamento = COALESCE(DataPagamento, @DataPagamento),
       StatusPagamento = @StatusPagamento,
       Status = CASE WHEN UltimoErro LIKE N'AGRUPAMENTO: %' THEN Status WHEN Status IN (0,1,5) THEN 2 ELSE Status END,
       PayloadGateway = COALESCE(@PayloadGateway, PayloadGateway),
       UltimoErro = CASE WHEN UltimoErro LIKE N'AGRUPAMENTO: %' THEN UltimoErro ELSE NULL END,
       DataAtualizacao = SYSDATETIME()
 WHERE EmpresaPlanoAdicaoID = @ID AND Status <> 6;";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorRecebido", receivedValue));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataPagamento", paidAt));
            AddNullable("@StatusPagamento", paymentStatus);
            // A null payload becomes DBNull, and COALESCE in the SQL then keeps the stored payload
            // rather than erasing it.
            AddNullable("@PayloadGateway", payload);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        public ErrorComando MarkActive(long id, int empresaPlanoId, DateTime activatedAt, DateTime expiresAt)
        {
            // Applies only to status 2 or 3, or to status 5 when a payment date exists and no
            // EmpresaPlanoID is linked yet. COALESCE keeps the first activation and expiry dates,
            // so calling this twice does not shift the expiry.
            _cn.ComandoSQL.CommandText = @"
UPDATE dbo.EmpresasPlanosAdicoes
   SET EmpresaPlanoID = @EmpresaPlanoID,
       Status = 3,
       DataAtivacao = COALESCE(DataAtivacao, @DataAtivacao),
       DataExpiracao = COALESCE(DataExpiracao, @DataExpiracao),
       UltimoErro = NULL,
       DataAtualizacao = SYSDATETIME()
 WHERE EmpresaPlanoAdicaoID = @ID
   AND (Status IN (2,3) OR (Status = 5 AND DataPagamento IS NOT NULL AND EmpresaPlanoID IS NULL));";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaPlanoID", empresaPlanoId));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataAtivacao", activatedAt));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataExpiracao", expiresAt));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        public ErrorComando MarkExpired(long id, DateTime expiredAt)
        {
            // Applies only to status 3 or 5 whose DataExpiracao is at or before expiredAt. A NULL
            // DataExpiracao makes the comparison unknown, so such rows are never expired here.
            _cn.ComandoSQL.CommandText = @"
UPDATE dbo.EmpresasPlanosAdicoes
   SET Status = 4, DataExpirada = COALESCE(DataExpirada, @DataExpirada),
       UltimoErro = NULL, DataAtualizacao = SYSDATETIME()
 WHERE EmpresaPlanoAdicaoID = @ID AND Status IN (3,5) AND DataExpiracao <= @DataExpirada;";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataExpirada", expiredAt));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        public ErrorComando MarkFailure(long id, string message, string paymentStatus = null)
        {
            // Any status other than 4 or 6 moves to 5 with the given message. A null paymentStatus
            // keeps the stored StatusPagamento.
            _cn.ComandoSQL.CommandText = @"
UPDATE dbo.EmpresasPlanosAdicoes
   SET Status = 5, UltimoErro = @UltimoErro,
       StatusPagamento = COALESCE(@StatusPagamento, StatusPagamento),
       DataAtualizacao = SYSDATETIME()
 WHERE EmpresaPlanoAdicaoID = @ID AND Status <> 4 AND Status <> 6;";
            AddNullable("@UltimoErro", message);
            AddNullable("@StatusPagamento", paymentStatus);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", id));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// With updateLock the row is read under UPDLOCK and ROWLOCK, which holds the lock until
        /// the caller's surrounding transaction ends.
        /// </summary>
        public EmpresasPlanosAdicoesDados SelectById(long id, bool updateLock = false) =>
            SelectSingle("a.EmpresaPlanoAdicaoID = @Value", new System.Data.SqlClient.SqlParameter("@Value", id), updateLock);

        public EmpresasPlanosAdicoesDados SelectByGuid(Guid guid) =>
            SelectSingle("a.GUID = @Value", new System.Data.SqlClient.SqlParameter("@Value", guid), false);

        /// <summary>
        /// Blank references return null without querying. The value is trimmed the same way Insert
        /// trims it before storing.
        /// </summary>
        public EmpresasPlanosAdicoesDados SelectByExternalReference(string reference, bool updateLock = false) =>
            string.IsNullOrWhiteSpace(reference) ? null : SelectSingle("a.ReferenciaExterna = @Value", new System.Data.SqlClient.SqlParameter("@Value", reference.Trim()), updateLock);

        public EmpresasPlanosAdicoesDados SelectByAsaasPaymentId(string paymentId) =>
            string.IsNullOrWhiteSpace(paymentId) ? null : SelectSingle("a.AsaasPagamentoID = @Value", new System.Data.SqlClient.SqlParameter("@Value", paymentId.Trim()), false);

        public List<EmpresasPlanosAdicoesDados> SelectByCompany(int empresaId) =>
            SelectList("a.EmpresaID = @EmpresaID", new[] { new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId) },
                "a.DataSolicitacao DESC, a.EmpresaPlanoAdicaoID DESC");

        /// <summary>
        /// Returns company rows with Vigencia 1 whose status is 0, 1, 2, 3 or 5, newest request
        /// first.
        /// </summary>
        public List<EmpresasPlanosAdicoesDados> SelectOpenTemporaryByCompany(int empresaId) =>
            SelectList("a.EmpresaID = @EmpresaID AND a.Vigencia = 1 AND a.Status IN (0,1,2,3,5)",
                new[] { new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId) },
                "a.DataSolicitacao DESC");

        /// <summary>
        /// Picks Vigencia 1 rows at status 0, 2 or 5, plus status 3 rows whose DataExpiracao has
        /// passed `now`. Rows are ordered by least recently updated first, so rows that have waited
        /// longest come first.
        /// </summary>
        public List<EmpresasPlanosAdicoesDados> SelectPendingMaintenance(DateTime now) =>
            SelectList("a.Vigencia = 1 AND ((a.Status IN (0,2,5)) OR (a.Status = 3 AND a.DataExpiracao <= @Now))",
                new[] { new System.Data.SqlClient.SqlParameter("@Now", now) },
                "a.DataAtualizacao, a.EmpresaPlanoAdicaoID");

        public List<EmpresasPlanosAdicoesDados> SelectTemporaryHistory(int? empresaId = null) =>
            SelectList("a.Vigencia = 1 AND (@EmpresaID IS NULL OR a.EmpresaID = @EmpresaID)",
                new[] { new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaId.HasValue ? (object)empresaId.Value : DBNull.Value) },
                "a.DataSolicitacao DESC, a.EmpresaPlanoAdicaoID DESC");

        /// <summary>
        /// "1 = 1" fills the WHERE slot that BuildSelectSql always emits, so every row of every
        /// Vigencia is returned.
        /// </summary>
        public List<EmpresasPlanosAdicoesDados> SelectReportHistory() =>
            SelectList("1 = 1", Array.Empty<System.Data.SqlClient.SqlParameter>(), "a.DataSolicitacao DESC, a.EmpresaPlanoAdicaoID DESC");

        /// <summary>
        /// Only open rows that already carry an EmpresaPlanoID are kept; the set removes duplicates
        /// when several add-ons point to the same plan.
        /// </summary>
        public HashSet<int> SelectTemporaryEmpresaPlanoIds(int empresaId) =>
            new HashSet<int>(SelectOpenTemporaryByCompany(empresaId).Where(x => x.EmpresaPlanoID.HasValue).Select(x => x.EmpresaPlanoID.Value));

        private EmpresasPlanosAdicoesDados SelectSingle(string where, System.Data.SqlClient.SqlParameter parameter, bool updateLock)
        {
            // Locked reads use UPDLOCK/ROWLOCK on the add-on table only; unlocked reads use
            // NOLOCK, which takes no shared locks and does not wait on writers.
            var hint = updateLock ? "WITH (UPDLOCK, ROWLOCK)" : "WITH (NOLOCK)";
            // If several rows match, ordering by descending ID makes the highest ID the one
            // returned.
            _cn.ComandoSQL.CommandText = BuildSelectSql(where, hint) + " ORDER BY a.EmpresaPlanoAdicaoID DESC";
            _cn.ComandoSQL.Parameters.Add(parameter);
            var error = new ErrorComando();
            var data = _cn.ExecutaSelect(ref error);
            // Both a query error and an empty result return null, so callers can't tell them
            // apart.
            return error.Success && data?.Rows.Count > 0 ? Map(data.Rows[0]) : null;
        }

        /// <summary>
        /// The where and order strings are concatenated into the SQL. Callers here pass only fixed
        /// text, and all variable values go through parameters.
        /// </summary>
        private List<EmpresasPlanosAdicoesDados> SelectList(string where, IEnumerable<System.Data.SqlClient.SqlParameter> parameters, string order)
        {
            _cn.ComandoSQL.CommandText = BuildSelectSql(where, "WITH (NOLOCK)") + " ORDER BY " + order;
            foreach (var p in parameters)
                _cn.ComandoSQL.Parameters.Add(p);
            var error = new ErrorComando();
            var data = _cn.ExecutaSelect(ref error);
            var list = new List<EmpresasPlanosAdicoesDados>();
            // An error gives an empty list, the same result as a query that matches nothing.
            if (!error.Success || data == null)
                return list;
            foreach (DataRow row in data.Rows)
                list.Add(Map(row));
            return list;
        }

        /// <summary>
        /// The hint applies only to the add-on table, and the joins always use NOLOCK. The inner
        /// join to Empresas drops add-ons without a matching company. PlanoNome comes from
        /// PlanosAPIs when TipoItem is 1, otherwise from Planos. Email is the person's address
        /// unless it is NULL or empty, then the company contact address.
        /// </summary>
        private static string BuildSelectSql(string where, string hint) => @"
SELECT a.*, CASE WHEN a.TipoItem = 1 THEN api.Nome ELSE p.Nome END AS PlanoNome, e.RazaoSocial AS EmpresaRazaoSocial, e.CNPJ,
       COALESCE(NULLIF(pe.Email, ''), e.EmailContato) AS Email
  FROM dbo.EmpresasPlanosAdicoes a " + hint + @"
  JOIN dbo.Empresas e WITH (NOLOCK) ON e.EmpresaID = a.EmpresaID
  LEFT JOIN dbo.Planos p WITH (NOLOCK) ON p.PlanoID = a.PlanoID
  LEFT JOIN dbo.PlanosAPIs api WITH (NOLOCK) ON api.PlanoAPIID = a.PlanoAPIID
  LEFT JOIN dbo.Pessoas pe WITH (NOLOCK) ON pe.PessoaID = a.PessoaID
 WHERE " + where;

        private void AddParameters(EmpresasPlanosAdicoesDados item)
        {
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", item.GUID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", item.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PessoaID", item.PessoaID));
            AddNullable("@PessoaPagadoraAgrupamentoID", item.PessoaPagadoraAgrupamentoID);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoItem", (byte)item.TipoItem));
            AddNullable("@PlanoID", item.PlanoID);
            AddNullable("@PlanoAPIID", item.PlanoAPIID);
            AddNullable("@EmpresaPlanoID", item.EmpresaPlanoID);
            AddNullable("@ContaReceberID", item.ContaReceberID);
            AddNullable("@GatewayPagamentoID", item.GatewayPagamentoID);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Vigencia", (byte)item.Vigencia));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Quantidade", item.Quantidade));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorContratado", item.ValorContratado));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorProporcional", item.ValorProporcional));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorRecebido", item.ValorRecebido));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Solicitante", item.Solicitante ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Vendedor", item.Vendedor ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Status", (byte)item.Status));
            AddNullable("@StatusPagamento", item.StatusPagamento);
            // Sent as is; Insert has already guaranteed a non-blank value.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReferenciaExterna", item.ReferenciaExterna));
            AddNullable("@AsaasPagamentoID", item.AsaasPagamentoID);
            AddNullable("@DataVencimento", item.DataVencimento?.Date);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataSolicitacao", item.DataSolicitacao));
            AddNullable("@DataPagamento", item.DataPagamento);
            AddNullable("@DataAtivacao", item.DataAtivacao);
            AddNullable("@DataExpiracao", item.DataExpiracao);
            AddNullable("@DataExpirada", item.DataExpirada);
            AddNullable("@LinkCobranca", item.LinkCobranca);
            AddNullable("@LinkBoleto", item.LinkBoleto);
            AddNullable("@LinhaDigitavel", item.LinhaDigitavel);
            AddNullable("@PixCopiaCola", item.PixCopiaCola);
            AddNullable("@PixQrCodeBase64", item.PixQrCodeBase64);
            AddNullable("@UltimoErro", item.UltimoErro);
            AddNullable("@PayloadGateway", item.PayloadGateway);
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", item.CadastroID));
        }

        /// <summary>
        /// Only null becomes DBNull. An empty string is sent as an empty string, so a value that
        /// Map read from a NULL column as "" is written back as "", not NULL.
        /// </summary>
        private void AddNullable(string name, object value) =>
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter(name, value ?? DBNull.Value));

        /// <summary>
        /// Missing columns and DBNull both yield the given fallback, so nullable fields come back
        /// null and text fields come back as empty strings.
        /// </summary>
        private static EmpresasPlanosAdicoesDados Map(DataRow row)
        {
            T Read<T>(string name, T fallback = default)
            {
                // Checking Columns.Contains lets the same mapper handle any result shape that
                // lacks some of the columns.
                if (!row.Table.Columns.Contains(name) || row[name] == DBNull.Value) return fallback;
                var type = Nullable.GetUnderlyingType(typeof(T));
                object converted = Convert.ChangeType(row[name], type ?? typeof(T));
                // For nullable targets, conversion goes to the underlying type and the result is
                // wrapped. For example, Read<int?> on a column holding 42 converts to int 42 and
                // then creates an int? holding 42.
                return type == null ? (T)converted : (T)Activator.CreateInstance(typeof(T), converted);
            }

            return new EmpresasPlanosAdicoesDados
            {
                EmpresaPlanoAdicaoID = Read("EmpresaPlanoAdicaoID", 0L),
                GUID = row["GUID"] is Guid g ? g : Guid.Parse(row["GUID"].ToString()),
                PessoaPagadoraAgrupamentoID = Read<long?>("PessoaPagadoraAgrupamentoID", null),
                EmpresaID = Read("EmpresaID", 0),
                PessoaID = Read("PessoaID", 0L),
                PlanoID = Read<int?>("PlanoID", null),
                TipoItem = (EmpresaPlanoAdicaoTipo)Read("TipoItem", (byte)0),
                PlanoAPIID = Read<int?>("PlanoAPIID", null),
                EmpresaPlanoID = Read<int?>("EmpresaPlanoID", null),
                ContaReceberID = Read<int?>("ContaReceberID", null),
                GatewayPagamentoID = Read<int?>("GatewayPagamentoID", null),
                Vigencia = (EmpresaPlanoAdicaoVigencia)Read("Vigencia", (byte)0),
                Quantidade = Read("Quantidade", 0),
                ValorContratado = Read("ValorContratado", 0.00M),
                ValorProporcional = Read("ValorProporcional", 0.00M),
                ValorRecebido = Read("ValorRecebido", 0.00M),
                Solicitante = Read("Solicitante", string.Empty),
                Vendedor = Read("Vendedor", string.Empty),
                Status = (EmpresaPlanoAdicaoStatus)Read("Status", (byte)0),
                StatusPagamento = Read("StatusPagamento", string.Empty),
                ReferenciaExterna = Read("ReferenciaExterna", string.Empty),
                AsaasPagamentoID = Read("AsaasPagamentoID", string.Empty),
                DataVencimento = Read<DateTime?>("DataVencimento", null),
                DataSolicitacao = Read("DataSolicitacao", default(DateTime)),
                DataPagamento = Read<DateTime?>("DataPagamento", null),
                DataAtivacao = Read<DateTime?>("DataAtivacao", null),
                DataExpiracao = Read<DateTime?>("DataExpiracao", null),
                DataExpirada = Read<DateTime?>("DataExpirada", null),
                LinkCobranca = Read("LinkCobranca", string.Empty),
                LinkBoleto = Read("LinkBoleto", string.Empty),
                LinhaDigitavel = Read("LinhaDigitavel", string.Empty),
                PixCopiaCola = Read("PixCopiaCola", string.Empty),
                PixQrCodeBase64 = Read("PixQrCodeBase64", string.Empty),
                UltimoErro = Read("UltimoErro", string.Empty),
                PayloadGateway = Read("PayloadGateway", string.Empty),
                CadastroID = Read("CadastroID", 0),
                DataCadastro = Read("DataCadastro", default(DateTime)),
                DataAtualizacao = Read("DataAtualizacao", default(DateTime)),
                PlanoNome = Read("PlanoNome", string.Empty),
                EmpresaRazaoSocial = Read("EmpresaRazaoSocial", string.Empty),
                CNPJ = Read("CNPJ", string.Empty),
                Email = Read("Email", string.Empty)
            };
        }

        /// <summary>
        /// Throws InvalidOperationException unless the query succeeds and returns exactly one row
        /// whose value is 1.
        /// </summary>
        private void EnsureSchemaAvailable()
        {
            // The SET options are applied to the session before the check. The check yields 1 only
            // when the table exists and has the TipoItem, PlanoAPIID and
            // PessoaPagadoraAgrupamentoID columns.
            _cn.ComandoSQL.CommandText = @"
SET ANSI_NULLS ON;
SET ANSI_PADDING ON;
SET ANSI_WARNINGS ON;
SET ARITHABORT ON;
SET CONCAT_NULL_YIELDS_NULL ON;
SET QUOTED_IDENTIFIER ON;
SET NUMERIC_ROUNDABORT OFF;
SELECT CASE WHEN OBJECT_ID(N'dbo.EmpresasPlanosAdicoes', N'U') IS NOT NULL
 AND COL_LENGTH(N'dbo.EmpresasPlanosAdicoes', N'TipoItem') IS NOT NULL
 AND COL_LENGTH(N'dbo.EmpresasPlanosAdicoes', N'PlanoAPIID') IS NOT NULL
 AND COL_LENGTH(N'dbo.EmpresasPlanosAdicoes', N'PessoaPagadoraAgrupamentoID') IS NOT NULL
 THEN 1 ELSE 0 END AS EstruturaAtualizada;";
            var error = new ErrorComando();
            var data = _cn.ExecutaSelect(ref error);
            // A null result makes `data?.Rows.Count != 1` true, so a missing result set also
            // throws.
            if (!error.Success || data?.Rows.Count != 1 || Convert.ToInt32(data.Rows[0][0]) != 1)
                throw new InvalidOperationException("Estrutura de adições de planos e APIs indisponível. Aplique databases/tables/EmpresasPlanosAdicoes.sql antes de usar esta versão.");
        }
    }
}
