/*
 * Reads and writes commercial lead rows in the ContatosComerciais table through one Connection
 * command and maps result rows back into the ContatosComerciais data object. Every method follows
 * the same sequence on that command: clear its parameters, set the SQL text, add parameters, then
 * execute. This keeps parameters from an earlier call out of the next one. The read queries share
 * a projection that adds the latest attendance, the linked person and company, and the payment and
 * training lookups held in the SQL constants. MapLead prefers those derived columns over the
 * stored ones whenever a query supplies them. Insert and Update need a UsuarioBO, while the
 * lookups, the grid paging query and the calendar query run without one.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.MenuSync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.MenuSync
{
    public class ContatosComerciais
    {
        /// <summary>
        /// Wraps the one command that every method rewrites, so its CommandText and Parameters
        /// describe only the most recent call.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Optional caller identity. Insert and Update refuse to run while it is null, and its
        /// UserID is the first fallback for CadastroID.
        /// </summary>
        private readonly UsuarioBO _userBO;

        /// <summary>
        /// Derives the current status from the latest attendance. When that attendance's
        /// StatusResultado is 18 or 19 the stored StatusComercial wins; otherwise the attendance
        /// status wins, falling back to StatusComercial when there is no attendance. Example:
        /// stored 5 with latest result 18 gives 5; stored 5 with latest result 7 gives 7. The
        /// select methods repeat this expression inline, so a change here must be copied to them.
        /// </summary>
        private const string StatusAtualSql = @"CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END";
        /// <summary>
        /// Yields PagoFinanceiro = 1 or NULL for each lead. It first picks one person: the lead's
        /// own PessoaID if set, otherwise a Pessoas row in EmpresaID 1 whose EmpresaOrigemID is the
        /// lead's company. A direct match sorts ahead of a company match, then the lowest PessoaID
        /// wins. It then looks for a settled, active, non-cancelled receivable with the literal
        /// parcel text for that person. When no person is found, PessoaID is NULL and the equality
        /// never matches, so callers COALESCE the result to 0.
        /// </summary>
        private const string PagoFinanceiroApplySql = @"
                OUTER APPLY (
                    SELECT TOP 1 pf.PessoaID
                    FROM Pessoas pf WITH (NOLOCK)
                    WHERE (cc.PessoaID IS NOT NULL AND pf.PessoaID = cc.PessoaID)
                       OR (cc.EmpresaID IS NOT NULL AND pf.EmpresaID = 1 AND pf.EmpresaOrigemID = cc.EmpresaID)
                    ORDER BY
                        CASE WHEN cc.PessoaID IS NOT NULL AND pf.PessoaID = cc.PessoaID THEN 0 ELSE 1 END,
                        pf.PessoaID
                ) pessoaFinanceira
                OUTER APPLY (
                    SELECT TOP 1 CAST(1 AS BIT) AS PagoFinanceiro
                    FROM ContasReceber cr WITH (NOLOCK)
                    WHERE cr.EmpresaID = 1
                      AND cr.PessoaID = pessoaFinanceira.PessoaID
                      AND cr.Parcela = 'Compra do Sistema'
                      AND cr.Status = 1
                      AND cr.Quitado = 1
                      AND ISNULL(cr.Cancelado, 0) = 0
                    ORDER BY cr.DataVencimento
                ) pagamentoFinanceiro";
        /// <summary>
        /// Yields TreinamentoFinalizado = 1 or NULL when a training row with STATUS 4 to 7 exists
        /// for the lead's company, or for the person's origin company when the lead has none. It
        /// references the alias p, so it must follow the LEFT JOIN on Pessoas p in any query that
        /// embeds it.
        /// </summary>
        private const string TreinamentoFinalizadoApplySql = @"
                OUTER APPLY (
                    SELECT TOP 1 CAST(1 AS BIT) AS TreinamentoFinalizado
                    FROM Treinamentos t WITH (NOLOCK)
                    WHERE t.EmpresaID = COALESCE(cc.EmpresaID, p.EmpresaOrigemID)
                      AND t.STATUS IN (4, 5, 6, 7)
                    ORDER BY t.DataCadastro DESC, t.TreinamentoID DESC
                ) treinamentoFinalizado";

        /// <summary>
        /// Creates a fresh Connection for each instance. The userBO can be left out when only the
        /// read methods will be used.
        /// </summary>
        public ContatosComerciais(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Inserts the lead and writes the new ContatoComercialID and stored GUID back into the
        /// caller's item. It returns the ErrorComando from the select call.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.MenuSync.ContatosComerciais item)
        {
            // Fails before touching the database, with LinhasAfetadas -1, so callers can tell this
            // case apart from a database error.
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }

            // Fills defaults on the caller's item so the caller sees them after the call. Example:
            // a GUID of null or Guid.Empty, a DataPrimeiraEntrada of MinValue and a CadastroID of
            // 0 become a new GUID, the current time, and UserID or, when that is null,
            // Utils.SyncUserIDSistema.
            if (!item.GUID.HasValue || item.GUID.Value == Guid.Empty)
                item.GUID = Guid.NewGuid();
            if (item.DataPrimeiraEntrada == DateTime.MinValue)
                item.DataPrimeiraEntrada = DateTime.Now;
            if (item.CadastroID <= 0)
                item.CadastroID = _userBO.UserID ?? Utils.SyncUserIDSistema;

            // Clearing is required because the command object is reused by every method on this
            // instance.
            _cn.ComandoSQL.Parameters.Clear();
            // The OUTPUT clause makes the INSERT return a row with the generated ID and GUID,
            // which is why ExecutaSelect is used here instead of ExecutaComando.
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO ContatosComerciais
                    (GUID, DataPrimeiraEntrada, DataProximoRetorno, VendedorResponsavel, Cliente, Telefone, CNPJCPF, Email, CidadeUF,
                     OrigemInicial, UltimaOrigem, Parceiro, Plano, Valor, StatusComercial, Pago, Treinamento, ObservacaoAtual,
                     ContatoID, PessoaID, EmpresaID, CadastroID)
                OUTPUT INSERTED.ContatoComercialID, INSERTED.GUID
                VALUES
                    (@GUID, @DataPrimeiraEntrada, @DataProximoRetorno, @VendedorResponsavel, @Cliente, @Telefone, @CNPJCPF, @Email, @CidadeUF,
                     @OrigemInicial, @UltimaOrigem, @Parceiro, @Plano, @Valor, @StatusComercial, @Pago, @Treinamento, @ObservacaoAtual,
                     @ContatoID, @PessoaID, @EmpresaID, @CadastroID)";
            AddLeadParameters(item);
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            // If the call fails or returns no row, the item keeps the defaults set above but its
            // ContatoComercialID is not assigned.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                item.ContatoComercialID = Convert.ToInt64(dt.Rows[0]["ContatoComercialID"]);
                item.GUID = (Guid)dt.Rows[0]["GUID"];
            }
            return error;
        }

        /// <summary>
        /// Overwrites the editable columns of the row with the item's ContatoComercialID and stamps
        /// DataAtualizacao with the server clock. GUID, DataPrimeiraEntrada and CadastroID are not
        /// in the SET list, so those values from AddLeadParameters have no effect here. An ID that
        /// matches no row changes nothing.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.MenuSync.ContatosComerciais item)
        {
            if (_userBO == null)
            {
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                UPDATE ContatosComerciais
                   SET DataProximoRetorno = @DataProximoRetorno,
                       VendedorResponsavel = @VendedorResponsavel,
                       Cliente = @Cliente,
                       Telefone = @Telefone,
                       CNPJCPF = @CNPJCPF,
                       Email = @Email,
                       CidadeUF = @CidadeUF,
                       OrigemInicial = @OrigemInicial,
                       UltimaOrigem = @UltimaOrigem,
                       Parceiro = @Parceiro,
                       Plano = @Plano,
                       Valor = @Valor,
                       StatusComercial = @StatusComercial,
                       Pago = @Pago,
                       Treinamento = @Treinamento,
                       ObservacaoAtual = @ObservacaoAtual,
                       ContatoID = @ContatoID,
                       PessoaID = @PessoaID,
                       EmpresaID = @EmpresaID,
                       DataAtualizacao = GETDATE()
                 WHERE ContatoComercialID = @ContatoComercialID";
            AddLeadParameters(item);
            // Added after AddLeadParameters because the shared helper only supplies the column
            // values, not the key.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", item.ContatoComercialID));
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Loads one lead by primary key with the full derived projection. It returns null both on
        /// a database error and when the ID does not exist.
        /// </summary>
        public Classes.AcessoDados.MenuSync.ContatosComerciais SelectByID(long id)
        {
            // The attendance OUTER APPLY takes the newest attendance by date, then start time,
            // then ID, so ties on the same day and time resolve to the highest ID. OrigemAtual
            // uses that attendance's origin unless it is NULL or empty, then UltimaOrigem, then
            // OrigemInicial.
            var sql = @"
                SELECT TOP 1 cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID,
                    ultimo.DataCadastro AS UltimoAtendimentoEm,
                    ultimo.Observacao AS UltimoAtendimentoTexto,
                    COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) AS OrigemAtual,
                    CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END AS StatusAtual,
                    COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                    COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.DataCadastro, ca.Observacao, ca.Origem, ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                " + PagoFinanceiroApplySql + @"
                " + TreinamentoFinalizadoApplySql + @"
                WHERE cc.ContatoComercialID = @ContatoComercialID";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoComercialID", id));
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0 ? MapLead(dt.Rows[0]) : null;
        }

        /// <summary>
        /// Same projection as SelectByID, keyed on the lead's GUID. It returns null on error or
        /// when no row matches.
        /// </summary>
        public Classes.AcessoDados.MenuSync.ContatosComerciais SelectByGUID(Guid guid)
        {
            var sql = @"
                SELECT TOP 1 cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID,
                    ultimo.DataCadastro AS UltimoAtendimentoEm,
                    ultimo.Observacao AS UltimoAtendimentoTexto,
                    COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) AS OrigemAtual,
                    CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END AS StatusAtual,
                    COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                    COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.DataCadastro, ca.Observacao, ca.Origem, ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                " + PagoFinanceiroApplySql + @"
                " + TreinamentoFinalizadoApplySql + @"
                WHERE cc.GUID = @GUID";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0 ? MapLead(dt.Rows[0]) : null;
        }

        /// <summary>
        /// Finds the one existing lead that a new entry should be merged into. Strong matches on
        /// ContatoID, PessoaID or EmpresaID always count. Weak matches on document, e-mail or phone
        /// can be limited to leads first entered on one day and, optionally, with a given current
        /// origin. It returns null when nothing matches or the query fails.
        /// </summary>
        public Classes.AcessoDados.MenuSync.ContatosComerciais SelectLeadForUpsert(
            int? contatoId,
            long? pessoaId,
            int? empresaId,
            string cnpjCpf,
            string email,
            string telefone,
            bool restrictWeakMatchToSameDay = false,
            DateTime? weakMatchDate = null,
            string weakMatchOrigem = null)
        {
            var sql = @"
                DECLARE @CNPJCPFNormalizado VARCHAR(20) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF);
                DECLARE @TelefoneNormalizado VARCHAR(20) = dbo.fn_FiltraNumeros(@Telefone);
                DECLARE @EmailNormalizado NVARCHAR(255) = LOWER(LTRIM(RTRIM(@Email)));
                DECLARE @WeakMatchOrigemNormalizada NVARCHAR(255) = LTRIM(RTRIM(@WeakMatchOrigem));

                SELECT TOP 1 cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID,
                    ultimo.DataCadastro AS UltimoAtendimentoEm,
                    ultimo.Observacao AS UltimoAtendimentoTexto,
                    COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) AS OrigemAtual,
                    CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END AS StatusAtual,
                    COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                    COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.DataCadastro, ca.Observacao, ca.Origem, ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                " + PagoFinanceiroApplySql + @"
                " + TreinamentoFinalizadoApplySql + @"
                WHERE (@ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID)
                   OR (@PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID)
                   OR (@EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID)
                   OR (
                        (
                            (LEN(@CNPJCPFNormalizado) = 14 AND dbo.fn_NormalizaDocumentoAlfanumerico(cc.CNPJCPF) = @CNPJCPFNormalizado)
                         OR (@EmailNormalizado LIKE '%_@_%._%' AND LOWER(LTRIM(RTRIM(cc.Email))) = @EmailNormalizado)
                         OR (LEN(@TelefoneNormalizado) >= 10 AND dbo.fn_FiltraNumeros(cc.Telefone) = @TelefoneNormalizado)
                        )
                        AND (
                            @RestrictWeakMatchToSameDay = 0
                         OR (
                                cc.DataPrimeiraEntrada >= @WeakMatchStart
                            AND cc.DataPrimeiraEntrada < @WeakMatchEnd
                            AND (
                                    @WeakMatchOrigemNormalizada = ''
                                 OR COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial, '') = @WeakMatchOrigemNormalizada
                                )
                            )
                        )
                   )
                ORDER BY
                    CASE
                        WHEN @ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID THEN 0
                        WHEN @PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID THEN 1
                        WHEN @EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID THEN 2
                        ELSE 3
                    END,
                    CASE
                        WHEN @RestrictWeakMatchToSameDay = 1
                         AND NOT (
                                (@ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID)
                             OR (@PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID)
                             OR (@EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID)
                            )
                        THEN cc.DataPrimeiraEntrada
                    END DESC,
                    CASE
                        WHEN @RestrictWeakMatchToSameDay = 1
                         AND NOT (
                                (@ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID)
                             OR (@PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID)
                             OR (@EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID)
                            )
                        THEN cc.ContatoComercialID
                    END DESC,
                    cc.ContatoComercialID";
            // The window is built only when restricting. Example: a weakMatchDate of 15:30 on some
            // day gives a start at midnight of that day and an end at the following midnight,
            // exclusive. A null date uses today.
            var weakMatchStart = restrictWeakMatchToSameDay ? (weakMatchDate ?? DateTime.Today).Date : (DateTime?)null;
            var weakMatchEnd = restrictWeakMatchToSameDay ? weakMatchStart.Value.AddDays(1) : (DateTime?)null;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            // Absent IDs are sent as DBNull, so the IS NOT NULL guards switch off that criterion
            // rather than matching rows whose column is NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoID", (object)contatoId ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", (object)pessoaId ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)empresaId ?? DBNull.Value));
            // Blank text inputs become empty strings instead of NULL. An empty e-mail fails the
            // LIKE pattern and an empty origin disables the origin condition.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", string.IsNullOrWhiteSpace(cnpjCpf) ? string.Empty : cnpjCpf.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", string.IsNullOrWhiteSpace(email) ? string.Empty : email.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", string.IsNullOrWhiteSpace(telefone) ? string.Empty : telefone.Trim()));
            // The flag and the window bounds are given explicit types so the parameters keep a SQL
            // type when their value is DBNull.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RestrictWeakMatchToSameDay", SqlDbType.Bit) { Value = restrictWeakMatchToSameDay });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@WeakMatchStart", SqlDbType.DateTime) { Value = (object)weakMatchStart ?? DBNull.Value });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@WeakMatchEnd", SqlDbType.DateTime) { Value = (object)weakMatchEnd ?? DBNull.Value });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@WeakMatchOrigem", string.IsNullOrWhiteSpace(weakMatchOrigem) ? string.Empty : weakMatchOrigem.Trim()));
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0 ? MapLead(dt.Rows[0]) : null;
        }

        /// <summary>
        /// Lists up to 10 leads that share any identifier with the input and are still open for a
        /// sale. It returns an empty list, never null, on error or no match.
        /// </summary>
        public List<Classes.AcessoDados.MenuSync.ContatosComerciais> SelectOpenSaleCandidates(
            int? contatoId,
            long? pessoaId,
            int? empresaId,
            string cnpjCpf,
            string email,
            string telefone)
        {
            // Unlike SelectLeadForUpsert, all six identifiers count equally in the filter, with no
            // date restriction. Leads are excluded when their current status is 10 or 12 to 17, or
            // when their current origin is the literal 'Venda Web'. Rank follows the matched
            // identifier, from 0 for ContatoID to 5 when only the phone matched. Within a rank the
            // newest entry comes first.
            var sql = @"
                DECLARE @CNPJCPFNormalizado VARCHAR(20) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF);
                DECLARE @TelefoneNormalizado VARCHAR(20) = dbo.fn_FiltraNumeros(@Telefone);
                DECLARE @EmailNormalizado NVARCHAR(255) = LOWER(LTRIM(RTRIM(@Email)));

                SELECT TOP 10 cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID,
                    ultimo.DataCadastro AS UltimoAtendimentoEm,
                    ultimo.Observacao AS UltimoAtendimentoTexto,
                    COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) AS OrigemAtual,
                    CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END AS StatusAtual,
                    COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                    COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.DataCadastro, ca.Observacao, ca.Origem, ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                " + PagoFinanceiroApplySql + @"
                " + TreinamentoFinalizadoApplySql + @"
                WHERE (
                       (@ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID)
                    OR (@PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID)
                    OR (@EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID)
                    OR (LEN(@CNPJCPFNormalizado) = 14 AND dbo.fn_NormalizaDocumentoAlfanumerico(cc.CNPJCPF) = @CNPJCPFNormalizado)
                    OR (@EmailNormalizado LIKE '%_@_%._%' AND LOWER(LTRIM(RTRIM(cc.Email))) = @EmailNormalizado)
                    OR (LEN(@TelefoneNormalizado) >= 10 AND dbo.fn_FiltraNumeros(cc.Telefone) = @TelefoneNormalizado)
                )
                  AND CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END NOT IN (10, 12, 13, 14, 15, 16, 17)
                  AND COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial, '') <> N'Venda Web'
                ORDER BY
                    CASE
                        WHEN @ContatoID IS NOT NULL AND cc.ContatoID = @ContatoID THEN 0
                        WHEN @PessoaID IS NOT NULL AND cc.PessoaID = @PessoaID THEN 1
                        WHEN @EmpresaID IS NOT NULL AND cc.EmpresaID = @EmpresaID THEN 2
                        WHEN LEN(@CNPJCPFNormalizado) = 14 AND dbo.fn_NormalizaDocumentoAlfanumerico(cc.CNPJCPF) = @CNPJCPFNormalizado THEN 3
                        WHEN @EmailNormalizado LIKE '%_@_%._%' AND LOWER(LTRIM(RTRIM(cc.Email))) = @EmailNormalizado THEN 4
                        ELSE 5
                    END,
                    cc.DataPrimeiraEntrada DESC,
                    cc.ContatoComercialID DESC";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoID", (object)contatoId ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", (object)pessoaId ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)empresaId ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", string.IsNullOrWhiteSpace(cnpjCpf) ? string.Empty : cnpjCpf.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", string.IsNullOrWhiteSpace(email) ? string.Empty : email.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", string.IsNullOrWhiteSpace(telefone) ? string.Empty : telefone.Trim()));
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            var result = new List<Classes.AcessoDados.MenuSync.ContatosComerciais>();
            if (error.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                    result.Add(MapLead(row));
            }
            return result;
        }

        /// <summary>
        /// Serves one page of leads for a grid request and writes the total and filtered counts
        /// back into the request object. Each column filter is read from that column's search
        /// value, and an empty value disables the filter in SQL.
        /// </summary>
        public List<Classes.AcessoDados.MenuSync.ContatosComerciais> SelectDataToDatatableLeads(DataTableAjaxPostModelBO datatable)
        {
            // A null request becomes a default one, so paging falls back to start 0 and length 10
            // in AddListParameters.
            if (datatable == null) datatable = new DataTableAjaxPostModelBO();
            var leads = new List<Classes.AcessoDados.MenuSync.ContatosComerciais>();
            var vendedor = GetColumnSearch(datatable, "VendedorResponsavel");
            var cliente = GetColumnSearch(datatable, "Cliente");
            var origem = GetColumnSearch(datatable, "UltimaOrigem");
            var parceiro = GetColumnSearch(datatable, "Parceiro");
            var plano = GetColumnSearch(datatable, "Plano");
            var status = GetColumnSearch(datatable, "StatusComercial");
            var pago = GetColumnSearch(datatable, "Pago");
            var treinamento = GetColumnSearch(datatable, "Treinamento");
            // Both date bounds come from the DataPrimeiraEntrada column: the start date from its
            // search value and the end date from its regex field.
            var dataInicialSearch = GetColumnSearch(datatable, "DataPrimeiraEntrada");
            var dataFinalSearch = GetColumnSearchRegex(datatable, "DataPrimeiraEntrada");
            // Only bounds that parse into a date produce a SQL clause below, so an unparsable
            // bound simply drops that side of the range.
            DateTime? dataInicial = SNExtensions.GetValue<DateTime?>(dataInicialSearch);
            DateTime? dataFinal = SNExtensions.GetValue<DateTime?>(dataFinalSearch);
            // Shared by the count query and the page query, so both apply exactly the same joins
            // and filters. Status accepts a comma list, and non-numeric items are skipped:
            // "3,abc,7" filters on 3 and 7. Pago and Treinamento are converted to BIT, so a value
            // that cannot convert becomes NULL and no row passes. Cliente also matches normalized
            // document or phone fragments once the normalized input reaches 3 characters. The
            // Users lookup supplies the seller's display name by trimmed, case-insensitive login,
            // taking the lowest UserID on ties.
            var filterSql = $@"
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.DataCadastro, ca.Observacao, ca.Origem, ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                {PagoFinanceiroApplySql}
                {TreinamentoFinalizadoApplySql}
                OUTER APPLY (
                    SELECT TOP 1 u.Nome
                    FROM Users u WITH (NOLOCK)
                    WHERE LOWER(LTRIM(RTRIM(u.Login))) = LOWER(LTRIM(RTRIM(cc.VendedorResponsavel)))
                    ORDER BY u.UserID
                ) vendedorUsuario
                WHERE 1 = 1
                  {(!dataInicial.HasValue ? string.Empty : " AND CAST(cc.DataPrimeiraEntrada AS DATE) >= CAST(@DataInicial AS DATE)")}
                  {(!dataFinal.HasValue ? string.Empty : " AND CAST(cc.DataPrimeiraEntrada AS DATE) <= CAST(@DataFinal AS DATE)")}
                  AND (@Vendedor = '' OR cc.VendedorResponsavel LIKE '%' + @Vendedor + '%')
                  AND (@Cliente = ''
                       OR cc.Cliente LIKE '%' + @Cliente + '%'
                       OR cc.CNPJCPF LIKE '%' + @Cliente + '%'
                       OR cc.Email LIKE '%' + @Cliente + '%'
                       OR cc.Telefone LIKE '%' + @Cliente + '%'
                       OR (LEN(dbo.fn_NormalizaDocumentoAlfanumerico(@Cliente)) >= 3 AND dbo.fn_NormalizaDocumentoAlfanumerico(cc.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Cliente) + '%')
                       OR (LEN(dbo.fn_FiltraNumeros(@Cliente)) >= 3 AND dbo.fn_FiltraNumeros(cc.Telefone) LIKE '%' + dbo.fn_FiltraNumeros(@Cliente) + '%'))
                  AND (@Origem = '' OR COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) = @Origem OR cc.OrigemInicial = @Origem)
                  AND (@Parceiro = '' OR cc.Parceiro = @Parceiro)
                  AND (@Plano = '' OR cc.Plano = @Plano OR cc.Plano LIKE '%' + @Plano + '%')
                  AND (@Status = '' OR {StatusAtualSql} IN (SELECT TRY_CONVERT(INT, value) FROM STRING_SPLIT(@Status, ',') WHERE TRY_CONVERT(INT, value) IS NOT NULL))
                  AND (@Pago = '' OR COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) = TRY_CONVERT(BIT, @Pago))
                  AND (@Treinamento = '' OR COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) = TRY_CONVERT(BIT, @Treinamento))
                  AND (@Search = ''
                       OR cc.Cliente LIKE '%' + @Search + '%'
                       OR cc.CNPJCPF LIKE '%' + @Search + '%'
                       OR cc.Email LIKE '%' + @Search + '%'
                       OR cc.Telefone LIKE '%' + @Search + '%'
                       OR cc.ObservacaoAtual LIKE '%' + @Search + '%')";
            var sql = new StringBuilder();
            // A recordsTotal of 0 is taken to mean the count has not been computed, so it is
            // counted with the same filters, search text included. Later requests carrying a
            // non-zero total skip this query and echo the value back.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1)");
                sql.AppendLine(filterSql + ");");
            }
            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the number of
            // filtered rows, not the page size.
            sql.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID, ultimo.DataCadastro AS UltimoAtendimentoEm, ultimo.Observacao AS UltimoAtendimentoTexto,
                       vendedorUsuario.Nome AS VendedorResponsavelNome,
                       COALESCE(NULLIF(ultimo.Origem, ''), cc.UltimaOrigem, cc.OrigemInicial) AS OrigemAtual,
                       {StatusAtualSql} AS StatusAtual,
                       COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                       COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado");
            sql.AppendLine(filterSql);
            // Example: start 20 and length 10 return the 21st to 30th rows by newest first entry.
            sql.AppendLine("ORDER BY cc.DataPrimeiraEntrada DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql.ToString();
            AddListParameters(datatable, vendedor, cliente, origem, parceiro, plano, status, pago, treinamento, dataInicial, dataFinal);
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            // The counts are taken from the first row. When the page is empty, recordsTotal and
            // recordsFiltered keep whatever values the request already had.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                    leads.Add(MapLead(row));
                datatable.recordsTotal = SNExtensions.GetValue<long>(dt.Rows[0]["QuantidadeTotal"]);
                datatable.recordsFiltered = SNExtensions.GetValue<long>(dt.Rows[0]["Resultados"]);
            }
            return leads;
        }

        /// <summary>
        /// Lists leads whose next return date, or their first entry date when there is none, falls
        /// in the half-open range from start to end, ordered by that date and then client name.
        /// </summary>
        public List<Classes.AcessoDados.MenuSync.ContatosComerciais> SelectCalendarLeads(DateTime start, DateTime end)
        {
            // The attendance fields are returned as NULL and OrigemAtual is not selected, so
            // MapLead keeps the stored UltimaOrigem for these rows.
            var sql = @"
                SELECT cc.*, p.GUID AS PessoaGUID, COALESCE(e.GUID, ep.GUID) AS EmpresaGUID,
                       NULL AS UltimoAtendimentoEm,
                       NULL AS UltimoAtendimentoTexto,
                       CASE WHEN ultimo.StatusResultado IN (18, 19) THEN cc.StatusComercial ELSE COALESCE(ultimo.StatusResultado, cc.StatusComercial) END AS StatusAtual,
                       COALESCE(pagamentoFinanceiro.PagoFinanceiro, CAST(0 AS BIT)) AS PagoFinanceiro,
                       COALESCE(treinamentoFinalizado.TreinamentoFinalizado, CAST(0 AS BIT)) AS TreinamentoFinalizado
                FROM ContatosComerciais cc WITH (NOLOCK)
                OUTER APPLY (
                    SELECT TOP 1 ca.StatusResultado
                    FROM ContatosComerciaisAtendimentos ca WITH (NOLOCK)
                    WHERE ca.ContatoComercialID = cc.ContatoComercialID
                    ORDER BY ca.DataAtendimento DESC, ca.HoraInicio DESC, ca.ContatoComercialAtendimentoID DESC
                ) ultimo
                LEFT JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cc.PessoaID
                LEFT JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = cc.EmpresaID
                LEFT JOIN Empresas ep WITH (NOLOCK) ON ep.EmpresaID = p.EmpresaOrigemID
                " + PagoFinanceiroApplySql + @"
                " + TreinamentoFinalizadoApplySql + @"
                WHERE COALESCE(cc.DataProximoRetorno, cc.DataPrimeiraEntrada) >= @Start
                  AND COALESCE(cc.DataProximoRetorno, cc.DataPrimeiraEntrada) < @End
                ORDER BY COALESCE(cc.DataProximoRetorno, cc.DataPrimeiraEntrada), cc.Cliente";
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Start", start));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@End", end));
            var error = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref error);
            var leads = new List<Classes.AcessoDados.MenuSync.ContatosComerciais>();
            if (error.Success && dt != null)
            {
                foreach (DataRow row in dt.Rows)
                    leads.Add(MapLead(row));
            }
            return leads;
        }

        /// <summary>
        /// Adds every column parameter used by Insert and Update. Blank strings become NULL through
        /// DbString, and missing Cliente, GUID, first entry date and CadastroID get fallback
        /// values.
        /// </summary>
        private void AddLeadParameters(Classes.AcessoDados.MenuSync.ContatosComerciais item)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", item.GUID ?? Guid.NewGuid()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrimeiraEntrada", item.DataPrimeiraEntrada == DateTime.MinValue ? DateTime.Now : item.DataPrimeiraEntrada));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataProximoRetorno", (object)item.DataProximoRetorno ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@VendedorResponsavel", DbString(item.VendedorResponsavel)));
            // Cliente is the one text column that is never sent as NULL: a blank value is stored
            // as a fixed placeholder text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cliente", string.IsNullOrWhiteSpace(item.Cliente) ? "Cliente não informado" : item.Cliente.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", DbString(item.Telefone)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", DbString(item.CNPJCPF)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", DbString(item.Email)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CidadeUF", DbString(item.CidadeUF)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrigemInicial", DbString(item.OrigemInicial)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UltimaOrigem", DbString(item.UltimaOrigem)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Parceiro", DbString(item.Parceiro)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Plano", DbString(item.Plano)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", (object)item.Valor ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusComercial", (object)item.StatusComercial));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pago", item.Pago));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Treinamento", item.Treinamento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoAtual", DbString(item.ObservacaoAtual)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContatoID", (object)item.ContatoID ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", (object)item.PessoaID ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (object)item.EmpresaID ?? DBNull.Value));
            // Repeats the CadastroID fallback from Insert so that Update calls have a value as
            // well, even though the UPDATE text does not use it.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", item.CadastroID > 0 ? item.CadastroID : (_userBO?.UserID ?? Utils.SyncUserIDSistema)));
        }

        /// <summary>
        /// Binds every name used in the grid SQL. The date parameters are added even when their
        /// clauses were left out, which is harmless because unused parameters are ignored.
        /// </summary>
        private void AddListParameters(DataTableAjaxPostModelBO datatable, string vendedor, string cliente, string origem, string parceiro, string plano, string status, string pago, string treinamento, DateTime? dataInicial, DateTime? dataFinal)
        {
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            // A length of zero or below falls back to 10 rows.
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length <= 0 ? 10 : datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", string.IsNullOrWhiteSpace(datatable.search?.value) ? string.Empty : datatable.search.value.Trim());
            _cn.ComandoSQL.Parameters.AddWithValue("@Vendedor", vendedor ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Cliente", cliente ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Origem", origem ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Parceiro", parceiro ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Plano", plano ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Status", status ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Pago", pago ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Treinamento", treinamento ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataInicial", (object)dataInicial ?? DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataFinal", (object)dataFinal ?? DBNull.Value);
        }

        /// <summary>
        /// Returns the trimmed search value of the column whose data name matches, or an empty
        /// string when the column, its search or its value is missing or blank.
        /// </summary>
        private static string GetColumnSearch(DataTableAjaxPostModelBO datatable, string name)
        {
            var column = datatable?.columns?.Find(x => x.data == name);
            return column?.search == null || string.IsNullOrWhiteSpace(column.search.value) ? string.Empty : column.search.value.Trim();
        }

        /// <summary>
        /// Returns the trimmed regex field of the matching column, treating null, blank or "false"
        /// in any casing as empty. The grid uses this field to carry the final date.
        /// </summary>
        private static string GetColumnSearchRegex(DataTableAjaxPostModelBO datatable, string name)
        {
            var column = datatable?.columns?.Find(x => x.data == name);
            return column?.search == null || string.IsNullOrWhiteSpace(column.search.regex) || column.search.regex.ToLower() == "false" ? string.Empty : column.search.regex.Trim();
        }

        /// <summary>
        /// Turns null, empty or whitespace into DBNull so optional text columns are stored as NULL;
        /// other values are trimmed.
        /// </summary>
        private static object DbString(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : (object)value.Trim();
        }

        /// <summary>
        /// Builds the data object from any of this class's result shapes. OrigemAtual, StatusAtual,
        /// PagoFinanceiro and TreinamentoFinalizado, when present, replace UltimaOrigem,
        /// StatusComercial, Pago and Treinamento. An object loaded this way and passed to Update
        /// writes those derived values into the stored columns. Non-nullable Field calls such as
        /// ContatoComercialID, DataPrimeiraEntrada and CadastroID require non-NULL values of
        /// exactly that type.
        /// </summary>
        private static Classes.AcessoDados.MenuSync.ContatosComerciais MapLead(DataRow row)
        {
            return new Classes.AcessoDados.MenuSync.ContatosComerciais
            {
                ContatoComercialID = row.Field<long>("ContatoComercialID"),
                GUID = row.Field<Guid?>("GUID"),
                DataPrimeiraEntrada = row.Field<DateTime>("DataPrimeiraEntrada"),
                DataProximoRetorno = row.Field<DateTime?>("DataProximoRetorno"),
                VendedorResponsavel = row.Field<string>("VendedorResponsavel"),
                VendedorResponsavelNome = HasColumn(row, "VendedorResponsavelNome") ? row.Field<string>("VendedorResponsavelNome") : null,
                Cliente = row.Field<string>("Cliente"),
                Telefone = row.Field<string>("Telefone"),
                CNPJCPF = row.Field<string>("CNPJCPF"),
                Email = row.Field<string>("Email"),
                CidadeUF = row.Field<string>("CidadeUF"),
                OrigemInicial = row.Field<string>("OrigemInicial"),
                UltimaOrigem = HasColumn(row, "OrigemAtual") ? row.Field<string>("OrigemAtual") : row.Field<string>("UltimaOrigem"),
                Parceiro = row.Field<string>("Parceiro"),
                Plano = row.Field<string>("Plano"),
                Valor = row.Field<decimal?>("Valor"),
                StatusComercial = HasColumn(row, "StatusAtual") && row["StatusAtual"] != DBNull.Value ? Convert.ToInt32(row["StatusAtual"]) : row.Field<int>("StatusComercial"),
                Pago = HasColumn(row, "PagoFinanceiro") && row["PagoFinanceiro"] != DBNull.Value ? Convert.ToBoolean(row["PagoFinanceiro"]) : row.Field<bool>("Pago"),
                Treinamento = HasColumn(row, "TreinamentoFinalizado") && row["TreinamentoFinalizado"] != DBNull.Value ? Convert.ToBoolean(row["TreinamentoFinalizado"]) : row.Field<bool>("Treinamento"),
                ObservacaoAtual = row.Field<string>("ObservacaoAtual"),
                ContatoID = row.Field<int?>("ContatoID"),
                PessoaID = row.Field<long?>("PessoaID"),
                EmpresaID = row.Field<int?>("EmpresaID"),
                CadastroID = row.Field<int>("CadastroID"),
                DataCadastro = row.Field<DateTime>("DataCadastro"),
                DataAtualizacao = row.Field<DateTime?>("DataAtualizacao"),
                UltimoAtendimentoEm = HasColumn(row, "UltimoAtendimentoEm") ? row.Field<DateTime?>("UltimoAtendimentoEm") : null,
                UltimoAtendimentoTexto = HasColumn(row, "UltimoAtendimentoTexto") ? row.Field<string>("UltimoAtendimentoTexto") : null,
                PessoaGUID = HasColumn(row, "PessoaGUID") && row["PessoaGUID"] != DBNull.Value ? row["PessoaGUID"].ToString() : null,
                EmpresaGUID = HasColumn(row, "EmpresaGUID") && row["EmpresaGUID"] != DBNull.Value ? row["EmpresaGUID"].ToString() : null
            };
        }

        /// <summary>
        /// Checks the row's table schema, so MapLead can handle queries that omit optional columns.
        /// It returns false for a null row or a row detached from any table.
        /// </summary>
        private static bool HasColumn(DataRow row, string columnName)
        {
            return row != null && row.Table?.Columns.Contains(columnName) == true;
        }
    }
}
