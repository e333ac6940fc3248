namespace SyriVia.Models.Enums
{
    /// <summary>
    /// State of a commercial-data change request: pending, completed or rejected.
    /// </summary>
    public enum SolicitacaoAlteracaoDadosComerciaisStatus
    {
        Pendente = 0,
        Concluida = 1,
        Reprovada = 2
    }
}
