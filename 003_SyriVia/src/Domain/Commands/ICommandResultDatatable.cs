namespace SyriVia.Domain.Commands
{
    /// <summary>
    /// A command's result carrying one page of a DataTables server-side reply.
    /// </summary>
    public interface ICommandResultDatatable : ICommandResult
    {
        public int draw { get; set; }

        public long? recordsTotal { get; set; }

        public long recordsFiltered { get; set; }
    }
}
