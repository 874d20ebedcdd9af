using System.Collections.Generic;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Tabla generica de resultados que un aviso quiere enseñar.
///
/// - El HMTL y el PDF recorren las <see cref="Columnas"/> y el array de
///   valores en la misma posicion de cada entrada en <see cref="Filas"/>,
///   sin saber nada del aviso que la produce.
///
/// Cada aviso construye su instancia desde sus propios datos: la tabla no
/// conoce a los avisos, solo define el contrato comun.
/// </summary>
public sealed record AvisoListado(
    IReadOnlyList<AvisoColumna> Columnas,
    IReadOnlyList<object?[]> Filas,
    string? Resumen);
