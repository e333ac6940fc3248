/*
 * Turns a list of DICI rows into semicolon-separated text. It writes a fixed header line, then one
 * line per row in list order, repeating the reference year and month on every line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo2122;

public class RegistroArquivo
{
    private List<DICI> _listDici;
    private int _mesReferencia;
    private int _anoReferencia;

    public RegistroArquivo(int mesReferencia, int anoReferencia, List<DICI> listDici)
    {
        _mesReferencia = mesReferencia;
        _anoReferencia = anoReferencia;
        _listDici = listDici;
    }

    public string GerarArquivo()
    {
        var arquivo = new StringBuilder();

        arquivo.Append(
            "CNPJ;ANO;MES;COD_IBGE;TIPO_CLIENTE;TIPO_ATENDIMENTO;TIPO_MEIO;TIPO_PRODUTO;TIPO_TECNOLOGIA;VELOCIDADE;ACESSOS");
        arquivo.AppendLine();
        foreach (DICI dici in _listDici)
        {
            // Strips CNPJ punctuation, so "11.222.333/0001-44" becomes "11222333000144"; a null
            // CNPJ throws here.
            arquivo.Append(dici.CNPJ.Replace(".", "").Replace("/", "").Replace("-", "") + ";");
            arquivo.Append(_anoReferencia + ";");
            arquivo.Append(_mesReferencia + ";");
            arquivo.Append(dici.CodIBGE + ";");
            arquivo.Append(dici.TipoEmpresa + ";");

            arquivo.Append(dici.GrupoDiciTipoAtendimento + ";");
            arquivo.Append(dici.GrupoDiciMeioAcesso + ";");
            // The product type is lowercased; a null value throws.
            arquivo.Append(dici.GrupoDiciTipoProduto.ToLower() + ";");
            var tipoTecnologia = dici.TipoTecnologia;
            // Looks up the enum member by name and takes its Description. TipoTecnologia must be a
            // named member: an unnamed value such as 99 prints as "99", finds no field and throws.
            var s = ((DescriptionAttribute[])typeof(DICI.ETipoTecnologia).GetField(tipoTecnologia.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), true))[0]
                .Description;
            arquivo.Append(s + ";");
            // Writes up to four decimals with a dot separator in any culture, so 10.25 gives
            // "10.25" and 50.00 gives "50".
            arquivo.Append(dici.QtdeSiciBanda.ToString("0.####", CultureInfo.InvariantCulture) + ";");
            // Rounds to the nearest integer with ties going to the even number, so 2.5 gives 2 and
            // 3.5 gives 4.
            arquivo.Append(Convert.ToInt32(dici.QtdeAcessos));
            arquivo.AppendLine();
        }
        return arquivo.ToString();
    }
}
