namespace SyriVia.Services.TorveDor
{
    public class TorveDorGateway { }
}
