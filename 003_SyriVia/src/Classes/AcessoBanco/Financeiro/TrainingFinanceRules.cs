/*
 * Reads company 1's accounts receivable to judge a client, found by CPF or CNPJ. It finds the open
 * system-purchase charge, the earliest open charge of another kind, the charges already due, and
 * whether the system purchase counts as confirmed. Every query matches the document either exactly
 * or after both sides go through dbo.fn_NormalizaDocumentoAlfanumerico. Each method sets the
 * command text and the @CNPJCPF parameter on the Connection created in the constructor, then runs
 * ExecutaSelect. Rows are mapped only when the returned ErrorComando reports success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Financeiro;

namespace SyriVia.Classes.AcessoBanco.Financeiro
{
    public class TrainingFinanceRules
    {
        private readonly Connection _cn;

        public TrainingFinanceRules(UsuarioBO userBO = null)
        {
            _cn = new Connection();
        }

        public AcessoDados.Financeiro.ContasReceber SelectByEmAbertoSyncHabilitacao(string cnpjCpf)
        {
            // Open (Status = 0) charge of company 1 whose Parcela is exactly 'Compra do Sistema'.
            // Here the Pessoas join has no P.EmpresaID filter, and TOP (1) has no ORDER BY, so
            // with several matches any one of them may be returned.
            string query = @"SELECT TOP (1) C.ContaReceberID, C.DataVencimento
                                 FROM ContasReceber C WITH (NOLOCK)
                                 INNER JOIN Pessoas P WITH (NOLOCK) ON P.PessoaID = C.PessoaID
                                 WHERE C.EmpresaID = 1
                                   AND (P.CNPJCPF = @CNPJCPF
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(P.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF))
                                   AND C.Status = 0
                                   AND C.Parcela = 'Compra do Sistema'";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", cnpjCpf));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Only the first row is read; both columns are parsed back from their string form, and
            // DateTime.Parse uses the current culture, the same culture that ToString used.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Financeiro.ContasReceber
                {
                    ContaReceberID = int.Parse(dt.Rows[0]["ContaReceberID"].ToString()),
                    DataVencimento = DateTime.Parse(dt.Rows[0]["DataVencimento"].ToString())
                };
            }
            // null stands both for a failed select and for no matching charge.
            return null;
        }

        public AcessoDados.Financeiro.ContasReceber SelectByEmAbertoSync(string cnpjCpf)
        {
            // Earliest-due open charge whose Parcela is anything but 'Compra do Sistema'. With
            // open charges due on the 10th and the 20th, ORDER BY DataVencimento with TOP (1)
            // returns the one due on the 10th.
            string query = @"SELECT TOP (1) C.ContaReceberID, C.DataVencimento
                                 FROM ContasReceber C WITH (NOLOCK)
                                 INNER JOIN Pessoas P WITH (NOLOCK) ON P.PessoaID = C.PessoaID AND P.EmpresaID = 1
                                 WHERE C.EmpresaID = 1
                                   AND (P.CNPJCPF = @CNPJCPF
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(P.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF))
                                   AND C.Status = 0
                                   AND C.Parcela <> 'Compra do Sistema'
                                 ORDER BY DataVencimento";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", cnpjCpf));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new AcessoDados.Financeiro.ContasReceber
                {
                    ContaReceberID = int.Parse(dt.Rows[0]["ContaReceberID"].ToString()),
                    DataVencimento = DateTime.Parse(dt.Rows[0]["DataVencimento"].ToString())
                };
            }
            return null;
        }

        public List<AcessoDados.Financeiro.ContasReceber> SelectByValidaClienteTreinamento(string cnpjCpf)
        {
            // Every charge of the client in company 1 that is due today or earlier, newest first,
            // whatever its Status or Quitado. Converting both sides to date compares days only, so
            // a charge due today at any hour is included. The inner join to Empresas on
            // EmpresaOrigemID leaves out people whose origin company row does not exist.
            string query = @"SELECT C.ContaReceberID, C.DataVencimento, C.Parcela, C.Quitado, C.Status
                                 FROM ContasReceber C WITH (NOLOCK)
                                 INNER JOIN Pessoas P WITH (NOLOCK) ON P.PessoaID = C.PessoaID AND P.EmpresaID = 1
                                 INNER JOIN Empresas E WITH (NOLOCK) ON E.EmpresaID = P.EmpresaOrigemID
                                 WHERE C.EmpresaID = 1
                                   AND (P.CNPJCPF = @CNPJCPF
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(P.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF))
                                   AND CONVERT(date, C.DataVencimento, 103) <= CONVERT(date, GETDATE(), 103)
                                 ORDER BY C.DataVencimento DESC";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", cnpjCpf));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            var lista = new List<AcessoDados.Financeiro.ContasReceber>();
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Each row becomes one ContasReceber; Quitado is read through its "True"/"False"
                // text with bool.Parse, and Status through int.Parse.
                foreach (DataRow item in dt.Rows)
                {
                    lista.Add(new AcessoDados.Financeiro.ContasReceber
                    {
                        ContaReceberID = int.Parse(item["ContaReceberID"].ToString()),
                        DataVencimento = DateTime.Parse(item["DataVencimento"].ToString()),
                        Parcela = item["Parcela"].ToString(),
                        Quitado = bool.Parse(item["Quitado"].ToString()),
                        Status = int.Parse(item["Status"].ToString())
                    });
                }
            }
            // An empty list, never null, is returned when the select fails or finds nothing.
            return lista;
        }

        /// <summary>
        /// Indica se o documento/CNPJ possui compra do sistema confirmada
        /// (Quitado=1 com Status diferente de 9, ou Quitado=0 com Status=1).
        /// </summary>
        public bool VerificaCompraSistemaConfirmada(string cnpjCpf)
        {
            // Unlike the other queries, this one does not filter cr.EmpresaID; only the person
            // must belong to company 1. For example, a paid charge with Status 9 (Quitado = 1,
            // Status = 9) does not count, and neither does an unpaid charge with Status 0.
            const string query = @"SELECT cr.ContaReceberID
                                 FROM ContasReceber cr WITH (NOLOCK)
                                 INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = cr.PessoaID AND p.EmpresaID = 1
                                 WHERE (p.CNPJCPF = @CNPJCPF
                                        OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF))
                                   AND cr.Parcela = 'Compra do Sistema'
                                   AND ((cr.Quitado = 1 AND cr.Status <> 9) OR (cr.Quitado = 0 AND cr.Status = 1))";

            _cn.ComandoSQL.CommandText = query;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCPF", cnpjCpf));
            var erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);

            // Any returned row gives true; a failed select gives false, the same answer as having
            // no confirmed purchase.
            return erro.Success && dt != null && dt.Rows.Count > 0;
        }
    }
}
