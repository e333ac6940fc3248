using System.Collections.Generic;

namespace SyriVia.Services.PagSeguro.Objetos.PIX
{
    /// <summary>
    /// A PIX charge ("cob") as sent to PagSeguro's instant-payments API.
    /// </summary>
    public class PIX
    {
        public Calendario calendario { get; set; }
        public Devedor devedor { get; set; }
        public Valor valor { get; set; }
        public string chave { get; set; }
        public string solicitacaoPagador { get; set; }
        public List<InfoAdicionais> infoAdicionais { get; set; }
    }

    /// <summary>
    /// A PIX charge as PagSeguro returns it: status (ATIVA, CONCLUIDA, REMOVIDA_PELO_USUARIO_RECEBEDOR...),
    /// the payments received (pix) with their refunds, and the QR code text.
    /// </summary>
    public class PIXResponse
    {
        public string txid { get; set; }
        public int revisao { get; set; }
        public string status { get; set; }
        public Calendario calendario { get; set; }
        public Devedor devedor { get; set; }
        public Valor valor { get; set; }
        public string chave { get; set; }
        public string solicitacaoPagador { get; set; }
        public string location { get; set; }
        public string pixCopiaECola { get; set; }
        public List<InfoAdicionais> infoAdicionais { get; set; }
        public List<PIXResponseNotification> pix { get; set; }
    }

    /// <summary>
    /// A refund of a PIX payment: EM_PROCESSAMENTO, DEVOLVIDO or NAO_REALIZADO (with motivo).
    /// </summary>
    public class Devolucao
    {
        public string id { get; set; }
        public string rtrId { get; set; }
        public string valor { get; set; }
        public Horario horario { get; set; }
        public string status { get; set; }
        public string motivo { get; set; }
    }
}
