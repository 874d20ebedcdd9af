namespace SabioAPI.Services.Domain;

/// <summary>Article codes as the catalogue takes them.</summary>
internal static class CodigoUtil
{
    /// <summary>A code that can name an article: not blank and no longer than ARTICULOS.CODIGO (20).</summary>
    public static bool GenericoValido(string? codigo) =>
        !string.IsNullOrWhiteSpace(codigo) && codigo.Trim().Length <= 20;
}
