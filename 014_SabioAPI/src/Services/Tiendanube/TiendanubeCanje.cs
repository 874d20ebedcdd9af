namespace SabioAPI.Services.Tiendanube;

/// <summary>Lo que dio el canje del código: la tienda, su llave y los permisos; o el motivo, si no la dio (Token null).</summary>
public sealed record TiendanubeCanje(long TiendaId, string? Token, string? Permisos, string? Motivo);
