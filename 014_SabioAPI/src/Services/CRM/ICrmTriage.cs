/*
 * Encolar is void, so results are read later through Listar, a string-keyed dictionary, or through
 * Obtener, which may return null.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

public interface ICrmTriage
{
    void Encolar(string alias, string chatId, string? conversacionId);
    IReadOnlyDictionary<string, CrmTriageDTO> Listar(string alias);
    CrmTriageDTO? Obtener(string alias, string chatId);
}
