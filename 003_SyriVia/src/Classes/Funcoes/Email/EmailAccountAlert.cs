using System;
using System.Net.Mail;
using Newtonsoft.Json;

namespace SyriVia.Classes.Funcoes.Email
{
    /// <summary>
    /// Evento seguro do envio e alerta de uma conta SMTP específica.
    /// Não carrega senha, mensagem SMTP bruta, listas internas de leitura ou payload da NF-e falha.
    /// </summary>
    internal sealed record EmailAccountAlert(
        Guid OperationId,
        string Account,
        string Classification,
        string SafeResponse,
        bool Final,
        int Attempts
    );
}
