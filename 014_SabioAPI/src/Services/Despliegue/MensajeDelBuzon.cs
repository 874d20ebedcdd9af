namespace SabioAPI.Services.Despliegue;

/// <summary>
/// Un pedido o aviso del buzón entre contenedores: qué se pide (<see cref="Tipo"/>), para qué empresa y,
/// en un pedido, su cuerpo JSON. Un aviso lleva el cuerpo vacío y nadie espera su respuesta.
/// </summary>
public sealed record MensajeDelBuzon(string Id, string Tipo, string Alias, string Cuerpo, DateTime FechaUtc);
