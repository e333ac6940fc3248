/*
 * Writes service records of the ServicosModelo62 table to SQL Server and adds an audit log entry
 * after each change that affects a row. Insert, Update, Delete and UpdateAtivo all run through the
 * one Connection held in _cn. Each method sets that connection's command text and parameters and
 * then executes it. All four refuse to act when no UsuarioBO was given. Before building insert and
 * update statements, three probes check which optional column groups exist in the table and cache
 * the answer on the instance, and the SQL text and parameter list are then built to match. Update,
 * Delete and UpdateAtivo first load the current row by GUID, so the log text and the logged ID
 * reflect the record as it was; any error while logging is swallowed.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.Data;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class ServicosModelo62
    {
        /// <summary>
        /// A single connection wrapper is shared by every method. Each method sets
        /// ComandoSQL.CommandText and adds parameters to it before executing, so the column probes
        /// and the main statement of a method take turns on the same command object.
        /// </summary>
        private Connection _cn;
        /// <summary>
        /// Holds the caller's identity, which supplies EmpresaID, UserID and IP for inserted rows
        /// and log entries. When it is null, every write method returns a failed ErrorComando with
        /// LinhasAfetadas = -1 and sends nothing to the database.
        /// </summary>
        private UsuarioBO _userBO = null;
        /// <summary>
        /// Holds the ID of the row created by the last Insert on this instance. It is reset to 0 at
        /// the start of each Insert, so it stays 0 when the insert returns no row.
        /// </summary>
        private long _servicoID = 0;
        /// <summary>
        /// Per-instance caches for the column probes. Null means not yet checked; after that the
        /// value stays true or false for the rest of the instance's life, including a false caused
        /// by a failed probe query.
        /// </summary>
        private bool? _hasTransparenciaFiscalColumns;
        private bool? _hasContratoFaturamentoColumns;
        private bool? _hasTipoCadastroColumn;
        /// <summary>
        /// Exposes _servicoID, so after Insert a caller can read the new ID here as well as on the
        /// record passed by ref.
        /// </summary>
        public long _ServicoID
        {
            get
            {
                return _servicoID;
            }
            set
            {
                _servicoID = value;
            }
        }
        private string strItem = "Serviço Modelo 62";
        /// <summary>
        /// Creates a new Connection for each instance. Passing no userBO is allowed, but then every
        /// write method returns a failure result.
        /// </summary>
        public ServicosModelo62(UsuarioBO userBO = null)
        {
            _cn = new Connection();
            _userBO = userBO;
        }

        /// <summary>
        /// Turns a GUID column value into a Guid. Null or DBNull gives Guid.Empty, a boxed Guid is
        /// returned as it is, and anything else is parsed from its string form, with Guid.Empty
        /// when parsing fails. Insert uses it to read back the INSERTED.GUID column.
        /// </summary>
        private static Guid GetGuidValue(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return Guid.Empty;
            }

            if (value is Guid guid)
            {
                return guid;
            }

            return Guid.TryParse(value.ToString(), out Guid parsedGuid) ? parsedGuid : Guid.Empty;
        }

        /// <summary>
        /// Reports whether the table has all four approximate-tax columns, asking SQL Server only
        /// on the first call. COL_LENGTH returns NULL for a missing column, so the CASE yields 1
        /// only when every one of them exists. A single missing column gives 0, and the whole group
        /// is then treated as absent.
        /// </summary>
        private bool HasTransparenciaFiscalColumns()
        {
            if (_hasTransparenciaFiscalColumns.HasValue)
            {
                return _hasTransparenciaFiscalColumns.Value;
            }

            // This overwrites the shared command text, so the probe must run before a method sets
            // up its own statement. Insert and Update call it before they assign CommandText.
            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN
                    COL_LENGTH('ServicosModelo62', 'AliquotaAproximadaFederal') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'AliquotaAproximadaEstadual') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'AliquotaAproximadaMunicipal') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'FonteTributosAproximados') IS NOT NULL
                THEN 1 ELSE 0 END AS HasColumns";

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);

            // A failed query, a null table or an empty result all count as false, and that false
            // is cached just like a real answer.
            _hasTransparenciaFiscalColumns =
                err.Success &&
                dtb != null &&
                dtb.Rows.Count > 0 &&
                Convert.ToInt32(dtb.Rows[0]["HasColumns"]) == 1;

            return _hasTransparenciaFiscalColumns.Value;
        }

        /// <summary>
        /// Uses the same probe pattern for the five contract-billing columns; the result is true
        /// only when all five exist.
        /// </summary>
        private bool HasContratoFaturamentoColumns()
        {
            if (_hasContratoFaturamentoColumns.HasValue)
            {
                return _hasContratoFaturamentoColumns.Value;
            }

            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN
                    COL_LENGTH('ServicosModelo62', 'NumeroContrato') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'QtdeFaturada') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'TarifaAplicada') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'TipoIsencao') IS NOT NULL
                AND COL_LENGTH('ServicosModelo62', 'IndicadorDescontoJudicial') IS NOT NULL
                THEN 1 ELSE 0 END AS HasColumns";

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);

            _hasContratoFaturamentoColumns =
                err.Success &&
                dtb != null &&
                dtb.Rows.Count > 0 &&
                Convert.ToInt32(dtb.Rows[0]["HasColumns"]) == 1;

            return _hasContratoFaturamentoColumns.Value;
        }

        /// <summary>
        /// Uses the same probe pattern for the single TipoCadastro column.
        /// </summary>
        private bool HasTipoCadastroColumn()
        {
            if (_hasTipoCadastroColumn.HasValue)
            {
                return _hasTipoCadastroColumn.Value;
            }

            _cn.ComandoSQL.CommandText = @"
                SELECT CASE WHEN
                    COL_LENGTH('ServicosModelo62', 'TipoCadastro') IS NOT NULL
                THEN 1 ELSE 0 END AS HasColumns";

            ErrorComando err = new ErrorComando();
            DataTable dtb = _cn.ExecutaSelect(ref err);

            _hasTipoCadastroColumn =
                err.Success &&
                dtb != null &&
                dtb.Rows.Count > 0 &&
                Convert.ToInt32(dtb.Rows[0]["HasColumns"]) == 1;

            return _hasTipoCadastroColumn.Value;
        }

        /// <summary>
        /// Deletes the row with the given GUID. When a row was removed, it logs the deletion under
        /// that row's ServicoID.
        /// </summary>
        public ErrorComando Delete(Guid GUID)
        {
            if (_userBO != null)
            {
                // The row is read before deleting because its description and ServicoID are needed
                // for the log, and they can no longer be read once the row is gone.
                AcessoDados.Cadastros.ServicosModelo62 aux = SelectByGUID(GUID);
                string log = getLogDelete(aux.Descricao);

                // Matches the row by GUID; putting the parameter on the left of the comparison
                // does not change which rows match.
                string strQuery = string.Format(@"DELETE FROM ServicosModelo62 WHERE @GUID = GUID");
                _cn.ComandoSQL.CommandText = strQuery;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                // ExecutaComando is used because the statement returns no rows. Its LinhasAfetadas
                // decides whether a log entry is written.
                ErrorComando err = _cn.ExecutaComando();

                if (err.LinhasAfetadas > 0)
                {
                    // Logging errors are swallowed, so the returned result reflects only the
                    // delete, and a deleted row may end up without a log entry.
                    try
                    {
                        Logs l = new Logs();
                        // Requires _userBO.EmpresaID and UserID to have values, because .Value on
                        // an empty nullable throws. Inside this try, that exception is swallowed
                        // and the deletion is left unlogged.
                        AcessoDados.Logs cLog = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = aux.ServicoID,
                            Tabela = "ServicosModelo62",
                            Tela = "Cadastros/Cadastros de Serviços Modelo 62",
                            Log = log,
                            IP = _userBO.IP
                        };
                        l.Insert(cLog);
                    }
                    catch { }
                }

                // The result is returned whether or not a row matched; callers read LinhasAfetadas
                // to see whether anything was deleted.
                return err;
            }
            else
            {
                // Nothing is read or deleted without a user. Callers can recognise this case by
                // LinhasAfetadas = -1.
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação Delete. UsuarioBO é NULL." };
            }
        }

        /// <summary>
        /// Inserts a new service row and writes the generated ServicoID and GUID back into the
        /// record passed by ref. The statement is built to fit whichever optional column groups the
        /// table has.
        /// </summary>
        public ErrorComando Insert(ref AcessoDados.Cadastros.ServicosModelo62 classe)
        {
            if (_userBO != null)
            {
                // The log text is built from the description before the insert runs, but it is
                // stored only if the insert returns a row.
                string log = getLogInsert(classe.Descricao);

                // The probes run before CommandText is assigned below, because they reuse the same
                // command.
                bool hasTransparenciaColumns = HasTransparenciaFiscalColumns();
                bool hasContratoColumns = HasContratoFaturamentoColumns();
                bool hasTipoCadastro = HasTipoCadastroColumn();
                // Each optional fragment carries its own trailing comma, so it slots into the
                // column and value lists ahead of the next fixed entry and leaves valid SQL when
                // it is empty. The column fragment and its value fragment must sit at the same
                // position in their two lists.
                string contratoColumns = hasContratoColumns
                    ? @"NumeroContrato, QtdeFaturada, TarifaAplicada, TipoIsencao, IndicadorDescontoJudicial,"
                    : string.Empty;
                string contratoValues = hasContratoColumns
                    ? @"@NumeroContrato, @QtdeFaturada, @TarifaAplicada, @TipoIsencao, @IndicadorDescontoJudicial,"
                    : string.Empty;
                string tipoCadastroColumn = hasTipoCadastro ? "TipoCadastro," : string.Empty;
                string tipoCadastroValue = hasTipoCadastro ? "@TipoCadastro," : string.Empty;

                // The two templates differ only in the four trailing approximate-tax columns. Both
                // return the new ServicoID and GUID through OUTPUT INSERTED, which is why the
                // statement runs through ExecutaSelect rather than ExecutaComando. For example,
                // with all three probes true, the column list gains TipoCadastro, the five
                // contract columns and the four tax columns.
                string strQuery = hasTransparenciaColumns
                    ? $@"
                    INSERT INTO ServicosModelo62 
                    (EmpresaID, Codigo, Descricao, Unidade, ValorSugerido, TipoAssinante, TipoUtilizacao, {tipoCadastroColumn}CNPJCobrTerc, ClassificacaoID,
                    CategoriaICMSModelo62ID, CategoriaCBSIBSID, AliquotaPISPASEP, AliquotaCOFINS, Ativo, CadastroID,
                    ServicoTelecom, TipoBanda, QtdeBanda,
                    {contratoColumns}
                    TipoProduto, MeioAcesso, TipoAtendimento, TipoTecnologia,
                    PermiteRetencaoFederal, AliquotaPISRetTrib, AliquotaCOFINSRetTrib, AliquotaCSLLRetTrib, AliquotaIRRFRetTrib,
                    AliquotaAproximadaFederal, AliquotaAproximadaEstadual, AliquotaAproximadaMunicipal, FonteTributosAproximados) 
                    OUTPUT INSERTED.ServicoID, INSERTED.GUID 
                    VALUES 
                    (@EmpresaID, @Codigo, @Descricao, @Unidade, @ValorSugerido, @TipoAssinante, @TipoUtilizacao, {tipoCadastroValue}@CNPJCobrTerc, @ClassificacaoID,
                    @CategoriaICMSModelo62ID, @CategoriaCBSIBSID, @AliquotaPISPASEP, @AliquotaCOFINS, @Ativo, @CadastroID,
                    @ServicoTelecom, @TipoBanda, @QtdeBanda,
                    {contratoValues}
                    @TipoProduto, @MeioAcesso, @TipoAtendimento, @TipoTecnologia,
                    @PermiteRetencaoFederal, @AliquotaPISRetTrib, @AliquotaCOFINSRetTrib, @AliquotaCSLLRetTrib, @AliquotaIRRFRetTrib,
                    @AliquotaAproximadaFederal, @AliquotaAproximadaEstadual, @AliquotaAproximadaMunicipal, @FonteTributosAproximados)"
                    : $@"
                    INSERT INTO ServicosModelo62 
                    (EmpresaID, Codigo, Descricao, Unidade, ValorSugerido, TipoAssinante, TipoUtilizacao, {tipoCadastroColumn}CNPJCobrTerc, ClassificacaoID,
                    CategoriaICMSModelo62ID, CategoriaCBSIBSID, AliquotaPISPASEP, AliquotaCOFINS, Ativo, CadastroID,
                    ServicoTelecom, TipoBanda, QtdeBanda,
                    {contratoColumns}
                    TipoProduto, MeioAcesso, TipoAtendimento, TipoTecnologia,
                    PermiteRetencaoFederal, AliquotaPISRetTrib, AliquotaCOFINSRetTrib, AliquotaCSLLRetTrib, AliquotaIRRFRetTrib) 
                    OUTPUT INSERTED.ServicoID, INSERTED.GUID 
                    VALUES 
                    (@EmpresaID, @Codigo, @Descricao, @Unidade, @ValorSugerido, @TipoAssinante, @TipoUtilizacao, {tipoCadastroValue}@CNPJCobrTerc, @ClassificacaoID,
                    @CategoriaICMSModelo62ID, @CategoriaCBSIBSID, @AliquotaPISPASEP, @AliquotaCOFINS, @Ativo, @CadastroID,
                    @ServicoTelecom, @TipoBanda, @QtdeBanda,
                    {contratoValues}
                    @TipoProduto, @MeioAcesso, @TipoAtendimento, @TipoTecnologia,
                    @PermiteRetencaoFederal, @AliquotaPISRetTrib, @AliquotaCOFINSRetTrib, @AliquotaCSLLRetTrib, @AliquotaIRRFRetTrib)";

                // The statement is passed through this helper together with the table name and the
                // identity-column name. The helper's return value is what gets executed.
                strQuery = Utils.Get_InsertSQL_DBCCCHECKIDENT("ServicosModelo62", "ServicoID", strQuery);

                _cn.ComandoSQL.CommandText = strQuery;
                // EmpresaID and CadastroID are bound from the current user rather than from
                // classe. Both are cast to long from the nullable values, which must be present.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@EmpresaID", (long)_userBO.EmpresaID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
                // Parameters are added only for columns that appear in the SQL text, using the
                // same flags that shaped the statement.
                if (hasTipoCadastro)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCadastro", classe.TipoCadastro));
                }
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoID", classe.ClassificacaoID));
                // Null reference values are sent as DBNull, so the column is stored as NULL.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCobrTerc", classe.CNPJCobrTerc ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", classe.CategoriaICMSModelo62ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CadastroID", (long)_userBO.UserID.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoTelecom", classe.ServicoTelecom));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoBanda", classe.TipoBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeBanda", classe.QtdeBanda));
                // On insert, the contract columns take no value from the record. NumeroContrato,
                // TipoIsencao and IndicadorDescontoJudicial are bound to DBNull, and the two
                // quantities are declared as BigInt with no value assigned.
                if (hasContratoColumns)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", DBNull.Value));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", SqlDbType.BigInt));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", SqlDbType.BigInt));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", DBNull.Value));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", DBNull.Value));
                }
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoProduto", classe.TipoProduto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MeioAcesso", classe.MeioAcesso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAtendimento", classe.TipoAtendimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoTecnologia", classe.TipoTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PermiteRetencaoFederal", classe.PermiteRetencaoFederal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISRetTrib", classe.AliquotaPISRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINSRetTrib", classe.AliquotaCOFINSRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCSLLRetTrib", classe.AliquotaCSLLRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIRRFRetTrib", classe.AliquotaIRRFRetTrib));
                if (hasTransparenciaColumns)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaFederal", classe.AliquotaAproximadaFederal));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaEstadual", classe.AliquotaAproximadaEstadual));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaMunicipal", classe.AliquotaAproximadaMunicipal));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteTributosAproximados", classe.FonteTributosAproximados ?? (object)DBNull.Value));
                }

                // Cleared first so that a failed insert does not leave the previous insert's ID
                // visible through _ServicoID.
                _servicoID = 0;

                ErrorComando err = new ErrorComando();
                DataTable dtb = _cn.ExecutaSelect(ref err);

                // Success alone is not enough here: a row must come back, because the IDs are read
                // from it.
                if (err.Success && dtb != null && dtb.Rows.Count > 0)
                {
                    // The ID is read through its string form, parsed as long, and stored both on
                    // the instance and on the caller's record.
                    _servicoID = long.Parse(dtb.Rows[0]["ServicoID"].ToString());
                    classe.ServicoID = long.Parse(dtb.Rows[0]["ServicoID"].ToString());
                    // GetGuidValue handles DBNull or a non-Guid value by returning Guid.Empty
                    // instead of throwing.
                    classe.GUID = GetGuidValue(dtb.Rows[0]["GUID"]);
                    // Log write failures are swallowed, so the caller still gets the insert's
                    // result.
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs cLog = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = classe.ServicoID,
                            Tabela = "ServicosModelo62",
                            Tela = "Cadastros/Cadastros de Serviços Modelo 62",
                            Log = log,
                            IP = _userBO.IP
                        };
                        l.Insert(cLog);
                    }
                    catch { }
                }

                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a acao Insert. UsuarioBO e NULL." };
            }
        }

        /// <summary>
        /// Overwrites every editable column of the row that matches classe.GUID, keeps the existing
        /// contract values, and logs the change when a row was updated. EmpresaID and CadastroID
        /// are not in the SET list, so they keep their stored values.
        /// </summary>
        public ErrorComando Update(AcessoDados.Cadastros.ServicosModelo62 classe)
        {
            if (_userBO != null)
            {
                // The stored row is loaded before the update so getLogUpdate can compare old and
                // new values; its ServicoID becomes the logged ID.
                AcessoDados.Cadastros.ServicosModelo62 aux = SelectByGUID(classe.GUID);
                string log = getLogUpdate(aux, classe);

                // As in Insert, the probes must finish before the command text below is assigned.
                bool hasTransparenciaColumns = HasTransparenciaFiscalColumns();
                bool hasContratoColumns = HasContratoFaturamentoColumns();
                bool hasTipoCadastro = HasTipoCadastroColumn();
                // The transparency and contract fragments start with a comma because each follows
                // a fixed assignment. The TipoCadastro fragment ends with a comma because a fixed
                // assignment follows it. An empty fragment leaves the surrounding SET list valid.
                string transparenciaColumns = hasTransparenciaColumns
                    ? @",
                        AliquotaAproximadaFederal = @AliquotaAproximadaFederal,
                        AliquotaAproximadaEstadual = @AliquotaAproximadaEstadual,
                        AliquotaAproximadaMunicipal = @AliquotaAproximadaMunicipal,
                        FonteTributosAproximados = @FonteTributosAproximados"
                    : string.Empty;
                string contratoColumns = hasContratoColumns
                    ? @",
                        NumeroContrato = COALESCE(@NumeroContrato, NumeroContrato),
                        QtdeFaturada = COALESCE(@QtdeFaturada, QtdeFaturada),
                        TarifaAplicada = COALESCE(@TarifaAplicada, TarifaAplicada),
                        TipoIsencao = COALESCE(@TipoIsencao, TipoIsencao),
                        IndicadorDescontoJudicial = COALESCE(@IndicadorDescontoJudicial, IndicadorDescontoJudicial)"
                    : string.Empty;
                string tipoCadastroColumn = hasTipoCadastro ? "TipoCadastro = @TipoCadastro," : string.Empty;

                // The transparency fragment sits right before WHERE, so when those columns are
                // absent the list ends at AliquotaIRRFRetTrib. For example, with only TipoCadastro
                // present, the SET list gains "TipoCadastro = @TipoCadastro," between
                // TipoUtilizacao and CNPJCobrTerc.
                string strQuery = $@"
                        UPDATE ServicosModelo62 SET 
                        Codigo = @Codigo, 
                        Descricao = @Descricao, 
                        Unidade = @Unidade, 
                        ValorSugerido = @ValorSugerido, 
                        TipoAssinante = @TipoAssinante, 
                        TipoUtilizacao = @TipoUtilizacao, 
                        {tipoCadastroColumn}
                        CNPJCobrTerc = @CNPJCobrTerc,
                        ClassificacaoID = @ClassificacaoID, 
                        CategoriaICMSModelo62ID = @CategoriaICMSModelo62ID, 
                        CategoriaCBSIBSID = @CategoriaCBSIBSID,
                        AliquotaPISPASEP = @AliquotaPISPASEP, 
                        AliquotaCOFINS = @AliquotaCOFINS, 
                        Ativo = @Ativo,
                        ServicoTelecom = @ServicoTelecom,
                        TipoBanda = @TipoBanda,
                        QtdeBanda = @QtdeBanda{contratoColumns},
                        TipoProduto = @TipoProduto,
                        MeioAcesso = @MeioAcesso,
                        TipoAtendimento = @TipoAtendimento,
                        TipoTecnologia = @TipoTecnologia,
                        PermiteRetencaoFederal = @PermiteRetencaoFederal,
                        AliquotaPISRetTrib = @AliquotaPISRetTrib,
                        AliquotaCOFINSRetTrib = @AliquotaCOFINSRetTrib,
                        AliquotaCSLLRetTrib = @AliquotaCSLLRetTrib,
                        AliquotaIRRFRetTrib = @AliquotaIRRFRetTrib{transparenciaColumns}
                        WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = strQuery;
                // @GUID selects the row. All other parameters mirror the SET list and are added
                // under the same flags.
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", classe.GUID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Codigo", classe.Codigo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Descricao", classe.Descricao));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Unidade", classe.Unidade));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ValorSugerido", classe.ValorSugerido));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAssinante", classe.TipoAssinante));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoUtilizacao", classe.TipoUtilizacao));
                if (hasTipoCadastro)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoCadastro", classe.TipoCadastro));
                }
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ClassificacaoID", classe.ClassificacaoID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CNPJCobrTerc", classe.CNPJCobrTerc ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaICMSModelo62ID", classe.CategoriaICMSModelo62ID));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@CategoriaCBSIBSID", classe.CategoriaCBSIBSID ?? (object)DBNull.Value));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISPASEP", classe.AliquotaPISPASEP));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINS", classe.AliquotaCOFINS));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@Ativo", classe.Ativo));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@ServicoTelecom", classe.ServicoTelecom));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoBanda", classe.TipoBanda));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeBanda", classe.QtdeBanda));
                if (hasContratoColumns)
                {
                    // Update sends NULL for the contract columns, and the statement keeps the value
                    // already on the row whenever the parameter is NULL.
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@NumeroContrato", DBNull.Value));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@QtdeFaturada", SqlDbType.BigInt));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TarifaAplicada", SqlDbType.BigInt));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoIsencao", DBNull.Value));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@IndicadorDescontoJudicial", DBNull.Value));
                }
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoProduto", classe.TipoProduto));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@MeioAcesso", classe.MeioAcesso));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoAtendimento", classe.TipoAtendimento));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@TipoTecnologia", classe.TipoTecnologia));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@PermiteRetencaoFederal", classe.PermiteRetencaoFederal));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaPISRetTrib", classe.AliquotaPISRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCOFINSRetTrib", classe.AliquotaCOFINSRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaCSLLRetTrib", classe.AliquotaCSLLRetTrib));
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaIRRFRetTrib", classe.AliquotaIRRFRetTrib));
                if (hasTransparenciaColumns)
                {
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaFederal", classe.AliquotaAproximadaFederal));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaEstadual", classe.AliquotaAproximadaEstadual));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@AliquotaAproximadaMunicipal", classe.AliquotaAproximadaMunicipal));
                    _cn.ComandoSQL.Parameters.Add(new SqlParameter("@FonteTributosAproximados", classe.FonteTributosAproximados ?? (object)DBNull.Value));
                }

                // A log entry is written only when LinhasAfetadas is positive, so an update that
                // matches no row leaves no log.
                ErrorComando err = _cn.ExecutaComando();

                if (err.LinhasAfetadas > 0)
                {
                    // A failed log write is swallowed, and the update's result is returned
                    // unchanged.
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs cLog = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = aux.ServicoID,
                            Tabela = "ServicosModelo62",
                            Tela = "Cadastros/Cadastros de Serviços Modelo 62",
                            Log = log,
                            IP = _userBO.IP
                        };
                        l.Insert(cLog);
                    }
                    catch { }
                }

                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a acao Update. UsuarioBO e NULL." };
            }
        }

        /// <summary>
        /// Flips the active flag of the row with the given GUID and logs the new state.
        /// </summary>
        public ErrorComando UpdateAtivo(Guid GUID)
        {
            if (_userBO != null)
            {
                AcessoDados.Cadastros.ServicosModelo62 aux = SelectByGUID(GUID);
                // The row is read before the toggle, so !aux.Ativo is the state the row will have
                // afterwards. For example, a row read as active (true) is logged as becoming
                // inactive.
                string log = getLogUpdateAtivo(aux.Descricao, !aux.Ativo);

                // XOR with 1 flips the bit in place: 1^1 = 0 and 0^1 = 1. Because the flip is
                // computed in SQL from the stored value, no new value is sent as a parameter.
                string strQuery = @"UPDATE ServicosModelo62 SET Ativo = Ativo^1 WHERE GUID = @GUID";

                _cn.ComandoSQL.CommandText = strQuery;
                _cn.ComandoSQL.Parameters.Add(new SqlParameter("@GUID", GUID));

                ErrorComando err = _cn.ExecutaComando();

                // As in the other methods, a log entry follows only a positive LinhasAfetadas, and
                // any failure while writing it is swallowed.
                if (err.LinhasAfetadas > 0)
                {
                    try
                    {
                        Logs l = new Logs();
                        AcessoDados.Logs cLog = new AcessoDados.Logs()
                        {
                            EmpresaID = _userBO.EmpresaID.Value,
                            CadastroID = _userBO.UserID.Value,
                            IDTabela = aux.ServicoID,
                            Tabela = "ServicosModelo62",
                            Tela = "Cadastros/Cadastros de Serviços Modelo 62",
                            Log = log,
                            IP = _userBO.IP
                        };
                        l.Insert(cLog);
                    }
                    catch { }
                }

                return err;
            }
            else
            {
                return new ErrorComando() { LinhasAfetadas = -1, Success = false, Mensagem = "Erro ao processar a ação UpdateAtivo. UsuarioBO é NULL." };
            }
        }
    }
}
