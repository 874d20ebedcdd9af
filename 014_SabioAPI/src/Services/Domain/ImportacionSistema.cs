namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Valor de Importaciones.Sistema: 1 es la importación masiva (script final Sqlfin sobre una
    /// tabla temporal); el resto son importaciones por mapeo de campos.
    /// </summary>
    public enum ImportacionSistema : short
    {
        Masivo = 1
    }
}
