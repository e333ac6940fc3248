/*
 * Reactivates a cancelled company inside a connection and transaction that the caller owns, and
 * never commits or rolls back itself. Plans are checked against fixed rules and then against the
 * catalog tables. The company row and its one financial person are locked, and two
 * historical-description procedures run and hand back pending messages. The company's plan and API
 * rows are then synced from JSON, receivables are rebuilt by one SQL batch, and the current month
 * must end with a settled installment before the cancellation flags are cleared. The second class
 * checks that those procedures exist, runs them, and writes distinct messages to a history table
 * in a control database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SyriVia.Services.Reactivation;

/// <summary>
/// Stateless; every database step goes through the caller's connection and transaction, so all
/// reads and writes of one reactivation share the same locks and succeed or fail together.
/// </summary>
public static class CompanyReactivationService
{
    /// <summary>
    /// Checks in memory only, with no database access, and throws InvalidOperationException at the
    /// first rule that fails.
    /// </summary>
    public static void ValidatePlans(
        IReadOnlyCollection<ReactivationPlan> plans)
    {
        // A null or empty collection is rejected before any per-plan rule runs.
        if (plans == null || plans.Count == 0)
            throw new InvalidOperationException("Informe ao menos um plano válido.");

        // Each plan needs a positive PlanoID, Quantidade and Valor, and no PlanoID may repeat. A
        // null entry makes Any true and throws before GroupBy reads p.PlanoID, so the grouping
        // never touches a null.
        if (plans.Any(p => p == null || p.PlanoID <= 0 ||
                p.Quantidade <= 0 || p.Valor <= 0) ||
            plans.GroupBy(p => p.PlanoID).Any(g => g.Count() > 1))
            throw new InvalidOperationException(
                "Confira os planos, quantidades e valores da reativação.");

        // PlanoID 1 and PlanoID 3 may not appear in the same request.
        if (plans.Any(p => p.PlanoID == 1) &&
            plans.Any(p => p.PlanoID == 3))
            throw new InvalidOperationException(
                "Não é permitido adicionar os planos 21/22 e 62 juntos.");

        // A plan counts as carrying an API only when PlanoAPIID is above zero. A null or zero
        // PlanoAPIID means its ValorAPI is ignored here and in the total later.
        List<ReactivationPlan> apis = plans.Where(
            p => p.PlanoAPIID.GetValueOrDefault() > 0).ToList();
        // An API is accepted only on PlanoID 3 (any API id) or on PlanoID 2 with PlanoAPIID 2, and
        // its ValorAPI must be positive. For example, PlanoID 2 with PlanoAPIID 5 fails, while
        // PlanoID 3 with PlanoAPIID 5 and ValorAPI 10 passes. The same API id on two plans also
        // fails.
        if (apis.Any(p =>
                ((p.PlanoID != 3 &&
                  (p.PlanoID != 2 ||
                   p.PlanoAPIID.GetValueOrDefault() != 2)) ||
                 p.ValorAPI.GetValueOrDefault() <= 0)) ||
            apis.GroupBy(p => p.PlanoAPIID).Any(g => g.Count() > 1))
            throw new InvalidOperationException(
                "Confira a compatibilidade e os valores das APIs.");
    }

    /// <summary>
    /// Runs the rule checks again, then requires each PlanoID, and each positive PlanoAPIID, to
    /// match exactly one catalog row seen through the caller's transaction.
    /// </summary>
    public static void ValidateCatalog(SqlConnection cn,
        SqlTransaction tx, IReadOnlyCollection<ReactivationPlan> plans)
    {
        // Running the rules first means the loop below never sees a null plan, and no query is
        // issued for a request that is already malformed.
        ValidatePlans(plans);
        foreach (var p in plans)
        {
            using SqlCommand c = LegacyReactivationRepository.Command(
                cn, tx, "SELECT COUNT(*) FROM dbo.Planos WHERE PlanoID=@id",
                ("@id", p.PlanoID));
            // A count of 0 (not in the catalog) and a count above 1 both fail.
            if (Convert.ToInt32(c.ExecuteScalar()) != 1)
                throw new InvalidOperationException("Plano não encontrado.");
            if (p.PlanoAPIID.GetValueOrDefault() > 0)
            {
                using SqlCommand a = LegacyReactivationRepository.Command(
                    cn, tx,
                    "SELECT COUNT(*) FROM dbo.PlanosAPIs WHERE PlanoAPIID=@id",
                    ("@id", p.PlanoAPIID.Value));
                if (Convert.ToInt32(a.ExecuteScalar()) != 1)
                    throw new InvalidOperationException("API não encontrada.");
            }
        }
    }

    private const string ReceivablesSql = """




    DECLARE @Dia INT;
    SET @Dia = CASE
                    WHEN DAY(@DataReferencia) >= 1 AND DAY(@DataReferencia) <= 7 THEN 5
                    WHEN DAY(@DataReferencia) >= 8 AND DAY(@DataReferencia) <= 12 THEN 10
                    WHEN DAY(@DataReferencia) >= 13 AND DAY(@DataReferencia) <= 17 THEN 15
                    WHEN DAY(@DataReferencia) >= 18 AND DAY(@DataReferencia) <= 22 THEN 20
                    WHEN DAY(@DataReferencia) >= 23 AND DAY(@DataReferencia) <= 27 THEN 25
                    WHEN DAY(@DataReferencia) >= 28 THEN 30
                END;

    IF EXISTS (
        SELECT 1
          FROM ContasReceber c
         WHERE c.PessoaID = @PessoaID
           AND YEAR(c.DataVencimento) = YEAR(@DataReferencia)
           AND MONTH(c.DataVencimento) = 12
           AND c.Parcela <> 'Compra do Sistema'
    )
    BEGIN
        UPDATE ContasReceber
           SET DataVencimento = IIF(@Dia >= 28 AND MONTH(DataVencimento) = 2,
                                    DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), 28),
                                    DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), @Dia)),
               Descricao = @Descricao,
               Valor = @TotalNovo,
               Status = 1,
               Quitado = 1,
               QuitadoID = @UsuarioSistemaID,
               DataQuitado = @DataReferencia,
               ValorRecebidoRetorno = CASE WHEN @TotalNovo > 0 THEN @TotalNovo ELSE 0 END,
               Cancelado = 0,
               CanceladoID = NULL,
               DataCancelado = NULL,
               DataCadastro = @DataReferencia
         WHERE PessoaID = @PessoaID
           AND YEAR(DataVencimento) = YEAR(@DataReferencia)
           AND MONTH(DataVencimento) = MONTH(@DataReferencia)
           AND Parcela <> 'Compra do Sistema';

        UPDATE ContasReceber
           SET DataVencimento = IIF(@Dia >= 28 AND MONTH(DataVencimento) = 2,
                                    DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), 28),
                                    DATEFROMPARTS(YEAR(DataVencimento), MONTH(DataVencimento), @Dia)),
               Descricao = @Descricao,
               Valor = @TotalNovo,
               Status = 0,
               Quitado = 0,
               QuitadoID = NULL,
               DataQuitado = NULL,
               ValorRecebidoRetorno = 0,
               Cancelado = 0,
               CanceladoID = NULL,
               DataCancelado = NULL,
               DataCadastro = @DataReferencia
         WHERE PessoaID = @PessoaID
           AND YEAR(DataVencimento) = YEAR(@DataReferencia)
           AND MONTH(DataVencimento) > MONTH(@DataReferencia)
           AND Parcela <> 'Compra do Sistema';
    END
    ELSE
    BEGIN
        DECLARE @AnoInsercao INT = 2016,
                @AnoComparacao INT = 2015;

        WHILE (@AnoInsercao <= YEAR(@DataReferencia))
        BEGIN
            DECLARE @ContaOrigemID INT,
                    @EmpresaID INT,
                    @PessoaIDModelo BIGINT,
                    @DescricaoModelo VARCHAR(1000),
                    @Documento VARCHAR(255),
                    @DataTitulo DATETIME,
                    @DataVencimento DATETIME,
                    @ValorModelo DECIMAL(18,4),
                    @CadastroID INT,
                    @FormaPagamento INT;

            SELECT TOP (1)
                   @ContaOrigemID = c.ContaOrigemID,
                   @EmpresaID = c.EmpresaID,
                   @PessoaIDModelo = c.PessoaID,
                   @DescricaoModelo = c.Descricao,
                   @Documento = c.Documento,
                   @DataTitulo = c.DataTitulo,
                   @DataVencimento = c.DataVencimento,
                   @ValorModelo = c.Valor,
                   @CadastroID = c.CadastroID,
                   @FormaPagamento = c.FormaPagamento
              FROM ContasReceber c
             WHERE c.PessoaID = @PessoaID
               AND YEAR(c.DataVencimento) = @AnoComparacao
               AND MONTH(c.DataVencimento) = 12
               AND c.Parcela <> 'Compra do Sistema'
               AND NOT EXISTS (
                    SELECT 1
                      FROM ContasReceber pp
                     WHERE pp.PessoaID = @PessoaID
                       AND YEAR(pp.DataVencimento) = @AnoInsercao
                       AND MONTH(pp.DataVencimento) = 12
                       AND pp.Parcela <> 'Compra do Sistema'
               )
             ORDER BY c.PessoaID, c.ContaReceberID, c.ContaOrigemID;

            IF (@PessoaIDModelo IS NOT NULL)
            BEGIN
                DECLARE @Count INT = 1,
                        @QtdeParcelas INT = 12,
                        @ParcelaAnual VARCHAR(10),
                        @Vencimento DATETIME;

                WHILE @Count <= @QtdeParcelas
                BEGIN
                    SET @ParcelaAnual = CAST(@Count AS VARCHAR(10)) + '/' + CAST(@QtdeParcelas AS VARCHAR(10));
                    SET @Vencimento = DATEADD(MONTH, @Count, @DataVencimento);

                    IF (@Dia >= 28 AND MONTH(@Vencimento) = 2)
                        SET @Vencimento = DATEFROMPARTS(YEAR(@Vencimento), MONTH(@Vencimento), 28);
                    ELSE
                        SET @Vencimento = DATEFROMPARTS(YEAR(@Vencimento), MONTH(@Vencimento), @Dia);

                    IF (YEAR(@Vencimento) < YEAR(@DataReferencia)) OR (YEAR(@Vencimento) = YEAR(@DataReferencia) AND MONTH(@Vencimento) < MONTH(@DataReferencia))
                    BEGIN
                        INSERT INTO ContasReceber (ContaOrigemID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, Parcela, CadastroID, Status, Cancelado, CanceladoID, DataCancelado, FormaPagamento)
                        VALUES                    (@ContaOrigemID, @EmpresaID, @PessoaIDModelo, @DescricaoModelo, @Documento, @DataTitulo, @Vencimento, @ValorModelo, @ParcelaAnual, @CadastroID, 9, 1, @UsuarioSistemaID, @DataReferencia, ISNULL(NULLIF(@FormaPagamento, 0), 1));
                    END
                    ELSE IF (YEAR(@Vencimento) = YEAR(@DataReferencia) AND MONTH(@Vencimento) = MONTH(@DataReferencia))
                    BEGIN
                        INSERT INTO ContasReceber (ContaOrigemID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, Parcela, CadastroID, Status, Quitado, QuitadoID, DataQuitado, FormaPagamento)
                        VALUES                    (@ContaOrigemID, @EmpresaID, @PessoaIDModelo, @Descricao, @Documento, @DataTitulo, @Vencimento, @TotalNovo, @ParcelaAnual, @CadastroID, 1, 1, @UsuarioSistemaID, @DataReferencia, ISNULL(NULLIF(@FormaPagamento, 0), 1));
                    END
                    ELSE
                    BEGIN
                        INSERT INTO ContasReceber (ContaOrigemID, EmpresaID, PessoaID, Descricao, Documento, DataTitulo, DataVencimento, Valor, Parcela, CadastroID, FormaPagamento)
                        VALUES                    (@ContaOrigemID, @EmpresaID, @PessoaIDModelo, @Descricao, @Documento, @DataTitulo, @Vencimento, @TotalNovo, @ParcelaAnual, @CadastroID, ISNULL(NULLIF(@FormaPagamento, 0), 1));
                    END

                    SET @Count = @Count + 1;
                END
            END

            SET @PessoaIDModelo = NULL;
            SET @AnoInsercao = @AnoInsercao + 1;
            SET @AnoComparacao = @AnoComparacao + 1;
        END
    END;

    -- Regulariza somente mensalidades anteriores ainda abertas. Quitação ou
    -- cancelamento em qualquer um dos indicadores protege o histórico existente.
    UPDATE dbo.ContasReceber
       SET Status = 9,
           Cancelado = 1,
           CanceladoID = @UsuarioSistemaID,
           DataCancelado = @DataReferencia
     WHERE PessoaID = @PessoaID
       AND DataVencimento < DATEFROMPARTS(YEAR(@DataReferencia), MONTH(@DataReferencia), 1)
       AND Status = 0
       AND ISNULL(Quitado, 0) = 0
       AND ISNULL(Cancelado, 0) = 0
       AND ISNULL(Parcela, '') <> 'Compra do Sistema';
    """;

    /// <summary>
    /// Same as the full overload with no callback for historical messages.
    /// </summary>
    public static void Execute(SqlConnection cn, SqlTransaction tx,
        int empresaId, ReactivationPlan[] plans, DateTime reference, int userId)
        => Execute(cn, tx, empresaId, plans, reference, userId, null);

    /// <summary>
    /// The order matters. Every check runs before the first write. Locks are taken before the reads
    /// that depend on them. Plan rows are written before the description is read back. The
    /// cancellation flags are cleared only after the receivables check passes. Any exception leaves
    /// rolling back the partial work to the owner of tx.
    /// </summary>
    public static void Execute(SqlConnection cn, SqlTransaction tx,
        int empresaId, ReactivationPlan[] plans, DateTime reference, int userId,
        Action<IReadOnlyList<string>>? descriptionDetails)
    {
        ReactivationOperator.Validate(cn, tx, userId, null);
        ValidateCatalog(cn, tx, plans);
        long personId;
        // UPDLOCK with HOLDLOCK keeps the company row locked until the transaction ends, so a
        // second reactivation of the same company waits. Only a company marked cancelled, by flag
        // or by date, passes.
        using (SqlCommand a = LegacyReactivationRepository.Command(cn, tx,
            "SELECT COUNT(*) FROM dbo.Empresas WITH(UPDLOCK,HOLDLOCK) WHERE EmpresaID=@id AND (Cancelada=1 OR CanceladaData IS NOT NULL)",
            ("@id", empresaId)))
            if (Convert.ToInt32(a.ExecuteScalar()) != 1)
                throw new InvalidOperationException("A empresa não está disponível para reativação.");
        // Exactly one Pessoas row may point to the company. The reader fetches at most two rows:
        // none throws, and a second row throws.
        using (SqlCommand c = LegacyReactivationRepository.Command(cn, tx,
            "SELECT PessoaID FROM dbo.Pessoas WITH(UPDLOCK,HOLDLOCK) WHERE EmpresaOrigemID=@id", ("@id", empresaId)))
        using (SqlDataReader r = c.ExecuteReader())
        {
            if (!r.Read())
                throw new InvalidOperationException("Pessoa financeira da empresa não encontrada.");
            personId = Convert.ToInt64(r[0]);
            if (r.Read())
                throw new InvalidOperationException("Mais de uma pessoa financeira para a empresa. Solicite conciliação.");
        }
        // Normalization runs before the plan tables change. Its messages reach the callback right
        // away, so the caller receives them even if a later step throws.
        IReadOnlyList<string> historicalDetails = HistoricalReceivableDescriptions.Normalize(
            cn, tx, empresaId, personId);
        if (descriptionDetails != null)
            descriptionDetails(historicalDetails);

        // The serialized property names must match the OPENJSON WITH columns (PlanoID, Quantidade,
        // Valor, PlanoAPIID, ValorAPI), or those columns read as NULL.
        string multiplePlans = Newtonsoft.Json.JsonConvert.SerializeObject(plans);
        // Replaces the company's plans with the request: rows not in the list are deleted, kept
        // rows get the new quantity, value and catalog description and type, and missing rows are
        // inserted. The same is done for APIs, marked Ativo=1. The PlanoAPIID>0 filter keeps NULLs
        // out of the NOT IN list, since one NULL there would make the delete match nothing.
        using (SqlCommand u = LegacyReactivationRepository.Command(cn, tx,
            """
            DECLARE @P TABLE(PlanoID INT PRIMARY KEY,Quantidade INT,Valor DECIMAL(18,4),PlanoAPIID INT,ValorAPI DECIMAL(18,4));
            INSERT @P SELECT * FROM OPENJSON(@json) WITH(PlanoID INT,Quantidade INT,Valor DECIMAL(18,4),PlanoAPIID INT,ValorAPI DECIMAL(18,4));
            DELETE FROM dbo.EmpresasPlanos WHERE EmpresaID=@id AND PlanoID NOT IN(SELECT PlanoID FROM @P);
            UPDATE e SET Quantidade=p.Quantidade,Valor=p.Valor,DescricaoPlano=c.Descricao,TipoPlano=c.Tipo
            FROM dbo.EmpresasPlanos e JOIN @P p ON e.PlanoID=p.PlanoID JOIN dbo.Planos c ON c.PlanoID=p.PlanoID WHERE e.EmpresaID=@id;
            INSERT dbo.EmpresasPlanos(EmpresaID,PlanoID,DescricaoPlano,TipoPlano,Quantidade,Valor)
            SELECT @id,p.PlanoID,c.Descricao,c.Tipo,p.Quantidade,p.Valor FROM @P p JOIN dbo.Planos c ON c.PlanoID=p.PlanoID
            WHERE NOT EXISTS(SELECT 1 FROM dbo.EmpresasPlanos e WHERE e.EmpresaID=@id AND e.PlanoID=p.PlanoID);
            DELETE FROM dbo.EmpresasPlanosAPIs WHERE EmpresaID=@id AND PlanoAPIID NOT IN(SELECT PlanoAPIID FROM @P WHERE PlanoAPIID>0);
            UPDATE e SET Valor=p.ValorAPI,Ativo=1 FROM dbo.EmpresasPlanosAPIs e JOIN @P p ON e.PlanoAPIID=p.PlanoAPIID WHERE e.EmpresaID=@id;
            INSERT dbo.EmpresasPlanosAPIs(EmpresaID,PlanoAPIID,Valor,Ativo)
            SELECT @id,p.PlanoAPIID,p.ValorAPI,1 FROM @P p WHERE p.PlanoAPIID>0
            AND NOT EXISTS(SELECT 1 FROM dbo.EmpresasPlanosAPIs e WHERE e.EmpresaID=@id AND e.PlanoAPIID=p.PlanoAPIID);
            """, ("@id", empresaId), ("@json", multiplePlans)))
            u.ExecuteNonQuery();
        // Built after the sync, so the description reflects the stored rows rather than the
        // request object.
        string description = BuildPlanDescription(cn, tx, empresaId);
        // @TotalNovo is each Valor plus its ValorAPI when PlanoAPIID is positive. Plans {100 with
        // API 20, 50 without} give 170. In the generating branch, for years 2016 through the
        // reference year, a prior-year December row serves as the model when that year has no
        // December yet. Adding 1–12 months to its due date yields January–December. Months before
        // the reference month are inserted cancelled at the model value, the reference month is
        // inserted settled at 170, and later months are inserted open at 170. Each new December
        // can then serve as the next year's model.
        using (SqlCommand r = LegacyReactivationRepository.Command(cn, tx, ReceivablesSql,
            ("@PessoaID", personId),
            ("@TotalNovo", plans.Sum(p => p.Valor +
                (p.PlanoAPIID.GetValueOrDefault() > 0 ? p.ValorAPI.GetValueOrDefault() : 0))),
            ("@Descricao", description), ("@UsuarioSistemaID", userId),
            ("@DataReferencia", reference)))
            r.ExecuteNonQuery();
        // The batch can match no rows or find no model, so this check requires at least one
        // settled (Quitado=1) non-'Compra do Sistema' installment in the reference month before
        // the company is reopened.
        using (SqlCommand q = LegacyReactivationRepository.Command(cn, tx,
            "SELECT COUNT(*) FROM dbo.ContasReceber WHERE PessoaID=@p AND Parcela<>'Compra do Sistema' AND YEAR(DataVencimento)=YEAR(@date) AND MONTH(DataVencimento)=MONTH(@date) AND Quitado=1",
            ("@p", personId), ("@date", reference)))
        {
            if (Convert.ToInt32(q.ExecuteScalar()) == 0)
                throw new InvalidOperationException(
                    "Não foi possível reconstituir a parcela atual. Solicite conciliação financeira.");
        }
        using SqlCommand upd = LegacyReactivationRepository.Command(cn, tx,
            """
            UPDATE dbo.Empresas SET Cancelada=0,CanceladaData=NULL,CanceladaEnvioEmail=0,
            CanceladaSolicitante=NULL,CanceladaUsuarioExecutor=NULL,CanceladaMotivo=NULL,CanceladaClienteSafado=0,
            DataUltimaReativacao=@date WHERE EmpresaID=@id
            """, ("@date", reference), ("@id", empresaId));
        // Runs last, so the company is marked active only when every earlier step in this
        // transaction has succeeded.
        upd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads back the stored plans and the active APIs with catalog names, and passes both lists to
    /// the shared formatter that builds the receivable description.
    /// </summary>
    private static string BuildPlanDescription(SqlConnection cn,
        SqlTransaction tx, int empresaId)
    {
        // The Empresas instance only holds the two lists; none of its other fields are set.
        var e = new SyriVia.Classes.AcessoDados.Cadastros.Empresas
        {
            Planos = new List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanos>(),
            APIs = new List<SyriVia.Classes.AcessoDados.Cadastros.EmpresasPlanosAPIs>()
        };
        using (SqlCommand p = LegacyReactivationRepository.Command(cn, tx,
            "SELECT PlanoID,DescricaoPlano,TipoPlano,Quantidade,Valor FROM dbo.EmpresasPlanos WHERE EmpresaID=@id",
            ("@id", empresaId)))
        using (SqlDataReader r = p.ExecuteReader())
            while (r.Read())
                e.Planos.Add(new()
                {
                    PlanoID = r.GetInt32(0), DescricaoPlano = Convert.ToString(r[1]),
                    TipoPlano = Convert.ToString(r[2]), Quantidade = r.GetInt32(3),
                    Valor = r.GetDecimal(4)
                });
        // Only APIs with Ativo=1 are included, matching the flag the sync sets.
        using (SqlCommand a = LegacyReactivationRepository.Command(cn, tx,
            "SELECT e.PlanoAPIID,e.Valor,c.Nome,c.Descricao FROM dbo.EmpresasPlanosAPIs e JOIN dbo.PlanosAPIs c ON c.PlanoAPIID=e.PlanoAPIID WHERE e.EmpresaID=@id AND e.Ativo=1",
            ("@id", empresaId)))
        using (SqlDataReader r = a.ExecuteReader())
            while (r.Read())
                e.APIs.Add(new()
                {
                    PlanoAPIID = r.GetInt32(0), Valor = r.GetDecimal(1),
                    NomePlanoAPI = Convert.ToString(r[2]),
                    DescricaoPlanoAPI = Convert.ToString(r[3]), Ativo = true
                });
        return SyriVia.Services.Payments.ReceivableDescriptionFormatter.Format(
            e.Planos, e.APIs);
    }
}
/// <summary>
/// Runs, checks and records the output of the historical-description procedures that Execute calls
/// before changing plans.
/// </summary>
public static class HistoricalReceivableDescriptions
{
    /// <summary>
    /// Run in this order by Normalize, so a row from the second procedure can replace or clear a
    /// message from the first for the same account.
    /// </summary>
    private static readonly string[] Procedures = [
        "dbo.up_updContasReceber_NormalizarDescricoesHistoricas",
        "dbo.up_updContasReceber_ComplementarPrecosHistoricos"
    ];

    /// <summary>
    /// Each name is checked with OBJECT_ID and type N'P'. When database is given, the quoted
    /// database name is prefixed to the name. A NULL result means the procedure is absent or not
    /// visible, and this throws naming the database checked (or the connection's database).
    /// </summary>
    public static void ValidateProcedures(SqlConnection cn,
        SqlTransaction tx = null, string? database = null)
    {
        foreach (string procedure in Procedures)
        {
            string q = database == null ? procedure :
                LegacyReactivationSettings.Quote(database) + "." + procedure;
            using SqlCommand command = LegacyReactivationRepository.Command(cn, tx,
                "SELECT CASE WHEN OBJECT_ID(@procedure,N'P') IS NULL THEN 0 ELSE 1 END",
                ("@procedure", q));
            if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                throw new InvalidOperationException(
                    $"Preparação do ambiente: procedure {procedure} ausente ou sem permissão de acesso em {database ?? cn.Database}. Atualize as procedures de descrição histórica antes de reativar.");
        }
    }

    public static IReadOnlyList<string> Normalize(SqlConnection cn,
        SqlTransaction tx, int companyId, long personId)
    {
        // Refuses to run outside the caller's transaction on this same connection, so the
        // procedures' changes commit or roll back with the reactivation.
        if (tx == null || tx.Connection != cn)
            throw new InvalidOperationException(
                "A normalização exige a transação financeira do chamador.");
        ValidateProcedures(cn, tx);
        // Keyed by ContaReceberID, which keeps one message per account, lets the last row win, and
        // returns results in ascending account order.
        var messages = new SortedDictionary<int, string>();
        foreach (string procedure in Procedures)
        using (SqlCommand command = LegacyReactivationRepository.Command(cn, tx,
            procedure, ("@EmpresaID", companyId), ("@PessoaID", personId)))
        {
            command.CommandType = CommandType.StoredProcedure;
            using SqlDataReader reader = command.ExecuteReader();
            // Reads every result set from each procedure. The column set is rebuilt per result set
            // because each one can have different columns.
            do
            {
                var columns = Enumerable.Range(0, reader.FieldCount)
                    .Select(reader.GetName)
                    .ToHashSet();
                while (reader.Read())
                {
                    // Rows from result sets without a ContaReceberID column are skipped.
                    if (!columns.Contains("ContaReceberID")) continue;
                    int contaId = Convert.ToInt32(reader["ContaReceberID"]);
                    // A non-null Pendencia stores or replaces the account's message. Otherwise, in
                    // a result set that has a Depois column, any earlier message for that account
                    // is removed. For example, Pendencia for account 10 from the first procedure,
                    // followed by a Depois row with null Pendencia for 10 from the second, leaves
                    // no message for 10.
                    if (columns.Contains("Pendencia") && reader["Pendencia"] != DBNull.Value)
                        messages[contaId] = Convert.ToString(reader["Pendencia"])!;
                    else if (columns.Contains("Depois"))
                        messages.Remove(contaId);
                }
            } while (reader.NextResult());
        }
        // Each message is prefixed with its account number.
        return messages.Select(item =>
            $"Descrição preservada — conta {item.Key}: {item.Value}").ToArray();
    }

    /// <summary>
    /// Adds each message as a 'Detalhe' row for the request and environment in the control
    /// database's ReativacaoV1Historico table, skipping rows already present. UPDLOCK with HOLDLOCK
    /// keeps the existence check and the insert from interleaving with another writer inside the
    /// transaction.
    /// </summary>
    public static void RecordDetails(SqlConnection cn, SqlTransaction tx,
        string controlDb, Guid requestId, string environment,
        IEnumerable<string> messages)
    {
        // Distinct is applied before truncation. Two messages that differ only after 255
        // characters both enter the loop, but the second finds the first's truncated row and
        // inserts nothing.
        foreach (string message in messages.Distinct(StringComparer.Ordinal))
        {
            using SqlCommand command = LegacyReactivationRepository.Command(cn, tx,
                $"""

                IF NOT EXISTS(SELECT 1 FROM {LegacyReactivationSettings.Quote(controlDb)}.dbo.ReativacaoV1Historico WITH(UPDLOCK,HOLDLOCK)
                 WHERE RequestID=@id AND Ambiente=@environment AND Etapa=@message AND Estado='Detalhe')
                 INSERT {LegacyReactivationSettings.Quote(controlDb)}.dbo.ReativacaoV1Historico(RequestID,Ambiente,Etapa,Estado)
                 VALUES(@id,@environment,@message,'Detalhe');
                """,
                ("@id", requestId), ("@environment", environment),
                ("@message", message.Length > 255 ? message[..255] : message));
            // Messages are cut to 255 characters for both the existence check and the insert, so a
            // rerun with the same long message adds no new row.
            command.ExecuteNonQuery();
        }
    }
}
