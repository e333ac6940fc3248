using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using TentativaEnvioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_TentativaEnvio;
using NotaFiscalDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565;
using EnvioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Envio;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_TentativaEnvio
    {
        private readonly Connection _cn;

        public NFModelo5565_TentativaEnvio()
        {
            _cn = new Connection();
        }

        /// <summary>
        /// Returns the newest active attempt for the invoice, environment and model, or null.
        /// NOLOCK means the row may be uncommitted or already replaced. It is not filtered by
        /// company, so the Segura variants are used where ownership matters. An execution error
        /// throws through ExecutarSelectSeguro instead of reading as "no row".
        /// </summary>
        public TentativaEnvioDados SelectAtiva(long notaFiscalID, int tipoAmbiente, int modelo)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo5565_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Modelo = @Modelo
                   AND Ativa = 1
                 ORDER BY ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));

            var table = ExecutarSelectSeguro();
            if (table.Rows.Count == 0) return null;

            return Map(table.Rows[0]);
        }

        /// <summary>
        /// The active attempt comes first for a key, then the newest. A null key is sent as '',
        /// which never matches a stored key.
        /// </summary>
        public TentativaEnvioDados SelectByChave(
            long notaFiscalID,
            int tipoAmbiente,
            int modelo,
            string chave)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo5565_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Modelo = @Modelo
                   AND Chave = @Chave
                 ORDER BY Ativa DESC, ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));
            // Fixed at VarChar(44), the width of an access key. A longer value is truncated by the
            // provider before comparison.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", SqlDbType.VarChar, 44) { Value = chave ?? string.Empty });

            var table = ExecutarSelectSeguro();
            if (table.Rows.Count == 0) return null;

            return Map(table.Rows[0]);
        }

        /// <summary>
        /// The most recent finalized attempt with an authorized protocol (100 or 150) and a
        /// non-blank key. Ties on DataFinalizacao are broken by ID. Returns null on no row; an
        /// execution error throws.
        /// </summary>
        public TentativaEnvioDados SelectUltimaAutorizada(
            long notaFiscalID,
            int tipoAmbiente,
            int modelo)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP 1 *
                  FROM NFModelo5565_TentativaEnvio WITH (NOLOCK)
                 WHERE NotaFiscalID = @NotaFiscalID
                   AND TipoAmbiente = @TipoAmbiente
                   AND Modelo = @Modelo
                   AND Status = 'Finalizada'
                   AND StatusProtocolo IN (100, 150)
                   AND NULLIF(LTRIM(RTRIM(ISNULL(Chave, ''))), '') IS NOT NULL
                 ORDER BY DataFinalizacao DESC, ID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));

            var table = ExecutarSelectSeguro();
            if (table.Rows.Count == 0) return null;
            return Map(table.Rows[0]);
        }

        /// <summary>
        /// Company-scoped active attempt. The join requires the invoice to exist for this company,
        /// not be deleted, and match the attempt's environment, model, series and number. An
        /// attempt whose invoice was renumbered is therefore not returned. Execution errors throw
        /// through ExecutarSelectSeguro instead of returning null.
        /// </summary>
        public TentativaEnvioDados SelectAtivaSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            int modelo)
        {
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo5565_TentativaEnvio AS t
                  INNER JOIN NFModelo5565 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = t.Modelo
                         AND nf.Serie = t.Serie
                         AND nf.Numero = t.NumeroNF
                         AND nf.Excluido = 0
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Modelo = @Modelo
                   AND t.Ativa = 1
                 ORDER BY t.ID DESC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));

            var table = ExecutarSelectSeguro();
            return table.Rows.Count == 0 ? null : Map(table.Rows[0]);
        }

        /// <summary>
        /// Same ownership join as SelectAtivaSegura, filtered by key. The active attempt wins, then
        /// the highest ID.
        /// </summary>
        public TentativaEnvioDados SelectByChaveSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            int modelo,
            string chave)
        {
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo5565_TentativaEnvio AS t
                  INNER JOIN NFModelo5565 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = t.Modelo
                         AND nf.Serie = t.Serie
                         AND nf.Numero = t.NumeroNF
                         AND nf.Excluido = 0
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Modelo = @Modelo
                   AND t.Chave = @Chave
                 ORDER BY t.Ativa DESC, t.ID DESC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", SqlDbType.VarChar, 44)
            {
                Value = chave ?? string.Empty
            });

            var table = ExecutarSelectSeguro();
            return table.Rows.Count == 0 ? null : Map(table.Rows[0]);
        }

        /// <summary>
        /// Looks up an attempt by ID only within the given company, invoice, environment and model.
        /// A matching ID under another company yields null.
        /// </summary>
        public TentativaEnvioDados SelectByIdSegura(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            int modelo,
            long tentativaEnvioID)
        {
            PrepararComando(@"
                SELECT TOP 1 t.*
                  FROM NFModelo5565_TentativaEnvio AS t
                  INNER JOIN NFModelo5565 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = t.Modelo
                         AND nf.Serie = t.Serie
                         AND nf.Numero = t.NumeroNF
                         AND nf.Excluido = 0
                 WHERE t.ID = @ID
                   AND t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Modelo = @Modelo");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));

            var table = ExecutarSelectSeguro();
            return table.Rows.Count == 0 ? null : Map(table.Rows[0]);
        }

        /// <summary>
        /// All keyed attempts of the invoice, oldest first, for history. Attempts with a blank or
        /// whitespace key are left out. An empty list means none, never null.
        /// </summary>
        public List<TentativaEnvioDados> SelectHistoricasSeguras(
            int empresaID,
            long notaFiscalID,
            int tipoAmbiente,
            int modelo)
        {
            PrepararComando(@"
                SELECT t.*
                  FROM NFModelo5565_TentativaEnvio AS t
                  INNER JOIN NFModelo5565 AS nf
                          ON nf.NotaFiscalID = t.NotaFiscalID
                         AND nf.EmpresaID = @EmpresaID
                         AND nf.TipoAmbiente = t.TipoAmbiente
                         AND nf.Modelo = t.Modelo
                         AND nf.Serie = t.Serie
                         AND nf.Numero = t.NumeroNF
                         AND nf.Excluido = 0
                 WHERE t.EmpresaID = @EmpresaID
                   AND t.NotaFiscalID = @NotaFiscalID
                   AND t.TipoAmbiente = @TipoAmbiente
                   AND t.Modelo = @Modelo
                   AND NULLIF(LTRIM(RTRIM(ISNULL(t.Chave, ''))), '') IS NOT NULL
                 ORDER BY t.DataCriacao ASC, t.ID ASC");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", tipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", modelo));

            var table = ExecutarSelectSeguro();
            return table.Rows.Cast<DataRow>().Select(Map).ToList();
        }

        /// <summary>
        /// Only the flag columns needed for decisions are selected. Deleted invoices and those of
        /// other companies return null. Columns that are NULL in the row map to 0 or false.
        /// </summary>
        public NotaFiscalDados SelectNotaSegura(int empresaID, long notaFiscalID)
        {
            PrepararComando(@"
                SELECT NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, Serie, Numero, CadastroID, Enviada, ComErro, Cancelado, Cancelar
                 FROM NFModelo5565
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID
                   AND Excluido = 0");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            var table = ExecutarSelectSeguro();
            if (table.Rows.Count == 0) { return null; }
            var row = table.Rows[0];
            return new NotaFiscalDados
            {
                NotaFiscalID = GetLong(row, "NotaFiscalID"),
                EmpresaID = GetInt(row, "EmpresaID"),
                TipoAmbiente = GetInt(row, "TipoAmbiente"),
                Modelo = GetInt(row, "Modelo"),
                Serie = GetInt(row, "Serie"),
                Numero = GetInt(row, "Numero"),
                CadastroID = GetInt(row, "CadastroID"),
                Enviada = GetBool(row, "Enviada"),
                ComErro = GetBool(row, "ComErro"),
                Cancelado = GetBool(row, "Cancelado"),
                Cancelar = GetBool(row, "Cancelar")
            };
        }

        public TentativaEnvioDados RegistrarOuObterAtiva(
            TentativaEnvioDados classe)
        {
            if (classe == null) throw new ArgumentNullException(nameof(classe));

            // Returns the active attempt for the invoice, creating one if none exists, so
            // concurrent callers converge on one row. The per-invoice app lock serializes callers.
            // The invoice must still be reserved for transmission (EmProcessamento = 1,
            // EmTransmissao = 1, not sent, no error, not deleted) and belong to a company with no
            // ConfiguracoesCertificado row. Otherwise error 51001 is raised, which
            // ExecutarSelectSeguro reports as InvalidOperationException. An existing active
            // attempt with a different series or number also raises 51001 instead of being reused.
            // The canonical row is read after COMMIT. If a unique-key violation (2601/2627) still
            // happens, the CATCH block returns the active attempt that won, provided the invoice
            // remains eligible. Otherwise it rethrows. A lock wait longer than 30000 ms raises
            // 51002.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255);

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));

    EXEC @LockResult = sys.sp_getapplock
         @Resource = @LockResource,
         @LockMode = 'Exclusive',
         @LockOwner = 'Transaction',
         @LockTimeout = 30000;

    IF @LockResult < 0
    BEGIN
        THROW 51002, N'APPLOCK_FALHOU', 1;
    END;

    IF NOT EXISTS
    (
        SELECT 1
          FROM NFModelo5565 WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND TipoAmbiente = @TipoAmbiente
           AND Modelo = @Modelo
           AND Serie = @Serie
           AND Numero = @NumeroNF
           AND Enviada = 0
           AND ComErro = 0
           AND Excluido = 0
           AND EmProcessamento = 1
           AND EmTransmissao = 1
           AND NOT EXISTS
               (SELECT 1 FROM ConfiguracoesCertificado AS cc
                 WHERE cc.EmpresaID = NFModelo5565.EmpresaID)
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
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND TipoAmbiente = @TipoAmbiente
       AND Modelo = @Modelo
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

        INSERT INTO NFModelo5565_TentativaEnvio
        (
            NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroNF, Chave,
            DigestValue, NumeroLote, ArquivoXml, CaminhoXmlRelativo, Origem,
            IdentificadorOrigem, Status, Ativa, DataCriacao
        )
        OUTPUT INSERTED.ID INTO @Inserida(ID)
        VALUES
        (
            @NotaFiscalID, @EmpresaID, @TipoAmbiente, @Modelo, @Serie, @NumeroNF, @Chave,
            @DigestValue, @NumeroLote, @ArquivoXml, @CaminhoXmlRelativo, @Origem,
            @IdentificadorOrigem, 'Gerada', 1, GETDATE()
        );

        SELECT @TentativaID = ID FROM @Inserida;
    END;

    COMMIT TRAN;

    SELECT TOP 1 *
      FROM NFModelo5565_TentativaEnvio
     WHERE ID = @TentativaID;
END TRY
BEGIN CATCH
    DECLARE @NumeroErro INT = ERROR_NUMBER();
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;

    IF @NumeroErro IN (2601, 2627)
    BEGIN
        SELECT TOP 1 t.*
          FROM NFModelo5565_TentativaEnvio AS t
          INNER JOIN NFModelo5565 AS nf
                  ON nf.NotaFiscalID = t.NotaFiscalID
                 AND nf.EmpresaID = @EmpresaID
                 AND nf.TipoAmbiente = t.TipoAmbiente
                 AND nf.Modelo = t.Modelo
                 AND nf.Serie = t.Serie
                 AND nf.Numero = t.NumeroNF
                 AND nf.Enviada = 0
                 AND nf.ComErro = 0
                 AND nf.Excluido = 0
                 AND nf.EmProcessamento = 1
                 AND nf.EmTransmissao = 1
                 AND NOT EXISTS
                     (SELECT 1 FROM ConfiguracoesCertificado AS cc
                       WHERE cc.EmpresaID = nf.EmpresaID)
         WHERE t.NotaFiscalID = @NotaFiscalID
           AND t.EmpresaID = @EmpresaID
           AND t.TipoAmbiente = @TipoAmbiente
           AND t.Modelo = @Modelo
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

            // Adds every column value for the insert. Serie and NumeroNF are also used to check
            // that the reserved invoice matches.
            AddParametrosBase(classe);

            var table = ExecutarSelectSeguro();
            if (table.Rows.Count == 0)
            {
                // An empty result means neither the insert nor the duplicate fallback produced a
                // row, so the caller cannot learn which attempt is canonical.
                throw new DataException("O registro da tentativa não retornou a tentativa canônica.");
            }

            var tentativa = Map(table.Rows[0]);
            // The caller's object receives the canonical ID. This can be an attempt created by
            // another caller, not the one whose data was passed in.
            classe.ID = tentativa.ID;
            return tentativa;
        }

        /// <summary>
        /// Plain insert, with no lock or eligibility check, unlike RegistrarOuObterAtiva. The new
        /// ID comes from OUTPUT INSERTED.ID through ExecutaComando. Returns true only when a row
        /// was written.
        /// </summary>
        public bool InsertGerada(TentativaEnvioDados classe)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO dbo.NFModelo5565_TentativaEnvio
                (
                    NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroNF, Chave,
                    DigestValue, NumeroLote, ArquivoXml, CaminhoXmlRelativo, Origem,
                    IdentificadorOrigem, Status, Ativa, DataCriacao
                )
                OUTPUT INSERTED.ID
                VALUES
                (
                    @NotaFiscalID, @EmpresaID, @TipoAmbiente, @Modelo, @Serie, @NumeroNF, @Chave,
                    @DigestValue, @NumeroLote, @ArquivoXml, @CaminhoXmlRelativo, @Origem,
                    @IdentificadorOrigem, 'Gerada', 1, GETDATE()
                )";

            AddParametrosBase(classe);

            long retorno;
            var error = _cn.ExecutaComando(false, out retorno);
            classe.ID = retorno;
            return error.Success && error.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Affects only active attempts. The lot is overwritten, and a null lot is stored as ''.
        /// Returns false when the ID is not active.
        /// </summary>
        public bool MarcarTransmitida(long tentativaEnvioID, string numeroLote)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565_TentativaEnvio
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
        /// Finalizes unconditionally, with no lock, company or state check. Any protocol status is
        /// accepted, and the attempt becomes inactive.
        /// </summary>
        public bool Finalizar(long tentativaEnvioID, string numeroProtocolo, int statusProtocolo, string motivo)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565_TentativaEnvio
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
        /// Marks ErroManual and deactivates the attempt without touching the invoice. A null status
        /// is stored as NULL.
        /// </summary>
        public bool MarcarErroManual(long tentativaEnvioID, string motivo, int? statusProtocolo = null)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565_TentativaEnvio
                   SET Status = 'ErroManual',
                       Ativa = 0,
                       DataErro = GETDATE(),
                       StatusProtocolo = @StatusProtocolo,
                       Motivo = @Motivo
                 WHERE ID = @ID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? ""));

            var error = _cn.ExecutaComando(false);
            return error.Success && error.LinhasAfetadas > 0;
        }

        public TentativaEnvioOperacaoResultado MarcarTransmitidaSegura(
            int empresaID,
            long tentativaEnvioID,
            string numeroLote)
        {
            // Marks a Gerada attempt as Transmitida and stamps DataProcessamentoInicio on the
            // invoice. Preconditions: the attempt and the invoice belong to @EmpresaID, the
            // invoice is reserved for transmission (not sent, no error, EmProcessamento and
            // EmTransmissao set), and the company has no ConfiguracoesCertificado row. The lot
            // must equal the one stored on the attempt, because the lot is not changed here.
            // Calling it again on a Transmitida attempt only refreshes DataUltimaTentativa and
            // returns status 2. A finalized or inactive attempt gets status 4, and the invoice's
            // DataProcessamentoInicio stamp is rolled back. The attempt's NotaFiscalID is read
            // before the lock only to name the lock. The state itself is re-read under UPDLOCK
            // after the lock is held.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo5565_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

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
            @NotaEmTransmissao BIT,
            @EmpresaA3 BIT;

    SELECT @Status = t.Status,
           @Ativa = t.Ativa,
           @LoteAtual = t.NumeroLote,
           @EmpresaTentativa = t.EmpresaID,
           @EmpresaNota = nf.EmpresaID,
           @NotaEnviada = nf.Enviada,
           @NotaComErro = nf.ComErro,
           @NotaEmProcessamento = nf.EmProcessamento,
           @NotaEmTransmissao = nf.EmTransmissao,
           @EmpresaA3 = CASE WHEN EXISTS
               (SELECT 1 FROM ConfiguracoesCertificado AS cc
                 WHERE cc.EmpresaID = nf.EmpresaID)
               THEN 0 ELSE 1 END
      FROM NFModelo5565_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo5565 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = t.Modelo
            AND nf.Serie = t.Serie
            AND nf.Numero = t.NumeroNF
            AND nf.Excluido = 0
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
       OR ISNULL(@NotaComErro, 0) = 1
       OR ISNULL(@NotaEmProcessamento, 0) = 0
       OR ISNULL(@NotaEmTransmissao, 0) = 0
       OR ISNULL(@EmpresaA3, 0) = 0
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A nota fiscal nao esta disponivel para transmissao pelo Emissor.' AS Mensagem;
        RETURN;
    END;

    IF ISNULL(@LoteAtual, '') <> @NumeroLote
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'O lote informado diverge do lote canônico da tentativa.' AS Mensagem;
        RETURN;
    END;

    UPDATE NFModelo5565
       SET DataProcessamentoInicio = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalIDLock
       AND EmpresaID = @EmpresaID
       AND EmProcessamento = 1
       AND EmTransmissao = 1;

    IF @Status = 'Gerada' AND @Ativa = 1
    BEGIN
        UPDATE NFModelo5565_TentativaEnvio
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
        UPDATE NFModelo5565_TentativaEnvio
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
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            // A null lot becomes '', which matches only an attempt whose stored lot is NULL or
            // empty.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));

            return ExecutarOperacaoSegura();
        }

        public TentativaEnvioOperacaoResultado MarcarErroManualSegura(
            int empresaID,
            long tentativaEnvioID,
            string motivo,
            int? statusProtocolo = null)
        {
            // Moves a Gerada or Transmitida attempt to ErroManual and unlocks the invoice with
            // ComErro = 1. The invoice update runs before the attempt's state is checked. If it
            // does not affect exactly one row, error 51005 rolls back the whole batch. This also
            // happens on a repeated call when the invoice has meanwhile been sent. A second call
            // with the same motivo and protocol status returns 2 (NULL equals NULL here).
            // Different data, or an attempt in any other state, returns 4 and rolls the invoice
            // update back. A Finalizada attempt is never downgraded.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo5565_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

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
      FROM NFModelo5565_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo5565 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = t.Modelo
            AND nf.Serie = t.Serie
            AND nf.Numero = t.NumeroNF
            AND nf.Enviada = 0
            AND nf.Excluido = 0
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

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalIDLock
       AND EmpresaID = @EmpresaID
       AND Enviada = 0
       AND Excluido = 0;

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
        UPDATE NFModelo5565_TentativaEnvio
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
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));
            // Null is sent as DBNull, so the stored StatusProtocolo is NULL, and the idempotency
            // check treats NULL on both sides as equal.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo ?? (object)DBNull.Value));

            return ExecutarOperacaoSegura();
        }

        public TentativaEnvioOperacaoResultado RegistrarFalhaTransmissaoSegura(
            int empresaID,
            long notaFiscalID,
            long tentativaEnvioID,
            string motivo,
            bool exigirEmissorLocal = false)
        {
            // Blank input gets a fixed message, and other input is trimmed. The result is cut to
            // 2000 characters to fit the NVARCHAR(2000) parameter. For example, a 2500-character
            // motivo is stored whole up to 2000 characters in the error table and up to 1000 on
            // the attempt.
            string motivoNormalizado = string.IsNullOrWhiteSpace(motivo)
                ? "Falha ao transmitir NFe para a SEFAZ após 12 tentativas."
                : motivo.Trim();
            if (motivoNormalizado.Length > 2000)
            {
                motivoNormalizado = motivoNormalizado.Substring(0, 2000);
            }

            // Records a transmission failure. It unlocks the invoice with ComErro = 1, adds one
            // error row with the full motivo, and closes the attempt as ErroManual with the motivo
            // cut to 1000 characters. The invoice row is read and locked before the attempt, and
            // the lock name uses the caller's notaFiscalID. An attempt of another invoice or
            // company is therefore rejected with status 5 instead of being updated. An invoice
            // that is already sent, or has an authorized Envio row, is never marked with a
            // transmission error (status 4). A repeated call is reported as status 2 only if the
            // attempt, the invoice flags and the error row all already show this same failure. Any
            // partial match gives status 4. With @ExigirEmissorLocal = 1, companies that have a
            // ConfiguracoesCertificado row are refused. The two THROWs after the UPDATEs roll
            // everything back if the invoice or attempt changed shape despite the locks.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255),
            @NotaEmpresaID INT,
            @NotaEnviada BIT,
            @NotaComErro BIT,
            @NotaExcluida BIT,
            @NotaEmTransmissao BIT,
            @NotaEmProcessamento BIT,
            @NotaDataFim DATETIME,
            @TentativaEmpresaID INT,
            @TentativaNotaFiscalID BIGINT,
            @Status VARCHAR(20),
            @Ativa BIT,
            @MotivoAtual NVARCHAR(1000),
            @MotivoTentativa NVARCHAR(1000),
            @Autorizada BIT = 0;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));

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
           @NotaExcluida = Excluido,
           @NotaEmTransmissao = EmTransmissao,
           @NotaEmProcessamento = EmProcessamento,
           @NotaDataFim = DataProcessamentoFim
      FROM NFModelo5565 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @NotaEmpresaID IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Nota fiscal não encontrada.' AS Mensagem;
        RETURN;
    END;

    IF @NotaEmpresaID <> @EmpresaID OR ISNULL(@NotaExcluida, 0) = 1
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao, N'A nota fiscal não pertence à empresa autenticada.' AS Mensagem;
        RETURN;
    END;

    IF @ExigirEmissorLocal = 1
       AND EXISTS (SELECT 1 FROM ConfiguracoesCertificado WHERE EmpresaID = @EmpresaID)
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A nota fiscal não está disponível para transmissão pelo Emissor.' AS Mensagem;
        RETURN;
    END;

    SELECT @TentativaEmpresaID = EmpresaID,
           @TentativaNotaFiscalID = NotaFiscalID,
           @Status = Status,
           @Ativa = Ativa,
           @MotivoAtual = Motivo
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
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
          (SELECT 1 FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID AND StatusProtocolo IN (100, 150))
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'A nota já possui autorização e não pode ser marcada com erro de transmissão.' AS Mensagem;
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
           AND ISNULL(@NotaEmTransmissao, 0) = 0
           AND ISNULL(@NotaEmProcessamento, 0) = 0
           AND @NotaDataFim IS NOT NULL
           AND EXISTS
              (SELECT 1 FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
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

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Enviada = 0
       AND ISNULL(Excluido, 0) = 0;

    IF @@ROWCOUNT <> 1
        THROW 51005, N'NOTA_NAO_BLOQUEADA_FALHA_TRANSMISSAO', 1;

    IF NOT EXISTS
       (SELECT 1 FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND CONVERT(NVARCHAR(2000), Erro) = @Motivo)
    BEGIN
        INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
        VALUES (@NotaFiscalID, GETDATE(), @Motivo, @CadastroID);
    END;

    UPDATE NFModelo5565_TentativaEnvio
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
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            // Typed as NVarChar(2000) so the equality with CONVERT(NVARCHAR(2000), Erro) compares
            // the same length. This is what lets the duplicate-error check recognize a failure
            // that was already recorded.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", SqlDbType.NVarChar, 2000) { Value = motivoNormalizado });
            // Failure rows are always written as the system user, never as the caller.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", Utils.SyncUserIDSistema));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExigirEmissorLocal", exigirEmissorLocal));

            return ExecutarOperacaoSegura();
        }

        public TentativaEnvioOperacaoResultado FinalizarSegura(
            int empresaID,
            long tentativaEnvioID,
            string numeroProtocolo,
            int statusProtocolo,
            string motivo)
        {
            // Finalizes a Transmitida attempt with an authorized protocol (100 or 150). Unlike
            // FinalizarAutorizacaoSegura, it does not touch the invoice or the Envio row. A
            // Finalizada attempt returns 2 only if the protocol number and status are the same,
            // otherwise 4. A Gerada attempt cannot be finalized here. The protocol status is
            // checked only after the Finalizada branch, so a repeated call with a non-authorized
            // status on an already finalized attempt still reports a mismatch rather than a
            // rejected protocol.
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @NotaFiscalIDLock BIGINT,
            @LockResult INT,
            @LockResource NVARCHAR(255);

    SELECT @NotaFiscalIDLock = NotaFiscalID
      FROM NFModelo5565_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalIDLock IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalIDLock));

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
      FROM NFModelo5565_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo5565 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.TipoAmbiente = t.TipoAmbiente
            AND nf.Modelo = t.Modelo
            AND nf.Serie = t.Serie
            AND nf.Numero = t.NumeroNF
            AND nf.Excluido = 0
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
        UPDATE NFModelo5565_TentativaEnvio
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
            // A null protocol becomes ''. It can still finalize a Transmitida attempt, because
            // only the status is validated.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));

            return ExecutarOperacaoSegura();
        }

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
            PrepararComando(@"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @Status VARCHAR(20),
            @Ativa BIT,
            @EmpresaTentativa INT,
            @EmpresaNota INT,
            @NotaTipoAmbiente INT,
            @NotaModelo INT,
            @NotaSerie INT,
            @NotaNumero INT,
            @NotaExcluida BIT,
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
            @TentativaLote VARCHAR(20),
            @ReenvioProgramadoID BIGINT,
            @CadastroErro INT;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));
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
           @NotaModelo = nf.Modelo,
           @NotaSerie = nf.Serie,
           @NotaNumero = nf.Numero,
           @NotaExcluida = nf.Excluido,
           @CadastroNota = nf.CadastroID
      FROM NFModelo5565_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo5565 AS nf WITH (UPDLOCK, HOLDLOCK)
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
             FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID
              AND EmpresaID = @EmpresaID
              AND TipoAmbiente = @NotaTipoAmbiente
              AND Modelo = @NotaModelo
              AND ID <> @ID
              AND (Status = 'ReenvioProgramado'
                   OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
              AND Ativa = 0
       ) = 1
    BEGIN
        SELECT @ReenvioProgramadoID = ID
          FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND TipoAmbiente = @NotaTipoAmbiente
           AND Modelo = @NotaModelo
           AND ID <> @ID
           AND (Status = 'ReenvioProgramado'
                OR (@Status = 'Finalizada' AND Status = 'ReenvioConcluido'))
           AND Ativa = 0
           AND Chave = @Chave
           AND NumeroProtocolo = @NumeroProtocolo
           AND StatusProtocolo = @StatusProtocolo;
    END;

    IF ISNULL(@NotaExcluida, 1) <> 0
       OR @NotaModelo NOT IN (55, 65)
       OR NOT EXISTS
          (
              SELECT 1
                FROM NFModelo5565_TentativaEnvio
               WHERE ID = @ID
                 AND NotaFiscalID = @NotaFiscalID
                 AND TipoAmbiente = @NotaTipoAmbiente
                 AND Modelo = @NotaModelo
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
      FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID
       AND StatusProtocolo IN (100, 150);

    IF @EnvioAutorizadoCount = 1
    BEGIN
        SELECT @EnvioChave = Chave,
               @EnvioLote = NumeroLote,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo,
               @EnvioMotivoProtocolo = MotivoProtocolo
          FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND StatusProtocolo IN (100, 150);

        UPDATE NFModelo5565
           SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                   THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                       THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                   ELSE NULL END,
               Enviada = 1,
               ComErro = 0,
               EmTransmissao = 0,
               EmProcessamento = 0,
               DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND Excluido = 0;

        IF ISNULL(@EnvioChave, '') = @Chave
           AND ISNULL(@EnvioLote, '') = @NumeroLote
           AND ISNULL(@EnvioProtocolo, '') = @NumeroProtocolo
           AND ISNULL(@EnvioStatusProtocolo, -1) = @StatusProtocolo
        BEGIN
            UPDATE NFModelo5565_TentativaEnvio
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

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = NULL,
           Enviada = 0,
           ComErro = 1,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Excluido = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'NOTA_FINALIZACAO_UPDATE_FALHOU', 1;
    END;

    UPDATE NFModelo5565_TentativaEnvio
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
             FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
            WHERE NotaFiscalID = @NotaFiscalID
              AND CONVERT(NVARCHAR(1000), Erro) = @MotivoNormalizado
       )
    BEGIN
        INSERT INTO NFModelo5565_Erros
        (
            NotaFiscalID,
            DataErro,
            Erro,
            CadastroID
        )
        VALUES
        (
            @NotaFiscalID,
            GETDATE(),
            @MotivoNormalizado,
            @CadastroErro
        );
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
            // Passed as untyped strings, so they are compared with the VARCHAR columns after
            // implicit conversion. Null arguments become '', which never matches a real key, lot
            // or protocol, so the call ends in status 4.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo", motivo ?? string.Empty));
            // Also decides whether a key different from the attempt's key is accepted, and whether
            // a scheduled resend is looked up.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoDuplicidade", recuperacaoDuplicidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));

            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Moves an attempt from FinalizacaoPendente to ReenvioProgramado when the one stored
        /// authorization for the invoice differs from the one this attempt received. It then
        /// releases the invoice (Enviada = 0, ComErro = 0) so it can be transmitted again.
        /// Repeating the call is idempotent. If the invoice is already sent, a ReenvioProgramado
        /// attempt becomes ReenvioConcluido and status 2 is returned with AutorizacaoJaFinalizada =
        /// 1. If no other attempt is active, the invoice is released again and status 2 is
        /// returned. Preconditions for programming: exactly one Envio row exists and it is
        /// authorized. The attempt's key, lot, protocol and status must equal the parameters. No
        /// other active or resend attempt may exist for the invoice. An Envio row that already
        /// matches these values refuses the resend, because there is nothing to recover.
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
            // The SQL is concatenated rather than constant because the attempt lookup adds an
            // environment-eligibility predicate produced by FiscalEnvironmentPolicy. That
            // predicate is the only interpolated text, and every value still goes through
            // parameters. An attempt excluded by the policy is reported as not found (status 3).
            string sql = @"
