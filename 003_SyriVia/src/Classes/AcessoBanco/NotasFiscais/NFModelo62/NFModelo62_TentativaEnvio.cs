/*
 * Stores the send attempts of model 62 invoices (NFModelo62_TentativaEnvio rows) and moves them
 * through their life cycle, keeping them in step with the invoice row in NFModelo62, the
 * authorization row in NFModelo62_Envio and the error history in NFModelo62_Erros. Simple reads
 * and single-statement writes run straight on the shared command. The operation methods run whole
 * T-SQL scripts in one transaction: each takes an exclusive sp_getapplock keyed on the invoice ID,
 * rechecks company and invoice metadata, and answers with one status row. An attempt starts active
 * as Gerada, becomes Transmitida, and leaves the active state as Finalizada, ErroManual or
 * FinalizacaoPendente; the last state can lead to ReenvioProgramado and ReenvioConcluido. All
 * results pass through ExecutarSelectSeguro, which turns marker strings thrown by the scripts into
 * typed exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Services.Fiscal;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// The operation scripts share one status convention, which ExecutarOperacaoSegura maps into
    /// TentativaEnvioOperacaoResultado. 1 means the change was made. 2 means the attempt was
    /// already in the requested or an equivalent state. 3 means the attempt or invoice was not
    /// found. 4 means the current state or the supplied data does not allow the change. 5 means a
    /// company mismatch. 6 signals a conflict with persisted NFModelo62_Envio rows. Every script
    /// obtains the same app lock resource string for an invoice, so all operations on one invoice
    /// run one after another.
    /// </summary>
    public class NFModelo62_TentativaEnvio
    {
        internal const string SqlAtualizarTentativaFinalizada = @"
    UPDATE NFModelo62_TentativaEnvio
       SET Status = 'Finalizada',
           Ativa = 0,
           DataUltimaTentativa = COALESCE(DataUltimaTentativa, GETDATE()),
           DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
           NumeroProtocolo = @NumeroProtocolo,
           StatusProtocolo = @StatusProtocolo,
           Motivo = @MotivoProtocolo
     WHERE ID = @TentativaAutorizadaID
       AND EmpresaID = @EmpresaID;";

        /// <summary>
        /// Marks an invoice as sent when an authorization row already exists in NFModelo62_Envio,
        /// and records the supplied history text. Both writes happen in one transaction under the
        /// invoice's app lock. Outcomes are checked in this order: 5 when the invoice does not
        /// match company, environment, model 62, series and number; 3 when no envio row has status
        /// 100 or 150; 4 when more than one envio row exists; 1 after both writes. SUM over zero
        /// rows yields NULL, hence the ISNULL. Example: two envio rows, neither authorized, return
        /// 3 and not 4, because the authorization test runs first.
        /// </summary>
        internal const string SqlReconciliarAutorizacaoPersistida = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255),
            @NotaCount INT,
            @EnvioCount INT,
            @AutorizacaoCount INT;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    SELECT @NotaCount = COUNT(1)
      FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND TipoAmbiente = @TipoAmbiente
       AND Modelo = 62
       AND Serie = @Serie
       AND NumeroNF = @NumeroNF;

    IF @NotaCount <> 1
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A nota fiscal não pertence à empresa ou seus metadados são incompatíveis.' AS Mensagem;
        RETURN;
    END;

    SELECT @EnvioCount = COUNT(1),
           @AutorizacaoCount = SUM(CASE WHEN StatusProtocolo IN (100, 150) THEN 1 ELSE 0 END)
      FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    SET @AutorizacaoCount = ISNULL(@AutorizacaoCount, 0);

    IF @AutorizacaoCount = 0
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Não foi localizada autorização persistida para a nota fiscal.' AS Mensagem;
        RETURN;
    END;

    IF @EnvioCount > 1
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Existem múltiplos envios persistidos para a mesma nota fiscal.' AS Mensagem;
        RETURN;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'RECONCILIACAO_UPDATE_FALHOU', 1;
    END;

    IF COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL
    BEGIN
        EXEC sys.sp_executesql
            N'INSERT INTO NFModelo62_Erros
              (
                  NotaFiscalID, DataErro, Erro, CadastroID
              )
              VALUES
              (
                  @NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno
              );',
            N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(2000), @CadastroIDInterno INT',
            @NotaFiscalIDInterno = @NotaFiscalID,
            @ErroInterno = @Erro,
            @CadastroIDInterno = @CadastroID;
    END
    ELSE
    BEGIN
        INSERT INTO NFModelo62_Erros
        (
            NotaFiscalID, DataErro, Erro
        )
        VALUES
        (
            @NotaFiscalID, GETDATE(), @Erro
        );
    END;

    COMMIT TRAN;
    SELECT 1 AS StatusOperacao, N'NFCom já autorizada reconciliada como enviada e registrada no histórico.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";

        /// <summary>
        /// Single connection wrapper whose ComandoSQL every method reuses. Each method overwrites
        /// the command's text and parameters and then executes it, so all parameters for a command
        /// must be added after its text is set and before the next call on the same instance.
        /// </summary>
        private readonly SyriVia.Connection _cn;

        public NFModelo62_TentativaEnvio()
        {
            // Each instance builds its own Connection, so two instances never share a ComandoSQL.
            _cn = new SyriVia.Connection();
        }

        /// <summary>
        /// Reads with NOLOCK and without company checks, so it can see uncommitted rows. Like the
        /// Segura variants it clears earlier parameters and throws when the query fails.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectAtiva(long notaFiscalID, int tipoAmbiente)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // TOP 1 with ORDER BY ID DESC picks the newest row when several attempts for the same
            // invoice and environment have Ativa = 1.
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo62_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Ativa = 1
                 ORDER BY ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));

            // No row means there is no active attempt, and the caller gets null; otherwise only
            // the first row is mapped.
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Looks up an attempt by access key for one invoice and environment, without the company
        /// join and with NOLOCK, like SelectAtiva. Ordering by Ativa DESC makes an active attempt
        /// win over inactive ones with the same key; among rows with the same Ativa, the highest ID
        /// wins. Example: ID 7 with Ativa 0 and ID 5 with Ativa 1, both with the same key, return
        /// ID 5.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectByChave(long notaFiscalID, int tipoAmbiente, string chave)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo62_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Chave = @Chave
                 ORDER BY Ativa DESC, ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            // The key is sent as VarChar(44). A null key becomes an empty string, which matches
            // only rows whose Chave is stored as empty; a NULL Chave never satisfies the equality.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", SqlDbType.VarChar, 44) { Value = chave ?? string.Empty });

            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Returns the most recently finalized attempt whose protocol status is 100 or 150 and
        /// whose key is not blank. NULLIF(LTRIM(RTRIM(ISNULL(...)))) turns null, empty and
        /// space-only keys into NULL, so all three are excluded. Ties on DataFinalizacao fall back
        /// to the higher ID. Returns null when no row qualifies.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectUltimaAutorizada(long notaFiscalID, int tipoAmbiente)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo62_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Status = 'Finalizada'
                   AND StatusProtocolo IN (100, 150)
                   AND NULLIF(LTRIM(RTRIM(ISNULL(Chave, ''))), '') IS NOT NULL
                 ORDER BY DataFinalizacao DESC, ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));

            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Gives the same answer as SelectAtiva, but only when the attempt and its invoice both
        /// belong to empresaID and the invoice still has model 62 and the attempt's environment,
        /// series and number. An attempt whose invoice metadata has since changed is not returned.
        /// It reads without NOLOCK, under the session's default isolation.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectAtivaSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente)
        {
            // PrepararComando clears the earlier parameters, so the three Add calls below form the
            // complete parameter set.
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo62_TentativaEnvio AS t
                  INNER JOIN NFModelo62 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = 62
                         AND nf.Serie = t.Serie
                         AND nf.NumeroNF = t.NumeroNF
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Ativa = 1
                 ORDER BY t.ID DESC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Fetches one attempt by ID, but only through the same company and metadata join as the
        /// other checked reads. An ID that belongs to another company, invoice or environment
        /// yields null instead of the row. The ID is what selects the row; the other three filters
        /// act as guards.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectByIdSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            long tentativaEnvioID)
        {
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo62_TentativaEnvio AS t
                  INNER JOIN NFModelo62 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = 62
                         AND nf.Serie = t.Serie
                         AND nf.NumeroNF = t.NumeroNF
                 WHERE t.ID = @ID
                   AND t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Finds the inactive resend marker of an invoice, meaning an attempt other than the
        /// current one with status ReenvioProgramado or ReenvioConcluido. The query asks for TOP 2
        /// so that ambiguity shows up: exactly one matching row is returned, while zero or two rows
        /// both give null. Example: inactive markers with ID 40 and 52 produce two rows and a null
        /// result, not ID 52.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectMarcadorReenvioSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            long tentativaAtualID)
        {
            PrepararComando(@"
                SELECT TOP 2 t.*
                  FROM NFModelo62_TentativaEnvio AS t
                  INNER JOIN NFModelo62 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = 62
                         AND nf.Serie = t.Serie
                         AND nf.NumeroNF = t.NumeroNF
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.ID <> @ID
                   AND t.Status IN ('ReenvioProgramado', 'ReenvioConcluido')
                   AND t.Ativa = 0
                 ORDER BY t.ID DESC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaAtualID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count != 1)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Key lookup with the company and metadata join used by the other checked reads. As in
        /// SelectByChave, active attempts sort first and then the highest ID; a null key is sent as
        /// an empty string.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio SelectByChaveSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            string chave)
        {
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo62_TentativaEnvio AS t
                  INNER JOIN NFModelo62 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = 62
                         AND nf.Serie = t.Serie
                         AND nf.NumeroNF = t.NumeroNF
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Chave = @Chave
                 ORDER BY t.Ativa DESC, t.ID DESC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", SqlDbType.VarChar, 44)
            {
                Value = chave ?? string.Empty
            });
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            return Map(rows.Rows[0]);
        }

        /// <summary>
        /// Lists every attempt of the invoice and environment that carries a non-blank key, active
        /// or not, oldest first by DataCriacao and then by ID, under the company and metadata join.
        /// When nothing matches the result is an empty list, not null, because the rows are
        /// projected through Map with LINQ.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio> SelectHistoricasSeguras(int empresaID, long notaFiscalID, int tipoAmbiente)
        {
            PrepararComando(@"
                SELECT t.*
                  FROM NFModelo62_TentativaEnvio AS t
                  INNER JOIN NFModelo62 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = 62
                         AND nf.Serie = t.Serie
                         AND nf.NumeroNF = t.NumeroNF
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND NULLIF(LTRIM(RTRIM(ISNULL(t.Chave, ''))), '') IS NOT NULL
                 ORDER BY t.DataCriacao ASC, t.ID ASC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            return ExecutarSelectSeguro().Rows.Cast<DataRow>().Select(Map).ToList();
        }

        /// <summary>
        /// Reads the invoice row itself, filtered only by company and ID, and maps the ten selected
        /// columns; missing or NULL columns fall back to 0 or false through the Get helpers.
        /// Returns null when the invoice does not exist or belongs to another company.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62 SelectNotaSegura(int empresaID, long notaFiscalID)
        {
            PrepararComando(@"
                SELECT NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroNF, CadastroID,
                       Enviada, EmailEnviado, EmailEnviadoQtde
                  FROM NFModelo62
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            var rows = ExecutarSelectSeguro();
            if (rows.Rows.Count == 0)
            {
                return null;
            }

            var row = rows.Rows[0];
            return new AcessoDados.NotasFiscais.NFModelo62.NFModelo62
            {
                NotaFiscalID = GetLong(row, "NotaFiscalID"),
                EmpresaID = GetInt(row, "EmpresaID"),
                TipoAmbiente = GetInt(row, "TipoAmbiente"),
                Modelo = GetInt(row, "Modelo"),
                Serie = GetInt(row, "Serie"),
                NumeroNF = GetInt(row, "NumeroNF"),
                CadastroID = GetInt(row, "CadastroID"),
                Enviada = GetBool(row, "Enviada"),
                EmailEnviado = GetBool(row, "EmailEnviado"),
                EmailEnviadoQtde = GetInt(row, "EmailEnviadoQtde")
            };
        }

        /// <summary>
        /// Returns the active attempt for the invoice, creating it as Gerada when none exists, and
        /// writes the resulting ID into classe.ID. Calls for the same invoice queue on the app
        /// lock, so concurrent callers receive the same row. Failures surface through
        /// ExecutarSelectSeguro: ENVIO_PARADO becomes NFModelo62EnvioParadoException,
        /// NOTA_INCOMPATIVEL becomes InvalidOperationException, and a lock failure becomes
        /// DataException.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio RegistrarOuObterAtiva(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio classe)
        {
            if (classe == null)
            {
                throw new ArgumentNullException(nameof(classe));
            }

            // The script checks in order. An invoice matching all metadata with Enviada = 0 and
            // ComErro = 1 throws ENVIO_PARADO. Next, the invoice must match, be unsent and
            // error-free, have EmProcessamento = 1, and belong to a company without a
            // ConfiguracoesCertificado row; otherwise NOTA_INCOMPATIVEL. An existing active
            // attempt is reused only if its series and number equal the request, otherwise also
            // NOTA_INCOMPATIVEL. A new insert takes its ID through OUTPUT INTO a table variable.
            // The final SELECT after COMMIT returns the stored row, not the caller's values.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255);

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    IF EXISTS
    (
        SELECT 1
          FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND TipoAmbiente = @TipoAmbiente
           AND Modelo = 62
           AND Serie = @Serie
           AND NumeroNF = @NumeroNF
           AND Enviada = 0
           AND ComErro = 1
    )
    BEGIN
        THROW 51006, N'ENVIO_PARADO', 1;
    END;

    IF NOT EXISTS
    (
        SELECT 1
          FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND TipoAmbiente = @TipoAmbiente
           AND Modelo = 62
           AND Serie = @Serie
           AND NumeroNF = @NumeroNF
           AND Enviada = 0
           AND ComErro = 0
           AND EmProcessamento = 1
           AND NOT EXISTS
               (SELECT 1 FROM ConfiguracoesCertificado AS cc
                 WHERE cc.EmpresaID = NFModelo62.EmpresaID)
    )
    BEGIN
        THROW 51001, N'NOTA_INCOMPATIVEL', 1;
    END;

    DECLARE @TentativaID BIGINT,
            @TentativaSerie INT,
            @TentativaNumero INT;

    SELECT TOP 1 @TentativaID = ID,
                 @TentativaSerie = Serie,
                 @TentativaNumero = NumeroNF
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND TipoAmbiente = @TipoAmbiente
       AND Ativa = 1
     ORDER BY ID DESC;

    IF @TentativaID IS NOT NULL
       AND (@TentativaSerie <> @Serie OR @TentativaNumero <> @NumeroNF)
    BEGIN
        THROW 51001, N'NOTA_INCOMPATIVEL', 1;
    END;

    IF @TentativaID IS NULL
    BEGIN
        DECLARE @Inserida TABLE (ID BIGINT NOT NULL);

        INSERT INTO NFModelo62_TentativaEnvio
        (
            NotaFiscalID, EmpresaID, TipoAmbiente, Serie, NumeroNF, Chave,
            DigestValue, NumeroLote, ArquivoXml, CaminhoXmlRelativo, Origem,
            IdentificadorOrigem, Status, Ativa, DataCriacao
        )
        OUTPUT INSERTED.ID INTO @Inserida(ID)
        VALUES
        (
            @NotaFiscalID, @EmpresaID, @TipoAmbiente, @Serie, @NumeroNF, @Chave,
            @DigestValue, @NumeroLote, @ArquivoXml, @CaminhoXmlRelativo, @Origem,
            @IdentificadorOrigem, 'Gerada', 1, GETDATE()
        );

        SELECT @TentativaID = ID FROM @Inserida;
    END;

    COMMIT TRAN;

    SELECT TOP 1 *
      FROM NFModelo62_TentativaEnvio
     WHERE ID = @TentativaID;
END TRY
BEGIN CATCH
    DECLARE @NumeroErro INT = ERROR_NUMBER();
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;

    IF @NumeroErro IN (2601, 2627)
    BEGIN
        SELECT TOP 1 t.*
          FROM NFModelo62_TentativaEnvio AS t
          INNER JOIN NFModelo62 AS nf
                  ON nf.NotaFiscalID = t.NotaFiscalID
                 AND nf.EmpresaID = @EmpresaID
                 AND nf.TipoAmbiente = t.TipoAmbiente
                 AND nf.Modelo = 62
                 AND nf.Serie = t.Serie
                 AND nf.NumeroNF = t.NumeroNF
                 AND nf.Enviada = 0
                 AND nf.ComErro = 0
                 AND nf.EmProcessamento = 1
                 AND NOT EXISTS
                     (SELECT 1 FROM ConfiguracoesCertificado AS cc
                       WHERE cc.EmpresaID = nf.EmpresaID)
         WHERE t.NotaFiscalID = @NotaFiscalID
           AND t.EmpresaID = @EmpresaID
           AND t.TipoAmbiente = @TipoAmbiente
           AND t.Ativa = 1
         ORDER BY t.ID DESC;

        IF @@ROWCOUNT = 0
        BEGIN
            THROW;
        END;
        RETURN;
    END;

    THROW;
END CATCH;");
            // AddParametrosBase supplies every @ name the script uses, including the insert-only
            // columns. In the CATCH block, error numbers 2601 and 2627 are SQL Server's
            // duplicate-key errors for unique indexes and constraints. On those, the script rolls
            // back, re-reads the active attempt under the same eligibility join and returns it. It
            // rethrows only when that re-read finds no row.
            AddParametrosBase(classe);

            var table = ExecutarSelectSeguro();
            // An empty result is raised as a DataException instead of being returned as null,
            // because this method always hands back an attempt.
            if (table.Rows.Count == 0)
            {
                throw new DataException("O registro da tentativa não retornou a tentativa canônica.");
            }

            var tentativa = Map(table.Rows[0]);
            // classe.ID receives the stored ID even when an existing attempt was reused. The
            // caller's object then points at that row while its other fields keep the caller's
            // values.
            classe.ID = tentativa.ID;
            return tentativa;
        }

        /// <summary>
        /// Checks the arguments on the client before touching the database: company and invoice IDs
        /// must be positive, the environment must be 1 or 2, the cadastro ID must pass
        /// CadastroAuditoriaEhValido, and the history text must not be blank; it is trimmed before
        /// being sent. The script is SqlReconciliarAutorizacaoPersistida, and its single status row
        /// becomes the result.
        /// </summary>
        public TentativaEnvioOperacaoResultado ReconciliarAutorizacaoPersistidaSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            int serie,
            int numeroNF,
            int cadastroID,
            string erro)
        {
            if (empresaID <= 0) throw new ArgumentOutOfRangeException(nameof(empresaID));
            if (notaFiscalID <= 0) throw new ArgumentOutOfRangeException(nameof(notaFiscalID));
            if (tipoAmbiente != 1 && tipoAmbiente != 2) throw new ArgumentOutOfRangeException(nameof(tipoAmbiente));
            if (!CadastroAuditoriaEhValido(cadastroID)) throw new ArgumentOutOfRangeException(nameof(cadastroID));
            if (string.IsNullOrWhiteSpace(erro)) throw new ArgumentException("O histórico da reconciliação deve ser informado.", nameof(erro));

            // In the script's invoice update, DataInicioParadaUtc is kept only when cancellation
            // is requested (Cancelar = 1, Cancelado = 0) and the invoice was already Enviada. When
            // cancellation is requested on an unsent invoice, the field is set to the current UTC
            // time; in every other case it is cleared. Example: Cancelar 1, Cancelado 0, Enviada 0
            // gets SYSUTCDATETIME(); Cancelar 0 gets NULL. If the update does not affect exactly
            // one row, the script throws 51004 and the CATCH block rolls everything back.
            PrepararComando(SqlReconciliarAutorizacaoPersistida);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", SqlDbType.Int) { Value = empresaID });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", SqlDbType.BigInt) { Value = notaFiscalID });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", SqlDbType.Int) { Value = tipoAmbiente });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", SqlDbType.Int) { Value = serie });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", SqlDbType.Int) { Value = numeroNF });
            // The history row carries @CadastroID only when NFModelo62_Erros has that column. The
            // INSERT that names the column runs through sp_executesql, so the outer batch still
            // compiles on a schema without it; the plain INSERT covers that other case.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", SqlDbType.Int) { Value = cadastroID });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Erro", SqlDbType.NVarChar, 2000) { Value = erro.Trim() });
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Zero and negative IDs are rejected unless they equal Utils.SyncUserIDSistema, which
        /// passes whatever its value is; any positive ID passes.
        /// </summary>
        private static bool CadastroAuditoriaEhValido(int cadastroID)
        {
            return cadastroID > 0 || cadastroID == Utils.SyncUserIDSistema;
        }

        /// <summary>
        /// Inserts an active Gerada attempt directly. It skips the app lock, the invoice checks and
        /// the active-attempt lookup that RegistrarOuObterAtiva performs. OUTPUT INSERTED.ID hands
        /// the new key to ExecutaComando, which returns it through the out parameter. Returns true
        /// only when the command succeeded and reported affected rows.
        /// </summary>
        public bool InsertGerada(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio classe)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO dbo.NFModelo62_TentativaEnvio
                (
                    NotaFiscalID, EmpresaID, TipoAmbiente, Serie, NumeroNF, Chave,
                    DigestValue, NumeroLote, ArquivoXml, CaminhoXmlRelativo, Origem,
                    IdentificadorOrigem, Status, Ativa, DataCriacao
                )
                OUTPUT INSERTED.ID
                VALUES
                (
                    @NotaFiscalID, @EmpresaID, @TipoAmbiente, @Serie, @NumeroNF, @Chave,
                    @DigestValue, @NumeroLote, @ArquivoXml, @CaminhoXmlRelativo, @Origem,
                    @IdentificadorOrigem, 'Gerada', 1, GETDATE()
                )";
            AddParametrosBase(classe);
            var error = _cn.ExecutaComando(false, out long id);
            // The ID is assigned before the success check, so after a failure classe.ID holds
            // whatever value ExecutaComando returned through id.
            classe.ID = id;
            return error.Success && error.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Sets an attempt to Transmitida with the given batch number and a fresh
        /// DataUltimaTentativa, but only while it is active. An inactive or unknown ID updates
        /// nothing and returns false. A null batch number is stored as empty. There are no company
        /// or invoice checks here, unlike MarcarTransmitidaSegura.
        /// </summary>
        public bool MarcarTransmitida(long tentativaEnvioID, string numeroLote)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62_TentativaEnvio
                   SET Status = 'Transmitida',
                       NumeroLote = @NumeroLote,
                       DataUltimaTentativa = GETDATE()
                 WHERE ID = @ID
                   AND Ativa = 1";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? ""));
            var error = _cn.ExecutaComando(false);
            return error.Success && error.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Finalizes an attempt by ID in any state, active or not, setting it inactive with the
        /// given protocol data. It neither checks the status code nor refuses an already finalized
        /// row, so a second call replaces the earlier protocol and DataFinalizacao; FinalizarSegura
        /// applies those checks.
        /// </summary>
        public bool Finalizar(long tentativaEnvioID, string numeroProtocolo, int statusProtocolo, string motivo)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62_TentativaEnvio
                   SET Status = 'Finalizada',
                       Ativa = 0,
                       DataFinalizacao = GETDATE(),
                       NumeroProtocolo = @NumeroProtocolo,
                       StatusProtocolo = @StatusProtocolo,
                       Motivo = @Motivo
                 WHERE ID = @ID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? ""));
            var error = _cn.ExecutaComando(false);
            return error.Success && error.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Moves any attempt with this ID to ErroManual and inactive, storing the reason and an
        /// optional protocol status; a null statusProtocolo is written as SQL NULL through
        /// DBNull.Value. The invoice row is left untouched, whereas MarcarErroManualSegura also
        /// stops the invoice.
        /// </summary>
        public bool MarcarErroManual(long tentativaEnvioID, string motivo, int? statusProtocolo = null)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo62_TentativaEnvio
                   SET Status = 'ErroManual',
                       Ativa = 0,
                       DataErro = GETDATE(),
                       StatusProtocolo = @StatusProtocolo,
                       Motivo = @Motivo
                 WHERE ID = @ID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", (object)statusProtocolo ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? ""));
            var error = _cn.ExecutaComando(false);
            return error.Success && error.LinhasAfetadas > 0;
        }

        public TentativaEnvioOperacaoResultado MarcarTransmitidaSegura(int empresaID, long tentativaEnvioID, string numeroLote)
        {
            // The app lock is keyed on the invoice, not the attempt, so every operation on one
            // invoice serializes on the same resource. Only an invoice reserved for this sender
            // may be transmitted: it must be EmProcessamento and its company must have no
            // ConfiguracoesCertificado row. The batch number must equal the one stored on the
            // attempt, which compares null as empty. Marking an already Transmitida attempt again
            // only refreshes DataUltimaTentativa and returns 2. An attempt in any other state
            // returns 4, and the invoice's DataProcessamentoInicio stamp is rolled back.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo62_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @LoteAtual VARCHAR(60),
            @EmpresaTentativa INT,
            @EmpresaNota INT,
            @NotaEnviada BIT,
            @NotaComErro BIT,
            @NotaEmProcessamento BIT,
            @EmpresaA3 BIT;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @LoteAtual = t.NumeroLote,
           @EmpresaTentativa = t.EmpresaID,
           @EmpresaNota = nf.EmpresaID,
           @NotaEnviada = nf.Enviada,
           @NotaComErro = nf.ComErro,
           @NotaEmProcessamento = nf.EmProcessamento,
           @EmpresaA3 = CASE WHEN EXISTS
               (SELECT 1 FROM ConfiguracoesCertificado AS cc
                 WHERE cc.EmpresaID = nf.EmpresaID)
               THEN 0 ELSE 1 END
      FROM NFModelo62_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo62 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = 62
            AND nf.Serie = t.Serie
            AND nf.NumeroNF = t.NumeroNF
     WHERE t.ID = @ID;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @EmpresaTentativa IS NULL
       OR @EmpresaNota IS NULL
       OR @EmpresaTentativa <> @EmpresaID
       OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A tentativa não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@NotaEnviada, 0) = 1
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A nota fiscal ja esta marcada como enviada.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@NotaComErro, 0) = 1
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'O envio da nota fiscal foi parado pelo usuario.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@NotaEmProcessamento, 0) = 0
       OR ISNULL(@EmpresaA3, 0) = 0
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A NFCom nao esta reservada para transmissao pelo Emissor.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@LoteAtual, '') <> @NumeroLote
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'O lote informado diverge do lote canônico da tentativa.' AS Mensagem;
        RETURN;
    END;

    UPDATE NFModelo62
       SET DataProcessamentoInicio = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalIDLock
       AND EmpresaID = @EmpresaID
       AND EmProcessamento = 1;

    IF @Status = 'Gerada' AND @Ativa = 1
    BEGIN
        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'Transmitida',
               DataUltimaTentativa = GETDATE()
         WHERE ID = @ID
           AND EmpresaID = @EmpresaID
           AND Status = 'Gerada'
           AND Ativa = 1;

        COMMIT TRAN;
        SELECT 1 AS StatusOperacao, N'Tentativa marcada como transmitida.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Transmitida' AND @Ativa = 1
    BEGIN
        UPDATE NFModelo62_TentativaEnvio
           SET DataUltimaTentativa = GETDATE()
         WHERE ID = @ID
           AND EmpresaID = @EmpresaID;

        COMMIT TRAN;
        SELECT 2 AS StatusOperacao, N'A tentativa já estava transmitida com o mesmo lote.' AS Mensagem;
        RETURN;
    END;

    ROLLBACK TRAN;
    SELECT 4 AS StatusOperacao, N'O estado atual da tentativa não permite marcar transmissão.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            // @ID locates the attempt and, through it, the invoice whose lock is taken. @EmpresaID
            // is checked against both the attempt and the invoice. A null numeroLote is sent as
            // empty, so it matches only an attempt whose stored batch is NULL or empty.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));
            // Before it looks at the attempt's state, the script returns 3 for an unknown ID, and
            // 5 when the attempt belongs to another company or no metadata-matched invoice of this
            // company exists. It returns 4 when the invoice is already sent or is stopped with
            // ComErro = 1. An active Gerada attempt becomes Transmitida with status 1.
            return ExecutarOperacaoSegura();
        }

        public TentativaEnvioOperacaoResultado MarcarErroManualSegura(
            int empresaID,
            long tentativaEnvioID,
            string motivo,
            int? statusProtocolo = null)
        {
            // An ErroManual with identical reason and protocol status returns 2. Different data
            // returns 4, so a later call cannot overwrite the first reason. The invoice flags are
            // updated before this idempotency check, so the status 2 path stops the invoice
            // again, while the status 4 paths after the update roll it back. The join requires
            // Enviada = 0, so a sent invoice leaves @EmpresaNota null and reports 5 instead of
            // changing anything.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo62_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @MotivoAtual VARCHAR(1000),
            @StatusProtocoloAtual INT,
            @EmpresaTentativa INT,
            @EmpresaNota INT;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @MotivoAtual = t.Motivo,
           @StatusProtocoloAtual = t.StatusProtocolo,
           @EmpresaTentativa = t.EmpresaID,
           @EmpresaNota = nf.EmpresaID
      FROM NFModelo62_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo62 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = 62
            AND nf.Serie = t.Serie
            AND nf.NumeroNF = t.NumeroNF
            AND nf.Enviada = 0
     WHERE t.ID = @ID;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @EmpresaTentativa IS NULL
       OR @EmpresaNota IS NULL
       OR @EmpresaTentativa <> @EmpresaID
       OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A tentativa não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Finalizada'
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Uma tentativa finalizada não pode ser alterada para erro manual.' AS Mensagem;
        RETURN;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalIDLock
       AND EmpresaID = @EmpresaID
       AND Enviada = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51005, N'NOTA_NAO_BLOQUEADA_ERRO_MANUAL', 1;
    END;

    IF @Status = 'ErroManual'
    BEGIN
        IF ISNULL(@MotivoAtual, '') = @Motivo
           AND ((@StatusProtocoloAtual IS NULL AND @StatusProtocolo IS NULL)
                OR @StatusProtocoloAtual = @StatusProtocolo)
        BEGIN
            COMMIT TRAN;
            SELECT 2 AS StatusOperacao, N'A tentativa já estava em erro manual com os mesmos dados.' AS Mensagem;
            RETURN;
        END;

        ROLLBACK TRAN;
        SELECT 4 AS StatusOperacao, N'A tentativa já está em erro manual com dados diferentes.' AS Mensagem;
        RETURN;
    END;

    IF @Ativa = 1 AND @Status IN ('Gerada', 'Transmitida')
    BEGIN
        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'ErroManual',
               Ativa = 0,
               DataErro = GETDATE(),
               StatusProtocolo = @StatusProtocolo,
               Motivo = @Motivo
         WHERE ID = @ID
           AND EmpresaID = @EmpresaID
           AND Ativa = 1
           AND Status IN ('Gerada', 'Transmitida');

        COMMIT TRAN;
        SELECT 1 AS StatusOperacao, N'Tentativa marcada para tratamento manual.' AS Mensagem;
        RETURN;
    END;

    ROLLBACK TRAN;
    SELECT 4 AS StatusOperacao, N'O estado atual da tentativa não permite registrar erro manual.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            // Returns 3 for an unknown attempt and 4 for a Finalizada one before any write. When
            // the invoice update does not affect exactly one row, the script throws
            // NOTA_NAO_BLOQUEADA_ERRO_MANUAL, which ExecutarSelectSeguro raises as a DataException
            // carrying the SQL message. An active Gerada or Transmitida attempt becomes ErroManual
            // with status 1; any other state, such as FinalizacaoPendente, returns 4 after a
            // rollback.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));
            // A null statusProtocolo becomes DBNull, and the script's idempotency test treats NULL
            // on both sides as equal, so repeating a call without a status still returns 2.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", (object)statusProtocolo ?? DBNull.Value));
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Records that transmission was given up. It stops the invoice (ComErro = 1, no longer in
        /// processing), adds the reason to NFModelo62_Erros once, and closes the active attempt as
        /// ErroManual with no protocol status, all in one transaction locked on notaFiscalID. The
        /// history row is attributed to Utils.SyncUserIDSistema. With exigirEmissorLocal true, a
        /// company that has a ConfiguracoesCertificado row is refused with 4 before the attempt is
        /// even read.
        /// </summary>
        public TentativaEnvioOperacaoResultado RegistrarFalhaTransmissaoSegura(
            int empresaID,
            long notaFiscalID,
            long tentativaEnvioID,
            string motivo,
            bool exigirEmissorLocal = false)
        {
            // A blank reason is replaced by the fixed default text; any other reason is trimmed.
            // The result is capped at 2000 characters for @MotivoProtocolo and the history row,
            // while the attempt's own Motivo keeps only the first 1000 through LEFT in the script.
            // Example: a 2500-character reason is sent as 2000 characters for NFModelo62_Erros and
            // stored as 1000 on the attempt.
            string motivoNormalizado = string.IsNullOrWhiteSpace(motivo)
                ? "Falha ao transmitir NFCom para a SEFAZ após 12 tentativas."
                : motivo.Trim();
            if (motivoNormalizado.Length > 2000)
            {
                motivoNormalizado = motivoNormalizado.Substring(0, 2000);
            }

            // The script checks in order: 3 unknown invoice, 5 another company, the optional 4 for
            // a certificate-configured company, 3 unknown attempt, and 5 for an attempt of another
            // invoice or company. It returns 4 when the invoice is Enviada or any envio row has
            // status 100 or 150, and 4 for a Finalizada attempt. An inactive ErroManual attempt
            // returns 2 only if its reason equals the first 1000 characters, the invoice is
            // stopped with DataProcessamentoFim set, and the history row exists; otherwise 4. Any
            // other state requires an active Gerada or Transmitida attempt.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255),
            @NotaEmpresaID INT,
            @NotaEnviada BIT,
            @NotaComErro BIT,
            @NotaEmProcessamento BIT,
            @NotaDataFim DATETIME,
            @TentativaEmpresaID INT,
            @TentativaNotaFiscalID BIGINT,
            @Status VARCHAR(20),
            @Ativa BIT,
            @MotivoAtual NVARCHAR(1000),
            @MotivoTentativa NVARCHAR(1000);

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
        THROW 51002, N'APPLOCK_FALHOU', 1;

    SELECT @NotaEmpresaID = EmpresaID,
           @NotaEnviada = Enviada,
           @NotaComErro = ComErro,
           @NotaEmProcessamento = EmProcessamento,
           @NotaDataFim = DataProcessamentoFim
      FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @NotaEmpresaID IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'NFCom não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @NotaEmpresaID <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A NFCom não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF @ExigirEmissorLocal = 1
       AND EXISTS (SELECT 1 FROM ConfiguracoesCertificado WHERE EmpresaID = @EmpresaID)
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A NFCom não está disponível para transmissão pelo Emissor.' AS Mensagem;
        RETURN;
    END;

    SELECT @TentativaEmpresaID = EmpresaID,
           @TentativaNotaFiscalID = NotaFiscalID,
           @Status = Status,
           @Ativa = Ativa,
           @MotivoAtual = Motivo
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE ID = @ID;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @TentativaEmpresaID <> @EmpresaID OR @TentativaNotaFiscalID <> @NotaFiscalID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A tentativa não pertence à nota e empresa autenticadas.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@NotaEnviada, 0) = 1
       OR EXISTS
          (SELECT 1 FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID AND StatusProtocolo IN (100, 150))
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A NFCom já possui autorização e não pode ser marcada com erro de transmissão.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Finalizada'
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Uma tentativa finalizada não pode ser alterada.' AS Mensagem;
        RETURN;
    END;

    SET @MotivoTentativa = LEFT(@Motivo, 1000);

    IF @Status = 'ErroManual' AND @Ativa = 0
    BEGIN
        IF ISNULL(@MotivoAtual, N'') = @MotivoTentativa
           AND ISNULL(@NotaComErro, 0) = 1
           AND ISNULL(@NotaEmProcessamento, 0) = 0
           AND @NotaDataFim IS NOT NULL
           AND EXISTS
              (SELECT 1 FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                  AND CONVERT(NVARCHAR(2000), Erro) = @Motivo)
        BEGIN
            COMMIT TRAN;
            SELECT 2 AS StatusOperacao, N'A falha de transmissão já estava registrada.' AS Mensagem;
            RETURN;
        END;

        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A tentativa já está encerrada com dados diferentes.' AS Mensagem;
        RETURN;
    END;

    IF @Ativa <> 1 OR @Status NOT IN ('Gerada', 'Transmitida')
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'O estado atual da tentativa não permite registrar falha de transmissão.' AS Mensagem;
        RETURN;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Enviada = 0;

    IF @@ROWCOUNT <> 1
        THROW 51005, N'NOTA_NAO_BLOQUEADA_FALHA_TRANSMISSAO', 1;

    IF NOT EXISTS
       (SELECT 1 FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND CONVERT(NVARCHAR(2000), Erro) = @Motivo)
    BEGIN
        IF COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL
        BEGIN
            EXEC sys.sp_executesql
                N'INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                  VALUES (@NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno);',
                N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(2000), @CadastroIDInterno INT',
                @NotaFiscalIDInterno = @NotaFiscalID,
                @ErroInterno = @Motivo,
                @CadastroIDInterno = @CadastroID;
        END
        ELSE
        BEGIN
            INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro)
            VALUES (@NotaFiscalID, GETDATE(), @Motivo);
        END;
    END;

    UPDATE NFModelo62_TentativaEnvio
       SET Status = 'ErroManual',
           Ativa = 0,
           DataErro = COALESCE(DataErro, GETDATE()),
           StatusProtocolo = NULL,
           Motivo = @MotivoTentativa
     WHERE ID = @ID
       AND EmpresaID = @EmpresaID
       AND NotaFiscalID = @NotaFiscalID
       AND Ativa = 1
       AND Status IN ('Gerada', 'Transmitida');

    IF @@ROWCOUNT <> 1
        THROW 51006, N'TENTATIVA_NAO_ENCERRADA_FALHA_TRANSMISSAO', 1;

    COMMIT TRAN;
    SELECT 1 AS StatusOperacao, N'A falha de transmissão foi registrada e a tentativa encerrada.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            // The writes run in this order: stop the invoice, insert the history row unless one
            // with the same text exists, then close the attempt. If the invoice or attempt update
            // does not affect exactly one row, the script throws 51005 or 51006 and none of the
            // three writes survives. ExecutarSelectSeguro matches by message text, so the reuse of
            // 51006 for ENVIO_PARADO elsewhere does not turn this failure into
            // NFModelo62EnvioParadoException.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", SqlDbType.NVarChar, 2000) { Value = motivoNormalizado });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", Utils.SyncUserIDSistema));
            // The bool is bound as a SQL bit, which the script compares with 1.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExigirEmissorLocal", exigirEmissorLocal));
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Finalizes a transmitted attempt with an authorized protocol and touches only the attempt
        /// row; the invoice and NFModelo62_Envio stay as they are, unlike in
        /// FinalizarAutorizacaoSegura. After taking the lock, the script returns 3 for an unknown
        /// attempt and 5 for another company or no metadata-matched invoice. For a Finalizada
        /// attempt it returns 2 if the stored protocol number and status equal the request, and 4
        /// otherwise.
        /// </summary>
        public TentativaEnvioOperacaoResultado FinalizarSegura(
            int empresaID,
            long tentativaEnvioID,
            string numeroProtocolo,
            int statusProtocolo,
            string motivo)
        {
            // The status code is checked only after that, and anything but 100 or 150 returns 4.
            // An active Transmitida attempt becomes Finalizada with status 1. Gerada, ErroManual
            // or any other state returns 4, so the attempt must already have passed through
            // MarcarTransmitidaSegura. Example: a retry on a Finalizada attempt stored with
            // protocol 'P1' and status 100 gives 2 when sent with 'P1' and 100, and 4 when sent
            // with 'P1' and 150.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo62_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @ProtocoloAtual VARCHAR(50),
            @StatusProtocoloAtual INT,
            @EmpresaTentativa INT,
            @EmpresaNota INT;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @ProtocoloAtual = t.NumeroProtocolo,
           @StatusProtocoloAtual = t.StatusProtocolo,
           @EmpresaTentativa = t.EmpresaID,
           @EmpresaNota = nf.EmpresaID
      FROM NFModelo62_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo62 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = 62
            AND nf.Serie = t.Serie
            AND nf.NumeroNF = t.NumeroNF
     WHERE t.ID = @ID;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @EmpresaTentativa IS NULL
       OR @EmpresaNota IS NULL
       OR @EmpresaTentativa <> @EmpresaID
       OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A tentativa não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Finalizada'
    BEGIN
        IF ISNULL(@ProtocoloAtual, '') = @NumeroProtocolo
           AND @StatusProtocoloAtual = @StatusProtocolo
        BEGIN
            COMMIT TRAN;
            SELECT 2 AS StatusOperacao, N'A tentativa já estava finalizada com o mesmo protocolo.' AS Mensagem;
            RETURN;
        END;

        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A tentativa já foi finalizada com protocolo diferente.' AS Mensagem;
        RETURN;
    END;

    IF @StatusProtocolo NOT IN (100, 150)
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Somente protocolos autorizados podem finalizar a tentativa.' AS Mensagem;
        RETURN;
    END;

    IF @Ativa = 1 AND @Status = 'Transmitida'
    BEGIN
        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'Finalizada',
               Ativa = 0,
               DataFinalizacao = GETDATE(),
               NumeroProtocolo = @NumeroProtocolo,
               StatusProtocolo = @StatusProtocolo,
               Motivo = @Motivo
         WHERE ID = @ID
           AND EmpresaID = @EmpresaID
           AND Ativa = 1
           AND Status = 'Transmitida';

        COMMIT TRAN;
        SELECT 1 AS StatusOperacao, N'Tentativa finalizada.' AS Mensagem;
        RETURN;
    END;

    COMMIT TRAN;
    SELECT 4 AS StatusOperacao, N'O estado atual da tentativa não permite finalização.' AS Mensagem;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            // A null protocol number or reason is sent as empty. The comparison with the stored
            // number wraps it in ISNULL(..., ''), so NULL and empty count as equal.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Handles a finalization that could not be persisted. Unless an equivalent authorization
        /// already exists, it stops the invoice and parks the attempt as FinalizacaoPendente with
        /// the protocol data, which is the state PrepararReenvioAutorizacaoDivergenteSegura
        /// requires. The result row also carries AutorizacaoJaFinalizada, which is true only on the
        /// convergence path that finds a matching envio row.
        /// </summary>
        public TentativaEnvioOperacaoResultado RegistrarFalhaFinalizacaoSegura(
            int empresaID,
            long tentativaEnvioID,
            long notaFiscalID,
            string chave,
            string numeroLote,
            string numeroProtocolo,
            int statusProtocolo,
            string motivo,
            bool recuperacaoDuplicidade,
            int cadastroID)
        {
            // The attempt is read by ID and invoice together, and the invoice join uses only
            // NotaFiscalID, so metadata equality is checked separately. The attempt must carry the
            // invoice's environment, series and number; its batch must equal @NumeroLote; its key
            // must equal @Chave unless duplicity recovery is on; the status must be 100 or 150;
            // and the protocol number must not be blank. Any miss returns 4 without writing
            // anything.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @EmpresaTentativa INT,
            @EmpresaNota INT,
            @NotaTipoAmbiente INT,
            @NotaSerie INT,
            @NotaNumero INT,
            @CadastroNota INT,
            @LockResult INT,
            @LockResource NVARCHAR(255),
            @EnvioAutorizadoCount INT,
            @EnvioChave VARCHAR(44),
            @EnvioLote VARCHAR(20),
            @EnvioProtocolo VARCHAR(50),
            @EnvioStatusProtocolo INT,
            @EnvioMotivoProtocolo VARCHAR(255),
            @MotivoNormalizado NVARCHAR(1000),
            @TentativaChave VARCHAR(44),
            @TentativaLote VARCHAR(60),
            @ReenvioProgramadoID BIGINT,
            @CadastroErro INT;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));
    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @EmpresaTentativa = t.EmpresaID,
           @TentativaChave = t.Chave,
           @TentativaLote = t.NumeroLote,
           @EmpresaNota = nf.EmpresaID,
           @NotaTipoAmbiente = nf.TipoAmbiente,
           @NotaSerie = nf.Serie,
           @NotaNumero = nf.NumeroNF,
           @CadastroNota = nf.CadastroID
      FROM NFModelo62_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo62 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
     WHERE t.ID = @ID
       AND t.NotaFiscalID = @NotaFiscalID;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao,
               N'Tentativa de envio nao encontrada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @EmpresaTentativa IS NULL
       OR @EmpresaNota IS NULL
       OR @EmpresaTentativa <> @EmpresaID
       OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao,
               N'A tentativa ou a nota nao pertence a empresa autenticada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @RecuperacaoDuplicidade = 1
       AND
       (
           SELECT COUNT(*)
             FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID
              AND EmpresaID = @EmpresaID
              AND TipoAmbiente = @NotaTipoAmbiente
              AND ID <> @ID
              AND (Status = 'ReenvioProgramado'
                   OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
              AND Ativa = 0
       ) = 1
    BEGIN
        SELECT @ReenvioProgramadoID = ID
          FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND TipoAmbiente = @NotaTipoAmbiente
           AND ID <> @ID
           AND (Status = 'ReenvioProgramado'
                OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
           AND Ativa = 0
           AND Chave = @Chave
           AND NumeroProtocolo = @NumeroProtocolo
           AND StatusProtocolo = @StatusProtocolo;
    END;

    IF NOT EXISTS
       (
           SELECT 1
             FROM NFModelo62_TentativaEnvio
            WHERE ID = @ID
              AND NotaFiscalID = @NotaFiscalID
              AND TipoAmbiente = @NotaTipoAmbiente
              AND Serie = @NotaSerie
              AND NumeroNF = @NotaNumero
       )
       OR ISNULL(@TentativaLote, '') <> @NumeroLote
       OR (ISNULL(@TentativaChave, '') <> @Chave
           AND @RecuperacaoDuplicidade <> 1)
       OR @StatusProtocolo NOT IN (100, 150)
       OR NULLIF(LTRIM(RTRIM(@NumeroProtocolo)), '') IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'Os dados da autorizacao nao correspondem a tentativa canonica.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT @EnvioAutorizadoCount = COUNT(*)
      FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND StatusProtocolo IN (100, 150);

    IF @EnvioAutorizadoCount = 1
    BEGIN
        SELECT @EnvioChave = Chave,
               @EnvioLote = NumeroLote,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo,
               @EnvioMotivoProtocolo = MotivoProtocolo
          FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND StatusProtocolo IN (100, 150);

        IF ISNULL(@EnvioChave, '') = @Chave
           AND ISNULL(@EnvioLote, '') = @NumeroLote
           AND ISNULL(@EnvioProtocolo, '') = @NumeroProtocolo
           AND ISNULL(@EnvioStatusProtocolo, -1) = @StatusProtocolo
        BEGIN
            UPDATE NFModelo62
               SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                       THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                           THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                       ELSE NULL END,
                   Enviada = 1,
                   ComErro = 0,
                   EmProcessamento = 0,
                   DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID;

            UPDATE NFModelo62_TentativaEnvio
               SET Status = 'Finalizada',
                   Ativa = 0,
                   DataUltimaTentativa = COALESCE(DataUltimaTentativa, GETDATE()),
                   DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
                   NumeroProtocolo = @EnvioProtocolo,
                   StatusProtocolo = @EnvioStatusProtocolo,
                   Motivo = @EnvioMotivoProtocolo
             WHERE ID = @ID
               AND EmpresaID = @EmpresaID;

            COMMIT TRAN;
            SELECT 2 AS StatusOperacao,
                   N'A autorizacao ja estava finalizada no banco.' AS Mensagem,
                   CAST(1 AS bit) AS AutorizacaoJaFinalizada;
            RETURN;
        END;
    END;

    SET @MotivoNormalizado = LEFT(
        COALESCE(NULLIF(LTRIM(RTRIM(@Motivo)), ''), N'Falha ao persistir autorizacao confirmada na SEFAZ.'),
        1000);
    SET @CadastroErro = CASE WHEN @CadastroID > 0 THEN @CadastroID ELSE @CadastroNota END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID;

    UPDATE NFModelo62_TentativaEnvio
       SET Status = 'FinalizacaoPendente',
           Ativa = 0,
           DataErro = COALESCE(DataErro, GETDATE()),
           DataFinalizacao = NULL,
           NumeroProtocolo = @NumeroProtocolo,
           StatusProtocolo = @StatusProtocolo,
           Motivo = @MotivoNormalizado
     WHERE ID = @ID
       AND EmpresaID = @EmpresaID;

    IF @EnvioAutorizadoCount = 0
       AND NOT EXISTS
       (
           SELECT 1
             FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID
              AND CONVERT(NVARCHAR(1000), Erro) = @MotivoNormalizado
       )
    BEGIN
        IF COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL
        BEGIN
            EXEC sys.sp_executesql
                N'INSERT INTO NFModelo62_Erros
                  (NotaFiscalID, DataErro, Erro, CadastroID)
                  VALUES
                  (@NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno);',
                N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(1000), @CadastroIDInterno INT',
                @NotaFiscalIDInterno = @NotaFiscalID,
                @ErroInterno = @MotivoNormalizado,
                @CadastroIDInterno = @CadastroErro;
        END
        ELSE
        BEGIN
            INSERT INTO NFModelo62_Erros
            (
                NotaFiscalID,
                DataErro,
                Erro
            )
            VALUES
            (
                @NotaFiscalID,
                GETDATE(),
                @MotivoNormalizado
            );
        END;
    END;

    COMMIT TRAN;

    IF @EnvioAutorizadoCount > 0
       AND NOT (@RecuperacaoDuplicidade = 1 AND @ReenvioProgramadoID IS NOT NULL)
    BEGIN
        SELECT 6 AS StatusOperacao,
               N'Existe autorizacao persistida com dados diferentes da tentativa informada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT CASE WHEN @Status = 'FinalizacaoPendente' AND @Ativa = 0 THEN 2 ELSE 1 END AS StatusOperacao,
           N'A falha de finalizacao foi registrada e a reserva da nota foi liberada.' AS Mensagem,
           CAST(0 AS bit) AS AutorizacaoJaFinalizada;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            // With recuperacaoDuplicidade true, the script looks for exactly one other inactive
            // marker: ReenvioProgramado, or ReenvioConcluido when this attempt is already
            // Finalizada. It keeps that marker's ID only if its key, protocol number and status
            // equal the request. The ID matters at the end: when an authorized envio row exists
            // but differs from the request, the result is 6 unless such a marker was found.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            // If exactly one authorized envio row matches key, batch, protocol and status, the
            // invoice is marked sent and the attempt is finalized with the envio row's protocol
            // data. That path returns 2 with AutorizacaoJaFinalizada true and stops nothing.
            // Otherwise the invoice is stopped, the attempt becomes FinalizacaoPendente, and, when
            // no authorized envio row exists, the normalized reason is added to NFModelo62_Erros
            // once.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            // A blank reason becomes the script's default text, and the result is trimmed and cut
            // to 1000 characters. @CadastroErro uses cadastroID when it is positive and the
            // invoice's CadastroID otherwise. Example: cadastroID 0 with an invoice CadastroID of
            // 17 attributes the history row to 17.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoDuplicidade", recuperacaoDuplicidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));
            // The final SELECT runs after COMMIT, so a result of 6 still leaves the invoice
            // stopped and the attempt FinalizacaoPendente. Otherwise the result is 1, or 2 when
            // the attempt was already an inactive FinalizacaoPendente before the call, which makes
            // repeated calls report 2.
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Schedules a resend for an attempt left FinalizacaoPendente whose authorization disagrees
        /// with the single persisted envio row, and releases the invoice so it can be sent again.
        /// Repeat calls advance or confirm the later steps of that resend. Result rows carry
        /// AutorizacaoJaFinalizada, which is true only when the resend has already produced a sent
        /// invoice.
        /// </summary>
        public TentativaEnvioOperacaoResultado PrepararReenvioAutorizacaoDivergenteSegura(
            int empresaID,
            long tentativaEnvioID,
            long notaFiscalID,
            string chave,
            string numeroLote,
            string numeroProtocolo,
            int statusProtocolo)
        {
            // The attempt is read only if it passes the predicate that
            // FiscalEnvironmentPolicy.SqlEligibility builds from its company and environment
            // columns; that predicate is spliced into the WHERE clause as SQL text. An attempt
            // outside the predicate reads as not found and returns 3. The invoice join requires
            // the same company, environment, model 62, series and number as the attempt.
            string reenvioSql = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255),
            @Status VARCHAR(20),
            @Ativa BIT,
            @TentativaNotaFiscalID BIGINT,
            @TentativaEmpresaID INT,
            @TentativaChave VARCHAR(44),
            @TentativaLote VARCHAR(60),
            @TentativaProtocolo VARCHAR(50),
            @TentativaStatusProtocolo INT,
            @TentativaMotivo NVARCHAR(1000),
            @NotaEmpresaID INT,
            @NotaEnviada BIT,
            @NotaComErro BIT,
            @NotaEmProcessamento BIT,
            @EnvioCount INT,
            @EnvioAutorizadoCount INT,
            @EnvioChave VARCHAR(44),
            @EnvioLote VARCHAR(60),
            @EnvioProtocolo VARCHAR(50),
            @EnvioStatusProtocolo INT;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @TentativaNotaFiscalID = t.NotaFiscalID,
           @TentativaEmpresaID = t.EmpresaID,
           @TentativaChave = t.Chave,
           @TentativaLote = t.NumeroLote,
           @TentativaProtocolo = t.NumeroProtocolo,
           @TentativaStatusProtocolo = t.StatusProtocolo,
           @TentativaMotivo = t.Motivo,
           @NotaEmpresaID = nf.EmpresaID,
           @NotaEnviada = nf.Enviada,
           @NotaComErro = nf.ComErro,
           @NotaEmProcessamento = nf.EmProcessamento
      FROM NFModelo62_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo62 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.EmpresaID = t.EmpresaID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = 62
            AND nf.Serie = t.Serie
            AND nf.NumeroNF = t.NumeroNF
     WHERE t.ID = @ID
       AND " + FiscalEnvironmentPolicy.SqlEligibility("t.EmpresaID", "t.TipoAmbiente", FiscalEnvironmentPolicy.IsLocked(false)) + @";

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao,
               N'Tentativa de envio nao encontrada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @TentativaNotaFiscalID <> @NotaFiscalID
       OR @TentativaEmpresaID <> @EmpresaID
       OR @NotaEmpresaID <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao,
               N'A tentativa ou a nota nao pertence a empresa autenticada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT @EnvioCount = COUNT(*),
           @EnvioAutorizadoCount = COUNT(CASE WHEN StatusProtocolo IN (100, 150) THEN 1 END)
      FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @EnvioCount = 1 AND @EnvioAutorizadoCount = 1
    BEGIN
        SELECT @EnvioChave = Chave,
               @EnvioLote = NumeroLote,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo
          FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID;
    END;

    IF @Status = 'ReenvioConcluido'
    BEGIN
        IF @NotaEnviada = 1 AND @EnvioCount = 1 AND @EnvioAutorizadoCount = 1
        BEGIN
            COMMIT TRAN;
            SELECT 2 AS StatusOperacao,
                   N'A recuperacao por reenvio ja foi finalizada.' AS Mensagem,
                   CAST(1 AS bit) AS AutorizacaoJaFinalizada;
            RETURN;
        END;

        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'O reenvio foi concluido, mas o estado fiscal da nota nao e equivalente.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @Status = 'ReenvioProgramado'
    BEGIN
        IF @EnvioCount <> 1 OR @EnvioAutorizadoCount <> 1
        BEGIN
            COMMIT TRAN;
            SELECT 4 AS StatusOperacao,
                   N'O historico fiscal mudou depois da programacao do reenvio.' AS Mensagem,
                   CAST(0 AS bit) AS AutorizacaoJaFinalizada;
            RETURN;
        END;

        IF @NotaEnviada = 1
        BEGIN
            UPDATE NFModelo62_TentativaEnvio
               SET Status = 'ReenvioConcluido',
                   DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
                   Motivo = N'Reenvio concluido por recuperacao de duplicidade.'
             WHERE ID = @ID
               AND EmpresaID = @EmpresaID
               AND Status = 'ReenvioProgramado';

            COMMIT TRAN;
            SELECT 2 AS StatusOperacao,
                   N'A recuperacao por reenvio ja foi finalizada.' AS Mensagem,
                   CAST(1 AS bit) AS AutorizacaoJaFinalizada;
            RETURN;
        END;

        IF NOT EXISTS
        (
            SELECT 1
              FROM NFModelo62_TentativaEnvio
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID
               AND ID <> @ID
               AND Ativa = 1
        )
        BEGIN
            UPDATE NFModelo62
               SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
                       THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END,
                   Enviada = 0,
                   ComErro = 0,
                   EmProcessamento = 0,
                   DataProcessamentoFim = GETDATE()
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID
               AND Enviada = 0;
        END;

        COMMIT TRAN;
        SELECT 2 AS StatusOperacao,
               N'O reenvio ja estava programado.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @Status <> 'FinalizacaoPendente'
       OR @Ativa <> 0
       OR @NotaEnviada <> 0
       OR @NotaComErro <> 1
       OR ISNULL(@TentativaChave, '') <> @Chave
       OR ISNULL(@TentativaLote, '') <> @NumeroLote
       OR ISNULL(@TentativaProtocolo, '') <> @NumeroProtocolo
       OR ISNULL(@TentativaStatusProtocolo, -1) <> @StatusProtocolo
       OR @StatusProtocolo NOT IN (100, 150)
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'O estado da tentativa nao permite programar o reenvio.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF @EnvioCount <> 1 OR @EnvioAutorizadoCount <> 1
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'O reenvio exige exatamente um envio historico autorizado.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF ISNULL(@EnvioChave, '') = @Chave
       AND ISNULL(@EnvioLote, '') = @NumeroLote
       AND ISNULL(@EnvioProtocolo, '') = @NumeroProtocolo
       AND ISNULL(@EnvioStatusProtocolo, -1) = @StatusProtocolo
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'A autorizacao historica ja e equivalente; o reenvio nao e permitido.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    IF EXISTS
    (
        SELECT 1
          FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID <> @ID
           AND (Ativa = 1 OR Status IN ('ReenvioProgramado', 'ReenvioConcluido'))
    )
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'Ja existe tentativa ativa ou recuperacao por reenvio para esta NFCom.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    UPDATE NFModelo62_TentativaEnvio
       SET Status = 'ReenvioProgramado',
           Ativa = 0,
           DataFinalizacao = NULL,
           Motivo = N'Reenvio programado para recuperar autorizacao por duplicidade.'
     WHERE ID = @ID
       AND EmpresaID = @EmpresaID
       AND Status = 'FinalizacaoPendente'
       AND Ativa = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'REENVIO_NAO_PROGRAMADO', 1;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0
               THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END,
           Enviada = 0,
           ComErro = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Enviada = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'NOTA_NAO_LIBERADA_PARA_REENVIO', 1;
    END;

    DELETE FROM NFModelo62_Erros
     WHERE NotaFiscalID = @NotaFiscalID
       AND
       (
           CONVERT(NVARCHAR(1000), Erro) = @TentativaMotivo
           OR CONVERT(NVARCHAR(1000), Erro) = N'Já existe envio persistido com dados fiscais diferentes.'
       );

    COMMIT TRAN;
    SELECT 1 AS StatusOperacao,
           N'O reenvio da NFCom foi programado.' AS Mensagem,
           CAST(0 AS bit) AS AutorizacaoJaFinalizada;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";
            // A ReenvioConcluido attempt returns 2 with the flag set when the invoice is sent and
            // exactly one envio row exists and is authorized, and 4 otherwise. A ReenvioProgramado
            // attempt returns 4 if the envio history no longer holds that single authorized row.
            // If the invoice is sent, the attempt is closed as ReenvioConcluido and 2 is returned
            // with the flag. Otherwise, when no other attempt is active, the invoice flags are
            // cleared again and 2 is returned without the flag.
            PrepararComando(reenvioSql);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            // The first scheduling requires all of these: the attempt is an inactive
            // FinalizacaoPendente; the invoice is unsent and stopped; the stored key, batch,
            // protocol and status equal the arguments; the status is 100 or 150; exactly one
            // authorized envio row exists and differs from the arguments in key, batch, protocol
            // or status; and no other attempt is active or already a resend marker. Each miss
            // returns 4. Example: an envio row equal on all four fields returns 4, because there
            // is nothing to resend for.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            // The attempt becomes ReenvioProgramado. The invoice is released with Enviada, ComErro
            // and EmProcessamento at 0, and DataInicioParadaUtc is set to now, because ComErro was
            // 1 and the CASE takes its ELSE branch. History rows equal to the attempt's reason, or
            // to the conflict text FinalizarAutorizacaoSegura reports with status 6, are deleted.
            // If either update misses its row, the script throws 51004 and rolls back.
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Shortcut that attributes writes to Utils.SyncUserIDSistema and passes
        /// autorizacaoConfirmadaNaSefaz false, tentativaAutorizadaID 0 (meaning the attempt
        /// itself), no XML-only recovery and no history text. With SEFAZ confirmation false, the
        /// main script's state gate returns 4 before any write. This overload therefore only
        /// confirms an attempt that is already Finalizada (status 2) or reports why it cannot.
        /// </summary>
        public TentativaEnvioOperacaoResultado FinalizarAutorizacaoSegura(
            int empresaID,
            long tentativaEnvioID,
            AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio envio,
            bool recuperacaoDuplicidade)
        {
            return FinalizarAutorizacaoSegura(
                empresaID, tentativaEnvioID, envio, recuperacaoDuplicidade,
                Utils.SyncUserIDSistema, false, 0, false, null);
        }

        /// <summary>
        /// Persists a confirmed authorization in one transaction: it inserts or overwrites the
        /// NFModelo62_Envio row, marks the invoice sent and finalizes the authorized attempt, or
        /// refuses with a status. recuperacaoDuplicidade allows the given key to differ from the
        /// current attempt's key when evidence validates it. autorizacaoConfirmadaNaSefaz must be
        /// true for any write. tentativaAutorizadaID names the attempt holding the authorized key
        /// when that is not the current attempt.
        /// </summary>
        public TentativaEnvioOperacaoResultado FinalizarAutorizacaoSegura(
            int empresaID,
            long tentativaEnvioID,
            AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Envio envio,
            bool recuperacaoDuplicidade,
            int cadastroID,
            bool autorizacaoConfirmadaNaSefaz = false,
            long tentativaAutorizadaID = 0,
            bool recuperacaoSemTentativaHistorica = false,
            string historicoRecuperacaoDuplicidade = null)
        {
            if (envio == null)
            {
                throw new ArgumentNullException(nameof(envio));
            }

            // Zero or a negative value means the current attempt is also the authorized one. Later
            // checks compare @TentativaAutorizadaID with @ID, and without the recovery flag the
            // two must be equal.
            if (tentativaAutorizadaID <= 0)
            {
                tentativaAutorizadaID = tentativaEnvioID;
            }

            // This probe runs its own command through PrepararComando, which clears the parameter
            // list. It must therefore stay before PrepararComando(finalizacaoSql) and the Add
            // calls. Its answer decides whether the envio INSERT names CadastroID; the script's
            // UPDATE of an existing envio row never sets that column.
            bool possuiCadastroIDEnvio = TabelaEnvioPossuiCadastroID();
            // The two fragments are either empty or add CadastroID to the column and value lists
            // of the envio INSERT in the interpolated script. @CadastroID is bound in both cases,
            // because the Logs insert and the history insert also use it.
            string insertEnvioCadastroColuna = possuiCadastroIDEnvio ? ", CadastroID" : string.Empty;
            string insertEnvioCadastroParametro = possuiCadastroIDEnvio ? ", @CadastroID" : string.Empty;

            // The script first reads everything it needs under the lock: the envio rows for the
            // invoice (more than one returns 6), the invoice, the current attempt, and the attempt
            // named by @TentativaAutorizadaID. Recovery counts as validated in two cases. In the
            // first, that evidence attempt has the same invoice, company, environment, series,
            // number and key as the request. In the XML-only case, SEFAZ confirmed the
            // authorization, @TentativaAutorizadaID equals @ID, and the current attempt's key
            // differs from @Chave.
            string finalizacaoSql = $@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @NotaFiscalID BIGINT,
            @TentativaChave VARCHAR(44),
            @TentativaLote VARCHAR(60),
            @TentativaProtocolo VARCHAR(50),
            @TentativaStatusProtocolo INT,
            @EmpresaTentativa INT,
            @EmpresaNota INT,
            @NotaTipoAmbiente INT,
            @NotaModelo INT,
            @NotaSerie INT,
            @NotaNumero INT,
            @NotaEnviada BIT,
            @LockResult INT,
            @LockResource NVARCHAR(255),
            @EnvioCount INT,
            @EnvioAutorizadoCount INT,
            @EnvioID BIGINT,
            @EnvioChave VARCHAR(44),
            @EnvioLote VARCHAR(60),
            @EnvioProtocolo VARCHAR(50),
            @EnvioStatusProtocolo INT,
            @EnvioMotivoProtocolo VARCHAR(255),
            @EnvioDataAprovacao DATETIME,
            @EnvioAprovada VARCHAR(1),
            @EnvioFormatoDanfe INT,
            @EnvioTipoEmissao INT,
            @EnvioProcessoEmissao INT,
            @EnvioDataEnvio DATETIME,
            @EnvioVersao VARCHAR(5),
            @EnvioProtocoloAprovacao NVARCHAR(MAX),
             @EnvioQRCodeURLNota VARCHAR(1000),
             @EnvioDivergente BIT,
             @SubstituirEnvioAnterior BIT = 0,
             @EnvioModeloHistorico INT,
             @EnvioSerieHistorica INT,
             @EnvioNumeroHistorico INT,
             @HistoricoSubstituicao NVARCHAR(2000),
             @ReenvioProgramadoCount INT,
            @ReenvioProgramadoID BIGINT,
            @EvidenciaNotaFiscalID BIGINT,
            @EvidenciaEmpresaID INT,
            @EvidenciaTipoAmbiente INT,
            @EvidenciaSerie INT,
            @EvidenciaNumero INT,
            @EvidenciaChave VARCHAR(44),
            @EvidenciaHistoricaValida BIT = 0,
            @EvidenciaXmlLocalValida BIT = 0,
            @RecuperacaoValidada BIT = 0;

    SELECT @NotaFiscalID = NotaFiscalID
      FROM NFModelo62_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalID IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'SyncNFe:NFCom:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    SELECT @EnvioCount = COUNT(*),
           @EnvioAutorizadoCount = COUNT(CASE WHEN StatusProtocolo IN (100, 150) THEN 1 END)
      FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @EnvioCount > 1
    BEGIN
        COMMIT TRAN;
        SELECT 6 AS StatusOperacao, N'Existem múltiplos envios persistidos para a mesma nota.' AS Mensagem;
        RETURN;
    END;

    IF @EnvioCount = 1
    BEGIN
        SELECT @EnvioID = ID,
               @EnvioChave = Chave,
               @EnvioLote = NumeroLote,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo,
               @EnvioMotivoProtocolo = MotivoProtocolo,
               @EnvioDataAprovacao = DataAprovacao,
               @EnvioAprovada = Aprovada,
               @EnvioFormatoDanfe = FormatoDanfe,
               @EnvioTipoEmissao = TipoEmissao,
               @EnvioProcessoEmissao = ProcessoEmissao,
               @EnvioDataEnvio = DataEnvio,
               @EnvioVersao = Versao,
               @EnvioProtocoloAprovacao = ProtocoloAprovacao,
               @EnvioQRCodeURLNota = QRCodeURLNota
          FROM NFModelo62_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID;
    END;

    SELECT @EmpresaNota = EmpresaID,
           @NotaTipoAmbiente = TipoAmbiente,
           @NotaModelo = Modelo,
           @NotaSerie = Serie,
           @NotaNumero = NumeroNF,
           @NotaEnviada = Enviada
      FROM NFModelo62 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    SELECT @Status = Status,
           @Ativa = Ativa,
           @TentativaChave = Chave,
           @TentativaLote = NumeroLote,
           @TentativaProtocolo = NumeroProtocolo,
           @TentativaStatusProtocolo = StatusProtocolo,
           @EmpresaTentativa = EmpresaID
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE ID = @ID
       AND NotaFiscalID = @NotaFiscalID;

    SELECT @EvidenciaNotaFiscalID = NotaFiscalID,
           @EvidenciaEmpresaID = EmpresaID,
           @EvidenciaTipoAmbiente = TipoAmbiente,
           @EvidenciaSerie = Serie,
           @EvidenciaNumero = NumeroNF,
           @EvidenciaChave = Chave
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE ID = @TentativaAutorizadaID;

    SET @EvidenciaHistoricaValida = CASE
        WHEN @RecuperacaoDuplicidade = 1
         AND @EvidenciaNotaFiscalID = @NotaFiscalID
         AND @EvidenciaEmpresaID = @EmpresaID
         AND @EvidenciaTipoAmbiente = @NotaTipoAmbiente
         AND @EvidenciaSerie = @NotaSerie
         AND @EvidenciaNumero = @NotaNumero
         AND ISNULL(@EvidenciaChave, '') = @Chave
        THEN 1 ELSE 0 END;

    SET @EvidenciaXmlLocalValida = CASE
        WHEN @RecuperacaoDuplicidade = 1
         AND @RecuperacaoSemTentativaHistorica = 1
         AND @AutorizacaoConfirmadaNaSefaz = 1
         AND @TentativaAutorizadaID = @ID
         AND ISNULL(@TentativaChave, '') <> @Chave
        THEN 1 ELSE 0 END;

    SET @RecuperacaoValidada = CASE
        WHEN @EvidenciaHistoricaValida = 1 OR @EvidenciaXmlLocalValida = 1
        THEN 1 ELSE 0 END;

    SET @EnvioDivergente = CASE
        WHEN @EnvioAutorizadoCount = 1
         AND (ISNULL(@EnvioChave, '') <> @Chave
              OR ISNULL(@EnvioLote, '') <> @NumeroLote
              OR ISNULL(@EnvioProtocolo, '') <> @NumeroProtocolo
              OR ISNULL(@EnvioStatusProtocolo, -1) <> @StatusProtocolo
              OR ISNULL(@EnvioMotivoProtocolo, '') <> @MotivoProtocolo
              OR ISNULL(@EnvioDataAprovacao, '19000101') <> @DataAprovacao
              OR ISNULL(@EnvioAprovada, '') <> 'S'
              OR ISNULL(@EnvioFormatoDanfe, -1) <> @FormatoDanfe
              OR ISNULL(@EnvioTipoEmissao, -1) <> @TipoEmissao
              OR ISNULL(@EnvioProcessoEmissao, -1) <> @ProcessoEmissao
              OR ISNULL(@EnvioDataEnvio, '19000101') <> @DataEnvio
              OR ISNULL(@EnvioVersao, '') <> @Versao
              OR ISNULL(@EnvioProtocoloAprovacao, '') <> ISNULL(@ProtocoloAprovacao, '')
              OR ISNULL(@EnvioQRCodeURLNota, '') <> ISNULL(@QRCodeURLNota, ''))
        THEN 1 ELSE 0 END;

    IF @EnvioDivergente = 1
    BEGIN
        SELECT TOP 1
               @EnvioModeloHistorico = 62,
               @EnvioSerieHistorica = Serie,
               @EnvioNumeroHistorico = NumeroNF
          FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND Chave = @EnvioChave
         ORDER BY ID DESC;
    END;

    SELECT @ReenvioProgramadoCount = COUNT(*)
      FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND ID <> @ID
       AND (Status = 'ReenvioProgramado'
            OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
       AND Ativa = 0
    OPTION (MAXDOP 1);

    IF @ReenvioProgramadoCount = 1
    BEGIN
        SELECT @ReenvioProgramadoID = ID
          FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID <> @ID
           AND TipoAmbiente = @NotaTipoAmbiente
           AND Serie = @NotaSerie
           AND NumeroNF = @NotaNumero
           AND Chave = @Chave
           AND NumeroProtocolo = @NumeroProtocolo
           AND StatusProtocolo = @StatusProtocolo
           AND (Status = 'ReenvioProgramado'
                OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
           AND Ativa = 0;
    END;

    IF @Status IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @EmpresaTentativa IS NULL
       OR @EmpresaNota IS NULL
       OR @EmpresaTentativa <> @EmpresaID
       OR @EmpresaNota <> @EmpresaID
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A tentativa ou a nota não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF @NotaTipoAmbiente IS NULL
       OR @NotaModelo <> 62
       OR @NotaSerie IS NULL
       OR @NotaNumero IS NULL
       OR NOT EXISTS
          (
              SELECT 1
               FROM NFModelo62_TentativaEnvio
               WHERE ID = @ID
                 AND TipoAmbiente = @NotaTipoAmbiente
                 AND Serie = @NotaSerie
                 AND NumeroNF = @NotaNumero
          )
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Os metadados da nota divergem da tentativa canônica.' AS Mensagem;
        RETURN;
    END;

    IF @StatusProtocolo NOT IN (100, 150)
       OR @NotaFiscalID <> @NotaFiscalIDEnvio
       OR (ISNULL(@TentativaChave, '') <> @Chave
           AND @RecuperacaoValidada <> 1)
       OR (@RecuperacaoDuplicidade = 0 AND @TentativaAutorizadaID <> @ID)
       OR ISNULL(@TentativaLote, '') <> @NumeroLote
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Chave, lote, nota ou status de autorização diverge da tentativa canônica.' AS Mensagem;
        RETURN;
    END;

    SET @SubstituirEnvioAnterior = CASE
        WHEN @AutorizacaoConfirmadaNaSefaz = 1
         AND @RecuperacaoDuplicidade = 0
         AND @NotaModelo = 62
         AND @EnvioCount = 1
         AND @EnvioAutorizadoCount = 1
         AND @EnvioDivergente = 1
        THEN 1 ELSE 0 END;

    IF @EnvioAutorizadoCount = 1
       AND @EnvioDivergente = 1
       AND @SubstituirEnvioAnterior = 0
       AND NOT (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
       AND (ISNULL(@EnvioChave, '') <> @Chave
            OR ISNULL(@EnvioLote, '') <> @NumeroLote
            OR ISNULL(@EnvioProtocolo, '') <> @NumeroProtocolo
            OR ISNULL(@EnvioStatusProtocolo, -1) <> @StatusProtocolo
            OR ISNULL(@EnvioMotivoProtocolo, '') <> @MotivoProtocolo
            OR ISNULL(@EnvioDataAprovacao, '19000101') <> @DataAprovacao
            OR ISNULL(@EnvioAprovada, '') <> 'S'
            OR ISNULL(@EnvioFormatoDanfe, -1) <> @FormatoDanfe
            OR ISNULL(@EnvioTipoEmissao, -1) <> @TipoEmissao
            OR ISNULL(@EnvioProcessoEmissao, -1) <> @ProcessoEmissao
            OR ISNULL(@EnvioDataEnvio, '19000101') <> @DataEnvio
             OR ISNULL(@EnvioVersao, '') <> @Versao
             OR ISNULL(@EnvioProtocoloAprovacao, '') <> ISNULL(@ProtocoloAprovacao, '')
             OR ISNULL(@EnvioQRCodeURLNota, '') <> ISNULL(@QRCodeURLNota, ''))
    BEGIN
        COMMIT TRAN;
        SELECT 6 AS StatusOperacao, N'Já existe envio persistido com dados fiscais diferentes.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Finalizada'
       AND NOT (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
    BEGIN
        IF ISNULL(@TentativaProtocolo, '') = @NumeroProtocolo
           AND @EnvioDivergente = 0
           AND @TentativaStatusProtocolo = @StatusProtocolo
           AND @EnvioAutorizadoCount = 1
        BEGIN
            UPDATE NFModelo62
               SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                       THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                           THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                       ELSE NULL END,
                   Enviada = 1,
                   ComErro = 0,
                   EmProcessamento = 0,
                   DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID;

            COMMIT TRAN;
            SELECT 2 AS StatusOperacao, N'A autorização já estava finalizada com os mesmos dados.' AS Mensagem;
            RETURN;
        END;

        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A tentativa já foi finalizada sem um envio fiscal equivalente.' AS Mensagem;
        RETURN;
    END;

    IF @NotaEnviada = 1 AND @EnvioCount = 0
       AND NOT (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A nota já está marcada como enviada, mas não possui autorização equivalente persistida.' AS Mensagem;
        RETURN;
    END;

    IF NOT (@AutorizacaoConfirmadaNaSefaz = 1
            AND ((@Ativa = 1 AND @Status IN ('Gerada', 'Transmitida'))
                 OR (@Ativa = 0 AND @Status IN ('ErroManual', 'FinalizacaoPendente'))
                 OR (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1
                     AND @Ativa = 0 AND @Status = 'Finalizada')))
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'O estado atual da tentativa nao permite convergencia da autorizacao confirmada na SEFAZ.' AS Mensagem;
        RETURN;
    END;

    IF @SubstituirEnvioAnterior = 1
       AND EXISTS
       (
           SELECT 1
             FROM NFModelo62_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID
              AND EmpresaID = @EmpresaID
              AND ID > @ID
              AND Ativa = 1
       )
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Existe uma tentativa ativa mais recente; o envio anterior não pode ser substituído com segurança.' AS Mensagem;
        RETURN;
    END;

    IF @SubstituirEnvioAnterior = 1
    BEGIN
        SET @HistoricoSubstituicao = CONCAT(
            N'Substituição auditada do envio principal da NFCom. Motivo: autorização atual confirmada pela SEFAZ para os dados atuais da nota. ',
            N'Anterior: modelo=', COALESCE(CONVERT(NVARCHAR(10), @EnvioModeloHistorico), N'62'),
            N', número=', COALESCE(CONVERT(NVARCHAR(20), @EnvioNumeroHistorico), N'não identificado'),
            N', série=', COALESCE(CONVERT(NVARCHAR(20), @EnvioSerieHistorica), N'não identificada'),
            N', chave=', COALESCE(@EnvioChave, N''), N', lote=', COALESCE(@EnvioLote, N''),
            N', protocolo=', COALESCE(@EnvioProtocolo, N''), N', status=', COALESCE(CONVERT(NVARCHAR(20), @EnvioStatusProtocolo), N''),
            N'. Atual: modelo=62, número=', @NotaNumero, N', série=', @NotaSerie,
            N', chave=', @Chave, N', lote=', @NumeroLote, N', protocolo=', @NumeroProtocolo,
            N', status=', @StatusProtocolo, N'. TentativaEnvioID=', @ID, N'.');

        INSERT INTO Logs (EmpresaID, Tabela, IDTabela, Log, CadastroID, Tela, IP)
        VALUES (@EmpresaID, N'NFModelo62_Envio', @NotaFiscalID, @HistoricoSubstituicao,
                @CadastroID, N'Finalização fiscal atômica NFCom 62', N'');
    END;

    IF @EnvioCount = 0
    BEGIN
        INSERT INTO NFModelo62_Envio
        (
            NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo,
            MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao,
            ProcessoEmissao, DataEnvio, Versao, CancelamentoStatus, CancelamentoMotivo,
            CancelamentoProtocolo, CancelamentoData, Cancelada, ProtocoloAprovacao,
            ProtocoloCancelamento, QRCodeURLNota{insertEnvioCadastroColuna}
        )
        VALUES
        (
            @NotaFiscalID, @Chave, @NumeroLote, @NumeroProtocolo, @StatusProtocolo,
            @MotivoProtocolo, @DataAprovacao, 'S', @FormatoDanfe, @TipoEmissao,
            @ProcessoEmissao, @DataEnvio, @Versao, @CancelamentoStatus, @CancelamentoMotivo,
            @CancelamentoProtocolo, @CancelamentoData, @Cancelada, @ProtocoloAprovacao,
            @ProtocoloCancelamento, @QRCodeURLNota{insertEnvioCadastroParametro}
        );
    END;
    ELSE IF @EnvioAutorizadoCount = 0
         OR (@EnvioAutorizadoCount = 1
             AND @EnvioDivergente = 1
             AND @RecuperacaoDuplicidade = 1
             AND @RecuperacaoValidada = 1)
         OR @SubstituirEnvioAnterior = 1
    BEGIN
        UPDATE NFModelo62_Envio
           SET Chave = @Chave,
               NumeroLote = @NumeroLote,
               NumeroProtocolo = @NumeroProtocolo,
               StatusProtocolo = @StatusProtocolo,
               MotivoProtocolo = @MotivoProtocolo,
               DataAprovacao = @DataAprovacao,
               Aprovada = 'S',
               FormatoDanfe = @FormatoDanfe,
               TipoEmissao = @TipoEmissao,
               ProcessoEmissao = @ProcessoEmissao,
               DataEnvio = @DataEnvio,
               Versao = @Versao,
               CancelamentoStatus = @CancelamentoStatus,
               CancelamentoMotivo = @CancelamentoMotivo,
               CancelamentoProtocolo = @CancelamentoProtocolo,
               CancelamentoData = @CancelamentoData,
               Cancelada = @Cancelada,
               ProtocoloCancelamento = @ProtocoloCancelamento,
               ProtocoloAprovacao = @ProtocoloAprovacao,
               QRCodeURLNota = @QRCodeURLNota
         WHERE ID = @EnvioID
           AND NotaFiscalID = @NotaFiscalID
           AND (StatusProtocolo NOT IN (100, 150)
                OR (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
                OR @SubstituirEnvioAnterior = 1);

        IF @@ROWCOUNT <> 1
        BEGIN
            THROW 51004, N'ENVIO_HISTORICO_DIVERGENTE', 1;
        END;
    END;

    UPDATE NFModelo62
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'NOTA_FINALIZACAO_UPDATE_FALHOU', 1;
    END;

{SqlAtualizarTentativaFinalizada}

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'TENTATIVA_FINALIZACAO_UPDATE_FALHOU', 1;
    END;

    IF @SubstituirEnvioAnterior = 1
    BEGIN
        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'ErroManual',
               Ativa = 0,
               DataErro = COALESCE(DataErro, GETDATE()),
               Motivo = CONCAT(N'Inativada porque a autorização atual substituiu o envio principal pela tentativa ', @ID, N'.')
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID < @ID
           AND ID <> @TentativaAutorizadaID
           AND Ativa = 1;
    END;

    IF @RecuperacaoDuplicidade = 1
    BEGIN
        DELETE FROM NFModelo62_Erros
         WHERE NotaFiscalID = @NotaFiscalID
           AND
           (
               CONVERT(NVARCHAR(1000), Erro) =
                   N'Já existe envio persistido com dados fiscais diferentes.'
               OR
               (
                   CONVERT(NVARCHAR(1000), Erro) LIKE
                       N'Falha HTTP ao chamar ''api/NFCom/autorizacao/finalizar''.%'
                   AND CONVERT(NVARCHAR(1000), Erro) LIKE
                       N'%autorizacao persistida com dados diferentes%'
               )
           );

        IF NULLIF(LTRIM(RTRIM(@HistoricoRecuperacaoDuplicidade)), N'') IS NOT NULL
           AND NOT EXISTS
           (
               SELECT 1
                 FROM NFModelo62_Erros WITH (UPDLOCK, HOLDLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                  AND CONVERT(NVARCHAR(4000), Erro) = @HistoricoRecuperacaoDuplicidade
           )
        BEGIN
            IF COL_LENGTH('NFModelo62_Erros', 'CadastroID') IS NOT NULL
            BEGIN
                EXEC sys.sp_executesql
                    N'INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                      VALUES (@NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno);',
                    N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(4000), @CadastroIDInterno INT',
                    @NotaFiscalIDInterno = @NotaFiscalID,
                    @ErroInterno = @HistoricoRecuperacaoDuplicidade,
                    @CadastroIDInterno = @CadastroID;
            END
            ELSE
            BEGIN
                INSERT INTO NFModelo62_Erros (NotaFiscalID, DataErro, Erro)
                VALUES (@NotaFiscalID, GETDATE(), @HistoricoRecuperacaoDuplicidade);
            END;
        END;

        IF @ReenvioProgramadoID IS NOT NULL
        BEGIN
            UPDATE NFModelo62_TentativaEnvio
               SET Status = 'ReenvioConcluido',
                   Ativa = 0,
                   DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
                   Motivo = N'Reenvio concluido por recuperacao de duplicidade.'
             WHERE ID = @ReenvioProgramadoID
               AND EmpresaID = @EmpresaID
               AND Status IN ('ReenvioProgramado', 'Finalizada')
               AND Ativa = 0;
        END;

        IF @TentativaAutorizadaID <> @ID
        BEGIN
            UPDATE NFModelo62_TentativaEnvio
               SET Status = 'ErroManual',
                   Ativa = 0,
                   DataErro = COALESCE(DataErro, GETDATE()),
                   Motivo = CONCAT(N'Tentativa divergente encerrada porque a autorizacao foi recuperada pela chave ', @Chave, N'.')
             WHERE ID = @ID
               AND EmpresaID = @EmpresaID
               AND NotaFiscalID = @NotaFiscalID
               AND Status IN ('Gerada', 'Transmitida', 'ErroManual', 'FinalizacaoPendente');
        END;

        UPDATE NFModelo62_TentativaEnvio
           SET Status = 'ErroManual',
               Ativa = 0,
               DataErro = COALESCE(DataErro, GETDATE()),
               Motivo = CONCAT(N'Encerrada porque a autorização foi recuperada pela chave ', @Chave, N'.')
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID <> @ID
           AND ID <> @TentativaAutorizadaID
           AND Ativa = 1;
    END;

    COMMIT TRAN;
    SELECT 1 AS StatusOperacao,
           CASE WHEN @SubstituirEnvioAnterior = 1
                 THEN N'NFCom autorizada e finalizada. Foi identificado um envio anterior autorizado para a mesma nota com dados de autorização diferentes. A SEFAZ confirmou a autorização do envio atual; por isso ele foi definido como principal. O envio anterior foi preservado no histórico para auditoria. Consulte o histórico para conferir as diferenças.'
                ELSE N'Envio, nota e tentativa finalizados na mesma transação.' END AS Mensagem,
           @SubstituirEnvioAnterior AS EnvioAnteriorSubstituido;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";

            // @EnvioDivergente is 1 when exactly one authorized envio row exists and any of its
            // fiscal fields differs from the request. NULL fields are compared as '', -1 or
            // 1900-01-01, and an Aprovada other than 'S' also counts as a difference.
            // @SubstituirEnvioAnterior is 1 only for a SEFAZ-confirmed call without recovery that
            // meets a divergent single row. In that case the old row is overwritten, its summary
            // goes to Logs, older active attempts are closed, and the result carries
            // EnvioAnteriorSubstituido.
            PrepararComando(finalizacaoSql);
            // Refusals come in this order: 3 unknown attempt; 5 another company; 4 invoice
            // metadata not equal to the attempt. Then 4 when the status is not 100 or 150,
            // envio.NotaFiscalID is not the attempt's invoice, the key differs without validated
            // recovery, another authorized attempt is named without recovery, or the batch
            // differs. Then 6 for a divergent envio row that is neither replaced nor recovered,
            // the Finalizada check, 4 for an invoice marked sent with no envio row, 4 at the state
            // gate, and 4 for a substitution when a newer active attempt exists.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            // An already Finalizada attempt outside validated recovery returns 2 only when its
            // protocol number and status equal the request and one non-divergent authorized envio
            // row exists. That path also reapplies the sent flags to the invoice and keeps the
            // first DataProcessamentoFim. Example: stored protocol 'P1' with status 100 and an
            // envio row identical to the request gives 2. Without SEFAZ confirmation, a different
            // QR code URL makes the row divergent and returns 6 before this check is reached.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            // The state gate allows writes only when autorizacaoConfirmadaNaSefaz is true and the
            // attempt is either active Gerada or Transmitida, inactive ErroManual or
            // FinalizacaoPendente, or Finalizada under validated recovery. When the authorized
            // attempt differs from the current one, SqlAtualizarTentativaFinalizada finalizes the
            // authorized attempt, not the one passed as tentativaEnvioID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TentativaAutorizadaID", tentativaAutorizadaID));
            // envio.NotaFiscalID is bound apart from the attempt's invoice, which the script reads
            // itself; if the two differ, the script returns 4.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalIDEnvio", envio.NotaFiscalID));
            // Without a row, the envio is INSERTed with Aprovada 'S'. An existing row is
            // overwritten when none is authorized yet, when validated recovery meets a divergent
            // row, or when substituting; an authorized row that matches is left as it is. The
            // UPDATE repeats these conditions in its WHERE clause, and a rowcount other than 1
            // throws 51004 and rolls back. The invoice is then marked sent, and the authorized
            // attempt is finalized; each of those updates must affect exactly one row.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", envio.Chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", envio.NumeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", envio.NumeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", envio.StatusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoProtocolo", envio.MotivoProtocolo ?? string.Empty));
            // DataAprovacao and DataEnvio are compared exactly with the stored values, with NULL
            // stored values read as 1900-01-01. Any difference in either date makes the existing
            // row divergent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAprovacao", envio.DataAprovacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormatoDanfe", envio.FormatoDanfe));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", envio.TipoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProcessoEmissao", envio.ProcessoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvio", envio.DataEnvio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", envio.Versao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", envio.ProtocoloAprovacao ?? string.Empty));
            // ProtocoloAprovacao is sent as empty when null and QRCodeURLNota as DBNull. The
            // divergence test wraps both sides of these two fields in ISNULL(..., ''), so NULL and
            // empty compare as equal.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QRCodeURLNota", envio.QRCodeURLNota ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoStatus", (object)envio.CancelamentoStatus ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoMotivo", envio.CancelamentoMotivo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoProtocolo", envio.CancelamentoProtocolo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CancelamentoData", (object)envio.CancelamentoData ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cancelada", envio.Cancelada ?? "N"));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloCancelamento", envio.ProtocoloCancelamento ?? (object)DBNull.Value));
            // On the recovery path, the script also deletes the conflict history rows written
            // earlier: the status 6 text and the matching HTTP failure text. It adds
            // historicoRecuperacaoDuplicidade once when it is not blank and marks the matching
            // resend marker ReenvioConcluido. It closes the current attempt as ErroManual when it
            // is not the authorized one, and closes every other active attempt of the invoice.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoDuplicidade", recuperacaoDuplicidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoSemTentativaHistorica", recuperacaoSemTentativaHistorica));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AutorizacaoConfirmadaNaSefaz", autorizacaoConfirmadaNaSefaz));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));
            // A null history text is sent as empty, which the script's NULLIF(LTRIM(RTRIM(...)))
            // test treats as absent, so no history row is written.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HistoricoRecuperacaoDuplicidade", SqlDbType.NVarChar, 4000)
            {
                Value = historicoRecuperacaoDuplicidade ?? string.Empty
            });
            // Only the success row carries the EnvioAnteriorSubstituido column. The refusal rows
            // lack it, and ExecutarOperacaoSegura then reads the flag as false.
            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Asks the server through COL_LENGTH whether NFModelo62_Envio has a CadastroID column;
        /// anything but a single row holding 1 counts as absent. Nothing is cached, so each
        /// FinalizarAutorizacaoSegura call makes this extra round trip.
        /// </summary>
        private bool TabelaEnvioPossuiCadastroID()
        {
            PrepararComando(@"
                SELECT CASE
                           WHEN COL_LENGTH('NFModelo62_Envio', 'CadastroID') IS NOT NULL THEN 1
                           ELSE 0
                       END AS PossuiCadastroID");
            var table = ExecutarSelectSeguro();
            return table.Rows.Count == 1 && Convert.ToInt32(table.Rows[0]["PossuiCadastroID"]) == 1;
        }

        /// <summary>
        /// Resets the shared command: parameters first, then type and text, so a command prepared
        /// here never carries parameters from an earlier call. Every Add for the new command must
        /// come after this call.
        /// </summary>
        private void PrepararComando(string sql)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
        }

        /// <summary>
        /// Runs the prepared command and returns its first result table, or turns a failure into an
        /// exception. Marker strings thrown by the scripts are found by a case-insensitive
        /// substring search in the error message, tested in a fixed order, so a message holding two
        /// markers maps to the first match. Any other failure becomes a DataException with the raw
        /// message, or with a generic text when the message is blank.
        /// </summary>
        private DataTable ExecutarSelectSeguro()
        {
            var error = new SyriVia.ErrorComando();
            // ExecutaSelect reports its outcome through the ref ErrorComando. A null table is
            // treated as a failure even when Success is true.
            var table = _cn.ExecutaSelect(ref error);
            if (!error.Success || table == null)
            {
                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("ENVIO_PARADO", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // ENVIO_PARADO is thrown by RegistrarOuObterAtiva's check for an unsent
                    // invoice with ComErro = 1.
                    throw new NFModelo62EnvioParadoException("O envio da nota fiscal foi parado pelo usuario.");
                }

                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("NOTA_INCOMPATIVEL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // NOTA_INCOMPATIVEL is thrown by RegistrarOuObterAtiva when the invoice
                    // metadata, the reservation or the series and number of an existing active
                    // attempt do not match.
                    throw new InvalidOperationException("A nota fiscal não pertence à empresa ou seus metadados divergem da tentativa.");
                }

                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("NOTA_JA_AUTORIZADA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A NOTA_JA_AUTORIZADA marker becomes NFModelo62JaAutorizadaException, which
                    // callers can tell apart from the generic DataException.
                    throw new NFModelo62JaAutorizadaException("A nota fiscal já está enviada ou possui autorização persistida.");
                }

                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("APPLOCK_FALHOU", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // APPLOCK_FALHOU means sp_getapplock returned a negative value, which includes
                    // waiting past the 30000 ms timeout. It becomes a DataException with a fixed
                    // text.
                    throw new DataException("Não foi possível obter exclusividade para processar a tentativa NFCom.");
                }

                var dataError = new DataException(string.IsNullOrWhiteSpace(error.Mensagem)
                    ? "Falha ao executar operação segura de tentativa NFCom."
                    : error.Mensagem);
                // The SQL error number from ErrorComando is attached through
                // FiscalPersistenceRetryPolicy.PreserveSqlErrorNumber before the throw; the marker
                // branches above throw without it.
                FiscalPersistenceRetryPolicy.PreserveSqlErrorNumber(dataError, error.CodigoErroSql);
                throw dataError;
            }

            return table;
        }

        /// <summary>
        /// Reads the single status row that each operation script ends with and maps it to
        /// TentativaEnvioOperacaoResultado. The table must hold exactly one row with both
        /// StatusOperacao and Mensagem, otherwise DataException. A StatusOperacao that is not a
        /// defined TentativaEnvioOperacaoStatus member also throws, so a new code in a script needs
        /// a matching enum member.
        /// </summary>
        private TentativaEnvioOperacaoResultado ExecutarOperacaoSegura()
        {
            var table = ExecutarSelectSeguro();
            if (table.Rows.Count != 1
                || !table.Columns.Contains("StatusOperacao")
                || !table.Columns.Contains("Mensagem"))
            {
                throw new DataException("A operação segura de tentativa NFCom retornou um resultado inválido.");
            }

            int statusCodigo = Convert.ToInt32(table.Rows[0]["StatusOperacao"]);
            if (!Enum.IsDefined(typeof(TentativaEnvioOperacaoStatus), statusCodigo))
            {
                throw new DataException("A operação segura de tentativa NFCom retornou um status desconhecido.");
            }

            // AutorizacaoJaFinalizada and EnvioAnteriorSubstituido are optional columns returned
            // only by some scripts; a missing column or a DBNull value reads as false.
            return new TentativaEnvioOperacaoResultado
            {
                Status = (TentativaEnvioOperacaoStatus)statusCodigo,
                Mensagem = Convert.ToString(table.Rows[0]["Mensagem"]) ?? string.Empty,
                AutorizacaoJaFinalizada = table.Columns.Contains("AutorizacaoJaFinalizada")
                    && table.Rows[0]["AutorizacaoJaFinalizada"] != DBNull.Value
                    && Convert.ToBoolean(table.Rows[0]["AutorizacaoJaFinalizada"]),
                EnvioAnteriorSubstituido = table.Columns.Contains("EnvioAnteriorSubstituido")
                    && table.Rows[0]["EnvioAnteriorSubstituido"] != DBNull.Value
                    && Convert.ToBoolean(table.Rows[0]["EnvioAnteriorSubstituido"])
            };
        }

        /// <summary>
        /// Binds the attempt fields used by both insert paths. Every null string field is sent as
        /// an empty string, so inserted rows hold '' rather than NULL in those columns. The method
        /// only adds parameters; clearing is left to the caller.
        /// </summary>
        private void AddParametrosBase(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio classe)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", classe.Chave ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DigestValue", classe.DigestValue ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", classe.NumeroLote ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ArquivoXml", classe.ArquivoXml ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CaminhoXmlRelativo", classe.CaminhoXmlRelativo ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem ?? ""));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IdentificadorOrigem", classe.IdentificadorOrigem ?? ""));
        }

        /// <summary>
        /// Builds the data object from any row shape. Each Get helper checks that the column
        /// exists, so both SELECT t.* rows and narrower rows map, with missing or NULL columns
        /// giving '', 0, false or null. DataCriacao is not nullable on the object and falls back to
        /// DateTime.MinValue.
        /// </summary>
        private static AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio Map(DataRow row)
        {
            return new AcessoDados.NotasFiscais.NFModelo62.NFModelo62_TentativaEnvio
            {
                ID = GetLong(row, "ID"),
                NotaFiscalID = GetLong(row, "NotaFiscalID"),
                EmpresaID = GetInt(row, "EmpresaID"),
                TipoAmbiente = GetInt(row, "TipoAmbiente"),
                Serie = GetInt(row, "Serie"),
                NumeroNF = GetInt(row, "NumeroNF"),
                Chave = GetString(row, "Chave"),
                DigestValue = GetString(row, "DigestValue"),
                NumeroLote = GetString(row, "NumeroLote"),
                ArquivoXml = GetString(row, "ArquivoXml"),
                CaminhoXmlRelativo = GetString(row, "CaminhoXmlRelativo"),
                Origem = GetString(row, "Origem"),
                IdentificadorOrigem = GetString(row, "IdentificadorOrigem"),
                Status = GetString(row, "Status"),
                Ativa = GetBool(row, "Ativa"),
                DataCriacao = GetDate(row, "DataCriacao") ?? DateTime.MinValue,
                DataUltimaTentativa = GetDate(row, "DataUltimaTentativa"),
                DataFinalizacao = GetDate(row, "DataFinalizacao"),
                DataErro = GetDate(row, "DataErro"),
                NumeroProtocolo = GetString(row, "NumeroProtocolo"),
                StatusProtocolo = GetNullableInt(row, "StatusProtocolo"),
                Motivo = GetString(row, "Motivo")
            };
        }

        /// <summary>
        /// Returns '' for a missing column or DBNull, so callers cannot tell a stored NULL from an
        /// empty string.
        /// </summary>
        private static string GetString(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToString(row[name])
                : "";
        }

        /// <summary>
        /// Returns 0 for a missing or NULL column; Convert.ToInt32 throws if the stored value does
        /// not fit in an int.
        /// </summary>
        private static int GetInt(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToInt32(row[name])
                : 0;
        }

        /// <summary>
        /// Keeps NULL as null, which StatusProtocolo needs because an absent status differs from 0.
        /// </summary>
        private static int? GetNullableInt(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToInt32(row[name])
                : default(int?);
        }

        /// <summary>
        /// Returns 0 for a missing or NULL column, so a mapped ID of 0 means no value was read.
        /// </summary>
        private static long GetLong(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToInt64(row[name])
                : 0;
        }

        /// <summary>
        /// Returns false for a missing or NULL column; Convert.ToBoolean treats a bit or any
        /// nonzero number as true.
        /// </summary>
        private static bool GetBool(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value && Convert.ToBoolean(row[name]);
        }

        /// <summary>
        /// Returns null for a missing or NULL column, which lets Map tell unset dates such as
        /// DataFinalizacao from real ones.
        /// </summary>
        private static DateTime? GetDate(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToDateTime(row[name])
                : default(DateTime?);
        }
    }
}
