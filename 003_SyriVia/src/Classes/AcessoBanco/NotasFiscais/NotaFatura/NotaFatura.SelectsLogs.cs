/*
 * Reads invoice headers and their items from the database through the shared connection object
 * _cn, and maps each returned DataRow field by field into the data-access NotaFatura and
 * NotaFatura_Itens objects. It also builds the text of audit messages for inserts, deletes,
 * updates and cancellations. Every query method works in the same order: set
 * _cn.ComandoSQL.CommandText, add the SQL parameters to that same command, then call ExecutaSelect
 * with an ErrorComando passed by ref. SelectDataItensToDatatable, SelectByID, SelectByGUID and
 * SelectListByXYZ return null at once when _userBO is null, and the two number helpers read the
 * company from _userBO.EmpresaID. The item query serves a paged grid model: it reads the grid's
 * sort settings and writes back recordsTotal and recordsFiltered, so the next call can skip the
 * count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura
{
    public partial class NotaFatura
    {
        #region Consultas SELECT

        #region Itens

        /// <summary>
        /// Returns the items of the invoice whose GUID is NotaFaturaGUID, sorted by the grid's
        /// first order entry, and fills in the grid's totals. It returns null only when _userBO is
        /// null. A failed query or no rows gives an empty list and leaves recordsTotal and
        /// recordsFiltered as they were.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens> SelectDataItensToDatatable(DataTableAjaxPostModelBO datatable, System.Guid NotaFaturaGUID)
        {
            if (_userBO is null)
                return null;

            var objLista = new List<AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens>();

            StringBuilder strBuilder = new StringBuilder();

            // Shared FROM/JOIN/WHERE tail used by both the one-time count and the main select, so
            // both work on exactly the same rows. Items whose CadastroID has no matching user row
            // are dropped by the inner join in both.
            var commonSql = @"       
							FROM NotaFatura_Itens nf_i WITH (NOLOCK) 
							INNER JOIN NotaFatura nf ON nf.NotaFaturaID = nf_i.NotaFaturaID
                            INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf_i.CadastroID
                            WHERE nf.GUID = @NotaFaturaGUID 
                                
                                ";

            // Execute count only first time
            if (datatable.recordsTotal == 0)
            {
                // Runs on the first call only, when recordsTotal is 0. A T-SQL variable holds
                // COUNT_BIG over the same rows, and the same batch then runs the main select. The
                // closing semicolon ends the DECLARE before the SELECT that follows.
                strBuilder.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                strBuilder.AppendLine(commonSql + "); ");
            }

            // QuantidadeTotal is the variable on the first call and the cached number on later
            // calls; for example, recordsTotal 25 emits SELECT 25 AS QuantidadeTotal. COUNT_BIG(1)
            // OVER() repeats the row count of this result on every row. ValorTotal is worked out
            // per item, for example 3 × 10.50 = 31.50.
            strBuilder.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                COUNT_BIG(1) OVER() AS Resultados, 
                nf_i.NotaFaturaItemID, nf_i.GUID, nf_i.NotaFaturaID, nf_i.Descricao, nf_i.Quantidade, nf_i.ValorUnit, nf_i.CadastroID, nf_i.DataCadastro,
				uc.Nome as Cadastro, (nf_i.Quantidade * nf_i.ValorUnit) as ValorTotal
                "); 



            // The tail goes after the select list and before the ORDER BY added below, so it must
            // stay in this position.
            strBuilder.AppendLine(commonSql);

            #region Select

            // Set order
            if (datatable.order != null && datatable.order.Count > 0)
            {
                // Only the first sort entry is used. Its column index picks the grid column, and
                // that column's data name becomes the ORDER BY expression.
                var order = datatable.order[0];
                var column = datatable.columns[order.column];
                var columnItem = column.data;
                var columnRef = column.data;

                // These three grid column names are not sorted on directly; they are replaced by
                // the item ID.
                if (columnRef == "Inserting" || columnRef == "Updated" || columnRef == "GUID")
                    columnItem = "nf_i.NotaFaturaItemID";

                // The column name is pasted into the SQL text, not sent as a parameter. So it must
                // be one identifier or one dotted pair such as nf_i.Descricao. Null, or anything
                // with spaces, brackets, commas or semicolons, falls back to the item ID.
                // Unqualified names such as Descricao, or the alias Cadastro, resolve against the
                // select list.
                if (columnItem is null || !Regex.IsMatch(columnItem, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
                    columnItem = "nf_i.NotaFaturaItemID";

                // Only "desc" in any letter case sorts descending. Any other value, including
                // null, sorts ascending.
                var direction = string.Equals(order.dir, "desc", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";

                strBuilder.AppendLine($"ORDER BY {columnItem} {direction} ");

            }
            else
            {
                // With no sort entry the items come back in ascending ID order, so the order is
                // the same on every call.
                strBuilder.AppendLine("ORDER BY nf_i.NotaFaturaItemID ASC ");
            }

            _cn.ComandoSQL.CommandText = strBuilder.ToString();

            // The invoice GUID is added to the shared command's parameters, not pasted into the
            // SQL text.
            _cn.ComandoSQL.Parameters.AddWithValue("@NotaFaturaGUID", NotaFaturaGUID);

            ErrorComando err = new ErrorComando();
            DataTable dtDados = _cn.ExecutaSelect(ref err);

            // Rows are mapped only when ExecutaSelect reported success and returned at least one
            // row.
            if (err.Success && (dtDados is not null && dtDados.Rows.Count > 0))
            {
                foreach (DataRow dr in dtDados.Rows)
                {
                    var objnotafaturaItem = new AcessoDados.NotasFiscais.NotaFatura.NotaFatura_Itens();
                    objnotafaturaItem.NotaFaturaItemID = long.Parse(dr["NotaFaturaItemID"].ToString());
                    // A NULL column reads as DBNull, and DBNull.ToString() gives an empty string.
                    // This empty-string test is how a NULL GUID becomes null.
                    if (dr["GUID"].ToString() != "")
                        objnotafaturaItem.GUID = (System.Guid)dr["GUID"];
                    else
                        objnotafaturaItem.GUID = null;
                    // These direct casts unbox the column values, so the SQL types must match
                    // exactly: bigint for NotaFaturaID, decimal for the money and quantity
                    // columns, int for CadastroID and datetime for DataCadastro. A NULL in any of
                    // them throws InvalidCastException.
                    objnotafaturaItem.NotaFaturaID = (long)dr["NotaFaturaID"];
                    objnotafaturaItem.Descricao = dr["Descricao"].ToString();
                    objnotafaturaItem.Quantidade = (decimal)dr["Quantidade"];
                    objnotafaturaItem.ValorUnit = (decimal)dr["ValorUnit"];
                    objnotafaturaItem.CadastroID = (int)dr["CadastroID"];
                    objnotafaturaItem.DataCadastro = (DateTime)dr["DataCadastro"];
                    objnotafaturaItem.Cadastro = dr["Cadastro"].ToString();
                    objnotafaturaItem.ValorTotal = (decimal)dr["ValorTotal"];

                    objLista.Add(objnotafaturaItem);
                }

                // Both totals are read from the first row, because every row carries the same
                // values. On the next call recordsTotal is non-zero, so the count batch is skipped
                // and the cached value is inlined.
                datatable.recordsTotal = dtDados.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dtDados.Rows[0]["Resultados"].GetValue(0L);
            }

            #endregion
            return objLista;
        }

        #endregion

        /// <summary>
        /// Loads one invoice header by primary key without joins, so Cadastro, Cancelador, Total
        /// and CodigoMunicipio are not filled here. It returns null when _userBO is null, when
        /// ExecutaSelect fails or when no row matches.
        /// </summary>
        public AcessoDados.NotasFiscais.NotaFatura.NotaFatura SelectByID(long NotaFaturaID)
        {
            if (_userBO is null)
                return null;

            var strSql = $@"
				SELECT 
				NotaFaturaID, GUID, EmpresaID, PessoaID, DataEmissao, DataPrestacao, NumeroNF, Observacao, 
				RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, Email, Telefone, Celular, Endereco, Numero, Complemento, Bairro, 
				PaisID, Pais, MunicipioID, Municipio, UF, CEP, CadastroID, DataCadastro, CanceladoID, Cancelado, DataCancelado
				FROM NotaFatura WITH (NOLOCK) 
				WHERE NotaFaturaID = @NotaFaturaID
			";
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotaFaturaID", NotaFaturaID));

            ErrorComando err = new ErrorComando();
            System.Data.DataTable dtDados = _cn.ExecutaSelect(ref err);

            if (err.Success && dtDados is not null && dtDados.Rows.Count > 0)
            {
                var objnotafatura = new AcessoDados.NotasFiscais.NotaFatura.NotaFatura();
                // long.Parse of the text form accepts any integer column type, unlike the direct
                // int casts below, which need an exact int column.
                objnotafatura.NotaFaturaID = long.Parse(dtDados.Rows[0]["NotaFaturaID"].ToString());
                if (dtDados.Rows[0]["GUID"].ToString() != "")
                    objnotafatura.GUID = (System.Guid)dtDados.Rows[0]["GUID"];
                else
                    objnotafatura.GUID = null;
                objnotafatura.EmpresaID = (int)dtDados.Rows[0]["EmpresaID"];
                objnotafatura.PessoaID = (int)dtDados.Rows[0]["PessoaID"];
                objnotafatura.DataEmissao = (DateTime)dtDados.Rows[0]["DataEmissao"];
                objnotafatura.DataPrestacao = (DateTime)dtDados.Rows[0]["DataPrestacao"];
                objnotafatura.NumeroNF = (int)dtDados.Rows[0]["NumeroNF"];
                objnotafatura.Observacao = dtDados.Rows[0]["Observacao"].ToString();
                objnotafatura.RazaoSocial = dtDados.Rows[0]["RazaoSocial"].ToString();
                objnotafatura.NomeFantasia = dtDados.Rows[0]["NomeFantasia"].ToString();
                objnotafatura.TipoEmpresa = dtDados.Rows[0]["TipoEmpresa"].ToString();
                objnotafatura.CNPJCPF = dtDados.Rows[0]["CNPJCPF"].ToString();
                objnotafatura.IERG = dtDados.Rows[0]["IERG"].ToString();
                objnotafatura.IM = dtDados.Rows[0]["IM"].ToString();
                objnotafatura.Email = dtDados.Rows[0]["Email"].ToString();
                objnotafatura.Telefone = dtDados.Rows[0]["Telefone"].ToString();
                objnotafatura.Celular = dtDados.Rows[0]["Celular"].ToString();
                objnotafatura.Endereco = dtDados.Rows[0]["Endereco"].ToString();
                objnotafatura.Numero = dtDados.Rows[0]["Numero"].ToString();
                objnotafatura.Complemento = dtDados.Rows[0]["Complemento"].ToString();
                objnotafatura.Bairro = dtDados.Rows[0]["Bairro"].ToString();
                objnotafatura.PaisID = (int)dtDados.Rows[0]["PaisID"];
                objnotafatura.Pais = dtDados.Rows[0]["Pais"].ToString();
                objnotafatura.MunicipioID = (int)dtDados.Rows[0]["MunicipioID"];
                objnotafatura.Municipio = dtDados.Rows[0]["Municipio"].ToString();
                objnotafatura.UF = dtDados.Rows[0]["UF"].ToString();
                objnotafatura.CEP = dtDados.Rows[0]["CEP"].ToString();
                objnotafatura.CadastroID = (int)dtDados.Rows[0]["CadastroID"];
                objnotafatura.DataCadastro = (DateTime)dtDados.Rows[0]["DataCadastro"];
                // CanceladoID and DataCancelado can be NULL for an invoice that was never
                // cancelled, and the empty-string test maps that to null. Cancelado, by contrast,
                // is cast straight to bool, so it must never be NULL.
                objnotafatura.CanceladoID = dtDados.Rows[0]["CanceladoID"].ToString() != "" ? (int?)dtDados.Rows[0]["CanceladoID"] : null;
                objnotafatura.Cancelado = (bool)dtDados.Rows[0]["Cancelado"];
                objnotafatura.DataCancelado = dtDados.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)dtDados.Rows[0]["DataCancelado"] : null;

                return objnotafatura;
            }
            return null;
        }
        /// <summary>
        /// Loads one invoice by its GUID. It adds four things SelectByID does not have: the
        /// creator's name, the canceller's name, the municipality code, and the sum of quantity ×
        /// unit value over its items. Returns null in the same cases as SelectByID.
        /// </summary>
        public AcessoDados.NotasFiscais.NotaFatura.NotaFatura SelectByGUID(System.Guid GUID)
        {
            if (_userBO is null)
                return null;

            // The creator is an inner join, so an invoice whose CadastroID has no user row is not
            // found at all. The canceller is a left join, so an uncancelled invoice still returns
            // with Cancelador NULL. Each scalar subquery is evaluated for the single matched
            // invoice.
            var strSql = $@"
				SELECT 
				nf.NotaFaturaID, nf.GUID, nf.EmpresaID, nf.PessoaID, nf.DataEmissao, nf.DataPrestacao, nf.NumeroNF, nf.Observacao, 
				nf.RazaoSocial, nf.NomeFantasia, nf.TipoEmpresa, nf.CNPJCPF, nf.IERG, nf.IM, nf.Email, nf.Telefone, nf.Celular, nf.Endereco, nf.Numero, nf.Complemento, nf.Bairro, 
				nf.PaisID, nf.Pais, nf.MunicipioID, nf.Municipio, nf.UF, nf.CEP, nf.CadastroID, nf.DataCadastro, nf.CanceladoID, nf.Cancelado, nf.DataCancelado, 
				uc.Nome as Cadastro, uca.Nome as Cancelador,
				(SELECT m.Codigo FROM Municipios m WHERE m.MunicipioID = nf.MunicipioID) as CodigoMunicipio,
				(SELECT SUM(nf_i.Quantidade * nf_i.ValorUnit) FROM NotaFatura_Itens nf_i WHERE nf_i.NotaFaturaID = nf.NotaFaturaID) as Total
				FROM NotaFatura nf WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf.CadastroID
				LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = nf.CanceladoID
				WHERE nf.GUID = @GUID";
            _cn.ComandoSQL.CommandText = strSql;
            // The GUID is sent as a typed parameter on the shared command.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

            ErrorComando err = new ErrorComando();
            System.Data.DataTable dtDados = _cn.ExecutaSelect(ref err);

            if (err.Success && dtDados is not null && dtDados.Rows.Count > 0)
            {
                var objnotafatura = new AcessoDados.NotasFiscais.NotaFatura.NotaFatura();
                objnotafatura.NotaFaturaID = long.Parse(dtDados.Rows[0]["NotaFaturaID"].ToString());
                if (dtDados.Rows[0]["GUID"].ToString() != "")
                    objnotafatura.GUID = (System.Guid)dtDados.Rows[0]["GUID"];
                else
                    objnotafatura.GUID = null;
                objnotafatura.EmpresaID = (int)dtDados.Rows[0]["EmpresaID"];
                objnotafatura.PessoaID = (int)dtDados.Rows[0]["PessoaID"];
                objnotafatura.DataEmissao = (DateTime)dtDados.Rows[0]["DataEmissao"];
                objnotafatura.DataPrestacao = (DateTime)dtDados.Rows[0]["DataPrestacao"];
                objnotafatura.NumeroNF = (int)dtDados.Rows[0]["NumeroNF"];
                objnotafatura.Observacao = dtDados.Rows[0]["Observacao"].ToString();
                objnotafatura.RazaoSocial = dtDados.Rows[0]["RazaoSocial"].ToString();
                objnotafatura.NomeFantasia = dtDados.Rows[0]["NomeFantasia"].ToString();
                objnotafatura.TipoEmpresa = dtDados.Rows[0]["TipoEmpresa"].ToString();
                objnotafatura.CNPJCPF = dtDados.Rows[0]["CNPJCPF"].ToString();
                objnotafatura.IERG = dtDados.Rows[0]["IERG"].ToString();
                objnotafatura.IM = dtDados.Rows[0]["IM"].ToString();
                objnotafatura.Email = dtDados.Rows[0]["Email"].ToString();
                objnotafatura.Telefone = dtDados.Rows[0]["Telefone"].ToString();
                objnotafatura.Celular = dtDados.Rows[0]["Celular"].ToString();
                objnotafatura.Endereco = dtDados.Rows[0]["Endereco"].ToString();
                objnotafatura.Numero = dtDados.Rows[0]["Numero"].ToString();
                objnotafatura.Complemento = dtDados.Rows[0]["Complemento"].ToString();
                objnotafatura.Bairro = dtDados.Rows[0]["Bairro"].ToString();
                objnotafatura.PaisID = (int)dtDados.Rows[0]["PaisID"];
                objnotafatura.Pais = dtDados.Rows[0]["Pais"].ToString();
                objnotafatura.MunicipioID = (int)dtDados.Rows[0]["MunicipioID"];
                objnotafatura.Municipio = dtDados.Rows[0]["Municipio"].ToString();
                objnotafatura.UF = dtDados.Rows[0]["UF"].ToString();
                objnotafatura.CEP = dtDados.Rows[0]["CEP"].ToString();
                // Cadastro comes from the inner join and so is always present when a row comes
                // back.
                objnotafatura.Cadastro = dtDados.Rows[0]["Cadastro"].ToString();
                objnotafatura.CadastroID = (int)dtDados.Rows[0]["CadastroID"];
                objnotafatura.DataCadastro = (DateTime)dtDados.Rows[0]["DataCadastro"];
                objnotafatura.CanceladoID = dtDados.Rows[0]["CanceladoID"].ToString() != "" ? (int?)dtDados.Rows[0]["CanceladoID"] : null;
                objnotafatura.Cancelado = (bool)dtDados.Rows[0]["Cancelado"];
                objnotafatura.DataCancelado = dtDados.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)dtDados.Rows[0]["DataCancelado"] : null;
                // A NULL Cancelador, which happens when nobody cancelled the invoice, becomes an
                // empty string.
                objnotafatura.Cancelador = dtDados.Rows[0]["Cancelador"].ToString();
                // SUM over an invoice with no items yields NULL, which is mapped to 0 here rather
                // than cast, since a cast of DBNull would throw.
                objnotafatura.Total = dtDados.Rows[0]["Total"] is DBNull ? 0m : (decimal)dtDados.Rows[0]["Total"];
                // When no municipality matches, the subquery gives NULL and the code becomes an
                // empty string.
                objnotafatura.CodigoMunicipio = dtDados.Rows[0]["CodigoMunicipio"].ToString();

                return objnotafatura;
            }
            return null;
        }

        /// <summary>
        /// Proposes the next invoice number for the logged-in user's company. Rows are grouped by
        /// NumeroNF and sorted descending, TOP (1) keeps the highest, and the method returns that
        /// number plus one; for example, existing numbers 1, 2 and 7 give 8. A company with no
        /// invoices gives no rows and returns 1. A null DataTable returns 0.
        /// </summary>
        public int getNumeroNFMax(AcessoDados.NotasFiscais.NotaFatura.NotaFatura classe)
        {
            var strSql = $@"
                    SELECT TOP (1) MAX(NotaFaturaID) AS NotaFaturaID, NumeroNF + 1 AS NumeroNF
                    FROM NotaFatura
                    WHERE EmpresaID = @EmpresaID
                    GROUP BY NumeroNF
                    ORDER BY NumeroNF DESC";

            ErrorComando err = new ErrorComando();
            _cn.ComandoSQL.CommandText = strSql;
            // The company ID comes from the user's session object and is converted to long before
            // it is bound.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));

            System.Data.DataTable dtDados = _cn.ExecutaSelect(ref err);

            // The ErrorComando result is not checked here. Only whether a DataTable came back and
            // how many rows it holds decide between the parsed number, 1 and 0.
            if (dtDados != null && dtDados.Rows.Count > 0)
                return int.Parse(dtDados.Rows[0]["NumeroNF"].ToString());
            else if (dtDados != null && dtDados.Rows.Count == 0)
                return 1;
            return 0;
        }

        /// <summary>
        /// Looks up the database ID of the invoice with classe.GUID inside the user's company and
        /// returns it as an int. It returns 0 when the DataTable is null or no row matches.
        /// int.Parse throws OverflowException for an ID above int.MaxValue.
        /// </summary>
        public int getNumeroNotaItem(AcessoDados.NotasFiscais.NotaFatura.NotaFatura classe)
        {
            var strSql = $@"
                    SELECT TOP (1) NotaFaturaID
                    FROM NotaFatura
                    WHERE EmpresaID = @EmpresaID AND GUID = @GUID";
                    
            ErrorComando err = new ErrorComando();
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID));
            // Both filters must match, so a GUID belonging to another company yields 0.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", classe.GUID));

            System.Data.DataTable dtDados = _cn.ExecutaSelect(ref err);

            // As in getNumeroNFMax, err is not consulted, and only the returned rows decide the
            // result.
            if (dtDados != null && dtDados.Rows.Count > 0)
                return int.Parse(dtDados.Rows[0]["NotaFaturaID"].ToString());
            return 0;
        }

        /// <summary>
        /// Maps every matching row into a list with the same per-field rules as SelectByID. It
        /// returns null when _userBO is null, when the query fails or when nothing matches, so
        /// callers get either null or a non-empty list.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NotaFatura.NotaFatura> SelectListByXYZ(object XYZ)
        {
            if (_userBO is null)
                return null;

            var strSql = $@"
				SELECT 
				NotaFaturaID, GUID, EmpresaID, PessoaID, DataEmissao, DataPrestacao, NumeroNF, Observacao, 
				RazaoSocial, NomeFantasia, TipoEmpresa, CNPJCPF, IERG, IM, Email, Telefone, Celular, Endereco, Numero, Complemento, Bairro, 
				PaisID, Pais, MunicipioID, Municipio, UF, CEP, CadastroID, DataCadastro, CanceladoID, Cancelado, DataCancelado
				FROM NotaFatura WITH (NOLOCK) 
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = strSql;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));

            ErrorComando err = new ErrorComando();
            System.Data.DataTable dtDados = _cn.ExecutaSelect(ref err);

            if (err.Success && dtDados is not null && dtDados.Rows.Count > 0)
            {
                // The list is created only after rows are confirmed, which is why no empty list is
                // ever returned.
                List<AcessoDados.NotasFiscais.NotaFatura.NotaFatura> objlist = new List<AcessoDados.NotasFiscais.NotaFatura.NotaFatura>();

                foreach (DataRow dr in dtDados.Rows)
                {
                    var objnotafatura = new AcessoDados.NotasFiscais.NotaFatura.NotaFatura();
                    objnotafatura.NotaFaturaID = long.Parse(dr["NotaFaturaID"].ToString());
                    if (dr["GUID"].ToString() != "")
                        objnotafatura.GUID = (System.Guid)dr["GUID"];
                    else
                        objnotafatura.GUID = null;
                    objnotafatura.EmpresaID = (int)dr["EmpresaID"];
                    objnotafatura.PessoaID = (int)dr["PessoaID"];
                    objnotafatura.DataEmissao = (DateTime)dr["DataEmissao"];
                    objnotafatura.DataPrestacao = (DateTime)dr["DataPrestacao"];
                    objnotafatura.NumeroNF = (int)dr["NumeroNF"];
                    objnotafatura.Observacao = dr["Observacao"].ToString();
                    objnotafatura.RazaoSocial = dr["RazaoSocial"].ToString();
                    objnotafatura.NomeFantasia = dr["NomeFantasia"].ToString();
                    objnotafatura.TipoEmpresa = dr["TipoEmpresa"].ToString();
                    objnotafatura.CNPJCPF = dr["CNPJCPF"].ToString();
                    objnotafatura.IERG = dr["IERG"].ToString();
                    objnotafatura.IM = dr["IM"].ToString();
                    objnotafatura.Email = dr["Email"].ToString();
                    objnotafatura.Telefone = dr["Telefone"].ToString();
                    objnotafatura.Celular = dr["Celular"].ToString();
                    objnotafatura.Endereco = dr["Endereco"].ToString();
                    objnotafatura.Numero = dr["Numero"].ToString();
                    objnotafatura.Complemento = dr["Complemento"].ToString();
                    objnotafatura.Bairro = dr["Bairro"].ToString();
                    objnotafatura.PaisID = (int)dr["PaisID"];
                    objnotafatura.Pais = dr["Pais"].ToString();
                    objnotafatura.MunicipioID = (int)dr["MunicipioID"];
                    objnotafatura.Municipio = dr["Municipio"].ToString();
                    objnotafatura.UF = dr["UF"].ToString();
                    objnotafatura.CEP = dr["CEP"].ToString();
                    objnotafatura.CadastroID = (int)dr["CadastroID"];
                    objnotafatura.DataCadastro = (DateTime)dr["DataCadastro"];
                    // Same NULL handling as SelectByID: the nullable cancel fields become null and
                    // every other cast expects a non-NULL value of the exact type.
                    objnotafatura.CanceladoID = dr["CanceladoID"].ToString() != "" ? (int?)dr["CanceladoID"] : null;
                    objnotafatura.Cancelado = (bool)dr["Cancelado"];
                    objnotafatura.DataCancelado = dr["DataCancelado"].ToString() != "" ? (DateTime?)dr["DataCancelado"] : null;

                    objlist.Add(objnotafatura);
                }
                return objlist;
            }
            return null;
        }


        #endregion

        #region Strings de Logs

        #region DELETE

        /// <summary>
        /// Builds the delete message: strItem, then the name in single quotes, then "excluído.".
        /// </summary>
        private string getLogDelete(string Nome)
        {
            StringBuilder strLog = new StringBuilder();

            strLog.Append(strItem + " '" + Nome + "' excluído.");

            return strLog.ToString();
        }

        #endregion

        #region INSERT

        /// <summary>
        /// Builds the insert message in the same shape as the delete message, ending in
        /// "inserido.".
        /// </summary>
        private string getLogInsert(string Nome)
        {
            StringBuilder strLog = new StringBuilder();

            strLog.Append(strItem + " '" + Nome + "' inserido.");

            return strLog.ToString();
        }

        #endregion

        #region UPDATE

        /// <summary>
        /// Compares the old and new invoice field by field and adds one line for each field that
        /// differs, with both values quoted and a trailing newline. Only the fields tested below
        /// are covered. Strings compare by value, so null and empty count as different. For
        /// example, if only CEP changed, the result is the header line followed by one CEP line.
        /// </summary>
        private string getLogUpdate(AcessoDados.NotasFiscais.NotaFatura.NotaFatura OLD, AcessoDados.NotasFiscais.NotaFatura.NotaFatura NEW)
        {
            StringBuilder strLog = new StringBuilder();

            // DateTime.ToString formats with the current culture, so the logged dates follow the
            // server's regional settings.
            if (OLD.DataEmissao != NEW.DataEmissao)
                strLog.Append("DataEmissao do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissao.ToString() + "' para '" + NEW.DataEmissao.ToString() + "'.\n");
            if (OLD.DataPrestacao != NEW.DataPrestacao)
                strLog.Append("DataPrestacao do " + strItem.ToLower() + " alterado de '" + OLD.DataPrestacao.ToString() + "' para '" + NEW.DataPrestacao.ToString() + "'.\n");
            if (OLD.NumeroNF != NEW.NumeroNF)
                strLog.Append("NumeroNF do " + strItem.ToLower() + " alterado de '" + OLD.NumeroNF.ToString() + "' para '" + NEW.NumeroNF.ToString() + "'.\n");
            // A null old or new text prints as nothing between the quotes, because string
            // concatenation treats null as empty.
            if (OLD.Observacao != NEW.Observacao)
                strLog.Append("Observacao do " + strItem.ToLower() + " alterado de '" + OLD.Observacao + "' para '" + NEW.Observacao + "'.\n");
            if (OLD.RazaoSocial != NEW.RazaoSocial)
                strLog.Append("RazaoSocial do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocial + "' para '" + NEW.RazaoSocial + "'.\n");
            if (OLD.NomeFantasia != NEW.NomeFantasia)
                strLog.Append("NomeFantasia do " + strItem.ToLower() + " alterado de '" + OLD.NomeFantasia + "' para '" + NEW.NomeFantasia + "'.\n");
            if (OLD.CNPJCPF != NEW.CNPJCPF)
                strLog.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            if (OLD.IERG != NEW.IERG)
                strLog.Append("IERG do " + strItem.ToLower() + " alterado de '" + OLD.IERG + "' para '" + NEW.IERG + "'.\n");
            if (OLD.Email != NEW.Email)
                strLog.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
            if (OLD.Telefone != NEW.Telefone)
                strLog.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            if (OLD.Endereco != NEW.Endereco)
                strLog.Append("Endereco do " + strItem.ToLower() + " alterado de '" + OLD.Endereco + "' para '" + NEW.Endereco + "'.\n");
            if (OLD.Numero != NEW.Numero)
                strLog.Append("Numero do " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            if (OLD.Complemento != NEW.Complemento)
                strLog.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            if (OLD.Bairro != NEW.Bairro)
                strLog.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            if (OLD.CodigoMunicipio != NEW.CodigoMunicipio)
                strLog.Append("CodigoMunicipio do " + strItem.ToLower() + " alterado de '" + OLD.CodigoMunicipio + "' para '" + NEW.CodigoMunicipio + "'.\n");
            if (OLD.Municipio != NEW.Municipio)
                strLog.Append("Municipio do " + strItem.ToLower() + " alterado de '" + OLD.Municipio + "' para '" + NEW.Municipio + "'.\n");
            if (OLD.UF != NEW.UF)
                strLog.Append("UF do " + strItem.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");
            if (OLD.CEP != NEW.CEP)
                strLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            // Nullable comparisons are lifted, so null against 5 counts as a change, and a null
            // side prints as an empty string.
            if (OLD.CanceladoID != NEW.CanceladoID)
                strLog.Append("CanceladoID do " + strItem.ToLower() + " alterado de '" + OLD.CanceladoID.ToString() + "' para '" + NEW.CanceladoID.ToString() + "'.\n");
            if (OLD.Cancelado != NEW.Cancelado)
                strLog.Append("Cancelado do " + strItem.ToLower() + " alterado de '" + OLD.Cancelado.ToString() + "' para '" + NEW.Cancelado.ToString() + "'.\n");
            // The DataCancelado comparison works the same way, so a change from null to a date is
            // logged with empty quotes on the old side.
            if (OLD.DataCancelado != NEW.DataCancelado)
                strLog.Append("DataCancelado do " + strItem.ToLower() + " alterado de '" + OLD.DataCancelado.ToString() + "' para '" + NEW.DataCancelado.ToString() + "'.\n");

            // The header naming NEW.NumeroNF is added at the front only when at least one line was
            // written. An unchanged invoice therefore yields an empty string.
            if (strLog.ToString() != "")
                strLog.Insert(0, strItem + " '" + NEW.NumeroNF.ToString() + "' alterado:\n");

            return strLog.ToString();
        }

        //Update para cancelar
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            StringBuilder strLog = new StringBuilder();

            // Writes the status change with strItem and the quoted name. Cancelado true gives
            // CANCELADA, and false gives ATIVA.
            strLog.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado == true ? "CANCELADA" : "ATIVA") + "'.");

            return strLog.ToString();
        }


        #endregion

        #endregion
    }
}
