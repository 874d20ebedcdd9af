namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Lo que se sabe de dónde liquida Mercado Libre lo cobrado.
/// </summary>
public static class MercadoLibreLiquidaciones
{
    /// <summary>
    /// La condición (sobre CB_Cuentas) de la cuenta donde Mercado Libre acredita: la de su pasarela,
    /// con el mismo nombre de pasarela («mercadolibre») que marca sus formas de cobro.
    /// </summary>
    public const string CondicionAcredita = "PASARELA = 'mercadolibre'";
}
