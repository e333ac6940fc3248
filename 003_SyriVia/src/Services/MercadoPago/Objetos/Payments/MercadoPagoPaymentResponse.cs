/*
 * Receives the JSON of a Mercado Pago payment, with snake_case property names matching the fields
 * so Newtonsoft binds them without attributes; nested objects carry card digits, QR code and
 * ticket data, and the total paid.
 */
using System;

namespace SyriVia.Services.MercadoPago.Objetos.Payments
{
    public class MercadoPagoPaymentResponse
    {
        public long id { get; set; }
        public string status { get; set; }
        public string status_detail { get; set; }
        public string payment_method_id { get; set; }
        public string payment_type_id { get; set; }
        public int installments { get; set; }
        public MercadoPagoCard card { get; set; }
        /// <summary>
        /// Dates and amounts are nullable so a field absent from the reply stays null instead of
        /// becoming DateTime.MinValue or zero.
        /// </summary>
        public DateTime? date_approved { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_of_expiration { get; set; }
        /// <summary>
        /// Holds the QR code, its base64 image, ticket URL and expiration when the reply includes
        /// them; otherwise the whole object stays null.
        /// </summary>
        public MercadoPagoPointOfInteraction point_of_interaction { get; set; }
        public MercadoPagoTransactionDetails transaction_details { get; set; }
        public decimal? transaction_amount { get; set; }
    }

    public class MercadoPagoCard
    {
        public string last_four_digits { get; set; }
        public string first_six_digits { get; set; }
    }

    public class MercadoPagoPointOfInteraction
    {
        public MercadoPagoTransactionData transaction_data { get; set; }
    }

    public class MercadoPagoTransactionData
    {
        public string qr_code { get; set; }
        public string qr_code_base64 { get; set; }
        public string ticket_url { get; set; }
        public DateTime? qr_code_expiration_date { get; set; }
    }

    public class MercadoPagoTransactionDetails
    {
        public decimal? total_paid_amount { get; set; }
    }
}
