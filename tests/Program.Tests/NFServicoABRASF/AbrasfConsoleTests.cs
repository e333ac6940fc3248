/*
 * Runs the ABRASF console entry point in-process with standard output and error captured, then
 * checks the exit code and text for the help command and for command lines it must refuse. The
 * Console collection keeps these tests from running at the same time as other tests that swap the
 * process-wide console writers.
 */
using NFServicoABRASF;
using Xunit;

namespace Program.Tests.NFServicoABRASF;

[Collection("Console")]
public class AbrasfConsoleTests
{
    /// <summary>
    /// The console writers are process-wide, so the originals are restored in finally even when
    /// Main throws.
    /// </summary>
    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (global::NFServicoABRASF.Program.Main(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    [Fact]
    public void The_console_prints_its_help()
    {
        var (code, output, _) = Run("--help");

        Assert.Equal(0, code);
        Assert.Contains("once-monthly-nfse", output);
        Assert.Contains("--competencia", output);
    }

    /// <summary>
    /// Each row is a command line that Main must refuse with exit code 2, writing nothing to
    /// standard output and the usage text to standard error.
    /// </summary>
    [Theory]
    [InlineData("once-everything")]
    [InlineData("once-send", "--limit", "3")]
    [InlineData("once-recover-xml", "--mes", "3")]
    public void A_bad_command_line_is_refused_with_the_help(params string[] args)
    {
        var (code, output, error) = Run(args);

        Assert.Equal(2, code);
        Assert.Equal(string.Empty, output);
        Assert.Contains("Uso:", error);
    }
}
