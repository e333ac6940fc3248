namespace SyriVia.Domain.Commands
{
    /// <summary>
    /// Command result contract: success flag, message and an untyped data payload.
    /// </summary>
    public interface ICommandResult
    {
        public bool success { get; set; }

        public string mensagem { get; set; }

        public object data { get; set; }
    }
}
