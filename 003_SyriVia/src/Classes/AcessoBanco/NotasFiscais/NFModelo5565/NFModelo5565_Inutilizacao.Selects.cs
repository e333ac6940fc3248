/*
 * Reads invalidation records from the NFModelo5565_Inutilizacao table and builds the change-log
 * texts for them, as part of the partial class NFModelo5565_Inutilizacao. Each select method
 * follows the same path: it returns null when _userBO is null, puts its SQL and one parameter on
 * the command held by _cn, runs it through ExecutaSelect, and maps the DataTable columns onto the
 * data-access type of the same name. The selects report failure, a null table and zero rows the
 * same way, by returning null. The log helpers read the strItem field to name the item in each
 * message.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_Inutilizacao
    {

        /// <summary>
        /// Looks up one record by its primary key and maps only the first row of the result.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao SelectByID(long ID)
        {
            // With no user object the query is never built or run, so the caller gets the same
            // null as for a missing record.
            if (_userBO is null) { return null; }
            // WITH (NOLOCK) reads without taking shared locks, so the row returned may hold data
            // from a transaction that is not yet committed.
            string cmd = $@"
				SELECT
				ID, GUID, CNPJ, UF, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroInicial, NumeroFinal,
				Motivo, Enviada, DataEnviada, ComErro, MotivoErro, DataErro, Protocolo, CadastroID, DataCadastro
				FROM NFModelo5565_Inutilizacao WITH (NOLOCK)
				WHERE ID = @ID";
            _cn.ComandoSQL.CommandText = cmd;
            // The ID goes in as a SqlParameter rather than being joined into the SQL text.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
            ErrorComando retornoSelect = new ErrorComando();
            // ExecutaSelect reports success through the ErrorComando passed by ref, so that object
            // is checked alongside the returned table.
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retornoSelect);
            // All three conditions must hold before any column is read, and indexing Rows[0]
            // depends on the Count check.
            if (retornoSelect.Success && dt != null && dt.Rows.Count > 0)
            {
                // GUID, the int and bool columns and DataCadastro are cast straight from the row,
                // so the mapping expects them to hold non-null values of exactly those types. The
                // two optional dates are tested first: a DBNull value turns into an empty string
                // through ToString, which maps to null, while a real date is cast.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao _classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid?)dt.Rows[0]["GUID"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
                    Modelo = (int)dt.Rows[0]["Modelo"],
                    Serie = (int)dt.Rows[0]["Serie"],
                    NumeroInicial = (int)dt.Rows[0]["NumeroInicial"],
                    NumeroFinal = (int)dt.Rows[0]["NumeroFinal"],
                    Motivo = dt.Rows[0]["Motivo"].ToString(),
                    Enviada = (bool)dt.Rows[0]["Enviada"],
                    DataEnviada = dt.Rows[0]["DataEnviada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnviada"],
                    ComErro = (bool)dt.Rows[0]["ComErro"],
                    MotivoErro = dt.Rows[0]["MotivoErro"].ToString(),
                    DataErro = dt.Rows[0]["DataErro"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataErro"],
                    Protocolo = dt.Rows[0]["Protocolo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                };
                return _classe;
            }
            else
            {
                // A failed command, a null table and an empty result all arrive here.
                return null;
            }
        }

        /// <summary>
        /// Looks up one record by its GUID and also fills Cadastro with the name of the user who
        /// created it.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao SelectByGUID(Guid GUID)
        {
            if (_userBO is null) { return null; }
            // The INNER JOIN on Users matches CadastroID to UserID, so a record whose CadastroID
            // has no user row is not returned at all and the method gives null.
            string cmd = $@"
				SELECT
				nf55.ID, nf55.GUID, nf55.CNPJ, nf55.UF, nf55.EmpresaID, nf55.TipoAmbiente, nf55.Modelo, nf55.Serie, nf55.NumeroInicial, nf55.NumeroFinal,
				nf55.Motivo, nf55.Enviada, nf55.DataEnviada, nf55.ComErro, nf55.MotivoErro, nf55.DataErro, nf55.Protocolo, nf55.CadastroID, nf55.DataCadastro, uc.Nome as Cadastro
				FROM NFModelo5565_Inutilizacao nf55 WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) on uc.UserID = nf55.CadastroID
				WHERE nf55.GUID = @GUID";
            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            ErrorComando retornoSelect = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retornoSelect);
            if (retornoSelect.Success && dt != null && dt.Rows.Count > 0)
            {
                // The mapping is the same as in SelectByID, plus Cadastro, which reads the uc.Nome
                // alias.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao _classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid?)dt.Rows[0]["GUID"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
                    Modelo = (int)dt.Rows[0]["Modelo"],
                    Serie = (int)dt.Rows[0]["Serie"],
                    NumeroInicial = (int)dt.Rows[0]["NumeroInicial"],
                    NumeroFinal = (int)dt.Rows[0]["NumeroFinal"],
                    Motivo = dt.Rows[0]["Motivo"].ToString(),
                    Enviada = (bool)dt.Rows[0]["Enviada"],
                    DataEnviada = dt.Rows[0]["DataEnviada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnviada"],
                    ComErro = (bool)dt.Rows[0]["ComErro"],
                    MotivoErro = dt.Rows[0]["MotivoErro"].ToString(),
                    DataErro = dt.Rows[0]["DataErro"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataErro"],
                    Protocolo = dt.Rows[0]["Protocolo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                };
                return _classe;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns every record whose XYZ column equals the given value, with one object per row,
        /// in the order the database returns them.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao> SelectListByXYZ(object XYZ)
        {
            // Returns null, not an empty list, when there is no user object.
            if (_userBO is null) { return null; }
            string cmd = $@"
				SELECT
				ID, GUID, CNPJ, UF, EmpresaID, TipoAmbiente, Modelo, Serie, NumeroInicial, NumeroFinal,
				Motivo, Enviada, DataEnviada, ComErro, MotivoErro, DataErro, Protocolo, CadastroID, DataCadastro
				FROM NFModelo5565_Inutilizacao WITH (NOLOCK)
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = cmd;
            // The value is passed as an object, so SqlParameter infers the SQL type from its
            // runtime type.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));
            ErrorComando retornoSelect = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref retornoSelect);
            // When no rows match, the result is null rather than an empty list, so callers must
            // check for null before iterating.
            if (retornoSelect.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao> lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao>();
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // Each row gets a new object filled field by field with the same casts and
                    // date handling as the single-row selects. Cadastro is left unset because this
                    // query has no join to Users.
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao _classe = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao();
                    _classe.ID = long.Parse(row["ID"].ToString());
                    _classe.GUID = (Guid?)row["GUID"];
                    _classe.CNPJ = row["CNPJ"].ToString();
                    _classe.UF = row["UF"].ToString();
                    _classe.EmpresaID = (int)row["EmpresaID"];
                    _classe.TipoAmbiente = (int)row["TipoAmbiente"];
                    _classe.Modelo = (int)row["Modelo"];
                    _classe.Serie = (int)row["Serie"];
                    _classe.NumeroInicial = (int)row["NumeroInicial"];
                    _classe.NumeroFinal = (int)row["NumeroFinal"];
                    _classe.Motivo = row["Motivo"].ToString();
                    _classe.Enviada = (bool)row["Enviada"];
                    _classe.DataEnviada = row["DataEnviada"].ToString() == "" ? null : (DateTime?)row["DataEnviada"];
                    _classe.ComErro = (bool)row["ComErro"];
                    _classe.MotivoErro = row["MotivoErro"].ToString();
                    _classe.DataErro = row["DataErro"].ToString() == "" ? null : (DateTime?)row["DataErro"];
                    _classe.Protocolo = row["Protocolo"].ToString();
                    _classe.CadastroID = (int)row["CadastroID"];
                    _classe.DataCadastro = (DateTime)row["DataCadastro"];
                    lista.Add(_classe);
                }
                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the deletion message, for example strItem "Item" and Nome "X" give "Item 'X'
        /// excluído.".
        /// </summary>
        string getLogDelete(string Nome)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(this.strItem + " '" + Nome + "' excluído.");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the insertion message in the same form as getLogDelete, ending in "inserido."
        /// instead.
        /// </summary>
        string getLogInsert(string Nome)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(this.strItem + " '" + Nome + "' inserido.");
            return sb.ToString();
        }

        /// <summary>
        /// Compares OLD and NEW field by field and writes one line for each field that differs. It
        /// returns an empty string when nothing changed. ID and Cadastro are not compared.
        /// </summary>
        string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Inutilizacao NEW)
        {
            var sb = new System.Text.StringBuilder();
            // Each line uses strItem in lower case and puts both values in quotes. A null Guid? or
            // DateTime? is written as an empty string between the quotes.
            if (OLD.GUID != NEW.GUID) { sb.Append("GUID do " + this.strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n"); }
            if (OLD.CNPJ != NEW.CNPJ) { sb.Append("CNPJ do " + this.strItem.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n"); }
            if (OLD.UF != NEW.UF) { sb.Append("UF do " + this.strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n"); }
            if (OLD.EmpresaID != NEW.EmpresaID) { sb.Append("EmpresaID do " + this.strItem.ToLower() + " alterado de '" + OLD.EmpresaID + "' para '" + NEW.EmpresaID + "'.\n"); }
            if (OLD.TipoAmbiente != NEW.TipoAmbiente) { sb.Append("TipoAmbiente do " + this.strItem.ToLower() + " alterado de '" + OLD.TipoAmbiente + "' para '" + NEW.TipoAmbiente + "'.\n"); }
            if (OLD.Modelo != NEW.Modelo) { sb.Append("Modelo do " + this.strItem.ToLower() + " alterado de '" + OLD.Modelo + "' para '" + NEW.Modelo + "'.\n"); }
            if (OLD.Serie != NEW.Serie) { sb.Append("Serie do " + this.strItem.ToLower() + " alterado de '" + OLD.Serie + "' para '" + NEW.Serie + "'.\n"); }
            if (OLD.NumeroInicial != NEW.NumeroInicial) { sb.Append("NumeroInicial do " + this.strItem.ToLower() + " alterado de '" + OLD.NumeroInicial + "' para '" + NEW.NumeroInicial + "'.\n"); }
            if (OLD.NumeroFinal != NEW.NumeroFinal) { sb.Append("NumeroFinal do " + this.strItem.ToLower() + " alterado de '" + OLD.NumeroFinal + "' para '" + NEW.NumeroFinal + "'.\n"); }
            if (OLD.Motivo != NEW.Motivo) { sb.Append("Motivo do " + this.strItem.ToLower() + " alterado de '" + OLD.Motivo + "' para '" + NEW.Motivo + "'.\n"); }
            if (OLD.Enviada != NEW.Enviada) { sb.Append("Enviada do " + this.strItem.ToLower() + " alterado de '" + OLD.Enviada + "' para '" + NEW.Enviada + "'.\n"); }
            // On the nullable dates, != counts null against a date as a change and two nulls as
            // equal.
            if (OLD.DataEnviada != NEW.DataEnviada) { sb.Append("DataEnviada do " + this.strItem.ToLower() + " alterado de '" + OLD.DataEnviada + "' para '" + NEW.DataEnviada + "'.\n"); }
            if (OLD.ComErro != NEW.ComErro) { sb.Append("ComErro do " + this.strItem.ToLower() + " alterado de '" + OLD.ComErro + "' para '" + NEW.ComErro + "'.\n"); }
            if (OLD.MotivoErro != NEW.MotivoErro) { sb.Append("MotivoErro do " + this.strItem.ToLower() + " alterado de '" + OLD.MotivoErro + "' para '" + NEW.MotivoErro + "'.\n"); }
            if (OLD.DataErro != NEW.DataErro) { sb.Append("DataErro do " + this.strItem.ToLower() + " alterado de '" + OLD.DataErro + "' para '" + NEW.DataErro + "'.\n"); }
            if (OLD.Protocolo != NEW.Protocolo) { sb.Append("Protocolo do " + this.strItem.ToLower() + " alterado de '" + OLD.Protocolo + "' para '" + NEW.Protocolo + "'.\n"); }
            if (OLD.CadastroID != NEW.CadastroID) { sb.Append("CadastroID do " + this.strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'.\n"); }
            if (OLD.DataCadastro != NEW.DataCadastro) { sb.Append("DataCadastro do " + this.strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'.\n"); }
            // The header is added only when at least one line was written, so an unchanged record
            // stays "". Example: with strItem "Item", Serie going from 1 to 2 and
            // NEW.NumeroInicial 100, the result is "Item '100' alterado:\nSerie do item alterado
            // de '1' para '2'.\n".
            if (sb.ToString() != "") { sb.Insert(0, this.strItem + " '" + NEW.NumeroInicial + "' alterado:\n"); }
            return sb.ToString();
        }

    }
}
