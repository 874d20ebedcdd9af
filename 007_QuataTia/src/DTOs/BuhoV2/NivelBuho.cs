namespace QuataTia.DTOs.BuhoV2;

/// <summary>Constantes del nivel default del Buho (SistemaConfiguracion Buho.Nivel).</summary>
public static class NivelBuho
{
    /// <summary>
    /// Lowercase literals stored in the system configuration; they must match exactly.
    /// </summary>
    public const string Apagado = "apagado";
    public const string Ver = "ver";
    public const string Completo = "completo";
}
