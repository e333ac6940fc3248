using System.Collections.Generic;

namespace NFModelo5565_lib
{
    /// <summary>
    /// Transport group; freight mode defaults to SemFrete, and every other member starts null.
    /// </summary>
    [System.SerializableAttribute()]
    public class Transporte
    {
        private eModalidadeFrete _mod = eModalidadeFrete.SemFrete;
        private Transportador _transportador;
        private RetencaoTransp _retencao;
        private VeiculoTransp _veiculo;
        /// <summary>
        /// Trailer and package lists start null, not empty, so callers must create them before
        /// adding and null-check them before iterating.
        /// </summary>
        private List<Reboque> _reboque = null;
        private List<Volume> _volume = null;

        /// <summary>
        /// Modalidade do frete
        /// </summary>
        public eModalidadeFrete Modalidade
        {
            get { return _mod; }
            set { _mod = value; }
        }

        /// <summary>
        /// Dados do transportador.
        /// </summary>
        public Transportador Transportador
        {
            get { return _transportador; }
            set { _transportador = value; }
        }

        /// <summary>
        /// Dados da retenção do ICMS para o transporte.
        /// </summary>
        public RetencaoTransp Retencao
        {
            get { return _retencao; }
            set { _retencao = value; }
        }

        /// <summary>
        /// Dados do veículo transportador.
        /// </summary>
        public VeiculoTransp Veiculo
        {
            get { return _veiculo; }
            set { _veiculo = value; }
        }

        /// <summary>
        /// Dados dos reboques.
        /// </summary>
        public List<Reboque> Reboque
        {
            get { return _reboque; }
            set { _reboque = value; }
        }

        /// <summary>
        /// Dados dos volumes.
        /// </summary>
        public List<Volume> Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }
    }
}
