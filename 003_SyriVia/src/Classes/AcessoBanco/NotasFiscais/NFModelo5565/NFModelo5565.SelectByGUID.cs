/*
 * Loads one NFModelo5565 note by its GUID and turns the first row of a single query into a fully
 * populated data-layer object. The query joins the note with its registering user, emitter and
 * recipient, plus optional totals, transport and the latest error row. Several fragments of the
 * SQL text come from helper methods, and the HasNatopIdColumn result decides what some of them
 * emit. The query runs on the shared _cn command, and the row is mapped field by field through
 * small local converters. The method returns null when no user is loaded, when the query fails or
 * when no row matches.
 */
using System;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        public AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 SelectByGUID(Guid GUID)
        {
            // The _userBO guard runs before any SQL is built, so it returns the same null a caller
            // gets for a GUID that does not exist.
            if (_userBO == null)
                return null;
            // The column check runs once and is passed to all three NatOp-related helpers, so the
            // SELECT list and the appended APPLY clause are built from the same answer.
            var possuiColunaNatOp = HasNatopIdColumn();
            // Users, Emitente and Destinatario are INNER JOINs, so a note lacking any of them
            // produces no row and the method returns null. Totais and Transporte are LEFT JOINs,
            // so their columns may be NULL and are read through converters that tolerate DBNull.
            // The OUTER APPLY picks the newest error by DataErro, with ID breaking ties. The
            // recipient's CNPJCPF and Razao are aliased without a prefix, and later code reads
            // them by those bare names.
            string sql = $@"
SELECT
    -- NFModelo5565
    nf.NotaFiscalID, nf.GUID, nf.EmpresaID, nf.TipoAmbiente, nf.NaturezaOperacao, nf.FormaPagamento, nf.Modelo,
    {GetNatopIdSelectSql(possuiColunaNatOp)}, {GetImportacaoTotalSelectSql(possuiColunaNatOp)},
    nf.Serie, nf.Numero, nf.DataEmissao, nf.DataSaidaOuEntrada, nf.Tipo, nf.Finalidade, nf.ConsumidorFinal,
    nf.PresencaComprador, nf.Info_Fisco, nf.Info_ContribuINTe, nf.Enviada, nf.ComErro,
    CAST(CASE WHEN {GetFiltroEnvioParado("nf")} THEN 1 ELSE 0 END AS bit) AS ParadaEnvio,
    nf.Data_Contingencia, nf.Just_Contingencia,
    nf.CadastroID, nf.DataCadastro, nf.Cancelar, nf.Cancelado, nf.CanceladoID, nf.DataCancelado, nf.MotivoCancelamento,
    {GetGuidTorveDorSelect("nf")}, nf.CNPJIntermediador, nf.NomeUsuarioPerfilIntermediador, nf.Intermediador, uc.Nome as Cadastro,

    -- Emitente
    emi.ID AS EmitenteID, emi.GUID AS EmitenteGUID, emi.CNPJCPF AS EmitenteCNPJCPF, emi.Razao AS EmitenteRazao, emi.NomeFantasia AS EmitenteNomeFantasia, emi.IE AS EmitenteIE, emi.IEST AS EmitenteIEST,
    emi.IM AS EmitenteIM, emi.CNAE AS EmitenteCNAE, emi.Logradouro AS EmitenteLogradouro, emi.Numero AS EmitenteNumero, emi.Complemento AS EmitenteComplemento, emi.Bairro AS EmitenteBairro, emi.Codigo_Mun AS EmitenteCodigoMun,
    emi.Municipio AS EmitenteMunicipio, emi.UF AS EmitenteUF, emi.CEP AS EmitenteCEP, emi.Codigo_Pais AS EmitenteCodigoPais, emi.Pais AS EmitentePais, emi.Telefone AS EmitenteTelefone, emi.CRT AS EmitenteCRT,
    emi.CadastroID AS EmitenteCadastroID, emi.DataCadastro AS EmitenteDataCadastro,

    -- Destinatário
    des.ID AS DestinatarioID, des.GUID AS DestinatarioGUID, des.CNPJCPF AS CNPJCPF, des.Razao AS Razao, des.NomeFantasia AS DestinatarioNomeFantasia, des.IE AS DestinatarioIE, des.IEST AS DestinatarioIEST,
    des.IM AS DestinatarioIM, des.CNAE AS DestinatarioCNAE, des.Logradouro AS DestinatarioLogradouro, des.Numero AS DestinatarioNumero, des.Complemento AS DestinatarioComplemento, des.Bairro AS DestinatarioBairro, des.Codigo_Mun AS DestinatarioCodigoMun,
    des.Municipio AS DestinatarioMunicipio, des.UF AS DestinatarioUF, des.CEP AS DestinatarioCEP, des.Codigo_Pais AS DestinatarioCodigoPais, des.Pais AS DestinatarioPais, des.Telefone AS DestinatarioTelefone, des.ISUF AS DestinatarioISUF,
    des.Email AS DestinatarioEmail, des.Exportacao_UF AS DestinatarioExportacaoUF, des.Exportacao_Local_Embarq AS DestinatarioExportacaoLocalEmbarq, des.idEstrangeiro AS DestinatarioIdEstrangeiro, des.Exportacao_Local_Despacho AS DestinatarioExportacaoLocalDespacho, des.IndicadorIE AS DestinatarioIndicadorIE, des.CadastroID AS DestinatarioCadastroID,
    des.DataCadastro AS DestinatarioDataCadastro,

    -- Totais
    tot.ID AS 'TotaisID', tot.GUID AS 'TotaisGuid', tot.BaseCalculo_ICMS, tot.Valor_ICMS, tot.ICMS_Deson, tot.BaseCalculo_ICMSST, tot.Valor_ICMSST, tot.Total_Prod_Serv as TotalProdutos, tot.Total_NF as ValorTotal,
    tot.Frete, tot.Seguro, tot.Desconto, tot.II, tot.IPI, tot.PIS, tot.COFINS,
    tot.OUTRO, tot.TotTrib, tot.TOT_Valor_ICMS_FCP_UF_Destino, tot.TOT_Valor_ICMS_UF_Destino, tot.TOT_Valor_ICMS_UF_Remetente, tot.Total_Servico, tot.Base_Calculo_ISSQN,
    tot.Valor_ISSQN, tot.PIS_ISSQN, tot.COFINS_ISSQN, tot.Data_Prestacao_ISSQN, tot.Deducao_ISSQN, tot.Outro_ISSQN, tot.Descincond_ISSQN,
    tot.Desccond_ISSQN, tot.Issret_ISSQN, tot.Regtrib_ISSQN, tot.PIS_Retencao, tot.COFINS_Retencao, tot.CSLL_Retencao, tot.Base_IRRF_Retencao,
    tot.IRRF_Retencao, tot.Base_INSS_Retencao, tot.INSS_Retencao, tot.Valor_FCP, tot.Valor_FCP_ST, tot.Valor_FCP_Ret,
    tot.Valor_IPI_Devolvido, tot.Qtd_Tributada_BC_Mono, tot.Valor_Tributado_BC_Mono, tot.Qtd_Tributada_BC_Mono_Reten, tot.Valor_Tributado_BC_Mono_Reten, tot.Qtd_Tributada_BC_Mono_Retido, tot.Valor_Tributado_BC_Mono_Retido,
    tot.CadastroID AS TotaisCadastroID, tot.DataCadastro AS TotaisDataCadastro,

    -- Transporte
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
		                                        t.Volume_Peso_Bruto as TransporteVolumeBruto

FROM NFModelo5565 nf
INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = nf.CadastroID
INNER JOIN NFModelo5565_Emitente emi WITH (NOLOCK) ON emi.NotaFiscalID = nf.NotaFiscalID
INNER JOIN NFModelo5565_Destinatario des WITH (NOLOCK) ON des.NotaFiscalID = nf.NotaFiscalID
LEFT JOIN NFModelo5565_Totais tot WITH (NOLOCK) ON tot.NotaFiscalID = nf.NotaFiscalID
LEFT JOIN NFModelo5565_Transporte t WITH (NOLOCK) on nf.NotaFiscalID = t.NotafiscalID

				                				OUTER APPLY (
									                    SELECT TOP (1) Err.Erro
									                    FROM NFModelo5565_Erros Err WITH (NOLOCK)
									                    WHERE Err.NotaFiscalID = nf.NotaFiscalID
									                    ORDER BY Err.DataErro DESC, Err.ID DESC
									                ) UltimoErro{GetLegacyNatopApplySql(possuiColunaNatOp)}
WHERE nf.GUID = @GUID{GetExcluidoInlineFilter("nf")}";

            // The command object belongs to _cn, so the SQL text and the @GUID parameter are set
            // on it right before the ExecutaSelect call that uses them.
            _cn.ComandoSQL.CommandText = sql;
            // The GUID is bound as a parameter rather than placed into the SQL string.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

            // ExecutaSelect reports success or failure through this object passed by ref. Only
            // retorno.Success is checked, and a failed query falls through to the final return
            // null.
            ErrorComando retorno = new ErrorComando();
            var NFModelo = _cn.ExecutaSelect(ref retorno);

            // All three conditions must hold. A failed query, a null table and an empty result all
            // end in the same null return.
            if (retorno.Success && NFModelo != null && NFModelo.Rows.Count > 0)
            {
                // Only the first row is read. If a join returns more than one row for the note,
                // the extra rows are ignored.
                DataRow row = NFModelo.Rows[0];

                // These local functions capture row. IntOrNull and DateOrNull turn DBNull into
                // null, while DecimalOrZero turns it into 0. DateOrNull casts directly, so the
                // column must already hold a DateTime. When a note has no Totais row, for example,
                // every DecimalOrZero total becomes 0m.
                int? IntOrNull(string coluna) =>
                    row[coluna] == DBNull.Value ? (int?)null : Convert.ToInt32(row[coluna]);
                DateTime? DateOrNull(string coluna) =>
                    row[coluna] == DBNull.Value ? (DateTime?)null : (DateTime?)row[coluna];
                decimal DecimalOrZero(string coluna) =>
                    row[coluna] != DBNull.Value ? Convert.ToDecimal(row[coluna]) : decimal.Zero;

                // The initializer uses direct casts and long.Parse, so a DBNull in any of these
                // columns throws instead of yielding a default. NatopID and
                // PreservarTotalNFImportacao are read from whatever columns the helper-generated
                // SQL produces under those aliases.
                var nota = new AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
                {
                    NotaFiscalID = long.Parse(row["NotaFiscalID"].ToString()),
                    GUID = (Guid)row["GUID"],
                    EmpresaID = (int)row["EmpresaID"],
                    NatopID = Convert.ToInt32(row["NatopID"]),
                    PreservarTotalNFImportacao = Convert.ToBoolean(row["PreservarTotalNFImportacao"]),
                    TipoAmbiente = (int)row["TipoAmbiente"],
                    NaturezaOperacao = row["NaturezaOperacao"].ToString(),
                    FormaPagamento = Convert.ToInt32(row["FormaPagamento"]),
                    Modelo = (int)row["Modelo"],
                    Serie = (int)row["Serie"],
                    Numero = (int)row["Numero"],
                    DataEmissao = (DateTime)row["DataEmissao"]
                };

                // Dados gerais da nota
                nota.DataSaidaOuEntrada = row["DataSaidaOuEntrada"].ToString() == "" ? (DateTime?)null : (DateTime?)row["DataSaidaOuEntrada"];
                // DBNull.ToString() returns an empty string, so an empty text here means the
                // column is NULL and Tipo becomes null. Otherwise it is converted with
                // Convert.ToInt32.
                nota.Tipo = string.IsNullOrEmpty(row["Tipo"].ToString()) ? (int?)null : Convert.ToInt32(row["Tipo"]);
                // Finalidade goes through Convert.ToInt32 rather than a cast, so any integral
                // column type is accepted, but a NULL value throws.
                nota.Finalidade = Convert.ToInt32(row["Finalidade"]);
                nota.ConsumidorFinal = (bool)row["ConsumidorFinal"];
                nota.PresencaComprador = (int)row["PresencaComprador"];
                nota.Info_Fisco = row["Info_Fisco"].ToString();
                nota.Info_ContribuINTe = row["Info_ContribuINTe"].ToString();
                nota.Enviada = (bool)row["Enviada"];
                nota.ComErro = (bool)row["ComErro"];
                // The SQL already CASTs ParadaEnvio to bit with a 1 or 0 result, and the DBNull
                // check still maps an unexpected NULL to false.
                nota.ParadaEnvio = row["ParadaEnvio"] != DBNull.Value && Convert.ToBoolean(row["ParadaEnvio"]);
                // The same empty-ToString test stands in for a DBNull check on these nullable
                // date, bool and int columns.
                nota.Data_Contingencia = row["Data_Contingencia"].ToString() == "" ? (DateTime?)null : (DateTime?)row["Data_Contingencia"];
                nota.Just_Contingencia = row["Just_Contingencia"].ToString();
                nota.Cadastro = row["Cadastro"].ToString();
                nota.CadastroID = (int)row["CadastroID"];
                nota.DataCadastro = (DateTime)row["DataCadastro"];
                nota.Cancelar = (bool)row["Cancelar"];
                nota.Cancelado = row["Cancelado"].ToString() == "" ? (bool?)null : (bool?)row["Cancelado"];
                nota.CanceladoID = row["CanceladoID"].ToString() == "" ? (int?)null : (int?)row["CanceladoID"];
                nota.DataCancelado = row["DataCancelado"].ToString() == "" ? (DateTime?)null : (DateTime?)row["DataCancelado"];
                nota.MotivoCancelamento = row["MotivoCancelamento"].ToString();
                // The GUIDTorveDor alias comes from GetGuidTorveDorSelect and is read as text, so
                // a NULL becomes an empty string.
                nota.GUIDTorveDor = row["GUIDTorveDor"].ToString();
                nota.CNPJIntermediador = row["CNPJIntermediador"].ToString();
                nota.NomeUsuarioPerfilIntermediador = row["NomeUsuarioPerfilIntermediador"].ToString();
                nota.Intermediador = (bool)row["Intermediador"];
                // Razao and CNPJCPF are the recipient's columns, so RazaoSocial and CNPJCPF on the
                // note hold recipient data.
                nota.RazaoSocial = row["Razao"].ToString();
                // ValorTotal and TotalProdutos come from the Totais LEFT JOIN, via the Total_NF
                // and Total_Prod_Serv aliases, so they read 0 when the note has no totals row.
                nota.ValorTotal = DecimalOrZero("ValorTotal");
                nota.TotalProdutos = DecimalOrZero("TotalProdutos");
                nota.CNPJCPF = row["CNPJCPF"].ToString();
                // The check counts characters in the stored text. A 14-character value such as
                // "12345678000190" gives "J", while an 11-character value or an empty one gives
                // "F".
                nota.TipoEmpresa = row["CNPJCPF"].ToString().Length > 11 ? "J" : "F";

                // Emitente
                nota.EmitenteGuid = (Guid)row["EmitenteGUID"];
                // The DataRow indexer returns DBNull.Value, not null, for a NULL column, so these
                // ?.ToString() reads produce "" rather than null for missing values.
                nota.EmitenteCNPJ = row["EmitenteCNPJCPF"].ToString();
                nota.EmitenteRazao = row["EmitenteRazao"].ToString();
                nota.EmitenteIE = row["EmitenteIE"].ToString();
                nota.EmitenteIEST = row["EmitenteIEST"]?.ToString();
                nota.EmitenteIM = row["EmitenteIM"]?.ToString();
                nota.EmitenteCNAE = row["EmitenteCNAE"]?.ToString();
                nota.EmitenteLogradouro = row["EmitenteLogradouro"]?.ToString();
                nota.EmitenteNumero = row["EmitenteNumero"]?.ToString();
                nota.EmitenteComplemento = row["EmitenteComplemento"]?.ToString();
                nota.EmitenteBairro = row["EmitenteBairro"]?.ToString();
                // Numeric codes use IntOrNull, so a NULL code stays null instead of becoming 0 or
                // throwing.
                nota.EmitenteCodigoMun = IntOrNull("EmitenteCodigoMun");
                nota.EmitenteMunicipio = row["EmitenteMunicipio"]?.ToString();
                nota.EmitenteUF = row["EmitenteUF"]?.ToString();
                nota.EmitenteCEP = row["EmitenteCEP"]?.ToString();
                nota.EmitenteCodigoPais = IntOrNull("EmitenteCodigoPais");
                nota.EmitentePais = row["EmitentePais"]?.ToString();
                nota.EmitenteFone = row["EmitenteTelefone"]?.ToString();
                nota.EmitenteCRT = IntOrNull("EmitenteCRT");
                nota.EmitenteCadastroID = IntOrNull("EmitenteCadastroID");
                // The emitter's registration date may be NULL and is kept as null through
                // DateOrNull.
                nota.EmitenteDataCadastro = DateOrNull("EmitenteDataCadastro");

                // Destinatário
                nota.DestinatarioGuid = (Guid)row["DestinatarioGUID"];
                // DestinatarioCNPJ and DestinatarioRazao reread the same bare CNPJCPF and Razao
                // aliases already copied to the note's CNPJCPF and RazaoSocial.
                nota.DestinatarioCNPJ = row["CNPJCPF"]?.ToString();
                nota.DestinatarioRazao = row["Razao"]?.ToString();
                nota.DestinatarioNomeFantasia = row["DestinatarioNomeFantasia"]?.ToString();
                nota.DestinatarioIE = row["DestinatarioIE"]?.ToString();
                nota.DestinatarioIEST = row["DestinatarioIEST"]?.ToString();
                nota.DestinatarioIM = row["DestinatarioIM"]?.ToString();
                nota.DestinatarioCNAE = row["DestinatarioCNAE"]?.ToString();
                nota.DestinatarioLogradouro = row["DestinatarioLogradouro"]?.ToString();
                nota.DestinatarioNumero = row["DestinatarioNumero"]?.ToString();
                nota.DestinatarioComplemento = row["DestinatarioComplemento"]?.ToString();
                nota.DestinatarioBairro = row["DestinatarioBairro"]?.ToString();
                // The municipality and country codes go through IntOrNull, keeping null when the
                // recipient row has no value.
                nota.DestinatarioCodigoMun = IntOrNull("DestinatarioCodigoMun");
                nota.DestinatarioMunicipio = row["DestinatarioMunicipio"]?.ToString();
                nota.DestinatarioUF = row["DestinatarioUF"]?.ToString();
                nota.DestinatarioCEP = row["DestinatarioCEP"]?.ToString();
                nota.DestinatarioCodigoPais = IntOrNull("DestinatarioCodigoPais");
                nota.DestinatarioPais = row["DestinatarioPais"]?.ToString();
                nota.DestinatarioFone = row["DestinatarioTelefone"]?.ToString();
                nota.DestinatarioISUF = row["DestinatarioISUF"]?.ToString();
                nota.DestinatarioEmail = row["DestinatarioEmail"]?.ToString();
                nota.DestinatarioExportacaoUF = row["DestinatarioExportacaoUF"]?.ToString();
                nota.DestinatarioExportacaoLocalEmbarq = row["DestinatarioExportacaoLocalEmbarq"]?.ToString();
                nota.DestinatarioIdEstrangeiro = row["DestinatarioIdEstrangeiro"]?.ToString();
                nota.DestinatarioExportacaoLocalDespacho = row["DestinatarioExportacaoLocalDespacho"]?.ToString();
                // IndicadorIE, CadastroID and DataCadastro are nullable on the recipient and are
                // kept as null when absent.
                nota.DestinatarioIndicadorIE = IntOrNull("DestinatarioIndicadorIE");
                nota.DestinatarioCadastroID = IntOrNull("DestinatarioCadastroID");
                nota.DestinatarioDataCadastro = DateOrNull("DestinatarioDataCadastro");

                // Totais
                nota.BaseCalculo_ICMS = DecimalOrZero("BaseCalculo_ICMS");
                nota.Valor_ICMS = DecimalOrZero("Valor_ICMS");
                // All totals use DecimalOrZero. A NULL total, or a note without a Totais row,
                // reads as 0 rather than null.
                nota.BaseCalculo_ICMSST = DecimalOrZero("BaseCalculo_ICMSST");
                nota.Valor_ICMSST = DecimalOrZero("Valor_ICMSST");
                // These reread the TotalProdutos and ValorTotal aliases already assigned to
                // TotalProdutos and ValorTotal above.
                nota.Total_Prod_Serv = DecimalOrZero("TotalProdutos");
                nota.Total_NF = DecimalOrZero("ValorTotal");
                nota.Frete = DecimalOrZero("Frete");
                nota.Seguro = DecimalOrZero("Seguro");
                nota.Desconto = DecimalOrZero("Desconto");
                // Valor_II is read from the column selected as tot.II, which has no alias.
                nota.Valor_II = DecimalOrZero("II");
                nota.IPI = DecimalOrZero("IPI");
                nota.PIS = DecimalOrZero("PIS");
                nota.COFINS = DecimalOrZero("COFINS");
                nota.OUTRO = DecimalOrZero("OUTRO");
                // Without a Totais row the GUID becomes Guid.Empty instead of throwing. Guid.Empty
                // here therefore means no totals row, or a totals row with a NULL GUID.
                nota.TotaisGuid = row["TotaisGuid"] == DBNull.Value ? Guid.Empty : (Guid)row["TotaisGuid"];
                nota.TotTrib = DecimalOrZero("TotTrib");
                // The UF destination and sender ICMS totals also default to 0 when the column or
                // the whole totals row is missing.
                nota.TOT_Valor_ICMS_FCP_UF_Destino = DecimalOrZero("TOT_Valor_ICMS_FCP_UF_Destino");
                nota.TOT_Valor_ICMS_UF_Destino = DecimalOrZero("TOT_Valor_ICMS_UF_Destino");
                nota.TOT_Valor_ICMS_UF_Remetente = DecimalOrZero("TOT_Valor_ICMS_UF_Remetente");
                nota.Total_Servico = DecimalOrZero("Total_Servico");
                nota.Base_Calculo_ISSQN = DecimalOrZero("Base_Calculo_ISSQN");
                nota.Valor_ISSQN = DecimalOrZero("Valor_ISSQN");
                nota.Valor_FCP = DecimalOrZero("Valor_FCP");
                nota.Valor_FCP_ST = DecimalOrZero("Valor_FCP_ST");
                nota.Valor_FCP_Ret = DecimalOrZero("Valor_FCP_Ret");
                nota.Valor_IPI_Devolvido = DecimalOrZero("Valor_IPI_Devolvido");
                // The monophasic quantity and value totals keep the same column names on both the
                // SQL and object sides and default to 0 when absent.
                nota.Qtd_Tributada_BC_Mono = DecimalOrZero("Qtd_Tributada_BC_Mono");
                nota.Valor_Tributado_BC_Mono = DecimalOrZero("Valor_Tributado_BC_Mono");
                nota.Qtd_Tributada_BC_Mono_Reten = DecimalOrZero("Qtd_Tributada_BC_Mono_Reten");
                nota.Valor_Tributado_BC_Mono_Reten = DecimalOrZero("Valor_Tributado_BC_Mono_Reten");
                nota.Qtd_Tributada_BC_Mono_Retido = DecimalOrZero("Qtd_Tributada_BC_Mono_Retido");
                nota.Valor_Tributado_BC_Mono_Retido = DecimalOrZero("Valor_Tributado_BC_Mono_Retido");

                // Transporte
                nota.TransporteRazao = row["TransporteRazao"].ToString();
                nota.TransporteCNPJ = row["TransporteCNPJ"].ToString();
                nota.TransporteIE = row["TransporteIE"].ToString();
                nota.TransporteLogradouro = row["TransporteLogradouro"].ToString();
                nota.TransporteMunicipio = row["TransporteMunicipio"].ToString();
                nota.TransporteUF = row["TransporteUF"].ToString();
                // Modalidade is stored as text on the object, whatever its database type, because
                // of the ToString() read.
                nota.TransporteModalidade = row["TransporteModalidade"].ToString();
                nota.TransporteVeiculoPlaca = row["TransporteVeiculoPlaca"].ToString();
                nota.TransporteVeiculoRTNC = row["TransporteVeiculoRTNC"].ToString();
                nota.TransporteVeiculoUF = row["TransporteVeiculoUF"].ToString();
                // The direct cast to long? works only when the column holds a 64-bit integer. An
                // empty ToString() result means NULL and yields null.
                nota.TransporteVolumeQuantidade = row["TransporteVolumeQuantidade"].ToString() == "" ? (long?)null : (long?)row["TransporteVolumeQuantidade"];
                nota.TransporteVolumeEspecie = row["TransporteVolumeEspecie"].ToString();
                nota.TransporteVolumeMarca = row["TransporteVolumeMarca"].ToString();
                nota.TransporteVolumeNumeracao = row["TransporteVolumeNumeracao"].ToString();
                // Net and gross weights read 0 when absent, so a zero weight cannot be told apart
                // from a missing transport row.
                nota.TransporteVolumeLiquido = DecimalOrZero("TransporteVolumeLiquido");
                nota.TransporteVolumeBruto = DecimalOrZero("TransporteVolumeBruto");

                // The returned object is filled entirely from this one row. No other query runs
                // while the note is built.
                return nota;
            }
            // Reached when the query fails, returns no table or returns no rows.
            return null;
        }
    }
}
