namespace QuataTia.DTOs.RalbeTia;

/// <summary>
/// Todo lo que el formulario del maestro de clientes necesita tener adelantado para llenarse
/// —combos, y las localidades de la sucursal que abre el usuario— en una sola respuesta.
/// </summary>
public sealed class CuentaCatalogoDTO
{
    public List<CuentaTipoDTO> Tipos { get; set; } = new();
    public List<MaestroOpcionDTO> RegimenesIva { get; set; } = new();
    public List<MaestroOpcionDTO> RegimenesIibb { get; set; } = new();
    public List<MaestroOpcionDTO> RegimenesGanancias { get; set; } = new();
    public List<MaestroOpcionDTO> Identificaciones { get; set; } = new();
    public List<MaestroOpcionDTO> Actividades { get; set; } = new();
    public List<MaestroOpcionDTO> Zonas { get; set; } = new();
    public List<MaestroOpcionDTO> Categorias { get; set; } = new();
    public List<MaestroOpcionDTO> Monedas { get; set; } = new();
    /// <summary>
    /// Each combo is sent in full, unlike LocalidadesFrecuentes, which holds only one branch's
    /// localities.
    /// </summary>
    public List<MaestroOpcionDTO> Vendedores { get; set; } = new();
    /// <summary>
    /// Las de la sucursal que se abre. No todo el maestro.
    /// </summary>
    public List<MaestroOpcionDTO> LocalidadesFrecuentes { get; set; } = new();
    public List<MaestroOpcionDTO> PlantillasWeb { get; set; } = new();
    /// <summary>
    /// Cuántas localidades hay en total en el maestro — independiente de las que se mandaron.
    /// </summary>
    public int LocalidadesTotal { get; set; }
    /// <summary>
    /// Lo que el agente tuvo que asumir en silencio, para que no desaparezca sin que el usuario se
    /// entere.
    /// </summary>
    public List<string> Avisos { get; set; } = new();
    // La lista de cuentas que arma CatalogoCuentasAsync (MaestrosIAService).
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Mensaje { get; set; }
    public int Total { get; set; }
    public List<CuentaRadiografiaDTO> Cuentas { get; set; } = new();
}

/// <summary>
/// Un tipo de cuenta del listado, con si es de deudor y cuántas cuentas lo usan.
/// </summary>
public sealed record CuentaTipoDTO(short Numero, string Nombre, bool EsDeudor, int Cuantas);

/// <summary>
/// Tipos de IVA, identificación fiscal, zona, categoría y similares — una opción con número y
/// nombre. No necesitan un DTO por tabla porque son todos iguales.
/// </summary>
public sealed record MaestroOpcionDTO(int Numero, string Nombre);
