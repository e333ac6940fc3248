/*
 * Reads and writes one company's Modelo 62 invoice configuration row in the ConfiguracoesNF62
 * table through a shared Connection. Each method fills that connection's single command object
 * with SQL text and parameters, then runs it. Insert and Update first coerce the print settings
 * and the file-encoding value into their allowed sets, then write the full column set. Update and
 * Delete read the stored row by GUID beforehand, so the change log can name the row and list the
 * changed fields. After a write that affects rows, a Logs entry with the current user's company,
 * user ID and IP is inserted, and any failure there is swallowed.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Configuracoes
{
	/// <summary>
	/// Instance state is the connection, the calling user and the ID of the last insert. Every
	/// method builds its statement on the same ComandoSQL of that one connection, so calls on one
	/// instance have to run one after another rather than at the same time.
	/// </summary>
	public class ConfiguracoesNF62
	{
		/// <summary>
		/// Created once per instance in the constructor. Each method sets CommandText, appends
		/// Parameters and then calls ExecutaComando or ExecutaSelect. Delete and Update call
		/// SelectByGUID on this same connection before building their own command.
		/// </summary>
		private Connection _cn;
		/// <summary>
		/// Source of EmpresaID, UserID and IP for filters, inserted columns and log entries. The
		/// writes read EmpresaID.Value and UserID.Value, so both nullables must hold values
		/// whenever a write runs with a user present.
		/// </summary>
		private UsuarioBO _userBO;

        /// <summary>
        /// Holds the identity produced by the most recent Insert on this instance. Insert resets it
        /// to 0 before running, so it stays 0 when the insert fails or returns no row.
        /// </summary>
        private long _configuracaoNF62ID;
        /// <summary>
        /// Exposes the identity captured by Insert. Nothing else in this class reads the backing
        /// field, so assigning it has no effect on later queries.
        /// </summary>
        public long _ConfiguracaoNF62ID
        {
            get { return _configuracaoNF62ID; }
            set { _configuracaoNF62ID = value; }
        }

        /// <summary>
        /// Label used in every log message built in the LOGS region. getLogUpdate lowercases it
        /// inside each change line and uses it unchanged in the header and in the insert and delete
        /// messages.
        /// </summary>
        private string strItem = "Configurações de Notas Fiscais Modelo 62";

		/// <summary>
		/// The user is optional only at construction. Without it, Delete, Insert and Update return
		/// an ErrorComando with LinhasAfetadas -1 and Success false, and the ID, GUID and paging
		/// selects return null without touching the database. A new Connection is made per
		/// instance, so two instances never share a command.
		/// </summary>
		public ConfiguracoesNF62(UsuarioBO userBO = null)
		{
			_cn = new Connection();
			_userBO = userBO;
		}

        /// <summary>
        /// Decides whether a stored or submitted encoding value means UTF-8. The value is trimmed
        /// and compared, ignoring case, against five accepted spellings. So ' utf8 ', 'TRUE', '1'
        /// and 'Sim' return true, while null, blank, 'Normal', 'UTF 8' and '0' return false.
        /// </summary>
        private static bool IsImportarCodificacaoArquivoUtf8(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            var valorNormalizado = valor.Trim();
            return string.Equals(valorNormalizado, "UTF-8", StringComparison.OrdinalIgnoreCase)
                || string.Equals(valorNormalizado, "UTF8", StringComparison.OrdinalIgnoreCase)
                || string.Equals(valorNormalizado, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(valorNormalizado, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(valorNormalizado, "sim", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collapses any encoding value to exactly one of two strings, 'UTF-8' or 'Normal'. A null
        /// or whitespace-only input is replaced by valorPadrao, and that result is classified; if
        /// valorPadrao is blank too, the answer is 'Normal'. Examples: (null, 'UTF-8') gives
        /// 'UTF-8'; ('  ', 'Normal') gives 'Normal'; ('1', 'Normal') gives 'UTF-8'; ('latin1',
        /// 'UTF-8') gives 'Normal', because the default replaces only blank input, never
        /// unrecognized text.
        /// </summary>
        private static string NormalizeImportarCodificacaoArquivo(string? valor, string? valorPadrao = "Normal")
        {
            return IsImportarCodificacaoArquivoUtf8(string.IsNullOrWhiteSpace(valor) ? valorPadrao : valor)
                ? "UTF-8"
                : "Normal";
        }

        /// <summary>
        /// Forces the three print settings into their accepted values in place. It changes the
        /// object the caller passed, so the caller sees the corrected values after Insert or Update
        /// returns. A null object is left alone.
        /// </summary>
        private static void NormalizePrintSettings(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe)
        {
            if (classe == null)
            {
                return;
            }

            // Only 2 survives; 0, 3 or any other number becomes 1. For example, ModeloImpressao 5
            // is saved as 1.
            if (classe.ModeloImpressao != 2)
            {
                classe.ModeloImpressao = 1;
            }

            // Both 2 and 3 survive; anything else, such as 0 or 4, becomes 1.
            if (classe.FonteImpressao != 2 && classe.FonteImpressao != 3)
            {
                classe.FonteImpressao = 1;
            }

            // Only 1 survives; anything else, including 2 or -1, becomes 0.
            if (classe.OrientacaoImpressao != 1)
            {
                classe.OrientacaoImpressao = 0;
            }
        }

        /// <summary>
        /// Removes the configuration with the given GUID, but only inside the caller's company, and
        /// returns the ErrorComando from ExecutaComando. A GUID that belongs to another company
        /// matches no row, so LinhasAfetadas is 0 and no log is written.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
		{
			if (_userBO != null)
			{
                // The stored row is read before the delete, because afterwards it no longer exists
                // and its ConfiguracaoNF62ID is needed as IDTabela in the log entry.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 _ConfiguracoesNF62 = SelectByGUID(GUID);
                string sLog = getLogDelete();

                // The parameter sits on the left of the comparison, which matches the same rows as
                // GUID = @GUID. The EmpresaID condition keeps the delete inside the caller's
                // company.
                string strSQL = string.Format(@"DELETE FROM ConfiguracoesNF62 WHERE @GUID = GUID AND EmpresaID = @EmpresaID");

                _cn.ComandoSQL.CommandText = strSQL;
                // Both the GUID and the company go in as parameters, so neither value becomes part
                // of the SQL text.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
                // ExecutaComando reports the affected row count, which decides below whether a log
                // entry is written.
                ErrorComando err = _cn.ExecutaComando();

                // The log is written only when a row was actually removed. A zero count, for
                // example for a GUID from another company, returns the result with no log.
                if (err.LinhasAfetadas > 0)
                {
                    // Logging has its own try with an empty catch, so a failed log insert never
                    // changes the result returned for the delete.
                    try
                    {
                        // The log entry records company, acting user, table name, row ID, a screen
                        // label and the caller's IP together with the message text.
                        AcessoBanco.Logs log = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs _Logs = new AcessoDados.Logs();
                        _Logs.EmpresaID = _userBO.EmpresaID.Value;
                        _Logs.CadastroID = _userBO.UserID.Value;
                        // Taken from the row loaded before the delete, since the deleted row can
                        // no longer be queried.
                        _Logs.IDTabela = _ConfiguracoesNF62.ConfiguracaoNF62ID;
                        _Logs.Tabela = "ConfiguracoesNF62";
                        _Logs.Tela = "Configurações de Modelo 62";
                        _Logs.Log = sLog;
                        _Logs.IP = _userBO.IP;
                        log.Insert(_Logs);
                    }
                    catch { }
                }

                return err;
			}
			// Returned when the instance was built without a user. LinhasAfetadas -1 tells this
			// case apart from a delete that simply matched nothing (0).
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Adds a new configuration row for the caller's company and writes the generated
		/// ConfiguracaoNF62ID and GUID back into classe. classe is also normalized in place before
		/// the SQL is built. The INSERT returns data through OUTPUT, so it runs through
		/// ExecutaSelect, and the returned ErrorComando is the one that call fills.
		/// </summary>
		public ErrorComando Insert(ref Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe)
		{
			if (_userBO != null)
			{
                // Print settings are coerced before any parameter is read from classe, so the row
                // stores the corrected values. Moving this below the parameter list would store
                // the raw ones.
                NormalizePrintSettings(classe);
                // Insert uses 'UTF-8' as the default, so a new configuration with no encoding
                // chosen is saved as 'UTF-8'. An explicit 'Normal' or any unrecognized text is
                // saved as 'Normal'.
                classe.ImportarCodificacaoArquivo = NormalizeImportarCodificacaoArquivo(classe.ImportarCodificacaoArquivo, "UTF-8");
                // The insert message is a fixed sentence built from strItem, so no field values of
                // the new row appear in the log.
                string sLog = getLogInsert();

                // The INSERT text, the table name and its identity column are passed to
                // Utils.Get_InsertSQL_DBCCCHECKIDENT, and the string it returns becomes the
                // command. The OUTPUT clause returns the new ConfiguracaoNF62ID and GUID as a
                // one-row result set. The column list and the VALUES list must keep the same order
                // and count, because SQL Server pairs them by position.
                string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("ConfiguracoesNF62", "ConfiguracaoNF62ID", string.Format(@"
            INSERT INTO ConfiguracoesNF62 
            (
                EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit,
                ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE, ServicoCodUnicoImportar, ServicoCodUnicoSPED, ExtensaoSPED, TipoAmbiente, CadastroID,
                ImportarCodificacaoArquivo, ImportarZeraBCServIsento_OutroComTotal, ImportarBCTotal, ImportarZeraBC,
                ImportarBasePISCOFINSSemICMS, ImportarBasePISValorZero, ImportarBasePISCOFINSSemFCP, ImportarBaseCOFINSValorZero, ImportarBaseIBSCBSSemPISCOFINS,
                EmitirBasePISCOFINSSemICMS, EmitirBasePISCOFINSSemFCP, EmitirBaseIBSCBSSemPISCOFINS, MunicipioFatoGeradorEmitente,
                ImportarICMS, ImportarICMSCST, ImportarICMSValor, ImportarPIS, ImportarPISValor,
                ImportarPISCST, ImportarCOFINS, ImportarCOFINSValor, ImportarCOFINSCST,
                ImportarClassificao, ImportarClassificaoCodigo, ImportarFCP, ImportarFCPValor,
                ImportarIBSCBS, ImportarIBSCBSCST, ImportarIBSCBSClassTrib, ImportarIBSCBSAliqCBS, ImportarIBSCBSAliqIBSUF, ImportarIBSCBSAliqIBSMun,
                PossuiFUSTFUNTTEL
            )
            OUTPUT INSERTED.ConfiguracaoNF62ID, INSERTED.GUID
            VALUES
            (
                @EmpresaID, @NumeroIncial, @Serie, @ObservacaoPadrao, @CasasDecimaisQtde, @CasasDecimaisValorUnit,
                @ModeloImpressao, @FonteImpressao, @OrientacaoImpressao, @EnviarEmailAutomatico, @OcultarPeriodoDANFE, @ServicoCodUnicoImportar, @ServicoCodUnicoSPED, @ExtensaoSPED, @TipoAmbiente, @CadastroID,
                @ImportarCodificacaoArquivo, @ImportarZeraBCServIsento_OutroComTotal, @ImportarBCTotal, @ImportarZeraBC,
                @ImportarBasePISCOFINSSemICMS, @ImportarBasePISValorZero, @ImportarBasePISCOFINSSemFCP, @ImportarBaseCOFINSValorZero, @ImportarBaseIBSCBSSemPISCOFINS,
                @EmitirBasePISCOFINSSemICMS, @EmitirBasePISCOFINSSemFCP, @EmitirBaseIBSCBSSemPISCOFINS, @MunicipioFatoGeradorEmitente,
                @ImportarICMS, @ImportarICMSCST, @ImportarICMSValor, @ImportarPIS, @ImportarPISValor,
                @ImportarPISCST, @ImportarCOFINS, @ImportarCOFINSValor, @ImportarCOFINSCST,
                @ImportarClassificao, @ImportarClassificaoCodigo, @ImportarFCP, @ImportarFCPValor,
                @ImportarIBSCBS, @ImportarIBSCBSCST, @ImportarIBSCBSClassTrib, @ImportarIBSCBSAliqCBS, @ImportarIBSCBSAliqIBSUF, @ImportarIBSCBSAliqIBSMun,
                @PossuiFUSTFUNTTEL
            )
            "));

				// CommandText is set first, and the parameters are then appended to the same
				// command object that ExecutaSelect runs.
				_cn.ComandoSQL.CommandText = strSQL;

                // EmpresaID and CadastroID come from the logged-in user, not from classe, so any
                // company or user set on the object is ignored on insert. Both are cast to long
                // before being sent.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                // The table column is named NumeroIncial while the property is NumeroInicial; the
                // parameter follows the column name.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroInicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                // ObservacaoPadrao is sent as VarChar(3000) after
                // NFModelo62AdditionalInfoPolicy.TruncateObservacao. A null result becomes an
                // empty string, so the column receives text rather than NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", SqlDbType.VarChar, 3000) { Value = NFModelo62AdditionalInfoPolicy.TruncateObservacao(classe.ObservacaoPadrao) ?? string.Empty });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloImpressao", classe.ModeloImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteImpressao", classe.FonteImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrientacaoImpressao", classe.OrientacaoImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnviarEmailAutomatico", classe.EnviarEmailAutomatico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OcultarPeriodoDANFE", classe.OcultarPeriodoDANFE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoCodUnicoImportar", classe.ServicoCodUnicoImportar));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoCodUnicoSPED", classe.ServicoCodUnicoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExtensaoSPED", classe.ExtensaoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                
                // Novos campos
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCodificacaoArquivo", classe.ImportarCodificacaoArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarZeraBCServIsento_OutroComTotal", classe.ImportarZeraBCServIsento_OutroComTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBCTotal", classe.ImportarBCTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarZeraBC", classe.ImportarZeraBC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISCOFINSSemICMS", classe.ImportarBasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISValorZero", classe.ImportarBasePISValorZero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISCOFINSSemFCP", classe.ImportarBasePISCOFINSSemFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBaseCOFINSValorZero", classe.ImportarBaseCOFINSValorZero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBaseIBSCBSSemPISCOFINS", classe.ImportarBaseIBSCBSSemPISCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBasePISCOFINSSemICMS", classe.EmitirBasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBasePISCOFINSSemFCP", classe.EmitirBasePISCOFINSSemFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBaseIBSCBSSemPISCOFINS", classe.EmitirBaseIBSCBSSemPISCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioFatoGeradorEmitente", classe.MunicipioFatoGeradorEmitente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMS", classe.ImportarICMS));
                // On insert, a null ICMS CST is stored as '00', and null PIS and COFINS CSTs are
                // stored as '07'. Update sends an empty string for the same nulls.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMSCST", classe.ImportarICMSCST ?? "00"));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMSValor", classe.ImportarICMSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPIS", classe.ImportarPIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISValor", classe.ImportarPISValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISCST", classe.ImportarPISCST ?? "07"));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINS", classe.ImportarCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSValor", classe.ImportarCOFINSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSCST", classe.ImportarCOFINSCST ?? "07"));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarClassificao", classe.ImportarClassificao));
                // A null classification code, IBS/CBS CST or IBS/CBS classification string is
                // stored as empty text rather than NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarClassificaoCodigo", classe.ImportarClassificaoCodigo ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarFCP", classe.ImportarFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarFCPValor", classe.ImportarFCPValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBS", classe.ImportarIBSCBS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSCST", classe.ImportarIBSCBSCST ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSClassTrib", classe.ImportarIBSCBSClassTrib ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqCBS", classe.ImportarIBSCBSAliqCBS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqIBSUF", classe.ImportarIBSCBSAliqIBSUF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqIBSMun", classe.ImportarIBSCBSAliqIBSMun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PossuiFUSTFUNTTEL", classe.PossuiFUSTFUNTTEL));

                // Reset before execution, so a failed or empty insert leaves 0 here instead of the
                // ID from an earlier Insert on this instance.
                _configuracaoNF62ID = 0;
				ErrorComando cRetorno = new ErrorComando();
				// ExecutaSelect fills cRetorno with the outcome. The returned table holds the
				// OUTPUT row when the insert succeeded.
				DataTable dt = _cn.ExecutaSelect(ref cRetorno);
				// Success alone is not enough: the ID and GUID are read only when a table came
				// back and it holds the OUTPUT row.
				if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
				{
                    // The identity is parsed from its text form into both the instance field and
                    // classe, so the caller's object receives the new ID.
                    _configuracaoNF62ID = long.Parse(dt.Rows[0]["ConfiguracaoNF62ID"].ToString()); 
                    classe.ConfiguracaoNF62ID = long.Parse(dt.Rows[0]["ConfiguracaoNF62ID"].ToString());
                    // GUID is unboxed directly, which requires the OUTPUT column to be a
                    // uniqueidentifier.
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];
                    // The log insert is isolated in its own try with an empty catch, so a logging
                    // error cannot turn a successful insert into a failure.
                    try
                    {
                        AcessoBanco.Logs log = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs _Logs = new AcessoDados.Logs();
                        _Logs.EmpresaID = _userBO.EmpresaID.Value;
                        _Logs.CadastroID = _userBO.UserID.Value;
                        // The log refers to the new row through the ID just copied into classe, so
                        // this block must stay after that assignment.
                        _Logs.IDTabela = classe.ConfiguracaoNF62ID;
                        _Logs.Tabela = "ConfiguracoesNF62";
                        _Logs.Tela = "Configurações de Modelo 62";
                        _Logs.Log = sLog;
                        _Logs.IP = _userBO.IP;
                        log.Insert(_Logs);
                    }
                    catch { }
                }
				// Returned whether or not a row came back. Callers find the new identity on classe
				// or in _ConfiguracaoNF62ID, where 0 means none was captured.
				return cRetorno;
			}
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Overwrites the editable columns of an existing configuration identified by classe.GUID,
		/// limited to the caller's company. When a row is updated, it logs a field-by-field change
		/// description. classe.GUID must hold a value, since .Value is read before any other check.
		/// </summary>
		public ErrorComando Update(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe)
		{
			if (_userBO != null)
			{
                // The stored row is used three ways: it proves the GUID exists in the caller's
                // company, it supplies the old encoding as the default, and it is the OLD side of
                // the change log.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 _ConfiguracoesNF62 = SelectByGUID(classe.GUID.Value);
                // A missing row and a row from another company get the same message. This result
                // leaves LinhasAfetadas at ErrorComando's default rather than the -1 used when
                // there is no user.
                if (_ConfiguracoesNF62 == null || _ConfiguracoesNF62.EmpresaID != _userBO.EmpresaID)
                {
                    return new ErrorComando { Success = false, Mensagem = "Configuração NF 62 não encontrada para a empresa ativa." };
                }
                // Same coercion as Insert. It runs before the log is built, so the log compares
                // the stored values with the values that will actually be saved.
                NormalizePrintSettings(classe);
                // Here the default is the stored encoding, so a blank submitted value keeps the
                // current setting: stored 'UTF-8' with blank input stays 'UTF-8'. A submitted
                // 'utf8' against a stored 'UTF-8' also normalizes to 'UTF-8', so getLogUpdate
                // records no change for it.
                classe.ImportarCodificacaoArquivo = NormalizeImportarCodificacaoArquivo(classe.ImportarCodificacaoArquivo, _ConfiguracoesNF62.ImportarCodificacaoArquivo);
                // The change description is built before the UPDATE runs, but it is written only
                // if a row was affected.
                string sLog = getLogUpdate(_ConfiguracoesNF62, classe);

                // The SET list and the parameters below are matched by name, not by position, so
                // their order may differ. Every @name used here must also be added below, or SQL
                // Server rejects the command. GUID and EmpresaID together select the row.
                string strSQL = string.Format(@"
					UPDATE ConfiguracoesNF62 SET 
						NumeroIncial = @NumeroIncial,
						Serie = @Serie,
						ObservacaoPadrao = @ObservacaoPadrao,
						CasasDecimaisQtde = @CasasDecimaisQtde,
						CasasDecimaisValorUnit = @CasasDecimaisValorUnit,
						ModeloImpressao = @ModeloImpressao,
						FonteImpressao = @FonteImpressao,
						OrientacaoImpressao = @OrientacaoImpressao,
                        EnviarEmailAutomatico = @EnviarEmailAutomatico,
                        OcultarPeriodoDANFE = @OcultarPeriodoDANFE,
						ServicoCodUnicoImportar = @ServicoCodUnicoImportar,
						ServicoCodUnicoSPED = @ServicoCodUnicoSPED,
						ExtensaoSPED = @ExtensaoSPED,
						TipoAmbiente = @TipoAmbiente,

						-- Novos campos
						PossuiFUSTFUNTTEL = @PossuiFUSTFUNTTEL,
						ImportarCodificacaoArquivo = @ImportarCodificacaoArquivo,
						ImportarZeraBC = @ImportarZeraBC,
						ImportarBCTotal = @ImportarBCTotal,
						ImportarZeraBCServIsento_OutroComTotal = @ImportarZeraBCServIsento_OutroComTotal,
						ImportarBasePISCOFINSSemICMS = @ImportarBasePISCOFINSSemICMS,
						ImportarBasePISValorZero = @ImportarBasePISValorZero,
						ImportarBasePISCOFINSSemFCP = @ImportarBasePISCOFINSSemFCP,
						ImportarBaseCOFINSValorZero = @ImportarBaseCOFINSValorZero,
						ImportarBaseIBSCBSSemPISCOFINS = @ImportarBaseIBSCBSSemPISCOFINS,
						EmitirBasePISCOFINSSemICMS = @EmitirBasePISCOFINSSemICMS,
						EmitirBasePISCOFINSSemFCP = @EmitirBasePISCOFINSSemFCP,
						EmitirBaseIBSCBSSemPISCOFINS = @EmitirBaseIBSCBSSemPISCOFINS,
						MunicipioFatoGeradorEmitente = @MunicipioFatoGeradorEmitente,
						ImportarICMS = @ImportarICMS,
						ImportarICMSCST = @ImportarICMSCST,
						ImportarICMSValor = @ImportarICMSValor,
						ImportarPIS = @ImportarPIS,
						ImportarPISCST = @ImportarPISCST,
						ImportarPISValor = @ImportarPISValor,
						ImportarCOFINS = @ImportarCOFINS,
						ImportarCOFINSCST = @ImportarCOFINSCST,
						ImportarCOFINSValor = @ImportarCOFINSValor,
						ImportarFCP = @ImportarFCP,
						ImportarFCPValor = @ImportarFCPValor,
                        ImportarIBSCBS = @ImportarIBSCBS,
                        ImportarIBSCBSCST = @ImportarIBSCBSCST,
                        ImportarIBSCBSClassTrib = @ImportarIBSCBSClassTrib,
                        ImportarIBSCBSAliqCBS = @ImportarIBSCBSAliqCBS,
                        ImportarIBSCBSAliqIBSUF = @ImportarIBSCBSAliqIBSUF,
                        ImportarIBSCBSAliqIBSMun = @ImportarIBSCBSAliqIBSMun,
						ImportarClassificao = @ImportarClassificao,
						ImportarClassificaoCodigo = @ImportarClassificaoCodigo
					WHERE GUID = @GUID AND EmpresaID = @EmpresaID");

				_cn.ComandoSQL.CommandText = strSQL;
                // The GUID value was already confirmed to exist in the caller's company by the
                // SelectByGUID check above.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                // EmpresaID comes from the user, not from classe. So the update stays in the
                // caller's company even if classe carries another EmpresaID.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroIncial", classe.NumeroInicial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", classe.Serie));
                // Same truncation and null-to-empty rule as Insert for the default observation
                // text.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ObservacaoPadrao", SqlDbType.VarChar, 3000) { Value = NFModelo62AdditionalInfoPolicy.TruncateObservacao(classe.ObservacaoPadrao) ?? string.Empty });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisQtde", classe.CasasDecimaisQtde));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CasasDecimaisValorUnit", classe.CasasDecimaisValorUnit));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloImpressao", classe.ModeloImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteImpressao", classe.FonteImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OrientacaoImpressao", classe.OrientacaoImpressao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnviarEmailAutomatico", classe.EnviarEmailAutomatico));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@OcultarPeriodoDANFE", classe.OcultarPeriodoDANFE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoCodUnicoImportar", classe.ServicoCodUnicoImportar));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoCodUnicoSPED", classe.ServicoCodUnicoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAmbiente", classe.TipoAmbiente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ExtensaoSPED", classe.ExtensaoSPED));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PossuiFUSTFUNTTEL", classe.PossuiFUSTFUNTTEL));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCodificacaoArquivo", classe.ImportarCodificacaoArquivo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarZeraBC", classe.ImportarZeraBC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBCTotal", classe.ImportarBCTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarZeraBCServIsento_OutroComTotal", classe.ImportarZeraBCServIsento_OutroComTotal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISCOFINSSemICMS", classe.ImportarBasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISValorZero", classe.ImportarBasePISValorZero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBasePISCOFINSSemFCP", classe.ImportarBasePISCOFINSSemFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBaseCOFINSValorZero", classe.ImportarBaseCOFINSValorZero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarBaseIBSCBSSemPISCOFINS", classe.ImportarBaseIBSCBSSemPISCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBasePISCOFINSSemICMS", classe.EmitirBasePISCOFINSSemICMS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBasePISCOFINSSemFCP", classe.EmitirBasePISCOFINSSemFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmitirBaseIBSCBSSemPISCOFINS", classe.EmitirBaseIBSCBSSemPISCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioFatoGeradorEmitente", classe.MunicipioFatoGeradorEmitente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMS", classe.ImportarICMS));
                // Null CST strings are stored as empty text on update, whereas Insert substitutes
                // '00' or '07'.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMSCST", classe.ImportarICMSCST ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarICMSValor", classe.ImportarICMSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPIS", classe.ImportarPIS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISCST", classe.ImportarPISCST ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarPISValor", classe.ImportarPISValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINS", classe.ImportarCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSCST", classe.ImportarCOFINSCST ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCOFINSValor", classe.ImportarCOFINSValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarFCP", classe.ImportarFCP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarFCPValor", classe.ImportarFCPValor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBS", classe.ImportarIBSCBS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSCST", classe.ImportarIBSCBSCST ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSClassTrib", classe.ImportarIBSCBSClassTrib ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqCBS", classe.ImportarIBSCBSAliqCBS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqIBSUF", classe.ImportarIBSCBSAliqIBSUF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarIBSCBSAliqIBSMun", classe.ImportarIBSCBSAliqIBSMun));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarClassificao", classe.ImportarClassificao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarClassificaoCodigo", classe.ImportarClassificaoCodigo ?? string.Empty));

                // Runs as a non-query; LinhasAfetadas then decides whether the change log is
                // inserted.
                ErrorComando err = _cn.ExecutaComando();

                // The entry is written whenever the row was updated, whatever sLog contains.
                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        AcessoBanco.Logs log = new AcessoBanco.Logs();
                        Classes.AcessoDados.Logs _Logs = new AcessoDados.Logs();
                        _Logs.EmpresaID = _userBO.EmpresaID.Value;
                        _Logs.CadastroID = _userBO.UserID.Value;
                        // The ID comes from the stored row, which has the same GUID as classe, so
                        // it names the updated record.
                        _Logs.IDTabela = _ConfiguracoesNF62.ConfiguracaoNF62ID;
                        _Logs.Tabela = "ConfiguracoesNF62";
                        _Logs.Tela = "Configurações de Modelo 62";
                        _Logs.Log = sLog;
                        _Logs.IP = _userBO.IP;
                        log.Insert(_Logs);
                    }
                    catch { }
                }

                return err;
			}
			// Same no-user result as Delete and Insert, with the action name in the message.
			return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
		}

		/// <summary>
		/// Serves one page of configurations for a server-side grid request. It filters by the
		/// caller's company and by optional Ativo and Usuario column searches, sorts by the first
		/// requested order column, and pages with OFFSET/FETCH. It writes recordsTotal and
		/// recordsFiltered back onto the request object from the first row. Only the list columns
		/// are selected, so the tax and import settings stay at their defaults on these objects.
		/// </summary>
		public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62> SelectDataToDatatable(BusinessObject.DataTableAjaxPostModelBO datatable)
		{
			if (_userBO != null)
			{
				// An empty list, not null, is what a user with no matching rows receives.
				List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62> listClasse = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62>();

				StringBuilder strSQL = new StringBuilder();
                string ativo = "";
                // The Ativo column search may hold a comma-separated list. Only tokens that parse
                // as integers survive, so '1, x ,0' becomes '1,0', and input with no numbers
                // leaves ativo empty. Because only integer text remains, the values can be
                // concatenated into the SQL rather than passed as parameters.
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        ativo = String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                    }
                }
                // Produces either nothing or an IN clause, for example ' AND Ativo in (1,0)' for
                // the input above.
                ativo = string.IsNullOrEmpty(ativo) ? "" : " AND Ativo in (" + ativo + ")";

                // FROM/WHERE tail shared by the total count and the page query, so both apply the
                // same company and search filters. @Usuario always receives a string, empty when
                // the column has no search. Since that is not NULL, the LIKE branch runs, and '%'
                // + '' + '%' matches every row whose Usuario is not NULL.
                string whereSQL = @"       FROM ConfiguracoesNF62 WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + ativo + @"
                                AND (@Usuario IS NULL OR Usuario LIKE '%' + @Usuario + '%' )
                                ";

                // recordsTotal 0 means the client has no total yet, so a count under the same
                // filters is computed into @QuantidadeTotal in the same batch. Otherwise the
                // client's number is written into the SELECT as a literal and no count query runs.
                // For example, recordsTotal 57 produces 'SELECT 57 AS QuantidadeTotal'. A long's
                // ToString yields only digits and an optional minus sign.
                if (datatable.recordsTotal == 0)
				{
					strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
					strSQL.AppendLine(whereSQL + "); ");
				}

				// COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every returned row
				// carries the number of rows matching the filters, not just the page size.
				strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ConfiguracaoNF62ID, GUID, EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE, ServicoCodUnicoImportar, ServicoCodUnicoSPED, ExtensaoSPED, CadastroID, DataCadastro
                ");

				// Appending the shared tail after the select list turns them into one SELECT ...
				// FROM ... WHERE statement.
				strSQL.AppendLine(whereSQL);

				// Only the first order entry is used; any further sort columns sent by the grid
				// are ignored.
				if (datatable.order.Count > 0)
				{
					Order order = datatable.order[0];
					// order.column is an index into the request's columns list, and that column's
					// data name becomes the sort field.
					var column = datatable.columns[order.column];
					var dataField = column.data;
					// The grid's GUID column is sorted by the identity column instead.
					if(column.data == "GUID")
					{
						dataField = "ConfiguracaoNF62ID";
					}
					// The column name goes into ORDER BY as text, so it must look like a plain
					// identifier. Anything else, including null or names with spaces or brackets,
					// falls back to the ordinal 1, which means the first column of the SELECT
					// list.
					if (dataField == null || !Regex.IsMatch(dataField, "^[A-Za-z_][A-Za-z0-9_]*$"))
					{
						dataField = "1";
					}
					// Only 'asc' in any letter case sorts ascending; null, empty or any other
					// value sorts descending.
					string direcao = order.dir != null && order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

					// With @Start 20 and @Length 10, this returns rows 21 through 30 of the
					// sorted, filtered result.
					strSQL.AppendLine($"ORDER BY {dataField} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}
				else
				{
					// With no order requested, rows are sorted descending by the first select-list
					// column. SQL Server requires an ORDER BY for OFFSET/FETCH, so this clause
					// cannot be dropped.
					strSQL.AppendLine("ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
				}

				// The whole batch, including the optional DECLARE, is sent as one command, so
				// @QuantidadeTotal is visible to the SELECT that follows it.
				_cn.ComandoSQL.CommandText = strSQL.ToString();

                // AddWithValue infers the SQL types from the values. @Start and @Length come
                // straight from the grid request as row offset and page size.
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
				_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
				_cn.ComandoSQL.Parameters.AddWithValue("@Search", (datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : ""));
                // The Usuario column is looked up directly in the request columns and its search
                // value is read from it. A null search value becomes an empty string, and any
                // other value is trimmed.
                _cn.ComandoSQL.Parameters.AddWithValue("@Usuario", datatable.columns.Find(x => x.data == "Usuario").search.value == null ? "" : datatable.columns.Find(x => x.data == "Usuario").search.value.Trim());

				ErrorComando cRetorno = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref cRetorno);
				// When the query fails or returns no rows, an empty list is returned, and
				// recordsTotal and recordsFiltered keep their incoming values.
				if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
				{
					foreach (DataRow dr in dt.Rows)
					{
						// Each row is mapped with direct casts, so the int, bit and date columns
						// read here must arrive non-NULL and in exactly those types. Only
						// EnviarEmailAutomatico goes through Convert.ToBoolean.
						Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62
						{
							ConfiguracaoNF62ID = long.Parse(dr["ConfiguracaoNF62ID"].ToString()),
							GUID = (Guid)dr["GUID"],
							EmpresaID = (int)dr["EmpresaID"],
                            NumeroInicial = (int)dr["NumeroIncial"],
                            Serie = dr["Serie"].ToString(),
                            ObservacaoPadrao = dr["ObservacaoPadrao"].ToString(),
                            CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"],
                            CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"],
                            ModeloImpressao = (int)dr["ModeloImpressao"],
                            FonteImpressao = (int)dr["FonteImpressao"],
                            OrientacaoImpressao = (int)dr["OrientacaoImpressao"],
                            EnviarEmailAutomatico = Convert.ToBoolean(dr["EnviarEmailAutomatico"]),
                            OcultarPeriodoDANFE = (bool)dr["OcultarPeriodoDANFE"],
                            ServicoCodUnicoImportar = (bool)dr["ServicoCodUnicoImportar"],
                            ServicoCodUnicoSPED = (bool)dr["ServicoCodUnicoSPED"],
                            ExtensaoSPED = dr["ExtensaoSPED"].ToString(),
                            CadastroID = (int)dr["CadastroID"],
                            DataCadastro = (DateTime)dr["DataCadastro"]
                        };

						listClasse.Add(classe);
					}
					// Both counters are read from the first row, since every row carries the same
					// two values, using GetValue<long> with 0 passed as its argument.
					datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>(0);
					datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>(0);
				}
				return listClasse;
			}
			// With no user the result is null rather than an empty list, so callers have to tell
			// the two apart.
			return null;
		}

		/// <summary>
		/// Loads one configuration by identity. It selects a subset of columns: TipoAmbiente,
		/// PossuiFUSTFUNTTEL and the tax import and emission settings are not read and keep their
		/// defaults on the returned object. Update uses SelectByGUID, which reads all of them, as
		/// its OLD side.
		/// </summary>
		public Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 SelectByID(long ConfiguracaoNF62ID)
		{
			if (_userBO != null)
			{
				string strSQL = string.Format(@"
				SELECT ConfiguracaoNF62ID, GUID, EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE, ServicoCodUnicoImportar,
				ServicoCodUnicoSPED, ExtensaoSPED, CadastroID, DataCadastro, ImportarCodificacaoArquivo
			    FROM ConfiguracoesNF62 WITH (NOLOCK)  
				WHERE ConfiguracaoNF62ID = @ConfiguracaoNF62ID");

				_cn.ComandoSQL.CommandText = strSQL;
				// The filter is the identity alone; the row's EmpresaID comes back in the result
				// for the caller to compare.
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@ConfiguracaoNF62ID", ConfiguracaoNF62ID));
				ErrorComando cRetorno = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref cRetorno);
				// Only the first row is mapped; the identity is expected to match at most one row.
				if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
				{
					// A NULL encoding column becomes an empty string through ToString and then
					// 'Normal' through the normalizer. The other mapped columns are cast directly
					// and must be non-NULL.
					Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62
					{
						ConfiguracaoNF62ID = long.Parse(dt.Rows[0]["ConfiguracaoNF62ID"].ToString()),
                        GUID = (Guid)dt.Rows[0]["GUID"],
                        EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        NumeroInicial = (int)dt.Rows[0]["NumeroIncial"],
                        Serie = dt.Rows[0]["Serie"].ToString(),
                        ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString(),
                        CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"],
                        CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"],
                        ModeloImpressao = (int)dt.Rows[0]["ModeloImpressao"],
                        FonteImpressao = (int)dt.Rows[0]["FonteImpressao"],
                        OrientacaoImpressao = (int)dt.Rows[0]["OrientacaoImpressao"],
                        EnviarEmailAutomatico = Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]),
                        OcultarPeriodoDANFE = (bool)dt.Rows[0]["OcultarPeriodoDANFE"],
                        ServicoCodUnicoImportar = (bool)dt.Rows[0]["ServicoCodUnicoImportar"],
                        ServicoCodUnicoSPED = (bool)dt.Rows[0]["ServicoCodUnicoSPED"],
                        ExtensaoSPED = dt.Rows[0]["ExtensaoSPED"].ToString(),
                        CadastroID = (int)dt.Rows[0]["CadastroID"],
                        DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                        ImportarCodificacaoArquivo = NormalizeImportarCodificacaoArquivo(dt.Rows[0]["ImportarCodificacaoArquivo"].ToString(), "Normal")
                    };
					return classe;
				}
			}
			// Null covers three cases: no user, a failed query and no matching row.
			return null;
		}

		/// <summary>
		/// Loads the complete configuration for a GUID, with every column Update writes, and is how
		/// Delete and Update fetch the stored row. The lookup uses the GUID alone; the company
		/// check is the caller's job, as Update does by comparing EmpresaID.
		/// </summary>
		public Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 SelectByGUID(Guid GUID)
		{
			if (_userBO != null)
			{
				string strSQL = string.Format(@"
				SELECT ConfiguracaoNF62ID, GUID, EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE, ServicoCodUnicoImportar,
				ServicoCodUnicoSPED, ExtensaoSPED, TipoAmbiente, CadastroID, DataCadastro, PossuiFUSTFUNTTEL,
				ImportarCodificacaoArquivo, ImportarZeraBC, ImportarBCTotal, ImportarZeraBCServIsento_OutroComTotal, ImportarBasePISCOFINSSemICMS,
                ImportarBasePISValorZero, ImportarBasePISCOFINSSemFCP, ImportarBaseCOFINSValorZero, ImportarBaseIBSCBSSemPISCOFINS, EmitirBasePISCOFINSSemICMS, EmitirBasePISCOFINSSemFCP, EmitirBaseIBSCBSSemPISCOFINS, MunicipioFatoGeradorEmitente,
				ImportarICMS, ImportarICMSCST, ImportarICMSValor, ImportarPIS, ImportarPISCST, ImportarPISValor, ImportarCOFINS, ImportarCOFINSCST, ImportarCOFINSValor,
				ImportarFCP, ImportarFCPValor, ImportarIBSCBS, ImportarIBSCBSCST, ImportarIBSCBSClassTrib, ImportarIBSCBSAliqCBS, ImportarIBSCBSAliqIBSUF, ImportarIBSCBSAliqIBSMun,
                ImportarClassificao, ImportarClassificaoCodigo 
			    FROM ConfiguracoesNF62 WITH (NOLOCK) 
				WHERE GUID = @GUID");

				_cn.ComandoSQL.CommandText = strSQL;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
				ErrorComando cRetorno = new ErrorComando();
				DataTable dt = _cn.ExecutaSelect(ref cRetorno);
				// Only the first row is mapped; the GUID is expected to identify one row.
				if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
				{
					// The core columns up to DataCadastro are cast directly and must be non-NULL.
					// The later flags and amounts are guarded with DBNull checks and read as false
					// or 0 when NULL. The CST and classification strings use ToString, which turns
					// NULL into an empty string.
					Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62
					{
						ConfiguracaoNF62ID = long.Parse(dt.Rows[0]["ConfiguracaoNF62ID"].ToString()),
						GUID = (Guid)dt.Rows[0]["GUID"],
						EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                        NumeroInicial = (int)dt.Rows[0]["NumeroIncial"],
                        Serie = dt.Rows[0]["Serie"].ToString(),
                        ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString(),
                        CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"],
                        CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"],
                        ModeloImpressao = (int)dt.Rows[0]["ModeloImpressao"],
                        FonteImpressao = (int)dt.Rows[0]["FonteImpressao"],
                        OrientacaoImpressao = (int)dt.Rows[0]["OrientacaoImpressao"],
						EnviarEmailAutomatico = Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]),
						OcultarPeriodoDANFE = (bool)dt.Rows[0]["OcultarPeriodoDANFE"],
						ServicoCodUnicoImportar = (bool)dt.Rows[0]["ServicoCodUnicoImportar"],
						ServicoCodUnicoSPED = (bool)dt.Rows[0]["ServicoCodUnicoSPED"],
						ExtensaoSPED = dt.Rows[0]["ExtensaoSPED"].ToString(),
						TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
						CadastroID = (int)dt.Rows[0]["CadastroID"],
						DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
						PossuiFUSTFUNTTEL = dt.Rows[0]["PossuiFUSTFUNTTEL"] != DBNull.Value ? (bool)dt.Rows[0]["PossuiFUSTFUNTTEL"] : false,
						ImportarCodificacaoArquivo = NormalizeImportarCodificacaoArquivo(dt.Rows[0]["ImportarCodificacaoArquivo"].ToString(), "Normal"),
						ImportarZeraBC = dt.Rows[0]["ImportarZeraBC"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarZeraBC"] : false,
						ImportarBCTotal = dt.Rows[0]["ImportarBCTotal"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBCTotal"] : false,
						ImportarZeraBCServIsento_OutroComTotal = dt.Rows[0]["ImportarZeraBCServIsento_OutroComTotal"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarZeraBCServIsento_OutroComTotal"] : false,
						ImportarBasePISCOFINSSemICMS = dt.Rows[0]["ImportarBasePISCOFINSSemICMS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISCOFINSSemICMS"] : false,
						ImportarBasePISValorZero = dt.Rows[0]["ImportarBasePISValorZero"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISValorZero"] : false,
						ImportarBasePISCOFINSSemFCP = dt.Rows[0]["ImportarBasePISCOFINSSemFCP"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISCOFINSSemFCP"] : false,
						ImportarBaseCOFINSValorZero = dt.Rows[0]["ImportarBaseCOFINSValorZero"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBaseCOFINSValorZero"] : false,
						ImportarBaseIBSCBSSemPISCOFINS = dt.Rows[0]["ImportarBaseIBSCBSSemPISCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBaseIBSCBSSemPISCOFINS"] : false,
						EmitirBasePISCOFINSSemICMS = dt.Rows[0]["EmitirBasePISCOFINSSemICMS"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBasePISCOFINSSemICMS"] : false,
						EmitirBasePISCOFINSSemFCP = dt.Rows[0]["EmitirBasePISCOFINSSemFCP"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBasePISCOFINSSemFCP"] : false,
						EmitirBaseIBSCBSSemPISCOFINS = dt.Rows[0]["EmitirBaseIBSCBSSemPISCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBaseIBSCBSSemPISCOFINS"] : false,
						MunicipioFatoGeradorEmitente = dt.Rows[0]["MunicipioFatoGeradorEmitente"] != DBNull.Value ? (bool)dt.Rows[0]["MunicipioFatoGeradorEmitente"] : false,
						ImportarICMS = dt.Rows[0]["ImportarICMS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarICMS"] : false,
						ImportarICMSCST = dt.Rows[0]["ImportarICMSCST"].ToString(),
						ImportarICMSValor = dt.Rows[0]["ImportarICMSValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarICMSValor"] : 0,
						ImportarPIS = dt.Rows[0]["ImportarPIS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarPIS"] : false,
						ImportarPISCST = dt.Rows[0]["ImportarPISCST"].ToString(),
						ImportarPISValor = dt.Rows[0]["ImportarPISValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarPISValor"] : 0,
						ImportarCOFINS = dt.Rows[0]["ImportarCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarCOFINS"] : false,
						ImportarCOFINSCST = dt.Rows[0]["ImportarCOFINSCST"].ToString(),
						ImportarCOFINSValor = dt.Rows[0]["ImportarCOFINSValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarCOFINSValor"] : 0,
						ImportarFCP = dt.Rows[0]["ImportarFCP"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarFCP"] : false,
						ImportarFCPValor = dt.Rows[0]["ImportarFCPValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarFCPValor"] : 0,
						ImportarIBSCBS = dt.Rows[0]["ImportarIBSCBS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarIBSCBS"] : false,
						ImportarIBSCBSCST = dt.Rows[0]["ImportarIBSCBSCST"].ToString(),
						ImportarIBSCBSClassTrib = dt.Rows[0]["ImportarIBSCBSClassTrib"].ToString(),
						ImportarIBSCBSAliqCBS = dt.Rows[0]["ImportarIBSCBSAliqCBS"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqCBS"] : 0,
						ImportarIBSCBSAliqIBSUF = dt.Rows[0]["ImportarIBSCBSAliqIBSUF"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqIBSUF"] : 0,
						ImportarIBSCBSAliqIBSMun = dt.Rows[0]["ImportarIBSCBSAliqIBSMun"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqIBSMun"] : 0,
						ImportarClassificao = dt.Rows[0]["ImportarClassificao"] != DBNull.Value ? (int)dt.Rows[0]["ImportarClassificao"] : 0,
						ImportarClassificaoCodigo = dt.Rows[0]["ImportarClassificaoCodigo"].ToString()
					};
					return classe;
				}
			}
			return null;
		}

        /// <summary>
        /// Returns the company's configuration and creates it first when the company has none. The
        /// batch inserts a row with only EmpresaID, the current user as CadastroID and 'UTF-8' as
        /// the encoding, then selects it. On the first call for a company, the columns not listed
        /// take whatever the table supplies for them. If the company has more than one row, only
        /// the first returned row is mapped.
        /// </summary>
        public Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 SelectByEmpresaID(long EmpresaID)
		{
			string strSQL = @"
				IF NOT EXISTS (SELECT 1 FROM ConfiguracoesNF62 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID)
				BEGIN
					INSERT INTO ConfiguracoesNF62 (EmpresaID, CadastroID, ImportarCodificacaoArquivo)
					VALUES (@EmpresaID, @CadastroID, @ImportarCodificacaoArquivo)
				END

				SELECT 
					ConfiguracaoNF62ID, GUID, EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, CasasDecimaisQtde, CasasDecimaisValorUnit, ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE,
					ServicoCodUnicoImportar, ServicoCodUnicoSPED, ExtensaoSPED, TipoAmbiente, CadastroID, DataCadastro, PossuiFUSTFUNTTEL,
					ImportarCodificacaoArquivo, ImportarZeraBC, ImportarBCTotal, ImportarZeraBCServIsento_OutroComTotal, ImportarBasePISCOFINSSemICMS,
                    ImportarBasePISValorZero, ImportarBasePISCOFINSSemFCP, ImportarBaseCOFINSValorZero, ImportarBaseIBSCBSSemPISCOFINS, EmitirBasePISCOFINSSemICMS, EmitirBasePISCOFINSSemFCP, EmitirBaseIBSCBSSemPISCOFINS, MunicipioFatoGeradorEmitente,
					ImportarICMS, ImportarICMSCST, ImportarICMSValor, ImportarPIS, ImportarPISCST, ImportarPISValor, ImportarCOFINS, ImportarCOFINSCST, ImportarCOFINSValor,
					ImportarFCP, ImportarFCPValor, ImportarIBSCBS, ImportarIBSCBSCST, ImportarIBSCBSClassTrib, ImportarIBSCBSAliqCBS, ImportarIBSCBSAliqIBSUF, ImportarIBSCBSAliqIBSMun,
                    ImportarClassificao, ImportarClassificaoCodigo 
				FROM ConfiguracoesNF62 WITH (NOLOCK)
				WHERE EmpresaID = @EmpresaID";

			// The IF NOT EXISTS check and the SELECT run as one batch on one command, so the row
			// created by the INSERT branch is returned by the same call.
			_cn.ComandoSQL.CommandText = strSQL;
			// EmpresaID comes from the argument, not from the user, so the caller chooses which
			// company's configuration is read or created.
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            // @CadastroID and @ImportarCodificacaoArquivo are always added but matter only when
            // the INSERT branch runs.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));
            // 'UTF-8' is the encoding a newly created row starts with.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ImportarCodificacaoArquivo", "UTF-8"));

            ErrorComando cRetorno = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref cRetorno);
			// Success, a returned table and at least one row are all required before mapping.
			if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
			{
                // ConfiguracaoNF62ID is unboxed directly to long here, which needs the column to
                // come back as bigint; the other selects parse its text instead. The rest mirrors
                // SelectByGUID. A newly created row stores 'UTF-8', so it reads back as 'UTF-8',
                // not as the 'Normal' fallback.
                Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62
                {
                    ConfiguracaoNF62ID = (long)dt.Rows[0]["ConfiguracaoNF62ID"],
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
					NumeroInicial = (int)dt.Rows[0]["NumeroIncial"],
                    Serie = dt.Rows[0]["Serie"].ToString(),
                    ObservacaoPadrao = dt.Rows[0]["ObservacaoPadrao"].ToString(),
                    CasasDecimaisQtde = (int)dt.Rows[0]["CasasDecimaisQtde"],
                    CasasDecimaisValorUnit = (int)dt.Rows[0]["CasasDecimaisValorUnit"],
                    ModeloImpressao = (int)dt.Rows[0]["ModeloImpressao"],
					FonteImpressao = (int)dt.Rows[0]["FonteImpressao"],
					OrientacaoImpressao = (int)dt.Rows[0]["OrientacaoImpressao"],
					EnviarEmailAutomatico = Convert.ToBoolean(dt.Rows[0]["EnviarEmailAutomatico"]),
					OcultarPeriodoDANFE = (bool)dt.Rows[0]["OcultarPeriodoDANFE"],
					ServicoCodUnicoImportar = (bool)dt.Rows[0]["ServicoCodUnicoImportar"],
					ServicoCodUnicoSPED = (bool)dt.Rows[0]["ServicoCodUnicoSPED"],
					ExtensaoSPED = dt.Rows[0]["ExtensaoSPED"].ToString(),
					TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
					CadastroID = (int)dt.Rows[0]["CadastroID"],
					DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
					PossuiFUSTFUNTTEL = dt.Rows[0]["PossuiFUSTFUNTTEL"] != DBNull.Value ? (bool)dt.Rows[0]["PossuiFUSTFUNTTEL"] : false,
					ImportarCodificacaoArquivo = NormalizeImportarCodificacaoArquivo(dt.Rows[0]["ImportarCodificacaoArquivo"].ToString(), "Normal"),
					ImportarZeraBC = dt.Rows[0]["ImportarZeraBC"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarZeraBC"] : false,
					ImportarBCTotal = dt.Rows[0]["ImportarBCTotal"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBCTotal"] : false,
					ImportarZeraBCServIsento_OutroComTotal = dt.Rows[0]["ImportarZeraBCServIsento_OutroComTotal"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarZeraBCServIsento_OutroComTotal"] : false,
					ImportarBasePISCOFINSSemICMS = dt.Rows[0]["ImportarBasePISCOFINSSemICMS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISCOFINSSemICMS"] : false,
					ImportarBasePISValorZero = dt.Rows[0]["ImportarBasePISValorZero"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISValorZero"] : false,
					ImportarBasePISCOFINSSemFCP = dt.Rows[0]["ImportarBasePISCOFINSSemFCP"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBasePISCOFINSSemFCP"] : false,
					ImportarBaseCOFINSValorZero = dt.Rows[0]["ImportarBaseCOFINSValorZero"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBaseCOFINSValorZero"] : false,
					ImportarBaseIBSCBSSemPISCOFINS = dt.Rows[0]["ImportarBaseIBSCBSSemPISCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarBaseIBSCBSSemPISCOFINS"] : false,
					EmitirBasePISCOFINSSemICMS = dt.Rows[0]["EmitirBasePISCOFINSSemICMS"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBasePISCOFINSSemICMS"] : false,
					EmitirBasePISCOFINSSemFCP = dt.Rows[0]["EmitirBasePISCOFINSSemFCP"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBasePISCOFINSSemFCP"] : false,
					EmitirBaseIBSCBSSemPISCOFINS = dt.Rows[0]["EmitirBaseIBSCBSSemPISCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["EmitirBaseIBSCBSSemPISCOFINS"] : false,
					MunicipioFatoGeradorEmitente = dt.Rows[0]["MunicipioFatoGeradorEmitente"] != DBNull.Value ? (bool)dt.Rows[0]["MunicipioFatoGeradorEmitente"] : false,
					ImportarICMS = dt.Rows[0]["ImportarICMS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarICMS"] : false,
					ImportarICMSCST = dt.Rows[0]["ImportarICMSCST"].ToString(),
					ImportarICMSValor = dt.Rows[0]["ImportarICMSValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarICMSValor"] : 0,
					ImportarPIS = dt.Rows[0]["ImportarPIS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarPIS"] : false,
					ImportarPISCST = dt.Rows[0]["ImportarPISCST"].ToString(),
					ImportarPISValor = dt.Rows[0]["ImportarPISValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarPISValor"] : 0,
					ImportarCOFINS = dt.Rows[0]["ImportarCOFINS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarCOFINS"] : false,
					ImportarCOFINSCST = dt.Rows[0]["ImportarCOFINSCST"].ToString(),
					ImportarCOFINSValor = dt.Rows[0]["ImportarCOFINSValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarCOFINSValor"] : 0,
					ImportarFCP = dt.Rows[0]["ImportarFCP"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarFCP"] : false,
					ImportarFCPValor = dt.Rows[0]["ImportarFCPValor"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarFCPValor"] : 0,
					ImportarIBSCBS = dt.Rows[0]["ImportarIBSCBS"] != DBNull.Value ? (bool)dt.Rows[0]["ImportarIBSCBS"] : false,
					ImportarIBSCBSCST = dt.Rows[0]["ImportarIBSCBSCST"].ToString(),
					ImportarIBSCBSClassTrib = dt.Rows[0]["ImportarIBSCBSClassTrib"].ToString(),
					ImportarIBSCBSAliqCBS = dt.Rows[0]["ImportarIBSCBSAliqCBS"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqCBS"] : 0,
					ImportarIBSCBSAliqIBSUF = dt.Rows[0]["ImportarIBSCBSAliqIBSUF"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqIBSUF"] : 0,
					ImportarIBSCBSAliqIBSMun = dt.Rows[0]["ImportarIBSCBSAliqIBSMun"] != DBNull.Value ? (decimal)dt.Rows[0]["ImportarIBSCBSAliqIBSMun"] : 0,
					ImportarClassificao = dt.Rows[0]["ImportarClassificao"] != DBNull.Value ? (int)dt.Rows[0]["ImportarClassificao"] : 0,
					ImportarClassificaoCodigo = dt.Rows[0]["ImportarClassificaoCodigo"].ToString()
				};
                return classe;
            }
            // Null only when the batch fails or no row comes back from the SELECT.
            return null;
		}


		public List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62> SelectListByXYZ(object XYZ)
		{
            if (_userBO != null)
            {
                string strSQL = string.Format(@"
				SELECT ConfiguracaoNF62ID, GUID, EmpresaID, NumeroIncial, Serie, ObservacaoPadrao, 
				CasasDecimaisQtde, CasasDecimaisValorUnit, ModeloImpressao, FonteImpressao, OrientacaoImpressao, EnviarEmailAutomatico, OcultarPeriodoDANFE, ServicoCodUnicoImportar,
				ServicoCodUnicoSPED, ExtensaoSPED, CadastroID, DataCadastro 
			    FROM ConfiguracoesNF62 WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
                ErrorComando cRetorno = new ErrorComando();
                DataTable dt = _cn.ExecutaSelect(ref cRetorno);
                if (cRetorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62> listClasse = new List<Classes.AcessoDados.Configuracoes.ConfiguracoesNF62>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 classe = new Classes.AcessoDados.Configuracoes.ConfiguracoesNF62
                        {
                            ConfiguracaoNF62ID = long.Parse(dr["ConfiguracaoNF62ID"].ToString()),
                            GUID = (Guid)dr["GUID"],
                            EmpresaID = (int)dr["EmpresaID"],
                            NumeroInicial = (int)dr["NumeroIncial"],
                            Serie = dr["Serie"].ToString(),
                            ObservacaoPadrao = dr["ObservacaoPadrao"].ToString(),
                            CasasDecimaisQtde = (int)dr["CasasDecimaisQtde"],
                            CasasDecimaisValorUnit = (int)dr["CasasDecimaisValorUnit"],
                            ModeloImpressao = (int)dr["ModeloImpressao"],
                            FonteImpressao = (int)dr["FonteImpressao"],
                            OrientacaoImpressao = (int)dr["OrientacaoImpressao"],
                            EnviarEmailAutomatico = Convert.ToBoolean(dr["EnviarEmailAutomatico"]),
                            OcultarPeriodoDANFE = (bool)dr["OcultarPeriodoDANFE"],
                            ServicoCodUnicoImportar = (bool)dr["ServicoCodUnicoImportar"],
                            ServicoCodUnicoSPED = (bool)dr["ServicoCodUnicoSPED"],
                            ExtensaoSPED = dr["ExtensaoSPED"].ToString(),
                            CadastroID = (int)dr["CadastroID"],
                            DataCadastro = (DateTime)dr["DataCadastro"]
                        };

                        listClasse.Add(classe);
                    }

                    return listClasse;
                }
            }
            return null;
		}

		#region [ LOGS ]

		/// <summary>
		/// Fixed message with no field values, for example 'Configurações de Notas Fiscais Modelo
		/// 62 excluída.'; Delete writes it only after a row was removed.
		/// </summary>
		private string getLogDelete()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " excluída.");

			return sb.ToString();
		}

		/// <summary>
		/// Fixed message such as 'Configurações de Notas Fiscais Modelo 62 inserida.'; Insert
		/// writes it only after the OUTPUT row came back.
		/// </summary>
		private string getLogInsert()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(strItem + " inserida.");

			return sb.ToString();
		}

		/// <summary>
		/// Builds one line, ending in a newline, for each compared field whose value differs
		/// between OLD and NEW. A header is prefixed only when at least one line was produced, so
		/// an unchanged configuration yields an empty string. Fields without a comparison here
		/// never appear in the log, whatever their change.
		/// </summary>
		private string getLogUpdate(Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 OLD, Classes.AcessoDados.Configuracoes.ConfiguracoesNF62 NEW)
		{
			StringBuilder sb = new StringBuilder();

			if (OLD.TipoAmbiente != NEW.TipoAmbiente)
			{
				// Example: TipoAmbiente changed from 1 to 2 gives "TipoAmbiente do configurações
				// de notas fiscais modelo 62 alterado de '1' para '2'." followed by a newline.
				sb.Append("TipoAmbiente do " + strItem.ToLower() + " alterado de '" + OLD.TipoAmbiente.ToString() + "' para '" + NEW.TipoAmbiente.ToString() + "'." + "\n");
			}

            if (OLD.NumeroInicial != NEW.NumeroInicial)
            {
                // The label keeps the NumeroIncial spelling of the column although the property is
                // NumeroInicial.
                sb.Append("NumeroIncial do " + strItem.ToLower() + " alterado de '" + OLD.NumeroInicial.ToString() + "' para '" + NEW.NumeroInicial.ToString() + "'." + "\n");
            }
            // Strings are compared with ==, which is ordinal and case-sensitive. So 'a' against
            // 'A' is logged as a change, and so is null on one side with an empty string on the
            // other.
            if (OLD.Serie != NEW.Serie)
            {
                sb.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie + "' para '" + NEW.Serie + "'." + "\n");
            }
            if (OLD.ObservacaoPadrao != NEW.ObservacaoPadrao)
            {
                sb.Append("ObservacaoPadrao do " + strItem.ToLower() + " alterado de '" + OLD.ObservacaoPadrao + "' para '" + NEW.ObservacaoPadrao + "'." + "\n");
            }
            if (OLD.CasasDecimaisQtde != NEW.CasasDecimaisQtde)
            {
                sb.Append("CasasDecimaisQtde do " + strItem.ToLower() + " alterado de '" + OLD.CasasDecimaisQtde.ToString() + "' para '" + NEW.CasasDecimaisQtde.ToString() + "'." + "\n");
            }
            if (OLD.CasasDecimaisValorUnit != NEW.CasasDecimaisValorUnit)
            {
                sb.Append("CasasDecimaisValorUnit do " + strItem.ToLower() + " alterado de '" + OLD.CasasDecimaisValorUnit.ToString() + "' para '" + NEW.CasasDecimaisValorUnit.ToString() + "'." + "\n");
            }
            if (OLD.ModeloImpressao != NEW.ModeloImpressao)
            {
                sb.Append("ModeloImpressao do " + strItem.ToLower() + " alterado de '" + OLD.ModeloImpressao.ToString() + "' para '" + NEW.ModeloImpressao.ToString() + "'." + "\n");
            }
            if (OLD.FonteImpressao != NEW.FonteImpressao)
            {
                sb.Append("FonteImpressao do " + strItem.ToLower() + " alterado de '" + OLD.FonteImpressao.ToString() + "' para '" + NEW.FonteImpressao.ToString() + "'." + "\n");
            }
			if (OLD.EnviarEmailAutomatico != NEW.EnviarEmailAutomatico)
			{
				// This field and OcultarPeriodoDANFE are shown as words, Ativado/Desativado and
				// Sim/Não. The other boolean fields print bool.ToString, that is 'True' or
				// 'False'.
				sb.Append("Envio automático de e-mail alterado de '" + (OLD.EnviarEmailAutomatico ? "Ativado" : "Desativado") + "' para '" + (NEW.EnviarEmailAutomatico ? "Ativado" : "Desativado") + "'." + "\n");
			}
			// Uses a Portuguese label and the feminine 'alterada' instead of the field name,
			// unlike the neighbouring lines.
			if (OLD.OrientacaoImpressao != NEW.OrientacaoImpressao)
			{
				sb.Append("Orientação da impressão do " + strItem.ToLower() + " alterada de '" + OLD.OrientacaoImpressao.ToString() + "' para '" + NEW.OrientacaoImpressao.ToString() + "'." + "\n");
			}
			if (OLD.OcultarPeriodoDANFE != NEW.OcultarPeriodoDANFE)
			{
				sb.Append($"Ocultar período no DANFE alterado de '{(OLD.OcultarPeriodoDANFE ? "Sim" : "Não")}' para '{(NEW.OcultarPeriodoDANFE ? "Sim" : "Não")}'." + "\n");
			}
			if (OLD.ServicoCodUnicoImportar != NEW.ServicoCodUnicoImportar)
			{
				sb.Append("ServicoCodUnicoImportar do " + strItem.ToLower() + " alterado de '" + OLD.ServicoCodUnicoImportar.ToString() + "' para '" + NEW.ServicoCodUnicoImportar.ToString() + "'." + "\n");
			}
            if (OLD.ServicoCodUnicoSPED != NEW.ServicoCodUnicoSPED)
            {
                sb.Append("ServicoCodUnicoSPED do " + strItem.ToLower() + " alterado de '" + OLD.ServicoCodUnicoSPED.ToString() + "' para '" + NEW.ServicoCodUnicoSPED.ToString() + "'." + "\n");
            }
            if (OLD.ExtensaoSPED != NEW.ExtensaoSPED)
            {
                sb.Append("ExtensaoSPED do " + strItem.ToLower() + " alterado de '" + OLD.ExtensaoSPED + "' para '" + NEW.ExtensaoSPED + "'." + "\n");
            }
            // Both sides are already normalized to 'UTF-8' or 'Normal' by SelectByGUID and Update,
            // so two spellings of the same choice produce no line.
            if (OLD.ImportarCodificacaoArquivo != NEW.ImportarCodificacaoArquivo)
            {
                sb.Append("ImportarCodificacaoArquivo do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCodificacaoArquivo + "' para '" + NEW.ImportarCodificacaoArquivo + "'." + "\n");
            }
            if (OLD.ImportarZeraBCServIsento_OutroComTotal != NEW.ImportarZeraBCServIsento_OutroComTotal)
            {
                sb.Append("ImportarZeraBCServIsento_OutroComTotal do " + strItem.ToLower() + " alterado de '" + OLD.ImportarZeraBCServIsento_OutroComTotal.ToString() + "' para '" + NEW.ImportarZeraBCServIsento_OutroComTotal.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBCTotal != NEW.ImportarBCTotal)
            {
                sb.Append("ImportarBCTotal do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBCTotal.ToString() + "' para '" + NEW.ImportarBCTotal.ToString() + "'." + "\n");
            }
            if (OLD.ImportarZeraBC != NEW.ImportarZeraBC)
            {
                sb.Append("ImportarZeraBC do " + strItem.ToLower() + " alterado de '" + OLD.ImportarZeraBC.ToString() + "' para '" + NEW.ImportarZeraBC.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBasePISCOFINSSemICMS != NEW.ImportarBasePISCOFINSSemICMS)
            {
                sb.Append("ImportarBasePISCOFINSSemICMS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBasePISCOFINSSemICMS.ToString() + "' para '" + NEW.ImportarBasePISCOFINSSemICMS.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBasePISValorZero != NEW.ImportarBasePISValorZero)
            {
                sb.Append("ImportarBasePISValorZero do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBasePISValorZero.ToString() + "' para '" + NEW.ImportarBasePISValorZero.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBasePISCOFINSSemFCP != NEW.ImportarBasePISCOFINSSemFCP)
            {
                sb.Append("ImportarBasePISCOFINSSemFCP do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBasePISCOFINSSemFCP.ToString() + "' para '" + NEW.ImportarBasePISCOFINSSemFCP.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBaseCOFINSValorZero != NEW.ImportarBaseCOFINSValorZero)
            {
                sb.Append("ImportarBaseCOFINSValorZero do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBaseCOFINSValorZero.ToString() + "' para '" + NEW.ImportarBaseCOFINSValorZero.ToString() + "'." + "\n");
            }
            if (OLD.ImportarBaseIBSCBSSemPISCOFINS != NEW.ImportarBaseIBSCBSSemPISCOFINS)
            {
                sb.Append("ImportarBaseIBSCBSSemPISCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarBaseIBSCBSSemPISCOFINS.ToString() + "' para '" + NEW.ImportarBaseIBSCBSSemPISCOFINS.ToString() + "'." + "\n");
            }
            if (OLD.EmitirBasePISCOFINSSemICMS != NEW.EmitirBasePISCOFINSSemICMS)
            {
                sb.Append("EmitirBasePISCOFINSSemICMS do " + strItem.ToLower() + " alterado de '" + OLD.EmitirBasePISCOFINSSemICMS.ToString() + "' para '" + NEW.EmitirBasePISCOFINSSemICMS.ToString() + "'." + "\n");
            }
            if (OLD.EmitirBasePISCOFINSSemFCP != NEW.EmitirBasePISCOFINSSemFCP)
            {
                sb.Append("EmitirBasePISCOFINSSemFCP do " + strItem.ToLower() + " alterado de '" + OLD.EmitirBasePISCOFINSSemFCP.ToString() + "' para '" + NEW.EmitirBasePISCOFINSSemFCP.ToString() + "'." + "\n");
            }
            if (OLD.EmitirBaseIBSCBSSemPISCOFINS != NEW.EmitirBaseIBSCBSSemPISCOFINS)
            {
                sb.Append("EmitirBaseIBSCBSSemPISCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.EmitirBaseIBSCBSSemPISCOFINS.ToString() + "' para '" + NEW.EmitirBaseIBSCBSSemPISCOFINS.ToString() + "'." + "\n");
            }
            if (OLD.MunicipioFatoGeradorEmitente != NEW.MunicipioFatoGeradorEmitente)
            {
                sb.Append("MunicipioFatoGeradorEmitente do " + strItem.ToLower() + " alterado de '" + OLD.MunicipioFatoGeradorEmitente.ToString() + "' para '" + NEW.MunicipioFatoGeradorEmitente.ToString() + "'." + "\n");
            }
            if (OLD.ImportarICMS != NEW.ImportarICMS)
            {
                sb.Append("ImportarICMS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarICMS.ToString() + "' para '" + NEW.ImportarICMS.ToString() + "'." + "\n");
            }
            // OLD's CST comes from ToString on the stored column, so a NULL stored value compares
            // as an empty string.
            if (OLD.ImportarICMSCST != NEW.ImportarICMSCST)
            {
                sb.Append("ImportarICMSCST do " + strItem.ToLower() + " alterado de '" + OLD.ImportarICMSCST + "' para '" + NEW.ImportarICMSCST + "'." + "\n");
            }
            // Decimal amounts print through decimal.ToString under the current culture, so 12.5
            // can appear as '12,5' or '12.5' depending on the thread's culture.
            if (OLD.ImportarICMSValor != NEW.ImportarICMSValor)
            {
                sb.Append("ImportarICMSValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarICMSValor.ToString() + "' para '" + NEW.ImportarICMSValor.ToString() + "'." + "\n");
            }
            if (OLD.ImportarPIS != NEW.ImportarPIS)
            {
                sb.Append("ImportarPIS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarPIS.ToString() + "' para '" + NEW.ImportarPIS.ToString() + "'." + "\n");
            }
            if (OLD.ImportarPISValor != NEW.ImportarPISValor)
            {
                sb.Append("ImportarPISValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarPISValor.ToString() + "' para '" + NEW.ImportarPISValor.ToString() + "'." + "\n");
            }
            if (OLD.ImportarPISCST != NEW.ImportarPISCST)
            {
                sb.Append("ImportarPISCST do " + strItem.ToLower() + " alterado de '" + OLD.ImportarPISCST + "' para '" + NEW.ImportarPISCST + "'." + "\n");
            }
            if (OLD.ImportarCOFINS != NEW.ImportarCOFINS)
            {
                sb.Append("ImportarCOFINS do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCOFINS.ToString() + "' para '" + NEW.ImportarCOFINS.ToString() + "'." + "\n");
            }
            if (OLD.ImportarCOFINSValor != NEW.ImportarCOFINSValor)
            {
                sb.Append("ImportarCOFINSValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCOFINSValor.ToString() + "' para '" + NEW.ImportarCOFINSValor.ToString() + "'." + "\n");
            }
            if (OLD.ImportarCOFINSCST != NEW.ImportarCOFINSCST)
            {
                sb.Append("ImportarCOFINSCST do " + strItem.ToLower() + " alterado de '" + OLD.ImportarCOFINSCST + "' para '" + NEW.ImportarCOFINSCST + "'." + "\n");
            }
            if (OLD.ImportarClassificao != NEW.ImportarClassificao)
            {
                sb.Append("ImportarClassificao do " + strItem.ToLower() + " alterado de '" + OLD.ImportarClassificao.ToString() + "' para '" + NEW.ImportarClassificao.ToString() + "'." + "\n");
            }
            if (OLD.ImportarClassificaoCodigo != NEW.ImportarClassificaoCodigo)
            {
                sb.Append("ImportarClassificaoCodigo do " + strItem.ToLower() + " alterado de '" + OLD.ImportarClassificaoCodigo + "' para '" + NEW.ImportarClassificaoCodigo + "'." + "\n");
            }
            if (OLD.ImportarFCP != NEW.ImportarFCP)
            {
                sb.Append("ImportarFCP do " + strItem.ToLower() + " alterado de '" + OLD.ImportarFCP.ToString() + "' para '" + NEW.ImportarFCP.ToString() + "'." + "\n");
            }
            if (OLD.ImportarFCPValor != NEW.ImportarFCPValor)
            {
                sb.Append("ImportarFCPValor do " + strItem.ToLower() + " alterado de '" + OLD.ImportarFCPValor.ToString() + "' para '" + NEW.ImportarFCPValor.ToString() + "'." + "\n");
            }
            if (OLD.PossuiFUSTFUNTTEL != NEW.PossuiFUSTFUNTTEL)
            {
                sb.Append("PossuiFUSTFUNTTEL do " + strItem.ToLower() + " alterado de '" + OLD.PossuiFUSTFUNTTEL.ToString() + "' para '" + NEW.PossuiFUSTFUNTTEL.ToString() + "'." + "\n");
            }
			// The header goes in at position 0, so the final text reads 'Configurações de Notas
			// Fiscais Modelo 62 alterada:' followed by the change lines.
			if (sb.ToString() != "")
			{
				sb.Insert(0, strItem + " alterada:\n");
			}
			// With no changes this is an empty string, and Update still stores it as the log
			// message whenever the row was updated.
			return sb.ToString();
		}

		#endregion
	}
}
