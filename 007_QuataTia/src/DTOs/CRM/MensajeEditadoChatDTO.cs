/*
 * Edit of the chat messages listed in Ids, with the new Texto and the EditadoEn time, plus an
 * optional TextoAnterior that stays null when unset.
 */
namespace QuataTia.DTOs.CRM;

public class MensajeEditadoChatDTO
{
    public DateTime EditadoEn { get; set; }
    public List<string> Ids { get; set; } = new();
    public string Texto { get; set; } = string.Empty;
    public string? TextoAnterior { get; set; }
}
