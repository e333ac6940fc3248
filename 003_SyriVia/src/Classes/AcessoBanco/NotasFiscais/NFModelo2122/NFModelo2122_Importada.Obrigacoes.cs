/*
 * Reads imported invoices and their items for one company and either maps them to data objects or
 * aggregates them into report tables, and it writes report and remittance ids back onto chosen
 * invoices. Every method builds SQL text, adds parameters to the shared _cn.ComandoSQL command and
 * then runs it through ExecutaSelect or ExecutaComando. The aggregate queries share one filter:
 * the company, not cancelled, DataEmissao inside an inclusive range, and items with
 * GrupoSiciTecnologia above 1. The update methods pass their comma-separated id lists through
 * FiltrarIds before the ids are written into an IN clause.
 */
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SyriVia.BusinessObject;
using NFModelo2122_ImportadaDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada;
using DICI_NFModelo2122 = SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122;
using SICI_NFModelo2122 = SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122;
using SPED_NFModelo2122 = SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122;
using SyriVia.Enuns;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {
        /// <summary>
        /// Returns the company's invoices for one calendar month, leaving out TipoUtilizacao 1 and
        /// cancelled ones, ordered by NumeroNF. If the query fails or finds no rows, it returns
        /// null rather than an empty list, so callers must check for null.
        /// </summary>
        public List<NFModelo2122_ImportadaDados> SelectByNfDICIPeriodoEmissao(int Mes, int Ano, int EmpresaID)
        {
            List<NFModelo2122_ImportadaDados> notasFiscais = new List<NFModelo2122_ImportadaDados>();
            // The INNER JOIN to the items table drops invoices that have no items, and DISTINCT
            // folds the one-row-per-item result back to one row per invoice. MunicipioCodIBGE2 is
            // a fallback code. When MunicipioCodIBGE is null, it takes the first municipality in
            // the same state whose Nome contains Cidade. Otherwise it looks up the stored code by
            // LIKE. MONTH and YEAR on DataEmissao make Mes 3 match any emission day in March of
            // Ano.
            string vSql = string.Format(@"
            SELECT distinct n.NotaFiscalID, n.EmpresaID, n.ID, n.IDVSCOMSyncNFe, RazaoSocial, Endereco, Numero, Complemento, Bairro, Cidade, Estado, CEP, CNPJCPF, IERG, 
                   DiaVencimento, n.Modelo, CFOP, Telefone, Email, CodigoConsumidor, n.TipoAssinante, n.TipoUtilizacao, DataEmissao, DataPrestacao, NumeroNF, Serie, Observacao, 
                   DiscriminacaoServicosNF21,
                   n.CadastroID, n.DataCadastro, CanceladoID, Cancelado, DataCancelado, TipoCliente, MunicipioCodIBGE,
                    RemessaId_Normal, RemessaId_Substituta, SPEDID_Normal, SPEDID_Substituta, 
                    (select top 1 Codigo from Municipios m WITH (NOLOCK) where UFSigla = Estado and (case when n.MunicipioCodIBGE is null then m.Nome else m.Codigo end) like (case when n.MunicipioCodIBGE is null then '%'+ n.Cidade +'%' else n.MunicipioCodIBGE end)) as MunicipioCodIBGE2, 
                    MunicipioVerificado
            FROM   NFModelo2122_Importada n WITH (NOLOCK)
			INNER JOIN NFModelo2122_Importada_Itens nfi ON n.NotaFiscalID = nfi.NotaFiscalID
            WHERE       n.EmpresaID = @EmpresaID and n.TipoUtilizacao <> 1 and n.Cancelado = 0 and
						MONTH(n.DataEmissao) = @Mes and YEAR(n.DataEmissao) = @Ano
            ORDER BY NumeroNF ");

            // The SQL refers to @EmpresaID, @Mes and @Ano, so all three parameters must be added
            // before ExecutaSelect runs the command.
            _cn.ComandoSQL.CommandText = vSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Mes", Mes));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ano", Ano));

            ErrorComando error = new ErrorComando();
            // ExecutaSelect reports success or failure through the error object passed by ref, so
            // the result table alone does not show whether the query worked.
            DataTable dtResultado = _cn.ExecutaSelect(ref error);

            if (error.Success && dtResultado != null && dtResultado.Rows.Count > 0)
            {
                // Used as the DataCancelado value when that column comes back empty, so an invoice
                // that was never cancelled carries DateTime.MinValue instead of null.
                DateTime dtMinDateTime = DateTime.MinValue;
                // A typed null lets each nullable-id conditional below have int? on both branches.
                int? intNull = null;

                foreach (DataRow row in dtResultado.Rows)
                {
                    // Each value goes through ToString, and a database null becomes an empty
                    // string. The nullable columns are therefore tested against "" before parsing.
                    // Columns read with a direct Parse must be non-null, because Parse throws on
                    // an empty string. MunicipioCodIBGE uses the stored code when present and
                    // otherwise the looked-up MunicipioCodIBGE2. An empty CanceladoID becomes 0.
                    notasFiscais.Add(new NFModelo2122_ImportadaDados
                    {
                        NotaFiscalID = Int64.Parse(row["NotaFiscalID"].ToString()),
                        EmpresaID = Int32.Parse(row["EmpresaID"].ToString()),
                        ID = Int64.Parse(row["ID"].ToString()),
                        IDVSCOMSyncNFe = Int64.Parse(row["IDVSCOMSyncNFe"].ToString()),
                        RazaoSocial = row["RazaoSocial"].ToString(),
                        Endereco = row["Endereco"].ToString(),
                        Numero = row["Numero"].ToString(),
                        Complemento = row["Complemento"].ToString(),
                        Bairro = row["Bairro"].ToString(),
                        Cidade = row["Cidade"].ToString(),
                        Estado = row["Estado"].ToString(),
                        CEP = row["CEP"].ToString(),
                        CNPJCPF = row["CNPJCPF"].ToString(),
                        IERG = row["IERG"].ToString(),
                        DiaVencimento = row["DiaVencimento"].ToString(),
                        Modelo = row["Modelo"].ToString(),
                        CFOP = row["CFOP"].ToString(),
                        Telefone = row["Telefone"].ToString(),
                        Email = row["Email"].ToString(),
                        CodigoConsumidor = row["CodigoConsumidor"].ToString(),
                        TipoAssinante = Int32.Parse(row["TipoAssinante"].ToString()),
                        TipoUtilizacao = Int32.Parse(row["TipoUtilizacao"].ToString()),
                        DataEmissao = DateTime.Parse(row["DataEmissao"].ToString()),
                        DataPrestacao = DateTime.Parse(row["DataPrestacao"].ToString()),
                        NumeroNF = Int32.Parse(row["NumeroNF"].ToString()),
                        Serie = row["Serie"].ToString(),
                        Observacao = row["Observacao"].ToString(),
                        DiscriminacaoServicosNF21 = row["DiscriminacaoServicosNF21"].ToString(),

                        TipoCliente = row["TipoCliente"].ToString(),
                        MunicipioCodIBGE = row["MunicipioCodIBGE"].ToString() != "" ? row["MunicipioCodIBGE"].ToString() : row["MunicipioCodIBGE2"].ToString(),
                        RemessaId_Normal = row["RemessaId_Normal"].ToString() != "" ? Int32.Parse(row["RemessaId_Normal"].ToString()) : intNull,
                        RemessaId_Substituta = row["RemessaId_Substituta"].ToString() != "" ? Int32.Parse(row["RemessaId_Substituta"].ToString()) : intNull,
                        SPEDID_Normal = row["SPEDID_Normal"].ToString() != "" ? Int32.Parse(row["SPEDID_Normal"].ToString()) : intNull,
                        SPEDID_Substituta = row["SPEDID_Substituta"].ToString() != "" ? Int32.Parse(row["SPEDID_Substituta"].ToString()) : intNull,
                        CadastroID = Int32.Parse(row["CadastroID"].ToString()),
                        DataCadastro = DateTime.Parse(row["DataCadastro"].ToString()),
                        CanceladoID = row["CanceladoID"].ToString() != "" ? Int32.Parse(row["CanceladoID"].ToString()) : 0,
                        Cancelado = Boolean.Parse(row["Cancelado"].ToString()),
                        DataCancelado = row["DataCancelado"].ToString() != "" ? DateTime.Parse(row["DataCancelado"].ToString()) : dtMinDateTime,
                        MunicipioVerificado = Boolean.Parse(row["MunicipioVerificado"].ToString())
                    });
                }

                return notasFiscais;
            }

            return null;
        }

		/// <summary>
		/// Writes DICIId into DICIID_Normal when Status is Normal and into DICIID_Substituta for
		/// any other status, on every invoice whose id is in the list. Returns true only if at
		/// least one row changed, so a list whose ids match nothing gives false.
		/// </summary>
		public bool Update_NFModelo2122_Importada_DICIId(string NotaFiscalIDs, int DICIId, DICI_NFModelo2122.RegistroControle.eStatus Status)
        {
			string vSql = "";
			// Keeps only the comma-separated tokens that parse as long, because the ids are placed
			// directly into the IN list rather than passed as a parameter.
			NotaFiscalIDs = FiltrarIds(NotaFiscalIDs);

            if (Status == DICI_NFModelo2122.RegistroControle.eStatus.Normal)
            {
				// Only the id value is a parameter here. The IN list is built from the filtered id
				// string.
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET DICIID_Normal = @DICIId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			} else {
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET DICIID_Substituta = @DICIId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}

            _cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@DICIId", DICIId));

            // ExecutaComando(false) returns an ErrorComando, and only its affected-row count is
            // checked. Its Success flag and message are not passed back to the caller.
            if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
            {
                return true;
            }

            return false;
		}

		/// <summary>
		/// Writes RemessaId into RemessaId_Normal or RemessaId_Substituta, the same columns the
		/// monthly select reads back. Unlike the other updates, it returns the full ErrorComando
		/// from ExecutaComando instead of a bool.
		/// </summary>
		public ErrorComando Update_NFModelo2122_Importada_RemessaId(string NotaFiscalIDs, int RemessaId, eStatus Status)
		{
			// Without a user object, the method returns a failure with LinhasAfetadas -1 and a
			// message, and no SQL is run.
			if (_userBO is null)
			{
				return new ErrorComando
				{
					LinhasAfetadas = -1,
					Success = false,
					Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL."
				};
			}

			string vSql = "";
			// typeof resolves to this data-access class, not to the aliased data type, so the
			// table name comes from this class's name, NFModelo2122_Importada.
			var tableName = typeof(NFModelo2122_Importada).Name;
			NotaFiscalIDs = FiltrarIds(NotaFiscalIDs);

			// Status is compared with eStatus from SyriVia.Enuns, not with a report's own
			// RegistroControle enum as in the other updates. Any value other than Normal updates
			// the Substituta column.
			if (Status == eStatus.Normal)
			{
				vSql = string.Format(@"UPDATE " + tableName + " SET RemessaId_Normal = @RemessaId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}
			else
			{
				vSql = string.Format(@"UPDATE " + tableName + " SET RemessaId_Substituta = @RemessaId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@RemessaId", RemessaId));

			return _cn.ExecutaComando(false);
		}

		/// <summary>
		/// Counts items per municipality code, split by document length. CNPJCPF has dots, dashes,
		/// slashes and spaces removed, and a length of 11 counts toward COUNTPF while any other
		/// length counts toward COUNTPJ. For example, "ddd.ddd.ddd-dd" gives 11 digits (PF) and
		/// "dd.ddd.ddd/dddd-dd" gives 14 (PJ). There is no DISTINCT, so an invoice with three
		/// qualifying items adds 3. The LEFT JOIN keeps invoices whose municipality is not found,
		/// grouped under a null code. ORDER BY 3 sorts by MunicipioCodIBGE.
		/// </summary>
		public DataTable SelectByPeriodoEmissaoMunicipioTipo(DateTime Inicio, DateTime Fim, int EmpresaID)
        {
            string vSql = string.Format(@"
            SELECT
            sum(CASE WHEN LEN( REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'.',''),'-',''),'/',''),' ','') ) = 11 THEN 1 ELSE 0 END) AS COUNTPF, 
			sum(CASE WHEN LEN( REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'.',''),'-',''),'/',''),' ','') ) <> 11 THEN 1 ELSE 0 END) AS COUNTPJ, 
			m.Codigo as MunicipioCodIBGE
            FROM   NFModelo2122_Importada n  WITH (NOLOCK)
			LEFT JOIN Municipios m ON m.UFSigla = n.Estado and m.Codigo = (select top 1 m2.Codigo from Municipios m2 WITH (NOLOCK) where m2.UFSigla = n.Estado and (case when n.MunicipioCodIBGE is null then m2.Nome else m2.Codigo end) like (case when n.MunicipioCodIBGE is null then '%'+ n.Cidade +'%' else n.MunicipioCodIBGE end))
            INNER JOIN NFModelo2122_Importada_Itens i  WITH (NOLOCK) ON n.NotaFiscalID = i.NotaFiscalID            
            WHERE       n.EmpresaID = @EmpresaID and n.Cancelado = 0 and
            (n.DataEmissao BETWEEN @Inicio AND @Fim) and i.GrupoSiciTecnologia > 1
			group by m.codigo
			order by 3");


            _cn.ComandoSQL.CommandText = vSql;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

            ErrorComando error = new ErrorComando();
            return _cn.ExecutaSelect(ref error);
        }

		/// <summary>
		/// Sums capacity per municipality code. QtdeSiciBanda in GrupoSiciBanda 1 is divided by
		/// 1024, and in group 2 it is taken as is. For example, items of 512 in group 1 and 10 in
		/// group 2 give 0.5 + 10 = 10.5. Items in any other group produce NULL, which SUM ignores.
		/// </summary>
		public DataTable SelectByPeriodoEmissaoCapacidadeTotalEmMegas(DateTime Inicio, DateTime Fim, int EmpresaID)
		{
			string vSql = string.Format(@"
            SELECT SUM( CASE i.GrupoSiciBanda 
			        WHEN 1  THEN cast(i.QtdeSiciBanda as decimal) / 1024
			        WHEN 2  THEN cast(i.QtdeSiciBanda as decimal) END) AS Capacidade,
			m.Codigo as MunicipioCodIBGE
            FROM   NFModelo2122_Importada n  WITH (NOLOCK)
			LEFT JOIN Municipios m  WITH (NOLOCK) ON m.UFSigla = n.Estado and m.Codigo = (select top 1 m2.Codigo from Municipios m2 WITH (NOLOCK) where m2.UFSigla = n.Estado and (case when n.MunicipioCodIBGE is null then m2.Nome else m2.Codigo end) like (case when n.MunicipioCodIBGE is null then '%'+ n.Cidade +'%' else n.MunicipioCodIBGE end)) 
			inner join NFModelo2122_Importada_Itens i  WITH (NOLOCK) ON n.NotaFiscalID = i.NotaFiscalID 
            WHERE       EmpresaID = @EmpresaID and Cancelado = 0 and
                        (DataEmissao BETWEEN @Inicio AND @Fim) 
            and i.GrupoSiciTecnologia > 1
			GROUP BY m.Codigo
		    ");

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

			ErrorComando error = new ErrorComando();
			return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
		/// Counts items in band ranges per municipality code and GrupoSiciTecnologia. Group 1
		/// splits at 512. Group 2 splits at 2, 12 and 34, each upper bound inclusive. For example,
		/// a group 2 item of 10 falls into Maior2MBMenorIgual12MB and a group 1 item of 512 into
		/// MenorIgual512KB. CapacidadePOP uses the same conversion as the capacity query: group 1
		/// divided by 1024.
		/// </summary>
		public DataTable SelectByPeriodoEmissaoQtdeTecnologia(DateTime Inicio, DateTime Fim, int EmpresaID)
		{
			string vSql = string.Format(@"
            SELECT 
			SUM( CASE WHEN i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 512 THEN 1 ELSE 0 END) as MenorIgual512KB,
			SUM( CASE WHEN i.GrupoSiciBanda = 1 and i.QtdeSiciBanda > 512 THEN 1 ELSE 0 END) as Maior512KB,
			SUM( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 2 THEN 1 ELSE 0 END) as Menor2MB,
			SUM( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 2 and i.QtdeSiciBanda <= 12 THEN 1 ELSE 0 END) as Maior2MBMenorIgual12MB,
			SUM( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 12 and i.QtdeSiciBanda <= 34 THEN 1 ELSE 0 END) as Maior12MBMenorIgual34MB,
			SUM( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 34 THEN 1 ELSE 0 END) as Maior34MB,
			m.Codigo as MunicipioCodIBGE, i.GrupoSiciTecnologia,
			SUM( CASE i.GrupoSiciBanda 
			WHEN 1  THEN cast(i.QtdeSiciBanda as decimal) / 1024
			WHEN 2  THEN cast(i.QtdeSiciBanda as decimal) END) AS CapacidadePOP

            FROM   NFModelo2122_Importada n WITH (NOLOCK)
			LEFT JOIN Municipios m WITH (NOLOCK) ON m.UFSigla = n.Estado and m.Codigo = (select top 1 m2.Codigo from Municipios m2 WITH (NOLOCK) where m2.UFSigla = n.Estado and (case when n.MunicipioCodIBGE is null then m2.Nome else m2.Codigo end) like (case when n.MunicipioCodIBGE is null then '%'+ n.Cidade +'%' else n.MunicipioCodIBGE end)) 
			inner join NFModelo2122_Importada_Itens i WITH (NOLOCK) ON n.NotaFiscalID = i.NotaFiscalID
            WHERE       EmpresaID = @EmpresaID and Cancelado = 0 and
                        (DataEmissao BETWEEN @Inicio AND @Fim) 
            and i.GrupoSiciTecnologia > 1
			GROUP BY m.Codigo, i.GrupoSiciTecnologia
		    ");

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

			ErrorComando error = new ErrorComando();
			return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
		/// Averages ValorUnit per state for each band range, once for documents of 11 digits (PF)
		/// and once for any other length (the PJ columns). ELSE NULL keeps non-matching items out
		/// of each AVG, so a range with no items gives NULL. The second range merges group 1 above
		/// 512 with group 2 up to 2. For example, PF items priced 50 and 70 in group 2 with
		/// quantity 10 give 60 in PrecoMedio2mentre12m.
		/// </summary>
		public DataTable SelectByPeriodoEmissaoPrecosMedios(DateTime Inicio, DateTime Fim, int EmpresaID)
		{
			string vSql = string.Format(@"
			SELECT 
			AVG( CASE WHEN i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 512 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedioMenorIgual512k,
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda > 512) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 2)) and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio512kentre2m,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 2 and i.QtdeSiciBanda <= 12 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio2mentre12m,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 12 and i.QtdeSiciBanda <= 34 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio12mentre34m,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 34 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedioMaior34m,
			n.Estado as UF,
			AVG( CASE WHEN i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 512 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedioMenorIgual512kPJ,
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda > 512) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 2)) and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio512kentre2mPJ,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 2 and i.QtdeSiciBanda <= 12 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio2mentre12mPJ,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 12 and i.QtdeSiciBanda <= 34 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedio12mentre34mPJ,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 34 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMedioMaior34mPJ
            FROM   NFModelo2122_Importada n  WITH (NOLOCK)
			inner join NFModelo2122_Importada_Itens i  WITH (NOLOCK) ON n.NotaFiscalID = i.NotaFiscalID 
            WHERE       EmpresaID = @EmpresaID and Cancelado = 0 and
                        (DataEmissao BETWEEN @Inicio AND @Fim) 
            and i.GrupoSiciTecnologia > 1 
			GROUP BY n.Estado
            ");

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

			ErrorComando error = new ErrorComando();
			return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
		/// Averages ValorUnit per state across four splits: PF versus PJ by document length,
		/// QtdeSiciBandaDedicada 0 versus 1, and the band. The lower band is group 1 up to 999 or
		/// group 2 up to 1. The upper band is group 2 above 1. A group 1 item above 999, or one
		/// whose QtdeSiciBandaDedicada is neither 0 nor 1, falls into no column.
		/// </summary>
		public DataTable SelectByPeriodoEmissaoPrecosMediosDedicados(DateTime Inicio, DateTime Fim, int EmpresaID)
		{
			string vSql = string.Format(@"
			SELECT 
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 999) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 1)) and i.QtdeSiciBandaDedicada = 0 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMenor1mNaoDedicadoPF,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 1 and i.QtdeSiciBandaDedicada = 0 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMaior1mNaoDedicadoPF,
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 999) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 1)) and i.QtdeSiciBandaDedicada = 1 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMenor1mDedicadoPF,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 1 and i.QtdeSiciBandaDedicada = 1 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) = 11 THEN i.ValorUnit ELSE NULL END) as PrecoMaior1mDedicadoPF,
			n.Estado as UF,
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 999) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 1)) and i.QtdeSiciBandaDedicada = 0 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMenor1mNaoDedicadoPJ,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 1 and i.QtdeSiciBandaDedicada = 0 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMaior1mNaoDedicadoPJ,
			AVG( CASE WHEN ((i.GrupoSiciBanda = 1 and i.QtdeSiciBanda <= 999) OR (i.GrupoSiciBanda = 2 and i.QtdeSiciBanda <= 1)) and i.QtdeSiciBandaDedicada = 1 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMenor1mDedicadoPJ,
			AVG( CASE WHEN i.GrupoSiciBanda = 2 and i.QtdeSiciBanda > 1 and i.QtdeSiciBandaDedicada = 1 and LEN(REPLACE(REPLACE(REPLACE(REPLACE(n.CNPJCPF,'-',''),'.',''),'/',''),' ','')) <> 11 THEN i.ValorUnit ELSE NULL END) as PrecoMaior1mDedicadoPJ
            FROM   NFModelo2122_Importada n  WITH (NOLOCK)
			inner join NFModelo2122_Importada_Itens i  WITH (NOLOCK) ON n.NotaFiscalID = i.NotaFiscalID 
            WHERE       EmpresaID = @EmpresaID and Cancelado = 0 and
                        (DataEmissao BETWEEN @Inicio AND @Fim) 
            and i.GrupoSiciTecnologia > 1 
			GROUP BY n.Estado
            ");

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

			ErrorComando error = new ErrorComando();
			return _cn.ExecutaSelect(ref error);
		}

		/// <summary>
		/// Same pattern as the DICI update but for the SICIID_Normal or SICIID_Substituta column,
		/// chosen by the SICI status. Returns true when at least one row was affected.
		/// </summary>
		public bool Update_NFModelo2122_Importada_SICIId(string NotaFiscalIDs, int SICIId, SICI_NFModelo2122.RegistroControle.eStatus Status)
		{
			string vSql = "";
			NotaFiscalIDs = FiltrarIds(NotaFiscalIDs);

			if (Status == SICI_NFModelo2122.RegistroControle.eStatus.Normal)
			{
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET SICIID_Normal = @SICIId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}
			else
			{
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET SICIID_Substituta = @SICIId WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SICIId", SICIId));

			if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same pattern for SPEDID_Normal or SPEDID_Substituta, the columns the monthly select
		/// reads back as SPEDID_Normal and SPEDID_Substituta.
		/// </summary>
		public bool Update_NFModelo2122_Importada_SPEDID(string NotaFiscalIDs, int SPEDID, SPED_NFModelo2122.RegistroControle.eStatus Status)
		{
			string vSql = "";
			NotaFiscalIDs = FiltrarIds(NotaFiscalIDs);

			if (Status == SPED_NFModelo2122.RegistroControle.eStatus.Normal)
			{
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET SPEDID_Normal = @SPEDID WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}
			else
			{
				vSql = string.Format(@"UPDATE NFModelo2122_Importada SET SPEDID_Substituta = @SPEDID WHERE NotaFiscalID in (" + NotaFiscalIDs + ")");
			}

			_cn.ComandoSQL.CommandText = vSql;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@SPEDID", SPEDID));

			if (_cn.ExecutaComando(false).LinhasAfetadas > 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Null or empty input is returned unchanged. Otherwise the string is split on commas, each
		/// token is trimmed, only tokens that parse as long are kept, and they are joined again.
		/// For example, " 10, x,20 ,," becomes "10,20", and input with no numeric token becomes "".
		/// </summary>
		private static string FiltrarIds(string NotaFiscalIDs)
		{
			if (string.IsNullOrEmpty(NotaFiscalIDs))
			{
				return NotaFiscalIDs;
			}

			return string.Join(",", NotaFiscalIDs.Split(',').Select(id => id.Trim()).Where(id => long.TryParse(id, out _)));
		}

		/// <summary>
		/// Builds a deletion log line by joining strItem, the name in single quotes and
		/// "excluído.". For example, Nome "A" yields strItem + " 'A' excluído.".
		/// </summary>
		private string getLogDelete(string Nome)
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();

            str.Append(strItem + " '" + Nome + "' excluído.");

            return str.ToString();
        }

        /// <summary>
        /// Builds the matching insertion log line in the same format, ending in "inserido."
        /// instead.
        /// </summary>
        private string getLogInsert(string Nome)
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();

            str.Append(strItem + " '" + Nome + "' inserido.");

            return str.ToString();
        }
    }
}
