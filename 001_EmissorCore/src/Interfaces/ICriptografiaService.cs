namespace Emissor.Core.Interfaces;

public interface ICriptografiaService
{
    /// <summary>Criptografia atual (v2: AES-GCM com chave derivada da máquina).</summary>
    string Encrypt(string texto);

    /// <summary>Descriptografa valores no formato atual (v2).</summary>
    string? Decrypt(string textoCriptografado);

    /// <summary>
    /// Descriptografa valores no formato legado (DPAPI CurrentUser + AES-CBC + prefixo SENHA_OBFUSCADA).
    /// Usado apenas para migração automática ao carregar configurações antigas.
    /// </summary>
    string? DecryptLegado(string textoCriptografado);
}
