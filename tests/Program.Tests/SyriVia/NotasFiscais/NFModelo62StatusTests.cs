using Xunit;
using Nota62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62.NFModelo62;

namespace Program.Tests.SyriVia.NotasFiscais;

/// <summary>
/// The NFCom note's status as the grids and the print read it: the first matching state wins.
/// </summary>
public class NFModelo62StatusTests
{
    [Theory]
    [InlineData(true, false, false, true, false, "cancelamento pendente")]
    [InlineData(false, true, false, true, false, "envio parado")]
    [InlineData(false, false, false, false, false, "pendente")]
    [InlineData(false, false, false, true, false, "com erro")]
    [InlineData(false, false, true, false, true, "cancelada")]
    [InlineData(false, false, true, false, false, "enviada")]
    public void First_matching_state_wins(bool cancelar, bool paradaEnvio, bool enviada, bool comErro, bool cancelado, string status)
    {
        var nota = new Nota62 { Cancelar = cancelar, ParadaEnvio = paradaEnvio, Enviada = enviada, ComErro = comErro, Cancelado = cancelado };

        Assert.Equal(status, nota.Status);
    }

    [Fact]
    public void Unsent_note_without_a_cancel_flag_reads_as_sent()
    {
        // Cancelado NULL (never set) does not count as "pendente".
        Assert.Equal("enviada", new Nota62 { Enviada = false, ComErro = false, Cancelado = null }.Status);
    }
}
