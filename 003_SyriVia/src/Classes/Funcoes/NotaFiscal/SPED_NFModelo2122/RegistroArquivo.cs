/*
 * GerarArquivo produces the whole file as text in one call: it resets the working state, drops
 * cancelled invoices, sorts the rest and builds block D first. Building block D registers
 * participants (0150), units (0190), items (0200) and remarks (0450) and adds up the month's ICMS,
 * so block 0, written next, can list those registers and block E can use the total. Every line
 * then goes through Add, which appends it and counts it by record type, and block 9 is built from
 * those counts. Small helpers share the field formatting: Numeros for digit fields, Texto for free
 * text, Valor and Quantidade for pt-BR amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using Nota = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada;
using NotaItem = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens;
using Sped62 = SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo62.RegistroArquivo;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo2122
{
    /// <summary>
    /// Builds the EFD ICMS/IPI text of one month of imported model 21/22 invoices. Block D takes,
    /// per profile: A, B and C one D500 per invoice with its D590 analytic lines; C1 adds the
    /// items (D510); A1 and B1 consolidate the invoices per model and series in D695, pointing at
    /// the Conv. 115 master file (name and key), with the D696 analytic lines. Cancelled invoices
    /// are left out. E110 carries the month's ICMS as debit, E116 the amount to collect. Records
    /// are counted as they are written, so 0990/D990/E990/9900/9999 always match the file.
    /// </summary>
    public class RegistroArquivo
    {
        /// <summary>
        /// Amounts are written with a comma as the decimal separator, for example "10,50".
        /// </summary>
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Items of one CST, CFOP and rate, summed for D590/D696.
        /// </summary>
        private sealed class Analitico
        {
            /// <summary>
            /// CST, CFOP and Aliquota form the key that Acumular matches on; the other fields are
            /// running sums.
            /// </summary>
            public string CST;
            public string CFOP;
            public decimal Aliquota;
            public decimal ValorOperacao;
            public decimal Base;
            public decimal ValorICMS;
            public decimal ReducaoBase;
        }

        private readonly List<RegistroNF> _notas;
        private readonly Empresas _empresa;
        private readonly Pessoas _contador;
        /// <summary>
        /// 0 for an original file, 1 for a replacement; it is written as the second field of 0000.
        /// </summary>
        private readonly int _TipoRemessa;
        private readonly string _PerfilFiscal;
        private readonly string _Atividade;
        /// <summary>
        /// The master file name and key are only written in D695, for the consolidated profiles.
        /// </summary>
        private readonly string _NomeArquivoMestre;
        private readonly string _ChaveArquivoMestre;
        private readonly ConfiguracoesNF2122 _confg;

        /// <summary>
        /// Every line of the file in output order. Only Add appends here, which keeps the counts in
        /// _contagem equal to the lines.
        /// </summary>
        private List<string> _linhas;
        /// <summary>
        /// Maps a record type, the four characters after the first '|', to how many lines of it
        /// were written. Block 9 reads it.
        /// </summary>
        private Dictionary<string, int> _contagem;
        /// <summary>
        /// These four lists are filled while block D is built and are then written inside block 0,
        /// after 0100.
        /// </summary>
        private List<string> _list0150;
        private List<string> _list0190;
        private List<string> _list0200;
        private List<string> _list0450;
        /// <summary>
        /// _codPart is keyed by the customer's document digits, _codObs by the remark text, and
        /// _codItens holds the item codes already given a 0200. Each keeps a register from being
        /// written twice.
        /// </summary>
        private Dictionary<string, string> _codPart;
        private Dictionary<string, string> _codObs;
        private HashSet<string> _codItens;
        /// <summary>
        /// The ICMS of every D500 invoice or D695 group is summed here, and E110 uses it as the
        /// month's debits.
        /// </summary>
        private decimal _valorTotalICMS;

        /// <summary>
        /// Mes and Ano must be set before GerarArquivo. new DateTime(Ano, Mes, 1) throws for a
        /// month outside 1 to 12 or for year 0.
        /// </summary>
        public int Mes { get; set; }
        public int Ano { get; set; }

        /// <summary>
        /// Any status other than "Normal" marks the file as a replacement (1). A null invoice list
        /// is treated as empty.
        /// </summary>
        public RegistroArquivo(List<RegistroNF> notas, Empresas empresa, Pessoas contador, string status, string perfilFiscal,
            string atividade, string NomeArquivoMestre, string ChaveArquivoMestre, ConfiguracoesNF2122 confg)
        {
            _notas = notas ?? new List<RegistroNF>();
            _empresa = empresa;
            _contador = contador;
            // The comparison is exact and case-sensitive, so "normal" or null also gives 1.
            _TipoRemessa = status == "Normal" ? 0 : 1;
            // A null profile becomes "". That matches neither A1/B1 nor C1, so it gets one D500
            // per invoice without items.
            _PerfilFiscal = perfilFiscal ?? "";
            _Atividade = atividade;
            _NomeArquivoMestre = NomeArquivoMestre ?? "";
            _ChaveArquivoMestre = ChaveArquivoMestre ?? "";
            _confg = confg;
        }

        public string GerarArquivo()
        {
            // All working state is rebuilt at the start, so a second call on the same instance
            // does not repeat registers or add ICMS twice.
            _linhas = new List<string>();
            _contagem = new Dictionary<string, int>(StringComparer.Ordinal);
            _list0150 = new List<string>();
            _list0190 = new List<string>();
            _list0200 = new List<string>();
            _list0450 = new List<string>();
            _codPart = new Dictionary<string, string>(StringComparer.Ordinal);
            _codObs = new Dictionary<string, string>(StringComparer.Ordinal);
            _codItens = new HashSet<string>(StringComparer.Ordinal);
            _valorTotalICMS = 0;

            // Invoices without a header are dropped along with cancelled ones, and a null
            // Cancelado is kept. Sorting by date, then number, fixes the D500 order and the order
            // in which 0150 and 0450 are first registered.
            var notas = _notas.Where(n => n.Mestre != null && n.Mestre.Cancelado != true)
                .OrderBy(n => n.Mestre.DataEmissao).ThenBy(n => n.Mestre.NumeroNF).ToList();
            // Only exactly "A1" or "B1" consolidate; C1's items are handled inside BlocoD500.
            bool consolidado = _PerfilFiscal == "A1" || _PerfilFiscal == "B1";
            // Block D must be built before block 0 is written, because building it fills the
            // 0150/0190/0200/0450 lists and the ICMS total.
            List<string> blocoD = consolidado ? BlocoD695(notas) : BlocoD500(notas);

            // Mes 2 and Ano 2024 give the period 01022024 to 29022024.
            DateTime inicio = new DateTime(Ano, Mes, 1);
            DateTime fim = inicio.AddMonths(1).AddDays(-1);

            // Bloco 0
            int antes = _linhas.Count;
            // The first field is Ano - 2006 padded to three digits, so 2024 gives "018".
            Add("|0000|{0}|{1}|{2}|{3}|{4}|{5}||{6}|{7}|{8}|{9}||{10}|{11}|",
                Numeros((Ano - 2006).ToString(CultureInfo.InvariantCulture), 3),
                _TipoRemessa,
                inicio.ToString("ddMMyyyy"),
                fim.ToString("ddMMyyyy"),
                Texto(_empresa.RazaoSocial, 100),
                Numeros(_empresa.CNPJ, 14),
                (_empresa.UF ?? "").ToUpper(),
                IE(_empresa.IE),
                Numeros(_empresa.Ibge, 7),
                Texto(_empresa.IM, 0),
                // The suffix-1 profiles are written as their letter.
                _PerfilFiscal.Length > 0 ? _PerfilFiscal.Substring(0, 1) : "",
                _Atividade);
            Add("|0001|0|");
            Add("|0005|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|",
                Texto(_empresa.NomeFantasia, 60),
                Numeros(_empresa.CEP, 8),
                Texto(_empresa.Logradouro, 60),
                Texto(_empresa.Numero, 10),
                Texto(_empresa.Complemento, 60),
                Texto(_empresa.Bairro, 60),
                Sped62.NormalizarTelefoneContador(_empresa.Telefone),
                Sped62.NormalizarTelefoneContador(_empresa.Fax),
                PrimeiroEmail(_empresa.EmailContato));
            // Without an accountant, 0100 carries zero placeholders plus the company's name,
            // e-mail and IBGE code.
            if (_contador != null)
                Add("|0100|{0}|{1}|{2}||{3}|||||{4}||{5}|{6}|",
                    Texto(_contador.RazaoSocial, 100),
                    Sped62.NormalizarCpfContador(_contador.CNPJCPF),
                    Texto(_contador.ContadorCRC, 15),
                    Sped62.NormalizarCepContador(_contador.CEP),
                    Sped62.NormalizarTelefoneContador(_contador.Telefone),
                    PrimeiroEmail(_contador.Email),
                    Numeros(_contador.MunicipioCodIBGE, 7));
            else
                Add("|0100|{0}|00000000000|000000000/0-0||00000000|||||0000000000||{1}|{2}|",
                    Texto(_empresa.RazaoSocial, 100), PrimeiroEmail(_empresa.EmailContato), Numeros(_empresa.Ibge, 7));
            foreach (string l in _list0150.Concat(_list0190).Concat(_list0200).Concat(_list0450))
                Add(l);
            // The count runs from 0000 up to and including 0990 itself: six lines written since
            // antes give 7.
            Add("|0990|{0}|", _linhas.Count - antes + 1);

            // AddBlocoVazio writes an empty block: indicator 1 (no data) and a closing count of 2.
            AddBlocoVazio("B");
            AddBlocoVazio("C");

            antes = _linhas.Count;
            // The D001 indicator is 1 when block D has no lines and 0 when it has data.
            Add("|D001|{0}|", blocoD.Count == 0 ? 1 : 0);
            foreach (string l in blocoD)
                Add(l);
            // D990 counts D001, the block D lines and itself.
            Add("|D990|{0}|", _linhas.Count - antes + 1);

            antes = _linhas.Count;
            Add("|E001|0|");
            Add("|E100|{0}|{1}|", inicio.ToString("ddMMyyyy"), fim.ToString("ddMMyyyy"));
            // Only the debit total is set here from the block D ICMS; Recalc derives the remaining
            // E110 values from it.
            var e110 = new E110Vals { VlTotDebitos = _valorTotalICMS };
            e110.Recalc();
            Add(e110.ToLinha());
            // E116 is written only when the amount to collect comes out above zero.
            if (e110.VlIcmsRecolher > 0)
            {
                // The due month is the month after Mes, and December gives 1. With Mes 3 and Ano
                // 2024 the due date reads "01042024".
                int mesVencimento = Mes == 12 ? 1 : Mes + 1;
                // The last field is the reference period as MMyyyy, for example "032024".
                Add("|E116|000|{0}|{1}|{2}|||||{3}|",
                    Valor(e110.VlIcmsRecolher),
                    "01" + mesVencimento.ToString("00") + Ano.ToString(CultureInfo.InvariantCulture),
                    Sped62.CodigoRecolhimentoE116((_empresa.UF ?? "").ToUpper(), _empresa.SistTributacao),
                    Mes.ToString("00") + Ano.ToString(CultureInfo.InvariantCulture));
            }
            Add("|E990|{0}|", _linhas.Count - antes + 1);

            AddBlocoVazio("G");
            // In February block H carries the zero inventory of December 31 of the previous year.
            if (Mes == 2)
            {
                Add("|H001|0|");
                // With Ano 2024 this writes "31122023" and a zero inventory value. H990's 3 counts
                // H001, H005 and H990.
                Add("|H005|3112{0}|0,00|01|", Ano - 1);
                Add("|H990|3|");
            }
            else
            {
                AddBlocoVazio("H");
            }
            AddBlocoVazio("K");

            Add("|1001|0|");
            Add("|1010|N|N|N|N|N|N|N|N|N|N|N|N|N|");
            // 1990's 3 counts 1001, 1010 and 1990.
            Add("|1990|3|");

            // Block 9: one 9900 per record type written so far, then 9900, 9990 and 9999 themselves.
            Add("|9001|0|");
            // The snapshot is taken before any 9900 is added, so it includes 9001 but not the 9900
            // lines. Those are added to the count by hand below.
            var tipos = _contagem.ToList();
            foreach (var tipo in tipos)
                Add("|9900|{0}|{1}|", tipo.Key, tipo.Value);
            // The 9900 lines are one per snapshotted type plus three, for 9900, 9990 and 9999.
            Add("|9900|9900|{0}|", tipos.Count + 3);
            Add("|9900|9990|1|");
            Add("|9900|9999|1|");
            // Block 9 holds 9001, tipos.Count + 3 lines of 9900, 9990 and 9999, which is
            // tipos.Count + 6.
            Add("|9990|{0}|", tipos.Count + 6);
            // The total is every line already written plus 9999 itself.
            Add("|9999|{0}|", _linhas.Count + 1);

            var arquivo = new StringBuilder();
            // AppendLine uses Environment.NewLine, so the line endings follow the platform the
            // code runs on.
            foreach (string l in _linhas)
                arquivo.AppendLine(l);
            return arquivo.ToString();
        }

        /// <summary>
        /// Per invoice, each item adds to the invoice totals and to a CST/CFOP/rate analytic line.
        /// The output order is D500, its D510 items when the profile is C1, then its D590 lines.
        /// </summary>
        private List<string> BlocoD500(List<RegistroNF> notas)
        {
            var linhas = new List<string>();
            bool comItens = _PerfilFiscal == "C1";

            foreach (var nf in notas)
            {
                var nota = nf.Mestre;
                var itens = nf.Itens ?? new List<NotaItem>();
                var analitico = new List<Analitico>();
                var linhasItens = new List<string>();
                decimal total = 0, desconto = 0, naoTributado = 0, pis = 0, cofins = 0;

                int numItem = 0;
                foreach (var item in itens)
                {
                    numItem++;
                    // The item value is quantity times unit price, for example 2 × 49,90 = 99,80;
                    // a stored item total is not used.
                    decimal valorItem = item.QtdeFornecida * item.ValorUnit;
                    // For classifications without ICMS the base, ICMS and rate are zeroed and the
                    // whole value counts as non-taxed. Otherwise only ServIsento counts as
                    // non-taxed.
                    bool semIcms = ClassificacaoSemIcms(item.CodigoClassificacao);
                    decimal baseItem = semIcms ? 0 : item.BaseCalculo;
                    decimal icmsItem = semIcms ? 0 : item.ICMS;
                    decimal aliqItem = semIcms ? 0 : item.AliquotaICMS;
                    string cst = Numeros(item.CST, 3);
                    // The CFOP comes from the invoice header, so every item of an invoice shares
                    // it.
                    string cfop = Numeros(nota.CFOP, 4);

                    total += valorItem;
                    desconto += item.Desconto;
                    naoTributado += semIcms ? valorItem : item.ServIsento;
                    pis += item.PISPASEP;
                    cofins += item.COFINS;
                    Acumular(analitico, cst, cfop, aliqItem, valorItem, baseItem, icmsItem, item.ReducaoBC);

                    // D510 lines are built before the D500 totals are known, so they are held in
                    // linhasItens and added after the D500.
                    if (comItens)
                        linhasItens.Add(Linha("|D510|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|0,00|0,00|0||{12}|{13}||",
                            numItem.ToString("000"),
                            CodigoItem(item),
                            Numeros(item.CodigoClassificacao?.ToString(CultureInfo.InvariantCulture), 4),
                            Quantidade(item.QtdeFornecida),
                            Unidade(item.Unidade),
                            Valor(valorItem),
                            Valor(item.Desconto),
                            cst,
                            cfop,
                            Valor(baseItem),
                            Valor(aliqItem),
                            Valor(icmsItem),
                            Valor(item.PISPASEP),
                            Valor(item.COFINS)));
                }

                // Base and ICMS of the invoice are the sums of its analytic lines, so D500 always
                // agrees with its D590s.
                decimal baseNota = analitico.Sum(a => a.Base);
                decimal icmsNota = analitico.Sum(a => a.ValorICMS);
                _valorTotalICMS += icmsNota;

                // Participante runs while this line is built and registers the customer's 0150 on
                // first use. The service date falls back to the emission date.
                linhas.Add(Linha("|D500|1|0|{0}|{1}|00|{2}||{3}|{4}|{5}|{6}|{7}|{8}|{9}|0,00|0,00|{10}|{11}|{12}|{13}|{14}||{15}|",
                    Participante(nota),
                    Numeros(nota.Modelo, 2),
                    Texto(nota.Serie, 4),
                    Numeros(nota.NumeroNF?.ToString(CultureInfo.InvariantCulture), 9),
                    Data(nota.DataEmissao),
                    Data(nota.DataPrestacao ?? nota.DataEmissao),
                    Valor(total),
                    Valor(desconto),
                    Valor(total),
                    Valor(naoTributado),
                    Valor(baseNota),
                    Valor(icmsNota),
                    Observacao(nota.Observacao),
                    Valor(pis),
                    Valor(cofins),
                    nota.TipoAssinante?.ToString(CultureInfo.InvariantCulture) ?? ""));
                linhas.AddRange(linhasItens);
                foreach (var a in analitico)
                    linhas.Add(LinhaAnalitica("D590", a));
            }

            return linhas;
        }

        private List<string> BlocoD695(List<RegistroNF> notas)
        {
            var linhas = new List<string>();

            // Grouping uses the formatted model and series, so values that format alike, such as
            // model "022" and "22", fall in the same D695.
            foreach (var grupo in notas.GroupBy(n => new { Modelo = Numeros(n.Mestre.Modelo, 2), Serie = Texto(n.Mestre.Serie, 4) }))
            {
                var analitico = new List<Analitico>();
                foreach (var nf in grupo)
                {
                    foreach (var item in nf.Itens ?? new List<NotaItem>())
                    {
                        bool semIcms = ClassificacaoSemIcms(item.CodigoClassificacao);
                        Acumular(analitico, Numeros(item.CST, 3), Numeros(nf.Mestre.CFOP, 4), semIcms ? 0 : item.AliquotaICMS,
                            item.QtdeFornecida * item.ValorUnit, semIcms ? 0 : item.BaseCalculo, semIcms ? 0 : item.ICMS, item.ReducaoBC);
                    }
                }
                _valorTotalICMS += analitico.Sum(a => a.ValorICMS);

                // The range runs from the group's lowest to highest number and from its earliest
                // to latest date. A null number counts as 0. The master file name and key are cut
                // to 33 and 32 characters.
                linhas.Add(Linha("|D695|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|",
                    grupo.Key.Modelo,
                    grupo.Key.Serie,
                    Numeros(grupo.Min(n => n.Mestre.NumeroNF ?? 0).ToString(CultureInfo.InvariantCulture), 9),
                    Numeros(grupo.Max(n => n.Mestre.NumeroNF ?? 0).ToString(CultureInfo.InvariantCulture), 9),
                    Data(grupo.Min(n => n.Mestre.DataEmissao)),
                    Data(grupo.Max(n => n.Mestre.DataEmissao)),
                    Texto(_NomeArquivoMestre, 33),
                    Texto(_ChaveArquivoMestre, 32)));
                foreach (var a in analitico)
                    linhas.Add(LinhaAnalitica("D696", a));
            }

            return linhas;
        }

        /// <summary>
        /// Linear search on CST, CFOP and rate. Two items with CST "000", CFOP "5307" and rate 18
        /// share one line whose sums grow; a different rate opens a new line.
        /// </summary>
        private static void Acumular(List<Analitico> analitico, string cst, string cfop, decimal aliquota, decimal valor, decimal baseCalculo, decimal icms, decimal reducao)
        {
            var a = analitico.FirstOrDefault(x => x.CST == cst && x.CFOP == cfop && x.Aliquota == aliquota);
            if (a == null)
            {
                a = new Analitico { CST = cst, CFOP = cfop, Aliquota = aliquota };
                analitico.Add(a);
            }
            a.ValorOperacao += valor;
            a.Base += baseCalculo;
            a.ValorICMS += icms;
            a.ReducaoBase += reducao;
        }

        /// <summary>
        /// Shared by D590 and D696, which use the same field layout.
        /// </summary>
        private static string LinhaAnalitica(string registro, Analitico a)
            => Linha("|" + registro + "|{0}|{1}|{2}|{3}|{4}|{5}|0,00|0,00|{6}||",
                a.CST, a.CFOP, Valor(a.Aliquota), Valor(a.ValorOperacao), Valor(a.Base), Valor(a.ValorICMS), Valor(a.ReducaoBase));

        /// <summary>
        /// Participant code of the invoice's customer (its CNPJ/CPF digits), adding the 0150 record
        /// the first time it appears.
        /// </summary>
        private string Participante(Nota nota)
        {
            // A customer with no document digits gets an empty participant code and no 0150.
            string documento = Utils.FiltraNumeros(nota.CNPJCPF);
            if (documento.Length == 0) return "";
            if (_codPart.TryGetValue(documento, out string cod)) return cod;

            // More than 11 digits is treated as a CNPJ (14), otherwise as a CPF (11). The IE is
            // only written for a CNPJ.
            bool cnpj = documento.Length > 11;
            _codPart[documento] = documento;
            _list0150.Add(Linha("|0150|{0}|{1}|01058|{2}|{3}|{4}|{5}||{6}|{7}|{8}|{9}|",
                documento,
                Texto(nota.RazaoSocial, 100),
                cnpj ? Numeros(documento, 14) : "",
                cnpj ? "" : Numeros(documento, 11),
                cnpj ? IE(nota.IERG) : "",
                Numeros(nota.MunicipioCodIBGE, 7),
                Texto(nota.Endereco, 60),
                Texto(nota.Numero, 10),
                Texto(nota.Complemento, 60),
                Texto(nota.Bairro, 60)));
            return documento;
        }

        /// <summary>
        /// Item code for D510, adding its 0200 record once. With ServCodUnicoSPED every item shares
        /// code 1; otherwise the service code the item was imported with is used.
        /// </summary>
        private string CodigoItem(NotaItem item)
        {
            // With the setting off, the code falls back from the sync ID to the item ID to
            // NFItenID, the first one not null.
            string codigo = _confg != null && _confg.ServCodUnicoSPED
                ? "1"
                : (item.IDVSCOMSyncNFe ?? item.ID ?? item.NFItenID).ToString(CultureInfo.InvariantCulture);
            // HashSet.Add returns false for a code already seen, so each 0200 is written once.
            if (_codItens.Add(codigo))
                _list0200.Add(Linha("|0200|{0}|{1}|||{2}|09||||||", codigo, Texto(item.Descricao, 0), Unidade(item.Unidade)));
            return codigo;
        }

        /// <summary>
        /// A blank unit becomes "UN" and longer ones are cut to six characters; each distinct unit
        /// gets one 0190.
        /// </summary>
        private string Unidade(string unidade)
        {
            string unid = Texto(unidade, 6);
            if (unid.Length == 0) unid = "UN";
            string linha = "|0190|" + unid + "|" + unid + "|";
            if (!_list0190.Contains(linha))
                _list0190.Add(linha);
            return unid;
        }

        /// <summary>
        /// Note code for a non-blank remark, adding its 0450 record once per text.
        /// </summary>
        private string Observacao(string observacao)
        {
            // Line breaks become spaces before the cut to 255 characters. Equal texts share one
            // code, and codes are numbered 1, 2, 3 in the order texts first appear.
            string texto = Texto((observacao ?? "").Replace("\r\n", " ").Replace("\n", " "), 255);
            if (texto.Length == 0) return "";
            if (_codObs.TryGetValue(texto, out string cod)) return cod;
            cod = (_codObs.Count + 1).ToString(CultureInfo.InvariantCulture);
            _codObs[texto] = cod;
            _list0450.Add(Linha("|0450|{0}|{1}|", cod, texto));
            return cod;
        }

        /// <summary>
        /// Classifications 08xx (or 8xx) carry no ICMS, as in the Conv. 115 file.
        /// </summary>
        private static bool ClassificacaoSemIcms(int? codigoClassificacao)
        {
            string cod = codigoClassificacao?.ToString(CultureInfo.InvariantCulture) ?? "";
            // Classification 801 is written as "801": three characters starting with '8', so it
            // carries no ICMS; 1801 does not match.
            return (cod.Length == 4 && cod.StartsWith("08")) || (cod.Length == 3 && cod.StartsWith("8"));
        }

        private void AddBlocoVazio(string bloco)
        {
            Add("|" + bloco + "001|1|");
            Add("|" + bloco + "990|2|");
        }

        /// <summary>
        /// With no values the text is used as it is, not passed to string.Format. Register lines
        /// come in already formatted and may hold user text with braces, which Format would reject.
        /// </summary>
        private void Add(string formato, params object[] valores)
        {
            string linha = valores.Length == 0 ? formato : Linha(formato, valores);
            _linhas.Add(linha);
            // Every line must start with '|' and a four-character record code: "|D500|..." is
            // counted as "D500".
            string registro = linha.Substring(1, 4);
            _contagem[registro] = _contagem.TryGetValue(registro, out int n) ? n + 1 : 1;
        }

        /// <summary>
        /// Placeholders are filled with the invariant culture; amounts are already text in pt-BR
        /// form by then.
        /// </summary>
        private static string Linha(string formato, params object[] valores)
            => string.Format(CultureInfo.InvariantCulture, formato, valores);

        /// <summary>
        /// 1234.5 gives "1234,50", with no thousands separator.
        /// </summary>
        private static string Valor(decimal valor) => valor.ToString("0.00", PtBr);

        private static string Quantidade(decimal valor) => valor.ToString("0.000", PtBr);

        private static string Data(DateTime? data) => data.HasValue ? data.Value.ToString("ddMMyyyy") : "";

        private static string IE(string ie)
        {
            string valor = (ie ?? "").Trim().ToUpper();
            // "ISENTO" or "ISENTA" in any case gives an empty IE; any other value keeps only its
            // digits.
            return valor == "ISENTO" || valor == "ISENTA" ? "" : Utils.FiltraNumeros(valor);
        }

        private static string PrimeiroEmail(string emails)
            => (emails ?? "").Replace(",", ";").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).FirstOrDefault() ?? "";

        /// <summary>
        /// Keeps only digits, the rightmost <paramref name="tamanho"/> of them, left-padded with
        /// zeros; no digits give "".
        /// </summary>
        private static string Numeros(string valor, int tamanho)
        {
            string digitos = Utils.FiltraNumeros(valor ?? "");
            if (digitos.Length == 0) return "";
            // Numeros("12.345", 3) gives "345" and Numeros("7", 3) gives "007".
            return digitos.Length > tamanho ? digitos.Substring(digitos.Length - tamanho) : digitos.PadLeft(tamanho, '0');
        }

        /// <summary>
        /// Trims the text, drops the field separator '|' and cuts it to <paramref name="maximo"/>
        /// characters (0 = no limit).
        /// </summary>
        private static string Texto(string valor, int maximo)
        {
            string texto = (valor ?? "").Replace("|", " ").Trim();
            // Texto(" Rua | A ", 5) gives "Rua" after the pipe becomes a space, the cut and the
            // final trim.
            return maximo > 0 && texto.Length > maximo ? texto.Substring(0, maximo).TrimEnd() : texto;
        }
    }
}
