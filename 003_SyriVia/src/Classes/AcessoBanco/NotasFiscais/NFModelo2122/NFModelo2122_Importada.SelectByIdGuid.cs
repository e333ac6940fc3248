/*
 * Reads one imported model 21/22 invoice header row from SQL Server and maps it onto the
 * data-layer NFModelo2122_Importada object, looked up either by NotaFiscalID or by GUID. Both
 * methods follow the same steps. They return null at once when _userBO is null. Otherwise they put
 * the SQL text and one parameter on the command held by _cn, call ExecutaSelect, and on success
 * map only the first row returned. The GUID lookup can also read legacy tables. It joins Users for
 * the issuer and canceller names and adds an item total and CodigoMunicipio, a copy of the IBGE
 * code. Nullable columns are tested through ToString() against the empty string, because DBNull
 * converts to "", while required columns are cast directly.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {
        #region Métodos de retorno de dados

        /// <summary>
        /// Returns the invoice whose NotaFiscalID matches, or null when _userBO is null, the query
        /// fails or no row comes back. Unlike SelectByGUID it leaves Cancelador, Total and
        /// CodigoMunicipio at their defaults and always reads the current tables, never the legacy
        /// ones.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada SelectByID(long NotaFiscalID)
		{
            // Without _userBO no query runs, and callers get the same null as for an invoice that
            // does not exist.
            if (_userBO == null) return null;

            // Seleciona o cabeçalho da NF Modelo 21/22
            string SQL = @"
			SELECT NotaFiscalID, GUID, EmpresaID, ID, IDVSCOMSyncNFe, RazaoSocial, Endereco, Numero, Complemento, Bairro, Cidade, Estado, 
			CEP, CNPJCPF, IERG, DiaVencimento, Modelo, CFOP, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, 
			DataEmissao, DataPrestacao, NumeroNF, Serie, Observacao, CadastroID, DataCadastro, CanceladoID, Cancelado, DataCancelado, 
			RemessaId_Normal, RemessaId_Substituta, SPEDID_Normal, SPEDID_Substituta, DiscriminacaoServicosNF21, TipoCliente, 
			MunicipioCodIBGE, MunicipioVerificado, CodOperacao, SintegraID_Normal, SintegraID_Substituta, 
			GUIDTorveDor, DICIID_Normal, DICIID_Substituta, SICIID_Normal, SICIID_Substituta, DataPrestacaoFinal,
			(SELECT u.Nome FROM Users u WITH (NOLOCK) WHERE u.UserID = NFModelo2122_Importada.CadastroID) as Cadastro
			FROM NFModelo2122_Importada WITH (NOLOCK)  
			WHERE NotaFiscalID = @NotaFiscalID";

            // ExecutaSelect is given no SQL of its own, so the text and the parameter placed on
            // _cn.ComandoSQL here are what it works from. The query reads with NOLOCK, so it takes
            // no shared locks and can see uncommitted changes.
            _cn.ComandoSQL.CommandText = SQL;
            // The id travels as a typed parameter rather than being written into the SQL text.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            // ExecutaSelect reports failure through error, not only through its return value, so
            // the check below tests both error.Success and the table.
            SyriVia.ErrorComando error = new SyriVia.ErrorComando();
            DataTable tabela = _cn.ExecutaSelect(ref error);

            // Only Rows[0] is mapped; any further rows the query returns are ignored.
            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                // Nullable fields use ToString() != "" to turn a NULL column into null, then
                // unbox. The column's SQL type must match the cast exactly; for example, ID must
                // come back as bigint for (long?), or the cast throws. GUID, EmpresaID,
                // CadastroID, DataCadastro and MunicipioVerificado are cast without that test, so
                // a NULL in any of them throws InvalidCastException. String fields simply become
                // "" on NULL. Cadastro comes from the correlated subquery and is "" when no Users
                // row matches CadastroID.
                return new Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada()
                {
                    NotaFiscalID = Int64.Parse(tabela.Rows[0]["NotaFiscalID"].ToString()),
                    GUID = (Guid)tabela.Rows[0]["GUID"],
                    EmpresaID = (int)tabela.Rows[0]["EmpresaID"],
                    ID = tabela.Rows[0]["ID"].ToString() != "" ? (long?)tabela.Rows[0]["ID"] : null,
                    IDVSCOMSyncNFe = tabela.Rows[0]["IDVSCOMSyncNFe"].ToString() != "" ? (long?)tabela.Rows[0]["IDVSCOMSyncNFe"] : null,
                    RazaoSocial = tabela.Rows[0]["RazaoSocial"].ToString(),
                    Endereco = tabela.Rows[0]["Endereco"].ToString(),
                    Numero = tabela.Rows[0]["Numero"].ToString(),
                    Complemento = tabela.Rows[0]["Complemento"].ToString(),
                    Bairro = tabela.Rows[0]["Bairro"].ToString(),
                    Cidade = tabela.Rows[0]["Cidade"].ToString(),
                    Estado = tabela.Rows[0]["Estado"].ToString(),
                    CEP = tabela.Rows[0]["CEP"].ToString(),
                    CNPJCPF = tabela.Rows[0]["CNPJCPF"].ToString(),
                    IERG = tabela.Rows[0]["IERG"].ToString(),
                    DiaVencimento = tabela.Rows[0]["DiaVencimento"].ToString(),
                    Modelo = tabela.Rows[0]["Modelo"].ToString(),
                    CFOP = tabela.Rows[0]["CFOP"].ToString(),
                    Telefone = tabela.Rows[0]["Telefone"].ToString(),
                    Email = tabela.Rows[0]["Email"].ToString(),
                    CodigoConsumidor = tabela.Rows[0]["CodigoConsumidor"].ToString(),
                    TipoAssinante = tabela.Rows[0]["TipoAssinante"].ToString() != "" ? (int?)tabela.Rows[0]["TipoAssinante"] : null,
                    TipoUtilizacao = tabela.Rows[0]["TipoUtilizacao"].ToString() != "" ? (int?)tabela.Rows[0]["TipoUtilizacao"] : null,
                    DataEmissao = tabela.Rows[0]["DataEmissao"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataEmissao"] : null,
                    DataPrestacao = tabela.Rows[0]["DataPrestacao"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataPrestacao"] : null,
                    NumeroNF = tabela.Rows[0]["NumeroNF"].ToString() != "" ? (int?)tabela.Rows[0]["NumeroNF"] : null,
                    Serie = tabela.Rows[0]["Serie"].ToString(),
                    Observacao = tabela.Rows[0]["Observacao"].ToString(),
                    Cadastro = tabela.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)tabela.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)tabela.Rows[0]["DataCadastro"],
                    CanceladoID = tabela.Rows[0]["CanceladoID"].ToString() != "" ? (int?)tabela.Rows[0]["CanceladoID"] : null,
                    Cancelado = tabela.Rows[0]["Cancelado"].ToString() != "" ? (bool?)tabela.Rows[0]["Cancelado"] : null,
                    DataCancelado = tabela.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataCancelado"] : null,
                    RemessaId_Normal = tabela.Rows[0]["RemessaId_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["RemessaId_Normal"] : null,
                    RemessaId_Substituta = tabela.Rows[0]["RemessaId_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["RemessaId_Substituta"] : null,
                    SPEDID_Normal = tabela.Rows[0]["SPEDID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SPEDID_Normal"] : null,
                    SPEDID_Substituta = tabela.Rows[0]["SPEDID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SPEDID_Substituta"] : null,
                    DiscriminacaoServicosNF21 = tabela.Rows[0]["DiscriminacaoServicosNF21"].ToString(),
                    TipoCliente = tabela.Rows[0]["TipoCliente"].ToString(),
                    MunicipioCodIBGE = tabela.Rows[0]["MunicipioCodIBGE"].ToString(),
                    MunicipioVerificado = (bool)tabela.Rows[0]["MunicipioVerificado"],
                    CodOperacao = tabela.Rows[0]["CodOperacao"].ToString(),
                    SintegraID_Normal = tabela.Rows[0]["SintegraID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SintegraID_Normal"] : null,
                    SintegraID_Substituta = tabela.Rows[0]["SintegraID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SintegraID_Substituta"] : null,
                    GUIDTorveDor = tabela.Rows[0]["GUIDTorveDor"].ToString(),
                    DICIID_Normal = tabela.Rows[0]["DICIID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["DICIID_Normal"] : null,
                    DICIID_Substituta = tabela.Rows[0]["DICIID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["DICIID_Substituta"] : null,
                    SICIID_Normal = tabela.Rows[0]["SICIID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SICIID_Normal"] : null,
                    SICIID_Substituta = tabela.Rows[0]["SICIID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SICIID_Substituta"] : null,
                    DataPrestacaoFinal = tabela.Rows[0]["DataPrestacaoFinal"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataPrestacaoFinal"] : null
                };
            }

            // Reached when the query failed, the table is null or no invoice has that
            // NotaFiscalID.
            return null;
        }

        /// <summary>
        /// Looks up one invoice by its GUID and adds the issuer's and the canceller's names from
        /// Users and Total, the sum of QtdeContratada * ValorUnit over its items. It returns null
        /// when no row is found or the query fails.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada SelectByGUID(Guid GUID, string NotasAntigas = "")
		{
			// Same guard as SelectByID: no query runs without _userBO.
			if (_userBO == null) return null;

            // Tabelas da query para obter as notas normais e legadas caso necessário
            string nf_importada = "NFModelo2122_Importada";
			// By default both the header and the item table are the current ones in the
			// connection's own database.
			string nf_importada_itens = "NFModelo2122_Importada_Itens";

            // Any non-empty NotasAntigas value, whatever its content, switches both names to the
            // legacy pair in the database named by Utils.DATABASELEGADO. The header and its items
            // therefore always come from the same side.
            if (!String.IsNullOrEmpty(NotasAntigas))
            {
                // These names are spliced into the SQL by String.Format because SQL Server does
                // not accept table names as parameters. Users in the joins stays unqualified, so
                // names are still looked up in the connection's current database even for legacy
                // invoices.
                nf_importada = "[" + Utils.DATABASELEGADO + "].dbo.[NFModelo2122_Importada_Menor_2022]";
                // In the Format call below, {0} receives this item table for the Total subquery
                // and {1} the header table.
                nf_importada_itens = "[" + Utils.DATABASELEGADO + "].dbo.[NFModelo2122_Importada_Itens_Menor_2022]";
            }

            // Seleciona o cabeçalho da NF Modelo 21/22
            string SQL = String.Format(@"
			SELECT nf.NotaFiscalID, nf.GUID, nf.EmpresaID, nf.ID, nf.IDVSCOMSyncNFe, nf.RazaoSocial, nf.Endereco, nf.Numero, nf.Complemento, nf.Bairro, nf.Cidade, nf.Estado, 
			nf.CEP, nf.CNPJCPF, nf.IERG, nf.DiaVencimento, nf.Modelo, nf.CFOP, nf.Telefone, nf.Email, nf.CodigoConsumidor, nf.TipoAssinante, nf.TipoUtilizacao, 
			nf.DataEmissao, nf.DataPrestacao, nf.NumeroNF, nf.Serie, nf.Observacao, nf.CadastroID, nf.DataCadastro, nf.CanceladoID, nf.Cancelado, nf.DataCancelado, 
			nf.RemessaId_Normal, nf.RemessaId_Substituta, nf.SPEDID_Normal, nf.SPEDID_Substituta, nf.DiscriminacaoServicosNF21, nf.TipoCliente, 
			nf.MunicipioCodIBGE, nf.MunicipioCodIBGE as CodigoMunicipio, nf.MunicipioVerificado, nf.CodOperacao, nf.SintegraID_Normal, nf.SintegraID_Substituta, 
			nf.GUIDTorveDor, nf.DICIID_Normal, nf.DICIID_Substituta, nf.SICIID_Normal, nf.SICIID_Substituta, nf.DataPrestacaoFinal, uc.Nome as Cadastro, uca.Nome as Cancelador,
			(SELECT SUM(nf_i.QtdeContratada * nf_i.ValorUnit) from {0} nf_i WHERE nf_i.NotaFiscalID = nf.NotaFiscalID) as Total 
			FROM {1} nf WITH (NOLOCK)
			INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf.CadastroID
			LEFT JOIN Users uca WITH (NOLOCK) ON uca.UserID = nf.CanceladoID
			WHERE nf.GUID = @GUID", nf_importada_itens, nf_importada);

            // The same pattern as SelectByID applies: the command text and the GUID parameter are
            // set on the command held by _cn just before ExecutaSelect runs.
            _cn.ComandoSQL.CommandText = SQL;
            // Only the table names are formatted into the text; the GUID itself is passed as a
            // parameter.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            // error.Success is checked together with the table below, so a failed query yields
            // null rather than an exception here.
            SyriVia.ErrorComando error = new SyriVia.ErrorComando();
            DataTable tabela = _cn.ExecutaSelect(ref error);

            // Users is joined with INNER JOIN on CadastroID. An invoice whose CadastroID has no
            // Users row therefore produces no row, and this method returns null where SelectByID
            // would still find it. The LEFT JOIN on CanceladoID keeps invoices that were never
            // cancelled, and Cancelador is then "". Casting rules for the other fields match
            // SelectByID.
            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                // Total is cast to decimal. SUM gives NULL when the invoice has no item
                // rows, and that DBNull is read as 0. With items of 2 × 10.50 and 1 ×
                // 5.00, Total is 26.00.
                return new Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada()
                {
                    NotaFiscalID = Int64.Parse(tabela.Rows[0]["NotaFiscalID"].ToString()),
                    GUID = (Guid)tabela.Rows[0]["GUID"],
                    EmpresaID = (int)tabela.Rows[0]["EmpresaID"],
                    ID = tabela.Rows[0]["ID"].ToString() != "" ? (long?)tabela.Rows[0]["ID"] : null,
                    IDVSCOMSyncNFe = tabela.Rows[0]["IDVSCOMSyncNFe"].ToString() != "" ? (long?)tabela.Rows[0]["IDVSCOMSyncNFe"] : null,
                    RazaoSocial = tabela.Rows[0]["RazaoSocial"].ToString(),
                    Endereco = tabela.Rows[0]["Endereco"].ToString(),
                    Numero = tabela.Rows[0]["Numero"].ToString(),
                    Complemento = tabela.Rows[0]["Complemento"].ToString(),
                    Bairro = tabela.Rows[0]["Bairro"].ToString(),
                    Cidade = tabela.Rows[0]["Cidade"].ToString(),
                    Estado = tabela.Rows[0]["Estado"].ToString(),
                    CEP = tabela.Rows[0]["CEP"].ToString(),
                    CNPJCPF = tabela.Rows[0]["CNPJCPF"].ToString(),
                    IERG = tabela.Rows[0]["IERG"].ToString(),
                    DiaVencimento = tabela.Rows[0]["DiaVencimento"].ToString(),
                    Modelo = tabela.Rows[0]["Modelo"].ToString(),
                    CFOP = tabela.Rows[0]["CFOP"].ToString(),
                    Telefone = tabela.Rows[0]["Telefone"].ToString(),
                    Email = tabela.Rows[0]["Email"].ToString(),
                    CodigoConsumidor = tabela.Rows[0]["CodigoConsumidor"].ToString(),
                    TipoAssinante = tabela.Rows[0]["TipoAssinante"].ToString() != "" ? (int?)tabela.Rows[0]["TipoAssinante"] : null,
                    TipoUtilizacao = tabela.Rows[0]["TipoUtilizacao"].ToString() != "" ? (int?)tabela.Rows[0]["TipoUtilizacao"] : null,
                    DataEmissao = tabela.Rows[0]["DataEmissao"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataEmissao"] : null,
                    DataPrestacao = tabela.Rows[0]["DataPrestacao"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataPrestacao"] : null,
                    NumeroNF = tabela.Rows[0]["NumeroNF"].ToString() != "" ? (int?)tabela.Rows[0]["NumeroNF"] : null,
                    Serie = tabela.Rows[0]["Serie"].ToString(),
                    Observacao = tabela.Rows[0]["Observacao"].ToString(),
                    Cadastro = tabela.Rows[0]["Cadastro"].ToString(),
                    CadastroID = (int)tabela.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)tabela.Rows[0]["DataCadastro"],
                    CanceladoID = tabela.Rows[0]["CanceladoID"].ToString() != "" ? (int?)tabela.Rows[0]["CanceladoID"] : null,
                    Cancelado = tabela.Rows[0]["Cancelado"].ToString() != "" ? (bool?)tabela.Rows[0]["Cancelado"] : null,
                    DataCancelado = tabela.Rows[0]["DataCancelado"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataCancelado"] : null,
                    Cancelador = tabela.Rows[0]["Cancelador"].ToString(),
                    RemessaId_Normal = tabela.Rows[0]["RemessaId_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["RemessaId_Normal"] : null,
                    RemessaId_Substituta = tabela.Rows[0]["RemessaId_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["RemessaId_Substituta"] : null,
                    SPEDID_Normal = tabela.Rows[0]["SPEDID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SPEDID_Normal"] : null,
                    SPEDID_Substituta = tabela.Rows[0]["SPEDID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SPEDID_Substituta"] : null,
                    DiscriminacaoServicosNF21 = tabela.Rows[0]["DiscriminacaoServicosNF21"].ToString(),
                    TipoCliente = tabela.Rows[0]["TipoCliente"].ToString(),
                    MunicipioCodIBGE = tabela.Rows[0]["MunicipioCodIBGE"].ToString(),
                    MunicipioVerificado = (bool)tabela.Rows[0]["MunicipioVerificado"],
                    CodOperacao = tabela.Rows[0]["CodOperacao"].ToString(),
                    SintegraID_Normal = tabela.Rows[0]["SintegraID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SintegraID_Normal"] : null,
                    SintegraID_Substituta = tabela.Rows[0]["SintegraID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SintegraID_Substituta"] : null,
                    GUIDTorveDor = tabela.Rows[0]["GUIDTorveDor"].ToString(),
                    DICIID_Normal = tabela.Rows[0]["DICIID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["DICIID_Normal"] : null,
                    DICIID_Substituta = tabela.Rows[0]["DICIID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["DICIID_Substituta"] : null,
                    SICIID_Normal = tabela.Rows[0]["SICIID_Normal"].ToString() != "" ? (int?)tabela.Rows[0]["SICIID_Normal"] : null,
                    SICIID_Substituta = tabela.Rows[0]["SICIID_Substituta"].ToString() != "" ? (int?)tabela.Rows[0]["SICIID_Substituta"] : null,
                    DataPrestacaoFinal = tabela.Rows[0]["DataPrestacaoFinal"].ToString() != "" ? (DateTime?)tabela.Rows[0]["DataPrestacaoFinal"] : null,
                    Total = tabela.Rows[0]["Total"] != DBNull.Value ? (decimal)tabela.Rows[0]["Total"] : 0m,
                    CodigoMunicipio = tabela.Rows[0]["CodigoMunicipio"].ToString()
                };
            }

            // Covers a failed query, a null table and no matching GUID, including the INNER JOIN
            // case where the issuer's Users row is missing.
            return null;
        }

		#endregion
	}
}
