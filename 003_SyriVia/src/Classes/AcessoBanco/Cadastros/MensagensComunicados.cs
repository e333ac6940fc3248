/*
 * Reads and writes announcement messages in the MensagensComunicados table and records per-user
 * dismissals of them. Every method shares one Connection and follows the same order: clear the
 * parameters, set the command text, add the parameters, then run ExecutaSelect when rows come back
 * or ExecutaComando when they don't. Versao links the methods: Update and UpdateStatus raise it
 * only when a compared field really changes, and SelectActiveMessages and Dismiss match dismissals
 * against the current Versao, so an edited announcement shows again to users who had dismissed it.
 * SelectDataToDatatable builds a filtered, sorted and paged query for a grid request, and Map
 * turns each result row into a data object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;
using MensagensComunicadosDados = SyriVia.Classes.AcessoDados.Cadastros.MensagensComunicados;

namespace SyriVia.Classes.AcessoBanco.Cadastros {
    public class MensagensComunicados {
        /// <summary>
        /// Each call overwrites this command's text and parameters, so calls on one instance must
        /// not overlap.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// May be null; Insert, Update, UpdateStatus and Delete then return a failed ErrorComando
        /// without touching the database, and the list methods return empty or null.
        /// </summary>
        private readonly UsuarioBO _userBO;

        public MensagensComunicados(UsuarioBO userBO = null) {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Passed by ref so that, on success, the caller's object receives the
        /// MensagensComunicadosID the database generated and the GUID that was stored. Validation
        /// failures return LinhasAfetadas = -1 and Success = false.
        /// </summary>
        public ErrorComando Insert(ref MensagensComunicadosDados classe) {
            if (_userBO == null) {
                return new ErrorComando {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
            }

            // CadastroID falls back to the logged-in user's ID. For example, with
            // classe.CadastroID null and UserID 42, the row is stored with CadastroID 42; if both
            // are null, nothing is inserted.
            var cadastroId = classe.CadastroID ?? _userBO.UserID;
            if (cadastroId == null) {
                return new ErrorComando {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. CadastroID é NULL."
                };
            }

            _cn.ComandoSQL.Parameters.Clear();
            // The OUTPUT clause returns the new ID and GUID as a result set, which is why this
            // runs through ExecutaSelect rather than ExecutaComando.
            _cn.ComandoSQL.CommandText = @"INSERT INTO MensagensComunicados (GUID, Titulo, Mensagem, DataInicial, DataFinal, PlanoExibicaoID, Ativo, CadastroID)
                                           OUTPUT INSERTED.MensagensComunicadosID, INSERTED.GUID
                                           VALUES (@GUID, @Titulo, @Mensagem, @DataInicial, @DataFinal, @PlanoExibicaoID, @Ativo, @CadastroID)";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID ?? Guid.NewGuid()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Titulo", classe.Titulo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mensagem", classe.Mensagem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicial", classe.DataInicial ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFinal", classe.DataFinal ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoExibicaoID", classe.PlanoExibicaoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", cadastroId.Value));

            var error = new ErrorComando();
            var outputTable = _cn.ExecutaSelect(ref error);
            // On failure, or when no row comes back, classe keeps its earlier ID and GUID, so the
            // caller must check the returned ErrorComando.
            if (error.Success && outputTable != null && outputTable.Rows.Count > 0) {
                classe.MensagensComunicadosID = Convert.ToInt32(outputTable.Rows[0]["MensagensComunicadosID"]);
                classe.GUID = (Guid)outputTable.Rows[0]["GUID"];
            }

            return error;
        }

        /// <summary>
        /// Finds the row by GUID and rewrites its editable fields. DataInicial and CadastroID are
        /// never changed here.
        /// </summary>
        public ErrorComando Update(MensagensComunicadosDados classe) {
            if (_userBO == null) {
                return new ErrorComando {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

            _cn.ComandoSQL.Parameters.Clear();
            // Versao rises by 1 only when one of the listed fields differs from the stored value.
            // Titulo and Mensagem are compared as the binary form of NVARCHAR, so a change in case
            // or accents alone still counts, even where the column collation would treat the two
            // texts as equal. DataInicial is not compared. For example, turning Ativo from 1 to 0
            // takes Versao from 3 to 4, and dismissals saved at 3 stop hiding the message.
            _cn.ComandoSQL.CommandText = @"UPDATE MensagensComunicados
                                         SET Versao = Versao + CASE WHEN
                                                 CONVERT(VARBINARY(MAX), CONVERT(NVARCHAR(MAX), Titulo)) <> CONVERT(VARBINARY(MAX), CONVERT(NVARCHAR(MAX), @Titulo))
                                                 OR CONVERT(VARBINARY(MAX), CONVERT(NVARCHAR(MAX), Mensagem)) <> CONVERT(VARBINARY(MAX), CONVERT(NVARCHAR(MAX), @Mensagem))
                                                 OR DataFinal <> @DataFinal
                                                 OR PlanoExibicaoID <> @PlanoExibicaoID
                                                 OR Ativo <> @Ativo THEN 1 ELSE 0 END,
                                             Titulo = @Titulo,
                                             Mensagem = @Mensagem,
                                             DataFinal = @DataFinal,
                                             PlanoExibicaoID = @PlanoExibicaoID,
                                             Ativo = @Ativo
                                       WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Titulo", classe.Titulo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mensagem", classe.Mensagem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFinal", classe.DataFinal ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PlanoExibicaoID", classe.PlanoExibicaoID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
            // A null GUID becomes SQL NULL, and GUID = NULL matches no row, so nothing is updated.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID ?? (object)DBNull.Value));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Toggles only Ativo. Versao changes only when the new value differs, so setting the same
        /// status twice leaves it as it is.
        /// </summary>
        public ErrorComando UpdateStatus(Guid guid, bool ativo) {
            if (_userBO == null) {
                // Unlike the other write methods, this failure result leaves LinhasAfetadas at its
                // default.
                return new ErrorComando { Success = false, Mensagem = "Usuário não identificado." };
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"UPDATE dbo.MensagensComunicados
                SET Versao = Versao + CASE WHEN Ativo <> @Ativo THEN 1 ELSE 0 END,
                    Ativo = @Ativo
                WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", ativo));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Removes the row with this GUID. The result comes from ExecutaComando, so a GUID with no
        /// match shows up there rather than as an exception.
        /// </summary>
        public ErrorComando Delete(Guid guid) {
            if (_userBO == null) {
                return new ErrorComando {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"DELETE FROM MensagensComunicados WHERE GUID = @GUID";
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Needs no user. Returns null both on a database error and when no row matches, so callers
        /// can't tell the two apart. WITH (NOLOCK) lets the read see changes that are not yet
        /// committed.
        /// </summary>
        public MensagensComunicadosDados SelectByGUID(Guid guid) {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"SELECT MensagensComunicadosID, GUID, Versao, Titulo, Mensagem, DataInicial, DataFinal, PlanoExibicaoID, Ativo, CadastroID, DataCadastro
                                        FROM MensagensComunicados WITH (NOLOCK)
                                        WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            var error = new ErrorComando();
            var table = _cn.ExecutaSelect(ref error);
            if (!error.Success || table == null || table.Rows.Count == 0) {
                return null;
            }

            return Map(table.Rows[0]);
        }

        public List<MensagensComunicadosDados> SelectActiveMessages() {
            // A missing user or company gives an empty list instead of a query, because both IDs
            // are needed to filter by plan and by dismissals.
            if (_userBO?.UserID == null || _userBO.EmpresaID == null) {
                return new List<MensagensComunicadosDados>();
            }

            _cn.ComandoSQL.Parameters.Clear();
            // Shows announcements from DataInicial, including its time of day, through the whole
            // day of DataFinal, because DataFinal is compared with today's date and not with the
            // current time. The NOT EXISTS hides only a dismissal of the current Versao by this
            // user and company. Like Dismiss, this query filters by the company's plan.
            _cn.ComandoSQL.CommandText = @"SELECT mc.MensagensComunicadosID, mc.GUID, mc.Versao, mc.Titulo, mc.Mensagem,
                                               mc.DataInicial, mc.DataFinal, mc.PlanoExibicaoID, mc.Ativo, mc.CadastroID, mc.DataCadastro
                                        FROM dbo.MensagensComunicados mc
                                        WHERE mc.Ativo = 1
                                          AND mc.DataInicial <= GETDATE()
                                          AND mc.DataFinal >= CONVERT(DATE, GETDATE(), 103)
                                          AND (mc.PlanoExibicaoID = 0 OR EXISTS (
                                              SELECT 1 FROM dbo.EmpresasPlanos ep
                                              WHERE ep.EmpresaID = @EmpresaID AND ep.PlanoID = mc.PlanoExibicaoID))
                                          AND NOT EXISTS (
                                              SELECT 1 FROM dbo.MensagensComunicadosDispensas d
                                              WHERE d.MensagensComunicadosID = mc.MensagensComunicadosID
                                                AND d.Versao = mc.Versao AND d.UserID = @UserID AND d.EmpresaID = @EmpresaID)
                                        ORDER BY mc.DataInicial DESC, mc.MensagensComunicadosID DESC";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", _userBO.UserID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID ?? (object)DBNull.Value));

            var error = new ErrorComando();
            // A failed query also yields an empty list, the same as having no active
            // announcements.
            var table = _cn.ExecutaSelect(ref error);
            var list = new List<MensagensComunicadosDados>();
            if (error.Success && table != null) {
                foreach (System.Data.DataRow row in table.Rows) {
                    list.Add(Map(row));
                }
            }

            return list;
        }

        /// <summary>
        /// Returns (dispensado, atualize) from the SQL Resultado code. 0 gives (true, false): the
        /// dismissal is recorded, or was already. 1 gives (false, true): the caller's versao is
        /// stale. 2 gives (false, true): the GUID does not exist or the message is not currently
        /// showable. For example, dismissing at versao 3 while the row is at 4 returns 1, telling
        /// the caller to reload.
        /// </summary>
        public (bool dispensado, bool atualize) Dismiss(Guid guid, int versao) {
            if (_userBO?.UserID == null || _userBO.EmpresaID == null) {
                return (false, false);
            }

            // UPDLOCK with HOLDLOCK keeps the message row locked until commit, so a concurrent
            // Update can't change Versao between the check and the insert. The showability test
            // repeats the active, date-window and plan rules of SelectActiveMessages. The NOT
            // EXISTS stops duplicate dismissal rows, and a repeat dismissal still returns 0.
            // XACT_ABORT and the CATCH block roll back any open transaction and rethrow, so a
            // server error reaches the client as a failed ExecutaSelect.
            _cn.ComandoSQL.CommandText = @"SET XACT_ABORT ON;
                BEGIN TRY
                    BEGIN TRANSACTION;
                    DECLARE @ID INT, @Atual INT, @Ativo BIT, @Inicio DATETIME, @Fim DATETIME, @Plano INT;
                    SELECT @ID = MensagensComunicadosID, @Atual = Versao, @Ativo = Ativo,
                           @Inicio = DataInicial, @Fim = DataFinal, @Plano = PlanoExibicaoID
                    FROM dbo.MensagensComunicados WITH (UPDLOCK, HOLDLOCK) WHERE GUID = @GUID;
                    DECLARE @Resultado INT = 2;
                    IF @ID IS NOT NULL AND @Atual <> @Versao
                        SET @Resultado = 1;
                    ELSE IF @ID IS NOT NULL AND @Ativo = 1 AND @Inicio <= GETDATE()
                        AND @Fim >= CONVERT(DATE, GETDATE())
                        AND (@Plano = 0 OR EXISTS (SELECT 1 FROM dbo.EmpresasPlanos WHERE EmpresaID = @EmpresaID AND PlanoID = @Plano))
                    BEGIN
                        IF NOT EXISTS (SELECT 1 FROM dbo.MensagensComunicadosDispensas
                            WHERE MensagensComunicadosID = @ID AND Versao = @Versao AND UserID = @UserID AND EmpresaID = @EmpresaID)
                            INSERT INTO dbo.MensagensComunicadosDispensas (MensagensComunicadosID, Versao, UserID, EmpresaID)
                            VALUES (@ID, @Versao, @UserID, @EmpresaID);
                        SET @Resultado = 0;
                    END;
                    COMMIT TRANSACTION;
                    SELECT @Resultado AS Resultado;
                END TRY
                BEGIN CATCH
                    IF XACT_STATE() <> 0 ROLLBACK TRANSACTION;
                    THROW;
                END CATCH";

            // Clearing the parameters after the text is set is harmless, because both are in place
            // before the command runs.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Versao", versao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UserID", _userBO.UserID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            var error = new ErrorComando();
            var table = _cn.ExecutaSelect(ref error);
            // Unlike the other methods, a database failure here throws InvalidOperationException
            // instead of returning a status.
            if (!error.Success || table == null || table.Rows.Count == 0) {
                throw new InvalidOperationException("Não foi possível registrar a dispensa do comunicado.");
            }

            var resultado = Convert.ToInt32(table.Rows[0]["Resultado"]);
            return (resultado == 0, resultado == 1 || resultado == 2);
        }

        /// <summary>
        /// Serves a server-side grid request. The returned list holds only the requested page, and
        /// recordsTotal and recordsFiltered are written back onto the datatable object the caller
        /// passed in. When datatable is null a fresh one is made, so those counts are not visible
        /// to the caller. Returns null when there is no user.
        /// </summary>
        public List<MensagensComunicadosDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable) {
            if (_userBO == null) {
                return null;
            }

            if (datatable == null) {
                datatable = new DataTableAjaxPostModelBO();
            }

            var retorno = new List<MensagensComunicadosDados>();
            var sb = new StringBuilder();

            var ativos = string.Empty;
            var columnAtivo = datatable.columns?.Find(x => x.data == "Ativo");
            if (!string.IsNullOrEmpty(columnAtivo?.search?.value)) {
                // Accepts a comma-separated list and maps "true" and "false" (any case) to 1 and
                // 0. Any other token is dropped, so only 0 and 1 are placed in the SQL text. For
                // example, "true, False ,x" becomes "1,0" and then " AND mc.Ativo IN (1,0)". If
                // nothing valid remains, no Ativo filter is added.
                ativos = string.Join(",", (columnAtivo.search.value.GetValue<string>("") ?? string.Empty)
                    .Split(',')
                    .Select(x => x.Trim().ToLower())
                    .Select(x => x == "true" ? "1" : x == "false" ? "0" : x)
                    .Where(x => x == "0" || x == "1"));
            }
            ativos = string.IsNullOrEmpty(ativos) ? string.Empty : $" AND mc.Ativo IN ({ativos})";

            var titulo = string.Empty;
            var columnTitulo = datatable.columns?.Find(x => x.data == "Titulo");
            if (!string.IsNullOrEmpty(columnTitulo?.search?.value)) {
                titulo = columnTitulo.search.value.Trim();
            }

            var mensagem = string.Empty;
            var columnMensagem = datatable.columns?.Find(x => x.data == "Mensagem");
            if (!string.IsNullOrEmpty(columnMensagem?.search?.value)) {
                mensagem = columnMensagem.search.value.Trim();
            }

            DateTime? dataInicial = null;
            // The start of the date range is read from the search value of the DataInicial (or
            // DataInicialTexto) column.
            var columnDataInicial = datatable.columns?.Find(x => x.data == "DataInicial" || x.data == "DataInicialTexto");
            if (!string.IsNullOrEmpty(columnDataInicial?.search?.value)) {
                dataInicial = columnDataInicial.search.value.GetValue<DateTime?>(default(DateTime?));
            }

            DateTime? dataFinal = null;
            // The end of the range is carried in that same column's regex field and is ignored
            // when it holds "false". It filters on mc.DataFinal, not on DataInicial.
            if (!string.IsNullOrEmpty(columnDataInicial?.search?.regex) && columnDataInicial.search.regex.ToLower() != "false") {
                dataFinal = columnDataInicial.search.regex.GetValue<DateTime?>(default(DateTime?));
            }

            // The count query and the page query share this clause, so both filter the same rows.
            // Date filters compare by day only. An empty @Titulo, @Mensagem or @Search turns its
            // condition off. The global search matches either Titulo or Mensagem.
            var baseWhere = $@"
                FROM MensagensComunicados mc WITH (NOLOCK)
                WHERE 1 = 1
                  {(dataInicial == null ? string.Empty : " AND CAST(mc.DataInicial AS DATE) >= CAST(@DataInicial AS DATE)")}
                  {(dataFinal == null ? string.Empty : " AND CAST(mc.DataFinal AS DATE) <= CAST(@DataFinal AS DATE)")}
                  {ativos}
                  AND (@Titulo = '' OR mc.Titulo LIKE '%' + @Titulo + '%')
                  AND (@Mensagem = '' OR mc.Mensagem LIKE '%' + @Mensagem + '%')
                  AND (@Search = ''
                    OR mc.Titulo LIKE '%' + @Search + '%'
                    OR mc.Mensagem LIKE '%' + @Search + '%'
                  )
            ";

            // When the request carries recordsTotal = 0, the total is counted in the same batch
            // with the same filters. Any other value is reused as a literal, which skips the extra
            // count on later pages.
            if (datatable.recordsTotal == 0) {
                sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sb.AppendLine($"{baseWhere}); ");
            }

            // COUNT_BIG(1) OVER() is worked out before OFFSET/FETCH, so each row carries the
            // number of all filtered rows, not just the rows on this page. That value becomes
            // recordsFiltered.
            sb.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       mc.MensagensComunicadosID, mc.GUID, mc.Versao, mc.Titulo, mc.Mensagem, mc.DataInicial, mc.DataFinal, mc.PlanoExibicaoID, mc.Ativo, mc.CadastroID, mc.DataCadastro
            ");
            sb.AppendLine(baseWhere);

            // Only the first sort entry is used. A column name outside the switch keeps
            // mc.DataInicial, and the direction can only be ASC or DESC, so no request text
            // reaches the ORDER BY.
            if (datatable.order != null && datatable.order.Count > 0 && datatable.columns != null && datatable.columns.Count > 0) {
                var o = datatable.order[0];
                var c = datatable.columns[o.column];
                var orderColumn = "mc.DataInicial";

                // Mapear nomes de colunas do DataTables para nomes reais da tabela
                switch (c.data) {
                    case "MensagensComunicadosID":
                        orderColumn = "mc.MensagensComunicadosID";
                        break;
                    case "Titulo":
                        orderColumn = "mc.Titulo";
                        break;
                    case "Mensagem":
                        orderColumn = "mc.Mensagem";
                        break;
                    case "DataInicial":
                    case "DataInicialTexto":
                        orderColumn = "mc.DataInicial";
                        break;
                    case "DataFinal":
                    case "DataFinalTexto":
                        orderColumn = "mc.DataFinal";
                        break;
                    case "Ativo":
                        orderColumn = "mc.Ativo";
                        break;
                }

                var direction = o.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";
                sb.AppendLine($"ORDER BY {orderColumn} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            } else {
                // Ordenação padrão se não houver order ou columns
                sb.AppendLine("ORDER BY mc.DataInicial DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sb.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            // A length of zero or less becomes a page of 10 rows.
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length > 0 ? datatable.length : 10);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Titulo", titulo ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@Mensagem", mensagem ?? string.Empty);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataInicial", dataInicial ?? (object)DBNull.Value);
            _cn.ComandoSQL.Parameters.AddWithValue("@DataFinal", dataFinal ?? (object)DBNull.Value);

            var comando = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref comando);

            // When the page is empty, for example a start beyond the last row, recordsTotal and
            // recordsFiltered keep the values they had on input.
            if (comando.Success && dt != null && dt.Rows.Count > 0) {
                foreach (var row in dt.Rows.Cast<System.Data.DataRow>()) {
                    retorno.Add(Map(row));
                }

                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0L);
            }

            return retorno;
        }

        /// <summary>
        /// Returns "column direction" only for whitelisted column names and indexes within range,
        /// and "DataInicial DESC" in every other case.
        /// </summary>
        private static string GetOrderBy(DataTableAjaxPostModelBO datatable) {
            if (datatable?.order != null && datatable.order.Count > 0 && datatable.columns != null && datatable.columns.Count > 0) {
                var order = datatable.order[0];
                if (order.column >= 0 && order.column < datatable.columns.Count) {
                    var orderingColumn = datatable.columns[order.column].data;
                    var direction = order.dir?.ToUpper() == "DESC" ? "DESC" : "ASC";
                    if (orderingColumn == "MensagensComunicadosID" || orderingColumn == "Titulo" ||
                        orderingColumn == "DataInicial" || orderingColumn == "DataFinal" || orderingColumn == "Ativo") {
                        return orderingColumn + " " + direction;
                    }
                }
            }
            return "DataInicial DESC";
        }

        /// <summary>
        /// Versao, PlanoExibicaoID and Ativo are read as non-nullable, so a NULL in any of them
        /// makes Field&lt;T&gt; throw. Every query in this class selects all eleven columns that
        /// Map reads.
        /// </summary>
        private static MensagensComunicadosDados Map(System.Data.DataRow row) {
            return new MensagensComunicadosDados {
                MensagensComunicadosID = row.Field<int?>("MensagensComunicadosID"),
                GUID = row.Field<Guid?>("GUID"),
                Versao = row.Field<int>("Versao"),
                Titulo = row.Field<string>("Titulo"),
                Mensagem = row.Field<string>("Mensagem"),
                DataInicial = row.Field<DateTime?>("DataInicial"),
                DataFinal = row.Field<DateTime?>("DataFinal"),
                PlanoExibicaoID = row.Field<int>("PlanoExibicaoID"),
                Ativo = row.Field<bool>("Ativo"),
                CadastroID = row.Field<int?>("CadastroID"),
                DataCadastro = row.Field<DateTime?>("DataCadastro")
            };
        }
    }
}
