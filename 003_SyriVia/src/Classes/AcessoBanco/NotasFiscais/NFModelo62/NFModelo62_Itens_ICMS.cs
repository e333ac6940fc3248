/*
 * Reads and writes rows of the NFModelo62_Itens_ICMS table, which holds the ICMS tax figures of an
 * invoice item, and turns each row into an NFModelo62_Itens_ICMSBO object. Every public operation
 * first checks the UsuarioBO given to the constructor; without it, writes return a failed
 * ErrorComando and reads return null. Each operation builds its SQL on the command held by the
 * shared Connection in _cn, adds parameters, and runs it through ExecutaComando or ExecutaSelect.
 * Insert, Update, Update_Itens_ICMS and Delete then write an audit entry through Logs, using text
 * built by the private getLog helpers. The entry goes in only after the database change succeeded,
 * and a failure while writing it is swallowed.
 */
using SyriVia.Enuns;
using System;
using System.Data;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using System.Data.SqlClient;
using System.Collections.Generic;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using System.Text;
using System.Linq;
using NFModelo62_Itens_ICMSBO = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS;
using LogsBO = SyriVia.Classes.AcessoDados.Logs;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Data-access class for ICMS rows of model 62 invoice items. It shares its name with the
    /// business object, which is why that type is aliased to NFModelo62_Itens_ICMSBO in the using
    /// list.
    /// </summary>
    public class NFModelo62_Itens_ICMS
    {
        /// <summary>
        /// The one Connection this instance uses for every query. Its ComandoSQL command is reused
        /// across calls, so each method sets CommandText and adds its own parameters before it
        /// executes.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// The caller's user. It gates every public method, and it supplies EmpresaID for tenant
        /// filtering and UserID for CadastroID and the audit entries. Both are read through .Value,
        /// so they must hold values whenever they are used.
        /// </summary>
        SyriVia.BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID generated by the last successful Insert. Insert resets it to 0 first, so it
        /// stays 0 when the insert fails.
        /// </summary>
        long _iD;

        /// <summary>
        /// Exposes _iD so a caller can read the new row's ID after Insert. Setting it has no effect
        /// on the database.
        /// </summary>
        public long _ID
        {
            get { return _iD; }
            set { _iD = value; }
        }
        /// <summary>
        /// Label used in every audit text. getLogUpdate writes it in lower case inside each field
        /// line, while the header and the other helpers keep its original case.
        /// </summary>
        String strItem = "NFModelo62_Itens_ICMS";

        /// <summary>
        /// Whitelist of column names that may appear in the ORDER BY of SelectDataToDatatable. The
        /// name is concatenated into the SQL rather than passed as a parameter, so only entries
        /// found here (compared case-insensitively) are ever emitted; anything else falls back to
        /// ID.
        /// </summary>
        static readonly HashSet<string> ColunasOrdenacao = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ID", "NFItenID", "NotaFiscalID", "Tipo", "CST", "Aliquota", "ReducaoBaseCalculo", "BaseCalculo", "Valor", "PercReducaoBase",
            "AliquotaCreditoSimplesNacional", "ValorCreditoSimplesNacional", "ICMSDeson", "MotivoDeson", "ValorICMSOperacao",
            "PercentualDiferimento", "ValoICMSDiferido", "Base_FCP", "Aliquota_FCP", "Valor_FCP", "Base_FCP_Ret", "Aliquota_FCP_Ret",
            "Valor_FCP_Ret", "CodBeneficioFiscal"
        };

        /// <summary>
        /// Creates a fresh Connection per instance. userBO may be omitted, but then every public
        /// method returns a failure result or null without touching the database.
        /// </summary>
        public NFModelo62_Itens_ICMS(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes one row by primary key and returns the ErrorComando from ExecutaComando
        /// unchanged. The current row is read first with SelectByID, and its ID becomes the log's
        /// IDTabela; the text is built from the ID argument, so ID 42 gives "NFModelo62_Itens_ICMS
        /// '42' excluído.".
        /// </summary>
        public ErrorComando Delete(long ID)
        {
            if (_userBO != null)
            {
                // Log
                var oldData = SelectByID(ID);
                // The audit text is prepared before the DELETE runs, while the ID is at hand, but
                // it is stored only if rows were affected.
                var itemLog = getLogDelete(ID.ToString());

                // The predicate is written as @ID = ID, which is equivalent to ID = @ID.
                // string.Format has no placeholders here, so the literal passes through unchanged.
                var cmd = string.Format(@"DELETE FROM NFModelo62_Itens_ICMS WHERE @ID = ID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                // ExecutaComando reports success and the affected row count; that count, not
                // Success, decides whether the deletion is logged.
                var retorno = _cn.ExecutaComando();

                // Zero affected rows means no row had that ID, so nothing is logged and the result
                // is returned with its count of 0.
                if (retorno.LinhasAfetadas > 0)
                    // Insere o Log
                    try
                    {
                        // The audit entry goes through a separate Logs instance, not through _cn.
                        // The empty catch ensures a logging failure never changes the result
                        // returned for the delete.
                        Logs _logCN = new Logs();
                        LogsBO _log = new LogsBO();
                        // EmpresaID and UserID are nullable and read with .Value. Inside this try,
                        // a missing value only causes the log to be skipped.
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        // Uses the ID read before deletion. If SelectByID returned null, the
                        // dereference throws inside the try, and the delete result is still
                        // returned with no log written.
                        _log.IDTabela = oldData.ID;
                        _log.Tabela = "NFModelo62_Itens_ICMS";
                        _log.Tela = "NFModelo62_Itens_ICMS";
                        _log.Log = itemLog;
                        _logCN.Insert(_log);
                    }
                    catch
                    { 
                    }
                // Returned whether or not the log was written, so callers see only the database
                // outcome.
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Inserts one row and, on success, writes the generated ID and GUID back into the object
        /// passed in and into _iD. The returned ErrorComando is the one filled by ExecutaSelect,
        /// with Success forced to false if the result set is not exactly one row.
        /// </summary>
        public ErrorComando Insert(NFModelo62_Itens_ICMSBO classe)
        {
            // Without a user there is no CadastroID for the row and no company for the log, so the
            // insert is refused with LinhasAfetadas = -1.
            if (_userBO != null)
            {
                // Log
                var itemLog = getLogInsert(classe.ID.ToString());

                // SET NOCOUNT ON suppresses row-count messages. OUTPUT INTO @Inserted captures the
                // ID and GUID generated by the database, and the final SELECT returns them as a
                // single row that ExecutaSelect reads back. GUID is not in the column list, so its
                // value comes from the table itself.
                var cmd = string.Format(@"SET NOCOUNT ON;
                                    DECLARE @Inserted TABLE (ID BIGINT, GUID UNIQUEIDENTIFIER);
                                    INSERT INTO NFModelo62_Itens_ICMS
									(NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal, CadastroID) 
									OUTPUT INSERTED.ID, INSERTED.GUID INTO @Inserted
									VALUES 
									(@NFItenID, @NotaFiscalID, @Tipo, @CST, @Aliquota, @ReducaoBaseCalculo, @BaseCalculo, @Valor, @PercReducaoBase, @AliquotaCreditoSimplesNacional, @ValorCreditoSimplesNacional, @ICMSDeson, @MotivoDeson, @ValorICMSOperacao, @PercentualDiferimento, @ValoICMSDiferido, @Base_FCP, @Aliquota_FCP, @Valor_FCP, @Base_FCP_Ret, @Aliquota_FCP_Ret, @Valor_FCP_Ret, @CodBeneficioFiscal, @CadastroID);
                                    SELECT ID, GUID FROM @Inserted;");

                // NFItenID and NotaFiscalID are set only here. Neither update method writes them,
                // so a row stays tied to the item and invoice it was created with.
                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", classe.NFItenID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculo", classe.ReducaoBaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBase", classe.PercReducaoBase));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCreditoSimplesNacional", classe.ValorCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSDeson", classe.ICMSDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoDeson", classe.MotivoDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSOperacao", classe.ValorICMSOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDiferimento", classe.PercentualDiferimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValoICMSDiferido", classe.ValoICMSDiferido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP", classe.Base_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP", classe.Aliquota_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_Ret", classe.Base_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_Ret", classe.Aliquota_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                // A null CodBeneficioFiscal is stored as an empty string. Update and
                // Update_Itens_ICMS apply the same rule, so the column never receives NULL from
                // this class.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodBeneficioFiscal", classe.CodBeneficioFiscal ?? string.Empty));
                // The creator is always the current user, never a value taken from the object.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Cleared before executing so a stale ID from an earlier insert on this instance
                // cannot survive a failed one.
                _iD = 0;

                var erro = new ErrorComando();
                // The insert runs as a select because the statement returns the generated keys;
                // erro is filled in by reference.
                var dt = _cn.ExecutaSelect(ref erro);

                // Exactly one returned row is the success condition. Zero rows, or an error from
                // ExecutaSelect, fall to the else branch.
                if (erro.Success && dt != null && dt.Rows.Count == 1)
                {
                    // The ID is parsed from its string form into both _iD and the caller's object,
                    // so the caller sees the generated key without another query.
                    _iD = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    // A NULL GUID column becomes Guid.Empty rather than throwing, so classe.GUID
                    // is always assigned after a successful insert.
                    classe.GUID = dt.Rows[0]["GUID"] == DBNull.Value ? Guid.Empty : Guid.Parse(dt.Rows[0]["GUID"].ToString());

                    // Insere o Log
                    try
                    {
                        // Logged only after the keys are known, so IDTabela holds the new row's
                        // ID. Failures are swallowed as in Delete.
                        Logs _logCN = new Logs();
                        LogsBO _log = new LogsBO();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.ID;
                        _log.Tabela = "NFModelo62_Itens_ICMS";
                        _log.Tela = "NFModelo62_Itens_ICMS";
                        _log.Log = itemLog;
                        _logCN.Insert(_log);
                    }
                    catch
                    { 
                    }
                }
                else
                {
                    // Marks the result as failed even if ExecutaSelect reported success, for
                    // example when no row came back.
                    erro.Success = false;
                    // Keeps any message already set by ExecutaSelect and adds a generic one only
                    // when none exists.
                    if (string.IsNullOrWhiteSpace(erro.Mensagem))
                        erro.Mensagem = "O insert de ICMS não retornou exatamente um ID/GUID.";
                }
                // On success this is the ErrorComando from ExecutaSelect, with no count or message
                // added by this method.
                return erro;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Rewrites every tax column of one row, found by classe.ID, leaving NFItenID, NotaFiscalID
        /// and CadastroID untouched. The previous state is read first so the log can describe each
        /// field that changed.
        /// </summary>
        public ErrorComando Update(NFModelo62_Itens_ICMSBO classe)
        {
            if (_userBO != null)
            {
                // This read must happen before the UPDATE; once the statement runs, the old values
                // are gone and the diff in getLogUpdate would be empty.
                var oldData = SelectByID(classe.ID);
                // Log
                var itemLog = oldData != null ? getLogUpdate(oldData, classe) : string.Empty;

                // Every SET target has a matching parameter added below. Adding a column here
                // means adding both its parameter and, if it should be audited, a comparison in
                // getLogUpdate.
                var cmd = string.Format(@"
						UPDATE NFModelo62_Itens_ICMS SET 
						Tipo = @Tipo, 
						CST = @CST, 
						Aliquota = @Aliquota, 
						ReducaoBaseCalculo = @ReducaoBaseCalculo, 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						PercReducaoBase = @PercReducaoBase, 
						AliquotaCreditoSimplesNacional = @AliquotaCreditoSimplesNacional, 
						ValorCreditoSimplesNacional = @ValorCreditoSimplesNacional, 
						ICMSDeson = @ICMSDeson, 
						MotivoDeson = @MotivoDeson, 
						ValorICMSOperacao = @ValorICMSOperacao, 
						PercentualDiferimento = @PercentualDiferimento, 
						ValoICMSDiferido = @ValoICMSDiferido, 
						Base_FCP = @Base_FCP, 
						Aliquota_FCP = @Aliquota_FCP, 
						Valor_FCP = @Valor_FCP, 
						Base_FCP_Ret = @Base_FCP_Ret, 
						Aliquota_FCP_Ret = @Aliquota_FCP_Ret, 
						Valor_FCP_Ret = @Valor_FCP_Ret,
						CodBeneficioFiscal = @CodBeneficioFiscal
						WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = cmd;
                // The key comes from the object, so an object with ID 0 or an unknown ID updates
                // nothing and returns LinhasAfetadas = 0.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculo", classe.ReducaoBaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercReducaoBase", classe.PercReducaoBase));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorCreditoSimplesNacional", classe.ValorCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSDeson", classe.ICMSDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoDeson", classe.MotivoDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorICMSOperacao", classe.ValorICMSOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDiferimento", classe.PercentualDiferimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValoICMSDiferido", classe.ValoICMSDiferido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP", classe.Base_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP", classe.Aliquota_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP_Ret", classe.Base_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP_Ret", classe.Aliquota_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP_Ret", classe.Valor_FCP_Ret));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodBeneficioFiscal", classe.CodBeneficioFiscal ?? string.Empty));

                // The affected-row count decides logging, just as in Delete.
                var retorno = _cn.ExecutaComando();

                if (retorno.LinhasAfetadas > 0)
                    // Insere o Log
                    try
                    {
                        Logs _logCN = new Logs();
                        LogsBO _log = new LogsBO();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        // oldData is non-null whenever rows were affected, because the row existed
                        // when it was read just before the update.
                        _log.IDTabela = oldData.ID;
                        _log.Tabela = "NFModelo62_Itens_ICMS";
                        _log.Tela = "NFModelo62_Itens_ICMS";
                        _log.Log = itemLog;
                        _logCN.Insert(_log);
                    }
                    catch
                    { 
                    }
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Partial update that writes only CST, the ICMS and FCP rate, base and value columns,
        /// ICMSDeson and CodBeneficioFiscal. The other tax columns keep their stored values even if
        /// the object carries different ones. It uses the same read-diff-log flow as Update.
        /// </summary>
        public ErrorComando Update_Itens_ICMS(NFModelo62_Itens_ICMSBO classe)
        {
            if (_userBO != null)
            {
                var oldData = SelectByID(classe.ID);
                // Log
                var itemLog = oldData != null ? getLogUpdate(oldData, classe) : string.Empty;

                // Only these ten columns change; Tipo, the Simples Nacional credit fields,
                // MotivoDeson, the deferral fields and the retained FCP fields are not part of
                // this statement.
                var cmd = string.Format(@"
						UPDATE NFModelo62_Itens_ICMS SET 
						CST = @CST, 
						Aliquota = @Aliquota, 
						ReducaoBaseCalculo = @ReducaoBaseCalculo, 
						BaseCalculo = @BaseCalculo, 
						Valor = @Valor, 
						Base_FCP = @Base_FCP, 
						Aliquota_FCP = @Aliquota_FCP, 
						Valor_FCP = @Valor_FCP,
						ICMSDeson = @ICMSDeson,
						CodBeneficioFiscal = @CodBeneficioFiscal                        
						WHERE ID = @ID");

                // The parameter set matches the shorter SET list exactly; extra parameters here
                // would be unused by the statement.
                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBaseCalculo", classe.ReducaoBaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BaseCalculo", classe.BaseCalculo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor", classe.Valor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Base_FCP", classe.Base_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota_FCP", classe.Aliquota_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_FCP", classe.Valor_FCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMSDeson", classe.ICMSDeson));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodBeneficioFiscal", classe.CodBeneficioFiscal ?? string.Empty));

                var retorno = _cn.ExecutaComando();

                // Logged under the same table and screen names as Update, so the audit trail does
                // not tell the two update paths apart.
                if (retorno.LinhasAfetadas > 0)
                    // Insere o Log
                    try
                    {
                        Logs _logCN = new Logs();
                        LogsBO _log = new LogsBO();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = oldData.ID;
                        _log.Tabela = "NFModelo62_Itens_ICMS";
                        _log.Tela = "NFModelo62_Itens_ICMS";
                        _log.Log = itemLog;
                        _logCN.Insert(_log);
                    }
                    catch
                    {
                    }
                return retorno;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Returns every row of the user's company as a raw DataTable, newest ID first, without
        /// mapping to objects. It returns null only when there is no user; otherwise it returns
        /// whatever ExecutaSelect gives, and the ErrorComando filled by that call is discarded.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                // order by 1 sorts by the first selected column, ID. NOLOCK reads without waiting
                // on locks held by other writers.
                var cmd = string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

                _cn.ComandoSQL.CommandText = cmd;
                // Passes the nullable EmpresaID itself rather than .Value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

                var erro = new ErrorComando();
                return _cn.ExecutaSelect(ref erro);
            }
            else
                return null;
        }

        /// <summary>
        /// Serves a paged, sorted and filtered grid request and returns one page of objects. It
        /// also writes the total and filtered counts back into the request object's recordsTotal
        /// and recordsFiltered. An empty page returns an empty list and leaves both counts as they
        /// were.
        /// </summary>
        public List<NFModelo62_Itens_ICMSBO> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<NFModelo62_Itens_ICMSBO> classe = new List<NFModelo62_Itens_ICMSBO>();
                var sb = new StringBuilder();

                // Optional filter on an Ativo column, built from that grid column's search value.
                string Ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    // Only comma-separated pieces that parse as int survive, trimmed and rejoined
                    // with commas. A search value of "1, x, 0" keeps "1" and "0" and becomes
                    // "1,0", so raw text never reaches the IN list.
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                        Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                }
                // Becomes " AND Ativo in (1,0)" for the example above, or nothing when no valid
                // number was given.
                Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

                // Shared FROM/WHERE text used both for the total count and for the page query, so
                // both apply the same company, Ativo and ID filters.
                string data = $@"       FROM NFModelo62_Itens_ICMS WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {Ativo}
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";

                // A recordsTotal of 0 means the caller has no count yet, so a COUNT_BIG over the
                // same filter is stored in @QuantidadeTotal ahead of the page query.
                if (datatable.recordsTotal == 0)
                {
                    sb.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    sb.AppendLine(data + "); ");
                }
                // When the total is already known, it is embedded as a number literal and the
                // extra count is skipped. COUNT_BIG(1) OVER() is computed before OFFSET/FETCH, so
                // every row of the page carries the full filtered count. For example, with 250
                // matches, start 20 and length 10, ten rows come back, each with Resultados = 250.
                sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal 
                ");
                // The same filter text follows the select list, so the page and the counts stay
                // consistent.
                sb.AppendLine(data);

                // Only the first sort instruction is honoured; further ones in the request are
                // ignored.
                if (datatable.order.Count > 0)
                {
                    var order = datatable.order[0];
                    // order.column is an index into the request's columns list, and data holds
                    // that column's field name.
                    Column column = datatable.columns[order.column];
                    string columnName = column.data;
                    // The grid may sort on GUID, but GUID is not in the whitelist, so it sorts by
                    // ID instead.
                    if(column.data == "GUID")
                        columnName = "ID";
                    // Any null or unknown name falls back to ID, so a request can never put
                    // arbitrary text after ORDER BY.
                    if (columnName == null || !ColunasOrdenacao.Contains(columnName))
                        columnName = "ID";
                    // Anything other than "asc" in any letter case becomes DESC, so only these two
                    // keywords are ever emitted.
                    string direction = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    // OFFSET/FETCH requires an ORDER BY, which is why both branches always emit
                    // one.
                    sb.AppendLine($@"ORDER BY {columnName} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a sort request, rows come out by the first column, ID, newest first.
                    sb.AppendLine(@"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }

                _cn.ComandoSQL.CommandText = sb.ToString();
                // AddWithValue infers the SQL types from the .NET values, here the nullable
                // EmpresaID and the paging integers.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                // start is a zero-based row offset and length is the page size; a page of 10
                // starting at row 20 returns rows 21 through 30 of the sorted result.
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search?.value?.Trim() ?? (string.IsNullOrEmpty(datatable.search?.value) ? "" : datatable.search.value.Trim()) ?? "");
                // Takes the trimmed search value of the grid column whose data is "ID". A null
                // search value becomes an empty string, which, with the LIKE above, applies no ID
                // filtering.
                _cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID").search.value?.Trim() ?? (string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "ID").search.value) ? "" : datatable.columns.Find(x => x.data == "ID").search.value.Trim()) ?? "");

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);

                // Counts are updated only when at least one row came back, since they are read
                // from the first row.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Each row maps to a new object using the same column-to-property rules as
                    // SelectByID.
                    foreach (DataRow dr in dt.Rows)
                    {
                        NFModelo62_Itens_ICMSBO classeBO = new NFModelo62_Itens_ICMSBO();
                        classeBO.ID = long.Parse(dr["ID"].ToString());
                        classeBO.NFItenID = (long)dr["NFItenID"];
                        classeBO.NotaFiscalID = (long)dr["NotaFiscalID"];
                        classeBO.Tipo = dr["Tipo"].ToString();
                        // CST is stored as an integer. Its text is parsed to int and cast to
                        // eTributacaoICMS, so a number without a named enum member still yields a
                        // value instead of throwing.
                        classeBO.CST = (eTributacaoICMS)int.Parse(dr["CST"].ToString());
                        // Direct casts assume non-null decimal columns; a DBNull value here would
                        // throw InvalidCastException and abort the whole page.
                        classeBO.Aliquota = (decimal)dr["Aliquota"];
                        classeBO.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                        classeBO.BaseCalculo = (decimal)dr["BaseCalculo"];
                        classeBO.Valor = (decimal)dr["Valor"];
                        classeBO.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                        classeBO.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                        classeBO.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                        classeBO.ICMSDeson = (decimal)dr["ICMSDeson"];
                        classeBO.MotivoDeson = dr["MotivoDeson"].ToString();
                        classeBO.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                        classeBO.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                        classeBO.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                        classeBO.Base_FCP = (decimal)dr["Base_FCP"];
                        classeBO.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                        classeBO.Valor_FCP = (decimal)dr["Valor_FCP"];
                        classeBO.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                        classeBO.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                        classeBO.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                        classeBO.CodBeneficioFiscal = dr["CodBeneficioFiscal"].ToString();
                        classe.Add(classeBO);
                    }

                    // QuantidadeTotal is the unfiltered total for the company (from
                    // @QuantidadeTotal or the caller's literal), read with 0 as the fallback
                    // value.
                    datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                    // Resultados is the filtered count from the window function, read the same
                    // way.
                    datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
                }
                
                // Never null once the user check has passed; it may be empty.
                return classe;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads one row by primary key, or null when there is no user, the query fails, or no row
        /// matches. Delete, Update and Update_Itens_ICMS call this to capture the state before they
        /// change anything.
        /// </summary>
        public NFModelo62_Itens_ICMSBO SelectByID(long ID)
        {
            if (_userBO != null)
            {
                // The query is not filtered by EmpresaID, so any row with this ID is found,
                // whatever company it belongs to.
                var cmd = string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK)  WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);

                // Failure and not-found both return null, so the caller cannot tell them apart
                // from the result.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    NFModelo62_Itens_ICMSBO classe = new NFModelo62_Itens_ICMSBO();
                    // ID is parsed from its text form, while NFItenID and NotaFiscalID are cast
                    // directly, which requires those columns to come back as bigint.
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
                    classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                    // Same int-to-enum conversion as in the grid mapping. An empty or non-numeric
                    // CST would make int.Parse throw.
                    classe.CST = (eTributacaoICMS)int.Parse(dt.Rows[0]["CST"].ToString());
                    classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                    classe.ReducaoBaseCalculo = (decimal)dt.Rows[0]["ReducaoBaseCalculo"];
                    classe.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                    classe.Valor = (decimal)dt.Rows[0]["Valor"];
                    classe.PercReducaoBase = (decimal)dt.Rows[0]["PercReducaoBase"];
                    classe.AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"];
                    classe.ValorCreditoSimplesNacional = (decimal)dt.Rows[0]["ValorCreditoSimplesNacional"];
                    classe.ICMSDeson = (decimal)dt.Rows[0]["ICMSDeson"];
                    classe.MotivoDeson = dt.Rows[0]["MotivoDeson"].ToString();
                    classe.ValorICMSOperacao = (decimal)dt.Rows[0]["ValorICMSOperacao"];
                    classe.PercentualDiferimento = (decimal)dt.Rows[0]["PercentualDiferimento"];
                    classe.ValoICMSDiferido = (decimal)dt.Rows[0]["ValoICMSDiferido"];
                    classe.Base_FCP = (decimal)dt.Rows[0]["Base_FCP"];
                    classe.Aliquota_FCP = (decimal)dt.Rows[0]["Aliquota_FCP"];
                    classe.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                    classe.Base_FCP_Ret = (decimal)dt.Rows[0]["Base_FCP_Ret"];
                    classe.Aliquota_FCP_Ret = (decimal)dt.Rows[0]["Aliquota_FCP_Ret"];
                    classe.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                    // Text columns use ToString, so a NULL in Tipo, MotivoDeson or
                    // CodBeneficioFiscal becomes an empty string, because DBNull converts to empty
                    // text.
                    classe.CodBeneficioFiscal = dt.Rows[0]["CodBeneficioFiscal"].ToString();
                    return classe;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Loads one row by its GUID, the value Insert reads back from OUTPUT. It maps only the
        /// first row returned and, like SelectByID, returns null on any failure or miss.
        /// </summary>
        public NFModelo62_Itens_ICMSBO SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var cmd = string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK) 
				WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);

                // Only dt.Rows[0] is used; if several rows shared a GUID, the rest would be
                // ignored.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    NFModelo62_Itens_ICMSBO classe = new NFModelo62_Itens_ICMSBO();
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
                    classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                    classe.CST = (eTributacaoICMS)int.Parse(dt.Rows[0]["CST"].ToString());
                    classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                    classe.ReducaoBaseCalculo = (decimal)dt.Rows[0]["ReducaoBaseCalculo"];
                    classe.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                    classe.Valor = (decimal)dt.Rows[0]["Valor"];
                    classe.PercReducaoBase = (decimal)dt.Rows[0]["PercReducaoBase"];
                    classe.AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"];
                    classe.ValorCreditoSimplesNacional = (decimal)dt.Rows[0]["ValorCreditoSimplesNacional"];
                    classe.ICMSDeson = (decimal)dt.Rows[0]["ICMSDeson"];
                    classe.MotivoDeson = dt.Rows[0]["MotivoDeson"].ToString();
                    classe.ValorICMSOperacao = (decimal)dt.Rows[0]["ValorICMSOperacao"];
                    classe.PercentualDiferimento = (decimal)dt.Rows[0]["PercentualDiferimento"];
                    classe.ValoICMSDiferido = (decimal)dt.Rows[0]["ValoICMSDiferido"];
                    classe.Base_FCP = (decimal)dt.Rows[0]["Base_FCP"];
                    classe.Aliquota_FCP = (decimal)dt.Rows[0]["Aliquota_FCP"];
                    classe.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                    classe.Base_FCP_Ret = (decimal)dt.Rows[0]["Base_FCP_Ret"];
                    classe.Aliquota_FCP_Ret = (decimal)dt.Rows[0]["Aliquota_FCP_Ret"];
                    classe.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                    classe.CodBeneficioFiscal = dt.Rows[0]["CodBeneficioFiscal"].ToString();
                    return classe;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns every ICMS row of one invoice as a list, or null when there is no user, the
        /// query fails, or the invoice has no rows. The SQL text and the row mapping live in two
        /// internal helpers, so other code can reuse them.
        /// </summary>
        public List<NFModelo62_Itens_ICMSBO> SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO == null)
                return null;

            // The query comes from BuildIcms62PrintQuery, which takes its only input through the
            // @NotaFiscalID parameter added next.
            string cmd = BuildIcms62PrintQuery();

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            // A failed query returns null before any mapping is attempted.
            if (!erro.Success)
                return null;

            // An empty result also yields null rather than an empty list, so callers must check
            // for null before iterating.
            return MapIcms62PrintRows(dt);
        }

        internal string BuildIcms62PrintQuery()
        {
            return string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID");
        }

        /// <summary>
        /// Static mapper that turns each DataRow into an object with the same rules as the
        /// single-row loaders. It needs no instance state, so it can be applied to any DataTable
        /// with these columns.
        /// </summary>
        internal static List<NFModelo62_Itens_ICMSBO> MapIcms62PrintRows(DataTable dt)
        {
            // Null and zero-row tables both return null, the same convention the other list
            // loaders use.
            if (dt == null || dt.Rows.Count <= 0)
                return null;

            var list = new List<NFModelo62_Itens_ICMSBO>();

            foreach (DataRow dr in dt.Rows)
            {
                // Builds one object per row, in table order, so the list mirrors the result set
                // one to one.
                NFModelo62_Itens_ICMSBO classeBO = new NFModelo62_Itens_ICMSBO();
                classeBO.ID = long.Parse(dr["ID"].ToString());
                classeBO.NFItenID = (long)dr["NFItenID"];
                classeBO.NotaFiscalID = (long)dr["NotaFiscalID"];
                classeBO.Tipo = dr["Tipo"].ToString();
                // Same CST conversion as the other mappers: text, then int, then enum cast.
                classeBO.CST = (eTributacaoICMS)int.Parse(dr["CST"].ToString());
                classeBO.Aliquota = (decimal)dr["Aliquota"];
                classeBO.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                classeBO.BaseCalculo = (decimal)dr["BaseCalculo"];
                classeBO.Valor = (decimal)dr["Valor"];
                classeBO.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                classeBO.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                classeBO.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                classeBO.ICMSDeson = (decimal)dr["ICMSDeson"];
                classeBO.MotivoDeson = dr["MotivoDeson"].ToString();
                classeBO.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                classeBO.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                classeBO.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                classeBO.Base_FCP = (decimal)dr["Base_FCP"];
                classeBO.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                classeBO.Valor_FCP = (decimal)dr["Valor_FCP"];
                classeBO.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                classeBO.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                classeBO.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                classeBO.CodBeneficioFiscal = dr["CodBeneficioFiscal"].ToString();
                list.Add(classeBO);
            }

            return list;
        }

        /// <summary>
        /// Loads the ICMS row of a single invoice item by NFItenID. If several rows share that
        /// item, only the first one returned is mapped, and the rest are ignored.
        /// </summary>
        public NFModelo62_Itens_ICMSBO SelectByNFItemID(long NFItenID)
        {
            if (_userBO != null)
            {
                var cmd = string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK)  WHERE NFItenID = @NFItenID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);

                // Null covers no user, query failure and no matching row alike.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    NFModelo62_Itens_ICMSBO classe = new NFModelo62_Itens_ICMSBO();
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.NFItenID = (long)dt.Rows[0]["NFItenID"];
                    classe.NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"];
                    classe.Tipo = dt.Rows[0]["Tipo"].ToString();
                    classe.CST = (eTributacaoICMS)int.Parse(dt.Rows[0]["CST"].ToString());
                    classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                    classe.ReducaoBaseCalculo = (decimal)dt.Rows[0]["ReducaoBaseCalculo"];
                    classe.BaseCalculo = (decimal)dt.Rows[0]["BaseCalculo"];
                    classe.Valor = (decimal)dt.Rows[0]["Valor"];
                    classe.PercReducaoBase = (decimal)dt.Rows[0]["PercReducaoBase"];
                    classe.AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"];
                    classe.ValorCreditoSimplesNacional = (decimal)dt.Rows[0]["ValorCreditoSimplesNacional"];
                    classe.ICMSDeson = (decimal)dt.Rows[0]["ICMSDeson"];
                    classe.MotivoDeson = dt.Rows[0]["MotivoDeson"].ToString();
                    classe.ValorICMSOperacao = (decimal)dt.Rows[0]["ValorICMSOperacao"];
                    classe.PercentualDiferimento = (decimal)dt.Rows[0]["PercentualDiferimento"];
                    classe.ValoICMSDiferido = (decimal)dt.Rows[0]["ValoICMSDiferido"];
                    classe.Base_FCP = (decimal)dt.Rows[0]["Base_FCP"];
                    classe.Aliquota_FCP = (decimal)dt.Rows[0]["Aliquota_FCP"];
                    classe.Valor_FCP = (decimal)dt.Rows[0]["Valor_FCP"];
                    classe.Base_FCP_Ret = (decimal)dt.Rows[0]["Base_FCP_Ret"];
                    classe.Aliquota_FCP_Ret = (decimal)dt.Rows[0]["Aliquota_FCP_Ret"];
                    classe.Valor_FCP_Ret = (decimal)dt.Rows[0]["Valor_FCP_Ret"];
                    classe.CodBeneficioFiscal = dt.Rows[0]["CodBeneficioFiscal"].ToString();
                    return classe;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns all rows whose column named XYZ equals the given value, or null when there is no
        /// user, the query fails, or nothing matches. The argument is typed as object, so the SQL
        /// parameter type is inferred from whatever value is passed.
        /// </summary>
        public List<NFModelo62_Itens_ICMSBO> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                // The column name XYZ is fixed in the SQL text; only its compared value is
                // parameterized.
                var cmd = string.Format(@"
				SELECT ID, NFItenID, NotaFiscalID, Tipo, CST, Aliquota, ReducaoBaseCalculo, BaseCalculo, Valor, PercReducaoBase, AliquotaCreditoSimplesNacional, ValorCreditoSimplesNacional, ICMSDeson, MotivoDeson, ValorICMSOperacao, PercentualDiferimento, ValoICMSDiferido, Base_FCP, Aliquota_FCP, Valor_FCP, Base_FCP_Ret, Aliquota_FCP_Ret, Valor_FCP_Ret, CodBeneficioFiscal
				FROM NFModelo62_Itens_ICMS WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);

                // Unlike the grid loader, this returns null rather than an empty list when no rows
                // match.
                if (erro.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<NFModelo62_Itens_ICMSBO> list = new List<NFModelo62_Itens_ICMSBO>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        NFModelo62_Itens_ICMSBO classeBO = new NFModelo62_Itens_ICMSBO();
                        classeBO.ID = long.Parse(dr["ID"].ToString());
                        classeBO.NFItenID = (long)dr["NFItenID"];
                        classeBO.NotaFiscalID = (long)dr["NotaFiscalID"];
                        classeBO.Tipo = dr["Tipo"].ToString();
                        classeBO.CST = (eTributacaoICMS)int.Parse(dr["CST"].ToString());
                        classeBO.Aliquota = (decimal)dr["Aliquota"];
                        classeBO.ReducaoBaseCalculo = (decimal)dr["ReducaoBaseCalculo"];
                        classeBO.BaseCalculo = (decimal)dr["BaseCalculo"];
                        classeBO.Valor = (decimal)dr["Valor"];
                        classeBO.PercReducaoBase = (decimal)dr["PercReducaoBase"];
                        classeBO.AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"];
                        classeBO.ValorCreditoSimplesNacional = (decimal)dr["ValorCreditoSimplesNacional"];
                        classeBO.ICMSDeson = (decimal)dr["ICMSDeson"];
                        classeBO.MotivoDeson = dr["MotivoDeson"].ToString();
                        classeBO.ValorICMSOperacao = (decimal)dr["ValorICMSOperacao"];
                        classeBO.PercentualDiferimento = (decimal)dr["PercentualDiferimento"];
                        classeBO.ValoICMSDiferido = (decimal)dr["ValoICMSDiferido"];
                        classeBO.Base_FCP = (decimal)dr["Base_FCP"];
                        classeBO.Aliquota_FCP = (decimal)dr["Aliquota_FCP"];
                        classeBO.Valor_FCP = (decimal)dr["Valor_FCP"];
                        classeBO.Base_FCP_Ret = (decimal)dr["Base_FCP_Ret"];
                        classeBO.Aliquota_FCP_Ret = (decimal)dr["Aliquota_FCP_Ret"];
                        classeBO.Valor_FCP_Ret = (decimal)dr["Valor_FCP_Ret"];
                        classeBO.CodBeneficioFiscal = dr["CodBeneficioFiscal"].ToString();
                        list.Add(classeBO);
                    }
                    return list;
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <summary>
        /// Builds the deletion audit text from the label and the given name in quotes. For Nome
        /// "42" the result is "NFModelo62_Itens_ICMS '42' excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            var retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' excluído.");
            return retorno.ToString();
        }

        /// <summary>
        /// Builds the insertion audit text in the same shape. For Nome "0" it gives
        /// "NFModelo62_Itens_ICMS '0' inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            var retorno = new StringBuilder();
            retorno.Append(strItem + " '" + Nome + "' inserido.");
            return retorno.ToString();
        }

        /// <summary>
        /// Compares the stored row with the incoming object field by field and appends one line per
        /// difference. A header is prepended only when at least one line was written, so an
        /// unchanged object yields an empty string.
        /// </summary>
        private string getLogUpdate(NFModelo62_Itens_ICMSBO OLD, NFModelo62_Itens_ICMSBO NEW)
        {
            var retorno = new StringBuilder();

            // Each comparison uses the type's != operator. Decimals compare by value, so 12.0 and
            // 12.00 count as equal and add no line.
            if (OLD.NFItenID != NEW.NFItenID)
                retorno.Append("NFItenID do " + strItem.ToLower() + " alterado de '" + OLD.NFItenID.ToString() + "' para '" + NEW.NFItenID.ToString() + "'.\n");

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                retorno.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");

            if (OLD.Tipo != NEW.Tipo)
                retorno.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");

            // CST differences print the enum's ToString, meaning the member name, or the number
            // when the value has no named member.
            if (OLD.CST != NEW.CST)
                retorno.Append("CST do " + strItem.ToLower() + " alterado de '" + OLD.CST.ToString() + "' para '" + NEW.CST.ToString() + "'.\n");

            if (OLD.Aliquota != NEW.Aliquota)
                retorno.Append("Aliquota do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");

            if (OLD.ReducaoBaseCalculo != NEW.ReducaoBaseCalculo)
                retorno.Append("ReducaoBaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.ReducaoBaseCalculo.ToString() + "' para '" + NEW.ReducaoBaseCalculo.ToString() + "'.\n");

            if (OLD.BaseCalculo != NEW.BaseCalculo)
                retorno.Append("BaseCalculo do " + strItem.ToLower() + " alterado de '" + OLD.BaseCalculo.ToString() + "' para '" + NEW.BaseCalculo.ToString() + "'.\n");

            if (OLD.Valor != NEW.Valor)
                retorno.Append("Valor do " + strItem.ToLower() + " alterado de '" + OLD.Valor.ToString() + "' para '" + NEW.Valor.ToString() + "'.\n");

            if (OLD.PercReducaoBase != NEW.PercReducaoBase)
                retorno.Append("PercReducaoBase do " + strItem.ToLower() + " alterado de '" + OLD.PercReducaoBase.ToString() + "' para '" + NEW.PercReducaoBase.ToString() + "'.\n");

            if (OLD.AliquotaCreditoSimplesNacional != NEW.AliquotaCreditoSimplesNacional)
                retorno.Append("AliquotaCreditoSimplesNacional do " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCreditoSimplesNacional.ToString() + "' para '" + NEW.AliquotaCreditoSimplesNacional.ToString() + "'.\n");

            if (OLD.ValorCreditoSimplesNacional != NEW.ValorCreditoSimplesNacional)
                retorno.Append("ValorCreditoSimplesNacional do " + strItem.ToLower() + " alterado de '" + OLD.ValorCreditoSimplesNacional.ToString() + "' para '" + NEW.ValorCreditoSimplesNacional.ToString() + "'.\n");

            if (OLD.ICMSDeson != NEW.ICMSDeson)
                retorno.Append("ICMSDeson do " + strItem.ToLower() + " alterado de '" + OLD.ICMSDeson.ToString() + "' para '" + NEW.ICMSDeson.ToString() + "'.\n");

            // String fields use string equality, so a change from empty to null counts as a
            // difference, although rows loaded from the database never hold null here.
            if (OLD.MotivoDeson != NEW.MotivoDeson)
                retorno.Append("MotivoDeson do " + strItem.ToLower() + " alterado de '" + OLD.MotivoDeson + "' para '" + NEW.MotivoDeson + "'.\n");

            if (OLD.ValorICMSOperacao != NEW.ValorICMSOperacao)
                retorno.Append("ValorICMSOperacao do " + strItem.ToLower() + " alterado de '" + OLD.ValorICMSOperacao.ToString() + "' para '" + NEW.ValorICMSOperacao.ToString() + "'.\n");

            if (OLD.PercentualDiferimento != NEW.PercentualDiferimento)
                retorno.Append("PercentualDiferimento do " + strItem.ToLower() + " alterado de '" + OLD.PercentualDiferimento.ToString() + "' para '" + NEW.PercentualDiferimento.ToString() + "'.\n");

            if (OLD.ValoICMSDiferido != NEW.ValoICMSDiferido)
                retorno.Append("ValoICMSDiferido do " + strItem.ToLower() + " alterado de '" + OLD.ValoICMSDiferido.ToString() + "' para '" + NEW.ValoICMSDiferido.ToString() + "'.\n");

            if (OLD.Base_FCP != NEW.Base_FCP)
                retorno.Append("Base_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Base_FCP.ToString() + "' para '" + NEW.Base_FCP.ToString() + "'.\n");

            if (OLD.Aliquota_FCP != NEW.Aliquota_FCP)
                retorno.Append("Aliquota_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_FCP.ToString() + "' para '" + NEW.Aliquota_FCP.ToString() + "'.\n");

            if (OLD.Valor_FCP != NEW.Valor_FCP)
                retorno.Append("Valor_FCP do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP.ToString() + "' para '" + NEW.Valor_FCP.ToString() + "'.\n");

            if (OLD.Base_FCP_Ret != NEW.Base_FCP_Ret)
                retorno.Append("Base_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Base_FCP_Ret.ToString() + "' para '" + NEW.Base_FCP_Ret.ToString() + "'.\n");

            if (OLD.Aliquota_FCP_Ret != NEW.Aliquota_FCP_Ret)
                retorno.Append("Aliquota_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_FCP_Ret.ToString() + "' para '" + NEW.Aliquota_FCP_Ret.ToString() + "'.\n");

            // This is the last comparison; CodBeneficioFiscal is not among the fields compared, so
            // a change limited to it produces no log lines.
            if (OLD.Valor_FCP_Ret != NEW.Valor_FCP_Ret)
                retorno.Append("Valor_FCP_Ret do " + strItem.ToLower() + " alterado de '" + OLD.Valor_FCP_Ret.ToString() + "' para '" + NEW.Valor_FCP_Ret.ToString() + "'.\n");

            // A header goes before the field lines only when some line was added. With ID 5 and
            // Aliquota going from 12 to 18, the result reads "NFModelo62_Itens_ICMS '5' alterado:"
            // and then "Aliquota do nfmodelo62_itens_icms alterado de '12' para '18'.", each line
            // ending in a newline.
            if (retorno.ToString() != "")
                retorno.Insert(0, strItem + " '" + NEW.ID.ToString() + "' alterado:\n");

            // Returns the empty string when nothing differed; the update methods store that empty
            // text as the log entry.
            return retorno.ToString();
        }

        /// <summary>
        /// Builds an active-status audit text. For Nome "7" and Ativo true it reads "Status da
        /// NFModelo62_Itens_ICMS '7' alterado para 'ATIVO'.", and false gives 'INATIVO'.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            var retorno = new StringBuilder();

            retorno.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return retorno.ToString();
        }
    }
}
