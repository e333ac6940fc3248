/*
 * Reads training topics through a Connection created per instance and maps rows to
 * AcessoDados.Cadastros.TopicosTreinamentos objects. Each query method first requires a UsuarioBO
 * given to the constructor. It then sets the SQL text and any parameter on the connection's
 * ComandoSQL, runs ExecutaSelect with an ErrorComando passed by ref, and converts the resulting
 * DataTable. A missing user, an execution error or an empty result all come back as null rather
 * than as an empty object or list.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class TopicosTreinamentos
    {
        /// <summary>
        /// One Connection is built in the constructor and reused by every query on this instance,
        /// so each method overwrites CommandText before executing.
        /// </summary>
        private Connection _cn;

        /// <summary>
        /// Used only as a gate: every Select method returns null without querying when it is null.
        /// </summary>
        UsuarioBO _userBO;

        int _topicoTreinamentoID;

        public int _TopicoTreinamentoID { get => _topicoTreinamentoID; set => _topicoTreinamentoID = value; }

        /// <summary>
        /// userBO defaults to null, which gives an instance that answers every select with null.
        /// </summary>
        public TopicosTreinamentos(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public AcessoDados.Cadastros.TopicosTreinamentos SelectByID(int TopicoTreinamentoID)
        {
            if (_userBO == null)
                return null;

            string qry = string.Format(@"
				SELECT TopicoTreinamentoID, Descricao
			    FROM TopicosTreinamentos WITH (NOLOCK)  
				WHERE TopicoTreinamentoID = @TopicoTreinamentoID");

            _cn.ComandoSQL.CommandText = qry;

            // The ID is bound as a parameter instead of being formatted into the query text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TopicoTreinamentoID", TopicoTreinamentoID));

            ErrorComando error = new ErrorComando();

            DataTable table = _cn.ExecutaSelect(ref error);

            // Only the first row is mapped; for example, a match for ID 5 yields one object with
            // TopicoTreinamentoID 5 and that row's Descricao.
            if (error.Success && table != null && table.Rows.Count > 0)
            {
                return new AcessoDados.Cadastros.TopicosTreinamentos
                {
                    TopicoTreinamentoID = int.Parse(table.Rows[0]["TopicoTreinamentoID"].ToString()),
                    Descricao = table.Rows[0]["Descricao"].ToString()
                };
            }

            // Reached on an execution error, a null table or no matching row, so the return value
            // alone does not tell these cases apart.
            return null;
        }

        public List<AcessoDados.Cadastros.TopicosTreinamentos> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
                return null;

            string qry = string.Format(@"
				SELECT TopicoTreinamentoID, Descricao
			    FROM TopicosTreinamentos WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = qry;

            // XYZ is typed as object, so SqlParameter infers the SQL type from its runtime value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando error = new ErrorComando();

            DataTable table = _cn.ExecutaSelect(ref error);

            if (error.Success && table != null && table.Rows.Count > 0)
            {
                var l_TopicosTreinamentos = new List<AcessoDados.Cadastros.TopicosTreinamentos>();

                foreach (DataRow row in table.Rows)
                {
                    AcessoDados.Cadastros.TopicosTreinamentos TopicosTreinamentos = new AcessoDados.Cadastros.TopicosTreinamentos();

                    // The ID passes through ToString and int.Parse, so the column must print as a
                    // whole number within int range.
                    TopicosTreinamentos.TopicoTreinamentoID = int.Parse(row["TopicoTreinamentoID"].ToString());
                    TopicosTreinamentos.Descricao = row["Descricao"].ToString();                   

                    l_TopicosTreinamentos.Add(TopicosTreinamentos);
                }

                return l_TopicosTreinamentos;
            }
            // An empty result gives null, not an empty list.
            return null;
        }

        public List<AcessoDados.Cadastros.TopicosTreinamentos> SelectByList()
        {
            if (_userBO == null)
                return null;

            // Unlike the other two queries, this one has no filter and no NOLOCK hint, so it
            // returns every topic row.
            string qry = string.Format(@"SELECT TopicoTreinamentoID, Descricao FROM TopicosTreinamentos");

            _cn.ComandoSQL.CommandText = qry;

            ErrorComando error = new ErrorComando();

            DataTable table = _cn.ExecutaSelect(ref error);

            if (error.Success && table != null && table.Rows.Count > 0)
            {
                var l_TreinamentosTopicosTreinamentos = new List<AcessoDados.Cadastros.TopicosTreinamentos>();

                foreach (DataRow row in table.Rows)
                {
                    AcessoDados.Cadastros.TopicosTreinamentos TreinamentosTopicosTreinamentos = new AcessoDados.Cadastros.TopicosTreinamentos();

                    TreinamentosTopicosTreinamentos.TopicoTreinamentoID = int.Parse(row["TopicoTreinamentoID"].ToString());
                    TreinamentosTopicosTreinamentos.Descricao = row["Descricao"].ToString();

                    l_TreinamentosTopicosTreinamentos.Add(TreinamentosTopicosTreinamentos);
                }

                return l_TreinamentosTopicosTreinamentos;
            }
            return null;
        }

    }
}
