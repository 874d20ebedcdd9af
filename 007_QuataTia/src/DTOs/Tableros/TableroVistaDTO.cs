using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tableros;

/// <summary>
/// Lo que recibe el visor para dibujar el tablero. Lleva la definición y, por cada
/// página, su estado calculado al instante: los datos ya traídos, filtrados según el
/// nivel de acceso del usuario que mira. Lo calcula el visor al pedirlo, por lo que
/// nunca queda desactualizado.
/// </summary>
public class TableroVistaDTO : ResponseModelDTO
{
    /// <summary>
    /// Definition that the keys of Estados refer to. Page codes must be unique within it.
    /// </summary>
    public TableroDefinicionDTO? Tablero { get; set; }
    /// <summary>
    /// Estado de cada página por su código: los datasets ya traídos (filtrados por
    /// seguridad), la fecha de última actualización y, si algún extracto falló, el
    /// motivo.
    /// </summary>
    public Dictionary<string, TableroEstadoPaginaDTO> Estados { get; set; } = new();
    /// <summary>
    /// Indica si quien mira puede modificarlo (su rol incluye el permiso del
    /// diseñador). Si es así mostramos el lápiz para llevarlo al diseñador con sus datos
    /// cargados y poder ajustarlo; si no, solo lo ve.
    /// </summary>
    public bool PuedeDisenar { get; set; }
}
