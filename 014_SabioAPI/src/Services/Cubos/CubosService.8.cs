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
    public async Task<CuboComparacion> CompararAnoAnteriorAsync(
        string? alias, int diseno, DateTime desde, DateTime hasta,
        CancellationToken ct, bool esperarCarga = false)
    {
        DetcubosInfo? info = await DisenoAsync(alias, diseno);
        // A missing design is flagged as expired.
        if (info == null)
            return new CuboComparacion([], $"El diseño N° {diseno} ya no existe.", Caducado: true);

        Carga actual = await DatosAsync(alias, info.Cubo, desde, hasta, ct: ct, esperarCarga: esperarCarga);
        if (actual.EnProceso != null)
            return new CuboComparacion([], EnProceso: actual.EnProceso);

        // AddYears shifts both ends one year back. A bound on 29 February lands on 28 February.
        Carga anterior = await DatosAsync(alias, info.Cubo, desde.AddYears(-1), hasta.AddYears(-1), ct: ct, esperarCarga: esperarCarga);
        if (anterior.EnProceso != null)
            return new CuboComparacion([], EnProceso: anterior.EnProceso);

        // The current year's error detail is preferred over the prior year's, with a generic
        // message when neither gives one.
        if (actual.Datos == null || anterior.Datos == null)
            return new CuboComparacion([], (actual.Error ?? anterior.Error)?.Detail ?? "No se pudieron leer los datos del cubo.");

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
        PivotConsulta consultaActual = new PivotMotor(actual.Datos, esquema, layout, MaxFilasPivot, MaxCeldasPivot, Dia(desde), Dia(hasta)).Calcular();
        // The prior-year schema is built from that year's own data, reusing the current
        // configuration. This lets fields present in only one year still resolve.
        PivotConsulta consultaAnterior = new PivotMotor(anterior.Datos, CuboEsquema.Desde(anterior.Datos, esquema.Config), layoutAnterior, MaxFilasPivot, MaxCeldasPivot, Dia(desde.AddYears(-1)), Dia(hasta.AddYears(-1))).Calcular();

        List<CuboComparacionMedida> filas = consultaActual.Medidas.Select((m, i) =>
        {
            // Measures are paired by position, so both layouts must keep the same measure order.
            // When the prior year has fewer measures, its label falls back to the current one and
            // its value is null.
            string etiqueta = i < consultaAnterior.Medidas.Count ? consultaAnterior.Medidas[i].Etiqueta : m.Etiqueta;
            return new CuboComparacionMedida(m.Indice, m.Etiqueta, m.Campo, m.Agregado, m.Formula, m.Valor?.DbValue,
                etiqueta, m.Cobertura, i < consultaAnterior.Medidas.Count ? consultaAnterior.Medidas[i].Valor?.DbValue : null);
        }).ToList();

        return new CuboComparacion(filas);
    }
}
