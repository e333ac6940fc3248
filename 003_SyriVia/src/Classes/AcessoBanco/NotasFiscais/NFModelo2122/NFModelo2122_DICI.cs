/*
 * Reads and writes DICI file records in the NFModelo2122_DICI table, and builds the grouped rows a
 * DICI file is made from out of imported NFModelo2122 invoices and their items. Every query runs
 * on the one Connection held in _cn; each method sets its command text and parameters just before
 * it executes. Delete, Update, UpdateCancelar and UpdateAprovar first load the current row through
 * SelectByGUID, then run their statement, and add an audit entry through Logs only when rows were
 * affected. Insert logs only after the new ids come back. The grid methods turn filters into one
 * shared FROM/WHERE fragment, which is used both for a total count and for the rows themselves.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122;
using System.Data;
using System.Data.SqlClient;
using LogsDados = SyriVia.Classes.AcessoDados.Logs;
using NFModelo2122_DICIDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_DICI;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122 {
    /// <summary>
    /// Instances carry the user context. Without a user, the write methods return a failed
    /// ErrorComando with LinhasAfetadas -1 and most reads return null. SelectByDICIPeriodoEmissao,
    /// SelectByCountDICI and Update_NFModelo2122_Importada_DICIId_SetNUll run without one.
    /// </summary>
    public class NFModelo2122_DICI {

        /// <summary>
        /// The single connection whose ComandoSQL every method reuses, so calls on one instance
        /// share one command and should not overlap.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for inserts, grid filters and audit entries. EmpresaID
        /// and UserID are read with !.Value, so they must be set whenever writes or logging run.
        /// </summary>
        private UsuarioBO _userBO;

        // Public Properties.
        private int _diciID;
        /// <summary>
        /// Holds the DICIID produced by the last Insert. Insert resets it to 0 before running, so
        /// it stays 0 when no row comes back.
        /// </summary>
        public int _DICIID { get { return _diciID; } set { _diciID = value; } }

        /// <summary>
        /// Prefix for every audit message; getLogUpdate uses it lowercased inside its per-field
        /// lines.
        /// </summary>
        private string strItem = "DICI";

        /// <summary>
        /// The user is optional; an instance created without one can run only the methods that
        /// never check _userBO.
        /// </summary>
        public NFModelo2122_DICI(UsuarioBO userBO = null) {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Removes the row with the given GUID and returns the command result. LinhasAfetadas 0
        /// with Success false means the row was not found beforehand, so no delete ran.
        /// </summary>
        public ErrorComando Delete(Guid GUID) {
            // Write methods need a user: with _userBO null they skip the database entirely and
            // return LinhasAfetadas -1.
            if (_userBO != null) {
                //Log
                NFModelo2122_DICIDados objVL = SelectByGUID(GUID);
                // The lookup just above runs before the delete so that the row's Descricao and
                // DICIID are still available for the audit entry after the row is gone. A missing
                // row stops here.
                if (objVL == null) {
                    return new ErrorComando() {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Delete. Registro não encontrado."
                    };
                }
                // The message uses the stored Descricao, e.g. a record described as X yields DICI
                // 'X' excluído.
                string strLOG = getLogDelete(objVL.Descricao);
                //Final LOG
                string SQL = $@"DELETE FROM NFModelo2122_DICI WHERE @GUID = GUID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando reports the affected row count, which decides below whether
                // anything is logged.
                ErrorComando objCM = _cn.ExecutaComando();

                //Gerando log das alteracoes
                if (objCM.LinhasAfetadas > 0) {
                    // Logging failures are swallowed, so the returned objCM reflects only the
                    // delete itself.
                    try {
                        Logs objLogB = new Logs();
                        LogsDados objL = new LogsDados();
                        objL.EmpresaID = _userBO.EmpresaID!.Value;
                        objL.CadastroID = _userBO.UserID!.Value;
                        // IDTabela comes from the row read before deletion, because the deleted
                        // row can no longer be queried.
                        objL.IDTabela = objVL.DICIID;
                        objL.Tabela = "NFModelo2122_DICI";
                        objL.Tela = "Notas Fiscais / Arquivo DICI";
                        objL.Log = strLOG;
                        objL.IP = _userBO.IP;
                        objLogB.Insert(objL);
                    } catch { }
                }
                return objCM;
            }
            return new ErrorComando() {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Adds a row for the user's company and user, then writes the generated DICIID and GUID
        /// back into classe and into _DICIID.
        /// </summary>
        public ErrorComando Insert(ref NFModelo2122_DICIDados classe) {
            if (_userBO != null) {
                // Log
                string strLOG = getLogInsert(classe.Descricao);
                //Final Log
                string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_DICI", "DICIID", $@"
					INSERT INTO NFModelo2122_DICI 
					(EmpresaID, Descricao, Ano, Mes, NomeArquivo, Arquivo, CadastroID) 
					OUTPUT INSERTED.DICIID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @Descricao, @Ano, @Mes, @NomeArquivo, @Arquivo, @CadastroID)");

                // The INSERT is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT together with
                // the table and identity column names. It returns INSERTED.DICIID and
                // INSERTED.GUID as a result set, which is why it runs through ExecutaSelect rather
                // than ExecutaComando.
                _cn.ComandoSQL.CommandText = SQL;
                // EmpresaID and UserID are sent as long. A null value throws here, outside any
                // catch.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID!.Value));
                // The stored Descricao is Descricao_Completa, while the audit message built above
                // uses Descricao.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao_Completa));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID!.Value));
                _diciID = 0;
                ErrorComando objCM = new ErrorComando();
                // objCM is filled by reference. Success false or an empty table leaves classe
                // untouched and _DICIID at 0.
                var Dt = _cn.ExecutaSelect(ref objCM);
                if (objCM.Success) {
                    if (Dt != null && Dt.Rows.Count > 0) {
                        // DICIID is parsed from its text form, so any integer column type
                        // converts; GUID is cast directly and must come back as a
                        // uniqueidentifier.
                        _diciID = int.Parse(Dt.Rows[0]["DICIID"].ToString()!);
                        classe.DICIID = int.Parse(Dt.Rows[0]["DICIID"].ToString()!);
                        classe.GUID = (Guid)Dt.Rows[0]["GUID"];
                        //Gerando log das alteracoes
                        try {
                            // Logging happens only when a row was returned, and a logging failure
                            // never changes objCM.
                            Logs objLogB = new Logs();
                            LogsDados objL = new LogsDados();
                            objL.EmpresaID = _userBO.EmpresaID!.Value;
                            objL.CadastroID = _userBO.UserID!.Value;
                            objL.IDTabela = classe.DICIID;
                            objL.Tabela = "NFModelo2122_DICI";
                            objL.Tela = "Notas Fiscais / Arquivo DICI";
                            objL.Log = strLOG;
                            objL.IP = _userBO.IP;
                            objLogB.Insert(objL);
                        } catch { }
                    }
                }
                return objCM;
            }
            return new ErrorComando() {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Overwrites Descricao, Ano, Mes, NomeArquivo and Arquivo of the row matched by
        /// classe.GUID; EmpresaID, CadastroID and the cancel and approval fields are not touched.
        /// classe.GUID must have a value, since !.Value throws otherwise.
        /// </summary>
        public ErrorComando Update(NFModelo2122_DICIDados classe) {
            if (_userBO != null) {
                //Log
                NFModelo2122_DICIDados objVL = SelectByGUID(classe.GUID!.Value);
                if (objVL == null) {
                    return new ErrorComando() {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação Update. Registro não encontrado."
                    };
                }
                // getLogUpdate compares the stored row with classe field by field, so the message
                // lists only what changes. It is empty when nothing differs, and an entry is still
                // inserted whenever a row was affected.
                string strLOG = getLogUpdate(objVL, classe);
                //Final LOG

                string SQL = $@"
						UPDATE NFModelo2122_DICI SET 
						Descricao = @Descricao, 
						Ano = @Ano, 
						Mes = @Mes, 
						NomeArquivo = @NomeArquivo, 
						Arquivo = @Arquivo
						WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // Unlike Insert, which stores Descricao_Completa, Update stores classe.Descricao
                // as given.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", classe.Ano));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", classe.Mes));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeArquivo", classe.NomeArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Arquivo", classe.Arquivo));
                ErrorComando objCM = _cn.ExecutaComando();
                //Gerando log das alteracoes
                if (objCM.LinhasAfetadas > 0) {
                    try {
                        Logs objLogB = new Logs();
                        LogsDados objL = new LogsDados();
                        objL.EmpresaID = _userBO.EmpresaID!.Value;
                        objL.CadastroID = _userBO.UserID!.Value;
                        // The audit entry points at the DICIID of the row read before the update.
                        objL.IDTabela = objVL.DICIID;
                        objL.Tabela = "NFModelo2122_DICI";
                        objL.Tela = "Notas Fiscais / Arquivo DICI";
                        objL.Log = strLOG;
                        objL.IP = _userBO.IP;
                        objLogB.Insert(objL);
                    } catch { }
                }
                return objCM;
            }
            return new ErrorComando() {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Marks the row cancelled: Cancelado is set to 1, CanceladoID comes from the caller rather
        /// than from _userBO, and DataCancelado comes from the database server clock via GETDATE().
        /// </summary>
        public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID) {
            if (_userBO != null) {
                //Log
                NFModelo2122_DICIDados objVL = SelectByGUID(GUID);
                if (objVL == null) {
                    return new ErrorComando() {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação UpdateCancelar. Registro não encontrado."
                    };
                }
                // The status word is chosen from the negated stored flag. For a row not yet
                // cancelled, !Cancelado is true and the message reads CANCELADO.
                string strLOG = getLogUpdateCancelar(objVL.Descricao, !objVL.Cancelado);
                //Final LOG

                string SQL = @"
				UPDATE NFModelo2122_DICI SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID";
                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));
                // The entry is logged only when the UPDATE matched a row. A row removed between
                // the lookup and this statement yields LinhasAfetadas 0 and no entry.
                ErrorComando objCM = _cn.ExecutaComando();
                //Gerando log das alteracoes
                if (objCM.LinhasAfetadas > 0) {
                    try {
                        Logs objLogB = new Logs();
                        LogsDados objL = new LogsDados();
                        objL.EmpresaID = _userBO.EmpresaID!.Value;
                        objL.CadastroID = _userBO.UserID!.Value;
                        objL.IDTabela = objVL.DICIID;
                        objL.Tabela = "NFModelo2122_DICI";
                        objL.Tela = "Notas Fiscais / Arquivo DICI";
                        objL.Log = strLOG;
                        objL.IP = _userBO.IP;
                        objLogB.Insert(objL);
                    } catch { }
                }
                return objCM;
            }
            return new ErrorComando() {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Marks the row approved: Aprovada is set to 1, AprovadaID comes from the caller and
        /// DataAprovada from the server time. It follows the same lookup, update and conditional
        /// log sequence as UpdateCancelar.
        /// </summary>
        public ErrorComando UpdateAprovar(Guid GUID, int AprovadaID) {
            if (_userBO is not null) {
                //Log
                NFModelo2122_DICIDados objVL = SelectByGUID(GUID);
                if (objVL == null) {
                    return new ErrorComando() {
                        LinhasAfetadas = 0,
                        Success = false,
                        Mensagem = "Erro ao processar a ação UpdateAprovar. Registro não encontrado."
                    };
                }
                string strLOG = getLogUpdateAprovar(objVL.Descricao, !objVL.Cancelado);
                //Final LOG

                string SQL = @"
				UPDATE NFModelo2122_DICI SET 
				AprovadaID = @AprovadaID, Aprovada = 1 , DataAprovada = GETDATE()
				WHERE GUID = @GUID
				";

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AprovadaID", AprovadaID));
                ErrorComando objCM = _cn.ExecutaComando();

                //Gerando log das alteracoes
                if (objCM.LinhasAfetadas > 0) {
                    try {
                        Logs objLogB = new Logs();
                        LogsDados objL = new LogsDados();
                        objL.EmpresaID = _userBO.EmpresaID!.Value;
                        objL.CadastroID = _userBO.UserID!.Value;
                        objL.IDTabela = objVL.DICIID;
                        objL.Tabela = "NFModelo2122_DICI";
                        objL.Tela = "Notas Fiscais / Arquivo DICI";
                        objL.Log = strLOG;
                        objL.IP = _userBO.IP;
                        objLogB.Insert(objL);
                    } catch { }
                }
                return objCM;
            }
            return new ErrorComando() {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação UpdateAprovar. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Returns one page of the company's DICI records for a grid request and writes
        /// recordsTotal and recordsFiltered back into datatable, so a later call with recordsTotal
        /// set skips the count. Returns null without a user, and an empty list when the query fails
        /// or matches nothing.
        /// </summary>
        public List<NFModelo2122_DICIDados>? SelectDataToDatatable(DataTableAjaxPostModelBO datatable) {
            if (_userBO == null) {
                return null;
            }

            List<NFModelo2122_DICIDados> Lista = new List<NFModelo2122_DICIDados>();
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            string strWhereCancelado = "";
            //used to search only in not cancelled or only in cancelled. The datatable is processed by the frontend and we get back if we only want the documents that are cancelled or not.
            var cancelado = datatable.columns.Find(x => x.data == "Cancelado");
            if (cancelado != null) {
                if (cancelado.search != null) {
                    if (!String.IsNullOrEmpty(cancelado.search.value)) {
                        // Keeps only the comma-separated entries that parse as integers, so '0,
                        // 1,x' becomes '0,1' and then ' AND d.Cancelado IN (0,1)'. A value with no
                        // integer adds no filter.
                        strWhereCancelado = String.Join(",", (cancelado.search.value.GetValue("") ?? "").Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
                    }
                }
            }
            strWhereCancelado = String.IsNullOrEmpty(strWhereCancelado) ? "" : " AND d.Cancelado IN (" + strWhereCancelado + ")";

            DateTime? DataIni = null;
            // The DataCadastro column carries a date range: search.value holds the start date and
            // search.regex the end date. The end date is ignored when empty or when it is the text
            // false. GetValue is given null as its fallback.
            var datainicial = datatable.columns.Find(x => x.data == "DataCadastro");
            if (datainicial != null) {
                if (datainicial.search != null) {
                    if (!String.IsNullOrEmpty(datainicial.search.value)) {
                        DataIni = datainicial.search.value.GetValue<DateTime?>(null);
                    }
                }
            }

            DateTime? DataFim = null;
            if (datainicial != null) {
                if (datainicial.search != null) {
                    if (!String.IsNullOrEmpty(datainicial.search.regex)) {
                        if (datainicial.search.regex.ToLower() != "false") {
                            DataFim = datainicial.search.regex.GetValue<DateTime?>(null);
                        }
                    }
                }
            }


            int? Mes = null;
            // Mes and Ano come from their own columns' search.value, and each becomes an integer
            // equality in the WHERE text.
            var mes = datatable.columns.Find(x => x.data == "Mes");
            if (mes != null) {
                if (mes.search != null) {
                    if (!String.IsNullOrEmpty(mes.search.value)) {
                        Mes = mes.search.value.GetValue<int?>(null);
                    }
                }
            }
            int? Ano = null;
            var ano = datatable.columns.Find(x => x.data == "Ano");
            if (ano != null) {
                if (ano.search != null) {
                    if (!String.IsNullOrEmpty(ano.search.value)) {
                        Ano = ano.search.value.GetValue<int?>(null);
                    }
                }
            }

            // Shared FROM/WHERE fragment for the count and the page query, so both see identical
            // filters. Dates are written as yyyy-MM-dd literals and compared against DataCadastro
            // cast to DATE, which makes both ends inclusive by day. An empty @Search turns off the
            // free-text group, which applies LIKE to Descricao, Mes and Ano.
            string SELECT = $@"       FROM NFModelo2122_DICI d WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
                                WHERE d.EmpresaID = @EmpresaID 
                                {(DataIni == null ? "" : "AND CAST(d.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(DataFim == null ? "" : "AND CAST(d.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(Mes == null ? "" : "AND CAST(d.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(Ano == null ? "" : "AND CAST(d.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{strWhereCancelado}
                                AND (@Descricao IS NULL OR d.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR d.Descricao LIKE '%' + @Search + '%'
									OR d.Mes LIKE '%' + @Search + '%'
									OR d.Ano LIKE '%' + @Search + '%'
									)
                                ";

            // recordsTotal 0 marks the first load, and the filtered total is then counted into
            // @QuantidadeTotal. On later loads the caller's recordsTotal is embedded as a literal
            // instead, which avoids the extra count.
            if (datatable.recordsTotal == 0) {
                //firstload
                sbSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sbSQL.AppendLine(SELECT + "); ");
            }
            // Resultados uses COUNT_BIG(1) OVER(), which is evaluated before OFFSET/FETCH, so each
            // row of the page carries the number of all filtered rows rather than the page size.
            sbSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                d.DICIID,
				d.GUID,
				d.Descricao,
				d.Mes,
				d.Ano,
				d.Cancelado,
				d.DataCadastro,
				uc.Nome AS Cadastro 
            ");
            sbSQL.AppendLine(SELECT);
            // Only the first sort entry is used; its column index picks the column whose data name
            // becomes the ORDER BY expression.
            if (datatable.order.Count > 0) {
                Order order_column = datatable.order[0];
                Column column = datatable.columns[order_column.column];
                string orderBy = column.data;
                // A GUID sort is replaced by a sort on d.DICIID.
                if (column.data == "GUID") {
                    orderBy = "d.DICIID";
                }
                // The name goes into the SQL text as written, so anything other than letters,
                // digits, underscore and dot falls back to ordinal 1, the first selected column.
                if (orderBy == null || !System.Text.RegularExpressions.Regex.IsMatch(orderBy, @"^[A-Za-z0-9_.]+$")) {
                    orderBy = "1";
                }
                // Any direction other than ASC, compared case-insensitively, becomes DESC.
                string orderDir = order_column.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                // Paging skips @Start rows and returns the next @Length. For example, start 20
                // with length 10 returns rows 21 to 30 of the ordered set.
                sbSQL.AppendLine($"ORDER BY {orderBy} {orderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            } else {
                sbSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            _cn.ComandoSQL.CommandText = sbSQL.ToString();
            // EmpresaID scopes every result to the user's company.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // A missing or empty global search becomes an empty string, which switches off the
            // free-text condition.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");
            // The request must include a column named Descricao, because Find returns null
            // otherwise and reading .search throws. A null search value is sent as an empty
            // string; @Descricao is then not NULL, and the filter becomes LIKE '%%', which matches
            // any non-null Descricao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    foreach (DataRow dr in dt.Rows) {
                        NFModelo2122_DICIDados objVL = new NFModelo2122_DICIDados();
                        objVL.DICIID = int.Parse(dr["DICIID"].ToString()!);
                        objVL.GUID = (Guid?)dr["GUID"];
                        objVL.Descricao = dr["Descricao"].ToString()!;
                        // DBNull converts to an empty string, so an empty ToString marks a NULL
                        // Ano or Mes and maps it to null. Non-null values must be stored as int
                        // for the cast.
                        objVL.Ano = dr["Ano"].ToString() == "" ? null : (int)dr["Ano"];
                        objVL.Mes = dr["Mes"].ToString() == "" ? null : (int)dr["Mes"];
                        objVL.Cancelado = (bool)dr["Cancelado"];
                        objVL.DataCadastro = (DateTime)dr["DataCadastro"];
                        objVL.Cadastro = dr["Cadastro"].ToString()!;
                        Lista.Add(objVL);
                    }
                    // Totals are read from the first row because every row carries the same two
                    // values. When no rows return, datatable keeps its previous counts.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0L);
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0L);
                }
            }
            return Lista;
        }

        /// <summary>
        /// Builds the same filtered listing from a dynamic object with the members Cancelado,
        /// DataIni, DataFim, Mes, Ano, Search, Descricao, Order and OrderColumn. It returns every
        /// matching row with all table columns and does no paging.
        /// </summary>
        public List<NFModelo2122_DICIDados>? SelectDataToDatatablePrint(dynamic datatable) {
            if (_userBO == null) {
                return null;
            }

            List<NFModelo2122_DICIDados> Lista = new List<NFModelo2122_DICIDados>();
            System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
            string strWhereCancelado = "";
            // Members are read dynamically and bound at run time, so string.IsNullOrEmpty expects
            // each of them to hold a string.
            if (datatable.Cancelado != null && !string.IsNullOrEmpty(datatable.Cancelado)) {
                // The comma list is filtered for integers in the same way as in the grid version,
                // e.g. '1,a' keeps only 1.
                strWhereCancelado = String.Join(",", ((string)SNExtensions.GetValue<string>(datatable.Cancelado, "") ?? "").Split(',').Select(x => x.Trim()).Where(x => int.TryParse(x, out _)));
            }

            strWhereCancelado = String.IsNullOrEmpty(strWhereCancelado) ? "" : " AND d.Cancelado in (" + strWhereCancelado + ")";
            DateTime? DataIni = null;
            if (datatable.DataIni != null && !string.IsNullOrEmpty(datatable.DataIni)) {
                // Unlike the grid version, the end date has its own DataFim member rather than
                // riding in a second field of the start-date column.
                DataIni = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null);
            }
            DateTime? DataFim = null;
            if (datatable.DataFim != null && !string.IsNullOrEmpty(datatable.DataFim)) {
                DataFim = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null);
            }
            int? Mes = null;
            if (datatable.Mes != null && !string.IsNullOrEmpty(datatable.Mes)) {
                Mes = SNExtensions.GetValue<int?>(datatable.Mes, null);
            }
            int? Ano = null;
            if (datatable.Ano != null && !string.IsNullOrEmpty(datatable.Ano)) {
                Ano = SNExtensions.GetValue<int?>(datatable.Ano, null);
            }

            string SELECT = $@"       FROM NFModelo2122_DICI d WITH (NOLOCK)
								INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
                                WHERE d.EmpresaID = @EmpresaID 
								{(!DataIni.HasValue ? "" : "AND CAST(d.DataCadastro AS DATE) >= '" + DataIni.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!DataFim.HasValue ? "" : "AND CAST(d.DataCadastro AS DATE) <= '" + DataFim.Value.ToString("yyyy-MM-dd") + "'")}
								{(!Mes .HasValue ? "" : "AND CAST(d.Mes AS INT) = '" + Mes.Value.ToString() + "'")}
								{(!Ano.HasValue ? "" : "AND CAST(d.Ano AS INT) = '" + Ano.Value.ToString() + "'")}
								{strWhereCancelado}
                                AND (@Descricao IS NULL OR d.Descricao LIKE '%' + @Descricao + '%' )
								AND (@Search = '' 
                                    OR d.Descricao LIKE '%' + @Search + '%'
									OR d.Mes LIKE '%' + @Search + '%'
									OR d.Ano LIKE '%' + @Search + '%'
								)
                                ";

            // The total is always counted here, since there is no earlier count to reuse.
            sbSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sbSQL.AppendLine(SELECT + "); ");
            sbSQL.AppendLine($@"
				SELECT @QuantidadeTotal AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                d.DICIID, d.GUID, d.EmpresaID, d.Descricao, d.Ano, d.Mes, d.NomeArquivo, d.Arquivo, d.CadastroID, d.DataCadastro, d.Cancelado, d.CanceladoID, 
				d.DataCancelado, d.Aprovada, d.AprovadaID, d.DataAprovada, uc.Nome as Cadastro
                ");
            sbSQL.AppendLine(SELECT);
            // Order holds the direction and OrderColumn the column name. The name passes the same
            // whitelist as in the grid version, and without Order the rows come back ordered by
            // ordinal 1 ascending.
            if (datatable.Order != null) {
                string orderBy = datatable.OrderColumn;
                if (orderBy == "GUID") {
                    orderBy = "d.DICIID";
                }
                if (orderBy == null || !System.Text.RegularExpressions.Regex.IsMatch(orderBy, @"^[A-Za-z0-9_.]+$")) {
                    orderBy = "1";
                }
                string orderDir = ((string)datatable.Order).ToUpper() == "ASC" ? "ASC" : "DESC";
                sbSQL.AppendLine(@$"ORDER BY {orderBy} {orderDir} ");
            }
            else {
                sbSQL.AppendLine("ORDER BY 1 ASC ");
            }
            _cn.ComandoSQL.CommandText = sbSQL.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search == null ? "" : !string.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "");
            // A null Descricao is sent as an empty string, which keeps the LIKE filter in place
            // while matching any non-null Descricao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.Descricao == null ? "" : datatable.Descricao.Trim() ?? "");
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    foreach (DataRow dr in dt.Rows) {
                        NFModelo2122_DICIDados objVL = new NFModelo2122_DICIDados();
                        objVL.DICIID = int.Parse(dr["DICIID"].ToString()!);
                        objVL.GUID = (Guid?)dr["GUID"];
                        objVL.EmpresaID = (int)dr["EmpresaID"];
                        objVL.Descricao = dr["Descricao"].ToString()!;
                        objVL.Ano = dr["Ano"].ToString() == "" ? null : (int)dr["Ano"];
                        objVL.Mes = dr["Mes"].ToString() == "" ? null : (int)dr["Mes"];
                        objVL.NomeArquivo = dr["NomeArquivo"].ToString()!;
                        objVL.Arquivo = dr["Arquivo"].ToString()!;
                        objVL.Cadastro = dr["Cadastro"].ToString()!;
                        objVL.CadastroID = (int)dr["CadastroID"];
                        objVL.DataCadastro = (DateTime)dr["DataCadastro"];
                        objVL.Cancelado = (bool)dr["Cancelado"];
                        // The nullable cancel and approval columns use the same empty-string test
                        // for NULL as Ano and Mes.
                        objVL.CanceladoID = dr["CanceladoID"].ToString() == "" ? null : (int)dr["CanceladoID"];
                        objVL.DataCancelado = dr["DataCancelado"].ToString() == "" ? null : (DateTime)dr["DataCancelado"];
                        objVL.Aprovada = (bool)dr["Aprovada"];
                        objVL.AprovadaID = dr["AprovadaID"].ToString() == "" ? null : (int)dr["AprovadaID"];
                        objVL.DataAprovada = dr["DataAprovada"].ToString() == "" ? null : (DateTime)dr["DataAprovada"];

                        Lista.Add(objVL);
                    }
                }
            }

            return Lista;
        }

        /// <summary>
        /// Loads one row by DICIID alone, without joining Users, so Cadastro and Cancelador stay
        /// unset. Returns null without a user, on failure, or when no row matches.
        /// </summary>
        public NFModelo2122_DICIDados? SelectByID(int DICIID) {
            if (_userBO == null) {
                return null;
            }

            string SQL = $@"
				SELECT 
				DICIID, GUID, EmpresaID, Descricao, Ano, Mes, NomeArquivo, Arquivo, CadastroID, DataCadastro, 
				Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_DICI WITH (NOLOCK) 
				WHERE DICIID = @DICIID
			";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIID", DICIID));
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    NFModelo2122_DICIDados objVL = new NFModelo2122_DICIDados {
                        DICIID = int.Parse(dt.Rows[0]["DICIID"].ToString()!),
                        GUID = (Guid?)dt.Rows[0]["GUID"],
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Descricao = dt.Rows[0]["Descricao"].ToString()!,
                        Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (int)dt.Rows[0]["Ano"],
                        Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (int)dt.Rows[0]["Mes"],
                        NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString()!,
                        Arquivo = dt.Rows[0]["Arquivo"].ToString()!,
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        Cancelado = (bool)dt.Rows[0]["Cancelado"],
                        CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int)dt.Rows[0]["CanceladoID"],
                        DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataCancelado"],
                        Aprovada = (bool)dt.Rows[0]["Aprovada"],
                        AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (int)dt.Rows[0]["AprovadaID"],
                        DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataAprovada"],
                    };
                    return objVL;
                }
            }
            return null;
        }

        /// <summary>
        /// Joins Users for the creator's name, so a record whose CadastroID has no Users row is not
        /// found, and for the canceller's name, left empty when nobody cancelled it.
        /// </summary>
        public NFModelo2122_DICIDados? SelectByGUID(Guid GUID) {
            // Delete, Update, UpdateCancelar and UpdateAprovar read the prior state through this
            // method. Its null return for a missing user never reaches them, because they check
            // _userBO first.
            if (_userBO == null) {
                return null;
            }

            string SQL = $@"
				SELECT 
				d.DICIID, d.GUID, d.EmpresaID, d.Descricao, d.Ano, d.Mes, d.NomeArquivo, d.Arquivo, d.CadastroID, d.DataCadastro, 
				d.Cancelado, d.CanceladoID, d.DataCancelado, d.Aprovada, d.AprovadaID, d.DataAprovada, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_DICI d WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = d.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = d.CanceladoID
				WHERE d.GUID = @GUID";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    NFModelo2122_DICIDados objVL = new NFModelo2122_DICIDados {
                        DICIID = int.Parse(dt.Rows[0]["DICIID"].ToString()!),
                        GUID = (Guid?)dt.Rows[0]["GUID"],
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Descricao = dt.Rows[0]["Descricao"].ToString()!,
                        Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (int)dt.Rows[0]["Ano"],
                        Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (int)dt.Rows[0]["Mes"],
                        NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString()!,
                        Arquivo = dt.Rows[0]["Arquivo"].ToString()!,
                        Cadastro = dt.Rows[0]["Cadastro"].ToString()!,
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        Cancelado = (bool)dt.Rows[0]["Cancelado"],
                        CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int)dt.Rows[0]["CanceladoID"],
                        DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataCancelado"],
                        Cancelador = dt.Rows[0]["Cancelador"].ToString()!,
                        Aprovada = (bool)dt.Rows[0]["Aprovada"],
                        AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (int)dt.Rows[0]["AprovadaID"],
                        DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime)dt.Rows[0]["DataAprovada"],
                    };
                    return objVL;
                }
            }
            return null;
        }

        /// <summary>
        /// Aggregates a company's imported invoice items issued in one month into rows for the DICI
        /// file. Inicio is compared with the month and Fim with the year of DataEmissao, so Inicio
        /// 3 selects March of year Fim. Returns null, not an empty list, when the query fails or
        /// nothing matches.
        /// </summary>
        public List<DICI>? SelectByDICIPeriodoEmissao(int Inicio, int Fim, int EmpresaID) {
            List<DICI> Dicis = new List<DICI>();

            // Items need GrupoSiciBanda above 0, and invoices must be uncancelled with a
            // TipoUtilizacao other than 1. CodIBGE is looked up by the invoice's city name and
            // state. TipoEmpresa strips '-', '.', '/' and spaces from CNPJCPF: 123.456.789-09
            // leaves 11 characters and gives PF, and any other length gives PJ. When
            // GrupoSiciBanda is 1, QtdeSiciBanda is divided by 1000, so 500 becomes 0.5.
            // QtdeAcessos sums QtdeContratada per grouped combination.
            var SQL = $@"
            SELECT e.CNPJ, 
                   (SELECT mu.Codigo FROM Municipios mu WHERE mu.Nome = nf.Cidade AND mu.UFSigla = nf.Estado) AS CodIBGE,
	               CASE WHEN LEN(REPLACE(REPLACE(REPLACE(REPLACE(NF.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN 'PF' ELSE 'PJ' END AS TipoEmpresa,
	               CASE nfi.GrupoDiciTipoAtendimento
			            WHEN 0 THEN '0'
                        WHEN 1 THEN 'URBANO'
                        WHEN 2 THEN 'RURAL'
	               END AS GrupoDiciTipoAtendimento, 
	               CASE nfi.GrupoDiciMeioAcesso
			            WHEN 0 THEN '0'
			            WHEN 1 THEN 'cabo_coaxial'
                        WHEN 2 THEN 'cabo_metalico'
                        WHEN 3 THEN 'satelite'
                        WHEN 4 THEN 'radio'
                        WHEN 5 THEN 'fibra'
	               END AS GrupoDiciMeioAcesso, 
	               CASE nfi.GrupoDiciTipoProduto
			            WHEN 0 THEN '0'
			            WHEN 1 THEN 'internet'
                        WHEN 2 THEN 'linha_dedicada'
                        WHEN 3 THEN 'm2m'
                        WHEN 4 THEN 'outros'
	               END AS GrupoDiciTipoProduto,
	               nfi.GrupoDiciTipoTecnologia,
	               CASE nfi.GrupoSiciBanda
			            WHEN 1 THEN CAST(nfi.QtdeSiciBanda AS float) / 1000
			            ELSE nfi.QtdeSiciBanda
	               END AS QtdeSiciBanda,
	               SUM(nfi.QtdeContratada) AS QtdeAcessos
            FROM Empresas e
            INNER JOIN NFModelo2122_Importada nf ON nf.EmpresaID = e.EmpresaID
            INNER JOIN NFModelo2122_Importada_Itens nfi ON nf.NotaFiscalID = nfi.NotaFiscalID
            WHERE e.EmpresaID = @EmpresaID and (month(nf.DataEmissao) = @Inicio AND year(nf.DataEmissao) = @Fim) AND nfi.GrupoSiciBanda > 0 
			AND nf.Cancelado = 0 AND nf.TipoUtilizacao <> 1
            GROUP BY e.CNPJ, e.MunicipioID, nfi.GrupoDiciTipoAtendimento, nfi.GrupoDiciMeioAcesso, 
		             nfi.GrupoDiciTipoProduto, nfi.GrupoDiciTipoTecnologia, nfi.QtdeSiciBanda, nfi.GrupoSiciBanda,
		             nf.Cidade, nf.Estado, CASE WHEN LEN(REPLACE(REPLACE(REPLACE(REPLACE(NF.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN 'PF' ELSE 'PJ' END ";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    foreach (DataRow dr in dt.Rows) {
                        // TipoTecnologia is parsed as an integer and cast to DICI.ETipoTecnologia,
                        // so a NULL GrupoDiciTipoTecnologia, which reads as an empty string, makes
                        // int.Parse throw. Category codes outside the listed CASE values come back
                        // as NULL and become empty strings.
                        Dicis.Add(new DICI { 
                            CNPJ = dr["CNPJ"].ToString()!,
                            CodIBGE = dr["CodIBGE"].ToString()!,
                            TipoEmpresa = dr["TipoEmpresa"].ToString()!,
                            GrupoDiciTipoAtendimento = dr["GrupoDiciTipoAtendimento"].ToString()!,
                            GrupoDiciMeioAcesso = dr["GrupoDiciMeioAcesso"].ToString()!,
                            GrupoDiciTipoProduto = dr["GrupoDiciTipoProduto"].ToString()!,
                            TipoTecnologia = (DICI.ETipoTecnologia)int.Parse(dr["GrupoDiciTipoTecnologia"].ToString()!),
                            QtdeSiciBanda = decimal.Parse(dr["QtdeSiciBanda"].ToString()!),
                            QtdeAcessos = decimal.Parse(dr["QtdeAcessos"].ToString()!)
                        });
                    }
                    return Dicis;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the company's non-cancelled DICI records for one year and month; the count column
        /// is aliased DICIID. Returns 0 when the query fails.
        /// </summary>
        public int SelectByCountDICI(int EmpresaID, int Ano, int Mes) {
            string SQL = $@"
            SELECT       Count(DICIID) as DICIID FROM         NFModelo2122_DICI WITH (NOLOCK)
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) 
            AND (Cancelado = 0)";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    return int.Parse(dt.Rows[0]["DICIID"].ToString()!);
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns every full row whose XYZ column equals the given value, or null when there is no
        /// user, the query fails, or nothing matches.
        /// </summary>
        public List<NFModelo2122_DICIDados>? SelectListByXYZ(object XYZ) {
            if (_userBO == null) {
                return null;
            }

            string SQL = $@"
				SELECT 
				DICIID, GUID, EmpresaID, Descricao, Ano, Mes, NomeArquivo, Arquivo, CadastroID, DataCadastro, 
				Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_DICI WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = SQL;
            // SqlParameter infers the parameter type from the runtime type of the object passed
            // in.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
            ErrorComando objCM = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref objCM);
            if (objCM.Success) {
                if (dt != null && dt.Rows.Count > 0) {
                    List<NFModelo2122_DICIDados> Lista = new List<NFModelo2122_DICIDados>();
                    foreach (DataRow dr in dt.Rows) {
                        NFModelo2122_DICIDados objVL = new NFModelo2122_DICIDados();
                        objVL.DICIID = int.Parse(dr["DICIID"].ToString()!);
                        objVL.GUID = (Guid?)dr["GUID"];
                        objVL.EmpresaID = (int)dr["EmpresaID"];
                        objVL.Descricao = dr["Descricao"].ToString()!;
                        objVL.Ano = dr["Ano"].ToString() == "" ? null : (int)dr["Ano"];
                        objVL.Mes = dr["Mes"].ToString() == "" ? null : (int)dr["Mes"];
                        objVL.NomeArquivo = dr["NomeArquivo"].ToString()!;
                        objVL.Arquivo = dr["Arquivo"].ToString()!;
                        objVL.CadastroID = (int)dr["CadastroID"];
                        objVL.DataCadastro = (DateTime)dr["DataCadastro"];
                        objVL.Cancelado = (bool)dr["Cancelado"];
                        objVL.CanceladoID = dr["CanceladoID"].ToString() == "" ? null : (int)dr["CanceladoID"];
                        objVL.DataCancelado = dr["DataCancelado"].ToString() == "" ? null : (DateTime)dr["DataCancelado"];
                        objVL.Aprovada = (bool)dr["Aprovada"];
                        objVL.AprovadaID = dr["AprovadaID"].ToString() == "" ? null : (int)dr["AprovadaID"];
                        objVL.DataAprovada = dr["DataAprovada"].ToString() == "" ? null : (DateTime)dr["DataAprovada"];
                        Lista.Add(objVL);
                    }
                    return Lista;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlinks imported invoices from a DICI record. Normal status clears DICIID_Normal and
        /// every other status clears DICIID_Substituta, in both cases only where the column equals
        /// DICIId. Returns true when at least one invoice changed and false when no row was
        /// affected.
        /// </summary>
        public bool Update_NFModelo2122_Importada_DICIId_SetNUll(int DICIId, RegistroControle.eStatus Status) {
            string SQL = "";
            if (Status == RegistroControle.eStatus.Normal) {
                SQL = $"UPDATE NFModelo2122_Importada SET DICIID_Normal = NULL WHERE DICIID_Normal = @DICIID";
            }
            else {
                SQL = $"UPDATE NFModelo2122_Importada SET DICIID_Substituta = NULL WHERE DICIID_Substituta = @DICIID";
            }

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIID", DICIId));
            ErrorComando objCM = _cn.ExecutaComando();
            if (objCM.LinhasAfetadas > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Message for a deleted record; Nome X gives DICI 'X' excluído.
        /// </summary>
        private string getLogDelete(string Nome) {
            System.Text.StringBuilder sbLOG = new System.Text.StringBuilder();
            sbLOG.Append(strItem + " '" + Nome + "' excluído.");
            return sbLOG.ToString();
        }

        /// <summary>
        /// Message for an inserted record; Nome X gives DICI 'X' inserido.
        /// </summary>
        private string getLogInsert(string Nome) {
            System.Text.StringBuilder sbLOG = new System.Text.StringBuilder();
            sbLOG.Append(strItem + " '" + Nome + "' inserido.");
            return sbLOG.ToString();
        }

        /// <summary>
        /// Lists each changed field on its own line, old value then new. Ano and Mes compare as
        /// nullable ints, so null against a number counts as a change and prints as ''. Example:
        /// with Descricao X and Mes changed from 3 to 4, the header DICI 'X' alterado: is followed
        /// by Mes do dici alterado de '3' para '4'.
        /// </summary>
        private string getLogUpdate(NFModelo2122_DICIDados OLD, NFModelo2122_DICIDados NEW) {
            System.Text.StringBuilder sbLOG = new System.Text.StringBuilder();

            if (OLD.GUID != NEW.GUID) {
                sbLOG.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }
            if (OLD.Descricao != NEW.Descricao) {
                sbLOG.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }
            if (OLD.Ano != NEW.Ano) {
                sbLOG.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");
            }
            if (OLD.Mes != NEW.Mes) {
                sbLOG.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");
            }
            if (OLD.NomeArquivo != NEW.NomeArquivo) {
                sbLOG.Append("Nome do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");
            }
            if (OLD.Arquivo != NEW.Arquivo) {
                sbLOG.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");
            }
            // The header is prepended only when at least one line was written, so an unchanged
            // record yields an empty string.
            if (sbLOG.ToString() != "") {
                sbLOG.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }
            return sbLOG.ToString();
        }

        /// <summary>
        /// Cancelado true gives CANCELADO; false gives ATIVO.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado) {
            System.Text.StringBuilder sbLOG = new System.Text.StringBuilder();
            sbLOG.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");
            return sbLOG.ToString();
        }
        /// <summary>
        /// Aprovado true gives APROVADO; false gives NÃO APROVADO.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado) {
            System.Text.StringBuilder sbLOG = new System.Text.StringBuilder();
            sbLOG.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");
            return sbLOG.ToString();
        }
    }
}
