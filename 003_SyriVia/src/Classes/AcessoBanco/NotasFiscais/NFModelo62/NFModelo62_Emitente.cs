/*
 * Stores, reads and pages the issuer rows of a type-62 fiscal note in the NFModelo62_Emitente SQL
 * Server table, and writes an audit log entry after each change. Insert and Update first clean the
 * caller's object in place with NormalizeForPersistence, which trims fields, strips separators and
 * cuts them to column widths. They then bind parameters on the single shared command of _cn and
 * run it. Delete and Update first read the stored row so the log can name the issuer or list the
 * changed fields. Every public method needs a UsuarioBO; without one, writes return a failed
 * ErrorComando and reads return null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using static SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente;
using Class = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
	/// <summary>
	/// Data-access class for issuer rows. One instance reuses the command object of its Connection
	/// for every call, so each method replaces CommandText and adds its own parameters before
	/// executing.
	/// </summary>
	public class NFModelo62_Emitente
    {

		/// <summary>
		/// Shared connection wrapper. Every query in this class writes its SQL and parameters into
		/// _cn.ComandoSQL and runs them through ExecutaComando or ExecutaSelect.
		/// </summary>
		Connection _cn = null;
		/// <summary>
		/// Current user. Its UserID goes into CadastroID and the log, and its EmpresaID scopes the
		/// listing queries and the log. When it is null, every public method returns early without
		/// touching the database.
		/// </summary>
		private BusinessObject.UsuarioBO _userBO = null;
        /// <summary>
        /// ID returned by the most recent Insert. It is reset to 0 before each insert, so it stays
        /// 0 when the insert fails or returns no row.
        /// </summary>
        private long _iD = 0;
        public long _ID { get { return _iD; } set { _iD = value; } }
        /// <summary>
        /// Prefix for every audit message built in the GetLog region, e.g. "NFModelo62_Emitente 'X'
        /// inserido.".
        /// </summary>
        string strItem = "NFModelo62_Emitente";
		/// <summary>
		/// The user is optional in the signature but required in practice, since every public
		/// method checks _userBO first.
		/// </summary>
		public NFModelo62_Emitente(BusinessObject.UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

		/// <summary>
		/// Turns null into an empty string, trims the ends with the shared utility, and then
		/// truncates. A maxLength of 0 or less means no limit.
		/// </summary>
		private static string NormalizeText(string value, int maxLength)
		{
			var normalized = Utils.TiraEspacosInicialFinal(value ?? string.Empty);
			// Truncation keeps the leading characters. A 70-character Razao with a maxLength of 60
			// keeps characters 0–59 and drops the last 10.
			if (maxLength > 0 && normalized.Length > maxLength)
			{
				normalized = normalized.Substring(0, maxLength);
			}

			return normalized;
		}

		/// <summary>
		/// Same as NormalizeText, then upper-cased with invariant culture, so a state code typed as
		/// "sp" is stored as "SP".
		/// </summary>
		private static string NormalizeUpperText(string value, int maxLength)
		{
			return NormalizeText(value, maxLength).ToUpperInvariant();
		}

		/// <summary>
		/// Keeps what Utils.FiltraNumeros returns from the raw value, then trims and truncates it.
		/// Null input becomes an empty string first.
		/// </summary>
		private static string NormalizeDigits(string value, int maxLength)
		{
			return NormalizeText(Utils.FiltraNumeros(value ?? string.Empty), maxLength);
		}

		/// <summary>
		/// Same steps as NormalizeDigits, kept as its own entry point for document numbers.
		/// </summary>
		private static string NormalizeDocument(string value, int maxLength)
		{
			return NormalizeText(Utils.FiltraNumeros(value ?? string.Empty), maxLength);
		}

		/// <summary>
		/// Removes only hyphens, dots, slashes and spaces, then trims and truncates. Letters
		/// survive, so "12.345/678-9" becomes "123456789" and "AB-12" becomes "AB12".
		/// </summary>
		private static string NormalizeRegistration(string value, int maxLength)
		{
			return NormalizeText((value ?? string.Empty)
				.Replace("-", "")
				.Replace(".", "")
				.Replace("/", "")
				.Replace(" ", ""), maxLength);
		}

		/// <summary>
		/// Rewrites the string fields of the caller's object in place, so after Insert or Update
		/// the caller holds the cleaned values. The numeric fields NotaFiscalID, Codigo_Mun,
		/// Codigo_Pais and CRT are left as they are.
		/// </summary>
		private static void NormalizeForPersistence(Class classe)
		{
			// A null object is ignored here. Insert and Update still dereference classe right
			// after this call.
			if (classe == null)
			{
				return;
			}

			// Each maximum length below matches the width the field is cut to before it reaches
			// the parameter, e.g. 60 for names and address lines, 2 for UF and 7 for CNAE.
			classe.CNPJCPF = NormalizeDocument(classe.CNPJCPF, 20);
			classe.Razao = NormalizeText(classe.Razao, 60);
			classe.NomeFantasia = NormalizeText(classe.NomeFantasia, 60);
			classe.IE = NormalizeText(classe.IE, 15);
			classe.IEST = NormalizeText(classe.IEST, 15);
			// Only the municipal registration goes through separator stripping. IE and IEST keep
			// their punctuation and are only trimmed and cut.
			classe.IM = NormalizeRegistration(classe.IM, 15);
			classe.CNAE = NormalizeText(classe.CNAE, 7);
			classe.Logradouro = NormalizeText(classe.Logradouro, 60);
			classe.Numero = NormalizeText(classe.Numero, 60);
			classe.Complemento = NormalizeText(classe.Complemento, 60);
			classe.Bairro = NormalizeText(classe.Bairro, 60);
			classe.Municipio = NormalizeText(classe.Municipio, 60);
			// UF is the only field that is upper-cased.
			classe.UF = NormalizeUpperText(classe.UF, 2);
			classe.CEP = NormalizeDigits(classe.CEP, 10);
			classe.Pais = NormalizeText(classe.Pais, 60);
			classe.Telefone = NormalizeDigits(classe.Telefone, 20);
			classe.Email = NormalizeText(classe.Email, 60);
			classe.IE_UF_Destino = NormalizeText(classe.IE_UF_Destino, 14);
		}

		/// <summary>
		/// Deletes the row with this GUID. A log entry is written only when at least one row was
		/// removed. The ErrorComando from the delete is returned whether or not logging works.
		/// </summary>
		public ErrorComando Delete(System.Guid GUID)
        {
			if (_userBO != null)
			{
				// The row is read before the delete, because afterwards its Razao and ID would no
				// longer be available for the log message.
				var oldClasse = this.SelectByGUID(GUID);
				string Log = getLogDelete(oldClasse?.Razao);

				// The comparison is written with the parameter on the left. It still matches the
				// row whose GUID column equals @GUID.
				string strCmd = string.Format($@"DELETE FROM NFModelo62_Emitente WHERE @GUID = GUID");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				// The argument false is passed through to ExecutaComando unchanged. LinhasAfetadas
				// in the result decides whether the log is written.
				ErrorComando oErrorComando = _cn.ExecutaComando(false);
				if (oErrorComando.LinhasAfetadas > 0)
				{
					// Logging runs inside an empty catch, so any failure there, including a
					// missing old row, leaves the already-committed delete and its result as they
					// are.
					try
					{
						SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs(null);
						SyriVia.Classes.AcessoDados.Logs objLogBase = new SyriVia.Classes.AcessoDados.Logs();
						objLogBase.EmpresaID = _userBO.EmpresaID.Value;
						objLogBase.CadastroID = _userBO.UserID.Value;
						objLogBase.IDTabela = oldClasse.ID;
						objLogBase.Tabela = "NFModelo62_Emitente";
						objLogBase.Tela = "NFModelo62_Emitente";
						objLogBase.Log = Log;
						objLog.Insert(objLogBase);
					}
					catch { }
				}
				return oErrorComando;
			}
			else
			{
				// Without a user nothing is executed. LinhasAfetadas of -1 and Success false mark
				// the call as rejected.
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
			}
		}

		/// <summary>
		/// Inserts a new issuer and reads back the generated ID through OUTPUT INSERTED.ID. On
		/// success the ID is written both to _ID and to classe.ID, and a log entry follows.
		/// </summary>
		public ErrorComando Insert(Class classe)
		{
			if (_userBO != null)
			{
				// Normalizing first means both the stored values and the Razao in the log message
				// are the trimmed, truncated forms.
				NormalizeForPersistence(classe);
				string Log = this.getLogInsert(classe.Razao);

				// ExecutaSelect is used instead of ExecutaComando because OUTPUT INSERTED.ID
				// returns a one-row result set holding the new key.
				string strCmd = $@"INSERT INTO NFModelo62_Emitente
										(NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino, CadastroID) 
										OUTPUT INSERTED.ID
										VALUES 
										(@NotaFiscalID, @CNPJCPF, @Razao, @NomeFantasia, @IE, @IEST, @IM, @CNAE, @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP, @Codigo_Pais, @Pais, @Telefone, @CRT, @Email, @IE_UF_Destino, @CadastroID)";
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", classe.IEST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNAE", classe.CNAE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", classe.Pais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CRT", classe.CRT));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
				// A null, empty or whitespace-only IE_UF_Destino is stored as SQL NULL rather than
				// an empty string. Update applies the same rule.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE_UF_Destino", string.IsNullOrWhiteSpace(classe.IE_UF_Destino) ? (object)DBNull.Value : classe.IE_UF_Destino));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
				// Cleared before executing so a failed insert never leaves the previous insert's
				// ID in _ID.
				_iD = 0;
				ErrorComando oErrorComando = new ErrorComando();
				// oErrorComando is passed by ref and filled in by ExecutaSelect with the success
				// flag and any message.
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					// The ID is parsed from its string form, so any integer column type that fits
					// in a long is accepted.
					_iD = long.Parse(dtResult.Rows[0]["ID"].ToString());
					classe.ID = long.Parse(dtResult.Rows[0]["ID"].ToString());
					try
					{
						SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs(null);
						SyriVia.Classes.AcessoDados.Logs objLogBase = new SyriVia.Classes.AcessoDados.Logs();
						objLogBase.EmpresaID = _userBO.EmpresaID.Value;
						objLogBase.CadastroID = _userBO.UserID.Value;
						objLogBase.IDTabela = classe.ID;
						objLogBase.Tabela = "NFModelo62_Emitente";
						objLogBase.Tela = "NFModelo62_Emitente";
						objLogBase.Log = Log;
						objLog.Insert(objLogBase);
					}
					catch { }
				}
				else if (oErrorComando.Success)
				{
					// A command that succeeded but returned no row is turned into a failure, so
					// callers never see Success true with classe.ID left unset.
					oErrorComando.LinhasAfetadas = -1;
					oErrorComando.Success = false;
					oErrorComando.Mensagem = "O insert do emitente da NFCom não retornou o ID gerado.";
				}
				return oErrorComando;
			}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
			}
		}

		/// <summary>
		/// Updates the row whose ID is classe.ID. NotaFiscalID and CadastroID are not in the SET
		/// list, and the CNAE assignment sits inside an SQL comment, so those columns keep their
		/// stored values.
		/// </summary>
		public ErrorComando Update(Class classe)
		{
			if (_userBO != null)
			{
				// Normalization runs before the old row is read, so the change log compares stored
				// values against already-cleaned new values. Whitespace-only differences therefore
				// do not appear as changes.
				NormalizeForPersistence(classe);
				// When no row has this ID, the log text is empty. The UPDATE then affects no rows,
				// so no log entry is written.
				var oldClasse = this.SelectByID(classe.ID);
				var Log = oldClasse != null ? this.getLogUpdate(oldClasse, classe) : "";

				// The parameter set below matches the SET list. There is no @CNAE parameter,
				// because CNAE is not updated.
				string strCmd = $@"
						UPDATE NFModelo62_Emitente SET 
						CNPJCPF = @CNPJCPF, 
						Razao = @Razao, 
						NomeFantasia = @NomeFantasia, 
						IE = @IE, 
						IEST = @IEST, 
						IM = @IM, 
						/*CNAE = @CNAE, */
						Logradouro = @Logradouro, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						Codigo_Mun = @Codigo_Mun, 
						Municipio = @Municipio, 
						UF = @UF, 
						CEP = @CEP, 
						Codigo_Pais = @Codigo_Pais, 
						Pais = @Pais, 
						Telefone = @Telefone, 
						CRT = @CRT, 
						Email = @Email,
						IE_UF_Destino = @IE_UF_Destino
						WHERE ID = @ID";
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", classe.IEST));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", classe.Municipio));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", classe.Pais));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CRT", classe.CRT));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE_UF_Destino", string.IsNullOrWhiteSpace(classe.IE_UF_Destino) ? (object)DBNull.Value : classe.IE_UF_Destino));
				ErrorComando oErrorComando = _cn.ExecutaComando(false);
				// The log is written only when the UPDATE reports affected rows. The result of the
				// command is returned unchanged.
				if (oErrorComando.LinhasAfetadas > 0)
				{
					try
					{
						SyriVia.Classes.AcessoBanco.Logs objLog = new SyriVia.Classes.AcessoBanco.Logs(null);
						SyriVia.Classes.AcessoDados.Logs objLogBase = new SyriVia.Classes.AcessoDados.Logs();
						objLogBase.EmpresaID = _userBO.EmpresaID.Value;
						objLogBase.CadastroID = _userBO.UserID.Value;
						objLogBase.IDTabela = oldClasse.ID;
						objLogBase.Tabela = "NFModelo62_Emitente";
						objLogBase.Tela = "NFModelo62_Emitente";
						objLogBase.Log = Log;
						objLog.Insert(objLogBase);
					}
					catch { }
				}
				return oErrorComando;
			}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
			}
		}

		/// <summary>
		/// Returns every issuer row of the user's company as a raw DataTable, newest ID first,
		/// since position 1 is ID. It returns null when there is no user.
		/// </summary>
		public DataTable SelectDataByEmpresaID()
		{
			if (_userBO != null)
			{
				// NOLOCK reads without taking shared locks, so rows from uncommitted transactions
				// may appear.
				string strCmd = string.Format($@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
				FROM NFModelo62_Emitente WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
				ErrorComando oErrorComando = new ErrorComando();
				return _cn.ExecutaSelect(ref oErrorComando);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Serves one page of a DataTables request. It builds the SQL text, maps each returned row
		/// to an object, and writes recordsTotal and recordsFiltered back into the request model.
		/// It returns an empty list when nothing matches and null when there is no user.
		/// </summary>
		public List<Class> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
			if (_userBO != null)
			{
				var data = new List<Class>();
				StringBuilder sb = new StringBuilder();
				// Optional Ativo filter taken from the column search value of an "Ativo" column,
				// when the request has one.
				string Ativo = "";
				if (datatable.columns.Find(x => x.data == "Ativo") != null)
				{
					if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
					{
						// Only comma-separated tokens that parse as integers are kept, after
						// trimming. "1, x,0" becomes "1,0", so only numbers ever reach the
						// concatenated IN list.
						Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
							.Split(',')
							.Select(v => v.Trim())
							.Where(v => int.TryParse(v, out _)));
					}
				}
				// If no integer token remains, the filter is dropped and no IN clause is added.
				Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

				// Shared FROM/WHERE text, used both for the total count and for the page query.
				// When @Razao is an empty string, LIKE '%%' matches every non-null Razao.
				string strBody = $@"       FROM NFModelo62_Emitente WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                {Ativo}
                                AND (@Razao IS NULL OR Razao LIKE '%' + @Razao + '%' )
                                ";
				// A recordsTotal of 0 means the total is not yet known, so the batch first counts
				// the filtered rows into @QuantidadeTotal. Any other value is reused as a literal
				// and saves the extra count.
				if (datatable.recordsTotal == 0)
				{
					sb.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
					sb.AppendLine(strBody + "); ");
				}
				// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados is the size
				// of the whole filtered set, not of the page.
				sb.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
                ");
				sb.AppendLine(strBody);
				// Only the first sort entry is honored. Its column index selects the entry in
				// datatable.columns whose data name becomes the sort key.
				if (datatable.order.Count > 0)
				{
					var order = datatable.order[0];
					var column = datatable.columns[order.column];
					var columnName = column.data;
					// The GUID column is not in the select list, so sorting on it falls back to
					// ID.
					if (column.data == "GUID")
					{
						columnName = "ID";
					}
					// Whitelist of column names that may be placed into the ORDER BY text. Any
					// other name, e.g. "Ativo", is replaced with ID.
					var allowedColumns = new[] { "ID", "NotaFiscalID", "CNPJCPF", "Razao", "NomeFantasia", "IE", "IEST", "IM", "CNAE", "Logradouro", "Numero", "Complemento", "Bairro", "Codigo_Mun", "Municipio", "UF", "CEP", "Codigo_Pais", "Pais", "Telefone", "CRT", "Email", "IE_UF_Destino" };
					if (!allowedColumns.Contains(columnName))
					{
						columnName = "ID";
					}
					// Any direction other than a case-insensitive "asc" sorts descending.
					var direction = string.Equals(order.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
					sb.AppendLine($"ORDER BY {columnName} {direction} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}
				else
				{
					// Position 1 in the select list is QuantidadeTotal, the same for every row, so
					// OFFSET/FETCH paging takes its order from ID instead.
					sb.AppendLine($"ORDER BY ID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}
				_cn.ComandoSQL.CommandText = sb.ToString();
				_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
				_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
				_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
				_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
				// Reads the search value of the column whose data is "Razao", so the request must
				// contain that column. A null value becomes an empty string, which the LIKE filter
				// treats as "match all".
				_cn.ComandoSQL.Parameters.AddWithValue("@Razao", datatable.columns.Find(x => x.data == "Razao").search.value != null ? datatable.columns.Find(x => x.data == "Razao").search.value.Trim() : "");
				ErrorComando oErrorComando = new ErrorComando();
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				// The counts are written back only when rows come back. For an empty page,
				// recordsTotal and recordsFiltered keep whatever the request held.
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					foreach (DataRow row in dtResult.Rows)
					{
						Class classeListada = new Class();
						classeListada.ID = long.Parse(row["ID"].ToString());
						// Direct unboxing casts need the exact CLR types: NotaFiscalID must come
						// back as bigint, and Codigo_Mun and CRT as int. Otherwise an
						// InvalidCastException is thrown.
						classeListada.NotaFiscalID = (long)row["NotaFiscalID"];
						classeListada.CNPJCPF = row["CNPJCPF"].ToString();
						classeListada.Razao = row["Razao"].ToString();
						classeListada.NomeFantasia = row["NomeFantasia"].ToString();
						classeListada.IE = row["IE"].ToString();
						classeListada.IEST = row["IEST"].ToString();
						classeListada.IM = row["IM"].ToString();
						classeListada.CNAE = row["CNAE"].ToString();
						classeListada.Logradouro = row["Logradouro"].ToString();
						classeListada.Numero = row["Numero"].ToString();
						classeListada.Complemento = row["Complemento"].ToString();
						classeListada.Bairro = row["Bairro"].ToString();
						classeListada.Codigo_Mun = (int)row["Codigo_Mun"];
						classeListada.Municipio = row["Municipio"].ToString();
						classeListada.UF = row["UF"].ToString();
						classeListada.CEP = row["CEP"].ToString();
						// A DBNull Codigo_Pais renders as an empty string through ToString, so it
						// maps to null. Any other value is unboxed as int.
						classeListada.Codigo_Pais = row["Codigo_Pais"].ToString() != "" ? (int)row["Codigo_Pais"] : (int?)null;
						classeListada.Pais = row["Pais"].ToString();
						classeListada.Telefone = row["Telefone"].ToString();
						classeListada.CRT = (int)row["CRT"];
						classeListada.Email = row["Email"].ToString();
						classeListada.IE_UF_Destino = row["IE_UF_Destino"].ToString();
						data.Add(classeListada);
					}
					// Every row carries the same QuantidadeTotal and Resultados, so reading them
					// from row 0 is enough.
					datatable.recordsTotal = dtResult.Rows.Count > 0 ? dtResult.Rows[0]["QuantidadeTotal"].GetValue<long>() : 0;
					datatable.recordsFiltered = dtResult.Rows.Count > 0 ? dtResult.Rows[0]["Resultados"].GetValue<long>() : 0;
				}
				return data;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Loads one issuer by primary key. It returns null when there is no user, when the query
		/// fails, or when no row matches.
		/// </summary>
		public Class SelectByID(long ID)
		{
			if (_userBO != null)
			{
				string strCmd = string.Format($@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
				FROM NFModelo62_Emitente WITH (NOLOCK)  WHERE ID = @ID");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
				ErrorComando oErrorComando = new ErrorComando();
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					var classe = new Class
					{
						ID = long.Parse(dtResult.Rows[0]["ID"].ToString()),
						NotaFiscalID = (long)dtResult.Rows[0]["NotaFiscalID"],
						CNPJCPF = dtResult.Rows[0]["CNPJCPF"].ToString(),
						Razao = dtResult.Rows[0]["Razao"].ToString(),
						NomeFantasia = dtResult.Rows[0]["NomeFantasia"].ToString(),
						IE = dtResult.Rows[0]["IE"].ToString(),
						IEST = dtResult.Rows[0]["IEST"].ToString(),
						IM = dtResult.Rows[0]["IM"].ToString(),
						CNAE = dtResult.Rows[0]["CNAE"].ToString(),
						Logradouro = dtResult.Rows[0]["Logradouro"].ToString(),
						Numero = dtResult.Rows[0]["Numero"].ToString(),
						Complemento = dtResult.Rows[0]["Complemento"].ToString(),
						Bairro = dtResult.Rows[0]["Bairro"].ToString(),
						Codigo_Mun = (int)dtResult.Rows[0]["Codigo_Mun"],
						Municipio = dtResult.Rows[0]["Municipio"].ToString(),
						UF = dtResult.Rows[0]["UF"].ToString(),
						CEP = dtResult.Rows[0]["CEP"].ToString(),
						Codigo_Pais = dtResult.Rows[0]["Codigo_Pais"].ToString() != "" ? (int)dtResult.Rows[0]["Codigo_Pais"] : (int?)null,
						Pais = dtResult.Rows[0]["Pais"].ToString(),
						Telefone = dtResult.Rows[0]["Telefone"].ToString(),
						CRT = (int)dtResult.Rows[0]["CRT"],
						Email = dtResult.Rows[0]["Email"].ToString(),
						IE_UF_Destino = dtResult.Rows[0]["IE_UF_Destino"].ToString()
					};
					return classe;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the issuer for a note. If several rows share the NotaFiscalID, only the first
		/// row returned is used, and without an ORDER BY that row is not fixed.
		/// </summary>
		public Class SelectByNotaFiscalID(long NotaFiscalID)
		{
			if (_userBO != null)
			{
				string strCmd = string.Format($@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
				FROM NFModelo62_Emitente WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
				ErrorComando oErrorComando = new ErrorComando();
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					var classe = new Class
					{
						ID = long.Parse(dtResult.Rows[0]["ID"].ToString()),
						NotaFiscalID = (long)dtResult.Rows[0]["NotaFiscalID"],
						CNPJCPF = dtResult.Rows[0]["CNPJCPF"].ToString(),
						Razao = dtResult.Rows[0]["Razao"].ToString(),
						NomeFantasia = dtResult.Rows[0]["NomeFantasia"].ToString(),
						IE = dtResult.Rows[0]["IE"].ToString(),
						IEST = dtResult.Rows[0]["IEST"].ToString(),
						IM = dtResult.Rows[0]["IM"].ToString(),
						CNAE = dtResult.Rows[0]["CNAE"].ToString(),
						Logradouro = dtResult.Rows[0]["Logradouro"].ToString(),
						Numero = dtResult.Rows[0]["Numero"].ToString(),
						Complemento = dtResult.Rows[0]["Complemento"].ToString(),
						Bairro = dtResult.Rows[0]["Bairro"].ToString(),
						Codigo_Mun = (int)dtResult.Rows[0]["Codigo_Mun"],
						Municipio = dtResult.Rows[0]["Municipio"].ToString(),
						UF = dtResult.Rows[0]["UF"].ToString(),
						CEP = dtResult.Rows[0]["CEP"].ToString(),
						Codigo_Pais = dtResult.Rows[0]["Codigo_Pais"].ToString() != "" ? (int)dtResult.Rows[0]["Codigo_Pais"] : (int?)null,
						Pais = dtResult.Rows[0]["Pais"].ToString(),
						Telefone = dtResult.Rows[0]["Telefone"].ToString(),
						CRT = (int)dtResult.Rows[0]["CRT"],
						Email = dtResult.Rows[0]["Email"].ToString(),
						IE_UF_Destino = dtResult.Rows[0]["IE_UF_Destino"].ToString()
					};
					return classe;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Looks up by GUID. Delete calls this first so it can log the row it is about to remove.
		/// </summary>
		public Class SelectByGUID(System.Guid GUID)
		{
			if (_userBO != null)
			{
				string strCmd = string.Format($@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
				FROM NFModelo62_Emitente WITH (NOLOCK) 
				WHERE GUID = @GUID");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				ErrorComando oErrorComando = new ErrorComando();
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					var classe = new Class
					{
						ID = long.Parse(dtResult.Rows[0]["ID"].ToString()),
						NotaFiscalID = (long)dtResult.Rows[0]["NotaFiscalID"],
						CNPJCPF = dtResult.Rows[0]["CNPJCPF"].ToString(),
						Razao = dtResult.Rows[0]["Razao"].ToString(),
						NomeFantasia = dtResult.Rows[0]["NomeFantasia"].ToString(),
						IE = dtResult.Rows[0]["IE"].ToString(),
						IEST = dtResult.Rows[0]["IEST"].ToString(),
						IM = dtResult.Rows[0]["IM"].ToString(),
						CNAE = dtResult.Rows[0]["CNAE"].ToString(),
						Logradouro = dtResult.Rows[0]["Logradouro"].ToString(),
						Numero = dtResult.Rows[0]["Numero"].ToString(),
						Complemento = dtResult.Rows[0]["Complemento"].ToString(),
						Bairro = dtResult.Rows[0]["Bairro"].ToString(),
						Codigo_Mun = (int)dtResult.Rows[0]["Codigo_Mun"],
						Municipio = dtResult.Rows[0]["Municipio"].ToString(),
						UF = dtResult.Rows[0]["UF"].ToString(),
						CEP = dtResult.Rows[0]["CEP"].ToString(),
						Codigo_Pais = dtResult.Rows[0]["Codigo_Pais"].ToString() != "" ? (int)dtResult.Rows[0]["Codigo_Pais"] : (int?)null,
						Pais = dtResult.Rows[0]["Pais"].ToString(),
						Telefone = dtResult.Rows[0]["Telefone"].ToString(),
						CRT = (int)dtResult.Rows[0]["CRT"],
						Email = dtResult.Rows[0]["Email"].ToString(),
						IE_UF_Destino = dtResult.Rows[0]["IE_UF_Destino"].ToString()
					};
					return classe;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Maps every row where the XYZ column equals the argument. The argument is passed as a
		/// plain object parameter, so its SQL type is inferred from the runtime value.
		/// </summary>
		public List<Class> SelectListByXYZ(object XYZ)
		{
			if (_userBO != null)
			{
				string strCmd = string.Format($@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, CRT, Email, IE_UF_Destino
				FROM NFModelo62_Emitente WITH (NOLOCK) 
				WHERE XYZ = @XYZ");
				_cn.ComandoSQL.CommandText = strCmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
				ErrorComando oErrorComando = new ErrorComando();
				var dtResult = _cn.ExecutaSelect(ref oErrorComando);
				if (oErrorComando.Success && dtResult != null && dtResult.Rows.Count > 0)
				{
					var listaRetorno = new List<Class>();
					foreach (DataRow row in dtResult.Rows)
					{
						var classe = new Class();
						classe.ID = long.Parse(row["ID"].ToString());
						classe.NotaFiscalID = (long)row["NotaFiscalID"];
						classe.CNPJCPF = row["CNPJCPF"].ToString();
						classe.Razao = row["Razao"].ToString();
						classe.NomeFantasia = row["NomeFantasia"].ToString();
						classe.IE = row["IE"].ToString();
						classe.IEST = row["IEST"].ToString();
						classe.IM = row["IM"].ToString();
						classe.CNAE = row["CNAE"].ToString();
						classe.Logradouro = row["Logradouro"].ToString();
						classe.Numero = row["Numero"].ToString();
						classe.Complemento = row["Complemento"].ToString();
						classe.Bairro = row["Bairro"].ToString();
						classe.Codigo_Mun = (int)row["Codigo_Mun"];
						classe.Municipio = row["Municipio"].ToString();
						classe.UF = row["UF"].ToString();
						classe.CEP = row["CEP"].ToString();
						classe.Codigo_Pais = row["Codigo_Pais"].ToString() != "" ? (int)row["Codigo_Pais"] : (int?)null;
						classe.Pais = row["Pais"].ToString();
						classe.Telefone = row["Telefone"].ToString();
						classe.CRT = (int)row["CRT"];
						classe.Email = row["Email"].ToString();
						classe.IE_UF_Destino = row["IE_UF_Destino"].ToString();
						listaRetorno.Add(classe);
					}
					return listaRetorno;
				}
				else
				{
					// Returns null, not an empty list, when no row matches, so callers must check
					// for null before iterating.
					return null;
				}
			}
			else
			{
				return null;
			}
		}

		#region GetLog

		/// <summary>
		/// Delete log text: the prefix, the quoted name and "excluído.". A null name leaves empty
		/// quotes.
		/// </summary>
		private string getLogDelete(string Nome)
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' excluído.");
            return sLog.ToString();
        }
        private string getLogInsert(string Nome)
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append(strItem + " '" + Nome + "' inserido.");
            return sLog.ToString();
        }
        /// <summary>
        /// Builds one line per changed field, from NotaFiscalID through Email. IE_UF_Destino is not
        /// compared. A header naming the new Razao is added in front only when at least one line
        /// was written. For example, Razao changed from "A" to "B" yields "NFModelo62_Emitente 'B'
        /// alterado:\nRazao do nfmodelo62_emitente alterado de 'A' para 'B'.\n".
        /// </summary>
        private string getLogUpdate(Class OLD, Class NEW)
        {
            StringBuilder sLog = new StringBuilder();
           if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                sLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
            }
           if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                sLog.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
           if (OLD.Razao != NEW.Razao)
            {
                sLog.Append("Razao do " + strItem.ToLower() + " alterado de '" + OLD.Razao + "' para '" + NEW.Razao + "'.\n");
            }
           if (OLD.NomeFantasia != NEW.NomeFantasia)
            {
                sLog.Append("NomeFantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");
            }
           if (OLD.IE != NEW.IE)
            {
                sLog.Append("IE do " + strItem.ToLower() + " alterado de '" + OLD.IE + "' para '" + NEW.IE + "'.\n");
            }
           if (OLD.IEST != NEW.IEST)
            {
                sLog.Append("IEST do " + strItem.ToLower() + " alterado de '" + OLD.IEST + "' para '" + NEW.IEST + "'.\n");
            }
           if (OLD.IM != NEW.IM)
            {
                sLog.Append("IM do " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n");
            }
           if (OLD.CNAE != NEW.CNAE)
            {
                sLog.Append("CNAE do " + strItem.ToLower() + " alterado de '" + OLD.CNAE + "' para '" + NEW.CNAE + "'.\n");
            }
           if (OLD.Logradouro != NEW.Logradouro)
            {
                sLog.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
           if (OLD.Numero != NEW.Numero)
            {
                sLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
           if (OLD.Complemento != NEW.Complemento)
            {
                sLog.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
           if (OLD.Bairro != NEW.Bairro)
            {
                sLog.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
           if (OLD.Codigo_Mun != NEW.Codigo_Mun)
            {
                sLog.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun.ToString() + "' para '" + NEW.Codigo_Mun.ToString() + "'.\n");
            }
           if (OLD.Municipio != NEW.Municipio)
            {
                sLog.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n");
            }
           if (OLD.UF != NEW.UF)
            {
                sLog.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
           if (OLD.CEP != NEW.CEP)
            {
                sLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
           // Codigo_Pais is a nullable int, so != also reports a change to or from null. A null
           // renders as an empty string between the quotes.
           if (OLD.Codigo_Pais != NEW.Codigo_Pais)
            {
                sLog.Append("Codigo_Pais do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Pais.ToString() + "' para '" + NEW.Codigo_Pais.ToString() + "'.\n");
            }
           if (OLD.Pais != NEW.Pais)
            {
                sLog.Append("Pais do " + strItem.ToLower() + " alterado de '" + OLD.Pais + "' para '" + NEW.Pais + "'.\n");
            }
           if (OLD.Telefone != NEW.Telefone)
            {
                sLog.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
           if (OLD.CRT != NEW.CRT)
            {
                sLog.Append("CRT do " + strItem.ToLower() + " alterado de '" + OLD.CRT.ToString() + "' para '" + NEW.CRT.ToString() + "'.\n");
            }
           if (OLD.Email != NEW.Email)
            {
                sLog.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
            }
            // An empty builder means nothing changed, so the method returns "" with no header.
            if (sLog.ToString() != "")
            {
                sLog.Insert(0, strItem + " '" + NEW.Razao + "' alterado:\n");
            }
            return sLog.ToString();
        }
        /// <summary>
        /// Status message with the given name and ATIVO or INATIVO, depending on the flag.
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder sLog = new StringBuilder();
            sLog.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");
            return sLog.ToString();
        }
		#endregion
	}
}
