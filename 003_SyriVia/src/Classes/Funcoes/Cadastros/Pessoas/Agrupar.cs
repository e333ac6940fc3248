/*
 * Links a company's person to a paying person so that the payer's receivables take over, and
 * shifts the due dates of a person's open receivables. ConcluirAgrupar checks the inputs and may
 * call EnsurePayerReceivablesForFirstGrouping to create the payer's first instalments. It then
 * updates the payer's values, zeroes the grouped company's titles and records the link, all inside
 * one scope that is completed only after every write succeeds. ModificarData finds the current due
 * date and hands the month shift to AtualizarVencimentosSequenciais. Each public operation first
 * resets its own status properties and Error, and callers read them afterwards.
 */
using SyriVia.Classes.AcessoBanco.Cadastros;
using SyriVia.Classes.AcessoBanco.Financeiro;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Financeiro;
using SyriVia.Services;
using SyriVia.Services.Payments;
using System;
using System.Linq;
using SyriVia.BusinessObject;
using E = SyriVia.Classes.AcessoDados.MenuSync;

namespace SyriVia.Classes.Funcoes.Cadastros.Pessoas
{
    public class Agrupar
    {
        /// <summary>
        /// May be null, since that is the constructor default. ConcluirAgrupar and NovoGrupo check
        /// its UserID before any write and return an error message instead.
        /// </summary>
        private readonly UsuarioBO _usuario;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.Empresas _dtEmpresas;
        private readonly SyriVia.Classes.AcessoBanco.Cadastros.Pessoas _dtPessoas;
        private readonly SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber _dtContasReceber;

