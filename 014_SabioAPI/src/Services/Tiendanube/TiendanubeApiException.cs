namespace SabioAPI.Services.Tiendanube;

/// <summary>Un error que Tiendanube devolvió a propósito, con su estado y su explicación.</summary>
public sealed class TiendanubeApiException : Exception
{
    public int Estado { get; }

    /// <summary>Lo que Tiendanube dijo, recortado.</summary>
    public string Explicacion { get; }

    public bool SinPermiso => Estado is 401 or 403;

    /// <summary>Un 4xx que no es tráfico (429) ni conflicto (409): repetirlo no cambia nada.</summary>
    public bool Definitivo => Estado >= 400 && Estado < 500 && Estado != 429 && Estado != 409;

    public TiendanubeApiException(int estado, string explicacion)
        : base($"Tiendanube respondió {estado}: {explicacion}")
    {
        Estado = estado;
        Explicacion = explicacion;
    }
}
