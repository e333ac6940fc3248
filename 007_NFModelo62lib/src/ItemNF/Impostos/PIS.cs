namespace NFModelo62_lib.ItemNF.Impostos
{
    /// <summary>
    /// Like the other tax classes here, this one has the Serializable attribute, so binary-style
    /// serialization of an item that holds it can succeed.
    /// </summary>
    [System.Serializable]
    public class PIS
    {
        eTributacaoPIS_COFINS _cst;
        decimal _bc_pis;
        decimal _aliq_pis;
        decimal _valor_pis;

        /// <summary>
        /// Marks whether the PIS group was supplied at all, since zero values alone cannot tell an
        /// absent group from one informed as zero.
        /// </summary>
        public bool RegistroInformado { get; set; }

        /// <summary>
        /// Defaults to the enum's zero value, which is not a named member, so an unset CST must be
        /// checked before use.
        /// </summary>
        public eTributacaoPIS_COFINS CST
        {
            get
            {
                return _cst;
            }

            set
            {
                _cst = value;
            }
        }

        public decimal Base_PIS
        {
            get
            {
                return _bc_pis;
            }

            set
            {
                _bc_pis = value;
            }
        }

        public decimal Aliquota_PIS
        {
            get
            {
                return _aliq_pis;
            }

            set
            {
                _aliq_pis = value;
            }
        }

        public decimal Valor_PIS
        {
            get
            {
                return _valor_pis;
            }

            set
            {
                _valor_pis = value;
            }
        }

        /// <summary>
        /// Indica se o CST está válido
        /// </summary>
        public bool CSTValido { get; set; } = true;

        /// <summary>
        /// Armazena o valor original do CST informado
        /// </summary>
        public string CSTOriginal { get; set; } = string.Empty;

    }
}
