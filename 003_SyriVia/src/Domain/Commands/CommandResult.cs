/*
 * Carries an operation's outcome as a success flag, a message and an untyped data payload.
 */
namespace SyriVia.Domain.Commands;

public class CommandResult : ICommandResult
{
    /// <summary>
    /// new CommandResult() binds here, so mensagem stays null rather than empty.
    /// </summary>
    public CommandResult() { }
    public CommandResult(bool success = false, string mensagem = "", object data = null)
    {
        this.success = success;
        this.mensagem = mensagem;
        this.data = data;
    }
    public bool success { get; set; }
    public string mensagem { get; set; }
    public object data { get; set; }
}
