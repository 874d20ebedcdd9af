namespace QuataTia.DTOs.Docs;

/// <summary>Lo que el editor le manda al servidor para crear o corregir una entrada. Nunca se muestra al público.</summary>
public class DocsEntradaDTO
{
    /// <summary>Id de la ayuda.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>"novedad", "ayuda" o "release".</summary>
    public string Tipo { get; set; } = "novedad";

    /// <summary>
    /// Screen class name, matched against the names used in Pantallas and in {{pantalla:Clase}}
    /// links.
    /// </summary>
    public string? Clase { get; set; }

    public string Titulo { get; set; } = string.Empty;

    /// <summary>Producto al que pertenece la entrada; sin definir, el de su primer módulo o escritorio.</summary>
    public string? Producto { get; set; }

    /// <summary>Slug de la URL.</summary>
    public string Slug { get; set; } = string.Empty;

    /// <summary>Gancho de la tarjeta y la bienvenida; sin él, el inicio del cuerpo.</summary>
    public string? Resumen { get; set; }

    /// <summary>El cuerpo, en markdown; <c>{{pantalla:Clase}}</c> enlaza a la ayuda de esa pantalla.</summary>
    public string Cuerpo { get; set; } = string.Empty;

    /// <summary>Los módulos donde aparece; el primero es el principal.</summary>
    public List<string> Modulos { get; set; } = [];

    /// <summary>Las pantallas a las que apunta (nombres de clase).</summary>
    public List<string> Pantallas { get; set; } = [];

    /// <summary>"borrador", "programada" o "publicada".</summary>
    public string Estado { get; set; } = "borrador";

    /// <summary>Fecha de publicación programada.</summary>
    public DateTime? Programada { get; set; }

    /// <summary>De cuándo es la entrada.</summary>
    public DateTime? Publicada { get; set; }

    /// <summary>
    /// Non-nullable, so an unset value serialises as DateTime.MinValue rather than being left out.
    /// </summary>
    public DateTime Creada { get; set; }
    public DateTime Actualizada { get; set; }

    /// <summary>Quién la redactó.</summary>
    public string? Autor { get; set; }

    /// <summary>El último que la guardó.</summary>
    public string? ActualizadaPor { get; set; }

    /// <summary>Las empresas autorizadas (alias).</summary>
    public List<string> Empresas { get; set; } = [];

    /// <summary>Si la entrada es la protagonista de "Lo nuevo".</summary>
    public bool Destacada { get; set; }

    /// <summary>Posición dentro de la página; menor, más arriba.</summary>
    public int Orden { get; set; }

    /// <summary>La imagen o el video del release.</summary>
    public string? Portada { get; set; }

    /// <summary>
    /// Free-text fields that the public DTOs below never carry.
    /// </summary>
    public string? Origen { get; set; }

    public string? Notas { get; set; }
}

/// <summary>Una entrada tal como la ve el editor, con sus metadatos para completar la tabla de gestión.</summary>
public class DocsEntradaResumenDTO
{
    /// <summary>
    /// Trimmed copy of DocsEntradaDTO for the editor's table; the body, summary and notes are left
    /// out to keep the list light.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;

    public string? Clase { get; set; }

    public string Titulo { get; set; } = string.Empty;
    public string? Producto { get; set; }
    public string Slug { get; set; } = string.Empty;
    public List<string> Modulos { get; set; } = [];
    public string Estado { get; set; } = string.Empty;

    /// <summary>Fecha de publicación programada.</summary>
    public DateTime? Programada { get; set; }

    /// <summary>De cuándo es.</summary>
    public DateTime? Publicada { get; set; }

    public DateTime Actualizada { get; set; }
    public List<string> Empresas { get; set; } = [];

    public string? Autor { get; set; }

    /// <summary>Si la entrada es la protagonista de "Lo nuevo".</summary>
    public bool Destacada { get; set; }

    /// <summary>Posición dentro de la página; menor, más arriba.</summary>
    public int Orden { get; set; }
}

/// <summary>
/// Response to the editor's listing; success and error come from ResponseModelDTO.
/// </summary>
public class DocsAdminListaDTO : DTOs.DTOModels.ResponseModelDTO
{
    public List<DocsEntradaResumenDTO> Entradas { get; set; } = [];
}

public class DocsEntradaRespuestaDTO : DTOs.DTOModels.ResponseModelDTO
{
    public DocsEntradaDTO? Entrada { get; set; }
}

/// <summary>
/// Estado uses the same values as DocsEntradaDTO.Estado; Programada only matters when moving to
/// "programada".
/// </summary>
public class DocsCambiarEstadoDTO
{
    public string Estado { get; set; } = string.Empty;

    /// <summary>Fecha para pasar a "programada".</summary>
    public DateTime? Programada { get; set; }
}

/// <summary>
/// File content travels inline as a Base64 string inside the JSON, so its size grows by about a
/// third; 3 bytes become 4 characters.
/// </summary>
public class DocsSubirArchivoDTO
{
    public string Nombre { get; set; } = string.Empty;
    public string Base64 { get; set; } = string.Empty;
}

