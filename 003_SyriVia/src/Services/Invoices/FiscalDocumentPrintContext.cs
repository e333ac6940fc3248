/*
 * Init-only data carriers for printing fiscal documents: a context holding the user, company, two
 * model configurations, image paths and a failure callback; a prepared PDF with timings; a
 * per-document result; and an XML reference. Each instance is filled once in an object
 * initializer, and the only logic is the computed flags.
 */
using System;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;

namespace SyriVia.Services.Invoices
{
    public sealed class FiscalDocumentPrintContext
    {
        public UsuarioBO User { get; init; }
        public Empresas Company { get; init; }
        public ConfiguracoesNF55 Configuration55 { get; init; }
        public ConfiguracoesNF62 Configuration62 { get; init; }
        public string Logo { get; init; }
        public string BarcodePath { get; init; }
        public string ImagePath { get; init; }
        public Action<Guid, Exception> PreparationFailureLogger { get; init; }
        /// <summary>
        /// A null Configuration55 makes the lifted comparison null, which is not equal to 1, so the
        /// flag is false; only a setting of exactly 1 gives true.
        /// </summary>
        public bool Landscape55 => Configuration55?.OrientacaoImpressao == 1;
        public bool Landscape62 => Configuration62?.OrientacaoImpressao == 1;
    }

    public sealed class FiscalDocumentPreparedPdf
    {
        public Guid Guid { get; init; }
        public int Model { get; init; }
        public string FileName { get; init; }
        public string Html { get; init; }
        public byte[] ValidatedPdf { get; init; }
        public int PageCount { get; init; }
        public bool Landscape { get; init; }
        public long DatabaseMilliseconds { get; init; }
        public long HtmlMilliseconds { get; init; }
    }

    public sealed class FiscalDocumentPdfResult
    {
        public Guid Guid { get; init; }
        public int Model { get; init; }
        public string FileName { get; init; }
        public byte[] Content { get; init; }
        public string Error { get; init; }
        /// <summary>
        /// Both a null and a zero-length Content give false, whatever Error holds.
        /// </summary>
        public bool Success => Content?.Length > 0;
    }

    public sealed class FiscalDocumentXmlReference
    {
        public int Model { get; init; }
        public string Cnpj { get; init; }
        public string Key { get; init; }
    }
}
