/*
 * Declares the handler signatures for NF-e and correction-letter events, each taking a sender and
 * its event-args type.
 */
using NFModelo5565_lib;
using NFModelo5565_lib.NF;

namespace NFModelo5565_lib
{
    public delegate void IntegracaoNfeHandle(object sender, NFeEventArgs e);
    public delegate void IntegracaoCartaCorrecaoHandle(object sender, CartaCorrecaoEventArgs e);	
    
}
