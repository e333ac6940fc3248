/*
 * Stores one error message per row for a note, linked through NotaFiscalID and collected in
 * NFModelo62.Erros. DataErro is nullable, so an error can be stored without a time.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{

    public class NFModelo62_Erros
    {
        private long iD;
        private long notaFiscalID;
        private DateTime? dataErro;
        private string erro;

        public long ID { get => iD; set => iD = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public DateTime? DataErro { get => dataErro; set => dataErro = value; }
        public string Erro { get => erro; set => erro = value; }
        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
