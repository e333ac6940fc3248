namespace NFModeloServicoNacional_lib
{
    public sealed record NfseEmissorDocument(
        long Id,
        int CompanyId,
        int Environment,
        string IssuingCityCode,
        string IssuerDocument,
        string IdDps,
        string Series,
        long? Number,
        decimal ServiceValue,
        string AuthorizedKey)
    {
        /// <summary>
        /// Kept outside the positional list, so the constructor does not take it and FromDocument
        /// sets it through an initializer.
        /// </summary>
        public long? AuthorizedNumber { get; init; }

        public static NfseEmissorDocument FromDocument(NfseDocument d) => new(
            d.Id,
            d.CompanyId,
            d.Environment,
            d.IssuingCityCode,
            d.IssuerDocument,
            d.IdDps,
            d.Series,
            d.Number,
            d.ServiceValue,
            d.AuthorizedKey)
        {
            AuthorizedNumber = d.AuthorizedNumber
        };

        /// <summary>
        /// Any NfseDocument member not assigned here keeps the value its parameterless construction
        /// gives it.
        /// </summary>
        public NfseDocument ToDocument() => new()
        {
            Id = Id,
            CompanyId = CompanyId,
            Environment = Environment,
            IssuingCityCode = IssuingCityCode,
            IssuerDocument = IssuerDocument,
            IdDps = IdDps,
            Series = Series,
            Number = Number,
            ServiceValue = ServiceValue,
            AuthorizedKey = AuthorizedKey,
            AuthorizedNumber = AuthorizedNumber
        };
    }
}
