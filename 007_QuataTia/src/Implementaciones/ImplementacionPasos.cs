namespace QuataTia.Implementaciones;

/// <summary>
/// Los pasos de la Implementación, en orden. La fuente de verdad para la UI y el backend.
/// </summary>
public sealed record ImplementacionPasoDef(int Numero, string Nombre, string Icono, string Descripcion);

public static class ImplementacionPasos
{
    public const int Prospecto = 1;
    public const int Demo = 2;
    public const int Relevamiento = 3;
    public const int Configuracion = 4;
    public const int Datos = 5;
    public const int Capacitacion = 6;
    public const int PuestaEnMarcha = 7;
    public const int Seguimiento = 8;

    /// <summary>
    /// Each record takes its Numero from the constants above, so a step's number and its position
    /// here must be kept in step by hand.
    /// </summary>
    public static readonly IReadOnlyList<ImplementacionPasoDef> Todos =
    [
        new ImplementacionPasoDef(Prospecto,     "Prospecto",      "user",           "Quién es, qué pidió y con quién se habla."),
        new ImplementacionPasoDef(Demo,          "Demo",           "layers",         "Su demo armada y presentada."),
        new ImplementacionPasoDef(Relevamiento,  "Relevamiento",   "clipboard-list", "Cómo trabaja, respondido con el cliente."),
        new ImplementacionPasoDef(Configuracion, "Configuración",  "settings",       "El sistema ajustado a lo relevado."),
        new ImplementacionPasoDef(Datos,         "Datos",          "upload",         "Sus clientes, artículos, listas y saldos cargados."),
        new ImplementacionPasoDef(Capacitacion,  "Capacitación",   "book-open",      "Cada persona sabe hacer lo suyo."),
        new ImplementacionPasoDef(PuestaEnMarcha,"Puesta en marcha","play",          "La salida: empieza a trabajar en el sistema."),
        new ImplementacionPasoDef(Seguimiento,   "Seguimiento",    "activity",       "Los treinta días después de la salida."),
    ];

    /// <summary>
    /// Linear search over the eight entries; an unknown number such as 0 or 9 returns null.
    /// </summary>
    public static ImplementacionPasoDef? Buscar(int numero) =>
        Todos.FirstOrDefault(p => p.Numero == numero);
}
