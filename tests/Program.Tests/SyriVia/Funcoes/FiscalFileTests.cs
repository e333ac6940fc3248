using System.Collections.Generic;
using SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62;
using Xunit;

namespace Program.Tests.SyriVia.Funcoes;

public class DiciFileTests
{
    [Fact]
    public void DICI_NFCom_record_layout()
    {
        var linhas = new List<DICI>
        {
            new DICI
            {
                CNPJ = "12.345.678/0001-90", CodIBGE = "3550308", TipoEmpresa = "PJ", TipoAtendimento = "URBANO",
                MeioAcesso = "fibra", TipoProduto = "INTERNET", QtdeBanda = 12.50m, QtdeAcessos = 2.5m,
                TipoTecnologia = DICI.eTipoTecnologia.FTTH
            },
            new DICI { CNPJ = null, TipoTecnologia = (DICI.eTipoTecnologia)999, QtdeBanda = 100m, QtdeAcessos = 3.5m }
        };

        string[] arquivo = new RegistroArquivo(3, 2025, linhas).GerarArquivo().Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, arquivo.Length);
        Assert.Equal("CNPJ;ANO;MES;COD_IBGE;TIPO_CLIENTE;TIPO_ATENDIMENTO;TIPO_MEIO;TIPO_PRODUTO;TIPO_TECNOLOGIA;VELOCIDADE;ACESSOS", arquivo[0]);
        // CNPJ without punctuation, period from the file, product in lower case, the technology's
        // description, speed with '.' and no trailing zeros, accesses rounded half to even.
        Assert.Equal("12345678000190;2025;3;3550308;PJ;URBANO;fibra;internet;FTTH;12.5;2", arquivo[1]);
        // An unknown technology is written as 0.
        Assert.Equal(";2025;3;;;;;;0;100;4", arquivo[2]);
    }
}
