/*
 * Records payment events in a PagamentoLogs table and answers whether an action has already been
 * logged as successful. Each instance owns its own Connection and, on construction, creates the
 * table if it is missing; ExistsSuccessfulAction repeats that check before querying. Insert reads
 * back the values the database generates and copies them into the object passed by reference.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Financeiro;
using PagamentoLogsDados = SyriVia.Classes.AcessoDados.Financeiro.PagamentoLogs;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public class PagamentoLogs
    {
        private readonly Connection _cn;
        private readonly UsuarioBO _userBO;

        /// <summary>
        /// Any error from the table check is swallowed, so construction does not fail on a database
        /// error.
        /// </summary>
        public PagamentoLogs(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
            EnsureTableExists();
        }

        /// <summary>
        /// Returns the ErrorComando in every case. It fills LogPagamentoID, GUID and DataCadastro
        /// on classe only when the insert succeeded and its OUTPUT row came back.
        /// </summary>
        public ErrorComando Insert(ref PagamentoLogsDados classe)
        {
            // OUTPUT INSERTED returns the identity, the NEWID GUID and the GETDATE timestamp as a
            // one-row result, which is why this runs through ExecutaSelect.
            _cn.ComandoSQL.CommandText = @"
                INSERT INTO PagamentoLogs
                (
                    EmpresaID,
                    ContaReceberID,
                    BoletoID,
                    PessoaID,
                    GatewayTipo,
                    TipoPagamento,
                    Rota,
                    ContentType,
                    HeadersRelevantes,
                    PayloadBruto,
                    IdentificadorExterno,
                    ReferenciaPedido,
                    StatusAnterior,
                    StatusNovo,
                    AcaoAplicada,
                    Sucesso,
                    Mensagem,
                    IP,
                    CadastroID
                )
                OUTPUT INSERTED.LogPagamentoID, INSERTED.GUID, INSERTED.DataCadastro
                VALUES
                (
                    @EmpresaID,
                    @ContaReceberID,
                    @BoletoID,
                    @PessoaID,
                    @GatewayTipo,
                    @TipoPagamento,
                    @Rota,
                    @ContentType,
                    @HeadersRelevantes,
                    @PayloadBruto,
                    @IdentificadorExterno,
                    @ReferenciaPedido,
                    @StatusAnterior,
                    @StatusNovo,
                    @AcaoAplicada,
                    @Sucesso,
                    @Mensagem,
                    @IP,
                    @CadastroID
                )";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", classe.EmpresaID));
            // Nullable IDs and null strings are sent as DBNull, since a plain null SqlParameter
            // value leaves the parameter unsupplied.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", classe.ContaReceberID.HasValue ? (object)classe.ContaReceberID.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BoletoID", classe.BoletoID.HasValue ? (object)classe.BoletoID.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", classe.PessoaID.HasValue ? (object)classe.PessoaID.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GatewayTipo", classe.GatewayTipo.HasValue ? (object)classe.GatewayTipo.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoPagamento", classe.TipoPagamento.HasValue ? (object)classe.TipoPagamento.Value : DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Rota", classe.Rota ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContentType", classe.ContentType ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@HeadersRelevantes", classe.HeadersRelevantes ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PayloadBruto", classe.PayloadBruto ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IdentificadorExterno", classe.IdentificadorExterno ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReferenciaPedido", classe.ReferenciaPedido ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusAnterior", classe.StatusAnterior ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@StatusNovo", classe.StatusNovo ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AcaoAplicada", classe.AcaoAplicada ?? (object)DBNull.Value));
            // Sucesso and CadastroID are sent as-is because both columns are NOT NULL.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Sucesso", classe.Sucesso));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mensagem", classe.Mensagem ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IP", classe.IP ?? (object)DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", classe.CadastroID));

            var erro = new ErrorComando();
            var dt = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                classe.LogPagamentoID = dt.Rows[0]["LogPagamentoID"].GetValue(0);
                // The uniqueidentifier column arrives in the DataTable as a Guid, so it is cast
                // directly.
                classe.GUID = dt.Rows[0]["GUID"] == DBNull.Value ? (Guid?)null : (Guid)dt.Rows[0]["GUID"];
                classe.DataCadastro = dt.Rows[0]["DataCadastro"].GetValue(DateTime.Now);
            }

            return erro;
        }

        /// <summary>
        /// Matches a successful log for this company and action, narrowed by each optional filter
        /// that has a value. A blank action, a failed query and any exception all return false.
        /// </summary>
        public bool ExistsSuccessfulAction(
            int empresaId,
            int? contaReceberId,
            int? gatewayTipo,
            string identificadorExterno,
            string acaoAplicada)
        {
            if (string.IsNullOrWhiteSpace(acaoAplicada))
            {
                return false;
            }

            try
            {
                EnsureTableExists();
                // Clearing drops parameters left on this instance's command by an earlier call.
                _cn.ComandoSQL.Parameters.Clear();
                _cn.ComandoSQL.CommandText = @"
                    SELECT TOP 1 1
                    FROM PagamentoLogs WITH (NOLOCK)
                    WHERE EmpresaID = @EmpresaID
                      AND Sucesso = 1
                      AND AcaoAplicada = @AcaoAplicada";

                // A filter is appended only when it has a value, so a null argument widens the
                // match instead of requiring NULL. For example, contaReceberId 42, gatewayTipo
                // null and identificadorExterno "tx1 " add the ContaReceberID and
                // IdentificadorExterno tests, the second compared with "tx1".
                if (contaReceberId.HasValue)
                {
                    _cn.ComandoSQL.CommandText += " AND ContaReceberID = @ContaReceberID";
                }

                if (gatewayTipo.HasValue)
                {
                    _cn.ComandoSQL.CommandText += " AND GatewayTipo = @GatewayTipo";
                }

                if (!string.IsNullOrWhiteSpace(identificadorExterno))
                {
                    _cn.ComandoSQL.CommandText += " AND IdentificadorExterno = @IdentificadorExterno";
                }

                // All five parameters are added even when the text does not use them; SQL Server
                // ignores parameters that the statement does not reference.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaId));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ContaReceberID", contaReceberId.HasValue ? (object)contaReceberId.Value : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GatewayTipo", gatewayTipo.HasValue ? (object)gatewayTipo.Value : DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IdentificadorExterno", string.IsNullOrWhiteSpace(identificadorExterno) ? (object)DBNull.Value : identificadorExterno.Trim()));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AcaoAplicada", acaoAplicada));

                var erro = new ErrorComando();
                var dt = _cn.ExecutaSelect(ref erro);
                return erro.Success && dt != null && dt.Rows.Count > 0;
            }
            catch
            {
                // Errors read the same as finding no successful match.
                return false;
            }
        }

        /// <summary>
        /// Creates dbo.PagamentoLogs with its columns and defaults only when no user table of that
        /// name exists. Otherwise the batch does nothing, so repeated calls are harmless.
        /// </summary>
        private void EnsureTableExists()
        {
            try
            {
                // The IDENTITY column and the defaults supply the values that Insert reads back
                // through OUTPUT. An existing table is never altered by this batch.
                _cn.ComandoSQL.CommandText = @"
                    IF OBJECT_ID('dbo.PagamentoLogs', 'U') IS NULL
                    BEGIN
                        CREATE TABLE dbo.PagamentoLogs
                        (
                            LogPagamentoID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                            GUID UNIQUEIDENTIFIER NOT NULL CONSTRAINT DF_PagamentoLogs_GUID DEFAULT NEWID(),
                            EmpresaID INT NOT NULL,
                            ContaReceberID INT NULL,
                            BoletoID BIGINT NULL,
                            PessoaID BIGINT NULL,
                            GatewayTipo INT NULL,
                            TipoPagamento INT NULL,
                            Rota NVARCHAR(120) NULL,
                            ContentType NVARCHAR(255) NULL,
                            HeadersRelevantes NVARCHAR(MAX) NULL,
                            PayloadBruto NVARCHAR(MAX) NULL,
                            IdentificadorExterno NVARCHAR(255) NULL,
                            ReferenciaPedido NVARCHAR(255) NULL,
                            StatusAnterior NVARCHAR(100) NULL,
                            StatusNovo NVARCHAR(100) NULL,
                            AcaoAplicada NVARCHAR(100) NULL,
                            Sucesso BIT NOT NULL CONSTRAINT DF_PagamentoLogs_Sucesso DEFAULT(0),
                            Mensagem NVARCHAR(MAX) NULL,
                            IP NVARCHAR(100) NULL,
                            CadastroID INT NOT NULL CONSTRAINT DF_PagamentoLogs_CadastroID DEFAULT(0),
                            DataCadastro DATETIME NOT NULL CONSTRAINT DF_PagamentoLogs_DataCadastro DEFAULT(GETDATE())
                        );
                    END";
                // The result is ignored, and the empty catch swallows any failure, including
                // lacking rights to create tables.
                _cn.ExecutaComando(false);
            }
            catch
            {
            }
        }
    }
}
