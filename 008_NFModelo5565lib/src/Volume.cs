using System.Collections.Generic;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Package description; quantity and weights default to zero, text fields to null.
    /// </summary>
    [System.SerializableAttribute()]
    public class Volume
    {
        private int _quantidade;
        private string _especie;
        private string _marca;
        private string _numeracao;
        private decimal _peso_liquido;
        private decimal _peso_bruto;
        /// <summary>
        /// Seals start as an empty list, unlike the null lists in Transporte, but the setter can
        /// still put null here.
        /// </summary>
        private List<string> _lacres = new List<string>();

        /// <summary>
        /// Quantidade de volumes
        /// </summary>
        public int Quantidade
        {
            get { return _quantidade; }
            set { _quantidade = value; }
        }

        /// <summary>
        /// Espécie dos volumes
        /// </summary>
        public string Especie
        {
            get { return _especie; }
            set { _especie = value; }
        }

        /// <summary>
        /// Marca de volumes
        /// </summary>
        public string Marca
        {
            get { return _marca; }
            set { _marca = value; }
        }

        /// <summary>
        /// Código de numeração do Volume
        /// </summary>
        public string Numeracao
        {
            get { return _numeracao; }
            set { _numeracao = value; }
        }

        /// <summary>
        /// Peso líquido do volume
        /// </summary>
        public decimal Peso_Liquido
        {
            get { return _peso_liquido; }
            set { _peso_liquido = value; }
        }

        /// <summary>
        /// Peso bruto do volume
        /// </summary>
        public decimal Peso_Bruto
        {
            get { return _peso_bruto; }
            set { _peso_bruto = value; }
        }

        /// <summary>
        /// Lacres do volume
        /// </summary>
        public List<string> Lacres
        {
            get { return _lacres; }
            set { _lacres = value; }
        }
    }
}
