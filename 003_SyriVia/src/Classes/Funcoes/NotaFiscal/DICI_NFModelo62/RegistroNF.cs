/*
 * Pairs one note with its recipient and item count, built in one of two ways. The public
 * constructor queries the items and the recipient by the note's ID and counts the items. The
 * internal one takes a precomputed count and recipient, leaves Itens empty and runs no query.
 */
using System.Collections.Generic;
using SyriVia.BusinessObject;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62;

public class RegistroNF
{
    private readonly Dados.NFModelo62 _mestre;
    private readonly List<Dados.NFModelo62_Itens> _itens;
    private readonly Dados.NFModelo62_Destinatario _destinatario;
    private readonly int _totalItens;
    internal Dados.NFModelo62 Mestre => _mestre;
    internal List<Dados.NFModelo62_Itens> Itens => _itens;
    internal int TotalItens => _totalItens;
    internal Dados.NFModelo62_Destinatario Destinatario => _destinatario;

        
    public RegistroNF(Dados.NFModelo62 nota, UsuarioBO usuario)
    {
        Banco.NFModelo62_Itens dtMestre = new(usuario);
        Banco.NFModelo62_Destinatario dtDestinatario = new(usuario);
        _mestre = nota;
        _itens = dtMestre.SelectByNotaFiscalID(nota.NotaFiscalID);
        _destinatario = dtDestinatario.SelectByNotaFiscalID(nota.NotaFiscalID);
        // A null item list counts as zero items.
        _totalItens = _itens?.Count ?? 0;
    }

    internal RegistroNF(Dados.NFModelo62 nota, int totalItens, Dados.NFModelo62_Destinatario destinatario)
    {
        _mestre = nota;
        // Itens stays empty here even when totalItens is positive; only TotalItens holds the real
        // count.
        _itens = [];
        _destinatario = destinatario;
        _totalItens = totalItens;
    }
}
