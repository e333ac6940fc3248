using System;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Representa uma mensagem de comunicado exibida aos usuarios das empresas.
    /// </summary>
    public class MensagensComunicados
    {
        /// <summary>
        /// Identificador da mensagem de comunicado.
        /// </summary>
        public int? MensagensComunicadosID { get; set; }

        /// <summary>
        /// Identificador unico da mensagem para controle de visualizacao no cliente.
        /// </summary>
        public Guid? GUID { get; set; }

        /// <summary>
        /// Titulo exibido no comunicado.
        /// </summary>
        public string Titulo { get; set; }

        /// <summary>
        /// Conteudo da mensagem exibida ao usuario.
        /// </summary>
        public string Mensagem { get; set; }

        /// <summary>
        /// Versao da mensagem utilizada pelo cliente para reexibir alteracoes mesmo com o mesmo GUID.
        /// </summary>
        public int Versao { get; set; } = 1;

        /// <summary>
        /// Data inicial de vigencia da mensagem.
        /// </summary>
        public DateTime? DataInicial { get; set; }

        /// <summary>
        /// Data final de vigencia da mensagem.
        /// </summary>
        public DateTime? DataFinal { get; set; }

        /// <summary>
        /// Plano que ira visualizar o comunicado, ou 0 para todos os planos.
        /// </summary>
        public int PlanoExibicaoID { get; set; }

        /// <summary>
        /// Indica se a mensagem esta ativa para exibicao.
        /// </summary>
        public bool Ativo { get; set; }

        /// <summary>
        /// Usuario do CRM responsavel pelo cadastro ou ultima alteracao.
        /// </summary>
        public int? CadastroID { get; set; }

        /// <summary>
        /// Data/hora do cadastro ou ultima alteracao.
        /// </summary>
        public DateTime? DataCadastro { get; set; }
    }
}
