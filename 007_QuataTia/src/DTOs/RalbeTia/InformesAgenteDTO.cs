using QuataTia.DTOs.Exportaciones;

namespace QuataTia.DTOs.RalbeTia;

/// <summary>Un informe, "en borrador" (solo Propuesta), o uno ya publicado (la lista del buscador).</summary>
public sealed class InformePropuestaDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public string CodigoUseCase { get; set; } = string.Empty;
    public string LabelUseCase { get; set; } = string.Empty;
    public string Rama { get; set; } = string.Empty;
    /// <summary>
    /// Null when there is no label for the branch; unlike Rama it has no empty-string default, so
    /// readers must handle null.
    /// </summary>
    public string RamaLabel { get; set; }
    public int? NumeroBase { get; set; }
    // Legible `bases/...` del informe base que el SQL replica, si lo hay (para el diario).
    public string NombreBase { get; set; }
    public string Sql { get; set; } = string.Empty;
    public List<EntradaExportacionDTO> Entradas { get; set; } = new();
    public EsquemaConfigWebDTO Web { get; set; }  // a qué web le escribe (si hay)
    /// <summary>
    /// Keys are matched ignoring case, so "Desde" and "desde" hit the same test filter; a copy
    /// built without this comparer loses that.
    /// </summary>
    public Dictionary<string, object> FiltrosPrueba { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int FilasPrueba { get; set; }
    public List<VistaPreviaColumnaDTO> Columnas { get; set; } = new();
    public List<SalidaExportacionDTO> Salidas { get; set; } = new();
    public List<Dictionary<string, object>> FilasMuestra { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> PerformanceWarnings { get; set; } = new();
    public string Plan { get; set; }
    public string Supuestos { get; set; }
    /// <summary>
    /// No default list, so null means no actions were proposed; callers must check before
    /// iterating.
    /// </summary>
    public List<InformeAccionDTO> Acciones { get; set; }
    public bool Publicado { get; set; }
    public string SesionId { get; set; }
    public int? NumeroPublicado { get; set; }
    // Donde cae el nuevo. Vacío = con el padre del que parte el principal.
    public string AliasDestino { get; set; }
    // Qué informe editar. Con el id no hay búsquedas flojas.
    public int? NumeroEditar { get; set; }
    // Publicar un retoque NO es publicar otro informe. Si el publicado movió
    // el SQL, la columna vieja deja de valer.
    public string SqlAnterior { get; set; }
    /// <summary>
    /// Null rather than empty when no list was given; an empty list and null may need telling
    /// apart.
    /// </summary>
    public List<string> ColumnasEditables { get; set; }
}

public sealed class InformeAccionDTO
{
    public string Nombre { get; set; } = string.Empty;
    /// La correspondencia. {CLAVE} y {CLAVE:numerico} son los mismos que en el cuerpo.
    public string Sql { get; set; } = string.Empty;
    /// <summary>
    /// Optional; left null when nothing has to run before or after the main mapping SQL.
    /// </summary>
    public string SqlPrevio { get; set; }
    public string SqlFinal { get; set; }
}

public sealed class InformePublicadoDTO
{
    public string CodigoUseCase { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Error { get; set; }
    // Del core, no del frontend ni de la sesión.
    public int Numero { get; set; }
    public bool PermisoAlQuePublica { get; set; }
}

// Para clonar: uno de los informes que ya están publicados. Hay que exponer por qué cada uno
// se considera una base válida.
public sealed class InformeBaseCandidatoDTO
{
    public int Numero { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descri { get; set; }
    /// <summary>
    /// Always filled, since each candidate has to show why it qualifies as a base.
    /// </summary>
    public string Motivo { get; set; } = string.Empty;
    public string Sql { get; set; }
    public string NombreArchivo { get; set; }
    public string CodigoUseCase { get; set; }
    public string Rama { get; set; }
    public string RamaLabel { get; set; }
    public string LabelMenu { get; set; }
    public bool OcultoEnMenu { get; set; }
    public List<EntradaExportacionDTO> Entradas { get; set; } = new();
    /// <summary>Archivos vigentes del informe.</summary>
    public int Archivos { get; set; }
    /// <summary>Tablas que nombra el SQL de sus archivos.</summary>
    public IReadOnlyList<string> Tablas { get; set; }
    /// <summary>Código del nodo padre en el menú.</summary>
    public string Padre { get; set; }
    /// <summary>Qué clase de rama es el nodo (una de las constantes Rama* de ExportacionesDiseno).</summary>
    public string RamaEs { get; set; }
}

// Dónde colgar un informe nuevo, con un botón por rama.
public sealed class InformeRamaDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// How many published reports already hang from this branch.
    /// </summary>
    public int Informes { get; set; }
    /// <summary>La ruta «Grupo › Carpeta › …» del nodo en el menú.</summary>
    public string Ruta { get; set; }

    public InformeRamaDTO() { }

    public InformeRamaDTO(string codigo, string label, int informes)
    {
        Codigo = codigo;
        Label = label;
        Informes = informes;
    }
}

public sealed class BuscarInformeBaseResultadoDTO
{
    /// <summary>
    /// When true, MotivoPackLegal carries the reason; otherwise it may stay null.
    /// </summary>
    public bool PackLegal { get; set; }
    public string MotivoPackLegal { get; set; }
    public string Advertencia { get; set; }
    /// <summary>El texto que se buscó.</summary>
    public string Pedido { get; set; }
    /// <summary>Por qué no se buscó (el pedido no tenía términos útiles).</summary>
    public string Error { get; set; }
    public List<InformeBaseCandidatoDTO> Candidatos { get; set; } = new();
    public List<InformeRamaDTO> RamasConInformes { get; set; } = new();
}
