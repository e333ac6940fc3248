/*
 * Pairs one imported note with its item list. The constructor fetches that list from the database
 * by the note's ID, through an accessor created for the given user, so each instance costs one
 * query. RegistroControle reports a null Itens as a note without items.
 */
using System.Collections.Generic;
using SyriVia.BusinessObject;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122
{
    public class RegistroNF
    {
        private Dados.NFModelo2122_Importada _mestre;
        private List<Dados.NFModelo2122_Importada_Itens> _itens;

        internal Dados.NFModelo2122_Importada Mestre
        {
            get { return _mestre; }
        }

        internal List<Dados.NFModelo2122_Importada_Itens> Itens
        {
            get { return _itens; }
        }

        public RegistroNF(Dados.NFModelo2122_Importada nota, UsuarioBO usuario)
        {
            Banco.NFModelo2122_Importada_Itens dtMestre = new Banco.NFModelo2122_Importada_Itens(usuario);
            _itens = dtMestre.SelectByNotaFiscalID(nota.NotaFiscalID);
            _mestre = nota;
        }
    }
}
