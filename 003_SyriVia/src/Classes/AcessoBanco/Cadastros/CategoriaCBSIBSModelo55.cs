/*
 * Reads and writes the CategoriaCBSIBSModelo55 table and its two dependent tables through one
 * Connection that each instance owns. It covers single-record insert, update, delete and toggle,
 * reads by ID, GUID or company, a paged grid, a dropdown search, and duplicate checks. Before
 * building SQL, methods check whether the optional GUID, Codigo and Transicao columns exist and
 * cache each answer for the instance. They then splice in either the real column or a typed
 * placeholder, so one body of code runs against both table layouts. Every method writes
 * CommandText and adds parameters on the shared command, so the column checks run before the final
 * text and parameters are set. Full rows are turned into entities by MapCategoria, which tolerates
 * the optional columns being absent.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SyriVia.BusinessObject;
using SyriVia.Classes;
using SyriVia.Classes.AcessoDados.Cadastros;
using CategoriaCBSIBSModelo55Dados = SyriVia.Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo55;

namespace SyriVia.Classes.AcessoBanco.Cadastros;

/// <summary>
/// Classe de acesso ao banco para Categoria CBS/IBS (Modelo 55)
/// </summary>
public class CategoriaCBSIBSModelo55
{
    /// <summary>
    /// One connection per instance. Its ComandoSQL is reused by every method and by the column
    /// checks, each of which overwrites CommandText with its own query.
    /// </summary>
    private readonly Connection _cn;
    /// <summary>
    /// Supplies EmpresaID for company filters and inserts, and UserID for CadastroID. When null,
    /// Insert and Update return a failed result, the select methods return null, and the Exists
    /// checks drop the company filter.
    /// </summary>
    private readonly UsuarioBO _userBO;

    /// <summary>
    /// Holds the ID from the last successful Update, or whatever Insert's ExecutaComando hands back
    /// through its out argument.
    /// </summary>
    private long _categoriaCBSIBSID;
    /// <summary>
    /// Cached results of the column checks. Null means not checked yet; once a value is set, that
    /// column is not checked again on this instance.
    /// </summary>
    private bool? _hasGuidColumn;
    private bool? _hasTransicaoColumn;
    private bool? _hasCodigoColumn;

    /// <summary>
    /// ID do registro de categoria CBS/IBS
    /// </summary>
    public long CategoriaCBSIBSID
    {
        get => _categoriaCBSIBSID;
        set => _categoriaCBSIBSID = value;
    }

    /// <summary>
    /// Construtor
    /// </summary>
    /// <param name="userBO"></param>
    public CategoriaCBSIBSModelo55(UsuarioBO userBO = null)
    {
        // Each instance creates its own Connection, so the cached column answers and command state
        // are not shared between instances.
        _cn = new Connection();
        _userBO = userBO;
    }

    /// <summary>
    /// Counts sys.columns entries named GUID on the table. The first answer is kept for the life of
    /// the instance, including a false stored after a failed query.
    /// </summary>
    private bool HasGuidColumn()
    {
        if (_hasGuidColumn.HasValue)
            return _hasGuidColumn.Value;

        _cn.ComandoSQL.CommandText = @"
                SELECT COUNT(1)
                FROM sys.columns
                WHERE object_id = OBJECT_ID('CategoriaCBSIBSModelo55')
                  AND name = 'GUID'";
        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        // The column counts as present only when the query succeeded, returned a row and the count
        // is above zero. Any other outcome stores false.
        _hasGuidColumn = bcc.Success && dt != null && dt.Rows.Count > 0 && dt.Rows[0][0].GetValue(0) > 0;
        return _hasGuidColumn.Value;
    }

    /// <summary>
    /// Returns the select fragment for GUID. When the column is missing, a NULL typed as
    /// uniqueidentifier and aliased GUID keeps dr["GUID"] readable, and it returns DBNull.
    /// </summary>
    private string GetGuidSelectSql(string alias = "c")
    {
        if (!HasGuidColumn())
            return "CAST(NULL AS uniqueidentifier) AS GUID";
        return $"{alias}.GUID AS GUID";
    }

    /// <summary>
    /// Works like HasGuidColumn but uses COL_LENGTH, which is NULL for a missing column. The CASE
    /// turns that into 0 or 1 under the name HasColumn, which the next lines read.
    /// </summary>
    private bool HasTransicaoColumn()
    {
        if (_hasTransicaoColumn.HasValue)
            return _hasTransicaoColumn.Value;

        _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaCBSIBSModelo55', 'Transicao') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";
        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        // True only when the query succeeded and HasColumn is 1. A failed check is cached as false
        // like a missing column.
        _hasTransicaoColumn = bcc.Success && dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["HasColumn"]) == 1;
        return _hasTransicaoColumn.Value;
    }

    /// <summary>
    /// Without the column, a constant false bit named Transicao keeps the projection shape, so
    /// readers get false instead of a missing-column error.
    /// </summary>
    private string GetTransicaoSelectSql(string alias = "c")
    {
        if (!HasTransicaoColumn())
            return "CAST(0 AS BIT) AS Transicao";
        return $"{alias}.Transicao AS Transicao";
    }

    /// <summary>
    /// Same cached COL_LENGTH check as HasTransicaoColumn, here for Codigo.
    /// </summary>
    private bool HasCodigoColumn()
    {
        if (_hasCodigoColumn.HasValue)
            return _hasCodigoColumn.Value;

        _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaCBSIBSModelo55', 'Codigo') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";
        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        _hasCodigoColumn = bcc.Success && dt != null && dt.Rows.Count > 0 && Convert.ToInt32(dt.Rows[0]["HasColumn"]) == 1;
        return _hasCodigoColumn.Value;
    }

    /// <summary>
    /// Without the column, an empty string named Codigo keeps the projection shape. An empty alias
    /// returns the bare column name with no AS clause; every caller in this class passes c.
    /// </summary>
    private string GetCodigoSelectSql(string alias = "c")
    {
        if (!HasCodigoColumn())
            return "'' AS Codigo";
        if (!string.IsNullOrEmpty(alias))
            return $"{alias}.Codigo AS Codigo";
        return "Codigo";
    }

    /// <summary>
    /// Insere um registro de categoria CBS/IBS
    /// </summary>
    /// <param name="classe">Instância da Classe CategoriaCBSIBSModelo55</param>
    /// <returns></returns>
    public ErrorComando Insert(ref CategoriaCBSIBSModelo55Dados classe)
    {
        // Without a user there is no company or author ID to write, so the insert is refused with
        // -1 affected rows and no SQL is run.
        if (_userBO == null)
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };

        // The checks run here, before CommandText is set below, so their own queries cannot
        // replace the insert text.
        var hasTransicao = HasTransicaoColumn();
        var hasCodigo = HasCodigoColumn();
        // The fragments carry their own commas. Codigo's trails because it sits before Descricao,
        // and Transicao's leads because it follows CadastroID. With Codigo present and Transicao
        // absent, the lists read "EmpresaID, Codigo, Descricao, … CadastroID" and "@EmpresaID,
        // @Codigo, @Descricao, … @CadastroID".
        var colCodigo = hasCodigo ? "Codigo, " : string.Empty;
        var valCodigo = hasCodigo ? "@Codigo, " : string.Empty;
        var colTransicao = hasTransicao ? ", Transicao" : string.Empty;
        var valTransicao = hasTransicao ? ", @Transicao" : string.Empty;

        // The plain INSERT is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT along with the table
        // and identity column names, and the text it returns is what gets executed.
        var sql = Utils.Get_InsertSQL_DBCCCHECKIDENT(
            "CategoriaCBSIBSModelo55", "CategoriaCBSIBSID",
            $@"INSERT INTO CategoriaCBSIBSModelo55
                    (EmpresaID, {colCodigo}Descricao, Ativo,
                     AliquotaCBS, ReducaoAliquotaCBS, DiferimentoCBS,
                     UsaReducaoCBS, UsaDiferimentoCBS, UsaDevTribCBS, ZerarAliquotaCBS,
                     UsaTribRegular, TribReg_CSTReg, TribReg_ClassificacaoTributariaReg,
                     UsaCredPresOper, CredPres_Codigo, CredPres_PercIBS, CredPres_PercCBS, UsaCredPresIBSZFM, CredPresZFM_Tipo,
                     UsaIBSCBSMono, Mono_AdRemIBS, Mono_AdRemCBS, MonoReten_AdRemIBS, MonoReten_AdRemCBS,
                     MonoRet_AdRemIBS, MonoRet_AdRemCBS, MonoDif_PercIBS,
                     CadastroID{colTransicao})
                  VALUES
                    (@EmpresaID, {valCodigo}@Descricao, @Ativo,
                     @AliquotaCBS, @ReducaoAliquotaCBS, @DiferimentoCBS,
                     @UsaReducaoCBS, @UsaDiferimentoCBS, @UsaDevTribCBS, @ZerarAliquotaCBS,
                     @UsaTribRegular, @TribReg_CSTReg, @TribReg_ClassificacaoTributariaReg,
                     @UsaCredPresOper, @CredPres_Codigo, @CredPres_PercIBS, @CredPres_PercCBS, @UsaCredPresIBSZFM, @CredPresZFM_Tipo,
                     @UsaIBSCBSMono, @Mono_AdRemIBS, @Mono_AdRemCBS, @MonoReten_AdRemIBS, @MonoReten_AdRemCBS,
                     @MonoRet_AdRemIBS, @MonoRet_AdRemCBS, @MonoDif_PercIBS,
                     @CadastroID{valTransicao})");

        _cn.ComandoSQL.CommandText = sql;
        // EmpresaID and CadastroID come from the user, so any EmpresaID or CadastroID set on
        // classe is ignored on insert.
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
        // Parameters for the optional columns are added under the same flags that built the
        // fragments, so the parameter set always matches the placeholders in the text.
        if (hasCodigo) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo", classe.Codigo));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ativo", classe.Ativo));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaCBS", classe.AliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReducaoAliquotaCBS", classe.ReducaoAliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DiferimentoCBS", classe.DiferimentoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaReducaoCBS", classe.UsaReducaoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaDiferimentoCBS", classe.UsaDiferimentoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaDevTribCBS", classe.UsaDevTribCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarAliquotaCBS", classe.ZerarAliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaTribRegular", classe.UsaTribRegular));
        // Null nullable fields are sent as DBNull.Value because ADO.NET treats a parameter whose
        // Value is a C# null as not supplied, not as SQL NULL.
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TribReg_CSTReg", classe.TribReg_CSTReg ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TribReg_ClassificacaoTributariaReg", classe.TribReg_ClassificacaoTributariaReg ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaCredPresOper", classe.UsaCredPresOper));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_Codigo", classe.CredPres_Codigo ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_PercIBS", classe.CredPres_PercIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_PercCBS", classe.CredPres_PercCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaCredPresIBSZFM", classe.UsaCredPresIBSZFM));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPresZFM_Tipo", classe.CredPresZFM_Tipo ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaIBSCBSMono", classe.UsaIBSCBSMono));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mono_AdRemIBS", classe.Mono_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mono_AdRemCBS", classe.Mono_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoReten_AdRemIBS", classe.MonoReten_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoReten_AdRemCBS", classe.MonoReten_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoRet_AdRemIBS", classe.MonoRet_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoRet_AdRemCBS", classe.MonoRet_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoDif_PercIBS", classe.MonoDif_PercIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CadastroID", _userBO.UserID.Value));
        if (hasTransicao) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Transicao", classe.Transicao));

        _categoriaCBSIBSID = 0;
        // ExecutaComando hands back an ID through the out argument. It is copied into classe only
        // on success, so after a failure classe keeps its previous ID.
        var bcc = _cn.ExecutaComando(false, out _categoriaCBSIBSID);
        if (bcc.Success) classe.CategoriaCBSIBSID = _categoriaCBSIBSID;
        return bcc;
    }

    /// <summary>
    /// Atualiza um registro de categoria CBS/IBS
    /// </summary>
    /// <param name="classe">Instância da Classe CategoriaCBSIBSModelo55</param>
    /// <returns></returns>
    public ErrorComando Update(ref CategoriaCBSIBSModelo55Dados classe)
    {
        // Refused without a user, matching Insert, with -1 affected rows and no SQL run.
        if (_userBO == null)
            return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };

        // The checks run before CommandText is assigned so their queries do not overwrite the
        // UPDATE.
        var hasTransicao = HasTransicaoColumn();
        var hasCodigo = HasCodigoColumn();
        // The Codigo fragment ends in a comma because Descricao follows it. The Transicao fragment
        // starts with one because it follows MonoDif_PercIBS.
        var updateCodigo = hasCodigo ? "Codigo = @Codigo," : string.Empty;
        var updateTransicao = hasTransicao ? ", Transicao = @Transicao" : string.Empty;
        // EmpresaID, CadastroID and DataCadastro are not in the SET list, so they keep their
        // insert-time values. The row is located by CategoriaCBSIBSID alone.
        var sql = $@"UPDATE CategoriaCBSIBSModelo55 SET
                    {updateCodigo}
                    Descricao = @Descricao,
                    Ativo = @Ativo,
                    AliquotaCBS = @AliquotaCBS,
                    ReducaoAliquotaCBS = @ReducaoAliquotaCBS,
                    DiferimentoCBS = @DiferimentoCBS,
                    UsaReducaoCBS = @UsaReducaoCBS,
                    UsaDiferimentoCBS = @UsaDiferimentoCBS,
                    UsaDevTribCBS = @UsaDevTribCBS,
                    ZerarAliquotaCBS = @ZerarAliquotaCBS,
                    UsaTribRegular = @UsaTribRegular,
                    TribReg_CSTReg = @TribReg_CSTReg,
                    TribReg_ClassificacaoTributariaReg = @TribReg_ClassificacaoTributariaReg,
                    UsaCredPresOper = @UsaCredPresOper,
                    CredPres_Codigo = @CredPres_Codigo,
                    CredPres_PercIBS = @CredPres_PercIBS,
                    CredPres_PercCBS = @CredPres_PercCBS,
                    UsaCredPresIBSZFM = @UsaCredPresIBSZFM,
                    CredPresZFM_Tipo = @CredPresZFM_Tipo,
                    UsaIBSCBSMono = @UsaIBSCBSMono,
                    Mono_AdRemIBS = @Mono_AdRemIBS,
                    Mono_AdRemCBS = @Mono_AdRemCBS,
                    MonoReten_AdRemIBS = @MonoReten_AdRemIBS,
                    MonoReten_AdRemCBS = @MonoReten_AdRemCBS,
                    MonoRet_AdRemIBS = @MonoRet_AdRemIBS,
                    MonoRet_AdRemCBS = @MonoRet_AdRemCBS,
                    MonoDif_PercIBS = @MonoDif_PercIBS{updateTransicao}
                WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID";
        _cn.ComandoSQL.CommandText = sql;
        if (hasCodigo) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo", classe.Codigo));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", classe.Descricao));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Ativo", classe.Ativo));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AliquotaCBS", classe.AliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ReducaoAliquotaCBS", classe.ReducaoAliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DiferimentoCBS", classe.DiferimentoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaReducaoCBS", classe.UsaReducaoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaDiferimentoCBS", classe.UsaDiferimentoCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaDevTribCBS", classe.UsaDevTribCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ZerarAliquotaCBS", classe.ZerarAliquotaCBS));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaTribRegular", classe.UsaTribRegular));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TribReg_CSTReg", classe.TribReg_CSTReg ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TribReg_ClassificacaoTributariaReg", classe.TribReg_ClassificacaoTributariaReg ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaCredPresOper", classe.UsaCredPresOper));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_Codigo", classe.CredPres_Codigo ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_PercIBS", classe.CredPres_PercIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPres_PercCBS", classe.CredPres_PercCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaCredPresIBSZFM", classe.UsaCredPresIBSZFM));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CredPresZFM_Tipo", classe.CredPresZFM_Tipo ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UsaIBSCBSMono", classe.UsaIBSCBSMono));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mono_AdRemIBS", classe.Mono_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Mono_AdRemCBS", classe.Mono_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoReten_AdRemIBS", classe.MonoReten_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoReten_AdRemCBS", classe.MonoReten_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoRet_AdRemIBS", classe.MonoRet_AdRemIBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoRet_AdRemCBS", classe.MonoRet_AdRemCBS ?? (object)DBNull.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MonoDif_PercIBS", classe.MonoDif_PercIBS ?? (object)DBNull.Value));
        if (hasTransicao) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Transicao", classe.Transicao));
        // The ID comes from classe. If it matches no row, the UPDATE changes nothing.
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));

        var bcc = _cn.ExecutaComando(false);
        // On success the updated ID is recorded in CategoriaCBSIBSID, mirroring what Insert does
        // with the new ID.
        if (bcc.Success) _categoriaCBSIBSID = classe.CategoriaCBSIBSID;
        return bcc;
    }

    /// <summary>
    /// Deleta um registro de categoria CBS/IBS
    /// </summary>
    /// <param name="categoriaCBSIBSID"></param>
    /// <returns></returns>
    public ErrorComando Delete(long categoriaCBSIBSID)
    {
        // One batch removes the rows keyed by this ID in CategoriaCBSIBSModelo55_Municipios and
        // CategoriaCBSIBSModelo55_UFs before the main row, all sharing the single
        // @CategoriaCBSIBSID parameter. An ID that matches nothing deletes nothing.
        var sql = @"
                DELETE FROM CategoriaCBSIBSModelo55_Municipios WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID
                DELETE FROM CategoriaCBSIBSModelo55_UFs WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID
                DELETE FROM CategoriaCBSIBSModelo55 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID";
        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));
        return _cn.ExecutaComando(false);
    }

    /// <summary>
    /// Ativa ou desativa um registro de categoria CBS/IBS
    /// </summary>
    /// <param name="categoriaCBSIBSID"></param>
    /// <returns></returns>
    public ErrorComando UpdateAtivo(long categoriaCBSIBSID)
    {
        // Ativo ^ 1 flips the bit in one statement without reading it first: 1 becomes 0 and 0
        // becomes 1, while a NULL Ativo stays NULL.
        var sql = @"UPDATE CategoriaCBSIBSModelo55 SET Ativo = Ativo^1 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID";
        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));
        return _cn.ExecutaComando(false);
    }

    /// <summary>
    /// Seleciona um registro de categoria CBS/IBS pelo ID
    /// </summary>
    /// <param name="categoriaCBSIBSID"></param>
    /// <returns></returns>
    public CategoriaCBSIBSModelo55Dados SelectByID(long categoriaCBSIBSID)
    {
        // Returns null without a user because the query needs the user's EmpresaID.
        if (_userBO == null)
            return null;

        // The select fragments are built during interpolation, so their column checks finish
        // before CommandText is assigned. The company filter makes an ID from another company
        // return null. The INNER JOIN drops rows whose CadastroID has no matching user. NOLOCK
        // reads without shared locks, so uncommitted changes can be seen.
        var sql = $@"
                SELECT c.CategoriaCBSIBSID, {GetGuidSelectSql("c")}, c.EmpresaID, {GetCodigoSelectSql("c")}, {GetTransicaoSelectSql("c")}, c.Descricao, c.Ativo,
                       c.AliquotaCBS, c.ReducaoAliquotaCBS, c.DiferimentoCBS,
                       c.UsaReducaoCBS, c.UsaDiferimentoCBS, c.UsaDevTribCBS, c.ZerarAliquotaCBS,
                       c.UsaTribRegular, c.TribReg_CSTReg, c.TribReg_ClassificacaoTributariaReg,
                       c.UsaCredPresOper, c.CredPres_Codigo, c.CredPres_PercIBS, c.CredPres_PercCBS, c.UsaCredPresIBSZFM, c.CredPresZFM_Tipo,
                       c.UsaIBSCBSMono, c.Mono_AdRemIBS, c.Mono_AdRemCBS, c.MonoReten_AdRemIBS, c.MonoReten_AdRemCBS,
                       c.MonoRet_AdRemIBS, c.MonoRet_AdRemCBS, c.MonoDif_PercIBS,
                       c.CadastroID, c.DataCadastro,
                       u.Nome as Cadastro
                  FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                  INNER JOIN Users u WITH (NOLOCK) ON u.UserID = c.CadastroID
                 WHERE c.EmpresaID = @EmpresaID AND c.CategoriaCBSIBSID = @CategoriaCBSIBSID";
        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        // Only the first row is mapped. A failed query and no match both yield null.
        if (bcc.Success && dt != null && dt.Rows.Count > 0)
        {
            var dr = dt.Rows[0];
            return MapCategoria(dr);
        }
        return null;
    }

    /// <summary>
    /// Seleciona um registro de categoria CBS/IBS pelo GUID
    /// </summary>
    /// <param name="GUID"></param>
    /// <returns></returns>
    public CategoriaCBSIBSModelo55Dados SelectByGUID(Guid GUID)
    {
        if (_userBO == null)
            return null;

        // Returns null when the table has no GUID column, since the query below names c.GUID
        // directly instead of using the placeholder fragment.
        if (!HasGuidColumn())
            return null;

        // Same projection and joins as SelectByID, but matched on GUID within the user's company.
        var sql = $@"
                SELECT c.CategoriaCBSIBSID, c.GUID, c.EmpresaID, {GetCodigoSelectSql("c")}, {GetTransicaoSelectSql("c")}, c.Descricao, c.Ativo,
                       c.AliquotaCBS, c.ReducaoAliquotaCBS, c.DiferimentoCBS,
                       c.UsaReducaoCBS, c.UsaDiferimentoCBS, c.UsaDevTribCBS, c.ZerarAliquotaCBS,
                       c.UsaTribRegular, c.TribReg_CSTReg, c.TribReg_ClassificacaoTributariaReg,
                       c.UsaCredPresOper, c.CredPres_Codigo, c.CredPres_PercIBS, c.CredPres_PercCBS, c.UsaCredPresIBSZFM, c.CredPresZFM_Tipo,
                       c.UsaIBSCBSMono, c.Mono_AdRemIBS, c.Mono_AdRemCBS, c.MonoReten_AdRemIBS, c.MonoReten_AdRemCBS,
                       c.MonoRet_AdRemIBS, c.MonoRet_AdRemCBS, c.MonoDif_PercIBS,
                       c.CadastroID, c.DataCadastro,
                       u.Nome as Cadastro
                  FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                  INNER JOIN Users u WITH (NOLOCK) ON u.UserID = c.CadastroID
                 WHERE c.EmpresaID = @EmpresaID AND c.GUID = @GUID";
        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        if (bcc.Success && dt != null && dt.Rows.Count > 0)
        {
            var dr = dt.Rows[0];
            return MapCategoria(dr);
        }
        // No row or a failed query yields null, the same as a missing user or a missing GUID
        // column.
        return null;
    }

    /// <summary>
    /// Seleciona todos os registros de categoria CBS/IBS de uma empresa
    /// </summary>
    /// <param name="empresaID"></param>
    /// <returns></returns>
    public List<CategoriaCBSIBSModelo55Dados> SelectListByEmpresaID(int empresaID)
    {
        // The user is required here only as a gate; the company comes from the argument.
        if (_userBO == null)
            return null;

        // Filters by the empresaID argument rather than the user's company, so the caller decides
        // which company is listed. The join to Users also supplies the author name as Cadastro.
        var sql = $@"SELECT c.CategoriaCBSIBSID, {GetGuidSelectSql("c")}, c.EmpresaID, {GetCodigoSelectSql("c")}, {GetTransicaoSelectSql("c")}, c.Descricao, c.Ativo,
                       AliquotaCBS, ReducaoAliquotaCBS, DiferimentoCBS,
                       UsaReducaoCBS, UsaDiferimentoCBS, UsaDevTribCBS, ZerarAliquotaCBS,
                       UsaTribRegular, TribReg_CSTReg, TribReg_ClassificacaoTributariaReg,
                       UsaCredPresOper, CredPres_Codigo, CredPres_PercIBS, CredPres_PercCBS, UsaCredPresIBSZFM, CredPresZFM_Tipo,
                       UsaIBSCBSMono, Mono_AdRemIBS, Mono_AdRemCBS, MonoReten_AdRemIBS, MonoReten_AdRemCBS,
                       MonoRet_AdRemIBS, MonoRet_AdRemCBS, MonoDif_PercIBS,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
                FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                WHERE c.EmpresaID = @EmpresaID";
        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", empresaID));

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        // A failure and no rows both give an empty list, unlike the null returned when there is no
        // user.
        var list = new List<CategoriaCBSIBSModelo55Dados>();
        if (bcc.Success && dt != null && dt.Rows.Count > 0)
        {
            foreach (DataRow dr in dt.Rows) list.Add(MapCategoria(dr));
        }
        return list;
    }

    /// <summary>
    /// Seleciona dados para DataTable com paginação e filtros
    /// </summary>
    /// <param name="datatable"></param>
    /// <returns></returns>
    public List<CategoriaCBSIBSModelo55Dados> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
    {
        // Returns null without a user because the user's EmpresaID filters every query below.
        if (_userBO == null)
            return null;

        var listCategorias = new List<CategoriaCBSIBSModelo55Dados>();
        var sqlPesquisa = new StringBuilder();

        // For the Ativo column filter, the comma-separated search value is split and trimmed, and
        // each piece is kept only if it parses as an int, so only numbers reach the IN list. For
        // "1, x,0" the list becomes "1,0" and the fragment " AND c.Ativo in (1,0) ". If nothing
        // parses, no Ativo filter is added.
        var ativo = "";
        if (datatable.columns.Find(x => x.data == "Ativo") != null)
        {
            if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
            {
                ativo = string.Join(",", (datatable.columns.Find(x => x.data == "Ativo").search.value ?? "")
                    .Split(',').Select(v => v.Trim()).Where(v => int.TryParse(v, out _)));
            }
        }
        ativo = string.IsNullOrEmpty(ativo) ? "" : $" AND c.Ativo in ({ativo}) ";
        // search.value of the DataCadastro column holds the start of the date range; empty means
        // no lower bound.
        DateTime? DataCadastroInicio = null;
        if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
        {
            if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                    DataCadastroInicio = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);
            }
        }
        // The end of the range travels in search.regex of the same column. Empty or the literal
        // "false", in any case, means no upper bound.
        DateTime? DataCadastroFim = null;
        if (datatable.columns.Find(x => x.data == "DataCadastro") != null)
        {
            if (datatable.columns.Find(x => x.data == "DataCadastro").search != null)
            {
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                    if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                        DataCadastroFim = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);
            }
        }

        // The Codigo search clauses are spliced in only when the column exists, so the WHERE never
        // names a missing column.
        var hasCodigo = HasCodigoColumn();
        var searchCodigo = hasCodigo ? @"OR c.Codigo LIKE '%' + @Search + '%'
                        OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Search + '%'" : string.Empty;

        // Both the count and the page query use this shared FROM/WHERE, so they see the same
        // filters. Dates become yyyy-MM-dd literals compared against the date part of
        // DataCadastro, inclusive at both ends. An @Search of '' disables the free-text test.
        // Otherwise it matches the code, "code - description", the description, the user name, or
        // DataCadastro rendered in style 103 (dd/mm/yyyy).
        var resultSQLContarTotalQuantidades = $@"FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.EmpresaID = @EmpresaID
                    {(DataCadastroInicio.HasValue ? $@"AND CAST(c.DataCadastro AS DATE) >= '{DataCadastroInicio.Value:yyyy-MM-dd}'" : "")}
                    {(DataCadastroFim.HasValue ? $@"AND CAST(c.DataCadastro AS DATE) <= '{DataCadastroFim.Value:yyyy-MM-dd}'" : "")}
                    {ativo}
                    AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%')
                    AND (@Search = ''
                        {searchCodigo}
                        OR c.Descricao LIKE '%' + @Search + '%'
                        OR uc.Nome LIKE '%' + @Search + '%'
                        OR CONVERT(VARCHAR, c.DataCadastro,103) LIKE '%' + @Search + '%')
                ";

        // When the client sends recordsTotal 0, a COUNT_BIG over the filtered rows is stored in
        // @QuantidadeTotal. Later requests send the total back, and it is written into the SELECT
        // as a number, which skips the count.
        if (datatable.recordsTotal == 0)
        {
            sqlPesquisa.AppendLine($@"DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
            sqlPesquisa.AppendLine($@"{resultSQLContarTotalQuantidades}); ");
        }

        // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so each returned row carries the
        // count of all filtered rows. With 45 matches, start 20 and length 10, ten rows come back,
        // each with Resultados 45.
        sqlPesquisa.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? $@"@QuantidadeTotal" : $"{datatable.recordsTotal}")} AS QuantidadeTotal,
                    COUNT_BIG(1) OVER() AS Resultados,
                    c.CategoriaCBSIBSID, {GetGuidSelectSql("c")}, {GetCodigoSelectSql("c")}, {GetTransicaoSelectSql("c")}, c.Descricao, c.Ativo, c.DataCadastro, uc.Nome as Cadastro
            ");

        sqlPesquisa.AppendLine($@"{resultSQLContarTotalQuantidades}");

        // Only the first sort entry is used, and its column index picks the entry from
        // datatable.columns.
        if (datatable.order.Count > 0)
        {
            var orders = datatable.order[0];
            var column = datatable.columns[orders.column];
            var collumnData = column.data;
            // Known names map to qualified columns, and Codigo falls back to the ID when the
            // column is missing. Any other name is used as written only if it is a plain
            // identifier such as Descricao; otherwise the sort falls back to the ID. This way the
            // text spliced into ORDER BY holds no spaces or symbols.
            switch (column.data)
            {
                case "CategoriaCBSIBSID":
                    collumnData = "c.CategoriaCBSIBSID";
                    break;
                case "Codigo":
                    collumnData = hasCodigo ? "c.Codigo" : "c.CategoriaCBSIBSID";
                    break;
                default:
                    if (!Regex.IsMatch(collumnData ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                        collumnData = "c.CategoriaCBSIBSID";
                    break;
            }
            // Direction is ASC only for "asc" in any case; every other value becomes DESC.
            var direcao = orders.dir.ToUpper() == "ASC" ? "ASC" : "DESC";
            sqlPesquisa.AppendLine($"ORDER BY {collumnData} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
        }
        else
        {
            // OFFSET/FETCH requires an ORDER BY, so without a requested sort the newest IDs come
            // first.
            sqlPesquisa.AppendLine($"ORDER BY c.CategoriaCBSIBSID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
        }

        _cn.ComandoSQL.CommandText = sqlPesquisa.ToString();
        // The column checks all ran while the text was being built, so nothing overwrites the
        // command between here and execution.
        _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
        _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
        _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
        // The global search is trimmed. A missing search object or an empty value becomes '',
        // which the WHERE treats as no free-text filter.
        _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : string.IsNullOrEmpty(datatable.search.value) ? "" : datatable.search.value.Trim());
        // A null column value is sent as '', which turns the pattern into '%%' and matches any
        // non-null description.
        _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim());

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        if (bcc.Success && dt != null && dt.Rows.Count > 0)
        {
            foreach (DataRow dr in dt.Rows)
            {
                // Page rows carry only grid fields. When their columns are missing, GUID, Codigo
                // and Transicao come from the placeholder fragments as DBNull, '' and false.
                var categoria = new CategoriaCBSIBSModelo55Dados
                {
                    CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue(0L),
                    GUID = dr["GUID"] != DBNull.Value ? (Guid?)dr["GUID"] : null,
                    Codigo = dr["Codigo"].ToString(),
                    Transicao = dr.Table.Columns.Contains("Transicao") && dr["Transicao"] != DBNull.Value ? Convert.ToBoolean(dr["Transicao"]) : false,
                    Descricao = dr["Descricao"].ToString(),
                    Ativo = dr["Ativo"].GetValue(false),
                    DataCadastro = dr["DataCadastro"].GetValue(DateTime.MinValue),
                    Cadastro = dr["Cadastro"].ToString(),
                };
                listCategorias.Add(categoria);
            }
            // Both totals are read from the first row and written back into datatable for the
            // response. When no row comes back, they keep the values the request had.
            datatable.recordsTotal = dt.Rows[0]["QuantidadeTotal"].GetValue(0L);
            datatable.recordsFiltered = dt.Rows[0]["Resultados"].GetValue(0L);
        }
        return listCategorias;
    }

    /// <summary>
    /// Seleciona dados para Selectize
    /// </summary>
    /// <param name="selectize"></param>
    /// <returns></returns>
    public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
    {
        // Returns null without a user, since the user's EmpresaID filters both branches of the
        // query.
        if (_userBO == null)
            return null;

        var listOutput = new List<SelectizeAjaxPostModelBOOutput>();
        var sqlPesquisa = new StringBuilder();

        // Without a Codigo column, an empty string named Codigo keeps both UNION branches the same
        // shape and lets the row reader find the column.
        var hasCodigo = HasCodigoColumn();
        var codigoSelect = hasCodigo ? $"c.Codigo" : "'' AS Codigo";

        // The first branch lists only active categories of the user's company.
        sqlPesquisa.AppendLine($@"
                SELECT c.CategoriaCBSIBSID, {codigoSelect}, c.Descricao
                FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                WHERE c.EmpresaID = @EmpresaID AND c.Ativo = 1");

        // The text filter is added only for non-empty input. The COALESCE guard inside it is then
        // always false, so one of the LIKE tests must match.
        if (!string.IsNullOrEmpty(selectize.inputText))
        {
            var col = hasCodigo ? @"AND (
                        COALESCE(@Text, '') = ''
                        OR c.Codigo LIKE '%' + @Text + '%'
                        OR c.Descricao LIKE '%' + @Text + '%'
                        OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')" : @"AND (
                        COALESCE(@Text, '') = ''
                        OR c.Descricao LIKE '%' + @Text + '%')";
            sqlPesquisa.AppendLine(col);
            _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
        }

        // When a current value is given, a UNION adds that record by ID even if it is inactive or
        // does not match the text, so the selected item can still be shown. UNION also drops the
        // duplicate when the record already appears in the first branch.
        if (!string.IsNullOrEmpty(selectize.inputValue))
        {
            sqlPesquisa.AppendLine($@"UNION
                    SELECT c.CategoriaCBSIBSID, {codigoSelect}, c.Descricao
                    FROM CategoriaCBSIBSModelo55 c WITH (NOLOCK)
                    WHERE c.EmpresaID = @EmpresaID AND c.CategoriaCBSIBSID = @Value");
            _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
        }
        // This ORDER BY applies to the whole UNION and refers to the output column names.
        sqlPesquisa.AppendLine(hasCodigo ? "ORDER BY Codigo, Descricao" : "ORDER BY Descricao");

        _cn.ComandoSQL.CommandText = sqlPesquisa.ToString();
        // @EmpresaID is added last because both branches share it; the optional parameters were
        // added only when their clauses were appended.
        _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);

        if (bcc.Success && dt != null && dt.Rows.Count > 0)
        {
            foreach (DataRow dr in dt.Rows)
            {
                // The display text is "code - description", or just the description when the code
                // is blank. For example, code 01 and description Geral give "01 - Geral".
                listOutput.Add(new SelectizeAjaxPostModelBOOutput
                {
                    ID = dr["CategoriaCBSIBSID"].ToString(),
                    Text = string.IsNullOrWhiteSpace(dr["Codigo"].ToString())
                            ? dr["Descricao"].ToString()
                            : dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString()
                });
            }
            return listOutput;
        }

        // An empty result, whether the query failed or found nothing, yields a single item with an
        // empty ID and a message instead of an empty list.
        listOutput.Add(new SelectizeAjaxPostModelBOOutput
        {
            ID = "",
            Text = "Nenhuma Categoria CBS/IBS cadastrada!",
        });

        return listOutput;
    }

    /// <summary>
    /// Verifica se existe um registro de categoria CBS/IBS com a descrição informada
    /// </summary>
    /// <param name="descricao"></param>
    /// <param name="categoriaCBSIBSID"></param>
    /// <returns></returns>
    public bool SelectByDescricaoExists(string descricao, long? categoriaCBSIBSID = null)
    {
        // Exact match on Descricao. The company filter is added only when a user is present, so
        // without one the check spans every company.
        var empresa = _userBO != null ? @"AND EmpresaID = @EmpresaID" : string.Empty;
        var sql = $@"SELECT Descricao
                                   FROM CategoriaCBSIBSModelo55 WITH (NOLOCK)
                                   WHERE Descricao = @Descricao
                                   {empresa}
                                   {(categoriaCBSIBSID.HasValue ? "AND CategoriaCBSIBSID <> @CategoriaCBSIBSID" : "")}";

        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Descricao", descricao));
        if (_userBO != null) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
        // When editing, passing the record's own ID excludes it. Saving record 7 with its own
        // description returns false unless another row uses that description.
        if (categoriaCBSIBSID.HasValue) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        // A failed query reads the same as "not found".
        return bcc.Success && dt != null && dt.Rows.Count > 0;
    }

    /// <summary>
    /// Verifica se existe um registro de categoria CBS/IBS com o código informado
    /// </summary>
    /// <param name="codigo">Código a verificar</param>
    /// <param name="categoriaCBSIBSID">ID a excluir da verificação (para edições)</param>
    /// <returns>True se o código já existe, False caso contrário</returns>
    public bool SelectByCodigoExists(string codigo, long? categoriaCBSIBSID = null)
    {
        // Without a Codigo column no code can clash, so false is returned without running a query.
        if (!HasCodigoColumn())
            return false;

        // Same pattern as SelectByDescricaoExists: exact match, an optional company filter, and
        // optional exclusion of the record being edited.
        var empresa = _userBO != null ? @"AND EmpresaID = @EmpresaID" : string.Empty;
        var sql = $@"SELECT Codigo
                                   FROM CategoriaCBSIBSModelo55 WITH (NOLOCK)
                                   WHERE Codigo = @Codigo
                                   {empresa}
                                   {(categoriaCBSIBSID.HasValue ? "AND CategoriaCBSIBSID <> @CategoriaCBSIBSID" : "")}";

        _cn.ComandoSQL.CommandText = sql;
        _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Codigo", codigo));
        if (_userBO != null) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
        if (categoriaCBSIBSID.HasValue) _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

        var bcc = new ErrorComando();
        var dt = _cn.ExecutaSelect(ref bcc);
        return bcc.Success && dt != null && dt.Rows.Count > 0;
    }

    /// <summary>
    /// Builds the full entity from a row of SelectByID, SelectByGUID or SelectListByEmpresaID.
    /// Columns.Contains guards GUID, Codigo, Transicao and Cadastro; every other column read here
    /// must be in the projection.
    /// </summary>
    private CategoriaCBSIBSModelo55Dados MapCategoria(DataRow dr)
    {
        var c = new CategoriaCBSIBSModelo55Dados();
        c.CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue(0L);
        // The GUID cast works because the column or its NULL placeholder is typed
        // uniqueidentifier; DBNull maps to null.
        c.GUID = dr.Table.Columns.Contains("GUID") && dr["GUID"] != DBNull.Value ? (Guid?)dr["GUID"] : null;
        c.EmpresaID = dr["EmpresaID"].GetValue(0);
        c.Codigo = dr.Table.Columns.Contains("Codigo") ? dr["Codigo"].ToString() : string.Empty;
        // A missing column or NULL gives false; otherwise the stored value is converted to bool.
        c.Transicao = dr.Table.Columns.Contains("Transicao") && dr["Transicao"] != DBNull.Value ? Convert.ToBoolean(dr["Transicao"]) : false;
        c.Descricao = dr["Descricao"].ToString();
        c.Ativo = dr["Ativo"].GetValue(false);
        c.AliquotaCBS = dr["AliquotaCBS"].GetValue(0m);
        c.ReducaoAliquotaCBS = dr["ReducaoAliquotaCBS"].GetValue(0m);
        c.DiferimentoCBS = dr["DiferimentoCBS"].GetValue(0m);
        c.UsaReducaoCBS = dr["UsaReducaoCBS"].GetValue(false);
        c.UsaDiferimentoCBS = dr["UsaDiferimentoCBS"].GetValue(false);
        c.UsaDevTribCBS = dr["UsaDevTribCBS"].GetValue(false);
        c.ZerarAliquotaCBS = dr["ZerarAliquotaCBS"].GetValue(false);
        c.UsaTribRegular = dr["UsaTribRegular"].GetValue(false);
        // DBNull.ToString() returns an empty string, so a NULL code or classification comes back
        // as "" rather than null, unlike the DBNull that Insert writes for null.
        c.TribReg_CSTReg = dr["TribReg_CSTReg"].ToString();
        c.TribReg_ClassificacaoTributariaReg = dr["TribReg_ClassificacaoTributariaReg"].ToString();
        c.UsaCredPresOper = dr["UsaCredPresOper"].GetValue(false);
        c.CredPres_Codigo = dr["CredPres_Codigo"].ToString();
        // Direct unboxing to decimal? or int? requires the stored type to be exactly decimal or
        // int; NULL becomes null.
        c.CredPres_PercIBS = dr["CredPres_PercIBS"] != DBNull.Value ? (decimal?)dr["CredPres_PercIBS"] : null;
        c.CredPres_PercCBS = dr["CredPres_PercCBS"] != DBNull.Value ? (decimal?)dr["CredPres_PercCBS"] : null;
        c.UsaCredPresIBSZFM = dr["UsaCredPresIBSZFM"].GetValue(false);
        c.CredPresZFM_Tipo = dr["CredPresZFM_Tipo"] != DBNull.Value ? (int?)dr["CredPresZFM_Tipo"] : null;
        c.UsaIBSCBSMono = dr["UsaIBSCBSMono"].GetValue(false);
        c.Mono_AdRemIBS = dr["Mono_AdRemIBS"] != DBNull.Value ? (decimal?)dr["Mono_AdRemIBS"] : null;
        c.Mono_AdRemCBS = dr["Mono_AdRemCBS"] != DBNull.Value ? (decimal?)dr["Mono_AdRemCBS"] : null;
        c.MonoReten_AdRemIBS = dr["MonoReten_AdRemIBS"] != DBNull.Value ? (decimal?)dr["MonoReten_AdRemIBS"] : null;
        c.MonoReten_AdRemCBS = dr["MonoReten_AdRemCBS"] != DBNull.Value ? (decimal?)dr["MonoReten_AdRemCBS"] : null;
        c.MonoRet_AdRemIBS = dr["MonoRet_AdRemIBS"] != DBNull.Value ? (decimal?)dr["MonoRet_AdRemIBS"] : null;
        c.MonoRet_AdRemCBS = dr["MonoRet_AdRemCBS"] != DBNull.Value ? (decimal?)dr["MonoRet_AdRemCBS"] : null;
        c.MonoDif_PercIBS = dr["MonoDif_PercIBS"] != DBNull.Value ? (decimal?)dr["MonoDif_PercIBS"] : null;
        c.CadastroID = dr["CadastroID"].GetValue(0);
        c.DataCadastro = dr["DataCadastro"].GetValue(DateTime.MinValue);
        // Cadastro is the joined user name, and is null when the row has no such column.
        c.Cadastro = dr.Table.Columns.Contains("Cadastro") ? dr["Cadastro"].ToString() : null;
        return c;
    }
}