SET XACT_ABORT ON;
BEGIN TRY
    BEGIN TRAN;

    DECLARE @LockResult INT,
            @LockResource NVARCHAR(255),
            @Status VARCHAR(20),
            @Ativa BIT,
            @TentativaNotaFiscalID BIGINT,
            @TentativaEmpresaID INT,
            @TentativaTipoAmbiente INT,
            @TentativaModelo INT,
            @TentativaSerie INT,
            @TentativaNumero INT,
            @TentativaChave VARCHAR(44),
            @TentativaLote VARCHAR(60),
            @TentativaProtocolo VARCHAR(50),
            @TentativaStatusProtocolo INT,
            @TentativaMotivo NVARCHAR(1000),
            @NotaEmpresaID INT,
            @NotaTipoAmbiente INT,
            @NotaModelo INT,
            @NotaSerie INT,
            @NotaNumero INT,
            @NotaEnviada BIT,
            @NotaComErro BIT,
            @NotaExcluida BIT,
            @EnvioCount INT,
            @EnvioAutorizadoCount INT,
            @EnvioChave VARCHAR(44),
            @EnvioLote VARCHAR(60),
            @EnvioProtocolo VARCHAR(50),
            @EnvioStatusProtocolo INT;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));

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
           @TentativaTipoAmbiente = t.TipoAmbiente,
           @TentativaModelo = t.Modelo,
           @TentativaSerie = t.Serie,
           @TentativaNumero = t.NumeroNF,
           @TentativaChave = t.Chave,
           @TentativaLote = t.NumeroLote,
           @TentativaProtocolo = t.NumeroProtocolo,
           @TentativaStatusProtocolo = t.StatusProtocolo,
           @TentativaMotivo = t.Motivo,
           @NotaEmpresaID = nf.EmpresaID,
           @NotaTipoAmbiente = nf.TipoAmbiente,
           @NotaModelo = nf.Modelo,
           @NotaSerie = nf.Serie,
           @NotaNumero = nf.Numero,
           @NotaEnviada = nf.Enviada,
           @NotaComErro = nf.ComErro,
           @NotaExcluida = nf.Excluido
      FROM NFModelo5565_TentativaEnvio AS t WITH (UPDLOCK, HOLDLOCK)
      LEFT JOIN NFModelo5565 AS nf WITH (UPDLOCK, HOLDLOCK)
             ON nf.NotaFiscalID = t.NotaFiscalID
            AND nf.EmpresaID = t.EmpresaID
     WHERE t.ID = @ID
       AND " + SyriVia.Services.Fiscal.FiscalEnvironmentPolicy.SqlEligibility("t.EmpresaID", "t.TipoAmbiente", SyriVia.Services.Fiscal.FiscalEnvironmentPolicy.IsLocked(false)) + @";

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
       OR ISNULL(@NotaExcluida, 1) <> 0
       OR @TentativaTipoAmbiente <> @NotaTipoAmbiente
       OR @TentativaModelo <> @NotaModelo
       OR @TentativaSerie <> @NotaSerie
       OR @TentativaNumero <> @NotaNumero
       OR @NotaModelo NOT IN (55, 65)
    BEGIN
        COMMIT TRAN;
        SELECT 5 AS StatusOperacao,
               N'A tentativa ou a nota nao pertence a empresa autenticada.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    SELECT @EnvioCount = COUNT(*),
           @EnvioAutorizadoCount = COUNT(CASE WHEN StatusProtocolo IN (100, 150) THEN 1 END)
      FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    IF @EnvioCount = 1 AND @EnvioAutorizadoCount = 1
    BEGIN
        SELECT @EnvioChave = Chave,
               @EnvioLote = NumeroLote,
               @EnvioProtocolo = NumeroProtocolo,
               @EnvioStatusProtocolo = StatusProtocolo
          FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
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
            UPDATE NFModelo5565_TentativaEnvio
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
              FROM NFModelo5565_TentativaEnvio
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID
               AND ID <> @ID
               AND Ativa = 1
        )
        BEGIN
            UPDATE NFModelo5565
               SET DataInicioParadaUtc = CASE WHEN ISNULL(Excluido, 0) = 0
                       THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                           THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                       ELSE NULL END,
                   Enviada = 0,
                   ComErro = 0,
                   EmTransmissao = 0,
                   EmProcessamento = 0,
                   DataProcessamentoFim = GETDATE()
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID
               AND Excluido = 0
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
          FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID <> @ID
           AND (Ativa = 1 OR Status IN ('ReenvioProgramado', 'ReenvioConcluido'))
    )
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao,
               N'Ja existe tentativa ativa ou recuperacao por reenvio para esta NFe.' AS Mensagem,
               CAST(0 AS bit) AS AutorizacaoJaFinalizada;
        RETURN;
    END;

    UPDATE NFModelo5565_TentativaEnvio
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

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Excluido, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 0,
           ComErro = 0,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Excluido = 0
       AND Enviada = 0;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'NOTA_NAO_LIBERADA_PARA_REENVIO', 1;
    END;

    DELETE FROM NFModelo5565_Erros
     WHERE NotaFiscalID = @NotaFiscalID
       AND
       (
           CONVERT(NVARCHAR(1000), Erro) = @TentativaMotivo
           OR CONVERT(NVARCHAR(1000), Erro) = N'Já existe envio persistido com dados fiscais diferentes.'
       );

    COMMIT TRAN;
    SELECT 1 AS StatusOperacao,
           N'O reenvio da NFe foi programado.' AS Mensagem,
           CAST(0 AS bit) AS AutorizacaoJaFinalizada;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;";
            // PrepararComando clears earlier parameters. It must run before the Add calls below,
            // or parameters from a previous command on the shared connection would remain.
            PrepararComando(sql);
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", numeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", numeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", statusProtocolo));
            return ExecutarOperacaoSegura();
        }

        public TentativaEnvioOperacaoResultado FinalizarAutorizacaoSegura(
            int empresaID,
            long tentativaEnvioID,
            EnvioDados envio,
            bool recuperacaoDuplicidade)
        {
            // Convenience overload. The system user is recorded as author, and every optional
            // recovery and confirmation flag takes its default. With autorizacaoConfirmadaNaSefaz
            // false, only an already-finalized equivalent attempt can succeed.
            return FinalizarAutorizacaoSegura(
                empresaID,
                tentativaEnvioID,
                envio,
                recuperacaoDuplicidade,
                Utils.SyncUserIDSistema);
        }

        public TentativaEnvioOperacaoResultado FinalizarAutorizacaoSegura(
            int empresaID,
            long tentativaEnvioID,
            EnvioDados envio,
            bool recuperacaoDuplicidade,
            int cadastroID,
            bool autorizacaoConfirmadaNaSefaz = false,
            long tentativaAutorizadaID = 0,
            bool recuperacaoSemTentativaHistorica = false,
            string historicoRecuperacaoDuplicidade = null)
        {
            if (envio == null) throw new ArgumentNullException(nameof(envio));
            // Zero or negative means the attempt being finalized is also the one holding the
            // authorization. Without this substitution, @TentativaAutorizadaID = 0 would match no
            // row and the final UPDATE would throw TENTATIVA_FINALIZACAO_UPDATE_FALHOU.
            if (tentativaAutorizadaID <= 0)
            {
                tentativaAutorizadaID = tentativaEnvioID;
            }

            PrepararComando(@"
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
            @NotaExcluida BIT,
            @LockResult INT,
            @LockResource NVARCHAR(255),
            @EnvioCount INT,
            @EnvioAutorizadoCount INT,
            @EnvioID BIGINT,
            @EnvioChave VARCHAR(44),
            @EnvioLote VARCHAR(20),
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
            @EvidenciaModelo INT,
            @EvidenciaSerie INT,
            @EvidenciaNumero INT,
            @EvidenciaChave VARCHAR(44),
            @EvidenciaHistoricaValida BIT = 0,
            @EvidenciaXmlLocalValida BIT = 0,
            @RecuperacaoValidada BIT = 0;

    SELECT @NotaFiscalID = NotaFiscalID
      FROM NFModelo5565_TentativaEnvio
     WHERE ID = @ID;

    IF @NotaFiscalID IS NULL
    BEGIN
        COMMIT TRAN;
        SELECT 3 AS StatusOperacao, N'Tentativa de envio não encontrada.' AS Mensagem;
        RETURN;
    END;

    SET @LockResource = CONCAT(N'ValbeVo:NFe:', CONVERT(NVARCHAR(30), @NotaFiscalID));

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
      FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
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
               @EnvioProtocoloAprovacao = ProtocoloAprovacao
          FROM NFModelo5565_Envio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID;
    END;

    SELECT @EmpresaNota = EmpresaID,
           @NotaTipoAmbiente = TipoAmbiente,
           @NotaModelo = Modelo,
           @NotaSerie = Serie,
           @NotaNumero = Numero,
           @NotaEnviada = Enviada,
           @NotaExcluida = Excluido
      FROM NFModelo5565 WITH (UPDLOCK, HOLDLOCK)
     WHERE NotaFiscalID = @NotaFiscalID;

    SELECT @Status = Status,
           @Ativa = Ativa,
           @TentativaChave = Chave,
           @TentativaLote = NumeroLote,
           @TentativaProtocolo = NumeroProtocolo,
           @TentativaStatusProtocolo = StatusProtocolo,
           @EmpresaTentativa = EmpresaID
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE ID = @ID
       AND NotaFiscalID = @NotaFiscalID;

    SELECT @EvidenciaNotaFiscalID = NotaFiscalID,
           @EvidenciaEmpresaID = EmpresaID,
           @EvidenciaTipoAmbiente = TipoAmbiente,
           @EvidenciaModelo = Modelo,
           @EvidenciaSerie = Serie,
           @EvidenciaNumero = NumeroNF,
           @EvidenciaChave = Chave
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
     WHERE ID = @TentativaAutorizadaID;

    SET @EvidenciaHistoricaValida = CASE
        WHEN @RecuperacaoDuplicidade = 1
         AND @TentativaAutorizadaID <> @ID
         AND @EvidenciaNotaFiscalID = @NotaFiscalID
         AND @EvidenciaEmpresaID = @EmpresaID
         AND @EvidenciaTipoAmbiente = @NotaTipoAmbiente
         AND @EvidenciaModelo = @NotaModelo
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
              OR ISNULL(@EnvioProtocoloAprovacao, '') <> ISNULL(@ProtocoloAprovacao, ''))
        THEN 1 ELSE 0 END;

    IF @EnvioDivergente = 1
    BEGIN
        SELECT TOP 1
               @EnvioModeloHistorico = Modelo,
               @EnvioSerieHistorica = Serie,
               @EnvioNumeroHistorico = NumeroNF
          FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND Chave = @EnvioChave
         ORDER BY ID DESC;
    END;

    SELECT @ReenvioProgramadoCount = COUNT(*)
      FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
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
          FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
         WHERE NotaFiscalID = @NotaFiscalID
           AND EmpresaID = @EmpresaID
           AND ID <> @ID
           AND TipoAmbiente = @NotaTipoAmbiente
           AND Modelo = @NotaModelo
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
       OR @NotaModelo IS NULL
       OR @NotaSerie IS NULL
       OR @NotaNumero IS NULL
       OR ISNULL(@NotaExcluida, 1) <> 0
       OR NOT EXISTS
          (
              SELECT 1
                FROM NFModelo5565_TentativaEnvio
               WHERE ID = @ID
                 AND TipoAmbiente = @NotaTipoAmbiente
                 AND Modelo = @NotaModelo
                 AND Serie = @NotaSerie
                 AND NumeroNF = @NotaNumero
          )
    BEGIN
        COMMIT TRAN;
        SELECT 4 AS StatusOperacao, N'Os metadados da nota divergem da tentativa canônica ou a nota está excluída.' AS Mensagem;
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
         AND @NotaModelo = 55
         AND @EnvioCount = 1
         AND @EnvioAutorizadoCount = 1
         AND @EnvioDivergente = 1
        THEN 1 ELSE 0 END;

    IF @EnvioAutorizadoCount = 1
       AND @EnvioDivergente = 1
       AND @SubstituirEnvioAnterior = 0
       AND NOT (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
    BEGIN
        COMMIT TRAN;
        SELECT 6 AS StatusOperacao, N'Já existe envio persistido com dados fiscais diferentes.' AS Mensagem;
        RETURN;
    END;

    IF @Status = 'Finalizada'
       AND NOT (@RecuperacaoDuplicidade = 1 AND @RecuperacaoValidada = 1)
    BEGIN
        IF ISNULL(@TentativaProtocolo, '') = @NumeroProtocolo
           AND @TentativaStatusProtocolo = @StatusProtocolo
           AND @EnvioAutorizadoCount = 1
           AND @EnvioDivergente = 0
        BEGIN
            UPDATE NFModelo5565
               SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                       THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                           THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                       ELSE NULL END,
                   Enviada = 1,
                   ComErro = 0,
                   EmTransmissao = 0,
                   EmProcessamento = 0,
                   DataProcessamentoFim = COALESCE(DataProcessamentoFim, GETDATE())
             WHERE NotaFiscalID = @NotaFiscalID
               AND EmpresaID = @EmpresaID
               AND Excluido = 0;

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
             FROM NFModelo5565_TentativaEnvio WITH (UPDLOCK, HOLDLOCK)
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
            N'Substituição auditada do envio principal da NF-e. Motivo: autorização atual confirmada pela SEFAZ para os dados atuais da nota. ',
            N'Anterior: modelo=', COALESCE(CONVERT(NVARCHAR(10), @EnvioModeloHistorico), N'55'),
            N', número=', COALESCE(CONVERT(NVARCHAR(20), @EnvioNumeroHistorico), N'não identificado'),
            N', série=', COALESCE(CONVERT(NVARCHAR(20), @EnvioSerieHistorica), N'não identificada'),
            N', chave=', COALESCE(@EnvioChave, N''), N', lote=', COALESCE(@EnvioLote, N''),
            N', protocolo=', COALESCE(@EnvioProtocolo, N''), N', status=', COALESCE(CONVERT(NVARCHAR(20), @EnvioStatusProtocolo), N''),
            N'. Atual: modelo=55, número=', @NotaNumero, N', série=', @NotaSerie,
            N', chave=', @Chave, N', lote=', @NumeroLote, N', protocolo=', @NumeroProtocolo,
            N', status=', @StatusProtocolo, N'. TentativaEnvioID=', @ID, N'.');

        INSERT INTO Logs (EmpresaID, Tabela, IDTabela, Log, CadastroID, Tela, IP)
        VALUES (@EmpresaID, N'NFModelo5565_Envio', @NotaFiscalID, @HistoricoSubstituicao,
                @CadastroID, N'Finalização fiscal atômica NF-e 55', N'');
    END;

    IF @EnvioCount = 0
    BEGIN
        INSERT INTO NFModelo5565_Envio
        (
            NotaFiscalID, Chave, NumeroLote, NumeroProtocolo, StatusProtocolo,
            MotivoProtocolo, DataAprovacao, Aprovada, FormatoDanfe, TipoEmissao,
            ProcessoEmissao, DataEnvio, Versao, ProtocoloAprovacao, CadastroID
        )
        VALUES
        (
            @NotaFiscalID, @Chave, @NumeroLote, @NumeroProtocolo, @StatusProtocolo,
            @MotivoProtocolo, @DataAprovacao, 'S', @FormatoDanfe, @TipoEmissao,
            @ProcessoEmissao, @DataEnvio, @Versao, @ProtocoloAprovacao, @CadastroID
        );
    END;
    ELSE IF @EnvioAutorizadoCount = 0
         OR (@EnvioAutorizadoCount = 1
             AND @RecuperacaoDuplicidade = 1
             AND @RecuperacaoValidada = 1)
         OR @SubstituirEnvioAnterior = 1
    BEGIN
        UPDATE NFModelo5565_Envio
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
               ProtocoloAprovacao = @ProtocoloAprovacao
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

    UPDATE NFModelo5565
       SET DataInicioParadaUtc = CASE WHEN ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
               THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                   THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
               ELSE NULL END,
           Enviada = 1,
           ComErro = 0,
           EmTransmissao = 0,
           EmProcessamento = 0,
           DataProcessamentoFim = GETDATE()
     WHERE NotaFiscalID = @NotaFiscalID
       AND EmpresaID = @EmpresaID
       AND Excluido = 0;

    UPDATE NFModelo5565_TentativaEnvio
       SET Status = 'Finalizada',
           Ativa = 0,
           DataUltimaTentativa = COALESCE(DataUltimaTentativa, GETDATE()),
           DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
           NumeroProtocolo = @NumeroProtocolo,
           StatusProtocolo = @StatusProtocolo,
           Motivo = @MotivoProtocolo
     WHERE ID = @TentativaAutorizadaID
       AND EmpresaID = @EmpresaID;

    IF @@ROWCOUNT <> 1
    BEGIN
        THROW 51004, N'TENTATIVA_FINALIZACAO_UPDATE_FALHOU', 1;
    END;

    IF @SubstituirEnvioAnterior = 1
    BEGIN
        UPDATE NFModelo5565_TentativaEnvio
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
        DELETE FROM NFModelo5565_Erros
         WHERE NotaFiscalID = @NotaFiscalID
           AND
           (
               CONVERT(NVARCHAR(1000), Erro) =
                   N'Já existe envio persistido com dados fiscais diferentes.'
               OR
               (
                   CONVERT(NVARCHAR(1000), Erro) LIKE
                       N'Falha HTTP ao chamar ''api/NFe/autorizacao/finalizar''.%'
                   AND CONVERT(NVARCHAR(1000), Erro) LIKE
                       N'%autorizacao persistida com dados diferentes%'
               )
           );

        IF NULLIF(LTRIM(RTRIM(@HistoricoRecuperacaoDuplicidade)), N'') IS NOT NULL
           AND NOT EXISTS
           (
               SELECT 1
                 FROM NFModelo5565_Erros WITH (UPDLOCK, HOLDLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                  AND CONVERT(NVARCHAR(4000), Erro) = @HistoricoRecuperacaoDuplicidade
           )
        BEGIN
            IF COL_LENGTH('NFModelo5565_Erros', 'CadastroID') IS NOT NULL
            BEGIN
                EXEC sys.sp_executesql
                    N'INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID)
                      VALUES (@NotaFiscalIDInterno, GETDATE(), @ErroInterno, @CadastroIDInterno);',
                    N'@NotaFiscalIDInterno BIGINT, @ErroInterno NVARCHAR(4000), @CadastroIDInterno INT',
                    @NotaFiscalIDInterno = @NotaFiscalID,
                    @ErroInterno = @HistoricoRecuperacaoDuplicidade,
                    @CadastroIDInterno = @CadastroID;
            END
            ELSE
            BEGIN
                INSERT INTO NFModelo5565_Erros (NotaFiscalID, DataErro, Erro)
                VALUES (@NotaFiscalID, GETDATE(), @HistoricoRecuperacaoDuplicidade);
            END;
        END;

        IF @ReenvioProgramadoID IS NOT NULL
        BEGIN
            UPDATE NFModelo5565_TentativaEnvio
               SET Status = 'ReenvioConcluido',
                   Ativa = 0,
                   DataFinalizacao = COALESCE(DataFinalizacao, GETDATE()),
                   Motivo = N'Reenvio concluído por recuperação de duplicidade.'
             WHERE ID = @ReenvioProgramadoID
               AND EmpresaID = @EmpresaID
               AND Status IN ('ReenvioProgramado', 'Finalizada')
               AND Ativa = 0;
        END;

        IF @TentativaAutorizadaID <> @ID
        BEGIN
            UPDATE NFModelo5565_TentativaEnvio
               SET Status = 'ErroManual',
                   Ativa = 0,
                   DataErro = COALESCE(DataErro, GETDATE()),
                   Motivo = CONCAT(N'Tentativa divergente encerrada porque a autorização foi recuperada pela chave ', @Chave, N'.')
             WHERE ID = @ID
               AND EmpresaID = @EmpresaID
               AND NotaFiscalID = @NotaFiscalID
               AND Status IN ('Gerada', 'Transmitida', 'ErroManual', 'FinalizacaoPendente');
        END;

        UPDATE NFModelo5565_TentativaEnvio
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
                 THEN N'NF-e autorizada e finalizada. Foi identificado um envio anterior autorizado para a mesma nota com dados de autorização diferentes. A SEFAZ confirmou a autorização do envio atual; por isso ele foi definido como principal. O envio anterior foi preservado no histórico para auditoria. Consulte o histórico para conferir as diferenças.'
                ELSE N'Envio, nota e tentativa finalizados na mesma transação.' END AS Mensagem,
           @SubstituirEnvioAnterior AS EnvioAnteriorSubstituido;
END TRY
BEGIN CATCH
    IF @@TRANCOUNT > 0 ROLLBACK TRAN;
    THROW;
END CATCH;");
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", tentativaEnvioID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TentativaAutorizadaID", tentativaAutorizadaID));
            // Compared against the attempt's NotaFiscalID inside the batch. An Envio object built
            // for another invoice yields status 4.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalIDEnvio", envio.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Chave", envio.Chave ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroLote", envio.NumeroLote ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroProtocolo", envio.NumeroProtocolo ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusProtocolo", envio.StatusProtocolo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoProtocolo", envio.MotivoProtocolo ?? string.Empty));
            // DataAprovacao and DataEnvio are compared exactly with the stored values. A
            // difference in time precision alone makes the Envio count as divergent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAprovacao", envio.DataAprovacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormatoDanfe", envio.FormatoDanfe));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmissao", envio.TipoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProcessoEmissao", envio.ProcessoEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEnvio", envio.DataEnvio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", envio.Versao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ProtocoloAprovacao", envio.ProtocoloAprovacao ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoDuplicidade", recuperacaoDuplicidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RecuperacaoSemTentativaHistorica", recuperacaoSemTentativaHistorica));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AutorizacaoConfirmadaNaSefaz", autorizacaoConfirmadaNaSefaz));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroID));
            // Sized to NVARCHAR(4000) so it matches the CONVERT(NVARCHAR(4000), Erro) used in the
            // duplicate check. An empty string is treated as "no history" by the NULLIF/LTRIM
            // test, so nothing is inserted.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter(
                "@HistoricoRecuperacaoDuplicidade",
                SqlDbType.NVarChar,
                4000)
            { Value = historicoRecuperacaoDuplicidade ?? string.Empty });

            return ExecutarOperacaoSegura();
        }

        /// <summary>
        /// Clears parameters left by the previous command on the shared connection. Without this,
        /// the Add calls that follow would collide with parameters of the same name.
        /// </summary>
        private void PrepararComando(string sql)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
        }

        /// <summary>
        /// Shared executor for the locked operations. A failed command is translated by searching
        /// the SQL error message for the markers raised in the batches. NOTA_INCOMPATIVEL and
        /// NOTA_JA_AUTORIZADA become InvalidOperationException. APPLOCK_FALHOU becomes
        /// DataException. Anything else becomes DataException with the SQL error number kept on it,
        /// so FiscalPersistenceRetryPolicy can classify it later. A successful call never returns
        /// null.
        /// </summary>
        private DataTable ExecutarSelectSeguro()
        {
            var error = new ErrorComando();
            var table = _cn.ExecutaSelect(ref error);
            if (!error.Success || table == null)
            {
                // The search is case-insensitive and by substring, so the markers must stay unique
                // text inside every THROW message.
                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("NOTA_INCOMPATIVEL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidOperationException(
                        "A nota fiscal não pertence à empresa ou seus metadados divergem da tentativa.");
                }
                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("NOTA_JA_AUTORIZADA", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidOperationException(
                        "A nota fiscal já está enviada ou possui autorização persistida.");
                }
                if (!string.IsNullOrWhiteSpace(error.Mensagem)
                    && error.Mensagem.IndexOf("APPLOCK_FALHOU", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new DataException("Não foi possível obter exclusividade para processar a tentativa NFe.");
                }

                var ex = new DataException(
                    string.IsNullOrWhiteSpace(error.Mensagem)
                        ? "Falha ao executar operação segura de tentativa NFe."
                        : error.Mensagem);
                // Keeps the SQL error number on the exception so the retry policy can tell
                // deadlocks and timeouts from rule violations.
                SyriVia.Services.Fiscal.FiscalPersistenceRetryPolicy
                    .PreserveSqlErrorNumber(ex, error.CodigoErroSql);
                throw ex;
            }

            return table;
        }

        /// <summary>
        /// Every locked batch must end with exactly one row containing StatusOperacao and Mensagem.
        /// Extra rows, missing columns or a status that is not defined in
        /// TentativaEnvioOperacaoStatus throw DataException. This prevents a batch change from
        /// being silently read as success. AutorizacaoJaFinalizada and EnvioAnteriorSubstituido are
        /// optional columns. When they are absent or NULL they read as false.
        /// </summary>
        private TentativaEnvioOperacaoResultado ExecutarOperacaoSegura()
        {
            var table = ExecutarSelectSeguro();
            if (table.Rows.Count != 1
                || !table.Columns.Contains("StatusOperacao")
                || !table.Columns.Contains("Mensagem"))
            {
                throw new DataException("A operação segura de tentativa NFe retornou um resultado inválido.");
            }

            // Convert.ToInt32 fails on a NULL or non-numeric StatusOperacao. That surfaces as an
            // exception rather than an unknown status.
            int statusCodigo = Convert.ToInt32(table.Rows[0]["StatusOperacao"]);
            if (!Enum.IsDefined(typeof(TentativaEnvioOperacaoStatus), statusCodigo))
            {
                throw new DataException("A operação segura de tentativa NFe retornou um status desconhecido.");
            }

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
        /// Missing strings are sent as '', never NULL, so the attempt columns hold empty text
        /// rather than NULL. The key checks elsewhere treat NULL and '' alike through ISNULL.
        /// </summary>
        private void AddParametrosBase(TentativaEnvioDados classe)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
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
        /// Columns that are absent from the row, or NULL, map to defaults: "" for text, 0 for
        /// numbers, false for flags, and null for optional dates and StatusProtocolo. This allows
        /// the narrower SELECTs to share the same mapper. A missing DataCriacao becomes
        /// DateTime.MinValue.
        /// </summary>
        private static TentativaEnvioDados Map(DataRow row)
        {
            return new TentativaEnvioDados
            {
                ID = GetLong(row, "ID"),
                NotaFiscalID = GetLong(row, "NotaFiscalID"),
                EmpresaID = GetInt(row, "EmpresaID"),
                TipoAmbiente = GetInt(row, "TipoAmbiente"),
                Modelo = GetInt(row, "Modelo"),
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

        private static string GetString(DataRow row, string name)
        {
            // A column that is absent is treated like NULL. This lets partial SELECTs and SELECT *
            // share these readers.
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToString(row[name])
                : "";
        }

        private static int GetInt(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToInt32(row[name])
                : 0;
        }

        private static int? GetNullableInt(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? (int?)Convert.ToInt32(row[name])
                : null;
        }

        private static long GetLong(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? Convert.ToInt64(row[name])
                : 0;
        }

        private static bool GetBool(DataRow row, string name)
        {
            // NULL or absent reads as false, so a missing Ativa is the same as an inactive
            // attempt.
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value && Convert.ToBoolean(row[name]);
        }

        private static DateTime? GetDate(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) && row[name] != DBNull.Value
                ? (DateTime?)Convert.ToDateTime(row[name])
                : null;
        }
    }
}
