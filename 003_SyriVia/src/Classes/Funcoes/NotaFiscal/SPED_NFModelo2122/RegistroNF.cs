/*
 * Pairs one imported invoice header with its item rows, which are fetched from the database as the
 * object is built, one query per invoice.
 */
using AcessoBanco = SyriVia.Classes.AcessoBanco;
using AcessoDados = SyriVia.Classes.AcessoDados;
using System.Collections.Generic;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122
{
    public class RegistroNF
    {

        private AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada _mestre;
        private List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> _itens;
        internal AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada Mestre
        {
            get { return _mestre; }
        }

        internal List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> Itens
        {
            get { return _itens; }
        }

        public RegistroNF(AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada nota, UsuarioBO _usuario)
        {
            NFModelo2122_Importada_Itens itensMDB = new NFModelo2122_Importada_Itens(_usuario);
            // The list is stored as returned, so it can be null. RegistroControle reports such
            // invoices as having no items.
            List<AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens> itens = itensMDB.SelectByNotaFiscalID(nota.NotaFiscalID);
            _mestre = nota;
            _itens = itens;
        }
    }
}
