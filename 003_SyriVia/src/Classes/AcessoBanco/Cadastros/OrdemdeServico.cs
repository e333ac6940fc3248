/*
 * Saves service orders (the OrdemdeServico table) in SQL Server through one Connection command:
 * insert, full update, status-only update, cancel flag, and delete together with its items. Every
 * write method needs a user object; without one it returns an ErrorComando with LinhasAfetadas -1
 * and runs no SQL. Delete, Update, UpdateStatusOrdem and SetCancel first load the stored row by
 * GUID with SelectByGUID, so a getLog helper can build audit text from the old values. When the
 * write changes rows, or when the insert returns its new row, an entry goes to Logs. Any logging
 * exception is caught, so the caller still gets the database result.
 */
using SyriVia.BusinessObject;
using ICSharpCode.SharpZipLib.Tar;
using PdfSharp.Drawing;
using SyriVia.Classes.AcessoBanco;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Data.Common;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class OrdemdeServico
    {
        /// <summary>
        /// Each method sets CommandText on this connection's ComandoSQL, adds its parameters, and
        /// then runs it.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Set to 0 just before an insert and to the generated id once the insert succeeds.
        /// </summary>
        long _ordemServicoID;
        public long _OrdemServicoID { get => _ordemServicoID; set => _ordemServicoID = value; }

        /// <summary>
        /// Gives the company id, the user id and the IP to both the SQL parameters and the log
        /// entries, each read through .Value. When it is null, every write method here returns the
        /// -1 error.
        /// </summary>
        BusinessObject.UsuarioBO _userBO;

        private string strItem = "Ordem de Serviço";

        /// <summary>
        /// The user may be left out, but then all write methods refuse to run.
        /// </summary>
        public OrdemdeServico(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Reads the stored order first, so the log text can cite its NumeroOS before the row is
        /// gone.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var classe = SelectByGUID(GUID);

                var Log = getLogDelete(classe.NumeroOS.ToString());

                // A single batch removes the items first, finding them by a subselect on the
                // header's GUID, and then removes the header. Reversing the order would delete the
                // header first, and the subselect would then match no rows.
                var SQL = $@"
                        DELETE FROM OrdemdeServicoItens where OrdemServicoID = (select OrdemServicoID from OrdemdeServico where GUID = @GUID)
                        DELETE FROM OrdemdeServico WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                var ret = _cn.ExecutaComando(false);
                // An audit entry is written only when the batch reports affected rows.
                if (ret.LinhasAfetadas > 0)
                {
                    // salva o log
                    try
                    {
                        // The log writer gets a null user. The empty catch means a failed log
                        // insert leaves the delete result unchanged.
                        Logs log = new Logs(null);
                        AcessoDados.Logs _log = new AcessoDados.Logs();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.OrdemServicoID;
                        _log.Tabela = "OrdemdeServico";
                        _log.Tela = "Cadastros/Ordem de Serviço";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        log.Insert(_log);
                    }
                    catch
                    {
                    }
                }
                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Takes classe by ref, so the caller gets back the OrdemServicoID and GUID that the
        /// database generated.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.OrdemdeServico classe)
        {
            if (_userBO != null)
            {

                // The log text is built before the insert and uses the NumeroOS supplied by the
                // caller.
                var Log = getLogInsert(classe.NumeroOS.ToString());

                // Utils.Get_InsertSQL_DBCCCHECKIDENT receives the table name, its id column and
                // the insert statement. The OUTPUT clause returns the new id and GUID as a result
                // set, which is why the method runs ExecutaSelect instead of ExecutaComando.
                var SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("OrdemdeServico", "OrdemServicoID", $@"
                    INSERT INTO OrdemdeServico 
					(EmpresaID, PessoaID, StatusOrdem, DataInicio, DataEntrega, Responsavel, Equipamento, NumeroSerie, Marca, Modelo, DescricaoProblema, Observacao, 
                     FormaPagamento, NumeroOS, DataAgendamento, CadastroID) 
					OUTPUT INSERTED.OrdemServicoID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @PessoaID, @StatusOrdem, @DataInicio, @DataEntrega, @Responsavel, @Equipamento, @NumeroSerie, @Marca, @Modelo, @DescricaoProblema, @Observacao, 
                     @FormaPagamento, @NumeroOS, @DataAgendamento, @CadastroID)");

                _cn.ComandoSQL.CommandText = SQL;

                // The company and the creator (CadastroID) come from the user object, not from
                // classe, so the caller cannot set them.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusOrdem", classe.StatusOrdem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicio", classe.DataInicio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEntrega", classe.DataEntrega));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Responsavel", classe.Responsavel));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Equipamento", classe.Equipamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroSerie", classe.NumeroSerie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Marca", classe.Marca));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoProblema", classe.DescricaoProblema));
                // A null or empty Observacao is stored as an empty string. The other fields are
                // passed exactly as given.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", string.IsNullOrEmpty(classe.Observacao) ? "" : classe.Observacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", classe.FormaPagamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroOS", classe.NumeroOS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAgendamento", classe.DataAgendamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Reset here so a failed insert leaves 0 and not the id from an earlier call.
                _ordemServicoID = 0;


                var cError = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref cError);

                // The insert counts as successful only when cError reports success and at least
                // one row came back. Otherwise cError is returned as is, and no log is written.
                if (cError.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The value is converted through its text form, so for example 42 becomes "42"
                    // and then the long 42. The same value is copied to the field and to the
                    // caller's object.
                    _ordemServicoID = Int64.Parse(dt.Rows[0]["OrdemServicoID"].ToString());
                    classe.OrdemServicoID = Int64.Parse(dt.Rows[0]["OrdemServicoID"].ToString());
                    // The GUID column is cast directly to Guid, since the database creates the
                    // GUID.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // salva o log
                    try
                    {
                        Logs log = new Logs(null);
                        AcessoDados.Logs _log = new AcessoDados.Logs();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.OrdemServicoID;
                        _log.Tabela = "OrdemdeServico";
                        _log.Tela = "Cadastros/Ordem de Serviço";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        log.Insert(_log);
                    }
                    catch
                    {
                    }
                    
                }

                return cError;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };

        }

        /// <summary>
        /// classe.GUID must have a value, because it picks both the stored row and the row to
        /// update.
        /// </summary>
        public ErrorComando Update(ref SyriVia.Classes.AcessoDados.Cadastros.OrdemdeServico classe)
        {
            if (_userBO != null)
            {
                // The stored version is loaded so getLogUpdate can compare the old values with the
                // new ones.
                var _OrdemdeServico = SelectByGUID(classe.GUID.Value);

                var Log = getLogUpdate(_OrdemdeServico, classe);

                // EmpresaID and CadastroID are not in the SET list, so an update keeps the
                // original company and creator.
                var SQL = $@"
						UPDATE OrdemdeServico SET 
						StatusOrdem = @StatusOrdem, 
						DataInicio = @DataInicio, 
						DataEntrega = @DataEntrega, 
						Responsavel = @Responsavel, 
						Equipamento = @Equipamento, 
						NumeroSerie = @NumeroSerie, 
						Marca = @Marca, 
						Modelo = @Modelo, 
						DescricaoProblema = @DescricaoProblema, 
						Observacao = @Observacao, 
						FormaPagamento = @FormaPagamento, 
						NumeroOS = @NumeroOS, 
						DataAgendamento = @DataAgendamento,
                        PessoaID = @PessoaID
						WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusOrdem", classe.StatusOrdem));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicio", classe.DataInicio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEntrega", classe.DataEntrega));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Responsavel", classe.Responsavel));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Equipamento", classe.Equipamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroSerie", classe.NumeroSerie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Marca", classe.Marca));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DescricaoProblema", classe.DescricaoProblema));
                // Observacao gets the same null-or-empty to empty-string rule as on insert.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", string.IsNullOrEmpty(classe.Observacao) ? "" : classe.Observacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", classe.FormaPagamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroOS", classe.NumeroOS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataAgendamento", classe.DataAgendamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));

                var ret = _cn.ExecutaComando(false);

                if (ret.LinhasAfetadas > 0)
                {
                    // salva o log
                    try
                    {
                        Logs log = new Logs(null);
                        AcessoDados.Logs _log = new AcessoDados.Logs();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        // The log id comes from the stored row read earlier, not from the caller's
                        // object.
                        _log.IDTabela = _OrdemdeServico.OrdemServicoID;
                        _log.Tabela = "OrdemdeServico";
                        _log.Tela = "Cadastros/Ordem de Serviço";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        log.Insert(_log);
                    }
                    catch
                    {
                    }
                }

                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Changes only the status column of the order with this GUID.
        /// </summary>
        public ErrorComando UpdateStatusOrdem(Guid GUID, int StatusOrdem)
        {
            if (_userBO != null)
            {
                // A temporary object holding only the new status is built so that its
                // StatusOrdemDesc gives the description of the new status for the log.
                var classeStatusOrdem = new SyriVia.Classes.AcessoDados.Cadastros.OrdemdeServico
                {
                    StatusOrdem = StatusOrdem,
                };

                var classe = SelectByGUID(GUID);

                // The log text gets the order number, the stored status description and the new
                // status description, in that order.
                var Log = getLogUpdateStatusOrdem(classe.NumeroOS.ToString(), classe.StatusOrdemDesc, classeStatusOrdem.StatusOrdemDesc);

                var SQL = $@"UPDATE OrdemdeServico SET StatusOrdem = @StatusOrdem WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusOrdem", StatusOrdem));

                var ret = _cn.ExecutaComando(false);

                // The log is written only if the UPDATE matched a row.
                if (ret.LinhasAfetadas > 0)
                {
                    // salva o log
                    try
                    {
                        Logs log = new Logs(null);
                        AcessoDados.Logs _log = new AcessoDados.Logs();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        _log.IDTabela = classe.OrdemServicoID;
                        _log.Tabela = "OrdemdeServico";
                        _log.Tela = "Cadastros/Ordem de Serviço";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        log.Insert(_log);
                    }
                    catch
                    {
                    }
                }
                return ret;
            }

            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Marks an order as cancelled. It sets Cancelado to 1, records the current user in
        /// CanceladoID, and takes DataCancelado from the server's GETDATE().
        /// </summary>
        public ErrorComando SetCancel(Guid GUID)
        {
            if (_userBO != null)
            {
                var classe = SelectByGUID(GUID);

                // The log gets the order id, not NumeroOS, and the negation of the stored
                // Cancelado flag. For example, a stored false is passed as true.
                var Log = getLogSetCancel(classe.OrdemServicoID.ToString(), !classe.Cancelado);

                // The WHERE clause needs both the id read from the stored row and the GUID to
                // match.
                var SQL = $"UPDATE OrdemdeServico SET CanceladoID = @CanceladoID, Cancelado = 1, DataCancelado = GETDATE() WHERE OrdemServicoID = @OrdemServicoID AND GUID = @GUID";

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // The cancelling user is always the current user object, never a value taken from
                // the order.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", _userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrdemServicoID", classe.OrdemServicoID));

                var ret = _cn.ExecutaComando(false);

                if (ret.LinhasAfetadas > 0)
                {
                    // salva o log
                    try
                    {
                        Logs log = new Logs(null);
                        AcessoDados.Logs _log = new AcessoDados.Logs();
                        _log.EmpresaID = _userBO.EmpresaID.Value;
                        _log.CadastroID = _userBO.UserID.Value;
                        // Like the other write methods, the log is tied to the row id that was
                        // read before the write.
                        _log.IDTabela = classe.OrdemServicoID;
                        _log.Tabela = "OrdemdeServico";
                        _log.Tela = "Cadastros/Ordem de Serviço";
                        _log.Log = Log;
                        _log.IP = _userBO.IP;
                        log.Insert(_log);
                    }
                    catch
                    {
                    }
                }

                return ret;
            }
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação SetCancel. UsuarioBO é NULL." };
        }

    }
}
