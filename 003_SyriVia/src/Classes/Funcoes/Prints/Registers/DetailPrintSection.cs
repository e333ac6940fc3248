using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.Prints.Registers
{
    /// <summary>
    /// Seção de uma ficha de detalhe em print (ex.: "Dados gerais"), com as
    /// linhas de rótulo/valor cadastrais.
    /// </summary>
    public sealed class DetailPrintSection
    {
        /// <summary>
        /// Rows start empty and are added after construction; Title is fixed once set.
        /// </summary>
        public DetailPrintSection(string title)
        {
            Title = title;
            Rows = new List<DetailPrintRow>();
        }

        public string Title { get; private set; }
        public List<DetailPrintRow> Rows { get; private set; }
        /// <summary>Variante do ícone da seção no painel ("geral", "icms", ...).</summary>
        public string Icon { get; set; }
        /// <summary>Descrição curta exibida abaixo do título da seção.</summary>
        public string Description { get; set; }
    }

    public sealed class DetailPrintRow
    {
        public DetailPrintRow(string label, string valueHtml)
        {
            Label = label;
            // The value is stored as ready HTML and is not encoded here.
            ValueHtml = valueHtml;
        }

        public string Label { get; private set; }

        /// <summary>Trecho HTML já pronto.</summary>
        public string ValueHtml { get; private set; }
    }
}
