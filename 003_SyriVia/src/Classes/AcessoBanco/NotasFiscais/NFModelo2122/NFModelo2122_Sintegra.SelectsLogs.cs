/*
 * Reads and maps rows of the NFModelo2122_Sintegra table, counts active records for a company,
 * year, month and status, clears links from imported notes, and builds Portuguese audit-log texts.
 * Each query method follows the same sequence on the shared _cn command: set CommandText, add
 * SqlParameters, run ExecutaSelect or ExecutaComando, then read the result. The three lookup
 * methods return null in several cases: when _userBO is null, when the query reports an error, and
 * when no row is found. Callers therefore cannot tell these cases apart. The log builders only
 * format strings from strItem and the values passed in, and they touch no database state.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using SyriVia;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Sintegra
    {
        #region "SELECT"

        /// <summary>
        /// Returns the record with the given SintegraID, mapped from the first result row. Returns
        /// null when there is no user context, when the command reports an error, or when no row
        /// matches.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra SelectByID(int SintegraID)
        {

            // Without a user context the query is not run at all.
            if (_userBO == null)
            {
                return null;
            }

            // string.Format with no arguments just returns the text. The ID goes in as a SQL
            // parameter, not as text in the query. WITH (NOLOCK) reads without taking shared
            // locks, so a row being written by another transaction may be seen.
            string query = string.Format(@"
				SELECT 
				SintegraID, GUID, EmpresaID, Descricao, Ano, Mes, Status, NomeArquivo, Arquivo, NomeResponsavel, 
				CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_Sintegra WITH (NOLOCK) 
				WHERE SintegraID = @SintegraID");

            // atribuição de comando
            _cn.ComandoSQL.CommandText = query;

            // atribuição de parâmetros
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SintegraID", SintegraID));

            // ExecutaSelect fills this object by reference. Only error.Success is checked before
            // the table is read.
            var error = new ErrorComando();

            // executa comando
            var dt = _cn.ExecutaSelect(ref error);

            // se não houver erro
            if (error.Success)
            {
                // se existir dados
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Nullable columns come back as DBNull, whose ToString() is "", so the "" test
                    // maps them to null. For example, a NULL Mes yields Mes = null, while a stored
                    // 7 yields 7. Non-nullable columns use direct casts, which throw
                    // InvalidCastException if the value is NULL or of another SQL type, such as
                    // bigint for an int property. SintegraID alone goes through int.Parse of its
                    // text.
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra dados = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra
                    {
                        SintegraID = int.Parse(dt.Rows[0]["SintegraID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Descricao = dt.Rows[0]["Descricao"].ToString(),
                        Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (int?)dt.Rows[0]["Ano"],
                        Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (int?)dt.Rows[0]["Mes"],
                        Status = dt.Rows[0]["Status"].ToString(),
                        NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                        Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                        NomeResponsavel = dt.Rows[0]["NomeResponsavel"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        Cancelado = (bool)dt.Rows[0]["Cancelado"],
                        CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
                        DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
                        Aprovada = (bool)dt.Rows[0]["Aprovada"],
                        AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (int?)dt.Rows[0]["AprovadaID"],
                        DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovada"]
                    };

                    // Only the first row is mapped, and any further rows would be ignored.
                    return dados;
                }
            }

            // se houver erro, retorna null
            return null;
        }

        /// <summary>
        /// Same lookup, but by GUID. It also joins Users to fill Cadastro and Cancelador with the
        /// names of the creating and cancelling users.
        /// </summary>
        public AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra SelectByGUID(Guid GUID)
        {

            if (_userBO == null)
            {
                return null;
            }

            // The INNER JOIN drops a record whose CadastroID has no matching user, so the method
            // returns null for it. The LEFT JOIN keeps records with no CanceladoID, leaving
            // Cancelador NULL.
            string query = string.Format(@"
				SELECT 
				sin.SintegraID, sin.GUID, sin.EmpresaID, sin.Descricao, sin.Ano, sin.Mes, sin.Status, sin.NomeArquivo, sin.Arquivo, sin.NomeResponsavel, 
				sin.CadastroID, sin.DataCadastro, sin.Cancelado, sin.CanceladoID, sin.DataCancelado, sin.Aprovada, sin.AprovadaID, sin.DataAprovada, uc.Nome as Cadastro, uca.Nome as Cancelador
				FROM NFModelo2122_Sintegra sin WITH (NOLOCK) 
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = sin.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = sin.CanceladoID
				WHERE sin.GUID = @GUID");

            // atribuição de comando
            _cn.ComandoSQL.CommandText = query;

            // atribuição de parâmetros
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var error = new ErrorComando();

            // executa comando
            var dt = _cn.ExecutaSelect(ref error);

            // se não houver erro
            if (error.Success)
            {
                // se existir dados
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Cancelador is read with ToString(), so a record with no canceller gets ""
                    // rather than null. Cadastro is filled whenever a row comes back, because the
                    // inner join requires a matching user.
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra dados = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra
                    {
                        SintegraID = int.Parse(dt.Rows[0]["SintegraID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        Descricao = dt.Rows[0]["Descricao"].ToString(),
                        Ano = dt.Rows[0]["Ano"].ToString() == "" ? null : (int?)dt.Rows[0]["Ano"],
                        Mes = dt.Rows[0]["Mes"].ToString() == "" ? null : (int?)dt.Rows[0]["Mes"],
                        Status = dt.Rows[0]["Status"].ToString(),
                        NomeArquivo = dt.Rows[0]["NomeArquivo"].ToString(),
                        Arquivo = dt.Rows[0]["Arquivo"].ToString(),
                        NomeResponsavel = dt.Rows[0]["NomeResponsavel"].ToString(),
                        Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        Cancelado = (bool)dt.Rows[0]["Cancelado"],
                        CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
                        DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
                        Cancelador = dt.Rows[0]["Cancelador"].ToString(),
                        Aprovada = (bool)dt.Rows[0]["Aprovada"],
                        AprovadaID = dt.Rows[0]["AprovadaID"].ToString() == "" ? null : (int?)dt.Rows[0]["AprovadaID"],
                        DataAprovada = dt.Rows[0]["DataAprovada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovada"]
                    };

                    // Maps only the first row, even if several records share the GUID.
                    return dados;
                }
            }

            // se houver erro, retorna null
            return null;
        }

        /// <summary>
        /// Returns every record whose XYZ column equals the argument. Returns null when there is no
        /// user context, on error, or on an empty result, so an empty list is not returned.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra> SelectListByXYZ(object XYZ)
        {

            if (_userBO == null)
            {
                return null;
            }

            // The value is sent as a parameter, and SqlParameter infers its SQL type from the
            // runtime type of the object passed.
            string query = string.Format(@"
				SELECT 
				SintegraID, GUID, EmpresaID, Descricao, Ano, Mes, Status, NomeArquivo, Arquivo, NomeResponsavel, 
				CadastroID, DataCadastro, Cancelado, CanceladoID, DataCancelado, Aprovada, AprovadaID, DataAprovada
				FROM NFModelo2122_Sintegra WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            // atribuição de comando
            _cn.ComandoSQL.CommandText = query;

            // atribuição de parâmetros
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            var error = new ErrorComando();

            // executa comando
            var dt = _cn.ExecutaSelect(ref error);

            // se não houver erro
            if (error.Success)
            {
                // se existir dados
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The list is created only once rows are known to exist, which is why no match
                    // gives null instead of an empty list.
                    List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra> lista = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra dados = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra();

                        // Mapping mirrors SelectByID field by field. A column change must be made
                        // in both places and in both SELECT lists.
                        dados.SintegraID = int.Parse(dr["SintegraID"].ToString());
                        dados.GUID = (Guid)dr["GUID"];
                        dados.EmpresaID = (int)dr["EmpresaID"];
                        dados.Descricao = dr["Descricao"].ToString();
                        // A NULL Ano becomes "" through DBNull.ToString() and is then stored as
                        // null.
                        dados.Ano = dr["Ano"].ToString() == "" ? null : (int?)dr["Ano"];
                        dados.Mes = dr["Mes"].ToString() == "" ? null : (int?)dr["Mes"];
                        dados.Status = dr["Status"].ToString();
                        dados.NomeArquivo = dr["NomeArquivo"].ToString();
                        dados.Arquivo = dr["Arquivo"].ToString();
                        dados.NomeResponsavel = dr["NomeResponsavel"].ToString();
                        dados.CadastroID = (int)dr["CadastroID"];
                        dados.DataCadastro = (DateTime)dr["DataCadastro"];
                        dados.Cancelado = (bool)dr["Cancelado"];
                        // The cancel and approve columns may be NULL, and the same "" test maps
                        // them to null.
                        dados.CanceladoID = dr["CanceladoID"].ToString() == "" ? null : (int?)dr["CanceladoID"];
                        dados.DataCancelado = dr["DataCancelado"].ToString() == "" ? null : (DateTime?)dr["DataCancelado"];
                        dados.Aprovada = (bool)dr["Aprovada"];
                        dados.AprovadaID = dr["AprovadaID"].ToString() == "" ? null : (int?)dr["AprovadaID"];
                        dados.DataAprovada = dr["DataAprovada"].ToString() == "" ? null : (DateTime?)dr["DataAprovada"];

                        // Rows are added in the order the DataTable returns them. The query has no
                        // ORDER BY, so that order is not fixed.
                        lista.Add(dados);
                    }

                    return lista;
                }
            }

            // se houver erro, retorna null
            return null;
        }

        /// <summary>
        /// Counts non-cancelled records for one company, year, month and status. Unlike the
        /// lookups, it checks neither _userBO nor error.Success.
        /// </summary>
        public int SelectByCountAmf(int EmpresaID, int Ano, int Mes, string Status)
        {
            // COUNT returns a single row even when nothing matches, with value 0. The alias reuses
            // the name SintegraID for the count.
            string query = string.Format(@"
            SELECT       Count(SintegraID) as SintegraID FROM NFModelo2122_Sintegra WITH (NOLOCK)
            WHERE (EmpresaID = @EmpresaID) and (Ano = @Ano) AND (Mes = @Mes) AND (Status = @Status)
            AND (Cancelado = 0)");

            _cn.ComandoSQL.CommandText = query;
            // The four parameters match the four placeholders in the query. Their names must match
            // exactly, or SQL Server rejects the command.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Status", Status));

            var error = new ErrorComando();

            // executa comando
            var dt = _cn.ExecutaSelect(ref error);

            // se existir dados
            if (dt != null && dt.Rows.Count > 0)
            {
                // The count is read back through its text. For example, three matching active
                // records give "3" and then 3.
                return int.Parse(dt.Rows[0]["SintegraID"].ToString());
            }

            // Reached when ExecutaSelect gives no table or no rows, so that outcome also reads as
            // zero.
            return 0;
        }
        #endregion

        #region "UPDATE"

        /// <summary>
        /// Detaches imported notes from a Sintegra record by setting their Normal or Substituta
        /// link column to NULL. Returns true only when at least one row was changed.
        /// </summary>
        public bool Update_NFModelo2122_Importada_SintegraID_SetNUll(int SintegraID, Funcoes.NotaFiscal.Sintegra_NFModelo2122.RegistroControle.eStatus Status)
        {
            string query = "";

            // 0 - Normal
            // 1 - Substituta
            if (Status == Funcoes.NotaFiscal.Sintegra_NFModelo2122.RegistroControle.eStatus.Normal)
            {
                // Only the Normal value picks SintegraID_Normal. Any other enum value falls to the
                // else branch.
                query = string.Format("UPDATE NFModelo2122_Importada SET SintegraID_Normal = NULL WHERE SintegraID_Normal = @SintegraID");
            }
            else
            {
                // For example, a non-Normal Status with SintegraID 12 nulls SintegraID_Substituta
                // on every imported row pointing at 12. Their SintegraID_Normal is left untouched.
                query = string.Format("UPDATE NFModelo2122_Importada SET SintegraID_Substituta = NULL WHERE SintegraID_Substituta = @SintegraID");
            }

            // atribuição de comando
            _cn.ComandoSQL.CommandText = query;

            // atribuição de parâmetros
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SintegraID", SintegraID));

            // executa comando
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                // Only LinhasAfetadas is checked. Zero affected rows gives false, for example when
                // no imported note referenced the ID.
                return true;
            }
            else
            {
                // se houver erro retorna
                return false;
            }
        }

        #endregion

        #region "LOG"

        /// <summary>
        /// Builds the deletion log line, in the form strItem followed by 'Nome' excluído.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            Log.Append(strItem + " '" + Nome + "' excluído.");
            return Log.ToString();
        }

        /// <summary>
        /// Same pattern for an insertion, ending in inserido.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            Log.Append(strItem + " '" + Nome + "' inserido.");
            return Log.ToString();
        }

        /// <summary>
        /// Lists, one line each, the descriptive, period, status and file fields that differ
        /// between OLD and NEW, headed by the new description. Returns "" when none differ.
        /// EmpresaID, the user IDs and dates, Cancelado and Aprovada are not compared here;
        /// cancellation and approval have their own builders below.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra OLD, AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Sintegra NEW)
        {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();

            // Guid compares by value, so only a different identifier is logged.
            if (OLD.GUID != NEW.GUID)
            {
                Log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }

            // String != compares content, so null and "" count as different.
            if (OLD.Descricao != NEW.Descricao)
            {
                Log.Append("Descrição do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
            }

            // Ano and Mes are int?, so the comparison is lifted: null vs 5 differs, while null vs
            // null does not. A null value prints as '' in the message.
            if (OLD.Ano != NEW.Ano)
            {
                Log.Append("Ano do " + strItem.ToLower() + " alterado de '" + OLD.Ano + "' para '" + NEW.Ano + "'.\n");
            }

            if (OLD.Mes != NEW.Mes)
            {
                Log.Append("Mes do " + strItem.ToLower() + " alterado de '" + OLD.Mes + "' para '" + NEW.Mes + "'.\n");
            }

            if (OLD.Status != NEW.Status)
            {
                Log.Append("Status do " + strItem.ToLower() + " alterado de '" + OLD.Status + "' para '" + NEW.Status + "'.\n");
            }

            if (OLD.NomeArquivo != NEW.NomeArquivo)
            {
                Log.Append("Nome do Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.NomeArquivo + "' para '" + NEW.NomeArquivo + "'.\n");
            }

            if (OLD.Arquivo != NEW.Arquivo)
            {
                Log.Append("Arquivo do " + strItem.ToLower() + " alterado de '" + OLD.Arquivo + "' para '" + NEW.Arquivo + "'.\n");
            }

            if (OLD.NomeResponsavel != NEW.NomeResponsavel)
            {
                Log.Append("Nome do Responsavel do " + strItem.ToLower() + " alterado de '" + OLD.NomeResponsavel + "' para '" + NEW.NomeResponsavel + "'.\n");
            }

            // The header is added only when at least one change was found, so an unchanged pair
            // still yields "".
            if (Log.ToString() != "")
            {
                // Inserting at index 0 puts the header before the change lines. For example,
                // Descricao "A" changed to "B" gives strItem + " 'B' alterado:\n" followed by
                // "Descrição do " + lowercased strItem + " alterado de 'A' para 'B'.\n".
                Log.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
            }

            return Log.ToString();
        }

        /// <summary>
        /// Message for a cancel toggle: true reads CANCELADO and false reads ATIVO. Here strItem is
        /// used as is, not lowercased.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            Log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado ? "CANCELADO" : "ATIVO") + "'.");
            return Log.ToString();
        }

        /// <summary>
        /// Same message pattern for approval, with APROVADO for true and NÃO APROVADO for false.
        /// </summary>
        private string getLogUpdateAprovar(string Nome, bool Aprovado)
        {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            Log.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Aprovado ? "APROVADO" : "NÃO APROVADO") + "'.");
            return Log.ToString();
        }
        #endregion
    }
}
