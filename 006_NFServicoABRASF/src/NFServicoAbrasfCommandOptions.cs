/// <summary>
/// Parses command-line arguments into a command name plus options and checks which options are
/// allowed with which command. Parse reads an optional leading command, then options given as
/// --name value or --name=value, and finally rejects options that belong to another command. The
/// monthly options feed ShouldRunAnnualAdjustment and GetAnnualAdjustmentSkipReason, which decide
/// whether a monthly run was complete enough to start the annual adjustment and, if not, why.
/// Invalid input is reported by throwing ArgumentException with a message meant for the user.
/// </summary>
public sealed class NFServicoAbrasfCommandOptions
{
    /// <summary>
    /// Lookup ignores case, although Parse lowercases the command before checking it.
    /// </summary>
    private static readonly HashSet<string> ValidCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "continuous",
        "service",
        "once-screen",
        "once-send",
        "once-cancel",
        "once-monthly-nfse",
        "once-recover-xml"
    };

    /// <summary>
    /// Holds normalized 14-digit CNPJs in the order they were first given, without duplicates.
    /// </summary>
    private readonly List<string> cnpjs = [];

    /// <summary>
    /// Used when no command is given, matching the last line of the help text.
    /// </summary>
    public string Command { get; private set; } = "once-screen";
    public int? ContaBancariaId { get; private set; }
    public DateTime? Competencia { get; private set; }
    public int? Limit { get; private set; }
    public IReadOnlyList<string> Cnpjs => cnpjs;
    public bool ShowHelp { get; private set; }
    public bool AllXml { get; private set; }
    public int? XmlYear { get; private set; }
    public int? XmlMonth { get; private set; }
    public string? XmlPrestador { get; private set; }

    public bool IsRecoveryCommand => Command.Equals("once-recover-xml", StringComparison.OrdinalIgnoreCase);
    public bool IsMonthlyNfseCommand => Command.Equals("once-monthly-nfse", StringComparison.OrdinalIgnoreCase);

    public bool ShouldRunAnnualAdjustment(DateTime referenceDate)
    {
        // Only a full monthly run for the current month qualifies: a --limit or --cnpj filter
        // makes the run partial, and a missing Competencia counts as the current month. Example:
        // on any day of a month, a Competencia set to the previous month returns false.
        var currentCompetence = new DateTime(referenceDate.Year, referenceDate.Month, 1);
        var monthlyCompetence = Competencia ?? currentCompetence;

        return IsMonthlyNfseCommand
            && !Limit.HasValue
            && Cnpjs.Count == 0
            && monthlyCompetence == currentCompetence;
    }

    public string GetAnnualAdjustmentSkipReason(DateTime referenceDate)
    {
        // Checks the same conditions as ShouldRunAnnualAdjustment and returns the first one that
        // fails. The empty result matches the case where that method returns true, so the two
        // methods must change together.
        if (!IsMonthlyNfseCommand)
        {
            return "o comando executado não é o faturamento mensal ABRASF";
        }

        if (Limit.HasValue)
        {
            return "a execução mensal possui --limit e é parcial";
        }

        if (Cnpjs.Count > 0)
        {
            return "a execução mensal possui filtro --cnpj e é parcial";
        }

        var currentCompetence = new DateTime(referenceDate.Year, referenceDate.Month, 1);
        var monthlyCompetence = Competencia ?? currentCompetence;
        if (monthlyCompetence != currentCompetence)
        {
            return $"a competência {monthlyCompetence:MM/yyyy} não é o mês atual {currentCompetence:MM/yyyy}";
        }

        return string.Empty;
    }

    public static NFServicoAbrasfCommandOptions Parse(string[] args)
    {
        var options = new NFServicoAbrasfCommandOptions();
        if (args == null || args.Length == 0)
        {
            return options;
        }

        var index = 0;
        // Only a first argument without the -- prefix is taken as a command; otherwise the default
        // command stays and option parsing starts at index 0.
        if (!string.IsNullOrWhiteSpace(args[0]) && !args[0].StartsWith("--", StringComparison.Ordinal))
        {
            var first = args[0].Trim().ToLowerInvariant();
            if (first is "help" or "--help" or "-h")
            {
                options.ShowHelp = true;
                return options;
            }

            if (!ValidCommands.Contains(first))
            {
                throw new ArgumentException($"Comando invalido: {args[0]}");
            }

            options.Command = first;
            index = 1;
        }

        while (index < args.Length)
        {
            var current = args[index] ?? string.Empty;
            // Null and blank arguments are skipped.
            if (string.IsNullOrWhiteSpace(current))
            {
                index++;
                continue;
            }

            // Help stops parsing at once, so later arguments are not validated.
            if (current is "--help" or "-h")
            {
                options.ShowHelp = true;
                return options;
            }

            if (current == "--todos")
            {
                if (options.AllXml)
                {
                    throw new ArgumentException("--todos informado mais de uma vez.");
                }

                options.AllXml = true;
                index++;
                continue;
            }

            string optionName;
            string rawValue;
            // With an equals sign the value is inline. Without one, the next argument is taken as
            // the value whatever it looks like, so --limit --cnpj fails when --cnpj is parsed as a
            // number.
            var separatorIndex = current.IndexOf('=');
            if (separatorIndex >= 0)
            {
                optionName = current[..separatorIndex];
                rawValue = current[(separatorIndex + 1)..];
                index++;
            }
            else
            {
                optionName = current;
                if (index + 1 >= args.Length)
                {
                    throw new ArgumentException($"Valor não informado para a opção {optionName}.");
                }

                rawValue = args[index + 1];
                index += 2;
            }

            switch (optionName.Trim().ToLowerInvariant())
            {
                case "--ano":
                    options.XmlYear = ParseInt(rawValue, "--ano");
                    if (options.XmlYear is < 1900 or > 9998)
                    {
                        throw new ArgumentException("Ano inválido.");
                    }

                    break;
                case "--mes":
                    options.XmlMonth = ParseInt(rawValue, "--mes");
                    // ParseInt already rejects zero and negatives, so only the upper bound is left
                    // to check, giving 1 to 12.
                    if (options.XmlMonth is > 12)
                    {
                        throw new ArgumentException("Mês deve estar entre 1 e 12.");
                    }

                    break;
                case "--prestador":
                    // Keeps only ASCII digits, so punctuation in a formatted CNPJ is dropped
                    // before the length check.
                    options.XmlPrestador = new string(rawValue.Where(char.IsAsciiDigit).ToArray());
                    if (options.XmlPrestador.Length != 14)
                    {
                        throw new ArgumentException("Informe os 14 dígitos do CNPJ do prestador.");
                    }

                    break;
                case "--conta-bancaria":
                    options.ContaBancariaId = ParseInt(rawValue, "--conta-bancaria");
                    break;
                case "--competencia":
                    options.Competencia = ParseCompetencia(rawValue);
                    break;
                case "--limit":
                    options.Limit = ParseInt(rawValue, "--limit");
                    break;
                case "--cnpj":
                    options.AddCnpjs(rawValue);
                    break;
                default:
                    throw new ArgumentException($"Opção não suportada: {optionName}");
            }
        }

        // Monthly options are rejected for every other command, even when they parsed correctly.
        if (!options.IsMonthlyNfseCommand && (
            options.ContaBancariaId.HasValue
            || options.Competencia.HasValue
            || options.Limit.HasValue
            || options.Cnpjs.Count > 0))
        {
            throw new ArgumentException("--conta-bancaria, --competencia, --limit e --cnpj são opções exclusivas de once-monthly-nfse.");
        }

        if (options.IsRecoveryCommand)
        {
            if (options.AllXml == options.XmlYear.HasValue || options.XmlMonth.HasValue && !options.XmlYear.HasValue)
            {
                throw new ArgumentException("Recuperação exige --todos ou --ano; --mes exige --ano.");
            }
        }
        else if (options.AllXml || options.XmlYear.HasValue || options.XmlMonth.HasValue || options.XmlPrestador is not null)
        {
            throw new ArgumentException("--todos, --ano, --mes e --prestador são exclusivos de once-recover-xml.");
        }

        return options;
    }

    private void AddCnpjs(string value)
    {
        // Accepts several CNPJs in one option, separated by comma or semicolon, and the option may
        // also be repeated.
        var raw = (value ?? string.Empty)
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).Where(item => item.Length > 0).ToArray();
        if (raw.Length == 0)
        {
            throw new ArgumentException("Informe ao menos um CNPJ em --cnpj.");
        }

        foreach (var item in raw)
        {
            // Formatting characters are removed and exactly 14 digits must remain; a value that
            // duplicates an earlier one after normalization is skipped.
            var digits = new string(item.Where(char.IsDigit).ToArray());
            if (digits.Length != 14)
            {
                throw new ArgumentException($"CNPJ inválido em --cnpj: {item}. Informe os 14 dígitos.");
            }

            if (!cnpjs.Contains(digits, StringComparer.Ordinal))
            {
                cnpjs.Add(digits);
            }
        }
    }

    private static int ParseInt(string value, string optionName)
    {
        // Zero and negative numbers are rejected along with non-numeric text, for every option
        // that uses this method.
        if (!int.TryParse(value, out var result) || result <= 0)
        {
            throw new ArgumentException($"O valor de {optionName} deve ser numerico e maior que zero.");
        }

        return result;
    }

    private static DateTime ParseCompetencia(string value)
    {
        string[] formats =
        [
            "yyyy-MM",
            "yyyyMM",
            "MM/yyyy",
            "yyyy-MM-dd",
            "dd/MM/yyyy"
        ];

        // Exact invariant formats are tried first, then a general pt-BR parse. Either way the day
        // is reset to 1, so a full dd/MM/yyyy date keeps only its month and year.
        if (DateTime.TryParseExact(
                value,
                formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed)
            || DateTime.TryParse(
                value,
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR"),
                System.Globalization.DateTimeStyles.None,
                out parsed))
        {
            return new DateTime(parsed.Year, parsed.Month, 1);
        }

        throw new ArgumentException($"Competência inválida: {value}. Use yyyy-MM.");
    }

    public static string GetHelpText()
    {
        var lines = new[]
        {
            "Uso:",
            "  ConsoleEnvioNFServicoABRASF once-recover-xml (--todos | --ano <AAAA> [--mes <MM>]) [--prestador <CNPJ>]",
            "  ConsoleEnvioNFServicoABRASF [once-screen|once-send|once-cancel|once-monthly-nfse|continuous] [--conta-bancaria <id>] [--competencia <yyyy-MM>] [--limit <quantidade>] [--cnpj <documento>]",
            string.Empty,
            "Comandos:",
            "  once-recover-xml      Consulta notas autorizadas do V2, inclusive canceladas, e salva em consulta/CNPJ/AAAA/MM/data-consulta",
            "  continuous           Mantém o console aberto e varre NFS-e pendentes de envio/cancelamento a cada 60 segundos",
            "  service              Alias de continuous",
            "  once-screen          Executa envio e cancelamento pendentes uma vez",
            "  once-send            Executa apenas envio pendente uma vez",
            "  once-cancel          Executa apenas cancelamento pendente uma vez",
            "  once-monthly-nfse    Gera NFSe mensal, boleto e e-mail; ao terminar uma execução completa do mês atual, chama o reajuste anual",
            string.Empty,
            "Opções:",
            "  --conta-bancaria <id>   Conta Bradesco online a usar no boleto mensal",
            "  --competencia <yyyy-MM> Competência do mensal; sem informar usa o mês atual",
            "  --limit <quantidade>     Processa os próximos clientes pendentes, ignorando faturamentos concluídos; sem informar processa todos os pendentes",
            "  --cnpj <documento>       Processa somente o CNPJ informado no mensal; repita a opção para mais de um CNPJ",
            string.Empty,
            "Se nenhum comando for informado, executa once-screen e encerra."
        };

        // Lines are joined with the platform newline.
        return string.Join(Environment.NewLine, lines);
    }
}
