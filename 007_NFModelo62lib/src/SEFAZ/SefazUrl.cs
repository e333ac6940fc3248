using System;
using System.Collections.Generic;
using System.IO;

namespace NFModelo62_lib.SEFAZ
{
    /// <summary>
    /// The address of one NFCom web service for an environment, layout version, UF and function
    /// ("recepcao", "recepcao_evento", "consulta", "status_servico"). The list comes from the data
    /// file NFModelo62_lib.SefazUrl.txt beside the program (copied there with the library); the
    /// setting SYNCNFE_SEFAZ_URL_BASE (e.g. http://127.0.0.1:8086) puts its scheme, host and port in
    /// place of every address's, so a run here talks to this machine.
    /// </summary>
    public class SefazUrl
    {
        public const string ArquivoDados = "NFModelo62_lib.SefazUrl.txt";
        public const string VariavelUrlBase = "SYNCNFE_SEFAZ_URL_BASE";

        public eAmbienteNFCom Ambiente { get; set; }
        public string Versao { get; set; }
        public string Uf { get; set; }
        public string Funcao { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Reads the data file: one address a line, "tpAmb;versao;UFs;funcao;url", the UFs joined by
        /// commas; blank lines and lines starting with # are skipped.
        /// </summary>
        public static List<SefazUrl> GetSefazList()
        {
            string urlBase = Environment.GetEnvironmentVariable(VariavelUrlBase);
            var lista = new List<SefazUrl>();
            foreach (string linha in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ArquivoDados)))
            {
                if (linha.Trim().Length == 0 || linha.TrimStart().StartsWith("#"))
                    continue;
                string[] campos = linha.Split(';');
                foreach (string uf in campos[2].Split(','))
                {
                    lista.Add(new SefazUrl
                    {
                        Ambiente = (eAmbienteNFCom)int.Parse(campos[0].Trim()),
                        Versao = campos[1].Trim(),
                        Uf = uf.Trim().ToUpperInvariant(),
                        Funcao = campos[3].Trim(),
                        Url = ComBase(campos[4].Trim(), urlBase)
                    });
                }
            }
            return lista;
        }

        /// <summary>The address for the four keys, or "" when the list has none.</summary>
        public static string GetSefazUrl(List<SefazUrl> lista, eAmbienteNFCom ambiente, string versao, string uf, string funcao)
        {
            foreach (SefazUrl item in lista)
            {
                if (item.Ambiente == ambiente && item.Versao == versao && item.Uf == (uf ?? string.Empty).ToUpperInvariant() && item.Funcao == funcao)
                    return item.Url;
            }
            return string.Empty;
        }

        private static string ComBase(string url, string urlBase)
        {
            if (string.IsNullOrWhiteSpace(urlBase))
                return url;
            return urlBase.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}
