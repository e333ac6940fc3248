/*
 * Holds the write operations on NFModelo5565 invoice rows and two small reads, all sent through
 * the shared _cn.ComandoSQL command object. The methods that take a full invoice object first read
 * the stored row by GUID (or by NotaFiscalID), build an audit text and resolve the numeric id from
 * it. They then run one parameterized UPDATE and, when rows were affected, insert a Logs entry
 * whose failures are swallowed. The methods named Segura take an explicit company id, refuse to
 * run when it differs from the logged-in user's company, and also filter the SQL by EmpresaID.
 * Several statements recompute DataInicioParadaUtc with CASE expressions that compare the new flag
 * values with the row's previous ones, so the timestamp is kept, restarted or cleared depending on
 * the transition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Services.Fiscal;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Writes the editable header fields of one invoice identified by classe.GUID, which must
        /// have a value because .Value is read before any check. It returns the ErrorComando from
        /// the command, or a failure when there is no logged-in user or when the fiscal environment
        /// policy forbids the stored row's environment.
        /// </summary>
        public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (_userBO != null)
            {
                // The stored row is read before the UPDATE runs, so both the policy check and the
                // audit text use the state as it was before this change.
                var oldData = SelectByGUID(classe.GUID.Value);
                // When no row is found for the GUID, oldData is null and the environment check is
                // skipped; the UPDATE then simply affects no row.
                if (oldData != null && !FiscalEnvironmentPolicy.CanProcess(oldData.TipoAmbiente, _userBO.EmpresaTesteContato == true))
                {
                    return new ErrorComando
                    {
                        Success = false,
                        Mensagem = "O ambiente fiscal está fixo em Homologação para esta empresa ou aplicação."
                    };
                }
                // The log text and the id are derived here, ahead of the write, because after the
                // UPDATE the previous values could no longer be read.
                string log = getLogUpdate(oldData, classe);
                long notaFiscalID = GetNotaFiscalID(oldData, classe);
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // The text returned by GetExcluidoInlineFilter is appended directly after the GUID
                // condition, so it must begin with its own connector such as AND.
                string sql = string.Format(@"
						UPDATE NFModelo5565 SET 
						TipoAmbiente = @TipoAmbiente, 
						Modelo = @Modelo, 
						Serie = @Serie, 
						Numero = @Numero,
						DataEmissao = @DataEmissao, 
						DataSaidaOuEntrada = @DataSaidaOuEntrada,
						ConsumidorFinal = @ConsumidorFinal, 
						PresencaComprador = @PresencaComprador, 
						CNPJIntermediador = @CNPJIntermediador,
						NomeUsuarioPerfilIntermediador = @NomeUsuarioPerfilIntermediador, 
						Intermediador = @Intermediador,    
						NaturezaOperacao = @NaturezaOperacao, 
						Tipo = @Tipo, 
						Finalidade = @Finalidade, 
						Info_Fisco = @Info_Fisco,
						Info_ContribuINTe = @Info_ContribuINTe					
						WHERE GUID = @GUID{0}", GetExcluidoInlineFilter());

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaOperacao", classe.NaturezaOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataSaidaOuEntrada", classe.DataSaidaOuEntrada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Finalidade", classe.Finalidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConsumidorFinal", classe.ConsumidorFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PresencaComprador", classe.PresencaComprador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Info_ContribuINTe", classe.Info_ContribuINTe));
                // Info_Fisco is typed as nvarchar(max) with an explicit DBNull for null. The other
                // parameters let ADO.NET infer their type from the value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Info_Fisco", SqlDbType.NVarChar, -1) { Value = (object)classe.Info_Fisco ?? DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJIntermediador", classe.CNPJIntermediador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeUsuarioPerfilIntermediador", classe.NomeUsuarioPerfilIntermediador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Intermediador", classe.Intermediador));

                var result = _cn.ExecutaComando(false);
                // The audit entry is only written when the UPDATE changed at least one row. Any
                // exception from the logging is discarded, so a logging failure never changes the
                // result returned to the caller.
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _log = new Logs(null);
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = notaFiscalID;
                        obj.Tabela = "NFModelo5565";
                        obj.Tela = "Nota Fiscal / Notas Fiscais";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        _log.Insert(obj);
                    }
                    catch
                    {

                    }
                }
                return result;

            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

        }
        /// <summary>
        /// Puts an invoice back in the pending state by clearing Enviada and ComErro, and records
        /// an audit entry when a row changed.
        /// </summary>
        public ErrorComando UpdateLiberar(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (_userBO != null)
            {
                var oldData = SelectByGUID(classe.GUID.Value);
                string log = getLogUpdate(oldData, classe);
                long notaFiscalID = GetNotaFiscalID(oldData, classe);
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // DataInicioParadaUtc is computed from the old flag values. For a non-deleted row
                // that was already pending (Enviada 0, ComErro 0) the timestamp is kept. For a row
                // that was sent or had an error it restarts at the current UTC time. For a row
                // marked Excluido it becomes NULL. Example: a row with ComErro = 1 gets Enviada =
                // 0, ComErro = 0 and DataInicioParadaUtc = now.
                string sql = string.Format(@"
						UPDATE NFModelo5565 SET 
						DataInicioParadaUtc = CASE WHEN ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Enviada = 0, ComErro = 0
						WHERE GUID = @GUID{0}", GetExcluidoInlineFilter());

                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

                var result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _log = new Logs(null);
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = notaFiscalID;
                        obj.Tabela = "NFModelo5565";
                        obj.Tela = "Nota Fiscal / Notas Fiscais";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        _log.Insert(obj);
                    }
                    catch
                    {

                    }
                }
                return result;

            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

        }

        /// <summary>
        /// Records the outcome of a transmission by setting Enviada and ComErro, clearing the
        /// in-progress flags and stamping DataProcessamentoFim. The row is addressed by GUID when
        /// classe.GUID has a value, and otherwise by NotaFiscalID.
        /// </summary>
        public ErrorComando UpdateEnviadaOuComErro(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (_userBO != null)
            {
                AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 oldData = null;

                // When the GUID is missing and NotaFiscalID is not positive, oldData stays null,
                // and the UPDATE by NotaFiscalID will not match a positive id.
                if (classe.GUID.HasValue)
                {
                    oldData = SelectByGUID(classe.GUID.Value);
                }
                else if (classe.NotaFiscalID > 0)
                {
                    oldData = SelectByID(classe.NotaFiscalID);
                }

                string log = getLogUpdate(oldData, classe);
                long notaFiscalID = GetNotaFiscalID(oldData, classe);

                _cn.ComandoSQL.CommandType = CommandType.Text;

                string sql;
                if (classe.GUID.HasValue)
                {
                    // The CASE has three branches. New state pending (both parameters 0) on a
                    // non-deleted row: keep the timestamp if the row was already pending,
                    // otherwise set it to now. New state sent on a row with a pending cancellation
                    // (Cancelar 1, Cancelado 0): keep it if the row was already sent, otherwise
                    // set it to now. Any other combination, e.g. Enviada = 1 on a note with no
                    // cancellation request, sets the timestamp to NULL.
                    sql = string.Format(@"
						UPDATE NFModelo5565 SET
						DataInicioParadaUtc = CASE WHEN ISNULL(@Enviada, 0) = 0 AND ISNULL(@ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            WHEN ISNULL(@Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Enviada = @Enviada,
                        ComErro = @ComErro,
                        EmTransmissao = 0,
                        EmProcessamento = 0,
                        DataProcessamentoFim = GETDATE()
						WHERE GUID = @GUID{0}", GetExcluidoInlineFilter());

                    _cn.ComandoSQL.CommandText = sql;
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                }
                else
                {
                    // Same statement as the GUID branch, with only the WHERE key changed to
                    // NotaFiscalID.
                    sql = string.Format(@"
						UPDATE NFModelo5565 SET
						DataInicioParadaUtc = CASE WHEN ISNULL(@Enviada, 0) = 0 AND ISNULL(@ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            WHEN ISNULL(@Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Enviada = @Enviada,
                        ComErro = @ComErro,
                        EmTransmissao = 0,
                        EmProcessamento = 0,
                        DataProcessamentoFim = GETDATE()
						WHERE NotaFiscalID = @NotaFiscalID{0}", GetExcluidoInlineFilter());

                    _cn.ComandoSQL.CommandText = sql;
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                }

                // These two parameters are shared by both SQL variants above, so they are added
                // after the branch has chosen the key parameter.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Enviada", classe.Enviada));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", classe.ComErro));

                var result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _log = new Logs(null);
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = notaFiscalID;
                        obj.Tabela = "NFModelo5565";
                        obj.Tela = "Nota Fiscal / Notas Fiscais";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        _log.Insert(obj);
                    }
                    catch
                    {

                    }
                }
                return result;
            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

        }

        /// <summary>
        /// Variant of UpdateEnviadaOuComErro driven by plain values instead of an invoice object.
        /// It writes no audit log and does not read the row first.
        /// </summary>
        public ErrorComando UpdateEnviadaOuComErroSegura(int empresaID, long notaFiscalID, bool enviada, bool comErro)
        {
            // The requested company must match the logged-in user's company. The UPDATE also
            // filters by EmpresaID, so a NotaFiscalID that belongs to another company matches no
            // row.
            if (_userBO == null || _userBO.EmpresaID != empresaID)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Empresa autenticada inválida para atualizar a nota fiscal."
                };
            }

            // Parameters are cleared before and after the command, so values left by earlier calls
            // on the shared command do not leak into this statement and this call leaves none
            // behind.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The CASE for DataInicioParadaUtc is identical to the one in UpdateEnviadaOuComErro,
            // so both paths give the same timestamp transitions.
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565
                   SET DataInicioParadaUtc = CASE WHEN ISNULL(@Enviada, 0) = 0 AND ISNULL(@ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                           THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                               THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                           WHEN ISNULL(@Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                           THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                               THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                           ELSE NULL END,
                       Enviada = @Enviada,
                       ComErro = @ComErro,
                       EmTransmissao = 0,
                       EmProcessamento = 0,
                       DataProcessamentoFim = GETDATE()
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID" + GetExcluidoInlineFilter();

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Enviada", enviada));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ComErro", comErro));

            var result = _cn.ExecutaComando(false);
            _cn.ComandoSQL.Parameters.Clear();
            return result;
        }

        /// <summary>
        /// Returns whether a non-excluded invoice with this id exists for the given company. A
        /// failed query throws InvalidOperationException with the command's message rather than
        /// returning false, so callers can tell an error apart from "not found".
        /// </summary>
        public bool NotaPertenceEmpresaSegura(int empresaID, long notaFiscalID)
        {
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                SELECT TOP (1) 1
                  FROM NFModelo5565
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID" + GetExcluidoInlineFilter();

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            ErrorComando resultado = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref resultado);
            _cn.ComandoSQL.Parameters.Clear();

            if (!resultado.Success)
            {
                throw new InvalidOperationException(resultado.Mensagem);
            }

            return dt != null && dt.Rows.Count > 0;
        }


        /// <summary>
        /// Increments EmailEnviadoQtde and sets EmailEnviado for every listed invoice of the
        /// company. It returns false when the list holds no valid id or when no row changed.
        /// </summary>
        public bool Update_EmailEnviadoQtde(int EmpresaID, string NotaFiscalIDs)
        {
            if (string.IsNullOrWhiteSpace(NotaFiscalIDs))
            {
                return false;
            }

            // Each comma-separated item is trimmed, kept only if it parses as a positive integer,
            // and re-written in invariant digits, then deduplicated. Example: "12, 0012,abc,-3,7"
            // becomes 12 and 7, so the IN list is "12,7" and each note is incremented once.
            var notaIds = NotaFiscalIDs
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim())
                .Where(id => long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedId) && parsedId > 0)
                .Select(id => long.Parse(id, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))
                .Distinct()
                .ToList();

            if (notaIds.Count == 0)
            {
                return false;
            }

            // The ids are joined into the SQL text because the list length varies. Only the parsed
            // and re-formatted numbers built above reach this string.
            string sql = @"
            UPDATE NFModelo5565
               SET EmailEnviadoQtde = ISNULL(EmailEnviadoQtde, 0) + 1,
                   EmailEnviado = 1
             WHERE EmpresaID = @EmpresaID
               AND NotaFiscalID IN (" + string.Join(",", notaIds) + ")";

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));

            var result = _cn.ExecutaComando(false);
            _cn.ComandoSQL.Parameters.Clear();
            return result.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Single-id overload that goes through the list parser, so an id of zero or below returns
        /// false without reaching the database.
        /// </summary>
        public bool Update_EmailEnviadoQtde(int EmpresaID, long NotaFiscalID)
        {
            return Update_EmailEnviadoQtde(EmpresaID, NotaFiscalID.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads the EmailEnviado flag of one invoice of the given company. A failed query, a
        /// missing row and a null value all return false.
        /// </summary>
        public bool SelectEmailEnviado(int EmpresaID, long NotaFiscalID)
        {
            string sql = @"
            SELECT CAST(ISNULL(EmailEnviado, 0) AS bit) AS EmailEnviado
              FROM NFModelo5565 WITH (NOLOCK)
             WHERE EmpresaID = @EmpresaID
               AND NotaFiscalID = @NotaFiscalID" + GetExcluidoInlineFilter();

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            _cn.ComandoSQL.Parameters.Clear();

            return erro.Success && dt != null && dt.Rows.Count > 0 && dt.Rows[0]["EmailEnviado"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["EmailEnviado"]);
        }


        /// <summary>
        /// Clears the in-transmission and in-processing flags of one invoice by id, with no company
        /// filter, and stamps DataProcessamentoFim. Returns true when a row changed.
        /// </summary>
        public bool UpdateEmTransmissao(long NotaFiscalID)
        {
            string strSql = string.Format(@"
            UPDATE NFModelo5565 SET EmTransmissao = 0, EmProcessamento = 0, DataProcessamentoFim = GETDATE() WHERE NotaFiscalID = @NotaFiscalID{0}", GetExcluidoInlineFilter());

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            var result = _cn.ExecutaComando(false);

            if (result.LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Company-checked version of UpdateEmTransmissao. It returns false on a company mismatch,
        /// throws InvalidOperationException when the command fails, and otherwise returns whether a
        /// row changed.
        /// </summary>
        public bool UpdateEmTransmissaoSegura(int empresaID, long notaFiscalID)
        {
            if (_userBO == null || _userBO.EmpresaID != empresaID)
            {
                return false;
            }

            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE NFModelo5565
                   SET EmTransmissao = 0,
                       EmProcessamento = 0,
                       DataProcessamentoFim = GETDATE()
                 WHERE EmpresaID = @EmpresaID
                   AND NotaFiscalID = @NotaFiscalID" + GetExcluidoInlineFilter();

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            var result = _cn.ExecutaComando(false);
            _cn.ComandoSQL.Parameters.Clear();
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Mensagem);
            }

            return result.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Requests cancellation of a sent invoice by setting Cancelar, the cancelling user, the
        /// reason and DataCancelado, then clears any earlier cancellation results on its open envio
        /// rows.
        /// </summary>
        public ErrorComando UpdateCancelar(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (_userBO != null)
            {
                var oldData = SelectByGUID(classe.GUID.Value);
                string log = getLogUpdate(oldData, classe);
                long notaFiscalID = GetNotaFiscalID(oldData, classe);
                _cn.ComandoSQL.CommandType = CommandType.Text;
                // The WHERE only admits rows with Enviada = 1 and with Cancelar and Cancelado
                // still 0, for the user's company and an eligible fiscal environment. For such a
                // row the second CASE branch applies, and its inner test fails because Cancelar is
                // still 0, so DataInicioParadaUtc is set to the current UTC time. A row marked
                // Excluido gets NULL.
                string sql = string.Format(@"
						UPDATE NFModelo5565 SET 
						DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(ComErro, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN DataInicioParadaUtc
                            WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 1 AND ISNULL(Cancelar, 0) = 1 AND ISNULL(Cancelado, 0) = 0 AND ISNULL(Excluido, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Cancelar = 1, CanceladoID = @CanceladoID, MotivoCancelamento = @MotivoCancelamento, DataCancelado = GETDATE()
						WHERE GUID = @GUID
						  AND EmpresaID = @EmpresaID
						  AND Enviada = 1
						  AND ISNULL(Cancelar, 0) = 0
						  AND ISNULL(Cancelado, 0) = 0{0} AND {1}

					IF @@ROWCOUNT = 1
					BEGIN
						UPDATE NFModelo5565_Envio
						   SET CancelamentoStatus = NULL,
						       CancelamentoMotivo = NULL,
						       CancelamentoProtocolo = NULL,
						       CancelamentoData = NULL,
						       ProtocoloCancelamento = NULL
						 WHERE NotaFiscalID = @NotaFiscalID
						   AND Cancelada = 'N'
					END", GetExcluidoInlineFilter(), FiscalEnvironmentPolicy.SqlEligibility("NFModelo5565.EmpresaID", "NFModelo5565.TipoAmbiente", FiscalEnvironmentPolicy.IsLocked(false)));

                // Parameters are cleared first because this batch declares its own full set,
                // including @NotaFiscalID for the envio statement.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", (long)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MotivoCancelamento", classe.MotivoCancelamento));
                // notaFiscalID comes from the row read before the update, and it is the only link
                // between the two statements in the batch.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

                var result = _cn.ExecutaComando(false);
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _log = new Logs(null);
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = notaFiscalID;
                        obj.Tabela = "NFModelo5565";
                        obj.Tela = "Nota Fiscal / Notas Fiscais";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        _log.Insert(obj);
                    }
                    catch
                    {

                    }
                }
                return result;

            }
            else
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
                };
            }

        }

        /// <summary>
        /// Delegates the stop to InvoiceStopSendingOperation with the caller's company id and the
        /// manual-stop message. It does not read the row and writes no audit log.
        /// </summary>
        public InvoiceStopSendingResult StopSendingForCompany(Guid guid, long notaFiscalID, long empresaID)
        {
            return InvoiceStopSendingOperation.ExecuteForCompany(
                _cn, _userBO, guid, notaFiscalID, empresaID, true, HasExcluidoColumn(), MensagemEnvioParadoManual);
        }
        /// <summary>
        /// Stops sending for one invoice identified by GUID through InvoiceStopSendingOperation. It
        /// returns a not-found error before touching the database when no positive id can be
        /// resolved from the stored row.
        /// </summary>
        public ErrorComando UpdateParar(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            if (_userBO != null)
            {
                var oldData = SelectByGUID(classe.GUID.Value);
                string log = getLogUpdate(oldData, classe);
                long notaFiscalID = GetNotaFiscalID(oldData, classe);
                if (notaFiscalID <= 0)
                {
                    return GetNotaFiscalNaoEncontradaError(classe.GUID, "Parar envio");
                }

                // GetValueOrDefault is used here because classe.GUID.Value was already read
                // successfully above, so the GUID is known to be present.
                var result = InvoiceStopSendingOperation.Execute(
                    _cn, _userBO, classe.GUID.GetValueOrDefault(), notaFiscalID, true, HasExcluidoColumn(), MensagemEnvioParadoManual);

                // As in the other object-based updates, the audit entry depends on rows being
                // affected, and logging errors are discarded.
                if (result.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _log = new Logs(null);
                        Classes.AcessoDados.Logs obj = new Classes.AcessoDados.Logs();
                        obj.EmpresaID = _userBO.EmpresaID.Value;
                        obj.CadastroID = _userBO.UserID.Value;
                        obj.IDTabela = notaFiscalID;
                        obj.Tabela = "NFModelo5565";
                        obj.Tela = "Nota Fiscal / Notas Fiscais";
                        obj.Log = log;
                        obj.IP = _userBO.IP;
                        _log.Insert(obj);
                    }
                    catch
                    {

                    }
                }
                return result;
            }
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }
    }
}
