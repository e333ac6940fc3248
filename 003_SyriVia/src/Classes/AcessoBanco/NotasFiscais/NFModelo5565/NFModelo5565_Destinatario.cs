/*
 * Reads and writes rows of the NFModelo5565_Destinatario table through one Connection object,
 * whose ComandoSQL each method fills with SQL text and parameters before running it. Insert and
 * Update first pass the text fields through the Normalize helpers, which apply Utils routines and
 * cut each value to a fixed length, and they turn an IndicadorIE of 0 into a database NULL. Delete
 * and Update read the stored row by GUID before writing, so the audit text built in the Logs
 * region can name the old values. That audit entry goes to Logs only after the write reports
 * affected rows or returned IDs, inside a try that swallows any error. The paged list query
 * filters by the user's company, Ativo and Razao, and writes its totals back into the request
 * object; each data method refuses to work when no UsuarioBO was given.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;
using DestinatarioDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Destinatario;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Each instance owns a Connection, the user passed to the constructor and the ID set by its
    /// last Insert. The row model is reached through the DestinatarioDados alias because that type
    /// has this class's name in another namespace.
    /// </summary>
    public class NFModelo5565_Destinatario
    {
        /// <summary>
        /// Single connection wrapper reused by every method here; each call sets CommandText on the
        /// same ComandoSQL object and adds its parameters to it.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// User context for the company filter and for audit entries; when it is null, the write
        /// methods return an error result and the select methods return null without running SQL.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Holds the ID returned by the last Insert on this instance, exposed through _ID; Insert
        /// resets it to 0 before running.
        /// </summary>
        private long _id;
        public long _ID { get { return _id; } set { _id = value; } }
        /// <summary>
        /// Subject label that opens every audit message built in the Logs region; getLogUpdate also
        /// writes it lower-cased inside each field line.
        /// </summary>
        private string strItem = "NFModelo5565_Destinatario";

        // Construtor
        public NFModelo5565_Destinatario(UsuarioBO userBO = null)
        {
            // The connection is created once per instance, so all of this instance's methods share
            // it; userBO may be null, which leaves the instance able only to return the "UsuarioBO
            // é NULL" results or null.
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Replaces a null value with an empty string, passes it through
        /// Utils.TiraEspacosInicialFinal and then cuts it to maxLength characters. Example:
        /// "ABCDEF" with maxLength 4 becomes "ABCD", assuming the helper leaves it unchanged; null
        /// with any maxLength goes to the helper as "".
        /// </summary>
        private static string NormalizeText(string value, int maxLength)
        {
            string normalized = Utils.TiraEspacosInicialFinal(value ?? string.Empty);
            // The maxLength > 0 guard makes a length of 0 or less mean "no cap" rather than "empty
            // result"; values already within the cap are returned as the helper produced them.
            if (maxLength > 0 && normalized.Length > maxLength)
                normalized = normalized.Substring(0, maxLength);
            return normalized;
        }

        /// <summary>
        /// Runs Utils.FiltraNumeros before the NormalizeText step, so the length cap counts only
        /// the characters FiltraNumeros keeps, not the raw input; used for CEP, capped at 10, and
        /// Telefone, capped at 14.
        /// </summary>
        private static string NormalizeDigits(string value, int maxLength)
        {
            return NormalizeText(Utils.FiltraNumeros(value ?? string.Empty), maxLength);
        }

        /// <summary>
        /// Same shape as NormalizeDigits but with Utils.NormalizarDocumentoAlfanumerico before the
        /// cap; only CNPJCPF uses it, capped at 20.
        /// </summary>
        private static string NormalizeDocument(string value, int maxLength)
        {
            return NormalizeText(Utils.NormalizarDocumentoAlfanumerico(value ?? string.Empty), maxLength);
        }

        /// <summary>
        /// Works in two passes: NormalizeText with a 200-character cap, removal of one leading "-
        /// ", then NormalizeText again with a 60-character cap. The second pass handles any spacing
        /// left behind after the prefix and sets the final length. Example: "- Rua das Flores"
        /// becomes "Rua das Flores"; "- - Rua" becomes "- Rua", because only one prefix is removed.
        /// </summary>
        private static string NormalizeLogradouro(string value)
        {
            string normalized = NormalizeText(value, 200);
            if (normalized.StartsWith("- "))
                normalized = normalized.Substring(2);
            return NormalizeText(normalized, 60);
        }

        /// <summary>
        /// Maps an IndicadorIE of 0 to null and returns any other value, null included, unchanged.
        /// Insert and Update then send null as DBNull, so neither of them stores 0. Example: 0
        /// gives null, 9 gives 9.
        /// </summary>
        private static int? NormalizeIndicadorIE(int? indicadorIE)
        {
            return indicadorIE == 0 ? null : indicadorIE;
        }

        // Delete
        public ErrorComando Delete(Guid GUID)
        {
            // Deletes the row with the given GUID and returns the ErrorComando from the command.
            // Without a user it returns LinhasAfetadas -1 and Success false and runs no SQL.
            if (_userBO != null)
            {
                // The row is read before the delete so that its Razao and ID are still available
                // for the audit entry once the row is gone. If no row matches, destinatario is
                // null, the ?. operator passes null as the name, and the message reads with empty
                // quotes.
                DestinatarioDados destinatario = this.SelectByGUID(GUID);

                String logDelete = this.getLogDelete(destinatario?.Razao);

                // The parameter sits on the left of the comparison; SQL Server evaluates it the
                // same way as GUID = @GUID.
                string strSQL = string.Format(@"DELETE FROM NFModelo5565_Destinatario WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = strSQL;
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // The audit entry is written only when the command reports at least one affected
                // row, so a GUID with no row produces no log.
                ErrorComando error = _cn.ExecutaComando(false);
                if (error.LinhasAfetadas > 0)
                {
                    // Any exception while building or inserting the log is swallowed, including
                    // InvalidOperationException from an EmpresaID or UserID with no value, so the
                    // delete result returned to the caller does not depend on logging.
                    try
                    {
                        Logs logsBO = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = destinatario.ID;
                        logs.Tabela = "NFModelo5565_Destinatario";
                        logs.Tela = "NFModelo5565_Destinatario";
                        logs.Log = logDelete;
                        logs.IP = _userBO.IP;

                        logsBO.Insert(logs);
                    }
                    catch { }
                }

                return error;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        // Insert
        public ErrorComando Insert(DestinatarioDados classe)
        {
            // Adds one row for classe.NotaFiscalID. On success it writes the generated ID and GUID
            // back into classe and sets _id to the same ID.
            if (_userBO != null)
            {
                // IndicadorIE is normalized on the caller's own object, so after Insert returns,
                // classe.IndicadorIE is null where it was 0.
                classe.IndicadorIE = NormalizeIndicadorIE(classe.IndicadorIE);

                // The log text uses Razao as the caller passed it, before the 60-character cap
                // applied to the stored value.
                String logInsert = this.getLogInsert(classe.Razao);

                // OUTPUT INSERTED.ID, INSERTED.GUID makes the INSERT return a result row, which is
                // why it runs through ExecutaSelect below and not ExecutaComando. GUID is not in
                // the column list, so the database supplies its value. The statement is handed to
                // Utils.Get_InsertSQL_DBCCCHECKIDENT together with the table and ID column names
                // before use.
                string query = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Destinatario", "ID", string.Format(@"
					INSERT INTO NFModelo5565_Destinatario 
					(NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
                     Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, 
                     Telefone, ISUF, Email, Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, Exportacao_Local_Despacho, IndicadorIE, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CNPJCPF, @Razao, @NomeFantasia, @IE, @IEST, @IM, @CNAE, 
                     @Logradouro, @Numero, @Complemento, @Bairro, @Codigo_Mun, @Municipio, @UF, @CEP, @Codigo_Pais, @Pais, 
                     @Telefone, @ISUF, @Email, @Exportacao_UF, @Exportacao_Local_Embarq, @idEstrangeiro, @Exportacao_Local_Despacho, @IndicadorIE, @CadastroID)"));

                // Each text field gets a fixed cap: 60 for names, address parts, Pais, Email and
                // the export places, 15 for IE, IEST and IM, 7 for CNAE, 2 for UF and
                // Exportacao_UF, 9 for ISUF, and 20 for CNPJCPF and idEstrangeiro. Update repeats
                // the same list, so a change to a cap must be made in both places.
                string normalizedCNPJCPF = NormalizeDocument(classe.CNPJCPF, 20);
                string normalizedRazao = NormalizeText(classe.Razao, 60);
                string normalizedNomeFantasia = NormalizeText(classe.NomeFantasia, 60);
                string normalizedIE = NormalizeText(classe.IE, 15);
                string normalizedIEST = NormalizeText(classe.IEST, 15);
                string normalizedIM = NormalizeText(classe.IM, 15);
                string normalizedCNAE = NormalizeText(classe.CNAE, 7);
                string normalizedLogradouro = NormalizeLogradouro(classe.Logradouro);
                string normalizedNumero = NormalizeText(classe.Numero, 60);
                string normalizedComplemento = NormalizeText(classe.Complemento, 60);
                string normalizedBairro = NormalizeText(classe.Bairro, 60);
                string normalizedMunicipio = NormalizeText(classe.Municipio, 60);
                string normalizedUF = NormalizeText(classe.UF, 2);
                string normalizedCEP = NormalizeDigits(classe.CEP, 10);
                string normalizedPais = NormalizeText(classe.Pais, 60);
                string normalizedTelefone = NormalizeDigits(classe.Telefone, 14);
                string normalizedISUF = NormalizeText(classe.ISUF, 9);
                string normalizedEmail = NormalizeText(classe.Email, 60);
                string normalizedExportacaoUF = NormalizeText(classe.Exportacao_UF, 2);
                string normalizedExportacaoLocalEmbarq = NormalizeText(classe.Exportacao_Local_Embarq, 60);
                string normalizedIdEstrangeiro = NormalizeText(classe.idEstrangeiro, 20);
                string normalizedExportacaoLocalDespacho = NormalizeText(classe.Exportacao_Local_Despacho, 60);

                _cn.ComandoSQL.CommandText = query;
                // NotaFiscalID, Codigo_Mun and Codigo_Pais are sent as the caller gave them, with
                // no normalization step.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", normalizedCNPJCPF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", normalizedRazao));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", normalizedNomeFantasia));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", normalizedIE));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", normalizedIEST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", normalizedIM));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNAE", normalizedCNAE));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", normalizedLogradouro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", normalizedNumero));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", normalizedComplemento));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", normalizedBairro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", normalizedMunicipio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", normalizedUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", normalizedCEP));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", normalizedPais));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", normalizedTelefone));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ISUF", normalizedISUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", normalizedEmail));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_UF", normalizedExportacaoUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_Local_Embarq", normalizedExportacaoLocalEmbarq));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@idEstrangeiro", normalizedIdEstrangeiro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_Local_Despacho", normalizedExportacaoLocalDespacho));
                // A null IndicadorIE has to be sent as DBNull.Value; the object cast gives both
                // branches of ?? one type so the expression compiles.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)DBNull.Value));
                // CadastroID is taken from the current user, not from classe. UserID.Value throws
                // when the user has no ID, and this line sits outside any try.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));


                // Cleared before running, so an insert that returns no row leaves _ID at 0 instead
                // of an ID from an earlier insert on this instance.
                _id = 0;

                ErrorComando error = new ErrorComando();
                System.Data.DataTable dt = _cn.ExecutaSelect(ref error);
                // The first result row carries the new ID and GUID from the OUTPUT clause; nothing
                // is copied back unless the query succeeded and returned that row.
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    // ID is parsed from its string form, which accepts either an int or a bigint
                    // column value.
                    this._id = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
                    classe.GUID = (Guid)dt.Rows[0]["GUID"];

                    // Audit failures are swallowed so that the insert result is still returned to
                    // the caller.
                    try
                    {
                        Logs logsBO = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = classe.ID;
                        logs.Tabela = "NFModelo5565_Destinatario";
                        logs.Tela = "NFModelo5565_Destinatario";
                        logs.Log = logInsert;
                        logs.IP = _userBO.IP;

                        logsBO.Insert(logs);
                    }
                    catch { }
                }

                // Callers should check Success; classe.ID and classe.GUID hold new values only
                // when a row came back.
                return error;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        // Update
        public ErrorComando Update(DestinatarioDados classe)
        {
            // Rewrites every column listed in the SET clause for the row matched by classe.GUID.
            // NotaFiscalID, CadastroID and DataCadastro are not in that list, so they keep their
            // stored values.
            if (_userBO != null)
            {
                // Same in-place change as Insert: the caller's classe sees 0 turned into null.
                classe.IndicadorIE = NormalizeIndicadorIE(classe.IndicadorIE);

                // The stored row is loaded first to feed the before-and-after audit text. If no
                // row has this GUID, a blank DestinatarioDados is used so getLogUpdate can still
                // run; the UPDATE then matches nothing, and no log is written.
                DestinatarioDados dest = this.SelectByGUID(classe.GUID);
                if (dest == null)
                {
                    dest = new DestinatarioDados();
                }

                // The log compares the stored values with classe's values as the caller passed
                // them, not the normalized values sent below. It also compares fields the UPDATE
                // does not write, such as NotaFiscalID, CadastroID and DataCadastro.
                String logUpdate = this.getLogUpdate(dest, classe);

                string normalizedCNPJCPF = NormalizeDocument(classe.CNPJCPF, 20);
                string normalizedRazao = NormalizeText(classe.Razao, 60);
                string normalizedNomeFantasia = NormalizeText(classe.NomeFantasia, 60);
                string normalizedIE = NormalizeText(classe.IE, 15);
                string normalizedIEST = NormalizeText(classe.IEST, 15);
                string normalizedIM = NormalizeText(classe.IM, 15);
                string normalizedCNAE = NormalizeText(classe.CNAE, 7);
                string normalizedLogradouro = NormalizeLogradouro(classe.Logradouro);
                string normalizedNumero = NormalizeText(classe.Numero, 60);
                string normalizedComplemento = NormalizeText(classe.Complemento, 60);
                string normalizedBairro = NormalizeText(classe.Bairro, 60);
                string normalizedMunicipio = NormalizeText(classe.Municipio, 60);
                string normalizedUF = NormalizeText(classe.UF, 2);
                string normalizedCEP = NormalizeDigits(classe.CEP, 10);
                string normalizedPais = NormalizeText(classe.Pais, 60);
                string normalizedTelefone = NormalizeDigits(classe.Telefone, 14);
                string normalizedISUF = NormalizeText(classe.ISUF, 9);
                string normalizedEmail = NormalizeText(classe.Email, 60);
                string normalizedExportacaoUF = NormalizeText(classe.Exportacao_UF, 2);
                string normalizedExportacaoLocalEmbarq = NormalizeText(classe.Exportacao_Local_Embarq, 60);
                string normalizedIdEstrangeiro = NormalizeText(classe.idEstrangeiro, 20);
                string normalizedExportacaoLocalDespacho = NormalizeText(classe.Exportacao_Local_Despacho, 60);

                string query = string.Format(@"
						UPDATE NFModelo5565_Destinatario SET 
						CNPJCPF = @CNPJCPF, 
						Razao = @Razao, 
						NomeFantasia = @NomeFantasia, 
						IE = @IE, 
						IEST = @IEST, 
						IM = @IM, 
						CNAE = @CNAE, 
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
						ISUF = @ISUF, 
						Email = @Email, 
						Exportacao_UF = @Exportacao_UF, 
						Exportacao_Local_Embarq = @Exportacao_Local_Embarq, 
						idEstrangeiro = @idEstrangeiro, 
						Exportacao_Local_Despacho = @Exportacao_Local_Despacho, 
						IndicadorIE = @IndicadorIE 
						WHERE GUID = @GUID");

                _cn.ComandoSQL.CommandText = query;
                // GUID only selects the row; it is not in the SET list, so an Update cannot change
                // a row's GUID.
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", normalizedCNPJCPF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Razao", normalizedRazao));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", normalizedNomeFantasia));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IE", normalizedIE));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IEST", normalizedIEST));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", normalizedIM));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNAE", normalizedCNAE));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", normalizedLogradouro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", normalizedNumero));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", normalizedComplemento));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", normalizedBairro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Mun", classe.Codigo_Mun));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Municipio", normalizedMunicipio));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", normalizedUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", normalizedCEP));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Pais", classe.Codigo_Pais));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pais", normalizedPais));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", normalizedTelefone));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ISUF", normalizedISUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", normalizedEmail));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_UF", normalizedExportacaoUF));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_Local_Embarq", normalizedExportacaoLocalEmbarq));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@idEstrangeiro", normalizedIdEstrangeiro));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@Exportacao_Local_Despacho", normalizedExportacaoLocalDespacho));
                this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)DBNull.Value));

                // Same rule as Delete: only an update that reports affected rows is logged, and
                // the log's IDTabela comes from the row read before the update.
                ErrorComando error = _cn.ExecutaComando(false);
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs logsBO = new Logs();
                        AcessoDados.Logs logs = new AcessoDados.Logs();
                        logs.EmpresaID = _userBO.EmpresaID.Value;
                        logs.CadastroID = _userBO.UserID.Value;
                        logs.IDTabela = dest.ID;
                        logs.Tabela = "NFModelo5565_Destinatario";
                        logs.Tela = "NFModelo5565_Destinatario";
                        logs.Log = logUpdate;
                        logs.IP = _userBO.IP;

                        logsBO.Insert(logs);
                    }
                    catch { }
                }

                return error;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        // SelectDataToDatatable
        public List<DestinatarioDados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Serves one page of a grid request. It returns null without a user; otherwise it
            // returns a list, which is empty when the query fails or finds nothing. The rows also
            // supply recordsTotal and recordsFiltered, which are written back into datatable.
            if (_userBO == null)
                return null;

            List<DestinatarioDados> listClasse = new List<DestinatarioDados>();

            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();

            String Ativo = "";
            // The Ativo column's search value is split on commas, and only the parts that parse as
            // int are kept, each rewritten with invariant culture. As a result, only integers
            // joined by commas are placed into the SQL text. Example: "1, abc ,0" gives "1,0" and
            // the clause " AND Ativo in (1,0)"; a value with no integer part gives "" and no Ativo
            // filter.
            if (datatable.columns.Find(x => x.data == "Ativo") != null)
            {
                if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                {
                    Ativo = String.Join(",", new String[] { datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue<string>() });

                    List<string> valoresAtivo = new List<string>();
                    foreach (string parte in (Ativo ?? "").Split(','))
                    {
                        int valor;
                        if (int.TryParse(parte.Trim(), out valor))
                            valoresAtivo.Add(valor.ToString(CultureInfo.InvariantCulture));
                    }
                    Ativo = String.Join(",", valoresAtivo);
                }
            }

            // When Ativo is empty it adds nothing to the WHERE clause, and rows of every Ativo
            // value are returned.
            Ativo = String.IsNullOrEmpty(Ativo) ? "" : " AND Ativo in (" + Ativo + ")";

            // The optional count and the page query share this FROM/WHERE text, so both count the
            // same rows. The company filter keeps only NotaFiscalIDs whose NFModelo5565 row has
            // @EmpresaID. Razao is a substring match; with an empty @Razao the pattern becomes
            // '%%' and matches every non-null Razao.
            String strWhere = @"       FROM NFModelo5565_Destinatario WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + Ativo + @"
                                AND (@Razao IS NULL OR Razao LIKE '%' + @Razao + '%' )
                                ";

            // The full count runs only when the request arrives with recordsTotal 0. A request
            // that carries a non-zero recordsTotal has that number written into the SELECT as a
            // literal, which skips the extra COUNT_BIG. Example: recordsTotal 0 emits DECLARE
            // @QuantidadeTotal; recordsTotal 250 emits SELECT 250 AS QuantidadeTotal.
            if (datatable.recordsTotal == 0)
            {
                strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strSQL.AppendLine(strWhere + "); ");
            }


            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned row carries
            // the count of all rows that match the filters, not just this page; that value becomes
            // recordsFiltered. The DECLARE above is in the same batch, so @QuantidadeTotal is in
            // scope here.
            strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, Telefone, ISUF, Email, Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, Exportacao_Local_Despacho, IndicadorIE, CadastroID, DataCadastro 
                ");
            strSQL.AppendLine(strWhere);


            // Only the first sort entry is used. GUID is sorted by ID. A column name that is not a
            // plain identifier (a letter or underscore, then letters, digits or underscores) is
            // replaced by ordinal 1, the first select-list column. Direction is ASC only for "asc"
            // in any letter case; anything else, null included, gives DESC. Example: data "Razao"
            // with dir "asc" gives ORDER BY Razao ASC; data "Nome Fantasia" gives ORDER BY 1.
            if (datatable.order.Count > 0)
            {
                Order ord = datatable.order[0];
                Column col = datatable.columns[ord.column];
                string coluna = col.data;

                if (coluna == "GUID") coluna = "ID";
                if (!Regex.IsMatch(coluna ?? "", "^[A-Za-z_][A-Za-z0-9_]*$")) coluna = "1";
                string direcao = ord.dir != null && ord.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
                strSQL.AppendLine($"ORDER BY {(coluna)} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
            {
                // OFFSET/FETCH needs an ORDER BY clause, so one is emitted even when the request
                // has no sort entry: ordinal 1, descending.
                strSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }

            _cn.ComandoSQL.CommandText = strSQL.ToString();

            // @Start and @Length come straight from the request; FETCH NEXT rejects a row count
            // below 1, so the request must carry a positive page size.
            this._cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            this._cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);

            this._cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : ""));
            // The Razao column's search value is trimmed; an empty string is used when that
            // column, its search object or its value is missing.
            this._cn.ComandoSQL.Parameters.AddWithValue("@Razao", datatable.columns.Find(x => x.data == "Razao")?.search?.value == null ? "" : datatable.columns.Find(x => x.data == "Razao").search.value.Trim());

            ErrorComando error = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);
            // When the query fails or returns no rows, the totals on datatable keep the values
            // they had.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    DestinatarioDados classe = new DestinatarioDados();

                    // DBNull.ToString() returns an empty string, which is how Codigo_Pais and
                    // IndicadorIE detect NULL. Casts such as (long) NotaFiscalID and (int)
                    // CadastroID are unboxing casts, which throw InvalidCastException on DBNull or
                    // on a boxed value of a different numeric type.
                    classe.ID = long.Parse(row["ID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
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
                    classe.Codigo_Pais = row["Codigo_Pais"].ToString() == "" ? (int?)null : (int)row["Codigo_Pais"];
                    classe.Pais = row["Pais"].ToString();
                    classe.Telefone = row["Telefone"].ToString();
                    classe.ISUF = row["ISUF"].ToString();
                    classe.Email = row["Email"].ToString();
                    classe.Exportacao_UF = row["Exportacao_UF"].ToString();
                    classe.Exportacao_Local_Embarq = row["Exportacao_Local_Embarq"].ToString();
                    classe.idEstrangeiro = row["idEstrangeiro"].ToString();
                    classe.Exportacao_Local_Despacho = row["Exportacao_Local_Despacho"].ToString();
                    classe.IndicadorIE = row["IndicadorIE"].ToString() == "" ? (int?)null : (int)row["IndicadorIE"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];


                    listClasse.Add(classe);
                }

                // Both totals are read from the first row because every row carries the same two
                // values: QuantidadeTotal is one number for the whole query, and Resultados is a
                // window count over the full filtered set.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return listClasse;

        }

        // SelectByID
        public DestinatarioDados SelectByID(long ID)
        {
            // Returns the row with this ID mapped to DestinatarioDados, or null when there is no
            // user, the query fails or no row matches.
            if (_userBO == null)
                return null;

            string query = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, 
				Telefone, ISUF, Email, Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, 
				Exportacao_Local_Despacho, IndicadorIE, CadastroID, DataCadastro
				FROM NFModelo5565_Destinatario WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = query;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando error = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // Codigo_Pais and IndicadorIE become null when their column is NULL, tested
                // through an empty ToString; string columns that are NULL come back as "".
                DestinatarioDados classe = new DestinatarioDados()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                    Razao = dt.Rows[0]["Razao"].ToString(),
                    NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString(),
                    IE = dt.Rows[0]["IE"].ToString(),
                    IEST = dt.Rows[0]["IEST"].ToString(),
                    IM = dt.Rows[0]["IM"].ToString(),
                    CNAE = dt.Rows[0]["CNAE"].ToString(),
                    Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                    Numero = dt.Rows[0]["Numero"].ToString(),
                    Complemento = dt.Rows[0]["Complemento"].ToString(),
                    Bairro = dt.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)dt.Rows[0]["Codigo_Mun"],
                    Municipio = dt.Rows[0]["Municipio"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    CEP = dt.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Codigo_Pais"],
                    Pais = dt.Rows[0]["Pais"].ToString(),
                    Telefone = dt.Rows[0]["Telefone"].ToString(),
                    ISUF = dt.Rows[0]["ISUF"].ToString(),
                    Email = dt.Rows[0]["Email"].ToString(),
                    Exportacao_UF = dt.Rows[0]["Exportacao_UF"].ToString(),
                    Exportacao_Local_Embarq = dt.Rows[0]["Exportacao_Local_Embarq"].ToString(),
                    idEstrangeiro = dt.Rows[0]["idEstrangeiro"].ToString(),
                    Exportacao_Local_Despacho = dt.Rows[0]["Exportacao_Local_Despacho"].ToString(),
                    IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["IndicadorIE"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };

                return classe;
            }
            else
            {
                return null;
            }
        }

        // SelectByGUID
        public DestinatarioDados SelectByGUID(Guid GUID)
        {
            // Same mapping as SelectByID, keyed by GUID. Delete and Update call it before writing,
            // and it runs on the same Connection they then use for their own command.
            if (_userBO == null)
                return null;

            string query = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, 
				Telefone, ISUF, Email, Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, 
				Exportacao_Local_Despacho, IndicadorIE, CadastroID, DataCadastro
				FROM NFModelo5565_Destinatario WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = query;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando error = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                DestinatarioDados classe = new DestinatarioDados()
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
                    CNPJCPF = dt.Rows[0]["CNPJCPF"].ToString(),
                    Razao = dt.Rows[0]["Razao"].ToString(),
                    NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString(),
                    IE = dt.Rows[0]["IE"].ToString(),
                    IEST = dt.Rows[0]["IEST"].ToString(),
                    IM = dt.Rows[0]["IM"].ToString(),
                    CNAE = dt.Rows[0]["CNAE"].ToString(),
                    Logradouro = dt.Rows[0]["Logradouro"].ToString(),
                    Numero = dt.Rows[0]["Numero"].ToString(),
                    Complemento = dt.Rows[0]["Complemento"].ToString(),
                    Bairro = dt.Rows[0]["Bairro"].ToString(),
                    Codigo_Mun = (int)dt.Rows[0]["Codigo_Mun"],
                    Municipio = dt.Rows[0]["Municipio"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    CEP = dt.Rows[0]["CEP"].ToString(),
                    Codigo_Pais = dt.Rows[0]["Codigo_Pais"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["Codigo_Pais"],
                    Pais = dt.Rows[0]["Pais"].ToString(),
                    Telefone = dt.Rows[0]["Telefone"].ToString(),
                    ISUF = dt.Rows[0]["ISUF"].ToString(),
                    Email = dt.Rows[0]["Email"].ToString(),
                    Exportacao_UF = dt.Rows[0]["Exportacao_UF"].ToString(),
                    Exportacao_Local_Embarq = dt.Rows[0]["Exportacao_Local_Embarq"].ToString(),
                    idEstrangeiro = dt.Rows[0]["idEstrangeiro"].ToString(),
                    Exportacao_Local_Despacho = dt.Rows[0]["Exportacao_Local_Despacho"].ToString(),
                    IndicadorIE = dt.Rows[0]["IndicadorIE"].ToString() == "" ? (int?)null : (int)dt.Rows[0]["IndicadorIE"],
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"]
                };

                return classe;
            }
            else
            {
                return null;
            }
        }

        // SelectListByXYZ
        public List<DestinatarioDados> SelectListByXYZ(Object XYZ)
        {
            // Maps every matching row to a DestinatarioDados. Unlike SelectDataToDatatable, it
            // returns null, not an empty list, when nothing is found or the query fails. XYZ is
            // passed to SqlParameter as an object, so the parameter's SQL type is inferred from
            // its runtime type.
            if (_userBO == null)
                return null;

            string query = string.Format(@"
				SELECT 
				ID, GUID, NotaFiscalID, CNPJCPF, Razao, NomeFantasia, IE, IEST, IM, CNAE, 
				Logradouro, Numero, Complemento, Bairro, Codigo_Mun, Municipio, UF, CEP, Codigo_Pais, Pais, 
				Telefone, ISUF, Email, Exportacao_UF, Exportacao_Local_Embarq, idEstrangeiro, 
				Exportacao_Local_Despacho, IndicadorIE, CadastroID, DataCadastro
				FROM NFModelo5565_Destinatario WITH (NOLOCK)
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = query;
            this._cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando error = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<DestinatarioDados> list = new List<DestinatarioDados>();
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    DestinatarioDados classe = new DestinatarioDados();

                    // This row mapping is repeated in four places (SelectDataToDatatable,
                    // SelectByID, SelectByGUID and here), so a column added to the table must be
                    // added to each select list and each mapping.
                    classe.ID = long.Parse(row["ID"].ToString());
                    classe.GUID = (Guid)row["GUID"];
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
                    classe.Codigo_Pais = row["Codigo_Pais"].ToString() == "" ? (int?)null : (int)row["Codigo_Pais"];
                    classe.Pais = row["Pais"].ToString();
                    classe.Telefone = row["Telefone"].ToString();
                    classe.ISUF = row["ISUF"].ToString();
                    classe.Email = row["Email"].ToString();
                    classe.Exportacao_UF = row["Exportacao_UF"].ToString();
                    classe.Exportacao_Local_Embarq = row["Exportacao_Local_Embarq"].ToString();
                    classe.idEstrangeiro = row["idEstrangeiro"].ToString();
                    classe.Exportacao_Local_Despacho = row["Exportacao_Local_Despacho"].ToString();
                    classe.IndicadorIE = row["IndicadorIE"].ToString() == "" ? (int?)null : (int)row["IndicadorIE"];
                    classe.CadastroID = (int)row["CadastroID"];
                    classe.DataCadastro = (DateTime)row["DataCadastro"];

                    list.Add(classe);
                }

                return list;
            }
            else
            {
                return null;
            }
        }


        #region Logs

        // Log Delete
        private string getLogDelete(string Nome)
        {
            // Builds strItem, the name in single quotes, then "excluído."; a null name
            // concatenates as empty, giving NFModelo5565_Destinatario '' excluído.
            System.Text.StringBuilder strLog = new System.Text.StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluído.");

            return strLog.ToString();
        }

        // Log Insert
        private string getLogInsert(string Nome)
        {
            // Same shape as getLogDelete but ends in "inserido."; Insert passes the Razao from
            // before normalization.
            System.Text.StringBuilder strLog = new System.Text.StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");

            return strLog.ToString();
        }

        // Log Update
        private string getLogUpdate(DestinatarioDados OLD, DestinatarioDados NEW)
        {
            // Compares OLD and NEW field by field and appends one line, ending in a newline, for
            // each field that differs, in the form "<Field> do nfmodelo5565_destinatario alterado
            // de 'old' para 'new'.". Strings are compared with ==, which is ordinal and
            // case-sensitive, so a change only in letter case still produces a line.
            System.Text.StringBuilder strLog = new System.Text.StringBuilder();

            // GUID matches in an Update that found its row, because that row was looked up by
            // NEW.GUID. It differs only when OLD is the blank object, and in that case OLD's
            // default values show against every field that NEW sets.
            if (OLD.GUID != NEW.GUID)
            {
                strLog.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'." + "\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                strLog.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'." + "\n");
            }
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                strLog.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'." + "\n");
            }
            if (OLD.Razao != NEW.Razao)
            {
                strLog.Append("Razao do " + strItem.ToLower() + " alterado de '" + OLD.Razao + "' para '" + NEW.Razao + "'." + "\n");
            }
            if (OLD.NomeFantasia != NEW.NomeFantasia)
            {
                strLog.Append("NomeFantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'." + "\n");
            }
            if (OLD.IE != NEW.IE)
            {
                strLog.Append("IE do " + strItem.ToLower() + " alterado de '" + OLD.IE + "' para '" + NEW.IE + "'." + "\n");
            }
            if (OLD.IEST != NEW.IEST)
            {
                strLog.Append("IEST do " + strItem.ToLower() + " alterado de '" + OLD.IEST + "' para '" + NEW.IEST + "'." + "\n");
            }
            if (OLD.IM != NEW.IM)
            {
                strLog.Append("IM do " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'." + "\n");
            }
            if (OLD.CNAE != NEW.CNAE)
            {
                strLog.Append("CNAE do " + strItem.ToLower() + " alterado de '" + OLD.CNAE + "' para '" + NEW.CNAE + "'." + "\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                strLog.Append("Logradouro do " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'." + "\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                strLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'." + "\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                strLog.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'." + "\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                strLog.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'." + "\n");
            }
            // Codigo_Mun is compared as a plain int, so a change from 0 to any other number is
            // reported like any other change.
            if (OLD.Codigo_Mun != NEW.Codigo_Mun)
            {
                strLog.Append("Codigo_Mun do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Mun + "' para '" + NEW.Codigo_Mun + "'." + "\n");
            }
            if (OLD.Municipio != NEW.Municipio)
            {
                strLog.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'." + "\n");
            }
            if (OLD.UF != NEW.UF)
            {
                strLog.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'." + "\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                strLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'." + "\n");
            }
            // For nullable ints, != is true when exactly one side is null, and a null prints as
            // nothing between the quotes. Example: OLD 10 and NEW null give "alterado de '10' para
            // ''".
            if (OLD.Codigo_Pais != NEW.Codigo_Pais)
            {
                strLog.Append("Codigo_Pais do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Pais + "' para '" + NEW.Codigo_Pais + "'." + "\n");
            }
            if (OLD.Pais != NEW.Pais)
            {
                strLog.Append("Pais do " + strItem.ToLower() + " alterado de '" + OLD.Pais + "' para '" + NEW.Pais + "'." + "\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                strLog.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'." + "\n");
            }
            if (OLD.ISUF != NEW.ISUF)
            {
                strLog.Append("ISUF do " + strItem.ToLower() + " alterado de '" + OLD.ISUF + "' para '" + NEW.ISUF + "'." + "\n");
            }
            if (OLD.Email != NEW.Email)
            {
                strLog.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'." + "\n");
            }
            if (OLD.Exportacao_UF != NEW.Exportacao_UF)
            {
                strLog.Append("Exportacao_UF do " + strItem.ToLower() + " alterado de '" + OLD.Exportacao_UF + "' para '" + NEW.Exportacao_UF + "'." + "\n");
            }
            if (OLD.Exportacao_Local_Embarq != NEW.Exportacao_Local_Embarq)
            {
                strLog.Append("Exportacao_Local_Embarq do " + strItem.ToLower() + " alterado de '" + OLD.Exportacao_Local_Embarq + "' para '" + NEW.Exportacao_Local_Embarq + "'." + "\n");
            }
            if (OLD.idEstrangeiro != NEW.idEstrangeiro)
            {
                strLog.Append("idEstrangeiro do " + strItem.ToLower() + " alterado de '" + OLD.idEstrangeiro + "' para '" + NEW.idEstrangeiro + "'." + "\n");
            }
            if (OLD.Exportacao_Local_Despacho != NEW.Exportacao_Local_Despacho)
            {
                strLog.Append("Exportacao_Local_Despacho do " + strItem.ToLower() + " alterado de '" + OLD.Exportacao_Local_Despacho + "' para '" + NEW.Exportacao_Local_Despacho + "'." + "\n");
            }
            if (OLD.IndicadorIE != NEW.IndicadorIE)
            {
                strLog.Append("IndicadorIE do " + strItem.ToLower() + " alterado de '" + OLD.IndicadorIE + "' para '" + NEW.IndicadorIE + "'." + "\n");
            }
            if (OLD.CadastroID != NEW.CadastroID)
            {
                strLog.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID + "' para '" + NEW.CadastroID + "'." + "\n");
            }
            // DataCadastro is printed with the current culture's default DateTime format.
            if (OLD.DataCadastro != NEW.DataCadastro)
            {
                strLog.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro + "' para '" + NEW.DataCadastro + "'." + "\n");
            }

            // The header naming NEW.Razao is inserted at position 0 only when at least one field
            // differed. With no differences the method returns an empty string, and Update still
            // logs that empty text if the row was updated.
            if (strLog.ToString() != "")
            {
                strLog.Insert(0, strItem + " '" + NEW.Razao + "' alterado:\n");
            }

            return strLog.ToString();
        }
        #endregion
    }
}
