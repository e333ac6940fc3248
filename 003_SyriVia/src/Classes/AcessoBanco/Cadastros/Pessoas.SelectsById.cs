/*
 * Reads person records from the Pessoas table and copies them into
 * SyriVia.Classes.AcessoDados.Cadastros.Pessoas objects, and also offers a count and two duplicate
 * checks. Every method works the same way: it sets CommandText on _cn.ComandoSQL, adds
 * SqlParameters to its collection, calls _cn.ExecutaSelect with an ErrorComando, and reads the
 * returned DataTable only when erro.Success is true and rows came back. All methods share one
 * command and one parameter collection, so the order in which parameters are cleared and added
 * matters. SelectByEmpresaGUID relies on this: it runs its own query and then hands off to
 * SelectByGUID. SelectListaByIDs, SelectByGUID and SelectByEmpresaGUID return null when _userBO is
 * null. Every lookup returns null when the query fails or finds nothing.
 */
using System;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
	public partial class Pessoas
	{
		/// <summary>
        /// Seleciona as pessoas pelos IDs informados (PessoaID se agrupado, senão EmpresaOrigemID)
        /// retorna null se não achar nada
        /// </summary>
        /// <param name="IDs"></param>
        /// <param name="isAgrupado"></param>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> SelectListaByIDs(string [] IDs, bool isAgrupado = false)
        {
            // When _userBO is missing the method returns null before touching the command. This is
            // the same result as no match, so callers cannot tell the two cases apart.
            if (_userBO == null)
                return null;

            // Builds one named placeholder per ID so the values travel as SqlParameters instead of
            // being written into the SQL text. For IDs {"5","9"} this gives @ID0 and @ID1.
            string[] parametrosIDs = new string[IDs.Length];
            for (int i = 0; i < IDs.Length; i++)
                parametrosIDs[i] = "@ID" + i;
            // Joins the placeholders into the IN list, for example "@ID0,@ID1". With an empty IDs
            // array the list would be "IN ()", which SQL Server rejects, so the literal '' is used
            // to keep the statement valid.
            string listaIDs = IDs.Length > 0 ? string.Join(",", parametrosIDs) : "''";

            // isAgrupado picks the column the IDs are matched against: PessoaID when true,
            // EmpresaOrigemID otherwise. Pais, CodigoPais, Municipio and MunicipioCodIBGE come
            // from LEFT JOINs, so they can be database nulls when the person has no matching
            // country or municipality row.
            string sqlComando = $@"
				SELECT P.PessoaID, P.GUID, P.EmpresaID, P.EmpresaOrigemID, P.Codigo, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM, 
                P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro, P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais,
                PS.Codigo as CodigoPais, P.MunicipioID, M.Nome as Municipio, M.Codigo as MunicipioCodIBGE, P.UF, P.CEP, P.Ativo, P.TipoCliente, P.Cliente,
                P.Fornecedor, P.Funcionario, P.Pagador, P.Transportadora, P.Contador, P.ContadorCRC, P.Internacional, P.IndicadorIE, P.IDEstrangeiro,
                P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.BoletoPDFEmail, P.BoletoHTMLEmail, P.ReajustadoEm, P.ReajusteMes, P.FormaPagamento, 
                P.NomeContato, P.ConcluirFinanceiro, P.NomePagador, P.ObservacaoINTerna, P.CobrancaEmpresaContratante, P.DTNovoVencimento, P.CobrarProporcional, 
                P.CodigoClienteASAAS, P.CreditCardTokenClienteASAAS, P.CadastroID, P.DataCadastro, P.NumeroContrato, P.DataInicioContrato
				FROM Pessoas P WITH (NOLOCK)
                LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID
                LEFT JOIN Paises PS on P.PaisID = PS.PaisID
                {(isAgrupado? "WHERE P.PessoaID IN (" + listaIDs + ") ": "WHERE P.EmpresaOrigemID IN (" + listaIDs + ")")} ";

            _cn.ComandoSQL.CommandText = sqlComando;
            // Each placeholder is bound to its ID by index. A null entry in IDs is sent as an
            // empty string rather than as a database null.
            for (int i = 0; i < IDs.Length; i++)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter(parametrosIDs[i], (object)IDs[i] ?? ""));

            ErrorComando erro = new ErrorComando();
            // ExecutaSelect reports through erro, which is passed by reference. The table is
            // trusted only after erro.Success is checked below.
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Rows are mapped only when the query succeeded and returned at least one row. An
            // empty result, a failed query and a null table all reach the null return at the end,
            // never an empty list.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas> pessoas = new List<SyriVia.Classes.AcessoDados.Cadastros.Pessoas>();

                foreach (DataRow row in dt.Rows)
                {
                    // Each row becomes a new object. Casts such as (int), (bool) and (decimal)
                    // unbox the column value, so the value must be non-null and of exactly that
                    // type or the cast throws. Text columns use ToString, which turns a database
                    // null into an empty string.
                    SyriVia.Classes.AcessoDados.Cadastros.Pessoas SD = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();

                    // PessoaID is parsed from its text form into a long instead of being unboxed
                    // directly.
                    SD.PessoaID = long.Parse(row["PessoaID"].ToString());
                    SD.GUID = (Guid?)row["GUID"];
                    SD.EmpresaID = (int)row["EmpresaID"];
                    // DBNull.Value.ToString() returns an empty string, so this test turns a
                    // database null into a null int?. IndicadorIE, ReajustadoEm and ReajusteMes
                    // use the same pattern.
                    SD.EmpresaOrigemID = row["EmpresaOrigemID"].ToString() != "" ? (int?)row["EmpresaOrigemID"] : null;
                    SD.Codigo = (int)row["Codigo"];
                    SD.RazaoSocial = row["RazaoSocial"].ToString();
                    SD.NomeFantasia = row["NomeFantasia"].ToString();
                    SD.TipoEmpresa = Convert.ToChar(row["TipoEmpresa"]);
                    SD.CNPJCPF = row["CNPJCPF"].ToString();
                    SD.IERG = row["IERG"].ToString();
                    SD.IM = row["IM"].ToString();
                    SD.Site = row["Site"].ToString();
                    SD.Email = row["Email"].ToString();
                    SD.Telefone = row["Telefone"].ToString();
                    SD.Celular = row["Celular"].ToString();
                    SD.Whatsapp = row["Whatsapp"].ToString();
                    SD.Fax = row["Fax"].ToString();
                    SD.Logradouro = row["Logradouro"].ToString();
                    SD.Numero = row["Numero"].ToString();
                    SD.Complemento = row["Complemento"].ToString();
                    SD.Bairro = row["Bairro"].ToString();
                    SD.PaisID = (int)row["PaisID"];
                    SD.Pais = row["Pais"].ToString();
                    SD.CodigoPais = row["CodigoPais"].ToString();
                    SD.MunicipioID = (int)row["MunicipioID"];
                    SD.Municipio = row["Municipio"].ToString();
                    SD.MunicipioCodIBGE = row["MunicipioCodIBGE"].ToString();
                    SD.UF = row["UF"].ToString();
                    SD.CEP = row["CEP"].ToString();
                    SD.Ativo = (bool)row["Ativo"];
                    SD.TipoCliente = row["TipoCliente"].ToString();
                    SD.Cliente = (bool)row["Cliente"];
                    SD.Fornecedor = (bool)row["Fornecedor"];
                    SD.Funcionario = (bool)row["Funcionario"];
                    SD.Pagador = (bool)row["Pagador"];
                    SD.Transportadora = (bool)row["Transportadora"];
                    SD.Contador = (bool)row["Contador"];
                    SD.ContadorCRC = row["ContadorCRC"].ToString();
                    SD.Internacional = (bool)row["Internacional"];
                    SD.IndicadorIE = row["IndicadorIE"].ToString() != "" ? (int?)row["IndicadorIE"] : null;
                    SD.IDEstrangeiro = row["IDEstrangeiro"].ToString();
                    SD.BoletoPercentualJurosDiaAtraso = (decimal)row["BoletoPercentualJurosDiaAtraso"];
                    SD.BoletoPercentualMultaAtraso = (decimal)row["BoletoPercentualMultaAtraso"];
                    SD.BoletoPDFEmail = (bool)row["BoletoPDFEmail"];
                    SD.BoletoHTMLEmail = (bool)row["BoletoHTMLEmail"];
                    SD.ReajustadoEm = row["ReajustadoEm"].ToString() != "" ? (DateTime?)row["ReajustadoEm"] : null;
                    SD.ReajusteMes = row["ReajusteMes"].ToString() != "" ? (int?)row["ReajusteMes"] : null;
                    SD.FormaPagamento = (int)row["FormaPagamento"];
                    SD.NomeContato = row["NomeContato"].ToString();
                    SD.ConcluirFinanceiro = (bool)row["ConcluirFinanceiro"];
                    SD.NomePagador = row["NomePagador"].ToString();
                    SD.ObservacaoINTerna = row["ObservacaoINTerna"].ToString();
                    SD.CobrancaEmpresaContratante = (int)row["CobrancaEmpresaContratante"];
                    SD.DTNovoVencimento = row["DTNovoVencimento"].ToString();
                    SD.CobrarProporcional = (bool)row["CobrarProporcional"];
                    SD.CodigoClienteASAAS = row["CodigoClienteASAAS"].ToString();
                    SD.CreditCardTokenClienteASAAS = row["CreditCardTokenClienteASAAS"].ToString();
                    SD.CadastroID = (int)row["CadastroID"];
                    SD.DataCadastro = (DateTime)row["DataCadastro"];
                    SD.NumeroContrato = row["NumeroContrato"].ToString();
                    // This nullable date is compared with DBNull.Value directly instead of going
                    // through ToString. A null column still gives null.
                    SD.DataInicioContrato = row["DataInicioContrato"] != DBNull.Value ? (DateTime?)row["DataInicioContrato"] : null;
                    pessoas.Add(SD);
                }
                return pessoas;
            }

            return null;

        }


        /// <summary>
        /// Seleciona uma pessoa por guid
        /// retorna null se não achar nada
        /// </summary>
        /// <param name="GUID"></param>
        public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByGUID(Guid? GUID)
        {
            if (_userBO == null)
                return null;

            // montando filtro
            string sqlComando =
                $@"
				SELECT p.PessoaID, p.GUID, p.EmpresaID, p.EmpresaOrigemID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.TipoEmpresa, p.CNPJCPF, p.IERG, p.IM, 
                p.Site, p.Email, p.Telefone, p.Celular, p.Whatsapp, p.Fax, p.Logradouro, p.Numero, p.Complemento, p.Bairro, p.PaisID, pa.Nome as NomePais, pa.Codigo as CodigoPais, p.MunicipioID, m.Nome as NomeMunicipio, m.Codigo as CodigoMunicipio, p.UF, p.CEP, p.Ativo,
                p.TipoCliente, p.Cliente, p.Fornecedor, p.Funcionario, p.Pagador, p.Transportadora, p.Contador, p.ContadorCRC, p.Internacional, p.IndicadorIE, p.IDEstrangeiro,
                p.BoletoPercentualJurosDiaAtraso, p.BoletoPercentualMultaAtraso, p.BoletoPDFEmail, p.BoletoHTMLEmail, p.ReajustadoEm, p.ReajusteMes, p.FormaPagamento, 
                p.NomeContato, p.ConcluirFinanceiro, p.NomePagador, p.ObservacaoINTerna, p.CobrancaEmpresaContratante, p.DTNovoVencimento, p.CobrarProporcional, 
                p.CodigoClienteASAAS, p.CreditCardTokenClienteASAAS, p.CadastroID, p.DataCadastro, uc.Nome as Cadastro, p.NumeroContrato, p.DataInicioContrato
				FROM Pessoas p WITH (NOLOCK) 
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
				LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = p.PaisID
				LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
				WHERE p.GUID = @GUID";

            // The INNER JOIN on Users through CadastroID means a person whose CadastroID has no
            // Users row is not returned; Cadastro carries that user's Nome. Country and
            // municipality columns are aliased NomePais, CodigoPais, NomeMunicipio and
            // CodigoMunicipio, unlike the aliases in SelectListaByIDs, and fill the properties
            // with those names.
            _cn.ComandoSQL.CommandText = sqlComando;
            // @GUID is added to the shared collection as it stands. SelectByEmpresaGUID clears the
            // collection before calling here, so in that path @GUID is the only parameter sent.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Only the first row is read. If several rows share the GUID, the rest are ignored.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoas = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();
                pessoas.PessoaID = long.Parse(dt.Rows[0]["PessoaID"].ToString());
                pessoas.GUID = (Guid?)dt.Rows[0]["GUID"];
                pessoas.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                pessoas.EmpresaOrigemID = dt.Rows[0]["EmpresaOrigemID"].ToString() != "" ? (int?)dt.Rows[0]["EmpresaOrigemID"] : null;
                pessoas.Codigo = (int)dt.Rows[0]["Codigo"];
                pessoas.RazaoSocial = dt.Rows[0]["RazaoSocial"].ToString();
                pessoas.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                pessoas.TipoEmpresa = Convert.ToChar(dt.Rows[0]["TipoEmpresa"]);
                pessoas.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                pessoas.IERG = dt.Rows[0]["IERG"].ToString();
                pessoas.IM = dt.Rows[0]["IM"].ToString();
                pessoas.Site = dt.Rows[0]["Site"].ToString();
                pessoas.Email = dt.Rows[0]["Email"].ToString();
                pessoas.Telefone = dt.Rows[0]["Telefone"].ToString();
                pessoas.Celular = dt.Rows[0]["Celular"].ToString();
				// Whatsapp falls back to null only when the result has no column with that name.
				// The other text fields never become null, since a database null becomes an empty
				// string through ToString.
				pessoas.Whatsapp = dt.Columns.Contains("Whatsapp") ? dt.Rows[0]["Whatsapp"].ToString() : null;
				pessoas.Fax = dt.Rows[0]["Fax"].ToString();
                pessoas.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                pessoas.Numero = dt.Rows[0]["Numero"].ToString();
                pessoas.Complemento = dt.Rows[0]["Complemento"].ToString();
                pessoas.Bairro = dt.Rows[0]["Bairro"].ToString();
                pessoas.PaisID = (int)dt.Rows[0]["PaisID"];
                pessoas.CodigoPais = dt.Rows[0]["CodigoPais"].ToString();
                pessoas.NomePais = dt.Rows[0]["NomePais"].ToString();
                pessoas.MunicipioID = (int)dt.Rows[0]["MunicipioID"];
                pessoas.CodigoMunicipio = dt.Rows[0]["CodigoMunicipio"].ToString();
                pessoas.NomeMunicipio = dt.Rows[0]["NomeMunicipio"].ToString();
                pessoas.UF = dt.Rows[0]["UF"].ToString();
                pessoas.CEP = dt.Rows[0]["CEP"].ToString();
                pessoas.Ativo = (bool)dt.Rows[0]["Ativo"];
                pessoas.TipoCliente = dt.Rows[0]["TipoCliente"].ToString();
                pessoas.Cliente = (bool)dt.Rows[0]["Cliente"];
                pessoas.Fornecedor = (bool)dt.Rows[0]["Fornecedor"];
                pessoas.Funcionario = (bool)dt.Rows[0]["Funcionario"];
                pessoas.Pagador = (bool)dt.Rows[0]["Pagador"];
                pessoas.Transportadora = (bool)dt.Rows[0]["Transportadora"];
                pessoas.Contador = (bool)dt.Rows[0]["Contador"];
                pessoas.ContadorCRC = dt.Rows[0]["ContadorCRC"].ToString();
                pessoas.Internacional = (bool)dt.Rows[0]["Internacional"];
                pessoas.IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() != "" ? (int?)dt.Rows[0]["IndicadorIE"] : null;
                pessoas.IDEstrangeiro = dt.Rows[0]["IDEstrangeiro"].ToString();
                pessoas.BoletoPercentualJurosDiaAtraso = (decimal)dt.Rows[0]["BoletoPercentualJurosDiaAtraso"];
                pessoas.BoletoPercentualMultaAtraso = (decimal)dt.Rows[0]["BoletoPercentualMultaAtraso"];
                pessoas.BoletoPDFEmail = (bool)dt.Rows[0]["BoletoPDFEmail"];
                pessoas.BoletoHTMLEmail = (bool)dt.Rows[0]["BoletoHTMLEmail"];
                pessoas.ReajustadoEm = dt.Rows[0]["ReajustadoEm"].ToString() != "" ? (DateTime?)dt.Rows[0]["ReajustadoEm"] : null;
                pessoas.ReajusteMes = dt.Rows[0]["ReajusteMes"].ToString() != "" ? (int?)dt.Rows[0]["ReajusteMes"] : null;
                pessoas.FormaPagamento = (int)dt.Rows[0]["FormaPagamento"];
                pessoas.NomeContato = dt.Rows[0]["NomeContato"].ToString();
                pessoas.ConcluirFinanceiro = (bool)dt.Rows[0]["ConcluirFinanceiro"];
                pessoas.NomePagador = dt.Rows[0]["NomePagador"].ToString();
                pessoas.ObservacaoINTerna = dt.Rows[0]["ObservacaoINTerna"].ToString();
                pessoas.CobrancaEmpresaContratante = (int)dt.Rows[0]["CobrancaEmpresaContratante"];
                pessoas.DTNovoVencimento = dt.Rows[0]["DTNovoVencimento"].ToString();
                pessoas.CobrarProporcional = (bool)dt.Rows[0]["CobrarProporcional"];
                pessoas.CodigoClienteASAAS = dt.Rows[0]["CodigoClienteASAAS"].ToString();
                pessoas.CreditCardTokenClienteASAAS = dt.Rows[0]["CreditCardTokenClienteASAAS"].ToString();
                // Cadastro is the Nome of the Users row reached through CadastroID, taken from the
                // INNER JOIN above.
                pessoas.Cadastro = dt.Rows[0]["Cadastro"].ToString();
                pessoas.CadastroID = (int)dt.Rows[0]["CadastroID"];
                pessoas.DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"];
                pessoas.NumeroContrato = dt.Rows[0]["NumeroContrato"].ToString();
                pessoas.DataInicioContrato = dt.Rows[0]["DataInicioContrato"] != DBNull.Value ? (DateTime?)dt.Rows[0]["DataInicioContrato"] : null;

                return pessoas;
            }

            return null;
        }

        /// <summary>
        /// Retorna a pessoa associada ao cadastro de uma empresa existente,
        /// toma como base a pessoa mais recente cuja empresa origem é a Empresa informada
        /// retorna null se não achar nada
        /// </summary>
        /// <param name="EmpresaGUID"></param>
        /// <returns></returns>
        public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByEmpresaGUID(Guid? EmpresaGUID)
        {
            if (_userBO == null)
                return null;

            // A null or empty GUID returns null without running any query.
            if (EmpresaGUID == null || EmpresaGUID == Guid.Empty)
                return null;

            // Removes parameters left on the shared command by earlier calls, so @EmpresaGUID is
            // the only one sent with the lookup below.
            _cn.ComandoSQL.Parameters.Clear();

            // montando filtro
            _cn.ComandoSQL.CommandText =
                $@"
                SELECT TOP (1) p.GUID
                FROM Pessoas p WITH (NOLOCK)
                INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = p.EmpresaOrigemID
                WHERE e.GUID = @EmpresaGUID
                ORDER BY p.PessoaID DESC";

            // The query finds persons whose EmpresaOrigemID points at the company with this GUID.
            // TOP (1) with ORDER BY PessoaID DESC keeps the newest one: if persons 12 and 40 both
            // point at the company, 40 is chosen. Only that person's GUID is fetched here.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaGUID", EmpresaGUID));

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // A null GUID in the found row counts as no match, because casting DBNull to Guid
            // would throw.
            if (erro.Success && dt != null && dt.Rows.Count > 0 && dt.Rows[0]["GUID"] != DBNull.Value)
            {
                Guid pessoaGUID = (Guid)dt.Rows[0]["GUID"];

                // The collection is cleared again because SelectByGUID adds @GUID without
                // clearing. Otherwise @EmpresaGUID would still be attached when the second query
                // runs.
                _cn.ComandoSQL.Parameters.Clear();

                // The full record, including the Users join, comes from SelectByGUID. A person
                // found here can therefore still end as null if that second query matches nothing.
                return this.SelectByGUID(pessoaGUID);
            }

            return null;
        }

        /// <summary>
        /// Retorna uma pessoa pela Empresa, porém do Sistema do Cliente
        /// </summary>
        /// <param name="EmpresaOrigemID"></param>
        public SyriVia.Classes.AcessoDados.Cadastros.Pessoas SelectByEmpresaID(long EmpresaOrigemID)
        {
            // montando filtro
            string sqlComando = $@"
                SELECT TOP (1) p.PessoaID, p.GUID, p.EmpresaID, p.EmpresaOrigemID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.TipoEmpresa, p.CNPJCPF, p.IERG, p.IM, 
                p.Site, p.Email, p.Telefone, p.Celular, p.Whatsapp, p.Fax, p.Logradouro, p.Numero, p.Complemento, p.Bairro, p.PaisID, pa.Nome as NomePais,
				pa.Codigo as CodigoPais, p.MunicipioID, m.Nome as NomeMunicipio, m.Codigo as CodigoMunicipio, p.UF, p.CEP
				FROM Pessoas p WITH (NOLOCK)
				LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = p.PaisID
				LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
				WHERE p.EmpresaOrigemID = @EmpresaOrigemID";

            // TOP (1) without ORDER BY returns one matching row, but the query does not fix which
            // one when several persons share the EmpresaOrigemID. EmpresaOrigemID arrives as a
            // long, so the parameter is sent as bigint.
            _cn.ComandoSQL.CommandText = sqlComando;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", EmpresaOrigemID));

            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // retornando resultado
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Only identity and address columns are selected. The returned object's flags,
                // billing fields, dates and CadastroID keep whatever the Pessoas constructor
                // leaves in them.
                SyriVia.Classes.AcessoDados.Cadastros.Pessoas pessoaEmpresa = new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();
                pessoaEmpresa.PessoaID = long.Parse(dt.Rows[0]["PessoaID"].ToString());
                pessoaEmpresa.GUID = (Guid?)dt.Rows[0]["GUID"];
                pessoaEmpresa.EmpresaID = (int)dt.Rows[0]["EmpresaID"];
                pessoaEmpresa.EmpresaOrigemID = dt.Rows[0]["EmpresaOrigemID"].ToString() != "" ? (int?)dt.Rows[0]["EmpresaOrigemID"] : null;
                pessoaEmpresa.Codigo = (int)dt.Rows[0]["Codigo"];
                pessoaEmpresa.RazaoSocial = dt.Rows[0]["RazaoSocial"].ToString();
                pessoaEmpresa.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                pessoaEmpresa.TipoEmpresa = Convert.ToChar(dt.Rows[0]["TipoEmpresa"]);
                pessoaEmpresa.CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString();
                pessoaEmpresa.IERG = dt.Rows[0]["IERG"].ToString();
                pessoaEmpresa.IM = dt.Rows[0]["IM"].ToString();
                pessoaEmpresa.Site = dt.Rows[0]["Site"].ToString();
                pessoaEmpresa.Email = dt.Rows[0]["Email"].ToString();
                pessoaEmpresa.Telefone = dt.Rows[0]["Telefone"].ToString();
                pessoaEmpresa.Celular = dt.Rows[0]["Celular"].ToString();
                pessoaEmpresa.Whatsapp = dt.Columns.Contains("Whatsapp") ? dt.Rows[0]["Whatsapp"].ToString() : null;
                pessoaEmpresa.Fax = dt.Rows[0]["Fax"].ToString();
                pessoaEmpresa.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                pessoaEmpresa.Numero = dt.Rows[0]["Numero"].ToString();
                pessoaEmpresa.Complemento = dt.Rows[0]["Complemento"].ToString();
                pessoaEmpresa.Bairro = dt.Rows[0]["Bairro"].ToString();
                pessoaEmpresa.PaisID = (int)dt.Rows[0]["PaisID"];
                pessoaEmpresa.CodigoPais = dt.Rows[0]["CodigoPais"].ToString();
                pessoaEmpresa.NomePais = dt.Rows[0]["NomePais"].ToString();
                pessoaEmpresa.MunicipioID = (int)dt.Rows[0]["MunicipioID"];
                pessoaEmpresa.CodigoMunicipio = dt.Rows[0]["CodigoMunicipio"].ToString();
                pessoaEmpresa.NomeMunicipio = dt.Rows[0]["NomeMunicipio"].ToString();
                pessoaEmpresa.UF = dt.Rows[0]["UF"].ToString();
                pessoaEmpresa.CEP = dt.Rows[0]["CEP"].ToString();

                return pessoaEmpresa;
            }
            
            return null;
        }

		/// <summary>
		/// Counts every Pessoas row with the given EmpresaID. The company comes from the argument,
		/// not from _userBO. The method returns 0 when the query fails.
		/// </summary>
		public int SelectTotalByEmpresaID(long empresaId)
		{
			int result = 0;

			// COUNT always returns one row, even when nothing matches, so a company with no
			// persons gives Total 0 through the normal path.
			string sqlComando = $@"SELECT COUNT(1) AS Total FROM Pessoas WITH (NOLOCK) WHERE EmpresaID = @EmpresaID";
			// setando comando
			this._cn.ComandoSQL.CommandText = sqlComando;
			this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
			
			ErrorComando erro = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref erro);

			// The count is read through its text form and int.Parse, so any numeric column type
			// the driver returns works.
			if (erro.Success && dt != null && dt.Rows.Count > 0)
				result = int.Parse(dt.Rows[0]["Total"].ToString());

			return result;
		}

		/// <summary>
		/// Reports whether a person in the current user's company already has the document CNPJCPF.
		/// A row matches when the stored value equals the argument exactly, or when both give the
		/// same result from dbo.fn_NormalizaDocumentoAlfanumerico. When GUID is given, the row with
		/// that GUID is excluded, so a record checked against its own document does not count as a
		/// duplicate.
		/// </summary>
		public bool SelectByDocumentExists(string CNPJCPF, Guid? GUID = null)
		{
			// monta filtro
			string sqlComando = $@"
                                    SELECT PessoaID 
									FROM Pessoas WITH (NOLOCK) 
									WHERE EmpresaID = @EmpresaID
									AND (
										CNPJCPF = @CNPJCPF
										OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF)
									)
                                    {(GUID != null ? " AND GUID <> @GUID" : "")}
                                ";

			// setando comando
			this._cn.ComandoSQL.CommandText = sqlComando;

			// Drops parameters left on the shared command by earlier calls, so only the ones this
			// query names are sent.
			this._cn.ComandoSQL.Parameters.Clear();
			this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", CNPJCPF));
			// EmpresaID is read from _userBO and widened to long, so this method needs _userBO to
			// be set when it is called.
			this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)this._userBO.EmpresaID));

			// @GUID is added only when the SQL text above includes the GUID <> @GUID clause, which
			// keeps the text and the parameter list in step.
			if (GUID != null)
			{
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
			}

			ErrorComando erro = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref erro);

			// Any returned row means a duplicate exists. A failed query reports false, the same
			// answer as no duplicate.
			if (erro.Success && dt != null && dt.Rows.Count > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Same check as SelectByDocumentExists, but on Codigo: returns true when a person in the
		/// user's company already uses this code, leaving out the row with GUID when one is given.
		/// </summary>
		public bool SelectByCodigoExists(int codigo, Guid? GUID = null)
		{
            // monta filtro
            string sqlComando = $@"
                                    SELECT PessoaID
                                    FROM Pessoas WITH (NOLOCK)
                                    WHERE EmpresaID = @EmpresaID
                                      AND Codigo = @Codigo
                                      {(GUID != null ? " AND GUID <> @GUID" : "")}
                                ";


            // setando comando
            this._cn.ComandoSQL.CommandText = sqlComando;

			// Clears leftover parameters first; as in the document check, @GUID is then added only
			// when the clause that uses it is in the SQL text.
			this._cn.ComandoSQL.Parameters.Clear();
			this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", codigo));
			// Codigo is sent as an int parameter. EmpresaID again comes from _userBO, so _userBO
			// must be set here too.
			this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)this._userBO.EmpresaID));

			if (GUID != null)
			{
				this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				
			}
			ErrorComando erro = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref erro);

			// A failed query and an empty result both give false. Only at least one matching row
			// gives true.
			return erro.Success && dt != null && dt.Rows.Count > 0;
		}
	}
}
