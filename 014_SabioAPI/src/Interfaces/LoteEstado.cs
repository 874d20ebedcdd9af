/*
 * Mutable holders: LoteEstado keeps an optional version and two counters, and LoteResultado keeps
 * an optional error and two string lists.
 */
namespace SabioAPI.Interfaces;

public sealed class LoteEstado
{
    public int? Version { get; set; }
    public int Altas { get; set; }
    public int Cambios { get; set; }
}

public sealed class LoteResultado
{
    public string? Error { get; set; }
    /// <summary>
    /// Both lists are get-only and start empty, so callers add to them instead of replacing them.
    /// </summary>
    public List<string> Grabados { get; } = [];
    public List<string> Fallas { get; } = [];
}
