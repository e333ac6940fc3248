/*
 * Writes edits to imported invoice rows and keeps their municipality data consistent with the
 * Municipios table. Update rewrites a row's editable columns in either the current table or the
 * legacy-database table, runs the per-row municipality pass on it, and records an audit log built
 * from the before and after values. Municipality checking comes in three forms: a per-row SQL
 * pass, a bulk SQL pass over every unverified row, and an overload that writes values already
 * worked out by the caller. SelectByVerificaMunicipio lists the unverified rows that the explicit
 * form corrects. All methods share _cn.ComandoSQL, setting its text and adding parameters before
 * each ExecutaComando call.
 */
using System.Data.SqlClient;
using System.Data;
using System;
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;
using System.Data.Common;
using SyriVia.Classes.AcessoDados;
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
	public partial class NFModelo2122_Importada
	{
		/// <summary>
		/// Requires _userBO, otherwise returns a failure with LinhasAfetadas -1. The row is matched
		/// on both NotaFiscalID and EmpresaID, so an ID from another company affects zero rows and
		/// writes no log. The returned result is that of the main UPDATE, not of the municipality
		/// pass that follows.
		/// </summary>
		public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada classe)
		{
			if(_userBO != null)
			{
				string nomeTabela = "NFModelo2122_Importada";
				// Any non-empty NotasAntigas sends the update to the legacy table in the database
				// named by Utils.DATABASELEGADO. Null or empty keeps the current table.
				if(!string.IsNullOrEmpty(classe.NotasAntigas))
				{
					nomeTabela = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Menor_2022]";
				}
				// SELECT DOS DADOS ANTIGOS PARA LOG
				var antigo = SelectByGUID(classe.GUID.Value, classe.NotasAntigas);
				// The old row is read before the UPDATE so the log text can compare stored and new
				// values. When no row is found, the log text is empty.
				string log = antigo != null ? getLogUpdate(antigo, classe) : "";

				string sql = $@"
					UPDATE {nomeTabela} SET 
					RazaoSocial = @RazaoSocial, 
					Endereco = @Endereco, 
					Numero = @Numero, 
					Complemento = @Complemento, 
					Bairro = @Bairro, 
					Cidade = @Cidade, 
					Estado = @Estado, 
					CEP = @CEP, 
					CNPJCPF = @CNPJCPF, 
					IERG = @IERG, 
					DiaVencimento = @DiaVencimento, 
					Modelo = @Modelo, 
					CFOP = @CFOP, 
					Telefone = @Telefone, 
					Email = @Email, 
					CodigoConsumidor = @CodigoConsumidor, 
					TipoAssinante = @TipoAssinante, 
					TipoUtilizacao = @TipoUtilizacao, 
					DataEmissao = @DataEmissao, 
					DataPrestacao = @DataPrestacao, 
					NumeroNF = @NumeroNF, 
					Serie = @Serie, 
					Observacao = @Observacao, 
					DiscriminacaoServicosNF21 = @DiscriminacaoServicosNF21, 
					TipoCliente = @TipoCliente, 
					MunicipioCodIBGE = @MunicipioCodIBGE, 
					CodOperacao = @CodOperacao, 
					DataPrestacaoFinal = @DataPrestacaoFinal
					WHERE NotaFiscalID = @NotaFiscalID and EmpresaID = @EmpresaID";

				// Each @name in the SET list needs exactly one matching Add below. GUID, the
				// cancellation fields and MunicipioVerificado are not written here.
				_cn.ComandoSQL.CommandText = sql;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Endereco", classe.Endereco));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cidade", classe.Cidade));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Estado", classe.Estado));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@IERG", classe.IERG));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiaVencimento", classe.DiaVencimento));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", classe.Modelo));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", classe.CFOP));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoConsumidor", classe.CodigoConsumidor));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", classe.DataEmissao));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacao", classe.DataPrestacao));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroNF", classe.NumeroNF));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
