/*
 * Mutable outcome of a bulk copy. Nothing keeps its status flags exclusive, and Erro and Mensagem
 * stay null unless set.
 */
using System;

namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public sealed class ResultadoCopiaBulkNFModelo62
    {
        public bool Success { get; set; }
        public bool Existente { get; set; }
        public bool EmProcessamento { get; set; }
        public bool Cancelada { get; set; }
        public Exception Erro { get; set; }
        public string Mensagem { get; set; }
        public Guid GuidCopia { get; set; }
        public int Quantidade { get; set; }
    }
}
