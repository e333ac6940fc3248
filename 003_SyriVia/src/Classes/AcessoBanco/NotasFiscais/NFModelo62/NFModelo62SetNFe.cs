/*
 * Forwards each fiscal-note record (header, items, per-item taxes, issuer, recipient, totals,
 * billing, substitution) to a data-access object built for that single call, and reports the
 * outcome as a bool. Every Insert method routes the returned command through TrackResult, which
 * stores its message in UltimaMensagemErro. The Update methods read Success directly and leave
 * that message alone. Insert_NFModelo62 and Insert_NFModelo62_Itens also copy generated IDs into
 * NotaFiscalID and NFItenID, which a caller can read after the call. Delete hands a note ID to the
 * header data object's DeleteAllTables.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using QRCoder;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public class NFModelo62SetNFe
    {
        /// <summary>
        /// Set only by the second constructor and null after the parameterless one; only
        /// Insert_NFModelo62 reads it, while the other methods take a usuarioBO argument or pass
        /// null.
        /// </summary>
        private readonly SyriVia.BusinessObject.UsuarioBO _usuarioBO;

        public NFModelo62SetNFe()
        {
        }

        public NFModelo62SetNFe(SyriVia.BusinessObject.UsuarioBO usuarioBO)
        {
            _usuarioBO = usuarioBO;
        }

        /// <summary>
        /// Only Insert_NFModelo62 and Insert_NFModelo62_Itens write this, so Sucesso reflects the
        /// later of those two calls; other inserts and updates do not change it.
        /// </summary>
        private bool _sucesso;
        public bool Sucesso { get => _sucesso; set => _sucesso = value; }
        /// <summary>
        /// Overwritten by every Insert method, and reset to "" when the command has no message.
        /// Updates never touch it, so after an Update it still holds the text from the previous
        /// insert.
        /// </summary>
        public string UltimaMensagemErro { get; private set; } = "";

        private long _notaFiscalID;
        public long NotaFiscalID { get => _notaFiscalID; set => _notaFiscalID = value; }
        private long _nfItenID;
        public long NFItenID { get => _nfItenID; set => _nfItenID = value; }

        /// <summary>
        /// A null command yields "" and false. A command with Success true and Mensagem "x" yields
        /// message "x" and returns true, so a message does not by itself mean failure.
        /// </summary>
        private bool TrackResult(ErrorComando retorno)
        {
            UltimaMensagemErro = retorno != null && !string.IsNullOrWhiteSpace(retorno.Mensagem)
                ? retorno.Mensagem
                : "";
            return retorno != null && retorno.Success;
        }

        public bool Insert_NFModelo62(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 classe)
        {
            // Passes the stored user object, or null when this instance was built without one.
            var nFModelo62 = _usuarioBO != null ? new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62(_usuarioBO) : new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62(null);
            var comando = nFModelo62.Insert(classe);
            _sucesso = TrackResult(comando);
            // Copied whether or not the insert succeeded, unlike NFItenID, which is zeroed on
            // failure.
            NotaFiscalID = nFModelo62._NotaFiscalID;
            return Sucesso;
        }

        public bool Insert_NFModelo62_Itens(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens classe, UsuarioBO usuarioBO)
        {
            // Cleared first so that if Insert throws, Sucesso reads false rather than a result
            // left by an earlier call.
            _sucesso = false;


            var nFModelo62_Itens = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62_Itens(usuarioBO);
            var comando = nFModelo62_Itens.Insert(classe);
            _sucesso = TrackResult(comando);
            // Takes the data object's ID only on success. For example, a failed insert leaves
            // NFItenID at 0 even if an earlier item set it to 15.
            NFItenID = _sucesso ? nFModelo62_Itens._NFItenID : 0;

            return _sucesso;

        }

        /// <summary>
        /// This data object is built with no user object, unlike most others here.
        /// </summary>
        public bool Insert_NFModelo62_Itens_IBSCBS(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS classe)
        {
            var comando = new NFModelo62_Itens_IBSCBS().Insert(classe);
            return TrackResult(comando);
        }

        public bool Insert_NFModelo62_Itens_ICMS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS classe_itens_icms, UsuarioBO usuarioBO)
        {
            var nFModelo62_Itens_ICMS = new NFModelo62_Itens_ICMS(usuarioBO);

            var comando = nFModelo62_Itens_ICMS.Insert(classe_itens_icms);
            return TrackResult(comando);

        }

        public bool Insert_NFModelo62_Itens_ICMS_InterEstaduais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais classe_icms_interestadual, UsuarioBO usuarioBO)
        {
            var nFModelo62_Itens_ICMS = new NFModelo62_Itens_ICMS_InterEstaduais(usuarioBO);
            var comando = nFModelo62_Itens_ICMS.Insert(classe_icms_interestadual);
            return TrackResult(comando);

        }
        public bool Insert_NFModelo62_itens_PIS_COFINS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS classe_itens_icms, UsuarioBO usuarioBO)
        {
            var nFModelo62_Itens_PIS_COFINS = new NFModelo62_itens_PIS_COFINS(usuarioBO);

            var comando = nFModelo62_Itens_PIS_COFINS.Insert(classe_itens_icms);
            return TrackResult(comando);

        }
        /// <summary>
        /// Like the IBSCBS item insert, this data object takes no user object.
        /// </summary>
        public bool Insert_NFModelo62_itens_FUST_FUNTTEL(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL classe_itens_fust)
        {
            var nFModelo62_Itens_FUST = new NFModelo62_itens_FUST_FUNTTEL();
            var comando = nFModelo62_Itens_FUST.Insert(classe_itens_fust);
            return TrackResult(comando);

        }

        public bool Insert_NFModelo62_Emitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente classe_emitente, UsuarioBO usuarioBO)
        {
            var nFModelo62_Emitente = new NFModelo62_Emitente(usuarioBO);
            var comando = nFModelo62_Emitente.Insert(classe_emitente);
            return TrackResult(comando);

        }
        /// <summary>
        /// Differs from Insert_NFModelo62_DestinatarioImportado only in passing
        /// preservarTerminalNulo as false.
        /// </summary>
        public bool Insert_NFModelo62_Destinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario classe_destinatario, UsuarioBO usuarioBO)
        {
            var nFModelo62_Destinatario = new NFModelo62_Destinatario(usuarioBO);

            var comando = nFModelo62_Destinatario.Insert(classe_destinatario, preservarTerminalNulo: false);
            return TrackResult(comando);
        }
        /// <summary>
        /// Same path as Insert_NFModelo62_Destinatario, but passes preservarTerminalNulo as true.
        /// </summary>
        public bool Insert_NFModelo62_DestinatarioImportado(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario classe_destinatario, UsuarioBO usuarioBO)
        {
            var nFModelo62_Destinatario = new NFModelo62_Destinatario(usuarioBO);

            var comando = nFModelo62_Destinatario.Insert(classe_destinatario, preservarTerminalNulo: true);
            return TrackResult(comando);
        }

        public bool Insert_NFModelo62_Totais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais classe_totais, UsuarioBO usuarioBO)
        {
            var nFModelo62_Totais = new NFModelo62_Totais(usuarioBO);
            var comando = nFModelo62_Totais.Insert(classe_totais);
            return TrackResult(comando);
        }
        public bool Insert_NFModelo62_Totais_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS classe_totais, UsuarioBO usuarioBO)
        {
            var nFModelo62_Totais_IBSCBS = new NFModelo62_Totais_IBSCBS(usuarioBO);

            var comando = nFModelo62_Totais_IBSCBS.Insert(classe_totais);
            return TrackResult(comando);
        }

        public bool Insert_NFModelo62_Faturamento(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento classe_faturamento, UsuarioBO usuarioBO)
        {
            var nFModelo62_Faturamento = new NFModelo62_Faturamento(usuarioBO);
            var comando = nFModelo62_Faturamento.Insert(classe_faturamento);
            return TrackResult(comando);
        }

        public bool Insert_NFModelo62_Substituicao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao classe_substituicao, UsuarioBO usuarioBO)
        {
            var nFModelo62_Substituicao = new NFModelo62_Substituicao(usuarioBO);
            var comando = nFModelo62_Substituicao.Insert(classe_substituicao);
            return TrackResult(comando);
        }

        /// <summary>
        /// The Update methods each build their data object with a null user object and return
        /// comando.Success directly, skipping TrackResult, so no error message is recorded for
        /// them.
        /// </summary>
        public bool Update_NFModelo62(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62 classe)
        {
            var comando = new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62(null).Update(classe);
            return comando.Success;
        }

        public bool Update_NFModelo62Itens(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens classe)
        {
            var comando = new NFModelo62_Itens(null).Update(classe);
            return comando.Success;
        }

        public bool Update_NFModelo62ItensICMS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS classe)
        {
            var comando = new NFModelo62_Itens_ICMS(null).Update(classe);
            return comando.Success;
        }


        public bool Update_NFModelo62_Itens_ICMS_InterEstaduais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS_InterEstaduais classe)
        {
            var comando = new NFModelo62_Itens_ICMS_InterEstaduais(null).Update(classe);
            return comando.Success;
        }

        /// <summary>
        /// Uses the parameterless constructor, matching the IBSCBS item insert.
        /// </summary>
        public bool Update_NFModelo62_Itens_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_IBSCBS classe)
        {
            var comando = new NFModelo62_Itens_IBSCBS().Update(classe);
            return comando.Success;
        }

        public bool Update_NFModelo62ItensPIS_COFINS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_PIS_COFINS classe)
        {
            var comando = new NFModelo62_itens_PIS_COFINS(null).Update(classe);
            return comando.Success;
        }
        public bool Update_NFModelo62_itens_FUST_FUNTTEL(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_itens_FUST_FUNTTEL classe)
        {
            var comando = new NFModelo62_itens_FUST_FUNTTEL().Update(classe);
            return comando.Success;
        }

        public bool Update_NFModelo62_Emitente(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Emitente classe_emitente)
        {
            var comando = new NFModelo62_Emitente(null).Update(classe_emitente);
            return comando.Success;
        }

        public bool Update_NFModelo62_Destinatario(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario classe_destinatario)
        {
            var comando = new NFModelo62_Destinatario(null).Update(classe_destinatario);
            return comando.Success;
        }

        public bool Update_NFModelo62_Totais(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais classe_totais)
        {
            var comando = new NFModelo62_Totais(null).Update(classe_totais);
            return comando.Success;
        }

        /// <summary>
        /// The totals IBSCBS data object is built with a user argument on insert, but receives null
        /// here.
        /// </summary>
        public bool Update_NFModelo62_Totais_IBSCBS(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Totais_IBSCBS classe_totais)
        {
            var comando = new NFModelo62_Totais_IBSCBS(null).Update(classe_totais);
            return comando.Success;

        }

        public bool Update_NFModelo62_Faturamento(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Faturamento classe_faturamento)
        {
            var comando = new NFModelo62_Faturamento(null).Update(classe_faturamento);
            return comando.Success;

        }

        public bool Update_NFModelo62_Substituicao(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Substituicao classe_substituicao)
        {
            var comando = new NFModelo62_Substituicao(null).Update(classe_substituicao);
            return comando.Success;
        }

        /// <summary>
        /// The parameter hides the NotaFiscalID property, so the argument, not the stored ID, is
        /// what gets deleted. Nothing from DeleteAllTables is returned, and it does not update
        /// Sucesso or UltimaMensagemErro.
        /// </summary>
        public void Delete_NFModelo62(long NotaFiscalID)
        {
            new SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62(null).DeleteAllTables(NotaFiscalID);
        }

    }
}
