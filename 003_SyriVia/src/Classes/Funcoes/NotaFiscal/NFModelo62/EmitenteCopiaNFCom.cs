/*
 * Builds the issuer block for copied notes from the company's current registry record, not from
 * the source note. The constructor checks the required registry fields in a fixed order and throws
 * ValidacaoCopiaNFComException naming the first one that fails. It then stores a trimmed,
 * length-limited snapshot. CriarParaNota clones that snapshot for each target note and takes only
 * IEST, CNAE and IE_UF_Destino from the source issuer. ResolverMunicipioFatoGerador picks the
 * taxable-event municipality code from either the issuer or the recipient.
 */
using SyriVia.Classes.AcessoDados;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Data;
using System.Globalization;
using System.Linq;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    /// <summary>
    /// Being an InvalidOperationException lets handlers catch copy-validation failures on their
    /// own, while generic handlers of the base type still catch them.
    /// </summary>
    public sealed class ValidacaoCopiaNFComException : InvalidOperationException
    {
        public ValidacaoCopiaNFComException(string mensagem) : base(mensagem) { }
    }

    public sealed class EmitenteCopiaNFCom
    {
        /// <summary>
        /// Built once in the constructor and never returned directly; CriarParaNota copies it field
        /// by field, so returned notes can't change it.
        /// </summary>
        private readonly NFModelo62_Emitente _dados;

        public EmitenteCopiaNFCom(Empresas empresa, int empresaID)
        {
            // Matching the id against the loaded record rejects a lookup that returned another
            // company, and ids of zero or less are refused.
            if (empresa == null || empresa.EmpresaID != empresaID || empresaID <= 0)
                throw new ValidacaoCopiaNFComException("Não foi possível carregar o cadastro atual da empresa para a cópia.");

            // The codes are parsed before the text fields are checked, so a bad municipality code
            // is reported ahead of any missing name.
            int codigoMunicipio = CodigoObrigatorio(empresa.CodigoMunicipio, "município");
            int codigoPais = CodigoObrigatorio(empresa.CodigoPais, "país");
            Obrigatorio(empresa.NomeMunicipio, "nome do município");
            Obrigatorio(empresa.NomePais, "nome do país");
            // CNPJ is checked after removing everything but letters and digits, and CEP after
            // removing non-digits, so punctuation alone still counts as missing.
            Obrigatorio(Utils.NormalizarDocumentoAlfanumerico(empresa.CNPJ), "CNPJ");
            Obrigatorio(empresa.RazaoSocial, "razão social");
            Obrigatorio(empresa.Logradouro, "logradouro");
            Obrigatorio(empresa.Numero, "número do endereço");
            Obrigatorio(empresa.Bairro, "bairro");
            Obrigatorio(empresa.UF, "UF");
            Obrigatorio(Digitos(empresa.CEP), "CEP");

            // Each text is trimmed and cut to its column size, and IE and CEP keep only digits
            // ("01310-100" becomes "01310100"). The phone falls back to the mobile number when it
            // is blank.
            _dados = new NFModelo62_Emitente
            {
                CNPJCPF = Limitar(Utils.NormalizarDocumentoAlfanumerico(empresa.CNPJ), 20),
                Razao = Limitar(empresa.RazaoSocial, 60),
                NomeFantasia = Limitar(empresa.NomeFantasia, 60),
                IE = Limitar(Digitos(empresa.IE), 15),
                IM = Limitar(empresa.IM, 15),
                Logradouro = Limitar(empresa.Logradouro, 60),
                Numero = Limitar(empresa.Numero, 60),
                Complemento = Limitar(empresa.Complemento, 60),
                Bairro = Limitar(empresa.Bairro, 60),
                Codigo_Mun = codigoMunicipio,
                Municipio = Limitar(empresa.NomeMunicipio, 60),
                UF = Limitar(empresa.UF, 2),
                CEP = Limitar(Digitos(empresa.CEP), 8),
                Codigo_Pais = codigoPais,
                Pais = Limitar(empresa.NomePais, 60),
                Telefone = Limitar(string.IsNullOrWhiteSpace(empresa.Telefone) ? empresa.Celular : empresa.Telefone, 20),
                CRT = SistemaTributacaoPolicy.ObterCrtNFCom(empresa.SistTributacao),
                Email = Limitar(empresa.EmailContato, 60)
            };
        }

        public int CodigoMunicipio => _dados.Codigo_Mun;

        /// <summary>
        /// When usarEmitente is true the issuer's code is returned and the recipient value is
        /// ignored, even if it is invalid; otherwise a null or non-positive recipient code throws.
        /// </summary>
        public int ResolverMunicipioFatoGerador(bool usarEmitente, int? municipioDestinatario)
        {
            if (usarEmitente) return CodigoMunicipio;
            if (!municipioDestinatario.HasValue || municipioDestinatario.Value <= 0)
                throw new ValidacaoCopiaNFComException("Município do destinatário inválido para o fato gerador da cópia.");
            return municipioDestinatario.Value;
        }

        /// <summary>
        /// Returns a new instance per note so notes don't share one object; the three fields taken
        /// from origem become null when origem is null.
        /// </summary>
        public NFModelo62_Emitente CriarParaNota(NFModelo62_Emitente origem, long notaFiscalID)
        {
            return new NFModelo62_Emitente
            {
                NotaFiscalID = notaFiscalID,
                CNPJCPF = _dados.CNPJCPF,
                Razao = _dados.Razao,
                NomeFantasia = _dados.NomeFantasia,
                IE = _dados.IE,
                IM = _dados.IM,
                Logradouro = _dados.Logradouro,
                Numero = _dados.Numero,
                Complemento = _dados.Complemento,
                Bairro = _dados.Bairro,
                Codigo_Mun = _dados.Codigo_Mun,
                Municipio = _dados.Municipio,
                UF = _dados.UF,
                CEP = _dados.CEP,
                Codigo_Pais = _dados.Codigo_Pais,
                Pais = _dados.Pais,
                Telefone = _dados.Telefone,
                CRT = _dados.CRT,
                Email = _dados.Email,
                IEST = origem?.IEST,
                CNAE = origem?.CNAE,
                IE_UF_Destino = origem?.IE_UF_Destino
            };
        }

        private static int CodigoObrigatorio(string valor, string campo)
        {
            // Parses with the invariant culture, and NumberStyles.Integer allows surrounding
            // spaces and a sign, so " 42 " passes while "-5", "0", "" or "12a" all throw.
            if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int codigo) || codigo <= 0)
                throw new ValidacaoCopiaNFComException($"Código do {campo} inválido no cadastro atual da empresa.");
            return codigo;
        }

        private static void Obrigatorio(string valor, string campo)
        {
            if (string.IsNullOrWhiteSpace(valor))
                throw new ValidacaoCopiaNFComException($"Preencha {campo} no cadastro atual da empresa antes de copiar as notas.");
        }

        /// <summary>
        /// char.IsDigit also accepts non-ASCII Unicode digits, which are kept as they are.
        /// </summary>
        private static string Digitos(string valor) => new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());

        private static string Limitar(string valor, int tamanho)
        {
            valor = (valor ?? string.Empty).Trim();
            // Null becomes empty, so optional fields come back as "" rather than null. Longer
            // values are cut: a 70-character name keeps its first 60.
            return valor.Length <= tamanho ? valor : valor.Substring(0, tamanho);
        }
    }
}
