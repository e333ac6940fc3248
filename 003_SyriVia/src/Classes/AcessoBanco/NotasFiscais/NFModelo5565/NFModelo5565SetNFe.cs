/*
 * Saves the parts of a model 55/65 fiscal note through the data layer: the header, emitter,
 * recipient, transport, items with their per-item taxes, totals, payments and billing. Each method
 * builds a fresh data-access object and passes it the model. Insert methods send the returned
 * ErrorComando through TrackResult, so Sucesso and LastMessage always describe the most recent
 * insert. The header and item inserts also copy the new key into NotaFiscalID or NFItenID, where
 * callers can read it when filling in child records. Update methods return only the Success flag,
 * and the delete methods run with the user passed to them.
 */
using System;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public class NFModelo5565SetNFe
    {
        /// <summary>
        /// Given to every data-access constructor except the IBSCBS ones, which receive null
        /// instead.
        /// </summary>
        private UsuarioBO usuarioBO;
        /// <summary>
        /// Written only by TrackResult and the two inserts that publish keys. Updates and deletes
        /// leave it holding the result of the last insert.
        /// </summary>
        private bool _sucesso;
        /// <summary>
        /// Starts empty and stays non-null because the LastMessage setter coalesces null.
        /// </summary>
        private string _lastMessage = string.Empty;
        /// <summary>
        /// Overwritten by every Insert_NFModelo5565 call, whether or not that insert succeeded.
        /// </summary>
        private long _notaFiscalID;
        /// <summary>
        /// Overwritten by every Insert_NFModelo5565_Itens call, so read it before inserting the
        /// next item.
        /// </summary>
        private long _nfItenID;

        public bool Sucesso
        {
            get { return _sucesso; }
            set { _sucesso = value; }
        }
        public string LastMessage
        {
            get { return _lastMessage; }
            // Turns null into an empty string, so callers can use the message without a null
            // check.
            set { _lastMessage = value ?? string.Empty; }
        }
        public long NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }
        public long NFItenID
        {
            get { return _nfItenID; }
            set { _nfItenID = value; }
        }

        /// <summary>
        /// Stores the user for the life of this object without checking it; every insert and update
        /// reuses it.
        /// </summary>
        public NFModelo5565SetNFe(UsuarioBO usuario)
        {
            usuarioBO = usuario;
        }

        /// <summary>
        /// Turns a data-layer result into the shared state. A null result counts as a failure with
        /// an empty message. A result with Success false keeps its Mensagem and returns false. The
        /// return value always equals the new Sucesso.
        /// </summary>
        private bool TrackResult(ErrorComando retorno)
        {
            LastMessage = retorno?.Mensagem ?? string.Empty;
            Sucesso = retorno != null && retorno.Success;
            return Sucesso;
        }

        public bool Insert_NFModelo5565(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            // Fully qualified because two types share the name NFModelo5565: the data-access class
            // in this namespace and the model under AcessoDados.
            var dados = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565(usuarioBO);
            ErrorComando retorno = dados.Insert(classe);
            Sucesso = TrackResult(retorno);
            // Read after Insert so it holds the key that insert produced. It is copied even when
            // the insert failed, so check the return value before using it.
            NotaFiscalID = dados._NotaFiscalID; // NF Modelo 55 e 65
            return Sucesso;
        }

        public bool Insert_NFModelo5565_Emitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Emitente classe)
        {
            // An unqualified name resolves to the type in this namespace, the data-access class,
            // ahead of the AcessoDados type brought in by the using directive. The model parameter
            // therefore needs its full name.
            var dados = new NFModelo5565_Emitente(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Destinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Destinatario classe)
        {
            var dados = new NFModelo5565_Destinatario(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Transporte(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Transporte classe)
        {
            var dados = new NFModelo5565_Transporte(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Referenciado(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Referenciado classe)
        {
            var dados = new NFModelo5565_Referenciado(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_GrupoAutorizacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_GrupoAutorizacao classe)
        {
            var dados = new NFModelo5565_GrupoAutorizacao(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_ResponsavelTecnico(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_ResponsavelTecnico classe)
        {
            var dados = new NFModelo5565_ResponsavelTecnico(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        /// <summary>
        /// Its key is exposed through NFItenID. The per-item inserts below (ICMS, IPI, PIS, COFINS,
        /// IBSCBS, fuel, import) take models that are built separately.
        /// </summary>
        public bool Insert_NFModelo5565_Itens(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe)
        {
            var dados = new NFModelo5565_Itens(usuarioBO);
            ErrorComando retorno = dados.Insert(classe);
            Sucesso = TrackResult(retorno);
            // Copied without regard to the outcome, so NFItenID can keep or take a value that
            // belongs to no new row.
            NFItenID = dados._NFItenID;
            return Sucesso;
        }

        public bool Insert_NFModelo5565_Itens_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            // This data object is given null rather than the stored user. The totals and both
            // IBSCBS update paths do the same.
            var dados = new NFModelo5565_Itens_IBSCBS(null);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Itens_ICMS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classe)
        {
            var dados = new NFModelo5565_Itens_ICMS(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_IPI(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe)
        {
            var dados = new NFModelo5565_itens_IPI(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_PIS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS classe)
        {
            var dados = new NFModelo5565_itens_PIS(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_COFINS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_COFINS classe)
        {
            var dados = new NFModelo5565_itens_COFINS(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        /// <summary>
        /// Same pattern as the other inserts: the outcome is stored in Sucesso and LastMessage, and
        /// no key is published.
        /// </summary>
        public bool Insert_NFModelo5565_Totais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais classe)
        {
            var dados = new NFModelo5565_Totais(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Totais_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais_IBSCBS classe)
        {
            var dados = new NFModelo5565_Totais_IBSCBS(null);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Pagamentos(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Pagamentos classe)
        {
            var dados = new NFModelo5565_Pagamentos(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_Cobranca(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Cobranca classe)
        {
            var dados = new NFModelo5565_Cobranca(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        /// <summary>
        /// The name ends in InterEstaduais. It is handled by its own data-access class, separate
        /// from the plain ICMS insert above.
        /// </summary>
        public bool Insert_NFModelo5565_Itens_ICMS_InterEstaduais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS_InterEstaduais classe)
        {
            var dados = new NFModelo5565_Itens_ICMS_InterEstaduais(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_Combustivel(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel classe)
        {
            var dados = new NFModelo5565_itens_Combustivel(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_Declaracao_Importacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Declaracao_Importacao classe)
        {
            var dados = new NFModelo5565_itens_Declaracao_Importacao(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        public bool Insert_NFModelo5565_itens_Imposto_Importacao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Imposto_Importacao classe)
        {
            var dados = new NFModelo5565_itens_Imposto_Importacao(usuarioBO);
            return TrackResult(dados.Insert(classe));
        }

        /// <summary>
        /// Returns Update's Success flag directly and does not touch Sucesso, LastMessage or the ID
        /// properties. Read the result here, not through Sucesso.
        /// </summary>
        public bool Update_NFModelo5565(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 classe)
        {
            var dados = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_Emitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Emitente classe)
        {
            var dados = new NFModelo5565_Emitente(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_Destinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Destinatario classe)
        {
            var dados = new NFModelo5565_Destinatario(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_Itens(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens classe)
        {
            var dados = new NFModelo5565_Itens(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_Itens_ICMS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_ICMS classe)
        {
            var dados = new NFModelo5565_Itens_ICMS(usuarioBO);
            return dados.Update(classe).Success;
        }

        /// <summary>
        /// Constructed with null like the IBSCBS insert, so this update does not carry the stored
        /// user either.
        /// </summary>
        public bool Update_NFModelo5565_Itens_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens_IBSCBS classe)
        {
            var dados = new NFModelo5565_Itens_IBSCBS(null);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_itens_IPI(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_IPI classe)
        {
            var dados = new NFModelo5565_itens_IPI(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_itens_PIS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_PIS classe)
        {
            var dados = new NFModelo5565_itens_PIS(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_itens_COFINS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_COFINS classe)
        {
            var dados = new NFModelo5565_itens_COFINS(usuarioBO);
            return dados.Update(classe).Success;
        }

        public bool Update_NFModelo5565_Totais_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Totais_IBSCBS classe)
        {
            var dados = new NFModelo5565_Totais_IBSCBS(null);
            return dados.Update(classe).Success;
        }

        /// <summary>
        /// The usuarioBO parameter shadows the field, so the delete runs with the caller's user.
        /// The null and false arguments are passed through to DeleteAllTables as they stand.
        /// Nothing is returned and the shared state is unchanged, so callers get no result from
        /// this method.
        /// </summary>
        public void Delete_NFModelo5565(Guid guid, UsuarioBO usuarioBO)
        {
            var dados = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565(usuarioBO);
            dados.DeleteAllTables(guid, null, false);
        }

        /// <summary>
        /// Also uses the caller's user rather than the stored one. It calls DeleteException instead
        /// of DeleteAllTables, and it returns nothing and leaves Sucesso and LastMessage as they
        /// were.
        /// </summary>
        public void Delete(Guid guid, UsuarioBO usuarioBO)
        {
            var dados = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565(usuarioBO);
            dados.DeleteException(guid);
        }
    }
}
