namespace SyriVia.Services.Invoices.Nacional;

public sealed class PrestadorImpresso { }
public sealed class TomadorImpresso { }
