using System;
using System.IO;
using System.Text;
using System.Xml;

namespace SyriVia.Services.XmlFiscal
{
    /// <summary>
    /// Persiste o XML de evento somente depois do retorno fiscal aceito.
    /// Uma falha de I/O não é falha de CC-e/Cancelamento: a autorização fiscal
    /// continua sendo a fonte de verdade e a chamada fiscal não deve ser repetida
    /// apenas porque o arquivo não pôde ser copiado.
    /// </summary>
    public static class FiscalEventXmlStorage
    {
        /// <param name="preserveSequenceCopy">When true (the default), a Carta de Correção event
        /// additionally keeps a sequence-numbered copy (<c>{fileName}_{nSeqEvento}.xml</c>) next to
        /// the primary file, so distinct events for the same key do not overwrite one another.
        /// Pass <c>false</c> to write only the primary file.</param>
        public static bool TrySave(
            XmlDocument document,
            string directory,
            string fileName,
            long notaFiscalId,
            string operation,
            Action<string> log,
            bool preserveSequenceCopy = true)
        {
            // Starts as the directory so the log still has a path when the name check fails.
            var targetPath = directory;
            try
            {
                // The name must be a bare file name ending in .xml, so it cannot point into
                // another folder.
                if (Path.GetFileName(fileName) != fileName || !fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Nome de arquivo de evento inválido.");

                targetPath = Path.Combine(directory, fileName);
                Directory.CreateDirectory(directory);

                // Carta de Correção can be sent many times for the same fiscal key (distinct
                // nSeqEvento). The primary file holds the latest correction, while a
                // sequence-numbered copy keeps every version.
                if (operation == "CARTACORRECAO" && preserveSequenceCopy)
                {
                    var sequenceNode = document.SelectSingleNode("//*[local-name()='nSeqEvento']");
                    // A missing, non-numeric, zero or negative nSeqEvento stops the save before
                    // either file is written, and the call returns false.
                    if (!int.TryParse(sequenceNode?.InnerText, out var sequence) || sequence <= 0)
                        throw new InvalidOperationException("XML de CC-e sem sequência válida.");

                    // Example: "CCe_123.xml" with sequence 2 gives "CCe_123_2.xml".
                    var sequenceFile = Path.GetFileNameWithoutExtension(fileName) + "_" + sequence + ".xml";
                    Save(document, Path.Combine(directory, sequenceFile));
                }

                Save(document, targetPath);
                return true;
            }
            catch (Exception ex)
            {
                // A failing logger must not turn the false result into an exception.
                try { log?.Invoke($"Falha ao gravar XML de evento. Operacao={operation} NotaFiscalID={notaFiscalId} Caminho={targetPath}. Sucesso fiscal preservado; não retransmitir por falha de arquivo. Erro: {ex.Message}"); }
                catch { }
                return false;
            }
        }

        private static void Save(XmlDocument document, string path)
        {
            // The random suffix means two concurrent saves to the same path never share a
            // temporary file.
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Write through XmlWriter: UTF-8 without BOM, no indentation, and
                // Entitize so line breaks in text nodes are kept.
                using (var writer = XmlWriter.Create(temporaryPath, new XmlWriterSettings
                       {
                           Encoding = new UTF8Encoding(false),
                           NewLineHandling = NewLineHandling.Entitize,
                           Indent = false
                       }))
                {
                    document.Save(writer);
                }
                // Replace any previous version with the freshly written temporary file.
                File.Move(temporaryPath, path, true);
            }
            finally
            {
                // If Move fails (for example, the destination is locked), remove the
                // private temporary instead of collecting orphaned uniquely named files.
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }
    }
}
