/*
 * Holds a line's product data and its tax groups. Plain fields cover codes, CFOP, quantities, unit
 * value, discount, other charges and total; ICMS, PIS, COFINS, IBSCBS, ICMSINTERESTADUAL, RetTrib,
 * FUST and FUNTTEL are separate objects referenced here. Nothing in the class derives
 * Valor_Total_Produto from quantity and unit value, and each tax reference starts null until
 * assigned, so callers decide which groups an item carries.
 */
using System;

namespace NFModelo62_lib.ItemNF
{
    [Serializable]
    public class Produto
    {
        private string _codigo;
        private string _descricao;
        private string _cod_classificacao;
        private string _cfop;
        private string _cnpjld;
        /// <summary>
        /// The unit of measure is an int code, not text, and no range is checked.
        /// </summary>
        private int _unidade_med;
        private decimal _quantidade_fat;
        private decimal _valor_unitario_item;
        private decimal _desconto;

        private decimal _v_outro;
        private decimal _v_total_prod;
        /// <summary>
        /// Nullable: null means no expiry date was given, distinct from DateTime.MinValue.
        /// </summary>
        private DateTime? _data_expiracao;
        /// <summary>
        /// Also nullable, so an unset indicator stays null instead of reading as 0.
        /// </summary>
        private int? indicador_devolucao;

        private ItemNF.Impostos.ICMS _icms;
        private ItemNF.Impostos.PIS _pis;
        private ItemNF.Impostos.COFINS _cofins;
        private ItemNF.Impostos.IBSCBS _ibscbs;
        private ItemNF.Impostos.ICMSINTERESTADUAL _icmsInterEstadual;
        private ItemNF.Impostos.RetTrib _retTrib;
        private ItemNF.Impostos.FUST _fust;
        private ItemNF.Impostos.FUNTTEL _funttel;

        public string Codigo
        {
            get { return _codigo; }
            set { _codigo = value; }
        }

        public string Descricao
        {
            get { return _descricao; }
            set { _descricao = value; }
        }

        public string Cod_Classificacao
        {
            get { return _cod_classificacao; }
            set { _cod_classificacao = value; }
        }

        public string CFOP
        {
            get { return _cfop; }
            set { _cfop = value; }
        }

        /// <summary>
        /// Stored as given; unlike Pessoa.Cnpj, no non-digit stripping happens here.
        /// </summary>
        public string CNPJLD
        {
            get { return _cnpjld; }
            set { _cnpjld = value; }
        }

        /// <summary>
        /// An auto-property with no named backing field, unlike its neighbours; it starts null.
        /// </summary>
        public string CNPJCobrTerc { get; set; }

        public int Unidade_Med
        {
            get { return _unidade_med; }
            set { _unidade_med = value; }
        }

        public decimal Quantidade_Fat
        {
            get { return _quantidade_fat; }
            set { _quantidade_fat = value; }
        }

        public decimal Valor_unitario_item
        {
            get { return _valor_unitario_item; }
            set { _valor_unitario_item = value; }
        }

        public decimal Desconto
        {
            get { return _desconto; }
            set { _desconto = value; }
        }

        public decimal Valor_Outro
        {
            get { return _v_outro; }
            set { _v_outro = value; }
        }

        /// <summary>
        /// Set independently of the other amounts; a caller changing quantity, unit value, discount
        /// or Valor_Outro must update this too.
        /// </summary>
        public decimal Valor_Total_Produto
        {
            get { return _v_total_prod; }
            set { _v_total_prod = value; }
        }

        public DateTime? Data_Expiracao
        {
            get { return _data_expiracao; }
            set { _data_expiracao = value; }
        }

        public int? Indicador_Devolucao
        {
            get { return indicador_devolucao; }
            set { indicador_devolucao = value; }
        }

        /// <summary>
        /// Each tax property returns the object held in its field, so changes made through the
        /// returned reference affect this item directly.
        /// </summary>
        public ItemNF.Impostos.ICMS ICMS { get => _icms; set => _icms = value; }
        public ItemNF.Impostos.PIS PIS { get => _pis; set => _pis = value; }
        public ItemNF.Impostos.COFINS COFINS { get => _cofins; set => _cofins = value; }
        public ItemNF.Impostos.IBSCBS IBSCBS { get => _ibscbs; set => _ibscbs = value; }
        public ItemNF.Impostos.ICMSINTERESTADUAL ICMSINTERESTADUAL { get => _icmsInterEstadual; set => _icmsInterEstadual = value; }
        public ItemNF.Impostos.RetTrib RetTrib { get => _retTrib; set => _retTrib = value; }
        public ItemNF.Impostos.FUST FUST { get => _fust; set => _fust = value; }
        public ItemNF.Impostos.FUNTTEL FUNTTEL { get => _funttel; set => _funttel = value; }
    }
}
