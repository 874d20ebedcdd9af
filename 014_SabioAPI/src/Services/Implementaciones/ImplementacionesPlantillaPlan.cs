using QuataTia.Implementaciones;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// El plan de implementación estándar, paso por paso, con lo que hay que dejar hecho en cada uno.
/// Depende sólo del contrato.
/// </summary>
public static class ImplementacionesPlantillaPlan
{
    /// <summary>Días que dura el acompañamiento posterior a la salida (paso ocho).</summary>
    public const int DiasSeguimiento = 30;

    /// <summary>
    /// The step numbers run from one to eight with no gaps, matching the divisor of seven and the
    /// step-eight rule in Vence. Every title is non-empty, because TituloEnPlanner reads its first
    /// character.
    /// </summary>
    public static readonly IReadOnlyList<Tarea> Tareas =
    [
        new(1, "Conocer al cliente y acordar el alcance",
            "Saber con quién se habla, qué pidió y qué entra en esta implementación.",
            [
                "Confirmar con quién se habla y quién decide",
                "Revisar lo que contó al pedir la demo",
                "Vincular su cuenta del CRM a la implementación",
                "Acordar qué entra y qué se cotiza aparte",
            ]),

        new(2, "Armar y presentar la demo",
            "Que vea el sistema andando con algo parecido a lo suyo.",
            [
                "Elegir el punto de partida: un modelo por rubro o un cliente parecido",
                "Crear la demo en el Playground",
                "Cargar algo suyo si lo mandó: artículos, clientes o listas de precios",
                "Probarla por perfil antes de mostrarla",
                "Presentarla al cliente",
                "Anotar lo que pidió cambiar",
            ]),

        new(3, "Relevar cómo trabaja",
            "Responder el relevamiento con el cliente, sección por sección.",
            [
                "Completar las secciones del relevamiento",
                "Confirmar lo que vino deducido de su base o de su ficha",
                "Separar lo que pide desarrollo o se cotiza",
            ]),

        new(4, "Configurar el sistema según lo relevado",
            "Dejar la base como el cliente trabaja.",
            [
                "Aplicar el relevamiento a la base",
                "Circuito de comprobantes de ventas y de compras",
                "Condición de IVA, puntos de venta y talonarios",
                "Cajas, bancos y cuentas",
                "Usuarios, perfiles y permisos",
                "Pasar la revisión de la base",
            ]),

        new(5, "Cargar sus datos",
            "Sus padrones y sus saldos, cuadrados con el cliente.",
            [
                "Pedirle las planillas: clientes, proveedores, artículos y listas de precios",
                "Importar los padrones",
                "Cargar saldos de cuentas corrientes y stock inicial",
                "Cuadrar los saldos con el cliente",
            ]),

        new(6, "Capacitar a cada perfil",
            "Que cada persona sepa hacer lo suyo antes de salir.",
            [
                "Armar la lista de personas con su perfil",
                "Agendar las capacitaciones",
                "Pasarles las guías y los videos de sus pantallas",
                "Que cada persona haga sus tareas reales en la demo",
            ]),

        new(7, "Salir a producción",
            "La salida: el cliente empieza a trabajar en el sistema.",
            [
                "Acordar la fecha de salida",
                "Certificado y puntos de venta reales de ARCA",
                "Numeradores de los talonarios",
                "Base de producción y primer usuario",
                "Backup nocturno y canal de actualización",
                "Conformidad del cliente",
            ]),

        new(8, "Acompañar los primeros treinta días",
            "Ver que lo use y cerrar lo que quedó pendiente.",
            [
                "Revisar el uso en la primera semana",
                "Atender los tickets que abra",
                "Repasar los pendientes que quedaron",
                "Documentar la ficha del cliente y cerrar la implementación",
            ]),
    ];

    /// <summary>
    /// El título con que la tarea se carga en el planner: el número de paso al frente, después
    /// el nombre del paso y, tras los dos puntos, el título de la tarea.
    /// </summary>
    public static string TituloEnPlanner(Tarea tarea) =>
        $"{tarea.Paso}. {ImplementacionPasos.Buscar(tarea.Paso)?.Nombre}: " +
        $"{char.ToLowerInvariant(tarea.Titulo[0])}{tarea.Titulo[1..]}";

    /// <summary>
    /// Cuándo vence cada paso, a las 18 del día que le toca. Sin fecha de salida no hay
    /// vencimiento. Los siete primeros pasos se reparten entre hoy y la salida, y el siete cae
    /// sobre la salida; el acompañamiento vence cuando termina el seguimiento.
    /// </summary>
    public static DateTime? Vence(int paso, DateTime hoy, DateTime? salida)
    {
        // With no go-live date no step can be scheduled, so every step, the follow-up included,
        // has no due date.
        if (salida is null)
        {
            return null;
        }

        // Only the calendar day of go-live counts. Any time of day it carries is dropped before
        // the 18:00 is added.
        var fecha = salida.Value.Date;

        // El acompañamiento corre entero detrás de la salida.
        if (paso >= 8)
        {
            // Step eight ignores today entirely and falls due thirty days after go-live, at 18:00.
            return fecha.AddDays(DiasSeguimiento).AddHours(18);
        }

        // If the go-live date is already past, the margin is clamped to zero, so every step from
        // one to seven falls due today. Example: today the 1st, go-live the 15th gives a margin of
        // 14 days, so step three is due on day round(14*3/7)=6, the 7th.
        var margen = Math.Max(0, (fecha - hoy.Date).Days);
        // Steps are spread in proportion to their number over the days left, with halves rounded
        // away from zero. Example: a margin of 10 days puts step one at round(10/7)=1 and step
        // seven at day 10, on go-live itself. A step of zero or less lands today or earlier.
        return hoy.Date
            .AddDays((int)Math.Round(margen * paso / 7.0, MidpointRounding.AwayFromZero))
            .AddHours(18);
    }

    /// <summary>Cada paso del plan, con lo que el cliente tiene que ver hecho para darlo por cumplido.</summary>
    public sealed record Tarea(int Paso, string Titulo, string Descripcion, IReadOnlyList<string> Checklist);
}
