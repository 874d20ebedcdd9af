using System;
using System.Collections.Generic;

namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// Tabla con encabezado, columnas opcionales, filas opcionales con formato,
/// franjas de color y fila de totales.
/// </summary>
public sealed record TablaDoc(
    string? Titulo,
    IReadOnlyList<string> Encabezados,
    IReadOnlyList<Alineacion>? Alineaciones,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<Tramo>>>? Filas,
    IReadOnlyList<string?>? Tonos,
    IReadOnlyList<IReadOnlyList<Tramo>>? Totales,
    string? Nota) : BloqueDoc;

/// <summary>Cifra grande con detalle y tono opcional.</summary>
public sealed record CifraDoc(string Etiqueta, string Valor, string? Detalle, string? Tono);

/// <summary>Bloque de cifras rematadas en cajas de tono.</summary>
public sealed record CifrasDoc(string? Titulo, IReadOnlyList<CifraDoc> Items) : BloqueDoc;

/// <summary>
/// Imagen PNG ya renderizada (gráfica), con su tamaño en píxeles para conservar
/// la proporción al escalar.
/// </summary>
public sealed record GraficoDoc(
    string? Titulo,
    byte[] Png,
    int AnchoPx,
    int AltoPx,
    string? Nota,
    float? AnchoMaxPt = null) : BloqueDoc;

/// <summary>
/// Documento completo listo para el renderizador.
/// </summary>
public sealed record Documento(
    string Titulo,
    string? Subtitulo,
    string? Empresa,
    DateTime Fecha,
    bool Horizontal,
    bool Portada,
    IReadOnlyList<BloqueDoc> Bloques,
    HojaDoc? Hoja = null)
{
    /// <summary>Medidas de hoja resuelta (por defecto A4).</summary>
    public HojaDoc HojaFinal => Hoja ?? HojaDoc.A4;

    /// <summary>Ancho de página (en mm) según orientación y hoja.</summary>
    public double AnchoMm => Horizontal ? HojaFinal.LargoMm : HojaFinal.CortoMm;

    /// <summary>Alto de página (en mm) según orientación y hoja.</summary>
    public double AltoMm => Horizontal ? HojaFinal.CortoMm : HojaFinal.LargoMm;

    /// <summary>Ancho útil de página (en mm).</summary>
    public double AnchoUtilMm => AnchoMm - 2 * HojaFinal.MargenMm;
}
