/*
 * Writes person records in the Pessoas table through one shared Connection command: each public
 * method sets the command text, adds SqlParameters, executes it and returns the outcome, as an
 * ErrorComando or, for UpdatePagador, a bool. Insert and Update first normalize the text fields of
 * the passed data object through SanitizeCadastroFiscalFields. After a write that changes rows,
 * Insert, Update and Delete add an audit entry through Logs, filled from the current user's
 * company, user ID and IP. Delete and Update read the stored row before writing so the log text
 * can describe the old state. Every writer except UpdatePagador refuses to run when no UsuarioBO
 * was supplied.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
        /// <summary>
        /// Connection shared by all methods; each call sets the CommandText of ComandoSQL and adds
        /// its own parameters to that same command before executing it.
        /// </summary>
        Connection _cn;
        /// <summary>
        /// Current user; its EmpresaID and UserID are read with .Value for the EmpresaID and
        /// CadastroID columns and for log entries. When it is null, the guarded methods return an
        /// ErrorComando with LinhasAfetadas -1 instead of touching the database.
        /// </summary>
        private UsuarioBO _userBO;
        /// <summary>
        /// Set to 0 before each Insert, then set to the PessoaID returned by the database, so it
        /// stays 0 when an insert fails or returns no row.
        /// </summary>
        private long _pessoaID = 0;
        public long _PessoaID
        {
            get { return _pessoaID; }
            set { _pessoaID = value; }
        }
        /// <summary>
        /// Passing null as the connection string lets the second constructor choose the default
        /// Connection.
        /// </summary>
        public Pessoas(UsuarioBO userBO = null)
            : this(userBO, null)
        {
        }

        public Pessoas(UsuarioBO userBO, string connectionString)
        {
            // A null, empty or whitespace-only connection string uses the parameterless
            // Connection; any other value is passed through as given.
            _cn = String.IsNullOrWhiteSpace(connectionString) ? new Connection() : new Connection(connectionString);
            _userBO = userBO;
        }

        /// <summary>
        /// A null value becomes an empty string before Utils.NormalizaNumeroContrato runs, with 20
        /// as its second argument. The result then goes through the same cadastro text
        /// normalization as the other fields.
        /// </summary>
        private static string NormalizeNumeroContrato(string value)
        {
            return SanitizeCadastroFiscalText(
                Utils.NormalizaNumeroContrato(value ?? string.Empty, 20));
        }

        private static string SanitizeCadastroFiscalText(string value)
        {
            return SyriVia.Models.Funcoes.StringUtils.NormalizeCadastroDescricao55_62(value);
        }

        /// <summary>
        /// Keeps null as null, so fields that may be absent are not turned into normalized empty
        /// values; any non-null text, including an empty string, is still normalized.
        /// </summary>
        private static string SanitizeNullableCadastroFiscalText(string value)
        {
            return value == null ? (string)null : SanitizeCadastroFiscalText(value);
        }

        /// <summary>
        /// Normalizes the text and sends DBNull when the result is empty or only whitespace, so a
        /// blank value is stored as NULL and not as an empty string. For example, a name of only
        /// spaces becomes NULL when the normalizer leaves it blank.
        /// </summary>
        private static object SanitizeCadastroFiscalDbValue(string value)
        {
            var normalized = SanitizeCadastroFiscalText(value);
            return string.IsNullOrWhiteSpace(normalized) ? (object)DBNull.Value : normalized;
        }

        /// <summary>
        /// Rewrites the fields of the passed object in place, so the caller also sees the
        /// normalized values. A null object is ignored. The documents, address codes and phone
        /// fields go through the null-preserving path; the descriptive texts are normalized even
        /// when null. NumeroContrato uses its own contract-number rule.
        /// </summary>
        private static void SanitizeCadastroFiscalFields(Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            if (classe == null) return;

            classe.CNPJCPF = SanitizeNullableCadastroFiscalText(classe.CNPJCPF);
            classe.IERG = SanitizeNullableCadastroFiscalText(classe.IERG);
            classe.IM = SanitizeNullableCadastroFiscalText(classe.IM);
            classe.CEP = SanitizeNullableCadastroFiscalText(classe.CEP);
            classe.UF = SanitizeNullableCadastroFiscalText(classe.UF);
            classe.CodigoMunicipio = SanitizeNullableCadastroFiscalText(classe.CodigoMunicipio);
            classe.CodigoPais = SanitizeNullableCadastroFiscalText(classe.CodigoPais);
            classe.Telefone = SanitizeNullableCadastroFiscalText(classe.Telefone);
            classe.Celular = SanitizeNullableCadastroFiscalText(classe.Celular);
            classe.Whatsapp = SanitizeNullableCadastroFiscalText(classe.Whatsapp);
            classe.Fax = SanitizeNullableCadastroFiscalText(classe.Fax);
            classe.RazaoSocial = SanitizeCadastroFiscalText(classe.RazaoSocial);
            classe.NomeFantasia = SanitizeCadastroFiscalText(classe.NomeFantasia);
            classe.Site = SanitizeCadastroFiscalText(classe.Site);
            classe.Email = SanitizeCadastroFiscalText(classe.Email);
            classe.Logradouro = SanitizeCadastroFiscalText(classe.Logradouro);
            classe.Numero = SanitizeCadastroFiscalText(classe.Numero);
            classe.Complemento = SanitizeCadastroFiscalText(classe.Complemento);
            classe.Bairro = SanitizeCadastroFiscalText(classe.Bairro);
            classe.Pais = SanitizeCadastroFiscalText(classe.Pais);
            classe.Municipio = SanitizeCadastroFiscalText(classe.Municipio);
            classe.IDEstrangeiro = SanitizeCadastroFiscalText(classe.IDEstrangeiro);
            classe.NomeContato = SanitizeCadastroFiscalText(classe.NomeContato);
            classe.NomePagador = SanitizeCadastroFiscalText(classe.NomePagador);
            classe.ObservacaoINTerna = SanitizeCadastroFiscalText(classe.ObservacaoINTerna);
            classe.NomePais = SanitizeCadastroFiscalText(classe.NomePais);
            classe.NomeMunicipio = SanitizeCadastroFiscalText(classe.NomeMunicipio);
            classe.NumeroTerminal = SanitizeCadastroFiscalText(classe.NumeroTerminal);
            classe.NumeroContrato = NormalizeNumeroContrato(classe.NumeroContrato);
        }

        private string strItem = "Pessoas";

        /// <summary>
        /// Requires a user. The row is read by GUID before the DELETE because its RazaoSocial and
        /// PessoaID are needed for the log, and they can no longer be read once the row is gone.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                var classeSelect = SelectByGUID(GUID);
                var logTxt = this.getLogDelete(classeSelect.RazaoSocial);

                // The comparison is written as @GUID = GUID, which matches the same rows as GUID =
                // @GUID.
                string sql = string.Format(
                        @"DELETE FROM Pessoas WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));
                // Passes false to ExecutaComando; the log is written only when at least one row
                // was removed.
                ErrorComando retorno = _cn.ExecutaComando(false);
                if (retorno.LinhasAfetadas > 0)
                {
                    // Any exception while writing the log is swallowed, so the returned result
                    // reflects only the delete itself.
                    try
                    {
                        //Log
                        Logs logClasse = new Logs();
                        Classes.AcessoDados.Logs logDadosClasse = new Classes.AcessoDados.Logs();
                        logDadosClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logDadosClasse.CadastroID = _userBO.UserID.Value;
                        // Uses the PessoaID of the row read before the delete, because the deleted
                        // row cannot be queried any more.
                        logDadosClasse.IDTabela = classeSelect.PessoaID;
                        logDadosClasse.Tabela = "Pessoas";
                        logDadosClasse.Tela = "Cadastros de Pessoas";
                        logDadosClasse.Log = logTxt;
                        logDadosClasse.IP = _userBO.IP;
                        logClasse.Insert(logDadosClasse);
                    }
                    catch
                    {
                    }
                }
                return retorno;
            }
            else
            {
                // LinhasAfetadas -1 marks a call refused for lack of a user, as opposed to 0,
                // where the command ran but matched no row.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Requires a user. The object is passed by ref and changed in place: its text fields are
        /// normalized and, on success, PessoaID and GUID are filled from the values the database
        /// generated.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            if (_userBO != null)
            {
                // Normalization runs before the log text is built, so the log records the
                // RazaoSocial value as it will be stored.
                SanitizeCadastroFiscalFields(classe);
                var logTxt = this.getLogInsert(classe.RazaoSocial);

                // The INSERT is passed through Utils.Get_InsertSQL_DBCCCHECKIDENT with the table
                // and identity column names. Its OUTPUT clause returns the new PessoaID and GUID
                // as a result row, which is why the command is run with ExecutaSelect and not
                // ExecutaComando. PaisID and MunicipioID are looked up by code; when no code
                // matches, the subquery gives NULL for that column.
                string sql = Utils.Get_InsertSQL_DBCCCHECKIDENT("Pessoas", "PessoaID", string.Format(
                     @"
					INSERT INTO Pessoas 
					(EmpresaID, EmpresaOrigemID, Codigo, RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, Site, Email, Telefone, Celular, Whatsapp, Fax,
                    Logradouro, Numero, Complemento, Bairro, PaisID, MunicipioID, UF, CEP, Ativo, TipoCliente, Cliente, Fornecedor, Funcionario, Pagador,
                    Transportadora, Contador, ContadorCRC, Internacional, IndicadorIE, IDEstrangeiro, CadastroID, NomeContato, NumeroContrato, DataInicioContrato)
					OUTPUT INSERTED.PessoaID, INSERTED.GUID 
					VALUES 
					(@EmpresaID, @EmpresaOrigemID, @Codigo, @RazaoSocial, @NomeFantasia, @TipoEmpresa, @CNPJCPF, @IERG, @IM, @Site, @Email, @Telefone, @Celular, @Whatsapp, @Fax,
                    @Logradouro, @Numero, @Complemento, @Bairro, (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @CodigoPais),
                                        (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), @UF, @CEP, @Ativo, @TipoCliente, @Cliente, @Fornecedor, @Funcionario, @Pagador,
                    @Transportadora, @Contador, @ContadorCRC, @Internacional, @IndicadorIE, @IDEstrangeiro, @CadastroID, @NomeContato, @NumeroContrato, @DataInicioContrato)")
                    );
                _cn.ComandoSQL.CommandText = sql;
                // EmpresaID always comes from the current user, not from the passed object, while
                // EmpresaOrigemID is taken from the object.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaOrigemID", classe.EmpresaOrigemID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
                // An empty or null CNPJCPF is replaced by the fixed zero-filled masked string, so
                // this column never receives an empty value from Insert. The same rule is used in
                // Update.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", (classe.CNPJCPF == "" || classe.CNPJCPF == null ? "00.000.000/0000-00" : classe.CNPJCPF)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IERG", classe.IERG));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", classe.Site));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", classe.Celular));
                // Whatsapp is typed explicitly as NVarChar with size 15, and a null value is sent
                // as DBNull.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Whatsapp", SqlDbType.NVarChar, 15) { Value = (object)classe.Whatsapp ?? DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fax", classe.Fax));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                // CodigoPais and CodigoMunicipio are not stored directly; they feed the lookups
                // that resolve PaisID and MunicipioID in the SQL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCliente", classe.TipoCliente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cliente", classe.Cliente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fornecedor", classe.Fornecedor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Funcionario", classe.Funcionario));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pagador", classe.Pagador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Transportadora", classe.Transportadora));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Contador", classe.Contador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorCRC", classe.ContadorCRC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Internacional", classe.Internacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDEstrangeiro", classe.IDEstrangeiro));
                // CadastroID records the current user as the creator of the row.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                // A blank NomeContato is stored as NULL through SanitizeCadastroFiscalDbValue.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeContato", SanitizeCadastroFiscalDbValue(classe.NomeContato)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", (object)classe.NumeroContrato));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicioContrato", (object)classe.DataInicioContrato));

                // Reset before running the command so a failed insert never leaves the ID from an
                // earlier insert in _PessoaID.
                _pessoaID = 0;
                ErrorComando retorno = new ErrorComando();
                System.Data.DataTable result = _cn.ExecutaSelect(ref retorno);
                // A command that reports success but returns no row is turned into a failure with
                // LinhasAfetadas 0, because without the OUTPUT row the new record cannot be
                // confirmed.
                if (retorno.Success)
                {
                    if (result == null || result.Rows.Count == 0)
                    {
                        retorno.Success = false;
                        retorno.Mensagem = "Não foi possível confirmar o cadastro da pessoa. Nenhum identificador foi retornado pelo banco de dados.";
                        retorno.LinhasAfetadas = 0;
                    }
                }

                // Reached only when the OUTPUT row exists. PessoaID is read through ToString and
                // long.Parse, and GUID by a direct cast of the column value.
                if (retorno.Success && result != null && result.Rows.Count > 0)
                {
                    _pessoaID = long.Parse(result.Rows[0]["PessoaID"].ToString());
                    classe.PessoaID = long.Parse(result.Rows[0]["PessoaID"].ToString());
                    classe.GUID = (Guid)result.Rows[0]["GUID"];
                    // The log is written only after the IDs are known, and any error while logging
                    // is ignored so it cannot turn a successful insert into a failure.
                    try
                    {
                        // Log
                        Logs logClasse = new Logs();
                        Classes.AcessoDados.Logs logDadosClasse = new Classes.AcessoDados.Logs();
                        logDadosClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logDadosClasse.CadastroID = _userBO.UserID.Value;
                        logDadosClasse.IDTabela = classe.PessoaID;
                        logDadosClasse.Tabela = "Pessoas";
                        logDadosClasse.Tela = "Cadastros de Pessoas";
                        logDadosClasse.Log = logTxt;
                        logDadosClasse.IP = _userBO.IP;
                        logClasse.Insert(logDadosClasse);
                    }
                    catch
                    { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Requires a user and locates the row by classe.GUID. The object is normalized first, then
        /// the stored row is read, so getLogUpdate can compare the old values with the new, already
        /// normalized ones.
        /// </summary>
        public ErrorComando Update(Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            if (_userBO != null)
            {
                SanitizeCadastroFiscalFields(classe);
                var classeSelect = SelectByGUID(classe.GUID);
                var logTxt = this.getLogUpdate(classeSelect, classe);

                // Whatsapp uses COALESCE, so a null parameter keeps the stored number while every
                // other listed column is overwritten, including with NULL. PaisID and MunicipioID
                // are again resolved from codes and become NULL when no code matches. Columns not
                // listed, such as EmpresaID, Codigo and NomeContato, are not changed here.
                string sql = string.Format(
                        @"
						UPDATE Pessoas SET 
						RazaoSocial = @RazaoSocial, 
						NomeFantasia = @NomeFantasia, 
						TipoEmpresa = @TipoEmpresa, 
						CNPJCPF = @CNPJCPF, 
						IERG = @IERG, 
						IM = @IM, 
						Site = @Site, 
						Email = @Email, 
						Telefone = @Telefone, 
						Celular = @Celular,
						Whatsapp = COALESCE(@Whatsapp, Whatsapp),
						Fax = @Fax, 
						Logradouro = @Logradouro, 
						Numero = @Numero, 
						Complemento = @Complemento, 
						Bairro = @Bairro, 
						PaisID = (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @CodigoPais), 
						MunicipioID = (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio), 
						UF = @UF, 
						CEP = @CEP, 
						Ativo = @Ativo, 
						TipoCliente = @TipoCliente, 
                        Cliente = @Cliente,
                        Fornecedor = @Fornecedor,
                        Funcionario = @Funcionario,
                        Pagador = @Pagador,
                        Transportadora = @Transportadora,
						Contador = @Contador, 
						ContadorCRC = @ContadorCRC, 
						Internacional = @Internacional, 
						IndicadorIE = @IndicadorIE, 
						IDEstrangeiro = @IDEstrangeiro,
                        NumeroContrato = @NumeroContrato,                        
                        DataInicioContrato = @DataInicioContrato
						WHERE GUID = @GUID"
                    );
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", classe.RazaoSocial));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
                // Same CNPJCPF rule as in Insert: an empty or null value is written as the fixed
                // zero-filled string.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", (classe.CNPJCPF == "" || classe.CNPJCPF == null ? "00.000.000/0000-00" : classe.CNPJCPF)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IERG", classe.IERG));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IM", classe.IM));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Site", classe.Site));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Celular", classe.Celular));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Whatsapp", SqlDbType.NVarChar, 15) { Value = (object)classe.Whatsapp ?? DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fax", classe.Fax));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoPais", classe.CodigoPais));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", classe.CEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCliente", classe.TipoCliente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cliente", classe.Cliente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fornecedor", classe.Fornecedor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Funcionario", classe.Funcionario));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Pagador", classe.Pagador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Transportadora", classe.Transportadora));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Contador", classe.Contador));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContadorCRC", classe.ContadorCRC));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Internacional", classe.Internacional));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorIE", classe.IndicadorIE));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDEstrangeiro", classe.IDEstrangeiro));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", classe.NumeroContrato));
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataInicioContrato", classe.DataInicioContrato));
                // The log is written only when the UPDATE changed at least one row; when the GUID
                // matches nothing, the result is returned without a log entry.
                ErrorComando retorno = _cn.ExecutaComando(false);
                if (retorno.LinhasAfetadas > 0)
                {
                    try
                    {
                        //Log
                        Logs logClasse = new Logs();
                        Classes.AcessoDados.Logs logDadosClasse = new Classes.AcessoDados.Logs();
                        logDadosClasse.EmpresaID = _userBO.EmpresaID.Value;
                        logDadosClasse.CadastroID = _userBO.UserID.Value;
                        // The log is tied to the PessoaID of the row read before the update, not
                        // to classe.PessoaID.
                        logDadosClasse.IDTabela = classeSelect.PessoaID;
                        logDadosClasse.Tabela = "Pessoas";
                        logDadosClasse.Tela = "Cadastros de Pessoas";
                        logDadosClasse.Log = logTxt;
                        logDadosClasse.IP = _userBO.IP;
                        logClasse.Insert(logDadosClasse);
                    }
                    catch
                    { }
                }
                return retorno;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Atualiza os campos de pagamento e o nome do contato na tabela Pessoas.
        /// Permite NULL explícito nos campos de pagamento.
        /// </summary>
        public ErrorComando UpdateCheckoutPublicData(
            Guid guid,
            int formaPagamento,
            string nomeContato,
            string codigoClienteASAAS,
            string creditCardTokenClienteASAAS)
        {
            // Unlike Update, this method writes no audit log. It replaces FormaPagamento and
            // NomeContato and both payment fields in one statement.
            if (_userBO == null)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a acao UpdateCheckoutPublicData. UsuarioBO e NULL."
                };
            }

            string sql = @"
                UPDATE Pessoas SET
                    FormaPagamento = @FormaPagamento,
                    NomeContato = @NomeContato,
                    CodigoClienteASAAS = @CodigoClienteASAAS,
                    CreditCardTokenClienteASAAS = @CreditCardTokenClienteASAAS
                WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FormaPagamento", formaPagamento));
            // A blank contact name is stored as NULL after normalization.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeContato", SanitizeCadastroFiscalDbValue(nomeContato)));
            // A blank or whitespace-only code becomes DBNull and any other value is trimmed, so
            // calling with empty strings clears both payment columns.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClienteASAAS",
                string.IsNullOrWhiteSpace(codigoClienteASAAS) ? (object)DBNull.Value : codigoClienteASAAS.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CreditCardTokenClienteASAAS",
                string.IsNullOrWhiteSpace(creditCardTokenClienteASAAS) ? (object)DBNull.Value : creditCardTokenClienteASAAS.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Atualiza apenas o nome do contato/responsável na tabela Pessoas.
        /// </summary>
        public ErrorComando UpdateNomeContato(
            Guid guid,
            string nomeContato)
        {
            // The user check runs before the GUID check, so a call with no user and an empty GUID
            // reports the missing user.
            if (_userBO == null)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a ação UpdateNomeContato. UsuarioBO é NULL."
                };
            }

            // Guid.Empty is refused before any SQL runs, since it cannot identify a row.
            if (guid == Guid.Empty)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Pessoa inválida para atualizar o nome do responsável."
                };
            }

            string sql = @"
                UPDATE Pessoas SET
                    NomeContato = @NomeContato
                WHERE GUID = @GUID";

            // Sets CommandType to Text and clears any parameters already on the shared command
            // before adding its own two, so only @NomeContato and @GUID are sent.
            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Clear();
            // A blank name is written as NULL; any other value is first normalized by the cadastro
            // text rule.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NomeContato", SanitizeCadastroFiscalDbValue(nomeContato)));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Atualiza apenas os identificadores/tokens do ASAAS na tabela Pessoas.
        /// </summary>
        public ErrorComando UpdateAsaasPaymentData(
            Guid guid,
            string codigoClienteASAAS,
            string creditCardTokenClienteASAAS)
        {
            // Changes only the two payment columns; FormaPagamento and NomeContato keep their
            // stored values.
            if (_userBO == null)
            {
                return new ErrorComando()
                {
                    LinhasAfetadas = -1,
                    Success = false,
                    Mensagem = "Erro ao processar a acao UpdateAsaasPaymentData. UsuarioBO e NULL."
                };
            }

            string sql = @"
                UPDATE Pessoas SET
                    CodigoClienteASAAS = @CodigoClienteASAAS,
                    CreditCardTokenClienteASAAS = @CreditCardTokenClienteASAAS
                WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = sql;
            // A blank or whitespace-only value becomes NULL and any other value is trimmed, the
            // same rule used by UpdateCheckoutPublicData.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoClienteASAAS",
                string.IsNullOrWhiteSpace(codigoClienteASAAS) ? (object)DBNull.Value : codigoClienteASAAS.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CreditCardTokenClienteASAAS",
                string.IsNullOrWhiteSpace(creditCardTokenClienteASAAS) ? (object)DBNull.Value : creditCardTokenClienteASAAS.Trim()));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", guid));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Runs without checking for a user and writes no log. It returns true only when a row with
        /// this PessoaID was changed.
        /// </summary>
        public bool UpdatePagador(long PessoaID)
        {
            // Pagador XOR 1 flips the flag on each call: 0 becomes 1 and 1 becomes 0, so two calls
            // in a row restore the original value.
            string sql = "UPDATE Pessoas SET Pagador = Pagador^1 WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.CommandText = sql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", PessoaID));

            return _cn.ExecutaComando(false).LinhasAfetadas > 0;
        }
    }
}
