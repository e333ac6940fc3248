/*
 * Reads the XML returned for an authorized NFS-e, in either the municipal CompNfse layout or the
 * Nacional infNFSe layout, into one immutable record of identity and money fields, and checks
 * those values before returning them. Both public parse entry points share one loader that picks
 * the layout, walks required elements through strict helpers, and then runs Validate. Those
 * helpers throw InvalidOperationException on a missing, empty or malformed field. Callers can
 * compare the record with their own remittance through ValidateIdentity, and NationalMonthlyNet
 * re-reads the same XML to derive a monthly net figure. A separate class holds a success flag and
 * a message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace SyriVia.Services.Billet
{
    /// <summary>
    /// Withheld is true when ISS is retained by the customer. Rate is a percentage from 0 to 100,
    /// and the amounts are in the invoice's own currency units.
    /// </summary>
    public sealed record AuthorizedNfseAmounts(string Number, string RpsNumber, string RpsSeries, string ProviderDocument, string CustomerDocument,
        DateTime Competence, DateTime IssuedAt, bool Withheld, decimal Gross, decimal Rate, decimal Iss, decimal Net) {
        public static AuthorizedNfseAmounts Parse(string xml) { return Parse(xml, false); }
        /// <summary>
        /// Passing true only relaxes one Nacional check in Validate: a withheld note may then have
        /// Net above Gross minus Iss.
        /// </summary>
        public static AuthorizedNfseAmounts ParseForFiscalPersistence(string xml) { return Parse(xml, true); }
        static AuthorizedNfseAmounts Parse(string xml, bool preserveNationalAuthorization) {
            if (string.IsNullOrWhiteSpace(xml)) throw new InvalidOperationException("A NFS-e autorizada não possui XML de retorno.");
            using var stream = new StringReader(xml);
            // DTDs are rejected, no external resources are resolved, and input over ten million
            // characters fails to load.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 10000000 };
            using var reader = System.Xml.XmlReader.Create(stream, settings);
            var document = System.Xml.Linq.XDocument.Load(reader);
            // Any infNFSe element anywhere in the document routes to the Nacional parser, even if
            // CompNfse elements are also present.
            if (document.Descendants().Any(x => x.Name.LocalName == "infNFSe")) return ParseNational(document, preserveNationalAuthorization);
            var comps = document.Descendants().Where(x => x.Name.LocalName == "CompNfse").ToArray();
            // Zero or several CompNfse blocks both fail, so a batch return cannot be read as a
            // single note.
            if (comps.Length != 1) throw new InvalidOperationException("O retorno deve conter exatamente uma CompNfse autorizada.");
            var inf = Element(comps[0], "Nfse", "InfNfse");
            var decl = Element(inf, "DeclaracaoPrestacaoServico", "InfDeclaracaoPrestacaoServico");
            var service = Element(decl, "Servico");
            var values = Element(service, "Valores");
            var nfseValues = Element(inf, "ValoresNfse");
            var rps = Element(decl, "Rps", "IdentificacaoRps");
            var withheld = Text(service, "IssRetido");
            // In this layout "1" means withheld and "2" means not withheld. When the value is "2",
            // Aliquota and ValorIss may be absent and then read as 0.
            if (withheld != "1" && withheld != "2") throw new InvalidOperationException("IssRetido inválido no XML autorizado.");
            // A note without a Tomador gets the placeholder 77777777777, which
            // IsUnidentifiedCustomer recognises. The municipal layout always validates with the
            // flag false.
            return Validate(new(Text(inf,"Numero"), Text(rps,"Numero"), Text(rps,"Serie"), Document(Element(inf,"PrestadorServico","IdentificacaoPrestador","CpfCnpj")),
                decl.Elements().Any(x=>x.Name.LocalName=="Tomador") ? Document(Element(decl,"Tomador","IdentificacaoTomador","CpfCnpj")) : "77777777777",
                Date(decl,"Competencia").Date, Date(inf,"DataEmissao"), withheld=="1", Amount(values,"ValorServicos"), Amount(values,"Aliquota",withheld=="2"), Amount(nfseValues,"ValorIss",withheld=="2"), Amount(nfseValues,"ValorLiquidoNfse")), false);
        }
        static AuthorizedNfseAmounts Validate(AuthorizedNfseAmounts result, bool preserveNationalAuthorization = false) {
            // Net and Iss must be whole cents and Rate may have at most six decimals. A withheld
            // note also needs a positive rate, and unless the flag is set it needs Net ≤ Gross −
            // Iss. Example: Gross 1000, Iss 50, Net 950 passes, but Net 1000 throws.
            if (result.Gross<=0||result.Net<=0||result.Net>result.Gross||result.Iss<0||result.Iss>result.Gross||result.Rate<0||result.Rate>100||decimal.Round(result.Rate,6)!=result.Rate||decimal.Round(result.Net,2)!=result.Net||decimal.Round(result.Iss,2)!=result.Iss||(result.Withheld&&(result.Rate<=0||(!preserveNationalAuthorization&&result.Net>result.Gross-result.Iss)))) throw new InvalidOperationException("Valores fiscais inválidos na NFS-e autorizada.");
            return result;
        }

        static AuthorizedNfseAmounts ParseNational(System.Xml.Linq.XDocument document, bool preserveNationalAuthorization) {
            var infs=document.Descendants().Where(x=>x.Name.LocalName=="infNFSe").ToArray();
            if(infs.Length!=1)throw new InvalidOperationException("O retorno deve conter exatamente uma NFS-e Nacional autorizada.");
            var inf=infs[0];
            var declarations=inf.Descendants().Where(x=>x.Name.LocalName=="infDPS").ToArray();if(declarations.Length!=1)throw new InvalidOperationException("DPS ausente ou ambígua no XML autorizado.");var decl=declarations[0];
            var values=Element(decl,"valores"); var nfseValues=Element(inf,"valores"); var municipal=Element(values,"trib","tribMun");
            // Code "1" is treated as not withheld. Codes "2" and "3" both set Withheld.
            var withheld=Text(municipal,"tpRetISSQN"); if(withheld!="1"&&withheld!="2"&&withheld!="3")throw new InvalidOperationException("Retenção de ISS inválida na NFS-e Nacional.");
            bool taxSubstitution=withheld=="2"||withheld=="3";
            // The applied rate in the note's own valores takes priority. Otherwise pAliq from the
            // declaration is used, and it may be absent (read as 0) only when ISS is not withheld.
            var rate=nfseValues.Elements().Any(x=>x.Name.LocalName=="pAliqAplic") ? Amount(nfseValues,"pAliqAplic") : Amount(municipal,"pAliq",!taxSubstitution);
            // The provider CNPJ is only stripped to digits, with no length check. The toma element
            // must contain exactly one CNPJ or CPF child, or Single throws.
            return Validate(new(Text(inf,"nNFSe"), Text(decl,"nDPS"), Text(decl,"serie"), Digits(Text(Element(decl,"prest"),"CNPJ")),
                decl.Elements().Any(x=>x.Name.LocalName=="toma") ? Document(Element(decl,"toma").Elements().Single(x=>x.Name.LocalName is "CNPJ"or"CPF")) : "77777777777",
                Date(decl,"dCompet").Date, Date(decl,"dhEmi"), taxSubstitution, Amount(Element(values,"vServPrest"),"vServ"), rate, Amount(nfseValues,"vISSQN",!taxSubstitution), Amount(nfseValues,"vLiq")), preserveNationalAuthorization);
        }

        /// <summary>Extracts the net amount used for the fixed monthly Nacional invoice and rejects taxable deductions.</summary>
        public static decimal NationalMonthlyNet(string xml) {
            // Parsing first applies all field and amount checks. The XML is then loaded again to
            // look at deduction elements the record does not keep.
            var parsed=ParseForFiscalPersistence(xml);using var stream=new StringReader(xml);
            var settings=new System.Xml.XmlReaderSettings{DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=10_000_000};
            // An absent deduction element passes, but one that is present must parse as exactly
            // zero. Single also requires exactly one infDPS in the whole document, so a
            // CompNfse-only document throws here.
            using var reader=System.Xml.XmlReader.Create(stream,settings);foreach(var e in System.Xml.Linq.XDocument.Load(reader).Descendants().Single(x=>x.Name.LocalName=="infDPS").Descendants().Where(x=>x.Name.LocalName is "vDescIncond"or"vDescCond"or"vRetCP"or"vRetIRRF"or"vRetCSLL"or"vPis"or"vCofins")){if(!decimal.TryParse(e.Value,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out var value)||value!=0)throw new InvalidOperationException("Descontos ou retenções federais não suportados pelo faturamento mensal Nacional.");}
            // For a withheld note the ISS is subtracted: Gross 1000 and Iss 50 returns 950. A note
            // that is not withheld must have Net equal to Gross, so 1000 returns 1000.
            var gross=parsed.Gross-(parsed.Withheld?parsed.Iss:0m);if(gross<=0||(!parsed.Withheld&&parsed.Net!=gross))throw new InvalidOperationException("Valor líquido incompatível com o faturamento mensal Nacional.");return gross;
        }

        public void ValidateIdentity(string provider, string customer, long rps, string series, DateTime? competence) {
            // Documents are compared as digits only. A blank or placeholder customer matches the
            // other side when that side is also blank or the placeholder. Competence is compared
            // by year and month only, and only when one is supplied.
            if (ProviderDocument != Digits(provider) || (CustomerDocument != Digits(customer) && !(IsUnidentifiedCustomer(CustomerDocument) && IsUnidentifiedCustomer(customer))) ||
                !long.TryParse(RpsNumber, out var xmlRps) || xmlRps != rps || !SameSeries(RpsSeries, series) ||
                (competence.HasValue && (Competence.Year != competence.Value.Year || Competence.Month != competence.Value.Month)))
                throw new InvalidOperationException("A identidade ou competência do XML autorizado não corresponde à remessa.");
        }
        /// <summary>
        /// Series match as text or as integers, so "001" matches "1", but "A1" does not match "a1".
        /// </summary>
        static bool SameSeries(string left, string right) { return left == right || (long.TryParse(left, out var a) && long.TryParse(right, out var b) && a == b); }
        public static bool IsUnidentifiedCustomer(string document) { return string.IsNullOrWhiteSpace(document) || Digits(document) == "77777777777"; }
        /// <summary>
        /// The ISS is truncated to cents before subtracting. Example: gross 123.45 at rate 5 gives
        /// 617.25, truncated to 617, so 6.17 ISS and a net of 117.28. A rate of 0 returns gross
        /// unchanged.
        /// </summary>
        public static decimal CalculateNet(decimal gross, decimal rate) { ValidateRate(rate); if (gross <= 0) throw new InvalidOperationException("Base de ISS inválida para a cobrança."); decimal cents = gross - (decimal.Truncate(gross * rate) / 100m); if (cents <= 0) throw new InvalidOperationException("O valor líquido da cobrança deve ser positivo."); return cents; }
        public static decimal ValidateRate(decimal rate) { if (rate < 0 || rate > 100 || decimal.Round(rate, 6) != rate) throw new InvalidOperationException("Informe uma alíquota de ISS entre 0 e 100 com até seis casas decimais."); return rate; }
        /// <summary>
        /// A null value yields an empty string.
        /// </summary>
        public static string Digits(string value) { return new string((value ?? "").Where(char.IsDigit).ToArray()); }
        /// <summary>
        /// Each path step looks only at direct children. A missing step throws with its field name,
        /// and a duplicate step makes SingleOrDefault throw.
        /// </summary>
        static System.Xml.Linq.XElement Element(System.Xml.Linq.XElement root, params string[] path) { foreach (var name in path) root = root.Elements().SingleOrDefault(x => x.Name.LocalName == name) ?? throw new InvalidOperationException("Campo " + name + " ausente no XML autorizado."); return root; }
        static string Text(System.Xml.Linq.XElement root, string name) { var value = Element(root, name).Value.Trim(); if (value.Length==0) throw new InvalidOperationException("Campo " + name + " vazio no XML autorizado."); return value; }
        /// <summary>
        /// After stripping non-digits the value must have 11 digits (CPF) or 14 digits (CNPJ).
        /// </summary>
        static string Document(System.Xml.Linq.XElement root) { var value = Digits(root.Value); int n=value.Length; if (n!=11 && n!=14) throw new InvalidOperationException("Documento inválido no XML autorizado."); return value; }
        static decimal Amount(System.Xml.Linq.XElement root, string name, bool optional = false)
        {
            // Only an absent element is optional. A present but blank element still throws in
            // Text.
            if (optional && !root.Elements().Any(x => x.Name.LocalName == name))
                return 0m;
            var text = Text(root, name);
            // Only a decimal point and a leading sign are accepted, so "1,000.00" or exponent
            // forms fail.
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
                throw new InvalidOperationException("Campo " + name + " inválido no XML autorizado.");
            return value;
        }
        /// <summary>
        /// The text must be in XML Schema date or dateTime form, and the result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        static DateTime Date(System.Xml.Linq.XElement root, string name) { return System.Xml.XmlConvert.ToDateTime(Text(root,name), System.Xml.XmlDateTimeSerializationMode.Unspecified); }
    }

    /// <summary>
    /// Plain holder for the outcome of a send: a success flag and a message, with no checks.
    /// </summary>
    public sealed class BoletoEmailSendResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
