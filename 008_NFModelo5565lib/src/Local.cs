namespace NFModelo5565_lib
{
    /// <summary>A pick-up or delivery place (retirada / entrega).</summary>
    [System.Serializable]
    public class Local
    {
        public string Cnpj { get; set; }
        public string CPF { get; set; }
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public int Codigo_municipio { get; set; }
        public string Municipio { get; set; }
        public string Uf { get; set; }
        /// <summary>A place abroad: the serializer writes the fixed exterior municipality and UF "EX".</summary>
        public bool Exterior { get; set; }
    }
}
