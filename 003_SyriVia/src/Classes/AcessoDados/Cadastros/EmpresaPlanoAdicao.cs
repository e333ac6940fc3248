/*
 * Byte-backed enums for a company plan add-on: its kind, plan or API; its lifecycle from charge
 * creation through payment and activation to expiry, failure or cancellation; and whether it is
 * permanent or lasts 30 days.
 */
namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public enum EmpresaPlanoAdicaoTipo : byte
    {
        Plano = 0,
        Api = 1
    }

    public enum EmpresaPlanoAdicaoStatus : byte
    {
        CriandoCobranca = 0,
        AguardandoPagamento = 1,
        PagoAguardandoAtivacao = 2,
        Ativo = 3,
        Expirado = 4,
        FalhaOperacional = 5,
        Cancelado = 6,
    }

    public enum EmpresaPlanoAdicaoVigencia : byte
    {
        Permanente = 0,
        Temporaria30Dias = 1
    }
}
