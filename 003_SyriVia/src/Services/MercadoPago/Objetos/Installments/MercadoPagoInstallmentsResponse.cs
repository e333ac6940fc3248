/*
 * Shapes the JSON reply of an installments query: one payment method id with a list of payer cost
 * options, each giving installment count, per-installment amount, total, rate and a display
 * message; snake_case names match the JSON fields.
 */
using System.Collections.Generic;

namespace SyriVia.Services.MercadoPago.Objetos.Installments
{
    public class MercadoPagoInstallmentsResponse
    {
        public string payment_method_id { get; set; }
        public List<MercadoPagoPayerCost> payer_costs { get; set; }
    }

    public class MercadoPagoPayerCost
    {
        public int installments { get; set; }
        public decimal installment_amount { get; set; }
        public decimal total_amount { get; set; }
        public decimal installment_rate { get; set; }
        public string recommended_message { get; set; }
    }
}
