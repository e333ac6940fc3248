/*
 * Reads and maintains PessoasAgrupadas, the link table that ties a payer person (PessoaPagadoraID)
 * to grouped member persons (PessoaSistemaID), along with the Pagador flag and billing columns on
 * Pessoas that follow from those links. The methods write their SQL and parameters into the one
 * shared _cn.ComandoSQL and run it through ExecutaSelect or ExecutaComando, so each call replaces
 * the command text of the call before it, and several begin by clearing the parameter list. A
 * payer can first get a base row with a null PessoaSistemaID, which
 * UpdatePessoasAgrupadasBaseRowPessoaSistema later fills in. InsertPessoasAgrupadas sets Pagador
 * to 1, and SyncPagadorFlag recomputes it from whether any link row remains. NFSe settings are
 * kept on the link rows, read back from the earliest one, and used to pick which payers get
 * grouped invoices for a month.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.MenuSync;
using SyriVia.Services.Billet;
using SqlClient = System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
        /// <summary>
        /// Counts the companies reached through a payer's members. PessoasAgrupadas gives the
        /// member PessoaIDs, skipping base rows with a null PessoaSistemaID; Pessoas maps those
        /// members to EmpresaOrigemID; and Empresas is counted where EmpresaID is in that set.
        /// Because IN collapses repeats, three members that share one origin company count as 1. A
        /// failed query, no rows or a null count all return 0, so callers cannot tell an error from
        /// an empty group.
        /// </summary>
        public int CountGroupedCompaniesByPagadorID(long pessoaPagadoraId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                    SELECT COUNT(1) AS Qtd
                    FROM Empresas e WITH (NOLOCK)
                    WHERE e.EmpresaID IN (
                        SELECT p.EmpresaOrigemID
                        FROM Pessoas p WITH (NOLOCK)
                        WHERE p.PessoaID IN (
                            SELECT a.PessoaSistemaID
                            FROM PessoasAgrupadas a WITH (NOLOCK)
                            WHERE a.PessoaPagadoraID = @PessoaPagadoraID
                              AND a.PessoaSistemaID IS NOT NULL
                        )
                    )";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            // COUNT returns one row even when nothing matches, so a successful select reads 0 or
            // more here; the other guards only come into play when the select fails.
            if (error.Success && dt != null && dt.Rows.Count > 0 && dt.Rows[0]["Qtd"] != DBNull.Value)
            {
                return Convert.ToInt32(dt.Rows[0]["Qtd"]);
            }

            return 0;
        }

        /// <summary>
        /// Returns the NFSe settings of a payer's group, taken from its earliest row by
        /// DataCadastro. It returns null when _userBO is null, when the select fails, or when the
        /// payer has no link rows. UpdateDadosNFSeAgrupadosByPagadorID writes the same values to
        /// all of a payer's rows, so after such an update the first row stands for the whole group.
        /// </summary>
        public GroupedPayerNfseData SelectAgrupamentoNfseByPagadorID(long pessoaPagadoraId)
        {
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                    SELECT TOP (1) NFSE, NFSEDescontoISS, NFSETipoRecolhimento
                    FROM PessoasAgrupadas WITH (NOLOCK)
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                    ORDER BY DataCadastro";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (!error.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            var row = dt.Rows[0];
            // A null NFSE reads as false and a null discount as 0. The collection type is null
            // when the column is null or blank. Otherwise Convert.ToChar takes the value, which
            // works for one-character text and throws FormatException for longer strings.
            var result = new GroupedPayerNfseData
            {
                EmitirNFSe = row["NFSE"] != DBNull.Value && Convert.ToBoolean(row["NFSE"]),
                NFSeDescontoISS = row["NFSEDescontoISS"] == DBNull.Value
                    ? 0m
                    : Convert.ToDecimal(row["NFSEDescontoISS"]),
                NFSeTipoRecolhimento = row["NFSETipoRecolhimento"] != DBNull.Value &&
                                       !string.IsNullOrWhiteSpace(row["NFSETipoRecolhimento"].ToString())
                    ? Convert.ToChar(row["NFSETipoRecolhimento"])
                    : null
            };

            return result;
        }

        /// <summary>
        /// Defaults the competência to the first day of the current month. The overload below
        /// reduces any date to its month start anyway, so only the month chosen here matters.
        /// </summary>
        public DataTable SelectEnviarNFSeAgrupadoByPessoaID(long pessoaId)
        {
            return SelectEnviarNFSeAgrupadoByPessoaID(
                pessoaId,
                new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        }

        /// <summary>
        /// Lists the NFSe data of one payer, but only when it has grouped NFSe switched on (PA.NFSE
        /// = 1, member rows only). It must also have at least one receivable due in the month of
        /// competencia that is not cancelled, has a positive Valor, and has a null Parcela or one
        /// other than 'Compra do Sistema'. An empty table means the payer does not qualify for that
        /// month.
        /// </summary>
        public DataTable SelectEnviarNFSeAgrupadoByPessoaID(long pessoaId, DateTime competencia)
        {
            // The month becomes a half-open range. Any day of a month gives that month's first day
            // as the start and the next month's first day as the end, compared with >= and <. A
            // due date late on the last day, time included, still falls inside, and December rolls
            // into January of the next year through AddMonths.
            DateTime inicioCompetencia = new DateTime(competencia.Year, competencia.Month, 1);
            DateTime fimCompetencia = inicioCompetencia.AddMonths(1);

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // The LEFT JOIN on Municipios keeps a person with no municipality, with null Municipio
            // columns. DISTINCT folds the copies that come from joining several receivables and
            // link rows. If the payer's link rows hold different NFSe values, one row per distinct
            // combination remains.
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT
                    P.PessoaID,
                    P.RazaoSocial,
                    P.NomeFantasia,
                    P.TipoEmpresa,
                    P.CNPJCPF AS CNPJ,
                    P.IERG AS IE,
                    P.IM,
                    P.Email AS EmailContato,
                    P.Telefone,
                    P.Celular,
                    P.Logradouro,
                    P.Numero,
                    P.Complemento,
                    P.Bairro,
                    P.MunicipioID,
                    M.Nome AS Municipio,
                    M.Codigo AS MunicipioCodIBGE,
                    P.UF,
                    P.CEP,
                    PA.NFSE,
                    PA.NFSEDescontoISS,
                    PA.NFSETipoRecolhimento,
                    P.EmpresaOrigemID
                FROM Pessoas P WITH (NOLOCK)
                LEFT JOIN Municipios M WITH (NOLOCK) ON M.MunicipioID = P.MunicipioID
                INNER JOIN ContasReceber CR WITH (NOLOCK) ON CR.PessoaID = P.PessoaID
                INNER JOIN PessoasAgrupadas PA WITH (NOLOCK) ON PA.PessoaPagadoraID = P.PessoaID AND PA.PessoaSistemaID IS NOT NULL
                WHERE P.PessoaID = @PessoaID
                  AND PA.NFSE = 1
                  AND CR.DataVencimento >= @InicioCompetencia
                  AND CR.DataVencimento < @FimCompetencia
                  AND ISNULL(CR.Cancelado, 0) = 0
                  AND (CR.Parcela IS NULL OR CR.Parcela <> N'Compra do Sistema')
                  AND CR.Valor > 0
                ORDER BY P.PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@InicioCompetencia", inicioCompetencia));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@FimCompetencia", fimCompetencia));

            var error = new ErrorComando();
            // The ErrorComando filled here stays local; callers see only the table that
            // ExecutaSelect returns.
            return _cn.ExecutaSelect(ref error);
        }

        /// <summary>
        /// Uses the first day of the current month as the competência; the overload reduces it to
        /// the month range.
        /// </summary>
        public DataTable SelectEnviarNFSeAgrupados()
        {
            return SelectEnviarNFSeAgrupados(
                new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        }

        /// <summary>
        /// Applies the same selection as the per-person overload to every payer, and adds
        /// ISNULL(P.Ativo, 1) = 1, so a person whose Ativo is null counts as active. Rows come
        /// ordered by PessoaID, with one or more rows per payer as explained for DISTINCT above.
        /// </summary>
        public DataTable SelectEnviarNFSeAgrupados(DateTime competencia)
        {
            DateTime inicioCompetencia = new DateTime(competencia.Year, competencia.Month, 1);
            DateTime fimCompetencia = inicioCompetencia.AddMonths(1);

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT
                    P.PessoaID,
                    P.RazaoSocial,
                    P.NomeFantasia,
                    P.TipoEmpresa,
                    P.CNPJCPF AS CNPJ,
                    P.IERG AS IE,
                    P.IM,
                    P.Email AS EmailContato,
                    P.Telefone,
                    P.Celular,
                    P.Logradouro,
                    P.Numero,
                    P.Complemento,
                    P.Bairro,
                    P.MunicipioID,
                    M.Nome AS Municipio,
                    M.Codigo AS MunicipioCodIBGE,
                    P.UF,
                    P.CEP,
                    PA.NFSE,
                    PA.NFSEDescontoISS,
                    PA.NFSETipoRecolhimento,
                    P.EmpresaOrigemID
                FROM Pessoas P WITH (NOLOCK)
                LEFT JOIN Municipios M WITH (NOLOCK) ON M.MunicipioID = P.MunicipioID
                INNER JOIN ContasReceber CR WITH (NOLOCK) ON CR.PessoaID = P.PessoaID
                INNER JOIN PessoasAgrupadas PA WITH (NOLOCK) ON PA.PessoaPagadoraID = P.PessoaID AND PA.PessoaSistemaID IS NOT NULL
                WHERE PA.NFSE = 1
                  AND ISNULL(P.Ativo, 1) = 1
                  AND CR.DataVencimento >= @InicioCompetencia
                  AND CR.DataVencimento < @FimCompetencia
                  AND (CR.Parcela IS NULL OR CR.Parcela <> N'Compra do Sistema')
                  AND CR.Valor > 0
                  AND ISNULL(CR.Cancelado, 0) = 0
                ORDER BY P.PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@InicioCompetencia", inicioCompetencia));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@FimCompetencia", fimCompetencia));

            var error = new ErrorComando();
            return _cn.ExecutaSelect(ref error);
        }

        /// <summary>
        /// True only when a row links exactly this payer and this member. A failed query reads as
        /// false, the same as having no link.
        /// </summary>
        public bool ExistsPessoasAgrupadasRelation(long pessoaPagadoraId, long pessoaSistemaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    SELECT TOP (1) PessoaPagadoraID
                    FROM PessoasAgrupadas WITH (NOLOCK)
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                      AND PessoaSistemaID = @PessoaSistemaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaSistemaID", pessoaSistemaId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Matches the person in either role, so a payer that has only a base row also counts.
        /// </summary>
        public bool ExistsPessoasAgrupadasAsPagadorOrAgrupado(long pessoaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    SELECT TOP (1) PessoaPagadoraID
                    FROM PessoasAgrupadas WITH (NOLOCK)
                    WHERE PessoaPagadoraID = @PessoaID
                       OR PessoaSistemaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Detects the placeholder row a payer gets when inserted without a member (PessoaSistemaID
        /// null). UpdatePessoasAgrupadasBaseRowPessoaSistema can later claim that row.
        /// </summary>
        public bool ExistsPessoasAgrupadasBaseRow(long pessoaPagadoraId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    SELECT TOP (1) PessoaPagadoraID
                    FROM PessoasAgrupadas WITH (NOLOCK)
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                      AND PessoaSistemaID IS NULL";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            return error.Success && dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Turns a payer's base rows into member links by filling in PessoaSistemaID and
        /// CadastroID. The IS NULL condition leaves existing member links untouched, and if the
        /// payer has no base row the update affects zero rows. When _userBO is null it runs no SQL
        /// and returns a failed ErrorComando with LinhasAfetadas set to -1.
        /// </summary>
        public ErrorComando UpdatePessoasAgrupadasBaseRowPessoaSistema(long pessoaPagadoraId, long pessoaSistemaId, int cadastroId)
        {
            if (_userBO == null)
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Usuário não identificado." };
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE PessoasAgrupadas
                    SET PessoaSistemaID = @PessoaSistemaID,
                        CadastroID = @CadastroID
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                      AND PessoaSistemaID IS NULL";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaSistemaID", pessoaSistemaId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@CadastroID", cadastroId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Reads the MostrarPagamentos and MostrarMensagens flags of the link whose member belongs
        /// to the given origin company. When several rows match, only the first returned is used,
        /// and the query has no ORDER BY, so that row is not fixed. When _userBO is null, the id is
        /// 0 or negative, or nothing matches, the object is returned as constructed.
        /// </summary>
        public GroupedPayerMemberVisibilityData SelectGroupedMemberVisibilityByEmpresaOrigemID(long empresaOrigemId)
        {
            var result = new GroupedPayerMemberVisibilityData();

            if (_userBO == null || empresaOrigemId <= 0)
            {
                return result;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    SELECT pa.MostrarPagamentos, pa.MostrarMensagens
                    FROM Pessoas p
                    INNER JOIN PessoasAgrupadas pa ON pa.PessoaSistemaID = p.PessoaID
                    WHERE p.EmpresaOrigemID = @EmpresaOrigemID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@EmpresaOrigemID", empresaOrigemId));

            var error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                var row = dt.Rows[0];
                // A null flag reads as true, so a link row without a stored value shows the item.
                result.MostrarPagamentos = row["MostrarPagamentos"] == DBNull.Value || Convert.ToBoolean(row["MostrarPagamentos"]);
                result.MostrarMensagens = row["MostrarMensagens"] == DBNull.Value || Convert.ToBoolean(row["MostrarMensagens"]);
            }

            return result;
        }

        /// <summary>
        /// Sets both visibility flags on the link rows of this payer and member pair; the payer's
        /// other links keep their values.
        /// </summary>
        public ErrorComando UpdatePessoasAgrupadasVisibility(long pessoaPagadoraId, long pessoaSistemaId, bool mostrarPagamentos, bool mostrarMensagens)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE PessoasAgrupadas
                    SET MostrarPagamentos = @MostrarPagamentos,
                        MostrarMensagens = @MostrarMensagens
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                      AND PessoaSistemaID = @PessoaSistemaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@MostrarPagamentos", mostrarPagamentos));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@MostrarMensagens", mostrarMensagens));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaSistemaID", pessoaSistemaId));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Removes the link between this payer and member. The Pagador flag on Pessoas is not
        /// touched here; SyncPagadorFlag clears it once the payer has no rows left.
        /// </summary>
        public ErrorComando DeletePessoasAgrupadas(long pessoaPagadoraId, long pessoaSistemaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                    DELETE FROM PessoasAgrupadas
                    WHERE PessoaPagadoraID = @PessoaPagadoraID
                      AND PessoaSistemaID = @PessoaSistemaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaSistemaID", pessoaSistemaId));

            return _cn.ExecutaComando(false);
        }

        public ErrorComando NormalizeDetachedGroupedPayerForNewSale(long pessoaId, string nomePagador)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE Pessoas
                    SET NomePagador = CASE
                                          WHEN CobrancaEmpresaContratante = 3 THEN @NomePagador
                                          ELSE NomePagador
                                      END,
                        CobrancaEmpresaContratante = CASE
                                                         WHEN CobrancaEmpresaContratante = 3 THEN 2
                                                         ELSE CobrancaEmpresaContratante
                                                     END
                    WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NomePagador", nomePagador ?? string.Empty));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Recomputes Pagador from the link table. It becomes 1 when any PessoasAgrupadas row names
        /// this person as payer, base rows included, and 0 otherwise.
        /// </summary>
        public ErrorComando SyncPagadorFlag(long pessoaId)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE Pessoas
                    SET Pagador = CASE
                                      WHEN EXISTS (
                                          SELECT 1
                                          FROM PessoasAgrupadas WITH (NOLOCK)
                                          WHERE PessoaPagadoraID = @PessoaID
                                      ) THEN 1
                                      ELSE 0
                                  END
                    WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Sets Pagador directly, whatever the link rows say; a later SyncPagadorFlag call can
        /// overwrite it.
        /// </summary>
        public ErrorComando UpdatePagadorFlag(long pessoaId, bool pagador)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE Pessoas
                    SET Pagador = @Pagador
                    WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@Pagador", pagador));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Sets Pagador to 0 for this person in every case. NomePagador and
        /// CobrancaEmpresaContratante change, to the given name and 3, only when ConcluirFinanceiro
        /// is 1. NormalizeDetachedGroupedPayerForNewSale moves a 3 back to 2. A null name becomes
        /// an empty string.
        /// </summary>
        public ErrorComando SyncGroupedPayerForConcludedNewSale(long pessoaId, string nomePagador)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                    UPDATE Pessoas
                    SET NomePagador = CASE
                                          WHEN ConcluirFinanceiro = 1 THEN @NomePagador
                                          ELSE NomePagador
                                      END,
                        CobrancaEmpresaContratante = CASE
                                                         WHEN ConcluirFinanceiro = 1 THEN 3
                                                         ELSE CobrancaEmpresaContratante
                                                     END,
                        Pagador = 0
                    WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaID", pessoaId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NomePagador", nomePagador ?? string.Empty));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Writes the NFSe settings on every link row of the payer, base and member rows alike.
        /// SelectAgrupamentoNfseByPagadorID therefore reads the same values whichever row comes
        /// first.
        /// </summary>
        public ErrorComando UpdateDadosNFSeAgrupadosByPagadorID(long pessoaPagadoraId, bool emitirNfse, decimal descontoIss, char tipoRecolhimento)
        {
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                    UPDATE PessoasAgrupadas
                    SET NFSE = @NFSE,
                        NFSEDescontoISS = @NFSEDescontoISS,
                        NFSETipoRecolhimento = @NFSETipoRecolhimento
                    WHERE PessoaPagadoraID = @PessoaPagadoraID";

            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSE", emitirNfse));
            // The rate goes through AuthorizedNfseAmounts.ValidateRate before it is bound, and is
            // sent as a decimal with precision 18 and scale 6.
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSEDescontoISS", SqlDbType.Decimal)
            {
                Precision = 18,
                Scale = 6,
                Value = AuthorizedNfseAmounts.ValidateRate(descontoIss)
            });
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSETipoRecolhimento", tipoRecolhimento));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Inserts one link row and sets Pagador = 1 on the payer in the same batch. A null
        /// pessoaSistemaId stores a base row, which UpdatePessoasAgrupadasBaseRowPessoaSistema can
        /// fill in later. Returns false without touching the database when _userBO is null;
        /// otherwise it returns only the Success of the command.
        /// </summary>
        public bool InsertPessoasAgrupadas(long pessoaPagadoraId, long? pessoaSistemaId, int cadastroId, bool emitirNfse = false, decimal nfseDescontoIss = 0m, char nfseTipoRecolhimento = 'A')
        {
            if (_userBO == null)
            {
                return false;
            }

            var sql = @"INSERT INTO PessoasAgrupadas (PessoaPagadoraID, PessoaSistemaID, CadastroID, NFSE, NFSEDescontoISS, NFSETipoRecolhimento)
                                VALUES (@PessoaPagadoraID, @PessoaSistemaID, @CadastroID, @NFSE, @NFSEDescontoISS, @NFSETipoRecolhimento);

                                UPDATE Pessoas
                                SET Pagador = 1
                                WHERE PessoaID = @PessoaPagadoraID;";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));
            // An empty nullable is sent as DBNull.Value, because a SqlParameter with a null Value
            // counts as not supplied rather than as SQL NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@PessoaSistemaID", pessoaSistemaId.HasValue ? (object)pessoaSistemaId.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@CadastroID", cadastroId));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSE", emitirNfse));
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSEDescontoISS", SqlDbType.Decimal)
            {
                Precision = 18,
                Scale = 6,
                Value = AuthorizedNfseAmounts.ValidateRate(nfseDescontoIss)
            });
            _cn.ComandoSQL.Parameters.Add(new SqlClient.SqlParameter("@NFSETipoRecolhimento", nfseTipoRecolhimento));

            return _cn.ExecutaComando(false).Success;
        }

        /// <summary>
        /// Picks active clients of companies that are neither cancelled nor marked TesteContato. It
        /// leaves out EmpresaID 1, the one fixed CNPJ, and anyone found in PessoasAgrupadas in
        /// either role. The subquery at the end also requires at least 12 receivables with Status 0
        /// or 1 that are not cancelled, are not 'Compra do Sistema', and fall due from one year ago
        /// through the end of today. Returns null when _userBO is null.
        /// </summary>
        public List<AcessoDados.Cadastros.Pessoas> SelectReajustarClientes()
        {
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();
            // ReajustadoEm must be null or earlier than the first day of the current month.
            // CONVERT style 120 cut to CHAR(7) gives 'yyyy-mm', which sorts in calendar order. If
            // ReajustadoEm falls in month M of year Y, the year-later value is M of Y+1, which is
            // below the current month only from month M+1 of Y+1 onward. A ReajusteMes equal to
            // the current month number qualifies the person at once.
            _cn.ComandoSQL.CommandText = @"
                SELECT p.PessoaID,
                       p.EmpresaID,
                       p.EmpresaOrigemID,
                       p.RazaoSocial,
                       p.NomeFantasia,
                       p.CNPJCPF,
                       p.Email,
                       p.ReajustadoEm,
                       p.ReajusteMes
                  FROM Pessoas p WITH (NOLOCK)
                 INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = p.EmpresaOrigemID
                 WHERE ISNULL(p.Ativo, 0) = 1
                   AND ISNULL(p.Cliente, 0) = 1
                   AND ISNULL(e.Cancelada, 0) = 0
                   AND ISNULL(e.TesteContato, 0) = 0
                   AND e.EmpresaID NOT IN (1)
                   AND ISNULL(e.CNPJ, '') <> '12.345.678/0001-90'
                   AND NOT EXISTS (
                       SELECT 1
                         FROM PessoasAgrupadas pa WITH (NOLOCK)
                        WHERE pa.PessoaSistemaID = p.PessoaID
                           OR pa.PessoaPagadoraID = p.PessoaID
                   )
                   AND (
                        p.ReajustadoEm IS NULL
                        OR p.ReajustadoEm < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
                   )
                   AND (
                        p.ReajustadoEm IS NULL
                        OR CONVERT(CHAR(7), DATEADD(YEAR, 1, p.ReajustadoEm), 120) < CONVERT(CHAR(7), GETDATE(), 120)
                        OR p.ReajusteMes = MONTH(GETDATE())
                   )
                   AND (
                       SELECT COUNT_BIG(1)
                         FROM ContasReceber cr WITH (NOLOCK)
                        WHERE cr.PessoaID = p.PessoaID
                          AND cr.Status IN (0, 1)
                          AND ISNULL(cr.Cancelado, 0) = 0
                          AND (cr.Parcela IS NULL OR cr.Parcela <> 'Compra do Sistema')
                          AND cr.DataVencimento >= DATEADD(YEAR, -1, CAST(GETDATE() AS DATE))
                          AND cr.DataVencimento < DATEADD(DAY, 1, CAST(GETDATE() AS DATE))
                   ) >= 12
                 ORDER BY p.RazaoSocial";

            // The list is built by SelectPessoasReajuste, which is called while the command text
            // set above is still on _cn.ComandoSQL.
            return SelectPessoasReajuste();
        }
    }
}
