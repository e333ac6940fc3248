/*
 * Carries one item to create: service id, unit value, quantity and discount, stored unchecked with
 * no computed total. ServicoID is Int64, like the imported item's ServicoID.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
     public class NFModelo2122_Insert_Itens
    {

        private Int64 servicoID;
        private decimal valorunit;
        private decimal qtde;
        private decimal desconto;

        public Int64 ServicoID { get { return this.servicoID; } set { this.servicoID = value; } }
        public decimal ValorUnit { get { return this.valorunit; } set { this.valorunit = value; } }
        public decimal Qtde { get { return this.qtde; } set { this.qtde = value; } }
        public decimal Desconto { get { return this.desconto; } set { this.desconto = value; } }
    }
}
