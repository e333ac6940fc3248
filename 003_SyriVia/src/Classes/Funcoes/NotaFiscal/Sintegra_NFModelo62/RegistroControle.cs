#region AUTO-RESUMO (NÃO REMOVER)
//
// Sistema: SyncNFe
// Módulo/Parte: RegistroControle (SintegraModelo62)
//
// Finalidade:
// - Monta o arquivo do Sintegra (modelo 62) mensal usando as NFs do sistema
//   e grava o resultado em cadastro_sintegra.
//
// Pontos importantes (comportamento alvo):
// - Filtrar por NF Modelo62 + mês competência + empresaId.
// - Somente NFs enviadas, não canceladas e com chave de envio entram no arquivo.
// - Dados cadastrais "incompletos" não bloqueiam a geração. O arquivo é
//   sempre gerado, e a UI avisa apenas em cabeçalho (DadosCadastraisIncompletos).
// - Após gerar, vincular as NFs processadas ao Sintegra gerado e
//   persistir o arquivo em cadastro_sintegra.
//
#endregion

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using SyriVia.Classes.AcessoDados.Cadastros;
using DadosNF62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.Sintegra_NFModelo62
{
	using NFModelo62 = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62;
	/// <summary>
	/// Builds the report for one company and month: the constructor selects the invoices,
	/// GerarArquivos persists the text and links the invoices, and GeraDownload writes the zip.
	/// Call them in that order.
	/// </summary>
	public	sealed class RegistroControle
	{
		public enum eStatus
		{
			Normal = 0,
			Substituto = 1
		}

		private string _nomeArq;
		private readonly int _mesReferencia;
		private readonly int _anoReferencia;
		private readonly eStatus _status;
		private readonly string _nomeResponsavel;

		private readonly int _empresaId;
		private readonly string _empresaUF;
		private readonly int _cadastroID;

		private int _sintegraID;
		private Guid? _sintegraGuid;

		/// <summary>
		/// Filled only when no report exists yet for this company, year, month and status;
		/// otherwise it stays empty.
		/// </summary>
		private readonly List<RegistroNF> _nfs;

		private readonly bool _sintegraExistente;
		private readonly Empresas _empresa;

		private readonly NFModelo62 _dtNota;
		private readonly NFModelo62_Sintegra _dtSintegra;
		private readonly UsuarioBO _usuario;

		/// <summary>
		/// Caminho relativo no formato esperado pelo FilesDownloadController
		/// (ArquivosFiscais/SintegraGerados/arquivo.zip).
		/// </summary>
		public string CaminhoArquivo { get; private set; }

		/// <summary>
		/// NFs incluídas no arquivo (já filtradas).
		/// </summary>
		public List<RegistroNF> NFs
		{
			get { return _nfs; }
		}

		public bool SintegraExistente
		{
			get { return _sintegraExistente; }
		}

		/// <summary>
		/// Flag informativa apenas. Não bloqueia a geração do arquivo.
		/// </summary>
		public bool DadosCadastraisIncompletos { get; }

		/// <summary>
		/// Mensagem HTML para a UI mostrar como aviso.
		/// Retorna null quando não há aviso.
		/// </summary>
		public string AvisoDadosCadastraisMensagem { get; }


		/// <summary>
		/// Total de NFs do período/escopo (antes de filtros de enviada/cancelada/chave).
		/// </summary>
		public int TotalNotasPeriodo { get; private set; }

		private readonly StringBuilder _arquivo = new StringBuilder();
		/// <summary>
		/// Comma-separated invoice IDs in the order they were added, for example "12,15,20". It is
		/// passed as one string to the update that links the invoices to the report.
		/// </summary>
		private string _idsNota = "";

		/// <summary>
		/// One line per included invoice with no items, so the caller can list them before
		/// generating.
		/// </summary>
		public readonly StringBuilder SemItens = new StringBuilder();
		public RegistroControle(
			UsuarioBO usuario,
			int mesReferencia,
			int anoReferencia,
			eStatus status,
			string nomeResponsavel,
			Empresas empresa,
			int cadastroID)
		{
			_usuario = usuario;
			_mesReferencia = mesReferencia;
			_anoReferencia = anoReferencia;
			_status = status;
			_nomeResponsavel = nomeResponsavel;

			_empresaId = empresa.EmpresaID;
			// Looked up by property name through reflection, so a missing or renamed property
			// gives "" instead of failing.
			_empresaUF = GetEmpresaString(empresa, "Uf", "UF", "EstadoUF");
			_cadastroID = cadastroID;

			_empresa = empresa;
			_nfs = new List<RegistroNF>();

			// Aviso: dados cadastrais incompletos (informativo), não bloqueia a geração.
			var aviso = ValidarDadosEmpresa(_empresa);
			DadosCadastraisIncompletos = aviso.incompleto;
			AvisoDadosCadastraisMensagem = aviso.mensagemHtml;

			var dataPeriodoInicio = new DateTime(anoReferencia, mesReferencia, 1);
			// Last second of the month. For March 2024 the range is 2024-03-01 00:00:00 to
			// 2024-03-31 23:59:59.
			var dataPeriodoFim = dataPeriodoInicio.AddMonths(1).AddSeconds(-1);

			_dtSintegra = new NFModelo62_Sintegra(usuario);
			// Assumed true until the count below shows that no report exists for this company,
			// period and status.
			_sintegraExistente = true;

			// _dtNota is created only inside this branch. When a report already exists it stays
			// null, and GerarArquivos would fail on the linking update.
			if (_dtSintegra.SelectByCountAmf(_empresaId, anoReferencia, mesReferencia, status.ToString()) == 0)
			{
				_sintegraExistente = false;
				_dtNota = new NFModelo62(usuario);

				var nfDados = new Classes.AcessoBanco.NotasFiscais.NFModelo62.NFModelo62GetNFe();

				var todasNotas = _dtNota.SelectByPeriodoEmissao(dataPeriodoInicio, dataPeriodoFim, _empresaId);

				// Counts every invoice in the period before the sent, cancelled and key filters,
				// so the UI can compare it with NFs.Count.
				TotalNotasPeriodo = todasNotas?.Count ?? 0;

				if (todasNotas != null)
				{
					foreach (var nota in todasNotas)
					{
						if (!nota.Enviada)
							continue;

						// Compared with true so that a null Cancelado is treated as not cancelled.
						if (nota.Cancelado == true)
							continue;

						// Somente NFs com envio registrado e chave preenchida entram no Sintegra.
						var nfEnvio = nfDados.SelectEnvioByNotaFiscalID(nota.NotaFiscalID);
						if (nfEnvio == null || string.IsNullOrWhiteSpace(nfEnvio.Chave))
							continue;

						_nfs.Add(new RegistroNF(usuario, nota));

						_idsNota += (_idsNota == "") ? nota.NotaFiscalID.ToString() : "," + nota.NotaFiscalID.ToString();
					}

					// A null item list is only reported here. The invoice stays in _nfs.
					foreach (var nota in _nfs.Where(x => x.Itens == null))
					{
						string destinatario = nota.Destinatario?.Razao ?? "";
						SemItens.AppendLine($"{destinatario} - Número nota fiscal '{nota.Mestre.NumeroNF}' - ID '{nota.Mestre.NotaFiscalID}'");
					}
				}
			}
		}

		/// <summary>
		/// Validação mínima dos dados cadastrais da empresa para o Bloco 10/11.
		/// Campos faltantes são tratados como INFORMAÇÃO (não bloqueiam a geração).
		/// </summary>
		internal static (bool incompleto, string mensagemHtml) ValidarDadosEmpresa(Empresas empresa)
		{
			// Any exception while validating is swallowed and reported as complete data, so
			// validation never blocks generation.
			try
			{
				var problemas = new List<string>();

				string razao = (empresa?.RazaoSocial ?? "").Trim();
				string cnpj = FiltraNumeros(GetEmpresaString(empresa, "Cnpj", "CNPJ", "CNPJCPF", "CpfCnpj", "CPFCNPJ", "Documento"));
				string uf = (GetEmpresaString(empresa, "Uf", "UF", "EstadoUF") ?? "").Trim().ToUpperInvariant();
				string codMun = FiltraNumeros(empresa?.CodigoMunicipio);

				if (string.IsNullOrWhiteSpace(razao))
					problemas.Add("Razão Social");

				// Only digits are counted, so "12.345.678/0001-90" passes as 14 digits.
				if (cnpj.Length != 14)
					problemas.Add("CNPJ (14 dígitos)");

				if (uf.Length != 2)
					problemas.Add("UF (2 letras)");

				if (codMun.Length != 7)
					problemas.Add("Código do Município IBGE (7 dígitos)");

				if (problemas.Count == 0)
					return (false, null);

				// Mensagem HTML exibida na UI como aviso (warning), sem bloquear.
				string msg =
					"<div class='alert alert-warning' style='text-align:left;margin:0;'>" +
					"<b>Atenção:</b> dados cadastrais mínimos da empresa estão incompletos. O Sintegra será gerado mesmo assim (comportamento igual ao legado), mas o arquivo pode ficar inválido." +
					"<br/><br/>" +
					"- " + string.Join("<br/>- ", problemas) +
					"</div>";

				return (true, msg);
			}
			catch
			{
				// Falha na validação nunca deve impedir a geração do arquivo.
				return (false, null);
			}
		}

		/// <summary>
		/// Returns the new report ID, or 0 when the insert fails. In that case no invoice is linked
		/// and GeraDownload later returns null.
		/// </summary>
		public int GerarArquivos()
		{
			var registros = new RegistroArquivo(_usuario, _nfs, _empresa, _status.ToString())
			{
				Mes = _mesReferencia,
				Ano = _anoReferencia,
				NomeResponsavel = _nomeResponsavel
			};

			_arquivo.Append(registros.GerarArquivo());
			// Year and month are zero-padded, so 2024, 3, Normal gives "Sintegra202403Normal.txt".
			_nomeArq = $"Sintegra{_anoReferencia:00}{_mesReferencia:00}{_status}.txt";

			var modelo = new DadosNF62.NFModelo62_Sintegra
			{
				EmpresaID = _empresaId,
				Descricao = $"Arquivo Sintegra Ref.:{_mesReferencia:00}/{_anoReferencia:00} - Status: {_status}",
				Mes = _mesReferencia,
				Ano = _anoReferencia,
				Status = _status.ToString(),
				NomeArquivo = _nomeArq,
				Arquivo = _arquivo.ToString(),
				NomeResponsavel = _nomeResponsavel,
				CadastroID = _cadastroID
			};

			bool success = _dtSintegra.Insert(modelo);
			_sintegraID = success ? _dtSintegra.SintegraID : 0;
			// The GUID is kept only on success. GeraDownload relies on it to decide whether there
			// is anything to write.
			_sintegraGuid = success ? modelo.GUID : default(Guid?);

			// ✅ Somente após persistir o arquivo, considera as NFs "processadas"
			if (success)
			{
				// Linking runs only after the insert succeeds, so invoices are never tied to a
				// report that was not saved.
				_dtNota.Update_NFModelo62_SintegraID(_idsNota, _sintegraID, _status);
			}

			return _sintegraID;
		}

		/// <summary>
		/// Gera e persiste o arquivo em disco (compactado), retornando o caminho relativo esperado pelo Portal de Arquivos.
		/// </summary>
		public string GeraDownload(string path)
		{
			// Returns null when GerarArquivos has not run or its insert failed.
			if (!_sintegraGuid.HasValue)
				return null;

			// Nome amigável (não depende da pasta)
			string nomeArquivo = ArquivoFiscalPathHelper.BuildFileName("SINTEGRA", _anoReferencia, _mesReferencia, _sintegraGuid.Value);

			// Pasta temporária (sem extensão) onde o arquivo TXT é criado antes do ZIP
			string dirTemp = Path.Combine(path, Path.GetFileNameWithoutExtension(nomeArquivo));

			if (!Directory.Exists(dirTemp))
				Directory.CreateDirectory(dirTemp);

			// Writes the txt, replaces any zip of the same name, and then deletes the temporary
			// folder.
			geraPacote(dirTemp);

			// Mantém pasta lógica atual: ArquivosFiscais/SintegraGerados/arquivo.zip
			CaminhoArquivo = ArquivoFiscalPathHelper.BuildRelativePath(
				"SintegraGerados",
				nomeArquivo);

			// The zip stays on disk even if saving its path fails; the caller then receives null.
			if (!_dtSintegra.UpdateCaminhoArquivo(_sintegraGuid.Value, CaminhoArquivo).Success)
				return null;

			return CaminhoArquivo;
		}

		private void geraPacote(string dir)
		{
			salvaArquivo(Path.Combine(dir, _nomeArq), _arquivo.ToString());

			string arqZip = dir + ".zip";

			if (File.Exists(arqZip))
				File.Delete(arqZip);

			// includeBaseDirectory is false, so the zip holds the txt at its root and not inside
			// the folder.
			System.IO.Compression.ZipFile.CreateFromDirectory(dir, arqZip, System.IO.Compression.CompressionLevel.Optimal, false);
			Directory.Delete(dir, true);
		}

		private static void salvaArquivo(string nome, string conteudo)
		{
			if (File.Exists(nome))
				File.Delete(nome);

			// ASCII encoding turns every non-ASCII character, such as accented letters, into '?'.
			var encoding = new ASCIIEncoding();

			using (TextWriter arquivo = new StreamWriter(nome, false, encoding))
			{
				arquivo.Write(conteudo);
				arquivo.Flush();
			}
		}

		/// <summary>
		/// Matching ignores case. "Retificadora" also maps to Substituto, and null or any other
		/// text gives Normal.
		/// </summary>
		public static eStatus ParseStatus(string status)
		{
			// Mantém compatibilidade com chamadas passando string vinda do AJAX
			if (string.Equals(status, "Substituto", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(status, "Retificadora", StringComparison.OrdinalIgnoreCase))
			{
				return eStatus.Substituto;
			}

			// Normal ou qualquer outro valor cai em Normal
			return eStatus.Normal;
		}

		/// <summary>
		/// Tries the names in order and returns the first non-null value as text. A property that
		/// throws on read is skipped, and no match gives "".
		/// </summary>
		private static string GetEmpresaString(object empresa, params string[] propertyNames)
		{
			if (empresa == null || propertyNames == null || propertyNames.Length == 0)
				return "";

			var tipo = empresa.GetType();

			foreach (var nome in propertyNames)
			{
				try
				{
					var prop = tipo.GetProperty(nome, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);

					if (prop == null)
						continue;

					var valor = prop.GetValue(empresa);

					if (valor == null)
						continue;

					return valor.ToString();
				}
				catch
				{
				}
			}

			return "";
		}

		private static string FiltraNumeros(string input)
		{
			if (string.IsNullOrEmpty(input))
				return "";

			var sb = new StringBuilder();

			foreach (char c in input)
			{
				if (char.IsDigit(c))
					sb.Append(c);
			}

			return sb.ToString();
		}
	}
}
