/*
 * Builds readable audit text for changes to a record of this partial class by comparing an old and
 * a new snapshot field by field. getLogUpdate writes one Portuguese message per changed field,
 * shows flags as SIM/NÃO or ATIVO/INATIVO, and adds a header naming the new code.
 * getLogUpdateAtivo produces the status-change message on its own. Both label the record with the
 * class's strItem member.
 */
using System;
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.Common;
using SyriVia.BusinessObject;
using static SyriVia.Classes.AcessoDados.Cadastros.NATOP62;

namespace SyriVia.Classes.AcessoBanco.Cadastros
{
    public partial class NATOP62
    {
        /// <summary>
        /// Returns an empty string when none of the compared fields differ, so a caller can skip
        /// logging on empty; otherwise each differing field adds one line ending in "\n", in the
        /// fixed order below.
        /// </summary>
        string getLogUpdate(SyriVia.Classes.AcessoDados.Cadastros.NATOP62 OLD, SyriVia.Classes.AcessoDados.Cadastros.NATOP62 NEW)
        {
            System.Text.StringBuilder strRetorno = new System.Text.StringBuilder();

            if (OLD.NFComSVA != NEW.NFComSVA) { strRetorno.Append("NFCom SVA da " + strItem.ToLower() + " alterado de '" + (OLD.NFComSVA ? "SIM" : "NÃO") + "' para '" + (NEW.NFComSVA ? "SIM" : "NÃO") + "'.\n"); }
            // The two description lookups differ in their second argument: the old side passes
            // OLD.NaturezaOperacao, the new side an empty string.
            if (OLD.NaturezaID != NEW.NaturezaID) { strRetorno.Append("Natureza da " + strItem.ToLower() + " alterado de '" + GetNaturezaDescricao(OLD.NaturezaID, OLD.NaturezaOperacao) + "' para '" + GetNaturezaDescricao(NEW.NaturezaID, "") + "'.\n"); }
            if (OLD.Codigo != NEW.Codigo) { strRetorno.Append("Codigo da " + strItem.ToLower() + " alterado de '" + OLD.Codigo + "' para '" + NEW.Codigo + "'.\n"); }
            if (OLD.ICMS_CST != NEW.ICMS_CST) { strRetorno.Append("ICMS_CST da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_CST_Descricao + "' para '" + NEW.ICMS_CST_Descricao + "'.\n"); }
            if (OLD.PIS_CST != NEW.PIS_CST) { strRetorno.Append("PIS_CST da " + strItem.ToLower() + " alterado de '" + OLD.PIS_CST_Descricao + "' para '" + NEW.PIS_CST_Descricao + "'.\n"); }
            if (OLD.COFINS_CST != NEW.COFINS_CST) { strRetorno.Append("COFINS_CST da " + strItem.ToLower() + " alterado de '" + OLD.COFINS_CST_Descricao + "' para '" + NEW.COFINS_CST_Descricao + "'.\n"); }
            if (OLD.ICMS_Calc_INTerestadual != NEW.ICMS_Calc_INTerestadual) { strRetorno.Append("Calculo de Interestadual da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Calc_INTerestadual.ToString() + "' para '" + NEW.ICMS_Calc_INTerestadual.ToString() + "'.\n"); }
            if (OLD.ICMS_Calc_INTerestadualPossui != NEW.ICMS_Calc_INTerestadualPossui) { strRetorno.Append("Campo de Interestadual visivel da " + strItem.ToLower() + " alterado de '" + OLD.ICMS_Calc_INTerestadualPossui.ToString() + "' para '" + NEW.ICMS_Calc_INTerestadualPossui.ToString() + "'.\n"); }
            if (OLD.Codigo_Beneficio != NEW.Codigo_Beneficio) { strRetorno.Append("Codigo do Beneficio da " + strItem.ToLower() + " alterado de '" + OLD.Codigo_Beneficio + "' para '" + NEW.Codigo_Beneficio + "'.\n"); }
            // Unlike the other lines, this one keeps strItem in its original case and names the
            // record by its old code.
            if (OLD.Ativo != NEW.Ativo) { strRetorno.Append("Status da " + strItem + " '" + OLD.Codigo + "' alterado para '" + (NEW.Ativo ? "ATIVO" : "INATIVO") + "'.\n"); }

            // The header is inserted only after at least one change was found; for example,
            // changing only Codigo from "5102" to "5103" yields strItem + " '5103' alterado:\n"
            // followed by the Codigo line quoting both values.
            if (strRetorno.ToString() != "")
            {
                strRetorno.Insert(0, (strItem + " '" + NEW.Codigo + "' alterado:\n"));
            }

            return strRetorno.ToString();
        }


        string getLogUpdateAtivo(string Nome, bool Ativo)
        {
            System.Text.StringBuilder strRetorno = new System.Text.StringBuilder();

            // This message has no trailing newline, unlike the lines built by getLogUpdate.
            strRetorno.Append("Status da " + strItem + " '" + Nome + "' alterado para '" + (Ativo ? "ATIVO" : "INATIVO") + "'.");

            return strRetorno.ToString();
        }
    }
}
