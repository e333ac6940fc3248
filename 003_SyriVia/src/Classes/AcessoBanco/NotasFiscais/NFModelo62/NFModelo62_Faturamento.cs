/*
 * Reads and writes rows of the NFModelo62_Faturamento table through one shared Connection command,
 * and writes an audit entry through Logs after each successful insert, update or delete. Every
 * public method first checks the UsuarioBO given to the constructor: without it, writes return a
 * failed ErrorComando with LinhasAfetadas -1 and reads return null. Update and Delete first load
 * the stored row (SelectByID or SelectByGUID) to build their log text, then replace CommandText
 * and run their own statement. Insert reads the generated ID and GUID back through OUTPUT and
 * copies them into the caller's object and into _iD. SelectDataToDatatable serves a paged grid
 * request and writes the row counts back into that request object.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.BusinessObject;
using SyriVia;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{ 
    /// <summary>
    /// Keeps one Connection for its whole lifetime, so each method on an instance sets CommandText
    /// and adds parameters on the same command object. The user passed in scopes grid reads by
    /// EmpresaID and supplies CadastroID for inserts and log rows.
    /// </summary>
    public class NFModelo62_Faturamento
    {
        /// <summary>
        /// Created once in the constructor. Delete and Update run a select on it before setting
        /// their own command, so that select has to finish before CommandText is replaced.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// When null, every public method short-circuits. When set, its EmpresaID and UserID are
        /// read with .Value, so both must hold values; Insert reads UserID.Value outside any try,
        /// so a missing UserID makes Insert throw InvalidOperationException.
        /// </summary>
        UsuarioBO _userBO;

		// ID com catch para pegar o ultimo id inserido na tabela
		long _iD;
        /// <summary>
        /// Exposes the key produced by the last Insert on this instance. Insert sets it to 0 before
        /// running, so it stays 0 when no row comes back.
        /// </summary>
        public long _ID
        {
            get
            {
                return _iD;
            }

            set
            {
                _iD = value;
            }
        }
        /// <summary>
        /// Prefix for every log message; getLogUpdate lowercases it inside each per-field line.
        /// </summary>
        string strItem = "NFModelo62_Faturamento";

        #region "PADRÃO"

        /// <summary>
        /// userBO is optional, but with the default null every method returns early without
        /// touching the database.
        /// </summary>
        public NFModelo62_Faturamento(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Deletes by GUID and writes a log row only when at least one row was removed. Any failure
        /// while logging is swallowed, so the caller still receives the delete's ErrorComando.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                #region "LOGS"
                // Must run before CommandText is overwritten below, because the select and the
                // delete share the same command. The loaded row provides the ID for both the
                // message and IDTabela.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento OBJECT = SelectByGUID(GUID);
                // If no row matched, OBJECT is null, the null-conditional yields null, and
                // concatenation turns it into an empty name: "NFModelo62_Faturamento '' excluído."
                string log = getLogDelete(OBJECT?.ID.ToString());
#endregion
                // string.Format with no arguments returns the literal unchanged. Writing the
                // parameter on the left matches the same rows as GUID = @GUID.
                string cmd = string.Format(@"DELETE FROM NFModelo62_Faturamento WHERE @GUID = GUID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // LinhasAfetadas is 0 when no row had this GUID, and in that case no log is
                // written.
                ErrorComando er = _cn.ExecutaComando();
#region "LOGS"
                // If OBJECT were null here, the NullReferenceException raised when reading
                // OBJECT.ID is absorbed by the empty catch, and no log row is written.
                if (er.LinhasAfetadas > 0)
                {
                    //LOGS
                    try
                    {
                        // Logs is built without a user; the company and author of the entry come
                        // from _userBO fields set just below.
                        Logs busLogs = new Logs(null);
                        Classes.AcessoDados.Logs acLogs = new Classes.AcessoDados.Logs();
                        acLogs.EmpresaID = _userBO.EmpresaID.Value;
                        acLogs.CadastroID = _userBO.UserID.Value;
                        acLogs.IDTabela = OBJECT.ID;
                        acLogs.Tabela = "NFModelo62_Faturamento";
                        acLogs.Tela = "NFModelo62_Faturamento";
                        acLogs.Log = log;
                        busLogs.Insert(acLogs);
                    }
                    catch
                    {
                        //NAO FAZ NADA
                    }
                }
#endregion
                // Returned whether or not the log insert succeeded.
                return er; 
        	}
			else
			{
				// Same failure shape as Insert and Update: Success false and LinhasAfetadas -1, so
				// callers can tell a missing user apart from a delete that matched nothing (0).
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."}; 
			}
        }

        /// <summary>
        /// Requires classe to be non-null, since classe.ID is read before anything else. The
        /// message is built from the ID the object holds before the insert, so an object whose ID
        /// is 0 is logged as "NFModelo62_Faturamento '0' inserido."
        /// </summary>
        public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento classe)
        {
            if (_userBO != null)
            {
                #region "LOGS"
                string log = getLogInsert(classe.ID.ToString());
                #endregion
                // ID and GUID are absent from the column list, so the database produces them.
                // OUTPUT returns them as a one-row result set, which is why the statement runs
                // through ExecutaSelect and not ExecutaComando.
                string cmd = @"
					INSERT INTO NFModelo62_Faturamento 
					(NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat, CadastroID) 
					OUTPUT INSERTED.ID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @CompetenciaFaturamento, @DataVencimento, @PeriodoUsoInicial, @PeriodoUsoFinal, @CodigoBarras, @CodigoDebitoAuto, @BancoNumero, @AgenciaNumero, @EnderecoEntrega, @URLQRCodePIX, @CNPJFiscal_FatCentral, @CodigoUF_FatCentral, @ChaveNFComLocal_Cofat, @GrupoNFModelo_Cofat, @CNPJFiscal_Cofat, @ModeloDocumento_Cofat, @SerieDocumento_Cofat, @NumeroDocumentoFiscal_Cofat, @CompetenciaEmissao_Cofat, @Hash115_Cofat, @CadastroID)
					";

                _cn.ComandoSQL.CommandText = cmd;
				_cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaFaturamento", classe.CompetenciaFaturamento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", classe.DataVencimento));
                // Nullable dates are sent as DBNull.Value because ADO.NET treats a parameter whose
                // value is a C# null as not supplied. The string fields below have no fallback
                // here, so they should be non-null before Insert; Update, by contrast, substitutes
                // empty strings.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PeriodoUsoInicial", classe.PeriodoUsoInicial ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PeriodoUsoFinal", classe.PeriodoUsoFinal ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoBarras", classe.CodigoBarras));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoDebitoAuto", classe.CodigoDebitoAuto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BancoNumero", classe.BancoNumero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AgenciaNumero", classe.AgenciaNumero));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnderecoEntrega", classe.EnderecoEntrega));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@URLQRCodePIX", classe.URLQRCodePIX));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_FatCentral", classe.CNPJFiscal_FatCentral));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoUF_FatCentral", classe.CodigoUF_FatCentral));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFComLocal_Cofat", classe.ChaveNFComLocal_Cofat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoNFModelo_Cofat", classe.GrupoNFModelo_Cofat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_Cofat", classe.CNPJFiscal_Cofat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloDocumento_Cofat", classe.ModeloDocumento_Cofat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieDocumento_Cofat", classe.SerieDocumento_Cofat));
                // The nullable int follows the same DBNull rule as the nullable dates.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumentoFiscal_Cofat", classe.NumeroDocumentoFiscal_Cofat ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaEmissao_Cofat", classe.CompetenciaEmissao_Cofat));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Hash115_Cofat", classe.Hash115_Cofat));
                // The author comes from the session user, not from classe, so a CadastroID set on
                // the object is ignored.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));

#region "VERIFICA ID INSERIDO"
                // Reset first so that a failed insert does not leave the previous key visible
                // through _ID.
                _iD = 0;
                ErrorComando erSelect = new ErrorComando();
                // erSelect is filled by reference; on success the table holds the single OUTPUT
                // row with ID and GUID.
                DataTable dt = _cn.ExecutaSelect(ref erSelect);
                if (erSelect.Success && dt != null && dt.Rows.Count > 0)
                {
                    // The key is written both to _iD and to the caller's object, so the same
                    // object can be passed to Update, or looked up by GUID for Delete, without
                    // reloading it.
                    _iD = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.ID = long.Parse(dt.Rows[0]["ID"].ToString());
					classe.GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString());
                    #region "LOGS"
                    // Logged only after the row came back; exceptions from Logs are swallowed, so
                    // the insert result does not depend on logging.
                    try
                    {
                        Logs busLogs = new Logs(null);
                        Classes.AcessoDados.Logs acLogs = new Classes.AcessoDados.Logs();
                        acLogs.EmpresaID = _userBO.EmpresaID.Value;
                        acLogs.CadastroID = _userBO.UserID.Value;
                        acLogs.IDTabela = classe.ID;
                        acLogs.Tabela = "NFModelo62_Faturamento";
                        acLogs.Tela = "NFModelo62_Faturamento";
                        acLogs.Log = log;
                        busLogs.Insert(acLogs);
                    }
                    catch
                    {
                        //NAO FAZ NADA
                    }
#endregion
                }
#endregion
				// Returns the select status. Callers should read the new key from classe.ID or
				// _ID, which stay 0 when nothing was returned.
				return erSelect;
        	}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."}; 
			}
        }

        /// <summary>
        /// Rewrites every data column of the row with this ID; NotaFiscalID, GUID and CadastroID
        /// are left as stored. Null strings are written as empty strings, and the nullable dates
        /// and number are written as NULL.
        /// </summary>
        public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento classe)
        {
            if (_userBO != null)
            {
                #region "LOGS"
                // Must run before CommandText is replaced. If no row has this ID, OLD is null and
                // the log text stays empty.
                SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento OLD = SelectByID(classe.ID);
                // Example: for ID 5 with only BancoNumero changed from "001" to "237", log becomes
                // "NFModelo62_Faturamento '5' alterado:\nBancoNumero do nfmodelo62_faturamento
                // alterado de '001' para '237'.\n".
                string log = OLD != null ? getLogUpdate(OLD, classe) : string.Empty;
                #endregion
                string cmd = string.Format(@"
						UPDATE NFModelo62_Faturamento SET 
						CompetenciaFaturamento = @CompetenciaFaturamento, 
						DataVencimento = @DataVencimento, 
						PeriodoUsoInicial = @PeriodoUsoInicial, 
						PeriodoUsoFinal = @PeriodoUsoFinal, 
						CodigoBarras = @CodigoBarras, 
						CodigoDebitoAuto = @CodigoDebitoAuto, 
						BancoNumero = @BancoNumero, 
						AgenciaNumero = @AgenciaNumero, 
						EnderecoEntrega = @EnderecoEntrega, 
						URLQRCodePIX = @URLQRCodePIX, 
						CNPJFiscal_FatCentral = @CNPJFiscal_FatCentral, 
						CodigoUF_FatCentral = @CodigoUF_FatCentral, 
						ChaveNFComLocal_Cofat = @ChaveNFComLocal_Cofat, 
						GrupoNFModelo_Cofat = @GrupoNFModelo_Cofat, 
						CNPJFiscal_Cofat = @CNPJFiscal_Cofat, 
						ModeloDocumento_Cofat = @ModeloDocumento_Cofat, 
						SerieDocumento_Cofat = @SerieDocumento_Cofat, 
						NumeroDocumentoFiscal_Cofat = @NumeroDocumentoFiscal_Cofat, 
						CompetenciaEmissao_Cofat = @CompetenciaEmissao_Cofat, 
						Hash115_Cofat = @Hash115_Cofat
						WHERE ID = @ID");

                _cn.ComandoSQL.CommandText = cmd;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", classe.ID));
                // The ?? "" fallbacks store empty strings, not NULL. getLogUpdate compares the raw
                // object, though, so a null field set against a stored empty value is logged as
                // changed from '' to ''.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaFaturamento", classe.CompetenciaFaturamento ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataVencimento", classe.DataVencimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PeriodoUsoInicial", classe.PeriodoUsoInicial ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PeriodoUsoFinal", classe.PeriodoUsoFinal ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoBarras", classe.CodigoBarras ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoDebitoAuto", classe.CodigoDebitoAuto ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@BancoNumero", classe.BancoNumero ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AgenciaNumero", classe.AgenciaNumero ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EnderecoEntrega", classe.EnderecoEntrega ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@URLQRCodePIX", classe.URLQRCodePIX ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_FatCentral", classe.CNPJFiscal_FatCentral ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CodigoUF_FatCentral", classe.CodigoUF_FatCentral ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ChaveNFComLocal_Cofat", classe.ChaveNFComLocal_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GrupoNFModelo_Cofat", classe.GrupoNFModelo_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJFiscal_Cofat", classe.CNPJFiscal_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ModeloDocumento_Cofat", classe.ModeloDocumento_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@SerieDocumento_Cofat", classe.SerieDocumento_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroDocumentoFiscal_Cofat", classe.NumeroDocumentoFiscal_Cofat ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompetenciaEmissao_Cofat", classe.CompetenciaEmissao_Cofat ?? ""));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Hash115_Cofat", classe.Hash115_Cofat ?? ""));

                // LinhasAfetadas is 0 when no row has this ID, and then no log is written.
                ErrorComando er = _cn.ExecutaComando();
#region "LOGS"
                // OLD is normally non-null here because the same ID matched both the select and
                // the update. Otherwise the exception at OLD.ID is absorbed by the catch.
                if (er.LinhasAfetadas > 0)
                {
                    //LOGS
                    try
                    {
                        Logs busLogs = new Logs(null);
                        Classes.AcessoDados.Logs acLogs = new Classes.AcessoDados.Logs();
                        acLogs.EmpresaID = _userBO.EmpresaID.Value;
                        acLogs.CadastroID = _userBO.UserID.Value;
                        acLogs.IDTabela = OLD.ID;
                        acLogs.Tabela = "NFModelo62_Faturamento";
                        acLogs.Tela = "NFModelo62_Faturamento";
                        acLogs.Log = log;
                        busLogs.Insert(acLogs);
                    }
                    catch
                    {
                        //NAO FAZ NADA
                    }
                }
#endregion
                // Returned whether or not logging succeeded.
                return er; 
        	}
			else
			{
				return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."}; 
			}
        }

        // IMPLEMENTAÇÕES 

        public DataTable SelectDataByEmpresaID()
        {
            // Returns the raw table of rows for the user's EmpresaID, highest ID first (ORDER BY 1
            // is the first selected column, ID), or null without a user. The status filled into er
            // is not returned, so an error and an empty result both reach the caller as the table
            // ExecutaSelect gives back.
            if (_userBO == null)
            {
                return null;
            }
            string cmd = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat
				FROM NFModelo62_Faturamento WITH (NOLOCK) 
				where EmpresaID = @EmpresaID order by 1 desc");

            _cn.ComandoSQL.CommandText = cmd;
			_cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID));

            ErrorComando er = new ErrorComando();
            return _cn.ExecutaSelect(ref er);
        }

		/// <summary>
		/// Builds one SQL batch: an optional DECLARE that counts matching rows, then one page of
		/// rows with a windowed count. It maps each row and writes recordsTotal and recordsFiltered
		/// back into datatable. Returns an empty list when nothing matches and null only when there
		/// is no user.
		/// </summary>
		public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
		{
            if (_userBO == null)
            {
                return null;
            }
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento> retlista = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento>();
			StringBuilder sqlWhere = new StringBuilder();

			string Ativo = "";
			string[] valoresAtivo = new string[0];
			// Find returns null when the grid sends no Ativo column, and the Ativo filter is then
			// left out.
			if(datatable.columns.Find(x => x.data == "Ativo") != null)
			{
				if(datatable.columns.Find(x => x.data == "Ativo").search.value != "" && datatable.columns.Find(x => x.data == "Ativo").search.value != null)
				{
					valoresAtivo = datatable.columns.Find(x => x.data == "Ativo").search.value.Split(',');
					Ativo = string.Join(",", valoresAtivo.Select((v, i) => "@Ativo" + i));
				}
			}
			Ativo = Ativo == "" ? "" : " AND Ativo in (" + Ativo + ")";

			// Shared by the count and the page query, so both use the same WHERE. @ID is always
			// bound to a string, so an empty search becomes LIKE '%%' and matches every ID, while
			// "12" matches IDs such as 12, 112 or 1203.
			string filtros = @"FROM NFModelo62_Faturamento WITH (NOLOCK) 
                                WHERE EmpresaID = @EmpresaID 
                                " + Ativo + @"
                                AND (@ID IS NULL OR ID LIKE '%' + @ID + '%' )
                                ";
			// A recordsTotal of 0 means no count is known yet, so SQL computes one into
			// @QuantidadeTotal. Otherwise the caller's previous total is written in as a literal
			// and the extra COUNT is skipped; for example, 250 becomes "SELECT 250 AS
			// QuantidadeTotal".
			if (datatable.recordsTotal == 0)
			{
				//gerar contagem total apenas Empresa especifica
				sqlWhere.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
				sqlWhere.AppendLine($@"{filtros}); ");
			}

			// Pegar a Quantidade total de registros
			sqlWhere.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat 
                ");

			sqlWhere.AppendLine($"{filtros}");

			// Only the first order rule is used, and orderRule.column is an index into
			// datatable.columns. The column name enters the SQL text only if it is made of
			// letters, digits and underscores; for example, "DataVencimento" passes and "Data
			// Vencimento" falls back to ID. Any direction other than "asc", in any case, becomes
			// DESC.
			if (datatable.order.Count > 0)
			{
				var orderRule = datatable.order[0];
				var column = datatable.columns[orderRule.column];
				var columnNameDb = column.data;
				if (column.data == "GUID") // campo calculado
				{
					columnNameDb = "ID";
				}
				if (string.IsNullOrEmpty(columnNameDb) || !columnNameDb.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
				{
					columnNameDb = "ID";
				}
				var direcao = orderRule.dir != null && orderRule.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
				sqlWhere.AppendLine($"ORDER BY {columnNameDb} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}
			else
			{
				// SQL Server accepts OFFSET/FETCH only after an ORDER BY, so one is emitted on
				// both branches.
				sqlWhere.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
			}

			_cn.ComandoSQL.CommandText = sqlWhere.ToString();
			_cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
			// @Start is the number of rows skipped and @Length the number returned; start 20 with
			// length 10 yields the 21st to 30th matching rows.
			_cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
			_cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
			_cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search != null ? (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") : "");
			// Requires the grid to send a column whose data is "ID"; if it is missing, Find
			// returns null and reading .search throws NullReferenceException.
			_cn.ComandoSQL.Parameters.AddWithValue("@ID", datatable.columns.Find(x => x.data == "ID").search.value == null ? "" : datatable.columns.Find(x => x.data == "ID").search.value.Trim() ?? "");
			for (int i = 0; i < valoresAtivo.Length; i++)
			{
				_cn.ComandoSQL.Parameters.AddWithValue("@Ativo" + i, valoresAtivo[i].Trim());
			}

			ErrorComando er = new ErrorComando();
			DataTable dt = _cn.ExecutaSelect(ref er);
			// The direct casts unbox, so the column types must match exactly: NotaFiscalID must
			// arrive as long and DataVencimento as DateTime, or InvalidCastException is thrown.
			// DBNull is detected by its ToString() returning "".
			if (er.Success && dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow rw in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento OBJECT = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento();
                    OBJECT.ID = long.Parse(rw["ID"].ToString());
                    OBJECT.GUID = (Guid)rw["GUID"];
                    OBJECT.NotaFiscalID = (long)rw["NotaFiscalID"];
                    OBJECT.CompetenciaFaturamento = rw["CompetenciaFaturamento"].ToString();
                    OBJECT.DataVencimento = (DateTime)rw["DataVencimento"];
                    OBJECT.PeriodoUsoInicial = rw["PeriodoUsoInicial"].ToString() != "" ? (DateTime?)rw["PeriodoUsoInicial"] : null;
                    OBJECT.PeriodoUsoFinal = rw["PeriodoUsoFinal"].ToString() != "" ? (DateTime?)rw["PeriodoUsoFinal"] : null;
                    OBJECT.CodigoBarras = rw["CodigoBarras"].ToString();
                    OBJECT.CodigoDebitoAuto = rw["CodigoDebitoAuto"].ToString();
                    OBJECT.BancoNumero = rw["BancoNumero"].ToString();
                    OBJECT.AgenciaNumero = rw["AgenciaNumero"].ToString();
                    OBJECT.EnderecoEntrega = rw["EnderecoEntrega"].ToString();
                    OBJECT.URLQRCodePIX = rw["URLQRCodePIX"].ToString();
                    OBJECT.CNPJFiscal_FatCentral = rw["CNPJFiscal_FatCentral"].ToString();
                    OBJECT.CodigoUF_FatCentral = rw["CodigoUF_FatCentral"].ToString();
                    OBJECT.ChaveNFComLocal_Cofat = rw["ChaveNFComLocal_Cofat"].ToString();
                    OBJECT.GrupoNFModelo_Cofat = rw["GrupoNFModelo_Cofat"].ToString();
                    OBJECT.CNPJFiscal_Cofat = rw["CNPJFiscal_Cofat"].ToString();
                    OBJECT.ModeloDocumento_Cofat = rw["ModeloDocumento_Cofat"].ToString();
                    OBJECT.SerieDocumento_Cofat = rw["SerieDocumento_Cofat"].ToString();
                    OBJECT.NumeroDocumentoFiscal_Cofat = rw["NumeroDocumentoFiscal_Cofat"].ToString() != "" ? (int?)rw["NumeroDocumentoFiscal_Cofat"] : null;
                    OBJECT.CompetenciaEmissao_Cofat = rw["CompetenciaEmissao_Cofat"].ToString();
                    OBJECT.Hash115_Cofat = rw["Hash115_Cofat"].ToString();

                    retlista.Add(OBJECT);
                }

                // Every row carries the same two counts, so the first row is enough. When the page
                // is empty, both totals in datatable are left as they were.
                datatable.recordsTotal = SNExtensions.GetValue<long>(dt.Rows[0]["QuantidadeTotal"], 0L);
                datatable.recordsFiltered = SNExtensions.GetValue<long>(dt.Rows[0]["Resultados"], 0L);
            }
            return retlista;
		}

        /// <summary>
        /// Looks up one row by ID without an EmpresaID filter. Returns null when there is no user,
        /// the select fails or no row matches; Update uses it to build its change log.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento SelectByID(long ID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat
			    FROM NFModelo62_Faturamento WITH (NOLOCK)  
				WHERE ID = @ID");

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ID", ID));

            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
			if (er.Success && dt != null && dt.Rows.Count > 0)
			{
				// GUID is parsed from its string form. String columns that are NULL come back as
				// "" through DBNull.ToString(), and the nullable dates and number come back as
				// null.
				SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento retu = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento() { 
						ID = long.Parse(dt.Rows[0]["ID"].ToString()), 
						GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()), 
						NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
						CompetenciaFaturamento = dt.Rows[0]["CompetenciaFaturamento"].ToString(),
						DataVencimento = (DateTime)dt.Rows[0]["DataVencimento"],
						PeriodoUsoInicial = dt.Rows[0]["PeriodoUsoInicial"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoInicial"] : null,
						PeriodoUsoFinal = dt.Rows[0]["PeriodoUsoFinal"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoFinal"] : null,
						CodigoBarras = dt.Rows[0]["CodigoBarras"].ToString(),
						CodigoDebitoAuto = dt.Rows[0]["CodigoDebitoAuto"].ToString(),
						BancoNumero = dt.Rows[0]["BancoNumero"].ToString(),
						AgenciaNumero = dt.Rows[0]["AgenciaNumero"].ToString(),
						EnderecoEntrega = dt.Rows[0]["EnderecoEntrega"].ToString(),
						URLQRCodePIX = dt.Rows[0]["URLQRCodePIX"].ToString(),
						CNPJFiscal_FatCentral = dt.Rows[0]["CNPJFiscal_FatCentral"].ToString(),
						CodigoUF_FatCentral = dt.Rows[0]["CodigoUF_FatCentral"].ToString(),
						ChaveNFComLocal_Cofat = dt.Rows[0]["ChaveNFComLocal_Cofat"].ToString(),
						GrupoNFModelo_Cofat = dt.Rows[0]["GrupoNFModelo_Cofat"].ToString(),
						CNPJFiscal_Cofat = dt.Rows[0]["CNPJFiscal_Cofat"].ToString(),
						ModeloDocumento_Cofat = dt.Rows[0]["ModeloDocumento_Cofat"].ToString(),
						SerieDocumento_Cofat = dt.Rows[0]["SerieDocumento_Cofat"].ToString(),
						NumeroDocumentoFiscal_Cofat = dt.Rows[0]["NumeroDocumentoFiscal_Cofat"].ToString() != "" ? (int?)dt.Rows[0]["NumeroDocumentoFiscal_Cofat"] : null,
						CompetenciaEmissao_Cofat = dt.Rows[0]["CompetenciaEmissao_Cofat"].ToString(),
						Hash115_Cofat = dt.Rows[0]["Hash115_Cofat"].ToString(),
				};
				return retu;
			}
            return null;
        }

        /// <summary>
        /// TOP 1 with ORDER BY ID DESC returns the row with the highest ID when one NotaFiscalID
        /// has several. It returns null on a missing user, a failed select or no match.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento SelectByNotaFiscalID(long notaFiscalID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = @"
                SELECT TOP 1 ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal,
                    CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX,
                    CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat,
                    CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat,
                    CompetenciaEmissao_Cofat, Hash115_Cofat
                FROM NFModelo62_Faturamento WITH (NOLOCK)
                WHERE NotaFiscalID = @NotaFiscalID
                ORDER BY ID DESC";

            _cn.ComandoSQL.CommandText = cmd;
            // Clears parameters that earlier calls left on the shared command before adding its
            // own; it is the only method here that clears them.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", notaFiscalID));

            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
            if (!er.Success || dt == null || dt.Rows.Count == 0)
            {
                return null;
            }

            DataRow row = dt.Rows[0];
            // Uses Convert in place of unboxing, so numeric columns of another integer width still
            // map. A NULL DataVencimento becomes DateTime.MinValue. The ?. does not catch DBNull,
            // whose ToString() gives "", so missing strings come back as "" as in the other
            // selects.
            var retu = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento()
            {
                ID = Convert.ToInt64(row["ID"]),
                GUID = (Guid)row["GUID"],
                NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                CompetenciaFaturamento = row["CompetenciaFaturamento"]?.ToString(),
                DataVencimento = row["DataVencimento"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(row["DataVencimento"]),
                PeriodoUsoInicial = row["PeriodoUsoInicial"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["PeriodoUsoInicial"]) : null,
                PeriodoUsoFinal = row["PeriodoUsoFinal"] != DBNull.Value ? (DateTime?)Convert.ToDateTime(row["PeriodoUsoFinal"]) : null,
                CodigoBarras = row["CodigoBarras"]?.ToString(),
                CodigoDebitoAuto = row["CodigoDebitoAuto"]?.ToString(),
                BancoNumero = row["BancoNumero"]?.ToString(),
                AgenciaNumero = row["AgenciaNumero"]?.ToString(),
                EnderecoEntrega = row["EnderecoEntrega"]?.ToString(),
                URLQRCodePIX = row["URLQRCodePIX"]?.ToString(),
                CNPJFiscal_FatCentral = row["CNPJFiscal_FatCentral"]?.ToString(),
                CodigoUF_FatCentral = row["CodigoUF_FatCentral"]?.ToString(),
                ChaveNFComLocal_Cofat = row["ChaveNFComLocal_Cofat"]?.ToString(),
                GrupoNFModelo_Cofat = row["GrupoNFModelo_Cofat"]?.ToString(),
                CNPJFiscal_Cofat = row["CNPJFiscal_Cofat"]?.ToString(),
                ModeloDocumento_Cofat = row["ModeloDocumento_Cofat"]?.ToString(),
                SerieDocumento_Cofat = row["SerieDocumento_Cofat"]?.ToString(),
                NumeroDocumentoFiscal_Cofat = row["NumeroDocumentoFiscal_Cofat"] != DBNull.Value ? (int?)Convert.ToInt32(row["NumeroDocumentoFiscal_Cofat"]) : null,
                CompetenciaEmissao_Cofat = row["CompetenciaEmissao_Cofat"]?.ToString(),
                Hash115_Cofat = row["Hash115_Cofat"]?.ToString(),
            };
            return retu;
        }

        /// <summary>
        /// Same mapping as SelectByID, keyed by GUID. Delete relies on it to find the ID for its
        /// log before removing the row.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat  
				FROM NFModelo62_Faturamento WITH (NOLOCK) 
				WHERE GUID = @GUID");

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
			if (er.Success && dt != null && dt.Rows.Count > 0)
			{
				SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento retu = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento() { 
						ID = long.Parse(dt.Rows[0]["ID"].ToString()), 
						GUID = Guid.Parse(dt.Rows[0]["GUID"].ToString()), 
						NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"],
						CompetenciaFaturamento = dt.Rows[0]["CompetenciaFaturamento"].ToString(),
						DataVencimento = (DateTime)dt.Rows[0]["DataVencimento"],
						PeriodoUsoInicial = dt.Rows[0]["PeriodoUsoInicial"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoInicial"] : null,
						PeriodoUsoFinal = dt.Rows[0]["PeriodoUsoFinal"].ToString() != "" ? (DateTime?)dt.Rows[0]["PeriodoUsoFinal"] : null,
						CodigoBarras = dt.Rows[0]["CodigoBarras"].ToString(),
						CodigoDebitoAuto = dt.Rows[0]["CodigoDebitoAuto"].ToString(),
						BancoNumero = dt.Rows[0]["BancoNumero"].ToString(),
						AgenciaNumero = dt.Rows[0]["AgenciaNumero"].ToString(),
						EnderecoEntrega = dt.Rows[0]["EnderecoEntrega"].ToString(),
						URLQRCodePIX = dt.Rows[0]["URLQRCodePIX"].ToString(),
						CNPJFiscal_FatCentral = dt.Rows[0]["CNPJFiscal_FatCentral"].ToString(),
						CodigoUF_FatCentral = dt.Rows[0]["CodigoUF_FatCentral"].ToString(),
						ChaveNFComLocal_Cofat = dt.Rows[0]["ChaveNFComLocal_Cofat"].ToString(),
						GrupoNFModelo_Cofat = dt.Rows[0]["GrupoNFModelo_Cofat"].ToString(),
						CNPJFiscal_Cofat = dt.Rows[0]["CNPJFiscal_Cofat"].ToString(),
						ModeloDocumento_Cofat = dt.Rows[0]["ModeloDocumento_Cofat"].ToString(),
						SerieDocumento_Cofat = dt.Rows[0]["SerieDocumento_Cofat"].ToString(),
						NumeroDocumentoFiscal_Cofat = dt.Rows[0]["NumeroDocumentoFiscal_Cofat"].ToString() != "" ? (int?)dt.Rows[0]["NumeroDocumentoFiscal_Cofat"] : null,
						CompetenciaEmissao_Cofat = dt.Rows[0]["CompetenciaEmissao_Cofat"].ToString(),
						Hash115_Cofat = dt.Rows[0]["Hash115_Cofat"].ToString(),
				};
				return retu;
			}
            return null;
        }

        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento> SelectListByXYZ(object XYZ)
        {
            if (_userBO == null)
            {
                return null;
            }
            string cmd = string.Format(@"
				SELECT ID, GUID, NotaFiscalID, CompetenciaFaturamento, DataVencimento, PeriodoUsoInicial, PeriodoUsoFinal, CodigoBarras, CodigoDebitoAuto, BancoNumero, AgenciaNumero, EnderecoEntrega, URLQRCodePIX, CNPJFiscal_FatCentral, CodigoUF_FatCentral, ChaveNFComLocal_Cofat, GrupoNFModelo_Cofat, CNPJFiscal_Cofat, ModeloDocumento_Cofat, SerieDocumento_Cofat, NumeroDocumentoFiscal_Cofat, CompetenciaEmissao_Cofat, Hash115_Cofat, 
			    FROM NFModelo62_Faturamento WITH (NOLOCK) 
				WHERE XYZ = @XYZ");

            _cn.ComandoSQL.CommandText = cmd;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando er = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref er);
			if (er.Success && dt != null && dt.Rows.Count > 0)
			{
				List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento> retu = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento>();
				foreach(DataRow rw in dt.Rows)
				{
					SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento();
					obj.ID = long.Parse(rw["ID"].ToString()); 
					obj.GUID = (Guid)rw["GUID"]; 
					obj.NotaFiscalID = (long)rw["NotaFiscalID"];
					obj.CompetenciaFaturamento = rw["CompetenciaFaturamento"].ToString();
					obj.DataVencimento = (DateTime)rw["DataVencimento"];
					obj.PeriodoUsoInicial = rw["PeriodoUsoInicial"].ToString() != "" ? (DateTime?)rw["PeriodoUsoInicial"] : null;
					obj.PeriodoUsoFinal = rw["PeriodoUsoFinal"].ToString() != "" ? (DateTime?)rw["PeriodoUsoFinal"] : null;
					obj.CodigoBarras = rw["CodigoBarras"].ToString();
					obj.CodigoDebitoAuto = rw["CodigoDebitoAuto"].ToString();
					obj.BancoNumero = rw["BancoNumero"].ToString();
					obj.AgenciaNumero = rw["AgenciaNumero"].ToString();
					obj.EnderecoEntrega = rw["EnderecoEntrega"].ToString();
					obj.URLQRCodePIX = rw["URLQRCodePIX"].ToString();
					obj.CNPJFiscal_FatCentral = rw["CNPJFiscal_FatCentral"].ToString();
					obj.CodigoUF_FatCentral = rw["CodigoUF_FatCentral"].ToString();
					obj.ChaveNFComLocal_Cofat = rw["ChaveNFComLocal_Cofat"].ToString();
					obj.GrupoNFModelo_Cofat = rw["GrupoNFModelo_Cofat"].ToString();
					obj.CNPJFiscal_Cofat = rw["CNPJFiscal_Cofat"].ToString();
					obj.ModeloDocumento_Cofat = rw["ModeloDocumento_Cofat"].ToString();
					obj.SerieDocumento_Cofat = rw["SerieDocumento_Cofat"].ToString();
					obj.NumeroDocumentoFiscal_Cofat = rw["NumeroDocumentoFiscal_Cofat"].ToString() != "" ? (int?)rw["NumeroDocumentoFiscal_Cofat"] : null;
					obj.CompetenciaEmissao_Cofat = rw["CompetenciaEmissao_Cofat"].ToString();
					obj.Hash115_Cofat = rw["Hash115_Cofat"].ToString();
					retu.Add(obj);
				}
			    return retu;
			}
            return null;
        }

        #endregion

        #region "LOGS"

        /// <summary>
        /// Example: Nome "42" gives "NFModelo62_Faturamento '42' excluído.", and a null Nome gives
        /// empty quotes.
        /// </summary>
        string getLogDelete(string Nome)
        {
            StringBuilder LOG = new StringBuilder();
            LOG.Append(strItem + " '" + Nome + "' excluído.");
            return LOG.ToString();
        }

        /// <summary>
        /// Same shape as getLogDelete, using the ID the object holds before the insert.
        /// </summary>
        string getLogInsert(string Nome)
        {
            StringBuilder LOG = new StringBuilder();
            LOG.Append(strItem + " '" + Nome + "' inserido.");
            return LOG.ToString();
        }

        /// <summary>
        /// Compares field by field with !=. Strings compare by value; nullable dates and ints treat
        /// null against a value as a change and null against null as equal. Each difference adds
        /// one line ending in "\n".
        /// </summary>
        string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento NEW)
        {
            StringBuilder LOG = new StringBuilder();
            if (OLD.GUID != NEW.GUID)
            {
                LOG.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID + "' para '" + NEW.GUID + "'.\n");
            }
            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
            {
                LOG.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID + "' para '" + NEW.NotaFiscalID + "'.\n");
            }
            if (OLD.CompetenciaFaturamento != NEW.CompetenciaFaturamento)
            {
                LOG.Append("CompetenciaFaturamento do " + strItem.ToLower() + " alterado de '" + OLD.CompetenciaFaturamento + "' para '" + NEW.CompetenciaFaturamento + "'.\n");
            }
            if (OLD.DataVencimento != NEW.DataVencimento)
            {
                LOG.Append("DataVencimento do " + strItem.ToLower() + " alterado de '" + OLD.DataVencimento + "' para '" + NEW.DataVencimento + "'.\n");
            }
            if (OLD.PeriodoUsoInicial != NEW.PeriodoUsoInicial)
            {
                LOG.Append("PeriodoUsoInicial do " + strItem.ToLower() + " alterado de '" + OLD.PeriodoUsoInicial + "' para '" + NEW.PeriodoUsoInicial + "'.\n");
            }
            if (OLD.PeriodoUsoFinal != NEW.PeriodoUsoFinal)
            {
                LOG.Append("PeriodoUsoFinal do " + strItem.ToLower() + " alterado de '" + OLD.PeriodoUsoFinal + "' para '" + NEW.PeriodoUsoFinal + "'.\n");
            }
            if (OLD.CodigoBarras != NEW.CodigoBarras)
            {
                LOG.Append("CodigoBarras do " + strItem.ToLower() + " alterado de '" + OLD.CodigoBarras + "' para '" + NEW.CodigoBarras + "'.\n");
            }
            if (OLD.CodigoDebitoAuto != NEW.CodigoDebitoAuto)
            {
                LOG.Append("CodigoDebitoAuto do " + strItem.ToLower() + " alterado de '" + OLD.CodigoDebitoAuto + "' para '" + NEW.CodigoDebitoAuto + "'.\n");
            }
            if (OLD.BancoNumero != NEW.BancoNumero)
            {
                LOG.Append("BancoNumero do " + strItem.ToLower() + " alterado de '" + OLD.BancoNumero + "' para '" + NEW.BancoNumero + "'.\n");
            }
            if (OLD.AgenciaNumero != NEW.AgenciaNumero)
            {
                LOG.Append("AgenciaNumero do " + strItem.ToLower() + " alterado de '" + OLD.AgenciaNumero + "' para '" + NEW.AgenciaNumero + "'.\n");
            }
            if (OLD.EnderecoEntrega != NEW.EnderecoEntrega)
            {
                LOG.Append("EnderecoEntrega do " + strItem.ToLower() + " alterado de '" + OLD.EnderecoEntrega + "' para '" + NEW.EnderecoEntrega + "'.\n");
            }
            if (OLD.URLQRCodePIX != NEW.URLQRCodePIX)
            {
                LOG.Append("URLQRCodePIX do " + strItem.ToLower() + " alterado de '" + OLD.URLQRCodePIX + "' para '" + NEW.URLQRCodePIX + "'.\n");
            }
            if (OLD.CNPJFiscal_FatCentral != NEW.CNPJFiscal_FatCentral)
            {
                LOG.Append("CNPJFiscal_FatCentral do " + strItem.ToLower() + " alterado de '" + OLD.CNPJFiscal_FatCentral + "' para '" + NEW.CNPJFiscal_FatCentral + "'.\n");
            }
            if (OLD.CodigoUF_FatCentral != NEW.CodigoUF_FatCentral)
            {
                LOG.Append("CodigoUF_FatCentral do " + strItem.ToLower() + " alterado de '" + OLD.CodigoUF_FatCentral + "' para '" + NEW.CodigoUF_FatCentral + "'.\n");
            }
            if (OLD.ChaveNFComLocal_Cofat != NEW.ChaveNFComLocal_Cofat)
            {
                LOG.Append("ChaveNFComLocal_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.ChaveNFComLocal_Cofat + "' para '" + NEW.ChaveNFComLocal_Cofat + "'.\n");
            }
            if (OLD.GrupoNFModelo_Cofat != NEW.GrupoNFModelo_Cofat)
            {
                LOG.Append("GrupoNFModelo_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.GrupoNFModelo_Cofat + "' para '" + NEW.GrupoNFModelo_Cofat + "'.\n");
            }
            if (OLD.CNPJFiscal_Cofat != NEW.CNPJFiscal_Cofat)
            {
                LOG.Append("CNPJFiscal_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.CNPJFiscal_Cofat + "' para '" + NEW.CNPJFiscal_Cofat + "'.\n");
            }
            if (OLD.ModeloDocumento_Cofat != NEW.ModeloDocumento_Cofat)
            {
                LOG.Append("ModeloDocumento_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.ModeloDocumento_Cofat + "' para '" + NEW.ModeloDocumento_Cofat + "'.\n");
            }
            if (OLD.SerieDocumento_Cofat != NEW.SerieDocumento_Cofat)
            {
                LOG.Append("SerieDocumento_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.SerieDocumento_Cofat + "' para '" + NEW.SerieDocumento_Cofat + "'.\n");
            }
            if (OLD.NumeroDocumentoFiscal_Cofat != NEW.NumeroDocumentoFiscal_Cofat)
            {
                LOG.Append("NumeroDocumentoFiscal_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.NumeroDocumentoFiscal_Cofat + "' para '" + NEW.NumeroDocumentoFiscal_Cofat + "'.\n");
            }
            if (OLD.CompetenciaEmissao_Cofat != NEW.CompetenciaEmissao_Cofat)
            {
                LOG.Append("CompetenciaEmissao_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.CompetenciaEmissao_Cofat + "' para '" + NEW.CompetenciaEmissao_Cofat + "'.\n");
            }
            if (OLD.Hash115_Cofat != NEW.Hash115_Cofat)
            {
                LOG.Append("Hash115_Cofat do " + strItem.ToLower() + " alterado de '" + OLD.Hash115_Cofat + "' para '" + NEW.Hash115_Cofat + "'.\n");
            }
            // The header is prepended only when at least one field differed. Otherwise the result
            // is an empty string, and Update still writes a log row with that empty text when the
            // update affects rows.
            if (LOG.ToString() != "")
            {
                // Uses NEW.ID, the ID the caller passed to Update, which is also the ID the UPDATE
                // statement matched on.
                LOG.Insert(0, strItem + " '" + NEW.ID + "' alterado:\n");
            }
            return LOG.ToString();
        }

        #endregion
	}
}
