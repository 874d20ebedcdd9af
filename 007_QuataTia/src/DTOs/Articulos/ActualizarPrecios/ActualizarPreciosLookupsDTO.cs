using QuataTia.DTOs.Configuration;

namespace QuataTia.DTOs.Articulos.ActualizarPrecios;

public class ActualizarPreciosLookupsDTO
{
    public bool BloqueoArticulos { get; set; }
    public FiltrosArticulosConfigDTO FiltrosArticulos { get; set; } = new();
    public List<FiltroOpcionDTO> ListasPrecios { get; set; } = new();
    public List<FiltroOpcionDTO> Perfiles { get; set; } = new();
    public List<short> TiposProductoLiberados { get; set; } = new();

    /// <summary>
    /// Si el tipo de producto elegido queda bajo el bloqueo BLOQARTICU: con el bloqueo activo, todo tipo que
    /// no esté entre los liberados lo está (sin tipo elegido, o sin liberados, se bloquea todo).
    /// </summary>
    public static bool TipoBloqueado(bool bloqueoArticulos, IReadOnlyCollection<short> tiposLiberados, short? tipoProducto)
        => bloqueoArticulos && !(tipoProducto is { } tipo && tiposLiberados.Contains(tipo));
}
