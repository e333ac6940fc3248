/*
 * Turns a list of DICI rows for one reference month and year into semicolon-separated text with a
 * fixed header line. Each row is one line and always has eleven fields. The year and month come
 * from the constructor, not from the rows. The text is built in memory and returned, and nothing
 * is written to disk here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62
{
    public class RegistroArquivo
    {
        private readonly List<DICI> _listDici;

        private readonly int _mesReferencia;

        private readonly int _anoReferencia;

        public RegistroArquivo(int mesReferencia, int anoReferencia, List<DICI> listDici)
        {
            _mesReferencia = mesReferencia;
            _anoReferencia = anoReferencia;
            // A null list is replaced by an empty one, so GerarArquivo then returns only the
            // header line and a line break.
            _listDici = listDici ?? new List<DICI>();
        }

        public string GerarArquivo()
        {
            var arquivo = new StringBuilder();
            //Header
            arquivo.Append("CNPJ;ANO;MES;COD_IBGE;TIPO_CLIENTE;TIPO_ATENDIMENTO;TIPO_MEIO;TIPO_PRODUTO;TIPO_TECNOLOGIA;VELOCIDADE;ACESSOS");
            arquivo.AppendLine();
            foreach (var item in _listDici)
            {
                // Dots, slashes and hyphens are removed from the CNPJ, so "00.000.000/0000-00"
                // becomes "00000000000000". A null CNPJ becomes an empty field.
                arquivo.Append($"{(item.CNPJ ?? string.Empty).Replace(".", "").Replace("/", "").Replace("-", "")};");
                arquivo.Append($"{_anoReferencia};");
                arquivo.Append($"{_mesReferencia};");
                arquivo.Append($"{item.CodIBGE};");
                arquivo.Append($"{item.TipoEmpresa};");
                arquivo.Append($"{item.TipoAtendimento};");
                arquivo.Append($"{item.MeioAcesso};");
                // The product type is lower-cased with the invariant culture so the result does
                // not depend on the server locale.
                arquivo.Append($"{(item.TipoProduto ?? string.Empty).ToLowerInvariant()};");
                var tipoTecnologia = item.TipoTecnologia;
                // The enum's Description is looked up through the field whose name is ToString()
                // of the value. A value with no named member, such as (eTipoTecnologia)99, has
                // ToString() "99", so GetField returns null.
                var descricaoEnum = (DescriptionAttribute[])typeof(DICI.eTipoTecnologia).GetField(tipoTecnologia.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), true);
                // When no Description is found, the field falls back to "0", the same text as
                // SEM_DICI.
                var tipoTecnologiaDescricao = descricaoEnum != null && descricaoEnum.Length > 0 ? descricaoEnum[0].Description : "0";
                arquivo.Append($"{tipoTecnologiaDescricao};");
                // InvariantCulture forces a dot as the decimal mark, which keeps commas from
                // colliding with the ';' separator.
                arquivo.Append(item.QtdeBanda.ToString("0.####", CultureInfo.InvariantCulture) + ";");
                // The accesses field is last on the line, so no ';' follows it.
                arquivo.Append(Convert.ToInt32(item.QtdeAcessos));
                arquivo.AppendLine();
            }
            return arquivo.ToString();
        }
    }
}
