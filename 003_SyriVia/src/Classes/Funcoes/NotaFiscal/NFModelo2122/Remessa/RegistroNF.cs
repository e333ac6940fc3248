/*
 * Converts one imported Modelo 21/22 note into the three remittance lines: master, cadastro and
 * items. The constructor loads the note's items from the database and builds all three record
 * objects from the note, the issuing company and the municipality list. GetItens must run before
 * GetMestre, because it stores the item start line in the master and the master refuses to render
 * without it. All three getters pick the older or 2017+ layout from the master's emission year.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Collections.Generic;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa
{
    public class RegistroNF
    {
        /// <summary>
        /// Municipality list passed through to the cadastro record.
        /// </summary>
        private List<Classes.AcessoDados.Cadastros.Municipios> _municipios;
        private Empresas _empresa;
        private RegistroMestre _mestre;
        private RegistroCadastro _cadastro;
        private List<RegistroItem> _itens;

        internal RegistroMestre Mestre { get { return _mestre; } }
        internal List<RegistroItem> Itens { get { return _itens; } }
        internal RegistroCadastro Cadastro { get { return _cadastro; } }

        /// <summary>
        /// _municipios and _empresa are set before the builders run, because gerarMestre reads
        /// _empresa and gerarCadastro reads both.
        /// </summary>
        public RegistroNF(NFModelo2122_Importada nota, Empresas empresa, List<Classes.AcessoDados.Cadastros.Municipios> municipios, UsuarioBO usuario)
        {
            var itensNF = new Classes.AcessoBanco.NotasFiscais.NFModelo2122.NFModelo2122_Importada_Itens(usuario);
            var listItens = itensNF.SelectByNotaFiscalID(nota.NotaFiscalID);

            _municipios = municipios;
            _empresa = empresa;

            _mestre = gerarMestre(nota, listItens);
            _cadastro = gerarCadastro(nota);
            _itens = gerarItens(nota, listItens);
        }

        /// <summary>
        /// Sums the note's money fields from its items and fills the master record. Any error is
        /// rethrown with the note ID and number, its message, inner exception, stack trace and
        /// source.
        /// </summary>
        private RegistroMestre gerarMestre(NFModelo2122_Importada nota, List<NFModelo2122_Importada_Itens> itens)
        {
            var registroMestre = new RegistroMestre();

            try
            {
                decimal valorTotal = 0,
                    baseCalculo = 0,
                    valorICMS = 0,
                    valorIsento = 0,
                    valorOutros = 0,
                    descontoTotal = 0;

                var descontoJudicial = false;

                if (itens != null)
                {
                    foreach (var item in itens)
                    {
                        // Items whose classification code text is four characters starting with
                        // "08", or three starting with "8" (801, for example), count only toward
                        // total and other values. Their base, ICMS, exempt value and discount are
                        // ignored.
                        if ((item.CodigoClassificacao.ToString().Length == 4 && item.CodigoClassificacao.ToString().StartsWith("08")) || (item.CodigoClassificacao.ToString().Length == 3 && item.CodigoClassificacao.ToString().StartsWith("8")))
                        {
                            valorTotal += item.QtdeFornecida * item.ValorUnit;
                            valorOutros += item.QtdeFornecida * item.ValorUnit;
                        }
                        else
                        {
                            valorTotal += item.QtdeFornecida * item.ValorUnit;
                            baseCalculo += item.BaseCalculo;
                            // Formatting with "#,##0.#0" and parsing back rounds ICMS to two
                            // decimals, so 12.3456 becomes 12.35. Both steps use the current
                            // culture, so the grouping separator parses back.
                            valorICMS += decimal.Parse(item.ICMS.ToString("#,##0.#0"));
                            valorIsento += item.ServIsento;
                            valorOutros += item.OutrosValores;
                            descontoTotal += item.Desconto;
                        }

                        // An item whose indicator is anything other than the empty string, null
                        // included, marks the whole note with "J".
                        if (!descontoJudicial && item.IndicadorDescontoJudicial != "")
                            descontoJudicial = true;
                    }
                }

                // A series with letters is kept as text, otherwise it is parsed as an integer and
                // formatted to three digits. The same rule is repeated in gerarCadastro and
                // gerarItens and must stay identical in all three places.
                string serie = Utils.contemLetras(nota.Serie) ? Utils.GetString(nota.Serie, 3) : Utils.GetNumeros(int.Parse(nota.Serie), 3);

                // A zero series is written as "00U".
                if (serie == "0" || serie == "000" || serie == "000")
                    serie = "00U";

                DateTime? dTInicial = null;
                DateTime? dtFinal = null;

                // Only SP notes get reading dates: the current reading is the service date and the
                // previous one is a month earlier, for example 15 March and 15 February. Other
                // states leave both null.
                if (_empresa.UF == "SP")
                {
                    dtFinal = nota.DataPrestacao;
                    dTInicial = DateTime.Parse(nota.DataPrestacao.ToString()).AddMonths(-1);
                }

                // The note ID is used as the identification code and NotaFiscalID as the
                // commercial invoice code. The invoice value equals the summed item total.
                registroMestre = new RegistroMestre
                {
                    Cnpj_Cpf = nota.CNPJCPF,
                    IE = nota.IERG,
                    RazaoSocial = nota.RazaoSocial,
                    UF = nota.Estado,
                    ClasseConsumo_TipoAssinante = nota.TipoAssinante.ToString(),
                    Fase_TipoUtilizacao = nota.TipoUtilizacao.ToString(),
                    GrupoTensao = "00",
                    CodigoIdentificacao = nota.ID.ToString(),
                    DataEmissao = DateTime.Parse(nota.DataEmissao.ToString()),
                    AnoMes = DateTime.Parse(nota.DataEmissao.ToString()),
                    Modelo = nota.Modelo.ToString(),
                    Serie = serie,
                    Numero = nota.NumeroNF.ToString(),
                    ValotTotal = valorTotal,
                    BCIcms = baseCalculo,
                    ICMS = valorICMS,
                    Isencoes = valorIsento,
                    Outros = valorOutros,
                    Situacao = (bool.Parse(nota.Cancelado.ToString())) ? "S" : "N",
                    NumeroTerminal = nota.CodigoConsumidor,
                    Telefone = nota.Telefone,
                    TelefoneEmpresa = _empresa.Telefone,
                    NumeroTerminalPrincipal = nota.CodigoConsumidor,
                    TipoCliente = nota.TipoCliente,
                    CnpjEmitente = _empresa.CNPJ,
                    InformacoesAdicionais = nota.Observacao,
                    IndicadorDescontoJudicial = descontoJudicial ? "J" : "",
                    SubclasseConsumo = "00",
                    DataLeituraAnterior = dTInicial,
                    DataLeituraAtual = dtFinal,
                    CodigoFaturaComercial = nota.NotaFiscalID.ToString(),
                    ValotTotalFaturalComercial = valorTotal
                };

                return registroMestre;
            }
            catch (Exception error)
            {
                throw new Exception(string.Format("Registro mestre referente a Nota Fiscal {1} ID {0} não encontrado!<br/>{2}<br/>{3}<br/>{4}<br/>{5}", nota.NotaFiscalID, nota.NumeroNF, error.Message, error.InnerException, error.StackTrace, error.Source));
            }
        }

        /// <summary>
        /// Builds the cadastro record from the note's address and contact data. Errors are rethrown
        /// with the same details as in gerarMestre.
        /// </summary>
        private RegistroCadastro gerarCadastro(NFModelo2122_Importada nota)
        {
            try
            {
                // The street number keeps only the value from GetSubStringLetrasCarac; a number
                // made only of zeros becomes "01".
                string numero = Utils.GetSubStringLetrasCarac(nota.Numero);
                if (!string.IsNullOrEmpty(numero) && numero.Trim('0').Length == 0) numero = "01";

                string serie = Utils.contemLetras(nota.Serie) ? Utils.GetString(nota.Serie, 3) : Utils.GetNumeros(int.Parse(nota.Serie), 3);

                if (serie == "0" || serie == "000" || serie == "000")
                    serie = "00U";

                var registroCadastro = new RegistroCadastro
                {
                    Cnpj_Cpf = nota.CNPJCPF,
                    IE = nota.IERG,
                    RazaoSocial = nota.RazaoSocial,
                    Logradouro = nota.Endereco,
                    Numero = numero,
                    Complemento = nota.Complemento,
                    CEP = nota.CEP,
                    Bairro = nota.Bairro,
                    Municipio = nota.Cidade,
                    UF = nota.Estado,
                    Telefone = nota.Telefone,
                    TelefoneEmpresa = _empresa.Telefone,
                    CodigoIdentificacao = nota.ID.ToString(),
                    NumeroTerminal = nota.CodigoConsumidor,
                    UFHabilitacao = nota.Estado,
                    DataEmissao = DateTime.Parse(nota.DataEmissao.ToString()),
                    Modelo = nota.Modelo,
                    Serie = serie,
                    NumeroNF = nota.NumeroNF.ToString(),
                    CodigoMunicipio = nota.MunicipioCodIBGE,
                    Municipios = _municipios
                };

                return registroCadastro;
            }
            catch (Exception error)
            {
                throw new Exception(string.Format("Registro cadastro referente a Nota Fiscal {1} ID {0} não encontrado!<br/>{2}<br/>{3}<br/>{4}<br/>{5}", nota.NotaFiscalID, nota.NumeroNF, error.Message, error.InnerException, error.StackTrace, error.Source));
            }
        }

        /// <summary>
        /// Returns null when the item list is null. An empty list throws, and the catch then wraps
        /// that message again inside its own.
        /// </summary>
        private List<RegistroItem> gerarItens(NFModelo2122_Importada nota, List<NFModelo2122_Importada_Itens> itensNF)
        {
            try
            {
                if (itensNF == null)
                    return null;

                var listItens = new List<RegistroItem>();

                // Item numbers start at 1 in list order. GetItens renumbers them the same way when
                // writing.
                var itemD = 1;

                foreach (var item in itensNF)
                {
                    var cFOP = nota.CFOP;
                    var total = item.QtdeFornecida * item.ValorUnit;
                    var baseCalculo = item.BaseCalculo;
                    var icms = decimal.Parse(item.ICMS.ToString("#,##0.#0"));
                    var aliquotaICMS = item.AliquotaICMS;
                    var isencao = item.ServIsento;
                    var outros = item.OutrosValores;
                    var desconto = item.Desconto;

                    // For items in the classification group that gerarMestre excludes from ICMS,
                    // the CFOP becomes "0000", base, exempt value, ICMS and rate are zeroed, and
                    // the full value moves to Outros: 2 × 15.00 gives Outros 30.00. The discount
                    // is kept.
                    if ((item.CodigoClassificacao.ToString().Length == 4 && item.CodigoClassificacao.ToString().StartsWith("08")) || (item.CodigoClassificacao.ToString().Length == 3 && item.CodigoClassificacao.ToString().StartsWith("8")))
                    {
                        cFOP = "0000";
                        baseCalculo = 0;
                        isencao = 0;
                        icms = 0;
                        aliquotaICMS = 0;
                        outros = total;
                    }

                    string serie = Utils.contemLetras(nota.Serie) ? Utils.GetString(nota.Serie, 3) : Utils.GetNumeros(int.Parse(nota.Serie), 3);

                    if (serie == "0" || serie == "000" || serie == "000")
                        serie = "00U";

                    listItens.Add(new RegistroItem
                    {
                        Cnpj_Cpf = nota.CNPJCPF,
                        UF = nota.Estado,
                        ClasseConsumo_TipoAssinante = nota.TipoAssinante.ToString(),
                        Fase_TipoUtilizacao = nota.TipoUtilizacao.ToString(),
                        GrupoTensao = "00",
                        DataEmissao = DateTime.Parse(nota.DataEmissao.ToString()),
                        Modelo = nota.Modelo.ToString(),
                        Serie = serie,
                        Numero = nota.NumeroNF.ToString(),
                        CFOP = cFOP,
                        Item = itemD,
                        CodigoServico = item.IDVSCOMSyncNFe.ToString(),
                        DescricaoServico = item.Descricao,
                        Unidade = item.Unidade,
                        QuantidadeContratada = item.QtdeContratada,
                        QuantidadeFornecida = item.QtdeFornecida,
                        CodigoClassificacao = item.CodigoClassificacao.ToString(),
                        Total = total,
                        Desconto = desconto,
                        Acrescimos = 0,
                        BCIcms = baseCalculo,
                        ICMS = icms,
                        Isencoes = isencao,
                        Outros = outros,
                        AliquotaICMS = aliquotaICMS,
                        Situacao = (bool.Parse(nota.Cancelado.ToString())) ? "S" : "N",
                        AnoMes = DateTime.Parse(nota.DataEmissao.ToString()),
                        NumeroContrato = item.NumeroContrato,
                        QuantidadeFaturada = item.QtdeFaturada,
                        TarifaAplicada = item.TarifaAplicada,
                        AliquotaPISPASEP = item.AliquotaPISPASEP,
                        PISPASEP = item.PISPASEP,
                        AliquotaCOFINS = item.AliquotaCOFINS,
                        COFINS = item.COFINS,
                        IndicadorDescontoJudicial = item.IndicadorDescontoJudicial,
                        TipoIsencao = item.TipoIsencao,
                        RazaoSocial = nota.RazaoSocial
                    });
                    itemD++;
                }

                if (listItens.Count > 0)
                    return listItens;
                else
                    throw new Exception(string.Format("Registro itens referente a Nota Fiscal {1} ID {0} não encontrado!", nota.NotaFiscalID, nota.NumeroNF));
            }
            catch (Exception error)
            {
                throw new Exception(string.Format("Registro itens referente a Nota Fiscal {1} ID {0} não encontrado!<br/>{2}<br/>{3}<br/>{4}<br/>{5}", nota.NotaFiscalID, nota.NumeroNF, error.Message, error.InnerException, error.StackTrace, error.Source));
            }
        }

        /// <summary>
        /// Stores linhaInicial as the master's item reference, writes one line per item and
        /// advances linhaInicial by the item count. Starting at 5 with 3 items, the master gets "5"
        /// and the caller gets 8 back for the next note.
        /// </summary>
        public string GetItens(ref int linhaInicial)
        {
            _mestre.ReferenciaItem = (linhaInicial).ToString();

            int itemPos = 1;
            var sbItens = new StringBuilder();
            foreach (var item in _itens)
            {
                item.Item = itemPos;
                // The layout follows the master's emission year, not the item's own date.
                if (Mestre.DataEmissao.Year < 2017)
                    sbItens.AppendLine(item.ToString());
                else
                    sbItens.AppendLine(item.V2ToString());

                itemPos++;
                linhaInicial += 1;
            }
            return sbItens.ToString();
        }

        /// <summary>
        /// Requires GetItens to have run first, because ReferenciaItem is set there.
        /// </summary>
        public string GetMestre()
        {
            if (string.IsNullOrEmpty(_mestre.ReferenciaItem))
                throw new Exception("Número da linha inicial dos itens não fornecida!");

            if (Mestre.DataEmissao.Year < 2017)
                return _mestre.ToString();
            else
                return _mestre.V2ToString();
        }

        /// <summary>
        /// Uses the same year rule. It does not depend on GetItens.
        /// </summary>
        public string GetCadastro()
        {
            if (Mestre.DataEmissao.Year < 2017)
                return _cadastro.ToString();
            else
                return _cadastro.V2ToString();
        }
    }
}
