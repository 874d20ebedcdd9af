using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.Cubos;

/// <summary>Frecuencia de un envío programado del cubo.</summary>
public enum CuboEnvioFrecuencia
{
    /// <summary>
    /// UnaVez is a single send, not a repeating one.
    /// </summary>
    Diaria = 0,
    Semanal = 1,
    Mensual = 2,
    UnaVez = 3
}

/// <summary>Período que toma el envío programado: la ventana sale del reloj.
/// Espejo en Web: FechasPcUtil.RangoPeriodoEnvio — ambos lados computan y son
/// espejo por convención. Los nuevos van al final.</summary>
public enum CuboEnvioPeriodo
{
    Ayer = 0,
    SemanaAnterior = 1,
    MesEnCurso = 2,
    MesAnterior = 3,
    AnioEnCurso = 4,
    Ultimos7Dias = 5,
    Ultimos30Dias = 6,
    Ultimos12Meses = 7,
    AnioAnterior = 8,
    // 2.64.8: cierre del trimestre anterior.
    TrimestreAnterior = 9,
    // 2.64.8: los últimos N meses cerrados — por defecto los últimos 12 meses
    // calendario. No es lo mismo que los 365 días de Ultimos12Meses.
    UltimosMeses = 10,
    // 2.64.8: período FIJO del envío — NUNCA el del cubo guardado (que se lleva el
    // diseñador). Sus fechas viven en CuboEnvio.PerFechaDesde/PerFechaHasta.
    Personalizado = 11
}
