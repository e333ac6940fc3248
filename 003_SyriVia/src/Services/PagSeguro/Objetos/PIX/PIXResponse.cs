namespace SyriVia.Services.PagSeguro.Objetos.PIX
{
    public class PIXResponse { }
    public class Devolucao { }
}
