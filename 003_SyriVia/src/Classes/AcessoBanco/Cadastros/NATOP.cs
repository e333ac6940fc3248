/*
 * Writes rows of the NATOP table for the logged-in user's company: insert, full update,
 * active-flag toggle and delete, each run through the instance's single Connection command. Each
 * write needs the UsuarioBO given to the constructor; without it the method returns a failed
 * ErrorComando and touches nothing. Update, toggle and delete first load the current row with
 * SelectByGUID so the audit text can be built before the change. An audit entry goes to Logs only
 * when the database reports a result, and any failure while logging is swallowed, so the caller
 * always gets the database outcome.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP
    {
        /// <summary>
        /// Created once per instance; every method sets CommandText and adds parameters on its
        /// shared ComandoSQL.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Supplies the company, user ID and IP written into inserted rows and audit entries; null
        /// disables every write method.
        /// </summary>
        BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Key of the last row added by Insert on this instance; it is 0 until an insert succeeds.
        /// </summary>
        private long _nATOPID = 0;
        public long _NATOPID
        {
            get { return _nATOPID; }
            set { _nATOPID = value; }
        }private string strItem = "NATOP Modelo 55";
        
        /// <summary>
        /// The user is optional so the class can be built without one, but then the write methods
        /// refuse to run.
        /// </summary>
        public NATOP(BusinessObject.UsuarioBO userBO = null) 
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Turns a status filter value into true, false or null, where null means no filtering.
        /// </summary>
        private static bool? NormalizeStatusFilter(object statusValue)
        {
            // Convert.ToString turns a null object into an empty string, which the next check maps
            // to null.
            string status = Convert.ToString(statusValue)?.Trim();
            if (string.IsNullOrWhiteSpace(status))
                return null;

            // A list such as "1,0" asks for both states, so it gives null instead of picking one.
            string[] statusValues = status.Split(',');
            if (statusValues.Length != 1)
                return null;

            // Case and spaces are ignored, so " True " and "1" both give true, "FALSE" and "0"
            // give false, and "yes" falls through to null.
            string normalizedStatus = statusValues[0].Trim().ToLowerInvariant();
            if (normalizedStatus == "1" || normalizedStatus == "true")
                return true;

            if (normalizedStatus == "0" || normalizedStatus == "false")
                return false;

            return null;
        }
        /// <summary>
        /// Deletes the row with the given GUID and, if a row went away, records its code in the
        /// audit log.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deletion because its Codigo and NATOPID are no longer
                // available afterwards.
                SyriVia.Classes.AcessoDados.Cadastros.NATOP pDados = SelectByGUID(GUID);
                string strLog = getLogDelete(pDados.Codigo);
                // The comparison is written with the parameter first; it matches the same rows as
                // GUID = @GUID.
                string strCommand = string.Format("DELETE FROM NATOP WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = strCommand;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando eRetorno = _cn.ExecutaComando(false);
                // A GUID that matches no row gives zero affected rows, so no audit entry is
                // written for it.
                if (eRetorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        // Any error here, including a null EmpresaID or UserID on the user, is
                        // caught so the completed delete is still reported.
                        SyriVia.Classes.AcessoBanco.Logs log = new SyriVia.Classes.AcessoBanco.Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = pDados.NATOPID;
                        logDados.Tabela = "NATOP";
                        logDados.Tela = "Cadastros/Cadastros de NATOP Modelo 55";
                        logDados.Log = strLog;
                        logDados.IP = _userBO.IP;
                        log.Insert(logDados);
                    }
                    catch { }
                }
                return eRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts the record and writes the generated NATOPID and GUID back into the caller's
        /// object, which is why it is passed by ref.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.NATOP classe)
        {
            if (_userBO != null)
            {
                // The audit text is built from the code before the insert, since it does not
                // depend on the new key.
                string strLog = getLogInsert(classe.Codigo);
                // The OUTPUT clause returns the new identity and GUID as a result set, so the
                // command is run with ExecutaSelect below rather than ExecutaComando.
                string strCommand = Utils.Get_InsertSQL_DBCCCHECKIDENT("NATOP", "NATOPID",
                    String.Format(@"INSERT INTO NATOP 
									(EmpresaID, NaturezaID, Codigo, ICMS_CST, IPI_Sujeito, IPI_CST, IPI_CodEnquadramento, PIS_CST, COFINS_CST, 
                                    IBSCBS_CST, IBSCBS_ClassTrib, IBSCBS_TribRegularPossui, IBSCBS_CSTReg, IBSCBS_ClassTribReg,
                                    ICMS_Calc_INTerestadual, ICMS_Calc_INTerestadualPossui, Codigo_Beneficio, Ativo, CadastroID) 
									OUTPUT INSERTED.NATOPID, INSERTED.GUID 
									VALUES 
									(@EmpresaID, @NaturezaID, @Codigo, @ICMS_CST, @IPI_Sujeito, @IPI_CST, @IPI_CodEnquadramento, @PIS_CST, @COFINS_CST, 
                                    @IBSCBS_CST, @IBSCBS_ClassTrib, @IBSCBS_TribRegularPossui, @IBSCBS_CSTReg, @IBSCBS_ClassTribReg,
                                    @ICMS_Calc_INTerestadual, @ICMS_Calc_INTerestadualPossui, @Codigo_Beneficio, @Ativo, @CadastroID)"
                                    ));

                this._cn.ComandoSQL.CommandText = strCommand;
                // Company and author come from the logged-in user, not from the record;
                // EmpresaID.Value throws here if the user has no company set.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", classe.NaturezaID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_CST", classe.ICMS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_Sujeito", classe.IPI_Sujeito));
                // Optional text fields are replaced with an empty string, because ADO.NET treats a
                // parameter whose value is null as not supplied and the command would fail; Codigo
                // and the ICMS, PIS and COFINS codes are passed as they are.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_CST", String.IsNullOrEmpty(classe.IPI_CST) ? "" : classe.IPI_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_CodEnquadramento", String.IsNullOrEmpty(classe.IPI_CodEnquadramento) ? "" : classe.IPI_CodEnquadramento));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_CST", classe.PIS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_CST", classe.COFINS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CST", String.IsNullOrEmpty(classe.IBSCBS_CST) ? "" : classe.IBSCBS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTrib", String.IsNullOrEmpty(classe.IBSCBS_ClassTrib) ? "" : classe.IBSCBS_ClassTrib));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_TribRegularPossui", classe.IBSCBS_TribRegularPossui));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CSTReg", String.IsNullOrEmpty(classe.IBSCBS_CSTReg) ? "" : classe.IBSCBS_CSTReg));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTribReg", String.IsNullOrEmpty(classe.IBSCBS_ClassTribReg) ? "" : classe.IBSCBS_ClassTribReg));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadual", classe.ICMS_Calc_INTerestadual));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadualPossui", classe.ICMS_Calc_INTerestadualPossui));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", String.IsNullOrEmpty(classe.Codigo_Beneficio) ? "" : classe.Codigo_Beneficio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                // Cleared before running so a failed insert never leaves the key of an earlier
                // insert in _NATOPID.
                this._nATOPID = 0;
                ErrorComando eRetorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref eRetorno);
                // The key and GUID are copied only when a row actually came back; otherwise the
                // record keeps its previous values.
                if (eRetorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The identity is read through its text form, so any integer column type
                    // parses into a long.
                    this._nATOPID = long.Parse(dt.Rows[0]["NATOPID"].ToString());
                    classe.NATOPID = long.Parse(dt.Rows[0]["NATOPID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];
                    // Logging runs after the keys are set so the entry can point at the new
                    // NATOPID.
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs log = new SyriVia.Classes.AcessoBanco.Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = classe.NATOPID;
                        logDados.Tabela = "NATOP";
                        logDados.Tela = "Cadastros/Cadastros de NATOP Modelo 55";
                        logDados.Log = strLog;
                        logDados.IP = _userBO.IP;
                        log.Insert(logDados);
                    }
                    catch { }
                }
                return eRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Overwrites every editable column of the row identified by classe.GUID and logs the old
        /// and new values.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.NATOP classe)
        {
            if (_userBO != null)
            {
                // Loaded before the update so getLogUpdate can compare the stored values with the
                // new ones; GUID.Value throws if the record has no GUID.
                SyriVia.Classes.AcessoDados.Cadastros.NATOP dadosAtiuais = SelectByGUID(classe.GUID.Value);
                string strLog = getLogUpdate(dadosAtiuais, classe);
                // EmpresaID and CadastroID are left out of the SET list, so an update never moves
                // a row to another company or author.
                string strCommand = String.Format(@"
						UPDATE NATOP SET  
						NaturezaID = @NaturezaID, 
						Codigo = @Codigo, 
						ICMS_CST = @ICMS_CST, 
						IPI_Sujeito = @IPI_Sujeito, 
						IPI_CST = @IPI_CST, 
						IPI_CodEnquadramento = @IPI_CodEnquadramento, 
						PIS_CST = @PIS_CST, 
						COFINS_CST = @COFINS_CST, 
                        IBSCBS_CST = @IBSCBS_CST,
                        IBSCBS_ClassTrib = @IBSCBS_ClassTrib,
                        IBSCBS_TribRegularPossui = @IBSCBS_TribRegularPossui,
                        IBSCBS_CSTReg = @IBSCBS_CSTReg,
                        IBSCBS_ClassTribReg = @IBSCBS_ClassTribReg,
						ICMS_Calc_INTerestadual = @ICMS_Calc_INTerestadual, 
						ICMS_Calc_INTerestadualPossui = @ICMS_Calc_INTerestadualPossui, 
						Codigo_Beneficio = @Codigo_Beneficio, 
						Ativo = @Ativo
						WHERE GUID = @GUID");
                this._cn.ComandoSQL.CommandText = strCommand;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NaturezaID", classe.NaturezaID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_CST", classe.ICMS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_Sujeito", classe.IPI_Sujeito));
                // The same empty-string substitution as in Insert keeps null optional fields from
                // leaving a parameter unsupplied.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_CST", String.IsNullOrEmpty(classe.IPI_CST) ? "" : classe.IPI_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IPI_CodEnquadramento", String.IsNullOrEmpty(classe.IPI_CodEnquadramento) ? "" : classe.IPI_CodEnquadramento));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@PIS_CST", classe.PIS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@COFINS_CST", classe.COFINS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CST", String.IsNullOrEmpty(classe.IBSCBS_CST) ? "" : classe.IBSCBS_CST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTrib", String.IsNullOrEmpty(classe.IBSCBS_ClassTrib) ? "" : classe.IBSCBS_ClassTrib));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_TribRegularPossui", classe.IBSCBS_TribRegularPossui));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_CSTReg", String.IsNullOrEmpty(classe.IBSCBS_CSTReg) ? "" : classe.IBSCBS_CSTReg));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IBSCBS_ClassTribReg", String.IsNullOrEmpty(classe.IBSCBS_ClassTribReg) ? "" : classe.IBSCBS_ClassTribReg));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadual", classe.ICMS_Calc_INTerestadual));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ICMS_Calc_INTerestadualPossui", classe.ICMS_Calc_INTerestadualPossui));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", String.IsNullOrEmpty(classe.Codigo_Beneficio) ? "" : classe.Codigo_Beneficio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                ErrorComando eRetorno = _cn.ExecutaComando(false);
                // Zero affected rows means no row had that GUID, and then nothing is logged.
                if (eRetorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs log = new SyriVia.Classes.AcessoBanco.Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        // The audit entry uses the key from the row read earlier, since the
                        // incoming record is not required to carry NATOPID.
                        logDados.IDTabela = dadosAtiuais.NATOPID;
                        logDados.Tabela = "NATOP";
                        logDados.Tela = "Cadastros/Cadastros de NATOP Modelo 55";
                        logDados.Log = strLog;
                        logDados.IP = _userBO.IP;
                        log.Insert(logDados);
                    }
                    catch { }
                }
                return eRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }
        /// <summary>
        /// Flips the active flag of one row in the database and logs the new state.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                SyriVia.Classes.AcessoDados.Cadastros.NATOP pDados = SelectByGUID(GUID);
                // The log receives the negated stored flag, which is the value the row will hold
                // once the toggle runs.
                string strLog = getLogUpdateAtivo(pDados.Codigo, !pDados.Ativo);
                // Bitwise XOR with 1 flips the bit in SQL itself: 1^1 gives 0 and 0^1 gives 1, so
                // the caller does not send the new value.
                string strCommand = "UPDATE NATOP SET Ativo = Ativo^1 WHERE GUID = @GUID";
                this._cn.ComandoSQL.CommandText = strCommand;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                ErrorComando eRetorno = _cn.ExecutaComando(false);
                // The log entry is written only when a row was toggled; a GUID with no match
                // leaves the log untouched.
                if (eRetorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        SyriVia.Classes.AcessoBanco.Logs log = new SyriVia.Classes.AcessoBanco.Logs(null);
                        SyriVia.Classes.AcessoDados.Logs logDados = new SyriVia.Classes.AcessoDados.Logs();
                        logDados.EmpresaID = _userBO.EmpresaID.Value;
                        logDados.CadastroID = _userBO.UserID.Value;
                        logDados.IDTabela = pDados.NATOPID;
                        logDados.Tabela = "NATOP";
                        logDados.Tela = "Cadastros/Cadastros de NATOP Modelo 55";
                        logDados.Log = strLog;
                        logDados.IP = _userBO.IP;
                        log.Insert(logDados);
                    }
                    catch { }
                }
                return eRetorno;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
            }
        }
    }
}
