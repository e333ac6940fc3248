/*
 * Wraps one invoice line: its item number, a Produto holding the product data and tax groups, and
 * optional references to a previous access key and item number. Produto starts null, so callers
 * must assign it before reading taxes through it.
 */
using System;

namespace NFModelo62_lib.ItemNF
{
    [Serializable]
    public class ItemNFCom
    {
        private int _n_item;
        private string _chave_acesso_anterior;
        private string _n_item_anterior;
        private Produto _produto;

        public int N_Item
        {
            get { return _n_item; }
            set { _n_item = value; }
        }

        public string Chave_Acesso_Anterior
        {
            get { return _chave_acesso_anterior; }
            set { _chave_acesso_anterior = value; }
        }

        public string N_Item_Anterior
        {
            get { return _n_item_anterior; }
            set { _n_item_anterior = value; }
        }

        public Produto Produto
        {
            get { return _produto; }
            set { _produto = value; }
        }
    }
}
