using Comunes;
using Microsoft.Extensions.Options;
using SabioDbContext;
using QuataTia.DTOs;
using QuataTia.DTOs.Cubos;
using QuataTia.DTOs.DTOModels;
using Serilog;
using System.Text.Json;

namespace SabioAPI.Services.Cubos;

public sealed partial class CubosService : ServiceErrorBase, ICubosService
{
    // Comparación año-a-año de un diseño: reutiliza el layout y muestra,
    // por medida, su valor año actual vs año anterior.
    public async Task<CuboComparacion> CompararConAnioAnteriorAsync(
        string? alias, int diseno, DateTime desde, DateTime hasta,
        bool esperarCarga, CancellationToken ct)
    {
        DetcubosInfo? info = await DisenoAsync(alias, diseno);
        // A missing design is flagged as expired.
        if (info == null)
            return new CuboComparacion([], $"El diseño N° {diseno} ya no existe.", SinDiseno: true, Progreso: null);

        Carga actual = await DatosAsync(alias, info.Cubo, desde, hasta, false, ct, esperarCarga);
        if (actual.EnProceso != null)
            return new CuboComparacion([], null, false, Progreso: actual.EnProceso);

        // AddYears shifts both ends one year back. A bound on 29 February lands on 28 February.
        Carga anterior = await DatosAsync(alias, info.Cubo, desde.AddYears(-1), hasta.AddYears(-1), false, ct, esperarCarga);
        if (anterior.EnProceso != null)
            return new CuboComparacion([], null, false, Progreso: anterior.EnProceso);

        // The current year's error detail is preferred over the prior year's, with a generic
        // message when neither gives one.
        if (actual.Datos == null || anterior.Datos == null)
            return new CuboComparacion([], (actual.Error ?? anterior.Error)?.Detail ?? "No se pudieron leer los datos del cubo.", false, null);

        CuboEsquema esquema = await EsquemaAsync(alias, info.Cubo, actual.Datos);
        // An unreadable stored design falls back to the schema's initial layout instead of
        // failing.
        PivotLayoutDTO? layout = CuboDisenoFormato.Leer(info.Diseno, esquema, actual.Datos, new List<string>());
        layout ??= esquema.LayoutInicial();
        Normalizar(layout, esquema, new List<string>());
        // Año↔año sin momento temporal: sin filas ni columnas ni TopN, y solo medidas.
        layout.Filas = new List<string>(); layout.Columnas = new List<string>(); layout.TopN = new List<PivotTopNDTO>();
        // Each measure is reset to its plain display mode so the two years compare raw aggregates
        // rather than derived percentages.
        foreach (var me in layout.Medidas) me.MostrarComo = PivotMostrarComo.Normal;

        // Copia independiente para el año anterior: como el pivote modifica el layout,
        // el cálculo del año anterior lleva el suyo.
        PivotLayoutDTO layoutAnterior = System.Text.Json.JsonSerializer.Deserialize<PivotLayoutDTO>(JsonSerializer.Serialize(layout))!;
        PivotResultadoDTO consultaActual = new PivotMotor(actual.Datos, esquema, layout, MaxFilasPivot, MaxCeldasPivot, Dia(desde), Dia(hasta)).Calcular();
        // The prior-year schema is built from that year's own data, reusing the current
        // configuration. This lets fields present in only one year still resolve.
        PivotResultadoDTO consultaAnterior = new PivotMotor(anterior.Datos, CuboEsquema.Desde(anterior.Datos, esquema.Config), layoutAnterior, MaxFilasPivot, MaxCeldasPivot, Dia(desde.AddYears(-1)), Dia(hasta.AddYears(-1))).Calcular();

        List<CuboComparacionMedida> filas = consultaActual.Medidas.Select((m, i) =>
        {
            // Measures are paired by position, so both layouts must keep the same measure order.
            // When the prior year has fewer measures, its value is null.
            return new CuboComparacionMedida(m.Nombre, m.Formato, Total(consultaActual, i),
                i < consultaAnterior.Medidas.Count ? Total(consultaAnterior, i) : null);
        }).ToList();

        return new CuboComparacion(filas, null, false, null);
    }
}
