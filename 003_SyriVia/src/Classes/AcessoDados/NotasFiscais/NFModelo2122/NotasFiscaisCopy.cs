/*
 * Wraps a nested NotasFiscais row type that holds an invoice's number, model, series, CFOP,
 * counterpart name, dates, total and cancel flag. It adds formatted text for the registration and
 * emission dates.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NotasFiscaisCopy
    {
        public class NotasFiscais
        {
            public Guid GUID { get; set; }
            public Nullable<int> NumeroNF { get; set; }
            public string Modelo { get; set; }
            public string Serie { get; set; }
            public string CFOP { get; set; }
            public string RazaoSocial { get; set; }
            public Nullable<DateTime> DataEmissao { get; set; }
            public Nullable<DateTime> DataPrestacao { get; set; }
            public decimal Total { get; set; }
            public DateTime DataCadastro { get; set; }
            public string Cadastro { get; set; }
            public Nullable<bool> Cancelado { get; set; }

            public string GeradoEm
            {
                // An unset DataCadastro is DateTime.MinValue and prints as 01/01/0001 00:00:00.
                get { return DataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
            }

            public string GeradoPor
            {
                get { return Cadastro; }
            }

            /// <summary>
            /// Prints the date only, with no time. A null DataEmissao becomes DateTime.MinValue
            /// through Convert.ToDateTime and prints as 01/01/0001.
            /// </summary>
            public string DataEmissao_Str { get { return Convert.ToDateTime(DataEmissao).ToString("dd/MM/yyyy"); } }
        }
    }
}
