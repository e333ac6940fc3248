/*
 * Builds a human-readable Portuguese audit text describing how a correction-letter record changed
 * between two snapshots. getLogUpdate compares the OLD and NEW objects property by property in a
 * fixed order. For each property whose values differ, it appends one line of the form "X do <item>
 * alterado de 'a' para 'b'.". The item label comes from the class's strItem field, lower-cased
 * inside each line and used as-is in a header. After every property is checked, a header naming
 * NEW.Numero is prepended only if at least one difference was recorded, so an unchanged record
 * yields an empty string.
 */
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;


namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565
{
    public partial class NFModelo5565_CartaCorrecao
    {
        /// <summary>
        /// Both OLD and NEW must be non-null, because every comparison dereferences them. strItem
        /// must be non-null whenever any property differs: each appended line calls ToLower on it,
        /// and the null-forgiving operator does not prevent a NullReferenceException at run time.
        /// Example: with strItem "Carta" and only Numero changed from 10 to 11, the result is
        /// "Carta '11' alterado:\nNumero do carta alterado de '10' para '11'.\n".
        /// </summary>
        string getLogUpdate(SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao OLD, SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_CartaCorrecao NEW)
        {
            // Lines accumulate here in comparison order. The header is inserted later at index 0,
            // so it must not be appended up front.
            System.Text.StringBuilder ? log = new System.Text.StringBuilder();

            // Each check uses the != operator of the property's type, so the text records only the
            // differences that operator detects. Unchanged properties add nothing.
            if (OLD.GUID != NEW.GUID)
                log.Append("GUID do " + strItem!.ToLower() + " alterado de '" + OLD.GUID.ToString() + "' para '" + NEW.GUID.ToString() + "'.\n");

            if (OLD.NotaFiscalID != NEW.NotaFiscalID)
                log.Append("NotaFiscalID do " + strItem!.ToLower() + " alterado de '" + OLD.NotaFiscalID.ToString() + "' para '" + NEW.NotaFiscalID.ToString() + "'.\n");

            if (OLD.EmpresaID != NEW.EmpresaID)
                log.Append("EmpresaID do " + strItem!.ToLower() + " alterado de '" + OLD.EmpresaID.ToString() + "' para '" + NEW.EmpresaID.ToString() + "'.\n");

            if (OLD.TipoAmbiente != NEW.TipoAmbiente)
                log.Append("TipoAmbiente do " + strItem!.ToLower() + " alterado de '" + OLD.TipoAmbiente.ToString() + "' para '" + NEW.TipoAmbiente.ToString() + "'.\n");

            if (OLD.Modelo != NEW.Modelo)
                log.Append("Modelo do " + strItem!.ToLower() + " alterado de '" + OLD.Modelo.ToString() + "' para '" + NEW.Modelo.ToString() + "'.\n");

            // Here the values are concatenated without an explicit ToString call. C# string
            // concatenation renders a null operand as empty, which appears as '' in the message.
            if (OLD.CNPJ != NEW.CNPJ)
                log.Append("CNPJ do " + strItem!.ToLower() + " alterado de '" + OLD.CNPJ + "' para '" + NEW.CNPJ + "'.\n");

            if (OLD.UF != NEW.UF)
                log.Append("UF do " + strItem!.ToLower() + " alterado de '" + OLD.UF + "' para '" + NEW.UF + "'.\n");

            if (OLD.Serie != NEW.Serie)
                log.Append("Serie do " + strItem!.ToLower() + " alterado de '" + OLD.Serie.ToString() + "' para '" + NEW.Serie.ToString() + "'.\n");

            if (OLD.Numero != NEW.Numero)
                log.Append("Numero do " + strItem!.ToLower() + " alterado de '" + OLD.Numero.ToString() + "' para '" + NEW.Numero.ToString() + "'.\n");

            if (OLD.Chave != NEW.Chave)
                log.Append("Chave do " + strItem!.ToLower() + " alterado de '" + OLD.Chave + "' para '" + NEW.Chave + "'.\n");

            if (OLD.DataEmissao != NEW.DataEmissao)
                log.Append("DataEmissao do " + strItem!.ToLower() + " alterado de '" + OLD.DataEmissao.ToString() + "' para '" + NEW.DataEmissao.ToString() + "'.\n");

            if (OLD.Correcao != NEW.Correcao)
                log.Append("Correcao do " + strItem!.ToLower() + " alterado de '" + OLD.Correcao + "' para '" + NEW.Correcao + "'.\n");

            if (OLD.SequenciaEvento != NEW.SequenciaEvento)
                log.Append("SequenciaEvento do " + strItem!.ToLower() + " alterado de '" + OLD.SequenciaEvento.ToString() + "' para '" + NEW.SequenciaEvento.ToString() + "'.\n");

            if (OLD.Enviada != NEW.Enviada)
                log.Append("Enviada do " + strItem!.ToLower() + " alterado de '" + OLD.Enviada.ToString() + "' para '" + NEW.Enviada.ToString() + "'.\n");

            if (OLD.DataEnviada != NEW.DataEnviada)
                log.Append("DataEnviada do " + strItem!.ToLower() + " alterado de '" + OLD.DataEnviada.ToString() + "' para '" + NEW.DataEnviada.ToString() + "'.\n");

            if (OLD.Erro != NEW.Erro)
                log.Append("Erro do " + strItem!.ToLower() + " alterado de '" + OLD.Erro.ToString() + "' para '" + NEW.Erro.ToString() + "'.\n");

            if (OLD.DescricaoErro != NEW.DescricaoErro)
                log.Append("DescricaoErro do " + strItem!.ToLower() + " alterado de '" + OLD.DescricaoErro + "' para '" + NEW.DescricaoErro + "'.\n");

            if (OLD.DataErro != NEW.DataErro)
                log.Append("DataErro do " + strItem!.ToLower() + " alterado de '" + OLD.DataErro.ToString() + "' para '" + NEW.DataErro.ToString() + "'.\n");

            if (OLD.Status != NEW.Status)
                log.Append("Status do " + strItem!.ToLower() + " alterado de '" + OLD.Status.ToString() + "' para '" + NEW.Status.ToString() + "'.\n");

            if (OLD.NumeroLote != NEW.NumeroLote)
                log.Append("NumeroLote do " + strItem!.ToLower() + " alterado de '" + OLD.NumeroLote + "' para '" + NEW.NumeroLote + "'.\n");

            if (OLD.NumeroProtocolo != NEW.NumeroProtocolo)
                log.Append("NumeroProtocolo do " + strItem!.ToLower() + " alterado de '" + OLD.NumeroProtocolo + "' para '" + NEW.NumeroProtocolo + "'.\n");

            if (OLD.StatusProtocolo != NEW.StatusProtocolo)
                log.Append("StatusProtocolo do " + strItem!.ToLower() + " alterado de '" + OLD.StatusProtocolo.ToString() + "' para '" + NEW.StatusProtocolo.ToString() + "'.\n");

            if (OLD.MotivoProtocolo != NEW.MotivoProtocolo)
                log.Append("MotivoProtocolo do " + strItem!.ToLower() + " alterado de '" + OLD.MotivoProtocolo + "' para '" + NEW.MotivoProtocolo + "'.\n");

            if (OLD.DataAprovacao != NEW.DataAprovacao)
                log.Append("DataAprovacao do " + strItem!.ToLower() + " alterado de '" + OLD.DataAprovacao.ToString() + "' para '" + NEW.DataAprovacao.ToString() + "'.\n");

            if (OLD.Aprovada != NEW.Aprovada)
                log.Append("Aprovada do " + strItem!.ToLower() + " alterado de '" + OLD.Aprovada + "' para '" + NEW.Aprovada + "'.\n");

            if (OLD.DataEnvio != NEW.DataEnvio)
                log.Append("DataEnvio do " + strItem!.ToLower() + " alterado de '" + OLD.DataEnvio.ToString() + "' para '" + NEW.DataEnvio.ToString() + "'.\n");

            if (OLD.Protocolo != NEW.Protocolo)
                log.Append("Protocolo do " + strItem!.ToLower() + " alterado de '" + OLD.Protocolo + "' para '" + NEW.Protocolo + "'.\n");

            if (OLD.CadastroID != NEW.CadastroID)
                log.Append("CadastroID do " + strItem!.ToLower() + " alterado de '" + OLD.CadastroID.ToString() + "' para '" + NEW.CadastroID.ToString() + "'.\n");

            if (OLD.DataCadastro != NEW.DataCadastro)
                log.Append("DataCadastro do " + strItem!.ToLower() + " alterado de '" + OLD.DataCadastro.ToString() + "' para '" + NEW.DataCadastro.ToString() + "'.\n");


            // This check runs after all comparisons, so the header appears only when there is at
            // least one change line. The header uses NEW.Numero, so a changed Numero is reported
            // under its new value.
            if (log.ToString() != "")
                log.Insert(0, strItem! + " '" + NEW.Numero.ToString() + "' alterado:\n");

            // With no differences the builder is still empty and this returns "", so an empty
            // result means no property changed.
            return "" + log.ToString();
        }
    }
}
