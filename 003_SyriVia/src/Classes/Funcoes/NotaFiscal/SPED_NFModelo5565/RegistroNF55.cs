/*
 * Pairs an NFModelo5565 invoice header with its item rows, loaded by invoice id in the
 * constructor. Each instance therefore costs one database query.
 */
using AcessoBanco = SyriVia.Classes.AcessoBanco;
using AcessoDados = SyriVia.Classes.AcessoDados;
using System.Collections.Generic;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565;
using SyriVia.BusinessObject;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo5565
{
    public class RegistroNF55
    {

        private AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 _mestre55;
        private List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> _itens55;
        internal AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 Mestre55
        {
            get { return _mestre55; }

        }

        internal List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> Itens55
        {
            get { return _itens55; }
        }

        /// <summary>
        /// The user is optional, and null is passed as is to the item data access object.
        /// </summary>
        public RegistroNF55(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 nota, UsuarioBO usuario = null)
        {
            NFModelo5565_Itens itensMDB = new NFModelo5565_Itens(usuario);
            List<AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_Itens> itens = itensMDB.SelectItensByNotaFiscalID_NF55(nota.NotaFiscalID);
            _mestre55 = nota;
            _itens55 = itens;
        }
    }
}
