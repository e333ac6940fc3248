/*
 * Pairs one imported note with its item list, which the constructor loads by the note's ID;
 * RegistroControle reports the notes whose Itens is null.
 */
using System.Collections.Generic;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122
{
    public class RegistroNF
    {
        private NFModelo2122_Importada _mestre;
        private List<NFModelo2122_Importada_Itens> _itens;

        internal NFModelo2122_Importada Mestre
        {
            get { return _mestre; }
        }

        internal List<NFModelo2122_Importada_Itens> Itens
        {
            get { return _itens; }
        }

        /// <summary>
        /// Items are queried with the given user before the note is stored; a null result is kept
        /// as is.
        /// </summary>
        public RegistroNF(NFModelo2122_Importada nota, SyriVia.BusinessObject.UsuarioBO usuario)
        {
            var dtitens = new Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens(usuario);
            _itens = dtitens.SelectByNotaFiscalID(nota.NotaFiscalID);

            _mestre = nota;
        }
    }
}
