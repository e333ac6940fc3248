/*
 * Writes the selected bank account, as an ID and a name, to a JSON settings file. Three preset
 * accounts are exposed; UseAccount overwrites the file with a given account, and RestoreDefault
 * switches back to the Santander SYNC preset.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SyriVia.Services.Payments
{
    public sealed class TorveDorContaBancariaConfig
    {
        public string ID { get; set; }
        public string Nome { get; set; }
    }

    public sealed class TorveDorContaBancariaConfigService
    {
        /// <summary>
        /// Shared static instances; their properties have public setters, so changing one changes
        /// it for every user of this class.
        /// </summary>
        public static readonly TorveDorContaBancariaConfig SantanderSync = new TorveDorContaBancariaConfig
        {
            ID = "2002",
            Nome = "Santander SYNC"
        };

        public static readonly TorveDorContaBancariaConfig SantanderTorveDor = new TorveDorContaBancariaConfig
        {
            ID = "3002",
            Nome = "Santander BOELETONOW"
        };

        public static readonly TorveDorContaBancariaConfig BradescoTorveDor = new TorveDorContaBancariaConfig
        {
            ID = "4002",
            Nome = "Bradesco BOELETONOW"
        };

        private const string DefaultConfigPath = @"C:\inetpub\wwwroot\TorveDorV2\Producao\Admin-Old\Files\Configuracoes\configContaBancaria.json";
        private readonly string _configPath;

        /// <summary>
        /// Null or blank paths fall back to the fixed default path.
        /// </summary>
        public TorveDorContaBancariaConfigService(string configPath = null)
        {
            _configPath = string.IsNullOrWhiteSpace(configPath) ? DefaultConfigPath : configPath;
        }

        public void UseAccount(TorveDorContaBancariaConfig account)
        {
            // Rejects the account before touching disk, so an invalid call leaves the current file
            // unchanged.
            if (account == null || string.IsNullOrWhiteSpace(account.ID) || string.IsNullOrWhiteSpace(account.Nome))
            {
                throw new ArgumentException("Conta TorveDor inválida.", nameof(account));
            }

            // Creates missing folders; a bare file name has no directory part and is written
            // relative to the working directory.
            var directory = Path.GetDirectoryName(_configPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonConvert.SerializeObject(new { ID = account.ID, Nome = account.Nome }, Formatting.Indented);
            // Overwrites the whole file in UTF-8 without a byte-order mark; only ID and Nome are
            // written.
            File.WriteAllText(_configPath, json, new UTF8Encoding(false));
        }

        public void RestoreDefault()
        {
            UseAccount(SantanderSync);
        }
    }
}
