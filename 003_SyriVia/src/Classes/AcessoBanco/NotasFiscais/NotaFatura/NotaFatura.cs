/*
 * Reads and writes rows of the NotaFatura table through one Connection object per instance and
 * records a log entry after each successful change. Every write method follows the same sequence:
 * it refuses to run when _userBO is null, loads the current row with SelectByGUID where needed,
 * builds a log message, sets CommandText and parameters on _cn.ComandoSQL, and executes. Only when
 * rows were affected does it insert a Logs record, and it discards any exception from that step.
 * Insert copies the party data from Pessoas, while Update takes the same fields from the caller's
 * object. SelectDataToDatatable hands listing over to SelectDataToDatatableCore.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura
{
    public partial class NotaFatura
    {
        /// <summary>
        /// Shared by every method: each one writes its own SQL into _cn.ComandoSQL.CommandText and
        /// adds its parameters to that same command before executing it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, UserID and IP for inserts and log entries. When it is null, each
        /// write method returns Success false with LinhasAfetadas -1 before touching the database.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Insert sets this to 0 before executing and to the new identity only on success, so after
        /// a failed insert it reads 0 rather than a previous id.
        /// </summary>
        private long _notaFaturaID;
        public long _NotaFaturaID
        {
            get
            {
                return _notaFaturaID;
            }
            set
            {
                _notaFaturaID = value;
            }
        }

        private string strItem = "Nota Fatura";

        /// <summary>
        /// The user object is optional. Without it the instance can still call
        /// SelectDataToDatatable, but Delete, Insert, Update, UpdateCancelar and SetCancel all
        /// return the null-user error.
        /// </summary>
        public NotaFatura(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Translates a caller-supplied column name into a fixed SQL column expression, so free
        /// text never becomes part of the SQL. Input is trimmed and matched case-sensitively: "
        /// NumeroNF " gives F.NumeroNF, while "numeronf", null or blank fall through to
        /// F.NotaFaturaID.
        /// </summary>
        private static string GetSafeListOrderColumn(string column)
        {
            switch ((column ?? string.Empty).Trim())
            {
                case "NumeroNF":
                    return "F.NumeroNF";
                case "DataEmissao":
                    return "F.DataEmissao";
                case "DataPrestacao":
                    return "F.DataPrestacao";
                case "RazaoSocial":
                    return "F.RazaoSocial";
                case "CNPJCPF":
                    return "F.CNPJCPF";
                case "TipoEmpresa":
                    return "F.TipoEmpresa";
                // Both the id and the name sort by the stored name column F.Municipio.
                case "MunicipioID":
                case "Municipio":
                    return "F.Municipio";
                case "UF":
                    return "F.UF";
                case "Cancelado":
                    return "F.Cancelado";
                case "GeradoEm":
                // GeradoEm and DataCadastro are aliases for the same column, as are Cadastro and
                // GeradoPor on the next case.
                case "DataCadastro":
                    return "F.DataCadastro";
                case "Cadastro":
                case "GeradoPor":
                    return "F.Cadastro";
                case "Total":
                case "ValorTotal":
                    // Both totals map to the computed TotalOrdenacao column under the TotalOrdem
                    // alias, not to a column of F.
                    return "TotalOrdem.TotalOrdenacao";
                case "GUID":
                default:
                    return "F.NotaFaturaID";
            }
        }

        /// <summary>
        /// Deletes by GUID. The current row is loaded first because both the log text (its
        /// NumeroNF) and the log's IDTabela come from it and cannot be read once the row is gone.
        /// </summary>
        public SyriVia.ErrorComando Delete(Guid GUID)
        {
            if ((_userBO == null))
            {
                return new SyriVia.ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Delete. UsuarioBO é NULL."};
            }

            //Carrega os dados atuais
            var classeAtu = SelectByGUID(GUID);

            //Carrega o Log
            var msg = getLogDelete(classeAtu.NumeroNF.ToString());

            //Regra SQL Delete
            string strSQL = $@"DELETE FROM NotaFatura WHERE @GUID = GUID";
            // "@GUID = GUID" compares the same way as "GUID = @GUID"; at most the rows carrying
            // that GUID are removed.
            _cn.ComandoSQL.CommandText = strSQL;

            //Parametros SQL
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            //Executa Sql
            var err = _cn.ExecutaComando(false);

            //Salva no Log as Alterações feitas
            if (err.LinhasAfetadas > 0)
            {
                // Logging errors are swallowed, so the returned result reflects only the DELETE,
                // even if no log entry was written.
                try
                {
                    var salvarLogs = new AcessoBanco.Logs().Insert(
                        new Classes.AcessoDados.Logs
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classeAtu.NotaFaturaID,
                            Tabela = "NotaFatura",
                            Tela = "Nota Fiscal / Nota Fatura",
                            Log = msg,
                            IP = _userBO.IP
                        });
                }
                catch (Exception)
                {
                }
            }

            // The caller gets the result of the delete command itself; LinhasAfetadas 0 means no
            // row had that GUID and no log was attempted.
            return err;
        }

        /// <summary>
        /// Inserts a row and, on success, writes the new NotaFaturaID and GUID back into the
        /// caller's object through ref. Only PessoaID, dates, NumeroNF and Observacao come from the
        /// object. Every name, document and address field is copied from the Pessoas row, with
        /// country and municipality names taken from the joined tables.
        /// </summary>
        public SyriVia.ErrorComando Insert(ref Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura classe)
        {
            if ((_userBO == null))
            {
                return new SyriVia.ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }

            //Carrega o Log
            var msg = getLogInsert(classe.NumeroNF.ToString());

            // The INSERT is fed by a SELECT with inner joins, so if PessoaID has no row, or its
            // MunicipioID or PaisID has no match, nothing is inserted and no result row comes
            // back. OUTPUT returns the new id and GUID as a result set, which is why this method
            // runs ExecutaSelect rather than ExecutaComando. Endereco is filled from p.Logradouro.
            var strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NotaFatura", "NotaFaturaID", $@"INSERT INTO NotaFatura (EmpresaID, PessoaID, DataEmissao, DataPrestacao, NumeroNF, Observacao, 
										RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, Email, Telefone, Celular, Endereco, Numero, 
										Complemento, Bairro, PaisID, Pais, MunicipioID, Municipio, UF, CEP, 
										CadastroID) 
									OUTPUT INSERTED.NotaFaturaID, INSERTED.GUID 
									SELECT @EmpresaID, @PessoaID, @DataEmissao, @DataPrestacao, @NumeroNF, @Observacao, 
										p.RazaoSocial, p.NomeFantasia, p.TipoEmpresa, p.CNPJCPF, p.IERG, p.IM, p.Email, p.Telefone, p.Celular, p.Logradouro, p.Numero, 
										p.Complemento, p.Bairro, p.PaisID, pa.Nome, p.MunicipioID, m.Nome, p.UF,p.CEP, 
										@CadastroID
									FROM Pessoas p WITH (NOLOCK)
									INNER JOIN Municipios m ON m.MunicipioID = p.MunicipioID
									INNER JOIN Paises pa ON pa.PaisID = p.PaisID
									WHERE PessoaID = @PessoaID
									");
            _cn.ComandoSQL.CommandText = strSQL;

            //Parametros SQL
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacao", classe.DataPrestacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", classe.Observacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

            // Reset before executing, so a failed insert does not leave a stale id from an earlier
            // call.
            _notaFaturaID = 0;
            SyriVia.ErrorComando err = new SyriVia.ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // The id is read through ToString and long.Parse, so it is accepted whatever
                // integer type the result column has.
                _notaFaturaID = long.Parse(dt.Rows[0]["NotaFaturaID"].ToString());
                classe.NotaFaturaID = long.Parse(dt.Rows[0]["NotaFaturaID"].ToString());
                classe.GUID = (Guid)dt.Rows[0]["GUID"];
                //Log Mudanças
                try
                {
                    var salvarLogs = new AcessoBanco.Logs().Insert(
                        new Classes.AcessoDados.Logs
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classe.NotaFaturaID,
                            Tabela = "NotaFatura",
                            Tela = "Nota Fiscal / Nota Fatura",
                            Log = msg,
                            IP = _userBO.IP
                        });
                }
                catch (Exception)
                {
                }
            }

            // With an empty result (no matching person), no id or GUID is written back and no log
            // is attempted.
            return err;
        }

        /// <summary>
        /// Overwrites the editable fields of the row with this GUID using the caller's values;
        /// classe.GUID must have a value. The row is read before the UPDATE so that getLogUpdate
        /// can compare its old values with the new ones.
        /// </summary>
        public SyriVia.ErrorComando Update(ref Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura classe)
        {
            if ((_userBO == null))
            {
                return new SyriVia.ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Update. UsuarioBO é NULL." };
            }

            //Carrega os dados atuais
            Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura classeAtu = SelectByGUID(classe.GUID.Value);

            //Carrega o Log
            var msg = getLogUpdate(classeAtu, classe);

            // Country and municipality are resolved from codes: @PaisID is matched against
            // Paises.Codigo, not PaisID, and @CodigoMunicipio against Municipios.Codigo. When no
            // row has that code, the subquery yields NULL and the id and name columns are set to
            // NULL.
            var strSQL = $@"
						UPDATE NotaFatura SET 
						PessoaID = @PessoaID, 
						DataEmissao = @DataEmissao, 
						DataPrestacao = @DataPrestacao, 
						NumeroNF = @NumeroNF, 
						Observacao = @Observacao, 
						RazaoSocial = @RazaoSocial, 
						NomeFantasia = @NomeFantasia, 
						TipoEmpresa = @TipoEmpresa, 
						CNPJCPF = @CNPJCPF, 
						IERG = @IERG, 
						IM = @IM, 
						Email = @Email, 
						Telefone = @Telefone, 
						Celular = @Celular, 
						Endereco = @Endereco, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						PaisID = (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @PaisID), 
						Pais = (SELECT Nome FROM Paises WITH (NOLOCK) WHERE Codigo = @PaisID), 
						MunicipioID = (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), 
						Municipio = (SELECT Nome FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), 
						UF = @UF, 
						CEP = @CEP
						WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = strSQL;

            //Parametros SQL
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacao", classe.DataPrestacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", classe.Observacao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
            // The person type is derived from the digits of CNPJCPF. "12.345.678/0001-90" has 14
            // digits, so it gives "J"; "123.456.789-01" has 11, so it gives "F". CNPJCPF itself is
            // stored as passed, punctuation included.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", Utils.FiltraNumeros(classe.CNPJCPF).Length > 11 ? "J" : "F"));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IERG", classe.IERG));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", classe.Celular));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Endereco", classe.Endereco));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PaisID", classe.PaisID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));

            //Executa Sql
            var err = _cn.ExecutaComando(false);

            //Salva no Log as Alterações feitas
            if (err.LinhasAfetadas > 0)
            {
                try
                {
                    var salvarLogs = new AcessoBanco.Logs().Insert(
                        new Classes.AcessoDados.Logs
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classeAtu.NotaFaturaID,
                            Tabela = "NotaFatura",
                            Tela = "Nota Fiscal / Nota Fatura",
                            Log = msg,
                            IP = _userBO.IP
                        });
                }
                catch (Exception)
                {
                }
            }

            return err;
        }

        /// <summary>
        /// Always marks the row cancelled, stamping the current date and CanceladoID, whatever its
        /// current state. Unlike SetCancel, it never clears a cancellation.
        /// </summary>
        public SyriVia.ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
        {
            if ((_userBO == null))
            {
                return new SyriVia.ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação UpdateCancelar. UsuarioBO é NULL." };
            }

            //Carrega os dados atuais
            var classeAtu = SelectByGUID(GUID);

            //Carrega o Log
            var msg = getLogUpdateCancelar(classeAtu.NumeroNF.ToString(), classeAtu.Cancelado ? false : true);

            var strSQL = $@"
				UPDATE NotaFatura SET 
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = strSQL;

            //Parametros SQL
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

            //Executa Sql
            var err = _cn.ExecutaComando(false);

            //Salva no Log as Alterações feitas
            if (err.LinhasAfetadas > 0)
            {
                try
                {
                    var salvarLogs = new AcessoBanco.Logs().Insert(
                        new Classes.AcessoDados.Logs
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classeAtu.NotaFaturaID,
                            Tabela = "NotaFatura",
                            Tela = "Nota Fiscal / Nota Fatura",
                            Log = msg,
                            IP = _userBO.IP
                        });
                }
                catch (Exception)
                {
                }
            }
            return err;
        }

        /// <summary>
        /// Toggles the cancelled state of the row with this GUID. It sets or clears the
        /// cancellation date and CanceladoID together with the flag.
        /// </summary>
        public SyriVia.ErrorComando SetCancel(Guid GUID, int CanceladoID)
        {
            if ((_userBO == null))
            {
                return new SyriVia.ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação SetCancel. UsuarioBO é NULL." };
            }

            //Carrega os dados atuais
            Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura classeAtu = SelectByGUID(GUID);

            //Carrega o Log
            string msg = getLogSetCancel(classeAtu.EmpresaID.ToString(), classeAtu.Cancelado ? false : true);

            // In an SQL UPDATE every right-hand expression sees the pre-update values, so the CASE
            // tests the old Cancelado. For example, going from 0 to 1 stores GETDATE() and
            // @CanceladoID; going from 1 to 0 stores NULL in both. XOR with 1 flips 0 and 1.
            var strSQL = $@"
									UPDATE NotaFatura SET
                                    Cancelado = Cancelado ^ 1, 
                                    DataCancelado = CASE 
                                                        WHEN Cancelado = 0 THEN GETDATE()
                                                        ELSE NULL                         
                                                    END,
                                    CanceladoID = CASE 
                                                     WHEN Cancelado = 0 THEN @CanceladoID 
                                                     ELSE NULL                            
                                                  END
                                    WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = strSQL;

            //Parametros SQL
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));

            //Executa Sql
            var err = _cn.ExecutaComando(false);

            //Salva no Log as Alterações feitas
            if (err.LinhasAfetadas > 0)
            {
                try
                {
                    var salvarLogs = new AcessoBanco.Logs().Insert(
                        new Classes.AcessoDados.Logs
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classeAtu.NotaFaturaID,
                            Tabela = "NotaFatura",
                            Tela = "Nota Fiscal / Nota Fatura",
                            Log = msg,
                            IP = _userBO.IP
                        });
                }
                catch (Exception)
                {
                }

            }

            // As in the other write methods, the log is attempted only when the UPDATE touched at
            // least one row, and its failure does not change this result.
            return err;
        }

        /// <summary>
        /// Delegates to SelectDataToDatatableCore with its flag argument set to true. Unlike the
        /// write methods, it does not check _userBO.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NotaFatura.NotaFatura> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
        {
            return SelectDataToDatatableCore(datatable, true);
        }
    }
}
