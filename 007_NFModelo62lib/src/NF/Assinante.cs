/*
 * Describes a subscriber: code, type and usage as int codes, contract number, and contract start
 * and end dates. The start date is a non-nullable DateTime, so an unset start reads as
 * DateTime.MinValue, while the end date can be null to mean none was given.
 */
using System;

namespace NFModelo62_lib.NF
{
    public class Assinante
    {
        private string _cod_assinante;
        /// <summary>
        /// Both type codes are bare ints with no range checks.
        /// </summary>
        private int _tipo_assinante;
        private int _tipo_utilizacao;
        private string _num_contrato;
        private DateTime _data_inicio_contrato;
        private DateTime? _data_fim_contrato;

        public string Codigo_Assinante
        {
            get { return _cod_assinante; }
            set { _cod_assinante = value; }
        }

        public int Tipo_Assinante
        {
            get { return _tipo_assinante; }
            set { _tipo_assinante = value; }
        }

        public int Tipo_Utilizacao
        {
            get { return _tipo_utilizacao; }
            set { _tipo_utilizacao = value; }
        }

        public string Num_Contrato
        {
            get { return _num_contrato; }
            set { _num_contrato = value; }
        }

        public DateTime Data_Inicio_Contrato
        {
            get { return _data_inicio_contrato; }
            set { _data_inicio_contrato = value; }
        }

        public DateTime? Data_Fim_Contrato
        {
            get { return _data_fim_contrato; }
            set { _data_fim_contrato = value; }
        }
    }
}
