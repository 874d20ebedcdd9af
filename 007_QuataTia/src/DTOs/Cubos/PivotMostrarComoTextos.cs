/*
 * Maps each «mostrar como» option to three independent texts: the label in the dropdown, the short
 * column header and the help sentence. EsAnioAnterior groups the three options that compare
 * against the previous year. Each switch lists its options on its own and ends in a discard arm,
 * so an option missing from one switch is not an error: it just shows the plain value's text
 * ("valor", "Valor", "El valor tal cual.") in that place. A new option has to be added to all
 * three switches.
 */
namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Textos de las opciones de «mostrar como»: el nombre que el usuario lee en el desplegable,
/// el encabezado corto de la columna y la explicación para saber a ojo si tiene sentido.
/// </summary>
public static class PivotMostrarComoTextos
{
    /// <summary>
    /// Dropdown label, written in lowercase. The discard arm also covers any enum value not listed,
    /// including an out-of-range integer cast to PivotMostrarComo, so this method never throws and
    /// returns "valor" in those cases.
    /// </summary>
    public static string Nombre(PivotMostrarComo como) => como switch
    {
        PivotMostrarComo.PctTotalGeneral => "% del total",
        PivotMostrarComo.PctTotalFila => "% de la fila",
        PivotMostrarComo.PctTotalColumna => "% de la columna",
        PivotMostrarComo.PctPadre => "% del grupo",
        PivotMostrarComo.DiferenciaAnterior => "dif. con el anterior",
        PivotMostrarComo.PctDiferenciaAnterior => "% contra el anterior",
        PivotMostrarComo.Acumulado => "acumulado",
        PivotMostrarComo.Ranking => "puesto",
        PivotMostrarComo.AnioAnterior => "año anterior",
        PivotMostrarComo.DiferenciaAnioAnterior => "dif. con el año anterior",
        PivotMostrarComo.PctAnioAnterior => "% contra el año anterior",
        _ => "valor",
    };

    /// <summary>
    /// Column header, capitalized except where it starts with "%". For example,
    /// PctDiferenciaAnterior gives "% vs anterior" and AnioAnterior gives "Año ant.". An unlisted
    /// value gives "Valor", like the plain option.
    /// </summary>
    public static string Corto(PivotMostrarComo como) => como switch
    {
        PivotMostrarComo.PctTotalGeneral => "% total",
        PivotMostrarComo.PctTotalFila => "% fila",
        PivotMostrarComo.PctTotalColumna => "% columna",
        PivotMostrarComo.PctPadre => "% grupo",
        PivotMostrarComo.DiferenciaAnterior => "Dif. anterior",
        PivotMostrarComo.PctDiferenciaAnterior => "% vs anterior",
        PivotMostrarComo.Acumulado => "Acumulado",
        PivotMostrarComo.Ranking => "Puesto",
        PivotMostrarComo.AnioAnterior => "Año ant.",
        PivotMostrarComo.DiferenciaAnioAnterior => "Dif. año ant.",
        PivotMostrarComo.PctAnioAnterior => "% vs año ant.",
        _ => "Valor",
    };

    /// <summary>
    /// Help sentence for deciding whether an option makes sense. The three previous-year texts
    /// speak of the same period a year earlier, not the whole year. Those same three options are
    /// the ones EsAnioAnterior returns true for.
    /// </summary>
    public static string Ayuda(PivotMostrarComo como) => como switch
    {
        PivotMostrarComo.PctTotalGeneral => "Qué parte del total general es cada celda.",
        PivotMostrarComo.PctTotalFila => "Cómo se reparte cada fila entre las columnas (suma 100 % por fila).",
        PivotMostrarComo.PctTotalColumna => "Cómo se reparte cada columna entre las filas (suma 100 % por columna).",
        PivotMostrarComo.PctPadre => "Qué parte de su grupo es cada fila (el modelo dentro de la marca).",
        PivotMostrarComo.DiferenciaAnterior => "Cuánto cambió contra la columna anterior del mismo nivel (el mes anterior).",
        PivotMostrarComo.PctDiferenciaAnterior => "Variación porcentual contra la columna anterior (el mes anterior).",
        PivotMostrarComo.Acumulado => "Suma corrida a lo largo de las columnas del grupo (acumulado del año).",
        PivotMostrarComo.Ranking => "Puesto de la fila entre las de su grupo (1 = el mayor).",
        PivotMostrarComo.AnioAnterior => "Lo mismo, pero del mismo período un año antes (enero a septiembre de 2025 contra el de 2026). La primera vez lee también el año anterior.",
        PivotMostrarComo.DiferenciaAnioAnterior => "Cuánto cambió contra el mismo período del año anterior (no contra el año entero).",
        PivotMostrarComo.PctAnioAnterior => "Variación porcentual contra el mismo período del año anterior (no contra el año entero).",
        _ => "El valor tal cual.",
    };

    /// <summary>
    /// Las opciones que comparan contra el mismo período del año anterior, para las que hace
    /// falta leer también ese año.
    /// </summary>
    public static bool EsAnioAnterior(PivotMostrarComo como) =>
        como is PivotMostrarComo.AnioAnterior
            or PivotMostrarComo.DiferenciaAnioAnterior
            or PivotMostrarComo.PctAnioAnterior;
}
