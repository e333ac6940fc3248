/*
 * Builds a fresh invoice header model from a single DataRow, copying issuer, recipient, carrier
 * and tax-total columns into the matching properties. The method is static, keeps no state between
 * calls and needs no call order; it reads the row only and returns a new object each time. Every
 * column is read by name, so the row's table must supply all of them except the import-total flag,
 * which is the only column checked for presence.
 */
using System;
using System.Data;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565
    {
        /// <summary>
        /// Any column missing from the row's table makes the DataRow indexer throw
        /// ArgumentException, aborting the whole mapping. No partially filled model is returned.
        /// </summary>
        internal static Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 MapHeader55PrintRow(DataRow row)
        {
            // String fields go through ToString, so a DBNull value becomes an empty string rather
            // than null. Integer fields such as Numero, Serie and EmpresaID are parsed from text,
            // so any numeric column type with integer text works: an Int32 value 12345 becomes
            // "12345" and then 12345. A DBNull there yields "", which int.Parse rejects with
            // FormatException. DataEmissao is parsed with the current culture. TipoAmbiente, GUID,
            // Enviada, ComErro and Cancelado are unboxed directly, so the column must hold exactly
            // Int32, Guid or Boolean and must not be DBNull. Otherwise InvalidCastException is
            // thrown. The two nullable fields test for empty text first, which catches DBNull, and
            // then unbox, so DataSaidaOuEntrada must hold a DateTime and
            // TransporteVolumeQuantidade an Int64. PreservarTotalNFImportacao is false when its
            // column is absent or null, and Convert.ToBoolean handles the rest. Each monetary and
            // weight field is read through GetDecimalOrDefault with 0M passed as the fallback.
            var model = new Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565
            {
                PreservarTotalNFImportacao = row.Table.Columns.Contains("PreservarTotalNFImportacao")
                                             && row["PreservarTotalNFImportacao"] != DBNull.Value
                                             && Convert.ToBoolean(row["PreservarTotalNFImportacao"]),
                GUID = (Guid)row["GUID"],
                NotaFiscalID = long.Parse(row["NotaFiscalID"].ToString()),
                EmpresaID = int.Parse(row["EmpresaID"].ToString()),
                TipoAmbiente = (int)row["TipoAmbiente"],
                Chave = row["Chave"].ToString(),

                NaturezaOperacao = row["NaturezaOperacao"].ToString(),
                NumeroProtocolo = row["NumeroProtocolo"].ToString(),
                Numero = int.Parse(row["Numero"].ToString()),
                Modelo = int.Parse(row["Modelo"].ToString()),
                Serie = int.Parse(row["Serie"].ToString()),
                DataEmissao = DateTime.Parse(row["DataEmissao"].ToString()),
                DataSaidaOuEntrada = row["DataSaidaOuEntrada"].ToString() == ""
                    ? null
                    : (DateTime?)row["DataSaidaOuEntrada"],

                Tipo = int.Parse(row["Tipo"].ToString()),
                Finalidade = int.Parse(row["Finalidade"].ToString()),
                Info_Fisco = row["Info_Fisco"].ToString(),
                Info_ContribuINTe = row["Info_ContribuINTe"].ToString(),
                Enviada = (bool)row["Enviada"],
                ComErro = (bool)row["ComErro"],
                Cancelado = (bool)row["Cancelado"],

                EmitenteRazao = row["EmitenteRazao"].ToString(),
                EmitenteCNPJ = row["EmitenteCNPJ"].ToString(),
                EmitenteIE = row["EmitenteIE"].ToString(),
                EmitenteIM = row["EmitenteIM"].ToString(),
                EmitenteLogradouro = row["EmitenteLogradouro"].ToString(),
                EmitenteNumero = row["EmitenteNumero"].ToString(),
                EmitenteComplemento = row["EmitenteComplemento"].ToString(),
                EmitenteBairro = row["EmitenteBairro"].ToString(),
                EmitenteMunicipio = row["EmitenteMunicipio"].ToString(),
                EmitenteUF = row["EmitenteUF"].ToString(),
                EmitenteCEP = row["EmitenteCEP"].ToString(),
                EmitenteFone = row["EmitenteFone"].ToString(),

                DestinatarioRazao = row["DestinatarioRazao"].ToString(),
                DestinatarioCNPJ = row["DestinatarioCNPJ"].ToString(),
                DestinatarioIE = row["DestinatarioIE"].ToString(),
                DestinatarioLogradouro = row["DestinatarioLogradouro"].ToString(),
                DestinatarioNumero = row["DestinatarioNumero"].ToString(),
                DestinatarioComplemento = row["DestinatarioComplemento"].ToString(),
                DestinatarioBairro = row["DestinatarioBairro"].ToString(),
                DestinatarioMunicipio = row["DestinatarioMunicipio"].ToString(),
                DestinatarioUF = row["DestinatarioUF"].ToString(),
                DestinatarioCEP = row["DestinatarioCEP"].ToString(),
                DestinatarioFone = row["DestinatarioFone"].ToString(),
                DestinatarioEmail = row["DestinatarioEmail"].ToString(),

                TransporteRazao = row["TransporteRazao"].ToString(),
                TransporteCNPJ = row["TransporteCNPJ"].ToString(),
                TransporteIE = row["TransporteIE"].ToString(),
                TransporteLogradouro = row["TransporteLogradouro"].ToString(),
                TransporteMunicipio = row["TransporteMunicipio"].ToString(),
                TransporteUF = row["TransporteUF"].ToString(),
                TransporteModalidade = row["TransporteModalidade"].ToString(),
                TransporteVeiculoPlaca = row["TransporteVeiculoPlaca"].ToString(),
                TransporteVeiculoRTNC = row["TransporteVeiculoRTNC"].ToString(),
                TransporteVeiculoUF = row["TransporteVeiculoUF"].ToString(),
                TransporteVolumeQuantidade = row["TransporteVolumeQuantidade"].ToString() == ""
                    ? null
                    : (long?)row["TransporteVolumeQuantidade"],
                TransporteVolumeEspecie = row["TransporteVolumeEspecie"].ToString(),
                TransporteVolumeMarca = row["TransporteVolumeMarca"].ToString(),
                TransporteVolumeNumeracao = row["TransporteVolumeNumeracao"].ToString(),
                TransporteVolumeLiquido = GetDecimalOrDefault(row, "TransporteVolumeLiquido", 0M),
                TransporteVolumeBruto = GetDecimalOrDefault(row, "TransporteVolumeBruto", 0M),

                BaseCalculo_ICMS = GetDecimalOrDefault(row, "BaseCalculo_ICMS", 0M),
                Valor_ICMS = GetDecimalOrDefault(row, "Valor_ICMS", 0M),
                BaseCalculo_ICMSST = GetDecimalOrDefault(row, "BaseCalculo_ICMSST", 0M),
                Valor_ICMSST = GetDecimalOrDefault(row, "Valor_ICMSST", 0M),
                Total_Prod_Serv = GetDecimalOrDefault(row, "Total_Prod_Serv", 0M),
                Frete = GetDecimalOrDefault(row, "Frete", 0M),
                Seguro = GetDecimalOrDefault(row, "Seguro", 0M),
                Desconto = GetDecimalOrDefault(row, "Desconto", 0M),
                OUTRO = GetDecimalOrDefault(row, "OUTRO", 0M),
                IPI = GetDecimalOrDefault(row, "IPI", 0M),
                TotTrib = GetDecimalOrDefault(row, "TotTrib", 0M),
                Total_NF = GetDecimalOrDefault(row, "Total_NF", 0M),
                Valor_FCP_ST = GetDecimalOrDefault(row, "Valor_FCP_ST", 0M),
                Valor_IPI_Devolvido = GetDecimalOrDefault(row, "Valor_IPI_Devolvido", 0M),
                Total_Servico = GetDecimalOrDefault(row, "Total_Servico", 0M),
                Base_Calculo_ISSQN = GetDecimalOrDefault(row, "Base_Calculo_ISSQN", 0M),
                Valor_ISSQN = GetDecimalOrDefault(row, "Valor_ISSQN", 0M)
            };

            // The model is handed back with only the header fields set here. Any property not
            // listed in the initializer keeps its type's default value.
            return model;
        }
    }
}
