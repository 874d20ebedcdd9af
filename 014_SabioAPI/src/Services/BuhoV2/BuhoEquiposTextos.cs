/*
 * Builds the short Spanish texts shown to operators and wraps them in timeline event DTOs. Numbers
 * and title casing use the es-AR culture. Each event method prefixes the operator's first name
 * through Quien and appends optional details only when present. Evento then trims the text and
 * capitalizes its first letter.
 */
using QuataTia.DTOs.BuhoV2;
using System.Globalization;

namespace SabioAPI.Services.BuhoV2;

/// <summary>A los operarios se les habla bonito: nada de desarmes ni de "finalizó".</summary>
public static class BuhoEquiposTextos
{
    /// <summary>
    /// es-AR formats numbers with a dot for thousands and a comma for decimals, and also drives
    /// title casing below.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>La hora local, sin Kind.</summary>
    public static DateTime Ahora => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);

    /// <summary>
    /// Negative input is clamped to 0 before rounding to whole seconds. For example, 45 gives "45
    /// s", 120 gives "2 min", and 125 gives "2 min 5 s". 3725 gives "1 h 02 min", because seconds
    /// are dropped once an hour is reached.
    /// </summary>
    public static string Duracion(double segundos)
    {
        var s = (int)Math.Round(Math.Max(0, segundos));
        if (s < 60) return $"{s} s";
        if (s < 3600) return s % 60 == 0 ? $"{s / 60} min" : $"{s / 60} min {s % 60} s";
        return $"{s / 3600} h {s % 3600 / 60:00} min";
    }

    /// <summary>
    /// Keeps only the first word, title-cased, so "OPERARIO DOS" becomes "Operario". If that word
    /// has two letters or fewer, the whole trimmed string is returned unchanged, so "AB CD" stays
    /// "AB CD". Null or blank input gives "".
    /// </summary>
    public static string Nombre(string? operario)
    {
        var partes = (operario ?? "").Trim();
        if (partes.Length == 0) return "";
        var pila = partes.IndexOf(' ');
        var nombre = pila > 0 ? partes[..pila] : partes;
        return nombre.Length > 2 ? Ar.TextInfo.ToTitleCase(nombre.ToLowerInvariant()) : partes;
    }

    /// <summary>
    /// Shows up to three decimals with no trailing zeros, so 1234.5 becomes "1.234,5".
    /// </summary>
    public static string Cantidad(decimal valor) => valor.ToString("#,0.###", Ar);

    /// <summary>
    /// The line count is shown only when it is positive.
    /// </summary>
    public static EventoEquipoBuhoDTO Tomado(DateTime momento, string equipoId, string equipo, string operario,
        int pedido, string numero, int? lineas) =>
        Evento(momento, equipoId, equipo, operario, "tomado", pedido,
            $"{Quien(operario)}tomó {numero}{(lineas is > 0 ? $" ({lineas} {Lineas(lineas.Value)})" : "")}");

    /// <summary>
    /// Unlike Tomado, a line count of 0 is still written. The duration appears only when it is
    /// positive.
    /// </summary>
    public static EventoEquipoBuhoDTO Terminado(DateTime momento, string equipoId, string equipo, string operario,
        int pedido, string numero, int? lineas, double? segundos, bool quedaAparte) =>
        Evento(momento, equipoId, equipo, operario, "terminado", pedido,
            $"{Quien(operario)}terminó {numero}" +
            $"{(lineas is int n ? $": {n} {Lineas(n)}" : "")}" +
            $"{(segundos is > 0 ? " en " + Duracion(segundos.Value) : "")}{(quedaAparte ? " (queda una parte aparte)" : "")}");

    public static EventoEquipoBuhoDTO Devuelto(DateTime momento, string equipoId, string equipo, string operario,
        int pedido, string numero) =>
        Evento(momento, equipoId, equipo, operario, "devuelto", pedido,
            $"{Quien(operario)}devolvió {numero} sin terminar");

    /// <summary>
    /// The order may be null, since a missing-stock event need not belong to an order.
    /// </summary>
    public static EventoEquipoBuhoDTO SinStock(DateTime momento, string equipoId, string equipo, string operario,
        int? pedido, string articulo, string? posicion) =>
        Evento(momento, equipoId, equipo, operario, "sinstock", pedido,
            $"Sin stock: {articulo}" + (string.IsNullOrWhiteSpace(posicion) ? "" : $" en {posicion}"));

    /// <summary>
    /// The destination, the origin and a positive unit count are each appended only when present.
    /// </summary>
    public static EventoEquipoBuhoDTO Reposicion(DateTime momento, string equipoId, string equipo, string operario,
        string? origen, string? destino, decimal? unidades) =>
        Evento(momento, equipoId, equipo, operario, "reposicion", null,
            Quien(operario) + "repuso" +
            (string.IsNullOrWhiteSpace(destino) ? "" : " " + destino) +
            (string.IsNullOrWhiteSpace(origen) ? "" : $" desde {origen}") +
            (unidades is > 0 ? $": {Cantidad(unidades.Value)} u." : ""));

    /// <summary>
    /// A null count adds nothing, a count of 0 reads "sin diferencias", and a positive count is
    /// singular or plural as needed.
    /// </summary>
    public static EventoEquipoBuhoDTO Conteo(DateTime momento, string equipoId, string equipo, string operario,
        string? posicion, int? articulos) =>
        Evento(momento, equipoId, equipo, operario, "conteo", null,
            $"{Quien(operario)}contó{(string.IsNullOrWhiteSpace(posicion) ? " una posición" : " " + posicion)}" +
            (articulos is > 0 ? $": {articulos} {(articulos == 1 ? "artículo" : "artículos")} con diferencia" :
                articulos == 0 ? ": sin diferencias" : ""));

    public static EventoEquipoBuhoDTO Pickeo(DateTime momento, string equipoId, string equipo, string operario,
        int? lineas, decimal? unidades) =>
        Evento(momento, equipoId, equipo, operario, "pickeo", null,
            Quien(operario) + "subió un pickeo" + (lineas is > 0 ? $" de {lineas} {Lineas(lineas.Value)}" : "") +
            (unidades is > 0 ? $" ({Cantidad(unidades.Value)} u.)" : ""));

    private static string Lineas(int n) => n == 1 ? "línea" : "líneas";
    /// <summary>
    /// The trailing space lets the verb follow directly. With no usable name the text starts with
    /// the verb, which Evento then capitalizes.
    /// </summary>
    private static string Quien(string? operario) => Nombre(operario) is { Length: > 0 } n ? n + " " : "";

    /// <summary>
    /// The text is trimmed, and its first character is uppercased in es-AR; empty text stays empty.
    /// </summary>
    private static EventoEquipoBuhoDTO Evento(DateTime momento, string equipoId, string equipo, string? operario,
        string tipo, int? pedido, string texto) =>
        new()
        {
            Momento = momento, EquipoId = equipoId, Equipo = equipo, Operario = operario,
            Tipo = tipo, Pedido = pedido, Texto = texto.Trim().Length > 0 ? char.ToUpper(texto.Trim()[0], Ar) + texto.Trim()[1..] : texto.Trim()
        };
}
