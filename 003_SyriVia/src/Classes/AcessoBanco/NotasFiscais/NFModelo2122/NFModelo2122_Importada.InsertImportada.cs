/*
 * Builds one T-SQL batch that inserts imported NFModelo2122_Importada notes and their
 * NFModelo2122_Importada_Itens rows, runs it through _cn and returns the resulting ErrorComando.
 * The next NumeroNF for each note is computed inside that note's own INSERT by a subquery chosen
 * from the flags. Each note's Observacao gets approximate tax text summed from its items. Every
 * note INSERT is placed before every item INSERT, and items find their parent NotaFiscalID by
 * company and GUID. The inserts run in a transaction that is retried up to three times on error;
 * afterwards each model is checked for repeated numbers from the last day and renumbered by a
 * stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    /// <summary>
    /// Classe responsavel por todos os comandos SQL referente a tabela NFModelo2122_Importada.
    /// </summary>
    public partial class NFModelo2122_Importada
    {

        #region   FUNÇÕES

        #region Insert

        /// <summary>
        /// Metodo reponsável por adicionar novo registro ao banco de dados.
        /// </summary>
        /// <returns>Retorna um Objeto tipo ErrorComando.</returns>
        public ErrorComando InsertImportada(List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada> nfs, List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> nf_Itens, bool importada, bool ZerarNumeroNF2122Mes, int NumeroIncialNF21, bool ZerarNumeroNF21Serie)
        {
            // Without _userBO nothing is built or run, and the method returns the failure result
            // at the end.
            if (_userBO != null)
            {

                #region  Sql Case Numero Nota Fiscal

                var sqlCase = "";
                // Without a monthly reset, the next NumeroNF is the highest existing NumeroNF for
                // the company and model plus one, or NumeroIncialNF21 when no row exists.
                // ZerarNumeroNF21Serie adds a Serie filter so each series counts on its own.
                // Example: a highest number of 57 gives 58, and no rows with NumeroIncialNF21 = 1
                // gives 1.
                if (!ZerarNumeroNF2122Mes)
                {
                    // @EmpresaID, @Modelo, @Serie and @DataEmissao here are not SQL parameters but
                    // text markers, replaced per note by plain string replacement. The quotes
                    // around '@Modelo' and '@Serie' become the quotes of the resulting literals.
                    sqlCase = $@"
                        (
                        CASE WHEN EXISTS (SELECT TOP (1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                            FROM            NFModelo2122_Importada
                            WHERE EmpresaID = @EmpresaID and Modelo = '@Modelo' { (ZerarNumeroNF21Serie ? " and Serie = '@Serie' " : " ")}
                            GROUP BY NumeroNF
                            ORDER BY NumeroNF DESC)
                        THEN
                            (SELECT NumeroNF FROM  (SELECT        TOP (1) MAX(NotaFiscalID) AS NotaFiscalID, NumeroNF + 1 AS NumeroNF
                                                    FROM            NFModelo2122_Importada
                                                    WHERE EmpresaID = @EmpresaID and Modelo = '@Modelo' { (ZerarNumeroNF21Serie ? " and Serie = '@Serie' " : " ")}
                                                    GROUP BY NumeroNF
                                                    ORDER BY NumeroNF DESC)  AS T)
                        ELSE
                         (SELECT {NumeroIncialNF21.ToString()})
                        END 
                        )
                    ";
                }
                else
                {
                    // With a monthly reset, only rows whose DataEmissao falls in the same year and
                    // month as the note are counted. The first note of a month therefore gets
                    // NumeroIncialNF21, and later notes get MAX + 1.
                    sqlCase = $@"
                        (
                            SELECT        CASE   
									          WHEN MAX(NumeroNF) is null THEN {NumeroIncialNF21.ToString()}   
									          WHEN MAX(NumeroNF) is not null THEN ISNULL(MAX(NumeroNF),0) + 1    
								           END AS NumeroNF
                            FROM            NFModelo2122_Importada
                            WHERE   EmpresaID = @EmpresaID and Modelo = '@Modelo' and
	                                YEAR(DataEmissao) = YEAR('@DataEmissao') And MONTH(DataEmissao) = MONTH('@DataEmissao') { (ZerarNumeroNF21Serie ? " and Serie = '@Serie' " : " ")}                
                        )"
                        ;
                }
                #endregion

                #region Processo de INSERT

                // CommandText holds the whole batch. Note and item INSERTs are gathered separately
                // so the same text can be written twice: once for the first attempt and again for
                // the retry inside the CATCH.
                var CommandText = new StringBuilder();
                var CommandTextNota = new StringBuilder();
                var CommandTextNotaItem = new StringBuilder();

                var modelos = new List<string>();

                // @Max counts failed retries in the CATCH loop. @linha_nota and @linha_item keep
                // the 1-based position of the note being processed, for the final error message.
                CommandText.Append(" Declare @Max int = 0; ");
                CommandText.Append(" BEGIN TRY ");
                CommandText.Append(" BEGIN TRANSACTION _INSERIR_NOTAS ");
                CommandText.Append(" DECLARE @linha_nota INT = 0, @linha_item INT = 0 ");

                // Each INSERT evaluates its number subquery when it runs, so later notes in the
                // batch see the rows inserted before them. Example: with a highest existing number
                // of 10, three notes for the same company and model receive 11, 12 and 13.
                for (int i = 0; i < nfs.Count; i++)
                {
                    #region MyRegion

                    var MensAprox = new StringBuilder();
                    // The text starts with a line holding only a space, which separates the tax
                    // lines from the note's own Observacao.
                    MensAprox.AppendLine($@" ");

                    // A tax line is added only when that tax, summed over the items whose ID
                    // matches the note, is above zero. The rate shown is the first matching item's
                    // rate, not an average. Both numbers use #,##0.#0, which always prints two
                    // decimals, so 0.5 prints as 0.50.
                    if (nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribFederais) > 0)
                    {
                        MensAprox.AppendLine($@"Valor Aproximado dos Tributos Federal R$ {nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribFederais).ToString("#,##0.#0")} ({nf_Itens.Where(item => item.ID == nfs[i].ID).Select(item => item.AliqValorAproxTribFederais).FirstOrDefault().ToString("#,##0.#0")}%) Fonte: IBPT");
                    }

                    // Same rule for the state tax.
                    if (nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribEstaduais) > 0)
                    {
                        MensAprox.AppendLine($@"Valor Aproximado dos Tributos Estadual R$ {nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribEstaduais).ToString("#,##0.#0")} ({nf_Itens.Where(item => item.ID == nfs[i].ID).Select(item => item.AliqValorAproxTribEstaduais).FirstOrDefault().ToString("#,##0.#0")}%) Fonte: IBPT");
                    }

                    // Same rule for the municipal tax.
                    if (nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribMunicipais) > 0)
                    {
                        MensAprox.AppendLine($@"Valor Aproximado dos Tributos Municipal R$ {nf_Itens.Where(item => item.ID == nfs[i].ID).Sum(item => item.ValorAproxTribMunicipais).ToString("#,##0.#0")} ({nf_Itens.Where(item => item.ID == nfs[i].ID).Select(item => item.AliqValorAproxTribMunicipais).FirstOrDefault().ToString("#,##0.#0")}%) Fonte: IBPT");
                    }
                    #endregion ///////////////////////////////////////////////////////////////////////////////////////////

                    // Each distinct Modelo is kept once, for the duplicate-number check that runs
                    // after the transaction.
                    if (!modelos.Contains(nfs[i].Modelo))
                    {
                        modelos.Add(nfs[i].Modelo);
                    }

                    // DataEmissao goes through ToString and DateTime.Parse, so it must round-trip
                    // under the current culture. It becomes yyyy-MM-dd text, which only the
                    // monthly subquery reads, through YEAR and MONTH.
                    var sql_case_update = sqlCase
                        .Replace("@EmpresaID", nfs[i].EmpresaID.ToString())
                        .Replace("@Modelo", TextoSql(nfs[i].Modelo))
                        .Replace("@Serie", TextoSql(nfs[i].Serie))
                        .Replace("@DataEmissao", DateTime.Parse(nfs[i].DataEmissao.ToString()).ToString("yyyy-MM-dd"));

                    // @linha_nota is set before the INSERT so a failure can be traced to row i + 1
                    // of the master file. Fields with a direct Replace throw
                    // NullReferenceException when null, while TextoSql turns null into an empty
                    // literal. Spaces are removed from CNPJCPF in SQL, and MunicipioVerificado is
                    // always 0. Both dates use CONVERT style 103, which reads day/month/year text,
                    // so SqlValue.ToString must produce that order.
                    CommandTextNota.Append($@"
                    SET @linha_nota = {i + 1}
                    INSERT INTO NFModelo2122_Importada
                           (EmpresaID,ID,IDVSCOMSyncNFe,RazaoSocial,Endereco,Numero,Complemento,Bairro,Cidade,Estado,CEP
                           ,CNPJCPF,IERG,DiaVencimento,Modelo,CFOP,Telefone,Email,CodigoConsumidor,TipoAssinante,TipoUtilizacao
                           ,DataEmissao,DataPrestacao,NumeroNF,Serie,Observacao,DiscriminacaoServicosNF21,CadastroID, 
                            TipoCliente, MunicipioVerificado, [GUID],CodOperacao, MunicipioCodIBGE)
                    VALUES
	                       ({nfs[i].EmpresaID},{nfs[i].ID},{nfs[i].IDVSCOMSyncNFe},'{nfs[i].RazaoSocial.Replace("'", "''")}','{nfs[i].Endereco.Replace("'", "''")}','{nfs[i].Numero.Replace("'", "''")}','{nfs[i].Complemento.Replace("'", "''")}'
                            ,'{nfs[i].Bairro.Replace("'", "''")}','{nfs[i].Cidade.Replace("'", "''")}','{TextoSql(nfs[i].Estado)}','{TextoSql(nfs[i].CEP)}',replace('{TextoSql(nfs[i].CNPJCPF)}',' ',''),'{TextoSql(nfs[i].IERG)}','{TextoSql(nfs[i].DiaVencimento)}'
                            ,'{TextoSql(nfs[i].Modelo)}','{TextoSql(nfs[i].CFOP)}','{TextoSql(nfs[i].Telefone)}','{TextoSql(nfs[i].Email)}','{TextoSql(nfs[i].CodigoConsumidor)}',{nfs[i].TipoAssinante}
                            ,{nfs[i].TipoUtilizacao},CONVERT(DATETIME,'{TextoSql(new SqlParameter("", nfs[i].DataEmissao).SqlValue.ToString())}', 103),CONVERT(DATETIME,'{TextoSql(new SqlParameter("", nfs[i].DataPrestacao).SqlValue.ToString())}', 103),{sql_case_update},'{TextoSql(nfs[i].Serie)}','{nfs[i].Observacao.Replace("'", "''")} {MensAprox.ToString()}'
                            ,'{nfs[i].DiscriminacaoServicosNF21.Replace("'", "''")}',{nfs[i].CadastroID}, '{TextoSql(nfs[i].TipoCliente)}',{0}, '{TextoSql(nfs[i].GUID.ToString())}','{TextoSql(nfs[i].CodOperacao)}','{TextoSql(nfs[i].MunicipioCodIBGE)}')
                    ");

                    // An item belongs to a note when its ID equals the note's ID. A note with no
                    // matching items gets no item rows and no tax text.
                    foreach (var item in nf_Itens.Where(item => item.ID == nfs[i].ID).ToList())
                    {
                        //Envia padrão 000
                        string cst = string.IsNullOrEmpty(item.CST) ? "000" : item.CST;

                        // NotaFiscalID is looked up by EmpresaID and GUID, so the note must
                        // already exist and its GUID must match a single row. That is why every
                        // note INSERT comes before every item INSERT. @linha_item holds the note's
                        // position, not the item's. @linha_nota is reset to 0 so an item failure
                        // is reported only against the detail file.
                        CommandTextNotaItem.Append($@"
                        SET @linha_nota = 0
                        SET @linha_item = {i + 1}
                        INSERT INTO NFModelo2122_Importada_Itens
	                    (NotaFiscalID, ID, IDVSCOMSyncNFe, Descricao, CST, ValorUnit, BaseCalculo, ICMS, ReducaoBC, Unidade, QtdeContratada, QtdeFornecida, AliquotaICMS,
	                    ServIsento, OutrosValores, Desconto, DescontoIncondicional, ValorAproxTribFederais, AliqValorAproxTribFederais, ValorAproxTribEstaduais, AliqValorAproxTribEstaduais, 
	                    ValorAproxTribMunicipais, AliqValorAproxTribMunicipais, CodigoClassificacao, CadastroID, GrupoSiciBanda, GrupoSiciTecnologia, QtdeSiciBanda, QtdeSiciBandaDedicada,
                        NumeroContrato, QtdeFaturada, TarifaAplicada, BaseCalculoPISPASEP, AliquotaPISPASEP, PISPASEP, AliquotaCOFINS, COFINS, TipoIsencao, IndicadorDescontoJudicial, 
                        GrupoDiciTipoProduto, GrupoDiciMeioAcesso, GrupoDiciTipoAtendimento, GrupoDiciTipoTecnologia)
                    VALUES
	                    ((SELECT NotaFiscalID FROM NFModelo2122_Importada WITH (NOLOCK) WHERE EmpresaID = '{nfs[i].EmpresaID}' AND [GUID]= '{TextoSql(nfs[i].GUID.ToString())}'),{item.ID}
                        ,{item.IDVSCOMSyncNFe}, LTrim(RTrim('{Utils.RemoveTwoTab(Utils.GetString(Utils.TiraEspacosInicialFinal(item.Descricao.Replace("'", "''")), 255))}'))
                        ,'{TextoSql(cst)}',{new SqlParameter("", item.ValorUnit).SqlValue},{new SqlParameter("", item.BaseCalculo).SqlValue}, {new SqlParameter("", item.ICMS).SqlValue},{new SqlParameter("", item.ReducaoBC).SqlValue}, '{TextoSql(item.Unidade)}'
                        ,{new SqlParameter("", item.QtdeContratada).SqlValue},{new SqlParameter("", item.QtdeFornecida).SqlValue}, {new SqlParameter("", item.AliquotaICMS).SqlValue}, {new SqlParameter("", item.ServIsento).SqlValue},{new SqlParameter("", item.OutrosValores).SqlValue}
                        ,{new SqlParameter("", item.Desconto).SqlValue},{new SqlParameter("", item.DescontoIncondicional).SqlValue},{new SqlParameter("", item.ValorAproxTribFederais).SqlValue},{new SqlParameter("", item.AliqValorAproxTribFederais).SqlValue},{new SqlParameter("", item.ValorAproxTribEstaduais).SqlValue}
                        ,{new SqlParameter("", item.AliqValorAproxTribEstaduais).SqlValue},{new SqlParameter("", item.ValorAproxTribMunicipais).SqlValue},{new SqlParameter("", item.AliqValorAproxTribMunicipais).SqlValue},'{TextoSql(item.CodigoClassificacao.ToString())}'
                        ,{item.CadastroID},{item.GrupoSiciBanda},{item.GrupoSiciTecnologia},{item.QtdeSiciBanda},'{TextoSql(item.QtdeSiciBandaDedicada.ToString())}'
                        ,'{TextoSql(item.NumeroContrato)}',{new SqlParameter("", item.QtdeFaturada).SqlValue},{new SqlParameter("", item.TarifaAplicada).SqlValue},{new SqlParameter("", item.BaseCalculoPISPASEP).SqlValue},{new SqlParameter("", item.AliquotaPISPASEP).SqlValue}
                        ,{new SqlParameter("", item.PISPASEP).SqlValue},{new SqlParameter("", item.AliquotaCOFINS).SqlValue},{new SqlParameter("", item.COFINS).SqlValue},'{TextoSql(item.TipoIsencao)}','{TextoSql(item.IndicadorDescontoJudicial)}'
                        ,{item.GrupoDiciTipoProduto}
                        ,{item.GrupoDiciMeioAcesso},{item.GrupoDiciTipoAtendimento},{item.GrupoDiciTipoTecnologia}
                        )");
                    }
                }

                // Appending all notes and then all items keeps every parent row in place before
                // any item looks it up.
                CommandText.Append(CommandTextNota.ToString());
                CommandText.Append(CommandTextNotaItem.ToString());

                CommandText.Append(" COMMIT TRANSACTION _INSERIR_NOTAS; ");
                CommandText.Append(" END TRY ");
                // The first failure enters this loop. Each pass rolls back, waits five seconds,
                // logs the error and reruns the same notes and items in a new transaction. A
                // success leaves through BREAK. A failure raises @Max and loops again, so there
                // are at most four attempts in total: the first one and three retries.
                CommandText.Append(" BEGIN CATCH  ");
                CommandText.Append(" WHILE (@Max < 3) ");
                CommandText.Append(" BEGIN ");
                CommandText.Append(" BEGIN ");
                CommandText.Append(" ROLLBACK TRANSACTION _INSERIR_NOTAS; ");
                CommandText.Append(" WAITFOR DELAY '00:00:05'; ");
                // nfs[0] supplies the company and user for the log, so an empty nfs list throws
                // ArgumentOutOfRangeException while the batch is being built. The log row is
                // written after the rollback, outside any transaction, so it is kept.
                CommandText.Append($" INSERT INTO Logs(EmpresaID, Tabela, IDTabela, Log, CadastroID) VALUES({ nfs[0].EmpresaID}" +
                                  $", 'NFModelo2122_Importada', 1, CAST(ERROR_NUMBER() AS VARCHAR) + ' - ' + ERROR_MESSAGE(),{nfs[0].CadastroID}); "); // Aqui é abortado o que da erro 
                CommandText.Append(" BEGIN TRY ");
                CommandText.Append(" BEGIN TRANSACTION _INSERIR_NOTAS; ");
                CommandText.Append(CommandTextNota.ToString());
                CommandText.Append(CommandTextNotaItem.ToString());
                CommandText.Append(" COMMIT TRANSACTION _INSERIR_NOTAS; ");
                CommandText.Append(" BREAK; ");
                CommandText.Append(" END TRY ");
                CommandText.Append(" BEGIN CATCH ");
                // CONTINUE returns to the ROLLBACK at the top of the loop, which closes the failed
                // retry's transaction before the next wait.
                CommandText.Append(" SET @Max += 1; ");
                CommandText.Append(" CONTINUE; ");
                CommandText.Append(" END CATCH ");
                CommandText.Append(" END ");
                CommandText.Append(" END ");
                // When @Max reaches 3 the loop ends without rolling back the last retry, so this
                // ROLLBACK closes that transaction before the error is logged and raised.
                CommandText.Append(" IF @Max >= 3 ");
                CommandText.Append(" BEGIN ");
                CommandText.Append(" ROLLBACK TRANSACTION _INSERIR_NOTAS; ");
                CommandText.Append(" DECLARE @msg_custom_erro NVARCHAR(500) = ''; ");
                // The message names the master-file row when @linha_nota is nonzero and the
                // detail-file row when @linha_item is nonzero. Otherwise each part is an empty
                // string.
                CommandText.Append(" SELECT @msg_custom_erro = CASE @linha_nota WHEN 0 THEN '' ELSE 'ERRO NA LINHA '+CAST(@linha_nota as varchar)+' DO ARQUIVO MESTRE. Erro: ' + ERROR_MESSAGE()END +''+ CASE @linha_item WHEN 0 THEN '' ELSE 'ERRO NA LINHA '+CAST(@linha_item as varchar)+' DO ARQUIVO DETALHE. Erro: ' + ERROR_MESSAGE() END; ");
                CommandText.Append($" INSERT INTO Logs(EmpresaID, Tabela, IDTabela, Log, CadastroID) VALUES({ nfs[0].EmpresaID}" +
                                  $", 'NFModelo2122_Importada', 1, @msg_custom_erro,{nfs[0].CadastroID}); "); // Aqui é abortado o que da erro 
                // THROW ends the batch with error 99999 and a generic message. The specific row
                // and cause are only in the Logs row written just before.
                CommandText.Append($" THROW 99999, 'Problema na conexão com o servidor. Tente novamente.' , 1; ");
                CommandText.Append(" END ");
                CommandText.Append(" END CATCH ");

                #endregion ////////////////////////////////////////////////////////////////////////////////////////

                // The number subquery takes no lock, so imports running at the same time can read
                // the same maximum and store equal NumeroNF values. The steps below look for such
                // repeats.
                CommandText.Append(" DECLARE @NumeroNota INT; ");

                foreach (var modelo in modelos)
                {
                    #region REORDERNAR NOTAS CASO OCORRA CONCORRENCIA

                    // Each model starts its check with @NumeroNota as NULL.
                    CommandText.Append(" SET @NumeroNota = NULL; ");

                    // Finds the lowest NumeroNF used more than once for the company, series and
                    // model among rows with DataCadastro in the last day. Company and series come
                    // from the first note, so the check covers every model under that one pair.
                    CommandText.Append($" SET @NumeroNota = (SELECT TOP 1 NumeroNF FROM   NFModelo2122_Importada WHERE  EmpresaID = { nfs[0].EmpresaID} AND Serie = '{ TextoSql(nfs[0].Serie)}' AND Modelo = '{TextoSql(modelo)}' and CAST(DataCadastro AS DATETIME) > CAST(DATEADD(DAY, -1, GETDATE()) AS DATETIME) GROUP BY NumeroNF HAVING COUNT(*) > 1 ORDER BY NumeroNF) ");

                    CommandText.Append(" IF (@NumeroNota IS NOT NULL)");

                    CommandText.Append(" BEGIN ");
                    // Renumbering is done by this stored procedure. It receives the first repeated
                    // number found and runs only when one exists.
                    CommandText.Append(" EXEC	[dbo].[up_updVerificaRenumeraNFModelo2122] ");
                    CommandText.Append($" @EmpresaID = { nfs[0].EmpresaID}, ");
                    CommandText.Append(" @Serie = '" + TextoSql(nfs[0].Serie) + "', ");
                    CommandText.Append(" @Modelo = '" + TextoSql(modelo) + "', ");
                    CommandText.Append(" @NumeroNF = @NumeroNota ");
                    CommandText.Append(" END ");

                    #endregion ////////////////////////////////////////////////////////////////////////////////////////
                }

                string sql = CommandText.ToString();
                // The timeout is in seconds, so 1200 allows the batch, with its retries and
                // five-second waits, up to twenty minutes.
                _cn.ComandoSQL.CommandText = sql;
                _cn.ComandoSQL.CommandTimeout = 1200; // Timeout convertidor NFe 
                var ec = new ErrorComando();
                // The result of running the batch comes back through ec, which is returned as-is.
                _cn.ExecutaSelect(ref ec);

                return ec;
            }

            // LinhasAfetadas of -1 and Success false mark that nothing was sent to the database.
            return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = $"Erro ao processar a ação Insert. UsuarioBO é NULL." };
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal. A null input
        /// returns null, which string interpolation writes as empty text.
        /// </summary>
        private static string TextoSql(string valor)
        {
            return valor?.Replace("'", "''");
        }

        #endregion

        #endregion
    }
}
