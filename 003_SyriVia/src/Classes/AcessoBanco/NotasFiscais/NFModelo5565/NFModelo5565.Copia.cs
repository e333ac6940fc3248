/*
 * Copies a batch of model 55 invoices, chosen by GUID, into new invoices inside one SQL
 * transaction, and either all copies are saved or none are. It first checks the session and the
 * selection and loads the company's current registration, so the copies carry today's issuer data.
 * It then stages the requested GUIDs in temp tables and locks the source rows and the numbering.
 * It reads the column lists from the catalog and copies the header, child, item and item-tax rows
 * through old-to-new id maps. It commits, then logs each copy. Every helper shares the single
 * `_cn.ComandoSQL`, so each call replaces the previous statement and its parameters, and calls
 * must run one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.Funcoes.NotaFiscal;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// LIKE pattern whose wildcards cover the text between fixed words, so it matches
        /// MensagemEnvioParadoManual, including the accented ending of "usuário".
        /// </summary>
        private const string ErroEnvioParadoPrefixSql = @"Envio da nota fiscal%parado pelo usu%";
        /// <summary>
        /// Message inserted into NFModelo5565_Erros for every new copy when the caller does not
        /// release it for sending.
        /// </summary>
        private const string MensagemEnvioParadoManual =
            "Envio da nota fiscal interrompido/parado pelo usuário. " +
            "Caso a nota esteja correta, ela pode ser liberada novamente para envio.";
        /// <summary>
        /// SQL fragment for a query that aliases the invoice as nf; it takes the newest error row,
        /// breaking DataErro ties by the highest ID, and OUTER APPLY keeps invoices that have no
        /// errors, with UltimoErro.Erro null.
        /// </summary>
        private const string UltimoErroEnvioApplySql = @"
								OUTER APPLY (
									SELECT TOP (1) Err.Erro
									FROM NFModelo5565_Erros Err WITH (NOLOCK)
									WHERE Err.NotaFiscalID = nf.NotaFiscalID
									ORDER BY Err.DataErro DESC, Err.ID DESC
								) UltimoErro";

        /// <summary>
        /// Connection wrapper whose transaction, SqlConnection and single reusable ComandoSQL every
        /// statement in this class goes through.
        /// </summary>
        private Connection _cn;
        private UsuarioBO _userBO;
        private long _notaFiscalID;
        private Guid _guid;
        private bool? _hasExcluidoColumn;
        private bool? _hasAvisoErroCancelamentoColumn;
        private bool? _hasGuidTorveDorColumn;
        private bool? _hasNatopIdColumn;

        /// <summary>
        /// Copia várias NF-e em uma única conexão/transação server-side.
        /// Aborta tudo se qualquer nota ou registro pertencente à cópia não puder ser gravado.
        /// </summary>
        public ResultadoCopiaBulkNFModelo55 CopiarEmLote(
            IReadOnlyCollection<Guid> guids,
            OpcoesCopiaBulkNFModelo55 opcoes,
            Action<ProgressoCopiaBulkNFModelo55> progresso = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // OperacaoID is echoed back even on the early returns below; it is Guid.Empty when no
            // options are given.
            var resultado = new ResultadoCopiaBulkNFModelo55 { OperacaoID = opcoes?.OperacaoID ?? Guid.Empty };
            // These early returns happen before the try block, so no connection is opened and the
            // finally block does not run.
            if (_userBO?.EmpresaID == null || _userBO.UserID == null || opcoes == null)
            {
                resultado.Mensagem = "Dados da sessão inválidos para copiar as notas.";
                return resultado;
            }
            // Sorting fixes each note's Ordinal, and numbering later follows it; for example,
            // GUIDs passed as {B, A} become Ordinal 0 = A and Ordinal 1 = B, so A gets the lower
            // new number.
            var selected = (guids ?? Array.Empty<Guid>()).OrderBy(x => x).ToList();
            // These local validators throw InvalidOperationException; they are only called inside
            // the try, so their text reaches the caller as "Erro ao copiar NF-e: ..." rather than
            // escaping.
            string Obrigatorio(string valor, string campo)
            {
                if (string.IsNullOrWhiteSpace(valor))
                    throw new InvalidOperationException($"Preencha {campo} no cadastro atual da empresa antes de duplicar a NF-e.");
                return valor.Trim();
            }
            // Trims, then cuts to the column size; null becomes empty, so "  Rua Azul ", 3 returns
            // "Rua".
            string Limitar(string valor, int tamanho)
            {
                valor = (valor ?? string.Empty).Trim();
                return valor.Length <= tamanho ? valor : valor.Substring(0, tamanho);
            }
            // Keeps only digit characters, so "12.345-678" becomes "12345678" and null becomes
            // empty.
            string Digitos(string valor) => new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
            // NumberStyles.Integer allows surrounding spaces and a sign, so " -5 " parses, but it
            // is then rejected by the codigo <= 0 test, as are null, empty and non-numeric values.
            int CodigoObrigatorio(string valor, string campo)
            {
                if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var codigo) || codigo <= 0)
                    throw new InvalidOperationException($"Codigo do {campo} invalido no cadastro atual da empresa.");
                return codigo;
            }
            // Duplicate GUIDs are refused rather than producing two copies of one note; Guid.Empty
            // is refused because it cannot identify a source.
            if (selected.Count == 0 || selected.Contains(Guid.Empty) || selected.Distinct().Count() != selected.Count)
            {
                resultado.Mensagem = "Selecione notas válidas e sem repetições para a cópia.";
                return resultado;
            }
            var empresaId = Convert.ToInt32(_userBO.EmpresaID);
            var cadastroId = Convert.ToInt32(_userBO.UserID);
            // Tells the catch block whether a rollback is needed; it is set right after the
            // transaction opens and cleared right after the commit.
            var transacaoAberta = false;
            try
            {
                const string erroEnvioParado = MensagemEnvioParadoManual;
                var empresas = new Empresas(_userBO);
                var empresa = empresas.SelectByIDParaCopia(empresaId);
                if (empresa == null || empresa.EmpresaID != empresaId)
                    throw new InvalidOperationException("Nao foi possivel carregar o cadastro atual da empresa para a copia.");
                // Digitos runs before Obrigatorio, so a CNPJ made only of punctuation counts as
                // missing.
                var cnpj = Limitar(Obrigatorio(Digitos(empresa.CNPJ), "CNPJ"), 20);
                var razao = Limitar(Obrigatorio(empresa.RazaoSocial, "razao social"), 60);
                var lgr = Limitar(Obrigatorio(empresa.Logradouro, "logradouro"), 60);
                var nro = Limitar(Obrigatorio(empresa.Numero, "numero do endereco"), 60);
                var bairro = Limitar(Obrigatorio(empresa.Bairro, "bairro"), 60);
                var municipio = Limitar(Obrigatorio(empresa.NomeMunicipio, "nome do municipio"), 60);
                var uf = Limitar(Obrigatorio(empresa.UF, "UF"), 2);
                var cep = Limitar(Obrigatorio(Digitos(empresa.CEP), "CEP"), 10);
                var codMun = CodigoObrigatorio(empresa.CodigoMunicipio, "municipio");
                var codPais = CodigoObrigatorio(empresa.CodigoPais, "pais");
                var pais = Limitar(Obrigatorio(empresa.NomePais, "nome do pais"), 60);
                // Falls back to Celular only when Telefone is blank; the phone is optional and may
                // end up empty.
                var telefone = Limitar(Digitos(string.IsNullOrWhiteSpace(empresa.Telefone) ? empresa.Celular : empresa.Telefone), 11);
                var crt = SistemaTributacaoPolicy.ObterCrtNFe(empresa.SistTributacao);
                var agora = DateTime.Now;
                // An explicit opcoes.PermitirIbsCbs wins; otherwise the negated tax-regime policy
                // decides. This value is stored as PermitirIbsCbs and, when true, lets the IBS/CBS
                // totals and item rows be copied.
                var omitir = opcoes.PermitirIbsCbs ?? !IBSCBSRegimePolicy.DeveOmitirIbsCbsPorSistemaTributacao(empresa.SistTributacao, agora);
                cancellationToken.ThrowIfCancellationRequested();
                // Uses the transaction this opens; SqlBulkCopy and every later command run on
                // `_cn.SqlTransaction`.
                if (!_cn.AbreConexao(true))
                    throw new InvalidOperationException(_cn.UltimoErroConexao ?? "Não foi possível abrir a transação da cópia.");
                transacaoAberta = true;
                // With XACT_ABORT ON, any runtime error rolls back the whole transaction on the
                // server, so no half-copied batch can remain even if the client-side rollback
                // fails.
                ExecutarNonQuery("SET XACT_ABORT ON;", cancellationToken);
                var cfgAmbiente = ExecutarTabela(@"SELECT TOP (1) TipoAmbiente, Serie FROM dbo.ConfiguracoesNF55 WHERE EmpresaID = @EmpresaID;",
                    cancellationToken, P("@EmpresaID", empresaId));
                object tipoAmbienteBanco = cfgAmbiente.Rows.Count == 0 ? (object)DBNull.Value : cfgAmbiente.Rows[0]["TipoAmbiente"];
                // The Serie value is trimmed and then parsed with NumberStyles.None, which accepts
                // digits only. "1" gives 1, while "A1", a sign or a NULL column (empty text)
                // fails. With no configuration row, "0" is used and accepted. Values above 999 are
                // rejected.
                if (!int.TryParse(cfgAmbiente.Rows.Count == 0 ? "0" : cfgAmbiente.Rows[0]["Serie"].ToString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var serieCopia) || serieCopia > 999)
                    throw new InvalidOperationException("Informe uma série válida nas configurações da NF-e antes de duplicar.");
                // A NULL TipoAmbiente defaults to 1. A test-contact company, an environment named
                // HOMOLOGACAO or SANDBOX, or a stored value of zero or less all force 2.
                var tipoAmbiente = tipoAmbienteBanco == null || tipoAmbienteBanco == DBNull.Value
                    ? 1
                    : Convert.ToInt32(tipoAmbienteBanco);
                var nomeAmbiente = (Utils.NomeAmbiente ?? string.Empty).Trim();
                if (empresa.TesteContato ||
                    string.Equals(nomeAmbiente, "HOMOLOGACAO", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(nomeAmbiente, "SANDBOX", StringComparison.OrdinalIgnoreCase))
                {
                    tipoAmbiente = 2;
                }
                else if (tipoAmbiente <= 0)
                {
                    tipoAmbiente = 2;
                }
                // Bundles the callback and the selection for the ProgressBulk calls that report
                // each stage.
                var selecao = new CopyAllNFModelo55CadastroBulkSelection { progresso = progresso, selected = selected };
                ProgressBulk(5, "Validando notas selecionadas", 0, selecao);
                // The temp tables belong to this connection and are created inside the
                // transaction. #NotasSolicitadas holds the request, #NotaMap and #ItemMap record
                // old-to-new ids for the child copies, and #SourceNotes mirrors NFModelo5565's
                // columns plus the working fields.
                ExecutarNonQuery(@"
CREATE TABLE #NotasSolicitadas (Ordinal int NOT NULL PRIMARY KEY, SourceGuid uniqueidentifier NOT NULL UNIQUE,
    NewGuid uniqueidentifier NOT NULL UNIQUE);
CREATE TABLE #NotaMap (OldNotaFiscalID bigint NOT NULL PRIMARY KEY, NewNotaFiscalID bigint NOT NULL UNIQUE,
    SourceGuid uniqueidentifier NOT NULL, NewGuid uniqueidentifier NOT NULL, Numero int NOT NULL, PermitirIbsCbs bit NOT NULL);
CREATE TABLE #ItemMap (OldNFItenID bigint NOT NULL PRIMARY KEY, NewNFItenID bigint NOT NULL UNIQUE,
    NewNotaFiscalID bigint NOT NULL, PermitirIbsCbs bit NOT NULL);
-- UNION ALL impede que o SQL Server transfira a propriedade IDENTITY para a origem temporária.
SELECT TOP (0) * INTO #SourceNotes FROM dbo.NFModelo5565
UNION ALL SELECT TOP (0) * FROM dbo.NFModelo5565;
ALTER TABLE #SourceNotes ADD Ordinal int, NewGuid uniqueidentifier,
    ReservedNumber int, PermitirIbsCbs bit;", cancellationToken);
                // New GUIDs are generated here, one per ordinal, so each copy's GUID is fixed
                // before any insert.
                var requested = new DataTable();
                requested.Columns.Add("Ordinal", typeof(int));
                requested.Columns.Add("SourceGuid", typeof(Guid));
                requested.Columns.Add("NewGuid", typeof(Guid));
                for (var i = 0; i < selected.Count; i++) requested.Rows.Add(i, selected[i], Guid.NewGuid());
                // The open transaction must be passed to SqlBulkCopy, because the connection
                // already has a pending transaction. CheckConstraints enforces the temp table's
                // primary key and UNIQUE constraints during the load.
                using (var bulk = new SqlBulkCopy(_cn.SqlConnection, SqlBulkCopyOptions.CheckConstraints, _cn.SqlTransaction))
                {
                    bulk.DestinationTableName = "#NotasSolicitadas";
                    bulk.BatchSize = 5000; bulk.BulkCopyTimeout = 60;
                    foreach (DataColumn column in requested.Columns) bulk.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                    bulk.WriteToServer(requested);
                }
                // This unlocked pre-check loses a row for any GUID that does not exist, belongs to
                // another company or is not model 55, so a count below the selection aborts the
                // batch.
                var sourceSummary = ExecutarTabela(@"
SELECT N.NotaFiscalID, N.Serie, R.Ordinal
FROM #NotasSolicitadas R JOIN dbo.NFModelo5565 N ON N.GUID = R.SourceGuid
WHERE N.EmpresaID = @EmpresaID AND N.Modelo = 55;", cancellationToken, P("@EmpresaID", empresaId));
                if (sourceSummary.Rows.Count != selected.Count) throw new InvalidOperationException("Uma ou mais NF-e de origem não pertencem à empresa da sessão ou não são modelo 55.");
                // The next steps serialize numbering for this company and series before source
                // rows are read under lock.
                ProgressBulk(15, "Reservando numeração", 0, selecao);
                // The exclusive application lock is owned by the transaction and keyed on company
                // and configured series, so two copies into the same series wait for each other
                // for up to 120000 ms. The lock is released at commit or rollback, and a negative
                // return means it was not granted.
                var lockResult = Convert.ToInt32(ExecutarScalar(@"
DECLARE @Result int;
EXEC @Result = sys.sp_getapplock @Resource = @Resource, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = 120000;
SELECT @Result;", cancellationToken,
                    P("@Resource", $"NFModelo5565:Numero:{empresaId}:{serieCopia}")));
                // Only non-negative results count as granted; a timeout, deadlock or error aborts
                // the batch.
                if (lockResult < 0) throw new InvalidOperationException("Não foi possível reservar a numeração da NF-e.");
                // UPDLOCK with HOLDLOCK keeps the source rows locked until the transaction ends,
                // so they cannot change between this read and the copy.
                ExecutarNonQuery(@"
INSERT INTO #SourceNotes
SELECT N.*, R.Ordinal, R.NewGuid, CAST(NULL AS int) ReservedNumber, CAST(0 AS bit) PermitirIbsCbs
FROM #NotasSolicitadas R JOIN dbo.NFModelo5565 N WITH (UPDLOCK, HOLDLOCK) ON N.GUID = R.SourceGuid
WHERE N.EmpresaID = @EmpresaID AND N.Modelo = 55;", cancellationToken, P("@EmpresaID", empresaId));
                // Compares the locked snapshot with the earlier unlocked summary: same count,
                // every NotaFiscalID present and the same Serie. A note deleted or moved to
                // another series in between aborts the batch.
                var lockedSources = ExecutarTabela("SELECT NotaFiscalID, Serie FROM #SourceNotes;", cancellationToken);
                if (lockedSources.Rows.Count != selected.Count || lockedSources.Rows.Cast<DataRow>().Any(r =>
                    !sourceSummary.Rows.Cast<DataRow>().Any(x => Convert.ToInt64(x["NotaFiscalID"]) == Convert.ToInt64(r["NotaFiscalID"])) ||
                    !string.Equals(r["Serie"].ToString(), sourceSummary.Rows.Cast<DataRow>().Single(x => Convert.ToInt64(x["NotaFiscalID"]) == Convert.ToInt64(r["NotaFiscalID"]))["Serie"].ToString(), StringComparison.Ordinal)))
                    throw new InvalidOperationException("Uma NF-e de origem foi alterada durante a preparação da cópia.");
                // Every source is switched to the configured series, and the IBS/CBS flag is
                // stamped here so it flows into #NotaMap through the OUTPUT clause. Numbering
                // example: with a current maximum Numero of 120 in that series, ordinals 0, 1 and
                // 2 get 121, 122 and 123.
                ExecutarNonQuery("UPDATE #SourceNotes SET Serie = @Serie, PermitirIbsCbs = @Allow;", cancellationToken,
                    P("@Serie", serieCopia), P("@Allow", omitir));
                // A série da configuração pode ser diferente da série da NF de origem;
                // um único ROW_NUMBER por ordem de seleção evita números duplicados no lote.
                ExecutarNonQuery(@"
;WITH Numeradas AS (
    SELECT S.Ordinal, ISNULL((SELECT MAX(N.Numero) FROM dbo.NFModelo5565 N WITH (UPDLOCK, HOLDLOCK)
        WHERE N.EmpresaID = @EmpresaID AND N.Serie = S.Serie), 0)
        + ROW_NUMBER() OVER (PARTITION BY S.Serie ORDER BY S.Ordinal) AS Numero
    FROM #SourceNotes S)
UPDATE S SET ReservedNumber = N.Numero FROM #SourceNotes S JOIN Numeradas N ON N.Ordinal = S.Ordinal;", cancellationToken, P("@EmpresaID", empresaId));
                // Per-invoice tables joined on NotaFiscalID; the issuer table is rebuilt
                // separately below instead of being copied.
                var childTables = new[] { "NFModelo5565_Emitente", "NFModelo5565_Destinatario", "NFModelo5565_Transporte", "NFModelo5565_Referenciado", "NFModelo5565_Totais",
                    "NFModelo5565_Totais_IBSCBS", "NFModelo5565_LocalRetirada", "NFModelo5565_LocalEntrega", "NFModelo5565_Cobranca", "NFModelo5565_Pagamentos", "NFModelo5565_GrupoAutorizacao",
                    "NFModelo5565_ResponsavelTecnico", "NFModelo5565_InfoAdicionais" };
                // Per-item tables joined on NFItenID through #ItemMap.
                var itemDetailTables = new[] { "NFModelo5565_itens_Combustivel", "NFModelo5565_Itens_ICMS", "NFModelo5565_Itens_ICMS_InterEstaduais", "NFModelo5565_itens_IPI",
                    "NFModelo5565_itens_PIS", "NFModelo5565_itens_COFINS", "NFModelo5565_itens_Imposto_Importacao", "NFModelo5565_itens_Declaracao_Importacao",
                    "NFModelo5565_itens_ISSQN", "NFModelo5565_Itens_IBSCBS" };
                // The IN list is built only from these fixed names, so no outside text enters that
                // query.
                var discovered = childTables.Concat(itemDetailTables).Concat(new[] { "NFModelo5565", "NFModelo5565_Itens" }).ToArray();
                var tableList = string.Join(",", discovered.Select(name => "'" + name + "'"));
                var schema = ExecutarTabela(@"
SELECT T.name AS Tabela, C.name AS Coluna, C.is_identity, C.is_computed, C.system_type_id
FROM sys.tables T JOIN sys.columns C ON C.object_id = T.object_id
WHERE SCHEMA_NAME(T.schema_id) = 'dbo' AND T.name IN (" + tableList + ") ORDER BY T.name, C.column_id;", cancellationToken);
                // Identity and computed columns are filled by the server, so they are left out of
                // the insert lists, as are columns with system_type_id 189. Tables that are
                // missing from the database, or have no remaining column, are absent from the
                // dictionary, and the copy loops skip them.
                var columns = schema.Rows.Cast<DataRow>()
                    .Where(r => !Convert.ToBoolean(r["is_identity"]) && !Convert.ToBoolean(r["is_computed"]) && Convert.ToInt32(r["system_type_id"]) != 189)
                    .GroupBy(r => r["Tabela"].ToString(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Select(r => r["Coluna"].ToString()).ToList(), StringComparer.OrdinalIgnoreCase);
                // The loader builds the column and value lists spliced into the dynamic INSERT and
                // MERGE statements from these per-table column names.
                var loader = new TableLoader { columns = columns };
                // The copy cannot proceed without the header, item and issuer tables, so their
                // absence aborts before any row is written.
                if (!columns.ContainsKey("NFModelo5565") || !columns.ContainsKey("NFModelo5565_Itens") || !columns.ContainsKey("NFModelo5565_Emitente"))
                    throw new InvalidOperationException("Tabelas principais da NF-e não encontradas.");
                ProgressBulk(35, "Copiando dados das notas", 0, selecao);
                // MERGE with ON 1 = 0 inserts every source row. It is used because its OUTPUT
                // clause can read source columns such as S.NotaFiscalID, which an INSERT OUTPUT
                // cannot, and that is what builds the old-to-new id map. @DataEmissao,
                // @TipoAmbiente and @ComErro are supplied for the value list.
                ExecutarNonQuery($@"
DECLARE @InicioParadaUtc datetime2(3) = SYSUTCDATETIME();
MERGE dbo.NFModelo5565 AS T USING #SourceNotes AS S ON 1 = 0
WHEN NOT MATCHED THEN INSERT ({loader.GetColumnList("NFModelo5565", true)}) VALUES ({loader.GetInsertValues("NFModelo5565", true)})
OUTPUT S.NotaFiscalID, inserted.NotaFiscalID, S.GUID, inserted.GUID, inserted.Numero, S.PermitirIbsCbs
INTO #NotaMap (OldNotaFiscalID, NewNotaFiscalID, SourceGuid, NewGuid, Numero, PermitirIbsCbs);", cancellationToken,
                    P("@EmpresaID", empresaId), P("@CadastroID", cadastroId), P("@DataEmissao", agora), P("@TipoAmbiente", tipoAmbiente), P("@ComErro", !opcoes.LiberarEnvio));

                // A source with zero or several issuer rows would break the row-count check of the
                // next insert, so it is rejected here with a clearer message.
                if (Convert.ToInt64(ExecutarScalar(@"
SELECT COUNT_BIG(*) FROM #NotaMap M WHERE
    (SELECT COUNT_BIG(*) FROM dbo.NFModelo5565_Emitente E WHERE E.NotaFiscalID = M.OldNotaFiscalID) <> 1;", cancellationToken)) != 0)
                    throw new InvalidOperationException("Cada NF-e de origem deve possuir exatamente um emitente.");
                // The issuer is rebuilt from the current company registration, keeping only IEST
                // and CNAE from the source. IE loses dashes, dots, slashes and spaces and is cut
                // to 15 characters, and the affected row count must equal the selection.
                if (ExecutarNonQuery(@"
INSERT INTO dbo.NFModelo5565_Emitente
    (GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE,
     Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP,
     Codigo_Pais, Pais, Telefone, CRT, CadastroID, DataCadastro)
SELECT NEWID(), M.NewNotaFiscalID, @CNPJCPF, @Razao, @NomeFantasia, @IE, S.IEST, @IM, S.CNAE,
       @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP,
       @Codigo_Pais, @Pais, @Telefone, @CRT, @CadastroID, GETDATE()
FROM dbo.NFModelo5565_Emitente S JOIN #NotaMap M ON M.OldNotaFiscalID = S.NotaFiscalID;", cancellationToken,
                    P("@CadastroID", cadastroId), P("@CNPJCPF", cnpj), P("@Razao", razao),
                    P("@NomeFantasia", Limitar(empresa.NomeFantasia, 60)),
                    P("@IE", Limitar((empresa.IE ?? string.Empty).Replace("-", "").Replace(".", "").Replace("/", "").Replace(" ", ""), 15)),
                    P("@IM", Limitar(empresa.IM, 15)), P("@Logradouro", lgr), P("@Numero", nro),
                    P("@Complemento", Limitar(empresa.Complemento, 60)), P("@Bairro", bairro), P("@Codigo_Mun", codMun), P("@Municipio", municipio),
                    P("@UF", uf), P("@CEP", cep), P("@Codigo_Pais", codPais), P("@Pais", pais),
                    P("@Telefone", telefone), P("@CRT", crt)) != selected.Count)
                    throw new InvalidOperationException("Não foi possível gravar os emitentes das cópias.");
                // Copies the remaining child rows through #NotaMap; IBS/CBS totals are copied only
                // for notes whose PermitirIbsCbs flag is 1.
                foreach (var table in childTables.Where(t => columns.ContainsKey(t) && !Eq(t, "NFModelo5565_Emitente")))
                {
                    ExecutarNonQuery($@"
INSERT INTO dbo.{Q(table)} ({loader.GetColumnList(table)}) SELECT {loader.GetInsertValues(table)}
FROM dbo.{Q(table)} S JOIN #NotaMap M ON M.OldNotaFiscalID = S.NotaFiscalID
{(Eq(table, "NFModelo5565_Totais_IBSCBS") ? "WHERE M.PermitirIbsCbs = 1" : "")};", cancellationToken, P("@CadastroID", cadastroId));
                }
                // The value list refers to M.NewNotaFiscalID, but in this MERGE the new id comes
                // in through source alias S, hence the Replace. OUTPUT fills #ItemMap positionally
                // with old item id, new item id, new invoice id and flag.
                ProgressBulk(55, "Copiando itens", selected.Count, selecao);
                ExecutarNonQuery($@"
MERGE dbo.NFModelo5565_Itens AS T
USING (SELECT I.*, M.NewNotaFiscalID, M.PermitirIbsCbs FROM dbo.NFModelo5565_Itens I JOIN #NotaMap M ON M.OldNotaFiscalID = I.NotaFiscalID) AS S ON 1 = 0
WHEN NOT MATCHED THEN INSERT ({loader.GetColumnList("NFModelo5565_Itens")}) VALUES ({loader.GetInsertValues("NFModelo5565_Itens").Replace("M.NewNotaFiscalID", "S.NewNotaFiscalID")})
OUTPUT S.NFItenID, inserted.NFItenID, S.NewNotaFiscalID, S.PermitirIbsCbs INTO #ItemMap;", cancellationToken, P("@CadastroID", cadastroId));
                ProgressBulk(80, "Copiando tributos dos itens", selected.Count, selecao);

                // Copies the item tax rows via #ItemMap; the IBS/CBS item rows follow the same
                // flag filter as the totals.
                foreach (var table in itemDetailTables.Where(columns.ContainsKey))
                {
                    ExecutarNonQuery($@"
INSERT INTO dbo.{Q(table)} ({loader.GetColumnList(table)}) SELECT {loader.GetInsertValues(table, false, true)}
FROM dbo.{Q(table)} S JOIN #ItemMap M ON M.OldNFItenID = S.NFItenID
{(Eq(table, "NFModelo5565_Itens_IBSCBS") ? "WHERE M.PermitirIbsCbs = 1" : "")};", cancellationToken, P("@CadastroID", cadastroId));
                }
                // Auditoria server-side: marca apenas a cópia na mesma transação.
                if (!opcoes.LiberarEnvio)
                    ExecutarNonQuery("INSERT INTO dbo.NFModelo5565_Erros (NotaFiscalID, DataErro, Erro, CadastroID) SELECT NewNotaFiscalID, GETDATE(), @Erro, @CadastroID FROM #NotaMap;", cancellationToken,
                        P("@Erro", erroEnvioParado), P("@CadastroID", cadastroId));
                // Re-reading the map confirms that one new invoice exists per selected GUID before
                // committing.
                var map = ExecutarTabela("SELECT * FROM #NotaMap;", cancellationToken);
                if (map.Rows.Count != selected.Count) throw new InvalidOperationException("A cópia não gerou todas as notas solicitadas.");
                var notas = map.Rows.Cast<DataRow>().Select(r => new NotaCopiadaNFModelo55
                {
                    GuidOrigem = (Guid)r["SourceGuid"],
                    GuidNovo = (Guid)r["NewGuid"],
                    NotaFiscalIDOrigem = Convert.ToInt64(r["OldNotaFiscalID"]),
                    NotaFiscalIDNovo = Convert.ToInt64(r["NewNotaFiscalID"]),
                    Numero = Convert.ToInt32(r["Numero"])
                }).ToList();
                // Último ponto antes do COMMIT; aborto/falha reverte todo o lote via XACT_ABORT.
                cancellationToken.ThrowIfCancellationRequested();
                // Commit; transacaoAberta is cleared immediately so a later exception cannot
                // trigger a rollback of committed data.
                _cn.FinalizaTransacao(true);
                transacaoAberta = false;
                resultado.Notas = notas;
                // Success is set before logging, so any exception from here on returns a
                // successful result (see the catch block).
                resultado.Success = true;
                resultado.Mensagem = "Notas copiadas com sucesso.";
                // Audit logs are written after the commit, one note at a time; each failure is
                // swallowed so logging cannot undo or fail a finished copy.
                foreach (var nota in notas)
                {
                    try {
                        var logs = new Logs(null);
                        var log = new SyriVia.Classes.AcessoDados.Logs
                        {
                            EmpresaID = empresaId, CadastroID = cadastroId,
                            IDTabela = nota.NotaFiscalIDNovo, Tabela = "NFModelo5565", Tela = "Nota Fiscal / Notas Fiscais",
                            IP = _userBO.IP,
                            Log = $"NF-e copiada da nota {nota.NotaFiscalIDOrigem}. Operação {resultado.OperacaoID}. Liberar envio: {opcoes.LiberarEnvio}."
                        };
                        logs.Insert(log);
                    } catch { }
                }
                // Final progress report; if it throws, the catch still returns the committed
                // result.
                ProgressBulk(100, "Cópia concluída", selected.Count, selecao);
            }
            catch (Exception ex)
            {
                // Once the commit has succeeded, the result is returned as successful with no
                // rollback attempt.
                if (resultado.Success) return resultado;
                if (transacaoAberta)
                {
                    // If the rollback itself throws, the state is unknown, so a distinct message
                    // is returned and Cancelada is left unset.
                    try { _cn.FinalizaTransacao(false); }
                    catch { resultado.Mensagem = "Não foi possível confirmar a reversão da cópia. Consulte o suporte antes de tentar novamente."; return resultado; }
                }
                // Cancelling the command through the token surfaces as a SqlException rather than
                // OperationCanceledException, so the token state is checked too; a cancelled batch
                // reports that nothing was saved.
                resultado.Cancelada = cancellationToken.IsCancellationRequested || ex is OperationCanceledException;
                resultado.Mensagem = resultado.Cancelada
                    ? "Nenhuma nota deste lote foi gravada."
                    : "Erro ao copiar NF-e: " + ex.Message;
            }
            finally
            {
                // Runs on every path that entered the try, including the early returns in catch,
                // so parameters never carry over and the connection is closed.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.FechaConexao();
            }
            return resultado;
        }

        /// <summary>
        /// Each executor prepares the command, checks the token, then registers a callback that
        /// cancels the running statement. The registration is disposed right after execution so a
        /// later cancellation cannot hit the next command, and errors from Cancel are ignored.
        /// </summary>
        private int ExecutarNonQuery(string sql, System.Threading.CancellationToken token, params SqlParameter[] parametros)
        {
            PrepararComando(sql, parametros); token.ThrowIfCancellationRequested();
            using (token.Register(() => { try { _cn.ComandoSQL.Cancel(); } catch { } })) return _cn.ComandoSQL.ExecuteNonQuery();
        }
        private object ExecutarScalar(string sql, System.Threading.CancellationToken token, params SqlParameter[] parametros)
        {
            PrepararComando(sql, parametros); token.ThrowIfCancellationRequested();
            using (token.Register(() => { try { _cn.ComandoSQL.Cancel(); } catch { } })) return _cn.ComandoSQL.ExecuteScalar();
        }
        /// <summary>
        /// The whole result is loaded, and the reader is disposed before returning, so the shared
        /// connection is free for the next command.
        /// </summary>
        private DataTable ExecutarTabela(string sql, System.Threading.CancellationToken token, params SqlParameter[] parametros)
        {
            PrepararComando(sql, parametros); token.ThrowIfCancellationRequested();
            using (token.Register(() => { try { _cn.ComandoSQL.Cancel(); } catch { } }))
            using (var reader = _cn.ComandoSQL.ExecuteReader())
            {
                var table = new DataTable { Locale = CultureInfo.InvariantCulture };
                table.Load(reader);
                return table;
            }
        }
        /// <summary>
        /// Clearing parameters first keeps values from the previous statement out of this one;
        /// every statement gets a 300-second timeout.
        /// </summary>
        private void PrepararComando(string sql, IEnumerable<SqlParameter> parametros)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandTimeout = 300;
            _cn.ComandoSQL.CommandText = sql;
            foreach (var parametro in parametros ?? Array.Empty<SqlParameter>())
                _cn.ComandoSQL.Parameters.Add(parametro);
        }
        /// <summary>
        /// A null value becomes DBNull.Value, because a SqlParameter whose Value is null is not
        /// sent at all and the statement would fail for a missing parameter.
        /// </summary>
        private static SqlParameter P(string nome, object valor) => new SqlParameter(nome, valor ?? DBNull.Value);
        /// <summary>
        /// Wraps a name in brackets and doubles any "]", so "a]b" becomes "[a]]b]".
        /// </summary>
        private static string Q(string identificador) => "[" + (identificador ?? string.Empty).Replace("]", "]]") + "]";
        /// <summary>
        /// Case-insensitive ordinal comparison, matching the comparer of the column dictionary.
        /// </summary>
        private static bool Eq(string esquerda, string direita) => string.Equals(esquerda, direita, StringComparison.OrdinalIgnoreCase);

        #region "Propriedades"

        /// <summary>
        /// Obtém ou define o valor de <c>_notaFiscalID</c>.
        /// </summary>
        public long _NotaFiscalID
        {
            // Plain pass-through to `_notaFiscalID` with no validation.
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }

        #endregion
    }
}
