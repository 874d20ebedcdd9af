using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Lo que trae una consulta de prueba. No es una página: no tiene nombre, ni visuales
/// ni estado guardado. Sirve solo para que el diseñador vea qué columnas trae la
/// consulta y con qué formato, antes de aceptarla.
/// </summary>
public class TableroPruebaDTO : ResponseModelDTO
{
    public List<TableroColumnaDetectadaDTO> Columnas { get; set; } = new();
    /// <summary>
    /// Las primeras filas traídas, cada celda como vino del origen, en el mismo orden
    /// que las columnas. Es la muestra por defecto, la que se trae sin cambiar opciones;
    /// "ver más datos" trae una parte de Filas mucho mayor, y "ver todos" la traducida
    /// entera.
    /// </summary>
    public List<List<string>> Muestra { get; set; } = new();
    /// <summary>
    /// Number of rows the query produced, which can be many more than the rows in Muestra.
    /// </summary>
    public int Filas { get; set; }
    /// <summary>
    /// Time taken by the query, in milliseconds.
    /// </summary>
    public long Ms { get; set; }
    /// <summary>
    /// Atajos de escritura que no impiden guardar, pero conviene contarle a quien
    /// diseña antes de que se lleve una sorpresa en el tablero en vivo.
    /// </summary>
    public List<string> Avisos { get; set; } = new();
}

/// <summary>
/// Column found by a test query.
/// </summary>
public class TableroColumnaDetectadaDTO
{
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Detected data type of the column.
    /// </summary>
    public string Tipo { get; set; } = string.Empty;

    // Lo máximo necesario para la escala de color del mapa de calor. Cero alcanza para el resto.
    public int Distintos { get; set; }

    // Qué sugerimos para el visual cuando quien diseña no ha elegido nada aún: una columna
    // no numérica nunca se suma, y un código entero es número pero no cantidad.
    public string RolSugerido { get; set; } = "dimension";

    // Una sugerencia de formato cuando lo que sigue no lleva adelante más que:
    // importes, cantidades, dos decimales o un porcentaje que ya viene calculado.
    // Nulo cuando no hay nada que adivinar; quien arme el tablero decide igual.
    public string? FormatoSugerido { get; set; }
}
