/*
 * Builds a support-desk summary that compares the current period with the previous one, using the
 * figures from the CRM dashboard service. ConsultarAsync asks the dashboard for a window of Dias
 * days ending yesterday and reads its Actual and Anterior periods. It turns each indicator into a
 * text row holding both values, then adds one row per agent. Minutos and Porcentaje format the
 * nullable figures and show a dash when a value is missing. The action is skipped for companies
 * whose channel setup reports that they don't use the CRM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Services.CRM;
using SabioAPI.Services.WhatsApp;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Cómo anduvo la mesa de ayuda respecto del período anterior, con los números del tablero del CRM.
/// </summary>
public sealed class AccionResumenSoporte : AccionAvisoListado
{
    private readonly ICrmTableroService tablero;
    private const int DiasPorDefecto = 7;

    public AccionResumenSoporte(ISabioDbContextFactory dbFactory, ICrmTableroService tablero) : base(dbFactory)
    {
        this.tablero = tablero;
    }

    public override string Plantilla => "CRMRESUMEN";
    protected override string Nombre => "Resumen del soporte";
    protected override string Descripcion => "Cómo anduvo la mesa de ayuda en el período contra el anterior: primera respuesta, resolución, encuesta, reaperturas y carga por agente.";
    protected override string Icono => "gauge";
    protected override string[] Formularios => ["CrmDashBoard", "CrmChat"];
    protected override string NombrePantallas => "el CRM";
    protected override string EtiquetaHorizonte => "Período (días)";
    protected override string Detalle(AutomatizacionConfigDTO config) => $"Los últimos {Dias(config)} días contra los {Dias(config)} anteriores";

    protected override Task<string?> NoAplicaEnEmpresaAsync(string alias)
        => Task.FromResult(CrmWhatsAppCanal.Canales?.UsaCrm(alias) == false ? "La empresa no usa el CRM." : null);

    /// <summary>
    /// A Horizonte of zero or less falls back to DiasPorDefecto, so 0 gives 7 days and 30 gives 30.
    /// </summary>
    private static int Dias(AutomatizacionConfigDTO config) => config.Horizonte > 0 ? config.Horizonte : DiasPorDefecto;

    protected override async Task<AvisoListado> ConsultarAsync(string alias, AutomatizacionConfigDTO config,
        DateTime hoy, CancellationToken ct)
    {
        // Período que termina ayer: el de hoy está a medias y distorsiona todos los promedios hasta que se cierre el día.
        DateTime hasta = hoy.Date.AddDays(-1);
        // The start is hasta minus (Dias - 1) days, so the window counts both ends. If hoy is day
        // 10 and the period is 7 days, hasta is day 9 and the start is day 3, which makes seven
        // days inclusive.
        CrmTableroDTO t = await tablero.ObtenerAsync(alias, hasta.AddDays(-(Dias(config) - 1)), hasta, null, ct);
        CrmTableroPeriodoDTO actual = t.Actual, anterior = t.Anterior;

        var columnas = new List<AvisoColumna>
        {
            new("Indicador", AvisoTipoColumna.Texto),
            new("Este período", AvisoTipoColumna.Texto),
            new("Anterior", AvisoTipoColumna.Texto),
        };

        // Every cell is a string, so the three text columns show numbers and dashes alike. The
        // open-tickets row describes the present moment only, so its previous-period cell stays
        // empty.
        var filas = new List<object[]>
        {
            new object[] { "Tickets que entraron", actual.Entraron.ToString(), anterior.Entraron.ToString() },
            new object[] { "Tickets cerrados", actual.Cerrados.ToString(), anterior.Cerrados.ToString() },
            new object[] { "Primera respuesta (mediana)", Minutos(actual.PrimeraRespuestaMediana), Minutos(anterior.PrimeraRespuestaMediana) },
            new object[] { "Primera respuesta (9 de cada 10)", Minutos(actual.PrimeraRespuestaP90), Minutos(anterior.PrimeraRespuestaP90) },
            new object[] { "Dentro del tiempo máximo", Porcentaje(actual.DentroDeTiempo), Porcentaje(anterior.DentroDeTiempo) },
            new object[] { "Resolución (mediana)",
                actual.ResolucionMediana is double ar ? $"{ar:0.#} h" : "—",
                anterior.ResolucionMediana is double dr ? $"{dr:0.#} h" : "—" },
            new object[] { "Encuesta (promedio de 5)",
                actual.EncuestaPromedio?.ToString("0.0") ?? "—", anterior.EncuestaPromedio?.ToString("0.0") ?? "—" },
            new object[] { "Reabiertos", actual.Reabiertos.ToString(), anterior.Reabiertos.ToString() },
            new object[] { "Abiertos hoy / fuera de tiempo", $"{t.Abiertos} / {t.AbiertosFueraDeTiempo}", "" },
        };

        // Agent rows reuse the same three columns to show the name, the activity counts and the
        // tickets open today.
        var porAgente = from ag in t.Agentes
                        select new object[]
                        {
                            $"Agente {ag.Nombre}",
                            $"{ag.Cerrados} cerrados · {ag.Mensajes} mensajes · 1.ª resp. {Minutos(ag.PrimeraRespuestaMediana)}",
                            $"{ag.Abiertos} abiertos hoy",
                        };
        filas.AddRange(porAgente);

        // The summary quotes only the current period and leaves the comparison to the rows.
        string resumen = $"{actual.Entraron} tickets entraron y {actual.Cerrados} se cerraron en {Dias(config)} días; primera respuesta {Minutos(actual.PrimeraRespuestaMediana)}";
        return new AvisoListado(columnas, filas, resumen);
    }

    /// <summary>
    /// Values under 60 show as minutes, values under 1440 show as hours, and anything larger shows
    /// as days. For example, 90 shows as "1.5 h" and 2880 as "2 d".
    /// </summary>
    private static string Minutos(double? m) => m is null ? "—"
        : m < 60 ? $"{m:0} min"
        : m < 60 * 24 ? $"{m / 60:0.#} h" : $"{m / (60.0 * 24):0.#} d";

    /// <summary>
    /// The value is printed as given with no decimals, so 87.6 shows as "88 %".
    /// </summary>
    private static string Porcentaje(double? p) => p is null ? "—" : $"{p:0} %";
}
