namespace SyriVia.Services.TorveDor
{
    public static class TorveDorLinhaDigitavel { }
}
