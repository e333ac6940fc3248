/*
 * Reads correction-letter rows from SQL Server and turns them into the data-access
 * NFModelo5565_CartaCorrecao objects, and also builds short log messages for inserts and deletes.
 * Every query method first returns null when _userBO is null. It then sets CommandText on the
 * shared _cn.ComandoSQL, adds its single parameter and runs it through _cn.ExecutaSelect, which
 * reports failure through the ErrorComando passed by ref. Results are copied column by column from
 * the DataTable, and nullable columns are recognised by their ToString() being empty, which is
 * what DBNull produces. A failed query, a null table and an empty result all come back as the same
 * null, so callers cannot tell them apart.
 */
using Newtonsoft.Json.Linq;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.Models.Funcoes;
using System;
using System.Collections.Generic;
using System.Data;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_CartaCorrecao
    {
        /// <summary>
        /// Looks up one correction letter by its numeric key, returning null when there is no user
        /// context, the query fails or no row comes back. Because of the INNER JOIN on Users, a
        /// letter whose CadastroID has no matching user is treated as not found.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao SelectByID(long ID)
        {
            if (_userBO == null)
                return null;
            // WITH (NOLOCK) reads without taking shared locks, so the row returned may reflect
            // changes another transaction has not yet committed.
            string SQL = $@"
				SELECT
				cc.ID, cc.GUID, cc.NotaFiscalID, cc.EmpresaID, TipoAmbiente, Modelo, CNPJ, cc.UF, Serie, cc.Numero, Chave, DataEmissao, Correcao, SequenciaEvento,
				Enviada, DataEnviada, Erro, DescricaoErro, DataErro, Status, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo,
				DataAprovacao, Aprovada, DataEnvio, Protocolo, cc.CadastroID, cc.DataCadastro, uc.Nome as Cadastro, cc.Nome
				FROM NFModelo5565_CartaCorrecao cc WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = cc.CadastroID
				WHERE ID = @ID";
            _cn.ComandoSQL.CommandText = SQL;
            // The key is sent as a SqlParameter, and the interpolated string has no holes, so the
            // SQL text itself is the same on every call.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@ID", ID));
            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // Only the first row is read; if several rows matched, the rest are ignored.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                // Columns cast straight to int, DateTime, Boolean or Guid must never be NULL,
                // because casting DBNull throws InvalidCastException. Nullable columns use
                // value.ToString() == "" ? null : cast. For a DBNull NotaFiscalID, ToString()
                // gives "" and the property becomes null. For a stored 42 it gives "42", and the
                // boxed value is unboxed to long?. ID goes through long.Parse of its text instead
                // of a cast.
                var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (dt.Rows[0]["NotaFiscalID"].ToString() == "" ? null : (Int64?)dt.Rows[0]["NotaFiscalID"]),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
                    Modelo = (int)dt.Rows[0]["Modelo"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    Serie = (int)dt.Rows[0]["Serie"],
                    Numero = (int)dt.Rows[0]["Numero"],
                    Chave = dt.Rows[0]["Chave"].ToString(),
                    DataEmissao = (DateTime)dt.Rows[0]["DataEmissao"],
                    Correcao = dt.Rows[0]["Correcao"].ToString(),
                    SequenciaEvento = (int)dt.Rows[0]["SequenciaEvento"],
                    Enviada = (Boolean)dt.Rows[0]["Enviada"],
                    DataEnviada = (dt.Rows[0]["DataEnviada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnviada"]),
                    Erro = (Boolean)dt.Rows[0]["Erro"],
                    DescricaoErro = dt.Rows[0]["DescricaoErro"].ToString(),
                    DataErro = (dt.Rows[0]["DataErro"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataErro"]),
                    Status = (dt.Rows[0]["Status"].ToString() == "" ? null : (int?)dt.Rows[0]["Status"]),
                    NumeroLote = dt.Rows[0]["NumeroLote"].ToString(),
                    NumeroProtocolo = dt.Rows[0]["NumeroProtocolo"].ToString(),
                    StatusProtocolo = (dt.Rows[0]["StatusProtocolo"].ToString() == "" ? null : (int?)dt.Rows[0]["StatusProtocolo"]),
                    MotivoProtocolo = dt.Rows[0]["MotivoProtocolo"].ToString(),
                    DataAprovacao = (dt.Rows[0]["DataAprovacao"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovacao"]),
                    Aprovada = dt.Rows[0]["Aprovada"].ToString(),
                    DataEnvio = (dt.Rows[0]["DataEnvio"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnvio"]),
                    Protocolo = dt.Rows[0]["Protocolo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Nome = dt.Rows[0]["Nome"].ToString(),
                };

                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Same lookup and mapping as SelectByID, but keyed on cc.GUID, and it also fills Cadastro
        /// with the name of the user joined through CadastroID. It returns null on no user context,
        /// a failed query or no match. A GUID whose CadastroID has no Users row also counts as not
        /// found.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao SelectByGUID(Guid GUID)
        {
            if (_userBO == null)
                return null;
            string SQL = $@"
				SELECT
				cc.ID, cc.GUID, cc.NotaFiscalID, cc.EmpresaID, TipoAmbiente, Modelo, CNPJ, cc.UF, Serie, cc.Numero, Chave, DataEmissao, Correcao, SequenciaEvento,
				Enviada, DataEnviada, Erro, DescricaoErro, DataErro, Status, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo,
				DataAprovacao, Aprovada, DataEnvio, Protocolo, cc.CadastroID, cc.DataCadastro, uc.Nome as Cadastro, cc.Nome
				FROM NFModelo5565_CartaCorrecao cc WITH (NOLOCK)
				INNER JOIN Users uc WITH (NOLOCK) ON uc.UserID = cc.CadastroID
				WHERE cc.GUID = @GUID";
            _cn.ComandoSQL.CommandText = SQL;
            // The Guid is bound as a parameter value, so the statement text stays fixed and only
            // the bound value changes.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@GUID", GUID));
            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // Same single-row rule as the ID lookup: any extra matches are dropped.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao
                {
                    ID = long.Parse(dt.Rows[0]["ID"].ToString()),
                    GUID = (Guid)dt.Rows[0]["GUID"],
                    NotaFiscalID = (dt.Rows[0]["NotaFiscalID"].ToString() == "" ? null : (Int64?)dt.Rows[0]["NotaFiscalID"]),
                    EmpresaID = (int)dt.Rows[0]["EmpresaID"],
                    TipoAmbiente = (int)dt.Rows[0]["TipoAmbiente"],
                    Modelo = (int)dt.Rows[0]["Modelo"],
                    CNPJ = dt.Rows[0]["CNPJ"].ToString(),
                    UF = dt.Rows[0]["UF"].ToString(),
                    Serie = (int)dt.Rows[0]["Serie"],
                    Numero = (int)dt.Rows[0]["Numero"],
                    Chave = dt.Rows[0]["Chave"].ToString(),
                    DataEmissao = (DateTime)dt.Rows[0]["DataEmissao"],
                    Correcao = dt.Rows[0]["Correcao"].ToString(),
                    SequenciaEvento = (int)dt.Rows[0]["SequenciaEvento"],
                    Enviada = (Boolean)dt.Rows[0]["Enviada"],
                    DataEnviada = (dt.Rows[0]["DataEnviada"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnviada"]),
                    Erro = (Boolean)dt.Rows[0]["Erro"],
                    DescricaoErro = dt.Rows[0]["DescricaoErro"].ToString(),
                    DataErro = (dt.Rows[0]["DataErro"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataErro"]),
                    Status = (dt.Rows[0]["Status"].ToString() == "" ? null : (int?)dt.Rows[0]["Status"]),
                    NumeroLote = dt.Rows[0]["NumeroLote"].ToString(),
                    NumeroProtocolo = dt.Rows[0]["NumeroProtocolo"].ToString(),
                    StatusProtocolo = (dt.Rows[0]["StatusProtocolo"].ToString() == "" ? null : (int?)dt.Rows[0]["StatusProtocolo"]),
                    MotivoProtocolo = dt.Rows[0]["MotivoProtocolo"].ToString(),
                    DataAprovacao = (dt.Rows[0]["DataAprovacao"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataAprovacao"]),
                    Aprovada = dt.Rows[0]["Aprovada"].ToString(),
                    DataEnvio = (dt.Rows[0]["DataEnvio"].ToString() == "" ? null : (DateTime?)dt.Rows[0]["DataEnvio"]),
                    Protocolo = dt.Rows[0]["Protocolo"].ToString(),
                    CadastroID = (int)dt.Rows[0]["CadastroID"],
                    DataCadastro = (DateTime)dt.Rows[0]["DataCadastro"],
                    Cadastro = dt.Rows[0]["Cadastro"].ToString(),
                    Nome = dt.Rows[0]["Nome"].ToString(),
                };

                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Checks whether an issued invoice with the given access key exists in NFModelo5565_Envio
        /// with a recipient row. It returns an object carrying only Chave and the recipient's
        /// Razao, placed in Nome. Every other property keeps its default value, so only those two
        /// carry data from the database. Null means no user context, a failed query, or no Envio
        /// row joined to a Destinatario.
        /// </summary>
        public SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao? SelectByKeyExists(string Chave)
        {
            if (_userBO == null)
                return null;
            string SQL = $@"
				select e.Chave, d.Razao
                from NFModelo5565_Envio e WITH (NOLOCK)
                INNER JOIN NFModelo5565_Destinatario d WITH (NOLOCK) ON d.NotaFiscalID = e.NotaFiscalID
                where e.Chave = @Chave";
            _cn.ComandoSQL.CommandText = SQL;
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Chave", Chave));
            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            // If several recipient rows share the NotaFiscalID, the first returned row supplies
            // the name. The query has no ORDER BY, so which row that is is not fixed.
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                return new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao
                {
                    Nome = dt.Rows[0]["Razao"].ToString(),
                    Chave = dt.Rows[0]["Chave"].ToString()
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Returns every correction letter whose XYZ column equals the given value, one object per
        /// row, in the order the database returns them. The query reads the table alone, so
        /// Cadastro and Nome are never filled here. No rows gives null rather than an empty list,
        /// as do no user context and a failed query.
        /// </summary>
        public List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao>? SelectListByXYZ(Object XYZ)
        {
            if (_userBO == null)
                return null;
            string SQL = $@"
				SELECT
				ID, GUID, NotaFiscalID, EmpresaID, TipoAmbiente, Modelo, CNPJ, UF, Serie, Numero, Chave, DataEmissao, Correcao, SequenciaEvento,
				Enviada, DataEnviada, Erro, DescricaoErro, DataErro, Status, NumeroLote, NumeroProtocolo, StatusProtocolo, MotivoProtocolo,
				DataAprovacao, Aprovada, DataEnvio, Protocolo, CadastroID, DataCadastro
				FROM NFModelo5565_CartaCorrecao WITH (NOLOCK)
				WHERE XYZ = @XYZ";
            _cn.ComandoSQL.CommandText = SQL;
            // XYZ is typed as Object, so the SqlParameter infers its SQL type from the runtime
            // type of the value passed in.
            _cn.ComandoSQL.Parameters.Add(new System.Data.SqlClient.SqlParameter("@XYZ", XYZ));
            ErrorComando erro = new ErrorComando();
            DataTable dt = _cn.ExecutaSelect(ref erro);
            if (erro.Success && dt != null && dt.Rows.Count > 0)
            {
                List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao> lsReturn = new List<SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao>();
                // Each row is mapped with the same rules as the single-row lookups: direct casts
                // for required columns and the empty-text check for nullable ones.
                foreach (DataRow row in dt.Rows)
                {
                    var obj = new SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao
                    {
                        ID = long.Parse(row["ID"].ToString()),
                        GUID = (Guid)row["GUID"],
                        NotaFiscalID = (row["NotaFiscalID"].ToString() == "" ? null : (Int64?)row["NotaFiscalID"]),
                        EmpresaID = (int)row["EmpresaID"],
                        TipoAmbiente = (int)row["TipoAmbiente"],
                        Modelo = (int)row["Modelo"],
                        CNPJ = row["CNPJ"].ToString(),
                        UF = row["UF"].ToString(),
                        Serie = (int)row["Serie"],
                        Numero = (int)row["Numero"],
                        Chave = row["Chave"].ToString(),
                        DataEmissao = (DateTime)row["DataEmissao"],
                        Correcao = row["Correcao"].ToString(),
                        SequenciaEvento = (int)row["SequenciaEvento"],
                        Enviada = (Boolean)row["Enviada"],
                        DataEnviada = (row["DataEnviada"].ToString() == "" ? null: (DateTime?)row["DataEnviada"]),
                        Erro = (Boolean)row["Erro"],
                        DescricaoErro = row["DescricaoErro"].ToString(),
                        DataErro = (row["DataErro"].ToString() == "" ? null : (DateTime?)row["DataErro"]),
                        Status = (row["Status"].ToString() == "" ? null : (int?)row["Status"]),
                        NumeroLote = row["NumeroLote"].ToString(),
                        NumeroProtocolo = row["NumeroProtocolo"].ToString(),
                        StatusProtocolo = (row["StatusProtocolo"].ToString() == "" ? null : (int?)row["StatusProtocolo"]),
                        MotivoProtocolo = row["MotivoProtocolo"].ToString(),
                        DataAprovacao = (row["DataAprovacao"].ToString() == "" ? null : (DateTime?)row["DataAprovacao"]),
                        Aprovada = row["Aprovada"].ToString(),
                        DataEnvio = (row["DataEnvio"].ToString() == "" ? null : (DateTime?)row["DataEnvio"]),
                        Protocolo = row["Protocolo"].ToString(),
                        CadastroID = (int)row["CadastroID"],
                        DataCadastro = (DateTime)row["DataCadastro"],
                    };
                    lsReturn.Add(obj);
                }

                return lsReturn;
            }
            else
                return null;
        }

        /// <summary>
        /// Sanitiza o texto da correção antes de gravar em banco.
        /// </summary>
        private static string NormalizarCorrecaoParaPersistencia(string? correcao)
        {
            // Being static, it touches neither the connection nor the user state, so it can run
            // before any command is prepared.
            return SyriVia.Models.Funcoes.StringUtils.ClearNFeSchemaText(correcao);
        }

        private string getLogDelete(string Nome)
        {
            // Builds the delete log line from strItem, the quoted name and " excluído.". For Nome
            // = "ABC", the text is strItem followed by " 'ABC' excluído.". A null Nome yields
            // empty quotes, since string concatenation treats null as empty.
            System.Text.StringBuilder sbLogOper = new System.Text.StringBuilder();
            sbLogOper.Append(strItem + " '" + Nome + "' excluído.");
            return sbLogOper.ToString();
        }

        private string getLogInsert(string Nome)
        {
            // Same shape as the delete message, but ending in " inserido.". For Nome = "ABC", the
            // result is strItem followed by " 'ABC' inserido.".
            System.Text.StringBuilder sbLogOper = new System.Text.StringBuilder();
            sbLogOper.Append(strItem + " '" + Nome + "' inserido.");
            return sbLogOper.ToString();
        }
    }
}
