using NFModelo62_lib.ItemNF.Impostos;
using NFModelo62_lib.NF;
using NFModelo62_lib.SEFAZ;

namespace NFModelo62_lib
{
	#region Eventos



	/// <summary>
	/// Handler signature for events that report NFCom integration progress.
	/// </summary>
	public delegate void IntegracaoNFComHandle(object sender, NFComEventArgs e);
	#endregion

	#region Enums
	/// <summary>
	/// Indica o tipo de transmissão.
	/// </summary>
	public enum eTipoEmissao
	{
		/// <summary>
		/// Emissão normal.
		/// </summary>
		Normal = 1,

		/// <summary>
		/// Emissão em contingência.
		/// </summary>
		Contigencia = 2
	}

	/// <summary>
	/// Indica o ambiente de transmissão.
	/// </summary>
	public enum eAmbienteNFCom
	{
		/// <summary>
		/// Ambiente de produção.
		/// </summary>
		Producao = 1,

		/// <summary>
		/// Ambiente de homologação.
		/// </summary>
		Homologacao = 2
	}

	/// <summary>
	/// Indica a identificação do aplicativo de emissão do documento NFCom.
	/// </summary>
	public enum eProcesso
	{
		/// <summary>
		/// 0 – Emissão de NFCom com aplicativo do contribuinte.
		/// </summary>
		Aplicativo_contribuinte = 0,

		/// <summary>
		/// 1 – Emissão de NFCom avulsa pelo Fisco.
		/// </summary>
		Avulsa_fisco = 1,

		/// <summary>
		/// 2 – Emissão de NFCom avulsa, pelo contribuinte com seu certificado digital, através do site do Fisco.
		/// </summary>
		Contribuinte_site_fisco = 2,

		/// <summary>
		/// 3 – Emissão de NFCom pelo contribuinte com aplicativo fornecido pelo Fisco.
		/// </summary>
		Aplicativo_fisco = 3
	}

	/// <summary>
	/// Indica a finalidade de emissão do documento NFCom.
	/// </summary>
	public enum eFinalidade
	{
		/// <summary>
		/// 0 = NFCom Normal.
		/// </summary>
		NFCom_Normal = 0,

		/// <summary>
		/// 3 = NFCom de Substituição.
		/// </summary>
		NFCom_Substituicao = 3,

		/// <summary>
		/// 4 = NFCom de Ajuste.
		/// </summary>
		NFCom_Ajuste = 4
	}

	/// <summary>
	/// Indica o tipo de faturamento.
	/// </summary>
	public enum eTipoFaturamento
	{
		/// <summary>
		/// 0 = Normal.
		/// </summary>
		Normal = 0,

		/// <summary>
		/// 1 = Faturamento Centralizado.
		/// </summary>
		Centralizado = 1,

		/// <summary>
		/// 2 = Cofaturamento.
		/// </summary>
		Cofaturamento = 2
	}

	/// <summary>
	/// Selects which web service operation a call targets; values start at zero.
	/// </summary>
	public enum eFuncao
	{
		NFComRecepcaoEvento = 0,
		NFComRecepcaoLote = 1,
		Evento = 2,
		Status = 3
	}
	#endregion
}

namespace NFModelo62_lib.NF
{
	/// <summary>
	/// Values start at 1, so a default of 0 on an unset field matches no member.
	/// </summary>
	public enum TipoEnteGovernamental
	{
		Uniao = 1,
		Estados = 2,
		DistritoFederal = 3,
		Municipios = 4
	}
}
