/*
 * Builds a pipe-delimited fiscal text file for model-62 invoices and returns it as one string from
 * GerarArquivo. The constructor loads the company's product list and gives a new numeric code to
 * each product whose code is not a positive number. GerarArquivo then walks the invoices and
 * builds rate groups and totals for each one. In the C_CONS profile, regular invoices are folded
 * into D750/D760/D761 summaries per series, day and prepaid flag; every other invoice becomes a
 * D700 line followed by its D730/D731 lines. Along the way it fills side lists for participants,
 * units, products and observations, then assembles the header, the empty blocks, the E-block ICMS
 * totals and the 9900 counts. Each line writer bumps shared counters, so the closing counts only
 * match when every emitted line goes through them or is covered by a fixed offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using SyriVia.Enuns;
using AcessoBancoNF62 = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.SPED_NFModelo62
{
    using NFModelo62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;
    /// <summary>
    /// Holds the state of one file run: side lists, per-record counters, period range and running
    /// totals. GerarArquivo resets all of these at its start, so one instance can produce the file
    /// again.
    /// </summary>
    public sealed class RegistroArquivo
    {
        #region Classes internas de totalizacao

        /// <summary>
        /// Money totals of one invoice. The same type also sums a whole D750 group through Add.
        /// </summary>
        private sealed class NotaTotais
        {
            public decimal VlDoc;
            public decimal VlDesc;
            public decimal VlServ;
            public decimal VlServNt;
            public decimal VlTerc;
            public decimal VlDa;
            public decimal BaseICMS;
            public decimal ValorICMS;
            public decimal VlPis;
            public decimal VlCofins;
            public decimal VlDed;

            public void Add(NotaTotais other)
            {
                // A null argument leaves every sum unchanged.
                if (other == null) return;
                VlDoc += other.VlDoc;
                VlDesc += other.VlDesc;
                VlServ += other.VlServ;
                VlServNt += other.VlServNt;
                VlTerc += other.VlTerc;
                VlDa += other.VlDa;
                BaseICMS += other.BaseICMS;
                ValorICMS += other.ValorICMS;
                VlPis += other.VlPis;
                VlCofins += other.VlCofins;
                VlDed += other.VlDed;
            }
        }

        /// <summary>
        /// One D730 line: the items of one invoice that share CST, aliquota and CFOP, with their
        /// values summed. IsIsento decides whether ValorOperacao counts as taxed or as non-taxed
        /// service in CalcularTotaisNota.
        /// </summary>
        private class D730Group
        {
            public string CST { get; set; }
            public string CFOP { get; set; }
            public decimal Aliquota { get; set; }
            public decimal ValorOperacao { get; set; }
            public decimal Base { get; set; }
            /// <summary>
            /// ValorICMS holds ICMS plus FCP; ValorFCP repeats the FCP part alone, and only that
            /// part goes to the D731 line.
            /// </summary>
            public decimal ValorICMS { get; set; }
            public decimal ValorFCP { get; set; }
            public decimal ReducaoBase { get; set; }
            public bool IsIsento { get; set; }
        }

        /// <summary>
        /// Running sums for one D760 line inside a D750 group. The key is CST, CFOP and formatted
        /// aliquota.
        /// </summary>
        private sealed class D760Acc
        {
            public string CST;
            public string CFOP;
            public decimal Aliquota;
            public decimal ValorOperacao;
            public decimal Base;
            public decimal ValorICMS;
            public decimal ReducaoBase;
            public decimal ValorFCP;
        }

        /// <summary>
        /// One D750 summary. It covers every regular invoice with the same three-digit series,
        /// emission day and prepaid flag.
        /// </summary>
        private sealed class D750Acc
        {
            public string Serie;
            public string CodObs;
            /// <summary>
            /// Stays true only while every invoice folded in carries the same non-blank observation
            /// code. Once it turns false it stays false and CodObs stays blank.
            /// </summary>
            public bool CodObsConsistente;
            /// <summary>
            /// Lowest and highest invoice numbers folded into the group, updated for each new
            /// invoice.
            /// </summary>
            public int NumDocIni;
            public int NumDocFim;
            public DateTime DtDoc;
            /// <summary>
            /// Number of invoices folded into the group, written as the quantity field of D750.
            /// </summary>
            public int QtdCons;
            public int IndPrePago;
            public NotaTotais Totais = new NotaTotais();
            public Dictionary<string, D760Acc> Analitico = new Dictionary<string, D760Acc>(StringComparer.Ordinal);
        }

        #endregion

        #region Campos e contadores

        /// <summary>
        /// Counts every line emitted through the writer methods and side-list adders. It does not
        /// count the 9900 lines, which are appended directly; the 9999 total covers those with a
        /// fixed offset.
        /// </summary>
        private int _linha;
        /// <summary>
        /// Counts only the variable block-0 lines: 0150, 0190, 0200 and 0450. The 0990 total adds 5
        /// for the fixed lines of that block.
        /// </summary>
        private int _linha_bloco0;
        /// <summary>
        /// Counts D700, D730, D731, D750, D760 and D761 lines. The D001 indicator and the D990
        /// total both read it.
        /// </summary>
        private int _linha_blocoD;
        private int _linha_bloco0150;
        private int _linha_bloco0200;
        private int _linha_bloco0450;
        private int _linha_blocoD700;
        private int _linha_blocoD730;
        private int _linha_blocoD731;
        private int _linha_blocoD735;
        private int _linha_blocoD737;
        private int _linha_blocoD750;
        private int _linha_blocoD760;
        private int _linha_blocoD761;
        /// <summary>
        /// Set from the raw profile before normalization, because NormalizePerfil turns C_CONS into
        /// "C" and a plain C could then no longer be told apart. The test ignores case.
        /// </summary>
        private bool _usaConsolidadoD750;
        /// <summary>
        /// These lists stay null until GerarArquivo creates them, and the writer methods add to
        /// them without null checks.
        /// </summary>
        private List<string> _listObs_0450 = null;
        private List<string> _listCliente_0150 = null;
        private List<string> _listEmpresa_0190 = null;
        private List<string> _listProduto_0200 = null;
        /// <summary>
        /// Keys of the form "description|unit|classification" for products already written as 0200.
        /// Its Count also serves as the fallback product code.
        /// </summary>
        private List<string> _produtoChaves = null;
        /// <summary>
        /// D-block lines kept in output order. They are held apart so they can be scanned for used
        /// observation codes before block 0 is written.
        /// </summary>
        private List<string> _saidaLinhasD = null;
        /// <summary>
        /// Holds the profile after NormalizePerfil, so C_CONS is stored here as "C" and A1 stays
        /// "A1" for the branches that test it.
        /// </summary>
        private string _PerfilFiscal = "";
        private string _Atividade = "";
        /// <summary>
        /// 0 when status is exactly "Normal" (case-sensitive); any other value, null included,
        /// gives 1. It is written as the second field of 0000.
        /// </summary>
        private int _TipoRemessa = 0;
        private int _Mes = 0;
        private int _Ano = 0;
        /// <summary>
        /// Earliest and latest emission dates among included invoices. 0000 and E100 use only the
        /// month of the initial date.
        /// </summary>
        private DateTime _DataInicialNF = DateTime.MinValue;
        private DateTime _DataFinalNF = DateTime.MinValue;
        /// <summary>
        /// Lowest and highest included invoice numbers, tracked together with the date range.
        /// </summary>
        private int _NumInicialNF = 0;
        private int _NumFinalNF = 0;
        /// <summary>
        /// Overwritten by each included invoice, so these fields end with the values of the last
        /// one.
        /// </summary>
        private string _Serie = "";
        private string _Modelo = "";
        private string _NomeArquivoMestre = "";
        private string _ChaveArquivoMestre = "";

        /// <summary>
        /// Running totals across every included invoice, whether it goes out as D700 or inside a
        /// D750 group. E110 and E116 read the ICMS sums.
        /// </summary>
        private decimal _valorTotalNota = 0;
        private decimal _valorTotalBC = 0;
        private decimal _valorTotalICMS = 0;
        /// <summary>
        /// Grows only when the profile is A1, in step with _valorTotalICMS.
        /// </summary>
        private decimal _valorTotalICMS_A1 = 0;
        private readonly List<RegistroNF> _notas;
        private readonly Empresas _empresa;
        private readonly Pessoas _contador;
        private readonly UsuarioBO _usuario;
        /// <summary>
        /// Product list loaded in the constructor and searched by getCodigoItemUnico. After
        /// construction it is never null.
        /// </summary>
        private List<NFModelo62_Itens> List_Prod = null;
        #endregion

        #region Propriedades

        /// <summary>
        /// Must be set by the caller before GerarArquivo. Mes and Ano feed the E116 competence, the
        /// February H005 branch and the fallback date when no invoice qualifies.
        /// </summary>
        public int Mes
        {
            get => _Mes;
            set => _Mes = value;
        }

        public int Ano
        {
            get => _Ano;
            set => _Ano = value;
        }

        #endregion

        #region Construtor

        /// <summary>
        /// Reads empresa.EmpresaID directly, so a null company throws here. status, perfilFiscal
        /// and the master-file values are only copied, apart from the two derived flags.
        /// </summary>
        public RegistroArquivo(
            UsuarioBO usuario,
            List<RegistroNF> notas,
            Empresas empresa,
            Pessoas contador,
            string status,
            string perfilFiscal,
            string atividade,
            string NomeArquivoMestre,
            string ChaveArquivoMestre)
        {
            _usuario = usuario;
            // A null invoice list becomes an empty one, so GerarArquivo still produces a file,
            // with an empty D block.
            _notas = notas ?? new List<RegistroNF>();
            _empresa = empresa;
            _contador = contador;
            _TipoRemessa = status == "Normal" ? 0 : 1;
            _usaConsolidadoD750 = string.Equals(perfilFiscal, "C_CONS", StringComparison.OrdinalIgnoreCase);
            _PerfilFiscal = NormalizePerfil(perfilFiscal);
            _Atividade = atividade;
            _NomeArquivoMestre = NomeArquivoMestre;
            _ChaveArquivoMestre = ChaveArquivoMestre;

            var dtNFItens = new AcessoBancoNF62.NFModelo62_Itens(usuario);
            // The product lookup runs through reflection. A missing method, a failing call or a
            // non-list result leaves an empty list.
            List_Prod = TrySelectByDescricaoUnico(dtNFItens, _empresa.EmpresaID) ?? new List<NFModelo62_Itens>();

            // First pass: find the largest code that parses as a number, so the new codes below
            // start above every existing one.
            long maxCodigo = 0;
            foreach (var p in List_Prod)
            {
                if (long.TryParse(p.Codigo, out long cod))
                    maxCodigo = Math.Max(maxCodigo, cod);
            }

            // Second pass: each code that does not parse, or is zero or less, gets the next number
            // after the maximum, in list order. Example: codes "5", "abc", "0", "9" give a maximum
            // of 9, so "abc" becomes "10" and "0" becomes "11". The change is made on the loaded
            // objects.
            for (int i = 0; i < List_Prod.Count; i++)
            {
                if (!long.TryParse(List_Prod[i].Codigo, out long cod) || cod <= 0)
                {
                    maxCodigo++;
                    List_Prod[i].Codigo = maxCodigo.ToString();
                }
            }
        }
        #endregion

        #region Gerar arquivo

        /// <summary>
        /// Collects everything first and then writes the blocks in fixed order. The block-0 side
        /// lists and the counters are only known after every invoice has been processed.
        /// </summary>
        public string GerarArquivo()
        {
            _listCliente_0150 = new List<string>();

            _listObs_0450 = new List<string>();
            _listEmpresa_0190 = new List<string>();
            _listProduto_0200 = new List<string>();
            _produtoChaves = new List<string>();
            _saidaLinhasD = new List<string>();

            // Maps "series|yyyyMMdd|prepaid" to its group. It is filled only in C_CONS mode and
            // only for invoices with Finalidade 0.
            var consolidadoD750 = new Dictionary<string, D750Acc>(StringComparer.Ordinal);

            _linha = 0;
            _linha_bloco0 = 0;
            _linha_blocoD = 0;
            _linha_bloco0150 = 0;
            _linha_bloco0200 = 0;
            _linha_bloco0450 = 0;
            _linha_blocoD700 = 0;
            _linha_blocoD730 = 0;
            _linha_blocoD731 = 0;
            _linha_blocoD735 = 0;
            _linha_blocoD737 = 0;
            _linha_blocoD750 = 0;
            _linha_blocoD760 = 0;
            _linha_blocoD761 = 0;

            _valorTotalNota = 0;
            _valorTotalBC = 0;
            _valorTotalICMS = 0;
            _valorTotalICMS_A1 = 0;

            // One ICMS data-access object is shared by all invoices of the run.
            var icmsDAL = new AcessoBancoNF62.NFModelo62_Itens_ICMS(_usuario);

            // The first invoice that reaches the range update seeds both ends; later ones widen
            // the range.
            bool dataInicialPreenchida = false;

            foreach (var item in _notas)
            {
                var nf = item.Mestre;
                var itens = item.Itens ?? new List<NFModelo62_Itens>();
                var dest = item.Destinatario;

                // A cancelled invoice adds no totals, lines or observation, and does not widen the
                // range.
                if (nf.Cancelado == true)
                    continue;

                // ICMS rows are loaded per invoice. The invoice is skipped when its group list is
                // empty: no ICMS rows, only INDSEMCST rows, or no row matching an item.
                var icmsList = icmsDAL.SelectByNotaFiscalID(nf.NotaFiscalID) ?? new List<NFModelo62_Itens_ICMS>();
                var grupos = BuildD730Groups(itens, icmsList);
                if (grupos.Count == 0)
                    continue;

                // An invoice with no access key is skipped. This covers a missing record and a
                // failed lookup, since both come back as "".
                var chave = GetChaveNFCom(nf.NotaFiscalID);
                if (string.IsNullOrWhiteSpace(chave))
                    continue;

                var totaisNf = GetTotaisByNotaFiscalID(nf.NotaFiscalID);
                NFModelo62_Substituicao substituicao = null;

                // A substitution invoice (Finalidade 3) needs its replaced-document data with a
                // model. Without it the invoice is skipped before any total is touched.
                if (nf.Finalidade == 3)
                {
                    substituicao = GetSubstituicaoByNotaFiscalID(nf.NotaFiscalID);
                    if (substituicao == null || string.IsNullOrWhiteSpace(substituicao.ModeloDocumento_Sub))
                        continue;
                }

                // Totals are accumulated before the D750/D700 branch, so E110 and E116 include
                // consolidated invoices as well.
                var notaTotais = CalcularTotaisNota(grupos, itens, totaisNf);
                AcumularTotais(notaTotais);

                if (!dataInicialPreenchida)
                {
                    _DataInicialNF = nf.DataEmissao;
                    _DataFinalNF = nf.DataEmissao;
                    _NumInicialNF = nf.NumeroNF;
                    _NumFinalNF = nf.NumeroNF;
                    dataInicialPreenchida = true;
                }
                else
                {
                    if (nf.DataEmissao < _DataInicialNF) _DataInicialNF = nf.DataEmissao;
                    if (nf.DataEmissao > _DataFinalNF) _DataFinalNF = nf.DataEmissao;
                    if (nf.NumeroNF < _NumInicialNF) _NumInicialNF = nf.NumeroNF;
                    if (nf.NumeroNF > _NumFinalNF) _NumFinalNF = nf.NumeroNF;
                }

                _Serie = nf.Serie.ToString();
                _Modelo = nf.Modelo.ToString();

                // The 0450 entry is created here, before the branch decides the output. In
                // consolidated mode the code may end up on no line, which is why unused 0450 lines
                // are pruned after the loop.
                var codObs0450 = getBlocoObs_0450(nf);

                // Only regular invoices are consolidated. Other finalities still go out as
                // individual D700 lines, even in C_CONS mode.
                if (_usaConsolidadoD750 && nf.Finalidade == 0)
                {
                    AddConsolidadoD750(
                        consolidadoD750,
                        nf,
                        dest,
                        codObs0450,
                        grupos,
                        notaTotais);
                    continue;
                }

                // getBlocoNF_D730 is a lazy iterator, so its counters only move as this foreach
                // enumerates. Each D700 is directly followed by its own D730/D731 lines.
                var lineD700 = getBlocoNF_D700(nf, dest, codObs0450, notaTotais, substituicao, chave);
                if (string.IsNullOrEmpty(lineD700))
                    continue;

                _saidaLinhasD.Add(lineD700);

                var linesD730 = getBlocoNF_D730(grupos);
                foreach (var l in linesD730)
                    _saidaLinhasD.Add(l);
            }

            // D750 groups are written after all individual D700 lines, each group followed by its
            // D760/D761 lines.
            if (consolidadoD750.Count > 0)
                AppendD750Lines(consolidadoD750);

            // When no invoice qualifies, the period falls back to the first day of Mes/Ano, or to
            // today when either is zero.
            if (!dataInicialPreenchida)
            {
                var dt = (_Ano > 0 && _Mes > 0) ? new DateTime(_Ano, _Mes, 1) : DateTime.Today;
                _DataInicialNF = dt;
                _DataFinalNF = dt;
            }

            // Keeps a 0450 line only if its code appears on a D line. For D700 the code sits at
            // split index 19, because splitting on '|' yields an empty first entry and the record
            // name at index 1. D750 lines are scanned at index 14.
            if (_listObs_0450.Count > 0)
            {
                var codInfUsados = new HashSet<string>(StringComparer.Ordinal);
                foreach (var linhaD in _saidaLinhasD)
                {
                    if (linhaD.StartsWith("|D700|", StringComparison.Ordinal))
                    {
                        var campos = linhaD.Split('|');
                        if (campos.Length > 19 && !string.IsNullOrWhiteSpace(campos[19]))
                            codInfUsados.Add(campos[19]);
                    }
                    else if (linhaD.StartsWith("|D750|", StringComparison.Ordinal))
                    {
                        var campos = linhaD.Split('|');
                        if (campos.Length > 14 && !string.IsNullOrWhiteSpace(campos[14]))
                            codInfUsados.Add(campos[14]);
                    }
                }

                // Removed 0450 lines must also leave every counter that included them, or 0990,
                // 9900|0450 and 9999 would be off. Example: three observations created and one
                // used means all three counters drop by 2. The kept codes are not renumbered.
                var countAntes = _listObs_0450.Count;
                if (codInfUsados.Count > 0)
                {
                    _listObs_0450 = _listObs_0450.Where(l =>
                    {
                        var c = l.Split('|');
                        return c.Length > 2 && codInfUsados.Contains(c[2]);
                    }).ToList();
                }
                else
                {
                    _listObs_0450.Clear();
                }

                var countDepois = countAntes - _listObs_0450.Count;
                if (countDepois > 0)
                {
                    _linha_bloco0450 -= countDepois;
                    _linha_bloco0 -= countDepois;
                    _linha -= countDepois;
                }
            }

            // Block order is fixed. The number passed to getBlocoAbrirFechar is either an opener
            // indicator (0 with data, 1 empty) or a line count for a closer.
            var listGeral = new StringBuilder();

            listGeral.AppendLine(getBlocoEmpresa_0000());
            listGeral.AppendLine(getBlocoAbrirFechar("0001", 0));
            listGeral.AppendLine(getBlocoEmpresa_0005());
            listGeral.AppendLine(getBlocoEmpresaContador_0100());

            foreach (var linha in _listCliente_0150)
                listGeral.AppendLine(linha);

            foreach (var linha in _listEmpresa_0190)
                listGeral.AppendLine(linha);

            foreach (var linha in _listProduto_0200)
                listGeral.AppendLine(linha);

            foreach (var linha in _listObs_0450)
                listGeral.AppendLine(linha);

            // The block-0 count is the variable lines plus 5 for 0000, 0001, 0005, 0100 and 0990.
            // Example: two 0150, one 0190 and one 0450 give 4 + 5 = 9.
            listGeral.AppendLine(getBlocoAbrirFechar("0990", _linha_bloco0 + 5));

            // Blocks B, C, G and K are always written empty: indicator 1, and count 2 for their
            // opener and closer.
            listGeral.AppendLine(getBlocoAbrirFechar("B001", 1));
            listGeral.AppendLine(getBlocoAbrirFechar("B990", 2));

            listGeral.AppendLine(getBlocoAbrirFechar("C001", 1));
            listGeral.AppendLine(getBlocoAbrirFechar("C990", 2));

            // Indicator 1 when no D line was emitted, 0 otherwise. This depends on the loop and on
            // AppendD750Lines having run first.
            listGeral.AppendLine(getBlocoAbrirFechar("D001", _linha_blocoD == 0 ? 1 : 0));
            foreach (var linha in _saidaLinhasD)
                listGeral.AppendLine(linha);
            // D lines plus D001 and D990 themselves.
            listGeral.AppendLine(getBlocoAbrirFechar("D990", _linha_blocoD + 2));

            listGeral.AppendLine(getBlocoAbrirFechar("E001", 0));

            // E100 and E110 are always written; E116 only when there is ICMS to collect. E990
            // counts E001, E100, E110 and E990 as 4, plus 1 when E116 is present.
            listGeral.AppendLine(getBlocoEmpresa_E100());
            listGeral.AppendLine(getBlocoEmpresa_E110());

            var bE116 = getBlocoEmpresa_E116();
            int existe_E116 = !string.IsNullOrEmpty(bE116) ? 1 : 0;
            if (existe_E116 == 1)
                listGeral.AppendLine(bE116);

            listGeral.AppendLine(getBlocoAbrirFechar("E990", 4 + existe_E116));

            listGeral.AppendLine(getBlocoAbrirFechar("G001", 1));
            listGeral.AppendLine(getBlocoAbrirFechar("G990", 2));

            // Writes the H opener, the optional H005 and the H closer itself, bumping _linha for
            // each.
            getBlocoEmpresa_H000(listGeral);

            listGeral.AppendLine(getBlocoAbrirFechar("K001", 1));
            listGeral.AppendLine(getBlocoAbrirFechar("K990", 2));

            listGeral.AppendLine(getBlocoAbrirFechar("1001", 0));
            listGeral.AppendLine(getBlocoEmpresa_1010());
            // 1990 counts 1001, 1010 and 1990.
            listGeral.AppendLine(getBlocoAbrirFechar("1990", 3));
            listGeral.AppendLine(getBlocoAbrirFechar("9001", 0));

            // The 9900 lines are appended directly and do not bump _linha. Their number enters the
            // totals through the fixed constants below, which must change if a 9900 line is added
            // or removed.
            listGeral.AppendLine("|9900|0000|1|");
            listGeral.AppendLine("|9900|0001|1|");
            listGeral.AppendLine("|9900|0005|1|");
            listGeral.AppendLine("|9900|0100|1|");
            listGeral.AppendLine("|9900|0150|" + _linha_bloco0150 + "|");
            // The 0190 count is read from the list size rather than from a counter, because
            // add0190Once bumps no per-record counter.
            listGeral.AppendLine("|9900|0190|" + _listEmpresa_0190.Count + "|");
            listGeral.AppendLine("|9900|0200|" + _linha_bloco0200 + "|");
            listGeral.AppendLine("|9900|0450|" + _linha_bloco0450 + "|");
            listGeral.AppendLine("|9900|0990|1|");
            listGeral.AppendLine("|9900|1001|1|");
            listGeral.AppendLine("|9900|1010|1|");
            listGeral.AppendLine("|9900|1990|1|");
            listGeral.AppendLine("|9900|9001|1|");
            listGeral.AppendLine("|9900|B001|1|");
            listGeral.AppendLine("|9900|B990|1|");
            listGeral.AppendLine("|9900|C001|1|");
            listGeral.AppendLine("|9900|C990|1|");
            listGeral.AppendLine("|9900|D001|1|");
            listGeral.AppendLine("|9900|D700|" + _linha_blocoD700 + "|");
            listGeral.AppendLine("|9900|D730|" + _linha_blocoD730 + "|");
            listGeral.AppendLine("|9900|D731|" + _linha_blocoD731 + "|");
            listGeral.AppendLine("|9900|D735|" + _linha_blocoD735 + "|");
            listGeral.AppendLine("|9900|D737|" + _linha_blocoD737 + "|");
            listGeral.AppendLine("|9900|D750|" + _linha_blocoD750 + "|");
            listGeral.AppendLine("|9900|D760|" + _linha_blocoD760 + "|");
            listGeral.AppendLine("|9900|D761|" + _linha_blocoD761 + "|");
            listGeral.AppendLine("|9900|D990|1|");
            listGeral.AppendLine("|9900|E001|1|");
            listGeral.AppendLine("|9900|E100|1|");
            listGeral.AppendLine("|9900|E110|1|");

            if (existe_E116 == 1)
                listGeral.AppendLine("|9900|E116|1|");

            listGeral.AppendLine("|9900|E990|1|");
            listGeral.AppendLine("|9900|G001|1|");
            listGeral.AppendLine("|9900|G990|1|");

            // Must mirror the February test in getBlocoEmpresa_H000. It returns 1 when H005 was
            // written.
            var existe_H005 = getBlocoEmpresa_9900_H005(listGeral);

            listGeral.AppendLine("|9900|K001|1|");
            listGeral.AppendLine("|9900|K990|1|");

            // 40 is the number of 9900 lines always present: 37 record types listed above plus
            // 9900, 9990 and 9999. E116 and H005 add one each.
            int _9900_9900_Qtde = 40 + existe_E116 + existe_H005;

            listGeral.AppendLine("|9900|9900|" + _9900_9900_Qtde + "|");
            listGeral.AppendLine("|9900|9990|1|");
            listGeral.AppendLine("|9900|9999|1|");

            // 9001, the 40 fixed 9900 lines, 9990 and 9999 make 43.
            int _9990_qtde_registros = 43 + existe_E116 + existe_H005;
            listGeral.AppendLine(getBlocoAbrirFechar("9990", _9990_qtde_registros));

            // _linha already counts 9001 and 9990, but neither the 9900 lines nor 9999 itself. The
            // argument is evaluated before the call bumps _linha, so 40 fixed 9900 lines plus the
            // 9999 line give 41.
            int _9999_qtde_registros = 41 + existe_E116 + existe_H005;
            listGeral.AppendLine(getBlocoAbrirFechar("9999", _linha + _9999_qtde_registros));

            return listGeral.ToString();
        }

        #endregion
        /// <summary>
        /// Returns null when the object is null, lacks a public SelectByDescricaoUnico, throws, or
        /// returns something other than List&lt;NFModelo62_Itens&gt;.
        /// </summary>
        private static List<NFModelo62_Itens> TrySelectByDescricaoUnico(object dtNFItens, int empresaId)
        {
            if (dtNFItens == null) return null;

            var mi = dtNFItens.GetType()
                .GetMethod("SelectByDescricaoUnico", BindingFlags.Instance | BindingFlags.Public);

            if (mi == null) return null;

            try
            {
                return mi.Invoke(dtNFItens, new object[] { empresaId }) as List<NFModelo62_Itens>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calls SelectByNotaFiscalID through reflection. A null result makes CalcularTotaisNota
        /// fall back to item sums for despesas and desconto, and to zero for PIS and COFINS.
        /// </summary>
        private NFModelo62_Totais GetTotaisByNotaFiscalID(long notaFiscalId)
        {
            try
            {
                var dalTotais = new AcessoBancoNF62.NFModelo62_Totais(_usuario);
                var mi = dalTotais.GetType()
                    .GetMethod("SelectByNotaFiscalID", BindingFlags.Instance | BindingFlags.Public);

                if (mi == null)
                    return null;

                return mi.Invoke(dalTotais, new object[] { notaFiscalId }) as NFModelo62_Totais;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Any exception yields null, which skips a substitution invoice in GerarArquivo.
        /// </summary>
        private NFModelo62_Substituicao GetSubstituicaoByNotaFiscalID(long notaFiscalId)
        {
            try
            {
                return new AcessoBancoNF62.NFModelo62GetNFe().SelectSubstituicaoByNotaFiscalID(notaFiscalId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a plain "|record|value|" line and adds one to _linha. Every opener and closer in
        /// GerarArquivo goes through here.
        /// </summary>
        private string getBlocoAbrirFechar(string numero, int linha)
        {
            _linha++;
            return "|" + numero + "|" + linha + "|";
        }

        private string getBlocoEmpresa_0000()
        {
            _linha++;

            // The period is the whole month of _DataInicialNF: its first day through the first day
            // of the next month minus one day, so a February period ends on the 28th or 29th.
            DateTime di0000 = new DateTime(_DataInicialNF.Year, _DataInicialNF.Month, 1);
            DateTime df0000;
            DateTime inicioMesSeguinte = new DateTime(_DataInicialNF.Year, _DataInicialNF.Month, 1);
            inicioMesSeguinte = inicioMesSeguinte.AddMonths(1);
            df0000 = inicioMesSeguinte.AddDays(-1);
            var codFinalidade = _PerfilFiscal;

            // Consolidated mode writes "B" even though the normalized profile is "C". The A1 test
            // below still maps A1 to "A".
            if (_usaConsolidadoD750)
                codFinalidade = "B";

            // Ajuste para guia 2014 com RET_1B gravado como B1/C1/A1
            if (_PerfilFiscal == "C1") codFinalidade = "C";
            else if (_PerfilFiscal == "B1") codFinalidade = "B";
            else if (_PerfilFiscal == "A1") codFinalidade = "A";

            string info = "|0000|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|";

            // The first field is _DataInicialNF.Year minus 2006, padded to three digits; a year of
            // 2020 gives "014".
            return string.Format(info,
                GetNumeros((_DataInicialNF.Year - 2006).ToString(), 3),
                _TipoRemessa,
                di0000.ToString("ddMMyyyy"),
                df0000.ToString("ddMMyyyy"),
                _empresa.RazaoSocial,
                GetNumeros(GetSubStringLetrasCarac(GetEmpresaString("Cnpj", "CNPJ", "CNPJCPF", "CpfCnpj", "CPFCNPJ")), 14),
                "",
                (GetEmpresaString("Uf", "UF") ?? "").ToUpper(),
                (((GetEmpresaString("Ie", "IE") ?? "").ToUpper() == "ISENTO") || ((GetEmpresaString("Ie", "IE") ?? "").ToUpper() == "ISENTA")) ? "ISENTO" : FiltraNumeros(GetEmpresaString("Ie", "IE")),
                GetNumeros(GetEmpresaString("MunicipioCodIBGE", "MunicipioIBGE", "CodigoMunicipioIBGE", "MunicipioCodigoIBGE", "CodigoMunicipio", "Ibge", "IBGE"), 7),
                GetEmpresaString("Im", "IM"),
                "",
                codFinalidade,
                _Atividade);
        }

        private string getBlocoEmpresa_0005()
        {
            _linha++;

            // Commas count as separators like semicolons, and only the first address is written.
            var emails = (GetEmpresaString("EmailContato", "Email", "EMail") ?? "").Replace(",", ";")
                .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var email0005 = emails.Length > 0 ? emails[0] : "";

            string info = "|0005|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|";

            return string.Format(info,
                GetEmpresaString("NomeFantasia", "Fantasia") ?? "",
                FiltraNumeros(GetEmpresaString("Cep", "CEP")),
                GetStringNoAccents(GetEmpresaString("Logradouro", "Endereco", "End").Trim()),
                GetEmpresaString("Numero", "NumeroEndereco"),
                TiraEspacosInicialFinal(GetEmpresaString("Complemento")),
                GetStringNoAccents(GetEmpresaString("Bairro")),
                FiltraNumeros((GetEmpresaString("Telefone", "Fone") ?? "").Replace("(01)", "")).Replace(" ", ""),
                FiltraNumeros((GetEmpresaString("Fax") ?? "").Replace("(01)", "")).Replace(" ", ""),
                email0005);
        }

        /// <summary>
        /// Writes the 0100 line from the accountant's data, or a placeholder line built from
        /// company data when no accountant is given.
        /// </summary>
        private string getBlocoEmpresaContador_0100()
        {
            _linha++;

            if (_contador != null)
            {
                string[] emails = (_contador.Email ?? "").Replace(",", ";").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string email0100 = emails.Length > 0 ? emails[0] : "";
                string info = "|0100|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|";
                return string.Format(info,
                    TiraEspacosInicialFinal(_contador.RazaoSocial),
                    NormalizarCpfContador(_contador.CNPJCPF),
                    TiraEspacosInicialFinal(GetString(_contador.ContadorCRC, 15)),
                    "",
                    NormalizarCepContador(_contador.CEP),
                    "",
                    "",
                    "",
                    "",
                    NormalizarTelefoneContador(_contador.Telefone),
                    "",
                    email0100,
                    GetNumeros(_contador.MunicipioCodIBGE, 7));
            }

            // Without an accountant, the CPF, CRC, CEP and phone fields get fixed placeholder
            // values. Name, email and municipality come from the company.
            var emailsEmpresa = (GetEmpresaString("EmailContato", "Email", "EMail") ?? "").Replace(",", ";")
                .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var email0100Empresa = emailsEmpresa.Length > 0 ? emailsEmpresa[0] : "";
            return string.Format("|0100|{0}|00000000000|000000000/0-0||00000000|||||0000000000||{1}|{2}|",
                _empresa.RazaoSocial,
                email0100Empresa,
                GetNumeros(GetEmpresaString("MunicipioCodIBGE", "MunicipioIBGE", "CodigoMunicipioIBGE", "MunicipioCodigoIBGE", "CodigoMunicipio", "Ibge", "IBGE"), 7));
        }

        /// <summary>
        /// Blank units are skipped, and duplicates are found by comparing whole lines. Example:
        /// unit "UN" gives "|0190|UN|UN.|". _linha_bloco0 is bumped, but no 0190-specific counter
        /// is.
        /// </summary>
        private void add0190Once(string unid)
        {
            if (string.IsNullOrWhiteSpace(unid)) return;

            string linha = $"|0190|{unid}|{unid}.|";
            if (!_listEmpresa_0190.Contains(linha))
            {
                _listEmpresa_0190.Add(linha);
                _linha++;
                _linha_bloco0++;
            }
        }

        /// <summary>
        /// Uses the same month period as 0000, taken from _DataInicialNF.
        /// </summary>
        private string getBlocoEmpresa_E100()
        {
            _linha++;

            DateTime di0000 = new DateTime(_DataInicialNF.Year, _DataInicialNF.Month, 1);
            DateTime df;
            DateTime inicioMesSeguinte = new DateTime(_DataInicialNF.Year, _DataInicialNF.Month, 1);
            inicioMesSeguinte = inicioMesSeguinte.AddMonths(1);
            df = inicioMesSeguinte.AddDays(-1);

            return string.Format("|E100|{0}|{1}|",
                di0000.ToString("ddMMyyyy"),
                df.ToString("ddMMyyyy"));
        }

        private string getBlocoEmpresa_E110()
        {
            _linha++;

            // With profile A1 the A1 running total is written. The same value fills three
            // positions, formatted by the rules of FormatValor.
            if (_PerfilFiscal == "A1")
            {
                return string.Format("|E110|{0}|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|{0}|0,00|{0}|0,00|0,00|",
                    _valorTotalICMS_A1.ToString("#,##0.#0").Replace(".", ""));
            }

            // A zero total gives the all-zero line.
            if (_valorTotalICMS == 0)
            {
                return "|E110|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|";
            }

            return string.Format("|E110|{0}|0,00|0,00|0,00|0,00|0,00|0,00|0,00|0,00|{0}|0,00|{0}|0,00|0,00|",
                _valorTotalICMS.ToString("#,##0.#0").Replace(".", ""));
        }

        /// <summary>
        /// Returns "" when there is nothing to collect. _linha is bumped only when the line is
        /// actually produced, so it stays in step with the existe_E116 flag the caller derives from
        /// the empty string.
        /// </summary>
        private string getBlocoEmpresa_E116()
        {
            decimal valorICMSRecolher = _PerfilFiscal == "A1"
                ? _valorTotalICMS_A1
                : _valorTotalICMS;
            if (valorICMSRecolher == 0)
                return "";

            string uf = (GetEmpresaString("Uf", "UF") ?? "").ToUpper();
            // A missing or unparsable regime becomes 0 here.
            int sistemaTrib = GetEmpresaInt("SistTributacao", "SistemaTributacao", "SistTributacaoID").GetValueOrDefault();
            string codRecolhe = CodigoRecolhimentoE116(uf, sistemaTrib);

            string codReceita = "01";
            // The competence month is the month after _Mes, and December wraps to 1 while _Ano
            // stays the same. Example: _Mes 5 gives "01" + "06" + _Ano, and the last field "05" +
            // _Ano.
            int mesCompet = _Mes == 12 ? 1 : _Mes + 1;

            string mesano = codReceita + mesCompet.ToString("0#") + _Ano.ToString();
            _linha++;

            return string.Format("|E116|000|{0}|{1}|{2}|||||{3}|",
                valorICMSRecolher.ToString("#,##0.#0").Replace(".", ""),
                mesano,
                codRecolhe,
                _Mes.ToString("0#") + _Ano.ToString());
        }

        /// <summary>
        /// The E116 collection code depends on the company's state, and for MS on whether it is in
        /// the Simples Nacional regime. Also used by the model 21/22 file.
        /// </summary>
        internal static string CodigoRecolhimentoE116(string uf, int sistemaTrib)
        {
            string codRecolhe;
            switch (uf)
            {
                case "AL": codRecolhe = "13226"; break;
                case "BA": codRecolhe = "0767"; break;
                case "ES": codRecolhe = "124-4"; break;
                case "GO": codRecolhe = "140"; break;
                case "MG": codRecolhe = "1164"; break;
                case "MS":
                    codRecolhe = (SistemaTributacaoPolicy.EhSimplesNacional(sistemaTrib) ? "312" : "310"); break;
                case "PB": codRecolhe = "1019"; break;
                case "PE": codRecolhe = "PE209999"; break;
                case "RO": codRecolhe = "1627"; break;
                case "RS": codRecolhe = "100013"; break;
                case "SC": codRecolhe = "144910316"; break;
                case "SE": codRecolhe = "0100"; break;
                case "SP": codRecolhe = "112-0"; break;
                // Any UF not listed, including an empty one, falls through to "9999".
                default: codRecolhe = "9999"; break;
            }
            return codRecolhe;
        }

        /// <summary>
        /// February adds an H005 line and uses indicator 0 with count 3. Other months write an
        /// empty H block with count 2.
        /// </summary>
        private void getBlocoEmpresa_H000(StringBuilder listGeral)
        {
            if (_Mes == 2)
            {
                listGeral.AppendLine(getBlocoAbrirFechar("H001", 0));
                // This line is appended directly rather than through getBlocoAbrirFechar, so
                // _linha is bumped by hand on the next line.
                listGeral.AppendLine("|H005|3112" + (_Ano - 1).ToString() + "|0,00|01|");
                _linha++;
                listGeral.AppendLine(getBlocoAbrirFechar("H990", 3));
            }
            else
            {
                listGeral.AppendLine(getBlocoAbrirFechar("H001", 1));
                listGeral.AppendLine(getBlocoAbrirFechar("H990", 2));
            }
        }

        /// <summary>
        /// H001 and H990 get a 9900 line every month; H005 only in February. The return value feeds
        /// the 9900 and 9999 totals.
        /// </summary>
        private int getBlocoEmpresa_9900_H005(StringBuilder listGeral)
        {
            if (_Mes == 2)
            {
                listGeral.AppendLine("|9900|H001|1|");
                listGeral.AppendLine("|9900|H005|1|");
                listGeral.AppendLine("|9900|H990|1|");
                return 1;
            }

            listGeral.AppendLine("|9900|H001|1|");
            listGeral.AppendLine("|9900|H990|1|");
            return 0;
        }

        /// <summary>
        /// Fixed line with every indicator set to N.
        /// </summary>
        private string getBlocoEmpresa_1010()
        {
            _linha++;
            return "|1010|N|N|N|N|N|N|N|N|N|N|N|N|N|";
        }

        /// <summary>
        /// Returns the participant code for a recipient, adding a 0150 line the first time a
        /// document number is seen. A null recipient yields "".
        /// </summary>
        private string getBlocoCliente_0150_FromDest(NFModelo62_Destinatario dest)
        {
            if (dest == null) return "";

            string cpfcnpj = GetSubStringLetrasCarac(dest.CNPJCPF ?? "");
            // A 14-character document is taken as CNPJ with 14 digits; anything else is formatted
            // as 11 digits.
            string notNumcpfcnpj = (cpfcnpj.Length == 14) ? GetNumeros(cpfcnpj, 14) : GetNumeros(cpfcnpj, 11);

            // Searches the existing lines for "|digits|" and returns the second field of the first
            // match, which is its participant code.
            foreach (string item in _listCliente_0150)
            {
                if (item.Contains("|" + notNumcpfcnpj + "|"))
                {
                    string[] ss = item.Split('|');
                    return ss.Length > 2 ? ss[2] : "";
                }
            }

            _linha++;
            _linha_bloco0++;
            _linha_bloco0150++;

            // Codes are sequential: the new count plus one, so the first participant gets "1".
            string cod_part = (_listCliente_0150.Count + 1).ToString();

            // IE is left blank for either exempt spelling, for a CPF-length document, or when its
            // digits do not parse or parse to zero ("000" included). Otherwise the digits are
            // written.
            string ie = (dest.IE ?? "").Trim().ToUpper();
            string ie_out = "";
            if (ie == "ISENTO" || ie == "ISENTA")
            {
                ie_out = "";
            }
            else if (cpfcnpj.Length == 11) // CPF
            {
                ie_out = "";
            }
            else
            {
                var onlyDigitsIE = GetNumeros(GetSubStringLetrasCarac(FiltraNumeros(dest.IE ?? "")), 18);

                if (!long.TryParse(onlyDigitsIE, out long ieVal) || ieVal == 0)
                    ie_out = "";
                else
                    ie_out = FiltraNumeros(dest.IE ?? "");
            }

            string cod_mun = GetMunicipioIBGEFromDest(dest);

            // Name and address fields have whitespace collapsed and are cut to 100, 60, 10, 60 and
            // 60 characters in turn.
            string info = $"|0150|{cod_part}|{TiraEspacosInicialFinal(GetStringSemEspacos(dest.Razao ?? "", 100))}|01058|{(cpfcnpj.Length == 14 ? GetNumeros(cpfcnpj, 14) : "")}|{(cpfcnpj.Length == 11 ? GetNumeros(cpfcnpj, 11) : "")}|{ie_out}|{cod_mun}||{TiraEspacosInicialFinal(GetStringSemEspacos(dest.Logradouro ?? "", 60))}|{TiraEspacosInicialFinal(GetStringSemEspacos(dest.Numero ?? "", 10))}|{TiraEspacosInicialFinal(GetStringSemEspacos(dest.Complemento ?? "", 60))}|{TiraEspacosInicialFinal(GetStringSemEspacos(dest.Bairro ?? "", 60))}|";

            _listCliente_0150.Add(info);

            return cod_part;
        }

        /// <summary>
        /// Tries the candidate names in order, ignoring case. GetNumeros pads, so the first
        /// non-null value is returned even when it holds no digits, for example as "0000000".
        /// </summary>
        private string GetMunicipioIBGEFromDest(object dest)
        {
            if (dest == null) return "0000000";

            var type = dest.GetType();
            var candidates = new[]
            {
                "MunicipioCodIBGE",
                "MunicipioCodigoIBGE",
                "CodMunicipioIBGE",
                "CodigoMunicipioIBGE",
                "MunicipioCodigo",
                "CodigoMunicipio",
                "Codigo_Mun"
            };

            foreach (var name in candidates)
            {
                var p = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (p == null) continue;

                var v = p.GetValue(dest, null);
                if (v == null) continue;

                var s = v.ToString();
                s = GetNumeros(s, 7);
                if (!string.IsNullOrEmpty(s)) return s;
            }

            return "0000000";
        }

        /// <summary>
        /// Registers the item's unit in 0190 and writes one 0200 line per distinct description,
        /// unit and classification.
        /// </summary>
        private void getBlocoProduto_0200_0190_FromItem(NFModelo62_Itens item)
        {
            string unidadeTxt = item.Unidade.ToString();
            // The unit goes to add0190Once before the duplicate check, which then drops repeats by
            // itself.
            add0190Once(unidadeTxt);

            string classif = FormatCodClassificacao(item.CodigoClassificacao);

            string nomeOriginalSemFormatar =
                (item.Descricao ?? "") + "|" +
                unidadeTxt + "|" +
                (classif ?? "");

            // The key uses the raw description and the formatted classification. Two items
            // differing only in how their classification was typed ("1.5" vs "01.05") collapse to
            // one 0200 line.
            if (_produtoChaves.Contains(nomeOriginalSemFormatar)) return;
            _produtoChaves.Add(nomeOriginalSemFormatar);

            long codigo_item_unico = getCodigoItemUnico(item, unidadeTxt, classif);

            _linha++;
            _linha_bloco0++;
            _linha_bloco0200++;

            // The classification goes in the classification field; the fixed "09" values fill the
            // two item-type fields.
            string info = $"|0200|{codigo_item_unico}|{item.Descricao ?? ""}|||{unidadeTxt}|09|09|||{classif}||";
            _listProduto_0200.Add(info);
        }

        private string getBlocoObs_0450(NFModelo62 nf)
        {
            string cod_obs = "";
            // CRLF pairs become "<br>", whitespace is collapsed and the text is cut to 255
            // characters. Example: "A\r\n\r\nB" becomes "A<br>B".
            string txtObsReal_ = TiraEspacosInicialFinal(GetStringSemEspacos((nf.Observacao ?? "").Replace("\r\n\r\n", "<br>").Replace("\r\n", "<br>"), 255));

            // Each invoice with text gets a new code, even when the text repeats an earlier one.
            // An empty observation yields "" and no line.
            if (!String.IsNullOrEmpty(txtObsReal_))
            {
                _linha++;
                _linha_bloco0++;
                _linha_bloco0450++;

                cod_obs = (_listObs_0450.Count + 1).ToString();
                _listObs_0450.Add("|0450|" + cod_obs + "|" + txtObsReal_ + "|");
            }

            return cod_obs;
        }

        /// <summary>
        /// Joins ICMS rows to items and sums them per CST, aliquota and CFOP. Each resulting group
        /// becomes one D730 line, or part of a D760 line.
        /// </summary>
        private List<D730Group> BuildD730Groups(
            List<NFModelo62_Itens> itens,
            List<NFModelo62_Itens_ICMS> icmsList)
        {
            // An empty result makes GerarArquivo skip the invoice.
            if (itens == null || icmsList == null || icmsList.Count == 0)
                return new List<D730Group>();

            // INDSEMCST rows are dropped, and the inner join also drops ICMS rows without a
            // matching item. CFOP is cut or padded to 4 digits, and CST is rendered as three
            // digits, so 40 becomes "040".
            return icmsList
                .Where(ic => !string.Equals(ic.CST.ToString(), "INDSEMCST", StringComparison.OrdinalIgnoreCase))
                .Join(
                    itens,
                    ic => ic.NFItenID,
                    it => it.NFItenID,
                    (ic, it) => new
                    {
                        Item = it,
                        Icms = ic,
                        CFOP = GetNumeros(it.CFOP.ToString(), 4),
                        CST = Convert.ToInt32(ic.CST).ToString("000"),
                        Aliquota = ic.Aliquota
                    })
                .GroupBy(x => new { x.CST, x.Aliquota, x.CFOP })
                .Select(g =>
                {
                    // The same CST with a different aliquota or CFOP ends up in a separate group
                    // and a separate line.
                    string CST = g.Key.CST;
                    bool isIsento = IsCstIsento(CST);

                    decimal valorOperacao = g.Sum(x => x.Item.ValorTotal);
                    decimal baseCalculo = g.Sum(x => x.Icms.BaseCalculo);
                    // FCP is folded into the ICMS value here; ValorFCP below keeps it separately
                    // for D731/D761.
                    decimal valorIcms = g.Sum(x => x.Icms.Valor + x.Icms.Valor_FCP);
                    decimal valorFcp = g.Sum(x => x.Icms.Valor_FCP);
                    decimal reducao = g.Sum(x => x.Icms.ReducaoBaseCalculo);

                    // ISENTO: zera base/icms/fcp/redução e força alíquota 0
                    decimal aliquota = g.Key.Aliquota;
                    // Only the A1 profile zeroes exempt groups. Other profiles keep the computed
                    // values even when IsIsento is true.
                    if (_PerfilFiscal == "A1" & isIsento)
                    {
                        baseCalculo = 0;
                        valorIcms = 0;
                        valorFcp = 0;
                        reducao = 0;
                        aliquota = 0;
                    }

                    return new D730Group
                    {
                        CST = g.Key.CST,
                        CFOP = g.Key.CFOP,
                        Aliquota = aliquota,
                        ValorOperacao = valorOperacao,
                        Base = baseCalculo,
                        ValorICMS = valorIcms,
                        ValorFCP = valorFcp,
                        ReducaoBase = reducao,
                        IsIsento = isIsento
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Derives one invoice's totals. Service values come from the groups; despesas, desconto,
        /// PIS and COFINS come from the stored totals, with item sums as fallback; the deduction
        /// comes from the items.
        /// </summary>
        private NotaTotais CalcularTotaisNota(
            List<D730Group> grupos,
            List<NFModelo62_Itens> itens,
            NFModelo62_Totais totais)
        {
            // Taxed and exempt operation values are split by group. Example: a group of 100 with
            // CST "000" and one of 20 with CST "040" give VlServ 100 and VlServNt 20.
            decimal vlServ = grupos.Where(g => !g.IsIsento).Sum(g => g.ValorOperacao);
            decimal vlServNT = grupos.Where(g => g.IsIsento).Sum(g => g.ValorOperacao);
            decimal vlTerc = 0m;
            // Despesas and desconto come from the invoice totals when they were loaded; otherwise
            // the items' own values are summed.
            decimal vlDa = totais != null
                ? totais.OUTRO
                : (itens != null ? itens.Sum(i => i.Outro) : 0m);
            decimal vlDesc = totais != null
                ? totais.Desconto
                : (itens != null ? itens.Sum(i => i.Desconto) : 0m);
            // The deduction sums the item values whose classification digits begin with "590".
            decimal vlDed = itens != null
                ? itens.Where(i => IsClassificacaoDeducao(i.CodigoClassificacao)).Sum(i => i.ValorTotal)
                : 0m;

            // Desconto and despesas do not enter the document total. Example: 100 + 20 + 0 - 30
            // gives 90.
            decimal vlDoc = CalculateD700DocumentTotal(vlServ, vlServNT, vlTerc, vlDed);

            decimal baseICMS = grupos.Sum(g => g.Base);
            // Includes FCP, because each group's ValorICMS already does.
            decimal vlICMS = grupos.Sum(g => g.ValorICMS);

            decimal vlPis = totais != null ? totais.PIS : 0m;
            decimal vlCofins = totais != null ? totais.COFINS : 0m;
            return new NotaTotais
            {
                VlDoc = vlDoc,
                VlDesc = vlDesc,
                VlServ = vlServ,
                VlServNt = vlServNT,
                VlTerc = vlTerc,
                VlDa = vlDa,
                BaseICMS = baseICMS,
                ValorICMS = vlICMS,
                VlPis = vlPis,
                VlCofins = vlCofins,
                VlDed = vlDed
            };
        }

        /// <summary>
        /// Shared with D750. A deduction larger than the services is clamped: 100 - 150 gives 0,
        /// not -50.
        /// </summary>
        internal static decimal CalculateD700DocumentTotal(
            decimal vlServ,
            decimal vlServNet,
            decimal vlTerc,
            decimal deducao)
        {
            decimal total = vlServ + vlServNet + vlTerc - deducao;
            return total < 0m ? 0m : total;
        }

        internal static decimal CalculateD750DocumentTotal(
            decimal vlServ,
            decimal vlServNet,
            decimal vlTerc,
            decimal vlDesc,
            decimal vlDa,
            decimal deducao)
        {
            // Delegates to the D700 formula, so both record types compute the total the same way.
            return CalculateD700DocumentTotal(vlServ, vlServNet, vlTerc, deducao);
        }

        /// <summary>
        /// Adds one invoice into the file-wide totals read by E110 and E116.
        /// </summary>
        private void AcumularTotais(NotaTotais totais)
        {
            if (totais == null) return;

            _valorTotalNota += totais.VlDoc;
            _valorTotalBC += totais.BaseICMS;
            _valorTotalICMS += totais.ValorICMS;

            if (_PerfilFiscal == "A1")
                _valorTotalICMS_A1 += totais.ValorICMS;
        }

        private void AddConsolidadoD750(
            Dictionary<string, D750Acc> map,
            NFModelo62 nf,
            NFModelo62_Destinatario dest,
            string codObs,
            List<D730Group> grupos,
            NotaTotais notaTotais)
        {
            // The series is reduced to three digits, so "1" becomes "001" in both the key and the
            // line.
            string serie = GetNumeros(nf.Serie.ToString(), 3);
            string cod_obs = codObs ?? "";
            DateTime dtDoc = nf.DataEmissao.Date;
            // Any positive prepaid value counts as 1.
            int indPrePago = nf.IndPrePago > 0 ? 1 : 0;
            // Only the date part is used, so invoices issued at different times on the same day
            // share one group.
            string key = string.Join("|", serie, dtDoc.ToString("yyyyMMdd"), indPrePago);

            D750Acc acc;
            if (!map.TryGetValue(key, out acc))
            {
                acc = new D750Acc
                {
                    Serie = serie,
                    CodObs = cod_obs,
                    CodObsConsistente = !String.IsNullOrWhiteSpace(cod_obs),
                    NumDocIni = nf.NumeroNF,
                    NumDocFim = nf.NumeroNF,
                    DtDoc = dtDoc,
                    IndPrePago = indPrePago
                };
                map[key] = acc;
            }
            else
            {
                if (nf.NumeroNF < acc.NumDocIni) acc.NumDocIni = nf.NumeroNF;
                if (nf.NumeroNF > acc.NumDocFim) acc.NumDocFim = nf.NumeroNF;
            }

            // Trace: codes "3" then "3" keep "3". Codes "3" then "4", or "3" then blank, clear it
            // for good. A group whose first invoice had no code never picks one up, because the
            // flag starts false.
            if (acc.CodObsConsistente)
            {
                if (String.IsNullOrWhiteSpace(cod_obs))
                {
                    acc.CodObs = "";
                    acc.CodObsConsistente = false;
                }
                else if (!String.IsNullOrWhiteSpace(acc.CodObs)
                    && !String.Equals(acc.CodObs, cod_obs, StringComparison.Ordinal))
                {
                    acc.CodObs = "";
                    acc.CodObsConsistente = false;
                }
                else if (String.IsNullOrWhiteSpace(acc.CodObs))
                {
                    acc.CodObs = cod_obs;
                }
            }

            acc.QtdCons++;
            // Increments the count and adds this invoice's totals to the group's sums.
            acc.Totais.Add(notaTotais);

            foreach (var g in grupos)
            {
                // The formatted aliquota keeps the key stable for equal decimals written with
                // different scale, such as 18 and 18.00.
                string grupoKey = g.CST + "|" + g.CFOP + "|" + FormatValor(g.Aliquota);
                D760Acc det;
                if (!acc.Analitico.TryGetValue(grupoKey, out det))
                {
                    det = new D760Acc
                    {
                        CST = g.CST,
                        CFOP = g.CFOP,
                        Aliquota = g.Aliquota
                    };
                    acc.Analitico[grupoKey] = det;
                }

                // Exempt groups under A1 arrive already zeroed from BuildD730Groups, so only their
                // operation value adds up here.
                det.ValorOperacao += g.ValorOperacao;
                det.Base += g.Base;
                det.ValorICMS += g.ValorICMS;
                det.ReducaoBase += g.ReducaoBase;
                det.ValorFCP += g.ValorFCP;
            }
        }

        private void AppendD750Lines(Dictionary<string, D750Acc> map)
        {
            // Sorted by series, day, first number and prepaid flag, so the output does not depend
            // on dictionary order.
            foreach (var acc in map.Values
                .OrderBy(x => x.Serie)
                .ThenBy(x => x.DtDoc)
                .ThenBy(x => x.NumDocIni)
                .ThenBy(x => x.IndPrePago))
            {
                _saidaLinhasD.Add(getBlocoNF_D750(acc));

                foreach (var l in getBlocoNF_D760(acc))
                    _saidaLinhasD.Add(l);
            }
        }

        /// <summary>
        /// A null value or a year before 1900 gives an empty field.
        /// </summary>
        private string FormatDate(DateTime? data)
        {
            if (!data.HasValue)
                return "";
            if (data.Value.Year < 1900)
                return "";
            return data.Value.ToString("ddMMyyyy");
        }

        /// <summary>
        /// Reduces a competence to six digits. Example: 6 digits pass through, "12345678" becomes
        /// "345678", 7 digits keep the last 6, "123" becomes "000123".
        /// </summary>
        private string FormatCompetencia(string valor)
        {
            if (String.IsNullOrWhiteSpace(valor))
                return "";

            string digits = FiltraNumeros(valor);
            if (digits.Length == 6)
                return digits;
            if (digits.Length == 8)
                return digits.Substring(2, 6);
            if (digits.Length > 6)
                return digits.Substring(digits.Length - 6);
            return digits.PadLeft(6, '0');
        }

        /// <summary>
        /// Removes the suffix "1" from B1 and C1 and maps C_CONS to C. A1 is kept, because the
        /// D730, E110, E116 and total branches test for it; 0000 writes it as "A". Blank or unknown
        /// profiles pass through unchanged.
        /// </summary>
        private static string NormalizePerfil(string perfil)
        {
            if (String.IsNullOrWhiteSpace(perfil)) return perfil;
            if (perfil == "B1") return "B";
            if (perfil == "C1") return "C";
            if (perfil == "C_CONS") return "C";
            return perfil;
        }

        /// <summary>
        /// Compares digits only, so punctuation in the code does not affect the "590" prefix test.
        /// </summary>
        private bool IsClassificacaoDeducao(string cod)
        {
            if (String.IsNullOrWhiteSpace(cod)) return false;
            var digits = FiltraNumeros(cod);
            return digits.StartsWith("590", StringComparison.Ordinal);
        }

        /// <summary>
        /// Priority: recipient municipality when positive, then the invoice's tax-event
        /// municipality, then the company's. The result is cut or padded to 7 digits, so an empty
        /// source still returns "0000000".
        /// </summary>
        private string GetMunicipioDestino(NFModelo62 nf, NFModelo62_Destinatario dest)
        {
            string cod = "";
            if (dest != null && dest.Codigo_Mun > 0)
                cod = dest.Codigo_Mun.ToString();
            else if (nf != null && nf.CodigoMunicipioFatoGerador > 0)
                cod = nf.CodigoMunicipioFatoGerador.ToString();
            else if (_empresa != null)
                cod = GetEmpresaString("MunicipioCodIBGE", "MunicipioIBGE", "CodigoMunicipioIBGE", "MunicipioCodigoIBGE") ?? "";

            cod = GetNumeros(cod, 7);
            if (!String.IsNullOrWhiteSpace(cod))
                return cod;

            return "0000000";
        }

        /// <summary>
        /// Wraps the fields in pipes; String.Join writes null entries as empty fields. Example:
        /// ("D731", "1,50") gives "|D731|1,50|".
        /// </summary>
        private static string BuildLine(params string[] campos)
        {
            return "|" + String.Join("|", campos) + "|";
        }

        /// <summary>
        /// Field order defines the layout. CodInf must stay at split index 19, because GerarArquivo
        /// reads it there to prune 0450 lines.
        /// </summary>
        internal static string BuildD700Line(D700Fields fields)
        {
            return BuildLine(
                "D700",
                fields.IndOper,
                fields.IndEmit,
                fields.CodPart,
                fields.CodMod,
                fields.CodSit,
                fields.Serie,
                fields.NumDoc,
                fields.DataDocumento,
                fields.DataEntradaSaida,
                fields.ValorDocumento,
                fields.ValorDesconto,
                fields.ValorServico,
                fields.ValorServicoNaoTributado,
                fields.ValorTerceiros,
                fields.ValorDespesasAcessorias,
                fields.BaseCalculoIcms,
                fields.ValorIcms,
                fields.CodInf,
                fields.ValorPis,
                fields.ValorCofins,
                fields.ChaveDocumento,
                fields.FinalidadeDocumento,
                fields.TipoFaturamento,
                fields.CodModeloDocumentoReferenciado,
                fields.ChaveDocumentoReferenciado,
                fields.HashDocumentoReferenciado,
                fields.SerieDocumentoReferenciado,
                fields.NumeroDocumentoReferenciado,
                fields.MesDocumentoReferenciado,
                fields.CodigoMunicipioDestino,
                fields.Deducao);
        }

        /// <summary>
        /// The output depends on the current culture. Where "." groups thousands and "," marks
        /// decimals, 1234.5 gives "1234,50" and 0 gives "0,00", always with two decimals.
        /// </summary>
        private string FormatValor(decimal valor)
        {
            return valor.ToString("#,##0.#0").Replace(".", "");
        }

        /// <summary>
        /// Calls SelectByNotaFiscalID through reflection and reads a "Chave" property. Any failure,
        /// or a missing record, yields "", which skips the invoice.
        /// </summary>
        private string GetChaveNFCom(long notaFiscalID)
        {
            var dtNFEnvio = new AcessoBancoNF62.NFModelo62_Envio(_usuario);
            try
            {
                var mi = dtNFEnvio.GetType().GetMethod("SelectByNotaFiscalID");
                if (mi == null) return "";

                var obj = mi.Invoke(dtNFEnvio, new object[] { notaFiscalID });
                return GetObjectString(obj, "Chave") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds one D700 line from precomputed totals and bumps the D counters. Its only extra
        /// lookups are the destination municipality and the replaced-document references.
        /// </summary>
        private string getBlocoNF_D700(
            NFModelo62 nf,
            NFModelo62_Destinatario dest,
            string codObs0450,
            NotaTotais notaTotais,
            NFModelo62_Substituicao substituicao,
            string chave)
        {
            decimal vlServ = notaTotais.VlServ;
            decimal vlServNT = notaTotais.VlServNt;
            decimal vlTerc = notaTotais.VlTerc;
            decimal vlDa = notaTotais.VlDa;
            decimal vlDesc = notaTotais.VlDesc;
            decimal vlDed = notaTotais.VlDed;
            decimal vlDoc = notaTotais.VlDoc;
            decimal baseICMS = notaTotais.BaseICMS;
            decimal vlICMS = notaTotais.ValorICMS;
            decimal vlPis = notaTotais.VlPis;
            decimal vlCofins = notaTotais.VlCofins;

            // indOper is fixed to "1", so CodPart and the entry/exit date stay empty and the
            // destination municipality is filled.
            string indOper = "1";
            string indEmit = "0";
            string codSit = "00";
            string CodPart = indOper == "0" ? getBlocoCliente_0150_FromDest(dest) : "";

            var serie = GetNumeros(nf.Serie.ToString(), 3);
            var num = GetNumeros(nf.NumeroNF.ToString(), 9);

            var dtEmi = nf.DataEmissao.ToString("ddMMyyyy");
            var dt_S_E = indOper == "0" ? FormatDate(nf.DataSaidaOuEntrada) : "";

            var codMunItensDestino = indOper == "1" ? GetMunicipioDestino(nf, dest) : "";

            var finalidade = nf.Finalidade.ToString();
            var tpfatu = nf.TipoFaturamento.ToString();
            // Only Finalidade 0, 3 and 4 and TipoFaturamento 0, 1 and 2 are written as they are;
            // any other value becomes "0".
            if (finalidade != "0" && finalidade != "3" && finalidade != "4")
                finalidade = "0";
            if (tpfatu != "0" && tpfatu != "1" && tpfatu != "2")
                tpfatu = "0";

            // The key is reduced to digits and kept at its last 44, or left-padded to 44.
            chave = GetNumeros(chave ?? "", 44);

            string codModRef = "";
            string chaveRef = "";
            string hashRef = "";
            string serieRef = "";
            string numRef = "";
            string mesRef = "";

            // A replaced model 62 document is referenced by key. Models 21 and 22 are referenced
            // by hash, or by series, number and month when the hash is blank. Any other model
            // fills only the model field.
            if (finalidade == "3" && substituicao != null)
            {
                codModRef = GetNumeros(substituicao.ModeloDocumento_Sub, 2);
                if (codModRef == "62")
                {
                    chaveRef = GetNumeros(substituicao.ChaveNFComOriginal_Sub ?? "", 44);
                }
                else if (codModRef == "21" || codModRef == "22")
                {
                    hashRef = GetSubStringLetrasCarac(substituicao.Hash115_Sub ?? "");
                    if (string.IsNullOrWhiteSpace(hashRef))
                    {
                        serieRef = GetNumeros(substituicao.SerieDocumento_Sub ?? "", 4);
                        numRef = substituicao.NumeroDocumentoFiscal_Sub.HasValue
                            ? GetNumeros(substituicao.NumeroDocumentoFiscal_Sub.Value.ToString(), 9)
                            : "";
                        mesRef = FormatCompetencia(substituicao.CompetenciaEmissao_Sub);
                    }
                }
            }

            _linha++;
            _linha_blocoD++;
            _linha_blocoD700++;
            return BuildD700Line(new D700Fields
            {
                IndOper = indOper,
                IndEmit = indEmit,
                CodPart = CodPart,
                CodMod = "62",
                CodSit = codSit,
                Serie = serie,
                NumDoc = num,
                ChaveDocumento = chave,
                DataDocumento = dtEmi,
                DataEntradaSaida = dt_S_E,
                ValorDocumento = FormatValor(vlDoc),
                ValorDesconto = FormatValor(vlDesc),
                ValorServico = FormatValor(vlServ),
                ValorServicoNaoTributado = FormatValor(vlServNT),
                ValorTerceiros = FormatValor(vlTerc),
                ValorDespesasAcessorias = FormatValor(vlDa),
                BaseCalculoIcms = FormatValor(baseICMS),
                ValorIcms = FormatValor(vlICMS),
                CodInf = codObs0450,
                ValorPis = FormatValor(vlPis),
                ValorCofins = FormatValor(vlCofins),
                FinalidadeDocumento = finalidade,
                TipoFaturamento = tpfatu,
                CodModeloDocumentoReferenciado = codModRef,
                ChaveDocumentoReferenciado = chaveRef,
                HashDocumentoReferenciado = hashRef,
                SerieDocumentoReferenciado = serieRef,
                NumeroDocumentoReferenciado = numRef,
                MesDocumentoReferenciado = mesRef,
                CodigoMunicipioDestino = codMunItensDestino,
                Deducao = FormatValor(vlDed)
            });
        }

        /// <summary>
        /// Lazy iterator: the counters move only when the caller enumerates. D731 is emitted only
        /// for a group with positive FCP.
        /// </summary>
        private IEnumerable<string> getBlocoNF_D730(List<D730Group> grupos)
        {
            foreach (var g in grupos)
            {
                _linha++;
                _linha_blocoD++;
                _linha_blocoD730++;

                yield return BuildLine(
                    "D730",
                    g.CST,
                    g.CFOP,
                    FormatValor(g.Aliquota),
                    FormatValor(g.ValorOperacao),
                    FormatValor(g.Base),
                    FormatValor(g.ValorICMS),
                    FormatValor(g.ReducaoBase),
                    ""
                );

                if (g.ValorFCP > 0m)
                {
                    _linha++;
                    _linha_blocoD++;
                    _linha_blocoD731++;

                    yield return BuildLine("D731", FormatValor(g.ValorFCP));
                }
            }
        }

        /// <summary>
        /// Builds one D750 line from a group's summed totals and bumps the D counters.
        /// </summary>
        private string getBlocoNF_D750(D750Acc acc)
        {
            _linha++;
            _linha_blocoD++;
            _linha_blocoD750++;

            var dtEmi = acc.DtDoc.ToString("ddMMyyyy");
            decimal vlDesc = acc.Totais.VlDesc;
            decimal vlDed = acc.Totais.VlDed;
            // Desconto and despesas are passed in, but the result matches the D700 formula, as
            // CalculateD750DocumentTotal shows.
            decimal vlDoc = CalculateD750DocumentTotal(
                acc.Totais.VlServ,
                acc.Totais.VlServNt,
                acc.Totais.VlTerc,
                vlDesc,
                acc.Totais.VlDa,
                vlDed);

            return BuildLine(
                "D750",
                "62",
                acc.Serie,
                dtEmi,
                acc.QtdCons.ToString(),
                acc.IndPrePago.ToString(),
                FormatValor(vlDoc),
                FormatValor(acc.Totais.VlServ),
                FormatValor(acc.Totais.VlServNt),
                FormatValor(acc.Totais.VlTerc),
                FormatValor(vlDesc),
                FormatValor(acc.Totais.VlDa),
                FormatValor(acc.Totais.BaseICMS),
                FormatValor(acc.Totais.ValorICMS),
                FormatValor(acc.Totais.VlPis),
                FormatValor(acc.Totais.VlCofins),
                FormatValor(vlDed)
            );
        }

        /// <summary>
        /// Ordered by CFOP, CST and aliquota. Each D760 is followed by a D761 even when FCP is
        /// zero, so the D761 count always equals the D760 count.
        /// </summary>
        private IEnumerable<string> getBlocoNF_D760(D750Acc acc)
        {
            foreach (var det in acc.Analitico.Values.OrderBy(x => x.CFOP).ThenBy(x => x.CST).ThenBy(x => x.Aliquota))
            {
                _linha++;
                _linha_blocoD++;
                _linha_blocoD760++;

                yield return BuildLine(
                    "D760",
                    det.CST,
                    det.CFOP,
                    FormatValor(det.Aliquota),
                    FormatValor(det.ValorOperacao),
                    FormatValor(det.Base),
                    FormatValor(det.ValorICMS),
                    FormatValor(det.ReducaoBase),
                    ""
                );

                _linha++;
                _linha_blocoD++;
                _linha_blocoD761++;

                yield return BuildLine("D761", FormatValor(det.ValorFCP));
            }
        }

        /// <summary>
        /// Normalizes a classification to "NN.NN". Blank gives "00.00". With a dot or comma, each
        /// side is padded to two characters and cut to its last two: "1.5" gives "01.05",
        /// "123.4567" gives "23.67". Without one, the last four digits are used: "302" gives
        /// "03.02".
        /// </summary>
        private string FormatCodClassificacao(string cod)
        {
            if (string.IsNullOrWhiteSpace(cod))
                return "00.00";

            string t = GetSubStringLetrasCarac(cod);
            t = t.Replace(",", ".").Trim();
            if (t.Contains("."))
            {
                var a = t.Split('.');
                string parte1 = (a.Length > 0 ? a[0] : "").PadLeft(2, '0');
                string parte2 = (a.Length > 1 ? a[1] : "").PadLeft(2, '0');

                parte1 = parte1.Substring(parte1.Length - 2);
                parte2 = parte2.Substring(parte2.Length - 2);

                return parte1 + "." + parte2;
            }

            string digits = GetNumeros(t, 4).PadLeft(4, '0');
            string a1 = digits.Substring(0, 2);
            string b1 = digits.Substring(2, 2);

            return a1 + "." + b1;
        }

        /// <summary>
        /// Returns the stored code of the first loaded product with the same description, unit text
        /// and formatted classification, provided that code is positive.
        /// </summary>
        private long getCodigoItemUnico(NFModelo62_Itens item, string unidadeTxt, string classif)
        {
            if (List_Prod != null && List_Prod.Count > 0)
            {
                foreach (var p in List_Prod)
                {
                    string classifBD = FormatCodClassificacao(p.CodigoClassificacao);

                    bool descIgual = (p.Descricao ?? "") == (item.Descricao ?? "");
                    bool unidIgual = (p.Unidade.ToString() ?? "") == unidadeTxt;
                    bool classIgual = classifBD == classif;

                    if (descIgual && unidIgual && classIgual)
                    {
                        if (long.TryParse(p.Codigo, out long cod) && cod > 0)
                            return cod;
                    }
                }
            }
            // The fallback is the count of product keys, which already includes this product. The
            // third distinct product without a match gets 3.
            return _produtoChaves.Count;
        }

        /// <summary>
        /// Looks only at the last two characters, so "040" and "40" both count as exempt. Anything
        /// shorter than two characters does not.
        /// </summary>
        private bool IsCstIsento(string cst)
        {
            if (string.IsNullOrEmpty(cst) || cst.Length < 2)
                return false;

            string cstemp = cst.Length >= 2 ? cst.Substring(cst.Length - 2) : cst;

            return cstemp == "30" || cstemp == "40" || cstemp == "41" || cstemp == "50" || cstemp == "60";
        }

        /// <summary>
        /// Only trims; null or empty gives "".
        /// </summary>
        private static string GetSubStringLetrasCarac(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            return input.Trim();
        }

        /// <summary>
        /// Keeps digits, then either keeps the last len of them or left-pads with zeros. "12.345-6"
        /// with len 4 gives "3456", and empty input with len 7 gives "0000000". A len of zero or
        /// less returns all digits.
        /// </summary>
        private static string GetNumeros(string input, int len)
        {
            var onlyDigits = FiltraNumeros(input);
            if (len <= 0) return onlyDigits;

            if (onlyDigits.Length > len)
                return onlyDigits.Substring(onlyDigits.Length - len, len);

            return onlyDigits.PadLeft(len, '0');
        }

        internal static string NormalizarCpfContador(string cpf)
        {
            return NormalizarDigitosFixos(cpf, 11);
        }

        internal static string NormalizarCepContador(string cep)
        {
            return NormalizarDigitosFixos(cep, 8);
        }

        /// <summary>
        /// Keeps at most the last 11 digits and does not pad; empty input stays empty.
        /// </summary>
        internal static string NormalizarTelefoneContador(string telefone)
        {
            var digitos = FiltraNumeros(telefone);
            if (digitos.Length <= 11)
                return digitos;

            return digitos.Substring(digitos.Length - 11, 11);
        }

        /// <summary>
        /// Unlike GetNumeros, no digits at all gives "" rather than a run of zeros.
        /// </summary>
        private static string NormalizarDigitosFixos(string valor, int tamanho)
        {
            var digitos = FiltraNumeros(valor);
            if (digitos.Length == 0)
                return "";

            if (digitos.Length > tamanho)
                return digitos.Substring(digitos.Length - tamanho, tamanho);

            return digitos.PadLeft(tamanho, '0');
        }

        /// <summary>
        /// Uses char.IsDigit; null or empty gives "".
        /// </summary>
        private static string FiltraNumeros(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var sb = new StringBuilder(input.Length);
            foreach (var ch in input)
                if (char.IsDigit(ch)) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Cuts from the left to max characters; null or empty gives "".
        /// </summary>
        private static string GetString(string input, int max)
        {
            if (String.IsNullOrEmpty(input))
                return "";
            else if (input.Length > max)
                return input.Substring(0, max);
            else
                return input;
        }
        /// <summary>
        /// Tabs and line breaks become spaces, runs of spaces collapse to one, and the result is
        /// trimmed and cut to max. Example: "a\t\tb " becomes "a b".
        /// </summary>
        private static string GetStringSemEspacos(string input, int max)
        {
            if (string.IsNullOrEmpty(input)) return "";
            string output = input
                .Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");

            while (output.Contains("  "))
                output = output.Replace("  ", " ");

            output = output.Trim();

            return (output.Length > max) ? output.Substring(0, max) : output;
        }

        private static string TiraEspacosInicialFinal(string input)
        {
            if (!string.IsNullOrEmpty(input))
                return input.Trim();
            return "";
        }

        /// <summary>
        /// Returns the input as it is, or "" for null or empty.
        /// </summary>
        private static string GetStringNoAccents(string input)
        {
            return String.IsNullOrEmpty(input) ? "" : input;
        }

        /// <summary>
        /// Returns the first non-null value among the named properties of the company, matched
        /// ignoring case. Exceptions from a property are swallowed, and "" comes back when nothing
        /// matches.
        /// </summary>
        private string GetEmpresaString(params string[] propertyNames)
        {
            if (_empresa == null || propertyNames == null || propertyNames.Length == 0)
                return "";

            var type = _empresa.GetType();
            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var prop = type.GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop == null)
                        continue;

                    var value = prop.GetValue(_empresa);
                    if (value == null)
                        continue;

                    return value.ToString();
                }
                catch
                {
                }
            }

            return "";
        }

        private int? GetEmpresaInt(params string[] propertyNames)
        {
            // Parses only the digits of the text, so "3 - Normal" gives 3. No digits, or a number
            // too large for int, gives null.
            var raw = GetEmpresaString(propertyNames);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            var digits = FiltraNumeros(raw);
            return int.TryParse(digits, out var value) ? value : (int?)null;
        }

        /// <summary>
        /// Same lookup as GetEmpresaString, but for any object, returning null instead of "" when
        /// no property yields a value.
        /// </summary>
        private static string GetObjectString(object obj, params string[] propertyNames)
        {
            if (obj == null || propertyNames == null || propertyNames.Length == 0)
                return null;

            var type = obj.GetType();
            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var prop = type.GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop == null)
                        continue;

                    var value = prop.GetValue(obj);
                    if (value == null)
                        continue;

                    return value.ToString();
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
