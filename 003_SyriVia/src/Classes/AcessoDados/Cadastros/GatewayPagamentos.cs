using System;
using SyriVia.Models.Enums;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Representa a configuracao de um gateway de pagamento utilizado pelo sistema.
    /// </summary>
    public class GatewayPagamentos
    {
        /// <summary>
        /// Identificador unico da configuracao do gateway.
        /// </summary>
        public int GatewayPagamentoID { get; set; }

        /// <summary>
        /// Guid de referencia da configuracao.
        /// </summary>
        public Guid? GUID { get; set; }

        /// <summary>
        /// Empresa principal a qual esta configuracao pertence.
        /// </summary>
        public int EmpresaID { get; set; }

        /// <summary>
        /// Nome comercial informado para identificar o gateway.
        /// </summary>
        public string NomeGateway { get; set; }

        /// <summary>
        /// Tipo do provedor configurado.
        /// </summary>
        public int Tipo { get; set; }

        /// <summary>
        /// Chave publica, token publico ou access token principal do gateway.
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Chave secreta ou token secreto do gateway.
        /// </summary>
        public string ApiSecret { get; set; }

        /// <summary>
        /// Indica se a empresa deseja usar credenciais especificas para Pix.
        /// </summary>
        public bool PixUsar { get; set; }

        /// <summary>
        /// Chave publica, token publico ou access token especifico do Pix.
        /// </summary>
        public string PixApiKey { get; set; }

        /// <summary>
        /// Chave secreta ou token secreto especifico do Pix.
        /// </summary>
        public string PixApiSecret { get; set; }

        /// <summary>
        /// Chave Pix EVP cadastrada na conta recebedora.
        /// </summary>
        public string PixChave { get; set; }

        /// <summary>
        /// Caminho do certificado PFX utilizado para autenticar no Pix Bacen.
        /// </summary>
        public string PixCertificadoCaminho { get; set; }

        /// <summary>
        /// Senha do certificado PFX utilizado para autenticar no Pix Bacen.
        /// </summary>
        public string PixCertificadoSenha { get; set; }

        /// <summary>
        /// Indica se a credencial principal pertence ao ambiente de testes do gateway.
        /// </summary>
        public bool Sandbox { get; set; }

        /// <summary>
        /// Indica se o gateway esta ativo para uso.
        /// </summary>
        public bool Ativo { get; set; }

        /// <summary>
        /// Maximo de parcelas permitidas quando a forma de pagamento aceita parcelamento.
        /// </summary>
        public int QtdeMaxParcelasPermitidas { get; set; }

        /// <summary>
        /// Quantidade maxima de parcelas sem juros.
        /// </summary>
        public int QtdeMaxParcelasSemJuros { get; set; }

        /// <summary>
        /// Usuario do sistema responsavel pelo cadastro.
        /// </summary>
        public int CadastroID { get; set; }

        /// <summary>
        /// Data/hora de cadastro da configuracao.
        /// </summary>
        public DateTime DataCadastro { get; set; }

        /// <summary>
        /// Nome do usuario que realizou o cadastro.
        /// </summary>
        public string Cadastro { get; set; }

        /// <summary>
        /// Fixed day/month/year 24-hour layout, independent of the thread culture.
        /// </summary>
        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");

        /// <summary>
        /// Mirrors Cadastro, the name of the user who registered the gateway.
        /// </summary>
        public string GeradoPor => Cadastro;

        /// <summary>
        /// Tipo is stored as a plain int, not as GatewayTipo, so stored data may hold any number.
        /// This property maps it to a readable name.
        /// </summary>
        public string TipoDescricao
        {
            get
            {
                // Casting an undefined int to an enum does not throw, so the value is checked
                // first. A stored 99, for example, returns "Nao definido" here.
                if (!Enum.IsDefined(typeof(GatewayTipo), Tipo))
                    return "Nao definido";

                // Each defined GatewayTipo member needs its own case, or it falls through to the
                // default label.
                switch ((GatewayTipo)Tipo)
                {
                    case GatewayTipo.PagSeguro: return "PagSeguro";
                    case GatewayTipo.MercadoPago: return "Mercado Pago";
                    case GatewayTipo.Asaas: return "Asaas";
                    case GatewayTipo.TorveDor: return "TorveDor";
                    case GatewayTipo.GalaxPay: return "GalaxPay";
                    // This is reached only for a defined GatewayTipo member that has no label
                    // above.
                    default: return "Nao definido";
                }
            }
        }

        /// <summary>
        /// Any value other than Sandbox = true is shown as production.
        /// </summary>
        public string AmbienteDescricao => Sandbox ? "Sandbox" : "Producao";
    }
}
