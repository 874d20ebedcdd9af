namespace SabioAPI.Services.Consola.Estructura.Modelo
{
    // ── Dominios ─────────────────────────────────────────────────────────────

    public sealed record DominioInfo(
        string Name, string DataType,
        string Precision, string Scale, string Size);
}
