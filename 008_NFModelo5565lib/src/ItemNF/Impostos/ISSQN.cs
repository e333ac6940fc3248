/*
 * Holds an item's ISSQN data: municipality, base, rate, value, service-list code, deduction,
 * discounts, retained amount, exigibility indicator, service and country codes, process and
 * incentive flag. Each member is a field-backed property with no validation or calculation, so
 * Valor is not derived from Base_Calculo and Aliquota.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class ISSQN
    {
        /// <summary>
        /// There are two separate municipality fields: _codidgo_municipio backs Codidgo_municipio
        /// and _codigo_municipio backs Codigo_municipio. They are independent, so writing one
        /// leaves the other unchanged.
        /// </summary>
        int _codidgo_municipio;
        decimal _bc;
        decimal _aliq;
        decimal _valor;
        /// <summary>
        /// The service-list code is an integer, so leading zeros or separators from a textual code
        /// are not kept, unlike Codigo_Servico, which is a string.
        /// </summary>
        int _codigo_lista_serv;
        string _trib_iss;
        decimal _deducao;
        decimal _outro;
        decimal _descincond;
        decimal _desccond;
        decimal _issret;
        eIndicadorExigibilidadeISS _indiss;
        string _codigo_servico;
        int _codigo_municipio;
        int _codigo_pais;
        string _processo;
        /// <summary>
        /// The incentive flag defaults to false, so an unset instance reads as no incentive.
        /// </summary>
        bool _ind_incentivo;

        public int Codidgo_municipio
        {
            get { return _codidgo_municipio; }
            set { _codidgo_municipio = value; }
        }

        public decimal Base_Calculo
        {
            get { return _bc; }
            set { _bc = value; }
        }

        public decimal Aliquota
        {
            get { return _aliq; }
            set { _aliq = value; }
        }

        public decimal Valor
        {
            get { return _valor; }
            set { _valor = value; }
        }

        public int Codigo_LS
        {
            get { return _codigo_lista_serv; }
            set { _codigo_lista_serv = value; }
        }

        public string Trib_ISS
        {
            get { return _trib_iss; }
            set { _trib_iss = value; }
        }

        public decimal Deducao
        {
            get { return _deducao; }
            set { _deducao = value; }
        }

        public decimal Outro
        {
            get { return _outro; }
            set { _outro = value; }
        }

        public decimal DescIncond
        {
            get { return _descincond; }
            set { _descincond = value; }
        }

        public decimal DescCond
        {
            get { return _desccond; }
            set { _desccond = value; }
        }

        public decimal ISSRet
        {
            get { return _issret; }
            set { _issret = value; }
        }

        /// <summary>
        /// The lower-case property name stays as declared, and serializers that use member names
        /// write it that way.
        /// </summary>
        public eIndicadorExigibilidadeISS indISS
        {
            get { return _indiss; }
            set { _indiss = value; }
        }

        public string Codigo_Servico
        {
            get { return _codigo_servico; }
            set { _codigo_servico = value; }
        }

        public int Codigo_municipio
        {
            get { return _codigo_municipio; }
            set { _codigo_municipio = value; }
        }
        public int Codigo_pais
        {
            get { return _codigo_pais; }
            set { _codigo_pais = value; }
        }

        public string Processo
        {
            get { return _processo; }
            set { _processo = value; }
        }

        public bool Ind_Incentivo
        {
            get { return _ind_incentivo; }
            set { _ind_incentivo = value; }
        }
    }
}
