namespace NFModelo5565_lib.NF
{
	/// <summary>
	/// Tipo do ente governamental nas compras governamentais.
	/// </summary>
	public enum TipoEnteGovernamental
	{
		/// <summary>
		/// Codes start at 1, so default(TipoEnteGovernamental) is 0 and is not a valid entity.
		/// </summary>
		Uniao = 1,
		Estados = 2,
		DistritoFederal = 3,
		Municipios = 4
	}

	/// <summary>
	/// Tipo da operação nas compras governamentais.
	/// </summary>
	public enum TipoOperacaoGovernamental
	{
		/// <summary>
		/// Codes start at 1. A default value of 0 matches no operation.
		/// </summary>
		AquisicaoBens = 1,
		AquisicaoServicos = 2,
		LocacaoBens = 3,
		ContratacaoObras = 4
	}
}
