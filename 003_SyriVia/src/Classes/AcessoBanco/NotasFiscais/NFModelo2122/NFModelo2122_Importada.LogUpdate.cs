/*
 * Turns the differences between two imported invoice records from the data layer into readable
 * audit text. getLogUpdate checks one field at a time in a fixed order, adds one line per changed
 * field, and puts a header in front only when something changed. getLogUpdateCancelar writes a
 * single line about a status change. Both methods only build strings, and the only other class
 * member they read is strItem, which supplies the item label.
 */
using PdfSharp.Pdf.Content.Objects;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122;
using System;
using System.Data.Common;
using System.Diagnostics.Metrics;
using System.Transactions;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo2122
{
    public partial class NFModelo2122_Importada
    {

        #region LOG
        /// <summary>
        /// Returns an empty string when no checked field differs. Otherwise it returns the header
        /// followed by one "\n"-terminated line per change, in the same order as the checks below.
        /// OLD and NEW must both be non-null, because the first property access dereferences them.
        /// Each field is compared with !=, so the equality that operator gives each field's type
        /// decides what counts as a change.
        /// </summary>
        private string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122.NFModelo2122_Importada NEW)
        {
            // Holds the change lines as they are found, so the header can be inserted in front
            // once it is known whether any exist.
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
            if (OLD.RazaoSocial != NEW.RazaoSocial)
            {
                // strItem is lowercased inside each line but used as-is in the header. With
                // strItem "Nota" and a name changed from "A" to "B", this appends "Razao Social do
                // nota alterado de 'A' para 'B'.\n". strItem is only read here once a change
                // exists.
                sbLog.Append("Razao Social do " + strItem.ToLower() + " alterado de '" + OLD.RazaoSocial + "' para '" + NEW.RazaoSocial + "'.\n");
            }
            if (OLD.Endereco != NEW.Endereco)
            {
                sbLog.Append("Endereco de " + strItem.ToLower() + " alterado de '" + OLD.Endereco + "' para '" + NEW.Endereco + "'.\n");
            }
            if (OLD.Numero != NEW.Numero)
            {
                sbLog.Append("Numero de " + strItem.ToLower() + " alterado de '" + OLD.Numero + "' para '" + NEW.Numero + "'.\n");
            }
            if (OLD.Complemento != NEW.Complemento)
            {
                sbLog.Append("Complemento do " + strItem.ToLower() + " alterado de '" + OLD.Complemento + "' para '" + NEW.Complemento + "'.\n");
            }
            if (OLD.Bairro != NEW.Bairro)
            {
                sbLog.Append("Bairro do " + strItem.ToLower() + " alterado de '" + OLD.Bairro + "' para '" + NEW.Bairro + "'.\n");
            }
            if (OLD.Cidade != NEW.Cidade)
            {
                sbLog.Append("Cidade do " + strItem.ToLower() + " alterado de '" + OLD.Cidade + "' para '" + NEW.Cidade + "'.\n");
            }
            if (OLD.Estado != NEW.Estado)
            {
                sbLog.Append("Estado do " + strItem.ToLower() + " alterado de '" + OLD.Estado + "' para '" + NEW.Estado + "'.\n");
            }
            if (OLD.CEP != NEW.CEP)
            {
                sbLog.Append("CEP do " + strItem.ToLower() + " alterado de '" + OLD.CEP + "' para '" + NEW.CEP + "'.\n");
            }
            if (OLD.CNPJCPF != NEW.CNPJCPF)
            {
                sbLog.Append("CNPJCPF do " + strItem.ToLower() + " alterado de '" + OLD.CNPJCPF + "' para '" + NEW.CNPJCPF + "'.\n");
            }
            if (OLD.IERG != NEW.IERG)
            {
                sbLog.Append("IERG do " + strItem.ToLower() + " alterado de '" + OLD.IERG + "' para '" + NEW.IERG + "'.\n");
            }
            if (OLD.DiaVencimento != NEW.DiaVencimento)
            {
                sbLog.Append("Dia do Vencimento do " + strItem.ToLower() + " alterado de '" + OLD.DiaVencimento + "' para '" + NEW.DiaVencimento + "'.\n");
            }
            if (OLD.Modelo != NEW.Modelo)
            {
                sbLog.Append("Modelo do " + strItem.ToLower() + " alterado de '" + OLD.Modelo + "' para '" + NEW.Modelo + "'.\n");
            }
            if (OLD.CFOP != NEW.CFOP)
            {
                sbLog.Append("CFOP do " + strItem.ToLower() + " alterado de '" + OLD.CFOP + "' para '" + NEW.CFOP + "'.\n");
            }
            if (OLD.Telefone != NEW.Telefone)
            {
                sbLog.Append("Telefone do " + strItem.ToLower() + " alterado de '" + OLD.Telefone + "' para '" + NEW.Telefone + "'.\n");
            }
            if (OLD.Email != NEW.Email)
            {
                sbLog.Append("Email do " + strItem.ToLower() + " alterado de '" + OLD.Email + "' para '" + NEW.Email + "'.\n");
            }
            if (OLD.CodigoConsumidor != NEW.CodigoConsumidor)
            {
                sbLog.Append("Codigo do Consumidor do " + strItem.ToLower() + " alterado de '" + OLD.CodigoConsumidor + "' para '" + NEW.CodigoConsumidor + "'.\n");
            }
            if (OLD.TipoAssinante != NEW.TipoAssinante)
            {
                sbLog.Append("Tipo de Assinante do " + strItem.ToLower() + " alterado de '" + OLD.TipoAssinante + "' para '" + NEW.TipoAssinante + "'.\n");
            }
            if (OLD.TipoUtilizacao != NEW.TipoUtilizacao)
            {
                sbLog.Append("Tipo de Utilizacao do " + strItem.ToLower() + " alterado de '" + OLD.TipoUtilizacao + "' para '" + NEW.TipoUtilizacao + "'.\n");
            }
            // Values are joined into the text by string concatenation, so dates and other
            // non-string fields appear in their own ToString form.
            if (OLD.DataEmissao != NEW.DataEmissao)
            {
                sbLog.Append("DataEmissao do " + strItem.ToLower() + " alterado de '" + OLD.DataEmissao + "' para '" + NEW.DataEmissao + "'.\n");
            }
            if (OLD.DataPrestacao != NEW.DataPrestacao)
            {
                sbLog.Append("Data de Prestacao do " + strItem.ToLower() + " alterado de '" + OLD.DataPrestacao + "' para '" + NEW.DataPrestacao + "'.\n");
            }
            if (OLD.NumeroNF != NEW.NumeroNF)
            {
                sbLog.Append("Numero da Nota Fiscal do " + strItem.ToLower() + " alterado de '" + OLD.NumeroNF + "' para '" + NEW.NumeroNF + "'.\n");
            }
            if (OLD.Serie != NEW.Serie)
            {
                sbLog.Append("Serie do " + strItem.ToLower() + " alterado de '" + OLD.Serie + "' para '" + NEW.Serie + "'.\n");
            }
            // The comparison uses the Utils.Normalize results of both values, so a difference that
            // Normalize removes adds no line.
            if (Utils.Normalize(OLD.Observacao) != Utils.Normalize(NEW.Observacao))
            {
                sbLog.Append("Observacao do " + strItem.ToLower() + " alterado de '" + OLD.Observacao + "' para '" + Utils.Normalize(NEW.Observacao + "'.\n"));
            }
            // As with Observacao, only normalized values are compared. The old text is written as
            // stored and the new text after normalizing.
            if (Utils.Normalize(OLD.DiscriminacaoServicosNF21) != Utils.Normalize(NEW.DiscriminacaoServicosNF21))
            {
                sbLog.Append("Discriminacao de Servicos de " + strItem.ToLower() + " alterado de '" + OLD.DiscriminacaoServicosNF21 + "' para '" + Utils.Normalize(NEW.DiscriminacaoServicosNF21) + "'.\n");
            }
            if (OLD.TipoCliente != NEW.TipoCliente)
            {
                sbLog.Append("Tipo de Cliente do " + strItem.ToLower() + " alterado de '" + OLD.TipoCliente + "' para '" + NEW.TipoCliente + "'.\n");
            }
            // This is the only line here that contains an accented character, so any consumer of
            // the log text must handle non-ASCII characters.
            if (OLD.MunicipioCodIBGE != NEW.MunicipioCodIBGE)
            {
                sbLog.Append("Código IBGE do Municipio do " + strItem.ToLower() + " alterado de '" + OLD.MunicipioCodIBGE + "' para '" + NEW.MunicipioCodIBGE + "'.\n");
            }
            if (OLD.DataPrestacaoFinal != NEW.DataPrestacaoFinal)
            {
                sbLog.Append("Data de Prestacao Final do " + strItem.ToLower() + " alterado de '" + OLD.DataPrestacaoFinal + "' para '" + NEW.DataPrestacaoFinal + "'.\n");
            }

            // The header is added only when at least one line was written, so callers can treat an
            // empty result as "nothing changed". With strItem "Nota" and NEW.NumeroNF 123, the
            // text starts with "Nota '123' alterado:\n". Because NEW is used, a changed invoice
            // number shows its new value in the header.
            if (sbLog.ToString() != "")
            {
                sbLog.Insert(0, strItem + " '" + NEW.NumeroNF + "' alterado:\n");
            }

            return sbLog.ToString();
        }

        /// <summary>
        /// Builds a one-sentence status message without a trailing newline. The label is strItem
        /// unchanged, and Nome is shown in quotes.
        /// </summary>
        private string getLogUpdateCancelar(string Nome, bool Cancelado)
        {
            System.Text.StringBuilder sbLog = new System.Text.StringBuilder();

            // Cancelado true gives "CANCELADA" and false gives "ATIVA". For example, strItem
            // "Nota", Nome "X" and true give "Status do Nota 'X' alterado para 'CANCELADA'.".
            sbLog.Append("Status do " + strItem + " '" + Nome + "' alterado para '" + (Cancelado == true ? "CANCELADA" : "ATIVA") + "'.");

            return sbLog.ToString();
        }

        #endregion

    }
}
