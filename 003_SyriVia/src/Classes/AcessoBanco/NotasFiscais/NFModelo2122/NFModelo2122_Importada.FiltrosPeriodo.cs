/*
 * Reads and updates imported fiscal notes in the NFModelo2122_Importada table through the shared
 * connection object _cn and its single command, ComandoSQL. SelectByFiltersDatatable serves a
 * paged grid: it turns the grid's per-column search values into optional SQL clauses, runs a count
 * query and a page query together, and writes the totals back into the request model.
 * SelectByPeriodoEmissao loads full note rows for one company and one emission-date range, and
 * fills in a municipality code when the note has none. Update_NFModelo2122_Importada_SintegraID
 * stamps a SintegraID on a list of notes. Each method sets the command text and parameters on the
 * shared command before it executes.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using static SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo2122.RegistroControle;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {
        public List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NotasFiscaisCopy.NotasFiscais> SelectByFiltersDatatable(DataTableAjaxPostModelBO datatable)
        {
            // Without a logged-in user there is no EmpresaID to scope the query, so the method
            // returns null. Callers must treat this null separately from an empty list.
            if (_userBO == null)
            {
                return null;
            }

            // Both table names are fixed literals that are interpolated directly into the SQL text
            // below.
            var nfTable = "NFModelo2122_Importada";
            var nItemTable = "NFModelo2122_Importada_Itens";

            // Monta filtros conforme os própios nomes das coluna gerados pelo código do javascript
            var sqlGroup = new StringBuilder();
            // Each filter stays null when its column is absent or its search value is empty. A
            // null filter leaves out both its SQL clause and its parameter.
            int? filtroNumeroNFInicial = null;
            int? filtroNumeroNFFinal = null;
            DateTime? filtroDataEmissaoInicial = null;
            DateTime? filtroDataEmissaoFinal = null;
            bool? filtroCancelado = null;
            string filtroModelo = null;
            bool? filtroClienteAtivo = null;

            // Tipagem das colunas
            if (datatable.columns.Find(x => x.data == "NumeroNF") != null && datatable.columns.Find(x => x.data == "NumeroNF").search != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroNF").search.value))
                filtroNumeroNFInicial = datatable.columns.Find(x => x.data == "NumeroNF").search.value.GetValue<int?>();

            // The NumeroNF column carries a range: search.value holds the lower bound and
            // search.regex the upper bound, and the literal "false" counts as no bound. For
            // example, value "100" with regex "250" selects notes numbered 100 to 250.
            if (datatable.columns.Find(x => x.data == "NumeroNF") != null && datatable.columns.Find(x => x.data == "NumeroNF").search != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "NumeroNF").search.regex) && datatable.columns.Find(x => x.data == "NumeroNF").search.regex.ToLower() != "false")
                filtroNumeroNFFinal = datatable.columns.Find(x => x.data == "NumeroNF").search.regex.GetValue<int?>();

            if (datatable.columns.Find(x => x.data == "DataEmissao") != null && datatable.columns.Find(x => x.data == "DataEmissao").search != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataEmissao").search.value))
                filtroDataEmissaoInicial = datatable.columns.Find(x => x.data == "DataEmissao").search.value.GetValue<DateTime?>();

            if (datatable.columns.Find(x => x.data == "DataEmissao") != null && datatable.columns.Find(x => x.data == "DataEmissao").search != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataEmissao").search.regex) && datatable.columns.Find(x => x.data == "DataEmissao").search.regex.ToLower() != "false")
                filtroDataEmissaoFinal = datatable.columns.Find(x => x.data == "DataEmissao").search.regex.GetValue<DateTime?>();

            // Cancelado, Modelo and ClienteAtivo read only search.value, so each of these filters
            // has a single value and no range.
            if (datatable.columns.Find(x => x.data == "Cancelado") != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Cancelado").search.value))
                filtroCancelado = datatable.columns.Find(x => x.data == "Cancelado").search.value.GetValue<bool?>();

            if (datatable.columns.Find(x => x.data == "Modelo") != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Modelo").search.value))
                filtroModelo = datatable.columns.Find(x => x.data == "Modelo").search.value.GetValue<string>();

            if (datatable.columns.Find(x => x.data == "ClienteAtivo") != null && !String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "ClienteAtivo").search.value))
                filtroClienteAtivo = datatable.columns.Find(x => x.data == "ClienteAtivo").search.value.GetValue<bool?>();

            // This FROM/JOIN/WHERE block is shared by the count query and the page query, so both
            // apply identical filters. Pessoas is joined only when the ClienteAtivo filter is set,
            // and notes with no matching person still pass through P.Ativo IS NULL. NumeroNF is
            // cast to INT so that the comparison is numeric, not textual. DataEmissao is cast to
            // DATE so that the end date includes the whole day. An empty @Search turns off the
            // free-text match.
            string _sqlWhere = @$"
                FROM {nfTable?.ToString()} nf WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf.CadastroID
                {(filtroClienteAtivo == null ? "" : " LEFT JOIN Pessoas P ON P.CNPJCPF = nf.CNPJCPF AND P.EmpresaID = @EmpresaID ")}
                WHERE nf.EmpresaID = @EmpresaID
                {(filtroNumeroNFInicial == null ? "" : "AND CAST(nf.NumeroNF AS INT) >= @NumeroNFInicial")}
                {(filtroNumeroNFFinal == null ? "" : "AND CAST(nf.NumeroNF AS INT) <= @NumeroNFFinal")}
                {(String.IsNullOrEmpty(filtroModelo) ? "" : "AND nf.Modelo = @Modelo")}
                {(filtroDataEmissaoInicial == null ? "" : "AND CAST(nf.DataEmissao AS DATE) >= @DataEmissaoIni")}
                {(filtroDataEmissaoFinal == null ? "" : "AND CAST(nf.DataEmissao AS DATE) <= @DataEmissaoFim")}
                {(filtroCancelado == null ? "" : "AND nf.Cancelado = @Cancelado")}
                {(filtroClienteAtivo == null ? "" : "AND (P.Ativo = "+(filtroClienteAtivo == true ? "1" : "0")+" OR P.Ativo IS NULL ) ")}
                AND (@Search = '' 
                    OR nf.RazaoSocial LIKE '%' + @Search + '%'
					OR nf.NumeroNF LIKE '%' + @Search + '%'
					OR nf.Modelo LIKE '%' + @Search + '%'
					OR nf.CFOP LIKE '%' + @Search + '%'
					OR nf.Serie LIKE '%' + @Search + '%'
				)
            ";

            // A recordsTotal of 0 means the total is not yet known, so a DECLARE that counts all
            // filtered rows is put in front of the page query. For example, the first request
            // sends 0 and the count runs. Later pages send back a number such as 1530, which is
            // inlined and saves the count.
            if (datatable.recordsTotal == 0)
            {
                sqlGroup.AppendLine(@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sqlGroup.AppendLine(@$"{_sqlWhere}); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so every row on the page
            // carries the full filtered count. Total sums quantity times unit price over the
            // note's items and is NULL when the note has no items.
            sqlGroup.AppendLine(@$"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                       COUNT_BIG(1) OVER() AS Resultados,
                       nf.GUID,
                       nf.NumeroNF,
                       nf.Serie,
                       nf.Modelo,
                       nf.CFOP,
                       nf.RazaoSocial,
                       nf.DataEmissao,
                       nf.DataPrestacao,
                       nf.DataCadastro,
                       uc.Nome as Cadastro,
                       nf.Cancelado,
                       (SELECT SUM(nf_i.QtdeContratada * nf_i.ValorUnit)
                        FROM {nItemTable?.ToString()} nf_i
                        WHERE nf_i.NotaFiscalID = nf.NotaFiscalID) AS Total
            ");

            sqlGroup.AppendLine(_sqlWhere);

            // OFFSET/FETCH needs an ORDER BY, and here the newest NotaFiscalID comes first. For
            // example, start 20 and length 10 return the 21st to 30th rows.
            sqlGroup.AppendLine(@"ORDER BY nf.NotaFiscalID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            _cn.ComandoSQL.CommandText = sqlGroup.ToString();
            // The command object is shared, so parameters left from an earlier call are cleared
            // before new ones are added.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The SQL always references @Search, so this parameter is always added: the trimmed
            // search text, or an empty string.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", !String.IsNullOrEmpty(datatable.search?.value) ? (datatable.search?.value.Trim() ?? "") : "");

            // Each optional parameter is added under the same condition that emitted its clause in
            // _sqlWhere, so the parameters match the placeholders.
            if (filtroNumeroNFInicial != null)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@NumeroNFInicial", filtroNumeroNFInicial.Value);
            }

            if (filtroNumeroNFFinal != null)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@NumeroNFFinal", filtroNumeroNFFinal.Value);
            }

            if (!String.IsNullOrEmpty(filtroModelo))
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Modelo", filtroModelo);
            }

            if (filtroDataEmissaoInicial != null)
            {
                // Dates are sent as yyyy-MM-dd strings and compared against the DATE-cast column.
                _cn.ComandoSQL.Parameters.AddWithValue("@DataEmissaoIni", filtroDataEmissaoInicial.Value.ToString("yyyy-MM-dd"));
            }

            if (filtroDataEmissaoFinal != null)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@DataEmissaoFim", filtroDataEmissaoFinal.Value.ToString("yyyy-MM-dd"));
            }

            if (filtroCancelado != null)
            {
                _cn.ComandoSQL.Parameters.AddWithValue("@Cancelado", filtroCancelado.Value);
            }

            SyriVia.ErrorComando error = new SyriVia.ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);

            List<NotasFiscaisCopy.NotasFiscais> nfsm7li = new List<NotasFiscaisCopy.NotasFiscais>();
            // If the query fails or returns no rows, the result is an empty list and recordsTotal
            // and recordsFiltered keep their incoming values.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // Nullable columns are detected through an empty ToString(), which is what
                    // DBNull values produce.
                    NotasFiscaisCopy.NotasFiscais nf = new NotasFiscaisCopy.NotasFiscais()
                    {
                        GUID = (Guid)dr["GUID"],
                        NumeroNF = dr["NumeroNF"].ToString() == "" ? null : (int?)dr["NumeroNF"],
                        Serie = dr["Serie"].ToString(),
                        Modelo = dr["Modelo"].ToString(),
                        CFOP = dr["CFOP"].ToString(),
                        RazaoSocial = dr["RazaoSocial"].ToString(),
                        DataEmissao = dr["DataEmissao"].ToString() == "" ? null : (DateTime?)dr["DataEmissao"],
                        DataPrestacao = dr["DataPrestacao"].ToString() == "" ? null : (DateTime?)dr["DataPrestacao"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                        Cadastro = dr["Cadastro"].ToString(),
                        Cancelado = dr["Cancelado"].ToString() == "" ? null : (bool?)dr["Cancelado"],
                        Total = dr["Total"] == DBNull.Value ? 0m : (decimal)dr["Total"],
                    };
                    nfsm7li.Add(nf);
                }

                // Every row carries the same two totals, so they are read from the first row and
                // written back into the request model for the caller's response.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue<long>();
            }

            return nfsm7li;
        }

        /// <summary>
        /// Loads every note of the given company whose DataEmissao lies in the inclusive BETWEEN
        /// range, ordered by NumeroNF. It returns null, not an empty list, when no rows come back.
        /// </summary>
        public List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> SelectByPeriodoEmissao(DateTime Inicio, DateTime Fim, int EmpresaID, string NotasAntigas = "")
        {
            List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> lNF = new List<Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada>();
            var _table = "NFModelo2122_Importada";
            // MunicipioCodIBGE2 looks up a fallback code in Municipios within the note's state.
            // When the stored code is null, it matches a municipality whose name contains Cidade;
            // otherwise it matches the stored code itself. TOP 1 picks one row when several names
            // match.
            string sqlCmd = string.Format($@"
            SELECT NotaFiscalID, EmpresaID, ID, IDVSCOMSyncNFe, RazaoSocial, Endereco, Numero, Complemento, Bairro, Cidade, Estado, CEP, CNPJCPF, IERG, 
                   DiaVencimento, Modelo, CFOP, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, DataEmissao, DataPrestacao, NumeroNF, Serie, Observacao, 
                   DiscriminacaoServicosNF21,
                   CadastroID, DataCadastro, CanceladoID, Cancelado, DataCancelado, TipoCliente, MunicipioCodIBGE,
                    RemessaId_Normal, RemessaId_Substituta, SPEDID_Normal, SPEDID_Substituta, 
                    (select top 1 Codigo from Municipios m WITH (NOLOCK) where UFSigla = Estado and (case when n.MunicipioCodIBGE is null then m.Nome else m.Codigo end) like (case when n.MunicipioCodIBGE is null then '%'+ n.Cidade +'%' else n.MunicipioCodIBGE end)) as MunicipioCodIBGE2, 
                    MunicipioVerificado
            FROM   {_table} n WITH (NOLOCK)
            WHERE EmpresaID = @EmpresaID and (DataEmissao BETWEEN @Inicio AND @Fim) 
            ORDER BY NumeroNF
            ");

            _cn.ComandoSQL.CommandText = sqlCmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

            SyriVia.ErrorComando error = new SyriVia.ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref error);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada nf = new Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada();
                    // Fields read with long.Parse, int.Parse, DateTime.Parse or bool.Parse expect
                    // non-null values. A NULL gives an empty string and the parse throws.
                    nf.NotaFiscalID = long.Parse(dr["NotaFiscalID"].ToString());
                    nf.EmpresaID = int.Parse(dr["EmpresaID"].ToString());
                    nf.ID = long.Parse(dr["ID"].ToString());
                    nf.IDVSCOMSyncNFe = long.Parse(dr["IDVSCOMSyncNFe"].ToString());
                    nf.RazaoSocial = dr["RazaoSocial"].ToString();
                    nf.Endereco = dr["Endereco"].ToString();
                    nf.Numero = dr["Numero"].ToString();
                    nf.Complemento = dr["Complemento"].ToString();
                    nf.Bairro = dr["Bairro"].ToString();
                    nf.Cidade = dr["Cidade"].ToString();
                    nf.Estado = dr["Estado"].ToString();
                    nf.CEP = dr["CEP"].ToString();
                    nf.CNPJCPF = dr["CNPJCPF"].ToString();
                    nf.IERG = dr["IERG"].ToString();
                    nf.DiaVencimento = dr["DiaVencimento"].ToString();
                    nf.Modelo = dr["Modelo"].ToString();
                    nf.CFOP = dr["CFOP"].ToString();
                    nf.Telefone = dr["Telefone"].ToString();
                    nf.Email = dr["Email"].ToString();
                    nf.CodigoConsumidor = dr["CodigoConsumidor"].ToString();
                    // TryParse yields null when the column is NULL or not numeric.
                    nf.TipoAssinante = int.TryParse(dr["TipoAssinante"].ToString(), out int _TipoAssinante) ? (int?)_TipoAssinante : null;
                    nf.TipoUtilizacao = int.TryParse(dr["TipoUtilizacao"].ToString(), out int _TipoUtilizacao) ? (int?)_TipoUtilizacao : null;
                    nf.DataEmissao = DateTime.Parse(dr["DataEmissao"].ToString());
                    nf.DataPrestacao = DateTime.Parse(dr["DataPrestacao"].ToString());
                    nf.NumeroNF = int.Parse(dr["NumeroNF"].ToString());
                    nf.Serie = dr["Serie"].ToString();
                    nf.Observacao = dr["Observacao"].ToString();
                    nf.DiscriminacaoServicosNF21 = dr["DiscriminacaoServicosNF21"].ToString();
                    nf.TipoCliente = dr["TipoCliente"].ToString();
                    // The stored IBGE code is used when present, and otherwise the code found by
                    // the subquery. The result can still be empty when the subquery matched
                    // nothing.
                    nf.MunicipioCodIBGE = dr["MunicipioCodIBGE"].ToString() != "" ? dr["MunicipioCodIBGE"].ToString() : dr["MunicipioCodIBGE2"].ToString();
                    // The remittance and SPED IDs are nullable: both DBNull and an empty text
                    // become null.
                    nf.RemessaId_Normal = (dr["RemessaId_Normal"] != DBNull.Value && dr["RemessaId_Normal"].ToString() != "") ? (int?)int.Parse(dr["RemessaId_Normal"].ToString()) : null;
                    nf.RemessaId_Substituta = (dr["RemessaId_Substituta"] != DBNull.Value && dr["RemessaId_Substituta"].ToString() != "") ? (int?)int.Parse(dr["RemessaId_Substituta"].ToString()) : null;
                    nf.SPEDID_Normal = (dr["SPEDID_Normal"] != DBNull.Value && dr["SPEDID_Normal"].ToString() != "") ? (int?)int.Parse(dr["SPEDID_Normal"].ToString()) : null;
                    nf.SPEDID_Substituta = (dr["SPEDID_Substituta"] != DBNull.Value && dr["SPEDID_Substituta"].ToString() != "") ? (int?)int.Parse(dr["SPEDID_Substituta"].ToString()) : null;
                    nf.CadastroID = int.Parse(dr["CadastroID"].ToString());
                    nf.DataCadastro = DateTime.Parse(dr["DataCadastro"].ToString());
                    // When a note is not cancelled, CanceladoID 0 and DataCancelado
                    // DateTime.MinValue stand for "none".
                    nf.CanceladoID = (dr["CanceladoID"].ToString() != "" ? int.Parse(dr["CanceladoID"].ToString()) : 0);
                    nf.Cancelado = bool.Parse(dr["Cancelado"].ToString());
                    nf.DataCancelado = (dr["DataCancelado"].ToString() != "" ? DateTime.Parse(dr["DataCancelado"].ToString()) : DateTime.MinValue);
                    nf.MunicipioVerificado = bool.Parse(dr["MunicipioVerificado"].ToString());

                    lNF.Add(nf);
                }
                return lNF;
            }
            else
                return null;
        }

        /// <summary>
        /// Takes a comma-separated list of NotaFiscalIDs and writes SintegraID to either the Normal
        /// column or the Substituta column, depending on Status.
        /// </summary>
        public bool Update_NFModelo2122_Importada_SintegraID(string NotaFiscalIDs, int SintegraID, eStatus Status)
        {
            // Only tokens that parse as long are kept and reformatted, so only numbers reach the
            // inlined IN list. For example, "12, 7,abc,,30" becomes "12,7,30".
            string idsValidos = string.Join(",", (NotaFiscalIDs ?? "").Split(',')
                .Select(x => long.TryParse(x.Trim(), out long id) ? id.ToString() : null)
                .Where(x => x != null));

            string sqlCmd = "";
            // eStatus.Normal targets SintegraID_Normal, and any other status targets
            // SintegraID_Substituta.
            if (Status == eStatus.Normal)
            {
                sqlCmd = string.Format(@"UPDATE NFModelo2122_Importada SET SintegraID_Normal = @SintegraID WHERE NotaFiscalID in (" + idsValidos + ")");
            }
            else
            {
                sqlCmd = string.Format(@"UPDATE NFModelo2122_Importada SET SintegraID_Substituta = @SintegraID WHERE NotaFiscalID in (" + idsValidos + ")");
            }
            _cn.ComandoSQL.CommandText = sqlCmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SintegraID", SintegraID));

            // Returns true when at least one row was updated, and false when none of the IDs
            // matched.
            if (_cn.ExecutaComando().LinhasAfetadas > 0)
            {
                return true;
            }
            return false;
        }
    }
}
