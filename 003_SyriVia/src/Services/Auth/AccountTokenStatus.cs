/*
 * Account token states: ready, already confirmed, invalid, expired, used, not allowed or failed.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Auth
{
    public enum AccountTokenStatus
    {
        Ready,
        AlreadyConfirmed,
        Invalid,
        Expired,
        Used,
        NotAllowed,
        Failed
    }
}
