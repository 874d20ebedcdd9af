namespace SabioAPI.Services.MercadoLibre;

/// <summary>Los tokens de acceso y de renovación de un vendedor de Mercado Libre.</summary>
public sealed record MercadoLibreTokens(string Acceso, string Renovar, DateTime VenceUtc, long VendedorId);

/// <summary>El resultado de canjear o renovar los tokens de Mercado Libre.</summary>
public sealed record MercadoLibreCanje(MercadoLibreTokens? Tokens, string Motivo, bool PermisoCortado);
