/*
 * Defines the user master contracts: catalogs for the edit form, listing and detail views, save
 * and copy requests, the result of a user operation, and group membership checks. Listing and
 * detail carry the numeric Area, Unineg and Deposi with optional names, and build display text
 * from them in properties that JSON never writes. The save request sends groups as plain short
 * numbers, where the detail sends GrupoDTO objects.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.GestionUsuarios;

public sealed class UsuarioMaestroItemDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = "";
}

public sealed class UsuarioCatalogosDTO
{
    public List<UsuarioMaestroItemDTO> Areas { get; set; } = [];
    public List<UsuarioMaestroItemDTO> Depositos { get; set; } = [];
    public List<UsuarioMaestroItemDTO> UnidadesNegocio { get; set; } = [];
    public List<GrupoDTO> Grupos { get; set; } = [];
    public bool MfaObligatorio { get; set; }
}

public sealed class UsuarioListadoDTO
{
    public short Numero { get; set; }
    public string Login { get; set; } = "";
    public string Nombre { get; set; } = "";
    public short Area { get; set; }
    public string? AreaNombre { get; set; }
    public bool? Habili { get; set; }
    public short Unineg { get; set; }
    public string? UnidadNegocioNombre { get; set; }
    public bool? Esroot { get; set; }
    public short Deposi { get; set; }
    public string? DepositoNombre { get; set; }
    public string? Email { get; set; }
    public short Ptovta { get; set; }

    /// <summary>
    /// Display strings are computed on each read and skipped by System.Text.Json. With Area 3 and
    /// AreaNombre "Ventas" the result is "3 — Ventas", and a null, empty or blank name gives just
    /// "3".
    /// </summary>
    [JsonIgnore]
    public string AreaDisplay =>
        string.IsNullOrWhiteSpace(AreaNombre) ? Area.ToString() : $"{Area} — {AreaNombre}";

    /// <summary>
    /// Applies the same rule as AreaDisplay to the business unit, with a spaced em dash between
    /// number and name.
    /// </summary>
    [JsonIgnore]
    public string UninegDisplay =>
        string.IsNullOrWhiteSpace(UnidadNegocioNombre) ? Unineg.ToString() : $"{Unineg} — {UnidadNegocioNombre}";

    [JsonIgnore]
    public string DeposiDisplay =>
        string.IsNullOrWhiteSpace(DepositoNombre) ? Deposi.ToString() : $"{Deposi} — {DepositoNombre}";
}

public sealed class UsuarioDetalleDTO
{
    public short Numero { get; set; }
    public string Login { get; set; } = "";
    public string Nombre { get; set; } = "";
    public short Area { get; set; }
    public string? AreaNombre { get; set; }
    public bool? Habili { get; set; }
    public short Unineg { get; set; }
    public string? UnidadNegocioNombre { get; set; }
    public bool? Esroot { get; set; }
    public string? Path { get; set; }
    public short Deposi { get; set; }
    public string? DepositoNombre { get; set; }
    public string? Email { get; set; }
    public short Ptovta { get; set; }
    public DateTime? Activo { get; set; }
    public bool ExentoMfa { get; set; }
    public bool MfaDisponible { get; set; }
    public bool MfaEnrolado { get; set; }
    public bool MfaTieneSecreto { get; set; }
    public bool MfaForzarReenrol { get; set; }
    public DateTime? MfaFechaAlta { get; set; }
    public List<GrupoDTO> Grupos { get; set; } = [];
    public bool ClaveEnmascarada { get; set; }
    public string? ClavePlano { get; set; }
    public bool? EditarDatosPersonales { get; set; }
    public bool? Sesionmul { get; set; }
    public short Alitici { get; set; }
    public bool BajaLogica { get; set; }
    public bool PuedeAltaPorlegajo { get; set; }

    /// <summary>
    /// Repeats the listing's display logic exactly, so change both classes together to keep list
    /// and detail labels the same.
    /// </summary>
    [JsonIgnore]
    public string AreaDisplay =>
        string.IsNullOrWhiteSpace(AreaNombre) ? Area.ToString() : $"{Area} — {AreaNombre}";

    [JsonIgnore]
    public string UninegDisplay =>
        string.IsNullOrWhiteSpace(UnidadNegocioNombre) ? Unineg.ToString() : $"{Unineg} — {UnidadNegocioNombre}";

    [JsonIgnore]
    public string DeposiDisplay =>
        string.IsNullOrWhiteSpace(DepositoNombre) ? Deposi.ToString() : $"{Deposi} — {DepositoNombre}";
}

public sealed class UsuarioGuardarDTO
{
    /// <summary>
    /// Numero is nullable only in the save request, while listing and detail always carry a value.
    /// </summary>
    public short? Numero { get; set; }
    public string Login { get; set; } = "";
    public string? ClavePlano { get; set; }
    public string Nombre { get; set; } = "";
    public short Area { get; set; }
    public bool Habili { get; set; }
    public short Unineg { get; set; }
    public bool Esroot { get; set; }
    public short Deposi { get; set; }
    public string? Email { get; set; }
    public short Ptovta { get; set; }
    public string? Path { get; set; }
    /// <summary>
    /// Grupos, ExentoMfa and Activo are nullable, so a request can omit them; ActualizarActivo is a
    /// separate plain flag that travels with Activo.
    /// </summary>
    public List<short>? Grupos { get; set; }
    public bool? ExentoMfa { get; set; }
    public DateTime? Activo { get; set; }
    public bool ActualizarActivo { get; set; }
}

public sealed class UsuarioCopiarDTO
{
    public string LoginNuevo { get; set; } = "";
    public string? ClavePlano { get; set; }
}

public sealed class UsuarioOperacionResultDTO
{
    public bool Success { get; set; }
    /// <summary>
    /// StatusCode starts at 400 and Success at false, so a result that is never filled in reads as
    /// a failed request.
    /// </summary>
    public int StatusCode { get; set; } = 400;
    public short? Numero { get; set; }
    public string? Mensaje { get; set; }
}

public sealed class GrupoDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = "";
}

public sealed class UsuarioGrupoCheckDTO
{
    public short Numero { get; set; }
    public string Login { get; set; } = "";
    public string Nombre { get; set; } = "";
    public short Pergru { get; set; }
    public bool Esroot { get; set; }
    public bool Pertenece { get; set; }
    /// <summary>
    /// Pertenece and Tiene are plain flags, while Inactivo and Empleado are nullable.
    /// </summary>
    public bool? Inactivo { get; set; }
    public int? Empleado { get; set; }
    public bool Tiene { get; set; }
}

public sealed class ModificarUsuariosGrupoDTO
{
    /// <summary>
    /// Carries the full list of check rows, each with its own Pertenece and Tiene values.
    /// </summary>
    public List<UsuarioGrupoCheckDTO> Usuarios { get; set; } = [];
}
