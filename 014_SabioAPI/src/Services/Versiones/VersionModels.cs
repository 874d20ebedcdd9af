/*
 * Holds a version's change data: one row per change, with before and after values as number or
 * text, plus files as name, optional type and raw bytes.
 */
namespace SabioAPI.Services.Versiones;

/// <summary>Un renglón de los cambios de una versión.</summary>
public sealed class VersionRenglon
{
    public string Tabla      { get; init; } = "";
    public string Clave      { get; init; } = "";
    public string Operac     { get; init; } = "";
    public string? Campo     { get; init; }
    /// <summary>
    /// Unlike the init-only identifying properties above, the value properties can still be set
    /// after construction.
    /// </summary>
    public decimal? AntNum   { get; set; }
    public decimal? DesNum   { get; set; }
    public string? AntTex    { get; set; }
    public string? DesTex    { get; set; }
    public string? Foto      { get; set; }
}

public sealed record VersionArchivo(string Nombre, string? Tipo, byte[] Contenido);
