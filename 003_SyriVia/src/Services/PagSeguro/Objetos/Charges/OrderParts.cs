namespace SyriVia.Services.PagSeguro.Objetos.Charges
{
    public class Address { }
    public class Amount { }
    public class Customer { }
    public class Item { }
    public class Link { }
    public class PaymentMethod { }
    public class PaymentResponse { }
}
