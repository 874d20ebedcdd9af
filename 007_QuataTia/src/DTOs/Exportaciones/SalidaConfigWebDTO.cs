namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// Configuración de una columna de salida.
/// Todo opcional: una columna sin configuración se renderiza como hasta ahora.
///
/// Se escribe en camelCase para que el JSON guardado y el del informe coincidan
/// con el backend.
/// </summary>
public class SalidaConfigWebDTO
{
    /// <summary>Forma en que se muestra la columna en el informe (<see cref="FormasDeColumna"/>).</summary>
    public string? Forma { get; set; }

    /// <summary>Plantilla del enlace — el valor de <see cref="ColumnaClave"/> va en el lugar del asterisco.</summary>
    public string? LinkA { get; set; }

    /// <summary>Columna cuyo valor se usa en la plantilla. Vacío: la primera columna visible que no sea ésta.</summary>
    public string? ColumnaClave { get; set; }

    /// <summary>Reglas de color sobre el valor — gana la primera que calza.</summary>
    public List<ReglaColorDTO>? Reglas { get; set; }

    /// <summary>Si la columna se puede cargar desde el alta o la modificación.</summary>
    public bool Editable { get; set; }

    /// <summary>
    /// Kind of input used when the column is edited.
    /// </summary>
    public string? Control { get; set; }

    /// <summary>
    /// Fixed choices for the editor; DependeDe and CampoPadre chain it to another column as in the
    /// input filters.
    /// </summary>
    public List<OpcionFijaDTO>? Opciones { get; set; }

    public string? DependeDe { get; set; }

    public string? CampoPadre { get; set; }

    /// <summary>Columna de la tabla en la que se graba.</summary>
    public string? ColumnaTabla { get; set; }

    /// <summary>
    /// Requerida applies when saving; SoloAlta limits the column to the create form so edits leave
    /// it untouched.
    /// </summary>
    public bool Requerida { get; set; }

    public bool SoloAlta { get; set; }

    /// <summary>
    /// Value filled in when nothing is given on create.
    /// </summary>
    public string? Defecto { get; set; }
}

/// <summary>Cuándo pintar una celda y de qué color — lo que usa la pastilla y el semáforo.</summary>
public class ReglaColorDTO
{
    /// <summary>Cómo compara: menor, mayor, menor_igual, mayor_igual, igual, distinto.</summary>
    public string Operador { get; set; } = "menor";

    /// <summary>El número contra el que se compara.</summary>
    public string Valor { get; set; } = string.Empty;

    /// <summary>Un nombre corto — la pantalla decide cómo se dibuja.</summary>
    public string Color { get; set; } = "rojo";
}

/// <summary>Las formas en que el informe sabe mostrar una columna.</summary>
public static class FormasDeColumna
{
    /// <summary>
    /// These codes are written into the saved configuration; renaming one orphans the columns that
    /// use it.
    /// </summary>
    public const string Texto = "texto";
    public const string Numero = "numero";
    public const string Moneda = "moneda";
    public const string Porcentaje = "porcentaje";
    public const string Fecha = "fecha";

    /// <summary>La pastilla del comprobante (TIPCO, PVEN).</summary>
    public const string Pastilla = "pastilla";

    /// <summary>Lo de una celda chica, con una franja a la izquierda.</summary>
    public const string Etiqueta = "etiqueta";

    /// <summary>Un punto de color con el valor a la par.</summary>
    public const string Semaforo = "semaforo";

    /// <summary>La moneda con una barra detrás (CTA_CTE_VENCIDO).</summary>
    public const string Barra = "barra";

    /// <summary>Un enlace a la ficha que se indique.</summary>
    public const string Link = "link";

    /// <summary>Nombre para mostrar — desde la misma fuente que la pantalla.</summary>
    public static readonly IReadOnlyList<(string Codigo, string Descri)> Todas =
    [
        (Texto, "Texto"),
        (Numero, "Número"),
        (Moneda, "Moneda"),
        (Porcentaje, "Porcentaje"),
        (Fecha, "Fecha"),
        (Pastilla, "Pastilla de comprobante"),
        (Etiqueta, "Etiqueta"),
        (Semaforo, "Semáforo"),
        (Barra, "Moneda con barra"),
        (Link, "Link a la ficha"),
    ];
}

/// <summary>
/// Configuración del esquema entero — lo que cuelga del informe y no de una columna.
/// </summary>
public class EsquemaConfigWebDTO
{
    /// <summary>Columna del Excel con la que se arman las secciones.</summary>
    public string? AgruparPor { get; set; }

    /// <summary>Pone el título antes de los encabezados en cada sección.</summary>
    public bool ExcelConTitulo { get; set; }

    /// <summary>Alta, modificación y baja del informe desde el menú.</summary>
    public CrudInformeDTO? Crud { get; set; }
}

/// <summary>Alta, modificación y baja de un informe.</summary>
public class CrudInformeDTO
{
    /// <summary>
    /// Table where create, update and delete act; empty by default, so it has to be filled for the
    /// CRUD to mean anything.
    /// </summary>
    public string Tabla { get; set; } = string.Empty;
    public string? Permiso { get; set; }

    /// <summary>Columnas que identifican una fila — lo que va en el WHERE de modificar y borrar.</summary>
    public List<string>? Clave { get; set; }

    /// <summary>
    /// All three actions are enabled unless switched off explicitly.
    /// </summary>
    public bool Alta { get; set; } = true;
    public bool Modifica { get; set; } = true;
    public bool Baja { get; set; } = true;
}
