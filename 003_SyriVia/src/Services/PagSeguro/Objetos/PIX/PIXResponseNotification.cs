/*
 * Defines data classes for an instant-payment notification body and its parts, using Portuguese
 * field names alongside identifiers such as txId and endToEndId. The classes carry no logic, so
 * all parsing and validation is left to their callers.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Services.PagSeguro.Objetos.PIX
{
    public class Calendario
    {
        public string expiracao { get; set; }
        public DateTime criacao { get; set; }
    }

    public class Devedor
    {
        public string cpf { get; set; }
        public string cnpj { get; set; }
        public string nome { get; set; }
    }

    public class Horario
    {
        public DateTime solicitacao { get; set; }
        public DateTime liquidacao { get; set; }
    }

    public class InfoAdicionais
    {
        public string nome { get; set; }
        public string valor { get; set; }
    }

    public class PIXResponseNotification
    {
        public List<Devolucao> devolucoes { get; set; }
        public string endToEndId { get; set; }
        /// <summary>
        /// Held as raw text rather than as the Horario class beside it, so a timestamp here is not
        /// parsed and callers must convert it themselves.
        /// </summary>
        public string horario { get; set; }
        public string txId { get; set; }
        /// <summary>
        /// Also a string, not the Valor class, so the amount keeps whatever text format the
        /// notification used.
        /// </summary>
        public string valor { get; set; }
    }

    public class Valor
    {
        public string original { get; set; }
    }

    public class Violacoes
    {
        public string razao { get; set; }
        public string propriedade { get; set; }
    }
}
