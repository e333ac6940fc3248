/*
 * Reads and writes rows of the CategoriaCBSIBSModelo62 table in SQL Server for the supplied user's
 * company, through one shared Connection whose command text and parameters each method sets before
 * it executes. Three optional columns (Codigo, Transicao, CriadaPorImportacao) are probed with
 * COL_LENGTH the first time they are needed, and the result is cached per instance. Each statement
 * includes those columns only when the probe found them, and queries put constants in their place
 * otherwise. Write methods return the connection's ErrorComando, the Exists methods return a bool,
 * and the single-row and list selects map rows through MapCategoria.
 */
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public class CategoriaCBSIBSModelo62
    {
        /// <summary>
        /// Every method, including the column probes, runs through this one connection's
        /// ComandoSQL, so a probe must finish before a method assigns its own CommandText.
        /// </summary>
        private readonly Connection _cn;
        /// <summary>
        /// Supplies EmpresaID, which scopes queries to one company, and UserID, which is stored as
        /// CadastroID on insert; when it is null, most methods return a failure, null or an
        /// unfiltered statement instead.
        /// </summary>
        private readonly UsuarioBO _userBO;
        /// <summary>
        /// Holds the key produced by the last successful Insert or the key of the last successful
        /// Update.
        /// </summary>
        private long _categoriaCBSIBSID;
        public long CategoriaCBSIBSID { get => _categoriaCBSIBSID; set => _categoriaCBSIBSID = value; }

        /// <summary>
        /// Cached probe results: null means the probe has not run yet, and after one run the value
        /// stays fixed for the instance's lifetime.
        /// </summary>
        private bool? _hasCriadaPorImportacaoColumn;
        private bool? _hasTransicaoColumn;
        private bool? _hasCodigoColumn;

        /// <summary>
        /// userBO is optional, but Insert, Update and every select except the Exists checks return
        /// a failure or null without it.
        /// </summary>
        public CategoriaCBSIBSModelo62(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Returns whether CriadaPorImportacao exists, running the probe query only on the first
        /// call.
        /// </summary>
        private bool HasCriadaPorImportacaoColumn()
        {
            if (_hasCriadaPorImportacaoColumn.HasValue)
                return _hasCriadaPorImportacaoColumn.Value;

            // COL_LENGTH yields NULL when the column or table is missing, so the CASE turns the
            // lookup into 1 or 0.
            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaCBSIBSModelo62', 'CriadaPorImportacao') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";

            var check = new ErrorComando();
            var tbl = _cn.ExecutaSelect(ref check);
            // A failed query, a null table or an empty result all count as "column absent", and
            // that false is cached, so a failure is not retried on this instance.
            _hasCriadaPorImportacaoColumn = check.Success && tbl != null && tbl.Rows.Count > 0 && Convert.ToInt32(tbl.Rows[0]["HasColumn"]) == 1;

            return _hasCriadaPorImportacaoColumn.Value;
        }

        /// <summary>
        /// Same probe-and-cache pattern for the Transicao column.
        /// </summary>
        private bool HasTransicaoColumn()
        {
            if (_hasTransicaoColumn.HasValue)
                return _hasTransicaoColumn.Value;

            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaCBSIBSModelo62', 'Transicao') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";

            var check = new ErrorComando();
            var tbl = _cn.ExecutaSelect(ref check);
            _hasTransicaoColumn = check.Success && tbl != null && tbl.Rows.Count > 0 && Convert.ToInt32(tbl.Rows[0]["HasColumn"]) == 1;

            return _hasTransicaoColumn.Value;
        }

        /// <summary>
        /// Builds the Transicao select item: with alias "c" and the column present this gives
        /// "c.Transicao AS Transicao"; otherwise it yields a constant false BIT under the same
        /// name, so readers always find a Transicao column.
        /// </summary>
        private string GetTransicaoSelectSql(string alias = "c")
        {
            return HasTransicaoColumn() ? $"{alias}.Transicao AS Transicao" : "CAST(0 AS BIT) AS Transicao";
        }

        /// <summary>
        /// Same probe-and-cache pattern for the Codigo column.
        /// </summary>
        private bool HasCodigoColumn()
        {
            if (_hasCodigoColumn.HasValue)
                return _hasCodigoColumn.Value;

            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN COL_LENGTH('CategoriaCBSIBSModelo62', 'Codigo') IS NOT NULL
                    THEN 1 ELSE 0 END AS HasColumn";

            var check = new ErrorComando();
            var tbl = _cn.ExecutaSelect(ref check);
            _hasCodigoColumn = check.Success && tbl != null && tbl.Rows.Count > 0 && Convert.ToInt32(tbl.Rows[0]["HasColumn"]) == 1;

            return _hasCodigoColumn.Value;
        }

        /// <summary>
        /// With the column missing, an empty-string literal named Codigo keeps dr["Codigo"]
        /// readable; with an empty alias the bare column name is returned.
        /// </summary>
        private string GetCodigoSelectSql(string alias = "c")
        {
            if (!HasCodigoColumn())
                return "'' AS Codigo";

            return !string.IsNullOrEmpty(alias) ? $"{alias}.Codigo AS Codigo" : "Codigo";
        }

        /// <summary>
        /// Inserts the category under the user's company, records the user as creator, and on
        /// success writes the new key back into the caller's object through the ref parameter.
        /// </summary>
        public ErrorComando Insert(ref Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 classe)
        {
            // Returns a failure with LinhasAfetadas -1 instead of throwing when no user was
            // supplied, because EmpresaID and UserID come from it.
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };

            // The probes run before CommandText is set because they overwrite the shared command's
            // text.
            var possuiCriadaPorImportacao = HasCriadaPorImportacaoColumn();
            var possuiTransicao = HasTransicaoColumn();
            var possuiCodigo = HasCodigoColumn();
            // Codigo sits between EmpresaID and Descricao, so its fragments carry a trailing
            // comma; the last two columns follow CadastroID and carry a leading one. With only
            // Codigo present, the list reads "(EmpresaID, Codigo, Descricao, ..., CadastroID)".
            var colunasCodigo = possuiCodigo ? "Codigo, " : string.Empty;
            var valoresCodigo = possuiCodigo ? "@Codigo, " : string.Empty;
            var colunasCrit = possuiCriadaPorImportacao ? ", CriadaPorImportacao" : string.Empty;
            var valoresCrit = possuiCriadaPorImportacao ? ", @CriadaPorImportacao" : string.Empty;
            var colunasTransicao = possuiTransicao ? ", Transicao" : string.Empty;
            var valoresTransicao = possuiTransicao ? ", @Transicao" : string.Empty;

            // The INSERT text is passed to Utils.Get_InsertSQL_DBCCCHECKIDENT together with the
            // table name and the key column, and the string it returns is what is executed.
            string SQL = Utils.Get_InsertSQL_DBCCCHECKIDENT("CategoriaCBSIBSModelo62", "CategoriaCBSIBSID",
                @"INSERT INTO CategoriaCBSIBSModelo62
                    (EmpresaID, " + colunasCodigo + @"Descricao, Ativo,
                     AliquotaCBS, ReducaoAliquotaCBS, DiferimentoCBS,
                     UsaReducaoCBS, UsaDiferimentoCBS, UsaDevTribCBS, ZerarAliquotaCBS,
                     CadastroID" + colunasCrit + colunasTransicao + @")
                  VALUES
                    (@EmpresaID, " + valoresCodigo + @"@Descricao, @Ativo,
                     @AliquotaCBS, @ReducaoAliquotaCBS, @DiferimentoCBS,
                     @UsaReducaoCBS, @UsaDiferimentoCBS, @UsaDevTribCBS, @ZerarAliquotaCBS,
                     @CadastroID" + valoresCrit + valoresTransicao + ")");

            _cn.ComandoSQL.CommandText = SQL;
            // Company and creator are taken from the user, not from the object being saved.
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            // Parameters are added under the same flags that built the column lists, so every
            // placeholder in the SQL has a matching parameter.
            if (possuiCodigo)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCBS", classe.AliquotaCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaCBS", classe.ReducaoAliquotaCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoCBS", classe.DiferimentoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoCBS", classe.UsaReducaoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoCBS", classe.UsaDiferimentoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribCBS", classe.UsaDevTribCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaCBS", classe.ZerarAliquotaCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", _userBO.UserID.Value));
            if (possuiCriadaPorImportacao)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CriadaPorImportacao", classe.CriadaPorImportacao));
            if (possuiTransicao)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Transicao", classe.Transicao));

            _categoriaCBSIBSID = 0;
            // The out argument receives the new key produced by the command; it is copied to the
            // object only when the command succeeded.
            var r = _cn.ExecutaComando(false, out _categoriaCBSIBSID);
            if (r.Success)
                classe.CategoriaCBSIBSID = _categoriaCBSIBSID;

            return r;
        }

        /// <summary>
        /// Overwrites the editable fields of one category matched by key and by the user's company;
        /// EmpresaID, CadastroID and DataCadastro are never changed here.
        /// </summary>
        public ErrorComando Update(ref Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 classe)
        {
            if (_userBO == null)
                return new ErrorComando { LinhasAfetadas = -1, Success = false, Mensagem = "UsuarioBO nulo." };

            var possuiCriadaPorImportacao = HasCriadaPorImportacaoColumn();
            var possuiTransicao = HasTransicaoColumn();
            var possuiCodigo = HasCodigoColumn();
            // Codigo is the first SET item, so its fragment ends with a comma before Descricao;
            // the optional trailing columns begin with one.
            var colunaCodigo = possuiCodigo ? "Codigo = @Codigo," : string.Empty;
            var colCrit = possuiCriadaPorImportacao ? ", CriadaPorImportacao = @CriadaPorImportacao" : string.Empty;
            var colTransicao = possuiTransicao ? ", Transicao = @Transicao" : string.Empty;

            // Matching on EmpresaID as well as the key means a key belonging to another company
            // updates no row.
            string SQL = @"UPDATE CategoriaCBSIBSModelo62 SET
                    " + colunaCodigo + @"
                    Descricao = @Descricao,
                    Ativo = @Ativo,
                    AliquotaCBS = @AliquotaCBS,
                    ReducaoAliquotaCBS = @ReducaoAliquotaCBS,
                    DiferimentoCBS = @DiferimentoCBS,
                    UsaReducaoCBS = @UsaReducaoCBS,
                    UsaDiferimentoCBS = @UsaDiferimentoCBS,
                    UsaDevTribCBS = @UsaDevTribCBS,
                    ZerarAliquotaCBS = @ZerarAliquotaCBS" + colCrit + colTransicao + @"
                WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID AND EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = SQL;
            if (possuiCodigo)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCBS", classe.AliquotaCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ReducaoAliquotaCBS", classe.ReducaoAliquotaCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@DiferimentoCBS", classe.DiferimentoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaReducaoCBS", classe.UsaReducaoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDiferimentoCBS", classe.UsaDiferimentoCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@UsaDevTribCBS", classe.UsaDevTribCBS));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ZerarAliquotaCBS", classe.ZerarAliquotaCBS));
            if (possuiCriadaPorImportacao)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CriadaPorImportacao", classe.CriadaPorImportacao));
            if (possuiTransicao)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Transicao", classe.Transicao));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            // On success the instance remembers the key that was updated.
            var r = _cn.ExecutaComando(false);
            if (r.Success)
                _categoriaCBSIBSID = classe.CategoriaCBSIBSID;

            return r;
        }

        /// <summary>
        /// Deletes a category together with its rows in CategoriaCBSIBSModelo62_Municipios and
        /// CategoriaCBSIBSModelo62_UFs.
        /// </summary>
        public ErrorComando Delete(long categoriaCBSIBSID)
        {
            // Without a user the company filter is dropped, so the key alone decides which rows
            // are removed.
            string filtroEmpresa = _userBO != null ? " AND EmpresaID = @EmpresaID" : string.Empty;
            // Child rows go first, because their subqueries look the key up in the parent table;
            // deleting the parent first would leave those subqueries empty and the children in
            // place. The subqueries also apply the company filter, so children of another
            // company's category stay.
            string SQL = @"
                DELETE FROM CategoriaCBSIBSModelo62_Municipios WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo62 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID" + filtroEmpresa + @")
                DELETE FROM CategoriaCBSIBSModelo62_UFs WHERE CategoriaCBSIBSID IN (SELECT CategoriaCBSIBSID FROM CategoriaCBSIBSModelo62 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID" + filtroEmpresa + @")
                DELETE FROM CategoriaCBSIBSModelo62 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID" + filtroEmpresa;

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Flips Ativo instead of setting it: a bitwise XOR with 1 turns 1 into 0 and 0 into 1, so
        /// calling it twice restores the original value.
        /// </summary>
        public ErrorComando UpdateAtivo(long categoriaCBSIBSID)
        {
            string filtroEmpresa = _userBO != null ? " AND EmpresaID = @EmpresaID" : string.Empty;
            string SQL = @"UPDATE CategoriaCBSIBSModelo62 SET Ativo = Ativo^1 WHERE CategoriaCBSIBSID = @CategoriaCBSIBSID" + filtroEmpresa;

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));

            return _cn.ExecutaComando(false);
        }

        /// <summary>
        /// Returns one category of the user's company by key, or null when there is no user, no
        /// match or the query fails.
        /// </summary>
        public Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 SelectByID(long categoriaCBSIBSID)
        {
            if (_userBO == null)
                return null;

            var hasCrit = HasCriadaPorImportacaoColumn();
            var hasTransicao = HasTransicaoColumn();
            // Missing optional columns are replaced by constant false BIT values with the same
            // names, so MapCategoria reads them either way.
            var sourceCrit = hasCrit ? "c.CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
            var sourceTransicao = hasTransicao ? "c.Transicao," : "CAST(0 AS BIT) AS Transicao,";
            // The INNER JOIN on Users means a category whose CadastroID matches no user is not
            // returned; u.Nome is exposed as Cadastro.
            string SQL = @"
                SELECT c.CategoriaCBSIBSID, c.GUID, c.EmpresaID, " + GetCodigoSelectSql("c") + ", " + sourceTransicao + @"
                       c.Descricao, c.Ativo,
                       " + sourceCrit + @"
                       c.AliquotaCBS, c.ReducaoAliquotaCBS, c.DiferimentoCBS,
                       c.UsaReducaoCBS, c.UsaDiferimentoCBS, c.UsaDevTribCBS, c.ZerarAliquotaCBS,
                       c.CadastroID, c.DataCadastro,
                       u.Nome as Cadastro
                  FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                  INNER JOIN Users u WITH (NOLOCK) ON u.UserID = c.CadastroID
                 WHERE c.EmpresaID = @EmpresaID AND c.CategoriaCBSIBSID = @CategoriaCBSIBSID";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                var dr = tabela.Rows[0];
                return MapCategoria(dr);
            }

            return null;
        }

        /// <summary>
        /// Same query and results as SelectByID, but matched on the GUID column.
        /// </summary>
        public Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;

            var hasCrit = HasCriadaPorImportacaoColumn();
            var hasTransicao = HasTransicaoColumn();
            var sourceCrit = hasCrit ? "c.CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
            var sourceTransicao = hasTransicao ? "c.Transicao," : "CAST(0 AS BIT) AS Transicao,";
            string SQL = @"
                SELECT c.CategoriaCBSIBSID, c.GUID, c.EmpresaID, " + GetCodigoSelectSql("c") + ", " + sourceTransicao + @"
                       c.Descricao, c.Ativo,
                       " + sourceCrit + @"
                       c.AliquotaCBS, c.ReducaoAliquotaCBS, c.DiferimentoCBS,
                       c.UsaReducaoCBS, c.UsaDiferimentoCBS, c.UsaDevTribCBS, c.ZerarAliquotaCBS,
                       c.CadastroID, c.DataCadastro,
                       u.Nome as Cadastro
                  FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                  INNER JOIN Users u WITH (NOLOCK) ON u.UserID = c.CadastroID
                 WHERE c.EmpresaID = @EmpresaID AND c.GUID = @GUID";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                var dr = tabela.Rows[0];
                return MapCategoria(dr);
            }

            return null;
        }

        /// <summary>
        /// Lists every category of the given empresaID, which comes from the argument and not from
        /// the user, although a user is still required.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62> SelectListByEmpresaID(int empresaID)
        {
            if (_userBO == null)
                return null;

            var hasCrit = HasCriadaPorImportacaoColumn();
            var hasTransicao = HasTransicaoColumn();
            var sourceCrit = hasCrit ? "c.CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
            var sourceTransicao = hasTransicao ? "c.Transicao," : "CAST(0 AS BIT) AS Transicao,";
            string SQL = @"SELECT c.CategoriaCBSIBSID, c.GUID, c.EmpresaID, " + GetCodigoSelectSql("c") + ", " + sourceTransicao + @"
                       c.Descricao, c.Ativo, " + sourceCrit + @"
                       AliquotaCBS, ReducaoAliquotaCBS, DiferimentoCBS,
                       UsaReducaoCBS, UsaDiferimentoCBS, UsaDevTribCBS, ZerarAliquotaCBS,
                       c.CadastroID, c.DataCadastro, uc.Nome as Cadastro
                FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                WHERE c.EmpresaID = @EmpresaID";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", empresaID));

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            // The list is returned empty, not null, when the query fails or finds nothing; null
            // only means no user was supplied.
            var lista = new List<Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62>();

            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                foreach (DataRow dr in tabela.Rows)
                    lista.Add(MapCategoria(dr));
            }

            return lista;
        }

        /// <summary>
        /// Serves a server-side DataTables request: it builds filters from column searches and the
        /// global search, pages with OFFSET/FETCH, and writes recordsTotal and recordsFiltered back
        /// into the request object.
        /// </summary>
        public List<Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62> SelectDataToDatatable(DataTableAjaxPostModelBO datatable)
        {
            if (_userBO == null)
                return null;

            var hasCrit = HasCriadaPorImportacaoColumn();
            var hasTransicao = HasTransicaoColumn();
            var sourceCrit = hasCrit ? "c.CriadaPorImportacao," : "CAST(0 AS BIT) AS CriadaPorImportacao,";
            var sourceTransicao = hasTransicao ? "c.Transicao," : "CAST(0 AS BIT) AS Transicao,";
            bool possuiCodigo = HasCodigoColumn();
            var lista = new List<Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62>();
            var sql = new StringBuilder();

            var v_Ativo = "";

            // The Ativo column search is split on commas and only tokens that parse as integers
            // are kept, so "1, x,0" becomes "1,0" and yields " AND c.Ativo in (1,0) ". If no token
            // survives, no Ativo filter is added.
            var p_Ativo = datatable.columns.Find(x => x.data == "Ativo");
            if (p_Ativo != null)
                if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "Ativo").search.value))
                    v_Ativo = string.Join(",", datatable.columns.Find(x => x.data == "Ativo").search.value.GetValue("").Split(',').Select(s => s.Trim()).Where(s => int.TryParse(s, out _)));
            v_Ativo = string.IsNullOrEmpty(v_Ativo) ? "" : " AND c.Ativo in (" + v_Ativo + ") ";

            DateTime? v_DataCadastro_start = null;

            // The DataCadastro range start comes from that column's search.value.
            var p_DataCadastro_start = datatable.columns.Find(x => x.data == "DataCadastro");
            if (p_DataCadastro_start != null)
                if (p_DataCadastro_start.search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.value))
                        v_DataCadastro_start = datatable.columns.Find(x => x.data == "DataCadastro").search.value.GetValue<DateTime?>(null);

            DateTime? v_DataCadastro_end = null;

            // The range end comes from the same column's search.regex field, read as a date unless
            // it is the text "false".
            var p_DataCadastro_end = datatable.columns.Find(x => x.data == "DataCadastro");
            if (p_DataCadastro_end != null)
                if (p_DataCadastro_end.search != null)
                    if (!string.IsNullOrEmpty(datatable.columns.Find(x => x.data == "DataCadastro").search.regex))
                        if (datatable.columns.Find(x => x.data == "DataCadastro").search.regex.ToLower() != "false")
                            v_DataCadastro_end = datatable.columns.Find(x => x.data == "DataCadastro").search.regex.GetValue<DateTime?>(null);

            // Code matching is searched only when the column exists, including the "Codigo -
            // Descricao" form shown in the Selectize options.
            string vFiltroCodigo = possuiCodigo ? @"OR c.Codigo LIKE '%' + @Search + '%'
                        OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Search + '%'" : string.Empty;
            // The dates are formatted as yyyy-MM-dd and compared against the date part of
            // DataCadastro, so both ends are inclusive for whole days. An empty @Search skips the
            // global search, and the date filter uses dd/mm/yyyy text (style 103).
            string from = @"FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                    INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = c.CadastroID
                    WHERE c.EmpresaID = @EmpresaID
                    " + (v_DataCadastro_start != null ? "AND CAST(c.DataCadastro AS DATE) >= '" + v_DataCadastro_start.Value.ToString("yyyy-MM-dd") + "'" : "") + @"
                    " + (v_DataCadastro_end != null ? "AND CAST(c.DataCadastro AS DATE) <= '" + v_DataCadastro_end.Value.ToString("yyyy-MM-dd") + "'" : "") + @"
                    " + v_Ativo + @"
                    AND (@Descricao IS NULL OR c.Descricao LIKE '%' + @Descricao + '%')
                    AND (@Search = ''
                        " + vFiltroCodigo + @"
                        OR c.Descricao LIKE '%' + @Search + '%'
                        OR uc.Nome LIKE '%' + @Search + '%'
                        OR CONVERT(VARCHAR, c.DataCadastro,103) LIKE '%' + @Search + '%')
                ";

            // When the request reports recordsTotal 0, the count is computed with the same FROM
            // and filters into @QuantidadeTotal; otherwise the value supplied in the request is
            // written straight into the SELECT as a number.
            if (datatable.recordsTotal == 0)
            {
                sql.AppendLine("DECLARE @QuantidadeTotal BIGINT = (SELECT COUNT_BIG(1) ");
                sql.AppendLine(from + "); ");
            }

            // COUNT_BIG(1) OVER() is evaluated before OFFSET/FETCH, so Resultados holds the number
            // of rows matching the filters, not the page size.
            sql.AppendLine($@"
                SELECT {(datatable.recordsTotal == 0 ? "@QuantidadeTotal" : datatable.recordsTotal.ToString())} AS QuantidadeTotal,
                    COUNT_BIG(1) OVER() AS Resultados,
                    c.CategoriaCBSIBSID, c.GUID, {GetCodigoSelectSql("c")}, {sourceTransicao} c.Descricao, c.Ativo, {sourceCrit} c.DataCadastro, uc.Nome as Cadastro
            ");

            sql.AppendLine(from);

            // Only the first sort entry is used, and its column index selects the DataTables
            // column whose data name decides the ORDER BY.
            if (datatable.order.Count > 0)
            {
                var o = datatable.order[0];
                var c = datatable.columns[o.column];
                var coluna = c.data;
                switch (c.data)
                {
                    case "CategoriaCBSIBSID":
                        coluna = "c.CategoriaCBSIBSID";
                        break;
                    case "Codigo":
                        // Sorting by Codigo falls back to the key when the column does not exist.
                        coluna = possuiCodigo ? "c.Codigo" : "c.CategoriaCBSIBSID";
                        break;
                    default:
                        // Any other name is used only if it looks like a plain SQL identifier;
                        // anything else, or null, sorts by the key.
                        if (coluna == null || !Regex.IsMatch(coluna, "^[A-Za-z_][A-Za-z0-9_]*$"))
                            coluna = "c.CategoriaCBSIBSID";
                        break;
                }
                // Anything other than "asc", in any letter case, sorts descending.
                var direcao = string.Equals(o.dir, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
                sql.AppendLine($"ORDER BY {coluna} {direcao} OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");
            }
            else
                sql.AppendLine("ORDER BY c.CategoriaCBSIBSID DESC OFFSET @Start ROWS FETCH NEXT @Length ROWS ONLY");

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);
            _cn.ComandoSQL.Parameters.AddWithValue("@Start", datatable.start);
            _cn.ComandoSQL.Parameters.AddWithValue("@Length", datatable.length);
            // The global search is trimmed, and null or empty becomes "", which the SQL treats as
            // "no global search".
            _cn.ComandoSQL.Parameters.AddWithValue("@Search", datatable.search == null ? "" : (!string.IsNullOrEmpty(datatable.search.value) ? datatable.search.value.Trim() : "") ?? "");
            // The request must contain a column whose data is "Descricao" with a search object. A
            // null value is sent as "", so the @Descricao IS NULL branch is not taken, and LIKE
            // '%' + '' + '%' matches every non-null Descricao.
            _cn.ComandoSQL.Parameters.AddWithValue("@Descricao", datatable.columns.Find(x => x.data == "Descricao").search.value == null ? "" : datatable.columns.Find(x => x.data == "Descricao").search.value.Trim() ?? "");

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                foreach (DataRow dr in tabela.Rows)
                {
                    // Rows are mapped inline because this projection lacks EmpresaID, the aliquota
                    // fields and CadastroID, which MapCategoria reads unconditionally.
                    Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 categoria = new()
                    {
                        CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(),
                        GUID = dr["GUID"] != DBNull.Value ? (Guid?)dr["GUID"] : null,
                        Codigo = dr["Codigo"].ToString(),
                        Transicao = dr.Table.Columns.Contains("Transicao") && dr["Transicao"] != DBNull.Value ? Convert.ToBoolean(dr["Transicao"]) : false,
                        Descricao = dr["Descricao"].ToString(),
                        Ativo = dr["Ativo"].GetValue<bool>(),
                        CriadaPorImportacao = dr.Table.Columns.Contains("CriadaPorImportacao") && dr["CriadaPorImportacao"] != DBNull.Value ? Convert.ToBoolean(dr["CriadaPorImportacao"]) : false,
                        DataCadastro = dr["DataCadastro"].GetValue<DateTime>(),
                        Cadastro = dr["Cadastro"].ToString()
                    };

                    lista.Add(categoria);
                }

                // Both totals are read from the first row, since every row carries the same
                // values; when no row comes back, the request's totals are left as they were.
                datatable.recordsTotal = tabela.Rows[0]["QuantidadeTotal"].GetValue<long>();
                datatable.recordsFiltered = tabela.Rows[0]["Resultados"].GetValue<long>();
            }

            return lista;
        }

        /// <summary>
        /// Builds Selectize options from the company's active categories, optionally filtered by
        /// typed text, plus the currently selected category even if it is inactive.
        /// </summary>
        public List<SelectizeAjaxPostModelBOOutput> SelectDataToSelectize(SelectizeAjaxPostModelBOInput selectize)
        {
            if (_userBO == null)
                return null;

            var lista = new List<SelectizeAjaxPostModelBOOutput>();
            var sql = new StringBuilder();

            bool possuiCodigo = HasCodigoColumn();
            var seletorCodigo = possuiCodigo ? "c.Codigo" : "'' AS Codigo";
            sql.AppendLine($@"
                SELECT c.CategoriaCBSIBSID, {seletorCodigo}, c.Descricao
                FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                WHERE c.EmpresaID = @EmpresaID AND c.Ativo = 1");

            // The text filter and its @Text parameter are added only when text was typed, so @Text
            // is never referenced without being defined.
            if (!string.IsNullOrEmpty(selectize.inputText))
            {
                var filtroCodigo = possuiCodigo
                    ? @"AND (
                        COALESCE(@Text, '') = ''
                        OR c.Codigo LIKE '%' + @Text + '%'
                        OR c.Descricao LIKE '%' + @Text + '%'
                        OR c.Codigo + ' - ' + c.Descricao LIKE '%' + @Text + '%')"
                    : @"AND (
                        COALESCE(@Text, '') = ''
                        OR c.Descricao LIKE '%' + @Text + '%')";
                sql.AppendLine(filtroCodigo);
                // The parameter is added before CommandText is set; HasCodigoColumn has already
                // run above, so no probe follows to overwrite the shared command.
                _cn.ComandoSQL.Parameters.AddWithValue("@Text", selectize.inputText ?? "");
            }

            if (!string.IsNullOrEmpty(selectize.inputValue))
            {
                // The UNION adds the selected row by key without the Ativo = 1 condition, and
                // removes duplicates when that row also matched the text filter.
                sql.AppendLine($@"UNION
                    SELECT c.CategoriaCBSIBSID, {seletorCodigo}, c.Descricao
                    FROM CategoriaCBSIBSModelo62 c WITH (NOLOCK)
                    WHERE c.EmpresaID = @EmpresaID AND c.CategoriaCBSIBSID = @Value");
                _cn.ComandoSQL.Parameters.AddWithValue("@Value", selectize.inputValue ?? "");
            }

            // This ORDER BY applies to the whole union.
            sql.AppendLine(possuiCodigo ? "ORDER BY Codigo, Descricao" : "ORDER BY Descricao");

            _cn.ComandoSQL.CommandText = sql.ToString();
            _cn.ComandoSQL.Parameters.AddWithValue("@EmpresaID", _userBO.EmpresaID);

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            if (error.Success && tabela != null && tabela.Rows.Count > 0)
            {
                foreach (DataRow dr in tabela.Rows)
                {
                    lista.Add(new SelectizeAjaxPostModelBOOutput
                    {
                        ID = dr["CategoriaCBSIBSID"].ToString(),
                        Text = string.IsNullOrWhiteSpace(dr["Codigo"].ToString()) ? dr["Descricao"].ToString() : dr["Codigo"].ToString() + " - " + dr["Descricao"].ToString()
                    });
                }
                return lista;
            }
            else
            {
                // On no rows or a failed query, a single placeholder option with an empty ID is
                // returned instead of an empty list.
                lista.Add(new SelectizeAjaxPostModelBOOutput
                {
                    ID = "",
                    Text = "Nenhuma Categoria CBS/IBS cadastrada!"
                });
                return lista;
            }
        }

        /// <summary>
        /// Checks whether another category already has exactly this Descricao; passing the
        /// category's own key excludes that row, which lets an edit keep its current description.
        /// </summary>
        public bool SelectByDescricaoExists(string descricao, long? categoriaCBSIBSID = null)
        {
            // Without a user the check spans all companies.
            string ssql = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            string SQL = @"SELECT Descricao
                                   FROM CategoriaCBSIBSModelo62 WITH (NOLOCK)
                                   WHERE Descricao = @Descricao
                                   " + ssql + @"
                                   " + (categoriaCBSIBSID != null ? "AND CategoriaCBSIBSID <> @CategoriaCBSIBSID" : "") + "";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", descricao));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            if (categoriaCBSIBSID != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            // A failed query reports false, the same as "not found".
            return error.Success && tabela != null && tabela.Rows.Count > 0;
        }

        /// <summary>
        /// Same duplicate check for Codigo; it always answers false when the column does not exist.
        /// </summary>
        public bool SelectByCodigoExists(string codigo, long? categoriaCBSIBSID = null)
        {
            if (!HasCodigoColumn())
                return false;

            string ssql = _userBO != null ? "AND EmpresaID = @EmpresaID" : string.Empty;
            string SQL = @"SELECT Codigo
                                   FROM CategoriaCBSIBSModelo62 WITH (NOLOCK)
                                   WHERE Codigo = @Codigo
                                   " + ssql + @"
                                   " + (categoriaCBSIBSID != null ? "AND CategoriaCBSIBSID <> @CategoriaCBSIBSID" : "") + "";

            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", codigo));
            if (_userBO != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", _userBO.EmpresaID.Value));
            if (categoriaCBSIBSID != null)
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", categoriaCBSIBSID));

            var error = new ErrorComando();
            var tabela = _cn.ExecutaSelect(ref error);

            return error.Success && tabela != null && tabela.Rows.Count > 0;
        }

        /// <summary>
        /// Converts a row from the single-row and list selects into the entity. GUID, Codigo,
        /// Transicao, CriadaPorImportacao and Cadastro are optional, defaulting to null, "", false,
        /// false and null when absent, while every other field must be present in the row.
        /// </summary>
        private SyriVia.Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62 MapCategoria(DataRow dr)
        {
            var categoria = new SyriVia.Classes.AcessoDados.Cadastros.CategoriaCBSIBSModelo62
            {
                CategoriaCBSIBSID = dr["CategoriaCBSIBSID"].GetValue<long>(),
                GUID = (dr.Table.Columns.Contains("GUID") ? dr["GUID"] : DBNull.Value) != DBNull.Value ? (Guid?)dr["GUID"] : (Guid?)null,
                EmpresaID = dr["EmpresaID"].GetValue<int>(),
                Codigo = dr.Table.Columns.Contains("Codigo") ? dr["Codigo"].ToString() : string.Empty,
                Transicao = dr.Table.Columns.Contains("Transicao") && dr["Transicao"] != DBNull.Value ? Convert.ToBoolean(dr["Transicao"]) : false,
                Descricao = dr["Descricao"].ToString(),
                Ativo = dr["Ativo"].GetValue<bool>(),
                CriadaPorImportacao = dr.Table.Columns.Contains("CriadaPorImportacao") && dr["CriadaPorImportacao"] != DBNull.Value ? Convert.ToBoolean(dr["CriadaPorImportacao"]) : false,
                AliquotaCBS = dr["AliquotaCBS"].GetValue<decimal>(),
                ReducaoAliquotaCBS = dr["ReducaoAliquotaCBS"].GetValue<decimal>(),
                DiferimentoCBS = dr["DiferimentoCBS"].GetValue<decimal>(),
                UsaReducaoCBS = dr["UsaReducaoCBS"].GetValue<bool>(),
                UsaDiferimentoCBS = dr["UsaDiferimentoCBS"].GetValue<bool>(),
                UsaDevTribCBS = dr["UsaDevTribCBS"].GetValue<bool>(),
                ZerarAliquotaCBS = dr["ZerarAliquotaCBS"].GetValue<bool>(),
                CadastroID = dr["CadastroID"].GetValue<int>(),
                DataCadastro = dr["DataCadastro"].GetValue<DateTime>(),
                Cadastro = dr.Table.Columns.Contains("Cadastro") ? dr["Cadastro"].ToString() : null
            };

            return categoria;
        }
    }
}
