/*
 * Reads and writes rows of the NFModelo5565_Transporte table through one shared Connection, and
 * records an audit entry in Logs after each successful insert, update or delete. Every public
 * method first checks for a UsuarioBO and fails or returns null without one; that user also
 * supplies the company filter and the log author. Delete and Update load the current row by GUID
 * before changing it, so the log text can name the record and list the old and new field values.
 * The select methods all map rows to the data-access type column by column, and a null nullable
 * column becomes null. Failures while logging are swallowed, so the database result returned to
 * the caller reflects only the main statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;

using SyriVia.Classes.AcessoBanco;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;


namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
	/// <summary>
	/// Each method sets CommandText and adds parameters on the same _cn.ComandoSQL and then runs
	/// it, so the steps inside one method must stay in this order: set the text, add the
	/// parameters, execute.
	/// </summary>
	public class NFModelo5565_Transporte
	{
		/// <summary>
		/// Created once per instance and reused by every call, including the SelectByGUID lookup
		/// inside Delete and Update; two calls on one instance at the same time would share the
		/// same command text and parameter collection.
		/// </summary>
		private Connection _cn;
		/// <summary>
		/// When null, every public method returns a failure result or null. Its EmpresaID scopes
		/// the grid query, and its UserID, EmpresaID and IP fill the log rows; Insert reads
		/// UserID.Value outside the try block, so a user without a UserID throws there.
		/// </summary>
		private UsuarioBO _userBO;
		private long _id;
		/// <summary>
		/// Holds the identity returned by the last Insert on this instance: 0 after a failed
		/// insert, the new ID after a successful one.
		/// </summary>
		public long _ID { get { return _id; } set { _id = value; } }
		/// <summary>
		/// Prefix for every audit message; getLogUpdate lowercases it inside each per-field line.
		/// </summary>
		private string strItem = "NFModelo5565_Transporte";
		/// <summary>
		/// The user is optional only so the object can be built without one; without it no method
		/// reaches the database.
		/// </summary>
		public NFModelo5565_Transporte(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		/// <summary>
		/// Both Insert and Update store CNPJCPF only after passing it through Utils.FiltraNumeros,
		/// so whatever that returns is what ends up in the column.
		/// </summary>
		private static string NormalizeCnpjCpfTransporte(string cnpjCpf)
		{
			return Utils.FiltraNumeros(cnpjCpf);
		}

		/// <summary>
		/// Filters the CEP through Utils.FiltraNumeros and then caps the result at 10 characters.
		/// </summary>
		private static string NormalizeCepTransporte(string cep)
		{
			var cepDigits = Utils.FiltraNumeros(cep);
			// For example, a 12-character filtered result keeps characters 0 to 9; a result of 10
			// or fewer characters is returned unchanged.
			return cepDigits.Length > 10 ? cepDigits.Substring(0, 10) : cepDigits;
		}

		/// <summary>
		/// Turns a comma-separated grid filter into a list that only holds integer text and 0/1
		/// flags, because the result is concatenated straight into an IN (...) clause.
		/// </summary>
		private static string FiltraValoresAtivo(string valores)
		{
			var lista = new List<string>();
			// A null input becomes "", whose Split yields one empty entry that neither parse
			// accepts, so the result is "".
			foreach (var valor in (valores ?? "").Split(','))
			{
				var v = valor.Trim();
				// The integer parse runs first, so "1" and "0" pass as numbers; " 01" is rewritten
				// as "1" through int.ToString. Only text that bool.TryParse accepts reaches the
				// second branch, and every other piece is dropped.
				if (int.TryParse(v, out int numero)) lista.Add(numero.ToString());
				else if (bool.TryParse(v, out bool flag)) lista.Add(flag ? "1" : "0");
			}
			// Example: "1, true, x, False" gives "1", "1", nothing, "0", joined as "1,1,0".
			return string.Join(",", lista);
		}

		/// <summary>
		/// Deletes by GUID. It returns LinhasAfetadas 0 when the row is not found and -1 when there
		/// is no user, so callers can tell the two failures apart.
		/// </summary>
		public ErrorComando Delete(Guid GUID)
		{
			if (_userBO != null)
			{
				// The row is read first because, once it is gone, its Nome and ID are no longer
				// available for the log.
				var cls = SelectByGUID(GUID);
				if (cls == null)
					return new ErrorComando() { LinhasAfetadas = 0, Success = false, Mensagem = "Erro ao processar a ação Delete. Registro não encontrado." };
				// The message text is fixed before the delete, for example
				// "NFModelo5565_Transporte 'X' excluído." for Nome X.
				string logDelete = getLogDelete(cls.Nome);
				// The parameter on the left of the equality compares the same way as GUID = @GUID.
				string delete = $@"DELETE FROM NFModelo5565_Transporte WHERE @GUID = GUID";
				_cn.ComandoSQL.CommandText = delete;
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
				var Retorno = _cn.ExecutaComando(false);
				// A log entry is written only when the delete removed a row; a failed or zero-row
				// delete leaves no audit trace.
				if (Retorno.LinhasAfetadas > 0)
				{
					// Any exception while logging is caught and ignored, so the Retorno from the
					// delete is returned even if the log insert fails.
					try
					{
						Logs log = new Logs();
						AcessoDados.Logs logItem = new AcessoDados.Logs();
						logItem.EmpresaID = _userBO.EmpresaID.Value;
						logItem.CadastroID = _userBO.UserID.Value;
						// The log keys on the numeric ID taken from the pre-delete lookup, because
						// the method itself only receives the GUID.
						logItem.IDTabela = cls.ID;
						logItem.Tabela = "NFModelo5565_Transporte";
						logItem.Tela = "NFModelo5565_Transporte";
						logItem.Log = logDelete;
						logItem.IP = _userBO.IP;
						log.Insert(logItem);
					}
					catch { }
				}
				return Retorno;
			}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
			}

		}

		/// <summary>
		/// Inserts the row, writes the generated ID and GUID back into classe and _id, and logs the
		/// insert. Its NotaFiscalID must be set by the caller, since Update never changes it.
		/// </summary>
		public ErrorComando Insert(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte classe)
		{
			if (_userBO != null)
			{
				// The log text uses the Nome as passed in, before any database step.
				string logInsert = getLogInsert(classe.Nome);
				// The INSERT text is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the
				// table and identity column names. Its OUTPUT clause returns the new ID and GUID
				// as a result row.
				string insert = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Transporte", "ID", $@"
					INSERT INTO NFModelo5565_Transporte
					(NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF, ValorServico, BCRet, AliqIcmsRet,
                    ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, Veiculo_Placa, Veiculo_UF, Veiculo_RTNC, Reboque_Placa, 
                    Reboque_UF, Reboque_RTNC, Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, 
                    Volume_Peso_Liquido, Volume_Peso_Bruto, Volume_Lacres, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES
					(@NotaFiscalID, @Modalidade, @CNPJCPF, @Nome, @IE, @Logradouro, @CEP, @Municipio, @UF, @ValorServico, @BCRet,
                    @AliqIcmsRet, @ICMSRet, @CFOPTransporte, @Codigo_MunOcorrencia, @Veiculo_Placa, @Veiculo_UF, @Veiculo_RTNC, 
                    @Reboque_Placa, @Reboque_UF, @Reboque_RTNC, @Volume_Quantidade, @Volume_Especie, @Volume_Marca, @Volume_Numeracao, 
                    @Volume_Peso_Liquido, @Volume_Peso_Bruto, @Volume_Lacres, @CadastroID)");
				_cn.ComandoSQL.CommandText = insert;
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Modalidade", classe.Modalidade));
				// CNPJCPF and CEP are normalised here, so the stored values can differ from what
				// classe holds after the call.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJCPF", NormalizeCnpjCpfTransporte(classe.CNPJCPF)));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Nome", classe.Nome));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CEP", NormalizeCepTransporte(classe.CEP)));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Municipio", classe.Municipio));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorServico", classe.ValorServico));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BCRet", classe.BCRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliqIcmsRet", classe.AliqIcmsRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ICMSRet", classe.ICMSRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CFOPTransporte", classe.CFOPTransporte));
				// A plain null as a SqlParameter value counts as not supplied, so a missing
				// municipality code is sent as DBNull.Value to store NULL.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo_MunOcorrencia", classe.Codigo_MunOcorrencia == null ? (object)System.DBNull.Value : classe.Codigo_MunOcorrencia));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_Placa", classe.Veiculo_Placa));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_UF", classe.Veiculo_UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_RTNC", classe.Veiculo_RTNC));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_Placa", classe.Reboque_Placa));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_UF", classe.Reboque_UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_RTNC", classe.Reboque_RTNC));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Quantidade", classe.Volume_Quantidade));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Especie", classe.Volume_Especie));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Marca", classe.Volume_Marca));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Numeracao", classe.Volume_Numeracao));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Peso_Liquido", classe.Volume_Peso_Liquido));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Peso_Bruto", classe.Volume_Peso_Bruto));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Lacres", classe.Volume_Lacres));
				// CadastroID comes from the logged-in user and not from classe, and it is cast to
				// long.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));

				// Reset first, so a failed insert leaves _ID at 0 rather than at the previous
				// insert's value.
				_id = 0;
				var Retorno = new ErrorComando();
				// Run as a select because the OUTPUT clause makes the insert return rows. The
				// first row carries ID and GUID.
				DataTable dt = _cn.ExecutaSelect(ref Retorno);
				if (Retorno.Success && dt != null && dt.Rows.Count > 0)
				{
					// Both the instance field and the passed object receive the new ID, so the
					// caller can use classe.ID and classe.GUID right after a successful call.
					_id = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.GUID = (System.Guid)dt.Rows[0]["GUID"];

					// As in Delete, logging errors are swallowed and do not change the result.
					try
					{
						Logs log = new Logs();
						AcessoDados.Logs logItem = new AcessoDados.Logs();
						logItem.EmpresaID = _userBO.EmpresaID.Value;
						logItem.CadastroID = _userBO.UserID.Value;
						logItem.IDTabela = classe.ID;
						logItem.Tabela = "NFModelo5565_Transporte";
						logItem.Tela = "NFModelo5565_Transporte";
						logItem.Log = logInsert;
						logItem.IP = _userBO.IP;
						log.Insert(logItem);
					}
					catch { }
				}
				// Returns whatever ExecutaSelect put into Retorno; success also requires a
				// returned row before classe is updated.
				return Retorno;

			}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
			}

		}

		/// <summary>
		/// Updates by classe.GUID. It first reads the stored row so getLogUpdate can list each
		/// field that changed.
		/// </summary>
		public ErrorComando Update(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte classe)
		{
			if (_userBO != null)
			{
				// This lookup is also where the ID used for the log comes from.
				var oldRegistro = SelectByGUID(classe.GUID);
				// The diff compares the stored values with the incoming object, so fields not in
				// the SET list (NotaFiscalID, CadastroID, DataCadastro) can still produce log
				// lines when the two objects disagree on them.
				string logUpdate = getLogUpdate(oldRegistro, classe);
				// The SET list leaves NotaFiscalID, CadastroID, DataCadastro and GUID untouched,
				// so those keep their inserted values.
				string update = $@"
					UPDATE NFModelo5565_Transporte SET 
						Modalidade = @Modalidade, 
						CNPJCPF = @CNPJCPF, 
						Nome = @Nome, 
						IE = @IE, 
						Logradouro = @Logradouro, 
						CEP = @CEP,
						Municipio = @Municipio, 
						UF = @UF, 
						Veiculo_Placa = @Veiculo_Placa, 
						Veiculo_UF = @Veiculo_UF, 
						Veiculo_RTNC = @Veiculo_RTNC, 
						Volume_Quantidade = @Volume_Quantidade, 
						Volume_Especie = @Volume_Especie, Volume_Marca = @Volume_Marca, 
						Volume_Numeracao = @Volume_Numeracao, 
						Volume_Peso_Liquido = @Volume_Peso_Liquido, 
						Volume_Peso_Bruto = @Volume_Peso_Bruto, 
						Volume_Lacres = @Volume_Lacres, 
						ValorServico = @ValorServico, 
						BCRet = @BCRet, 
						AliqIcmsRet = @AliqIcmsRet, 
						ICMSRet = @ICMSRet, 
						CFOPTransporte = @CFOPTransporte, 
						Codigo_MunOcorrencia = @Codigo_MunOcorrencia, 
						Reboque_Placa = @Reboque_Placa, 
						Reboque_UF = @Reboque_UF, 
						Reboque_RTNC = @Reboque_RTNC
						WHERE GUID = @GUID";
				_cn.ComandoSQL.CommandText = update;
				// The WHERE clause matches on this GUID. If no row has it, LinhasAfetadas is 0 and
				// nothing is logged.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", (System.Guid)classe.GUID));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Modalidade", classe.Modalidade));
				// Same normalisation as Insert, so an edit that only adds punctuation to CNPJCPF
				// stores the same digits.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJCPF", NormalizeCnpjCpfTransporte(classe.CNPJCPF)));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Nome", classe.Nome));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CEP", NormalizeCepTransporte(classe.CEP)));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Municipio", classe.Municipio));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_Placa", classe.Veiculo_Placa));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_UF", classe.Veiculo_UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Veiculo_RTNC", classe.Veiculo_RTNC));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Quantidade", classe.Volume_Quantidade));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Especie", classe.Volume_Especie));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Marca", classe.Volume_Marca));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Numeracao", classe.Volume_Numeracao));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Peso_Liquido", classe.Volume_Peso_Liquido));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Peso_Bruto", classe.Volume_Peso_Bruto));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Volume_Lacres", classe.Volume_Lacres));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ValorServico", classe.ValorServico));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@BCRet", classe.BCRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliqIcmsRet", classe.AliqIcmsRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ICMSRet", classe.ICMSRet));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CFOPTransporte", classe.CFOPTransporte));
				// A null municipality code clears the column through DBNull, as in Insert.
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo_MunOcorrencia", classe.Codigo_MunOcorrencia == null ? (object)System.DBNull.Value : classe.Codigo_MunOcorrencia));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_Placa", classe.Reboque_Placa));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_UF", classe.Reboque_UF));
				_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Reboque_RTNC", classe.Reboque_RTNC));

				var Retorno = _cn.ExecutaComando(false);
				// The log is written only when at least one row was updated.
				if (Retorno.LinhasAfetadas > 0)
				{
					try
					{
						Logs log = new Logs();
						AcessoDados.Logs logItem = new AcessoDados.Logs();
						logItem.EmpresaID = _userBO.EmpresaID.Value;
						logItem.CadastroID = _userBO.UserID.Value;
						// The ID comes from the row read before the update, not from classe.
						logItem.IDTabela = oldRegistro.ID;
						logItem.Tabela = "NFModelo5565_Transporte";
						logItem.Tela = "NFModelo5565_Transporte";
						logItem.Log = logUpdate;
						logItem.IP = _userBO.IP;
						log.Insert(logItem);
					}
					catch { }
				}
				return Retorno;
			}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
			}
		}

		/// <summary>
		/// Serves a paged, sorted and filtered grid request. It returns null without a user,
		/// otherwise a list (empty when nothing matches), and writes recordsTotal and
		/// recordsFiltered back into the request object when rows come back.
		/// </summary>
		public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			if (_userBO == null)
				return null;

			List <AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte> list = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte>();
			StringBuilder sb = new StringBuilder();
			#region filtroDataTable
			string @andWhereAtivo = "";
			// The Ativo filter applies only when the request has a column whose data is "Ativo"
			// and its search value is not empty.
			if (datatable.columns.Find(x => x.data == "Ativo") != null)
			{
				if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
				{
					// The search value goes through FiltraValoresAtivo, so only integers and 0/1
					// reach the SQL text.
					@andWhereAtivo = FiltraValoresAtivo(string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("")));
				}
			}
			// For example, a filtered value "1,0" becomes " AND Ativo in (1,0)"; an empty one adds
			// nothing.
			@andWhereAtivo = string.IsNullOrEmpty(@andWhereAtivo) ? "" : " AND Ativo in (" + @andWhereAtivo + ")";

			// Shared by the count query and the page query so both apply the same conditions. Rows
			// are limited to nota fiscal IDs belonging to the user's company. When @Nome is "",
			// LIKE '%%' matches every row with a non-null Nome.
			string @from = $@"       FROM NFModelo5565_Transporte WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                {@andWhereAtivo}
                                AND (@Nome IS NULL OR Nome LIKE '%' + @Nome + '%' )
                                ";

			// A recordsTotal of 0 means no total is known yet, so the batch first counts the
			// matching rows into @QuantidadeTotal; otherwise the caller's number is written into
			// the SELECT as a literal and the count is skipped.
			if (datatable.recordsTotal == 0)
			{
				sb.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				sb.AppendLine(@from + "); ");
			}
			// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row carries
			// the number of rows matching the filter, not just the page size.
			sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados,
                ID, GUID, NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF, ValorServico, BCRet, AliqIcmsRet, ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, Veiculo_Placa, Veiculo_UF, Veiculo_RTNC, Reboque_Placa, Reboque_UF, Reboque_RTNC, Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, Volume_Peso_Liquido, Volume_Peso_Bruto, Volume_Lacres, CadastroID, DataCadastro
                ");
			sb.AppendLine(@from);
			// Only the first sort entry is used; further sort columns are ignored.
			if (datatable.order.Count > 0)
			{
				var order = datatable.order[0];
				string nomeColuna = datatable.columns[order.column].data;
				// A sort on GUID is mapped to ID.
				if (datatable.columns[order.column].data == "GUID") nomeColuna = "ID";
				// Any column name that is not a plain identifier falls back to ID, because the
				// name is written into the SQL text. A value with a space, such as "Nome X", fails
				// the pattern.
				if (!Regex.IsMatch(nomeColuna ?? "", "^[A-Za-z_][A-Za-z0-9_]*$")) nomeColuna = "ID";
				// Direction is ASC only when the request says "asc" in any case; every other
				// value, including empty, gives DESC. A null dir throws here.
				string direcao = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
				sb.AppendLine($"ORDER BY {nomeColuna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				// Without a sort request, the page is ordered by the first select-list column.
				sb.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			_cn.ComandoSQL.CommandText = sb.ToString();
			// EmpresaID is passed as the nullable value itself; @Start and @Length drive the
			// OFFSET/FETCH paging.
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search is null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? (object)datatable.search.value.Trim() : ""));
            // A request with no column whose data is "Nome" throws here. A null or empty search
            // value is sent as "", which the LIKE turns into a match-all on non-null names.
            _cn.ComandoSQL.Parameters.AddWithValue("@Nome", datatable.columns.Find(x => x.data == "Nome").search.value is null ? "" : (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Nome").search.value) ? (object)datatable.columns.Find(x => x.data == "Nome").search.value.Trim() : ""));
            #endregion
            var Retorno = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref Retorno);
			// With no rows (for example a page past the end), the list stays empty and the
			// request's totals are left as they were.
			if (Retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				foreach (DataRow dr in dt.Rows)
				{
					AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte item = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte();
					item.ID = long.Parse(dr["ID"].ToString());
					item.GUID = (Guid)dr["GUID"];
					// Direct casts need exact column types (bigint for NotaFiscalID, decimal for
					// the money and weight columns, int for CadastroID), and a NULL in any of them
					// throws InvalidCastException.
					item.NotaFiscalID = (long)dr["NotaFiscalID"];
					item.Modalidade = dr["Modalidade"].ToString();
					item.CNPJCPF = dr["CNPJCPF"].ToString();
					item.Nome = dr["Nome"].ToString();
					item.IE = dr["IE"].ToString();
					item.Logradouro = dr["Logradouro"].ToString();
					item.CEP = dr["CEP"].ToString();
					item.Municipio = dr["Municipio"].ToString();
					item.UF = dr["UF"].ToString();
					item.ValorServico = (decimal)dr["ValorServico"];
					item.BCRet = (decimal)dr["BCRet"];
					item.AliqIcmsRet = (decimal)dr["AliqIcmsRet"];
					item.ICMSRet = (decimal)dr["ICMSRet"];
					item.CFOPTransporte = dr["CFOPTransporte"].ToString();
					// DBNull.ToString() returns "", so an empty string here means NULL and yields
					// a null code; a present value is unboxed as int.
					item.Codigo_MunOcorrencia = dr["Codigo_MunOcorrencia"].ToString() == "" ? (int?)null : (int)dr["Codigo_MunOcorrencia"];
					item.Veiculo_Placa = dr["Veiculo_Placa"].ToString();
					item.Veiculo_UF = dr["Veiculo_UF"].ToString();
					item.Veiculo_RTNC = dr["Veiculo_RTNC"].ToString();
					item.Reboque_Placa = dr["Reboque_Placa"].ToString();
					item.Reboque_UF = dr["Reboque_UF"].ToString();
					item.Reboque_RTNC = dr["Reboque_RTNC"].ToString();
					// Same NULL check for the quantity, unboxed as long.
					item.Volume_Quantidade = dr["Volume_Quantidade"].ToString() == "" ? (long?)null : (long)dr["Volume_Quantidade"];
					item.Volume_Especie = dr["Volume_Especie"].ToString();
					item.Volume_Marca = dr["Volume_Marca"].ToString();
					item.Volume_Numeracao = dr["Volume_Numeracao"].ToString();
					item.Volume_Peso_Liquido = (decimal)dr["Volume_Peso_Liquido"];
					item.Volume_Peso_Bruto = (decimal)dr["Volume_Peso_Bruto"];
					item.Volume_Lacres = dr["Volume_Lacres"].ToString();
					item.CadastroID = (int)dr["CadastroID"];
					item.DataCadastro = (System.DateTime)dr["DataCadastro"];
					list.Add(item);
				}
				// Totals are read from the first row because every row carries the same values.
				// recordsTotal is reused on the next request to skip the count.
				datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
				datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
			}
			return list;
		}


		/// <summary>
		/// Returns the row with this ID, or null when there is no user, the query fails or no row
		/// matches. Rows are not filtered by company here.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte SelectByID(long ID)
		{
			if (_userBO == null)
				return null;

			string select = $@"
				SELECT
				ID, GUID, NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF,
				ValorServico, BCRet, AliqIcmsRet, ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, 
				Veiculo_Placa, Veiculo_UF, Veiculo_RTNC, Reboque_Placa, Reboque_UF, Reboque_RTNC, 
				Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, Volume_Peso_Liquido, 
				Volume_Peso_Bruto, Volume_Lacres, CadastroID, DataCadastro
				FROM NFModelo5565_Transporte WITH (NOLOCK) 
				WHERE ID = @ID";
			_cn.ComandoSQL.CommandText = select;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
			var Retorno = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref Retorno);
			// Only the first row is mapped, even if several match.
			if (Retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte()
				{ID = long.Parse(dt.Rows[0]["ID"].ToString()),
				GUID = (System.Guid)dt.Rows[0]["GUID"],
				NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
				Modalidade = dt.Rows[0]["Modalidade"].ToString(),
				CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
				Nome = dt.Rows[0]["Nome"].ToString(),
				IE = dt.Rows[0]["IE"].ToString(),
				Logradouro = dt.Rows[0]["Logradouro"].ToString(),
				CEP = dt.Rows[0]["CEP"].ToString(),
				Municipio = dt.Rows[0]["Municipio"].ToString(),
				UF = dt.Rows[0]["UF"].ToString(),
				ValorServico = (decimal)dt.Rows[0]["ValorServico"],
				BCRet = (decimal)dt.Rows[0]["BCRet"],
				AliqIcmsRet = (decimal)dt.Rows[0]["AliqIcmsRet"],
				ICMSRet = (decimal)dt.Rows[0]["ICMSRet"],
				CFOPTransporte = dt.Rows[0]["CFOPTransporte"].ToString(),
				Codigo_MunOcorrencia = dt.Rows[0]["Codigo_MunOcorrencia"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Codigo_MunOcorrencia"],
				Veiculo_Placa = dt.Rows[0]["Veiculo_Placa"].ToString(),
				Veiculo_UF = dt.Rows[0]["Veiculo_UF"].ToString(),
				Veiculo_RTNC = dt.Rows[0]["Veiculo_RTNC"].ToString(),
				Reboque_Placa = dt.Rows[0]["Reboque_Placa"].ToString(),
				Reboque_UF = dt.Rows[0]["Reboque_UF"].ToString(),
				Reboque_RTNC = dt.Rows[0]["Reboque_RTNC"].ToString(),
				Volume_Quantidade = dt.Rows[0]["Volume_Quantidade"].ToString() == "" ? (long?)null : (long)dt.Rows[0]["Volume_Quantidade"],
				Volume_Especie = dt.Rows[0]["Volume_Especie"].ToString(),
				Volume_Marca = dt.Rows[0]["Volume_Marca"].ToString(),
				Volume_Numeracao = dt.Rows[0]["Volume_Numeracao"].ToString(),
				Volume_Peso_Liquido = (decimal)dt.Rows[0]["Volume_Peso_Liquido"],
				Volume_Peso_Bruto = (decimal)dt.Rows[0]["Volume_Peso_Bruto"],
				Volume_Lacres = dt.Rows[0]["Volume_Lacres"].ToString(),
				CadastroID = (int)dt.Rows[0]["CadastroID"],
				DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"]};
			}
			return null;
		}

		/// <summary>
		/// Same mapping as SelectByID but keyed by GUID. Delete and Update depend on it returning
		/// null when the row is missing.
		/// </summary>
		public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte SelectByGUID(Guid GUID)
		{
			if (_userBO == null)
				return null;

			string select = $@"
				SELECT
				ID, GUID, NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF,
				ValorServico, BCRet, AliqIcmsRet, ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, 
				Veiculo_Placa, Veiculo_UF, Veiculo_RTNC, Reboque_Placa, Reboque_UF, Reboque_RTNC, 
				Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, Volume_Peso_Liquido, 
				Volume_Peso_Bruto, Volume_Lacres, CadastroID, DataCadastro
				FROM NFModelo5565_Transporte WITH (NOLOCK) 
				WHERE GUID = @GUID";
			_cn.ComandoSQL.CommandText = select;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
			var Retorno = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref Retorno);
			if (Retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				return new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte()
				{ID = long.Parse(dt.Rows[0]["ID"].ToString()),
				GUID = (System.Guid)dt.Rows[0]["GUID"],
				NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
				Modalidade = dt.Rows[0]["Modalidade"].ToString(),
				CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
				Nome = dt.Rows[0]["Nome"].ToString(),
				IE = dt.Rows[0]["IE"].ToString(),
				Logradouro = dt.Rows[0]["Logradouro"].ToString(),
				CEP = dt.Rows[0]["CEP"].ToString(),
				Municipio = dt.Rows[0]["Municipio"].ToString(),
				UF = dt.Rows[0]["UF"].ToString(),
				ValorServico = (decimal)dt.Rows[0]["ValorServico"],
				BCRet = (decimal)dt.Rows[0]["BCRet"],
				AliqIcmsRet = (decimal)dt.Rows[0]["AliqIcmsRet"],
				ICMSRet = (decimal)dt.Rows[0]["ICMSRet"],
				CFOPTransporte = dt.Rows[0]["CFOPTransporte"].ToString(),
				Codigo_MunOcorrencia = dt.Rows[0]["Codigo_MunOcorrencia"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Codigo_MunOcorrencia"],
				Veiculo_Placa = dt.Rows[0]["Veiculo_Placa"].ToString(),
				Veiculo_UF = dt.Rows[0]["Veiculo_UF"].ToString(),
				Veiculo_RTNC = dt.Rows[0]["Veiculo_RTNC"].ToString(),
				Reboque_Placa = dt.Rows[0]["Reboque_Placa"].ToString(),
				Reboque_UF = dt.Rows[0]["Reboque_UF"].ToString(),
				Reboque_RTNC = dt.Rows[0]["Reboque_RTNC"].ToString(),
				Volume_Quantidade = dt.Rows[0]["Volume_Quantidade"].ToString() == "" ? (long?)null : (long)dt.Rows[0]["Volume_Quantidade"],
				Volume_Especie = dt.Rows[0]["Volume_Especie"].ToString(),
				Volume_Marca = dt.Rows[0]["Volume_Marca"].ToString(),
				Volume_Numeracao = dt.Rows[0]["Volume_Numeracao"].ToString(),
				Volume_Peso_Liquido = (decimal)dt.Rows[0]["Volume_Peso_Liquido"],
				Volume_Peso_Bruto = (decimal)dt.Rows[0]["Volume_Peso_Bruto"],
				Volume_Lacres = dt.Rows[0]["Volume_Lacres"].ToString(),
				CadastroID = (int)dt.Rows[0]["CadastroID"],
				DataCadastro = (System.DateTime)dt.Rows[0]["DataCadastro"]};
			}
			return null;
		}
		/// <summary>
		/// Returns every row whose XYZ column equals the given value. The object is passed as the
		/// parameter value unchanged.
		/// </summary>
		public List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte> SelectListByXYZ(object XYZ)
		{
			if (_userBO == null)
				return null;

			string select = $@"
				SELECT
				ID, GUID, NotaFiscalID, Modalidade, CNPJCPF, Nome, IE, Logradouro, CEP, Municipio, UF,
				ValorServico, BCRet, AliqIcmsRet, ICMSRet, CFOPTransporte, Codigo_MunOcorrencia, 
				Veiculo_Placa, Veiculo_UF, Veiculo_RTNC, Reboque_Placa, Reboque_UF, Reboque_RTNC, 
				Volume_Quantidade, Volume_Especie, Volume_Marca, Volume_Numeracao, Volume_Peso_Liquido, 
				Volume_Peso_Bruto, Volume_Lacres, CadastroID, DataCadastro
				FROM NFModelo5565_Transporte WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
			_cn.ComandoSQL.CommandText = select;
			_cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));
			var Retorno = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref Retorno);
			// Unlike SelectDataToDatatable, an empty result returns null here rather than an empty
			// list, so callers must null-check.
			if (Retorno.Success && dt != null && dt.Rows.Count > 0)
			{
				var results = new List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte>();
				foreach (System.Data.DataRow dr in dt.Rows)
				{
					results.Add(new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte()
					{ID = long.Parse(dr["ID"].ToString()),
					GUID = (System.Guid)dr["GUID"],
					NotaFiscalID = (long)dr["NotaFiscalID"],
					Modalidade = dr["Modalidade"].ToString(),
					CNPJCPF = dr["CNPJCPF"].ToString(),
					Nome = dr["Nome"].ToString(),
					IE = dr["IE"].ToString(),
					Logradouro = dr["Logradouro"].ToString(),
					CEP = dr["CEP"].ToString(),
					Municipio = dr["Municipio"].ToString(),
					UF = dr["UF"].ToString(),
					ValorServico = (decimal)dr["ValorServico"],
					BCRet = (decimal)dr["BCRet"],
					AliqIcmsRet = (decimal)dr["AliqIcmsRet"],
					ICMSRet = (decimal)dr["ICMSRet"],
					CFOPTransporte = dr["CFOPTransporte"].ToString(),
					Codigo_MunOcorrencia = dr["Codigo_MunOcorrencia"].ToString() == "" ? (int?)null : (int)dr["Codigo_MunOcorrencia"],
					Veiculo_Placa = dr["Veiculo_Placa"].ToString(),
					Veiculo_UF = dr["Veiculo_UF"].ToString(),
					Veiculo_RTNC = dr["Veiculo_RTNC"].ToString(),
					Reboque_Placa = dr["Reboque_Placa"].ToString(),
					Reboque_UF = dr["Reboque_UF"].ToString(),
					Reboque_RTNC = dr["Reboque_RTNC"].ToString(),
					Volume_Quantidade = dr["Volume_Quantidade"].ToString() == "" ? (long?)null : (long)dr["Volume_Quantidade"],
					Volume_Especie = dr["Volume_Especie"].ToString(),
					Volume_Marca = dr["Volume_Marca"].ToString(),
					Volume_Numeracao = dr["Volume_Numeracao"].ToString(),
					Volume_Peso_Liquido = (decimal)dr["Volume_Peso_Liquido"],
					Volume_Peso_Bruto = (decimal)dr["Volume_Peso_Bruto"],
					Volume_Lacres = dr["Volume_Lacres"].ToString(),
					CadastroID = (int)dr["CadastroID"],
					DataCadastro = (System.DateTime)dr["DataCadastro"]});
				}
				return results;
			}
			return null;
		}


		/// <summary>
		/// Builds the delete audit text from the prefix and the record's Nome.
		/// </summary>
		private string getLogDelete(string Nome)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " '" + Nome + "' excluído.");
			return sb.ToString();
		}

		/// <summary>
		/// Builds the insert audit text, for example "NFModelo5565_Transporte 'X' inserido." for
		/// Nome X.
		/// </summary>
		private string getLogInsert(string Nome)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " '" + Nome + "' inserido.");
			return sb.ToString();
		}

		/// <summary>
		/// Builds a multi-line message with one line per differing field, each quoting the old and
		/// new value, and adds a header only when at least one field differs.
		/// </summary>
		private string getLogUpdate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte OLD, AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte NEW)
		{
			// A missing old or new record is replaced by a default instance so every comparison
			// still runs; for a null OLD, each field NEW sets to a non-default value shows up as
			// changed.
			if (OLD == null)
				OLD = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte();
			if (NEW == null)
				NEW = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte();
			StringBuilder sb = new StringBuilder();
			// Each comparison uses != on the property type: ordinal equality for strings and value
			// equality for Guid, decimal, DateTime and the nullable numbers.
			if (OLD.GUID != NEW.GUID)
			{
				sb.Append(@"GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + @"' para '" + NEW.GUID.ToString() + @"'." + "\n");
			}
			if (OLD.NotaFiscalID != NEW.NotaFiscalID)
			{
				sb.Append(@"NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + @"' para '" + NEW.NotaFiscalID.ToString() + @"'." + "\n");
			}
			if (OLD.Modalidade != NEW.Modalidade)
			{
				sb.Append(@"Modalidade do " + strItem.ToLower() + " alterado de '" + OLD.Modalidade + @"' para '" + NEW.Modalidade + @"'." + "\n");
			}
			if (OLD.CNPJCPF != NEW.CNPJCPF)
			{
				sb.Append(@"CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + @"' para '" + NEW.CNPJCPF + @"'." + "\n");
			}
			if (OLD.Nome != NEW.Nome)
			{
				sb.Append(@"Nome do " + strItem.ToLower() + " alterado de '" + OLD.Nome + @"' para '" + NEW.Nome + @"'." + "\n");
			}
			if (OLD.IE != NEW.IE)
			{
				sb.Append(@"IE do " + strItem.ToLower() + " alterado de '" + OLD.IE + @"' para '" + NEW.IE + @"'." + "\n");
			}
			if (OLD.Logradouro != NEW.Logradouro)
			{
				sb.Append(@"Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + @"' para '" + NEW.Logradouro + @"'." + "\n");
			}
			if (OLD.CEP != NEW.CEP)
			{
				sb.Append(@"CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + @"' para '" + NEW.CEP + @"'." + "\n");
			}
			if (OLD.Municipio != NEW.Municipio)
			{
				sb.Append(@"Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + @"' para '" + NEW.Municipio + @"'." + "\n");
			}
			if (OLD.UF != NEW.UF)
			{
				sb.Append(@"UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + @"' para '" + NEW.UF + @"'." + "\n");
			}
			if (OLD.ValorServico != NEW.ValorServico)
			{
				sb.Append(@"ValorServico do " + strItem.ToLower() + " alterado de '" + OLD.ValorServico.ToString() + @"' para '" + NEW.ValorServico.ToString() + @"'." + "\n");
			}
			if (OLD.BCRet != NEW.BCRet)
			{
				sb.Append(@"BCRet do " + strItem.ToLower() + " alterado de '" + OLD.BCRet.ToString() + @"' para '" + NEW.BCRet.ToString() + @"'." + "\n");
			}
			if (OLD.AliqIcmsRet != NEW.AliqIcmsRet)
			{
				sb.Append(@"AliqIcmsRet do " + strItem.ToLower() + " alterado de '" + OLD.AliqIcmsRet.ToString() + @"' para '" + NEW.AliqIcmsRet.ToString() + @"'." + "\n");
			}
			if (OLD.ICMSRet != NEW.ICMSRet)
			{
				sb.Append(@"ICMSRet do " + strItem.ToLower() + " alterado de '" + OLD.ICMSRet.ToString() + @"' para '" + NEW.ICMSRet.ToString() + @"'." + "\n");
			}
			if (OLD.CFOPTransporte != NEW.CFOPTransporte)
			{
				sb.Append(@"CFOPTransporte do " + strItem.ToLower() + " alterado de '" + OLD.CFOPTransporte + @"' para '" + NEW.CFOPTransporte + @"'." + "\n");
			}
			// For nullable values, ToString() of null gives "", so clearing the code logs as "de
			// '123' para ''".
			if (OLD.Codigo_MunOcorrencia != NEW.Codigo_MunOcorrencia)
			{
				sb.Append(@"Codigo_MunOcorrencia do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_MunOcorrencia.ToString() + @"' para '" + NEW.Codigo_MunOcorrencia.ToString() + @"'." + "\n");
			}
			if (OLD.Veiculo_Placa != NEW.Veiculo_Placa)
			{
				sb.Append(@"Veiculo_Placa do " + strItem.ToLower() + " alterado de '" + OLD.Veiculo_Placa + @"' para '" + NEW.Veiculo_Placa + @"'." + "\n");
			}
			if (OLD.Veiculo_UF != NEW.Veiculo_UF)
			{
				sb.Append(@"Veiculo_UF do " + strItem.ToLower() + " alterado de '" + OLD.Veiculo_UF + @"' para '" + NEW.Veiculo_UF + @"'." + "\n");
			}
			if (OLD.Veiculo_RTNC != NEW.Veiculo_RTNC)
			{
				sb.Append(@"Veiculo_RTNC do " + strItem.ToLower() + " alterado de '" + OLD.Veiculo_RTNC + @"' para '" + NEW.Veiculo_RTNC + @"'." + "\n");
			}
			if (OLD.Reboque_Placa != NEW.Reboque_Placa)
			{
				sb.Append(@"Reboque_Placa do " + strItem.ToLower() + " alterado de '" + OLD.Reboque_Placa + @"' para '" + NEW.Reboque_Placa + @"'." + "\n");
			}
			if (OLD.Reboque_UF != NEW.Reboque_UF)
			{
				sb.Append(@"Reboque_UF do " + strItem.ToLower() + " alterado de '" + OLD.Reboque_UF + @"' para '" + NEW.Reboque_UF + @"'." + "\n");
			}
			if (OLD.Reboque_RTNC != NEW.Reboque_RTNC)
			{
				sb.Append(@"Reboque_RTNC do " + strItem.ToLower() + " alterado de '" + OLD.Reboque_RTNC + @"' para '" + NEW.Reboque_RTNC + @"'." + "\n");
			}
			if (OLD.Volume_Quantidade != NEW.Volume_Quantidade)
			{
				sb.Append(@"Volume_Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Quantidade.ToString() + @"' para '" + NEW.Volume_Quantidade.ToString() + @"'." + "\n");
			}
			if (OLD.Volume_Especie != NEW.Volume_Especie)
			{
				sb.Append(@"Volume_Especie do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Especie + @"' para '" + NEW.Volume_Especie + @"'." + "\n");
			}
			if (OLD.Volume_Marca != NEW.Volume_Marca)
			{
				sb.Append(@"Volume_Marca do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Marca + @"' para '" + NEW.Volume_Marca + @"'." + "\n");
			}
			if (OLD.Volume_Numeracao != NEW.Volume_Numeracao)
			{
				sb.Append(@"Volume_Numeracao do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Numeracao + @"' para '" + NEW.Volume_Numeracao + @"'." + "\n");
			}
			if (OLD.Volume_Peso_Liquido != NEW.Volume_Peso_Liquido)
			{
				sb.Append(@"Volume_Peso_Liquido do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Peso_Liquido.ToString() + @"' para '" + NEW.Volume_Peso_Liquido.ToString() + @"'." + "\n");
			}
			if (OLD.Volume_Peso_Bruto != NEW.Volume_Peso_Bruto)
			{
				sb.Append(@"Volume_Peso_Bruto do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Peso_Bruto.ToString() + @"' para '" + NEW.Volume_Peso_Bruto.ToString() + @"'." + "\n");
			}
			if (OLD.Volume_Lacres != NEW.Volume_Lacres)
			{
				sb.Append(@"Volume_Lacres do " + strItem.ToLower() + " alterado de '" + OLD.Volume_Lacres + @"' para '" + NEW.Volume_Lacres + @"'." + "\n");
			}
			if (OLD.CadastroID != NEW.CadastroID)
			{
				sb.Append(@"CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + @"' para '" + NEW.CadastroID.ToString() + @"'." + "\n");
			}
			if (OLD.DataCadastro != NEW.DataCadastro)
			{
				sb.Append(@"DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + @"' para '" + NEW.DataCadastro.ToString() + @"'." + "\n");
			}
			// With no differences the result is "". Otherwise the header names the new Nome, for
			// example "NFModelo5565_Transporte 'B' alterado:\n" followed by "Nome do
			// nfmodelo5565_transporte alterado de 'A' para 'B'.\n".
			if (sb.ToString() != "")
				sb.Insert(0, strItem + " '" + NEW.Nome + "' alterado:\n");
			return sb.ToString();
		}
	}
}
