/*
 * Loads the data shown on a public billet page by guid, returning null when no billet exists. A
 * billet whose stored link is external or invalid gets only its billet record. Otherwise it loads
 * the receivable, then the company, bank account and payer, stopping early when a link is missing.
 */
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Services.Billet;
using SyriVia.Models.Billet;

namespace SyncNFe.Sistema.MenuSync.Financial.Controllers
{
    public sealed class PublicBilletDataReader : IPublicBilletDataReader
    {
        public PublicBilletData Read(System.Guid guid)
        {
            if (guid == System.Guid.Empty)
            {
                return null;
            }

            var billet = new Boletos(null).SelectByGUIDForPublicBillet(guid);
            if (billet == null || billet.BoletoID <= 0)
            {
                return null;
            }

            var data = new PublicBilletData { Billet = billet };
            // Only Empty and Internal stored links continue; external ones need no bank data.
            PublicBilletStoredLinkKind storedLinkKind = PublicBilletUrlHelper.ClassifyStoredLink(billet.Link, out _);
            if (storedLinkKind == PublicBilletStoredLinkKind.ExternalHttps ||
                storedLinkKind == PublicBilletStoredLinkKind.ExternalHttpRedirect ||
                storedLinkKind == PublicBilletStoredLinkKind.InvalidExternal)
            {
                return data;
            }

            // Without a bank account or receivable the page gets the billet alone.
            if (!billet.ContaBancariaID.HasValue || billet.ContaReceberID <= 0)
            {
                return data;
            }

            data.Receivable = new ContasReceber(null).SelectByIDForPublicBillet(billet.ContaReceberID);
            if (data.Receivable == null || data.Receivable.ContaReceberID <= 0)
            {
                return data;
            }

            // The company comes from the receivable, not the billet.
            data.Company = new Empresas(null).SelectByIDForPublicBillet(data.Receivable.EmpresaID);
            data.BankAccount = new ContasBancarias(null).SelectByIDForPublicBillet(billet.ContaBancariaID.Value);
            // A billet without PessoaID gets an empty Pessoas instead of null.
            data.Payer = billet.PessoaID.HasValue
                ? new Pessoas(null).SelectByIDForPublicBillet(billet.PessoaID.Value)
                : new SyriVia.Classes.AcessoDados.Cadastros.Pessoas();

            return data;
        }
    }
}
