/*
 * Stores, changes, deletes and toggles rows of the ServicosModelo2122 table for the current user's
 * company, and writes an audit log entry after each change that reaches the database. Every public
 * write method first checks the user object. Delete, Update and UpdateAtivo read the current row
 * with SelectByGUID, build the log text before running any SQL, fill the shared command's text and
 * parameters, and execute it. Insert builds its log text from the new object. Logging runs only
 * when the command changed or returned a row. Any exception inside the logging block is discarded,
 * so the caller still gets the command's ErrorComando.
 */
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo2122
    {
        //NÃO ALTERAR A ORDEM DOS CAMPOS/PARÂMETROS (somente inserir no meio/fundo e alterar/remover do fundo)
        private Connection _cn;
        /// <summary>
        /// User and company context for the write methods. When it is null, Delete, Insert, Update
        /// and UpdateAtivo each return an ErrorComando with LinhasAfetadas -1 and Success false,
        /// and run no SQL.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Key of the row created by the last Insert on this instance. Insert sets it to 0 before
        /// running its command, so it stays 0 when that insert returns no row.
        /// </summary>
        private long _servicoID;
        public long _ServicoID { get => _servicoID; set => _servicoID = value; }
        private string strItem = "Serviço Modelo 2122";

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="userBO">informar dados do usuário e empresa na conexão.</param>
        public ServicosModelo2122(UsuarioBO userBO = null)
        {
            // One Connection is created per instance, and every method here sets its ComandoSQL
            // text and adds parameters to it, so calls on one instance share that command object.
            this._cn = new Connection();
            // The parameter is optional. An instance built without a user can be constructed, but
            // its write methods will refuse to run.
            _userBO = userBO;
        }

        ///<summary>
        ///O Delete remove um objeto do banco através do GUID e retorna a quantidade de linhas afetadas.
        ///É necessário, na rotina que o chamar, encapsular o mesmo com um try catch para captar e tratar possíveis erros
        ///</summary>
        ///<param name="GUID"> é o GUID que identifica a linha para apagar</param>
        /// <returns>
        ///Atributo LinhasAfetadas: retorna 0 se nao deletou e 1 se deletou com sucesso
        ///Atributo Success: Retorna true quando realizado o Delete sem erros
        ///</returns>
        public ErrorComando Delete(Guid GUID)
        {
            // The null check comes first because the method later reads EmpresaID, UserID and IP
            // from the user for the log.
            if (this._userBO != null)
            {
                // Antes de apagar vamos buscar os dados para o log
                SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 item = SelectByGUID(GUID);
                // The row is read and its description captured before the DELETE, because after a
                // successful delete the row, and so its description and ServicoID, can no longer
                // be read for the log.
                string strLog = getLogDelete(item.Descricao);

                // The operands are reversed compared with Update, but the comparison matches the
                // same single row by GUID.
                string strCmd = $@"DELETE FROM ServicosModelo2122 WHERE @GUID = GUID";
                this._cn.ComandoSQL.CommandText = strCmd;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // ExecutaComando returns the affected-row count in LinhasAfetadas. A GUID that
                // matches nothing gives 0, and then no log is written.
                ErrorComando error = _cn.ExecutaComando(false);
                //Se excluiu
                if (error.LinhasAfetadas > 0)
                {
                    //Log - SOMENTE SE EXCLUIU
                    try
                    {
                        // The log record ties the change to the company, the acting user, the
                        // row's ServicoID, the table name and the screen label. The same block is
                        // repeated in each write method.
                        Logs logsBLL = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        // EmpresaID and UserID are read through .Value, so both must hold values.
                        // A failure here is inside the try and only drops the log entry.
                        logs.EmpresaID = this._userBO.EmpresaID.Value;
                        logs.CadastroID = this._userBO.UserID.Value;
                        // The ServicoID comes from the row read before the delete, not from the
                        // GUID argument.
                        logs.IDTabela = item.ServicoID;
                        logs.Tabela = "ServicosModelo2122";
                        logs.Tela = "Cadastros/Cadastros de Serviços Modelo 21/22";
                        logs.Log = strLog;
                        logs.IP = this._userBO.IP;
                        logsBLL.Insert(logs);
                    }
                    catch { }
                }
                // The same ErrorComando produced by ExecutaComando is returned whether or not the
                // log insert succeeded.
                return error;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        ///<summary>
        ///O Insert insere os dados de um objeto no banco e retorna o resultado do comando.
        ///É necessário, na rotina que o chamar, encapsular o mesmo com um try catch para captar e tratar possíveis erros
        ///</summary>
        ///<param name="classe">Representa o objeto que terá os dados inseridos</param>
        /// <returns>
        ///Atributo Success: Retorna true quando realizado o Insert sem erros
        ///</returns>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 classe)
        {
            // Same user guard as Delete. Insert also needs the user for the EmpresaID and
            // CadastroID columns, not only for the log.
            if (this._userBO != null)
            {
                // The log text is built from the object's description before the insert, since
                // nothing about the row exists in the database yet.
                string strLog = getLogInsert(classe.Descricao);

                // The statement has an OUTPUT clause that returns the generated ServicoID and GUID
                // of the new row. For that reason it runs through ExecutaSelect, not
                // ExecutaComando. The helper from Utils receives the table name, the identity
                // column name and the INSERT text, and its result becomes the command text.
                string strCmd = Utils.Get_InsertSQL_DBCCCHECKIDENT("ServicosModelo2122", "ServicoID", $@"INSERT INTO ServicosModelo2122 
								(EmpresaID, Modelo, TipoAssinante, TipoUtilizacao, Codigo, Descricao, Unidade, ValorSugerido, IncideBaseCalculoOrServIsento, ReducaoBC, 
                                AliquotaICMS, ClassificacaoModelo2122, AliqValorAproxTribFederais, AliqValorAproxTribEstaduais, AliqValorAproxTribMunicipais, 
                                GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, NumeroContrato, QtdeFaturada, TarifaAplicada, 
                                AliquotaPISPASEP, AliquotaCOFINS, TipoIsencao, IndicadorDescontoJudicial, CST, GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, 
                                GrupoDiciTipoTecnologia, Ativo, CadastroID) 
								OUTPUT INSERTED.ServicoID, INSERTED.GUID 
								VALUES 
								(@EmpresaID, @Modelo, @TipoAssinante, @TipoUtilizacao, @Codigo, @Descricao, @Unidade, @ValorSugerido, @IncideBaseCalculoOrServIsento, @ReducaoBC, 
                                @AliquotaICMS, @ClassificacaoModelo2122, @AliqValorAproxTribFederais, @AliqValorAproxTribEstaduais, @AliqValorAproxTribMunicipais, 
                                @GrupoSiciBanda, @GrupoSiciTecnologia, @QtdeSiciBanda, @QtdeSiciBandaDedicada, @NumeroContrato, @QtdeFaturada, @TarifaAplicada, 
                                @AliquotaPISPASEP, @AliquotaCOFINS, @TipoIsencao, @IndicadorDescontoJudicial, @CST, @GrupoDiciTipoProduto, @GrupoDiciMeioAcesso, @GrupoDiciTipoAtendimento, 
                                @GrupoDiciTipoTecnologia, @Ativo, @CadastroID)");

                this._cn.ComandoSQL.CommandText = strCmd;
                // EmpresaID is taken from the logged-in user, not from classe, so the row is
                // always stored under the user's company whatever classe carries.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IncideBaseCalculoOrServIsento", classe.IncideBaseCalculoOrServIsento));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBC", classe.ReducaoBC));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMS", classe.AliquotaICMS));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoModelo2122", classe.ClassificacaoModelo2122));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribFederais", classe.AliqValorAproxTribFederais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribEstaduais", classe.AliqValorAproxTribEstaduais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribMunicipais", classe.AliqValorAproxTribMunicipais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciBanda", classe.GrupoSiciBanda));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciTecnologia", classe.GrupoSiciTecnologia));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBanda", classe.QtdeSiciBanda));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBandaDedicada", classe.QtdeSiciBandaDedicada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", classe.NumeroContrato));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", classe.QtdeFaturada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", classe.TarifaAplicada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", classe.TipoIsencao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", classe.IndicadorDescontoJudicial));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", classe.GrupoDiciTipoProduto));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", classe.GrupoDiciMeioAcesso));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", classe.GrupoDiciTipoAtendimento));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", classe.GrupoDiciTipoTecnologia));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                // CadastroID records the acting user as the row's creator. The UPDATE statement
                // never sets it, so later edits keep the original value.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                // Reset before executing, so a failed or empty result leaves _ServicoID at 0
                // instead of an earlier insert's key.
                this._servicoID = 0;
                ErrorComando error = new ErrorComando();
                // ExecutaSelect fills the error object passed by reference and returns the OUTPUT
                // rows as a DataTable.
                DataTable dados = this._cn.ExecutaSelect(ref error);
                // All three checks must pass before the new keys are copied. A successful command
                // that returned a null or empty table is treated as not inserted, and no log is
                // written.
                if ((error.Success == true) && (dados != null) && (dados.Rows.Count > 0))
                {
                    // The value is converted to text and parsed as long. The same parse is done
                    // twice to fill both the instance field and the caller's object.
                    this._servicoID = long.Parse(dados.Rows[0]["ServicoID"].ToString());
                    classe.ServicoID = long.Parse(dados.Rows[0]["ServicoID"].ToString());
                    // classe is passed by ref, and these assignments give the caller the
                    // database-generated ServicoID and GUID without a second query.
                    classe.GUID = (Guid)dados.Rows[0]["GUID"];

                    //Log - SOMENTE SE INSERIU
                    try
                    {
                        // Logging on insert follows the same pattern as Delete.
                        Logs logsBLL = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = this._userBO.EmpresaID.Value;
                        logs.CadastroID = this._userBO.UserID.Value;
                        // Unlike Delete and Update, the logged ID is the freshly returned
                        // ServicoID now stored on classe.
                        logs.IDTabela = classe.ServicoID;
                        logs.Tabela = "ServicosModelo2122";
                        logs.Tela = "Cadastros/Cadastros de Serviços Modelo 21/22";
                        logs.Log = strLog;
                        logs.IP = this._userBO.IP;
                        logsBLL.Insert(logs);
                    }
                    catch { }
                }
                // The error object from ExecutaSelect is returned even when no row came back.
                // Callers must check Success and the keys on classe.
                return error;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        ///<summary>
        ///O Update atualiza os dados de um objeto no banco e retorna a quantidade de linhas afetadas.
        ///É necessário, na rotina que o chamar, encapsular o mesmo com um try catch para captar e tratar possíveis erros
        ///</summary>
        ///<param name="classe">Representa o objeto que terá os dados atualizados</param>
        /// <returns>
        ///Atributo LinhasAfetadas: retorna 0 se nao atualizou e 1 se atualizou com sucesso.
        ///Atributo Success: Retorna true quando realizado o Update sem erros
        ///</returns>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 classe)
        {
            // Same guard as the other write methods.
            if (this._userBO != null)
            {
                // Antes de alterar vamos buscar os dados para o log
                SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 item = SelectByGUID(classe.GUID);
                // getLogUpdate receives both the stored row and the incoming object, so the log
                // can be based on the old and new values together. It must run before the UPDATE,
                // because after it the stored row holds the new values.
                string strLog = getLogUpdate(item, classe);

                // The row is located only by GUID. EmpresaID, CadastroID, ServicoID and GUID are
                // not in the SET list, so an update cannot move a row to another company or change
                // its keys.
                string strCmd = $@"
						UPDATE ServicosModelo2122 SET 
						Modelo = @Modelo, 
						TipoAssinante = @TipoAssinante, 
						TipoUtilizacao = @TipoUtilizacao, 
						Codigo = @Codigo, 
						Descricao = @Descricao, 
						Unidade = @Unidade, 
						ValorSugerido = @ValorSugerido, 
						IncideBaseCalculoOrServIsento = @IncideBaseCalculoOrServIsento, 
						ReducaoBC = @ReducaoBC, 
						AliquotaICMS = @AliquotaICMS, 
						ClassificacaoModelo2122 = @ClassificacaoModelo2122, 
						AliqValorAproxTribFederais = @AliqValorAproxTribFederais, 
						AliqValorAproxTribEstaduais = @AliqValorAproxTribEstaduais, 
						AliqValorAproxTribMunicipais = @AliqValorAproxTribMunicipais, 
						GrupoSiciBanda = @GrupoSiciBanda, 
						GrupoSiciTecnologia = @GrupoSiciTecnologia, 
						QtdeSiciBanda = @QtdeSiciBanda, 
						QtdeSiciBandaDedicada = @QtdeSiciBandaDedicada, 
						NumeroContrato = @NumeroContrato, 
						QtdeFaturada = @QtdeFaturada, 
						TarifaAplicada = @TarifaAplicada, 
						AliquotaPISPASEP = @AliquotaPISPASEP, 
						AliquotaCOFINS = @AliquotaCOFINS, 
						TipoIsencao = @TipoIsencao, 
						IndicadorDescontoJudicial = @IndicadorDescontoJudicial, 
						CST = @CST, 
						GrupoDiciTipoProduto = @GrupoDiciTipoProduto, 
						GrupoDiciMeioAcesso = @GrupoDiciMeioAcesso, 
						GrupoDiciTipoAtendimento = @GrupoDiciTipoAtendimento, 
						GrupoDiciTipoTecnologia = @GrupoDiciTipoTecnologia, 
						Ativo = @Ativo
						WHERE GUID = @GUID";
                this._cn.ComandoSQL.CommandText = strCmd;
                // classe.GUID must be the GUID of an existing row. With an unknown GUID the UPDATE
                // affects 0 rows and no log is written.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IncideBaseCalculoOrServIsento", classe.IncideBaseCalculoOrServIsento));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoBC", classe.ReducaoBC));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaICMS", classe.AliquotaICMS));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoModelo2122", classe.ClassificacaoModelo2122));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribFederais", classe.AliqValorAproxTribFederais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribEstaduais", classe.AliqValorAproxTribEstaduais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliqValorAproxTribMunicipais", classe.AliqValorAproxTribMunicipais));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciBanda", classe.GrupoSiciBanda));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoSiciTecnologia", classe.GrupoSiciTecnologia));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBanda", classe.QtdeSiciBanda));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeSiciBandaDedicada", classe.QtdeSiciBandaDedicada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", classe.NumeroContrato));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", classe.QtdeFaturada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", classe.TarifaAplicada));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", classe.TipoIsencao));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", classe.IndicadorDescontoJudicial));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CST", classe.CST));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoProduto", classe.GrupoDiciTipoProduto));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciMeioAcesso", classe.GrupoDiciMeioAcesso));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoAtendimento", classe.GrupoDiciTipoAtendimento));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoDiciTipoTecnologia", classe.GrupoDiciTipoTecnologia));
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                // The affected-row count decides whether the log is written. A statement that
                // changes no values but matches the row still counts as affected in SQL Server.
                ErrorComando error = this._cn.ExecutaComando(false);
                //Se alterou
                if (error.LinhasAfetadas > 0)
                {
                    //Log - SOMENTE SE ALTEROU
                    try
                    {
                        Logs logsBLL = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = this._userBO.EmpresaID.Value;
                        logs.CadastroID = this._userBO.UserID.Value;
                        // The logged ID comes from the row read before the update, since the SET
                        // list never touches ServicoID.
                        logs.IDTabela = item.ServicoID;
                        logs.Tabela = "ServicosModelo2122";
                        logs.Tela = "Cadastros/Cadastros de Serviços Modelo 21/22";
                        logs.Log = strLog;
                        logs.IP = this._userBO.IP;
                        logsBLL.Insert(logs);
                    }
                    catch { }
                }
                // The command's result is returned unchanged. A logging failure never turns a
                // successful update into an error.
                return error;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Update para ativar e desativar
        /// </summary>
        /// <param name="GUID">informar o GUID para que o mesmo atualize o campo Ativo</param>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            // Same guard as the other write methods.
            if (this._userBO != null)
            {
                // Antes de alterar vamos buscar os dados para o log
                SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo2122 item = SelectByGUID(GUID);
                // The log receives the negation of the stored Ativo, which is the value the row
                // will hold after the toggle. Example: stored Ativo true gives false in the log,
                // matching the state the UPDATE leaves behind.
                string strLog = getLogUpdateAtivo(item.Descricao, !item.Ativo);

                // Bitwise XOR with 1 flips the bit column in place: 1 ^ 1 = 0 and 0 ^ 1 = 1. No
                // new value is passed in, so calling the method twice restores the original state.
                string strCmd = $@"UPDATE ServicosModelo2122 SET Ativo = Ativo^1 WHERE GUID = @GUID";
                this._cn.ComandoSQL.CommandText = strCmd;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // Only the GUID parameter is needed, because the new Ativo is computed by the
                // database from the current one.
                ErrorComando error = _cn.ExecutaComando(false);
                //Se alterou
                if (error.LinhasAfetadas > 0)
                {
                    //Log - SOMENTE SE ALTEROU
                    try
                    {
                        Logs logsBLL = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logs = new Classes.AcessoDados.Logs();
                        logs.EmpresaID = this._userBO.EmpresaID.Value;
                        logs.CadastroID = this._userBO.UserID.Value;
                        // Same log record as the other methods, keyed by the ServicoID of the row
                        // read before the toggle.
                        logs.IDTabela = item.ServicoID;
                        logs.Tabela = "ServicosModelo2122";
                        logs.Tela = "Cadastros/Cadastros de Serviços Modelo 21/22";
                        logs.Log = strLog;
                        logs.IP = this._userBO.IP;
                        logsBLL.Insert(logs);
                    }
                    catch { }
                }
                // The caller receives the command result. The log is written only when the toggle
                // affected a row.
                return error;
            }
            else
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
        }
    }
}
