/*
 * Builds the lines of a Sintegra text file: company record 10, address record 11, one record 76
 * per invoice, then two 90 records with counts. Line counters advance as each record is built, so
 * the records must come in this order for the last 90 to report the full line count. The caller
 * sets Mes, Ano and NomeResponsavel before GerarArquivo. Company fields are read by property name
 * through reflection, trying several spellings for each.
 */
using AcessoDados = SyriVia.Classes.AcessoDados;
using System;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo62
{
    public sealed class RegistroArquivo
    {
        private readonly int _finalidade;

        private int _mes;
        private int _ano;
        private string _nomeResponsavel;
        private readonly System.Collections.Generic.List<RegistroNF> _notas;

        private readonly Classes.AcessoDados.Cadastros.Empresas _empresa;

        public int Mes { get => _mes; set => _mes = value; }
        public int Ano { get => _ano; set => _ano = value; }
        public string NomeResponsavel { get => _nomeResponsavel; set => _nomeResponsavel = value; }


        /// <summary>
        /// _linha counts every record written and _linha76 only the 76 records. Neither is reset,
        /// so a second GerarArquivo on the same instance continues from the first run's totals.
        /// </summary>
        private int _linha;
        private int _linha76;

        public RegistroArquivo(BusinessObject.UsuarioBO usuario, System.Collections.Generic.List<RegistroNF> notas, Classes.AcessoDados.Cadastros.Empresas empresa, string status)
        {
            _notas = notas;
            _empresa = empresa;
            // The value is 1 only when status is exactly "Normal", and 2 for anything else,
            // including a different letter case.
            _finalidade = status == "Normal" ? 1 : 2;
        }

        public string GerarArquivo()
        {
            var arq = new StringBuilder(126);

            arq.AppendLine(BLOCO10());
            arq.AppendLine(BLOCO11());

            foreach (RegistroNF reg in _notas)
            {
                arq.AppendLine(BLOCO76(reg));
            }

            // Arguments are read before each call. With 2 invoices, the first 90 gets 2 and raises
            // _linha to 5. The second gets 5 + 1 = 6, which counts itself and matches the 6 lines
            // (10, 11, 76, 76, 90, 90).
            arq.AppendLine(BLOCO90("76", _linha76));
            arq.AppendLine(BLOCO90("99", _linha + 1));

            return arq.ToString();
        }

        private string BLOCO10()
        {
            try
            {
                _linha++;

                // Ano and Mes must be set first: left at 0, DateTime throws and the error surfaces
                // as a BLOCO10 failure. The end date is one month ahead minus one day, the month's
                // last day.
                DateTime dtInicio = new DateTime(_ano, _mes, 1);
                DateTime dtFim = new DateTime(_ano, _mes, 1).AddMonths(1).AddDays(-1);

                // Telefone is used when it is not empty, otherwise Celular. The winning name is
                // looked up through reflection a second time.
                string fone = !string.IsNullOrEmpty(GetEmpresaString("Telefone"))
                            ? GetEmpresaString("Telefone")
                            : GetEmpresaString("Celular");

                var sb = new StringBuilder(126);
                sb.Append("10");

                // CNPJ (14)
                sb.Append(Utils.GetNumeros(
                    GetEmpresaString("Cnpj", "CNPJ", "CNPJCPF"), 14));

                // IE (14)
                sb.Append(Utils.GetNumerosRight(
                    GetEmpresaString("Ie", "IE", "InscricaoEstadual"), 14));

                // Razão social (35)
                sb.Append(Utils.GetString(
                    (_empresa.RazaoSocial ?? "").Replace("-", " "), 35));

                // Município (30)
                sb.Append(Utils.GetString(
                    GetEmpresaString("Municipio", "MunicipioNome", "NomeMunicipio"), 30));

                // UF (2)
                sb.Append((GetEmpresaString("Uf", "UF", "EstadoUF") ?? "").ToUpper());

                // Telefone (10)
                sb.Append(Utils.GetNumeros(fone, 10));

                // Período
                sb.Append(Utils.GetData(dtInicio)); // AAAAMMDD
                sb.Append(Utils.GetData(dtFim));    // AAAAMMDD
                sb.Append("3"); // Código de Identificação do Arquivo do Sintegra
                sb.Append("3"); // Código da Natureza das Operações Informadas no Arquivo
                sb.Append(_finalidade); // Código da finalidade do Arquivo

                return sb.ToString();
            }
            catch (Exception e)
            {
                // The new exception carries only the text of the original and of its inner
                // exception, joined with <br/>. The original object is not attached as
                // InnerException.
                throw new Exception($"Erro referente ao BLOCO10.<br/>{e.Message}<br/>{e.InnerException}");
            }
        }

        private string BLOCO11()
        {
            try
            {
                _linha++;

                string fone = !string.IsNullOrEmpty(GetEmpresaString("Telefone"))
                            ? GetEmpresaString("Telefone")
                            : GetEmpresaString("Celular");

                var sb = new StringBuilder(126);
                sb.Append("11");

                // Logradouro (34)
                sb.Append(Utils.GetString(
                    GetEmpresaString("Logradouro", "Endereco", "EnderecoLogradouro").Trim(), 34));

                // Número (5); a number made only of zeros becomes "01".
                string numero = Utils.GetSubStringLetrasCarac(
                    GetEmpresaString("Numero", "EnderecoNumero", "NumeroEndereco"));
                // The all-zero test needs at least one character, so "000" becomes "01" while an
                // empty number stays empty.
                sb.Append(Utils.GetNumeros((numero.Length > 0 && numero.Trim('0').Length == 0) ? "01" : numero, 5));

                // Complemento (22)
                sb.Append(Utils.GetString(
                    GetEmpresaString("Complemento", "EnderecoComplemento", "ComplementoEndereco"), 22));

                // Bairro (15)
                sb.Append(Utils.GetString(
                    GetEmpresaString("Bairro", "EnderecoBairro", "BairroEndereco"), 15));

                // CEP (8)
                sb.Append(Utils.GetNumeros(
                    GetEmpresaString("Cep", "CEP"), 8));

                // Responsável (28)
                sb.Append(Utils.GetString(_nomeResponsavel, 28));

                // Telefone (12)
                sb.Append(Utils.GetNumeros(fone, 12));

                return sb.ToString();
            }
            catch (Exception e)
            {
                throw new Exception($"Erro referente ao BLOCO11.<br/>{e.Message}<br/>{e.InnerException}");
            }
        }

        /// <summary>
        /// Sums one invoice's values for its 76 record. Everything stays zero, and cfop empty, when
        /// the invoice has no items, even if it has ICMS rows. CFOP comes from the first item with
        /// a CFOP above 0, and the rate only from the first ICMS row.
        /// </summary>
        private void CalcularTotais(
            RegistroNF reg,
            out decimal totalNF,
            out decimal totalBC,
            out decimal totalICMS,
            out decimal totalIsentas,
            out decimal totalOutras,
            out decimal aliq,
            out string cfop)
        {
            totalNF = totalBC = totalICMS = totalIsentas = totalOutras = 0m;
            aliq = 0m;
            cfop = "";

            var itens = reg.Itens ?? new System.Collections.Generic.List<Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens>();
            if (itens.Count > 0)
            {
                var itFirst = System.Linq.Enumerable.FirstOrDefault(itens, i =>  i.CFOP > 0);
                if (itFirst != null) cfop = itFirst.CFOP.ToString();
            }

            var itensICMS = reg.ItensICMS ?? new System.Collections.Generic.List<Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Itens_ICMS>();
            if (itensICMS.Count > 0)
                aliq = itensICMS[0].Aliquota;

            if (itens.Count > 0)
            {
                totalNF = System.Linq.Enumerable.Sum(itens, i => i.ValorTotal);

                if (itensICMS.Count > 0)
                {
                    // Base and ICMS add up every ICMS row, including several rows for the same
                    // item.
                    totalBC = System.Linq.Enumerable.Sum(itensICMS, i => i.BaseCalculo);
                    totalICMS = System.Linq.Enumerable.Sum(itensICMS, i => i.Valor);
                }

                // Only the first ICMS row per item id is kept, so an item with several rows is
                // classified by the first one.
                var itensById = System.Linq.Enumerable.ToDictionary(
                    System.Linq.Enumerable.GroupBy(itensICMS, i => i.NFItenID),
                    g => g.Key,
                    g => System.Linq.Enumerable.First(g)
                );

                // acumulador por regra
                decimal somaSemBaseOutros = 0m;

                // Items without an ICMS row add to neither isentas nor outras. For example, item A
                // 100 with CST ISENTA and Outro 5, plus item B 50 with CST OUTROS, give totalNF
                // 150, isentas 100 and outras 50 + 5 = 55.
                foreach (var it in itens)
                {
                    if (itensById.TryGetValue(it.NFItenID, out var itIcms))
                    {
                        if (IsIsentaCst(itIcms.CST))
                        {
                            totalIsentas += it.ValorTotal;
                        }
                        else if (IsOutrasCst(itIcms.CST))
                        {
                            somaSemBaseOutros += it.ValorTotal;
                        }
                    }
                }

                totalOutras =
                    somaSemBaseOutros +
                    System.Linq.Enumerable.Sum(itens, i => i.Outro);
            }


        }

        private static bool IsIsentaCst(SyriVia.Enuns.eTributacaoICMS cst)
        {
            return cst == SyriVia.Enuns.eTributacaoICMS.ISENTA
                || cst == SyriVia.Enuns.eTributacaoICMS.NAOTRIBUTADA;
        }

        private static bool IsOutrasCst(SyriVia.Enuns.eTributacaoICMS cst)
        {
            return cst == SyriVia.Enuns.eTributacaoICMS.DIFERIMENTO
                || cst == SyriVia.Enuns.eTributacaoICMS.OUTROS
                || cst == SyriVia.Enuns.eTributacaoICMS.INDSEMCST;
        }

        private string ObterIE(AcessoDados.NotasFiscais.NFModelo62.NFModelo62_Destinatario dest)
        {
            // A null recipient gives an empty document and IE, which leads to ISENTO at the first
            // check. An empty IE and the words isento or isenta in any case also give ISENTO.
            string doc = dest?.CNPJCPF ?? "";
            string ie = dest?.IE ?? "";

            // Pessoa física (CPF) sempre vai como "ISENTO"
            if (Utils.FiltraNumeros(doc).Length <= 11)
                return Utils.GetString("ISENTO", 14);

            // Se não informou IE ou está vazio
            if (string.IsNullOrWhiteSpace(ie))
                return Utils.GetString("ISENTO", 14);

            string ieUp = ie.ToUpper();

            // Se IE está literalmente como "ISENTO" ou "ISENTA"
            if (ieUp == "ISENTO" || ieUp == "ISENTA")
                return Utils.GetString("ISENTO", 14);

            // Agora pega só os números da IE (com suporte aos "-" e "." convertidos)
            long nums = Utils.FiltraNumeros(ie, 1);
            // ISENTO is written when the numeric value read from the IE is zero, otherwise only
            // the IE's digits, in a 14-wide field.
            return Utils.GetString(nums == 0 ? "ISENTO" : Utils.FiltraNumeros(ie), 14);
        }

        private string BLOCO76(RegistroNF reg)
        {
            try
            {
                CalcularTotais(reg,
                    out decimal totalNF,
                    out decimal totalBC,
                    out decimal totalICMS,
                    out decimal totalIsentas,
                    out decimal totalOutras,
                    out decimal aliq,
                    out string cfop);

                // Both counters move before the line is built, and _linha76 later feeds the first
                // 90 record.
                _linha++;
                _linha76++;

                string Ins = Utils.GetNumeros(reg.Mestre.Serie.ToString(), 2);
                string inscEstDest = ObterIE(reg.Destinatario);
                string cnpjDest = reg.Destinatario?.CNPJCPF ?? "";
                // The company UF is used only when the recipient or its UF is null, so an empty
                // recipient UF is kept as is.
                string ufDest = reg.Destinatario?.UF ?? GetEmpresaString("Uf", "UF", "EstadoUF"); // fallback empresa


                var sb = new StringBuilder(126);
                sb.Append("76");
                sb.Append(Utils.GetNumeros(cnpjDest, 14));
                sb.Append(Utils.GetString(inscEstDest, 14));
                sb.Append(Utils.GetNumeros(reg.Mestre.Modelo.ToString(), 2));
                sb.Append(Ins);
                sb.Append("00"); // SubSerie
                sb.Append(Utils.GetNumeros(reg.Mestre.NumeroNF.ToString(), 10));
                sb.Append(Utils.GetNumeros(cfop, 4));
                sb.Append("1"); // Emissão
                sb.Append(Utils.GetData(reg.Mestre.DataEmissao)); // AAAAMMDD
                sb.Append((ufDest ?? "").ToUpper());
                sb.Append(Utils.GetDecimal(totalNF, 2, 13));      // Valor Total
                sb.Append(Utils.GetDecimal(totalBC, 2, 13));      // BC ICMS
                sb.Append(Utils.GetDecimal(totalICMS, 2, 12));    // ICMS
                sb.Append(Utils.GetDecimal(totalIsentas, 2, 12)); // Isentas/Não tributadas
                sb.Append(Utils.GetDecimal(totalOutras, 2, 12));  // Outras
                sb.Append(Utils.GetNumeros(Utils.GetDecimal(aliq, 2, 2), 2));
                // A null Cancelado is written as N.
                sb.Append(reg.Mestre.Cancelado.GetValueOrDefault() ? "S" : "N");

                return sb.ToString();
            }
            catch (Exception e)
            {
                throw new Exception($"Erro referente ao BLOCO76.<br/>{e.Message}<br/>{e.InnerException}");
            }
        }

        /// <summary>
        /// blocoReferencia is appended as given, "76" or "99" here, followed by the count in an
        /// 8-wide field, 85 blank positions and a final 2.
        /// </summary>
        private string BLOCO90(string blocoReferencia, int blocoQuantidade)
        {
            try
            {
                _linha++;

                var sb = new StringBuilder(126);
                sb.Append("90");

                // CNPJ (14)
                sb.Append(Utils.GetNumeros(
                    GetEmpresaString("Cnpj", "CNPJ", "CNPJCPF"), 14));

                // IE (14)
                sb.Append(Utils.GetNumerosRight(
                    GetEmpresaString("Ie", "IE", "InscricaoEstadual"), 14));

                sb.Append(blocoReferencia);
                sb.Append(Utils.GetNumeros(blocoQuantidade.ToString(), 8));
                sb.Append(Utils.GetNumerosRight("", 85)); // espaços em branco
                sb.Append("2"); // Código de Identificação do arquivo

                return sb.ToString();
            }
            catch (Exception e)
            {
                throw new Exception($"Erro referente ao BLOCO90.<br/>{e.Message}<br/>{e.InnerException}");
            }
        }

        // Resolve propriedade por nome (várias possibilidades), se existir na entidade

        private string GetEmpresaString(params string[] propertyNames)
        {
            // Tries each name in order, ignoring case. A missing property, a null value or a
            // throwing getter moves on to the next name, and "" is returned when no name yields a
            // value. For example, ("Cnpj", "CNPJ", "CNPJCPF") returns the first of these that
            // exists and is not null.
            if (_empresa == null || propertyNames == null || propertyNames.Length == 0) return "";
            var t = _empresa.GetType();
            foreach (var name in propertyNames)
            {
                try
                {
                    var p = t.GetProperty(name, System.Reflection.BindingFlags.IgnoreCase
                                              | System.Reflection.BindingFlags.Public
                                              | System.Reflection.BindingFlags.Instance);
                    if (p == null) continue;
                    var v = p.GetValue(_empresa);
                    if (v == null) continue;
                    return v.ToString();
                }
                catch
                {
                    // ignora e tenta próxima propriedade
                }
            }
            return "";
        }
    }
}
