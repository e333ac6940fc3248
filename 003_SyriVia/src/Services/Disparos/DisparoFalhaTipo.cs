/*
 * Four DisparoFalhaTipo categories; Destinatario, the first member, is the enum's default value.
 */
using System.Net.Http;

namespace SyriVia.Services.Disparos;

public enum DisparoFalhaTipo
{
    Destinatario,
    CanalIndisponivel,
    Restricao,
    Desconhecida
}
