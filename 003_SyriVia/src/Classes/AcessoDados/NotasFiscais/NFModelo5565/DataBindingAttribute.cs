using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    /// <summary>
    /// Names the short field a model property binds to (the NF-e tag, e.g. "tPag", "itPag"),
    /// read by the project's own form/JSON binding; the same names the JsonPropertyName beside it carries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class DataBindingAttribute : Attribute
    {
        public string Value { get; set; }
    }
}
