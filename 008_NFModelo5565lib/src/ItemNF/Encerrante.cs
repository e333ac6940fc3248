/*
 * Records the nozzle, pump and tank a fuel delivery came from, with the meter readings at its
 * start and end. Each member is a plain getter and setter, so the strings start null and the
 * readings start at zero until assigned.
 */
namespace NFModelo5565_lib.ItemNF
{
    [System.Serializable()]
    public class Encerrante
    {
        string _numerobico;
        string _numerobomba;
        string _numeroTanque;
        /// <summary>
        /// The start and end readings are stored independently, and nothing relates one to the
        /// other.
        /// </summary>
        decimal _valor_inicio_abastecimento;
        decimal _valor_final_abastecimento;

        public string NumeroBico
        {
            get { return _numerobico; }
            set { _numerobico = value; }
        }

        public string NumeroBomba
        {
            get { return _numerobomba; }
            set { _numerobomba = value; }
        }

        public string NumeroTanque
        {
            get { return _numeroTanque; }
            set { _numeroTanque = value; }
        }

        public decimal Valor_Inicio_Abastecimento
        {
            get { return _valor_inicio_abastecimento; }
            set { _valor_inicio_abastecimento = value; }
        }

        public decimal Valor_Final_Abastecimento
        {
            get { return _valor_final_abastecimento; }
            set { _valor_final_abastecimento = value; }
        }
    }
}
