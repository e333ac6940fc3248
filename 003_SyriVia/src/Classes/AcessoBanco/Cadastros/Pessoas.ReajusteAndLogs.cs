/*
 * Finds active people due for a yearly price readjustment, marks a person as readjusted, loads one
 * person by document number, and builds readable audit text for changes to a person. Both
 * readjustment selects reset the shared _cn command, load SQL into it and then call
 * SelectPessoasReajuste, which runs it and maps each row through MapPessoaReajuste.
 * UpdateReajustarClientes writes the current date and month back to the person, which the two
 * selects' date rules then use to skip that person until the next cycle. The getLog helpers only
 * format strings from strItem and the objects passed in, without touching the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
        /// <summary>
        /// Returns paying people (PessoaPagadoraID in PessoasAgrupadas) that are active and have at
        /// least one qualifying grouped person, and that are themselves due for readjustment. The
        /// payer is not filtered on Cliente; only the grouped people in the EXISTS clause are
        /// filtered by company status.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.Pessoas> SelectReajustarClientesAgrupadores()
        {
            // A null _userBO gives null, while a failed or empty query gives an empty list from
            // SelectPessoasReajuste, so callers see these two outcomes differently.
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The command object is reused between calls, so old parameters are cleared before
            // this parameterless query is set.
            _cn.ComandoSQL.Parameters.Clear();

            // The EXISTS clause needs one grouped person that is active and whose origin company
            // is not cancelled, not flagged TesteContato, not EmpresaID 1 and not the fixed CNPJ.
            // The date rules work as follows. First, ReajustadoEm must fall before the first day
            // of the current month, so anyone readjusted this month is left out. Second, CONVERT
            // style 120 to CHAR(7) gives 'yyyy-mm' text, so a readjustment in May of one year only
            // passes from June of the next year. Alternatively, ReajusteMes equal to the current
            // month lets the person through in any month with that number. A null ReajustadoEm
            // passes both rules.
            _cn.ComandoSQL.CommandText = @"
                SELECT DISTINCT
                       p.PessoaID,
                       p.EmpresaID,
                       p.EmpresaOrigemID,
                       p.RazaoSocial,
                       p.NomeFantasia,
                       p.CNPJCPF,
                       p.Email,
                       p.ReajustadoEm,
                       p.ReajusteMes
                  FROM Pessoas p WITH (NOLOCK)
                 WHERE ISNULL(p.Ativo, 0) = 1
                   AND EXISTS (
                       SELECT 1
                         FROM PessoasAgrupadas pa WITH (NOLOCK)
                        INNER JOIN Pessoas ps WITH (NOLOCK) ON ps.PessoaID = pa.PessoaSistemaID
                        INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = ps.EmpresaOrigemID
                        WHERE pa.PessoaPagadoraID = p.PessoaID
                          AND pa.PessoaSistemaID IS NOT NULL
                          AND ISNULL(ps.Ativo, 0) = 1
                          AND ISNULL(e.Cancelada, 0) = 0
                          AND ISNULL(e.TesteContato, 0) = 0
                          AND e.EmpresaID NOT IN (1)
                          AND ISNULL(e.CNPJ, '') <> '12.345.678/0001-90'
                   )
                   AND (
                        p.ReajustadoEm IS NULL
                        OR p.ReajustadoEm < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
                   )
                   AND (
                        p.ReajustadoEm IS NULL
                        OR CONVERT(CHAR(7), DATEADD(YEAR, 1, p.ReajustadoEm), 120) < CONVERT(CHAR(7), GETDATE(), 120)
                        OR p.ReajusteMes = MONTH(GETDATE())
                   )
                   AND (
                       SELECT COUNT_BIG(1)
                         FROM ContasReceber cr WITH (NOLOCK)
                        WHERE cr.PessoaID = p.PessoaID
                          AND cr.Status IN (0, 1)
                          AND ISNULL(cr.Cancelado, 0) = 0
                          AND (cr.Parcela IS NULL OR cr.Parcela <> 'Compra do Sistema')
                          AND cr.DataVencimento >= DATEADD(YEAR, -1, CAST(GETDATE() AS DATE))
                          AND cr.DataVencimento < DATEADD(DAY, 1, CAST(GETDATE() AS DATE))
                   ) >= 12
                 ORDER BY p.RazaoSocial";

            // SelectPessoasReajuste runs whatever is now in _cn.ComandoSQL, so the text must be
            // fully set before this call.
            return SelectPessoasReajuste();
        }

        /// <summary>
        /// Returns the grouped people under one payer that are due for readjustment. It uses the
        /// same date and receivable rules as SelectReajustarClientesAgrupadores, applied to each
        /// grouped person instead of the payer. It also requires Cliente = 1.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.Pessoas> SelectReajustarClientesAgrupados(long pessoaPagadoraId)
        {
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // The receivables subquery counts titles with Status 0 or 1 that are not cancelled and
            // not labelled 'Compra do Sistema'. Each must be due from one year before today up to
            // today; the upper bound is before midnight of tomorrow, so any time on today's date
            // counts. At least 12 such titles are needed, so a person with 11 titles in that
            // window is not returned.
            _cn.ComandoSQL.CommandText = @"
                SELECT p.PessoaID,
                       p.EmpresaID,
                       p.EmpresaOrigemID,
                       p.RazaoSocial,
                       p.NomeFantasia,
                       p.CNPJCPF,
                       p.Email,
                       p.ReajustadoEm,
                       p.ReajusteMes
                  FROM PessoasAgrupadas pa WITH (NOLOCK)
                 INNER JOIN Pessoas p WITH (NOLOCK) ON p.PessoaID = pa.PessoaSistemaID
                 INNER JOIN Empresas e WITH (NOLOCK) ON e.EmpresaID = p.EmpresaOrigemID
                 WHERE pa.PessoaPagadoraID = @PessoaPagadoraID
                   AND pa.PessoaSistemaID IS NOT NULL
                   AND ISNULL(p.Ativo, 0) = 1
                   AND ISNULL(p.Cliente, 0) = 1
                   AND ISNULL(e.Cancelada, 0) = 0
                   AND ISNULL(e.TesteContato, 0) = 0
                   AND e.EmpresaID NOT IN (1)
                   AND ISNULL(e.CNPJ, '') <> '12.345.678/0001-90'
                   AND (
                        p.ReajustadoEm IS NULL
                        OR p.ReajustadoEm < DATEFROMPARTS(YEAR(GETDATE()), MONTH(GETDATE()), 1)
                   )
                   AND (
                        p.ReajustadoEm IS NULL
                        OR CONVERT(CHAR(7), DATEADD(YEAR, 1, p.ReajustadoEm), 120) < CONVERT(CHAR(7), GETDATE(), 120)
                        OR p.ReajusteMes = MONTH(GETDATE())
                   )
                   AND (
                       SELECT COUNT_BIG(1)
                         FROM ContasReceber cr WITH (NOLOCK)
                        WHERE cr.PessoaID = p.PessoaID
                          AND cr.Status IN (0, 1)
                          AND ISNULL(cr.Cancelado, 0) = 0
                          AND (cr.Parcela IS NULL OR cr.Parcela <> 'Compra do Sistema')
                          AND cr.DataVencimento >= DATEADD(YEAR, -1, CAST(GETDATE() AS DATE))
                          AND cr.DataVencimento < DATEADD(DAY, 1, CAST(GETDATE() AS DATE))
                   ) >= 12
                 ORDER BY p.RazaoSocial";

            // The payer id is bound as a parameter, not concatenated into the SQL text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaPagadoraID", pessoaPagadoraId));

            return SelectPessoasReajuste();
        }

        /// <summary>
        /// Stamps one person as readjusted now, which makes both selects exclude them for the rest
        /// of this month and until the date rules match again.
        /// </summary>
        public ErrorComando UpdateReajustarClientes(long pessoaId)
        {
            if (_userBO == null)
            {
                // LinhasAfetadas -1 marks that no statement was run at all.
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar o reajuste. UsuarioBO é NULL." };
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.Parameters.Clear();

            // GETDATE() is evaluated once per statement in SQL Server, so ReajusteMes always holds
            // the month of the ReajustadoEm value written here.
            _cn.ComandoSQL.CommandText = @"
                UPDATE Pessoas
                   SET ReajustadoEm = GETDATE(),
                       ReajusteMes = MONTH(GETDATE())
                 WHERE PessoaID = @PessoaID";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PessoaID", pessoaId));

            // The ErrorComando from _cn is returned unchanged, so success and affected rows come
            // from the execution layer.
            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Shared tail of both readjustment selects: it runs the prepared command and maps each row
        /// in the order the SQL returns it, which is by RazaoSocial.
        /// </summary>
        private List<Classes.AcessoDados.Cadastros.Pessoas> SelectPessoasReajuste()
        {
            ErrorComando error = new ErrorComando();
            // ExecutaSelect reports failure through the error object passed by ref, not through an
            // exception checked here.
            DataTable dt = _cn.ExecutaSelect(ref error);
            List<Classes.AcessoDados.Cadastros.Pessoas> lista = new List<Classes.AcessoDados.Cadastros.Pessoas>();

            // An error, a null table and zero rows all yield the same empty list, so callers
            // cannot tell a failed query from no eligible people.
            if (!error.Success || dt == null || dt.Rows.Count == 0)
            {
                return lista;
            }

            foreach (DataRow dr in dt.Rows)
            {
                lista.Add(MapPessoaReajuste(dr));
            }

            return lista;
        }

        /// <summary>
        /// Maps the nine columns both readjustment queries select; any change to their SELECT lists
        /// must be matched here.
        /// </summary>
        private static Classes.AcessoDados.Cadastros.Pessoas MapPessoaReajuste(DataRow dr)
        {
            // Null ids become 0, and null EmpresaOrigemID, ReajustadoEm and ReajusteMes stay null.
            // The text fields use ToString on the cell, and DBNull.Value.ToString() is an empty
            // string, so a null RazaoSocial arrives as "" rather than null.
            return new Classes.AcessoDados.Cadastros.Pessoas
            {
                PessoaID = dr["PessoaID"] == DBNull.Value ? 0 : Convert.ToInt64(dr["PessoaID"]),
                EmpresaID = dr["EmpresaID"] == DBNull.Value ? 0 : Convert.ToInt32(dr["EmpresaID"]),
                EmpresaOrigemID = dr["EmpresaOrigemID"] == DBNull.Value ? null : Convert.ToInt32(dr["EmpresaOrigemID"]),
                RazaoSocial = dr["RazaoSocial"]?.ToString(),
                NomeFantasia = dr["NomeFantasia"]?.ToString(),
                CNPJCPF = dr["CNPJCPF"]?.ToString(),
                Email = dr["Email"]?.ToString(),
                ReajustadoEm = dr["ReajustadoEm"] == DBNull.Value ? null : Convert.ToDateTime(dr["ReajustadoEm"]),
                ReajusteMes = dr["ReajusteMes"] == DBNull.Value ? null : Convert.ToInt32(dr["ReajusteMes"])
            };
        }

        /// <summary>
        /// Loads one person of EmpresaID 1 whose CNPJCPF matches the input exactly, or after both
        /// sides pass through dbo.fn_NormalizaDocumentoAlfanumerico. Returns null when no row comes
        /// back.
        /// </summary>
        public Classes.AcessoDados.Cadastros.Pessoas SelectByCNPJSync(string CNPJ)
        {
            // The string has no format placeholders, so string.Format with an empty argument array
            // leaves the SQL as written. The LEFT JOINs keep the person even without a matching
            // municipality or country.
            string sql = string.Format(@"SELECT 
                        P.PessoaID, P.EmpresaID, P.RazaoSocial, P.NomeFantasia, P.TipoEmpresa, P.CNPJCPF, P.IERG, P.IM, 
                        P.Site, P.Email, P.Telefone, P.Celular, P.Whatsapp, P.Fax, P.Logradouro,
                        P.Numero, P.Complemento, P.Bairro, P.PaisID, PS.Nome as Pais, 
                        P.MunicipioID, M.Nome as Municipio, m.Codigo as MunicipioCodIBGE,
                        P.UF, P.CEP, P.Ativo, P.Cliente, P.Fornecedor, P.Funcionario, P.Transportadora, P.Contador, P.Internacional, P.ContadorCRC, 
                        P.CadastroID, P.DataCadastro, P.Codigo, P.TipoCliente,
                        P.BoletoPercentualJurosDiaAtraso, P.BoletoPercentualMultaAtraso, P.IndicadorIE, P.IDEstrangeiro, P.BoletoPDFEmail, P.BoletoHTMLEmail
                        FROM Pessoas P
                        LEFT JOIN Municipios M on P.MunicipioID = M.MunicipioID
                        LEFT JOIN Paises PS on P.PaisID = PS.PaisID
                        WHERE (CNPJCPF = @CNPJ
                           OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJCPF) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ))
                          and P.EmpresaID = 1", new object[0]);

            _cn.ComandoSQL.CommandText = sql;
            // The document is sent as the @CNPJ parameter, and the same parameter feeds both the
            // exact and the normalised comparison.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ", CNPJ));
            ErrorComando error = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (dt == null || dt.Rows.Count <= 0)
            {
                return null;
            }

            // The query has no ORDER BY, so if several people match, which row comes first is up
            // to the database.
            DataRow dr = dt.Rows[0];
            // TipoEmpresa becomes 'J' only for the text "J"; any other value, including null,
            // becomes 'F'. Whatsapp is read only if the column exists in the result, and stays
            // null otherwise. IndicadorIE is null when the cell prints as an empty string, which
            // is how DBNull prints.
            Classes.AcessoDados.Cadastros.Pessoas pessoas = new Classes.AcessoDados.Cadastros.Pessoas
            {
                PessoaID = int.Parse(dr["PessoaID"].ToString()),
                EmpresaID = int.Parse(dr["EmpresaID"].ToString()),
                RazaoSocial = dr["RazaoSocial"].ToString(),
                NomeFantasia = dr["NomeFantasia"].ToString(),
                TipoEmpresa = dr["TipoEmpresa"].ToString() == "J" ? 'J' : 'F',
                CNPJCPF = dr["CNPJCPF"].ToString(),
                IERG = dr["IERG"].ToString(),
                IM = dr["IM"].ToString(),
                Site = dr["Site"].ToString(),
                Email = dr["Email"].ToString(),
                Telefone = dr["Telefone"].ToString(),
                Celular = dr["Celular"].ToString(),
                Whatsapp = dt.Columns.Contains("Whatsapp") ? dr["Whatsapp"].ToString() : null,
                Fax = dr["Fax"].ToString(),
                Logradouro = dr["Logradouro"].ToString(),
                Numero = dr["Numero"].ToString(),
                Complemento = dr["Complemento"].ToString(),
                Bairro = dr["Bairro"].ToString(),
                PaisID = (int)dr["PaisID"],
                Pais = dr["Pais"].ToString(),
                MunicipioID = (int)dr["MunicipioID"],
                Municipio = dr["Municipio"].ToString(),
                MunicipioCodIBGE = dr["MunicipioCodIBGE"].ToString(),
                UF = dr["UF"].ToString(),
                CEP = dr["CEP"].ToString(),
                Ativo = bool.Parse(dr["Ativo"].ToString()),
                Cliente = bool.Parse(dr["Cliente"].ToString()),
                Fornecedor = bool.Parse(dr["Fornecedor"].ToString()),
                Funcionario = bool.Parse(dr["Funcionario"].ToString()),
                Transportadora = bool.Parse(dr["Transportadora"].ToString()),
                Contador = bool.Parse(dr["Contador"].ToString()),
                Internacional = bool.Parse(dr["Internacional"].ToString()),
                ContadorCRC = dr["ContadorCRC"].ToString(),
                Codigo = (int)dr["Codigo"],
                TipoCliente = dr["TipoCliente"].ToString(),
                CadastroID = int.Parse(dr["CadastroID"].ToString()),
                DataCadastro = DateTime.Parse(dr["DataCadastro"].ToString()),
                BoletoPercentualJurosDiaAtraso = decimal.Parse(dr["BoletoPercentualJurosDiaAtraso"].ToString()),
                BoletoPercentualMultaAtraso = decimal.Parse(dr["BoletoPercentualMultaAtraso"].ToString()),
                BoletoPDFEmail = bool.Parse(dr["BoletoPDFEmail"].ToString()),
                BoletoHTMLEmail = bool.Parse(dr["BoletoHTMLEmail"].ToString()),
                IndicadorIE = dr["IndicadorIE"].ToString() != "" ? (int?)dr["IndicadorIE"] : null,
                IDEstrangeiro = dr["IDEstrangeiro"].ToString()
            };
            return pessoas;
        }

        /// <summary>
        /// Builds the deletion message from strItem and the given name, with the name in single
        /// quotes.
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' excluída.");

            return strLog.ToString();
        }

        /// <summary>
        /// Builds the insertion message in the same form as getLogDelete, but with the word
        /// "inserido".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append(strItem + " '" + Nome + "' inserido.");

            return strLog.ToString();
        }

        /// <summary>
        /// Compares the old and new records field by field and adds one line per changed field,
        /// each ending in a newline. For example, if only RazaoSocial and CEP differ, the result is
        /// the header plus two lines.
        /// </summary>
        private string getLogUpdate(Classes.AcessoDados.Cadastros.Pessoas OLD, Classes.AcessoDados.Cadastros.Pessoas NEW)
        {
            StringBuilder strLog = new StringBuilder();
            if (OLD.RazaoSocial != NEW.RazaoSocial)
            {
                strLog.Append("Razao Social do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocial + "' para '" + NEW.RazaoSocial + "'.\n");
            }
            if (OLD.NomeFantasia != NEW.NomeFantasia)
            {
                strLog.Append("Nome Fantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");
            }
            if (OLD.TipoEmpresa != NEW.TipoEmpresa)
            {
                strLog.Append("Tipo de Empresa do " + strItem.ToLower() + " alterado de '" + OLD.TipoEmpresa + "' para '" + NEW.TipoEmpresa + "'.\n");
            }
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                strLog.Append("CNPJ/CPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
            if (OLD.IERG != NEW.IERG)
            {
                strLog.Append("IE/RG do " + strItem.ToLower() + " alterado de '" + OLD.IERG + "' para '" + NEW.IERG + "'.\n");
            }
            if (OLD.IM != NEW.IM)
            {
                strLog.Append("IM de " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n");
            }
            if (OLD.Email != NEW.Email)
            {
                strLog.Append("Email de " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                strLog.Append("Telefone de " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
            // A null new Whatsapp is treated as not supplied, so clearing Whatsapp to null
            // produces no log line.
            if (NEW.Whatsapp != null && OLD.Whatsapp != NEW.Whatsapp)
            {
                strLog.Append("WhatsApp de " + strItem.ToLower() + " alterado de '" + OLD.Whatsapp + "' para '" + NEW.Whatsapp + "'.\n");
            }
            if (OLD.Celular != NEW.Celular)
            {
                strLog.Append("Celular de " + strItem.ToLower() + " alterado de '" + OLD.Celular + "' para '" + NEW.Celular + "'.\n");
            }
            if (OLD.Fax != NEW.Fax)
            {
                strLog.Append("Fax do " + strItem.ToLower() + " alterado de '" + OLD.Fax + "' para '" + NEW.Fax + "'.\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                strLog.Append("Logradouro de " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                strLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                strLog.Append("Complemento de " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                strLog.Append("Bairro de " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.CodigoPais != NEW.CodigoPais)
            {
                strLog.Append("Identificação do Pais de " + strItem.ToLower() + " alterado de '" + OLD.CodigoPais + "' para '" + NEW.CodigoPais + "'.\n");
            }
            if (OLD.CodigoMunicipio != NEW.CodigoMunicipio)
            {
                strLog.Append("Identificação do Municipio de " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipio + "' para '" + NEW.CodigoMunicipio + "'.\n");
            }
            if (OLD.UF != NEW.UF)
            {
                strLog.Append("UF de " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                strLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
            // Unlike the other lines, the status line keeps strItem's original case, names the
            // person by the old RazaoSocial and shows only the new state.
            if (OLD.Ativo != NEW.Ativo)
            {
                strLog.Append("Status de " + strItem + " '" + OLD.RazaoSocial + "' alterado para '" + (NEW.Ativo == true ? "ATIVO" : "INATIVO") + "'.\n");
            }
            if (OLD.TipoCliente != NEW.TipoCliente)
            {
                strLog.Append("Tipo de Cliente do " + strItem.ToLower() + " alterado de '" + OLD.TipoCliente + "' para '" + NEW.TipoCliente + "'.\n");
            }
            if (OLD.Cliente != NEW.Cliente)
            {
                strLog.Append("Cliente do " + strItem.ToLower() + " alterado de '" + OLD.Cliente.ToString() + "' para '" + NEW.Cliente.ToString() + "'.\n");
            }
            if (OLD.Fornecedor != NEW.Fornecedor)
            {
                strLog.Append("Fornecedor de " + strItem.ToLower() + " alterado de '" + OLD.Fornecedor.ToString() + "' para '" + NEW.Fornecedor.ToString() + "'.\n");
            }
            if (OLD.Funcionario != NEW.Funcionario)
            {
                strLog.Append("Funcionario de " + strItem.ToLower() + " alterado de '" + OLD.Funcionario.ToString() + "' para '" + NEW.Funcionario.ToString() + "'.\n");
            }
            if (OLD.Transportadora != NEW.Transportadora)
            {
                strLog.Append("Transportadora de " + strItem.ToLower() + " alterado de '" + OLD.Transportadora.ToString() + "' para '" + NEW.Transportadora.ToString() + "'.\n");
            }
            if (OLD.Contador != NEW.Contador)
            {
                strLog.Append("Contador de " + strItem.ToLower() + " alterado de '" + OLD.Contador.ToString() + "' para '" + NEW.Contador.ToString() + "'.\n");
            }
            if (OLD.ContadorCRC != NEW.ContadorCRC)
            {
                strLog.Append("Número CRC do Contador de " + strItem.ToLower() + " alterado de '" + OLD.ContadorCRC + "' para '" + NEW.ContadorCRC + "'.\n");
            }
            if (OLD.Internacional != NEW.Internacional)
            {
                strLog.Append("Internacional do " + strItem.ToLower() + " alterado de '" + OLD.Internacional.ToString() + "' para '" + NEW.Internacional.ToString() + "'.\n");
            }
            if (OLD.IndicadorIE != NEW.IndicadorIE)
            {
                strLog.Append("Indicador IE do " + strItem.ToLower() + " alterado de '" + OLD.IndicadorIE.ToString() + "' para '" + NEW.IndicadorIE.ToString() + "'.\n");
            }
            if (OLD.IDEstrangeiro != NEW.IDEstrangeiro)
            {
                strLog.Append("Identificação Estrangeira do " + strItem.ToLower() + " alterado de '" + OLD.IDEstrangeiro + "' para '" + NEW.IDEstrangeiro + "'.\n");
            }

            // The header is prepended only when some field changed, so a call with no differences
            // returns an empty string.
            if (strLog.ToString() != "")
            {
                strLog.Insert(0, strItem + " '" + NEW.RazaoSocial + "' alterado:\n");
            }

            return strLog.ToString();
        }

        /// <summary>
        /// Builds audit text for business-data edits. If there is no old record, it returns a
        /// single "registered" message.
        /// </summary>
        private string getLogUpdateBusinessData(Classes.AcessoDados.Cadastros.Pessoas OLD, Classes.AcessoDados.Cadastros.Pessoas NEW)
        {
            // With OLD null, NEW may also be null; NEW?.RazaoSocial then adds nothing, leaving
            // empty quotes in the message.
            if (OLD == null)
            {
                return "Dados comerciais cadastrados para '" + NEW?.RazaoSocial + "'.";
            }

            StringBuilder strLog = new StringBuilder();

            // This comparison covers a narrower set than getLogUpdate: it adds Site but leaves out
            // CNPJCPF, CodigoPais, Ativo, TipoCliente, the role flags, ContadorCRC, Internacional,
            // IndicadorIE and IDEstrangeiro.
            if (OLD.RazaoSocial != NEW.RazaoSocial)
            {
                strLog.Append("Razao Social do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocial + "' para '" + NEW.RazaoSocial + "'.\n");
            }
            if (OLD.NomeFantasia != NEW.NomeFantasia)
            {
                strLog.Append("Nome Fantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");
            }
            if (OLD.TipoEmpresa != NEW.TipoEmpresa)
            {
                strLog.Append("Tipo de Empresa do " + strItem.ToLower() + " alterado de '" + OLD.TipoEmpresa + "' para '" + NEW.TipoEmpresa + "'.\n");
            }
            if (OLD.IERG != NEW.IERG)
            {
                strLog.Append("IE/RG do " + strItem.ToLower() + " alterado de '" + OLD.IERG + "' para '" + NEW.IERG + "'.\n");
            }
            if (OLD.IM != NEW.IM)
            {
                strLog.Append("IM de " + strItem.ToLower() + " alterado de '" + OLD.IM + "' para '" + NEW.IM + "'.\n");
            }
            if (OLD.Site != NEW.Site)
            {
                strLog.Append("Site de " + strItem.ToLower() + " alterado de '" + OLD.Site + "' para '" + NEW.Site + "'.\n");
            }
            if (OLD.Email != NEW.Email)
            {
                strLog.Append("Email de " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                strLog.Append("Telefone de " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
            if (NEW.Whatsapp != null && OLD.Whatsapp != NEW.Whatsapp)
            {
                strLog.Append("WhatsApp de " + strItem.ToLower() + " alterado de '" + OLD.Whatsapp + "' para '" + NEW.Whatsapp + "'.\n");
            }
            if (OLD.Celular != NEW.Celular)
            {
                strLog.Append("Celular de " + strItem.ToLower() + " alterado de '" + OLD.Celular + "' para '" + NEW.Celular + "'.\n");
            }
            if (OLD.Fax != NEW.Fax)
            {
                strLog.Append("Fax do " + strItem.ToLower() + " alterado de '" + OLD.Fax + "' para '" + NEW.Fax + "'.\n");
            }
            if (OLD.Logradouro != NEW.Logradouro)
            {
                strLog.Append("Logradouro de " + strItem.ToLower() + " alterado de '" + OLD.Logradouro + "' para '" + NEW.Logradouro + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                strLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                strLog.Append("Complemento de " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                strLog.Append("Bairro de " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.CodigoMunicipio != NEW.CodigoMunicipio)
            {
                strLog.Append("Identificação do Municipio de " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipio + "' para '" + NEW.CodigoMunicipio + "'.\n");
            }
            if (OLD.UF != NEW.UF)
            {
                strLog.Append("UF de " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                strLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }

            // As in getLogUpdate, the header goes in at position 0 only when at least one line was
            // added, so no change returns an empty string.
            if (strLog.ToString() != "")
            {
                strLog.Insert(0, strItem + " '" + NEW.RazaoSocial + "' alterado:\n");
            }

            return strLog.ToString();
        }

        /// <summary>
        /// Builds a one-line status message for the given name. It has no trailing newline and
        /// keeps strItem's original case, and any true value gives "ATIVO".
        /// </summary>
        private string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            StringBuilder strLog = new StringBuilder();
            strLog.Append("Status de " + strItem + " '" + Nome + "' alterado para '" + (Ativo == true ? "ATIVO" : "INATIVO") + "'.");

            return strLog.ToString();
        }

    }
}
