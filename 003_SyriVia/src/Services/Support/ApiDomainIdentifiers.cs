using System.Collections.Generic;

namespace SyriVia.Services.Support
{
    // Compatibilidade incremental: versões antigas de produção identificam o app pelo host comercial;
    // novos builds usam o host v2.*. As duas formas valem apenas dentro da família SelvaVo.
    public static class ApiDomainIdentifiers
    {
        /// <summary>
        /// Always yields the value itself first, then its counterpart if it is one of the known old
        /// or v2 hosts. Matching is exact and case-sensitive, so a trailing slash finds no alias.
        /// </summary>
        public static IEnumerable<string> Compatible(string value)
        {
            yield return value;

            var aliases = new[]
            {
                new[] { "https://api.fiscal-portal.example", "https://v2-api.fiscal-portal.example" },
                new[] { "https://homologacao-api.fiscal-portal.example", "https://v2-homologacao-api.fiscal-portal.example" },
                new[] { "https://sandbox-api.fiscal-portal.example", "https://v2-sandbox-api.fiscal-portal.example" }
            };

            foreach (var pair in aliases)
            {
                if (value == pair[0])
                    yield return pair[1];
                else if (value == pair[1])
                    yield return pair[0];
            }
        }
    }
}
