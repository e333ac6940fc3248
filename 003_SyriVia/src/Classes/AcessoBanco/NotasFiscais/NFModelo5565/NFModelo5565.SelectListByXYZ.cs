/*
 * Runs a SELECT on the NFModelo5565 table filtered by XYZ through the shared command object in _cn
 * and maps each returned row into a new data-access object of the same name. The column list
 * splices in a fragment from GetGuidTorveDorSelect(null), which must supply the GUIDTorveDor
 * column read later. Null is returned for a missing user, a failed query or zero rows alike.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565 {
	public partial class NFModelo5565 {
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> SelectListByXYZ(object XYZ) {
            // The user check comes first, so without a user the connection is never touched and
            // the caller gets null.
            if (_userBO == null) {
                return null;
            }
            // WITH (NOLOCK) makes SQL Server read the table without taking shared locks.
            string sSQL = @"
				SELECT NotaFiscalID, GUID, EmpresaID, TipoAmbiente, NaturezaOperacao, FormaPagamento, 
				Modelo, Serie, Numero, DataEmissao, DataSaidaOuEntrada, Tipo, Finalidade, ConsumidorFinal, 
				PresencaComprador, Info_Fisco, Info_ContribuINTe, Enviada, ComErro, Data_Contingencia, Just_Contingencia, 
				CadastroID, DataCadastro, Cancelar, Cancelado, CanceladoID, DataCancelado, MotivoCancelamento,
				" + GetGuidTorveDorSelect(null) + @", CNPJIntermediador, NomeUsuarioPerfilIntermediador, Intermediador
				FROM NFModelo5565 WITH (NOLOCK)
				WHERE XYZ = @XYZ";

            _cn.ComandoSQL.CommandText = sSQL;
            // XYZ is passed as an object, so the SqlParameter infers its SQL type from the runtime
            // value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            ErrorComando err = new ErrorComando();
            // err is passed by ref so ExecutaSelect can report success or failure on it alongside
            // the returned table.
            DataTable dt = _cn.ExecutaSelect(ref err);

            // A successful query with no rows returns null rather than an empty list, so callers
            // must check for null.
            if (err.Success && dt != null && dt.Rows.Count > 0) {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565> list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565>();
                foreach (DataRow dr in dt.Rows) {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565();

                    // The ID goes through its text form, so a stored 1234 becomes "1234" and then
                    // parses to 1234.
                    obj.NotaFiscalID = long.Parse(dr["NotaFiscalID"].ToString());
                    obj.GUID = (Guid)dr["GUID"];
                    // Direct casts need the exact column type and a non-NULL value; a DBNull here
                    // throws InvalidCastException.
                    obj.EmpresaID = (int)dr["EmpresaID"];
                    obj.TipoAmbiente = (int)dr["TipoAmbiente"];
                    // String columns use ToString, so a NULL value becomes an empty string rather
                    // than null.
                    obj.NaturezaOperacao = dr["NaturezaOperacao"].ToString();
                    obj.FormaPagamento = (int)dr["FormaPagamento"];
                    obj.Modelo = (int)dr["Modelo"];
                    obj.Serie = (int)dr["Serie"];
                    obj.Numero = (int)dr["Numero"];
                    obj.DataEmissao = (DateTime)dr["DataEmissao"];
                    // DBNull.ToString() returns "", so this test detects a NULL column; a NULL
                    // DataSaidaOuEntrada becomes null instead of failing the cast.
                    obj.DataSaidaOuEntrada = dr["DataSaidaOuEntrada"].ToString() == "" ? null : (DateTime?)dr["DataSaidaOuEntrada"];
                    obj.Tipo = dr["Tipo"].ToString() == "" ? null : (int?)dr["Tipo"];
                    obj.Finalidade = (int)dr["Finalidade"];
                    obj.ConsumidorFinal = (bool)dr["ConsumidorFinal"];
                    obj.PresencaComprador = (int)dr["PresencaComprador"];
                    obj.Info_Fisco = dr["Info_Fisco"].ToString();
                    obj.Info_ContribuINTe = dr["Info_ContribuINTe"].ToString();
                    obj.Enviada = (bool)dr["Enviada"];
                    obj.ComErro = (bool)dr["ComErro"];
                    obj.Data_Contingencia = dr["Data_Contingencia"].ToString() == "" ? null : (DateTime?)dr["Data_Contingencia"];
                    obj.Just_Contingencia = dr["Just_Contingencia"].ToString();
                    obj.CadastroID = (int)dr["CadastroID"];
                    obj.DataCadastro = (DateTime)dr["DataCadastro"];
                    obj.Cancelar = (bool)dr["Cancelar"];
                    obj.Cancelado = dr["Cancelado"].ToString() == "" ? null : (bool?)dr["Cancelado"];
                    obj.CanceladoID = dr["CanceladoID"].ToString() == "" ? null : (int?)dr["CanceladoID"];
                    obj.DataCancelado = dr["DataCancelado"].ToString() == "" ? null : (DateTime?)dr["DataCancelado"];
                    obj.MotivoCancelamento = dr["MotivoCancelamento"].ToString();
                    // This column comes from the fragment built by GetGuidTorveDorSelect, so that
                    // fragment must expose a column named GUIDTorveDor or this lookup throws.
                    obj.GUIDTorveDor = dr["GUIDTorveDor"].ToString();
                    obj.CNPJIntermediador = dr["CNPJIntermediador"].ToString();
                    obj.NomeUsuarioPerfilIntermediador = dr["NomeUsuarioPerfilIntermediador"].ToString();
                    obj.Intermediador = (bool)dr["Intermediador"];

                    list.Add(obj);
                }
                return list;
            }
            return null;
        }
    }
}
