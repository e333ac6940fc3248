/*
 * Reads and writes rows of the NFModelo5565_Itens table and maps each row to and from the
 * NFModelo5565_Itens data object of the AcessoDados namespace. Every query runs through the single
 * Connection created in the constructor: each method sets CommandText and adds parameters on the
 * shared ComandoSQL, and only the note-item list reader and the print reader clear Parameters
 * first. Insert and Update normalize the GTIN fields before writing. Insert, Update and Delete
 * need a UsuarioBO, and after a write that succeeds they add an audit entry through Logs, using
 * text built by the getLog helpers. The readers fill a paged grid from DataTableAjaxPostModelBO,
 * fetch one row by ID or by GUID, or list a note's items joined with their ICMS and IPI rows.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using ErrorComando = SyriVia.ErrorComando;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565;

/// <summary>
/// Data-access class for invoice item rows. Each instance owns one Connection, so several calls
/// made on one instance share one command object, and the UsuarioBO given to the constructor
/// decides whether the write methods and most readers do anything at all.
/// </summary>
public class NFModelo5565_Itens
{
    /// <summary>
    /// Canonical text stored when an item has no GTIN. NormalizeGtin turns blank input, and this
    /// same text in any letter casing, into exactly this value.
    /// </summary>
    private const string SemGtinValue = "SEM GTIN";
    /// <summary>
    /// Connection whose ComandoSQL every query method reuses. CommandText is replaced on each call,
    /// but Parameters are added to whatever the command already holds unless the method clears them
    /// first.
    /// </summary>
    private Connection _cn;
    /// <summary>
    /// Current user. When it is null, Insert, Update and Delete return an error result with
    /// LinhasAfetadas -1, and the grid, ID, GUID and print readers return null. Its EmpresaID,
    /// UserID and IP feed the audit entries, EmpresaID also scopes the grid query, and UserID
    /// becomes CadastroID on insert.
    /// </summary>
    private UsuarioBO _userBO;
    /// <summary>
    /// Identity of the row most recently inserted by this instance. Insert sets it to 0 before it
    /// executes, so it stays 0 when the insert returns no row.
    /// </summary>
    private long _nFItenID;
    /// <summary>
    /// Read/write access to the identity that Insert stores. It holds 0 after a failed insert and
    /// keeps the previous value until Insert runs again.
    /// </summary>
    public long _NFItenID
    {
        get { return _nFItenID; }
        set { _nFItenID = value; }
    }
    /// <summary>
    /// Table name used as the prefix of every audit text, and in lower case inside each change line
    /// of getLogUpdate.
    /// </summary>
    string strItem = "NFModelo5565_Itens";
    /// <summary>
    /// The user parameter is optional only in the signature: without it the write methods refuse to
    /// run and most readers return null.
    /// </summary>
    public NFModelo5565_Itens(UsuarioBO userBO = null)
    {
        _cn = new SyriVia.Connection();
        _userBO = userBO;
    }

    /// <summary>
    /// Returns the GTIN text to store. Null, empty or whitespace becomes SemGtinValue, a value
    /// equal to it when case is ignored becomes the canonical casing, and anything else comes back
    /// trimmed. For example, '  sem gtin ' trims to 'sem gtin', matches ignoring case and yields
    /// 'SEM GTIN', while ' 123 ' yields '123'.
    /// </summary>
    private static string NormalizeGtin(string value)
    {
        // Null is turned into an empty string before trimming, so the checks below never receive
        // null.
        string gtin = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(gtin))
            return SemGtinValue;

        // The comparison is ordinal and ignores only letter casing, so 'SEM  GTIN' written with
        // two spaces does not match and is kept as typed.
        if (string.Equals(gtin, SemGtinValue, StringComparison.OrdinalIgnoreCase))
            return SemGtinValue;

        return gtin;
    }

    /// <summary>
    /// Normalizes both GTIN fields of the object in place before it is written. A null object is
    /// left untouched.
    /// </summary>
    private static void NormalizeGtinFields(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe)
    {
        if (classe == null)
            return;

        classe.EAN = NormalizeGtin(classe.EAN);
        // EAN is normalized first, so a blank EANTrib copies the EAN that is already normalized.
        // EAN '' with EANTrib null gives 'SEM GTIN' for both, and EAN '123' with EANTrib '' gives
        // EANTrib '123'. A non-blank EANTrib is normalized on its own.
        classe.EANTrib = NormalizeGtin(string.IsNullOrWhiteSpace(classe.EANTrib) ? classe.EAN : classe.EANTrib);
    }

    /// <summary>
    /// Deletes one item only when both its ID and its NotaFiscalID match, and returns the
    /// ErrorComando from ExecutaComando. When LinhasAfetadas is 0, the pair matched no row and no
    /// audit entry is written.
    /// </summary>
    public ErrorComando Delete(long NFItenID, long NotaFiscalID)
    {
        if (_userBO != null)
        {
            // The row is read before the delete so that its Descricao is still available for the
            // audit text. If no row is found, item is null and the text carries an empty name
            // between the quotes.
            var item = SelectByID(NFItenID);
            string log = getLogDelete(item?.Descricao);

            // Writing the parameter before the column, as in @NFItenID = NFItenID, has the same
            // meaning as the column-first form, and both conditions must hold.
            string strSQL = $@"DELETE FROM NFModelo5565_Itens WHERE @NFItenID = NFItenID AND @NotaFiscalID = NotaFiscalID";

            _cn.ComandoSQL.CommandText = strSQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));    

            // LinhasAfetadas from this DELETE decides whether an audit entry is recorded.
            ErrorComando error = _cn.ExecutaComando();

            // The audit entry is written only when a row was actually removed.
            if (error.LinhasAfetadas > 0)
            {
                try
                {
                    var cpLogsBO = new Logs();
                    var logClass = new SyriVia.Classes.AcessoDados.Logs();

                    // EmpresaID.Value and UserID.Value throw when they are empty. The catch below
                    // absorbs that, and only the log entry is lost.
                    logClass.EmpresaID = _userBO.EmpresaID.Value;
                    logClass.CadastroID = _userBO.UserID.Value;
                    // The logged ID comes from the row read before the delete.
                    logClass.IDTabela = item.NFItenID;
                    logClass.Tabela = "NFModelo5565_Itens";
                    logClass.Tela = "NFModelo5565_Itens";
                    logClass.Log = log;
                    logClass.IP = _userBO.IP;

                    cpLogsBO.Insert(logClass);
                }
                catch
                {
                    // log failure must NOT abort the delete response
                }
            }

            return error;
        }

        // Without a user the delete is not attempted. The value -1 tells this refusal apart from a
        // delete that matched nothing, which returns 0.
        return new ErrorComando
        {
            LinhasAfetadas = -1,
            Success = false,
            Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL."
        };
    }

    /// <summary>
    /// Inserts a new item and, when the insert succeeds, writes the NFItenID and GUID produced by
    /// the database back into the passed object and into _nFItenID. The object must not be null:
    /// NormalizeGtinFields accepts null, but reading Descricao right after does not. Returns the
    /// ErrorComando filled by ExecutaSelect.
    /// </summary>
    public ErrorComando Insert(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe)
    {
        if (_userBO != null)
        {
            // Normalization changes the caller's object before the parameters are read, so after
            // the call the stored values and the object agree.
            NormalizeGtinFields(classe);
            // The audit text is built before execution from the description being inserted.
            string log = getLogInsert(classe.Descricao);

            // The INSERT text goes through Utils.Get_InsertSQL_DBCCCHECKIDENT along with the table
            // name and the identity column name. The command is then run as a select because
            // OUTPUT INSERTED returns the new NFItenID and GUID as a result row.
            var strSQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("NFModelo5565_Itens", "NFItenID", $@"
					INSERT INTO NFModelo5565_Itens 
					(NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, 
                    EANTrib, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Frete, Seguro, Desconto, Outro, CompoeTotalNF, 
                    NumeroPedidoCompra, ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, InfAdProd, Codigo_Beneficio, Percentual_IPI_Devolvido, Valor_IPI_Devolvido, CadastroID) 
					OUTPUT INSERTED.NFItenID, INSERTED.GUID 
					VALUES 
					(@NotaFiscalID, @Tipo, @Origem, @Codigo, @EAN, @Descricao, @NCM, @NVE, @CFOP, @Unidade, @Quantidade, @ValorUnit, @ValorTotal, 
                    @EANTrib, @UnidadeTrib, @QuantidadeTrib, @ValorUnitTrib, @Frete, @Seguro, @Desconto, @Outro, @CompoeTotalNF, 
                    @NumeroPedidoCompra, @ItemPedidoCompra, @FCI, @TotTrib, @Adicao, @CEST, @Indicador_Escala, @CNPJ_Fabricante, @InfAdProd, @Codigo_Beneficio, @Percentual_IPI_Devolvido, @Valor_IPI_Devolvido, @CadastroID)");

           
            _cn.ComandoSQL.CommandText = strSQL;
            // SqlClient binds these parameters by name, so the order of the Add calls need not
            // follow the column list. Valor_IPI_Devolvido and Percentual_IPI_Devolvido are added
            // in the reverse of their INSERT order and still bind to the right columns.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", classe.NotaFiscalID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Tipo", classe.Tipo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Origem", classe.Origem));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EAN", classe.EAN));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NCM", classe.NCM));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NVE", classe.NVE));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", classe.CFOP));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EANTrib", classe.EANTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeTrib", classe.QuantidadeTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitTrib", classe.ValorUnitTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Frete", classe.Frete));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompoeTotalNF", classe.CompoeTotalNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroPedidoCompra", classe.NumeroPedidoCompra));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ItemPedidoCompra", classe.ItemPedidoCompra));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FCI", classe.FCI));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Adicao", classe.Adicao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEST", classe.CEST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Escala", classe.Indicador_Escala));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ_Fabricante", classe.CNPJ_Fabricante));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InfAdProd", classe.InfAdProd));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", classe.Codigo_Beneficio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IPI_Devolvido", classe.Valor_IPI_Devolvido));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_IPI_Devolvido", classe.Percentual_IPI_Devolvido));
            // CadastroID comes from the current user, not from the object. UserID must have a
            // value, or .Value throws before anything executes.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));


            // Reset so that a failed insert leaves 0 rather than an identity from an earlier call.
            _nFItenID = 0;
            ErrorComando objError = new ErrorComando();
            // ExecutaSelect fills objError. The new row is read only when it reports success and
            // returned at least one row.
            System.Data.DataTable dt = _cn.ExecutaSelect(ref objError);
            if (objError.Success && dt != null && dt.Rows.Count > 0)
            {
                // The identity is parsed from its text form, so any integer column type ends up as
                // a long.
                _nFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());
                classe.NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString());
                // The GUID is created by the database and returned through OUTPUT. The direct cast
                // expects a uniqueidentifier value.
                classe.GUID = (Guid)dt.Rows[0]["GUID"];

                try
                {
                    var cpLogsBO = new Logs();
                    var logClass = new SyriVia.Classes.AcessoDados.Logs();

                    logClass.EmpresaID = _userBO.EmpresaID.Value;
                    logClass.CadastroID = _userBO.UserID.Value;
                    // The logged ID is the identity just returned by OUTPUT.
                    logClass.IDTabela = classe.NFItenID;
                    logClass.Tabela = "NFModelo5565_Itens";
                    logClass.Tela = "NFModelo5565_Itens";
                    logClass.Log = log;
                    logClass.IP = _userBO.IP;

                    cpLogsBO.Insert(logClass);
                }
                catch
                {
                    // log failure must NOT abort the insert response
                }
            }

            return objError;
        }

        // Same refusal result as Delete: LinhasAfetadas -1 and Success false when no user is set.
        return new ErrorComando
        {
            LinhasAfetadas = -1,
            Success = false,
            Mensagem = "Erro ao processar a ação Insert. UsuarioBO é NULL."
        };
    }

    /// <summary>
    /// Updates an item found by its GUID after normalizing its GTIN fields, and records a change
    /// log field by field when at least one row changes. NotaFiscalID, Tipo, Origem, NVE, FCI,
    /// CadastroID and DataCadastro are not in the SET list, so their stored values stay unchanged
    /// whatever the object holds.
    /// </summary>
    public ErrorComando Update(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe)

    {
        if (_userBO != null)
        {
            // Normalization runs before the stored row is compared, so a blank EAN that is stored
            // as 'SEM GTIN' does not appear as a change.
            NormalizeGtinFields(classe);
            // The current row is fetched by the same GUID that the UPDATE targets. It supplies the
            // old values for the log and the NFItenID recorded in the audit entry.
            var itemOld = SelectByGUID(classe.GUID);
            // With no stored row there is nothing to compare, so the log text is empty.
            string log = itemOld == null ? "" : getLogUpdate(itemOld, classe);

            // The WHERE clause uses only GUID. A GUID with no matching row updates nothing and
            // returns LinhasAfetadas 0, which also skips logging.
            string strSQL = $@"
						UPDATE NFModelo5565_Itens SET 
						Codigo = @Codigo, 
						EAN = @EAN, 
						Descricao = @Descricao, 
						NCM = @NCM, 
						CFOP = @CFOP, 
						Unidade = @Unidade, 
						Quantidade = @Quantidade, 
						ValorUnit = @ValorUnit, 
						ValorTotal = @ValorTotal, 
						EANTrib = @EANTrib, 
						UnidadeTrib = @UnidadeTrib, 
						QuantidadeTrib = @QuantidadeTrib, 
						ValorUnitTrib = @ValorUnitTrib, 
						Frete = @Frete, 
						Seguro = @Seguro, 
						Desconto = @Desconto, 
						Outro = @Outro, 
						CompoeTotalNF = @CompoeTotalNF, 
						TotTrib = @TotTrib, 
						Adicao = @Adicao, 
						CEST= @CEST, 
						Indicador_Escala = @Indicador_Escala, 
						CNPJ_Fabricante = @CNPJ_Fabricante, 
						Codigo_Beneficio = @Codigo_Beneficio, 
						NumeroPedidoCompra = @NumeroPedidoCompra, 
						ItemPedidoCompra = @ItemPedidoCompra, 
						InfAdProd = @InfAdProd, 
						Valor_IPI_Devolvido = @Valor_IPI_Devolvido, 
						Percentual_IPI_Devolvido = @Percentual_IPI_Devolvido
						WHERE GUID = @GUID";

            _cn.ComandoSQL.CommandText = strSQL;
            // @GUID is the only key. The remaining parameters are the SET values.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EAN", classe.EAN));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NCM", classe.NCM));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CFOP", classe.CFOP));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Quantidade", classe.Quantidade));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnit", classe.ValorUnit));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorTotal", classe.ValorTotal));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EANTrib", classe.EANTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UnidadeTrib", classe.UnidadeTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QuantidadeTrib", classe.QuantidadeTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorUnitTrib", classe.ValorUnitTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Frete", classe.Frete));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Seguro", classe.Seguro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Desconto", classe.Desconto));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Outro", classe.Outro));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CompoeTotalNF", classe.CompoeTotalNF));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TotTrib", classe.TotTrib));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Adicao", classe.Adicao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CEST", classe.CEST));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Indicador_Escala", classe.Indicador_Escala));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJ_Fabricante", classe.CNPJ_Fabricante));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo_Beneficio", classe.Codigo_Beneficio));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroPedidoCompra", classe.NumeroPedidoCompra));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ItemPedidoCompra", classe.ItemPedidoCompra));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@InfAdProd", classe.InfAdProd));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Valor_IPI_Devolvido", classe.Valor_IPI_Devolvido));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Percentual_IPI_Devolvido", classe.Percentual_IPI_Devolvido));

            // The number of rows changed decides whether the audit entry is written.
            ErrorComando error = _cn.ExecutaComando();

            if (error.LinhasAfetadas > 0)
            {
                try
                {
                    var cpLogsBO = new Logs();
                    var logClass = new SyriVia.Classes.AcessoDados.Logs();

                    logClass.EmpresaID = _userBO.EmpresaID.Value;
                    logClass.CadastroID = _userBO.UserID.Value;
                    // The audit entry points at the ID read before the update.
                    logClass.IDTabela = itemOld.NFItenID;
                    logClass.Tabela = "NFModelo5565_Itens";
                    logClass.Tela = "NFModelo5565_Itens";
                    logClass.Log = log;
                    logClass.IP = _userBO.IP;

                    cpLogsBO.Insert(logClass);
                }
                catch
                {
                    // log failure must NOT abort the update response
                }
            }

            return error;
        }

        return new ErrorComando
        {
            LinhasAfetadas = -1,
            Success = false,
            Mensagem = "Erro ao processar a ação Update. UsuarioBO é NULL."
        };
    }

    /// <summary>
    /// Returns one page of items for a DataTables-style grid and writes recordsTotal and
    /// recordsFiltered back into the request object. The query covers only items of notes that
    /// belong to the user's EmpresaID, can be narrowed by Ativo values and a Descricao substring,
    /// and is then sorted and cut with OFFSET/FETCH. Returns null without a user, and an empty list
    /// when the query fails or matches nothing.
    /// </summary>
    public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
    {
        if (_userBO == null) return null;

        List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> list =
            new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens>();

        // Built in pieces so that the COUNT batch is prepended only when it is needed.
        System.Text.StringBuilder strSQL = new System.Text.StringBuilder();

        string strAtivo = "";

        // The Ativo filter is built only when the grid sent a column whose data is 'Ativo' and
        // that column has a non-empty search value.
        if (datatable.columns.Find(x => x.data == "Ativo") != null)
        {
            if (!String.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
            {
                // Splits the search text on commas, trims each piece and keeps only the pieces
                // that parse as long, so the list placed in the SQL text holds numbers only. For
                // example, '1, 0,abc' yields '1,0'.
                strAtivo = (String.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("")
                    .Split(',').Select(v => v.Trim()).Where(v => long.TryParse(v, out _))));
            }
        }

        // Continuing the example, the clause becomes ' AND Ativo in (1,0)'. When no piece
        // survives, no Ativo condition is added.
        strAtivo = String.IsNullOrEmpty(strAtivo) ? "" : " AND Ativo in (" + strAtivo + ")";

        // Shared FROM/WHERE text used by both the total count and the page query, so both apply
        // the same company scope and filters. Descricao is matched with LIKE and wrapped in '%'.
        // Because @Descricao is always passed as a string, an empty value gives '%%', which
        // matches every non-null Descricao.
        string queryRecords = @"       FROM NFModelo5565_Itens WITH (NOLOCK) 
                                WHERE NotaFiscalID IN (SELECT NotaFiscalID FROM NFModelo5565 WITH (NOLOCK) WHERE EmpresaID = @EmpresaID) 
                                " + strAtivo + @"
                                AND (@Descricao IS NULL OR Descricao LIKE '%' + @Descricao + '%' )
                                ";

        // Só executa a contagem total na PRIMEIRA chamada (quando o DataTable envia recordsTotal=0).
        // Nas páginas subsequentes a grade passa o total já conhecido, evitando o COUNT duplicado.
        if (datatable.recordsTotal == 0)
        {
            // COUNT_BIG over the same filtered query is stored in a variable declared in this
            // batch, and the SELECT below reads it.
            strSQL.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            strSQL.AppendLine(queryRecords + "); ");
        }

        // QuantidadeTotal is either the variable just computed or the total the grid sent back,
        // written into the SQL as a literal: with recordsTotal 250 the line reads 'SELECT 250 AS
        // QuantidadeTotal'. COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned
        // row carries the full filtered count. For 137 matches with start 20 and length 10, ten
        // rows come back and each has Resultados 137.
        strSQL.AppendLine($@"
				SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
				COUNT_BIG(1) OVER() AS Resultados, 
                NFItenID, GUID, NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, EANTrib, UnidadeTrib, QuantidadeTrib, ValorUnitTrib, Frete, Seguro, Desconto, Outro, CompoeTotalNF, NumeroPedidoCompra, ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, Codigo_Beneficio, InfAdProd, Valor_IPI_Devolvido, Percentual_IPI_Devolvido, CadastroID, DataCadastro 
                ");
        // The same filter text follows the select list, so the page and the count see identical
        // rows.
        strSQL.AppendLine(queryRecords);

        // Only the first sort column sent by the grid is used.
        if (datatable.order.Count > 0)
        {
            Order order = datatable.order[0];
            // order.column is an index into datatable.columns and must be within range.
            Column columnOrder = datatable.columns[order.column];

            string strOrderColumnName = columnOrder.data;
            // A request to sort by GUID is turned into a sort on NFItenID.
            if (columnOrder.data == "GUID") strOrderColumnName = "NFItenID";
            // The column name goes into the SQL text directly, so it must have the form of a
            // single identifier: a letter or underscore followed by letters, digits or
            // underscores. Anything else, including null, falls back to NFItenID. A name that
            // passes the check but is neither a column nor a select-list alias still fails when
            // the query executes.
            if (!System.Text.RegularExpressions.Regex.IsMatch(strOrderColumnName ?? "", "^[A-Za-z_][A-Za-z0-9_]*$")) strOrderColumnName = "NFItenID";
            // Only two directions can come out: 'asc' in any casing gives ASC, and every other
            // value, 'desc' or a typo, gives DESC.
            string strOrderDir = order.dir.ToUpper() == "ASC" ? "ASC" : "DESC";

            // OFFSET skips @Start rows and FETCH returns at most @Length rows.
            strSQL.AppendLine($"ORDER BY {strOrderColumnName} {strOrderDir} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
        }
        else
        {
            // SQL Server requires ORDER BY before OFFSET/FETCH, so an ORDER BY by position is
            // written even when the grid asks for no sort.
            strSQL.AppendLine($"ORDER BY 1 DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
        }

        _cn.ComandoSQL.CommandText = strSQL.ToString();
        // Company scope for the subquery on NFModelo5565, taken from the current user.
        _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
        // start and length are taken directly from the grid request.
        _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
        _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
        _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!String.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() ?? "" : ""));
        // The grid must send a column whose data is 'Descricao'. Its search value is trimmed, and
        // a null value is sent as an empty string.
        _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");

        ErrorComando error = new ErrorComando();
        System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

        // When the query fails, the list stays empty and recordsTotal and recordsFiltered keep the
        // values the request already had.
        if (error.Success)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                // Each row becomes a new object, and rows arrive in the order chosen above.
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe =
                        new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens();
                    // The direct casts require the columns to hold exactly long, int, decimal,
                    // bool and DateTime values. A NULL in any cast column throws
                    // InvalidCastException, while ToString on a NULL text column gives an empty
                    // string.
                    classe.NFItenID = long.Parse(dr["NFItenID"].ToString());
                    classe.GUID = (Guid)dr["GUID"];
                    classe.NotaFiscalID = (long)dr["NotaFiscalID"];
                    classe.Tipo = dr["Tipo"].ToString();
                    classe.Origem = (int)dr["Origem"];
                    classe.Codigo = dr["Codigo"].ToString();
                    classe.EAN = dr["EAN"].ToString();
                    classe.Descricao = dr["Descricao"].ToString();
                    classe.NCM = dr["NCM"].ToString();
                    classe.NVE = dr["NVE"].ToString();
                    classe.CFOP = dr["CFOP"].ToString();
                    classe.Unidade = dr["Unidade"].ToString();
                    classe.Quantidade = (decimal)dr["Quantidade"];
                    classe.ValorUnit = (decimal)dr["ValorUnit"];
                    classe.ValorTotal = (decimal)dr["ValorTotal"];
                    classe.EANTrib = dr["EANTrib"].ToString();
                    classe.UnidadeTrib = dr["UnidadeTrib"].ToString();
                    classe.QuantidadeTrib = (decimal)dr["QuantidadeTrib"];
                    classe.ValorUnitTrib = (decimal)dr["ValorUnitTrib"];
                    classe.Frete = (decimal)dr["Frete"];
                    classe.Seguro = (decimal)dr["Seguro"];
                    classe.Desconto = (decimal)dr["Desconto"];
                    classe.Outro = (decimal)dr["Outro"];
                    classe.CompoeTotalNF = (bool)dr["CompoeTotalNF"];
                    classe.NumeroPedidoCompra = dr["NumeroPedidoCompra"].ToString();
                    classe.ItemPedidoCompra = dr["ItemPedidoCompra"].ToString();
                    classe.FCI = dr["FCI"].ToString();
                    classe.TotTrib = (decimal)dr["TotTrib"];
                    classe.Adicao = dr["Adicao"].ToString();
                    classe.CEST = dr["CEST"].ToString();
                    classe.Indicador_Escala = dr["Indicador_Escala"].ToString();
                    classe.CNPJ_Fabricante = dr["CNPJ_Fabricante"].ToString();
                    classe.Codigo_Beneficio = dr["Codigo_Beneficio"].ToString();
                    classe.InfAdProd = dr["InfAdProd"].ToString();
                    classe.Valor_IPI_Devolvido = (decimal)dr["Valor_IPI_Devolvido"];
                    classe.Percentual_IPI_Devolvido = (decimal)dr["Percentual_IPI_Devolvido"];
                    classe.CadastroID = (int)dr["CadastroID"];
                    classe.DataCadastro = (DateTime)dr["DataCadastro"];

                    list.Add(classe);

                }
                // Every row carries the same QuantidadeTotal and Resultados, so the first row is
                // enough. These values are written back only when at least one row was returned.
                datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
                datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
            }
        }

        // An empty page gives an empty list, not null.
        return list;
    }

    /// <summary>
    /// Fetches one item by NFItenID with every stored column. Returns null when there is no user,
    /// the query fails or no row matches.
    /// </summary>
    public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens SelectByID(long NFItenID)
    {
        // Without a user no query runs.
        if (_userBO == null) return null;

        string strSQL = $@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, 
				CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, EANTrib, UnidadeTrib, 
				QuantidadeTrib, ValorUnitTrib, Frete, Seguro, Desconto, Outro, CompoeTotalNF, NumeroPedidoCompra, 
				ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, Codigo_Beneficio, 
				InfAdProd, Valor_IPI_Devolvido, Percentual_IPI_Devolvido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens WITH (NOLOCK)  
				WHERE NFItenID = @NFItenID";

        _cn.ComandoSQL.CommandText = strSQL;
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NFItenID", NFItenID));

        ErrorComando error = new ErrorComando();
        System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

        if (error.Success)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                // Mapping uses direct casts like the grid reader, so a NULL in any decimal, bool,
                // int, long or DateTime column throws rather than taking a default.
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens

                {
                    NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString()), 
                    GUID = (Guid)dt.Rows[0]["GUID"], 
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"], 
                    Tipo = dt.Rows[0]["Tipo"].ToString(), 
                    Origem = (int)dt.Rows[0]["Origem"], 
                    Codigo = dt.Rows[0]["Codigo"].ToString(), 
                    EAN = dt.Rows[0]["EAN"].ToString(), 
                    Descricao = dt.Rows[0]["Descricao"].ToString(), 
                    NCM = dt.Rows[0]["NCM"].ToString(), 
                    NVE = dt.Rows[0]["NVE"].ToString(), 
                    CFOP = dt.Rows[0]["CFOP"].ToString(), 
                    Unidade = dt.Rows[0]["Unidade"].ToString(), 
                    Quantidade = (decimal)dt.Rows[0]["Quantidade"], 
                    ValorUnit = (decimal)dt.Rows[0]["ValorUnit"], 
                    ValorTotal = (decimal)dt.Rows[0]["ValorTotal"], 
                    EANTrib = dt.Rows[0]["EANTrib"].ToString(), 
                    UnidadeTrib = dt.Rows[0]["UnidadeTrib"].ToString(), 
                    QuantidadeTrib = (decimal)dt.Rows[0]["QuantidadeTrib"], 
                    ValorUnitTrib = (decimal)dt.Rows[0]["ValorUnitTrib"], 
                    Frete = (decimal)dt.Rows[0]["Frete"], 
                    Seguro = (decimal)dt.Rows[0]["Seguro"], 
                    Desconto = (decimal)dt.Rows[0]["Desconto"], 
                    Outro = (decimal)dt.Rows[0]["Outro"], 
                    CompoeTotalNF = (bool)dt.Rows[0]["CompoeTotalNF"], 
                    NumeroPedidoCompra = dt.Rows[0]["NumeroPedidoCompra"].ToString(), 
                    ItemPedidoCompra = dt.Rows[0]["ItemPedidoCompra"].ToString(), 
                    FCI = dt.Rows[0]["FCI"].ToString(), 
                    TotTrib = (decimal)dt.Rows[0]["TotTrib"], 
                    Adicao = dt.Rows[0]["Adicao"].ToString(), 
                    CEST = dt.Rows[0]["CEST"].ToString(), 
                    Indicador_Escala = dt.Rows[0]["Indicador_Escala"].ToString(), 
                    CNPJ_Fabricante = dt.Rows[0]["CNPJ_Fabricante"].ToString(), 
                    Codigo_Beneficio = dt.Rows[0]["Codigo_Beneficio"].ToString(), 
                    InfAdProd = dt.Rows[0]["InfAdProd"].ToString(), 
                    Valor_IPI_Devolvido = (decimal)dt.Rows[0]["Valor_IPI_Devolvido"], 
                    Percentual_IPI_Devolvido = (decimal)dt.Rows[0]["Percentual_IPI_Devolvido"], 
                    CadastroID = (int)dt.Rows[0]["CadastroID"], 
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"] 
                };
            }
        }
        // Reached when the query fails or no row has this ID.
        return null;
    }

    /// <summary>
    /// Same as SelectByID but keyed by GUID. Update uses it to get the row's current values before
    /// changing them.
    /// </summary>
    public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens SelectByGUID(Guid GUID)
    {
        if (_userBO == null) return null;

        string strSQL = $@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, 
				CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, EANTrib, UnidadeTrib, 
				QuantidadeTrib, ValorUnitTrib, Frete, Seguro, Desconto, Outro, CompoeTotalNF, NumeroPedidoCompra, 
				ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, Codigo_Beneficio, 
				InfAdProd, Valor_IPI_Devolvido, Percentual_IPI_Devolvido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens WITH (NOLOCK) 
				WHERE GUID = @GUID";

        _cn.ComandoSQL.CommandText = strSQL;
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

        ErrorComando error = new ErrorComando();
        System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

        if (error.Success)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                // Unlike SelectByID, CompoeTotalNF is read through Convert.ToInt32(...) == 1. That
                // accepts a bit column, because true converts to 1, as well as integer values. A
                // NULL there still throws.
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens

                {
                    NFItenID = long.Parse(dt.Rows[0]["NFItenID"].ToString()), 
                    GUID = (Guid)dt.Rows[0]["GUID"], 
                    NotaFiscalID = (long)dt.Rows[0]["NotaFiscalID"], 
                    Tipo = dt.Rows[0]["Tipo"].ToString(), 
                    Origem = (int)dt.Rows[0]["Origem"], 
                    Codigo = dt.Rows[0]["Codigo"].ToString(), 
                    EAN = dt.Rows[0]["EAN"].ToString(), 
                    Descricao = dt.Rows[0]["Descricao"].ToString(), 
                    NCM = dt.Rows[0]["NCM"].ToString(), 
                    NVE = dt.Rows[0]["NVE"].ToString(), 
                    CFOP = dt.Rows[0]["CFOP"].ToString(), 
                    Unidade = dt.Rows[0]["Unidade"].ToString(), 
                    Quantidade = (decimal)dt.Rows[0]["Quantidade"], 
                    ValorUnit = (decimal)dt.Rows[0]["ValorUnit"], 
                    ValorTotal = (decimal)dt.Rows[0]["ValorTotal"], 
                    EANTrib = dt.Rows[0]["EANTrib"].ToString(), 
                    UnidadeTrib = dt.Rows[0]["UnidadeTrib"].ToString(), 
                    QuantidadeTrib = (decimal)dt.Rows[0]["QuantidadeTrib"], 
                    ValorUnitTrib = (decimal)dt.Rows[0]["ValorUnitTrib"], 
                    Frete = (decimal)dt.Rows[0]["Frete"], 
                    Seguro = (decimal)dt.Rows[0]["Seguro"], 
                    Desconto = (decimal)dt.Rows[0]["Desconto"], 
                    Outro = (decimal)dt.Rows[0]["Outro"], 
                    CompoeTotalNF = Convert.ToInt32(dt.Rows[0]["CompoeTotalNF"]) == 1, 
                    NumeroPedidoCompra = dt.Rows[0]["NumeroPedidoCompra"].ToString(), 
                    ItemPedidoCompra = dt.Rows[0]["ItemPedidoCompra"].ToString(), 
                    FCI = dt.Rows[0]["FCI"].ToString(), 
                    TotTrib = (decimal)dt.Rows[0]["TotTrib"], 
                    Adicao = dt.Rows[0]["Adicao"].ToString(), 
                    CEST = dt.Rows[0]["CEST"].ToString(), 
                    Indicador_Escala = dt.Rows[0]["Indicador_Escala"].ToString(), 
                    CNPJ_Fabricante = dt.Rows[0]["CNPJ_Fabricante"].ToString(), 
                    Codigo_Beneficio = dt.Rows[0]["Codigo_Beneficio"].ToString(), 
                    InfAdProd = dt.Rows[0]["InfAdProd"].ToString(), 
                    Valor_IPI_Devolvido = (decimal)dt.Rows[0]["Valor_IPI_Devolvido"], 
                    Percentual_IPI_Devolvido = (decimal)dt.Rows[0]["Percentual_IPI_Devolvido"], 
                    CadastroID = (int)dt.Rows[0]["CadastroID"], 
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"] 
                };
            }
        }
        // Reached when the query fails or no row has this GUID.
        return null;
    }

    /// <summary>
    /// Lista os itens de uma NF-e Modelo 55. Alias do método padronizado
    /// SelectItensByNotaFiscalID_NF55 para manter compatibilidade com chamadores existentes.
    /// </summary>
    public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> Itens_SelectByNotaFiscalID(long NotaFiscalID)
    {
        // Delegates without any extra logic. Like its target, it does not require a user.
        return SelectItensByNotaFiscalID_NF55(NotaFiscalID);
    }

    /// <summary>
    /// Lista os itens de uma NF-e Modelo 55 com ICMS, IPI e dados completos.
    /// </summary>
    public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> SelectItensByNotaFiscalID_NF55(long NotaFiscalID)
    {
        // Joins each item with its ICMS and IPI rows on both NotaFiscalID and NFItenID. LEFT JOIN
        // keeps items that have neither, and an item with several ICMS or IPI rows appears once
        // per combination. Results are sorted by NFItenID ascending.
        var strSQL = $@"
                SELECT
                    i.NFItenID,
                    i.GUID,
                    i.NotaFiscalID,
                    i.Tipo,
                    i.Origem,
                    i.Codigo,
                    i.EAN,
                    i.Descricao,
                    i.NCM,
                    i.NVE,
                    i.CFOP,
                    i.Unidade,
                    i.Quantidade,
                    i.ValorUnit,
                    i.ValorTotal,
                    i.EANTrib,
                    i.UnidadeTrib,
                    i.QuantidadeTrib,
                    i.ValorUnitTrib,
                    i.Frete,
                    i.Seguro,
                    i.Desconto,
                    i.Outro,
                    i.CompoeTotalNF,
                    i.NumeroPedidoCompra,
                    i.ItemPedidoCompra,
                    i.FCI,
                    i.TotTrib,
                    i.Adicao,
                    i.CEST,
                    i.Indicador_Escala,
                    i.CNPJ_Fabricante,
                    i.Codigo_Beneficio,
                    i.InfAdProd,
                    i.Valor_IPI_Devolvido,
                    i.Percentual_IPI_Devolvido,
                    icms.CST,
                    icms.BaseCalculo AS BaseIcms,
                    icms.Aliquota AS AliqIcms,
                    icms.Valor AS ValorIcms,
                    ipi.BaseCalculo AS BaseIPI,
                    ipi.Aliquota AS AliqIpi,
                    ipi.Valor AS ValorIpi
                FROM NFModelo5565_Itens i WITH (NOLOCK)
                LEFT JOIN NFModelo5565_Itens_ICMS icms WITH (NOLOCK)
                    ON i.NotaFiscalID = icms.NotaFiscalID
                    AND i.NFItenID = icms.NFItenID
                LEFT JOIN NFModelo5565_itens_IPI ipi WITH (NOLOCK)
                    ON i.NotaFiscalID = ipi.NotaFiscalID
                    AND i.NFItenID = ipi.NFItenID
                WHERE i.NotaFiscalID = @NotaFiscalID
                ORDER BY i.NFItenID ASC";

        _cn.ComandoSQL.CommandText = strSQL;
        // Parameters are cleared first, so values left on the shared command by earlier calls on
        // this instance are not sent with this query.
        _cn.ComandoSQL.Parameters.Clear();
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

        ErrorComando error = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref error);

        // Null, not an empty list, is returned both on failure and for a note with no items, so
        // callers must check for null.
        if (!error.Success || dt == null || dt.Rows.Count == 0)
            return null;

        var list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens>();
        foreach (System.Data.DataRow item in dt.Rows)
        {
            // Every value passes through a DBNull check or Convert. NULL numbers, including the
            // ICMS and IPI columns of items without tax rows, become 0, a NULL GUID becomes
            // Guid.Empty, and NULL text becomes an empty string because DBNull.ToString returns
            // one. CadastroID and DataCadastro are not selected or mapped.
            list.Add(new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens
            {
                NFItenID = Convert.ToInt64(item["NFItenID"]),
                GUID = item["GUID"] == DBNull.Value ? Guid.Empty : (Guid)item["GUID"],
                NotaFiscalID = Convert.ToInt64(item["NotaFiscalID"]),
                Tipo = item["Tipo"]?.ToString(),
                Origem = item["Origem"] == DBNull.Value ? 0 : Convert.ToInt32(item["Origem"]),
                Codigo = item["Codigo"]?.ToString(),
                EAN = item["EAN"]?.ToString(),
                Descricao = item["Descricao"]?.ToString(),
                NCM = item["NCM"]?.ToString(),
                NVE = item["NVE"]?.ToString(),
                CFOP = item["CFOP"]?.ToString(),
                Unidade = item["Unidade"]?.ToString(),
                Quantidade = item["Quantidade"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Quantidade"]),
                ValorUnit = item["ValorUnit"] == DBNull.Value ? 0M : Convert.ToDecimal(item["ValorUnit"]),
                ValorTotal = item["ValorTotal"] == DBNull.Value ? 0M : Convert.ToDecimal(item["ValorTotal"]),
                CST = item["CST"] == DBNull.Value ? 0 : Convert.ToInt32(item["CST"]),
                BaseIcms = item["BaseIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(item["BaseIcms"]),
                AliqIcms = item["AliqIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(item["AliqIcms"]),
                ValorIcms = item["ValorIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(item["ValorIcms"]),
                BaseIPI = item["BaseIPI"] == DBNull.Value ? 0M : Convert.ToDecimal(item["BaseIPI"]),
                AliqIpi = item["AliqIpi"] == DBNull.Value ? 0M : Convert.ToDecimal(item["AliqIpi"]),
                ValorIpi = item["ValorIpi"] == DBNull.Value ? 0M : Convert.ToDecimal(item["ValorIpi"]),
                EANTrib = item["EANTrib"]?.ToString(),
                UnidadeTrib = item["UnidadeTrib"]?.ToString(),
                QuantidadeTrib = item["QuantidadeTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(item["QuantidadeTrib"]),
                ValorUnitTrib = item["ValorUnitTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(item["ValorUnitTrib"]),
                Frete = item["Frete"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Frete"]),
                Seguro = item["Seguro"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Seguro"]),
                Desconto = item["Desconto"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Desconto"]),
                Outro = item["Outro"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Outro"]),
                CompoeTotalNF = item["CompoeTotalNF"] != DBNull.Value && (Convert.ToInt32(item["CompoeTotalNF"]) == 1),
                NumeroPedidoCompra = item["NumeroPedidoCompra"]?.ToString(),
                ItemPedidoCompra = item["ItemPedidoCompra"]?.ToString(),
                FCI = item["FCI"]?.ToString(),
                TotTrib = item["TotTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(item["TotTrib"]),
                Adicao = item["Adicao"]?.ToString(),
                CEST = item["CEST"]?.ToString(),
                Indicador_Escala = item["Indicador_Escala"]?.ToString(),
                CNPJ_Fabricante = item["CNPJ_Fabricante"]?.ToString(),
                Codigo_Beneficio = item["Codigo_Beneficio"]?.ToString(),
                InfAdProd = item["InfAdProd"]?.ToString(),
                Valor_IPI_Devolvido = item["Valor_IPI_Devolvido"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Valor_IPI_Devolvido"]),
                Percentual_IPI_Devolvido = item["Percentual_IPI_Devolvido"] == DBNull.Value ? 0M : Convert.ToDecimal(item["Percentual_IPI_Devolvido"]),
            });
        }
        return list;
    }
    /// <summary>
    /// Impressão DANFE — items 55 com ICMS+IPI via LEFT JOIN.
    /// </summary>
    public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> Print_Itens_SelectByNotaFiscalID(long NotaFiscalID)
    {
        // Print reader: it requires a user, runs the query from BuildItems55PrintQuery and maps
        // the rows with MapItems55PrintRows.
        if (_userBO == null)
            return null;

        // The query text comes from BuildItems55PrintQuery and the mapping from
        // MapItems55PrintRows. Neither of them touches the connection.
        string strSQL = BuildItems55PrintQuery();

        _cn.ComandoSQL.CommandText = strSQL;
        // Cleared for the same reason as in SelectItensByNotaFiscalID_NF55.
        _cn.ComandoSQL.Parameters.Clear();
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", NotaFiscalID));

        ErrorComando error = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref error);

        // A failed query gives null. A query that succeeds with no rows also gives null, through
        // MapItems55PrintRows.
        if (!error.Success)
            return null;

        return MapItems55PrintRows(dt);
    }

    /// <summary>
    /// Returns the print SELECT. It selects the same columns as SelectItensByNotaFiscalID_NF55, but
    /// the ICMS and IPI joins match on NFItenID alone, and the ORDER BY has no direction, which SQL
    /// Server treats as ascending.
    /// </summary>
    internal string BuildItems55PrintQuery()
    {
        return $@"
				SELECT
                    i.NFItenID,
                    i.GUID,
                    i.NotaFiscalID,
                    i.Tipo,
                    i.Origem,
                    i.Codigo,
                    i.EAN,
                    i.Descricao,
                    i.NCM,
                    i.NVE,
                    i.CFOP,
                    i.Unidade,
                    i.Quantidade,
                    i.ValorUnit,
                    i.ValorTotal,
                    i.EANTrib,
                    i.UnidadeTrib,
                    i.QuantidadeTrib,
                    i.ValorUnitTrib,
                    i.Frete,
                    i.Seguro,
                    i.Desconto,
                    i.Outro,
                    i.CompoeTotalNF,
                    i.NumeroPedidoCompra,
                    i.ItemPedidoCompra,
                    i.FCI,
                    i.TotTrib,
                    i.Adicao,
                    i.CEST,
                    i.Indicador_Escala,
                    i.CNPJ_Fabricante,
                    i.Codigo_Beneficio,
                    i.InfAdProd,
                    i.Valor_IPI_Devolvido,
                    i.Percentual_IPI_Devolvido,
                    icms.CST,
                    icms.BaseCalculo AS BaseIcms,
                    icms.Aliquota AS AliqIcms,
                    icms.Valor AS ValorIcms,
                    ipi.BaseCalculo AS BaseIPI,
                    ipi.Aliquota AS AliqIpi,
                    ipi.Valor AS ValorIpi
                FROM NFModelo5565_Itens i WITH (NOLOCK)
                LEFT JOIN NFModelo5565_Itens_ICMS icms WITH (NOLOCK) ON i.NFItenID = icms.NFItenID
                LEFT JOIN NFModelo5565_itens_IPI ipi WITH (NOLOCK) ON i.NFItenID = ipi.NFItenID
                WHERE i.NotaFiscalID = @NotaFiscalID
                ORDER BY i.NFItenID";
    }

    /// <summary>
    /// Maps print rows to item objects with the same NULL-to-default rules as
    /// SelectItensByNotaFiscalID_NF55: 0 for numbers, Guid.Empty for GUID, false for CompoeTotalNF
    /// and an empty string for text. Returns null for a null or empty table.
    /// </summary>
    internal static List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> MapItems55PrintRows(System.Data.DataTable dt)
    {
        // A table with no rows gives null rather than an empty list.
        if (dt == null || dt.Rows.Count <= 0)
            return null;

        var list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens>();
        foreach (System.Data.DataRow dr in dt.Rows)
        {
            var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens();

            // NFItenID and NotaFiscalID have no DBNull check, so Convert.ToInt64 throws on a NULL
            // there.
            item.NFItenID = Convert.ToInt64(dr["NFItenID"]);
            // GUID gets a DBNull check here, unlike the direct cast in SelectByID.
            item.GUID = dr["GUID"] == DBNull.Value ? Guid.Empty : (Guid)dr["GUID"];
            item.NotaFiscalID = Convert.ToInt64(dr["NotaFiscalID"]);
            item.Tipo = dr["Tipo"]?.ToString();
            item.Origem = dr["Origem"] == DBNull.Value ? 0 : Convert.ToInt32(dr["Origem"]);
            item.Codigo = dr["Codigo"]?.ToString();
            item.EAN = dr["EAN"]?.ToString();
            item.Descricao = dr["Descricao"]?.ToString();
            item.InfAdProd = dr["InfAdProd"]?.ToString();

            // Fiscal
            item.NCM = dr["NCM"]?.ToString();
            item.NVE = dr["NVE"]?.ToString();
            // CST comes from the ICMS row joined with LEFT JOIN, so an item without one gets 0.
            item.CST = dr["CST"] == DBNull.Value ? 0 : Convert.ToInt32(dr["CST"]);
            item.CFOP = dr["CFOP"]?.ToString();
            item.Unidade = dr["Unidade"]?.ToString();

            // Valores
            item.Quantidade = dr["Quantidade"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Quantidade"]);
            item.ValorUnit = dr["ValorUnit"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["ValorUnit"]);
            item.ValorTotal = dr["ValorTotal"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["ValorTotal"]);
            item.EANTrib = dr["EANTrib"]?.ToString();
            item.UnidadeTrib = dr["UnidadeTrib"]?.ToString();
            item.QuantidadeTrib = dr["QuantidadeTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["QuantidadeTrib"]);
            item.ValorUnitTrib = dr["ValorUnitTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["ValorUnitTrib"]);
            item.Frete = dr["Frete"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Frete"]);
            item.Seguro = dr["Seguro"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Seguro"]);
            item.Desconto = dr["Desconto"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Desconto"]);
            item.Outro = dr["Outro"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Outro"]);
            // True only for a non-NULL value that converts to 1. A bit value of true converts to
            // 1.
            item.CompoeTotalNF = dr["CompoeTotalNF"] != DBNull.Value && (Convert.ToInt32(dr["CompoeTotalNF"]) == 1);
            item.NumeroPedidoCompra = dr["NumeroPedidoCompra"]?.ToString();
            item.ItemPedidoCompra = dr["ItemPedidoCompra"]?.ToString();
            item.FCI = dr["FCI"]?.ToString();
            item.TotTrib = dr["TotTrib"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["TotTrib"]);
            item.Adicao = dr["Adicao"]?.ToString();

            // CEST
            item.CEST = dr["CEST"]?.ToString();
            item.Indicador_Escala = dr["Indicador_Escala"]?.ToString();
            item.CNPJ_Fabricante = dr["CNPJ_Fabricante"]?.ToString();
            item.Codigo_Beneficio = dr["Codigo_Beneficio"]?.ToString();
            item.Valor_IPI_Devolvido = dr["Valor_IPI_Devolvido"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Valor_IPI_Devolvido"]);
            item.Percentual_IPI_Devolvido = dr["Percentual_IPI_Devolvido"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["Percentual_IPI_Devolvido"]);

            // ICMS/IPI por item (se disponível)
            item.BaseIcms = dr["BaseIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["BaseIcms"]);
            // Tax values are 0 when the item has no matching ICMS or IPI row.
            item.ValorIcms = dr["ValorIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["ValorIcms"]);
            item.BaseIPI = dr["BaseIPI"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["BaseIPI"]);
            item.ValorIpi = dr["ValorIpi"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["ValorIpi"]);
            item.AliqIcms = dr["AliqIcms"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["AliqIcms"]);
            item.AliqIpi = dr["AliqIpi"] == DBNull.Value ? 0M : Convert.ToDecimal(dr["AliqIpi"]);

            list.Add(item);
        }
        // Rows keep the NFItenID order of the query.
        return list;
    }

    public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> SelectListByXYZ(object XYZ)
    {
        if (_userBO == null) return null;

        string strSQL = $@"
				SELECT 
				NFItenID, GUID, NotaFiscalID, Tipo, Origem, Codigo, EAN, Descricao, NCM, NVE, 
				CFOP, Unidade, Quantidade, ValorUnit, ValorTotal, EANTrib, UnidadeTrib, 
				QuantidadeTrib, ValorUnitTrib, Frete, Seguro, Desconto, Outro, CompoeTotalNF, NumeroPedidoCompra, 
				ItemPedidoCompra, FCI, TotTrib, Adicao, CEST, Indicador_Escala, CNPJ_Fabricante, Codigo_Beneficio, 
				InfAdProd, Valor_IPI_Devolvido, Percentual_IPI_Devolvido, CadastroID, DataCadastro
				FROM NFModelo5565_Itens WITH (NOLOCK) 
				WHERE XYZ = @XYZ";

        _cn.ComandoSQL.CommandText = strSQL;
        _cn.ComandoSQL.Parameters.Add(new SqlParameter("@XYZ", XYZ));

        ErrorComando error = new ErrorComando();
        System.Data.DataTable dt = _cn.ExecutaSelect(ref error);

        if (error.Success)
        {
            if (dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> list = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens>();

                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    var item = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens();

                    item.NFItenID = long.Parse(dr["NFItenID"].ToString());
                    item.GUID = (Guid)dr["GUID"];
                    item.NotaFiscalID = (long)dr["NotaFiscalID"];
                    item.Tipo = dr["Tipo"].ToString();
                    item.Origem = (int)dr["Origem"];
                    item.Codigo = dr["Codigo"].ToString();
                    item.EAN = dr["EAN"].ToString();
                    item.Descricao = dr["Descricao"].ToString();
                    item.NCM = dr["NCM"].ToString();
                    item.NVE = dr["NVE"].ToString();
                    item.CFOP = dr["CFOP"].ToString();
                    item.Unidade = dr["Unidade"].ToString();
                    item.Quantidade = (decimal)dr["Quantidade"];
                    item.ValorUnit = (decimal)dr["ValorUnit"];
                    item.ValorTotal = (decimal)dr["ValorTotal"];
                    item.EANTrib = dr["EANTrib"].ToString();
                    item.UnidadeTrib = dr["UnidadeTrib"].ToString();
                    item.QuantidadeTrib = (decimal)dr["QuantidadeTrib"];
                    item.ValorUnitTrib = (decimal)dr["ValorUnitTrib"];
                    item.Frete = (decimal)dr["Frete"];
                    item.Seguro = (decimal)dr["Seguro"];
                    item.Desconto = (decimal)dr["Desconto"];
                    item.Outro = (decimal)dr["Outro"];
                    item.CompoeTotalNF = (bool)dr["CompoeTotalNF"];
                    item.NumeroPedidoCompra = dr["NumeroPedidoCompra"].ToString();
                    item.ItemPedidoCompra = dr["ItemPedidoCompra"].ToString();
                    item.FCI = dr["FCI"].ToString();
                    item.TotTrib = (decimal)dr["TotTrib"];
                    item.Adicao = dr["Adicao"].ToString();
                    item.CEST = dr["CEST"].ToString();
                    item.Indicador_Escala = dr["Indicador_Escala"].ToString();
                    item.CNPJ_Fabricante = dr["CNPJ_Fabricante"].ToString();
                    item.Codigo_Beneficio = dr["Codigo_Beneficio"].ToString();
                    item.InfAdProd = dr["InfAdProd"].ToString();
                    item.Valor_IPI_Devolvido = (decimal)dr["Valor_IPI_Devolvido"];
                    item.Percentual_IPI_Devolvido = (decimal)dr["Percentual_IPI_Devolvido"];
                    item.CadastroID = (int)dr["CadastroID"];
                    item.DataCadastro = (DateTime)dr["DataCadastro"];

                    list.Add(item);
                }

                return list;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the delete audit text. A null name yields empty quotes, as in NFModelo5565_Itens ''
    /// excluído.
    /// </summary>
    private string getLogDelete(string Nome)
    {
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        log.Append(strItem + " '" + Nome + "' excluído.");
        return log.ToString();
    }

    /// <summary>
    /// Builds the insert audit text: a description 'X' gives NFModelo5565_Itens 'X' inserido.
    /// </summary>
    private string getLogInsert(string Nome)
    {
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        log.Append(strItem + " '" + Nome + "' inserido.");
        return log.ToString();
    }

    /// <summary>
    /// Builds the update audit text by comparing each field of the stored row with the incoming
    /// object and appending one line per difference, in a fixed field order. Strings compare by
    /// value with !=. Decimals compare numerically, so 2.0 and 2.00 count as equal even though
    /// their ToString texts differ.
    /// </summary>
    private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens NEW)
    {
        System.Text.StringBuilder log = new System.Text.StringBuilder();
        // When called from Update, OLD was fetched by NEW.GUID, so the two GUIDs are equal and
        // this line is not produced.
        if (OLD.GUID != NEW.GUID)
        {
            log.Append("GUID do " + strItem.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");
        }
        if (OLD.NotaFiscalID != NEW.NotaFiscalID)
        {
            log.Append("NotaFiscalID do " + strItem.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");
        }
        if (OLD.Tipo != NEW.Tipo)
        {
            log.Append("Tipo do " + strItem.ToLower() + " alterado de '" + OLD.Tipo + "' para '" + NEW.Tipo + "'.\n");
        }
        if (OLD.Origem != NEW.Origem)
        {
            log.Append("Origem do " + strItem.ToLower() + " alterado de '" + OLD.Origem.ToString() + "' para '" + NEW.Origem.ToString() + "'.\n");
        }
        if (OLD.Codigo != NEW.Codigo)
        {
            log.Append("Codigo do " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n");
        }
        if (OLD.EAN != NEW.EAN)
        {
            log.Append("EAN do " + strItem.ToLower() + " alterado de '" + OLD.EAN + "' para '" + NEW.EAN + "'.\n");
        }
        if (OLD.Descricao != NEW.Descricao)
        {
            log.Append("Descricao do " + strItem.ToLower() + " alterado de '" + OLD.Descricao + "' para '" + NEW.Descricao + "'.\n");
        }
        if (OLD.NCM != NEW.NCM)
        {
            log.Append("NCM do " + strItem.ToLower() + " alterado de '" + OLD.NCM + "' para '" + NEW.NCM + "'.\n");
        }
        if (OLD.NVE != NEW.NVE)
        {
            log.Append("NVE do " + strItem.ToLower() + " alterado de '" + OLD.NVE + "' para '" + NEW.NVE + "'.\n");
        }
        if (OLD.CFOP != NEW.CFOP)
        {
            log.Append("CFOP do " + strItem.ToLower() + " alterado de '" + OLD.CFOP + "' para '" + NEW.CFOP + "'.\n");
        }
        if (OLD.Unidade != NEW.Unidade)
        {
            log.Append("Unidade do " + strItem.ToLower() + " alterado de '" + OLD.Unidade + "' para '" + NEW.Unidade + "'.\n");
        }
        if (OLD.Quantidade != NEW.Quantidade)
        {
            log.Append("Quantidade do " + strItem.ToLower() + " alterado de '" + OLD.Quantidade.ToString() + "' para '" + NEW.Quantidade.ToString() + "'.\n");
        }
        if (OLD.ValorUnit != NEW.ValorUnit)
        {
            log.Append("ValorUnit do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnit.ToString() + "' para '" + NEW.ValorUnit.ToString() + "'.\n");
        }
        if (OLD.ValorTotal != NEW.ValorTotal)
        {
            log.Append("ValorTotal do " + strItem.ToLower() + " alterado de '" + OLD.ValorTotal.ToString() + "' para '" + NEW.ValorTotal.ToString() + "'.\n");
        }
        if (OLD.EANTrib != NEW.EANTrib)
        {
            log.Append("EANTrib do " + strItem.ToLower() + " alterado de '" + OLD.EANTrib + "' para '" + NEW.EANTrib + "'.\n");
        }
        if (OLD.UnidadeTrib != NEW.UnidadeTrib)
        {
            log.Append("UnidadeTrib do " + strItem.ToLower() + " alterado de '" + OLD.UnidadeTrib + "' para '" + NEW.UnidadeTrib + "'.\n");
        }
        if (OLD.QuantidadeTrib != NEW.QuantidadeTrib)
        {
            log.Append("QuantidadeTrib do " + strItem.ToLower() + " alterado de '" + OLD.QuantidadeTrib.ToString() + "' para '" + NEW.QuantidadeTrib.ToString() + "'.\n");
        }
        if (OLD.ValorUnitTrib != NEW.ValorUnitTrib)
        {
            log.Append("ValorUnitTrib do " + strItem.ToLower() + " alterado de '" + OLD.ValorUnitTrib.ToString() + "' para '" + NEW.ValorUnitTrib.ToString() + "'.\n");
        }
        if (OLD.Frete != NEW.Frete)
        {
            log.Append("Frete do " + strItem.ToLower() + " alterado de '" + OLD.Frete.ToString() + "' para '" + NEW.Frete.ToString() + "'.\n");
        }
        if (OLD.Seguro != NEW.Seguro)
        {
            log.Append("Seguro do " + strItem.ToLower() + " alterado de '" + OLD.Seguro.ToString() + "' para '" + NEW.Seguro.ToString() + "'.\n");
        }
        if (OLD.Desconto != NEW.Desconto)
        {
            log.Append("Desconto do " + strItem.ToLower() + " alterado de '" + OLD.Desconto.ToString() + "' para '" + NEW.Desconto.ToString() + "'.\n");
        }
        if (OLD.Outro != NEW.Outro)
        {
            log.Append("Outro do " + strItem.ToLower() + " alterado de '" + OLD.Outro.ToString() + "' para '" + NEW.Outro.ToString() + "'.\n");
        }
        if (OLD.CompoeTotalNF != NEW.CompoeTotalNF)
        {
            log.Append("CompoeTotalNF do " + strItem.ToLower() + " alterado de '" + OLD.CompoeTotalNF.ToString() + "' para '" + NEW.CompoeTotalNF.ToString() + "'.\n");
        }
        if (OLD.NumeroPedidoCompra != NEW.NumeroPedidoCompra)
        {
            log.Append("NumeroPedidoCompra do " + strItem.ToLower() + " alterado de '" + OLD.NumeroPedidoCompra + "' para '" + NEW.NumeroPedidoCompra + "'.\n");
        }
        if (OLD.ItemPedidoCompra != NEW.ItemPedidoCompra)
        {
            log.Append("ItemPedidoCompra do " + strItem.ToLower() + " alterado de '" + OLD.ItemPedidoCompra + "' para '" + NEW.ItemPedidoCompra + "'.\n");
        }
        if (OLD.FCI != NEW.FCI)
        {
            log.Append("FCI do " + strItem.ToLower() + " alterado de '" + OLD.FCI + "' para '" + NEW.FCI + "'.\n");
        }
        if (OLD.TotTrib != NEW.TotTrib)
        {
            log.Append("TotTrib do " + strItem.ToLower() + " alterado de '" + OLD.TotTrib.ToString() + "' para '" + NEW.TotTrib.ToString() + "'.\n");
        }
        if (OLD.Adicao != NEW.Adicao)
        {
            log.Append("Adicao do " + strItem.ToLower() + " alterado de '" + OLD.Adicao + "' para '" + NEW.Adicao + "'.\n");
        }
        if (OLD.CEST != NEW.CEST)
        {
            log.Append("CEST do " + strItem.ToLower() + " alterado de '" + OLD.CEST + "' para '" + NEW.CEST + "'.\n");
        }
        if (OLD.Indicador_Escala != NEW.Indicador_Escala)
        {
            log.Append("Indicador_Escala do " + strItem.ToLower() + " alterado de '" + OLD.Indicador_Escala + "' para '" + NEW.Indicador_Escala + "'.\n");
        }
        if (OLD.CNPJ_Fabricante != NEW.CNPJ_Fabricante)
        {
            log.Append("CNPJ_Fabricante do " + strItem.ToLower() + " alterado de '" + OLD.CNPJ_Fabricante + "' para '" + NEW.CNPJ_Fabricante + "'.\n");
        }
        if (OLD.Codigo_Beneficio != NEW.Codigo_Beneficio)
        {
            log.Append("Codigo_Beneficio do " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Beneficio + "' para '" + NEW.Codigo_Beneficio + "'.\n");
        }
        if (OLD.InfAdProd != NEW.InfAdProd)
        {
            log.Append("InfAdProd do " + strItem.ToLower() + " alterado de '" + OLD.InfAdProd + "' para '" + NEW.InfAdProd + "'.\n");
        }
        if (OLD.Valor_IPI_Devolvido != NEW.Valor_IPI_Devolvido)
        {
            log.Append("Valor_IPI_Devolvido do " + strItem.ToLower() + " alterado de '" + OLD.Valor_IPI_Devolvido.ToString() + "' para '" + NEW.Valor_IPI_Devolvido.ToString() + "'.\n");
        }
        if (OLD.Percentual_IPI_Devolvido != NEW.Percentual_IPI_Devolvido)
        {
            log.Append("Percentual_IPI_Devolvido do " + strItem.ToLower() + " alterado de '" + OLD.Percentual_IPI_Devolvido.ToString() + "' para '" + NEW.Percentual_IPI_Devolvido.ToString() + "'.\n");
        }
        if (OLD.CadastroID != NEW.CadastroID)
        {
            log.Append("CadastroID do " + strItem.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");
        }
        if (OLD.DataCadastro != NEW.DataCadastro)
        {
            log.Append("DataCadastro do " + strItem.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");
        }
        // The header naming the new description is added at the front only when some field
        // differed, so an unchanged item yields an empty string. For an item described 'X' whose
        // quantity changes from 2 to 3, the result is the header NFModelo5565_Itens 'X' alterado:
        // followed by Quantidade do nfmodelo5565_itens alterado de '2' para '3'.
        if (log.ToString() != "")
        {
            log.Insert(0, strItem + " '" + NEW.Descricao + "' alterado:\n");
        }
        // Update records this text even when it is empty, as long as a row changed.
        return log.ToString();
    }
}