public class DocsArchivoRespuestaDTO : DTOs.DTOModels.ResponseModelDTO
{
    public string Ruta { get; set; } = string.Empty;
    public bool EsVideo { get; set; }
}

/// <summary>
/// Clave is sent back to the editor in plain JSON inside DocsPrivadoAdminDTO.
/// </summary>
public class DocsEmpresaPrivadaDTO
{
    public string Alias { get; set; } = string.Empty;

    public string Clave { get; set; } = string.Empty;

    /// <summary>Si la empresa está en este servidor.</summary>
    public bool EnEsteServidor { get; set; }
}

public class DocsPrivadoAdminDTO : DTOs.DTOModels.ResponseModelDTO
{
    public List<DocsEmpresaPrivadaDTO> Empresas { get; set; } = [];
    public string Firma { get; set; } = string.Empty;
}

/// <summary>
/// A batch can partly succeed: entries that changed go in Cambiadas, and each failure goes in
/// Fallas as text.
/// </summary>
public class DocsLoteRespuestaDTO : DTOs.DTOModels.ResponseModelDTO
{
    public List<DocsEntradaResumenDTO> Cambiadas { get; set; } = [];
    public List<string> Fallas { get; set; } = [];
}

/// <summary>
/// Tipo, Titulo and Cuerpo are optional context; only Texto is always expected.
/// </summary>
public class DocsReescribirDTO
{
    /// <summary>El texto a reescribir.</summary>
    public string Texto { get; set; } = string.Empty;

    /// <summary>Una instrucción para la reescritura, si se pide.</summary>
    public string Instruccion { get; set; } = string.Empty;

    /// <summary>El tipo, el título y el cuerpo de la entrada, como contexto.</summary>
    public string? Tipo { get; set; }
    public string? Titulo { get; set; }
    public string? Cuerpo { get; set; }
}

public class DocsReescribirRespuestaDTO : DTOs.DTOModels.ResponseModelDTO
{
    public string Texto { get; set; } = string.Empty;
}

public class DocsPublicarRespuestaDTO : DTOs.DTOModels.ResponseModelDTO
{
    /// <summary>Las que el proceso pasó a publicada.</summary>
    public int Publicadas { get; set; }

    /// <summary>Cuándo se hizo.</summary>
    public DateTime Generado { get; set; }
}

/// <summary>
/// One line of the change report. Accion and Quien are free text, not an enum.
/// </summary>
public class DocsCambioDTO
{
    public string Id { get; set; } = string.Empty;

    public string Accion { get; set; } = string.Empty;

    public string Quien { get; set; } = string.Empty;

    public string Titulo { get; set; } = string.Empty;

    /// <summary>Si el cambio es del que mira el informe.</summary>
    public bool EsMio { get; set; }
}

/// <summary>Una entrada tal como la ve el público.</summary>
public class DocsPublicaDTO
{
    /// <summary>
    /// Public view: it leaves out Autor, Notas, Origen, Empresas and Estado, so the public never
    /// sees who is authorised.
    /// </summary>
    public string? Clase { get; set; }

    /// <summary>"novedad", "ayuda" o "release".</summary>
    public string Tipo { get; set; } = string.Empty;

    public string Titulo { get; set; } = string.Empty;
    public string? Producto { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Resumen { get; set; }

    /// <summary>Qué módulos toca, el primero el principal.</summary>
    public List<string> Modulos { get; set; } = [];

    /// <summary>A qué pantallas (nombres de clase) apunta la entrada.</summary>
    public List<string> Pantallas { get; set; } = [];

    /// <summary>
    /// One date for display, in place of the separate Programada and Publicada fields of the editor
    /// DTO.
    /// </summary>
    public DateTime Fecha { get; set; }

    /// <summary>Si va a pleno ancho como "Lo nuevo".</summary>
    public bool Destacada { get; set; }

    /// <summary>Posición dentro de la página; menor, más arriba.</summary>
    public int Orden { get; set; }

    /// <summary>La imagen o el video del release.</summary>
    public string? Portada { get; set; }

    /// <summary>
    /// Prose excerpt for cards; nullable, so a missing one must be handled by the reader.
    /// </summary>
    public string? Texto { get; set; }

    /// <summary>Si quedó solo para algunas empresas.</summary>
    public bool Privada { get; set; }
}

/// <summary>La entrada completa, cuando se la abre.</summary>
public class DocsPublicaCompletaDTO : DocsPublicaDTO
{
    /// <summary>El cuerpo, markdown crudo, directivas y todo.</summary>
    public string Cuerpo { get; set; } = string.Empty;
}

/// <summary>
/// Public index. Entries carry no body, so opening one needs DocsPublicaCompletaDTO.
/// </summary>
public class DocsIndiceDTO
{
    public List<DocsPublicaDTO> Entradas { get; set; } = [];

    /// <summary>Cuándo se hizo la lectura.</summary>
    public DateTime Generado { get; set; }
}
