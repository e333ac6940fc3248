/*
 * Holds the IPI data for an item: the situation code, the Enquadramento fields, the producer CNPJ,
 * the seal code and count, a base, rate and value set, and a quantity and value pair. Every member
 * stores what it is given, and only Codigo_Enquadramento has a non-default starting value.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class IPI
    {
        eCST_IPI _cst;
        string _enquadramento;
        string _cnpj_produtor;
        string _codigo_selo;
        decimal _quantidade_selo;
        /// <summary>
        /// This starts as "999" rather than null, so callers that never assign it still get that
        /// code; assigning null replaces it.
        /// </summary>
        string _codigo_enquadramento="999";

        /// <summary>
        /// Base_Calculo with Aliquota_IPI and Quantidade with Valor are separate inputs. Valor_IPI
        /// is stored, not computed from either pair.
        /// </summary>
        decimal _bc_ipi;
        decimal _quantidade;
        decimal _valor;

        decimal _aliq_ipi;
        decimal _valor_ipi;

        public eCST_IPI CST
        {
            get { return _cst; }
            set { _cst = value; }
        }

        public string Enquadramento
        {
            get { return _enquadramento; }
            set { _enquadramento = value; }
        }
        public string CNPJ_Produtor
        {
            get { return _cnpj_produtor; }
            set { _cnpj_produtor = value; }
        }
        public string Codigo_Selo
        {
            get { return _codigo_selo; }
            set { _codigo_selo = value; }
        }
        public decimal Quantidade_Selo
        {
            get { return _quantidade_selo; }
            set { _quantidade_selo = value; }
        }
        public string Codigo_Enquadramento
        {
            get { return _codigo_enquadramento; }
            set { _codigo_enquadramento = value; }
        }
        public decimal Base_Calculo
        {
            get { return _bc_ipi; }
            set { _bc_ipi = value; }
        }

        public decimal Quantidade
        {
            get { return _quantidade; }
            set { _quantidade = value; }
        }

        public decimal Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

        public decimal Aliquota_IPI
        {
            get { return _aliq_ipi; }
            set { _aliq_ipi = value; }
        }

        public decimal Valor_IPI
        {
            get { return _valor_ipi; }
            set { _valor_ipi = value; }
        }
    }
}
