/*
 * Intermediary party of a DPS, with every field inherited from PessoaDps.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Intermediario : PessoaDps;
