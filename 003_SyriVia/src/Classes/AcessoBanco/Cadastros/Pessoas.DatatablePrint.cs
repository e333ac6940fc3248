/*
 * Builds one SQL batch that lists the current company's people records for printing, filtered by
 * the dynamic datatable request, then maps each row into a data object. The filter text in
 * _queryFilter is used twice: once to count all matches into @QuantidadeTotal and once for the row
 * select, so both share the same joins and conditions. Status, date bounds and the order column
 * are written into the SQL text after checks, while the text filters are bound as parameters on
 * the shared _cn command. The method returns null when no user is set and an empty list when the
 * query fails or finds nothing.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class Pessoas
    {
        public List<AcessoDados.Cadastros.Pessoas> SelectDataToDatatablePrint(dynamic datatable)
        {
            // With no user there is no EmpresaID to scope by, so this returns null rather than an
            // empty list, and callers must handle both.
            if (_userBO == null) { return null; }

            List<AcessoDados.Cadastros.Pessoas> listaRetorno = new List<AcessoDados.Cadastros.Pessoas>();

            System.Text.StringBuilder comSQL = new System.Text.StringBuilder();
            string status = datatable.Status != null ? String.Join(",", SNExtensions.GetValue<string>(datatable.Status, "")) : "";
            // The status value goes straight into the SQL text, so only letters, digits,
            // underscores and commas pass; anything else drops the status filter entirely instead
            // of failing.
            if (!Regex.IsMatch(status ?? "", @"^[A-Za-z0-9_,]*$")) { status = ""; }
            // After the check, a status of 1 becomes AND p.Ativo in (1); an empty value adds
            // nothing.
            status = String.IsNullOrEmpty(status) ? "" : $" AND p.Ativo in ({status})";
            DateTime? datIniVive = null;
            // An empty date leaves that bound open. A parsed date is written as a yyyy-MM-dd
            // literal and compared with the date part of DataCadastro, so both bounds are
            // inclusive and equal start and end dates return that whole day.
            if (datatable.DataIni != null && !String.IsNullOrEmpty(datatable.DataIni)) { datIniVive = SNExtensions.GetValue<DateTime?>(datatable.DataIni, null); }
            DateTime? datFimVive = null;
            if (datatable.DataFim != null && !String.IsNullOrEmpty(datatable.DataFim)) { datFimVive = SNExtensions.GetValue<DateTime?>(datatable.DataFim, null); }
            ErrorComando cmdRes;

            // The INNER JOIN on Users drops people whose CadastroID has no user, while the LEFT
            // JOINs keep people without a country or municipality, leaving CodigoPais and
            // CodigoMunicipio null. Each text filter is skipped when its parameter is empty;
            // Cidade matches the municipality code, and CNPJCPF passes both sides through the same
            // dbo function before the LIKE.
            string _queryFilter = $@"       FROM Pessoas p WITH (NOLOCK) 
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = p.CadastroID
							LEFT JOIN Paises pa WITH (NOLOCK) ON pa.PaisID = p.PaisID
							LEFT JOIN Municipios m WITH (NOLOCK) ON m.MunicipioID = p.MunicipioID
                                WHERE p.EmpresaID = @EmpresaID
                                {(!datIniVive.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) >= '" + datIniVive.Value.ToString("yyyy-MM-dd") + "'")}
                                {(!datFimVive.HasValue ? "" : "AND CAST(p.DataCadastro AS DATE) <= '" + datFimVive.Value.ToString("yyyy-MM-dd") + "'")}
                                {status}
                                AND (@Codigo IS NULL OR @Codigo = ''
                                    OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Codigo + '%'
                                    OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Codigo + '%')
                                AND (@RazaoSocial IS NULL OR @RazaoSocial = '' OR p.RazaoSocial LIKE '%' + @RazaoSocial + '%' OR p.NomeFantasia LIKE '%' + @RazaoSocial + '%')
                                AND (@CNPJCPF IS NULL OR @CNPJCPF = '' OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@CNPJCPF) + '%')
                                AND (@Email IS NULL OR @Email = '' OR p.Email LIKE '%' + @Email + '%')
								AND (@Estado IS NULL OR @Estado = '' OR p.UF LIKE '%' + @Estado + '%')
								AND (@Cidade IS NULL OR @Cidade = '' OR m.Codigo LIKE '%' + @Cidade + '%')
                                AND (@Search = '' 
                                    OR CONVERT(VARCHAR(20), p.PessoaID) LIKE '%' + @Search + '%'
                                    OR CONVERT(VARCHAR(20), p.Codigo) LIKE '%' + @Search + '%'
                                    OR p.RazaoSocial LIKE '%' + @Search + '%' 
                                    OR p.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR p.RazaoSocial + '' + p.NomeFantasia LIKE '%' + @Search + '%' 
                                    OR dbo.fn_NormalizaDocumentoAlfanumerico(p.CNPJCPF) LIKE '%' + dbo.fn_NormalizaDocumentoAlfanumerico(@Search) + '%'
                                    OR p.Email LIKE '%' + @Search + '%'
                                )
                                ";

            // The count runs over the same filter before the row select, so every result row
            // carries the total in QuantidadeTotal.
            comSQL.AppendLine($"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            comSQL.AppendLine($"{_queryFilter}); ");

            // Column names and aliases here must match the keys read in the mapping loop below.
            comSQL.AppendLine(@$"
				SELECT @QuantidadeTotal AS QuantidadeTotal, COUNT_BIG(1) OVER() AS Resultados, 
                p.PessoaID, p.GUID, p.EmpresaID, p.EmpresaOrigemID, p.Codigo, p.RazaoSocial, p.NomeFantasia, p.TipoEmpresa, p.CNPJCPF, p.IERG, p.IM, 
                p.Site, p.Email, p.Telefone, p.Celular, p.Whatsapp, p.Fax, p.Logradouro, p.Numero, p.Complemento, p.Bairro, p.PaisID, pa.Codigo as CodigoPais, m.Codigo as CodigoMunicipio, p.MunicipioID, p.UF, p.CEP, p.Ativo,
                p.TipoCliente, p.Cliente, p.Fornecedor, p.Funcionario, p.Pagador, p.Transportadora, p.Contador, p.ContadorCRC, p.Internacional, p.IndicadorIE, p.IDEstrangeiro,
                p.CadastroID, p.DataCadastro, uc.Nome as Cadastro
                ");

            comSQL.AppendLine(_queryFilter);

            if (datatable.Order != null)
            {
                string ordenarColuna = datatable.OrderColumn;
                // The GUID column is sorted by PessoaID instead.
                if (ordenarColuna == "GUID") { ordenarColuna = "p.PessoaID"; }
                // The column name is written raw into ORDER BY, so only letters, digits,
                // underscores and dots pass; otherwise the sort falls back to position 1, the
                // @QuantidadeTotal column, which has the same value in every row.
                if (!Regex.IsMatch(ordenarColuna ?? "", @"^[A-Za-z0-9_.]+$")) { ordenarColuna = "1"; }
                // Any value other than desc, in any case, sorts ascending.
                string ordem = ((string)datatable.Order).ToUpper() == "DESC" ? "DESC" : "ASC";
                comSQL.AppendLine($"ORDER BY {ordenarColuna} {ordem} ");
            }
            else
            {
                // With no order requested the same position-1 fallback is used.
                comSQL.AppendLine($"ORDER BY 1 ASC ");
            }

            _cn.ComandoSQL.CommandText = comSQL.ToString();
            // Parameter names must match those used in _queryFilter; they are added to the shared
            // command after its text is set.
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            // Text filters are always sent as trimmed strings and never as NULL. An empty value
            // skips that filter, so rows with a NULL column still match.
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.Search != null ? (!String.IsNullOrEmpty(datatable.Search) ? datatable.Search.Trim() ?? "" : "") : "");
            // @Codigo is matched as text inside both PessoaID and Codigo, so 12 also matches 112
            // or 1200.
            _cn.ComandoSQL.Parameters.AddWithValue("@Codigo", datatable.Codigo != null ? datatable.Codigo.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@RazaoSocial", datatable.RazaoSocial != null ? datatable.RazaoSocial.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@CNPJCPF", datatable.CNPJCPF != null ? datatable.CNPJCPF.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Email", datatable.Email != null ? datatable.Email.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Estado", datatable.Estado != null ? datatable.Estado.Trim() ?? "" : "");
            _cn.ComandoSQL.Parameters.AddWithValue("@Cidade", datatable.Cidade != null ? datatable.Cidade.Trim() ?? "" : "");

            cmdRes = new ErrorComando();
            // A failure is reported through cmdRes; in that case the method returns the empty
            // list, so callers cannot tell it from no matches.
            DataTable dtRes = _cn.ExecutaSelect(ref cmdRes);

            if (cmdRes.Success && dtRes != null && dtRes.Rows.Count > 0)
            {
                foreach (DataRow dr in dtRes.Rows)
                {
                    // Nullable int columns are detected by an empty ToString, which is what DBNull
                    // gives, and Whatsapp is read only if the column exists. The other direct int,
                    // bool, Guid and DateTime casts require non-null values of exactly that type,
                    // or they throw.
                    listaRetorno.Add(new AcessoDados.Cadastros.Pessoas
                    {
                        PessoaID = long.Parse(dr["PessoaID"].ToString()),
                        GUID = (Guid?)dr["GUID"],
                        EmpresaID = (int)dr["EmpresaID"],
                        EmpresaOrigemID = dr["EmpresaOrigemID"].ToString() != "" ? (int?)dr["EmpresaOrigemID"] : null,
                        Codigo = (int)dr["Codigo"],
                        RazaoSocial = dr["RazaoSocial"].ToString(),
                        NomeFantasia = dr["NomeFantasia"].ToString(),
                        TipoEmpresa = Convert.ToChar(dr["TipoEmpresa"]),
                        CNPJCPF = dr["CNPJCPF"].ToString(),
                        IERG = dr["IERG"].ToString(),
                        IM = dr["IM"].ToString(),
                        Site = dr["Site"].ToString(),
                        Email = dr["Email"].ToString(),
                        Telefone = dr["Telefone"].ToString(),
                        Celular = dr["Celular"].ToString(),
                        Whatsapp = dr.Table.Columns.Contains("Whatsapp") ? dr["Whatsapp"].ToString() : (string?)null,
                        Fax = dr["Fax"].ToString(),
                        Logradouro = dr["Logradouro"].ToString(),
                        Numero = dr["Numero"].ToString(),
                        Complemento = dr["Complemento"].ToString(),
                        Bairro = dr["Bairro"].ToString(),
                        PaisID = (int)dr["PaisID"],
                        CodigoPais = dr["CodigoPais"].ToString(),
                        MunicipioID = (int)dr["MunicipioID"],
                        CodigoMunicipio = dr["CodigoMunicipio"].ToString(),
                        UF = dr["UF"].ToString(),
                        CEP = dr["CEP"].ToString(),
                        Ativo = (bool)dr["Ativo"],
                        TipoCliente = dr["TipoCliente"].ToString(),
                        Cliente = (bool)dr["Cliente"],
                        Fornecedor = (bool)dr["Fornecedor"],
                        Funcionario = (bool)dr["Funcionario"],
                        Pagador = (bool)dr["Pagador"],
                        Transportadora = (bool)dr["Transportadora"],
                        Contador = (bool)dr["Contador"],
                        ContadorCRC = dr["ContadorCRC"].ToString(),
                        Internacional = (bool)dr["Internacional"],
                        IndicadorIE = dr["IndicadorIE"].ToString() != "" ? (int?)dr["IndicadorIE"] : null,
                        IDEstrangeiro = dr["IDEstrangeiro"].ToString(),
                        Cadastro = dr["Cadastro"].ToString(),
                        CadastroID = (int)dr["CadastroID"],
                        DataCadastro = (DateTime)dr["DataCadastro"],
                    });
                }
            }

            // The list holds rows in the SQL order; QuantidadeTotal and Resultados are selected
            // but not mapped.
            return listaRetorno;
        }
    }
}
