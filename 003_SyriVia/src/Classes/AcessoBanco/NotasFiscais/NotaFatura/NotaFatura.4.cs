using BoletoNetCore;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.Boleto;
using SyriVia.Classes.AcessoBanco.Certificado;
using SyriVia.Classes.AcessoBanco.DANFe;
using SyriVia.Classes.AcessoBanco.DCe;
using SyriVia.Classes.AcessoBanco.Email;
using SyriVia.Classes.AcessoBanco.EmissaoNotaFiscal;
using SyriVia.Classes.AcessoBanco.MDFe;
using SyriVia.Classes.AcessoBanco.NFCe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.DesacordoNFe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.DesacordoNFe.Model;
using SyriVia.Classes.AcessoBanco.NotasFiscais.EventoNFe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.GerarLancamentoNFe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.InstrucaoNFe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.Item;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFSe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura.Model;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFaturaServico;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFaturaServico.Model;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFaturaServico.Param;
using SyriVia.Classes.AcessoBanco.NotasFiscais.Pedido;
using SyriVia.Classes.AcessoBanco.NotasFiscais.ProdutoNFCe;
using SyriVia.Classes.AcessoBanco.NotasFiscais.ServicoNFSe;
using SyriVia.Classes.AcessoBanco.Parceiro.Emitente;
using SyriVia.Classes.AcessoBanco.Recalcular;
using SyriVia.Classes.AcessoBanco.WSDL;
using SyriVia.Classes.AcessoWebService;
using SyriVia.Classes.AcessoWebService.WSDL.NFe.Envio;
using SyriVia.Classes.Libraries;
using SyriVia.Classes.Libraries.Validations;
using SyriVia.Classes.Web;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NotaFatura {

    public partial class NotaFatura {

        /// <summary>
        /// Retorna uma String de log.
        /// Padrão:
        /// {"Status de Cancelado da " + strItem + " '" + id + "' alterado para '" + ("SIM" || "NÃO") + "'."}
        /// </summary>
        /// <param name="id"> É o objetoId do Objeto. </param>
        /// <param name="Ativo"> Ativo ? NÃO : SIM.</param>
        private string getLogSetCancel(string id, bool Ativo) {
            System.Text.StringBuilder Log = new System.Text.StringBuilder();
            // Ativo is the inverse of the cancelled flag: true (the record is active again) logs
            // "NÃO", and false logs "SIM". Example: id "123" with Ativo false gives "Status de
            // Cancelado da " + strItem + " '123' alterado para 'SIM'.".
            Log.Append("Status de Cancelado da " + strItem +
                " '" + id + "'" + " alterado para '" + (Ativo ? "NÃO" : "SIM") + "'.");
            // The result is always one sentence ending in a period, with no trailing line break.
            return Log.ToString();
        }  }
}
