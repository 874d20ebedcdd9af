namespace QuataTia.DTOs.Cubos;

using QuataTia.DTOs.DTOModels;

// Lo que el cliente puede pedir en un cubo, aparte de los filtros generales.
public class PivotLayoutDTO
{
    /// <summary>
    /// Each entry names a cube field; the order of the list is the nesting order, so the first is
    /// the outermost row level.
    /// </summary>
    public List<string> Filas { get; set; } = new();
    public List<string> Columnas { get; set; } = new();
    public List<string> CamposFiltro { get; set; } = new();
    public List<PivotMedidaDTO> Medidas { get; set; } = new();
    public List<PivotFiltroDTO> Filtros { get; set; } = new();
    public PivotExpansionDTO ExpansionFilas { get; set; } = new();
    public PivotExpansionDTO ExpansionColumnas { get; set; } = new();
    public PivotOrdenDTO Orden { get; set; } = new();
    public List<PivotTopNDTO> TopN { get; set; } = new();
    public List<PivotFormatoCondicionalDTO> Formatos { get; set; } = new();
    public bool MostrarVacios { get; set; }
}

// Los «superiores»/«inferiores» del Excel: los N miembros de arriba (o de abajo) de una fila por una medida.
public record PivotTopNDTO
{
    public int Nivel { get; set; }                    // a qué fila del layout se le aplica
    public bool Menores { get; set; }                 // false: los mayores (top); true: los menores (bottom)
    /// <summary>
    /// Defaults to the ten members; a zero or negative count is not rejected here.
    /// </summary>
    public int Cantidad { get; set; } = 10;
    /// <summary>
    /// An index into Medidas, not a measure name, so reordering Medidas changes which measure is
    /// ranked.
    /// </summary>
    public int Medida { get; set; }                   // índice de la medida por la que se ordena
    public bool AgruparResto { get; set; } = true;    // los que no entran se agrupan en un «Resto»
}

public record PivotFormatoCondicionalDTO
{
    /// <summary>
    /// An index into the layout's Medidas list, like the one in PivotTopNDTO.
    /// </summary>
    public int Medida { get; set; }
    public PivotTipoFormato Tipo { get; set; }
    public double? Bajo { get; set; }   // por debajo
    public double? Alto { get; set; }   // por encima (en escala de color: el 100% que pintamos)
    public bool MayorEsMejor { get; set; } = true;
    // El color del fondo que pinta la regla; "none" o vacío = no pinta.
    public string? Color { get; set; }
}

// El «diseño» de información de un cubo: el armado de la tabla, con un número de versión.
public class PivotDisenoDTO
{
    /// <summary>
    /// Stored with the saved layout so an older saved design can be told apart from the current
    /// shape.
    /// </summary>
    public int Version { get; set; } = 1;
    public PivotLayoutDTO Layout { get; set; } = new();
}

public class PivotConsultaRequestDTO
{
    public string Cubo { get; set; } = string.Empty;

    // Rango de tiempo: el tope para no tener que cargar el cubo entero.
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }

    /// <summary>
    /// May be null, in which case the layout comes from the saved design chosen in Diseno.
    /// </summary>
    public PivotLayoutDTO? Layout { get; set; }

    // null = armar con lo que la página manda;
    // un id = armar con ese diseño guardado.
    public int? Diseno { get; set; }

    // Volver a traer los datos del período desde la base.
    public bool Recargar { get; set; }
}
