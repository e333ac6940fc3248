/*
 * Writes a service note header and its item rows to the database, either as a whole new note
 * (Inserir) or as one extra item on an existing note (InserirItem). Inserir loads the customer and
 * the operation-nature record and merges the configured default texts. It inserts the header once,
 * then inserts each item, and deletes everything if an item insert fails. Both paths compute, per
 * item, the ICMS base, exempt and other amounts, ICMS, PIS/PASEP and COFINS, plus approximate
 * federal, state and municipal tax values. SetTributos sums those approximate values in
 * List_TotTrib, and SetObsTributos turns the sums into observation lines written back to the note.
 */
using SyriVia.Classes.AcessoBanco.Cadastros;
using DbNF2122 = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using SyriVia.BusinessObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal
{
    public class Inserir_NFModelo2122
    {
        #region _properties
        private UsuarioBO _usuario;
        /// <summary>
        /// Header input read only by Inserir; the second constructor does not set it.
        /// </summary>
        private NFModelo2122_Insert _nota;
        /// <summary>
        /// Item inputs: Inserir walks all of them, while the second constructor keeps only the last
        /// entry's values.
        /// </summary>
        private List<NFModelo2122_Insert_Itens> _itens;
        /// <summary>
        /// Default texts, series and numbering options. InserirItem accepts null here, but Inserir
        /// reads it directly.
        /// </summary>
        private ConfiguracoesNF2122 _config;

        /// <summary>
        /// Database ID of the note. Inserir sets it after each header insert attempt; the second
        /// constructor receives it as the note that InserirItem adds to.
        /// </summary>
        private Int64 notaFiscalID;
        private Int32 numeronf;

        /// <summary>
        /// Running totals of approximate tax per kind and rate, filled item by item by SetTributos
        /// and read by SetObsTributos. Each entry's _index equals its list position because entries
        /// are only ever appended.
        /// </summary>
        List<TributosAprox> List_TotTrib;

        #endregion

        #region Properties
        public Int64 NotaFiscalID
        {
            get { return notaFiscalID; }
            set { notaFiscalID = value; }
        }

        public Int32 NumeroNF
        {
            get { return numeronf; }
            set { numeronf = value; }
        }
        #endregion

        #region _construtor
        /// <summary>
        /// Sets up a full-note insertion; the tax totals start empty for this instance.
        /// </summary>
        public Inserir_NFModelo2122(UsuarioBO usuario, NFModelo2122_Insert nota, List<NFModelo2122_Insert_Itens> itens, ConfiguracoesNF2122 config)
        {
            this._usuario = usuario;
            this._nota = nota;
            this._itens = itens;
            this._config = config;
            List_TotTrib = new List<TributosAprox>();
        }
        #endregion

        #region _Inserir
        /// <summary>
        /// Returns true only if the header was inserted and no item insert failed. On the first
        /// failing item insert it deletes the note's items and the header and returns false. With
        /// an empty item list nothing is inserted and the result is false.
        /// </summary>
        public Boolean Inserir()
        {
            var nota = new DbNF2122.NFModelo2122_Importada(_usuario);
            var notaItens = new DbNF2122.NFModelo2122_Importada_Itens(_usuario);
            var pessoaone = new Pessoas(_usuario);
            var pessoa = pessoaone.SelectByID(_nota.PessoaID);
            var natOp = new NaturezaOperecao(_usuario);
            var natOpSelect = natOp.SelectByID(_nota.NaturezaID);

            // Joins the note's text and the configured default with CRLF, note text first. If the
            // default is empty, the note's text is used alone; if only the note's text is empty,
            // the default is used alone. Example: note "A" and default "B" give "A\r\nB".
            var observacao = _config.ObservacaoPadrao != "" ? _nota.Observacao != "" ?
                  _nota.Observacao + "\r\n" + _config.ObservacaoPadrao : _config.ObservacaoPadrao : _nota.Observacao;

            // Applies the same merge rule as the observation to the service description text.
            var discricao = _config.DiscriminacaoServicosPadraoTexto != "" ? _nota.DiscriminacaoServicosNF21 != "" ?
                  _nota.DiscriminacaoServicosNF21 + "\r\n" + _config.DiscriminacaoServicosPadraoTexto : _config.DiscriminacaoServicosPadraoTexto : _nota.DiscriminacaoServicosNF21;

            var _sNota = new NFModelo2122_Importada();
            _sNota.EmpresaID = _nota.EmpresaID;
            _sNota.DataEmissao = _nota.DataEmissao;
            _sNota.DataPrestacao = _nota.DataPrestacao;
            _sNota.DataPrestacaoFinal = _nota.DataPrestacaoFinal;
            _sNota.Observacao = observacao;
            _sNota.DiscriminacaoServicosNF21 = discricao;
            _sNota.DataCadastro = _nota.DataCadastro;
            _sNota.Serie = _config.Serie;
            _sNota.CFOP = natOpSelect.Codigo;
            _sNota.CodigoConsumidor = Utils.GetNumeros(pessoa.PessoaID.ToString(), 11);

            // Utiliza do codigo para campos obrigatorios
            _sNota.ID = (long)_nota.PessoaID;
            _sNota.IDVSCOMSyncNFe = (long)_nota.PessoaID;
            _sNota.DiaVencimento = "";

            _sNota.RazaoSocial = pessoa.RazaoSocial;
            _sNota.Endereco = pessoa.Logradouro;
            _sNota.Numero = Utils.TiraEspacosInicialFinal(pessoa.Numero);
            _sNota.Complemento = pessoa.Complemento;
            _sNota.Bairro = pessoa.Bairro;
            _sNota.Cidade = pessoa.Municipio;
            _sNota.Estado = pessoa.UF;
            _sNota.CEP = pessoa.CEP;
            _sNota.CNPJCPF = pessoa.CNPJCPF;
            // A null or empty IERG is stored as "Isento".
            _sNota.IERG = string.IsNullOrEmpty(pessoa.IERG) ? "Isento" : pessoa.IERG;
            _sNota.Email = pessoa.Email;
            // Celular is used when Telefone is null or empty.
            _sNota.Telefone = !string.IsNullOrEmpty(pessoa.Telefone) ? pessoa.Telefone : pessoa.Celular;
            _sNota.TipoCliente = pessoa.TipoCliente;
            _sNota.MunicipioCodIBGE = pessoa.MunicipioCodIBGE;

            var _item = new ServicosModelo2122(_usuario);
            var _itemClas = new ClassificacaoModelo21(_usuario);

            // Becomes true once the header insert succeeds. Until then, each loop pass retries the
            // header insert with the current item's Modelo, TipoAssinante and TipoUtilizacao, so
            // the header takes these values from the item whose pass inserted it.
            Boolean apo = false;
            foreach (var i in _itens)
            {
                var item = _item.SelectByID(i.ServicoID);
                var itemClas = _itemClas.SelectByID(item.ClassificacaoModelo2122);

                if (!apo)
                {
                    _sNota.Modelo = item.Modelo.ToString();
                    _sNota.TipoAssinante = item.TipoAssinante;
                    _sNota.TipoUtilizacao = item.TipoUtilizacao;
                    // Passes the numbering options from the configuration to the header insert.
                    // The generated ID is then read from nota._NotaFiscalID and copied to the
                    // header object and to NotaFiscalID.
                    apo = nota.Insert(_sNota, false, ZerarNumeroNF2122Mes: _config.ZerarNumeroMes, NumeroIncialNF21: _config.NumeroIncial, ZerarNumeroNF21Serie: _config.ZerarNumeroSerie).Success;
                    _sNota.NotaFiscalID = nota._NotaFiscalID;
                    notaFiscalID = nota._NotaFiscalID;
                }

                // Items are written only after the header exists, so items met while the header
                // insert keeps failing are skipped.
                if (apo)
                {
                    var _sNotaItem = new NFModelo2122_Importada_Itens();
                    _sNotaItem.NotaFiscalID = _sNota.NotaFiscalID;
                    _sNotaItem.ID = item.ServicoID;
                    _sNotaItem.IDVSCOMSyncNFe = item.ServicoID;
                    _sNotaItem.Descricao = item.Descricao;
                    _sNotaItem.CST = item.CST;
                    _sNotaItem.ValorUnit = i.ValorUnit;
                    _sNotaItem.QtdeContratada = i.Qtde;
                    _sNotaItem.QtdeFornecida = i.Qtde;
                    _sNotaItem.Desconto = i.Desconto;
                    // Every derived value below starts from ValorUnit times Qtde; Desconto is only
                    // copied. Example: ValorUnit 10 and Qtde 3 give 30, and a federal rate of
                    // 13.45 gives an approximate federal value of 30 × 0.1345 = 4.035, stored
                    // unrounded.
                    var valorTotal = i.ValorUnit * i.Qtde;
                    _sNotaItem.ReducaoBC = item.ReducaoBC;
                    _sNotaItem.Unidade = item.Unidade;
                    _sNotaItem.AliquotaICMS = item.AliquotaICMS;
                    _sNotaItem.OutrosValores = Decimal.Zero;
                    _sNotaItem.AliqValorAproxTribFederais = item.AliqValorAproxTribFederais;
                    _sNotaItem.ValorAproxTribFederais = valorTotal * (item.AliqValorAproxTribFederais / 100);
                    _sNotaItem.AliqValorAproxTribEstaduais = item.AliqValorAproxTribEstaduais;
                    _sNotaItem.ValorAproxTribEstaduais = valorTotal * (item.AliqValorAproxTribEstaduais / 100);
                    _sNotaItem.AliqValorAproxTribMunicipais = item.AliqValorAproxTribMunicipais;
                    _sNotaItem.ValorAproxTribMunicipais = valorTotal * (item.AliqValorAproxTribMunicipais / 100);
                    // Classificação
                    _sNotaItem.CodigoClassificacao = (int)itemClas.Codigo;
                    // Tipo Assinente
                    _sNotaItem.GrupoSiciBanda = item.GrupoSiciBanda;
                    _sNotaItem.QtdeSiciBanda = item.QtdeSiciBanda;
                    _sNotaItem.GrupoSiciTecnologia = item.GrupoSiciTecnologia;
                    _sNotaItem.QtdeSiciBandaDedicada = item.QtdeSiciBandaDedicada;
                    _sNotaItem.NumeroContrato = item.NumeroContrato;
                    _sNotaItem.QtdeFaturada = item.QtdeFaturada;
                    _sNotaItem.TarifaAplicada = item.TarifaAplicada;

                    _sNotaItem.AliquotaPISPASEP = item.AliquotaPISPASEP;
                    _sNotaItem.AliquotaCOFINS = item.AliquotaCOFINS;

                    // Utilização
                    _sNotaItem.TipoIsencao = item.TipoIsencao;
                    _sNotaItem.IndicadorDescontoJudicial = item.IndicadorDescontoJudicial;
                    _sNotaItem.GrupoDiciTipoProduto = item.GrupoDiciTipoProduto;
                    _sNotaItem.GrupoDiciMeioAcesso = item.GrupoDiciMeioAcesso;
                    _sNotaItem.GrupoDiciTipoAtendimento = item.GrupoDiciTipoAtendimento;
                    _sNotaItem.GrupoDiciTipoTecnologia = item.GrupoDiciTipoTecnologia;

                    // IncideBaseCalculoOrServIsento decides where the rounded total goes: codes 1
                    // and 3 make it the taxable base, 0 makes it exempt, and 2 puts it in other
                    // values. For any other code, no branch sets BaseCalculo or ServIsento, and
                    // OutrosValores stays zero.
                    if (item.IncideBaseCalculoOrServIsento == 1 || item.IncideBaseCalculoOrServIsento == 3)
                    {
                        _sNotaItem.BaseCalculo = Math.Round(valorTotal, 2);
                        _sNotaItem.ServIsento = 0;
                    }
                    else if (item.IncideBaseCalculoOrServIsento == 0)
                    {
                        _sNotaItem.BaseCalculo = 0;
                        _sNotaItem.ServIsento = Math.Round(valorTotal, 2);
                    }
                    else if (item.IncideBaseCalculoOrServIsento == 2)
                    {
                        _sNotaItem.BaseCalculo = 0;
                        _sNotaItem.ServIsento = 0;
                        _sNotaItem.OutrosValores = Math.Round(valorTotal, 2);
                    }

                    // A positive ReducaoBC percentage reduces only a taxable base and moves the
                    // difference to ServIsento. Example: a total of 30 with ReducaoBC 20 gives a
                    // base of 24 and an exempt amount of 6.
                    if (item.ReducaoBC > 0)
                    {
                        if (item.IncideBaseCalculoOrServIsento == 1 || item.IncideBaseCalculoOrServIsento == 3)
                        {
                            _sNotaItem.BaseCalculo = Math.Round(_sNotaItem.BaseCalculo - (_sNotaItem.BaseCalculo * (_sNotaItem.ReducaoBC / 100)), 2);
                            _sNotaItem.ServIsento = Math.Round(valorTotal - _sNotaItem.BaseCalculo, 2);
                        }
                    }


                    // ICMS is the base times the rate, rounded to two places; a base of 24 at 18%
                    // gives 4.32.
                    _sNotaItem.ICMS = Math.Round(_sNotaItem.BaseCalculo * (_sNotaItem.AliquotaICMS / 100), 2);

                    // Como ainda não esta definido na classe o campo referente a BasaCalculo para PIS e COFINS o mesmo recebe o valto total, tendo que ser modificado depois alterando a if para verificar se esta setado ou não na roa GS
                    _sNotaItem.BaseCalculoPISPASEP = valorTotal;

                    // With this option the PIS/COFINS base excludes the ICMS just computed, so
                    // ICMS has to be calculated first. Example: 30 − 4.32 = 25.68 instead of 30,
                    // so COFINS at 3% becomes 0.77 instead of 0.90.
                    if (_config.BasePISCOFINSSemICMS)
                    {
                        _sNotaItem.BaseCalculoPISPASEP = valorTotal - _sNotaItem.ICMS;
                    }

                    _sNotaItem.PISPASEP = Math.Round(_sNotaItem.BaseCalculoPISPASEP * (_sNotaItem.AliquotaPISPASEP / 100), 2);
                    _sNotaItem.COFINS = Math.Round(_sNotaItem.BaseCalculoPISPASEP * (_sNotaItem.AliquotaCOFINS / 100), 2);

                    // On the first failed item insert, the items already written and the header
                    // are deleted and the method returns at once, so SetObsTributos is never
                    // reached.
                    var insNotaItem = notaItens.Insert(_sNotaItem);
                    if (!insNotaItem.Success)
                    {
                        notaItens.DeleteByNotaFiscalID(_sNota.NotaFiscalID);
                        nota.Delete(_sNota.NotaFiscalID);
                        return false;
                    }
                    // Only items that were inserted successfully count toward the approximate-tax
                    // totals.
                    SetTributos(_sNotaItem);
                }
            }
            // Runs after the loop so the observation covers all items; when there are no totals,
            // it writes nothing.
            SetObsTributos(_sNota.NotaFiscalID, nota);
            if (apo) return true;
            return false;
        }
        #endregion

        #region _construtorSPLT
        /// <summary>
        /// Sets up the addition of one item to the existing note NotafiscalID. The support login,
        /// support user and NotasAntigas are passed through to the item insert.
        /// </summary>
        public Inserir_NFModelo2122(Int64 NotafiscalID, List<NFModelo2122_Insert_Itens> itens, ConfiguracoesNF2122 config, String LoginSuporte, int UsuarioSuporte, UsuarioBO usuario, String NotasAntigas = "")
        {
            _itens = itens;
            // Each pass overwrites the item fields, so only the last entry of itens is kept; an
            // empty list leaves them at zero.
            foreach (var _item in _itens)
            {
                this.servicoID = _item.ServicoID;
                this.qtde = _item.Qtde;
                this.valorUnit = _item.ValorUnit;
                this.desconto = _item.Desconto;
            }
            this.notaFiscalID = NotafiscalID;
            this._config = config;
            List_TotTrib = new List<TributosAprox>(); ;
            this.loginSuporte = LoginSuporte;
            this.usuarioSuporte = UsuarioSuporte;
            this._usuario = usuario;
            this.notasAntigas = NotasAntigas;
        }
        #endregion

        #region _Campos_atualiza
        private Int64 servicoID;
        public Int64 ServicoID
        {
            get { return servicoID; }
            set { servicoID = value; }
        }

        private decimal valorUnit;
        public decimal ValorUnit
        {
            get { return valorUnit; }
            set { valorUnit = value; }
        }

        private decimal qtde;
        public decimal Qtde
        {
            get { return qtde; }
            set { qtde = value; }
        }


        private decimal desconto;
        public decimal Desconto
        {
            get { return desconto; }
            set { desconto = value; }
        }


        private Int32 cadastroID;
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private String loginSuporte;
        public String LoginSuporte
        {
            get { return loginSuporte; }
            set { loginSuporte = value; }
        }

        private Int32 usuarioSuporte;
        public Int32 UsuarioSuporte
        {
            get { return usuarioSuporte; }
            set { usuarioSuporte = value; }
        }
        private String notasAntigas;
        #endregion

        #region _InserirItem
        /// <summary>
        /// Inserts one item built from ServicoID, Qtde, ValorUnit and Desconto into note
        /// NotaFiscalID, using the same tax calculation as Inserir. SetTributos and SetObsTributos
        /// run whatever the insert result; the return value reports only the item insert. The
        /// totals cover only items added through this instance.
        /// </summary>
        public Boolean InserirItem()
        {
            var nota = new DbNF2122.NFModelo2122_Importada(_usuario);
            var notaItens = new DbNF2122.NFModelo2122_Importada_Itens(_usuario);

            var _item = new ServicosModelo2122(_usuario);
            var item = _item.SelectByID(this.ServicoID);

            var _itemClas = new ClassificacaoModelo21(_usuario);
            var itemClas = _itemClas.SelectByID(item.ClassificacaoModelo2122);

            var _sNotaItem = new NFModelo2122_Importada_Itens();
            _sNotaItem.NotaFiscalID = this.NotaFiscalID;
            _sNotaItem.ID = item.ServicoID;
            _sNotaItem.IDVSCOMSyncNFe = item.ServicoID;
            _sNotaItem.Descricao = item.Descricao;
            _sNotaItem.CST = item.CST;
            _sNotaItem.ValorUnit = ValorUnit;
            _sNotaItem.QtdeContratada = Qtde;
            _sNotaItem.QtdeFornecida = Qtde;
            _sNotaItem.Desconto = Desconto;
            var valorTotal = ValorUnit * Qtde;
            _sNotaItem.ReducaoBC = item.ReducaoBC;
            _sNotaItem.Unidade = item.Unidade;
            _sNotaItem.AliquotaICMS = item.AliquotaICMS;
            _sNotaItem.OutrosValores = Decimal.Zero;
            _sNotaItem.AliqValorAproxTribFederais = item.AliqValorAproxTribFederais;
            _sNotaItem.ValorAproxTribFederais = valorTotal * (item.AliqValorAproxTribFederais / 100);
            _sNotaItem.AliqValorAproxTribEstaduais = item.AliqValorAproxTribEstaduais;
            _sNotaItem.ValorAproxTribEstaduais = valorTotal * (item.AliqValorAproxTribEstaduais / 100);
            _sNotaItem.AliqValorAproxTribMunicipais = item.AliqValorAproxTribMunicipais;
            _sNotaItem.ValorAproxTribMunicipais = valorTotal * (item.AliqValorAproxTribMunicipais / 100);
            // Classificação
            _sNotaItem.CodigoClassificacao = (int)itemClas.Codigo;
            // Tipo Assinente
            _sNotaItem.GrupoSiciBanda = item.GrupoSiciBanda;
            _sNotaItem.QtdeSiciBanda = item.QtdeSiciBanda;
            _sNotaItem.GrupoSiciTecnologia = item.GrupoSiciTecnologia;
            _sNotaItem.QtdeSiciBandaDedicada = item.QtdeSiciBandaDedicada;
            _sNotaItem.NumeroContrato = item.NumeroContrato;
            _sNotaItem.QtdeFaturada = item.QtdeFaturada;
            _sNotaItem.TarifaAplicada = item.TarifaAplicada;

            _sNotaItem.AliquotaPISPASEP = item.AliquotaPISPASEP;
            _sNotaItem.AliquotaCOFINS = item.AliquotaCOFINS;

            // Utilização
            _sNotaItem.TipoIsencao = item.TipoIsencao;
            _sNotaItem.IndicadorDescontoJudicial = item.IndicadorDescontoJudicial;
            _sNotaItem.GrupoDiciTipoProduto = item.GrupoDiciTipoProduto;
            _sNotaItem.GrupoDiciMeioAcesso = item.GrupoDiciMeioAcesso;
            _sNotaItem.GrupoDiciTipoAtendimento = item.GrupoDiciTipoAtendimento;
            _sNotaItem.GrupoDiciTipoTecnologia = item.GrupoDiciTipoTecnologia;

            if (item.IncideBaseCalculoOrServIsento == 1 || item.IncideBaseCalculoOrServIsento == 3)
            {
                _sNotaItem.BaseCalculo = Math.Round(valorTotal, 2);
                _sNotaItem.ServIsento = 0;
            }
            else if (item.IncideBaseCalculoOrServIsento == 0)
            {
                _sNotaItem.BaseCalculo = 0;
                _sNotaItem.ServIsento = Math.Round(valorTotal, 2);
            }
            else if (item.IncideBaseCalculoOrServIsento == 2)
            {
                _sNotaItem.BaseCalculo = 0;
                _sNotaItem.ServIsento = 0;
                _sNotaItem.OutrosValores = Math.Round(valorTotal, 2);
            }

            if (item.ReducaoBC > 0)
            {
                if (item.IncideBaseCalculoOrServIsento == 1 || item.IncideBaseCalculoOrServIsento == 3)
                {
                    _sNotaItem.BaseCalculo = Math.Round(_sNotaItem.BaseCalculo - (_sNotaItem.BaseCalculo * (_sNotaItem.ReducaoBC / 100)), 2);
                    _sNotaItem.ServIsento = Math.Round(valorTotal - _sNotaItem.BaseCalculo, 2);
                }
            }


            _sNotaItem.ICMS = Math.Round(_sNotaItem.BaseCalculo * (_sNotaItem.AliquotaICMS / 100), 2);

            // Como ainda não esta definido na classe o campo referente a BasaCalculo para PIS e COFINS o mesmo recebe o valto total, tendo que ser modificado depois alterando a if para verificar se esta setado ou não na roa GS
            _sNotaItem.BaseCalculoPISPASEP = valorTotal;

            // Unlike Inserir, this path accepts a null configuration, which keeps the PIS/COFINS
            // base at the full total.
            if (_config != null)
            {
                if (_config.BasePISCOFINSSemICMS)
                {
                    _sNotaItem.BaseCalculoPISPASEP = valorTotal - _sNotaItem.ICMS;
                }
            }

            _sNotaItem.PISPASEP = Math.Round(_sNotaItem.BaseCalculoPISPASEP * (_sNotaItem.AliquotaPISPASEP / 100), 2);
            _sNotaItem.COFINS = Math.Round(_sNotaItem.BaseCalculoPISPASEP * (_sNotaItem.AliquotaCOFINS / 100), 2);

            // This overload also passes the support login and user, the current user's login and
            // NotasAntigas.
            var insNotaItem = notaItens.Insert(_sNotaItem, loginSuporte, usuarioSuporte, _usuario.Login, notasAntigas);

            SetTributos(_sNotaItem);
            SetObsTributos(NotaFiscalID, nota);
            if (insNotaItem.Success) return true;
            return false;
        }
        #endregion

        #region _tributos
        /// <summary>
        /// Adds one item's approximate taxes to List_TotTrib, keyed by kind and rate. An existing
        /// entry with the same pair has its value increased; otherwise a new entry is appended with
        /// the current count as its index. Federal amounts are added when the rate is positive,
        /// state and municipal amounts when the computed value is positive.
        /// </summary>
        private void SetTributos(NFModelo2122_Importada_Itens nfItem)
        {
            TributosAprox trib;
            if (nfItem.AliqValorAproxTribFederais > 0)
            {
                trib = List_TotTrib.Find(delegate (TributosAprox x) { return ((x._aliq == nfItem.AliqValorAproxTribFederais) && (x._tipo == TipoTributosAprox.Federal)); });
                if (trib == null)
                {
                    List_TotTrib.Add(new TributosAprox(nfItem.AliqValorAproxTribFederais, nfItem.ValorAproxTribFederais, TipoTributosAprox.Federal, List_TotTrib.Count));
                }
                else
                {
                    // Indexing by _index finds the matched entry because _index was set to the
                    // list count when the entry was appended, and entries are never removed.
                    List_TotTrib[trib._index]._valor = List_TotTrib[trib._index]._valor + nfItem.ValorAproxTribFederais;
                }

            }
            if (nfItem.ValorAproxTribEstaduais > 0)
            {
                trib = List_TotTrib.Find(delegate (TributosAprox x) { return ((x._aliq == nfItem.AliqValorAproxTribEstaduais) && (x._tipo == TipoTributosAprox.Estadual)); });
                if (trib == null)
                {
                    List_TotTrib.Add(new TributosAprox(nfItem.AliqValorAproxTribEstaduais, nfItem.ValorAproxTribEstaduais, TipoTributosAprox.Estadual, List_TotTrib.Count));
                }
                else
                {
                    List_TotTrib[trib._index]._valor = List_TotTrib[trib._index]._valor + nfItem.ValorAproxTribEstaduais;
                }

            }
            if (nfItem.ValorAproxTribMunicipais > 0)
            {
                trib = List_TotTrib.Find(delegate (TributosAprox x) { return ((x._aliq == nfItem.AliqValorAproxTribMunicipais) && (x._tipo == TipoTributosAprox.Municipal)); });
                if (trib == null)
                {
                    List_TotTrib.Add(new TributosAprox(nfItem.AliqValorAproxTribMunicipais, nfItem.ValorAproxTribMunicipais, TipoTributosAprox.Municipal, List_TotTrib.Count));
                }
                else
                {
                    List_TotTrib[trib._index]._valor = List_TotTrib[trib._index]._valor + nfItem.ValorAproxTribMunicipais;
                }

            }
        }
        #endregion
        #region _SetObsTrib
        /// <summary>
        /// Builds one observation line per tax kind, in the order federal, state, municipal,
        /// joining every rate of that kind on the same line, and passes the text to Update_Obs.
        /// Example: federal entries of 4.04 at 13.45% and 2.00 at 10% give "Valor Aproximado dos
        /// Tributos Federal R$ 4.04 (13.45%), R$ 2.00 (10.00%) Fonte: IBPT", with separators
        /// following the current culture.
        /// </summary>
        private void SetObsTributos(Int64 NotaFiscalID, DbNF2122.NFModelo2122_Importada dbnota)
        {
            if (List_TotTrib.Count > 0)
            {
                List<String> List_str = new List<String>();
                Boolean apo = false;
                // Index of the line being built. It advances only when a kind's first entry opens
                // a new line, so later entries of that kind extend that line.
                int posList = -1;
                foreach (var obs in List_TotTrib.Where(x => x._tipo == TipoTributosAprox.Federal))
                {
                    if (!apo)
                    {
                        // Amounts and rates are printed with group separators and two decimal
                        // places.
                        List_str.Add(String.Format("Valor Aproximado dos Tributos Federal R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0")));
                        apo = true;
                        ++posList;
                    }
                    else
                    {
                        var ddd = List_str[posList].ToString();
                        List_str[posList] = String.Format("{2}, R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0"), ddd);
                    }
                }
                apo = false;
                foreach (var obs in List_TotTrib.Where(x => x._tipo == TipoTributosAprox.Estadual))
                {
                    if (!apo)
                    {
                        List_str.Add(String.Format("Valor Aproximado dos Tributos Estadual R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0")));
                        apo = true;
                        ++posList;
                    }
                    else
                    {
                        var ddd = List_str[posList].ToString();
                        List_str[posList] = String.Format("{2}, R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0"), ddd);
                    }
                }
                apo = false;
                foreach (var obs in List_TotTrib.Where(x => x._tipo == TipoTributosAprox.Municipal))
                {
                    if (!apo)
                    {
                        List_str.Add(String.Format("Valor Aproximado dos Tributos Municipal R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0")));
                        apo = true;
                        ++posList;
                    }
                    else
                    {
                        var ddd = List_str[posList].ToString();
                        List_str[posList] = String.Format("{2}, R$ {0} ({1}%)", obs._valor.ToString("#,##0.#0"), obs._aliq.ToString("#,##0.#0"), ddd);
                    }
                }
                if (List_str.Count > 0)
                {
                    StringBuilder ndnfObs = new StringBuilder();
                    // The text starts with a line break, and each line ends with " Fonte: IBPT"
                    // and a line break.
                    ndnfObs.AppendLine();
                    foreach (var item in List_str)
                    {
                        ndnfObs.AppendLine(item + " Fonte: IBPT");
                    }
                    dbnota.Update_Obs(NotaFiscalID, ndnfObs.ToString());
                }
            }

        }
        #endregion
    }
}
