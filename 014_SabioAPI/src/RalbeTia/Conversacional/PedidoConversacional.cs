using System.Collections.Generic;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.RalbeTia.Conversacional;

/// <summary>
/// Un pedido de conversación al agente servidor-manejado: prompt + memoria +
/// herramientas, completo al entrar.
/// </summary>
/// <param name="Sesion">
/// Identificador del librero: en producción es la sesión de WhatsApp
/// (<c>"wa:" + telefono</c>), estable por conversación.
/// </param>
/// <param name="Principal">Quién pide y con qué capacidades.</param>
/// <param name="Modelo">Modelo a usar (override del agente para este pedido).</param>
/// <param name="MaxVueltas">Techo de vueltas del bucle tool-calling nativo.</param>
/// <param name="System">Prompt de sistema.</param>
/// <param name="Historial">Historial ya acotado, en el orden de mensajes.</param>
/// <param name="Mensaje">Turno entrante del librero.</param>
/// <param name="Adjuntos">
/// Adjuntos del turno (imágenes, documentos, datos); vacío si no hay.
/// </param>
/// <param name="Herramientas">
/// Herramientas que se ponen a disposición del modelo, a cargo de quien arma
/// el pedido.
/// </param>
/// <param name="Capacidades">Capacidades efectivas de la tanda.</param>
/// <param name="Etiqueta">
/// Nombre con el que se presenta esta sesión (p.ej. <c>"mic-logger/wa:..."</c>).
/// </param>
/// <param name="TextoSiFalla">
/// Respuesta de reserva: con él, si el modelo falla, se entrega este texto.
/// </param>
public sealed record PedidoConversacional(
    string Sesion,
    AgentPrincipal Principal,
    string Modelo,
    int MaxVueltas,
    string System,
    IReadOnlyList<WiaMensajeDTO> Historial,
    string Mensaje,
    IReadOnlyList<AgentAttachment> Adjuntos,
    IReadOnlyList<IAgentTool> Herramientas,
    IReadOnlySet<string> Capacidades,
    string? Etiqueta,
    string? TextoSiFalla);
