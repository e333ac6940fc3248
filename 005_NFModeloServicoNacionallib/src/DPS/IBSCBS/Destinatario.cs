/*
 * Recipient party for the IBS/CBS block, with every field inherited from PessoaDps.
 */
namespace NFModeloServicoNacional_lib.DPS.IBSCBS;

[Serializable]
public sealed class Destinatario : PessoaDps;
