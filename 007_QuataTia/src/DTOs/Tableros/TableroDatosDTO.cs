using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros
{
    /// <summary>La página, sus filtros y qué visuales se piden.</summary>
    public class TableroDatosRequestDTO
    {
        /// <summary>
        /// The request page id; Borrador chooses between the draft and the published version of it.
        /// </summary>
        public string Pagina { get; set; } = string.Empty;
        public List<TableroFiltroDTO> Filtros { get; set; } = new List<TableroFiltroDTO>();
        /// <summary>Un nivel de desglose por visual.</summary>
        public Dictionary<string, List<string>> Drill { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>Solo estos visuales; sin ella se calculan todos.</summary>
        public List<string> Visuales { get; set; }
        /// <summary>Ver el borrador de la página, no la publicada.</summary>
        public bool Borrador { get; set; }
    }

    /// <summary>Respuesta de GetDatos: el estado del tablero y el resultado de cada visual.</summary>
    public class TableroDatosDTO : ResponseModelDTO
    {
        public string Pagina { get; set; } = string.Empty;
        public TableroEstadoPaginaDTO Estado { get; set; } = new TableroEstadoPaginaDTO();
        /// <summary>
        /// Keyed by visual id, one entry per visual computed.
        /// </summary>
        public Dictionary<string, TableroResultadoDTO> Resultados { get; set; } = new Dictionary<string, TableroResultadoDTO>();
    }

    /// <summary>Cuándo se calculó y cuándo será la próxima actualización de este conjunto de filtros.</summary>
    public class TableroEstadoPaginaDTO
    {
        /// <summary>
        /// Starts as "sin_datos" until a calculation fills it.
        /// </summary>
        public string Estado { get; set; } = "sin_datos";
        public DateTime? Fecha { get; set; }
        public int Filas { get; set; }
        /// <summary>
        /// How long the calculation took, in milliseconds.
        /// </summary>
        public long Ms { get; set; }
        /// <summary>Cuándo se va a correr la próxima actualización.</summary>
        public DateTime? Proxima { get; set; }
        /// <summary>Si en este momento ya hay un proceso calculando los datos.</summary>
        public bool Actualizando { get; set; }
        /// <summary>El último error, para mostrarlo si la última vez que se intentó falló.</summary>
        public string Error { get; set; }
        /// <summary>
        /// Kept apart from Fecha, so an old successful result can still be shown next to a later
        /// failure.
        /// </summary>
        public DateTime? FechaError { get; set; }
    }

    /// <summary>Lo que se le manda a un visual: su resultado o por qué no lo hay.</summary>
    public class TableroResultadoDTO
    {
        /// <summary>
        /// When Error is set, the value fields below may be empty.
        /// </summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>La leyenda del visual.</summary>
        public string Aviso { get; set; }
        public string Formato { get; set; }
        /// <summary>
        /// May be larger than Categorias when only the top items were sent.
        /// </summary>
        public int TotalCategorias { get; set; }
        public string CampoEje { get; set; }
        /// <summary>En qué formato mostrar cada medida, en el mismo orden.</summary>
        public List<string> Formatos { get; set; }
        public List<string> Categorias { get; set; } = new List<string>();
        public List<string> Claves { get; set; } = new List<string>();
        public List<TableroSerieDTO> Series { get; set; } = new List<TableroSerieDTO>();
        public string Error { get; set; }
        /// <summary>
        /// Single-value result for visuals such as a kpi; null means there is no value.
        /// </summary>
        public double? Valor { get; set; }
        /// <summary>Tabla y matriz, en el mismo orden que sus columnas.</summary>
        public List<string> Columnas { get; set; }
        /// <summary>Matriz: cuántas de esas columnas son claves; el resto son los valores.</summary>
        public int ColumnasClave { get; set; }
        public bool PuedeBajar { get; set; }
        /// <summary>
        /// Null unless the visual is a table or matrix.
        /// </summary>
        public List<TableroFilaDTO> Filas { get; set; }
        public TableroFilaDTO Total { get; set; }
        public List<TableroPuntoDTO> Puntos { get; set; }
        public List<TableroNodoDTO> Nodos { get; set; }
        /// <summary>Segmentador: una columna por campo, en orden.</summary>
        public List<TableroNivelDTO> Niveles { get; set; }
        public List<TableroMiembroDTO> Miembros { get; set; }
        public double? Minimo { get; set; }
        public double? Maximo { get; set; }
        public DateTime? FechaMinima { get; set; }
        public DateTime? FechaMaxima { get; set; }
        public DateTime? FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public Dictionary<string, double?> Valores { get; set; }
        public Dictionary<string, string> FormatosValores { get; set; }
        /// <summary>
        /// Comparison and goal values next to Valor; null when not configured.
        /// </summary>
        public double? Anterior { get; set; }
        public double? Meta { get; set; }
        public List<double?> Tendencia { get; set; }
        public string AnteriorTexto { get; set; }
    }

    /// <summary>Una serie de un visual con sus valores por categoría.</summary>
    public class TableroSerieDTO
    {
        public string Nombre { get; set; } = string.Empty;
        public string Clave { get; set; }
        public string Formato { get; set; }
        public bool Referencia { get; set; }
        /// <summary>
        /// Aligned by position with Categorias in the result.
        /// </summary>
        public List<double?> Valores { get; set; } = new List<double?>();
    }

    /// <summary>Una fila de tabla o matriz.</summary>
    public class TableroFilaDTO
    {
        public List<string> Claves { get; set; } = new List<string>();
        /// <summary>
        /// Aligned by position with the value columns of Columnas.
        /// </summary>
        public List<double?> Valores { get; set; } = new List<double?>();
        public string Campo { get; set; }
        public string Clave { get; set; }
        /// <summary>
        /// Depth within a matrix, used with Subtotal to indent and mark totals.
        /// </summary>
        public int Nivel { get; set; }
        public bool Subtotal { get; set; }
        public List<double?> Tendencia { get; set; }
    }

    /// <summary>Un filtro sobre un campo.</summary>
    public class TableroFiltroDTO
    {
        public string Campo { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "en", matching any of Valores.
        /// </summary>
        public string Operador { get; set; } = "en";
        public List<string> Valores { get; set; } = new List<string>();
        public string Periodo { get; set; }
        /// <summary>
        /// Range bounds for numeric filters; either may be null, leaving that side open.
        /// </summary>
        public double? Desde { get; set; }
        public double? Hasta { get; set; }
        public string Origen { get; set; }
    }

    /// <summary>Un punto de un mapa: coordenadas, pintado y el dato que acompaña.</summary>
    public class TableroPuntoDTO
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>El tamaño del punto.</summary>
        public double? Z { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Clave { get; set; } = string.Empty;
    }

    /// <summary>Una celda de un cubo, del nodo padre para abajo.</summary>
    public class TableroNodoDTO
    {
        public string Clave { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public double Valor { get; set; }
        /// <summary>
        /// Null for a leaf.
        /// </summary>
        public List<TableroNodoDTO> Hijos { get; set; }
    }

    /// <summary>Un campo del segmentador, con sus valores y lo que se marcó.</summary>
    public class TableroNivelDTO
    {
        public string Campo { get; set; } = string.Empty;
        public string Etiqueta { get; set; } = string.Empty;
        public List<TableroMiembroDTO> Items { get; set; } = new List<TableroMiembroDTO>();
        /// <summary>
        /// Null when nothing is marked in this field.
        /// </summary>
        public string Seleccionado { get; set; }
    }

    /// <summary>Un valor de un campo con su clave, su medida y cuántas filas tiene.</summary>
    public class TableroMiembroDTO
    {
        public string Valor { get; set; } = string.Empty;
        public string Clave { get; set; } = string.Empty;
        public double? Medida { get; set; }
        public int Cantidad { get; set; }
    }
}
