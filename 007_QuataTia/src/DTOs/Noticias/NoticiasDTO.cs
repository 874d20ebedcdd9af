using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Noticias;

// Las noticias resumidas por tema.
public class NoticiaFuenteDTO
{
    public string Titulo { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Medio { get; set; }
}

public class NoticiaDTO
{
    public string Id { get; set; } = string.Empty;
    public string Tema { get; set; } = string.Empty;                    // la clave del tema
    /// <summary>
    /// The resolved name travels with each news item so the web can show it without another lookup.
    /// </summary>
    public string TemaNombre { get; set; } = string.Empty;              // el nombre ya resuelto, para no tener que cruzarlo en la web
    public string Titulo { get; set; } = string.Empty;
    public string Bajada { get; set; } = string.Empty;
    public List<string> Puntos { get; set; } = new();                   // los datos para tener en cuenta
    public string? Categoria { get; set; }
    public string? Cuerpo { get; set; }
    public string? PorQueImporta { get; set; }
    public List<NoticiaFuenteDTO> Fuentes { get; set; } = new();
    /// <summary>
    /// Fecha is when the source was published and Redactada is when the summary was written; the
    /// two can differ.
    /// </summary>
    public DateTime Fecha { get; set; }                                 // cuándo salió la fuente
    public DateTime Redactada { get; set; }
    public bool Fijada { get; set; }
    public bool MasTarde { get; set; }
    public bool Leida { get; set; }
}

public class NoticiasTemaDTO
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public DateTime? Actualizado { get; set; }                          // la última redacción del resumen
    /// <summary>
    /// True while the summary for this topic is still being written, so Actualizado may be out of
    /// date.
    /// </summary>
    public bool Preparando { get; set; }
}

// Las noticias de los temas guardados.
public class NoticiasFeedDTO : ResponseModelDTO
{
    public List<NoticiasTemaDTO> Temas { get; set; } = new();
    public List<NoticiaDTO> Noticias { get; set; } = new();

    public string? Aviso { get; set; }

    public string? Respuesta { get; set; }

    // Hasta qué fecha trajo: la web la manda para pedir la página que sigue.
    public DateTime? Desde { get; set; }

    // Si quedaron noticias por traer.
    public bool HayMas { get; set; }
}

public class NoticiaRespuestaDTO : ResponseModelDTO
{
    public NoticiaDTO? Noticia { get; set; }
}

// Los temas de interés de la cuenta.
public class NoticiasTemasRequestDTO
{
    public List<string> Temas { get; set; } = new();
}

// Los intereses expresados en una frase libre.
public class NoticiasInteresesRequestDTO
{
    /// <summary>
    /// Free-text interests, as opposed to the list of fixed topic keys.
    /// </summary>
    public string Texto { get; set; } = string.Empty;
}

// Las marcas de una noticia; null = no se cambia.
public class NoticiaEstadoRequestDTO
{
    /// <summary>
    /// Only the flags that are sent change; null leaves the stored value as it is.
    /// </summary>
    public bool? Fijada { get; set; }
    public bool? MasTarde { get; set; }
    public bool? Leida { get; set; }
}
