/*
 * Turns the SICI object into one XML text in a single pass. GerarArquivo builds the Outorga
 * element, appends each indicator in a fixed order, then wraps it in root and UploadSICI and
 * prepends the XML declaration. Small helpers build the repeated element shapes (Indicador,
 * Municipio, UF, Conteudo, Faixa), and the values they write go through Valor. Per-municipality
 * and per-state lists become one child element each, in list order. GerarArquivo only reads what
 * the constructor stored, so repeated calls give the same text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SICI_NFModelo2122
{
    /// <summary>
    /// Writes the SICI upload XML of one grant (Fistel) and month from the figures that
    /// RegistroControle gathered in the SICI object: root/UploadSICI(ano, mes)/Outorga(fistel),
    /// then one Indicador per indicator: IAU1 (call centre number), IPL1 and IPL2 (cable and fibre
    /// network), IPL3 (accesses per municipality, PF and PJ), IPL4 (accesses per municipality,
    /// technology and speed range), IPL5 (POP capacity per municipality), IEM1 (investments),
    /// IEM2 (revenue), IEM3 (expenses), IEM4 (jobs per state), IEM8 and IEM9 (average prices per
    /// state and speed range, PF and PJ) and IEM10 (average prices of dedicated and non-dedicated
    /// links). Lists left null are written as empty indicators. Decimals use '.' and two places.
    /// </summary>
    public class RegistroArquivo
    {
        private readonly List<RegistroNF> _nfs;
        private readonly Empresas _empresa;
        private readonly SICI _sici;

        public RegistroArquivo(List<RegistroNF> nfs, Empresas empresa, SICI sici)
        {
            // A null list is replaced by an empty one, so the field is never null.
            _nfs = nfs ?? new List<RegistroNF>();
            _empresa = empresa;
            // GerarArquivo dereferences _sici without a check, so it must not be null; _empresa is
            // only read through ?. and may be null.
            _sici = sici;
        }

        /// <summary>
        /// Children are added to Outorga in the order the indicators must appear. The root and
        /// UploadSICI wrapper is built last, around the finished Outorga.
        /// </summary>
        public string GerarArquivo()
        {
            // The SICI object's own Fistel code wins, even when it is an empty string. Only a null
            // falls back to the company's code, and a null company or code leaves fistel="".
            var outorga = new XElement("Outorga", new XAttribute("fistel", _sici.CodFistel ?? _empresa?.CodFistel ?? ""));

            // IAU1 has a single Conteudo with no item attribute; a null Sac is written as
            // valor="".
            outorga.Add(Indicador("IAU1", Conteudo(null, _sici.Sac ?? "")));
            // Items a to d are the provider's own cables, third-party cables, then the growth of
            // each. Each value is formatted by its runtime type through Valor.
            outorga.Add(Indicador("IPL1",
                Conteudo("a", _sici.EstruturaCabosPrestadora),
                Conteudo("b", _sici.EstruturaCabosTerceiros),
                Conteudo("c", _sici.EstruturaCrescimentoCabosPrestadora),
                Conteudo("d", _sici.EstruturaCrescimentoCabosTerceiros)));
            outorga.Add(Indicador("IPL2",
                Conteudo("a", _sici.EstruturaFibrasPrestadora),
                Conteudo("b", _sici.EstruturaFibrasTerceiros),
                Conteudo("c", _sici.EstruturaCrescimentoFibrasPrestadora),
                Conteudo("d", _sici.EstruturaCrescimentoFibrasTerceiros)));

            // One Municipio per entry, each with two Pessoa children, F before J. Their valor
            // attributes take XAttribute's own conversion of the quantities, not Valor.
            outorga.Add(Indicador("IPL3", (_sici.AcessosMunicipios ?? new List<SICI.AcessoMunicipio>())
                .Select(m => Municipio(m.CodMunicipio,
                    new XElement("Pessoa", new XAttribute("item", "F"), new XAttribute("valor", m.QtdeTotalAcessosPF)),
                    new XElement("Pessoa", new XAttribute("item", "J"), new XAttribute("valor", m.QtdeTotalAcessosPJ))))));

            // Each municipality gets one Tecnologia per TEC entry: item is the technology type,
            // capacidade is formatted by Valor, and there are six Faixa children a to f by speed
            // range. A null TEC gives a Municipio with no Tecnologia.
            outorga.Add(Indicador("IPL4", (_sici.QtdesTecnologia ?? new List<SICI.QtdeTecnologia>())
                .Select(m => Municipio(m.CodMunicipio, (m.TEC ?? new List<SICI.QtdeTecnologia.Tecnologia>())
                    .Select(t => new XElement("Tecnologia",
                        new XAttribute("item", t.Tipo ?? ""),
                        new XAttribute("capacidade", Valor(t.CapacidadePOP)),
                        Faixa("a", t.MenorIgual512KB),
                        Faixa("b", t.Maior512KB),
                        Faixa("c", t.Menor2MB),
                        Faixa("d", t.Maior2MBMenorIgual12MB),
                        Faixa("e", t.Maior12MBMenorIgual34MB),
                        Faixa("f", t.Maior34MB)))))));

            // IPL5 writes one Conteudo without an item attribute per municipality, holding the POP
            // capacity.
            outorga.Add(Indicador("IPL5", (_sici.CapacidadesPOP ?? new List<SICI.CapacidadePOP>())
                .Select(m => Municipio(m.CodMunicipio, Conteudo(null, m.Capacidade)))));

            // Items a to i are the investment categories, and j carries the total as stored. It is
            // not summed here.
            outorga.Add(Indicador("IEM1",
                Conteudo("a", _sici.FinanceiroPropaganda),
                Conteudo("b", _sici.FinanceiroEquipamentos),
                Conteudo("c", _sici.FinanceiroSoftware),
                Conteudo("d", _sici.FinanceiroPesquisas),
                Conteudo("e", _sici.FinanceiroServicos),
                Conteudo("f", _sici.FinanceiroAtendimento),
                Conteudo("g", _sici.FinanceiroFaturamento),
                Conteudo("h", _sici.FinanceiroExploracao),
                Conteudo("i", _sici.FinanceiroProvimento),
                Conteudo("j", _sici.FinanceiroTotalInvestimentos)));
            outorga.Add(Indicador("IEM2",
                Conteudo("a", _sici.FinanceiroReceitaBruta),
                Conteudo("b", _sici.FinanceiroReceitaLiquida)));
            outorga.Add(Indicador("IEM3",
                Conteudo("a", _sici.FinanceiroDespesasOperacao),
                Conteudo("b", _sici.FinanceiroDespesasPublicidade),
                Conteudo("c", _sici.FinanceiroDespesasVendas),
                Conteudo("d", _sici.FinanceiroDespesasInterconexao),
                Conteudo("e", _sici.FinanceiroDespesasTotal)));

            // IEM4 writes one UF per state entry: item a holds the hired jobs, item b the
            // outsourced ones.
            outorga.Add(Indicador("IEM4", (_sici.UFs ?? new List<SICI.UFPostosTrabalho>())
                .Select(u => UF(u.UF,
                    Conteudo("a", u.Contratados),
                    Conteudo("b", u.Tercerizados)))));

            // IEM8 (PF fields) and IEM9 (PJ fields) read one list, so both indicators list the
            // same states in the same order.
            var precos = _sici.PrecosMedios ?? new List<SICI.PrecoMedio>();
            outorga.Add(Indicador("IEM8", precos.Select(p => UF(p.UF,
                Faixa("a", p.PrecoMedioMenorIgual512k),
                Faixa("b", p.PrecoMedio512kentre2m),
                Faixa("c", p.PrecoMedio2mentre12m),
                Faixa("d", p.PrecoMedio12mentre34m),
                Faixa("e", p.PrecoMedioMaior34m)))));
            outorga.Add(Indicador("IEM9", precos.Select(p => UF(p.UF,
                Faixa("a", p.PrecoMedioMenorIgual512kPJ),
                Faixa("b", p.PrecoMedio512kentre2mPJ),
                Faixa("c", p.PrecoMedio2mentre12mPJ),
                Faixa("d", p.PrecoMedio12mentre34mPJ),
                Faixa("e", p.PrecoMedioMaior34mPJ)))));

            // Per state there are two Pessoa elements, F then J, each with four Conteudo a to d
            // taken from the matching PF or PJ price fields.
            outorga.Add(Indicador("IEM10", (_sici.PrecosMediosDedicados ?? new List<SICI.PrecoMedioDedicado>())
                .Select(p => UF(p.UF,
                    new XElement("Pessoa", new XAttribute("item", "F"),
                        Conteudo("a", p.PrecoMenor1mNaoDedicadoPF),
                        Conteudo("b", p.PrecoMenor1mDedicadoPF),
                        Conteudo("c", p.PrecoMaior1mNaoDedicadoPF),
                        Conteudo("d", p.PrecoMaior1mDedicadoPF)),
                    new XElement("Pessoa", new XAttribute("item", "J"),
                        Conteudo("a", p.PrecoMenor1mNaoDedicadoPJ),
                        Conteudo("b", p.PrecoMenor1mDedicadoPJ),
                        Conteudo("c", p.PrecoMaior1mNaoDedicadoPJ),
                        Conteudo("d", p.PrecoMaior1mDedicadoPJ))))));

            // The month is zero-padded to two digits, so mesReferencia 3 gives mes="03"; ano is
            // written as XAttribute converts it.
            var root = new XElement("root",
                new XElement("UploadSICI",
                    new XAttribute("ano", _sici.anoReferencia),
                    new XAttribute("mes", _sici.mesReferencia.ToString("00", CultureInfo.InvariantCulture)),
                    outorga));

            // XElement.ToString writes indented XML without a declaration, so the declaration is
            // prepended here with CRLF. The string itself carries no encoding.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + root.ToString();
        }

        /// <summary>
        /// The params array lets callers pass single elements or a whole Select sequence. XElement
        /// flattens enumerables into children, and an empty sequence leaves an Indicador holding
        /// only Sigla.
        /// </summary>
        private static XElement Indicador(string sigla, params object[] conteudo)
            => new XElement("Indicador", new XAttribute("Sigla", sigla), conteudo);

        /// <summary>
        /// A null municipality code becomes codmunicipio="" instead of dropping the attribute.
        /// </summary>
        private static XElement Municipio(int? codMunicipio, params object[] conteudo)
            => new XElement("Municipio", new XAttribute("codmunicipio", codMunicipio?.ToString(CultureInfo.InvariantCulture) ?? ""), conteudo);

        /// <summary>
        /// A null state abbreviation becomes sigla="".
        /// </summary>
        private static XElement UF(string uf, params object[] conteudo)
            => new XElement("UF", new XAttribute("sigla", uf ?? ""), conteudo);

        /// <summary>
        /// Used where an indicator names its values with item. Passing null as item (IAU1, IPL5)
        /// leaves out the item attribute and keeps only valor.
        /// </summary>
        private static XElement Conteudo(string item, object valor)
        {
            var conteudo = new XElement("Conteudo");
            if (item != null) conteudo.Add(new XAttribute("item", item));
            conteudo.Add(new XAttribute("valor", Valor(valor)));
            return conteudo;
        }

        /// <summary>
        /// Same shape as Conteudo, but it names the speed range with a faixa attribute instead of
        /// item.
        /// </summary>
        private static XElement Faixa(string faixa, object valor)
            => new XElement("Conteudo", new XAttribute("faixa", faixa), new XAttribute("valor", Valor(valor)));

        /// <summary>
        /// Decimals get two fixed places, so 1234.5 becomes "1234.50". A nullable decimal that has
        /// a value boxes to decimal and matches too. Other types use Convert.ToString with the
        /// invariant culture, and a null value gives "".
        /// </summary>
        private static string Valor(object valor)
            => valor is decimal d ? d.ToString("0.00", CultureInfo.InvariantCulture) : System.Convert.ToString(valor, CultureInfo.InvariantCulture);
    }
}
