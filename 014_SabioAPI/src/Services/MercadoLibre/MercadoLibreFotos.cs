namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Holds no members; nothing in this type is called.
/// </summary>
public static class MercadoLibreFotos
{
}
