using RalbeTia.Sdk.Multimodal;
using SabioAPI.Services.WhatsAppIA;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.RalbeTia.WhatsAppIA;

/// <summary>Todo lo que entra al agente en un turno: su linea, el historial, el mensaje y sus adjuntos.</summary>
public sealed record WiaPedidoTurno(
    string Alias,
    WiaLineaGuardada Linea,
    string Telefono,
    int? CuentaPrueba,
    bool Prueba,
    IReadOnlyList<WiaMensajeDTO> Historial,
    string Mensaje,
    IReadOnlyList<AgentAttachment>? Adjuntos,
    string Sesion);
