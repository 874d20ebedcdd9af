using System.ComponentModel;
using System.Text.Json.Serialization;

namespace RalbeTia.Sdk.Configuration;

/// <summary>
/// Base caps and stretch settings for one turn; TurnBudget derives its live caps and ceilings from
/// these at construction.
/// </summary>
public sealed class TurnBudgetOptions
{
    /// <summary>
    /// Tope de vueltas del loop de investigación de un turno: evita que el asistente se ponga a
    /// buscar en bucle sin fin.
    /// </summary>
    [Description("Tope de vueltas del loop de investigación de un turno. Default 24.")]
    public int MaxIterations { get; set; } = 24;

    /// <summary>
    /// Tope de tokens del turno sumando todas las llamadas al modelo: la conversación que viaja
    /// en cada pedido y lo que el modelo contesta. Cada vuelta reenvía la conversación completa,
    /// así que la suma crece rápido. Default 1.500.000.
    /// </summary>
    [Description("Tope de tokens totales del turno, sumando todas las llamadas al modelo. Cada vuelta reenvía la conversación completa, así que la suma crece rápido. Default 1500000.")]
    public int MaxTokens { get; set; } = 1_500_000;

    /// <summary>
    /// Tope de tiempo de pared del turno, en segundos. Es la base: si el agente viene avanzando
    /// se estira hasta TopeDuroSegundos.
    /// </summary>
    [Description("Tope de tiempo de pared del turno, en segundos. Es la base: si el agente viene avanzando se estira hasta TopeDuroSegundos. Default 480.")]
    public int MaxWallClockSeconds { get; set; } = 480;

    /// <summary>
    /// Techo de tiempo de pared del turno cuando el agente viene avanzando: al llegar a
    /// MaxWallClockSeconds, si el turno traía datos o herramientas nuevas y no se repetía, se
    /// estira por tramos hasta este valor. 0 = no se estira. Default 1.800.
    /// </summary>
    [Description("Techo de tiempo de pared del turno, en segundos, cuando el agente viene avanzando: al llegar a un tope base el turno se estira por tramos mientras traiga datos nuevos (herramientas distintas que no fallan). Si repite lo mismo o todo le falla, no se estira y se le pide que cambie de enfoque. 0 = no se estira. Default 1800.")]
    public int TopeDuroSegundos { get; set; } = 1_800;

    /// <summary>
    /// Margen de tokens y vueltas para un turno que viene avanzando: hasta cuántas veces se
    /// estiran los topes base cuando el turno sigue trayendo datos nuevos.
    /// 1 = no se estira por margen de vueltas/tokens. Default 4.
    /// </summary>
    [Description("Hasta cuántas veces se estiran las vueltas y los tokens base de un turno (o de un especialista) que viene avanzando. 1 = no se estira. Default 4.")]
    public double TopeDuroFactor { get; set; } = 4;

    /// <summary>
    /// Fracción del techo a partir de la cual el loop inyecta una vez el aviso "le queda poco"
    /// para que el agente cierre con lo que ya tiene, sin caer en un corte abrupto. Default 0.8.
    /// </summary>
    [Description("Fracción del presupuesto a partir de la cual se le avisa al agente que cierre, para degradar sin corte abrupto. Default 0.8.")]
    public double WarnAtFraction { get; set; } = 0.8;

    /// <summary>
    /// Margen del turno en modo equipo: multiplica las vueltas y los tokens de Selrovik y de cada
    /// especialista por este factor, porque en un equipo la base (configuraciones masivas,
    /// muchos registros por llamada) queda chica. El tiempo de pared NO cambia.
    /// 1 = igual que un turno de cliente. Default 1,5.
    /// </summary>
    [Description("En modo equipo Brimetro, factor que multiplica las vueltas y los tokens de Selrovik y de cada especialista (configuraciones masivas, bases enteras). El tiempo de pared no cambia. 1 = igual que un cliente. Default 1.5.")]
    public double FactorModoEquipo { get; set; } = 1.5;

    /// <summary>
    /// Margen de "vueltas gratis" de un turno: las pasadas que consistieron sólo en leer código
    /// (buscar_codigo/leer_codigo/listar_codigo/archivo_es_igual) no cuentan para
    /// <c>MaxIterations</c>, <c>MaxTokens</c> ni <c>MaxWallClockSeconds</c>. Pasado ese margen,
    /// cada pasada de código cuenta como cualquier otra. 0 = las vueltas de código cuentan
    /// siempre. Default 150.
    /// </summary>
    [Description("Vueltas de un turno (o de un especialista) en las que el agente sólo leyó código y que no cuentan para los topes de vueltas, tokens ni tiempo: investigar en el código no le gasta el presupuesto. Es la red contra un loop: pasadas esas, cuentan como cualquier otra. 0 = cuentan siempre. Default 150.")]
    public int VueltasDeCodigoLibres { get; set; } = 150;

    /// <summary>Copia defensiva: el turno ajusta sus propios topes sobre esta copia, no sobre las opciones compartidas de la app.</summary>
    public TurnBudgetOptions Copiar()
        => (TurnBudgetOptions)MemberwiseClone();

    /// <summary>
    /// Copia con las vueltas y los tokens base ampliados por un factor; el tiempo de pared y el
    /// resto de las opciones quedan igual. Con un factor de 1 o menos devuelve esta misma instancia.
    /// </summary>
    public TurnBudgetOptions Ampliado(double factor)
        => factor <= 1 ? this : new TurnBudgetOptions
        {
            MaxIterations = (int)Math.Ceiling(MaxIterations * factor),
            MaxTokens = (int)Math.Min(int.MaxValue, Math.Ceiling(MaxTokens * factor)),
            MaxWallClockSeconds = MaxWallClockSeconds,
            TopeDuroSegundos = TopeDuroSegundos,
            TopeDuroFactor = TopeDuroFactor,
            WarnAtFraction = WarnAtFraction,
            FactorModoEquipo = FactorModoEquipo,
            VueltasDeCodigoLibres = VueltasDeCodigoLibres
        };
}
