/*
 * Holds one record covering the numbers NumeroInicial through NumeroFinal of a Serie, with send,
 * error and response fields. All of them are auto-properties that store values as assigned. The
 * read-only GeradoEm, GeradoPor and TipoAmbiente_Str build display text from DataCadastro,
 * Cadastro and TipoAmbiente.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Inutilizacao
    {
        public long ID { get; set; }
        public Guid? GUID { get; set; }
        public string CNPJ { get; set; }
        public string UF { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        /// <summary>
        /// Both ends of the range are plain ints, stored independently of each other.
        /// </summary>
        public int NumeroInicial { get; set; }
        public int NumeroFinal { get; set; }
        public string Motivo { get; set; }
        public bool Enviada { get; set; }
        public DateTime? DataEnviada { get; set; }
        /// <summary>
        /// ComErro and Erro are two separate flags, and MotivoErro is separate from both; setting
        /// one does not change the others.
        /// </summary>
        public bool ComErro { get; set; }
        public bool ParadaEnvio { get; set; }
        public string MotivoErro { get; set; }
        public DateTime? DataErro { get; set; }
        public string Protocolo { get; set; }
        public string Cadastro { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public string Status { get; set; }
        public bool Sucesso { get; set; }
        public DateTime? DataEnvio { get; set; }
        public bool Erro { get; set; }
        public string XmlRetorno { get; set; }

        public string GeradoEm
        {
            get
            {
                return DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }
        public string GeradoPor
        {
            get
            {
                return Cadastro;
            }
        }

        /// <summary>
        /// Same mapping as in NFModelo5565_CartaCorrecao: 2 gives Homologação, and anything else,
        /// including an unset 0, gives Produção.
        /// </summary>
        public string TipoAmbiente_Str
        {
            get
            {
                if (TipoAmbiente == 2)
                    return "Homologação";
                else
                    return "Produção";
            }
        }
    }
}
