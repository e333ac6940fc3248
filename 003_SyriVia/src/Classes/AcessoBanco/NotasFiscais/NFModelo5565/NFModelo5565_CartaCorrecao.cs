/*
 * Data-access class for correction-letter events of model 55/65 fiscal notes, persisted in the
 * NFModelo5565_CartaCorrecao table. Each write method refuses to run without a UsuarioBO, issues
 * one parameterised SQL statement through the instance's shared Connection, and then writes an
 * audit entry through Logs. Update, status and delete paths first read the stored row by GUID with
 * SelectByGUID and build the log text, so the log reflects the state before the change. The status
 * methods (UpdateLiberar, UpdateParar, UpdateEnvio) drive the Enviada/Erro/DataInicioParadaUtc
 * lifecycle; Update edits only the descriptive columns.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_CartaCorrecao
    {
        /// <summary>
        /// Created once per instance in the constructor and reused by every method, each of which
        /// sets CommandText and adds parameters on its ComandoSQL.
        /// </summary>
        Connection? _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for the audit log and CadastroID on insert; when null,
        /// every write method returns a failure result without touching the database.
        /// </summary>
        UsuarioBO? _userBO;

        /// <summary>
        /// Holds the ID returned by the most recent Insert; reset to 0 before each insert, so it
        /// stays 0 when the insert returns no row.
        /// </summary>
        private long _id;

        public long _ID 
        {
            get { return _id; }
            set { _id = value; }
        }

        private string strItem = "NFModelo5565_CartaCorrecao";

        /// <summary>
        /// userBO is optional, but an instance built without it can only fail on Delete, Insert and
        /// the update methods.
        /// </summary>
        public NFModelo5565_CartaCorrecao(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deleting so its Numero can go into the log text and its
                // ID into the log entry after it is gone.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe = SelectByGUID(GUID);
                string strLogDelete = getLogDelete(classe.Numero.ToString());

                string strSQL = string.Format(@"DELETE FROM NFModelo5565_CartaCorrecao WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                ErrorComando Resutado = _cn.ExecutaComando();
                // The audit entry is written only when a row was actually removed; a GUID that
                // matches nothing returns the result with LinhasAfetadas 0 and no log.
                if (Resutado.LinhasAfetadas > 0)
                {
                    // Logging failures are swallowed so the delete result is still returned; this
                    // includes a null EmpresaID or UserID, whose .Value would throw here.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogDelete;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resutado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// On success the caller's object gets the new ID and GUID, and its Correcao holds the
        /// normalised text that was stored.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe)
        {
            if (_userBO != null)
            {
                // Normalisation happens before the SQL is built, so the stored value and the value
                // sent as @Correcao are the same.
                classe.Correcao = NormalizarCorrecaoParaPersistencia(classe.Correcao);
                string strLogInsert = getLogInsert(classe.Numero.ToString());

                // SequenciaEvento is computed inside the INSERT as one more than the highest
                // existing value for the same EmpresaID and Chave; with rows 1 and 2 present the
                // new row gets 3, and with none ISNULL turns the missing MAX into 0 so the first
                // gets 1. DataInicioParadaUtc starts at the server's UTC time.
                string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_CartaCorrecao", "ID", string.Format(@"
						INSERT INTO NFModelo5565_CartaCorrecao
						(DataInicioParadaUtc, NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, Serie, Numero, CNPJ, UF, Chave, DataEmissao, Correcao, Nome, CadastroID, SequenciaEvento)
						OUTPUT INSERTED.ID, INSERTED.GUID
						VALUES
						(SYSUTCDATETIME(), @NotaFiscalID, @EmpresaID, @TipoAmbiente, @Modelo, @Serie, @Numero, @CNPJ, @UF, @Chave, @DataEmissao, @Correcao, @Nome, @CadastroID,
						(SELECT ISNULL(MAX(SequenciaEvento), 0) + 1 FROM NFModelo5565_CartaCorrecao WHERE EmpresaID = @EmpresaID AND Chave = @Chave)
						)

					"));

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Numero", classe.Numero));
                // Only the digits of the CNPJ are sent, through Utils.FiltraNumeros; Update never
                // rewrites this column.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJ", Utils.FiltraNumeros(classe.CNPJ)));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Chave", classe.Chave));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataEmissao", classe.DataEmissao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Correcao", classe.Correcao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Nome", classe.Nome));
                // CadastroID comes from the logged-in user, not from the object being inserted.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                _id = 0;

                ErrorComando Resultado = new ErrorComando();
                // ExecutaSelect is used instead of ExecutaComando because the OUTPUT clause
                // returns the new ID and GUID as a result row.
                DataTable dtResultado = _cn.ExecutaSelect(ref Resultado);

                // Requires both a successful command and at least one returned row; otherwise _id
                // stays 0 and classe.ID and GUID are left as they were.
                if (Resultado.Success && dtResultado != null && dtResultado.Rows.Count > 0)
                {
                    _id = long.Parse(dtResultado.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dtResultado.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dtResultado.Rows[0]["GUID"];

                    // As in Delete, log errors are caught and ignored so the insert result is
                    // returned regardless.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classe.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogInsert;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resultado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Overwrites the descriptive columns only; NotaFiscalID, EmpresaID, CNPJ, UF, CadastroID
        /// and the status columns are left untouched. The object must carry a GUID, since
        /// GUID.Value is read.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe)
        {
            if (_userBO != null)
            {
                classe.Correcao = NormalizarCorrecaoParaPersistencia(classe.Correcao);
                // The stored row is loaded before the UPDATE so getLogUpdate can compare old and
                // new values; reading it afterwards would show no difference.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classeOld = SelectByGUID(classe.GUID.Value);
                string strLogUpdate = getLogUpdate(classeOld, classe);
                
				string strSQL = string.Format(@"
						UPDATE NFModelo5565_CartaCorrecao SET
						TipoAmbiente = @TipoAmbiente,
						Modelo = @Modelo,
						Serie = @Serie,
						Numero = @Numero,
						Chave = @Chave,
						DataEmissao = @DataEmissao,
						Correcao = @Correcao,
                        Nome = @Nome,
						SequenciaEvento = @SequenciaEvento
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Modelo", classe.Modelo));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Serie", classe.Serie));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Chave", classe.Chave));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataEmissao", classe.DataEmissao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Correcao", classe.Correcao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Nome", classe.Nome));
                // SequenciaEvento is taken from the caller here, unlike Insert, which derives it
                // in SQL.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@SequenciaEvento", classe.SequenciaEvento));

                ErrorComando Resultado = _cn.ExecutaComando();
                if (Resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        // The log points at the stored row's ID, so a caller object without ID
                        // still logs against the right record.
                        log.IDTabela = classeOld.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogUpdate;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resultado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Releases a record for another send attempt: it clears Erro, DescricaoErro and DataErro
        /// and, for a record not yet sent, restarts DataInicioParadaUtc when it had an error.
        /// </summary>
        public ErrorComando UpdateLiberar(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classeOld = SelectByGUID(classe.GUID.Value);
                string strLogUpdate = getLogUpdate(classeOld, classe);

				// DataInicioParadaUtc rule, read from the current row: if Enviada is 1 it becomes
				// NULL; if Enviada is 0/NULL and Erro is 0/NULL it keeps its value; if Enviada is
				// 0/NULL and Erro is 1 it is set to now in UTC. Example: Enviada 0, Erro 1 gives a
				// fresh timestamp and Erro 0. The CASE is evaluated against pre-update values, so
				// clearing Erro in the same statement does not affect it.
				string strSQL = string.Format(@"
						UPDATE NFModelo5565_CartaCorrecao SET
						DataInicioParadaUtc = CASE WHEN ISNULL(Enviada, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(Erro, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Erro = 0,
						DescricaoErro = '',
						DataErro = null
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));

                ErrorComando Resultado = _cn.ExecutaComando();
                if (Resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classeOld.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogUpdate;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resultado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Marks the send as stopped by the user: the record gets Erro 1, a fixed description and
        /// DataErro, and DataInicioParadaUtc is cleared.
        /// </summary>
        public ErrorComando UpdateParar(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classeOld = SelectByGUID(classe.GUID.Value);
                string strLogUpdate = getLogUpdate(classeOld, classe);

				// DataErro uses GETDATE() (server local time) while DataInicioParadaUtc elsewhere
				// uses SYSUTCDATETIME(), so the two columns are in different time bases.
				string strSQL = string.Format(@"
						UPDATE NFModelo5565_CartaCorrecao SET
						DataInicioParadaUtc = NULL,
                        Erro = 1,
						DescricaoErro = 'Envio da carta de correção parado pelo usuário.',
						DataErro = GETDATE()
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));

                ErrorComando Resultado = _cn.ExecutaComando();
                if (Resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classeOld.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogUpdate;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resultado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Records the outcome of a send attempt from classe's Enviada, DataEnviada, Erro,
        /// DescricaoErro, DataErro and Protocolo, and always clears EmProcessamento and stamps
        /// DataProcessamentoFim.
        /// </summary>
        public ErrorComando UpdateEnvio(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classe)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao classeOld = SelectByGUID(classe.GUID.Value);
                string strLogUpdate = getLogUpdate(classeOld, classe);

				// DataInicioParadaUtc mixes new and old state: if the new Enviada or Erro is
				// nonzero it becomes NULL; if both new flags are 0/NULL it keeps its value when
				// the old row also had both at 0/NULL, and otherwise restarts at the current UTC
				// time. Example: old Erro 1, new Enviada 0 and Erro 0 gives a fresh timestamp.
				string strSQL = string.Format(@"
						UPDATE NFModelo5565_CartaCorrecao SET
						DataInicioParadaUtc = CASE WHEN ISNULL(@Enviada, 0) = 0 AND ISNULL(@Erro, 0) = 0
                            THEN CASE WHEN ISNULL(Enviada, 0) = 0 AND ISNULL(Erro, 0) = 0
                                THEN DataInicioParadaUtc ELSE SYSUTCDATETIME() END
                            ELSE NULL END,
                        Enviada = @Enviada,
						DataEnviada = @DataEnviada,
						Erro = @Erro,
						DescricaoErro = @DescricaoErro,
						DataErro = @DataErro,
						Protocolo = @Protocolo,
						EmProcessamento = 0,
						DataProcessamentoFim = GETDATE()
						WHERE GUID = @GUID");

                // Only GUID and the outcome fields are bound; the descriptive columns cannot
                // change through this method.
                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Enviada", classe.Enviada));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataEnviada", classe.DataEnviada));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Erro", classe.Erro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DescricaoErro", classe.DescricaoErro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataErro", classe.DataErro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Protocolo", classe.Protocolo));

                ErrorComando Resultado = _cn.ExecutaComando();
                // LinhasAfetadas 0 means no row matched the GUID; the result is returned without
                // an audit entry.
                if (Resultado.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs logs = new SyriVia.Classes.AcessoBanco.Logs();
                        SyriVia.Classes.AcessoDados.Logs log = new SyriVia.Classes.AcessoDados.Logs();

                        log.EmpresaID = _userBO.EmpresaID.Value;
                        log.CadastroID = _userBO.UserID.Value;
                        log.IDTabela = classeOld.ID;
                        log.Tabela = "NFModelo5565_CartaCorrecao";
                        log.Tela = "Notas Fiscais / Carta de Correção";
                        log.Log = strLogUpdate;
                        log.IP = _userBO.IP;

                        logs.Insert(log);
                    }
                    catch { }
                }
                return Resultado;
            }
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }
    }
}
