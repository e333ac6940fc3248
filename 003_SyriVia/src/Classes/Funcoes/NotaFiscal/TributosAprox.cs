using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;

namespace SyriVia.Classes.Funcoes.NotaFiscal
{
    /// <summary>
    /// Running total of the approximate taxes of one sphere at one rate, kept by
    /// Inserir_NFModelo2122 for the invoice remarks; _index is the entry's position in its list.
    /// </summary>
    public class TributosAprox
    {
        public decimal _aliq;
        public decimal _valor;
        public TipoTributosAprox _tipo;
        public int _index;

        public TributosAprox(decimal aliq, decimal valor, TipoTributosAprox tipo, int index)
        {
            _aliq = aliq;
            _valor = valor;
            _tipo = tipo;
            _index = index;
        }
    }
}
