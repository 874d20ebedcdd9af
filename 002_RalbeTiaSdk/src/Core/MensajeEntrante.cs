namespace RalbeTia.Sdk.Core;

/// <summary>
/// Lo que llega al agente en un turno: su id, el texto, y si lo manda el sistema en vez del usuario.
/// </summary>
public sealed record MensajeEntrante(string Id, string Texto, bool DelSistema = false);
