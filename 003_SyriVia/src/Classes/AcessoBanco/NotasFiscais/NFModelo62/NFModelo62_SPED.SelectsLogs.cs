/*
 * Reads SPED report rows from the NFModelo62_SPED table into DTOs, counts matching active reports,
 * detaches NFModelo62 rows from a report, and builds Portuguese log messages for inserts, deletes,
 * edits, cancellations and approvals. Every query method writes its SQL into the shared
 * _cn.ComandoSQL command and adds its named parameters to that same command. It then runs the
 * command through _cn.ExecutaSelect or _cn.ExecutaComando and reads the outcome from an
 * ErrorComando. The select methods map columns field by field and turn DBNull into null for the
 * nullable columns. The log builders all embed the class-level strItem label in their text.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using NFModelo62_SPED_DTO = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_SPED;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public partial class NFModelo62_SPED
    {
        /// <summary>
        /// Returns the row whose SPEDID matches, or null when _userBO is not set, the query fails,
        /// or no row matches. It fills every table column but leaves the user-name fields Cadastro,
        /// Cancelador and Aprovador at their defaults, because this query does not join Users.
        /// </summary>
        public NFModelo62_SPED_DTO SelectByID(int SPEDID)
        {
            // Without a user context no query is sent, and the caller gets the same null as for a
            // missing row.
            if (_userBO == null)
                return null;


            string sSQL = String.Format(@"
				SELECT 
				SPEDID, GUID, EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, CaminhoArquivo, Arquivo,
				ContadorID, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo62_SPED WITH (NOLOCK) 
				WHERE SPEDID = @SPEDID");

            _cn.ComandoSQL.CommandText = sSQL;

            // The key is passed as a SQL parameter, so its value never becomes part of the
            // statement text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SPEDID", SPEDID));

            ErrorComando cError = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref cError);

            // A failed command and an empty result both fall through to the null at the bottom, so
            // callers cannot tell them apart.
            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                NFModelo62_SPED_DTO oResult = new NFModelo62_SPED_DTO();

                // SPEDID goes through ToString and Int32.Parse, while GUID, EmpresaID, CadastroID,
                // DataCadastro, Cancelado and Aprovada are cast directly. A DBNull in any of these
                // makes the parse or cast throw, so these columns must hold values.
                oResult.SPEDID = Int32.Parse(dt.Rows[0]["SPEDID"].ToString());
                oResult.GUID = (Guid)dt.Rows[0]["GUID"];

                oResult.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                oResult.Descricao = dt.Rows[0]["Descricao"].ToString();
                // Nullable columns are tested through ToString, since DBNull.Value.ToString() is
                // an empty string. A NULL Ano gives "" and becomes null, while a stored 3 in Mes
                // gives "3" and is unboxed to (Int32?)3. The unboxing needs the column to arrive
                // as int, and any other numeric type throws InvalidCastException.
                oResult.Ano = (dt.Rows[0]["Ano"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Ano"]);
                oResult.Mes = (dt.Rows[0]["Mes"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Mes"]);
                // Plain string columns use ToString, so a NULL Status or Perfil arrives as an
                // empty string, not null.
                oResult.Status = dt.Rows[0]["Status"].ToString();
                oResult.Perfil = dt.Rows[0]["Perfil"].ToString();
                oResult.Tipo = (dt.Rows[0]["Tipo"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Tipo"]);
                oResult.NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString();
                oResult.CaminhoArquivo = dt.Rows[0]["CaminhoArquivo"].ToString();
                oResult.Arquivo = dt.Rows[0]["Arquivo"].ToString();
                // ContadorID is unboxed as Int64?, so the column must arrive as a 64-bit integer
                // for this to succeed.
                oResult.ContadorID = (dt.Rows[0]["ContadorID"].ToString() == "" ? (Int64?)null : (Int64?)dt.Rows[0]["ContadorID"]);
                oResult.CadastroID = (int)dt.Rows[0]["CadastroID"];
                oResult.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                oResult.Cancelado = (bool)dt.Rows[0]["Cancelado"];
                oResult.CanceladoID = (dt.Rows[0]["CanceladoID"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["CanceladoID"]);
                oResult.DataCancelado = (dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["DataCancelado"]);
                oResult.Aprovada = (bool)dt.Rows[0]["Aprovada"];
                oResult.AprovadaID = (dt.Rows[0]["AprovadaID"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["AprovadaID"]);
                oResult.DataAprovada = (dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["DataAprovada"]);

                return oResult;
            }

            return null;
        }

        /// <summary>
        /// Loads a report by its unique key and also fills Cadastro, Cancelador and Aprovador with
        /// the creating, cancelling and approving users' names. The inner join drops the row when
        /// CadastroID has no matching Users entry, and the method then returns null as if the key
        /// did not exist.
        /// </summary>
        public NFModelo62_SPED_DTO SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;


            string sSQL = String.Format(@"
				SELECT 
				s.SPEDID, s.GUID, s.EmpresaID, s.Descricao, s.Ano, s.Mes, s.Status, s.Perfil, s.Tipo, s.NomeArquivo, s.CaminhoArquivo, s.Arquivo,
				s.ContadorID, s.CadastroID, s.DataCadastro, s.Cancelado, s.CanceladoID, s.DataCancelado, s.Aprovada, s.AprovadaID, s.DataAprovada, uc.Nome as Cadastro,
				uca.Nome as Cancelador, ua.Nome as Aprovador
				FROM NFModelo62_SPED s WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = s.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = s.CanceladoID
				LEFT JOIN Users ua WITH (NOLOCK) ON ua.UserID = s.AprovadaID
				WHERE s.GUID = @GUID");

            _cn.ComandoSQL.CommandText = sSQL;


            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando cError = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref cError);

            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                NFModelo62_SPED_DTO oResult = new NFModelo62_SPED_DTO();

                oResult.SPEDID = Int32.Parse(dt.Rows[0]["SPEDID"].ToString());
                oResult.GUID = (Guid)dt.Rows[0]["GUID"];
                oResult.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                oResult.Descricao = dt.Rows[0]["Descricao"].ToString();
                oResult.Ano = (dt.Rows[0]["Ano"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Ano"]);
                oResult.Mes = (dt.Rows[0]["Mes"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Mes"]);
                oResult.Status = dt.Rows[0]["Status"].ToString();
                oResult.Perfil = dt.Rows[0]["Perfil"].ToString();
                oResult.Tipo = (dt.Rows[0]["Tipo"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["Tipo"]);
                oResult.NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString();
                oResult.CaminhoArquivo = dt.Rows[0]["CaminhoArquivo"].ToString();
                oResult.Arquivo = dt.Rows[0]["Arquivo"].ToString();
                oResult.ContadorID = (dt.Rows[0]["ContadorID"].ToString() == "" ? (Int64?)null : (Int64?)dt.Rows[0]["ContadorID"]);
                // Only this lookup fills Cadastro, Cancelador and Aprovador, because only it joins the
                // Users table.
                oResult.Cadastro = dt.Rows[0]["Cadastro"].ToString();
                oResult.CadastroID = (int)dt.Rows[0]["CadastroID"];
                oResult.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                oResult.Cancelado = (bool)dt.Rows[0]["Cancelado"];
                oResult.CanceladoID = (dt.Rows[0]["CanceladoID"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["CanceladoID"]);
                oResult.DataCancelado = (dt.Rows[0]["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["DataCancelado"]);
                // Cancelador and Aprovador come from LEFT JOINs, so a report with no matching
                // canceller or approver gets an empty string here rather than null.
                oResult.Cancelador = dt.Rows[0]["Cancelador"].ToString();
                oResult.Aprovada = (bool)dt.Rows[0]["Aprovada"];
                oResult.AprovadaID = (dt.Rows[0]["AprovadaID"].ToString() == "" ? (Int32?)null : (Int32?)dt.Rows[0]["AprovadaID"]);
                oResult.DataAprovada = (dt.Rows[0]["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime?)dt.Rows[0]["DataAprovada"]);
                oResult.Aprovador = dt.Rows[0]["Aprovador"].ToString();

                return oResult;
            }

            return null;
        }

        /// <summary>
        /// Returns every row matching the XYZ parameter, mapped the same way as in SelectByID. It
        /// returns null rather than an empty list when _userBO is missing, the query fails, or
        /// nothing matches, so callers must check for null before iterating.
        /// </summary>
        public List<NFModelo62_SPED_DTO> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;


            string sSQL = String.Format(@"
				SELECT 
				SPEDID, GUID, EmpresaID, Descricao, Ano, Mes, Status, Perfil, Tipo, NomeArquivo, CaminhoArquivo, Arquivo,
				ContadorID, CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo62_SPED WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = sSQL;

            // The value is passed as object, so SqlParameter infers its SQL type from the runtime
            // type of what the caller supplies.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando cError = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref cError);

            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                List<NFModelo62_SPED_DTO> olstResult = new List<NFModelo62_SPED_DTO>();

                // Each row gets its own new DTO. Reusing one instance would make every list entry
                // show the last row's values.
                foreach (System.Data.DataRow dtRow in dt.Rows)
                {
                    NFModelo62_SPED_DTO oResult = new NFModelo62_SPED_DTO();

                    oResult.SPEDID = Int32.Parse(dtRow["SPEDID"].ToString());
                    oResult.GUID = (Guid)dtRow["GUID"];
                    oResult.EmpresaID = (int)dtRow["EmpresaID"];
                    oResult.Descricao = dtRow["Descricao"].ToString();
                    oResult.Ano = (dtRow["Ano"].ToString() == "" ? (Int32?)null : (Int32?)dtRow["Ano"]);
                    oResult.Mes = (dtRow["Mes"].ToString() == "" ? (Int32?)null : (Int32?)dtRow["Mes"]);
                    oResult.Status = dtRow["Status"].ToString();
                    oResult.Perfil = dtRow["Perfil"].ToString();
                    oResult.Tipo = (dtRow["Tipo"].ToString() == "" ? (Int32?)null : (Int32?)dtRow["Tipo"]);
                    oResult.NomeArquivo = dtRow["NomeArquivo"].ToString();
                    oResult.CaminhoArquivo = dtRow["CaminhoArquivo"].ToString();
                    oResult.Arquivo = dtRow["Arquivo"].ToString();
                    oResult.ContadorID = (dtRow["ContadorID"].ToString() == "" ? (Int64?)null : (Int64?)dtRow["ContadorID"]);
                    oResult.CadastroID = (int)dtRow["CadastroID"];
                    oResult.DataCadastro = (DateTime)dtRow["DataCadastro"];
                    oResult.Cancelado = (bool)dtRow["Cancelado"];
                    oResult.CanceladoID = (dtRow["CanceladoID"].ToString() == "" ? (Int32?)null : (Int32?)dtRow["CanceladoID"]);
                    oResult.DataCancelado = (dtRow["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime?)dtRow["DataCancelado"]);
                    oResult.Aprovada = (bool)dtRow["Aprovada"];
                    oResult.AprovadaID = (dtRow["AprovadaID"].ToString() == "" ? (Int32?)null : (Int32?)dtRow["AprovadaID"]);
                    oResult.DataAprovada = (dtRow["DataAprovada"].ToString() == "" ? (DateTime?)null : (DateTime?)dtRow["DataAprovada"]);

                    olstResult.Add(oResult);
                }

                return olstResult;
            }

            return null;
        }

        /// <summary>
        /// Counts the non-cancelled reports that match all six filters exactly. It returns 0 both
        /// when none match and when the query fails. Unlike the selects above, it runs without
        /// checking _userBO.
        /// </summary>
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes, string Status, string Perfil, int Tipo)
        {
            // The count is aliased as SPEDID, and that is the column name read back below, so
            // renaming one requires renaming the other. Cancelado = 0 leaves cancelled reports out
            // of the count.
            string sSQL = @"
            SELECT Count(SPEDID) as SPEDID
            FROM NFModelo62_SPED WITH (NOLOCK)
            WHERE EmpresaID = @EmpresaID
              AND Ano = @Ano
              AND Mes = @Mes
              AND Status = @Status
              AND Perfil = @Perfil
              AND Tipo = @Tipo
              AND Cancelado = 0";
            _cn.ComandoSQL.CommandText = sSQL;
            // Ano, Mes and Tipo are passed as plain int, so rows whose columns hold NULL are never
            // counted, because SQL equality with NULL is not true.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", Status));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Perfil", Perfil));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", Tipo));
            ErrorComando cError = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref cError);
            if (cError.Success && dt != null && dt.Rows.Count > 0)
            {
                // COUNT returns a single row even when nothing matches, so this branch is taken
                // whenever the command succeeds.
                return Int32.Parse(dt.Rows[0]["SPEDID"].ToString());
            }
            return 0;
        }

        /// <summary>
        /// Clears the SPEDID link on every NFModelo62 row that points at the given report and
        /// leaves those rows in place. It returns whether the command reported success.
        /// </summary>
        public bool Update_NFModelo62_SPEDID_SetNUll(int SPEDID)
        {
            string sSQL = "UPDATE NFModelo62 SET SPEDID = NULL WHERE SPEDID = @SPEDID;";
            _cn.ComandoSQL.CommandText = sSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SPEDID", SPEDID));
            ErrorComando cError = _cn.ExecutaComando(false);
            return cError.Success;
        }

        /// <summary>
        /// Builds the deletion log line in the form strItem, then the quoted name, then
        /// "excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");

            return sb.ToString();
        }

        /// <summary>
        /// Builds the insertion log line in the same form, ending with "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(strItem + " '" + Nome + "' inserido.");

            return sb.ToString();
        }

        /// <summary>
        /// Compares the editable fields of the stored and the new version and emits one line per
        /// difference. EmpresaID and the creation, cancellation and approval fields are not
        /// compared. When nothing differs, it returns an empty string.
        /// </summary>
        private string getLogUpdate(NFModelo62_SPED_DTO OLD, NFModelo62_SPED_DTO NEW)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (OLD.GUID != NEW.GUID) { sb.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n"); }
            // String fields use ==, which is case-sensitive and treats null and "" as different
            // values.
            if (OLD.Descricao != NEW.Descricao) { sb.Append("Descrição do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n"); }
            // Ano, Mes, Tipo and ContadorID are nullable. != treats null versus a value as a
            // change, and a null prints as an empty string, so Mes going from 4 to null logs
            // "alterado de '4' para ''".
            if (OLD.Ano != NEW.Ano) { sb.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano.ToString() + "' para '" + NEW.Ano.ToString() + "'.\n"); }
            if (OLD.Mes != NEW.Mes) { sb.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes.ToString() + "' para '" + NEW.Mes.ToString() + "'.\n"); }
            if (OLD.Status != NEW.Status) { sb.Append("Status do " + strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n"); }
            if (OLD.Perfil != NEW.Perfil) { sb.Append("Perfil do " + strItem.ToLower() + " alterado de '" + OLD.Perfil + "' para '" + NEW.Perfil + "'.\n"); }
            if (OLD.Tipo != NEW.Tipo) { sb.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo.ToString() + "' para '" + NEW.Tipo.ToString() + "'.\n"); }
            if (OLD.NomeArquivo != NEW.NomeArquivo) { sb.Append("Nome do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n"); }
            if (OLD.CaminhoArquivo != NEW.CaminhoArquivo) { sb.Append("Caminho do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.CaminhoArquivo + "' para '" + NEW.CaminhoArquivo + "'.\n"); }
            if (OLD.Arquivo != NEW.Arquivo) { sb.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n"); }
            if (OLD.ContadorID != NEW.ContadorID) { sb.Append("ContadorID do " + strItem.ToLower() + " alterado de '" + OLD.ContadorID.ToString() + "' para '" + NEW.ContadorID.ToString() + "'.\n"); }

            // The header goes in at position 0 only after at least one difference is found, so an
            // unchanged record yields "" and not a bare header. The header names the record by
            // NEW.Descricao. For example, if only Status changed from 'A' to 'B', the result is
            // the header line followed by "Status do " plus the lowercased strItem plus " alterado
            // de 'A' para 'B'.\n".
            if (sb.ToString() != "") { sb.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n"); }

            return sb.ToString();
        }

        /// <summary>
        /// Maps the flag to the logged word, true giving 'CANCELADO' and false giving 'ATIVO', so
        /// the same method logs both cancelling and reactivating.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");

            return sb.ToString();
        }

        /// <summary>
        /// True logs 'APROVADO' and false logs 'NÃO APROVADO', so one method covers both approving
        /// and withdrawing approval.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");

            return sb.ToString();
        }
    }
}