// Only Observacao and DiscriminacaoServicosNF21 pass through Utils.Normalize. Every other value is
// sent as given.
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", Utils.Normalize(classe.Observacao)));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosNF21", Utils.Normalize(classe.DiscriminacaoServicosNF21)));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCliente", classe.TipoCliente));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioCodIBGE", classe.MunicipioCodIBGE));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodOperacao", classe.CodOperacao));
_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacaoFinal", classe.DataPrestacaoFinal));
				var cmd = _cn.ExecutaComando(false);
				// Runs whether or not the UPDATE matched a row, and its boolean result is
				// discarded.
				Update_VerificaMunicipio(classe.NotaFiscalID, classe.NotasAntigas);

				// A log entry is written only when the UPDATE matched. Any exception while
				// logging, including one from a null antigo, is swallowed, so logging never
				// changes the returned result.
				if(cmd.LinhasAfetadas > 0)
				{
					try
					{
						var logs = new Logs(null);
						AcessoDados.Logs logDados = new AcessoDados.Logs();
						logDados.EmpresaID = _userBO.EmpresaID.Value;
						logDados.CadastroID = _userBO.UserID.Value;
						logDados.IDTabela = antigo.NotaFiscalID;
						logDados.Tabela = "NFModelo2122_Importada";
						logDados.Tela = "Notas Fiscais/NFModelo2122";
						logDados.Log = log;
						logDados.IP = _userBO.IP;
						logs.Insert(logDados);
					}
					catch
					{
						//Nao faz nada
					}
				}
			
				return cmd;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Per-row pass, filtered only by NotaFiscalID. Only the exact string "true" selects the
		/// legacy table. Returns true when the batch reports affected rows.
		/// </summary>
		public bool Update_VerificaMunicipio(long NotaFiscalID, string NotasAntigas = "")
		{
			string nomeTabela = "NFModelo2122_Importada";
			if(NotasAntigas == "true")
			{
				nomeTabela = $"[{Utils.DATABASELEGADO}].dbo.[NFModelo2122_Importada_Menor_2022]";
			}
			// Order matters. Cidade is fixed first, from the code when one is present or else by
			// matching the accent-stripped name within the state. The code is then re-derived from
			// that fixed name, and the row is flagged as verified last. A lookup that finds nothing
			// keeps the stored value: with no code and no name match, Cidade keeps its value and
			// MunicipioCodIBGE becomes NULL; a code missing from Municipios keeps both values.
			var sql = $@"
            UPDATE {nomeTabela} SET  
            Cidade = CASE 
			            WHEN MunicipioCodIBGE is null or MunicipioCodIBGE = ''
			            THEN ISNULL( (SELECT m.Nome FROM Municipios m WHERE m.UFSigla = Estado AND m.NomeX = dbo.fn_TiraCarac(Cidade)), Cidade)
			            ELSE 
				            ISNULL( (SELECT m.Nome FROM Municipios m WHERE m.Codigo = MunicipioCodIBGE), Cidade) 
			            END
            WHERE NotaFiscalID = @NotaFiscalID

            UPDATE {nomeTabela} SET   
            MunicipioCodIBGE = ISNULL( (SELECT m.Codigo FROM Municipios m WHERE m.UFSigla = Estado AND m.NomeX = dbo.fn_TiraCarac(Cidade)), NULLIF(MunicipioCodIBGE, ''))
            WHERE NotaFiscalID = @NotaFiscalID

            UPDATE {nomeTabela} SET  
            MunicipioVerificado = 1
            WHERE NotaFiscalID = @NotaFiscalID";

			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

			var ret = _cn.ExecutaComando(false);
			if (ret.LinhasAfetadas > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Bulk form of the same three ordered steps. It works on the current table only and covers
		/// every row whose MunicipioVerificado is 0. Returns true on success, and also when nothing
		/// was affected.
		/// </summary>
		public bool Update_VerificaMunicipio()
		{
			var sql = @"
                UPDATE NFModelo2122_Importada
                   SET Cidade = CASE
                                    WHEN MunicipioCodIBGE IS NULL OR MunicipioCodIBGE = ''
                                        THEN ISNULL((SELECT m.Nome
                                                       FROM Municipios m
                                                      WHERE m.UFSigla = Estado
                                                        AND m.NomeX = dbo.fn_TiraCarac(Cidade)), Cidade)
                                    ELSE ISNULL((SELECT m.Nome
                                            FROM Municipios m
                                           WHERE m.Codigo = MunicipioCodIBGE), Cidade)
                                END
                 WHERE MunicipioVerificado = 0;

                UPDATE NFModelo2122_Importada
                   SET MunicipioCodIBGE = ISNULL((SELECT m.Codigo
                                             FROM Municipios m
                                            WHERE m.UFSigla = Estado
                                              AND m.NomeX = dbo.fn_TiraCarac(Cidade)), NULLIF(MunicipioCodIBGE, ''))
                 WHERE MunicipioVerificado = 0;

                UPDATE NFModelo2122_Importada
                   SET MunicipioVerificado = 1
                 WHERE MunicipioVerificado = 0;";

			// Sets the command type to text explicitly, since the shared command object may carry
			// an earlier setting.
			_cn.ComandoSQL.CommandType = CommandType.Text;
			_cn.ComandoSQL.CommandText = sql;
			var ret = _cn.ExecutaComando(false);
			return ret.Success || ret.LinhasAfetadas == 0;
		}

		/// <summary>
		/// Writes caller-supplied values for one row in the current table and always flags it as
		/// verified, bypassing the Municipios lookup.
		/// </summary>
		public bool Update_VerificaMunicipio(long NotaFiscalID, string Cidade, string MunicipioCodIBGE)
		{
			var sql = @"
                UPDATE NFModelo2122_Importada
                   SET Cidade = @Cidade,
                       MunicipioCodIBGE = @MunicipioCodIBGE,
                       MunicipioVerificado = 1
                 WHERE NotaFiscalID = @NotaFiscalID";

			_cn.ComandoSQL.CommandType = CommandType.Text;
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
			// A null Cidade is stored as an empty string. A blank or whitespace-only code, for
			// example "  ", is stored as NULL rather than as text.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cidade", Cidade ?? string.Empty));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioCodIBGE", string.IsNullOrWhiteSpace(MunicipioCodIBGE) ? (object)DBNull.Value : MunicipioCodIBGE));

			var ret = _cn.ExecutaComando(false);
			return ret.LinhasAfetadas > 0;
		}

		/// <summary>
		/// Returns unverified rows from the current table, oldest DataCadastro first. Only the four
		/// selected properties are filled. Under NOLOCK the read can include uncommitted rows.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> SelectByVerificaMunicipio()
		{
			var sql = @"
                SELECT NotaFiscalID, Cidade, Estado, MunicipioCodIBGE
                  FROM NFModelo2122_Importada WITH (NOLOCK)
                 WHERE MunicipioVerificado = 0
                 ORDER BY DataCadastro";

			_cn.ComandoSQL.CommandType = CommandType.Text;
			_cn.ComandoSQL.CommandText = sql;
			var erro = new ErrorComando();
			var dt = _cn.ExecutaSelect(ref erro);
			// An error, a null table and an empty result all yield an empty list, so a caller
			// cannot tell a failed query from having nothing pending.
			if (!erro.Success || dt == null || dt.Rows.Count == 0)
			{
				return new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada>();
			}

			var lista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada>();
			foreach (DataRow row in dt.Rows)
			{
				// A NULL column arrives as DBNull, whose ToString gives "". A missing code
				// therefore appears as an empty string, not null.
				lista.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada
				{
					NotaFiscalID = long.Parse(row["NotaFiscalID"].ToString()),
					Cidade = row["Cidade"].ToString(),
					Estado = row["Estado"].ToString(),
					MunicipioCodIBGE = row["MunicipioCodIBGE"].ToString()
				});
			}

			return lista;
		}

		/// <summary>
		/// Matches on GUID only and reads the old row from the current table, because NotasAntigas
		/// is passed as "". Sets Cancelado to 1 and stamps the server time. An already cancelled
		/// row still matches, so its DataCancelado is stamped again.
		/// </summary>
		public ErrorComando UpdateCancelar(Guid GUID, int CanceladoID)
		{
			if (_userBO != null)
			{
				var antigo = SelectByGUID(GUID, "");
				// The log gets the invoice number and the inverse of the stored Cancelado flag.
				// For example, a stored false is passed as true.
				string log = antigo != null ? getLogUpdateCancelar(antigo.NumeroNF.ToString(), !antigo.Cancelado.Value) : "";
				string sql = $@"
				UPDATE NFModelo2122_Importada SET
				CanceladoID = @CanceladoID, Cancelado = 1 , DataCancelado = GETDATE()
				WHERE GUID = @GUID";

				_cn.ComandoSQL.CommandText = sql;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@CanceladoID", CanceladoID));
				var cmd = _cn.ExecutaComando(false);
				// Same guarded logging as in Update. A failure while logging is ignored and the
				// UPDATE result is still returned.
				if (cmd.LinhasAfetadas > 0)
				{
					try
					{
						var logs = new Logs(null);
						AcessoDados.Logs logDados = new AcessoDados.Logs();
						logDados.EmpresaID = _userBO.EmpresaID.Value;
						logDados.CadastroID = _userBO.UserID.Value;
						logDados.IDTabela = antigo.NotaFiscalID;
						logDados.Tabela = "NFModelo2122_Importada";
						logDados.Tela = "Notas Fiscais/NFModelo2122";
						logDados.Log = log;
						logDados.IP = _userBO.IP;
						logs.Insert(logDados);
					}
					catch
					{
						//Nao faz nada
					}
				}

				return cmd;
			}
			else
				return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
		}
		/// <summary>
		/// Returns true when a row with that NotaFiscalID exists. No separator is inserted, so
		/// appending "B" to a stored "A" gives "AB".
		/// </summary>
		public bool Update_Obs(long NotaFiscalID, string Observacao)
		{
			string sql = "";
			// Appends to the existing note instead of replacing it. Under SQL Server's default
			// concatenation rules a NULL Observacao is treated as empty before appending.
			sql = $@"UPDATE NFModelo2122_Importada SET Observacao = ISNULL(Observacao, '') + @Observacao
            WHERE NotaFiscalID = @NotaFiscalID";
			_cn.ComandoSQL.CommandText = sql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", Observacao));

			var ret = _cn.ExecutaComando(false);
			if (ret.LinhasAfetadas > 0)
			{
				return true;
			}
			else
			{
				return false;
			}

		}
	}
}
