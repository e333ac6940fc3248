/*
 * Inserts and updates rows of the Pessoas table through the shared command object _cn: each method
 * sets CommandText, adds its parameters to _cn.ComandoSQL and runs one statement. Every method
 * that writes a row first checks _userBO, and the audit rows it writes take their EmpresaID,
 * UserID and IP from that object. UpdateNovasVendas and UpdateBusinessData read the current row
 * before changing it, so they can build a before/after log text. UpdateBusinessData hands off to
 * InsertBusinessData when no row exists yet. Each audit insert sits in a try/catch that swallows
 * any exception, so the caller always gets the result of the main statement.
 */
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using System;
using System.Runtime.InteropServices;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
        /// <summary>
        /// Overwrites the contact and billing columns of one person and returns the ErrorComando
        /// from ExecutaComando. If _userBO is null it returns a failure with LinhasAfetadas -1 and
        /// does not touch the database. The row used for the log is found by classe.GUID, while the
        /// UPDATE matches on classe.PessoaID, so both must point at the same person for the log to
        /// describe the real change.
        /// </summary>
        public ErrorComando UpdateNovasVendas(SyriVia.Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            if (_userBO != null)
            {
                // Runs before the old row is read and before any parameter is built, so the log
                // diff and the saved values both see classe after this call.
                SanitizeCadastroFiscalFields(classe);
                var oldItem = SelectByGUID(classe.GUID);
                // The before/after text is built from the row as it was before the UPDATE. It is
                // stored only if the UPDATE later affects at least one row.
                string strLogBeforeAfter = getLogUpdate(oldItem, classe);
                // Whatsapp is the only column guarded by COALESCE. A null classe.Whatsapp reaches
                // SQL as NULL, so the stored number is kept. Every other listed column is
                // overwritten with whatever classe holds.
                string strComandoSQL = @"
            UPDATE Pessoas SET
                NomeContato = @NomeContato,
                NomePagador = @NomePagador,
                Email = @Email,
                Telefone = @Telefone,
                Celular = @Celular,
                Whatsapp = COALESCE(@Whatsapp, Whatsapp),
                ObservacaoINTerna = @ObservacaoINTerna,
                ConcluirFinanceiro = @ConcluirFinanceiro,
                CobrancaEmpresaContratante = @CobrancaEmpresaContratante,
                DTNovoVencimento = @DTNovoVencimento,
                CobrarProporcional = @CobrarProporcional
            WHERE PessoaID = @PessoaID";

                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PessoaID", classe.PessoaID));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeContato", classe.NomeContato));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomePagador", classe.NomePagador));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Celular", classe.Celular));
                // Declared with an explicit NVarChar(15) type because a DBNull value gives ADO.NET
                // no type to infer. DBNull is what lets the COALESCE above fall back to the stored
                // value.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Whatsapp", System.Data.SqlDbType.NVarChar, 15) { Value = classe.Whatsapp ?? (object)DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ObservacaoINTerna", classe.ObservacaoINTerna));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ConcluirFinanceiro", classe.ConcluirFinanceiro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CobrancaEmpresaContratante", classe.CobrancaEmpresaContratante));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DTNovoVencimento", classe.DTNovoVencimento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CobrarProporcional", classe.CobrarProporcional));

                var error = this._cn.ExecutaComando(false);

                // A PessoaID that matches no row gives zero affected rows, so the error object is
                // returned without any audit entry.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        // If _userBO.EmpresaID or UserID has no value, .Value throws
                        // InvalidOperationException inside this try. The entry is then skipped and
                        // the update result is still returned.
                        var itemLog = new SyriVia.Classes.AcessoBanco.Logs(null);
                        var classeLog = new SyriVia.Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = oldItem.PessoaID;
                        classeLog.Tabela = "Pessoas";
                        classeLog.Tela = "Cadastro de Novas Vendas";
                        classeLog.Log = strLogBeforeAfter;
                        classeLog.IP = _userBO.IP;
                        itemLog.Insert(classeLog);
                    }
                    catch { /* isolate log failure */ }
                }

                return error;
            }

            // Returned when there is no current user, because the log fields above cannot be
            // filled without one.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação UpdateNovasVendas. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Creates the person row for the commercial data when UpdateBusinessData finds none. It
        /// reads _userBO without a null check, so callers must check it first, as
        /// UpdateBusinessData does. The OUTPUT clause returns the new PessoaID and GUID, which is
        /// why the statement runs through ExecutaSelect rather than ExecutaComando.
        /// </summary>
        private ErrorComando InsertBusinessData(SyriVia.Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            SanitizeCadastroFiscalFields(classe);
            // PaisID and MunicipioID are looked up by code inside the statement. A code with no
            // match yields NULL for that column. Ativo is always inserted as 1.
            string strComandoSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("Pessoas", "PessoaID", @"INSERT INTO Pessoas
                (EmpresaID, EmpresaOrigemID, Codigo, RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, Site, Email, Telefone, Celular, Whatsapp, Fax,
                Logradouro, Numero, Complemento, Bairro, PaisID, MunicipioID, UF, CEP, Ativo, TipoCliente, Cliente, Fornecedor, Funcionario, Pagador,
                Transportadora, Contador, ContadorCRC, Internacional, IndicadorIE, IDEstrangeiro, CadastroID, NumeroContrato, DataInicioContrato)
                OUTPUT INSERTED.PessoaID, INSERTED.GUID
                VALUES
                (@EmpresaID, @EmpresaOrigemID, @Codigo, @RazaoSocial, @NomeFantasia, @TipoEmpresa, @CNPJCPF, @IERG, @IM, @Site, @Email, @Telefone, @Celular, @Whatsapp, @Fax,
                @Logradouro, @Numero, @Complemento, @Bairro,
                (SELECT PaisID FROM Paises WITH (NOLOCK) WHERE Codigo = @CodigoPais),
                (SELECT MunicipioID FROM Municipios WITH (NOLOCK) WHERE Codigo = @CodigoMunicipio),
                @UF, @CEP, 1, @TipoCliente, @Cliente, @Fornecedor, @Funcionario, @Pagador, @Transportadora, @Contador, @ContadorCRC, @Internacional, @IndicadorIE, @IDEstrangeiro, @CadastroID, @NumeroContrato, @DataInicioContrato)");
            _cn.ComandoSQL.CommandText = strComandoSQL;

            // Example: if classe.EmpresaID is 0 and the user's EmpresaID is 7, the row is stored
            // under 7. EmpresaOrigemID falls back to the same user value when it is null.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", classe.EmpresaID > 0 ? classe.EmpresaID : (long)_userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaOrigemID", classe.EmpresaOrigemID.HasValue ? (object)classe.EmpresaOrigemID.Value : (object)(long)_userBO.EmpresaID.Value));
            // A Codigo of 0 or less is stored as 1.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo", classe.Codigo > 0 ? classe.Codigo : 1));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RazaoSocial", classe.RazaoSocial));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeFantasia", classe.NomeFantasia));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
            // A null or empty CNPJCPF is saved as this fixed mask string. UpdateBusinessData
            // applies the same rule, so both paths store the same value.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJCPF", string.IsNullOrEmpty(classe.CNPJCPF) ? "00.000.000/0000-00" : classe.CNPJCPF));
            // On insert, null text fields become empty strings. Whatsapp, IndicadorIE and
            // DataInicioContrato are the exceptions and go in as DBNull.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IERG", classe.IERG ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IM", classe.IM ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Site", classe.Site ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", classe.Email ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Telefone", classe.Telefone ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Celular", classe.Celular ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Whatsapp", System.Data.SqlDbType.NVarChar, 15) { Value = classe.Whatsapp ?? (object)DBNull.Value });
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Fax", classe.Fax ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Logradouro", classe.Logradouro ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Numero", classe.Numero ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Complemento", classe.Complemento ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Bairro", classe.Bairro ?? ""));
            // When CodigoPais is null, this fixed code is used for the country lookup.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CodigoPais", classe.CodigoPais ?? "01058"));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CEP", classe.CEP ?? ""));
            // On this path TipoCliente is always "99", whatever classe holds.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoCliente", "99"));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Cliente", classe.Cliente));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Fornecedor", classe.Fornecedor));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Funcionario", classe.Funcionario));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Pagador", classe.Pagador));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Transportadora", classe.Transportadora));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Contador", classe.Contador));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ContadorCRC", classe.ContadorCRC ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Internacional", classe.Internacional));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IndicadorIE", classe.IndicadorIE ?? (object)System.DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IDEstrangeiro", classe.IDEstrangeiro ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NumeroContrato", classe.NumeroContrato ?? ""));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DataInicioContrato", classe.DataInicioContrato ?? (object)System.DBNull.Value));

            var error = new ErrorComando();
            // ExecutaSelect reports its status through the ref error. Success here needs three
            // things: Success set, a non-null table, and at least one returned row.
            var result = _cn.ExecutaSelect(ref error);
            if (error.Success && result != null && result.Rows.Count > 0)
            {
                // The new key and GUID are written back into classe so the caller can use them.
                // The GUID cast is an unboxing cast, so the column must come back as a Guid.
                classe.PessoaID = long.Parse(result.Rows[0]["PessoaID"].ToString());
                classe.GUID = (Guid)result.Rows[0]["GUID"];
                try
                {
                    var itemLog = new SyriVia.Classes.AcessoBanco.Logs(null);
                    var classeLog = new SyriVia.Classes.AcessoDados.Logs();
                    classeLog.EmpresaID = _userBO.EmpresaID.Value;
                    classeLog.CadastroID = _userBO.UserID.Value;
                    classeLog.IDTabela = classe.PessoaID;
                    classeLog.Tabela = "Pessoas";
                    classeLog.Tela = "Configurações de Dados Comerciais";
                    // There is no earlier row to compare against, so the log stores a fixed
                    // sentence with the RazaoSocial instead of a diff.
                    classeLog.Log = $"Dados comerciais cadastrados para '{classe.RazaoSocial}'.";
                    classeLog.IP = _userBO.IP;
                    itemLog.Insert(classeLog);
                }
                catch { /* ignore log failure */ }
            }
            // The error is returned even when no row came back. In that case classe keeps its old
            // PessoaID and GUID.
            return error;
        }

        /// <summary>
        /// Updates or inserts a person's commercial data. It finds the existing row by GUID when
        /// one is supplied, otherwise by EmpresaID. It returns a failure with LinhasAfetadas -1
        /// when _userBO is null.
        /// </summary>
        public ErrorComando UpdateBusinessData(SyriVia.Classes.AcessoDados.Cadastros.Pessoas classe)
        {
            if (_userBO != null)
            {
                SanitizeCadastroFiscalFields(classe);
                // Example: if EmpresaOrigemID is null and the user's EmpresaID is 7, the lookup
                // below uses SelectByEmpresaID(7).
                long empresaIDVal = classe.EmpresaOrigemID ?? _userBO.EmpresaID.Value;

                // Guid.Empty counts as "no GUID given", so a blank GUID falls through to the
                // EmpresaID lookup.
                var oldItem = (classe.GUID != null && classe.GUID != Guid.Empty) 
                    ? SelectByGUID(classe.GUID) 
                    : SelectByEmpresaID(empresaIDVal);

                if (oldItem != null)
                {
                    // Copies the found GUID into classe because the UPDATE below matches rows only
                    // by GUID.
                    if (classe.GUID == null || classe.GUID == Guid.Empty)
                        classe.GUID = oldItem.GUID;
                }

                // InsertBusinessData writes its own log entry, so no before/after text is built on
                // this path.
                if (oldItem == null)
                {
                    // Se não existe, inserimos automaticamente.
                    return InsertBusinessData(classe);
                }

                string strLogBeforeAfter = getLogUpdateBusinessData(oldItem, classe);
                
                // Unlike the insert, text fields are passed through as they are, without
                // null-to-empty replacement. A country or municipality code with no match sets
                // that column to NULL.
                string strComandoSQL = $@"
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
					CEP = @CEP
					WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RazaoSocial", classe.RazaoSocial));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NomeFantasia", classe.NomeFantasia));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TipoEmpresa", classe.TipoEmpresa));
                // Uses the same fixed default for an empty CNPJCPF as InsertBusinessData.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJCPF", string.IsNullOrEmpty(classe.CNPJCPF) ? "00.000.000/0000-00" : classe.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IERG", classe.IERG));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IM", classe.IM));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Site", classe.Site));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Email", classe.Email));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Telefone", classe.Telefone));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Celular", classe.Celular));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Whatsapp", System.Data.SqlDbType.NVarChar, 15) { Value = classe.Whatsapp ?? (object)DBNull.Value });
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Fax", classe.Fax));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Logradouro", classe.Logradouro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Numero", classe.Numero));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Complemento", classe.Complemento));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Bairro", classe.Bairro));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CodigoPais", classe.CodigoPais));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CodigoMunicipio", classe.CodigoMunicipio));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UF", classe.UF));
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CEP", classe.CEP));
                // Taken from classe after the copy above, so it names the row that was read for
                // the log.
                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));

                var error = this._cn.ExecutaComando(false);

                // The log is written only when the GUID matched a row. The logged ID is the
                // PessoaID of the row that was read beforehand.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        var itemLog = new SyriVia.Classes.AcessoBanco.Logs(null);
                        var classeLog = new SyriVia.Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = oldItem.PessoaID;
                        classeLog.Tabela = "Pessoas";
                        classeLog.Tela = "Configurações de Dados Comerciais";
                        classeLog.Log = strLogBeforeAfter;
                        classeLog.IP = _userBO.IP;
                        itemLog.Insert(classeLog);
                    }
                    catch { /* isolate log failure */ }
                }

                return error;
            }

            // Returned without any database access when there is no current user.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
            };
        }

        /// <summary>
        /// Sets only FormaPagamento for one PessoaID. It returns just the Success flag:
        /// LinhasAfetadas is ignored and no audit entry is written.
        /// </summary>
        public bool UpdateFormaPagamento(long pessoaID, int formaPagamento)
        {
            // With no current user the method returns false and sends nothing to the database.
            if (_userBO == null)
                return false;
            // This method sets CommandType.Text explicitly before running plain SQL text.
            _cn.ComandoSQL.CommandType = System.Data.CommandType.Text;
            _cn.ComandoSQL.CommandText = @"
                UPDATE Pessoas
                SET FormaPagamento = @FormaPagamento
                WHERE PessoaID = @PessoaID";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FormaPagamento", formaPagamento));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@PessoaID", pessoaID));
            var result = _cn.ExecutaComando(false);
            return result.Success;
        }

        /// <summary>
        /// Flips the Ativo flag of the row with this GUID and logs the change. It returns a failure
        /// with LinhasAfetadas -1 when _userBO is null. oldItem is used without a null check, so
        /// the GUID must identify an existing row.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                var oldItem = SelectByGUID(GUID);
                // The log is built from the pre-toggle read. !oldItem.Ativo is the value the row
                // will hold after the XOR below.
                string strLogUpdate = getLogUpdateAtivo(oldItem.RazaoSocial, !oldItem.Ativo);

                // ativo atual 1, transforma em 0
                // ou ativo atual 0, transforma em 1
                string strComandoSQL = $"UPDATE Pessoas SET Ativo = Ativo^1 WHERE GUID = @GUID";
                // Ativo^1 toggles in SQL: 1^1 gives 0 and 0^1 gives 1. The flip therefore works
                // from the stored value, not from a value passed in.
                _cn.ComandoSQL.CommandText = strComandoSQL;

                _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

                var error = this._cn.ExecutaComando(false);

                // Zero affected rows means no audit entry, and the error is returned unchanged.
                if (error.LinhasAfetadas > 0)
                {
                    try
                    {
                        var itemLog = new SyriVia.Classes.AcessoBanco.Logs(null);
                        var classeLog = new SyriVia.Classes.AcessoDados.Logs();
                        classeLog.EmpresaID = _userBO.EmpresaID.Value;
                        classeLog.CadastroID = _userBO.UserID.Value;
                        classeLog.IDTabela = oldItem.PessoaID;
                        classeLog.Tabela = "Pessoas";
                        classeLog.Tela = "Cadastros de Pessoas";
                        classeLog.Log = strLogUpdate;
                        classeLog.IP = _userBO.IP;
                        itemLog.Insert(classeLog);
                    }
                    catch { /* isolate log failure */ }
                }

                return error;
            }

            // Returned when there is no current user, before the row is even read.
            return new ErrorComando()
            {
                LinhasAfetadas = -1,
                Success = false,
                Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL."
            };
        }
    }
}
