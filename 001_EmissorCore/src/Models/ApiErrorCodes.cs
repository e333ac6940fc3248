namespace Emissor.Core.Models;

/// <summary>
/// Códigos estáveis de erro retornados pela API (campo "errorCode" do ApiResponse).
/// O cliente pode usar para tratamento programático sem depender da mensagem em português.
/// </summary>
public static class ApiErrorCodes
{
    /// <summary>
    /// These values are matched by clients as literal strings, so renaming or changing one breaks
    /// their programmatic handling even though the compiler won't complain.
    /// </summary>
    public const string NFComJaAutorizadaReconciliada = "NFComJaAutorizadaReconciliada";
    public const string NFComEnvioParado = "NFComEnvioParado";
    public const string NFeFinalizacaoPendente = "NFeFinalizacaoPendente";
    public const string NFComFinalizacaoPendente = "NFComFinalizacaoPendente";
    public const string NFeAutorizacaoPersistidaDivergente = "NFeAutorizacaoPersistidaDivergente";
    public const string NFComAutorizacaoPersistidaDivergente = "NFComAutorizacaoPersistidaDivergente";
    public const string NFeReenvioNaoPermitido = "NFeReenvioNaoPermitido";
    public const string NFComReenvioNaoPermitido = "NFComReenvioNaoPermitido";
    /// <summary>Envio paralisado por falha temporária fora da janela de 24h (retry manual ou nova resposta da SEFAZ).</summary>
    public const string FilaFiscalTemporariamenteIndisponivel = "FilaFiscalTemporariamenteIndisponivel";
    /// <summary>CNPJ extraído da chave de acesso diverge do CNPJ do emitente na XML.</summary>
    public const string CnpjChaveDivergente = "CnpjChaveDivergente";
    /// <summary>Geração aprovada foi abortada porque a persistência do erro de preparação falhou — status não foi promovido a ErroPreparacao, retry é seguro.</summary>
    public const string FalhaPersistenciaErroPreparacao = "FalhaPersistenciaErroPreparacao";
}
