/*
 * Adds draw, recordsTotal and recordsFiltered counters to the result shape for paged table
 * responses.
 */
namespace SyriVia.Domain.Commands;

public class CommandResultDatatable : ICommandResultDatatable
{
    public CommandResultDatatable() { }
    /// <summary>
    /// Defaults leave recordsTotal null but recordsFiltered 0. Calling new CommandResultDatatable()
    /// picks the parameterless overload, so mensagem stays null.
    /// </summary>
    public CommandResultDatatable(bool success = false, string mensagem = "", object data = null,
                                  int draw = 0, long? recordsTotal = null, long recordsFiltered = 0)
    {
        this.success = success;
        this.mensagem = mensagem;
        this.data = data;
        this.draw = draw;
        this.recordsTotal = recordsTotal;
        this.recordsFiltered = recordsFiltered;
    }

    public bool success { get; set; }
    public string mensagem { get; set; }
    public object data { get; set; }
    public int draw { get; set; }
    public long? recordsTotal { get; set; }
    public long recordsFiltered { get; set; }
}
