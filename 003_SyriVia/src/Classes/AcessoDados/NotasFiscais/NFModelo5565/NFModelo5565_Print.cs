using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// What NFModelo5565GetNFe.Print_* read for a printed note: the header row (with emitter,
    /// recipient, transport and totals, as PrintByGuid fills it) plus the send protocol and the
    /// exit date; its items and installments keep the row models' shape.
    /// </summary>
    public class NFModelo5565_Print : NFModelo5565
    {
        public string Protocolo { get; set; }

        public DateTime? DataSaida { get; set; }

        public class Itens : NFModelo5565_Itens
        {
        }

        public class Cobranca : NFModelo5565_Cobranca
        {
        }
    }
}
