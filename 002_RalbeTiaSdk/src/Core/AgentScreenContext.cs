namespace RalbeTia.Sdk.Core;

/// <summary>
/// Snapshot opcional de la pantalla actual dado por el cliente. Es una PISTA sin autoridad y nunca reemplaza a las tools.
/// </summary>
public sealed record AgentScreenContext(
    string Codigo,
    string? Label = null,
    string? Formul = null,
    string? Parame = null,
    string? Seleccion = null,
    string? Foto = null);
