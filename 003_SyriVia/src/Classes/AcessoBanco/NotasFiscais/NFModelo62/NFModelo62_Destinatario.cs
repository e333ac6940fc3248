/*
 * Reads and writes rows of the NFModelo62_Destinatario table, turning DataRows into
 * DestinatarioDados objects and turning those objects back into SqlParameters. Insert, Update and
 * UpdateNF62 first pass the object through NormalizeForPersistence, which rewrites its text fields
 * in place. They then run one parameterized statement on the instance's Connection and, when the
 * statement succeeds or changes rows, add an audit entry through AcessoBanco.Logs, built by the
 * getLog helpers. Delete and the updates read the current row first with SelectByGUID or
 * SelectByID, so the log can name the record and show its old values. Separate methods fill
 * Codigo_Mun and set the MunicipioVerificado flag by matching unverified rows in SQL. Those
 * municipality methods run without a UsuarioBO; every other public method returns null or a failed
 * ErrorComando when the UsuarioBO is missing.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using DestinatarioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    /// <summary>
    /// Data-access class for destinatário rows. It pairs with the data class of the same name,
    /// imported here under the alias DestinatarioDados so the two types can be told apart.
    /// </summary>
    public class NFModelo62_Destinatario
    {
        /// <summary>
        /// One Connection is created per instance. Every method writes its CommandText and adds its
        /// parameters to this same _cn.ComandoSQL, so all calls on one instance share that command
        /// object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Holds the ID of the last row this instance inserted. Insert resets it to 0 before
        /// executing, so it stays 0 when the insert fails or returns no ID.
        /// </summary>
        private long _iD; public long _ID { get { return _iD; } set { _iD = value; } }
        /// <summary>
        /// Supplies EmpresaID, which filters the company-scoped selects, and UserID, which is
        /// written as CadastroID and used in audit logs. Most public methods check it for null
        /// before doing anything.
        /// </summary>
        private BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Label placed at the start of every audit message. getLogUpdate lowercases it inside its
        /// per-field lines, giving "nfmodelo62_destinatario".
        /// </summary>
        private string strItem = "NFModelo62_Destinatario";

        /// <summary>
        /// userBO may be omitted. The instance can then still run the four
        /// municipality-verification methods, but the CRUD and select methods return their null or
        /// failure results.
        /// </summary>
        public NFModelo62_Destinatario(BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Base step shared by most field normalizers. Null becomes an empty string before it
        /// reaches Utils.TiraEspacosInicialFinal, so the helper never receives null. The result is
        /// then cut to maxLength characters.
        /// </summary>
        private static string NormalizeText(string value, int maxLength)
        {
            string normalized = Utils.TiraEspacosInicialFinal(value ?? string.Empty);

            // A maxLength of zero or less turns truncation off. Otherwise only the first maxLength
            // characters are kept. For example, "ABCDE" with maxLength 3 becomes "ABC", and "AB"
            // with maxLength 3 is left alone.
            if (maxLength > 0 && normalized.Length > maxLength)
            {
                normalized = normalized.Substring(0, maxLength);
            }

            return normalized;
        }

        /// <summary>
        /// Upper-casing happens after truncation, and ToUpperInvariant does not depend on the
        /// thread culture. For example, "sp" with maxLength 2 is stored as "SP". This is used for
        /// the two state fields, UF and UFTerminalPrincipal.
        /// </summary>
        private static string NormalizeUpperText(string value, int maxLength)
        {
            return NormalizeText(value, maxLength).ToUpperInvariant();
        }

        /// <summary>
        /// Runs the value through Utils.FiltraNumeros before the shared trim and truncation. Null
        /// is replaced by an empty string first, so the filter never sees null. Used for CEP and
        /// Telefone.
        /// </summary>
        private static string NormalizeDigits(string value, int maxLength)
        {
            return NormalizeText(Utils.FiltraNumeros(value ?? string.Empty), maxLength);
        }

        private static string NormalizeContractNumber(string value, int maxLength)
        {
            return Utils.NormalizaNumeroContrato(value, maxLength);
        }

        /// <summary>
        /// Same pipeline as NormalizeDigits (Utils.FiltraNumeros, then NormalizeText), kept as its
        /// own name for the CNPJCPF field.
        /// </summary>
        private static string NormalizeDocument(string value, int maxLength)
        {
            return NormalizeText(Utils.FiltraNumeros(value ?? string.Empty), maxLength);
        }

        /// <summary>
        /// Removes the four separator characters '-', '.', '/' and space before the shared
        /// normalization. For example, "12.345/678-9" becomes "123456789" and is then truncated to
        /// maxLength.
        /// </summary>
        private static string NormalizeRegistration(string value, int maxLength)
        {
            return NormalizeText((value ?? string.Empty).Replace("-", "").Replace(".", "").Replace("/", "").Replace(" ", ""), maxLength);
        }

        /// <summary>
        /// Blank or null input returns an empty string, never null, so a cleared email is stored as
        /// an empty value.
        /// </summary>
        private static string NormalizeEmailList(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Commas are first turned into semicolons so that both separators split the same way.
            // Empty pieces are dropped, each piece is normalized up to 254 characters, and blank
            // pieces are removed. Only the first two remaining addresses are joined back with ';'.
            // For example, "a@x;;b@y,c@z" splits into three entries, and only the entries from
            // "a@x" and "b@y" are kept.
            string normalized = string.Join(";", value
                .Replace(",", ";")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => NormalizeText(email, 254))
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .Take(2)
                .ToArray());

            // The joined list is truncated again as a whole. With the caller's limit of 60, a
            // second address can be cut part-way through.
            return NormalizeText(normalized, maxLength);
        }

        /// <summary>
        /// Maps 0 to null and leaves every other value, including null, unchanged. The writers then
        /// send null as DBNull, so 0 is never stored.
        /// </summary>
        private static int? NormalizeIndicadorIE(int? indicadorIE)
        {
            return indicadorIE == 0 ? null : indicadorIE;
        }

        /// <summary>
        /// Rewrites the object's fields in place, so the caller's instance carries the normalized
        /// values after Insert or Update returns. A null object is ignored without error. Numeric
        /// codes, TipoAssinante, TipoUtilizacao, the contract dates and NotaFiscalID are not
        /// touched.
        /// </summary>
        private static void NormalizeForPersistence(DestinatarioDados classe)
        {
            if (classe == null)
            {
                return;
            }

            // Each limit below caps the string before it is bound as a parameter. For example,
            // CNPJCPF keeps at most 20 characters after filtering and UF keeps 2.
            classe.IndicadorIE = NormalizeIndicadorIE(classe.IndicadorIE);
            // Some fields get digit or separator filtering, others only the shared trim and
            // truncation. CNAE, for instance, goes through plain NormalizeText with a 7-character
            // cap.
            classe.CNPJCPF = NormalizeDocument(classe.CNPJCPF, 20);
            classe.Razao = NormalizeText(classe.Razao, 60);
            classe.NomeFantasia = NormalizeText(classe.NomeFantasia, 60);
            classe.IE = NormalizeText(classe.IE, 15);
            classe.IEST = NormalizeText(classe.IEST, 15);
            classe.IM = NormalizeRegistration(classe.IM, 15);
            classe.CNAE = NormalizeText(classe.CNAE, 7);
            classe.Logradouro = NormalizeText(classe.Logradouro, 60);
            classe.Numero = NormalizeText(classe.Numero, 60);
            classe.Complemento = NormalizeText(classe.Complemento, 60);
            classe.Bairro = NormalizeText(classe.Bairro, 60);
            classe.Municipio = NormalizeText(classe.Municipio, 60);
            classe.UF = NormalizeUpperText(classe.UF, 2);
            classe.CEP = NormalizeDigits(classe.CEP, 10);
            classe.Pais = NormalizeText(classe.Pais, 60);
            classe.Telefone = NormalizeDigits(classe.Telefone, 35);
            // Email goes through the list normalizer: at most two addresses, separated by ';', and
            // at most 60 characters overall.
            classe.Email = NormalizeEmailList(classe.Email, 60);
            classe.idEstrangeiro = NormalizeText(classe.idEstrangeiro, 20);
            classe.CodigoConsumidor = NormalizeText(classe.CodigoConsumidor, 15);
            // The contract number is handed entirely to Utils.NormalizaNumeroContrato with a
            // 20-character limit. Unlike the other fields, it does not get the null-to-empty step
            // here.
            classe.NumContrato = NormalizeContractNumber(classe.NumContrato, 20);
            classe.NumTerminalPrincipal = NormalizeText(classe.NumTerminalPrincipal, 12);
            classe.UFTerminalPrincipal = NormalizeUpperText(classe.UFTerminalPrincipal, 2);
        }

        /// <summary>
        /// Deletes by GUID only when a UsuarioBO is present. Without one it returns LinhasAfetadas
        /// -1, Success false and a message, and nothing is executed.
        /// </summary>
        public ErrorComando Delete(System.Guid GUID)
        {
            if (_userBO != null)
            {
                // The row must be read before the DELETE runs, because afterwards it no longer
                // exists. Its Razao names the record in the log text and its ID is stored as
                // IDTabela.
                var classe = SelectByGUID(GUID);
                var LogClasse = getLogDelete(classe?.Razao);

                // "@GUID = GUID" is the same comparison as "GUID = @GUID". The GUID is passed as a
                // parameter and is never concatenated into the SQL.
                var strSQL = string.Format(@"DELETE FROM NFModelo62_Destinatario WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                var retorno = _cn.ExecutaComando();

                // An audit entry is written only when at least one row was deleted. A GUID that
                // matches nothing leaves no log.
                if (retorno.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is discarded by the empty catch. The
                    // delete result returned to the caller is therefore the same whether or not
                    // logging worked.
                    try
                    {
                        var _Logs = new AcessoBanco.Logs();
                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        objLog.IDTabela = classe.ID;
                        objLog.Tabela = "NFModelo62_Destinatario";
                        objLog.Tela = "NFModelo62_Destinatario";
                        objLog.Log = LogClasse;
                        var ret = _Logs.Insert(objLog);
                    }
                    catch { }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a row and reads back its generated ID. preservarTerminalNulo lets a caller keep
        /// NumTerminalPrincipal and UFTerminalPrincipal as database NULL instead of the normalized
        /// value.
        /// </summary>
        public ErrorComando Insert(DestinatarioDados classe, bool preservarTerminalNulo = false)
        {
            if (_userBO != null)
            {
                // Null-ness has to be captured before NormalizeForPersistence runs, because
                // normalization feeds null in as an empty string. After that step the original
                // null can no longer be detected.
                bool terminalPrincipalOriginalNulo = classe?.NumTerminalPrincipal == null;
                bool ufTerminalPrincipalOriginalNulo = classe?.UFTerminalPrincipal == null;
                // The log text is built after normalization, so it names the record by the Razao
                // value that will actually be stored.
                NormalizeForPersistence(classe);
                var LogClasse = getLogInsert(classe.Razao);

                // OUTPUT INSERTED.ID makes the INSERT return a one-row result holding the new
                // identity. That is why the command runs through ExecutaSelect rather than
                // ExecutaComando.
                var strSQL = @"INSERT INTO NFModelo62_Destinatario
									(NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, idEstrangeiro, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal, CadastroID) 
									OUTPUT INSERTED.ID
									VALUES 
									(@NotaFiscalID, @CNPJCPF, @Razao, @NomeFantasia, @IndicadorIE, @IE, @IEST, @IM, @CNAE, @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP, @Codigo_Pais, @Pais, @Telefone, @Email, @idEstrangeiro, @CodigoConsumidor, @TipoAssinante, @TipoUtilizacao, @NumContrato, @InicioContrato, @FimContrato, @NumTerminalPrincipal, @UFTerminalPrincipal, @CadastroID)";

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                // IndicadorIE is null when it was null or 0 (see NormalizeIndicadorIE), and
                // DBNull.Value is sent in that case so the column receives SQL NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)DBNull.Value));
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
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@idEstrangeiro", classe.idEstrangeiro ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoConsumidor", classe.CodigoConsumidor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumContrato", classe.NumContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InicioContrato", classe.InicioContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FimContrato", classe.FimContrato));
                // DBNull is sent only when both conditions hold: the caller asked to preserve
                // nulls, and the field was null on entry. For example, with preservarTerminalNulo
                // false, a null NumTerminalPrincipal is stored as its normalized string. With
                // true, it stays NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumTerminalPrincipal", preservarTerminalNulo && terminalPrincipalOriginalNulo ? (object)DBNull.Value : classe.NumTerminalPrincipal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UFTerminalPrincipal", preservarTerminalNulo && ufTerminalPrincipalOriginalNulo ? (object)DBNull.Value : classe.UFTerminalPrincipal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

                // Resetting _iD here ensures that _ID reports 0 after a failed insert, instead of
                // keeping an ID from an earlier call on the same instance.
                this._iD = 0;
                var retorno = new ErrorComando();
                // ExecutaSelect reports failure through retorno. The returned table is only used
                // when Success is true and it holds a row.
                var dt = _cn.ExecutaSelect(ref retorno);
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The ID is parsed from its string form, so any integer column type fits in
                    // long. It is copied to _ID and to the caller's object, so the caller can use
                    // classe.ID right away.
                    this._iD = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());

                    // Logging is attempted only after an ID came back, and any logging exception
                    // is discarded, just as in Delete.
                    try
                    {
                        var _Logs = new AcessoBanco.Logs();
                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        objLog.IDTabela = classe.ID;
                        objLog.Tabela = "NFModelo62_Destinatario";
                        objLog.Tela = "NFModelo62_Destinatario";
                        objLog.Log = LogClasse;
                        var ret = _Logs.Insert(objLog);
                    }
                    catch { }
                }
                else if (retorno.Success)
                {
                    retorno.LinhasAfetadas = -1;
                    retorno.Success = false;
                    retorno.Mensagem = "O insert do destinatário da NFCom não retornou o ID gerado.";
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Updates one row by ID. The SET list leaves NotaFiscalID, CNAE, idEstrangeiro,
        /// FimContrato, NumTerminalPrincipal and UFTerminalPrincipal out, so those columns keep
        /// their stored values.
        /// </summary>
        public ErrorComando Update(DestinatarioDados classe)
        {
            if (_userBO != null)
            {
                // Normalizing before reading the old row means the log diff compares the stored
                // values with the values that are about to be written, not with the raw input.
                NormalizeForPersistence(classe);
                // When no row has this ID (or the read fails), objOld is null and the log text
                // falls back to an empty string.
                var objOld = SelectByID(classe.ID);
                var LogClasse = objOld != null ? getLogUpdate(objOld, classe) : "";

                // CNAE and the last three columns sit inside SQL block comments, so the parameters
                // bound below match only the columns that are actually set, plus @ID.
                var strSQL = string.Format(@"
						UPDATE NFModelo62_Destinatario SET 
						CNPJCPF = @CNPJCPF, 
						Razao = @Razao, 
						NomeFantasia = @NomeFantasia, 
						IndicadorIE = @IndicadorIE, 
						IE = @IE, 
						IEST = @IEST, 
						IM = @IM, 
						/*CNAE = @CNAE,*/ 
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
						Email = @Email, 
						CodigoConsumidor = @CodigoConsumidor, 
						TipoAssinante = @TipoAssinante, 
						TipoUtilizacao = @TipoUtilizacao, 
						NumContrato = @NumContrato, 
						InicioContrato = @InicioContrato
						/*FimContrato = @FimContrato, 
						NumTerminalPrincipal = @NumTerminalPrincipal,
						UFTerminalPrincipal = @UFTerminalPrincipal*/
						WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)DBNull.Value));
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
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoConsumidor", classe.CodigoConsumidor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumContrato", classe.NumContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InicioContrato", classe.InicioContrato));

                // ExecutaComando returns the affected-row count, and that count alone decides
                // whether an audit entry is written.
                var retorno = _cn.ExecutaComando();

                // With zero affected rows, for example an ID that does not exist, nothing is
                // logged and the result is returned unchanged.
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _Logs = new AcessoBanco.Logs();
                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        objLog.IDTabela = objOld.ID;
                        objLog.Tabela = "NFModelo62_Destinatario";
                        objLog.Tela = "NFModelo62_Destinatario";
                        objLog.Log = LogClasse;
                        var ret = _Logs.Insert(objLog);
                    }
                    catch { }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// A second update variant with a different column set. It leaves NomeFantasia, IEST, CNAE,
        /// NotaFiscalID and the terminal columns untouched, but it also writes idEstrangeiro and
        /// FimContrato, which Update does not. Its null-user message is the same as Update's.
        /// </summary>
        public ErrorComando UpdateNF62(DestinatarioDados classe)
        {
            if (_userBO != null)
            {
                NormalizeForPersistence(classe);
                var objOld = SelectByID(classe.ID);
                var LogClasse = objOld != null ? getLogUpdate(objOld, classe) : "";

                // Compared with Update, the SET list here drops NomeFantasia and IEST and adds
                // idEstrangeiro and FimContrato. The parameters below follow exactly this list.
                var strSQL = string.Format(@"
						UPDATE NFModelo62_Destinatario SET 
						CNPJCPF = @CNPJCPF, 
						Razao = @Razao, 
						IndicadorIE = @IndicadorIE, 
						IE = @IE, 
						IM = @IM, 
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
						Email = @Email, 
						idEstrangeiro = @idEstrangeiro,
						CodigoConsumidor = @CodigoConsumidor,
						TipoAssinante = @TipoAssinante, 
						TipoUtilizacao = @TipoUtilizacao, 
						NumContrato = @NumContrato, 
						InicioContrato = @InicioContrato,
                        FimContrato = @FimContrato
						WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", classe.Razao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", classe.IE));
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
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
                // idEstrangeiro and CodigoConsumidor fall back to an empty string, so a null on
                // the object is stored as '' rather than being passed as a null parameter value.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@idEstrangeiro", classe.idEstrangeiro ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoConsumidor", classe.CodigoConsumidor ?? string.Empty));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumContrato", classe.NumContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InicioContrato", classe.InicioContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FimContrato", classe.FimContrato));

                var retorno = _cn.ExecutaComando();

                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        var _Logs = new AcessoBanco.Logs();
                        var objLog = new AcessoDados.Logs();
                        objLog.EmpresaID = _userBO.EmpresaID.Value;
                        objLog.CadastroID = _userBO.UserID.Value;
                        objLog.IDTabela = objOld.ID;
                        objLog.Tabela = "NFModelo62_Destinatario";
                        objLog.Tela = "NFModelo62_Destinatario";
                        objLog.Log = LogClasse;
                        var ret = _Logs.Insert(objLog);
                    }
                    catch { }
                }

                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Lists rows still waiting for municipality verification. It needs no UsuarioBO and
        /// applies no EmpresaID filter, so it covers every company.
        /// </summary>
        public List<DestinatarioDados> SelectByVerificaMunicipio()
        {
            // Only four columns are read, and the DestinatarioDados objects are filled with just
            // those fields. NOLOCK lets the read proceed without waiting for locks held by
            // concurrent writers.
            string strSQL = @"
                SELECT NotaFiscalID, Municipio, UF, Codigo_Mun
                  FROM NFModelo62_Destinatario WITH (NOLOCK)
                 WHERE MunicipioVerificado = 0
                 ORDER BY NotaFiscalID";

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = strSQL;

            ErrorComando retorno = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref retorno);

            // Failure and an empty result both return an empty list rather than null. Callers can
            // therefore iterate the result without a null check.
            if (!retorno.Success || dt == null || dt.Rows.Count == 0)
            {
                return new List<DestinatarioDados>();
            }

            var lista = new List<DestinatarioDados>();
            foreach (DataRow item in dt.Rows)
            {
                // A NULL Codigo_Mun reads as DBNull, whose ToString() is "", and is mapped to 0.
                // Any other value is cast directly to int, which requires the column to come back
                // as an int.
                lista.Add(new DestinatarioDados
                {
                    NotaFiscalID = long.Parse(item["NotaFiscalID"].ToString()),
                    Municipio = item["Municipio"].ToString(),
                    UF = item["UF"].ToString(),
                    Codigo_Mun = item["Codigo_Mun"].ToString() == "" ? 0 : (int)item["Codigo_Mun"],
                });
            }
            return lista;
        }

        /// <summary>
        /// Writes a municipality name and code to every row of the given nota fiscal. It returns
        /// true when at least one row changed.
        /// </summary>
        public bool Update_VerificaMunicipio(long NotaFiscalID, string Municipio, string Codigo_Mun)
        {
            // Blank or non-numeric text leaves the code at 0, because a failed TryParse writes 0
            // as well. For example, "abc" gives 0, while "123" gives 123.
            int codigoMunicipio = 0;
            if (!string.IsNullOrWhiteSpace(Codigo_Mun))
            {
                int.TryParse(Codigo_Mun, out codigoMunicipio);
            }

            // Municipio and Codigo_Mun are always overwritten, even when the code is 0. The
            // verified flag is set to 1 only for a positive code, and otherwise keeps its current
            // value. So "123" marks the rows verified, while "abc" stores 0 and leaves them
            // pending.
            string strSQL = @"
                UPDATE NFModelo62_Destinatario
                   SET Municipio = @Municipio,
                       Codigo_Mun = @Codigo_Mun,
                       MunicipioVerificado = CASE WHEN @Codigo_Mun > 0 THEN 1 ELSE MunicipioVerificado END
                 WHERE NotaFiscalID = @NotaFiscalID";

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFiscalID", NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Municipio", Municipio ?? string.Empty));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo_Mun", codigoMunicipio));

            ErrorComando retorno = _cn.ExecutaComando();
            return retorno.LinhasAfetadas > 0;
        }

        /// <summary>
        /// Applies name corrections from a MunicipiosCorrecoes table, but only when that table
        /// exists in the database.
        /// </summary>
        public bool Update_VerificaMunicipioCorrecoes()
        {
            // The UPDATE runs through sp_executesql, so it is compiled only when the OBJECT_ID
            // check passes. Rows match when Municipio equals NomeIncorreto and UF equals Estado
            // exactly, and only unverified rows with a NULL or 0 code are considered. A correction
            // whose code does not convert to a positive int is ignored.
            string strSQL = @"
                IF OBJECT_ID('MunicipiosCorrecoes') IS NOT NULL
                BEGIN
                    EXEC sp_executesql N'
                        UPDATE NFd
                           SET NFd.Municipio = C.NomeCorreto,
                               NFd.UF = C.EstadoCorreto,
                               NFd.Codigo_Mun = TRY_CONVERT(INT, C.MunicipioCodIBGE),
                               NFd.MunicipioVerificado = 1
                          FROM NFModelo62_Destinatario NFd
                         INNER JOIN MunicipiosCorrecoes C WITH (NOLOCK)
                                  ON NFd.Municipio = C.NomeIncorreto
                                 AND NFd.UF = C.Estado
                         WHERE NFd.MunicipioVerificado = 0
                           AND (NFd.Codigo_Mun IS NULL OR NFd.Codigo_Mun = 0)
                           AND TRY_CONVERT(INT, C.MunicipioCodIBGE) > 0'
                END";

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = strSQL;

            ErrorComando retorno = _cn.ExecutaComando();
            // Returns true whenever the command succeeded, and also when it reports zero affected
            // rows. So a run that changed nothing still counts as true.
            return retorno.Success || retorno.LinhasAfetadas == 0;
        }

        /// <summary>
        /// Verifies the remaining pending rows against a Municipios table, matching by state plus
        /// either normalized name or code.
        /// </summary>
        public bool Update_VerificaMunicipioGeralNovo()
        {
            // The pending rows are first copied into a temporary table, together with a normalized
            // name from dbo.fn_TiraCarac and the code converted to text. The UPDATE joins
            // Municipios on UFSigla and either NomeX or Codigo. Its WHERE clause re-checks that
            // UF, Municipio and Codigo_Mun still equal the snapshot, with NULL equal to NULL, so
            // rows changed after the copy are skipped. The temporary table is dropped at the end
            // of the batch.
            string strSQL = @"
                SELECT ID, UF, Municipio, Codigo_Mun, dbo.fn_TiraCarac(Municipio) AS NomeNormalizado,
                       CONVERT(VARCHAR(20), Codigo_Mun) AS Codigo
                  INTO #MunicipiosPendentes62
                  FROM NFModelo62_Destinatario WHERE MunicipioVerificado = 0;
                CREATE UNIQUE CLUSTERED INDEX IX_MunicipiosPendentes62 ON #MunicipiosPendentes62(ID);

                UPDATE NFd
                   SET NFd.Municipio = m.Nome,
                       NFd.Codigo_Mun = TRY_CONVERT(INT, m.Codigo),
                       NFd.MunicipioVerificado = 1
                  FROM NFModelo62_Destinatario NFd
                  INNER JOIN #MunicipiosPendentes62 p ON p.ID = NFd.ID
                  INNER JOIN Municipios m WITH (NOLOCK)
                          ON m.UFSigla = p.UF
                         AND (
                                m.NomeX = p.NomeNormalizado
                             OR m.Codigo = p.Codigo
                         )
                 WHERE NFd.MunicipioVerificado = 0
                   AND NFd.UF = p.UF
                   AND (NFd.Municipio = p.Municipio OR (NFd.Municipio IS NULL AND p.Municipio IS NULL))
                   AND (NFd.Codigo_Mun = p.Codigo_Mun OR (NFd.Codigo_Mun IS NULL AND p.Codigo_Mun IS NULL))
                   AND TRY_CONVERT(INT, m.Codigo) > 0;
                DROP TABLE #MunicipiosPendentes62;";

            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = strSQL;

            ErrorComando retorno = _cn.ExecutaComando();
            // Same result rule as Update_VerificaMunicipioCorrecoes: true when the batch succeeded
            // or when it reports zero affected rows.
            return retorno.Success || retorno.LinhasAfetadas == 0;
        }

        /// <summary>
        /// Returns the current user's company rows as a raw DataTable, or null without a UsuarioBO.
        /// </summary>
        public DataTable SelectDataByEmpresaID()
        {
            if (_userBO != null)
            {
                // "order by 1" sorts by the first selected column, ID, so the newest inserts come
                // first.
                var strSQL = string.Format(@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal
				FROM NFModelo62_Destinatario WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));
                var retorno = new ErrorComando();
                return _cn.ExecutaSelect(ref retorno);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Serves one page of a grid request. Besides returning the rows, it writes recordsTotal
        /// and recordsFiltered back onto the datatable argument when at least one row comes back.
        /// </summary>
        public List<DestinatarioDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO != null)
            {
                List<DestinatarioDados> lista = new List<DestinatarioDados>();
                StringBuilder SQL = new StringBuilder();

                // The Ativo column filter is optional. When that column is absent or its search
                // value is empty, no Ativo condition is added.
                var Ativo = "";
                if (datatable.columns.Find(x => x.data == "Ativo") != null)
                {
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    {
                        var valoresAtivo = datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>("");
                        // Only tokens that parse as int survive, so nothing else from the request
                        // reaches the IN list. For example, "1, x ,0" becomes "1,0".
                        Ativo = string.Join(",", (valoresAtivo ?? "").Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
                    }
                }
                // An empty list adds nothing to the SQL. Otherwise the list becomes " AND Ativo in
                // (1,0)".
                Ativo = string.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

                // The FROM/WHERE fragment is shared by the count query and the page query, so both
                // apply the same filters. With @Razao set to "", the LIKE pattern becomes '%%',
                // which matches every row whose Razao is not NULL.
                string sqlString = @"       FROM NFModelo62_Destinatario WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + Ativo + @"
                                AND (@Razao IS NULL OR Razao LIKE '%' + @Razao + '%' )
                                ";

                // The total is counted in SQL only when the request carries recordsTotal 0. Later
                // requests pass the earlier total back and skip the extra COUNT.
                if (datatable.recordsTotal == 0)
                {
                    SQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                    SQL.AppendLine(sqlString + "); ");
                }

                // QuantidadeTotal is either the declared variable or the caller's number written
                // in as a literal. COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so
                // Resultados holds the full filtered count, not the page size.
                SQL.AppendLine(string.Format(@"
				SELECT {0} AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal 
                ", datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString()));
                SQL.AppendLine(sqlString);

                // OFFSET/FETCH requires an ORDER BY, so both branches add one. The first sort
                // entry from the request picks the column.
                if (datatable.order.Count > 0)
                {
                    var orderBy = datatable.order[0];
                    var colName = datatable.columns[orderBy.column];
                    var col = colName.data;
                    // The grid's GUID column is sorted by ID instead.
                    if (colName.data == "GUID")
                    {
                        col = "ID";
                    }
                    // The column name is placed directly into the SQL. It is accepted only when it
                    // looks like a plain identifier, so a value such as "Razao desc;" is replaced
                    // by ID.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(col ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                    {
                        col = "ID";
                    }
                    // Only "asc", in any letter case, gives ascending order. Any other value,
                    // including null, gives DESC.
                    var dir = string.Equals(orderBy.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                    SQL.AppendLine($"ORDER BY {col} {dir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }
                else
                {
                    // Without a requested order, the page is sorted by the first selected column.
                    // In this query that column is QuantidadeTotal, which has the same value on
                    // every row.
                    SQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
                }


                _cn.ComandoSQL.CommandText = SQL.ToString();
                _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
                _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
                _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
                _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim() ?? "");
                // A null Razao search value is sent as "", never as NULL. Together with the WHERE
                // fragment, this means an empty search still keeps only rows with a non-NULL
                // Razao.
                _cn.ComandoSQL.Parameters.AddWithValue("@Razao", datatable.columns.Find(x => x.data == "Razao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Razao").search.value.Trim() ?? "");

                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                // Each row is mapped with the same rules as the single-row selects: DBNull becomes
                // "" through ToString(), "" becomes null or 0 for the numeric and date fields, and
                // other values are cast directly.
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow x in dt.Rows)
                    {
                        DestinatarioDados classe = new DestinatarioDados();
                        classe.ID = long.Parse(x["ID"].ToString());
                        classe.NotaFiscalID = (long)x["NotaFiscalID"];
                        classe.CNPJCPF = x["CNPJCPF"].ToString();
                        classe.Razao = x["Razao"].ToString();
                        classe.NomeFantasia = x["NomeFantasia"].ToString();
                        // For nullable columns, an empty ToString() marks SQL NULL and becomes
                        // null. Otherwise the boxed value is unboxed as int, which requires the
                        // column's runtime type to match.
                        classe.IndicadorIE = x["IndicadorIE"].ToString() == "" ? null : (int?)x["IndicadorIE"];
                        classe.IE = x["IE"].ToString();
                        classe.IEST = x["IEST"].ToString();
                        classe.IM = x["IM"].ToString();
                        classe.CNAE = x["CNAE"].ToString();
                        classe.Logradouro = x["Logradouro"].ToString();
                        classe.Numero = x["Numero"].ToString();
                        classe.Complemento = x["Complemento"].ToString();
                        classe.Bairro = x["Bairro"].ToString();
                        classe.Codigo_Mun = x["Codigo_Mun"].ToString() == "" ? 0 : (int)x["Codigo_Mun"];
                        classe.Municipio = x["Municipio"].ToString();
                        classe.UF = x["UF"].ToString();
                        classe.CEP = x["CEP"].ToString();
                        classe.Codigo_Pais = x["Codigo_Pais"].ToString() == "" ? null : (int?)x["Codigo_Pais"];
                        classe.Pais = x["Pais"].ToString();
                        classe.Telefone = x["Telefone"].ToString();
                        classe.Email = x["Email"].ToString();
                        classe.CodigoConsumidor = x["CodigoConsumidor"].ToString();
                        classe.TipoAssinante = (int)x["TipoAssinante"];
                        classe.TipoUtilizacao = (int)x["TipoUtilizacao"];
                        classe.NumContrato = x["NumContrato"].ToString();
                        classe.InicioContrato = x["InicioContrato"].ToString() == "" ? null : (DateTime?)x["InicioContrato"];
                        classe.FimContrato = x["FimContrato"].ToString() == "" ? null : (DateTime?)x["FimContrato"];
                        classe.NumTerminalPrincipal = x["NumTerminalPrincipal"].ToString();
                        classe.UFTerminalPrincipal = x["UFTerminalPrincipal"].ToString();

                        lista.Add(classe);
                    }

                    // Both counts are taken from the first row, since every row carries the same
                    // values. If no rows come back, the datatable counts keep whatever the caller
                    // passed in.
                    datatable.recordsTotal = SNExtensions.GetValue<long>(dt.Rows[0]["QuantidadeTotal"], 0);
                    datatable.recordsFiltered = SNExtensions.GetValue<long>(dt.Rows[0]["Resultados"], 0);
                }
                return lista;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a single row by ID. It returns null when there is no UsuarioBO, when the query
        /// fails, or when no row matches. Update and UpdateNF62 use it to capture the stored values
        /// for the log diff.
        /// </summary>
        public DestinatarioDados SelectByID(long ID)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal
				FROM NFModelo62_Destinatario WITH (NOLOCK)  WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                // Only the first row is mapped. Since ID is the lookup key, at most one row is
                // expected.
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    // Text columns become "" rather than null when the database holds NULL. A
                    // later diff in getLogUpdate therefore compares "" against the normalized new
                    // value.
                    var classe = new DestinatarioDados()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                        CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                        Razao = dt.Rows[0]["Razao"].ToString(),
                        NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString(),
                        IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() == "" ? null : (int?)dt.Rows[0]["IndicadorIE"],
                        IE = dt.Rows[0]["IE"].ToString(),
                        IEST = dt.Rows[0]["IEST"].ToString(),
                        IM = dt.Rows[0]["IM"].ToString(),
                        CNAE = dt.Rows[0]["CNAE"].ToString(),
                        Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                        Numero = dt.Rows[0]["Numero"].ToString(),
                        Complemento = dt.Rows[0]["Complemento"].ToString(),
                        Bairro = dt.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = dt.Rows[0]["Codigo_Mun"].ToString() == "" ? 0 : (int)dt.Rows[0]["Codigo_Mun"],
                        Municipio = dt.Rows[0]["Municipio"].ToString(),
                        UF = dt.Rows[0]["UF"].ToString(),
                        CEP = dt.Rows[0]["CEP"].ToString(),
                        Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo_Pais"],
                        Pais = dt.Rows[0]["Pais"].ToString(),
                        Telefone = dt.Rows[0]["Telefone"].ToString(),
                        Email = dt.Rows[0]["Email"].ToString(),
                        CodigoConsumidor = dt.Rows[0]["CodigoConsumidor"].ToString(),
                        TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
                        TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
                        NumContrato = dt.Rows[0]["NumContrato"].ToString(),
                        InicioContrato = dt.Rows[0]["InicioContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["InicioContrato"],
                        FimContrato = dt.Rows[0]["FimContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["FimContrato"],
                        NumTerminalPrincipal = dt.Rows[0]["NumTerminalPrincipal"].ToString(),
                        UFTerminalPrincipal = dt.Rows[0]["UFTerminalPrincipal"].ToString()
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
        /// Same mapping as SelectByID, but looked up by NotaFiscalID. If several rows share that
        /// NotaFiscalID, only the first one returned is used.
        /// </summary>
        public DestinatarioDados SelectByNotaFiscalID(long NotaFiscalID)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal
				FROM NFModelo62_Destinatario WITH (NOLOCK)  WHERE NotaFiscalID = @NotaFiscalID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                // A failure and a missing row both produce null, so callers cannot tell those two
                // cases apart.
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    var classe = new DestinatarioDados()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                        CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                        Razao = dt.Rows[0]["Razao"].ToString(),
                        NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString(),
                        IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() == "" ? null : (int?)dt.Rows[0]["IndicadorIE"],
                        IE = dt.Rows[0]["IE"].ToString(),
                        IEST = dt.Rows[0]["IEST"].ToString(),
                        IM = dt.Rows[0]["IM"].ToString(),
                        CNAE = dt.Rows[0]["CNAE"].ToString(),
                        Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                        Numero = dt.Rows[0]["Numero"].ToString(),
                        Complemento = dt.Rows[0]["Complemento"].ToString(),
                        Bairro = dt.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = dt.Rows[0]["Codigo_Mun"].ToString() == "" ? 0 : (int)dt.Rows[0]["Codigo_Mun"],
                        Municipio = dt.Rows[0]["Municipio"].ToString(),
                        UF = dt.Rows[0]["UF"].ToString(),
                        CEP = dt.Rows[0]["CEP"].ToString(),
                        Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo_Pais"],
                        Pais = dt.Rows[0]["Pais"].ToString(),
                        Telefone = dt.Rows[0]["Telefone"].ToString(),
                        Email = dt.Rows[0]["Email"].ToString(),
                        CodigoConsumidor = dt.Rows[0]["CodigoConsumidor"].ToString(),
                        TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
                        TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
                        NumContrato = dt.Rows[0]["NumContrato"].ToString(),
                        InicioContrato = dt.Rows[0]["InicioContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["InicioContrato"],
                        FimContrato = dt.Rows[0]["FimContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["FimContrato"],
                        NumTerminalPrincipal = dt.Rows[0]["NumTerminalPrincipal"].ToString(),
                        UFTerminalPrincipal = dt.Rows[0]["UFTerminalPrincipal"].ToString()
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
        /// Looks up a row by its GUID column. Delete calls this before deleting, to get the ID and
        /// Razao it logs.
        /// </summary>
        public DestinatarioDados SelectByGUID(Guid GUID)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal
				FROM NFModelo62_Destinatario WITH (NOLOCK) 
				WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {

                    var classe = new DestinatarioDados()
                    {
                        ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                        NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                        CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                        Razao = dt.Rows[0]["Razao"].ToString(),
                        NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString(),
                        IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() == "" ? null : (int?)dt.Rows[0]["IndicadorIE"],
                        IE = dt.Rows[0]["IE"].ToString(),
                        IEST = dt.Rows[0]["IEST"].ToString(),
                        IM = dt.Rows[0]["IM"].ToString(),
                        CNAE = dt.Rows[0]["CNAE"].ToString(),
                        Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                        Numero = dt.Rows[0]["Numero"].ToString(),
                        Complemento = dt.Rows[0]["Complemento"].ToString(),
                        Bairro = dt.Rows[0]["Bairro"].ToString(),
                        Codigo_Mun = dt.Rows[0]["Codigo_Mun"].ToString() == "" ? 0 : (int)dt.Rows[0]["Codigo_Mun"],
                        Municipio = dt.Rows[0]["Municipio"].ToString(),
                        UF = dt.Rows[0]["UF"].ToString(),
                        CEP = dt.Rows[0]["CEP"].ToString(),
                        Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() == "" ? null : (int?)dt.Rows[0]["Codigo_Pais"],
                        Pais = dt.Rows[0]["Pais"].ToString(),
                        Telefone = dt.Rows[0]["Telefone"].ToString(),
                        Email = dt.Rows[0]["Email"].ToString(),
                        CodigoConsumidor = dt.Rows[0]["CodigoConsumidor"].ToString(),
                        TipoAssinante = (int)dt.Rows[0]["TipoAssinante"],
                        TipoUtilizacao = (int)dt.Rows[0]["TipoUtilizacao"],
                        NumContrato = dt.Rows[0]["NumContrato"].ToString(),
                        InicioContrato = dt.Rows[0]["InicioContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["InicioContrato"],
                        FimContrato = dt.Rows[0]["FimContrato"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["FimContrato"],
                        NumTerminalPrincipal = dt.Rows[0]["NumTerminalPrincipal"].ToString(),
                        UFTerminalPrincipal = dt.Rows[0]["UFTerminalPrincipal"].ToString()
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
        /// Returns every row whose XYZ column equals the argument, with the value passed as an
        /// untyped SqlParameter.
        /// </summary>
        public List<DestinatarioDados> SelectListByXYZ(object XYZ)
        {
            if (_userBO != null)
            {
                var strSQL = string.Format(@"
				SELECT ID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IndicadorIE, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, NumContrato, InicioContrato, FimContrato, NumTerminalPrincipal, UFTerminalPrincipal
				FROM NFModelo62_Destinatario WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));
                var retorno = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref retorno);
                // Unlike SelectByVerificaMunicipio, an empty result here returns null rather than
                // an empty list.
                if (retorno.Success && dt != null && dt.Rows.Count > 0)
                {
                    List<DestinatarioDados> lista = new List<DestinatarioDados>();
                    foreach (DataRow x in dt.Rows)
                    {
                        DestinatarioDados classe = new DestinatarioDados();

                        classe.ID = long.Parse(x["ID"].ToString());
                        classe.NotaFiscalID = (long)x["NotaFiscalID"];
                        classe.CNPJCPF = x["CNPJCPF"].ToString();
                        classe.Razao = x["Razao"].ToString();
                        classe.NomeFantasia = x["NomeFantasia"].ToString();
                        classe.IndicadorIE = x["IndicadorIE"].ToString() == "" ? null : (int?)x["IndicadorIE"];
                        classe.IE = x["IE"].ToString();
                        classe.IEST = x["IEST"].ToString();
                        classe.IM = x["IM"].ToString();
                        classe.CNAE = x["CNAE"].ToString();
                        classe.Logradouro = x["Logradouro"].ToString();
                        classe.Numero = x["Numero"].ToString();
                        classe.Complemento = x["Complemento"].ToString();
                        classe.Bairro = x["Bairro"].ToString();
                        classe.Codigo_Mun = x["Codigo_Mun"].ToString() == "" ? 0 : (int)x["Codigo_Mun"];
                        classe.Municipio = x["Municipio"].ToString();
                        classe.UF = x["UF"].ToString();
                        classe.CEP = x["CEP"].ToString();
                        classe.Codigo_Pais = x["Codigo_Pais"].ToString() == "" ? null : (int?)x["Codigo_Pais"];
                        classe.Pais = x["Pais"].ToString();
                        classe.Telefone = x["Telefone"].ToString();
                        classe.Email = x["Email"].ToString();
                        classe.CodigoConsumidor = x["CodigoConsumidor"].ToString();
                        classe.TipoAssinante = (int)x["TipoAssinante"];
                        classe.TipoUtilizacao = (int)x["TipoUtilizacao"];
                        classe.NumContrato = x["NumContrato"].ToString();
                        classe.InicioContrato = x["InicioContrato"].ToString() == "" ? null : (DateTime?)x["InicioContrato"];
                        classe.FimContrato = x["FimContrato"].ToString() == "" ? null : (DateTime?)x["FimContrato"];
                        classe.NumTerminalPrincipal = x["NumTerminalPrincipal"].ToString();
                        classe.UFTerminalPrincipal = x["UFTerminalPrincipal"].ToString();

                        lista.Add(classe);
                    }
                    return lista;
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

        #region Log

        /// <summary>
        /// Builds the delete message. For example, Nome "ABC" gives "NFModelo62_Destinatario 'ABC'
        /// excluído.", and a null Nome leaves the quotes empty.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' excluído.");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the insert message in the same format as the delete message, ending in
        /// "inserido." instead.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(strItem + " '" + Nome + "' inserido.");
            return sb.ToString();
        }

        /// <summary>
        /// Produces one line for each field whose old and new values differ, and an empty string
        /// when nothing changed. Strings are compared with ==, so "" and null count as different.
        /// </summary>
        private string getLogUpdate(DestinatarioDados OLD, DestinatarioDados NEW)
        {
            StringBuilder sb = new StringBuilder();

            // Every line follows one pattern. For example, a Razao going from "A" to "B" adds
            // "Razao do nfmodelo62_destinatario alterado de 'A' para 'B'." followed by a newline.
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                sb.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");

            if (OLD.CNPJCPF != NEW.CNPJCPF)
                sb.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");

            if (OLD.Razao != NEW.Razao)
                sb.Append("Razao do " + strItem.ToLower() + " alterado de '" + OLD.Razao + "' para '" + NEW.Razao + "'.\n");

            if (OLD.NomeFantasia != NEW.NomeFantasia)
                sb.Append("NomeFantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");

            // Nullable fields compare with lifted operators, so null against a value counts as a
            // change, while null against null does not. In the text, a null prints as an empty
            // value between the quotes.
            if (OLD.IndicadorIE != NEW.IndicadorIE)
                sb.Append("IndicadorIE do " + strItem.ToLower() + " alterado de '" + OLD.IndicadorIE + "' para '" + NEW.IndicadorIE + "'.\n");

            if (OLD.IE != NEW.IE)
                sb.Append("IE do " + strItem.ToLower() + " alterado de '" + OLD.IE + "' para '" + NEW.IE + "'.\n");

            if (OLD.IEST != NEW.IEST)
                sb.Append("IEST do " + strItem.ToLower() + " alterado de '" + OLD.IEST + "' para '" + NEW.IEST + "'.\n");

            if (OLD.IM != NEW.IM)
                sb.Append("IM do " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n");

            if (OLD.CNAE != NEW.CNAE)
                sb.Append("CNAE do " + strItem.ToLower() + " alterado de '" + OLD.CNAE + "' para '" + NEW.CNAE + "'.\n");

            if (OLD.Logradouro != NEW.Logradouro)
                sb.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");

            if (OLD.Numero != NEW.Numero)
                sb.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");

            if (OLD.Complemento != NEW.Complemento)
                sb.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");

            if (OLD.Bairro != NEW.Bairro)
                sb.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");

            if (OLD.Codigo_Mun != NEW.Codigo_Mun)
                sb.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun + "' para '" + NEW.Codigo_Mun + "'.\n");

            if (OLD.Municipio != NEW.Municipio)
                sb.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n");

            if (OLD.UF != NEW.UF)
                sb.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");

            if (OLD.CEP != NEW.CEP)
                sb.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");

            if (OLD.Codigo_Pais != NEW.Codigo_Pais)
                sb.Append("Codigo_Pais do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Pais + "' para '" + NEW.Codigo_Pais + "'.\n");

            if (OLD.Pais != NEW.Pais)
                sb.Append("Pais do " + strItem.ToLower() + " alterado de '" + OLD.Pais + "' para '" + NEW.Pais + "'.\n");

            if (OLD.Telefone != NEW.Telefone)
                sb.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");

            if (OLD.Email != NEW.Email)
                sb.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");

            if (OLD.CodigoConsumidor != NEW.CodigoConsumidor)
                sb.Append("CodigoConsumidor do " + strItem.ToLower() + " alterado de '" + OLD.CodigoConsumidor + "' para '" + NEW.CodigoConsumidor + "'.\n");

            if (OLD.TipoAssinante != NEW.TipoAssinante)
                sb.Append("TipoAssinante do " + strItem.ToLower() + " alterado de '" + OLD.TipoAssinante + "' para '" + NEW.TipoAssinante + "'.\n");

            if (OLD.TipoUtilizacao != NEW.TipoUtilizacao)
                sb.Append("TipoUtilizacao do " + strItem.ToLower() + " alterado de '" + OLD.TipoUtilizacao + "' para '" + NEW.TipoUtilizacao + "'.\n");

            if (OLD.NumContrato != NEW.NumContrato)
                sb.Append("NumContrato do " + strItem.ToLower() + " alterado de '" + OLD.NumContrato + "' para '" + NEW.NumContrato + "'.\n");

            // Dates are turned into text by string concatenation, which uses DateTime.ToString()
            // and therefore the current culture's format.
            if (OLD.InicioContrato != NEW.InicioContrato)
                sb.Append("InicioContrato do " + strItem.ToLower() + " alterado de '" + OLD.InicioContrato + "' para '" + NEW.InicioContrato + "'.\n");

            if (OLD.FimContrato != NEW.FimContrato)
                sb.Append("FimContrato do " + strItem.ToLower() + " alterado de '" + OLD.FimContrato + "' para '" + NEW.FimContrato + "'.\n");

            if (OLD.NumTerminalPrincipal != NEW.NumTerminalPrincipal)
                sb.Append("NumTerminalPrincipal do " + strItem.ToLower() + " alterado de '" + OLD.NumTerminalPrincipal + "' para '" + NEW.NumTerminalPrincipal + "'.\n");

            if (OLD.UFTerminalPrincipal != NEW.UFTerminalPrincipal)
                sb.Append("UFTerminalPrincipal do " + strItem.ToLower() + " alterado de '" + OLD.UFTerminalPrincipal + "' para '" + NEW.UFTerminalPrincipal + "'.\n");


            // The header line naming the record by its new Razao is prepended only when at least
            // one field line exists. An update with no differences therefore logs an empty string.
            if (sb.ToString() != "")
                sb.Insert(0, strItem + " '" + NEW.Razao + "' alterado:\n");

            return sb.ToString();
        }

        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return sb.ToString();
        }

        #endregion
    }
}
