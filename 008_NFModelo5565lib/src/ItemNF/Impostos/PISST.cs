/*
 * Stores a PIS base, quantity, percentage rate, per-unit rate in reais and resulting value as
 * plain decimals, with no calculation between them.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class PISST
    {
        /// <summary>
        /// The fields are protected so the PIS subclass inherits them. All start at zero until
        /// assigned.
        /// </summary>
        protected decimal _bc;
        protected decimal _quantidade;
        protected decimal _aliq;
        protected decimal _aliq_reais;
        protected decimal _valor;

        public decimal Base_Calculo
        {
            get { return _bc; }
            set { _bc = value; }
        }

        public decimal Quantidade
        {
            get { return _quantidade; }
            set { _quantidade = value; }
        }

        public decimal Aliquota
        {
            get { return _aliq; }
            set { _aliq = value; }
        }

        public decimal Aliquota_Reais
        {
            get { return _aliq_reais; }
            set { _aliq_reais = value; }
        }

        public decimal Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

    }
}
