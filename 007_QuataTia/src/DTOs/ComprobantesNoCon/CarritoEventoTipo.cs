namespace QuataTia.DTOs.ComprobantesNoCon;

/// <summary>
/// Tipo de evento del espejo vivo del carrito de un comprobante — el campo
/// Tipo de SabioUtilidades.CarritosCambios en la VFP y en los espejos Firebird.
///
/// Convención de goteo (mismo criterio que CompEvento/GestionSabio):
/// - <see cref="Listo"/>: la fila del carrito es committeada, productos y
///   bonificaciones ya grabados — es la señal que avisa al WA.
/// - <see cref="Cambio"/>: commit del carrito sin producir artículos — el WA
///   refresca también el título (cabecera al día).
/// - <see cref="Latido"/>: heartbeat del cambio del dato, solo para los vivos
///   (la edad crece con el POS abierto).
/// </summary>
public static class CarritoEventoTipo
{
    /// <summary>
    /// Lowercase literals shared with the mirror tables; they must match exactly.
    /// </summary>
    public const string Listo = "listo";
    public const string Cambio = "cambio";
    public const string Latido = "latido";
}
