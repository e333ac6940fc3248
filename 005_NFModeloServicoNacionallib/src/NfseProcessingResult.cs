/*
 * Enums naming the two operations and the four outcome kinds.
 */
namespace NFModeloServicoNacional_lib;

public enum NfseOperation
{
    Send = 0,
    Cancel = 1
}

public enum NfseOutcomeKind
{
    Authorized = 0,
    Rejected = 1,
    Uncertain = 2,
    NotFound = 3
}
