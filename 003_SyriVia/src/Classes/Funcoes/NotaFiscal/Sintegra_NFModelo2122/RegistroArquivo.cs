/*
 * Builds a fixed-width Sintegra text file for one month. GerarArquivo writes a type 10 and a type
 * 11 company header, then one type 76 line for each RegistroNF, then two type 90 totals lines.
 * Each BLOCO method formats one line from the company, the note and its items. Each one also
 * raises shared line counters that BLOCO90 writes as totals, so lines must be produced in file
 * order on one instance. Mes and Ano must be set before generating, because every block builds a
 * date from them.
 */
using System;
using System.Text;
using System.Collections.Generic;

using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo2122
{
    public class RegistroArquivo
    {
        /// <summary>
        /// Holds 1 when the status passed in is exactly "Normal" and 2 for any other text,
        /// including null or "normal" in lowercase. BLOCO10 writes it as its last character.
        /// </summary>
        private int _Finalidade;
        
        private int _Mes;
        public int Mes { get { return _Mes; } set { _Mes = value; } }
        
        private int _Ano;
        public int Ano { get { return _Ano; } set { _Ano = value; } }
        
        private string _NomeResponsavel;
        public string NomeResponsavel { get { return _NomeResponsavel; } set { _NomeResponsavel = value; } }

        private List<RegistroNF> _notas;
        private Empresas _empresa;

        /// <summary>
        /// _linha counts every record built, _linha76 counts only type 76 records and _linha50
        /// counts only BLOCO50 calls. They are never reset, so totals keep growing across calls on
        /// the same instance.
        /// </summary>
        private int _linha;
        private int _linha50;
        private int _linha76;

        public RegistroArquivo(List<RegistroNF> notas, Empresas empresa, string status)
        {
            _notas = notas; _empresa = empresa;
            _Finalidade = (status == "Normal")? 1 : 2;
        }

        public string GerarArquivo()
        {
            StringBuilder texto = new StringBuilder(126);

            texto.AppendLine(BLOCO10());
            texto.AppendLine(BLOCO11());

            foreach (var nota in _notas)
            {
                texto.AppendLine(BLOCO76(nota.Mestre, nota.Itens));
            }

            // The count argument is evaluated before BLOCO90 runs, so it is the number of 76 lines
            // alone.
            texto.AppendLine(BLOCO90("76", _linha76));
            // The + 1 includes this last line itself. With two notes, _linha is 5 here (10, 11,
            // two 76 lines and the first 90 line), so the line writes 6.
            texto.AppendLine(BLOCO90("99", _linha + 1));

            return texto.ToString();
        }

        public string BLOCO10()
        {
            try
            {
                // A Mes outside 1..12, including the default 0, makes the DateTime constructor
                // throw. The error then surfaces as the BLOCO10 error.
                DateTime PeriodoIni = new DateTime(_Ano, _Mes, 1);
                // Gives the last day of the month: for month 4, the first of month 5 minus one day
                // gives day 30.
                DateTime PeriodoFin = new DateTime(_Ano, _Mes, 1).AddMonths(1).AddDays(-1);

                // Uses Telefone when it has any text, and otherwise Celular, even if Celular is
                // also empty.
                string telefone = (!string.IsNullOrEmpty(_empresa.Telefone)) ? _empresa.Telefone : _empresa.Celular;

                _linha++;

                StringBuilder destino = new StringBuilder(126);

                destino.Append("10");
                destino.Append(Utils.GetNumeros(_empresa.CNPJ, 14));
                destino.Append(Utils.GetNumerosRight(_empresa.IE, 14));
                destino.Append(Utils.GetString(_empresa.RazaoSocial.Replace("-", " "), 35));
                destino.Append(Utils.GetString(_empresa.NomeMunicipio, 30));
                destino.Append(_empresa.UF.ToUpper());
                destino.Append(Utils.GetNumeros(telefone, 10));
                destino.Append(Utils.GetData(PeriodoIni));
                destino.Append(Utils.GetData(PeriodoFin));
                destino.Append("3");
                destino.Append("3");
                destino.Append(_Finalidade.ToString());

                return destino.ToString();
            }
            catch (Exception ex)
            {
                // The new exception carries the block name plus the original message and inner
                // exception as text joined with HTML breaks. The original exception object is not
                // attached as InnerException.
                throw new Exception($"Erro referente ao BLOCO10.<br/>{ ex.Message}<br/>{ ex.InnerException}");
            }
        }

        public string BLOCO11()
        {
            try
            {
                string telefone = (!string.IsNullOrEmpty(_empresa.Telefone)) ? _empresa.Telefone : _empresa.Celular;

                _linha++;

                StringBuilder destino = new StringBuilder(126);

                destino.Append("11");
                destino.Append(Utils.GetString(_empresa.Logradouro, 34));
                // A number made only of zeros becomes "01". For example "0" gives "01" and "100"
                // stays "100".
                string numero = Utils.GetSubStringLetrasCarac(_empresa.Numero);
                destino.Append(Utils.GetNumeros((numero.Length > 0 && numero.Trim('0').Length == 0) ? "01" : numero, 5));
                destino.Append(Utils.GetString(_empresa.Complemento, 22));
                destino.Append(Utils.GetString(_empresa.Bairro, 15));
                destino.Append(Utils.GetNumeros(_empresa.CEP, 8));
                destino.Append(Utils.GetString(_NomeResponsavel, 28));
                destino.Append(Utils.GetNumeros(telefone, 12));

                return destino.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro referente ao BLOCO11.<br/>{ ex.Message}<br/>{ ex.InnerException}");
            }
        }

        /// <summary>
        /// Builds a type 50 line from one note. Its money fields come from the items, not from
        /// totals stored on the note.
        /// </summary>
        public string BLOCO50(NFModelo2122_Importada Nota, List<NFModelo2122_Importada_Itens> Itens)
        {
            try
            {
                Decimal ValorTotal = 0, BaseICMS = 0, ValorICMS = 0, OutrosImpostos = 0, ServicoIsento = 0;

                foreach (var item in Itens)
                {
                    // The total is recomputed as unit price times quantity for each item. For
                    // example, 10.00 × 3 plus 5.50 × 2 gives 41.00. The other four totals are
                    // plain sums.
                    ValorTotal += item.ValorUnit * item.QtdeFornecida;
                    BaseICMS += item.BaseCalculo;
                    ValorICMS += item.ICMS;
                    ServicoIsento += item.ServIsento;
                    OutrosImpostos += item.OutrosValores;
                }

                // The rate comes from the first item only. An empty item list throws here, and the
                // failure is reported as this block's error.
                var AliquotaICMS = Itens[0].AliquotaICMS;

                DateTime PeriodoIni = new DateTime(_Ano, _Mes, 1);
                DateTime PeriodoFin = new DateTime(_Ano, _Mes, 1).AddMonths(1).AddDays(-1);

                // A CNPJCPF with 11 or fewer digits counts as a person, so it gets "ISENTO". An
                // IERG of "ISENTO" or "ISENTA" in any case also gets "ISENTO". Otherwise the IERG
                // digits are written, unless the two-argument FiltraNumeros of IERG returns 0,
                // which again gives "ISENTO".
                string IEFornecedor = (Utils.FiltraNumeros(Nota.CNPJCPF).Length <= 11) ? Utils.GetString("ISENTO", 14)
                    : (Nota.IERG.ToUpper() == "ISENTO" || Nota.IERG.ToUpper() == "ISENTA") ? Utils.GetString("ISENTO", 14) :
                        Utils.GetString((Utils.FiltraNumeros(Nota.IERG, 1) == 0) ? "ISENTO" : Utils.FiltraNumeros(Nota.IERG), 14);

                _linha++;
                _linha50++;

                StringBuilder texto = new StringBuilder(126);

                texto.Append("50");
                texto.Append(Utils.GetNumeros(Nota.CNPJCPF, 14));
                texto.Append(Utils.GetString(IEFornecedor, 14));
                texto.Append(Utils.GetData(Nota.DataEmissao));
                texto.Append(Nota.Estado.ToUpper());
                texto.Append(Utils.GetNumeros(Nota.Modelo, 2));
                texto.Append(Nota.Serie);
                // NumeroNF.Value, and Cancelado.Value below, throw when those nullable fields are
                // null.
                texto.Append(Utils.GetNumeros(Nota.NumeroNF.Value, 6));
                texto.Append(Utils.GetNumeros(Nota.CFOP, 4));
                texto.Append("P");
                texto.Append(Utils.GetDecimal(ValorTotal, 2, 13));
                texto.Append(Utils.GetDecimal(BaseICMS, 2, 13));
                texto.Append(Utils.GetDecimal(ValorICMS, 2, 13));
                texto.Append(Utils.GetDecimal(ServicoIsento, 2, 13));
                texto.Append(Utils.GetDecimal(OutrosImpostos, 2, 13));
                texto.Append(Utils.GetDecimal(AliquotaICMS, 2, 4));
                texto.Append(Nota.Cancelado.Value ? "S" : "N");

                return texto.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro referente ao BLOCO50.<br/>{ ex.Message}<br/>{ ex.InnerException}");
            }
        }

        /// <summary>
        /// Builds the type 76 line that GerarArquivo writes once per note. It uses the same item
        /// sums and the same first-item rate as BLOCO50, with narrower fields for ICMS, exempt and
        /// other values.
        /// </summary>
        public string BLOCO76(NFModelo2122_Importada Nota, List<NFModelo2122_Importada_Itens> Itens)
        {
            try
            {
                Decimal ValorTotal = 0, BaseICMS = 0, ValorICMS = 0, OutrosImpostos = 0, ServicoIsento = 0;

                foreach (var item in Itens)
                {
                    ValorTotal += item.ValorUnit * item.QtdeFornecida;
                    BaseICMS += item.BaseCalculo;
                    ValorICMS += item.ICMS;
                    ServicoIsento += item.ServIsento;
                    OutrosImpostos += item.OutrosValores;
                }

                var AliquotaICMS = Itens[0].AliquotaICMS;

                DateTime PeriodoIni = new DateTime(_Ano, _Mes, 1);
                DateTime PeriodoFin = new DateTime(_Ano, _Mes, 1).AddMonths(1).AddDays(-1);

                // A series containing letters is written as text. Otherwise it must parse as an
                // int, or int.Parse throws and the note fails as a BLOCO76 error.
                string Serie = (Utils.contemLetras(Nota.Serie)) ? Utils.GetString(Nota.Serie, 2) : Utils.GetNumeros(int.Parse(Nota.Serie), 2);

                // Applies the same supplier IE rule as BLOCO50.
                string IEFornecedor = (Utils.FiltraNumeros(Nota.CNPJCPF).Length <= 11) ? Utils.GetString("ISENTO", 14)
                    : (Nota.IERG.ToUpper() == "ISENTO" || Nota.IERG.ToUpper() == "ISENTA") ? Utils.GetString("ISENTO", 14) :
                        Utils.GetString((Utils.FiltraNumeros(Nota.IERG, 1) == 0) ? "ISENTO" : Utils.FiltraNumeros(Nota.IERG), 14);

                _linha++;
                _linha76++;

                StringBuilder texto = new StringBuilder(126);

                texto.Append("76");
                texto.Append(Utils.GetNumeros(Nota.CNPJCPF, 14));
                texto.Append(Utils.GetString(IEFornecedor, 14));
                texto.Append(Utils.GetNumeros(Nota.Modelo, 2));
                texto.Append(Serie);
                texto.Append("00");
                texto.Append(Utils.GetNumeros(Nota.NumeroNF.Value, 10));
                texto.Append(Utils.GetNumeros(Nota.CFOP, 4));
                texto.Append("1");
                texto.Append(Utils.GetData(Nota.DataEmissao));
                texto.Append(Nota.Estado.ToUpper());
                texto.Append(Utils.GetDecimal(ValorTotal, 2, 13));
                texto.Append(Utils.GetDecimal(BaseICMS, 2, 13));
                texto.Append(Utils.GetDecimal(ValorICMS, 2, 12));
                texto.Append(Utils.GetDecimal(ServicoIsento, 2, 12));
                texto.Append(Utils.GetDecimal(OutrosImpostos, 2, 12));
                texto.Append(Utils.GetNumeros(Utils.GetDecimal(AliquotaICMS, 2, 2), 2));
                texto.Append(Nota.Cancelado.Value ? "S" : "N");

                return texto.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro referente ao BLOCO76.<br/>{ ex.Message}<br/>{ ex.InnerException}");
            }
        }

        /// <summary>
        /// Writes a totals line with the company identifiers, the record type being totalled and
        /// its count in 8 digits. GerarArquivo passes "76" with the count of 76 lines, and "99"
        /// with the full line count.
        /// </summary>
        public string BLOCO90(string BlocoReferencia, Int32 BlocoQuantidade)
        {
            try
            {
                DateTime PeriodoIni = new DateTime(_Ano, _Mes, 1);
                DateTime PeriodoFin = new DateTime(_Ano, _Mes, 1).AddMonths(1).AddDays(-1);

                _linha++;

                StringBuilder destino = new StringBuilder(126);

                destino.Append("90");                           //TIPO
                destino.Append(Utils.GetNumeros(_empresa.CNPJ, 14));
                destino.Append(Utils.GetNumerosRight(_empresa.IE, 14));
                destino.Append(BlocoReferencia);
                destino.Append(Utils.GetNumeros(BlocoQuantidade, 8));
                // Fills the rest of the line with 85 characters of padding before the final digit.
                destino.Append(Utils.GetNumerosRight("", 85));
                destino.Append("2");                            //FINALIDADE

                return destino.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception($"Erro referente ao BLOCO90.<br/>{ ex.Message}<br/>{ ex.InnerException}");
            }
        }
    }
}
