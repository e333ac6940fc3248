namespace NFModelo5565_lib
{
    /// <summary>The recipient (dest).</summary>
    [System.Serializable]
    public class Destinatario : Pessoa
    {
        /// <summary>indIEDest; when null the serializer derives it from IE, IE_ISENTO and the consumer flag.</summary>
        public int? IndicadorIE { get; set; }
        public bool IE_ISENTO { get; set; }
        /// <summary>SUFRAMA registration (ISUF).</summary>
        public string Suframa { get; set; }
        public string Email { get; set; }
    }
}
