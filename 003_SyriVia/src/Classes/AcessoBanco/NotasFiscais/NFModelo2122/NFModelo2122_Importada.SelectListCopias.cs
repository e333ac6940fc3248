/*
 * Reads imported model 21/22 note rows that match one column value, and copies a list of notes
 * with their items into new notes. Both methods use the shared connection _cn: they set the text
 * of its command, add parameters to that command, then call ExecutaSelect, which returns a
 * DataTable and reports success through an ErrorComando passed by reference. The select turns each
 * returned row into a data object. The copy method sorts its input, builds one note insert and one
 * item insert per source note, and places all note inserts before all item inserts. It wraps them
 * in a single TRY/TRANSACTION batch and treats any returned row as success.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {
        /// <summary>
        /// The caller cannot tell apart an error, an empty match or a missing user, because all
        /// three give null. When rows exist, the list holds one object per row, in whatever order
        /// the server returns them, since the query has no ORDER BY.
        /// </summary>
        public List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> SelectListByXYZ(object XYZ)
        {
            // Without a user this returns null instead of querying. Callers get null for both "no
            // user" and "no rows".
            if (_userBO == null)
                return null;

            // string.Format gets no arguments here, so the text is used as written. The value
            // reaches the query only through the @XYZ parameter and is never spliced into the
            // text.
            string sql = string.Format(@"
			SELECT NotaFiscalID, GUID, EmpresaID, ID, IDVSCOMSyncNFe, RazaoSocial, Endereco, Numero, Complemento, Bairro, Cidade, Estado, 
			CEP, CNPJCPF, IERG, DiaVencimento, Modelo, CFOP, Telefone, Email, CodigoConsumidor, TipoAssinante, TipoUtilizacao, 
			DataEmissao, DataPrestacao, NumeroNF, Serie, Observacao, CadastroID, DataCadastro, CanceladoID, Cancelado, DataCancelado, 
			RemessaId_Normal, RemessaId_Substituta, SPEDID_Normal, SPEDID_Substituta, DiscriminacaoServicosNF21, TipoCliente, 
			MunicipioCodIBGE, MunicipioVerificado, CodOperacao, SintegraID_Normal, SintegraID_Substituta, 
			GUIDTorveDor, DICIID_Normal, DICIID_Substituta, SICIID_Normal, SICIID_Substituta, DataPrestacaoFinal
			FROM NFModelo2122_Importada WITH (NOLOCK)  
			WHERE XYZ = @XYZ");

            // Setting CommandText replaces whatever text the shared command held from an earlier
            // call.
            _cn.ComandoSQL.CommandText = sql;

            // This parameter is added to the shared command, so the command object carries it into
            // any later use unless it is cleared there.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

            // ExecutaSelect fills error through the ref argument and returns the rows separately,
            // so both must be checked.
            ErrorComando error = new ErrorComando();
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

            // A failed query, a null table and zero rows all skip the mapping and fall through to
            // the final null.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> list = new List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada>();

                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    // Each row gets its own object, so no two list entries share state.
                    AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada bo = new AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada();

                    // Nullable columns are detected by their empty ToString, because DBNull
                    // converts to "". The columns cast directly must never be NULL, or the cast
                    // throws.
                    bo.NotaFiscalID = long.Parse(dr["NotaFiscalID"].ToString()); 
                    bo.GUID = (Guid?)dr["GUID"];
                    bo.EmpresaID = (int)dr["EmpresaID"];
                    // The null test works because DBNull.ToString() returns "". Otherwise the
                    // value is unboxed as long?, which succeeds only if the column holds a 64-bit
                    // integer. For example, NULL gives null and a stored 42 gives 42.
                    bo.ID = dr["ID"].ToString() == "" ? null : (long?)dr["ID"];
                    bo.IDVSCOMSyncNFe = dr["IDVSCOMSyncNFe"].ToString() == "" ? null : (long?)dr["IDVSCOMSyncNFe"];
                    // Text columns use ToString without a null test, so a NULL here becomes "" in
                    // the object, never null.
                    bo.RazaoSocial = dr["RazaoSocial"].ToString();
                    bo.Endereco = dr["Endereco"].ToString();
                    bo.Numero = dr["Numero"].ToString();
                    bo.Complemento = dr["Complemento"].ToString();
                    bo.Bairro = dr["Bairro"].ToString();
                    bo.Cidade = dr["Cidade"].ToString();
                    bo.Estado = dr["Estado"].ToString();
                    bo.CEP = dr["CEP"].ToString();
                    bo.CNPJCPF = dr["CNPJCPF"].ToString();
                    bo.IERG = dr["IERG"].ToString();
                    bo.DiaVencimento = dr["DiaVencimento"].ToString();
                    bo.Modelo = dr["Modelo"].ToString();
                    bo.CFOP = dr["CFOP"].ToString();
                    bo.Telefone = dr["Telefone"].ToString();
                    bo.Email = dr["Email"].ToString();
                    bo.CodigoConsumidor = dr["CodigoConsumidor"].ToString();
                    bo.TipoAssinante = dr["TipoAssinante"].ToString() == "" ? null : (int?)dr["TipoAssinante"];
                    bo.TipoUtilizacao = dr["TipoUtilizacao"].ToString() == "" ? null : (int?)dr["TipoUtilizacao"];
                    bo.DataEmissao = dr["DataEmissao"].ToString() == "" ? null : (DateTime?)dr["DataEmissao"];
                    bo.DataPrestacao = dr["DataPrestacao"].ToString() == "" ? null : (DateTime?)dr["DataPrestacao"];
                    bo.NumeroNF = dr["NumeroNF"].ToString() == "" ? null : (int?)dr["NumeroNF"];
                    bo.Serie = dr["Serie"].ToString();
                    bo.Observacao = dr["Observacao"].ToString();
                    bo.CadastroID = (int)dr["CadastroID"];
                    bo.DataCadastro = (DateTime)dr["DataCadastro"];
                    bo.CanceladoID = dr["CanceladoID"].ToString() == "" ? null : (int?)dr["CanceladoID"];
                    // This nullable flag uses the same empty-text test, with the value unboxed as
                    // bool? when present.
                    bo.Cancelado = dr["Cancelado"].ToString() == "" ? null : (bool?)dr["Cancelado"];
                    bo.DataCancelado = dr["DataCancelado"].ToString() == "" ? null : (DateTime?)dr["DataCancelado"];
                    bo.RemessaId_Normal = dr["RemessaId_Normal"].ToString() == "" ? null : (int?)dr["RemessaId_Normal"];
                    bo.RemessaId_Substituta = dr["RemessaId_Substituta"].ToString() == "" ? null : (int?)dr["RemessaId_Substituta"];
                    bo.SPEDID_Normal = dr["SPEDID_Normal"].ToString() == "" ? null : (int?)dr["SPEDID_Normal"];
                    bo.SPEDID_Substituta = dr["SPEDID_Substituta"].ToString() == "" ? null : (int?)dr["SPEDID_Substituta"];
                    bo.DiscriminacaoServicosNF21 = dr["DiscriminacaoServicosNF21"].ToString();
                    bo.TipoCliente = dr["TipoCliente"].ToString();
                    bo.MunicipioCodIBGE = dr["MunicipioCodIBGE"].ToString();
                    // Unlike Cancelado, this flag is cast without a null test, so a NULL in this
                    // column throws while mapping.
                    bo.MunicipioVerificado = (bool)dr["MunicipioVerificado"];
                    bo.CodOperacao = dr["CodOperacao"].ToString();
                    bo.SintegraID_Normal = dr["SintegraID_Normal"].ToString() == "" ? null : (int?)dr["SintegraID_Normal"];
                    bo.SintegraID_Substituta = dr["SintegraID_Substituta"].ToString() == "" ? null : (int?)dr["SintegraID_Substituta"];
                    bo.GUIDTorveDor = dr["GUIDTorveDor"].ToString();
                    bo.DICIID_Normal = dr["DICIID_Normal"].ToString() == "" ? null : (int?)dr["DICIID_Normal"];
                    bo.DICIID_Substituta = dr["DICIID_Substituta"].ToString() == "" ? null : (int?)dr["DICIID_Substituta"];
                    bo.SICIID_Normal = dr["SICIID_Normal"].ToString() == "" ? null : (int?)dr["SICIID_Normal"];
                    bo.SICIID_Substituta = dr["SICIID_Substituta"].ToString() == "" ? null : (int?)dr["SICIID_Substituta"];
                    // This is the last mapped column. The list is added to only after every field
                    // of the row is set.
                    bo.DataPrestacaoFinal = dr["DataPrestacaoFinal"].ToString() == "" ? null : (DateTime?)dr["DataPrestacaoFinal"];

                    list.Add(bo);
                }

                // A returned list always holds at least one element.
                return list;
            }

            return null;
        }

        /// <summary>
        /// This copies each listed note and its items into new notes with a new issue date, service
        /// month, note text and number. It returns true only if the whole transaction commits and
        /// returns rows.
        /// </summary>
        public bool CopiasNotasNovo(List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada.NFModelo2122_GUID_Modelo> Ids, DateTime? DataEmissao, int MesPrestacao, int AnoPrestacao, int? EmpresaID, int? CadastroID, bool ZerarNumeroNF2122Mes, int NumeroIncialNF21, string Observacao, string Discriminacao)
        {
            // This is a per-copy template. [linha_nota], [NUMERONF], @NotaFiscalID and @newGUID
            // are replaced as text in the loop, while @Observacao and @Discriminacao stay real
            // parameters. DataEmissao, MesPrestacao, AnoPrestacao and CadastroID are spliced in as
            // text. The service date keeps the source day but takes the new month and year: a
            // source day 15 with MesPrestacao 3 passes '15' and '3' to fn_TratarData. CNPJCPF
            // loses its spaces. Columns left out of the list, such as the cancel and export ids,
            // are not copied.
            string sql = @"    
                SET @linha_nota = [linha_nota];            
                INSERT INTO NFModelo2122_Importada
                       (EmpresaID,ID,IDVSCOMSyncNFe,RazaoSocial,Endereco,Numero,Complemento,Bairro,Cidade,Estado,CEP
                       ,CNPJCPF,IERG,DiaVencimento,Modelo,CFOP,Telefone,Email,CodigoConsumidor,TipoAssinante,TipoUtilizacao
                       ,DataEmissao,DataPrestacao,NumeroNF,Serie,Observacao,DiscriminacaoServicosNF21,CadastroID,
                        TipoCliente,[GUID], MunicipioCodIBGE)
                OUTPUT INSERTED.NotaFiscalID, INSERTED.GUID
                SELECT
	                   EmpresaID,ID,IDVSCOMSyncNFe,RazaoSocial,Endereco,Numero,Complemento,Bairro,Cidade,Estado,CEP
                       ,replace(CNPJCPF, ' ', ''),IERG,DiaVencimento,Modelo,CFOP,Telefone,Email,CodigoConsumidor,TipoAssinante,TipoUtilizacao
                       ,CONVERT(DATETIME,'" + new SqlParameter("", DataEmissao).SqlValue + @"',103), 
                        dbo.fn_TratarData(cast(day(DataPrestacao) as varchar(2)), cast(" + MesPrestacao + @" as varchar(2)), cast(" + AnoPrestacao + @" as varchar(4))),
                        [NUMERONF], Serie, @Observacao" +
                       " ,@Discriminacao" +
                        ", " + CadastroID + @", TipoCliente,'@newGUID', MunicipioCodIBGE
                  FROM NFModelo2122_Importada WITH (NOLOCK)
                  WHERE NotaFiscalID = @NotaFiscalID";

            // The item template finds its new parent by EmpresaID and the new GUID, so it only
            // works after that note's insert has run. It sets @linha_nota back to 0, so a failure
            // from here on is reported as an item line. Descriptions are trimmed and cleaned by
            // the three functions, with 250 passed as the length.
            string sqlitens = @"  
                SET @linha_nota = 0; 
                SET @linha_item = [linha_item];             
                INSERT INTO NFModelo2122_Importada_Itens
	                (NotaFiscalID, ID, IDVSCOMSyncNFe, 
                    Descricao, 
                    ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, AliquotaICMS,
	                ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, AliqValorAproxTribEstaduais, 
	                ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, 
                    GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, 
                    CadastroID, NumeroContrato, QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial,
                    GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia )
                SELECT 
	                (SELECT NotaFiscalID FROM NFModelo2122_Importada WITH (NOLOCK) WHERE EmpresaID = '" + EmpresaID + @"' AND [GUID]= '@newGUID'), ID, IDVSCOMSyncNFe, 
                    dbo.fn_RemoveTwoTab( dbo.fn_GetStringSemEspacos( dbo.fn_TiraEspacosInicialFinal(Descricao), 250) ), 
                    ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, AliquotaICMS,
	                ServIsento, OutrosValores, Desconto, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, AliqValorAproxTribEstaduais, 
	                ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, 
                    GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada, 
                    " + CadastroID + @", NumeroContrato, QtdeFaturada, TarifaAplicada, AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial,
                    GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia
                FROM NFModelo2122_Importada_Itens WITH (NOLOCK)
                WHERE NotaFiscalID = @NotaFiscalID";

            // Numbering starts at 1 because the CATCH block reads 0 as "no statement of this kind
            // started".
            int sequencialCopia = 1;
            // Sorting by source GUID fixes the order of the copies, so the number reported in an
            // error message and the order of note numbering follow GUID order, not the caller's
            // list order.
            Ids.Sort((x, y) => string.Compare(x.GUID, y.GUID));
            // The outer builder holds the TRY/TRANSACTION wrapper. Note and item statements are
            // collected separately so they can be joined in the required order.
            StringBuilder sb = new StringBuilder();
            StringBuilder sbNota = new StringBuilder();
            StringBuilder sbItens = new StringBuilder();

            sb.Append(" BEGIN TRY ");
            sb.Append(" BEGIN TRANSACTION _COPIAR_NOTAS ");
            // The two counters live in the batch so the CATCH block can tell which copy failed.
            // The counter of the last statement that started still holds its value when an error
            // is raised.
            sb.Append("DECLARE @linha_nota INT = 0, @linha_item INT = 0 ");
            // Each pass appends one note insert and one item insert for a source note.
            foreach (var itens in Ids)
            {
                // A fresh uppercase GUID marks each new note, so the item insert can find the note
                // it must point to by EmpresaID and GUID.
                string newGUID = Guid.NewGuid().ToString().ToUpper();
                // Single quotes are doubled because these values are placed inside SQL string
                // literals. For example, O'X becomes O''X.
                string guidOrigem = (itens.GUID ?? "").Replace("'", "''");
                string modelo = (itens.Modelo ?? "").Replace("'", "''");
                // numNota holds SQL text, not a number. It replaces [NUMERONF] and is evaluated
                // when each INSERT runs, so copies later in the batch count the copies before
                // them. With the monthly reset, only notes of the same company and model issued in
                // the month and year of DataEmissao count. An empty month starts at
                // NumeroIncialNF21, for example 1, and the next copies get 2, then 3.
                string numNota = "";
                // Without the monthly reset, the number continues from the highest existing
                // NumeroNF for this company and model, plus one. If the company and model have no
                // notes at all, NumeroIncialNF21 is used.
                if (!ZerarNumeroNF2122Mes)
                    numNota = String.Format(@"
                        (
                        CASE WHEN EXISTS (SELECT TOP (1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                            FROM NFModelo2122_Importada WITH (NOLOCK)
                            WHERE EmpresaID = "+ EmpresaID + @" and Modelo = '" + modelo + @"'
                            GROUP BY NumeroNF
                            ORDER BY NumeroNF DESC)
                        THEN
                            (SELECT NumeroNF FROM(SELECT        TOP(1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                                                    FROM            NFModelo2122_Importada
                                                    WHERE EmpresaID = " + EmpresaID + @" and Modelo = '" + modelo + @"'
                                                    GROUP BY NumeroNF
                                                    ORDER BY NumeroNF DESC)  AS T)
                        ELSE
                         (SELECT "+ NumeroIncialNF21 + @")
                        END
                        )
                    ");
                else
                    numNota = string.Format(@"
                        (
                            SELECT        CASE   
	                                          WHEN MAX(NumeroNF) is null THEN " + NumeroIncialNF21 + @"   
	                                          WHEN MAX(NumeroNF) is not null THEN ISNULL(MAX(NumeroNF),0) + 1    
	                                       END AS NumeroNF
                            FROM            NFModelo2122_Importada WITH (NOLOCK)
                            WHERE   EmpresaID =  " + EmpresaID + @" and Modelo = '" + modelo + @"' and
	                                YEAR(DataEmissao) = YEAR(CONVERT(DATETIME,'" + new SqlParameter("", DataEmissao).SqlValue + "',103)) And MONTH(DataEmissao) = MONTH(CONVERT(DATETIME,'" + new SqlParameter("", DataEmissao).SqlValue + @"',103))                   
                        )");

                // Replace is plain text substitution, so each placeholder must appear in the
                // template exactly as written. "@newGUID" sits inside quotes and becomes a literal
                // GUID, not a parameter.
                sbNota.Append(sql.Replace("[NUMERONF]", numNota)
                                 .Replace("@NotaFiscalID", "(SELECT NotaFiscalID FROM NFModelo2122_Importada WITH (NOLOCK) WHERE [GUID] = '" + guidOrigem + "')")
                                 .Replace("@newGUID", newGUID)
                                 .Replace("[linha_nota]", sequencialCopia.ToString()));

                // The item insert reads items of the same source note by its GUID and receives the
                // same new GUID and copy number as the note insert above.
                sbItens.Append(sqlitens.Replace("@NotaFiscalID", "(SELECT NotaFiscalID FROM NFModelo2122_Importada WITH (NOLOCK) WHERE [GUID] = '" + guidOrigem + "')")
                                       .Replace("@newGUID", newGUID)
                                       .Replace("[linha_item]", sequencialCopia.ToString()));
                // The counter advances after both templates are filled, so a note and its items
                // share one number.
                sequencialCopia++;
            }
            // All note inserts come before all item inserts. This puts every parent row in place
            // before any item subquery searches for it by GUID.
            sb.Append(string.Format("{0}{1}", sbNota.ToString(), sbItens.ToString()));

            // The commit sits inside TRY, so it runs only if every insert succeeded.
            sb.Append(" COMMIT TRANSACTION _COPIAR_NOTAS; ");
            sb.Append(" END TRY ");
            sb.Append(" BEGIN CATCH ");
            // Any error undoes every copy in the batch, so partial copies are not kept.
            sb.Append(" ROLLBACK TRANSACTION _COPIAR_NOTAS; ");
            // The message starts empty, so a counter that is 0 adds nothing to it.
            sb.Append(" DECLARE @msg_custom_erro NVARCHAR(500) = ''; ");
            // The message is built from whichever counter is nonzero and then re-raised as error
            // 99999, so the caller sees which note or item line failed.
            sb.Append(" SELECT @msg_custom_erro = CASE @linha_nota WHEN 0 THEN '' ELSE 'ERRO DE NOTA NA LINHA '+CAST(@linha_nota as varchar)+'<br/> Erro: ' + ERROR_MESSAGE()END +''+ CASE @linha_item WHEN 0 THEN '' ELSE 'ERRO DE ITEM NA LINHA '+CAST(@linha_item as varchar)+'<br/> Erro: ' + ERROR_MESSAGE() END; ");
            // Re-raising makes the command fail on the client side. For example, a failure in the
            // second note insert leaves @linha_nota = 2 and @linha_item = 0, giving 'ERRO DE NOTA
            // NA LINHA 2<br/> Erro: ' followed by the server message.
            sb.Append(" THROW 99999, @msg_custom_erro  , 1; ");
            sb.Append(" END CATCH ");
            // The whole batch becomes the text of the shared command and replaces any earlier
            // text.
            _cn.ComandoSQL.CommandText = sb.ToString();
            // A null note text or description is sent as DBNull so the parameter still carries a
            // value.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Observacao", (object)Observacao ?? DBNull.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Discriminacao", (object)Discriminacao ?? DBNull.Value));

            // This is a long timeout because the whole batch of copies runs as one command.
            _cn.ComandoSQL.CommandTimeout = 1200;
            // The class field _notaFiscalID is reset here, and this method does not set it from
            // the output rows.
            _notaFiscalID = 0;
            ErrorComando error = new ErrorComando();
            // The batch runs as a select, so the OUTPUT rows of the note inserts come back in dt.
            System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

            // This returns true only when the batch returns rows. The OUTPUT clause of the note
            // inserts produces those rows, so an empty Ids list yields false.
            if (error.Success && dt != null && dt.Rows.Count > 0)
            {
                // Success means at least one note insert returned its id and no error reached the
                // client.
                return true;
            }

            // A raised error, a null table and an empty list of ids all end here.
            return false;
        }
    }
}
