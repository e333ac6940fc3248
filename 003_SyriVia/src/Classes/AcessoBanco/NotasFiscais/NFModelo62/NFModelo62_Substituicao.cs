/*
 * Reads and writes rows of the NFModelo62_Substituicao table for one user context, and adds an
 * entry to Logs after each insert, update or delete that succeeds. Every public method first
 * checks that a UsuarioBO was given to the constructor. Without one, the write methods return a
 * failed ErrorComando with LinhasAfetadas -1 and the read methods return null. All methods share
 * the one Connection built in the constructor: each sets its ComandoSQL text and adds parameters
 * before running it. Delete and Update first load the stored row, so the log text can name it or
 * list what changed, and Insert reads back the generated ID and GUID.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using NFModelo62_SubstituicaoDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Data access for the substitution rows. It is instantiated per user and works on the data
    /// object aliased as NFModelo62_SubstituicaoDados.
    /// </summary>
    public class NFModelo62_Substituicao
    {
        /// <summary>
        /// One command object shared by every method of the instance, including the nested reads
        /// made by Delete (SelectByGUID) and Update (SelectByID). Each call replaces CommandText
        /// and appends to the same Parameters collection.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Gates every method, since null means nothing runs. EmpresaID filters the reads and fills
        /// the log's company; UserID becomes CadastroID on insert and in the log.
        /// </summary>
        UsuarioBO _userBO;
        private long _iD;
        /// <summary>
        /// ID returned by the most recent Insert on this instance. Insert sets it to 0 before
        /// running, so it stays 0 when no ID comes back.
        /// </summary>
        public long _ID
        {
            get
            {
                return _iD;
            }
            set
            {
                _iD = value;
            }
        }
        /// <summary>
        /// Used as both Tabela and Tela in every log record, and as the prefix of every log
        /// message.
        /// </summary>
        string strItem = "NFModelo62_Substituicao";

        /// <summary>
        /// userBO is optional. An instance built without it can only return failure results or
        /// null.
        /// </summary>
        public NFModelo62_Substituicao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes the row with this GUID. The row is read first, because after the DELETE its ID
        /// can no longer be looked up for the log. Any exception while writing the log is
        /// swallowed, so the caller always gets the ErrorComando of the delete itself.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var obj = SelectByGUID(GUID);

                // When no row has this GUID, obj is null and the ID text is null, which
                // concatenates as nothing. The message then reads "NFModelo62_Substituicao ''
                // excluído."
                string getLog = getLogDelete(obj?.ID.ToString());

                // Equality is symmetric, so "@GUID = GUID" matches the same rows as "GUID =
                // @GUID".
                var query = $@"DELETE FROM NFModelo62_Substituicao WHERE @GUID = GUID";

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = _cn.ExecutaComando(false);

                // The log is written only when at least one row was removed. An unknown GUID
                // affects 0 rows and returns the result without logging.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        // The writer object (logsAcessoBanco) persists a Classes.AcessoDados.Logs
                        // record filled from the user, the deleted row's ID and the message built
                        // above.
                        var logsAcessoBanco = new Logs();

                        Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = obj.ID;
                        logs.Tabela = strItem;
                        logs.Tela = strItem;
                        logs.Log = getLog;
                        logsAcessoBanco.Insert(logs);
                    }
                    catch
                    {
                        // sem necessidade de tratamento de erro
                    }
                }

                return error;
            }
            else
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Inserts a new row and writes the database-assigned ID and GUID back into classe and _ID.
        /// The statement returns a result set through OUTPUT, so it runs through ExecutaSelect
        /// rather than ExecutaComando.
        /// </summary>
        public ErrorComando Insert(NFModelo62_SubstituicaoDados classe)
        {
            if (_userBO != null)
            {
                // The message is built before the insert, from whatever ID classe holds at this
                // point. The generated ID goes only into the log's IDTabela further down.
                var getLog = getLogInsert(classe.ID.ToString());

                // ID, GUID, DataCadastro and EmpresaID are not in the column list, so this
                // statement does not set them. OUTPUT INSERTED returns the ID and GUID the new row
                // received.
                _cn.ComandoSQL.CommandText = @"
					INSERT INTO NFModelo62_Substituicao 
					(NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @ChaveNFComOriginal_Sub, @GrupoNFModelo_Sub, @CNPJFiscal_Sub, @ModeloDocumento_Sub, @SerieDocumento_Sub, @NumeroDocumentoFiscal_Sub, @CompetenciaEmissao_Sub, @Hash115_Sub, @Motivo_Sub, @CadastroID)
					";

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                // A null string is stored as an empty string instead of NULL. Only
                // NumeroDocumentoFiscal_Sub keeps a real NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFComOriginal_Sub", classe.ChaveNFComOriginal_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoNFModelo_Sub", classe.GrupoNFModelo_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_Sub", classe.CNPJFiscal_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloDocumento_Sub", classe.ModeloDocumento_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieDocumento_Sub", classe.SerieDocumento_Sub ?? string.Empty));
                // The cast to object lets ?? mix the nullable int with DBNull.Value. SqlClient
                // treats a null parameter Value as a parameter that was not supplied, so
                // DBNull.Value is needed to send SQL NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumentoFiscal_Sub", (object)classe.NumeroDocumentoFiscal_Sub ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaEmissao_Sub", classe.CompetenciaEmissao_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Hash115_Sub", classe.Hash115_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo_Sub", classe.Motivo_Sub ?? string.Empty));
                // CadastroID always comes from the current user, never from classe. The Int64 cast
                // makes it a bigint parameter.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (Int64)_userBO.UserID.Value));

                _iD = 0;

                ErrorComando error = new ErrorComando();
                DataTable dtRetorno = _cn.ExecutaSelect(ref error);

                // The insert counts as successful only if at least one row came back. Row 0 holds
                // the new ID and GUID.
                if (error.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    // Parsing the text form of the value works whether the column arrives as a
                    // long or an int.
                    _iD = Int64.Parse(dtRetorno.Rows[0]["ID"].ToString());
                    classe.ID = Int64.Parse(dtRetorno.Rows[0]["ID"].ToString());
                    classe.GUID = Guid.Parse(dtRetorno.Rows[0]["GUID"].ToString());

                    try
                    {
                        var logsAcessoBanco = new Logs();

                        Classes.AcessoDados.Logs log = new Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ID;
                        log.Tabela = strItem;
                        log.Tela = strItem;
                        log.Log = getLog;
                        logsAcessoBanco.Insert(log);
                    }
                    catch
                    {
                        // sem necessidade de tratamento de erro
                    }
                }
                else if (error.Success)
                {
                    error.LinhasAfetadas = -1;
                    error.Success = false;
                    error.Mensagem = "O insert da substituição da NFCom não retornou o ID gerado.";
                }

                return error;
            }
            else
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Updates the row matched by classe.ID. Only the nine _Sub columns are written;
        /// NotaFiscalID, GUID, CadastroID and DataCadastro keep their stored values. The stored row
        /// is loaded first so that getLogUpdate can compare the old and new values.
        /// </summary>
        public ErrorComando Update(NFModelo62_SubstituicaoDados classe)
        {
            if (_userBO != null)
            {
                var obj = SelectByID(classe.ID);

                // If no row has this ID, the log text is empty. The UPDATE then affects 0 rows, so
                // nothing is logged.
                var getLog = obj != null ? getLogUpdate(obj, classe) : string.Empty;

                var query = $@"
						UPDATE NFModelo62_Substituicao SET 
						ChaveNFComOriginal_Sub = @ChaveNFComOriginal_Sub, 
						GrupoNFModelo_Sub = @GrupoNFModelo_Sub, 
						CNPJFiscal_Sub = @CNPJFiscal_Sub, 
						ModeloDocumento_Sub = @ModeloDocumento_Sub, 
						SerieDocumento_Sub = @SerieDocumento_Sub, 
						NumeroDocumentoFiscal_Sub = @NumeroDocumentoFiscal_Sub, 
						CompetenciaEmissao_Sub = @CompetenciaEmissao_Sub, 
						Hash115_Sub = @Hash115_Sub, 
						Motivo_Sub = @Motivo_Sub
						WHERE ID = @ID";

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFComOriginal_Sub", classe.ChaveNFComOriginal_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoNFModelo_Sub", classe.GrupoNFModelo_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_Sub", classe.CNPJFiscal_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloDocumento_Sub", classe.ModeloDocumento_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieDocumento_Sub", classe.SerieDocumento_Sub ?? string.Empty));
                // Same NULL handling as in Insert: a missing number is sent as DBNull.Value, not
                // as a null Value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumentoFiscal_Sub", (object?)classe.NumeroDocumentoFiscal_Sub ?? DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaEmissao_Sub", classe.CompetenciaEmissao_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Hash115_Sub", classe.Hash115_Sub ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Motivo_Sub", classe.Motivo_Sub ?? string.Empty));

                ErrorComando error = _cn.ExecutaComando(false);
                // SQL Server counts every matched row as affected, even one whose values did not
                // change. Saving an unchanged object therefore still writes a log entry, and its
                // text is the empty string that getLogUpdate returns when nothing differs.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        var logsAcessoBanco = new Logs();

                        Classes.AcessoDados.Logs log = new Classes.AcessoDados.Logs();
                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = obj.ID;
                        log.Tabela = strItem;
                        log.Tela = strItem;
                        log.Log = getLog;
                        logsAcessoBanco.Insert(log);
                    }
                    catch
                    {
                        // sem necessidade de tratamento de erro
                    }
                }

                return error;
            }
            else
                return new ErrorComando
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
        }

        /// <summary>
        /// Returns the raw DataTable of this company's rows with the highest ID first. The
        /// ErrorComando stays local, so the caller gets no error details.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                // string.Format with no arguments only returns the literal. "order by 1" sorts by
                // the first selected column, ID.
                var Query = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID, DataCadastro
				FROM NFModelo62_Substituicao WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc"
                );


                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                ErrorComando error = new ErrorComando();

                return _cn.ExecutaSelect(ref error);
            }
            else
                return null;
        }

        /// <summary>
        /// Server-side paging for a DataTables grid. It builds SQL from the column filters, sort
        /// and paging in datatable, maps the page rows to objects, and writes the totals back into
        /// datatable. It returns an empty list when the query fails or finds nothing.
        /// </summary>
        public List<NFModelo62_SubstituicaoDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<NFModelo62_SubstituicaoDados> Obj = new List<NFModelo62_SubstituicaoDados>();

                StringBuilder query = new StringBuilder();
                string IN_Ativo = "";

                // Optional Ativo filter. The search value is split on commas and trimmed, and only
                // entries that parse as long are kept, so only numbers are joined into the IN
                // list. For example "1, 0, x" becomes " AND Ativo in (1,0)". If no entry survives,
                // the filter is left out.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        IN_Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue(""));
                        IN_Ativo = string.Join(",", IN_Ativo.Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _)));
                    }
                }
                IN_Ativo = string.IsNullOrEmpty(IN_Ativo) ? "" : " AND Ativo in (" + IN_Ativo + ")";

                // The count and page queries share this text, so both apply the same filters. @ID
                // is matched as a text fragment: "12" matches IDs 12, 112 and 1203.
                var querySelect = @"       FROM NFModelo62_Substituicao WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + IN_Ativo + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

                // A recordsTotal of 0 means the total is not known yet, so it is counted into
                // @QuantidadeTotal with the same filters. Otherwise the caller's earlier total is
                // inlined as a literal and the count is skipped.
                if (datatable.recordsTotal == 0)
                {
                    query.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    query.AppendLine(querySelect + "); ");
                }

                // COUNT_BIG(1) OVER() runs before OFFSET/FETCH, so Resultados is the number of
                // matching rows across all pages, not just this page.
                query.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID, DataCadastro 
                ");

                query.AppendLine(querySelect);

                // Only the first sort entry is used. The client column name is mapped (GUID sorts
                // by ID) and checked against colunasValidas, falling back to ID, so only listed
                // names reach the SQL text. The direction is ASC only for "asc" in any letter
                // case, otherwise DESC.
                if (datatable.order.Count > 0)
                {
                    var Order = datatable.order[0];
                    var Column = datatable.columns[Order.column];
                    string Coluna = Column.data;
                    if (Column.data == "GUID")
                    {
                        Coluna = "ID";
                    }

                    var colunasValidas = new[] { "ID", "NotaFiscalID", "ChaveNFComOriginal_Sub", "GrupoNFModelo_Sub", "CNPJFiscal_Sub", "ModeloDocumento_Sub", "SerieDocumento_Sub", "NumeroDocumentoFiscal_Sub", "CompetenciaEmissao_Sub", "Hash115_Sub", "Motivo_Sub", "CadastroID", "DataCadastro", "Ativo" };
                    if (!colunasValidas.Contains(Coluna))
                    {
                        Coluna = "ID";
                    }
                    string Direcao = string.Equals(Order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                    query.AppendLine($"ORDER BY {Coluna} {Direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    query.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = query.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // @Start rows are skipped and @Length rows returned. For example start 20 and
                // length 10 give rows 21 to 30 of the sorted result.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? ""));
                // A null search value on the ID column becomes "". The LIKE then becomes '%%',
                // which matches every ID, because the parameter is never NULL.
                _cn.ComandoSQL.Parameters.AddWithValue("@ID", (datatable.columns.Find(x => x.data == "ID").search.value == null) ? "" : (datatable.columns.Find(x => x.data == "ID").search.value.Trim() ?? ""));

                ErrorComando error = new ErrorComando();
                DataTable Tabela = _cn.ExecutaSelect(ref error);

                if (error.Success && Tabela != null && Tabela.Rows.Count > 0)
                {
                    // Each row becomes one data object. A NULL NumeroDocumentoFiscal_Sub turns
                    // into the empty string through ToString and maps to null; any other value is
                    // unboxed as Int32.
                    foreach (DataRow Dr in Tabela.Rows)
                    {
                        NFModelo62_SubstituicaoDados o = new NFModelo62_SubstituicaoDados();
                        o.ID = Int64.Parse(Dr["ID"].ToString());
                        o.GUID = (Guid)Dr["GUID"];
                        o.NotaFiscalID = (Int64)Dr["NotaFiscalID"];
                        o.ChaveNFComOriginal_Sub = Dr["ChaveNFComOriginal_Sub"].ToString();
                        o.GrupoNFModelo_Sub = Dr["GrupoNFModelo_Sub"].ToString();
                        o.CNPJFiscal_Sub = Dr["CNPJFiscal_Sub"].ToString();
                        o.ModeloDocumento_Sub = Dr["ModeloDocumento_Sub"].ToString();
                        o.SerieDocumento_Sub = Dr["SerieDocumento_Sub"].ToString();
                        o.NumeroDocumentoFiscal_Sub = Dr["NumeroDocumentoFiscal_Sub"].ToString() == "" ? (Nullable<int>)null : (Int32)Dr["NumeroDocumentoFiscal_Sub"];
                        o.CompetenciaEmissao_Sub = Dr["CompetenciaEmissao_Sub"].ToString();
                        o.Hash115_Sub = Dr["Hash115_Sub"].ToString();
                        o.Motivo_Sub = Dr["Motivo_Sub"].ToString();
                        o.CadastroID = (Int32)Dr["CadastroID"];
                        o.DataCadastro = (DateTime)Dr["DataCadastro"];

                        Obj.Add(o);
                    }

                    // Every row carries the same QuantidadeTotal and Resultados, so row 0 is
                    // enough. Storing recordsTotal lets the next request skip the COUNT query.
                    // When no rows come back, both values keep what the caller sent.
                    datatable.recordsTotal = Tabela.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    datatable.recordsFiltered = Tabela.Rows[0]["Resultados"].GetValue(0L);
                }

                return Obj;
            }
            else
                return null;

        }

        /// <summary>
        /// Loads one row by ID. It returns null when the user is missing, the query fails or no row
        /// matches, and Update relies on that null.
        /// </summary>
        public NFModelo62_SubstituicaoDados SelectByID(Int64 ID)
        {
            if (_userBO != null)
            {
                var query = $@"
				SELECT ID, GUID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID, DataCadastro 
			    FROM NFModelo62_Substituicao WITH (NOLOCK)  
				WHERE ID = @ID";

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                ErrorComando error = new ErrorComando();
                DataTable dtRetorno = _cn.ExecutaSelect(ref error);

                if (error.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    // ID and GUID are parsed from their text form. A NULL
                    // NumeroDocumentoFiscal_Sub shows as the empty string through ToString, which
                    // is the test for mapping it to null.
                    NFModelo62_SubstituicaoDados obj = new NFModelo62_SubstituicaoDados()
                    {
                        ID = Int64.Parse(dtRetorno.Rows[0]["ID"].ToString()),
                        GUID = Guid.Parse(dtRetorno.Rows[0]["GUID"].ToString()),
                        NotaFiscalID = (Int64)dtRetorno.Rows[0]["NotaFiscalID"],
                        ChaveNFComOriginal_Sub = dtRetorno.Rows[0]["ChaveNFComOriginal_Sub"].ToString(),
                        GrupoNFModelo_Sub = dtRetorno.Rows[0]["GrupoNFModelo_Sub"].ToString(),
                        CNPJFiscal_Sub = dtRetorno.Rows[0]["CNPJFiscal_Sub"].ToString(),
                        ModeloDocumento_Sub = dtRetorno.Rows[0]["ModeloDocumento_Sub"].ToString(),
                        SerieDocumento_Sub = dtRetorno.Rows[0]["SerieDocumento_Sub"].ToString(),
                        NumeroDocumentoFiscal_Sub = dtRetorno.Rows[0]["NumeroDocumentoFiscal_Sub"].ToString() == "" ? (Nullable<int>)null : (Int32)dtRetorno.Rows[0]["NumeroDocumentoFiscal_Sub"],
                        CompetenciaEmissao_Sub = dtRetorno.Rows[0]["CompetenciaEmissao_Sub"].ToString(),
                        Hash115_Sub = dtRetorno.Rows[0]["Hash115_Sub"].ToString(),
                        Motivo_Sub = dtRetorno.Rows[0]["Motivo_Sub"].ToString(),
                        CadastroID = (Int32)dtRetorno.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dtRetorno.Rows[0]["DataCadastro"]
                    };

                    return obj;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads one row by GUID, with the same null cases and mapping as SelectByID. Here the GUID
        /// is unboxed directly, and Delete uses this to find the ID for its log.
        /// </summary>
        public NFModelo62_SubstituicaoDados SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var query = $@"
				SELECT ID, GUID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID, DataCadastro 
				FROM NFModelo62_Substituicao WITH (NOLOCK) 
				WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = new ErrorComando();
                DataTable dtRetorno = _cn.ExecutaSelect(ref error);

                if (error.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    NFModelo62_SubstituicaoDados obj = new NFModelo62_SubstituicaoDados()
                    {
                        ID = Int64.Parse(dtRetorno.Rows[0]["ID"].ToString()),
                        GUID = (Guid)dtRetorno.Rows[0]["GUID"],
                        NotaFiscalID = (Int64)dtRetorno.Rows[0]["NotaFiscalID"],
                        ChaveNFComOriginal_Sub = dtRetorno.Rows[0]["ChaveNFComOriginal_Sub"].ToString(),
                        GrupoNFModelo_Sub = dtRetorno.Rows[0]["GrupoNFModelo_Sub"].ToString(),
                        CNPJFiscal_Sub = dtRetorno.Rows[0]["CNPJFiscal_Sub"].ToString(),
                        ModeloDocumento_Sub = dtRetorno.Rows[0]["ModeloDocumento_Sub"].ToString(),
                        SerieDocumento_Sub = dtRetorno.Rows[0]["SerieDocumento_Sub"].ToString(),
                        NumeroDocumentoFiscal_Sub = dtRetorno.Rows[0]["NumeroDocumentoFiscal_Sub"].ToString() == "" ? (Nullable<int>)null : (Int32)dtRetorno.Rows[0]["NumeroDocumentoFiscal_Sub"],
                        CompetenciaEmissao_Sub = dtRetorno.Rows[0]["CompetenciaEmissao_Sub"].ToString(),
                        Hash115_Sub = dtRetorno.Rows[0]["Hash115_Sub"].ToString(),
                        Motivo_Sub = dtRetorno.Rows[0]["Motivo_Sub"].ToString(),
                        CadastroID = (Int32)dtRetorno.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dtRetorno.Rows[0]["DataCadastro"]
                    };

                    return obj;
                }
                else
                    return null;
            }
            else
                return null;
        }

        public List<NFModelo62_SubstituicaoDados> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var query = $@"
				SELECT ID, GUID, NotaFiscalID, ChaveNFComOriginal_Sub, GrupoNFModelo_Sub, CNPJFiscal_Sub, ModeloDocumento_Sub, SerieDocumento_Sub, NumeroDocumentoFiscal_Sub, CompetenciaEmissao_Sub, Hash115_Sub, Motivo_Sub, CadastroID, DataCadastro, 
			    FROM NFModelo62_Substituicao WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

                _cn.ComandoSQL.CommandText = query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                ErrorComando error = new ErrorComando();
                DataTable dtRetorno = _cn.ExecutaSelect(ref error);

                if (error.Success && dtRetorno != null && dtRetorno.Rows.Count > 0)
                {
                    var lista = new List<NFModelo62_SubstituicaoDados>();
                    foreach (DataRow dr in dtRetorno.Rows)
                    {
                        NFModelo62_SubstituicaoDados obj = new NFModelo62_SubstituicaoDados()
                        {
                            ID = Int64.Parse(dr["ID"].ToString()),
                            GUID = (Guid)dr["GUID"],
                            NotaFiscalID = (Int64)dr["NotaFiscalID"],
                            ChaveNFComOriginal_Sub = dr["ChaveNFComOriginal_Sub"].ToString(),
                            GrupoNFModelo_Sub = dr["GrupoNFModelo_Sub"].ToString(),
                            CNPJFiscal_Sub = dr["CNPJFiscal_Sub"].ToString(),
                            ModeloDocumento_Sub = dr["ModeloDocumento_Sub"].ToString(),
                            SerieDocumento_Sub = dr["SerieDocumento_Sub"].ToString(),
                            NumeroDocumentoFiscal_Sub = dr["NumeroDocumentoFiscal_Sub"].ToString() == "" ? (Nullable<int>)null : (Int32)dr["NumeroDocumentoFiscal_Sub"],
                            CompetenciaEmissao_Sub = dr["CompetenciaEmissao_Sub"].ToString(),
                            Hash115_Sub = dr["Hash115_Sub"].ToString(),
                            Motivo_Sub = dr["Motivo_Sub"].ToString(),
                            CadastroID = (Int32)dr["CadastroID"],
                            DataCadastro = (DateTime)dr["DataCadastro"]
                        };

                        lista.Add(obj);
                    }
                    return lista;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Nome is the row ID as text. With ID 7 the result is "NFModelo62_Substituicao '7'
        /// excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder Insert = new StringBuilder();

            Insert.Append(strItem + " '" + Nome + "' excluído.");

            return Insert.ToString();
        }

        /// <summary>
        /// Same pattern as the delete message. With Nome "0" the result is "NFModelo62_Substituicao
        /// '0' inserido."
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder Insert = new StringBuilder();

            Insert.Append(strItem + " '" + Nome + "' inserido.");

            return Insert.ToString();
        }

        /// <summary>
        /// Compares OLD and NEW field by field and adds one line per difference. For example,
        /// Motivo_Sub changing from "A" to "B" on ID 5 gives "NFModelo62_Substituicao '5'
        /// alterado:\nMotivo_Sub do nfmodelo62_substituicao alterado de 'A' para 'B'.\n". When
        /// nothing differs, it returns "".
        /// </summary>
        private string getLogUpdate(NFModelo62_SubstituicaoDados OLD, NFModelo62_SubstituicaoDados NEW)
        {
            StringBuilder Update = new StringBuilder();

            // GUID, NotaFiscalID, CadastroID and DataCadastro are compared too, even though Update
            // does not write them. For these fields the text reflects the caller's object rather
            // than what the UPDATE stored.
            if (OLD.GUID != NEW.GUID)
            {
                Update.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
            }

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                Update.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }

            if (OLD.ChaveNFComOriginal_Sub != NEW.ChaveNFComOriginal_Sub)
            {
                Update.Append("ChaveNFComOriginal_Sub do " + strItem.ToLower() + " alterado de '" + OLD.ChaveNFComOriginal_Sub + "' para '" + NEW.ChaveNFComOriginal_Sub + "'.\n");
            }

            if (OLD.GrupoNFModelo_Sub != NEW.GrupoNFModelo_Sub)
            {
                Update.Append("GrupoNFModelo_Sub do " + strItem.ToLower() + " alterado de '" + OLD.GrupoNFModelo_Sub + "' para '" + NEW.GrupoNFModelo_Sub + "'.\n");
            }

            if (OLD.CNPJFiscal_Sub != NEW.CNPJFiscal_Sub)
            {
                Update.Append("CNPJFiscal_Sub do " + strItem.ToLower() + " alterado de '" + OLD.CNPJFiscal_Sub + "' para '" + NEW.CNPJFiscal_Sub + "'.\n");
            }

            if (OLD.ModeloDocumento_Sub != NEW.ModeloDocumento_Sub)
            {
                Update.Append("ModeloDocumento_Sub do " + strItem.ToLower() + " alterado de '" + OLD.ModeloDocumento_Sub + "' para '" + NEW.ModeloDocumento_Sub + "'.\n");
            }

            if (OLD.SerieDocumento_Sub != NEW.SerieDocumento_Sub)
            {
                Update.Append("SerieDocumento_Sub do " + strItem.ToLower() + " alterado de '" + OLD.SerieDocumento_Sub + "' para '" + NEW.SerieDocumento_Sub + "'.\n");
            }

            // For the nullable int, null equals null. A null value prints as '' because
            // Nullable.ToString returns an empty string for no value.
            if (OLD.NumeroDocumentoFiscal_Sub != NEW.NumeroDocumentoFiscal_Sub)
            {
                Update.Append("NumeroDocumentoFiscal_Sub do " + strItem.ToLower() + " alterado de '" + OLD.NumeroDocumentoFiscal_Sub.ToString() + "' para '" + NEW.NumeroDocumentoFiscal_Sub.ToString() + "'.\n");
            }

            if (OLD.CompetenciaEmissao_Sub != NEW.CompetenciaEmissao_Sub)
            {
                Update.Append("CompetenciaEmissao_Sub do " + strItem.ToLower() + " alterado de '" + OLD.CompetenciaEmissao_Sub + "' para '" + NEW.CompetenciaEmissao_Sub + "'.\n");
            }

            if (OLD.Hash115_Sub != NEW.Hash115_Sub)
            {
                Update.Append("Hash115_Sub do " + strItem.ToLower() + " alterado de '" + OLD.Hash115_Sub + "' para '" + NEW.Hash115_Sub + "'.\n");
            }

            if (OLD.Motivo_Sub != NEW.Motivo_Sub)
            {
                Update.Append("Motivo_Sub do " + strItem.ToLower() + " alterado de '" + OLD.Motivo_Sub + "' para '" + NEW.Motivo_Sub + "'.\n");
            }

            if (OLD.CadastroID != NEW.CadastroID)
            {
                Update.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
            }

            // DateTime.ToString uses the current culture's format, so the text of this line
            // depends on the server's culture settings.
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                Update.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
            }

            // The header naming the row goes at position 0, and only when at least one field
            // differed. Otherwise the empty string is returned.
            if (Update.ToString() != "")
            {
                Update.Insert(0, strItem + " '" + NEW.ID.ToString() + "' alterado:\n");
            }

            return Update.ToString();
        }
    }
}