        /// <summary>
        /// Status left by the last call. Each operation resets only the flags it sets, so
        /// SucessoNovoGrupo, for example, keeps its old value across ConcluirAgrupar.
        /// </summary>
        public bool EmpresaIsAgrupada { get; private set; }
        public bool PessoaIsAgrupada { get; private set; }
        public bool AtualizouValoresPagador { get; private set; }
        public bool ZerouAgrupado { get; private set; }
        public bool AlterouVencimentos { get; private set; }
        public bool SucessoNovoGrupo { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// All three data-access objects share the given user, which may be null.
        /// </summary>
        public Agrupar(UsuarioBO usuario = null)
        {
            _usuario = usuario;
            _dtEmpresas = new SyriVia.Classes.AcessoBanco.Cadastros.Empresas(_usuario);
            _dtPessoas = new SyriVia.Classes.AcessoBanco.Cadastros.Pessoas(_usuario);
            _dtContasReceber = new SyriVia.Classes.AcessoBanco.Financeiro.ContasReceber(_usuario);
        }

        /// <summary>
        /// Returns a success flag and a message. Validation failures return the message without
        /// touching Error; failures from the value update onward also store it in Error.
        /// </summary>
        public (bool Sucesso, string Mensagem) ConcluirAgrupar(Classes.AcessoDados.Cadastros.Pessoas pessoaAgrupada, Classes.AcessoDados.Cadastros.Pessoas pagador, bool cobrarProporcional)
        {
            // Checked before the scope opens, so a call without a user does no database work.
            if (_usuario?.UserID == null)
                return (false, "Usuário não identificado para registrar o agrupamento.");

            // Every read and write below runs in this scope; Complete is reached only at the end,
            // so each early return leaves it uncompleted.
            using (var transaction = Connection.BeginSharedSerializableTransactionScope())
            {
                // Called first inside the scope, before any receivable is read.
                AnnualReceivablesService.LockCurrentTransaction();

                // Reset after the scope opens, so these flags describe only this call.
                EmpresaIsAgrupada = false;
                PessoaIsAgrupada = false;
                AtualizouValoresPagador = false;
                ZerouAgrupado = false;
                Error = string.Empty;

                if (pessoaAgrupada == null)
                    return (false, "Pessoa agrupada inválida.");

                if (pagador == null)
                    return (false, "Pagador inválido.");

                // The grouped person is reached through its origin company, so a person with no
                // EmpresaOrigemID cannot be grouped.
                if (!pessoaAgrupada.EmpresaOrigemID.HasValue)
                    return (false, "Empresa vinculada ao agrupado não encontrada.");

                var empresa = _dtEmpresas.SelectByID(pessoaAgrupada.EmpresaOrigemID.Value);
                if (empresa == null)
                    return (false, "Empresa da pessoa agrupada não encontrada.");

                EmpresaIsAgrupada = _dtEmpresas.isAgrupada(empresa.EmpresaID);
                if (EmpresaIsAgrupada)
                    return (false, "Esta empresa já está agrupada.");

                // This check uses the company's CNPJ, not pessoaAgrupada.CNPJCPF.
                PessoaIsAgrupada = _dtPessoas.isAgrupada(empresa.CNPJ);
                if (PessoaIsAgrupada)
                    return (false, "Esta pessoa já está agrupada.");

                // The grouped company's current receivable, looked up by CNPJ and company ID; its
                // PessoaID is needed later to load the open titles.
                var vencimentoEmpresa = _dtContasReceber.SelectByVencimentosParaZerarSync(empresa.CNPJ, empresa.EmpresaID);
                if (vencimentoEmpresa == null || !vencimentoEmpresa.ContaReceberID.HasValue || !vencimentoEmpresa.PessoaID.HasValue)
                    return (false, "Não foi possível localizar os vencimentos da empresa a ser agrupada.");

                var vencimentoPagador = _dtContasReceber.SelectByVencimentosParaZerarSync2(pagador.CNPJCPF, (int)pagador.PessoaID);
                // When the payer has no receivable yet and the company has a due date, the payer's
                // instalments are created from that date and the lookup is repeated. With no
                // company due date, the check below fails instead.
                if (vencimentoPagador == null || !vencimentoPagador.ContaReceberID.HasValue)
                {
                    if (vencimentoEmpresa.DataVencimento.HasValue)
                    {
                        // Opens its own scope and lock within this one, and returns success
                        // without inserting if the payer already has instalments.
                        var statusRecebimentos = EnsurePayerReceivablesForFirstGrouping(pagador, vencimentoEmpresa.DataVencimento.Value);
                        if (!statusRecebimentos.Success)
                            return statusRecebimentos;

                        vencimentoPagador = _dtContasReceber.SelectByVencimentosParaZerarSync2(pagador.CNPJCPF, (int)pagador.PessoaID);
                    }
                }

                if (vencimentoPagador == null || !vencimentoPagador.ContaReceberID.HasValue)
                    return (false, "Não foi possível localizar os vencimentos do pagador.");

                // Payer due date minus company due date in whole days. For example, a payer on the
                // 20th and a company on the 10th of the same month give 10, and the reverse gives
                // -10. It stays 0 if either date is missing.
                var diasDiferenca = 0;
                if (vencimentoPagador.DataVencimento.HasValue && vencimentoEmpresa.DataVencimento.HasValue)
                    diasDiferenca = (vencimentoPagador.DataVencimento.Value.Date - vencimentoEmpresa.DataVencimento.Value.Date).Days;

                var proporcional = 0M;
                // Thirty-day pro rata of the company's plan total. For example, a total of 90 and
                // 10 days give 90 / 30 × 10 = 30; negative days give a negative amount.
                if (cobrarProporcional && empresa.VALORTOTALPLANO > 0)
                    proporcional = (empresa.VALORTOTALPLANO / 30M) * diasDiferenca;

                // The open titles are loaded by the PessoaID from the company's receivable, and an
                // empty list stops the grouping.
                var abertosPagador = _dtContasReceber.SelectOpenByPessoaID(vencimentoEmpresa.PessoaID.Value, false);
                if (abertosPagador == null || abertosPagador.Count == 0)
                    return (false, "Nenhum titulo aberto encontrado para agrupar.");

                // Called with the payer, the grouped person and the user before any receivable
                // value changes.
                var annualReceivablesService = new AnnualReceivablesService();
                annualReceivablesService.EnsureGroupingHorizon(
                    pagador.PessoaID,
                    pessoaAgrupada.PessoaID,
                    _usuario.UserID.Value
                );

                // Moves values onto the payer using both receivable IDs, the company CNPJ and the
                // pro rata amount, which may be zero or negative.
                AtualizouValoresPagador = _dtContasReceber.AtualizarValoresClienteSyncPagador(
                    pagador.PessoaID,
                    pessoaAgrupada.PessoaID,
                    vencimentoPagador.ContaReceberID.Value,
                    vencimentoEmpresa.ContaReceberID.Value,
                    empresa.CNPJ,
                    proporcional
                );

                if (!AtualizouValoresPagador)
                {
                    Error = "Não foi possível atualizar o valor do pagador.";
                    return (false, Error);
                }

                // The dates were optional for the pro rata but zeroing needs both. Returning here
                // leaves the value update above inside the uncompleted scope.
                if (!vencimentoPagador.DataVencimento.HasValue || !vencimentoEmpresa.DataVencimento.HasValue)
                {
                    Error = "Não foi possível localizar as datas de vencimento para zerar os títulos.";
                    return (false, Error);
                }

                // Zeroes the grouped company's titles, identified by CNPJ and company ID, and
                // passes both due dates.
                ZerouAgrupado = _dtContasReceber.ZerarAgrupadorClienteSync(
                    empresa.CNPJ,
                    empresa.EmpresaID,
                    vencimentoPagador.DataVencimento.Value,
                    vencimentoEmpresa.DataVencimento.Value
                );

                if (!ZerouAgrupado)
                {
                    Error = "Não foi possível zerar os títulos da empresa agrupada.";
                    return (false, Error);
                }

                if (_usuario == null || _usuario.UserID == null)
                {
                    Error = "Usuário não identificado para registrar o agrupamento.";
                    return (false, Error);
                }


                // Records the link with NFS-e off, zero discount and 'A', the same defaults
                // NovoGrupo uses.
                var sucessoInsert = _dtPessoas.InsertPessoasAgrupadas(
                    pagador.PessoaID,
                    pessoaAgrupada.PessoaID,
                    _usuario.UserID.Value,
                    false,
                    0m,
                    'A'
                );

                if (!sucessoInsert)
                {
                    Error = "Não foi possível registrar o agrupamento.";
                    return (false, Error);
                }

                // Reached only after the value update, the zeroing and the insert all succeeded.
                transaction.Complete();
                return (true, "Agrupamento concluído com sucesso.");
            }
        }

        /// <summary>
        /// Shifts a person's open receivables to the day of novoVencimento and may add a pro rata
        /// charge. Unlike ConcluirAgrupar, it opens no transaction scope of its own.
        /// </summary>
        public (bool Sucesso, string Mensagem) ModificarData(
            Classes.AcessoDados.Cadastros.Pessoas pessoa,
            DateTime? novoVencimento,
            bool cobrarProporcional)
        {
            AlterouVencimentos = false;
            Error = string.Empty;

            if (pessoa == null)
                return (false, "Pessoa não localizada.");

            if (!novoVencimento.HasValue)
                return (false, "Informe o novo vencimento.");

            E.FinanceInfo info = null;

            // A person with a positive EmpresaOrigemID is looked up by CNPJCPF plus that company
            // ID; any other person by CNPJCPF plus its own ID cast to int.
            if (pessoa.EmpresaOrigemID.HasValue && pessoa.EmpresaOrigemID.Value > 0)
                info = _dtContasReceber.SelectByVencimentosParaZerarSync(
                    pessoa.CNPJCPF,
                    pessoa.EmpresaOrigemID.Value
                );
            else
                info = _dtContasReceber.SelectByVencimentosParaZerarSync2(
                    pessoa.CNPJCPF,
                    (int)pessoa.PessoaID
                );

            if (info == null || info.ContaReceberID == null || info.PessoaID == null || info.DataVencimento == null)
                return (false, "Não foi possível localizar o vencimento atual.");

            decimal proporcional = 0M;

            // For example, Valor 60 with the current due on the 10th and the new due on the 25th
            // of the same month gives 15 days and 60 / 30 × 15 = 30. Moving earlier gives a
            // negative amount, and a null Valor leaves it at 0.
            if (cobrarProporcional && info.Valor != null)
            {
                var diasDiferenca = (novoVencimento.Value.Date - info.DataVencimento.Value.Date).Days;
                proporcional = (info.Valor.Value / 30M) * diasDiferenca;
            }

            // Only the day of novoVencimento is passed, since its month and year matter only for
            // the pro rata. The PessoaID comes from the receivable found, not from pessoa.
            AlterouVencimentos = AtualizarVencimentosSequenciais(
                info.PessoaID.Value,
                info.ContaReceberID.Value,
                proporcional,
                novoVencimento.Value.Day
            );

            if (!AlterouVencimentos)
            {
                Error = "Não foi possível atualizar os vencimentos.";
                return (false, Error);
            }

            return (true, "Vencimentos atualizados com sucesso.");
        }

        /// <summary>
        /// Loads the person's open titles and gives the i-th title, in list order, the new day in
        /// the i-th month after the base month. The base month comes from the title with
        /// contaReceberInicialId. Returns true only if every update succeeded, and a failed update
        /// does not stop the loop. For example, a November base with three titles builds dates from
        /// November, December and January of the next year.
        /// </summary>
        public bool AtualizarVencimentosSequenciais(
            long pessoaId,
            int contaReceberInicialId,
            decimal proporcional,
            int novoDia
        )
        {
            var abertos = _dtContasReceber.SelectOpenByPessoaID(pessoaId, false);

            // Having no open titles counts as failure, so ModificarData reports an error.
            if (abertos == null || abertos.Count == 0)
                return false;

            // Falls back to the first title when the ID is not among the open ones; only its due
            // date is used, to set the starting month.
            var inicial = abertos.Find(x => x.ContaReceberID == contaReceberInicialId) ?? abertos[0];

            // DateTime.MinValue is read as no due date, and today's month is used instead.
            var dataBase = inicial.DataVencimento == DateTime.MinValue
                ? DateTime.Today
                : inicial.DataVencimento;

            var ano = dataBase.Year;
            var mes = dataBase.Month;

            var sucesso = true;

            for (int i = 0; i < abertos.Count; i++)
            {
                var item = abertos[i];

                // Starting from day 1 keeps AddMonths from shortening days and lets the month roll
                // over into the next year.
                var dataMes = new DateTime(ano, mes, 1).AddMonths(i);
                var novaData = ReceivableCalendar.DueDate(dataMes.Year, dataMes.Month, novoDia);

                // If novoDia exceeds the length of the returned date's month, the date moves to
                // that month's last day; for example, 31 in a 30-day month gives the 30th.
                var diaMes = DateTime.DaysInMonth(novaData.Year, novaData.Month);
                if (novoDia > diaMes)
                    novaData = new DateTime(novaData.Year, novaData.Month, diaMes);

                // The &= records a failure but keeps updating the remaining titles.
                sucesso &= _dtContasReceber.AtualizarDataVencimento(
                    item.ContaReceberID,
                    novaData
                );

                // The pro rata goes on the first title in list order, whatever its ID; a zero
                // amount skips the call.
                if (i == 0 && proporcional != 0)
                {
                    sucesso &= _dtContasReceber.AcrescentarValorContaReceber(
                        item.ContaReceberID,
                        proporcional
                    );
                }
            }

            return sucesso;
        }

        /// <summary>
        /// Records a group holding only the payer, passing the grouped person as null and the NFS-e
        /// options as given. Inputs are checked in the order CNPJ, payer, user, and nothing is
        /// written until all pass.
        /// </summary>
        public (bool Sucesso, string Mensagem) NovoGrupo(string cnpj, Classes.AcessoDados.Cadastros.Pessoas pagador, int? diaVencimento, bool emitirNfse = false, decimal nfseDescontoIss = 0m, char nfseTipoRecolhimento = 'A')
        {
            SucessoNovoGrupo = false;
            Error = string.Empty;

            if (string.IsNullOrWhiteSpace(cnpj))
                return (false, "Informe o CNPJ do novo grupo.");

            if (pagador == null)
                return (false, "Pagador inválido.");

            if (_usuario == null || !_usuario.UserID.HasValue)
                return (false, "Usuário não identificado.");

            SucessoNovoGrupo = _dtPessoas.InsertPessoasAgrupadas(
                pagador.PessoaID,
                default(long?),
                _usuario.UserID.Value,
                emitirNfse,
                nfseDescontoIss,
                nfseTipoRecolhimento
            );

            if (!SucessoNovoGrupo)
            {
                Error = "Não foi possível criar o novo grupo. Se o erro persistir entre em contato com o suporte.";
                return (false, Error);
            }

            return (true, "Grupo criado com sucesso.");
        }
        /// <summary>
        /// Makes sure the payer has monthly instalments before a first grouping. If any receivable
        /// has a Parcela other than "Compra do Sistema", it inserts nothing; otherwise it creates
        /// them from primeiroVencimento. The scope is completed on both success paths and left
        /// uncompleted on failure.
        /// </summary>
        public (bool Success, string Message) EnsurePayerReceivablesForFirstGrouping(
            Classes.AcessoDados.Cadastros.Pessoas pagador,
            DateTime primeiroVencimento)
        {
            if (pagador == null || pagador.PessoaID <= 0)
                return (false, "Pagador inválido.");

            using (var transaction = Connection.BeginSharedSerializableTransactionScope())
            {
                AnnualReceivablesService.LockCurrentTransaction();

                var receivables = _dtContasReceber.SelectReceivablesByPessoaID(pagador.PessoaID);
                // A null list, or one holding only origin rows, counts as not yet initialized.
                if (receivables != null && receivables.Exists(c => c.Parcela != "Compra do Sistema"))
                {
                    transaction.Complete();
                    return (true, "Recebimentos do pagador já estão inicializados.");
                }

                var status = CreateInitialGroupedPayerReceivables(pagador, primeiroVencimento);
                if (status.Success)
                    transaction.Complete();

                return status;
            }
        }

        /// <summary>
        /// Inserts the origin row if it is missing, then one zero-valued instalment per month from
        /// primeiroVencimento. They run through December of the same year, or through December of
        /// the next year when starting in December. A failed insert returns at once, leaving
        /// earlier inserts in the caller's uncompleted scope.
        /// </summary>
        private (bool Success, string Message) CreateInitialGroupedPayerReceivables(
            Classes.AcessoDados.Cadastros.Pessoas pagador,
            DateTime primeiroVencimento)
        {
            if (pagador == null || pagador.PessoaID <= 0)
                return (false, "Pagador inválido.");

            var primeiroDia = primeiroVencimento.Date;
            // Months left in the year, counting the first one. For example, March gives 13 - 3 =
            // 10, January gives 12, and December gives 1 + 12 = 13, so a December start also
            // covers the whole next year.
            var quantidadeParcelas = 13 - primeiroDia.Month + (primeiroDia.Month == 12 ? 12 : 0);
            var indice = 0;
            // Origin rows are those labelled "Compra do Sistema"; two or more stop the creation
            // below.
            var receivables = _dtContasReceber.SelectReceivablesByPessoaID(pagador.PessoaID)
                .FindAll(c => c.Parcela == "Compra do Sistema");

            if (receivables.Count > 1)
                return (false, "O pagador possui mais de uma compra de origem. Solicite conciliação.");

            // The single origin row's ID, or null when none exists yet.
            int? idVencimentoBase = receivables.Count == 1 ? receivables[0].ContaReceberID : null;

            var hoje = ReceivableCalendar.Today;
            // With no origin row, the first pass inserts one, settled, zero-valued and dated
            // today, without advancing indice. Every later pass inserts one instalment, so in that
            // case the inserts total quantidadeParcelas plus one.
            while (indice < quantidadeParcelas)
            {
                var vencimentos = new SyriVia.Classes.AcessoDados.Financeiro.ContasReceber();
                if (!idVencimentoBase.HasValue)
                {
                    vencimentos.ContaOrigemID = idVencimentoBase;
                    vencimentos.EmpresaID = 1;
                    vencimentos.PessoaID = pagador.PessoaID;
                    vencimentos.Descricao = string.Empty;
                    vencimentos.Documento = "Sem Documento";
                    vencimentos.DataTitulo = DateTime.Now;
                    vencimentos.DataVencimento = hoje;
                    vencimentos.Parcela = "Compra do Sistema";
                    vencimentos.Valor = 0m;
                    vencimentos.CadastroID = _usuario.UserID.Value;
                    vencimentos.Status = 1;
                    vencimentos.Quitado = true;
                    vencimentos.QuitadoID = _usuario.UserID.Value;
                    vencimentos.DataQuitado = hoje;

                    if (!_dtContasReceber.InsertPrimeiraLInhaAgrupado(vencimentos).Success)
                        return (false, "Não foi possível inicializar os recebimentos do pagador.");

                    // The new origin row's ID is read back from the data-access object's
                    // _ContaReceberID after the insert and becomes the ContaOrigemID of every
                    // instalment.
                    idVencimentoBase = _dtContasReceber._ContaReceberID;
                }
                else
                {
                    var vencimentoMensal = new DateTime(
                        primeiroDia.Year,
                        primeiroDia.Month,
                        1).AddMonths(indice);
                    // Keeps the first due day, capped to the month's length; for example, a first
                    // due on the 31st gives the 30th in April.
                    var ultimoDia = Math.Min(
                        primeiroDia.Day,
                        DateTime.DaysInMonth(vencimentoMensal.Year, vencimentoMensal.Month));

                    vencimentos.ContaOrigemID = idVencimentoBase;
                    vencimentos.EmpresaID = 1;
                    vencimentos.PessoaID = pagador.PessoaID;
                    vencimentos.Descricao = string.Empty;
                    vencimentos.Documento = "Sem Documento";
                    vencimentos.DataTitulo = DateTime.Now;
                    vencimentos.DataVencimento = new DateTime(vencimentoMensal.Year, vencimentoMensal.Month, ultimoDia);
                    // Same-year instalments are numbered against the months left, so a March start
                    // gives 1/10 to 10/10. Next-year ones use the month over 12, so a December
                    // start gives 1/1 and then 1/12 to 12/12.
                    vencimentos.Parcela = vencimentoMensal.Year == primeiroDia.Year
                        ? (indice + 1) + "/" + (13 - primeiroDia.Month)
                        : vencimentoMensal.Month + "/12";
                    vencimentos.Valor = 0m;
                    vencimentos.CadastroID = _usuario.UserID.Value;

                    if (!_dtContasReceber.Insert(vencimentos).Success)
                        return (false, "Não foi possível inicializar os recebimentos do pagador.");

                    // Advances only after a successful instalment insert, never on the origin-row
                    // pass.
                    indice++;
                }
            }

            return (true, "Recebimentos do pagador inicializados com sucesso.");
        }
    }
}
