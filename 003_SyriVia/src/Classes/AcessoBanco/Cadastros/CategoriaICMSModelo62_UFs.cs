/*
 * Data access for the per-state (UF) rows of an ICMS Modelo 62 category: it inserts, updates,
 * deletes and reads rows of CategoriaICMSModelo62_UFs through a single Connection command. Insert
 * and Update first run NFModelo62DiferimentoPolicy.ValidarConfiguracao and stop if it returns a
 * message. Delete and Update read the current row by GUID before writing so they can build a
 * change log. Each successful write then appends an entry through Logs, and any failure while
 * logging is swallowed. Every public method needs a non-null UsuarioBO; without one, writes return
 * an ErrorComando with LinhasAfetadas -1 and reads return null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class CategoriaICMSModelo62_UFs
    {
        #region Private Fields
        /// <summary>
        /// One Connection per instance. Every public method sets the CommandText of its ComandoSQL
        /// and adds parameters to that same command.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Optional in the constructor, but each public method checks it first. Its EmpresaID,
        /// UserID and IP fill the log entry, and UserID also becomes CadastroID on insert.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID returned by the last Insert. It is reset to 0 before the insert runs, so it
        /// stays 0 if the insert fails or returns no row.
        /// </summary>
        private long _iD = 0;
        #endregion

        #region Public Fields
        public long _ID { get { return _iD; } set { _iD = value; } }
        /// <summary>
        /// Label used at the start of every log message. getLogUpdate lowercases it when it appears
        /// mid-sentence.
        /// </summary>
        string strItem = "Categoria de ICMS Modelo 62 - UFs";
        #endregion

        #region Construtores
        public CategoriaICMSModelo62_UFs(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }
        #endregion

        /// <summary>
        /// Turns a database value into a Guid. Null or DBNull gives Guid.Empty, a boxed Guid is
        /// returned as is, and anything else is parsed from its string form; text that does not
        /// parse also gives Guid.Empty instead of throwing.
        /// </summary>
        private static Guid GetGuidValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return Guid.Empty;

            if (value is Guid guid)
                return guid;

            return Guid.TryParse(value.ToString(), out var parsedGuid) ? parsedGuid : Guid.Empty;
        }

        /// <summary>
        /// Copies the four deferral columns from a row into the object. It is shared by both
        /// single-row selects and the list select, so their SELECT lists must include these
        /// columns. Convert throws on DBNull, so the columns are expected to be non-null.
        /// </summary>
        internal static void LerDiferimento(DataRow row, SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe)
        {
            classe.DefinirDiferimento = Convert.ToBoolean(row["DefinirDiferimento"]);
            classe.PercentualDiferimento = Convert.ToDecimal(row["PercentualDiferimento"]);
            classe.FormacaoBaseDiferimento = Convert.ToInt32(row["FormacaoBaseDiferimento"]);
            classe.IncluirFCPDiferimento = Convert.ToBoolean(row["IncluirFCPDiferimento"]);
        }

        /// <summary>
        /// Adds the four deferral parameters to the current command. It is shared by Insert and
        /// Update, whose SQL both reference these four names.
        /// </summary>
        private void AdicionarParametrosDiferimento(SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe)
        {
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DefinirDiferimento", classe.DefinirDiferimento));
            // The percentage is sent as decimal(7,4), so at most three integer digits and four
            // decimals, for example 12.3456.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PercentualDiferimento", SqlDbType.Decimal) { Precision = 7, Scale = 4, Value = classe.PercentualDiferimento });
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormacaoBaseDiferimento", classe.FormacaoBaseDiferimento));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IncluirFCPDiferimento", classe.IncluirFCPDiferimento));
        }

        #region Public Methods
        /// <summary>
        /// Reads the row first to get its UF and ID for the log, then deletes by GUID. The log is
        /// written only when at least one row was affected, so deleting a GUID that does not exist
        /// returns the ErrorComando with no log entry.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // This read has to happen before the DELETE, because after it runs the UF and ID
                // are no longer in the table to go into the log.
                SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe = this.SelectByGUID(GUID);
                string log = getLogDelete(classe.UF);

                string Query = string.Format(@"DELETE FROM CategoriaICMSModelo62_UFs WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = _cn.ExecutaComando();
                if (error.LinhasAfetadas > 0)
                {
                    // A failure while logging is swallowed, so the caller still gets the delete
                    // result even if no log entry was written.
                    try
                    {
                        Logs AcessoLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs clLog = new SyriVia.Classes.AcessoDados.Logs();
                        clLog.EmpresaID = _userBO.EmpresaID.Value;
                        clLog.CadastroID = _userBO.UserID.Value;
                        clLog.IDTabela = classe.ID;
                        clLog.Tabela = "CategoriaICMSModelo62_UFs";
                        clLog.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        clLog.Log = log;
                        clLog.IP = _userBO.IP;
                        AcessoLog.Insert(clLog);
                    }
                    catch
                    {
                    }
                }
                return error;
            }
            else return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }
        /// <summary>
        /// Validates the deferral settings, inserts the row, and writes the new ID and GUID back
        /// into the passed object, both in its fields and through the ref parameter. It also stores
        /// the ID in _ID. A validation message is returned as a failed ErrorComando before the user
        /// check and before any SQL is built.
        /// </summary>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe)
        {
            string erroDiferimento = NFModelo62DiferimentoPolicy.ValidarConfiguracao(classe);
            if (!string.IsNullOrEmpty(erroDiferimento))
                return new ErrorComando { Success = false, Mensagem = erroDiferimento };

            if (_userBO != null)
            {
                // The insert log is the "inserido" line followed by a diff against a freshly
                // constructed object. Every field that differs from that object's defaults is
                // therefore listed as changed from its default to the new value.
                string log = getLogInsert(classe.UF) + getLogUpdate(new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs(), classe);

                // The OUTPUT clause makes the INSERT return the new ID and GUID as a result set.
                // That is why the command runs through ExecutaSelect below and not through
                // ExecutaComando.
                string Query = Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaICMSModelo62_UFs", "ID", string.Format(@"
					INSERT INTO CategoriaICMSModelo62_UFs 
					(CategoriaICMSModelo62ID, UF, Aliquota, Reducao, AliquotaFCP, IE_UF_Destino, DefinirDiferimento, PercentualDiferimento, FormacaoBaseDiferimento, IncluirFCPDiferimento, CadastroID)
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@CategoriaICMSModelo62ID, @UF, @Aliquota, @Reducao, @AliquotaFCP, @IE_UF_Destino, @DefinirDiferimento, @PercentualDiferimento, @FormacaoBaseDiferimento, @IncluirFCPDiferimento, @CadastroID)
					"));

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", classe.CategoriaICMSModelo62ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Reducao", classe.Reducao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaFCP", classe.AliquotaFCP));
                AdicionarParametrosDiferimento(classe);
                // A null or whitespace-only state registration is stored as NULL. Any other value
                // is trimmed, so "  123 " is saved as "123".
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE_UF_Destino", string.IsNullOrWhiteSpace(classe.IE_UF_Destino) ? DBNull.Value : (object)classe.IE_UF_Destino.Trim()));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

                this._iD = 0;

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // ID is parsed from its string form, so it works whatever numeric type the
                        // column comes back as.
                        this._iD = long.Parse(dt.Rows[0]["ID"].ToString());
                        classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                        // The GUID is not sent by this insert; it is read from the OUTPUT row,
                        // which suggests the database generates it.
                        classe.GUID = GetGuidValue(dt.Rows[0]["GUID"]);
                        try
                        {
                            Logs AcessoLog = new Logs(null);
                            SyriVia.Classes.AcessoDados.Logs clLog = new SyriVia.Classes.AcessoDados.Logs();
                            clLog.EmpresaID = _userBO.EmpresaID.Value;
                            clLog.CadastroID = _userBO.UserID.Value;
                            clLog.IDTabela = classe.ID;
                            clLog.Tabela = "CategoriaICMSModelo62_UFs";
                            clLog.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                            clLog.Log = log;
                            clLog.IP = _userBO.IP;
                            AcessoLog.Insert(clLog);
                        }
                        catch
                        {
                        }
                    }
                }
                return error;
            }
            else return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }
        /// <summary>
        /// Validates the deferral settings, snapshots the current row by GUID for the diff log,
        /// then updates the editable columns by GUID. CategoriaICMSModelo62ID and CadastroID are
        /// not in the SET list, so the parent category and creator of a row cannot change after it
        /// is inserted.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe)
        {
            string erroDiferimento = NFModelo62DiferimentoPolicy.ValidarConfiguracao(classe);
            if (!string.IsNullOrEmpty(erroDiferimento))
                return new ErrorComando { Success = false, Mensagem = erroDiferimento };

            if (_userBO != null)
            {
                // The old values must be read before the UPDATE runs, otherwise getLogUpdate would
                // compare the new values with themselves.
                SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs oldObj = this.SelectByGUID(classe.GUID);
                string log = getLogUpdate(oldObj, classe);

                string Query = string.Format(@"
						UPDATE CategoriaICMSModelo62_UFs SET 
						UF = @UF, 
						Aliquota = @Aliquota, 
						Reducao = @Reducao, 
						AliquotaFCP = @AliquotaFCP,
						IE_UF_Destino = @IE_UF_Destino,
                        DefinirDiferimento = @DefinirDiferimento, PercentualDiferimento = @PercentualDiferimento,
                        FormacaoBaseDiferimento = @FormacaoBaseDiferimento, IncluirFCPDiferimento = @IncluirFCPDiferimento
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Reducao", classe.Reducao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaFCP", classe.AliquotaFCP));
                AdicionarParametrosDiferimento(classe);
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE_UF_Destino", string.IsNullOrWhiteSpace(classe.IE_UF_Destino) ? DBNull.Value : (object)classe.IE_UF_Destino.Trim()));

                ErrorComando error = _cn.ExecutaComando();
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs AcessoLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs clLog = new SyriVia.Classes.AcessoDados.Logs();
                        clLog.EmpresaID = _userBO.EmpresaID.Value;
                        clLog.CadastroID = _userBO.UserID.Value;
                        // The log uses the ID of the row read before the update, because the
                        // incoming object is matched by GUID and its ID field is not used by this
                        // method.
                        clLog.IDTabela = oldObj.ID;
                        clLog.Tabela = "CategoriaICMSModelo62_UFs";
                        clLog.Tela = "Cadastros/Categoria de ICMS Modelo 62";
                        clLog.Log = log;
                        clLog.IP = _userBO.IP;
                        AcessoLog.Insert(clLog);
                    }
                    catch
                    {
                    }
                }
                return error;
            }
            else return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Returns the row with the given ID, or null if the select fails or finds nothing. WITH
        /// (NOLOCK) reads without taking shared locks.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs SelectByID(long ID)
        {
            if (_userBO != null)
            {
                string Query = string.Format(@"
				SELECT ID, GUID, CategoriaICMSModelo62ID, UF, Aliquota, Reducao, AliquotaFCP, IE_UF_Destino, DefinirDiferimento, PercentualDiferimento, FormacaoBaseDiferimento, IncluirFCPDiferimento, CadastroID, DataCadastro
			    FROM CategoriaICMSModelo62_UFs WITH (NOLOCK)  
				WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe = new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs();
                        classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                        classe.GUID = GetGuidValue(dt.Rows[0]["GUID"]);
                        // Direct unboxing requires exact column types: CategoriaICMSModelo62ID
                        // must arrive as long, Aliquota, Reducao and AliquotaFCP as decimal, and
                        // CadastroID as int. Any other type throws InvalidCastException.
                        classe.CategoriaICMSModelo62ID = (long)dt.Rows[0]["CategoriaICMSModelo62ID"];
                        classe.UF = dt.Rows[0]["UF"].ToString();
                        classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                        classe.Reducao = (decimal)dt.Rows[0]["Reducao"];
                        classe.AliquotaFCP = (decimal)dt.Rows[0]["AliquotaFCP"];
                        // NULL in the database becomes null here, which matches how Insert and
                        // Update store a blank registration.
                        classe.IE_UF_Destino = dt.Rows[0]["IE_UF_Destino"] == DBNull.Value ? null : dt.Rows[0]["IE_UF_Destino"].ToString();
                        LerDiferimento(dt.Rows[0], classe);
                        classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                        classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                        return classe;
                    }
                }
                return null;
            }
            else return null;
        }
        /// <summary>
        /// Same mapping as SelectByID but looked up by GUID. Delete and Update rely on it to get
        /// the current row before they write.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                string Query = string.Format(@"
				SELECT ID, GUID, CategoriaICMSModelo62ID, UF, Aliquota, Reducao, AliquotaFCP, IE_UF_Destino, DefinirDiferimento, PercentualDiferimento, FormacaoBaseDiferimento, IncluirFCPDiferimento, CadastroID, DataCadastro
				FROM CategoriaICMSModelo62_UFs WITH (NOLOCK) 
				WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe = new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs();
                        classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                        classe.GUID = GetGuidValue(dt.Rows[0]["GUID"]);
                        classe.CategoriaICMSModelo62ID = (long)dt.Rows[0]["CategoriaICMSModelo62ID"];
                        classe.UF = dt.Rows[0]["UF"].ToString();
                        classe.Aliquota = (decimal)dt.Rows[0]["Aliquota"];
                        classe.Reducao = (decimal)dt.Rows[0]["Reducao"];
                        classe.AliquotaFCP = (decimal)dt.Rows[0]["AliquotaFCP"];
                        classe.IE_UF_Destino = dt.Rows[0]["IE_UF_Destino"] == DBNull.Value ? null : dt.Rows[0]["IE_UF_Destino"].ToString();
                        LerDiferimento(dt.Rows[0], classe);
                        classe.CadastroID = (int)dt.Rows[0]["CadastroID"];
                        classe.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                        return classe;
                    }
                }
                return null;
            }
            else return null;
        }
        /// <summary>
        /// Lists every UF row of one category, with the creator's name from Users. The INNER JOIN
        /// leaves out rows whose CadastroID has no matching user. The method returns null, not an
        /// empty list, when nothing matches or the select fails.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs> SelectListByCategoriaICMSID(long CategoriaICMSModelo62ID)
        {
            if (_userBO != null)
            {
                string Query = string.Format(@"
				SELECT c.ID, c.GUID, c.CategoriaICMSModelo62ID, c.UF, c.Aliquota, c.Reducao, c.AliquotaFCP, c.IE_UF_Destino, c.DefinirDiferimento, c.PercentualDiferimento, c.FormacaoBaseDiferimento, c.IncluirFCPDiferimento, c.CadastroID, c.DataCadastro,
				uc.Nome as Cadastro
			    FROM CategoriaICMSModelo62_UFs c WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
				WHERE c.CategoriaICMSModelo62ID = @CategoriaICMSModelo62ID");

                _cn.ComandoSQL.CommandText = Query;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", CategoriaICMSModelo62ID));

                ErrorComando error = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success)
                {
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        var lista = new List<SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs>();
                        foreach (DataRow row in dt.Rows)
                        {
                            SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs classe = new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs();
                            classe.ID = long.Parse(row["ID"].ToString());
                            classe.GUID = GetGuidValue(row["GUID"]);
                            classe.CategoriaICMSModelo62ID = (long)row["CategoriaICMSModelo62ID"];
                            classe.UF = row["UF"].ToString();
                            classe.Aliquota = (decimal)row["Aliquota"];
                            classe.Reducao = (decimal)row["Reducao"];
                            classe.AliquotaFCP = (decimal)row["AliquotaFCP"];
                            classe.IE_UF_Destino = row["IE_UF_Destino"] == DBNull.Value ? null : row["IE_UF_Destino"].ToString();
                            LerDiferimento(row, classe);
                            // Cadastro is only filled by this list query, because only it joins
                            // Users and aliases uc.Nome as Cadastro.
                            classe.Cadastro = row["Cadastro"].ToString();
                            classe.CadastroID = (int)row["CadastroID"];
                            classe.DataCadastro = (DateTime)row["DataCadastro"];
                            lista.Add(classe);
                        }
                        return lista;
                    }
                }
                return null;
            }
            else return null;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds, for UF "SP", the text "Categoria de ICMS Modelo 62 - UFs 'SP' excluído."
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' excluído.");
            return sbLog.ToString();
        }
        private string getLogInsert(string Nome)
        {
            StringBuilder sbLog = new StringBuilder();
            sbLog.Append(strItem + " '" + Nome + "' inserido.");
            return sbLog.ToString();
        }
        /// <summary>
        /// Appends one line for each field that differs between OLD and NEW. For example, Aliquota
        /// changing from 12 to 18 gives a header line naming NEW.UF followed by "Aliquota da
        /// categoria de icms modelo 62 - ufs alterado de '12' para '18'.". Identical objects give
        /// an empty string.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs OLD, SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo62_UFs NEW)
        {
            StringBuilder sbLog = new StringBuilder();
            if (OLD.UF != NEW.UF)
            {
                sbLog.Append("UF da " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.Aliquota != NEW.Aliquota)
            {
                sbLog.Append("Aliquota da " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");
            }
            if (OLD.Reducao != NEW.Reducao)
            {
                sbLog.Append("Reducao da " + strItem.ToLower() + " alterado de '" + OLD.Reducao.ToString() + "' para '" + NEW.Reducao.ToString() + "'.\n");
            }
            if (OLD.AliquotaFCP != NEW.AliquotaFCP)
            {
                sbLog.Append("AliquotaFCP da " + strItem.ToLower() + " alterado de '" + OLD.AliquotaFCP.ToString() + "' para '" + NEW.AliquotaFCP.ToString() + "'.\n");
            }
            if (OLD.DefinirDiferimento != NEW.DefinirDiferimento)
            {
                sbLog.Append($"Definir diferimento alterado de '{OLD.DefinirDiferimento}' para '{NEW.DefinirDiferimento}'.\n");
            }
            if (OLD.PercentualDiferimento != NEW.PercentualDiferimento)
            {
                sbLog.Append($"Percentual de diferimento alterado de '{OLD.PercentualDiferimento}' para '{NEW.PercentualDiferimento}'.\n");
            }
            if (OLD.FormacaoBaseDiferimento != NEW.FormacaoBaseDiferimento)
            {
                sbLog.Append($"Formação da base do diferimento alterada de '{OLD.FormacaoBaseDiferimento}' para '{NEW.FormacaoBaseDiferimento}'.\n");
            }
            if (OLD.IncluirFCPDiferimento != NEW.IncluirFCPDiferimento)
            {
                sbLog.Append($"Incluir FCP no diferimento alterado de '{OLD.IncluirFCPDiferimento}' para '{NEW.IncluirFCPDiferimento}'.\n");
            }
            // Null and empty registrations are treated as equal, so clearing an empty value does
            // not produce a log line.
            if ((OLD.IE_UF_Destino ?? string.Empty) != (NEW.IE_UF_Destino ?? string.Empty))
            {
                sbLog.Append("IE_UF_Destino da " + strItem.ToLower() + " alterado de '" + (OLD.IE_UF_Destino ?? string.Empty) + "' para '" + (NEW.IE_UF_Destino ?? string.Empty) + "'.\n");
            }
            // The header is added only when at least one difference was found, which keeps the
            // result empty for an update that changes nothing.
            if (sbLog.ToString() != "")
            {
                sbLog.Insert(0, strItem + " '" + NEW.UF + "' alterado:\n");
            }
            return sbLog.ToString();
        }
        #endregion
    }
}
