/*
 * Concrete VeiculosTransp with no members of its own; Transporte holds one as its Veiculo.
 */
namespace NFModelo5565_lib
{
    [System.SerializableAttribute()]
    public class VeiculoTransp : VeiculosTransp
    {        
    }
}
