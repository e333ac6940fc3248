namespace SyriVia.Services.RegistrosOnlineBancarios.Bradesco
{
    public sealed class BradescoTituloRegistroRequest { }
}
