/*
 * Reads electronic invoice headers from the NFModelo5565 table and related tables, turning result
 * rows into NFModelo5565 data objects or, for one method, a single text line from a stored
 * procedure. Every method works through the shared _cn connection: it sets CommandText and
 * parameters on _cn.ComandoSQL, runs ExecutaSelect with an ErrorComando that reports success, and
 * then maps the returned DataTable. Because that command object is shared, each method relies on
 * its CommandType and parameter collection being in the state it needs. SQL fragments from helper
 * methods such as GetExcluidoFilter, GetExcluidoInlineFilter and the Natop helpers are spliced
 * into the query text, so the final SQL depends on what they return. Failed, null or empty results
 * come back as null rather than as an empty object or list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Returns the model 55 notes of one company whose DataEmissao lies in the inclusive range
        /// Inicio to Fim, ordered by Numero ascending. BETWEEN includes both ends, so if Fim
        /// carries a midnight time, notes issued later on that same day fall outside the range.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectByPeriodoEmissao_NF55(DateTime Inicio, DateTime Fim, int EmpresaID)
        {
            // Filled only after the query succeeds; when the query fails or finds no rows the
            // method returns null instead of this empty list, so callers must test for null.
            List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> ret = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();

            // The text from GetExcluidoFilter is inserted straight after the EmpresaID test, so it
            // has to begin with its own AND (or be empty) for the WHERE clause to stay valid. The
            // literal Modelo = 55 limits the result to that model even though the table holds
            // other rows.
            string SQL = $@"
                SELECT
                    NotaFiscalID,
                    GUID,
                    EmpresaID,
                    TipoAmbiente,
                    NaturezaOperacao,
                    FormaPagamento,
                    Modelo,
                    Serie,
                    Numero,
                    DataEmissao,
                    DataSaidaOuEntrada,
                    Tipo,
                    Finalidade,
                    ConsumidorFinal,
                    PresencaComprador,
                    Info_Fisco,
                    Info_ContribuINTe,
                    Enviada,
                    ComErro,
                    Data_Contingencia,
                    Just_Contingencia,
                    CadastroID,
                    DataCadastro,
                    Cancelar,
                    Cancelado,
                    CanceladoID,
                    DataCancelado,
                    MotivoCancelamento,
                    CNPJIntermediador,
                    NomeUsuarioPerfilIntermediador,
                    Intermediador
                FROM NFModelo5565 WITH (NOLOCK)
                WHERE EmpresaID = @EmpresaID
                  {GetExcluidoFilter()}
                  AND Modelo = 55
                  AND (DataEmissao BETWEEN @Inicio AND @Fim)
                ORDER BY Numero;";

            // The statement is sent as plain text, so this method relies on the shared command's
            // CommandType being Text, which GerarE110_SPED restores after its stored procedure
            // call.
            _cn.ComandoSQL.CommandText = SQL;
            // Clears parameters left by an earlier call on the shared command; otherwise the old
            // parameters would be sent with this query as well.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Inicio", Inicio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Fim", Fim));

            // ExecutaSelect reports failure through err rather than through the return value, so
            // err.Success is checked together with the table.
            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // A failed query, a null table and zero rows all lead to the same null result, so the
            // caller cannot tell an error apart from an empty period.
            if (!err.Success || dt == null || dt.Rows.Count == 0)
                return null;

            // Each row is mapped defensively: nullable columns are tested against DBNull before
            // conversion, so a NULL becomes null rather than throwing.
            foreach (DataRow row in dt.Rows)
            {
                // Text columns use ?.ToString(), and DBNull.ToString() yields an empty string, so
                // NaturezaOperacao, Info_Fisco and similar fields come back as "" rather than null
                // for NULL values. The two intermediary text fields are tested for DBNull first
                // and do become null. Intermediador is false both for NULL and for a stored false.
                ret.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
                {
                    NotaFiscalID = Convert.ToInt64(row["NotaFiscalID"]),
                    GUID = row["GUID"] == DBNull.Value ? null : (Guid?)row["GUID"],
                    EmpresaID = Convert.ToInt32(row["EmpresaID"]),
                    TipoAmbiente = Convert.ToInt32(row["TipoAmbiente"]),
                    NaturezaOperacao = row["NaturezaOperacao"]?.ToString(),
                    FormaPagamento = Convert.ToInt32(row["FormaPagamento"]),
                    Modelo = Convert.ToInt32(row["Modelo"]),
                    Serie = Convert.ToInt32(row["Serie"]),
                    Numero = Convert.ToInt32(row["Numero"]),
                    DataEmissao = Convert.ToDateTime(row["DataEmissao"]),
                    DataSaidaOuEntrada = row["DataSaidaOuEntrada"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(row["DataSaidaOuEntrada"]),
                    Tipo = row["Tipo"] == DBNull.Value ? null : Convert.ToInt32(row["Tipo"]),
                    Finalidade = Convert.ToInt32(row["Finalidade"]),
                    ConsumidorFinal = Convert.ToBoolean(row["ConsumidorFinal"]),
                    PresencaComprador = Convert.ToInt32(row["PresencaComprador"]),
                    Info_Fisco = row["Info_Fisco"]?.ToString(),
                    Info_ContribuINTe = row["Info_ContribuINTe"]?.ToString(),
                    Enviada = Convert.ToBoolean(row["Enviada"]),
                    ComErro = Convert.ToBoolean(row["ComErro"]),
                    Data_Contingencia = row["Data_Contingencia"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(row["Data_Contingencia"]),
                    Just_Contingencia = row["Just_Contingencia"]?.ToString(),
                    CadastroID = Convert.ToInt32(row["CadastroID"]),
                    DataCadastro = Convert.ToDateTime(row["DataCadastro"]),
                    Cancelar = Convert.ToBoolean(row["Cancelar"]),
                    Cancelado = row["Cancelado"] == DBNull.Value ? null : Convert.ToBoolean(row["Cancelado"]),
                    CanceladoID = row["CanceladoID"] == DBNull.Value ? null : Convert.ToInt32(row["CanceladoID"]),
                    DataCancelado = row["DataCancelado"] == DBNull.Value
                        ? null
                        : Convert.ToDateTime(row["DataCancelado"]),
                    MotivoCancelamento = row["MotivoCancelamento"]?.ToString(),
                    CNPJIntermediador = row["CNPJIntermediador"] == DBNull.Value ? null : row["CNPJIntermediador"]?.ToString(),
                    NomeUsuarioPerfilIntermediador = row["NomeUsuarioPerfilIntermediador"] == DBNull.Value ? null : row["NomeUsuarioPerfilIntermediador"]?.ToString(),
                    Intermediador = row["Intermediador"] != DBNull.Value && Convert.ToBoolean(row["Intermediador"])
                });
            }

            // Holds at least one item here, since the empty case returned null earlier.
            return ret;
        }

        /// <summary>
        /// Runs the stored procedure up_SPEDNF55_GerarE110_Linha for a company and a date range and
        /// returns the Linha column of its first result row, or null when the call fails or returns
        /// nothing.
        /// </summary>
        public string GerarE110_SPED(int EmpresaID, DateTime DataIni, DateTime DataFim)
        {
            // Clears the parameters first so that none left by a previous query on the shared
            // command are passed to the procedure.
            _cn.ComandoSQL.Parameters.Clear();
            // Switches the shared command to stored procedure mode; it has to be set before
            // execution and undone afterwards.
            _cn.ComandoSQL.CommandType = CommandType.StoredProcedure;
            _cn.ComandoSQL.CommandText = "up_SPEDNF55_GerarE110_Linha";

            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", EmpresaID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataIni", DataIni));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DataFim", DataFim));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // Restores Text mode right after execution and before any return, because the other
            // methods in this class set only CommandText and would otherwise run their SQL strings
            // as procedure names.
            _cn.ComandoSQL.CommandType = CommandType.Text;

            // Only the first row is read; if the procedure returns more than one row the rest are
            // ignored. A NULL Linha becomes "" through DBNull.ToString().
            if (err.Success && dt != null && dt.Rows.Count > 0)
                return dt.Rows[0]["Linha"]?.ToString();

            return null;
        }

        /// <summary>
        /// Loads the full header of one note by NotaFiscalID, including computed fields
        /// (ParadaEnvio, GUIDTorveDor, the registering user's name, NatopID and
        /// PreservarTotalNFImportacao) whose SQL comes from helper fragments.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 SelectByID(long NotaFiscalID)
        {
            // Without _userBO the method returns null at once, without querying; the null! only
            // silences nullable warnings and still returns null at runtime.
            if (_userBO == null)
                return null!;

            // The column check is done once and the result is passed to both Natop-related
            // fragment builders, so the select list and the APPLY clause are built for the same
            // schema.
            bool hasNatopIdColumn = HasNatopIdColumn();
            // OUTER APPLY keeps the note even when it has no errors, leaving UltimoErro.Erro null.
            // TOP (1) with DataErro DESC, ID DESC picks the newest error, and when two errors
            // share a DataErro the one with the higher ID wins. The Cadastro subquery yields NULL
            // when no user matches CadastroID.
            string SQL = $@"
				SELECT {GetNatopIdSelectSql(hasNatopIdColumn)}, {GetImportacaoTotalSelectSql(hasNatopIdColumn)},
                NotaFiscalID, GUID, EmpresaID, TipoAmbiente, NaturezaOperacao, FormaPagamento,
				Modelo, Serie, Numero, DataEmissao, DataSaidaOuEntrada, Tipo, Finalidade, ConsumidorFinal, 
				PresencaComprador, Info_Fisco, Info_ContribuINTe, Enviada, ComErro,
                CAST(CASE WHEN {GetFiltroEnvioParado("nf")} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
                Data_Contingencia, Just_Contingencia, 
				CadastroID, DataCadastro, Cancelar, Cancelado, CanceladoID, DataCancelado, MotivoCancelamento,
				{GetGuidTorveDorSelect("nf")}, CNPJIntermediador, NomeUsuarioPerfilIntermediador, Intermediador,
				(SELECT Nome FROM Users WHERE UserID = CadastroID) as Cadastro
				FROM NFModelo5565 nf WITH (NOLOCK)  
                
								OUTER APPLY (
									SELECT TOP (1) Err.Erro
									FROM NFModelo5565_Erros Err WITH (NOLOCK)
									WHERE Err.NotaFiscalID = nf.NotaFiscalID
									ORDER BY Err.DataErro DESC, Err.ID DESC
								) UltimoErro{GetLegacyNatopApplySql(hasNatopIdColumn)}
				WHERE NotaFiscalID = @NotaFiscalID{GetExcluidoInlineFilter()}";

            _cn.ComandoSQL.CommandText = SQL;
            // Adds the ID parameter to the shared command's collection; this method does not clear
            // it first.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // Only the first row is mapped; NotaFiscalID is used to find the note, so at most one
            // header is expected.
            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // Direct casts such as (int) and (bool) throw InvalidCastException on DBNull, so
                // those columns must hold values. Nullable columns are detected by ToString() ==
                // "" because DBNull.ToString() is empty, and Tipo uses IsNullOrEmpty for the same
                // test. ParadaEnvio is false both when the CASE yields 0 and when it is NULL, and
                // a missing user name gives Cadastro "".
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
                {
                    NotaFiscalID = long.Parse(dt.Rows[0]["NotaFiscalID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NatopID = Convert.ToInt32(dt.Rows[0]["NatopID"]),
                    PreservarTotalNFImportacao = Convert.ToBoolean(dt.Rows[0]["PreservarTotalNFImportacao"]),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
                    NaturezaOperacao = dt.Rows[0]["NaturezaOperacao"].ToString(),
                    FormaPagamento = Convert.ToInt32(dt.Rows[0]["FormaPagamento"]),
                    Modelo = (int)dt.Rows[0]["Modelo"],
                    Serie = (int)dt.Rows[0]["Serie"],
                    Numero = (int)dt.Rows[0]["Numero"],
                    DataEmissao = (DateTime)dt.Rows[0]["DataEmissao"],
                    DataSaidaOuEntrada = dt.Rows[0]["DataSaidaOuEntrada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataSaidaOuEntrada"],
                    Tipo = String.IsNullOrEmpty(dt.Rows[0]["Tipo"].ToString()) ? null : Convert.ToInt32(dt.Rows[0]["Tipo"]),
                    Finalidade = Convert.ToInt32(dt.Rows[0]["Finalidade"]),
                    ConsumidorFinal = (bool)dt.Rows[0]["ConsumidorFinal"],
                    PresencaComprador = (int)dt.Rows[0]["PresencaComprador"],
                    Info_Fisco = dt.Rows[0]["Info_Fisco"].ToString(),
                    Info_ContribuINTe = dt.Rows[0]["Info_ContribuINTe"].ToString(),
                    Enviada = (bool)dt.Rows[0]["Enviada"],
                    ComErro = (bool)dt.Rows[0]["ComErro"],
                    ParadaEnvio = dt.Rows[0]["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(dt.Rows[0]["ParadaEnvio"]),
                    Data_Contingencia = dt.Rows[0]["Data_Contingencia"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["Data_Contingencia"],
                    Just_Contingencia = dt.Rows[0]["Just_Contingencia"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    Cancelar = (bool)dt.Rows[0]["Cancelar"],
                    Cancelado = dt.Rows[0]["Cancelado"].ToString() == "" ? null : (bool?)dt.Rows[0]["Cancelado"],
                    CanceladoID = dt.Rows[0]["CanceladoID"].ToString() == "" ? null : (int?)dt.Rows[0]["CanceladoID"],
                    DataCancelado = dt.Rows[0]["DataCancelado"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataCancelado"],
                    MotivoCancelamento = dt.Rows[0]["MotivoCancelamento"].ToString(),
                    GUIDTorveDor = dt.Rows[0]["GUIDTorveDor"].ToString(),
                    CNPJIntermediador = dt.Rows[0]["CNPJIntermediador"].ToString(),
                    NomeUsuarioPerfilIntermediador = dt.Rows[0]["NomeUsuarioPerfilIntermediador"].ToString(),
                    Intermediador = (bool)dt.Rows[0]["Intermediador"]
                };
            }

            // Same null for failure and for not found, matching the _userBO guard above.
            return null!;
        }

        /// <summary>
        /// Looks up a note by GUID and fills only NotaFiscalID, EmpresaID and Numero; every other
        /// property keeps its type's default value.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 SelectToLogByGUID(Guid GUID)
        {
            // Same guard as SelectByID: without _userBO nothing is queried and null is returned.
            if (_userBO == null)
                return null!;

            // Only three columns are selected, which keeps this lookup light when the caller needs
            // just the note's identity.
            string SQL = $@"
				SELECT NotaFiscalID, EmpresaID, Numero
				FROM NFModelo5565 WITH (NOLOCK)  
				WHERE GUID = @GUID{GetExcluidoInlineFilter()}";

            _cn.ComandoSQL.CommandText = SQL;
            // Added without clearing the collection first, like in SelectByID.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            if (err.Success && dt != null && dt.Rows.Count > 0)
            {
                // NotaFiscalID and EmpresaID are parsed from their text form, so any integer
                // column type that prints as digits works; Numero is cast directly and must be a
                // non-null int.
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
                {
                    NotaFiscalID = long.Parse(dt.Rows[0]["NotaFiscalID"].ToString()),
                    EmpresaID = int.Parse(dt.Rows[0]["EmpresaID"].ToString()),
                    Numero = (int)dt.Rows[0]["Numero"]
                };
            }

            return null!;
        }

        /// <summary>
        /// Fetches the print header of one note by GUID, using the query from
        /// BuildHeader55PrintQuery and handing the first row to MapHeader55PrintRow for mapping.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 PrintByGuid(Guid GUID)
        {
            if (_userBO == null)
                return null!;

            // The SQL is built on each call because it depends on HasNatopIdColumn and the
            // exclusion filter, which are evaluated at build time.
            string SQL = BuildHeader55PrintQuery();

            _cn.ComandoSQL.CommandText = SQL;
            // Cleared so that only @GUID, which the built query expects, is passed.
            _cn.ComandoSQL.Parameters.Clear();
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            ErrorComando err = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref err);

            // Covers a failed query, a null table and no matching GUID alike, all giving null.
            if (!err.Success || dt == null || dt.Rows.Count <= 0)
                return null!;

            // The LEFT JOINs can return several rows for one note when a joined table has more
            // than one row for that NotaFiscalID; only the first row returned is mapped.
            return MapHeader55PrintRow(dt.Rows[0]);
        }

        internal string BuildHeader55PrintQuery()
        {
            // The importacao and Natop fragments are produced for the alias nf, so each "nf." in
            // them is rewritten to "n." to match this query's alias. All joins are LEFT JOINs, so
            // a note without, for example, a transport or totals row is still returned, with those
            // columns NULL. GetExcluidoInlineFilter receives "n" so that its condition refers to
            // this alias.
            return $@"
				SELECT {GetImportacaoTotalSelectSql(HasNatopIdColumn()).Replace("nf.", "n.")},
                                                n.NotaFiscalID, n.GUID,
                                                n.EmpresaID,
                                                n.TipoAmbiente,
                                                e.Chave,
                                                n.NaturezaOperacao,
                                                e.NumeroProtocolo,
                                                n.Numero,
                                                n.Modelo,
                                                n.Serie,
                                                n.DataEmissao,
                                                n.DataSaidaOuEntrada,
                                                n.Tipo,
                                                n.Finalidade,
                                                n.Info_Fisco,
                                                n.Info_ContribuINTe,

                                                n.Enviada,
                                                n.ComErro,
                                                n.Cancelado,

                                                em.Razao as EmitenteRazao,
                                                em.CNPJCPF as EmitenteCNPJ,
                                                em.IE as EmitenteIE,
                                                em.IM as EmitenteIM,
                                                em.Logradouro as EmitenteLogradouro,
                                                em.Numero as EmitenteNumero,
                                                em.Complemento as EmitenteComplemento,
                                                em.Bairro as EmitenteBairro,
                                                em.Municipio as EmitenteMunicipio,
                                                em.UF as EmitenteUF,
                                                em.CEP as EmitenteCEP,
                                                em.Telefone as EmitenteFone,

                                                d.Razao as DestinatarioRazao,
                                                d.CNPJCPF as DestinatarioCNPJ,
                                                d.IE as DestinatarioIE,
                                                d.Logradouro as DestinatarioLogradouro,
                                                d.Numero as DestinatarioNumero,
                                                d.Complemento as DestinatarioComplemento,
                                                d.Bairro as DestinatarioBairro,
                                                d.Municipio as DestinatarioMunicipio,
                                                d.UF as DestinatarioUF,
                                                d.CEP as DestinatarioCEP,
                                                d.Telefone as DestinatarioFone,
                                                d.Email as DestinatarioEmail,

                                                t.Nome as TransporteRazao,
                                                t.CNPJCPF as TransporteCNPJ,
                                                t.IE as TransporteIE,
                                                t.Logradouro as TransporteLogradouro,
                                                t.Municipio as TransporteMunicipio,
                                                t.UF as TransporteUF,
                                                t.Modalidade as TransporteModalidade,
                                                t.Veiculo_Placa as TransporteVeiculoPlaca,
		                                        t.Veiculo_RTNC as TransporteVeiculoRTNC,
		                                        t.Veiculo_UF as TransporteVeiculoUF,
		                                        t.Volume_Quantidade as TransporteVolumeQuantidade,
		                                        t.Volume_Especie as TransporteVolumeEspecie,
		                                        t.Volume_Marca as TransporteVolumeMarca,
		                                        t.Volume_Numeracao as TransporteVolumeNumeracao,
		                                        t.Volume_Peso_Liquido as TransporteVolumeLiquido,
		                                        t.Volume_Peso_Bruto as TransporteVolumeBruto,

                                                tot.BaseCalculo_ICMS,
		                                        tot.Valor_ICMS,
		                                        tot.BaseCalculo_ICMSST,
		                                        tot.Valor_ICMSST,
		                                        tot.Total_Prod_Serv,
		                                        tot.Frete,
		                                        tot.Seguro,
		                                        tot.Desconto,
		                                        tot.OUTRO,
		                                        tot.IPI,
		                                        tot.TotTrib,
		                                        tot.Total_NF,
                                                tot.Valor_FCP_ST,
                                                tot.Valor_IPI_Devolvido,
		                                        tot.Total_Servico,
		                                        tot.Base_Calculo_ISSQN,
		                                        tot.Valor_ISSQN

		                                    from NFModelo5565 n WITH (NOLOCK) 
		                                    LEFT JOIN NFModelo5565_Envio e WITH (NOLOCK) on n.NotaFiscalID = e.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Emitente em WITH (NOLOCK) on n.NotaFiscalID = em.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Destinatario d WITH (NOLOCK) on n.NotaFiscalID = d.NotafiscalID
		                                    LEFT JOIN NFModelo5565_Transporte t WITH (NOLOCK) on n.NotaFiscalID = t.NotafiscalID
                                            LEFT JOIN NFModelo5565_Totais tot WITH (NOLOCK) on n.NotaFiscalID = tot.NotafiscalID
                {GetLegacyNatopApplySql(HasNatopIdColumn()).Replace("nf.", "n.")}
				WHERE n.GUID = @GUID{GetExcluidoInlineFilter("n")}";
        }
    }
}
