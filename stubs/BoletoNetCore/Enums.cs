// Stand-in for the BoletoNetCore package (served by no registry):
// the file layouts the Boletos services ask for and the document species a bank account may name.
namespace BoletoNetCore
{
    /// <summary>Remittance/return file layout.</summary>
    public enum TipoArquivo
    {
        CNAB240,
        CNAB400
    }

    /// <summary>
    /// Document species, parsed by name from the bank account's setting (DM when blank or unknown).
    /// Each layout has its own code for them (see BancoBradesco.CodigoEspecie).
    /// </summary>
    public enum TipoEspecieDocumento
    {
        /// <summary>Duplicata mercantil.</summary>
        DM,
        /// <summary>Duplicata de serviço.</summary>
        DS,
        /// <summary>Nota promissória.</summary>
        NP,
        /// <summary>Recibo.</summary>
        RC,
        /// <summary>Boleto de proposta.</summary>
        BDP,
        /// <summary>Outros.</summary>
        OU
    }
}
