/*
 * Reads and writes rows of the CategoriaICMSModelo5565_UFs table, where each row holds one UF's
 * tax values under a CategoriaICMSID, and writes an audit entry after each successful change. All
 * methods share one Connection: each one sets the command text and adds parameters just before it
 * executes. Delete and Update first read the stored row with SelectByGUID, build the log text from
 * it, run the SQL, and insert a Logs record only if rows were affected. Insert reads back the new
 * ID and GUID through an OUTPUT clause. Without a logged-in UsuarioBO, every method refuses to
 * run.
 */
using System;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    /// <summary>
    /// Classe para operações de banco de dados da tabela: CategoriaICMSModelo5565_UFs
    /// </summary>
    public class CategoriaICMSModelo5565_UFs
    {
        /// <summary>
        /// Created once in the constructor and reused by every method, so its ComandoSQL is shared;
        /// the command text and parameters are set per call, right before ExecutaComando or
        /// ExecutaSelect.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Logged-in user; supplies EmpresaID, UserID and IP for every log entry and CadastroID for
        /// inserts. When it is null, the writes return an error result and the selects return null.
        /// </summary>
        UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID of the last row inserted through this instance; Insert sets it to 0 before
        /// executing, so it stays 0 if that insert returns no row.
        /// </summary>
        long _iD;
        public long _ID { get { return _iD; } set { _iD = value; } }
        /// <summary>
        /// Label placed at the start of every log text; getLogUpdate also uses it lowercased inside
        /// each changed-field line.
        /// </summary>
        string strItem = "Categoria de ICMS Modelo 55 - UFs";

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="userBO">BO do usuario logado</param>
        public CategoriaICMSModelo5565_UFs(UsuarioBO userBO = null)
        {
            // The optional userBO defaults to null, and that leaves the instance unable to do
            // anything: each public method checks _userBO first.
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Exclui CategoriaICMSModelo5565_UFs com base no GUID
        /// </summary>
        /// <param name="GUID">GUID da CategoriaICMSModelo5565_UFs</param>
        public ErrorComando Delete(Guid GUID)
        {
            // A null user returns LinhasAfetadas -1, while a GUID that is not found returns 0, so
            // callers can tell the two failures apart.
            if (_userBO != null)
            {
                // The row is read before deletion because its UF is needed for the log text and
                // its ID for IDTabela. Once the DELETE runs, neither can be read any more. If the
                // GUID does not exist, an error result is returned before any SQL is
                // executed.
                SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs classe = SelectByGUID(GUID);
                if (classe == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };

                // For UF "SP" this gives "Categoria de ICMS Modelo 55 - UFs 'SP' excluída."; the
                // text is built now because the row will be gone after the DELETE.
                string log = getLogDelete(classe.UF);
                // The comparison is written parameter-first, but equality is symmetric, so it
                // matches exactly the rows whose GUID equals the argument.
                string SQL = string.Format(@"DELETE FROM CategoriaICMSModelo5565_UFs WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = SQL;
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
                // ret.LinhasAfetadas decides below whether a log entry is written; a GUID that
                // matched no row at delete time gives 0 and no log.
                ErrorComando ret = _cn.ExecutaComando(false);

                //logs
                if (ret.LinhasAfetadas > 0)
                {
                    // Any exception while building or inserting the log entry is caught and
                    // dropped, so a logging problem never changes the ret returned for the delete.
                    try
                    {
                        Logs logClasse = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logBO = new SyriVia.Classes.AcessoDados.Logs();
                        logBO.EmpresaID = _userBO.EmpresaID.Value;
                        logBO.CadastroID = _userBO.UserID.Value;
                        logBO.IDTabela = classe.ID;
                        logBO.Tabela = "CategoriaICMSModelo5565_UFs";
                        logBO.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logBO.Log = log;
                        logBO.IP = _userBO.IP;
                        logClasse.Insert(logBO);                        
                    }
                    catch { }
                }

                // Returned as produced by ExecutaComando, whether or not the log insert succeeded.
                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Insere CategoriaICMSModelo5565_UFs
        /// </summary>
        /// <param name="classe">Classe com os dados a serem inseridos</param>
        public ErrorComando Insert(ref SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs classe)
        {
            // A null user returns LinhasAfetadas -1 before any SQL is built; classe is not touched
            // in that case.
            if (_userBO != null)
            {                
                // The log text uses the UF as supplied by the caller, e.g. "Categoria de ICMS
                // Modelo 55 - UFs 'SP' inserido.", and is built before the insert, because the row
                // has no ID yet.
                string log = getLogInsert(classe.UF);                

                // The INSERT text is passed to a helper together with the table name and its
                // identity column "ID"; the OUTPUT INSERTED.ID, INSERTED.GUID clause makes the
                // statement return a one-row result, which is why it is run with ExecutaSelect
                // below.
                string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaICMSModelo5565_UFs", "ID", string.Format(@"
                    INSERT INTO CategoriaICMSModelo5565_UFs 
					(CategoriaICMSID, UF, Aliquota, AliquotaCreditoSimplesNacional, IVA, Reducao, ReducaoST, ReduzConsumidorFinal, AliquotaFCP, 
                     ZerarBC, ZerarBCST, Aliquota_adRem_ICMS, Aliquota_adRem_ICMS_Reten, Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, 
                     Aliquota_adRem_ICMS_Retido, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@CategoriaICMSID, @UF, @Aliquota, @AliquotaCreditoSimplesNacional, @IVA, @Reducao, @ReducaoST, @ReduzConsumidorFinal, @AliquotaFCP, 
                     @ZerarBC, @ZerarBCST, @Aliquota_adRem_ICMS, @Aliquota_adRem_ICMS_Reten, @Percentual_Reducao_Aliquota_AdRem, @Motivo_Reducao_AdRem, 
                     @Aliquota_adRem_ICMS_Retido, @CadastroID)")
                   );
                _cn.ComandoSQL.CommandText = SQL;

                // One parameter is added for each placeholder in the VALUES list; ID and GUID are
                // not sent, because the database supplies them and the OUTPUT clause returns them.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaICMSID", classe.CategoriaICMSID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota", classe.Aliquota));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IVA", classe.IVA));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reducao", classe.Reducao));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReducaoST", classe.ReducaoST));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReduzConsumidorFinal", classe.ReduzConsumidorFinal));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaFCP", classe.AliquotaFCP));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarBC", classe.ZerarBC));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarBCST", classe.ZerarBCST));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS", classe.Aliquota_adRem_ICMS));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS_Reten", classe.Aliquota_adRem_ICMS_Reten));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Percentual_Reducao_Aliquota_AdRem", classe.Percentual_Reducao_Aliquota_AdRem));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Motivo_Reducao_AdRem", classe.Motivo_Reducao_AdRem));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS_Retido", classe.Aliquota_adRem_ICMS_Retido));
                // CadastroID comes from the logged-in user, not from classe, so any CadastroID
                // already on classe is ignored for the insert.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID));
                
                // Reset before executing so that _ID never reports an ID from an earlier insert
                // when this one fails or returns no row.
                _iD = 0;
                ErrorComando ret = new ErrorComando();
                // ExecutaSelect fills ret by reference; the returned table is read only when
                // ret.Success is true.
                System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
                if (ret.Success)
                {
                    // If the statement succeeded but returned no row, classe keeps its old ID and
                    // GUID, _iD stays 0, no log is written, and ret is still returned as a
                    // success.
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        // ID is parsed from its string form, so this works whether the column
                        // comes back as an int or a bigint; the same value is written to _iD and
                        // to classe.
                        _iD = long.Parse(dt.Rows[0]["ID"].ToString());
                        classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                        // classe is passed by ref, so the caller sees the new ID and GUID on its
                        // own variable after the call.
                        classe.GUID = (Guid)dt.Rows[0]["GUID"];

                        //logs
                        try
                        {
                            // The log entry is written only after the ID is known, because
                            // IDTabela needs it; exceptions here are caught so that the insert
                            // result is not affected.
                            Logs logClasse = new Logs();
                            SyriVia.Classes.AcessoDados.Logs logBO = new SyriVia.Classes.AcessoDados.Logs();
                            logBO.EmpresaID = _userBO.EmpresaID.Value;
                            logBO.CadastroID = _userBO.UserID.Value;
                            logBO.IDTabela = classe.ID;
                            logBO.Tabela = "CategoriaICMSModelo5565_UFs";
                            logBO.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                            logBO.Log = log;
                            logBO.IP = _userBO.IP;
                            logClasse.Insert(logBO);                                                   
                        }
                        catch { }
                    }
                }
                // Returned in every case once the user check passes, including failed executions,
                // where ret carries the error from ExecutaSelect.
                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Atualiza dados de CategoriaICMSModelo5565_UFs
        /// </summary>
        /// <param name="classe">Classe com os dados a serem atualizados</param>        
        public ErrorComando Update(SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs classe)
        {
            // A null user returns LinhasAfetadas -1; a GUID that is not found returns 0 (handled
            // just below).
            if (_userBO != null)
            {
                // The stored row is read before the UPDATE so the log can compare old and new
                // values field by field. If no row has this GUID, an error result is returned
                // and the update is never sent in that case.
                SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs classeOLD = SelectByGUID(classe.GUID);
                if (classeOLD == null)
                    return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Update. Registro não encontrado." };

                // The comparison uses the old row against the caller's object. If no field
                // differs, the log text is an empty string, yet it is still logged when the UPDATE
                // affects a row.
                string log = getLogUpdate(classeOLD, classe);
                // Only the columns listed here are written. CategoriaICMSID, CadastroID and
                // DataCadastro keep their stored values, whatever classe holds for them.
                string SQL = string.Format(@"
						UPDATE CategoriaICMSModelo5565_UFs SET 
						UF = @UF,
						Aliquota = @Aliquota, 
						AliquotaCreditoSimplesNacional = @AliquotaCreditoSimplesNacional, 
						IVA = @IVA, 
						Reducao = @Reducao, 
						ReducaoST = @ReducaoST, 
						ReduzConsumidorFinal = @ReduzConsumidorFinal, 
						AliquotaFCP = @AliquotaFCP, 
						ZerarBC = @ZerarBC, 
						ZerarBCST = @ZerarBCST, 
						Aliquota_adRem_ICMS = @Aliquota_adRem_ICMS, 
						Aliquota_adRem_ICMS_Reten = @Aliquota_adRem_ICMS_Reten, 
						Percentual_Reducao_Aliquota_AdRem = @Percentual_Reducao_Aliquota_AdRem, 
						Motivo_Reducao_AdRem = @Motivo_Reducao_AdRem, 
						Aliquota_adRem_ICMS_Retido = @Aliquota_adRem_ICMS_Retido
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = SQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota", classe.Aliquota));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaCreditoSimplesNacional", classe.AliquotaCreditoSimplesNacional));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IVA", classe.IVA));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reducao", classe.Reducao));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReducaoST", classe.ReducaoST));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReduzConsumidorFinal", classe.ReduzConsumidorFinal));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaFCP", classe.AliquotaFCP));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarBC", classe.ZerarBC));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarBCST", classe.ZerarBCST));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS", classe.Aliquota_adRem_ICMS));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS_Reten", classe.Aliquota_adRem_ICMS_Reten));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Percentual_Reducao_Aliquota_AdRem", classe.Percentual_Reducao_Aliquota_AdRem));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Motivo_Reducao_AdRem", classe.Motivo_Reducao_AdRem));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Aliquota_adRem_ICMS_Retido", classe.Aliquota_adRem_ICMS_Retido));
                // The GUID both identifies the row and was used above to read classeOLD, so the
                // log describes the same row that is updated.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));

                // LinhasAfetadas from this call gates the log entry; 0 means no row matched the
                // GUID when the UPDATE ran.
                ErrorComando ret = _cn.ExecutaComando(false);
                //logs
                if (ret.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logClasse = new Logs();
                        SyriVia.Classes.AcessoDados.Logs logBO = new SyriVia.Classes.AcessoDados.Logs();
                        logBO.EmpresaID = _userBO.EmpresaID.Value;
                        logBO.CadastroID = _userBO.UserID.Value;                        
                        // IDTabela is taken from the stored row read by GUID, so it is set even
                        // when the caller's object carries no ID.
                        logBO.IDTabela = classeOLD.ID;
                        logBO.Tabela = "CategoriaICMSModelo5565_UFs";
                        logBO.Tela = "Cadastros/Categoria de ICMS Modelo 55";
                        logBO.Log = log;
                        logBO.IP = _userBO.IP;
                        logClasse.Insert(logBO);                        
                    }
                    catch { }
                }

                // Returned unchanged whether or not the log insert succeeded.
                return ret;
            }
            else
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
        }


        /// <summary>
        /// Seleciona CategoriaICMSModelo5565_UFs com base no ID
        /// </summary>
        /// <param name="ID">ID da CategoriaICMSModelo5565_UFs</param>
        public SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs SelectByID(long ID)
        {
            // Without a logged-in user nothing is queried and null is returned, the same result as
            // "not found".
            if (_userBO == null)
                return null;

            // This query has no join to Users, so the returned object's Cadastro is not assigned
            // here, unlike SelectByGUID. WITH (NOLOCK) reads without shared locks and may see
            // uncommitted rows.
            string SQL =
                string.Format(@"
				SELECT ID, GUID, CategoriaICMSID, UF, Aliquota, AliquotaCreditoSimplesNacional, IVA, Reducao, 
                ReducaoST, ReduzConsumidorFinal, AliquotaFCP, ZerarBC, ZerarBCST, Aliquota_adRem_ICMS, Aliquota_adRem_ICMS_Reten, 
                Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Aliquota_adRem_ICMS_Retido, CadastroID, DataCadastro
				FROM CategoriaICMSModelo5565_UFs WITH (NOLOCK)  
                WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = SQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
            ErrorComando ret = new ErrorComando();
            // A failed query (ret.Success false) and an empty result both end at the final return
            // null, so callers cannot tell them apart.
            System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first row is mapped. The direct casts unbox, so each column must
                    // come back exactly as that type (bigint for CategoriaICMSID, int for
                    // CadastroID, and so on); a NULL value (DBNull) in any cast column throws
                    // InvalidCastException.
                    return new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
						CategoriaICMSID = (long)dt.Rows[0]["CategoriaICMSID"],
						UF = dt.Rows[0]["UF"].ToString(),
						Aliquota = (decimal)dt.Rows[0]["Aliquota"],
						AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"],
						IVA = (decimal)dt.Rows[0]["IVA"],
						Reducao = (decimal)dt.Rows[0]["Reducao"],
						ReducaoST = (decimal)dt.Rows[0]["ReducaoST"],
						ReduzConsumidorFinal = (bool)dt.Rows[0]["ReduzConsumidorFinal"],
						AliquotaFCP = (decimal)dt.Rows[0]["AliquotaFCP"],
                        ZerarBC = (bool)dt.Rows[0]["ZerarBC"],
                        ZerarBCST = (bool)dt.Rows[0]["ZerarBCST"],
                        Aliquota_adRem_ICMS = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS"],
                        Aliquota_adRem_ICMS_Reten = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Reten"],
                        Percentual_Reducao_Aliquota_AdRem = (decimal)dt.Rows[0]["Percentual_Reducao_Aliquota_AdRem"],
                        Motivo_Reducao_AdRem = dt.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                        Aliquota_adRem_ICMS_Retido = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Retido"],
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
						DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    };
                }
            }
            // Reached when the query failed or returned no row.
            return null;
        }

        /// <summary>
        /// Seleciona CategoriaICMSModelo5565_UFs com base no GUID
        /// </summary>
        /// <param name="GUID">GUID da CategoriaICMSModelo5565_UFs</param>
        public SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            // The INNER JOIN to Users fills Cadastro with the creating user's name. A row whose
            // CadastroID has no matching Users.UserID is not returned, and Delete and Update then
            // report it as not found.
            string SQL =
                string.Format(@"
				SELECT c.ID, c.GUID, c.CategoriaICMSID, c.UF, c.Aliquota, c.AliquotaCreditoSimplesNacional, c.IVA, c.Reducao, 
                c.ReducaoST, c.ReduzConsumidorFinal, c.AliquotaFCP, c.ZerarBC, c.ZerarBCST, c.Aliquota_adRem_ICMS, c.Aliquota_adRem_ICMS_Reten, 
                c.Percentual_Reducao_Aliquota_AdRem, c.Motivo_Reducao_AdRem, c.Aliquota_adRem_ICMS_Retido, c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
				FROM CategoriaICMSModelo5565_UFs c WITH (NOLOCK)  
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
				WHERE c.GUID = @GUID");

            _cn.ComandoSQL.CommandText = SQL;

            // This method also serves Delete and Update, so it adds its @GUID parameter to the
            // shared command before they set their own SQL.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            ErrorComando ret = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Maps the first row with the same casts as SelectByID, plus Cadastro from the
                    // joined user name.
                    return new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
						CategoriaICMSID = (long)dt.Rows[0]["CategoriaICMSID"],
						UF = dt.Rows[0]["UF"].ToString(),
						Aliquota = (decimal)dt.Rows[0]["Aliquota"],
						AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"],
						IVA = (decimal)dt.Rows[0]["IVA"],
						Reducao = (decimal)dt.Rows[0]["Reducao"],
						ReducaoST = (decimal)dt.Rows[0]["ReducaoST"],
						ReduzConsumidorFinal = (bool)dt.Rows[0]["ReduzConsumidorFinal"],
						AliquotaFCP = (decimal)dt.Rows[0]["AliquotaFCP"],
                        ZerarBC = (bool)dt.Rows[0]["ZerarBC"],
                        ZerarBCST = (bool)dt.Rows[0]["ZerarBCST"],
                        Aliquota_adRem_ICMS = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS"],
                        Aliquota_adRem_ICMS_Reten = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Reten"],
                        Percentual_Reducao_Aliquota_AdRem = (decimal)dt.Rows[0]["Percentual_Reducao_Aliquota_AdRem"],
                        Motivo_Reducao_AdRem = dt.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                        Aliquota_adRem_ICMS_Retido = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Retido"],
                        Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
						DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    };
                }
            }
            // Null covers a missing user, a failed query and a GUID that matches no row (or no
            // user).
            return null;
        }


        /// <summary>
        /// Seleciona lista de CategoriaICMSModelo5565_UFs com base no CategoriaICMSID
        /// </summary>
        /// <param name="CategoriaICMSID">CategoriaICMSID da CategoriaICMSModelo5565_UFs</param>
        public List<SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs> SelectListByCategoriaICMSID(long CategoriaICMSID)
        {
            if (_userBO == null)
                return null;

            // Same columns and Users join as SelectByGUID, so rows without a matching user are
            // left out of the list.
            string SQL =
                string.Format(@"
				SELECT c.ID, c.GUID, c.CategoriaICMSID, c.UF, c.Aliquota, c.AliquotaCreditoSimplesNacional, c.IVA, c.Reducao, 
                c.ReducaoST, c.ReduzConsumidorFinal, c.AliquotaFCP, c.ZerarBC, c.ZerarBCST, c.Aliquota_adRem_ICMS, c.Aliquota_adRem_ICMS_Reten, 
                c.Percentual_Reducao_Aliquota_AdRem, c.Motivo_Reducao_AdRem, c.Aliquota_adRem_ICMS_Retido, c.CadastroID, c.DataCadastro, 
				uc.Nome as Cadastro
				FROM CategoriaICMSModelo5565_UFs c WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
				WHERE c.CategoriaICMSID = @CategoriaICMSID");

            _cn.ComandoSQL.CommandText = SQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaICMSID", CategoriaICMSID));
            ErrorComando ret = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The list is created only when at least one row exists, so an empty result
                    // gives null, not an empty list.
                    List<SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs> lst = new List<SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs>();
                    // Every row is mapped in the order the query returns it; the SQL has no ORDER
                    // BY, so that order is not fixed.
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        lst.Add(new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs()
                        {
                            ID = long.Parse(dr["ID"].ToString()),
                            GUID = (Guid)dr["GUID"],
							CategoriaICMSID = (long)dr["CategoriaICMSID"],
							UF = dr["UF"].ToString(),
							Aliquota = (decimal)dr["Aliquota"],
							AliquotaCreditoSimplesNacional = (decimal)dr["AliquotaCreditoSimplesNacional"],
							IVA = (decimal)dr["IVA"],
							Reducao = (decimal)dr["Reducao"],
							ReducaoST = (decimal)dr["ReducaoST"],
							ReduzConsumidorFinal = (bool)dr["ReduzConsumidorFinal"],
							AliquotaFCP = (decimal)dr["AliquotaFCP"],
                            ZerarBC = (bool)dr["ZerarBC"],
                            ZerarBCST = (bool)dr["ZerarBCST"],
                            Aliquota_adRem_ICMS = (decimal)dr["Aliquota_adRem_ICMS"],
                            Aliquota_adRem_ICMS_Reten = (decimal)dr["Aliquota_adRem_ICMS_Reten"],
                            Percentual_Reducao_Aliquota_AdRem = (decimal)dr["Percentual_Reducao_Aliquota_AdRem"],
                            Motivo_Reducao_AdRem = dr["Motivo_Reducao_AdRem"].ToString(),
                            Aliquota_adRem_ICMS_Retido = (decimal)dr["Aliquota_adRem_ICMS_Retido"],
                            Cadastro = dr["Cadastro"].ToString(),
                            CadastroID = (int)dr["CadastroID"],
							DataCadastro = (DateTime)dr["DataCadastro"],
                        });
                    }
                    
                    // Holds one object per returned row, each with Cadastro filled from the join.
                    return lst;
                }
            }
            // Callers must test for null: a missing user, a failed query and "no rows" all end
            // here.
            return null;
        }

        /// <summary>
        /// Seleciona CategoriaICMSModelo5565_UFs com base no CategoriaICMSID e UF
        /// </summary>
        /// <param name="CategoriaICMSID">CategoriaICMSID da CategoriaICMSModelo5565_UFs</param>
        public SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs SelectByCategoriaICMSID_UF(long CategoriaICMSID, string UF)
        {
            if (_userBO == null)
                return null;

            // GUID is not in the column list and there is no join to Users, so the returned
            // object's GUID and Cadastro are not assigned. This query has no NOLOCK hint, unlike
            // the other selects.
            string SQL =
                string.Format(@"SELECT 
                ID, CategoriaICMSID, UF, Aliquota, AliquotaCreditoSimplesNacional, IVA, Reducao, ReducaoST, 
                ReduzConsumidorFinal, AliquotaFCP, CadastroID, DataCadastro, ZerarBC, ZerarBCST, Aliquota_adRem_ICMS, Aliquota_adRem_ICMS_Reten,
                Percentual_Reducao_Aliquota_AdRem, Motivo_Reducao_AdRem, Aliquota_adRem_ICMS_Retido
                FROM CategoriaICMSModelo5565_UFs 
                WHERE CategoriaICMSID = @CategoriaICMSID and UF = @UF");

            _cn.ComandoSQL.CommandText = SQL;

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaICMSID", CategoriaICMSID));            
            // UF is matched by the database's equality on the column, so case and trailing-space
            // behaviour follow the column's collation.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", UF));
            ErrorComando ret = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref ret);
            if (ret.Success)
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Only the first matching row is mapped, so if several rows share this
                    // CategoriaICMSID and UF, one of them is returned, in no fixed order.
                    return new SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        CategoriaICMSID = (long)dt.Rows[0]["CategoriaICMSID"],
                        UF = dt.Rows[0]["UF"].ToString(),
                        Aliquota = (decimal)dt.Rows[0]["Aliquota"],
                        AliquotaCreditoSimplesNacional = (decimal)dt.Rows[0]["AliquotaCreditoSimplesNacional"],
                        IVA = (decimal)dt.Rows[0]["IVA"],
                        Reducao = (decimal)dt.Rows[0]["Reducao"],
                        ReducaoST = (decimal)dt.Rows[0]["ReducaoST"],
                        ReduzConsumidorFinal = (bool)dt.Rows[0]["ReduzConsumidorFinal"],
                        AliquotaFCP = (decimal)dt.Rows[0]["AliquotaFCP"],
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        ZerarBC = (bool)dt.Rows[0]["ZerarBC"],
                        ZerarBCST = (bool)dt.Rows[0]["ZerarBCST"],
                        Aliquota_adRem_ICMS = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS"],
                        Aliquota_adRem_ICMS_Reten = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Reten"],
                        Percentual_Reducao_Aliquota_AdRem = (decimal)dt.Rows[0]["Percentual_Reducao_Aliquota_AdRem"],
                        Motivo_Reducao_AdRem = dt.Rows[0]["Motivo_Reducao_AdRem"].ToString(),
                        Aliquota_adRem_ICMS_Retido = (decimal)dt.Rows[0]["Aliquota_adRem_ICMS_Retido"]
                    };
                }
            }
            // Reached for a missing user, a failed query or no row for this CategoriaICMSID and UF
            // pair.
            return null;
        }

        /// <summary>
        /// Builds the delete log text from the UF passed in as Nome, e.g. "SP" gives "Categoria de
        /// ICMS Modelo 55 - UFs 'SP' excluída."; a null Nome concatenates as empty quotes.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            System.Text.StringBuilder strRetorno = new System.Text.StringBuilder();

            strRetorno.Append(strItem + " '" + Nome + "' excluída.");

            return strRetorno.ToString();
        }

        /// <summary>
        /// Same pattern as getLogDelete with "inserido." at the end; Insert passes the caller's UF
        /// before the row exists.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            System.Text.StringBuilder strRetorno = new System.Text.StringBuilder();

            strRetorno.Append(strItem + " '" + Nome + "' inserido.");

            return strRetorno.ToString();
        }

        /// <summary>
        /// Appends one line for each field whose old and new values differ, then puts a header
        /// naming the new UF in front. Example: UF "SP" unchanged and Aliquota going from 12 to 18
        /// gives "Categoria de ICMS Modelo 55 - UFs 'SP' alterado:\nAliquota da categoria de icms
        /// modelo 55 - ufs alterado de '12' para '18'.\n".
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs OLD, SyriVia.Classes.AcessoDados.Cadastros.CategoriaICMSModelo5565_UFs NEW)
        {
            System.Text.StringBuilder strRetorno = new System.Text.StringBuilder();

            // UF is compared with string inequality, which is case-sensitive, so "sp" versus "SP"
            // counts as a change.
            if (OLD.UF != NEW.UF)
                strRetorno.Append("UF da " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");

            // Decimals compare by value, so 12 and 12.00 count as equal and add no line; the text
            // uses decimal.ToString under the current culture.
            if (OLD.Aliquota != NEW.Aliquota)
                strRetorno.Append("Aliquota da " + strItem.ToLower() + " alterado de '" + OLD.Aliquota.ToString() + "' para '" + NEW.Aliquota.ToString() + "'.\n");

            if (OLD.AliquotaCreditoSimplesNacional != NEW.AliquotaCreditoSimplesNacional)
                strRetorno.Append("AliquotaCreditoSimplesNacional da " + strItem.ToLower() + " alterado de '" + OLD.AliquotaCreditoSimplesNacional.ToString() + "' para '" + NEW.AliquotaCreditoSimplesNacional.ToString() + "'.\n");

            if (OLD.IVA != NEW.IVA)
                strRetorno.Append("IVA da " + strItem.ToLower() + " alterado de '" + OLD.IVA.ToString() + "' para '" + NEW.IVA.ToString() + "'.\n");

            if (OLD.Reducao != NEW.Reducao)
                strRetorno.Append("Reducao da " + strItem.ToLower() + " alterado de '" + OLD.Reducao.ToString() + "' para '" + NEW.Reducao.ToString() + "'.\n");

            if (OLD.ReducaoST != NEW.ReducaoST)
                strRetorno.Append("ReducaoST da " + strItem.ToLower() + " alterado de '" + OLD.ReducaoST.ToString() + "' para '" + NEW.ReducaoST.ToString() + "'.\n");

            // Booleans are written through bool.ToString, giving "True" or "False" in the log
            // text.
            if (OLD.ReduzConsumidorFinal != NEW.ReduzConsumidorFinal)
                strRetorno.Append("ReduzConsumidorFinal da " + strItem.ToLower() + " alterado de '" + OLD.ReduzConsumidorFinal.ToString() + "' para '" + NEW.ReduzConsumidorFinal.ToString() + "'.\n");

            if (OLD.AliquotaFCP != NEW.AliquotaFCP)
                strRetorno.Append("AliquotaFCP da " + strItem.ToLower() + " alterado de '" + OLD.AliquotaFCP.ToString() + "' para '" + NEW.AliquotaFCP.ToString() + "'.\n");

            if (OLD.ZerarBC != NEW.ZerarBC)
                strRetorno.Append("ZerarBC da " + strItem.ToLower() + " alterado de '" + OLD.ZerarBC.ToString() + "' para '" + NEW.ZerarBC.ToString() + "'.\n");
         
            if (OLD.ZerarBCST != NEW.ZerarBCST)
                strRetorno.Append("ZerarBCST da " + strItem.ToLower() + " alterado de '" + OLD.ZerarBCST.ToString() + "' para '" + NEW.ZerarBCST.ToString() + "'.\n");
           
            if (OLD.Aliquota_adRem_ICMS != NEW.Aliquota_adRem_ICMS)
                strRetorno.Append("Aliquota_adRem_ICMS da " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS.ToString() + "'.\n");
           
            if (OLD.Aliquota_adRem_ICMS_Reten != NEW.Aliquota_adRem_ICMS_Reten)
                strRetorno.Append("Aliquota_adRem_ICMS_Reten da " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS_Reten.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS_Reten.ToString() + "'.\n");
            
            if (OLD.Percentual_Reducao_Aliquota_AdRem != NEW.Percentual_Reducao_Aliquota_AdRem)
                strRetorno.Append("Percentual_Reducao_Aliquota_AdRem da " + strItem.ToLower() + " alterado de '" + OLD.Percentual_Reducao_Aliquota_AdRem.ToString() + "' para '" + NEW.Percentual_Reducao_Aliquota_AdRem.ToString() + "'.\n");
            
            // Compared as strings. SelectByGUID turns a NULL database value into an empty string
            // through ToString, so a caller's null here still counts as a change from "".
            if (OLD.Motivo_Reducao_AdRem != NEW.Motivo_Reducao_AdRem)
                strRetorno.Append("Motivo_Reducao_AdRem da " + strItem.ToLower() + " alterado de '" + OLD.Motivo_Reducao_AdRem + "' para '" + NEW.Motivo_Reducao_AdRem + "'.\n");
            
            if (OLD.Aliquota_adRem_ICMS_Retido != NEW.Aliquota_adRem_ICMS_Retido)
                strRetorno.Append("Aliquota_adRem_ICMS_Retido da " + strItem.ToLower() + " alterado de '" + OLD.Aliquota_adRem_ICMS_Retido.ToString() + "' para '" + NEW.Aliquota_adRem_ICMS_Retido.ToString() + "'.\n");
                        
            // The header is added only when at least one field changed; with no differences the
            // method returns an empty string, without a header.
            if (strRetorno.ToString() != "")
                strRetorno.Insert(0, strItem + " '" + NEW.UF + "' alterado:\n");

            // Lines end in "\n", so the text can be split on newlines to get the header and one
            // line per changed field.
            return strRetorno.ToString();
        }
    }
}
