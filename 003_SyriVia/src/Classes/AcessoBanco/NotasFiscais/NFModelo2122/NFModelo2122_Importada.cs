/*
 * Stores and reads imported model 21/22 invoice records in the NFModelo2122_Importada table
 * through one Connection held by the instance. Delete and Insert first check for a UsuarioBO;
 * without one they return a failed ErrorComando with LinhasAfetadas -1 and run no SQL. Delete
 * reads the record first so it can write an audit log after a successful delete. Insert lets the
 * database pick the invoice number inside the INSERT statement and keeps the new NotaFiscalID in
 * _NotaFiscalID. getNumeroNFByID places its result in NumeroNF instead of returning it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {
        /// <summary>
        /// Created once in the constructor and shared by every method, each of which sets
        /// CommandText and adds its parameters on the same ComandoSQL.
        /// </summary>
        private Connection _cn = null;
        /// <summary>
        /// May be null, since the constructor argument is optional; Delete and Insert test it,
        /// getNumeroNFByID does not.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;
        /// <summary>
        /// Set by Insert from the OUTPUT row; it keeps its earlier value, 0 by default, when the
        /// insert fails.
        /// </summary>
        private long _notaFiscalID = 0;
        public long _NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }

        private string strItem = "Notas Fiscais Modelo 2122";

        /// <summary>
        /// Filled by getNumeroNFByID; left unchanged when that lookup finds no row.
        /// </summary>
        private int numeroNF = 0;
        public int NumeroNF
        {
            get { return numeroNF; }
            set { numeroNF = value; }
        }

        public NFModelo2122_Importada(SyriVia.BusinessObject.UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        public ErrorComando Delete(long NotaFiscalID)
        {
            if (_userBO != null)
            {
                // The record is read before the DELETE because its number and ID are needed for
                // the log text and would be gone afterwards.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada nf = this.SelectByID(NotaFiscalID);
                string log = this.getLogDelete(nf.NumeroNF.ToString());

                string strSQL = string.Format(@"DELETE FROM NFModelo2122_Importada WHERE @NotaFiscalID = NotaFiscalID");

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));
                ErrorComando error = _cn.ExecutaComando(false);

                //GRAVA LOG//            
                if (error.LinhasAfetadas > 0)
                {
                    // Logging runs only after rows were deleted, and the empty catch keeps a
                    // logging failure from changing the returned result of a delete that already
                    // happened.
                    try
                    {
                        Logs aLog = new Logs(null);
                        SyriVia.Classes.AcessoDados.Logs bLog = new SyriVia.Classes.AcessoDados.Logs();

                        // If EmpresaID or UserID have no value, .Value throws, the catch swallows
                        // it and no log row is written.
                        bLog.EmpresaID = _userBO.EmpresaID.Value;
                        bLog.CadastroID = _userBO.UserID.Value;
                        bLog.IDTabela = nf.NotaFiscalID;
                        bLog.Tabela = "NFModelo2122_Importada";
                        bLog.Tela = "Notas Fiscais/NFModelo2122";
                        bLog.Log = log;
                        bLog.IP = _userBO.IP;

                        aLog.Insert(bLog);
                    }
                    catch { }
                }

                return error;
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada nf, bool importada, bool ZerarNumeroNF2122Mes, int NumeroIncialNF21,
            bool ZerarNumeroNF21Serie)
        {
            if (_userBO != null)
            {
                string strNumeroNF = "";
                // Running numbering, not reset monthly: takes the highest NumeroNF for this
                // company and model, also for this series when ZerarNumeroNF21Serie is set, and
                // adds 1. With existing numbers 5, 6 and 7, grouping by NumeroNF and ordering
                // descending leaves 7, so the new invoice gets 8. With no rows, the value of
                // NumeroIncialNF21 is written into the SQL text and used.
                if (!ZerarNumeroNF2122Mes)
                {
                    strNumeroNF = $@"
            (
                CASE WHEN EXISTS (SELECT TOP (1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                    FROM NFModelo2122_Importada
                    WHERE EmpresaID = @EmpresaID and Modelo = @Modelo {(ZerarNumeroNF21Serie ? " and Serie = @Serie " : "")}
                    GROUP BY NumeroNF
                    ORDER BY NumeroNF DESC)
                THEN
                    (SELECT NumeroNF FROM  (SELECT TOP (1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                        FROM NFModelo2122_Importada
                        WHERE EmpresaID = @EmpresaID and Modelo = @Modelo {(ZerarNumeroNF21Serie ? " and Serie = @Serie " : "")}
                        GROUP BY NumeroNF
                        ORDER BY NumeroNF DESC) AS T)
                ELSE
                    (SELECT {NumeroIncialNF21})
                END 
            )";
                }
                else
                {
                    // Monthly numbering: only rows whose DataEmissao has the same year and month
                    // as the new invoice count. With 10 and 11 already in March, a March invoice
                    // gets 12; the first April invoice gets NumeroIncialNF21, because MAX over no
                    // rows is null.
                    strNumeroNF = $@"
            (
                SELECT CASE
                        WHEN MAX(NumeroNF) is null THEN {NumeroIncialNF21}
                        WHEN MAX(NumeroNF) is not null THEN ISNULL(MAX(NumeroNF), 0) + 1
                       END AS NumeroNF
                FROM NFModelo2122_Importada
                WHERE EmpresaID = @EmpresaID and Modelo = @Modelo and
                    YEAR(DataEmissao) = YEAR(@DataEmissao) And MONTH(DataEmissao) = MONTH(@DataEmissao)
                    {(ZerarNumeroNF21Serie ? " and Serie = @Serie " : "")}
            )";
                }

                // The OUTPUT clause returns the new NotaFiscalID and GUID as a result row, which
                // is why the statement is run with ExecutaSelect. MunicipioVerificado is always
                // inserted as 0, and spaces are removed from CNPJCPF inside the SQL.
                string strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo2122_Importada", "NotaFiscalID", @"
        INSERT INTO NFModelo2122_Importada
            (EmpresaID, ID, IDVSCOMSyncNFe, RazaoSocial, Endereco, Numero, Complemento, Bairro, Cidade, Estado, CEP,
            CNPJCPF, IERG, DiaVencimento, Modelo, CFOP, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao,
            DataEmissao, DataPrestacao, DataPrestacaoFinal, NumeroNF, Serie, Observacao, DiscriminacaoServicosNF21, CadastroID, 
            TipoCliente, MunicipioVerificado, CodOperacao, MunicipioCodIBGE)
        OUTPUT INSERTED.NotaFiscalID, INSERTED.GUID
        VALUES
            (@EmpresaID, @ID, @IDVSCOMSyncNFe, @RazaoSocial, @Endereco, @Numero, @Complemento, @Bairro, @Cidade, @Estado, 
            @CEP, replace(@CNPJCPF, ' ', ''), @IERG, @DiaVencimento, @Modelo, @CFOP, @Telefone, @Email, @CodigoConsumidor, 
            @TipoAssinante, @TipoUtilizacao, @DataEmissao, @DataPrestacao, @DataPrestacaoFinal, " + strNumeroNF + @", @Serie, @Observacao, 
            @DiscriminacaoServicosNF21, @CadastroID, @TipoCliente, 0, @CodOperacao, @MunicipioCodIBGE)");

                // The address is trimmed first so that a leading "- " is found even after spaces.
                // The Length > 1 check keeps Substring(0, 2) from throwing on a one-character
                // address. Example: " - Rua A" becomes "Rua A".
                string Logradouro = Utils.TiraEspacosInicialFinal(nf.Endereco);
                if (Logradouro.Length > 1 && Logradouro.Substring(0, 2) == "- ") { Logradouro = Logradouro.Substring(2); }

                _cn.ComandoSQL.CommandText = strSQL;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", nf.EmpresaID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", nf.ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IDVSCOMSyncNFe", nf.IDVSCOMSyncNFe));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@RazaoSocial", Utils.TiraEspacosInicialFinal(nf.RazaoSocial)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Endereco", Utils.TiraEspacosInicialFinal(Logradouro)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Numero", nf.Numero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Complemento", Utils.TiraEspacosInicialFinal(nf.Complemento)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Bairro", Utils.TiraEspacosInicialFinal(nf.Bairro)));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Cidade", Utils.TiraEspacosInicialFinal(nf.Cidade)));
                // Estado and CEP must not be null, since ToUpper and Replace are called on them
                // directly. Dots are removed from CEP, so "12.345-678" is sent as "12345-678".
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Estado", nf.Estado.ToUpper()));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEP", nf.CEP.Replace(".", "")));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", nf.CNPJCPF));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IERG", nf.IERG));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiaVencimento", nf.DiaVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Modelo", nf.Modelo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", nf.CFOP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Telefone", nf.Telefone));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Email", nf.Email));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoConsumidor", nf.CodigoConsumidor));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", nf.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", nf.TipoUtilizacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataEmissao", nf.DataEmissao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacao", nf.DataPrestacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataPrestacaoFinal", nf.DataPrestacaoFinal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Serie", nf.Serie));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", nf.Observacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiscriminacaoServicosNF21", nf.DiscriminacaoServicosNF21));
                // CadastroID comes from the logged-in user, not from the nf object.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCliente", nf.TipoCliente));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodOperacao", nf.CodOperacao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MunicipioCodIBGE", nf.MunicipioCodIBGE == "" ? null : nf.MunicipioCodIBGE));

                ErrorComando error = new ErrorComando();
                // Only the first returned row is read. Any failure or empty result is replaced by
                // a generic message, so the original error text from ExecutaSelect is not
                // returned.
                DataTable dt = _cn.ExecutaSelect(ref error);
                if (error.Success && dt != null && dt.Rows.Count > 0)
                {
                    _notaFiscalID = long.Parse(dt.Rows[0]["NotaFiscalID"].ToString()); ;
                    return error;
                }
                else
                {
                    return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao inserir dados no banco." };
                }
            }
            else
            {
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Takes no user check and returns nothing; callers read NumeroNF afterwards. On an error
        /// or an unknown ID, NumeroNF keeps its previous value.
        /// </summary>
        public void getNumeroNFByID(long NotaFiscalID)
        {
            string strSQL = string.Format(@"SELECT NumeroNF FROM NFModelo2122_Importada WHERE NotaFiscalID = @NotaFiscalID");

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {

               // A NULL NumeroNF becomes an empty string through ToString, and int.Parse then
               // throws.
               NumeroNF = int.Parse(dt.Rows[0]["NumeroNF"].ToString());

            }
        }
    }
}
