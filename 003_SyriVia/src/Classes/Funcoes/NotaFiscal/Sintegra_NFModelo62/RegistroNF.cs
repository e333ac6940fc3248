/*
 * Gathers, for one note, the data its Sintegra lines need: the note itself, plus its items, item
 * ICMS rows and recipient. These last three are loaded from the database by NotaFiscalID when the
 * object is built. RegistroControle builds one for each note it accepts, and it lists the notes
 * whose Itens came back null.
 */
using SyriVia.BusinessObject;
using BancoNF62 = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo62
{
    using NFModelo62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;
    public sealed class RegistroNF
    {
        #region EXTERNO
        
        internal NFModelo62 Mestre => _mestre;
        internal List<NFModelo62_Itens> Itens => _itens;
        internal List<NFModelo62_Itens_ICMS> ItensICMS => _itensICMS;
        internal NFModelo62_Destinatario Destinatario => _destinatario;
        #endregion
        private readonly NFModelo62 _mestre;
        private readonly List<NFModelo62_Itens> _itens;
        private readonly List<NFModelo62_Itens_ICMS> _itensICMS;
        private readonly NFModelo62_Destinatario _destinatario;
        /// <summary>
        /// Runs three separate queries for each note. The results are stored exactly as returned,
        /// without null checks, so callers must handle missing items or a missing recipient.
        /// </summary>
        public RegistroNF(UsuarioBO usuario, NFModelo62 nota)
        {
            var nfItens = new BancoNF62.NFModelo62_Itens(usuario);
            var itens = nfItens.SelectByNotaFiscalID(nota.NotaFiscalID);

            var nfItensIcms = new BancoNF62.NFModelo62_Itens_ICMS(usuario);
            var itensICMS = nfItensIcms.SelectByNotaFiscalID(nota.NotaFiscalID);

            var nfDest = new BancoNF62.NFModelo62_Destinatario(usuario);
            var destinatario = nfDest.SelectByNotaFiscalID(nota.NotaFiscalID);

            _mestre = nota;
            _itens = itens;
            _itensICMS = itensICMS;
            _destinatario = destinatario;
        }
    }
}
