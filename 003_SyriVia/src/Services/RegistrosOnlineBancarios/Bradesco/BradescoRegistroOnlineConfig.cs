/*
 * Builds the settings for Bradesco online registration and for WebTA file transfer from a
 * ContasBancarias record, and puts them into a consistent form. FromContaBancaria reads only the
 * certificate thumbprint, picks the environment from Utils.Homologacao and rejects a blank
 * thumbprint. FromContaBancariaForWebTa goes through CreateWebTaValbeVoConfig, which fixes
 * production settings, the default endpoint and a key file found on disk. Both paths end with
 * Normalize, so callers get non-null trimmed strings, an uppercase thumbprint and a positive block
 * size.
 */
using SyriVia.Classes.AcessoDados.Cadastros;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace SyriVia.Services.RegistrosOnlineBancarios.Bradesco
{
    public class BradescoRegistroOnlineConfig
    {
        public const string AmbienteHomologacao = "homologacao";
        public const string AmbienteProducao = "producao";
        public const string WebTaEndpointProducaoPadrao = "https://www.webtatransferenciadearquivos.bradesco.com.br:443/webta/services/WSWEBTA";
        public const string WebTaChaveArquivoValbeVo = "transferencia201908231410.bin";
        public const string WebTaDiretorioDllBradesco = "DLLBradesco";
        public const string WebTaDiretorioRetornoLegadoPadrao = @"C:\WebTaBradesco\Retorno";
        private const string WebTaChaveSenhaValbeVo = "WEBTA_KEY_PASSWORD";

        public string ThumbprintCertificado { get; set; } = string.Empty;
        /// <summary>
        /// NormalizeAmbiente treats anything other than production, in any letter case, as
        /// homologation, so this default and any unknown value mean the same thing.
        /// </summary>
        public string Ambiente { get; set; } = AmbienteHomologacao;
        public string WebTaEndpoint { get; set; } = string.Empty;
        public string WebTaChaveCaminho { get; set; } = string.Empty;
        public string WebTaChaveSenha { get; set; } = string.Empty;
        public string WebTaDiretorioRetorno { get; set; } = string.Empty;
        public string WebTaDiretorioRetornoLegado { get; set; } = WebTaDiretorioRetornoLegadoPadrao;
        public string WebTaDiretorioRemessa { get; set; } = string.Empty;
        /// <summary>
        /// Normalize puts 8192 back when this is zero or negative.
        /// </summary>
        public int WebTaTamanhoBloco { get; set; } = 8192;
        public bool ProcessarPastasLocaisMesmoSemWebTa { get; set; } = true;

        /// <summary>
        /// Goes through NormalizeAmbiente on every read, so null, blank or misspelled values count
        /// as homologation: "xyz" gives true and " PRODUCAO " gives false.
        /// </summary>
        public bool Homologacao => string.Equals(NormalizeAmbiente(Ambiente), AmbienteHomologacao, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Changes this instance in place, and a second call leaves the values unchanged. Null
        /// strings become empty, but a null or whitespace legacy return directory falls back to its
        /// default path instead.
        /// </summary>
        public void Normalize()
        {
            ThumbprintCertificado = NormalizeThumbprint(ThumbprintCertificado);
            Ambiente = NormalizeAmbiente(Ambiente);
            WebTaEndpoint = (WebTaEndpoint ?? string.Empty).Trim();
            WebTaChaveCaminho = (WebTaChaveCaminho ?? string.Empty).Trim();
            WebTaChaveSenha = (WebTaChaveSenha ?? string.Empty).Trim();
            WebTaDiretorioRetorno = (WebTaDiretorioRetorno ?? string.Empty).Trim();
            WebTaDiretorioRetornoLegado = string.IsNullOrWhiteSpace(WebTaDiretorioRetornoLegado)
                ? WebTaDiretorioRetornoLegadoPadrao
                : WebTaDiretorioRetornoLegado.Trim();
            WebTaDiretorioRemessa = (WebTaDiretorioRemessa ?? string.Empty).Trim();
            if (WebTaTamanhoBloco <= 0)
                WebTaTamanhoBloco = 8192;
        }

        /// <summary>
        /// Unlike the WebTA path, this throws when the normalized thumbprint is empty; for example
        /// "  " becomes "" and is rejected.
        /// </summary>
        public static BradescoRegistroOnlineConfig FromContaBancaria(ContasBancarias contaBancaria)
        {
            BradescoRegistroOnlineConfig config = ReadBaseConfig(contaBancaria);
            if (string.IsNullOrWhiteSpace(config.ThumbprintCertificado))
                throw new InvalidOperationException("Thumbprint do certificado nao configurado para o Bradesco.");

            return config;
        }

        public static BradescoRegistroOnlineConfig FromContaBancariaForWebTa(ContasBancarias contaBancaria)
        {
            return CreateWebTaValbeVoConfig(contaBancaria);
        }

        /// <summary>
        /// Only the thumbprint comes from the account; environment, endpoint, key path, key
        /// password, directories and block size are fixed here. The thumbprint is not checked, so
        /// an account without one still yields a config with an empty thumbprint.
        /// </summary>
        public static BradescoRegistroOnlineConfig CreateWebTaValbeVoConfig(ContasBancarias contaBancaria)
        {
            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao informada para configurar o WebTA do Bradesco.");

            BradescoRegistroOnlineConfig config = new BradescoRegistroOnlineConfig
            {
                ThumbprintCertificado = contaBancaria.RegistroOnlineImpressaoDigitalCertificado ?? string.Empty,
                Ambiente = AmbienteProducao,
                WebTaEndpoint = WebTaEndpointProducaoPadrao,
                WebTaChaveCaminho = ResolveWebTaChaveCaminhoValbeVo(),
                WebTaChaveSenha = WebTaChaveSenhaValbeVo,
                WebTaDiretorioRetorno = string.Empty,
                WebTaDiretorioRetornoLegado = WebTaDiretorioRetornoLegadoPadrao,
                WebTaDiretorioRemessa = string.Empty,
                WebTaTamanhoBloco = 8192,
                ProcessarPastasLocaisMesmoSemWebTa = true
            };
            config.Normalize();
            return config;
        }

        /// <summary>
        /// The environment follows the global Utils.Homologacao flag, not any field of the account.
        /// </summary>
        private static BradescoRegistroOnlineConfig ReadBaseConfig(ContasBancarias contaBancaria)
        {
            if (contaBancaria == null)
                throw new InvalidOperationException("Conta bancaria nao informada para configurar o registro online do Bradesco.");

            BradescoRegistroOnlineConfig config = new BradescoRegistroOnlineConfig
            {
                ThumbprintCertificado = contaBancaria.RegistroOnlineImpressaoDigitalCertificado ?? string.Empty,
                Ambiente = Utils.Homologacao ? AmbienteHomologacao : AmbienteProducao
            };
            config.Normalize();
            return config;
        }

        /// <summary>
        /// Removes only the space character inside the string, not tabs or other whitespace; Trim
        /// then strips whitespace at the ends. For example, "ab cd 12" becomes "ABCD12".
        /// </summary>
        public static string NormalizeThumbprint(string thumbprint)
        {
            return (thumbprint ?? string.Empty)
                .Replace(" ", string.Empty)
                .Trim()
                .ToUpperInvariant();
        }

        public static string NormalizeAmbiente(string ambiente)
        {
            return string.Equals((ambiente ?? string.Empty).Trim(), AmbienteProducao, StringComparison.OrdinalIgnoreCase)
                ? AmbienteProducao
                : AmbienteHomologacao;
        }

        /// <summary>
        /// Tries four candidates in order: the application base directory, its DLLBradesco
        /// subfolder, the current working directory, then that directory's subfolder. The first one
        /// that exists wins.
        /// </summary>
        private static string ResolveWebTaChaveCaminhoValbeVo()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string currentDirectory = Directory.GetCurrentDirectory();
            string[] candidatos =
            {
                Path.Combine(baseDirectory, WebTaChaveArquivoValbeVo),
                Path.Combine(baseDirectory, WebTaDiretorioDllBradesco, WebTaChaveArquivoValbeVo),
                Path.Combine(currentDirectory, WebTaChaveArquivoValbeVo),
                Path.Combine(currentDirectory, WebTaDiretorioDllBradesco, WebTaChaveArquivoValbeVo)
            };

            foreach (string candidato in candidatos)
            {
                if (File.Exists(candidato))
                    return candidato;
            }

            // When no candidate exists, the base-directory path is returned anyway, so the caller
            // can receive a path to a file that is not there.
            return candidatos[0];
        }
    }
}
