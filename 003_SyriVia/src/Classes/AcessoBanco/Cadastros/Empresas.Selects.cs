/*
 * Reads and updates rows of the Empresas table and maps them onto
 * SyriVia.Classes.AcessoDados.Cadastros.Empresas objects. Every method works through the shared
 * _cn.ComandoSQL command: it sets CommandText, adds its parameters, runs ExecutaSelect or
 * ExecutaComando and checks the ErrorComando or the row count. Parameters left on that command
 * carry into the next call unless they are cleared. Many methods return null, false or an empty
 * list when _userBO is null. The reads by ID, by GUID and for copy all end in SelectByIDCore,
 * while UpdateCanceladosVencidosGetIds lists companies to e-mail and UpdateCanceladaEnvioEmail
 * marks each one so it drops out of later lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Enuns;
using static SyriVia.Classes.AcessoDados.Cadastros.Empresas;


namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Empresas
    {
        /// <summary>
        /// Seleciona a Empresa pelo EmpresaID
        /// </summary>
        /// <param name="EmpresaID"></param>
        public SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByID(int EmpresaID)
        {
            // With no logged user the read is refused before any SQL runs. Once a user exists, any
            // EmpresaID is loaded, and it is not compared with _userBO.EmpresaID as it is in
            // SelectByIDParaCopia.
            if (_userBO == null)
            {
                return null;
            }

            return SelectByIDCore(EmpresaID);
        }

        /// <summary>
        /// Seleciona a empresa a partir do identificador externo (GUID).
        /// </summary>
        /// <param name="guid">Identificador externo.</param>
        public SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByGUID(Guid guid)
        {
            // A missing user or an empty Guid returns null without running a query.
            if (_userBO == null || guid == Guid.Empty)
            {
                return null;
            }

            // The lookup takes two steps. This query only finds the EmpresaID for the GUID, and
            // SelectByIDCore then loads the full record, so both reads share one mapping.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.CommandText = @"
                SELECT EmpresaID
                FROM Empresas WITH (NOLOCK)
                WHERE GUID = @GUID";

            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", guid));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // A GUID with no row, a failed query or a null table all give null. If several rows
            // match, only the first EmpresaID is used.
            if (!err.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            // Clearing here removes @GUID before SelectByIDCore adds @EmpresaID, because that
            // method appends to whatever the shared command already holds.
            _cn.ComandoSQL.Parameters.Clear();
            return SelectByIDCore(Convert.ToInt32(dt.Rows[0]["EmpresaID"]));
        }

        /// <summary>
        /// Does the same load as SelectByID but skips the _userBO check, so it returns the company
        /// even when no user is set. Being internal, it can be called only from this assembly.
        /// </summary>
        internal SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByIDForPublicBillet(int EmpresaID)
        {
            return SelectByIDCore(EmpresaID);
        }

        /// <summary>
        /// Seleciona a empresa pelo identificador para os fluxos de copia.
        /// Diferente de SelectByID, exige que a empresa seja a do usuario
        /// e le os dados sem NOLOCK.
        /// </summary>
        /// <param name="empresaID"></param>
        public SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByIDParaCopia(int empresaID)
        {
            // The copy flow accepts only the user's own company: a missing user or any other
            // empresaID returns null before the query runs. For example, a user of company 7 who
            // asks for company 8 gets null.
            if (_userBO == null || _userBO.EmpresaID != empresaID)
            {
                return null;
            }

            // Passing usarNoLock as false drops the NOLOCK hints, so the copy reads only committed
            // data and not rows that another transaction may still roll back.
            return SelectByIDCore(empresaID, usarNoLock: false);
        }

        /// <summary>
        /// Shared loader behind the ID and GUID reads. It returns a fully mapped company, or null
        /// when the query fails or finds nothing, and it never checks _userBO itself.
        /// </summary>
        private SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByIDCore(int EmpresaID, bool usarNoLock = true)
        {
            // The same hint string goes into the FROM clause and both LEFT JOINs; an empty string
            // leaves plain table reads.
            string noLock = usarNoLock ? "WITH (NOLOCK)" : string.Empty;
            string strSql = $@"
				SELECT e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.TipoEmpresa, e.CNPJ, e.IE, e.IM, e.Site, e.EmailContato, e.Telefone, e.Celular, e.Fax, e.Logradouro, 
                pa.Nome as NomePais, pa.Codigo as CodigoPais, m.Nome as NomeMunicipio, m.Codigo as CodigoMunicipio,
                e.Numero, e.Complemento, e.Bairro, e.PaisID, e.MunicipioID, e.UF, e.CEP, e.SistTributacao, e.SeguimentoEmpresa, e.SeguimentoOutro, e.TesteContato, e.Sac, e.CodFistel, e.Skype, {GetEmpresaOptionalColumnsSelect("e")}, e.CadastroData, e.CadastroIP
				FROM Empresas e {noLock}
                LEFT JOIN Paises pa {noLock} ON pa.PaisID = e.PaisID
				LEFT JOIN Municipios m {noLock} ON m.MunicipioID = e.MunicipioID
                WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = strSql;

            // Parameters are appended, not reset, so a caller that has already used the shared
            // command must clear it first, as SelectByGUID does.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // Only the first row is mapped; EmpresaID is the filter, so one row is expected.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas();

                emp.EmpresaID = int.Parse(dt.Rows[0]["EmpresaID"].ToString());
                emp.RazaoSocial = dt.Rows[0]["RazaoSocial"].ToString();
                emp.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                emp.TipoEmpresa = dt.Rows[0]["TipoEmpresa"].ToString();
                emp.CNPJ = dt.Rows[0]["CNPJ"].ToString();
                emp.IE = dt.Rows[0]["IE"].ToString();
                emp.IM = dt.Rows[0]["IM"].ToString();
                emp.Site = dt.Rows[0]["Site"].ToString();
                emp.EmailContato = dt.Rows[0]["EmailContato"].ToString();
                emp.Telefone = dt.Rows[0]["Telefone"].ToString();
                emp.Celular = dt.Rows[0]["Celular"].ToString();
                emp.Fax = dt.Rows[0]["Fax"].ToString();
                emp.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                emp.Numero = dt.Rows[0]["Numero"].ToString();
                emp.Complemento = dt.Rows[0]["Complemento"].ToString();
                emp.Bairro = dt.Rows[0]["Bairro"].ToString();
                // These direct casts need non-null PaisID, MunicipioID, SistTributacao,
                // TesteContato and CadastroData, because a DBNull there raises
                // InvalidCastException. Text columns use ToString, so a NULL becomes an empty
                // string. NomePais and the other joined names also come out empty when the LEFT
                // JOIN finds no country or city.
                emp.PaisID = (int)dt.Rows[0]["PaisID"];
                emp.CodigoPais = dt.Rows[0]["CodigoPais"].ToString();
                emp.NomePais = dt.Rows[0]["NomePais"].ToString();
                emp.MunicipioID = (int)dt.Rows[0]["MunicipioID"];
                emp.CodigoMunicipio = dt.Rows[0]["CodigoMunicipio"].ToString();
                emp.NomeMunicipio = dt.Rows[0]["NomeMunicipio"].ToString();
                emp.UF = dt.Rows[0]["UF"].ToString();
                emp.CEP = dt.Rows[0]["CEP"].ToString();
                emp.SistTributacao = (int)dt.Rows[0]["SistTributacao"];
                // DBNull.ToString() yields an empty string, so a NULL SeguimentoEmpresa maps to
                // eSeguimentoEmpresa.Outros; any stored value is cast to int.
                emp.SeguimentoEmpresa = dt.Rows[0]["SeguimentoEmpresa"].ToString() == "" ? (int)eSeguimentoEmpresa.Outros : (int)dt.Rows[0]["SeguimentoEmpresa"];
                emp.SeguimentoOutro = dt.Rows[0]["SeguimentoOutro"].ToString();
                emp.TesteContato = (bool)dt.Rows[0]["TesteContato"];
                emp.Sac = dt.Rows[0]["Sac"].ToString();
                emp.CodFistel = dt.Rows[0]["CodFistel"].ToString();
                emp.Skype = dt.Rows[0]["Skype"].ToString();
                // PreencherCamposOpcionais receives the same row, which carries the columns that
                // GetEmpresaOptionalColumnsSelect added to the SELECT list.
                PreencherCamposOpcionais(dt.Rows[0], emp);
                emp.CadastroData = (DateTime)dt.Rows[0]["CadastroData"];
                emp.CadastroIP = dt.Rows[0]["CadastroIP"].ToString();

                // Runs last, after every column is copied, so it receives the filled object with
                // its EmpresaID already set.
                CarregarRelacionamentosPlanosEApis(emp);

                return emp;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns only EmpresaID and CNPJ. Unlike the other reads, it throws a DataException when
        /// the query fails, so a caller can tell a database error apart from a company that does
        /// not exist, which returns null. It also reads without NOLOCK.
        /// </summary>
        public SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectIdentidadeFiscalSegura(int empresaID)
        {
            if (_userBO == null)
            {
                return null;
            }

            _cn.ComandoSQL.CommandText = @"
                SELECT EmpresaID, CNPJ
                  FROM Empresas
                 WHERE EmpresaID = @EmpresaID";
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // The message from ErrorComando is used when it is present; a blank one falls back to
            // a fixed text.
            if (!err.Success || dt == null)
            {
                throw new DataException(string.IsNullOrWhiteSpace(err.Mensagem)
                    ? "Falha ao consultar a identidade fiscal da empresa."
                    : err.Mensagem);
            }

            if (dt.Rows.Count == 0)
            {
                return null;
            }

            // Convert.ToString turns a DBNull CNPJ into an empty string, and the ?? covers any
            // null, so CNPJ is never null here.
            return new SyriVia.Classes.AcessoDados.Cadastros.Empresas
            {
                EmpresaID = Convert.ToInt32(dt.Rows[0]["EmpresaID"]),
                CNPJ = Convert.ToString(dt.Rows[0]["CNPJ"]) ?? string.Empty
            };
        }

        /// <summary>
        /// Atualiza todas as empresas onde cancelada está como false, e já venceram o prazo de inadimplencia.
        /// A atualização se baseia no último título a receber liberado da empresa.
        /// </summary>
        public List<int> UpdateCanceladosVencidosGetIds()
        {
            // Without a user this returns an empty list, not null, so callers can loop over the
            // result directly.
            if (_userBO == null)
            {
                return new List<int>();
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The batch first cancels and then lists. The UPDATE sets Cancelada = 1 for each
            // company that is not yet cancelled, has CanceladaData set, and whose latest
            // receivable with Status 1 fell due at least one month ago; that receivable is the one
            // with the highest DataVencimento, then the highest ContaReceberID. For example, a
            // last due date on day 10 of a month qualifies from day 10 of the next month. CROSS
            // APPLY drops companies with no such receivable, so they are never cancelled here.
            // OUTPUT records the updated IDs in @Atualizadas.
            _cn.ComandoSQL.CommandText = @"
                SET NOCOUNT ON;

                DECLARE @Atualizadas TABLE (EmpresaID INT PRIMARY KEY);

                UPDATE E
                   SET E.Cancelada = 1
                OUTPUT INSERTED.EmpresaID INTO @Atualizadas(EmpresaID)
                  FROM Empresas E
                 CROSS APPLY (
                        SELECT TOP (1) cr.DataVencimento
                          FROM Pessoas p WITH (NOLOCK)
                         INNER JOIN ContasReceber cr WITH (NOLOCK) ON cr.PessoaID = p.PessoaID
                         WHERE (p.EmpresaOrigemID = E.EmpresaID OR p.EmpresaID = E.EmpresaID)
                           AND cr.Status = 1
                         ORDER BY cr.DataVencimento DESC, cr.ContaReceberID DESC
                       ) UltimaParcelaLiberada
                 WHERE ISNULL(E.Cancelada, 0) = 0
                   AND E.CanceladaData IS NOT NULL
                   AND DATEADD(MONTH, 1, UltimaParcelaLiberada.DataVencimento) <= GETDATE();

                SELECT DISTINCT EmpresaID
                  FROM (
                        SELECT A.EmpresaID
                          FROM @Atualizadas A
                        UNION
                        SELECT E.EmpresaID
                          FROM Empresas E WITH (NOLOCK)
                         CROSS APPLY (
                                SELECT TOP (1) cr.DataVencimento
                                  FROM Pessoas p WITH (NOLOCK)
                                 INNER JOIN ContasReceber cr WITH (NOLOCK) ON cr.PessoaID = p.PessoaID
                                 WHERE (p.EmpresaOrigemID = E.EmpresaID OR p.EmpresaID = E.EmpresaID)
                                   AND cr.Status = 1
                                 ORDER BY cr.DataVencimento DESC, cr.ContaReceberID DESC
                               ) UltimaParcelaLiberada
                         WHERE ISNULL(E.Cancelada, 0) = 1
                           AND E.CanceladaData IS NOT NULL
                           AND DATEADD(MONTH, 1, UltimaParcelaLiberada.DataVencimento) <= GETDATE()
                       ) EmpresasPendentes
                 WHERE EXISTS (
                        SELECT 1
                          FROM Empresas E WITH (NOLOCK)
                         WHERE E.EmpresaID = EmpresasPendentes.EmpresaID
                           AND ISNULL(E.CanceladaEnvioEmail, 0) = 0
                       )
                 ORDER BY EmpresaID;";

            // The SELECT in the batch returns the companies just cancelled plus those already
            // cancelled that meet the same due-date rule, but only while CanceladaEnvioEmail is 0
            // or NULL. A company cancelled on an earlier run therefore keeps appearing until
            // UpdateCanceladaEnvioEmail marks it. SET NOCOUNT ON suppresses the UPDATE's row-count
            // message, so the batch's only output is that SELECT.
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            List<int> ids = new List<int>();
            // A failed batch also returns an empty list, so callers cannot tell an error apart
            // from having no pending companies.
            if (!err.Success || dt == null)
            {
                return ids;
            }

            // The HashSet keeps the first occurrence of each ID in the SQL order, so ids stays
            // sorted by EmpresaID even if a row repeats.
            var unicos = new System.Collections.Generic.HashSet<int>();
            foreach (DataRow linha in dt.Rows)
            {
                // GetValue is given 0 as its fallback argument, and the check below skips any ID
                // of 0 or less.
                int empresaID = linha["EmpresaID"].GetValue(0);
                if (empresaID > 0 && unicos.Add(empresaID))
                {
                    ids.Add(empresaID);
                }
            }

            return ids;
        }

        /// <summary>
        /// Após enviar o e-mail de empresa cancelada, pode já atualizar o campo CanceladaEnvioEmail como true.
        /// </summary>
        /// <param name="EmpresaID"></param>
        public bool UpdateCanceladaEnvioEmail(int EmpresaID)
        {
            if (_userBO == null)
            {
                return false;
            }

            string strSql = @"
                UPDATE Empresas
                   SET CanceladaEnvioEmail = 1
                 WHERE EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandType = CommandType.Text;
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            // Returns true only when a row changed, so an EmpresaID with no row returns false.
            // Once CanceladaEnvioEmail is 1, the company is left out of the list that
            // UpdateCanceladosVencidosGetIds returns.
            return _cn.ExecutaComando(false).LinhasAfetadas > 0;
        }


        /// <summary>
        /// Deleta todas as empresas que houveram cadastro teste
        /// </summary>
        public bool DeleteEmpresasTestes()
        {
            if (_userBO == null)
            {
                return false;
            }

            _cn.ComandoSQL.CommandType = CommandType.Text;
            // The trailing SELECT 1 gives ExecutaSelect a row to return, so success is judged by
            // err.Success and that row, not by the rows the procedure touched.
            _cn.ComandoSQL.CommandText = @"
                EXEC up_delDadosParaTestes;
                SELECT 1 AS Ok;";

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            return err.Success && dt != null && dt.Rows.Count > 0;
        }

        public bool? SelectTesteContatoAtivoByID(int EmpresaID)
        {
            // This method makes no _userBO check. A company that is cancelled or missing, or a
            // failed query, yields null, so the result has three states: null, false or true.
            string strSql = @"
                SELECT TOP 1 TesteContato
                  FROM Empresas WITH (NOLOCK)
                 WHERE EmpresaID = @EmpresaID
                   AND ISNULL(Cancelada, 0) = 0";

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", EmpresaID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            if (!err.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            // A NULL TesteContato goes to GetValue with false as its fallback argument.
            return dt.Rows[0]["TesteContato"].GetValue(false);
        }

        /// <summary>
        /// Metodo SelectByDocumentExists
        /// </summary>
        /// Verifica se existe empresa com o documento passado como parametro (CNPJ ou CPF).
        /// <param name="CNPJ">empresa</param>
        public bool SelectByDocumentExists(string CNPJ)
        {
            // A row counts as a match when CNPJ equals the parameter exactly, or when
            // dbo.fn_NormalizaDocumentoAlfanumerico gives the same result for the stored value and
            // the parameter. COUNT always returns one row, and the test below reads that count. No
            // _userBO check is made.
            string strSql = string.Format(@"SELECT Count(EmpresaID) as EmpresaID FROM Empresas 
                                                WHERE CNPJ = @CNPJ
                                                OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJ) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)");            

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJ", CNPJ));
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // A failed query also returns false, the same answer as no match.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                if (int.Parse(dt.Rows[0]["EmpresaID"].ToString()) > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Pega todas as empresas que devem ser enviadas a NFSe no mes atual.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> SelectEnviarNFSe()
        {
            // Today's date is cut to day 1 of the current month and passed on as the competencia.
            var competenciaAtual = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return SelectEnviarNFSe(competenciaAtual);
        }

        /// <summary>
        /// Pega todas as empresas que devem ser enviadas a NFSe de uma competencia especifica.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> SelectEnviarNFSe(DateTime competencia)
        {
            // Any date is cut to its month. For example, a competencia on day 17 gives the range
            // from day 1 of that month up to, but not including, day 1 of the next month, which
            // fits the >= and < tests on DataVencimento.
            DateTime inicioCompetencia = new DateTime(competencia.Year, competencia.Month, 1);
            DateTime fimCompetencia = inicioCompetencia.AddMonths(1);

            // A company is listed when NFSE is 1, it has no CanceladaData and it is not cancelled.
            // It also needs a person whose EmpresaOrigemID points to it and who is not in
            // PessoasAgrupadas as payer or system person, with a receivable due in the range that
            // is not cancelled, has a positive Valor and whose Parcela is not 'Compra do Sistema'.
            // DISTINCT collapses the repeated rows the joins produce when several receivables
            // qualify.
            string strSql = $@"SELECT Distinct e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.TipoEmpresa,e.CNPJ, e.IE, e.IM, 
                        e.Site, e.EmailContato, e.Telefone, e.Celular, e.Fax, e.Logradouro, e.Numero, 
                        e.Complemento, e.Bairro, e.MunicipioID, m.Nome as Municipio, m.Codigo as MunicipioCodIBGE, 
                        e.UF, e.CEP, SistTributacao, SeguimentoEmpresa, SeguimentoOutro, TesteContato,Sac,CodFistel, Skype, {GetEmpresaOptionalColumnsSelect("e")},
                        50 as 'QUANTNOTAFATURA', 49.9 as 'VALORNOTAFATURA'
                        
						FROM Empresas e WITH (NOLOCK)
						LEFT JOIN Municipios m WITH (NOLOCK) on m.MunicipioID = e.MunicipioID
						INNER JOIN Pessoas p WITH (NOLOCK) on p.EmpresaOrigemID = e.EmpresaID
				        INNER JOIN ContasReceber cr WITH (NOLOCK) ON cr.PessoaID = p.PessoaID
                        WHERE e.NFSE = 1 AND e.CanceladaData IS NULL AND ISNULL(e.Cancelada, 0) = 0
                          AND NOT EXISTS (
                              SELECT 1
                              FROM PessoasAgrupadas pa WITH (NOLOCK)
                              WHERE pa.PessoaPagadoraID = p.PessoaID
                                 OR pa.PessoaSistemaID = p.PessoaID
                          )
                          AND cr.DataVencimento >= @InicioCompetencia
                          AND cr.DataVencimento < @FimCompetencia
                          AND ISNULL(cr.Cancelado, 0) = 0
                          AND (cr.Parcela IS NULL OR cr.Parcela <> N'Compra do Sistema')
                          AND cr.Valor > 0
                        ORDER BY e.EmpresaID";

            // Clearing first keeps parameters from an earlier call off this query, which needs
            // exactly @InicioCompetencia and @FimCompetencia.
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@InicioCompetencia", inicioCompetencia));
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FimCompetencia", fimCompetencia));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // Rows arrive ordered by EmpresaID, and the list keeps that order.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                var empresasENotas = new List<SyriVia.Classes.AcessoDados.Cadastros.Empresas>();
                foreach (DataRow linha in dt.Rows)
                {
                    // TipoEmpresa is rewritten: "J" becomes the name of eTipoEmpresa.Juridica, and
                    // every other value, NULL included, becomes eTipoEmpresa.Fisica. Unlike the
                    // single-company reads, SistTributacao and SeguimentoEmpresa are parsed from
                    // text, PaisID and CadastroData are not selected, and the city name comes from
                    // the Municipio alias.
                    SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas()
                    {
                        EmpresaID = int.Parse(linha["EmpresaID"].ToString()),
                        RazaoSocial = linha["RazaoSocial"].ToString(),
                        NomeFantasia = linha["NomeFantasia"].ToString(),
                        TipoEmpresa = linha["TipoEmpresa"].ToString() == "J" ? eTipoEmpresa.Juridica.ToString() : eTipoEmpresa.Fisica.ToString(),
                        CNPJ = linha["CNPJ"].ToString(),
                        IE = linha["IE"].ToString(),
                        IM = linha["IM"].ToString(),
                        Site = linha["Site"].ToString(),
                        EmailContato = linha["EmailContato"].ToString(),
                        Telefone = linha["Telefone"].ToString(),
                        Celular = linha["Celular"].ToString(),
                        Fax = linha["Fax"].ToString(),
                        Sac = linha["Sac"].ToString(),
                        Logradouro = linha["Logradouro"].ToString(),
                        Numero = linha["Numero"].ToString(),
                        Complemento = linha["Complemento"].ToString(),
                        Bairro = linha["Bairro"].ToString(),
                        MunicipioID = (int)linha["MunicipioID"],
                        NomeMunicipio = linha["Municipio"].ToString(),
                        UF = linha["UF"].ToString(),
                        CEP = linha["CEP"].ToString(),
                        Skype = linha["Skype"].ToString(),
                        CodFistel = linha["CodFistel"].ToString(),
                        SistTributacao = int.Parse(linha["SistTributacao"].ToString()),
                        SeguimentoEmpresa = linha["SeguimentoEmpresa"].ToString() == "" ? (int)eSeguimentoEmpresa.Outros : int.Parse(linha["SeguimentoEmpresa"].ToString()),
                        SeguimentoOutro = linha["SeguimentoOutro"].ToString(),
                        TesteContato = (bool)linha["TesteContato"]
                    };

                    // Each company gets the same optional-field and related-data calls as
                    // SelectByIDCore, one pair per company.
                    PreencherCamposOpcionais(linha, emp);
                    CarregarRelacionamentosPlanosEApis(emp);

                    empresasENotas.Add(emp);
                }
                return empresasENotas;
            }
            else
            {
                // When no company qualifies this returns null rather than an empty list, so
                // callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// Metodo SelectByCNPJ
        /// </summary>
        /// Seleciona a empresa de acordo com o documento passado como parametro (CNPJ ou CPF).
        /// <param name="CNPJ">empresa</param>
        public SyriVia.Classes.AcessoDados.Cadastros.Empresas SelectByCNPJ(string CNPJ)
        {
            if (_userBO == null)
            {
                return null;
            }

            // Uses the same columns and joins as SelectByIDCore, always with NOLOCK, but filters
            // by document. The test is an exact CNPJ match or equal results from
            // dbo.fn_NormalizaDocumentoAlfanumerico, as in SelectByDocumentExists.
            string strSql = $@"
				SELECT e.EmpresaID, e.RazaoSocial, e.NomeFantasia, e.TipoEmpresa, e.CNPJ, e.IE, e.IM, e.Site, e.EmailContato, e.Telefone, e.Celular, e.Fax, e.Logradouro, 
                pa.Nome as NomePais, pa.Codigo as CodigoPais, m.Nome as NomeMunicipio, m.Codigo as CodigoMunicipio,
                e.Numero, e.Complemento, e.Bairro, e.PaisID, e.MunicipioID, e.UF, e.CEP, e.SistTributacao, e.SeguimentoEmpresa, e.SeguimentoOutro, e.TesteContato, e.Sac, e.CodFistel, e.Skype, {GetEmpresaOptionalColumnsSelect("e")}, e.CadastroData, e.CadastroIP
				FROM Empresas e WITH (NOLOCK)  
                LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = e.PaisID
				LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = e.MunicipioID
                WHERE CNPJ = @CNPJ
                   OR dbo.fn_NormalizaDocumentoAlfanumerico(CNPJ) = dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJ)";

            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CNPJ", CNPJ));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // Several companies can match the document. Only the first row is mapped, and with no
            // ORDER BY the database decides which row that is.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas();

                // The mapping matches SelectByIDCore field for field. That includes the casts that
                // need non-null PaisID, MunicipioID, SistTributacao, TesteContato and
                // CadastroData, and the Outros default for an empty SeguimentoEmpresa.
                emp.EmpresaID = int.Parse(dt.Rows[0]["EmpresaID"].ToString());
                emp.RazaoSocial = dt.Rows[0]["RazaoSocial"].ToString();
                emp.NomeFantasia = dt.Rows[0]["NomeFantasia"].ToString();
                emp.TipoEmpresa = dt.Rows[0]["TipoEmpresa"].ToString();
                emp.CNPJ = dt.Rows[0]["CNPJ"].ToString();
                emp.IE = dt.Rows[0]["IE"].ToString();
                emp.IM = dt.Rows[0]["IM"].ToString();
                emp.Site = dt.Rows[0]["Site"].ToString();
                emp.EmailContato = dt.Rows[0]["EmailContato"].ToString();
                emp.Telefone = dt.Rows[0]["Telefone"].ToString();
                emp.Celular = dt.Rows[0]["Celular"].ToString();
                emp.Fax = dt.Rows[0]["Fax"].ToString();
                emp.Logradouro = dt.Rows[0]["Logradouro"].ToString();
                emp.Numero = dt.Rows[0]["Numero"].ToString();
                emp.Complemento = dt.Rows[0]["Complemento"].ToString();
                emp.Bairro = dt.Rows[0]["Bairro"].ToString();
                emp.PaisID = (int)dt.Rows[0]["PaisID"];
                emp.CodigoPais = dt.Rows[0]["CodigoPais"].ToString();
                emp.NomePais = dt.Rows[0]["NomePais"].ToString();
                emp.MunicipioID = (int)dt.Rows[0]["MunicipioID"];
                emp.CodigoMunicipio = dt.Rows[0]["CodigoMunicipio"].ToString();
                emp.NomeMunicipio = dt.Rows[0]["NomeMunicipio"].ToString();
                emp.UF = dt.Rows[0]["UF"].ToString();
                emp.CEP = dt.Rows[0]["CEP"].ToString();
                emp.SistTributacao = (int)dt.Rows[0]["SistTributacao"];
                emp.SeguimentoEmpresa = dt.Rows[0]["SeguimentoEmpresa"].ToString() == "" ? (int)eSeguimentoEmpresa.Outros : (int)dt.Rows[0]["SeguimentoEmpresa"];
                emp.SeguimentoOutro = dt.Rows[0]["SeguimentoOutro"].ToString();
                emp.TesteContato = (bool)dt.Rows[0]["TesteContato"];
                emp.Sac = dt.Rows[0]["Sac"].ToString();
                emp.CodFistel = dt.Rows[0]["CodFistel"].ToString();
                emp.Skype = dt.Rows[0]["Skype"].ToString();
                PreencherCamposOpcionais(dt.Rows[0], emp);
                emp.CadastroData = (DateTime)dt.Rows[0]["CadastroData"];
                emp.CadastroIP = dt.Rows[0]["CadastroIP"].ToString();

                // As in SelectByIDCore, related data loads last, after the object is filled.
                CarregarRelacionamentosPlanosEApis(emp);

                return emp;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Seleciona as empresas a partir do campo XYZ.
        /// </summary>
        /// <param name="XYZ"></param>
        public List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }

            // The column named XYZ is the filter. With no joins, GetEmpresaOptionalColumnsSelect
            // gets null instead of an alias, and NomePais, CodigoPais, NomeMunicipio and
            // CodigoMunicipio are not selected.
            string strSql = $@"
				SELECT EmpresaID, RazaoSocial, NomeFantasia, TipoEmpresa, CNPJ, IE, IM, Site, EmailContato, Telefone, Celular, Fax, Logradouro, Numero, Complemento, Bairro, PaisID, MunicipioID, UF, CEP, SistTributacao, SeguimentoEmpresa, SeguimentoOutro, TesteContato, Sac, CodFistel, Skype, {GetEmpresaOptionalColumnsSelect(null)}, CadastroData, CadastroIP
				FROM Empresas WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = strSql;
            // XYZ is typed as object, so SqlParameter infers the SQL type from the runtime value
            // that is passed.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);
            // Each matching row becomes one company; no rows or a failed query returns null
            // instead of an empty list.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.Cadastros.Empresas> lstEmpresas = new List<SyriVia.Classes.AcessoDados.Cadastros.Empresas>();
                foreach (DataRow linhaEmpresa in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.Cadastros.Empresas emp = new SyriVia.Classes.AcessoDados.Cadastros.Empresas();

                    emp.EmpresaID = int.Parse(linhaEmpresa["EmpresaID"].ToString());
                    emp.RazaoSocial = linhaEmpresa["RazaoSocial"].ToString();
                    emp.NomeFantasia = linhaEmpresa["NomeFantasia"].ToString();
                    emp.TipoEmpresa = linhaEmpresa["TipoEmpresa"].ToString();
                    emp.CNPJ = linhaEmpresa["CNPJ"].ToString();
                    emp.IE = linhaEmpresa["IE"].ToString();
                    emp.IM = linhaEmpresa["IM"].ToString();
                    emp.Site = linhaEmpresa["Site"].ToString();
                    emp.EmailContato = linhaEmpresa["EmailContato"].ToString();
                    emp.Telefone = linhaEmpresa["Telefone"].ToString();
                    emp.Celular = linhaEmpresa["Celular"].ToString();
                    emp.Fax = linhaEmpresa["Fax"].ToString();
                    emp.Logradouro = linhaEmpresa["Logradouro"].ToString();
                    emp.Numero = linhaEmpresa["Numero"].ToString();
                    emp.Complemento = linhaEmpresa["Complemento"].ToString();
                    emp.Bairro = linhaEmpresa["Bairro"].ToString();
                    emp.PaisID = (int)linhaEmpresa["PaisID"];
                    emp.MunicipioID = (int)linhaEmpresa["MunicipioID"];
                    emp.UF = linhaEmpresa["UF"].ToString();
                    emp.CEP = linhaEmpresa["CEP"].ToString();
                    emp.SistTributacao = (int)linhaEmpresa["SistTributacao"];
                    emp.SeguimentoEmpresa = linhaEmpresa["SeguimentoEmpresa"].ToString() == "" ? (int)eSeguimentoEmpresa.Outros : (int)linhaEmpresa["SeguimentoEmpresa"];
                    emp.SeguimentoOutro = linhaEmpresa["SeguimentoOutro"].ToString();
                    emp.TesteContato = (bool)linhaEmpresa["TesteContato"];
                    emp.Sac = linhaEmpresa["Sac"].ToString();
                    emp.CodFistel = linhaEmpresa["CodFistel"].ToString();
                    emp.Skype = linhaEmpresa["Skype"].ToString();
                    PreencherCamposOpcionais(linhaEmpresa, emp);
                    emp.CadastroData = (DateTime)linhaEmpresa["CadastroData"];
                    emp.CadastroIP = linhaEmpresa["CadastroIP"].ToString();

                    // Unlike the other loaders, this one does not call
                    // CarregarRelacionamentosPlanosEApis, so each company holds only its own
                    // columns and the optional fields.
                    lstEmpresas.Add(emp);
                }
                return lstEmpresas;
            }
            else
            {
                return null;
            }
        }
    }
}
