namespace SyriVia.Services.TorveDor
{
    public class BnException : Exception { }
}
