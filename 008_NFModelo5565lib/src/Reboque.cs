/*
 * Concrete VeiculosTransp with no members of its own; Transporte keeps a list of these.
 */
namespace NFModelo5565_lib
{
    [System.SerializableAttribute()]
    public class Reboque : VeiculosTransp
    {        
    }
}
