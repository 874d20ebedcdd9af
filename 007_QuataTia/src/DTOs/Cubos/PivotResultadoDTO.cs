namespace QuataTia.DTOs.Cubos;

using QuataTia.DTOs.DTOModels;

public class PivotFilaDTO
{
    /// <summary>
    /// The member values from the outermost level down to this row; Nivel is its depth in that
    /// path.
    /// </summary>
    public List<string> Ruta { get; set; } = new();

    public int Nivel { get; set; }
    public string Etiqueta { get; set; } = string.Empty;

    // Si tiene detalle por debajo, y si se muestra abierto.
    public bool Expandible { get; set; }
    public bool Expandida { get; set; }

    // Es el «Resto» de un Top/Bottom: los miembros que no entraron en el recorte.
    public bool EsResto { get; set; }
}

public class PivotColumnaDTO
{
    public PivotTipoColumna Tipo { get; set; }
    /// <summary>
    /// The member path across the column levels for this column.
    /// </summary>
    public List<string> Ruta { get; set; } = new();
}

// Una celda de la franja de arriba de la grilla (Excel «diseño tabular»).
public class PivotEncabezadoDTO
{
    public int Fila { get; set; }
    public int Columna { get; set; }
    /// <summary>
    /// The spans default to 1, so a plain cell needs no span set.
    /// </summary>
    public int ColSpan { get; set; } = 1;
    public int RowSpan { get; set; } = 1;
    public string Etiqueta { get; set; } = string.Empty;

    // Si se lo puede abrir o cerrar, y si ya está abierto.
    public List<string>? Ruta { get; set; }
    public bool Expandible { get; set; }
    public bool Expandida { get; set; }
    /// <summary>
    /// Set only on cells tied to one measure; it is an index into Medidas.
    /// </summary>
    public int? Medida { get; set; }

    // «Campo» = una celda de rótulos de campo; «Miembro» = una celda de miembros.
    public string Tipo { get; set; } = "Miembro";
}

public class PivotResultadoDTO : ResponseModelDTO
{
    /// <summary>
    /// Marked null! because it is filled on success only; an error response can leave it null.
    /// </summary>
    public CuboEsquemaDTO Esquema { get; set; } = null!;
    public PivotLayoutDTO Layout { get; set; } = null!;
    public List<CuboMedidaDTO> Medidas { get; set; } = new();
    public List<string> NivelesFilas { get; set; } = new();
    public List<string> NivelesColumnas { get; set; } = new();
    public List<PivotFilaDTO> Filas { get; set; } = new();
    public List<PivotColumnaDTO> Columnas { get; set; } = new();

    // La franja de arriba ya armada.
    public List<PivotEncabezadoDTO> Encabezado { get; set; } = new();

    // [fila][columna][medida]
    public List<double?[]> Valores { get; set; } = new();

    // Para las barras y las escalas de color: el máximo de cada medida.
    public List<double> MaximosPorMedida { get; set; } = new();

    // Avisos para mostrar junto a la tabla.
    public List<string> Avisos { get; set; } = new();

    public int FilasEncabezado { get; set; }
    /// <summary>
    /// FilasOrigen counts the rows read from the cube and FilasFiltradas those left after the
    /// filters, so the second is never larger.
    /// </summary>
    public int FilasOrigen { get; set; }
    public int FilasFiltradas { get; set; }

    public bool DesdeCache { get; set; }
    public DateTime CargadoEn { get; set; }
    public long MsCarga { get; set; }
    public long MsCalculo { get; set; }

    public CuboDisenoResumenDTO? Diseno { get; set; }

    // Progreso mientras se cargan los datos del cubo.
    public bool EnProceso { get; set; }
    /// <summary>
    /// Filled only while EnProceso is true.
    /// </summary>
    public CuboProgresoDTO? Progreso { get; set; }
}

public class CuboProgresoDTO
{
    public int FilasLeidas { get; set; }
    public double Segundos { get; set; }
}

// Los valores que hay en un campo del cubo, para los desplegables de filtro.
public class CuboMiembrosRequestDTO
{
    public string Cubo { get; set; } = string.Empty;
    public string Campo { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
}

// El valor de un campo y cuántas filas lo traen.
public class CuboMiembroDTO
{
    public string Valor { get; set; } = string.Empty;
    public int Filas { get; set; }
}

public class CuboMiembrosDTO : ResponseModelDTO
{
    public List<CuboMiembroDTO> Miembros { get; set; } = new();
}

// Guardar un diseño de información: el layout completo y el nombre que se le pone.
// Reemplazar = el id de un diseño a sobrescribir, si se quiere pisar uno ya guardado.
public class CuboGuardarDisenoRequestDTO
{
    public string Cubo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public PivotLayoutDTO Layout { get; set; } = new();
    public int? Reemplazar { get; set; }
    public bool AccesoDirecto { get; set; }
}

// Lo que hay que mandar para importar un diseño de información: el contenido
// del archivo en Base64.
public class CuboImportarDisenoRequestDTO
{
    public string Cubo { get; set; } = string.Empty;
    public string ContenidoBase64 { get; set; } = string.Empty;
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
}

public class CuboGuardarDisenoDTO : ResponseModelDTO
{
    public CuboDisenoResumenDTO? Diseno { get; set; }
    public string? AccesoDirecto { get; set; }
}

public class CuboAvisoDTO : ResponseModelDTO
{
    public bool Suscripto { get; set; }
    public bool YaTermino { get; set; }
}

// Lo que hay que mandar para bajarse a Excel lo que está en la pantalla:
// la consulta tal como quedó armada, y si se baja con todo abierto.
public class CuboExcelRequestDTO
{
    public PivotConsultaRequestDTO Consulta { get; set; } = new();
    public string Titulo { get; set; } = string.Empty;
    public bool TodoAbierto { get; set; }
}

public class CuboDetalleDTO : ResponseModelDTO
{
    public List<CuboDetalleColumnaDTO> Columnas { get; set; } = new();

    // Las filas del cubo, sin subtotales ni el resto. Total = cuántas son,
    // aunque no todas vengan acá.
    public List<string[]> Filas { get; set; } = new();

    // 0 si no se sabe.
    public int Total { get; set; }
}
