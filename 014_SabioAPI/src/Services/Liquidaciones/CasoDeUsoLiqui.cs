namespace SabioAPI.Services.Liquidaciones;

/// <summary>
/// Si una venta consignada, ya filtrada por los negocios y tipos de producto del caso, corresponde a la
/// liquidación. Como OrigenLiquidable con los artículos, Ralmevan se liquida aparte: un caso con el negocio
/// 100 toma sólo las ventas de su rubro (10100) y los demás casos no las toman. DesdeCeroKm pide todas las
/// ventas del caso, sin esa separación. Un rubro o tipo de producto faltante llega en cero y no corresponde.
/// </summary>
public static class CasoDeUsoLiqui
{
    private const int RubroRalmevan = 10000 + 100;

    public static bool CorrespondeAlCaso(int numrub, short tippro, bool desdeCeroKm, bool esRalmevan)
    {
        if (numrub == 0 || tippro == 0)
            return false;
        return desdeCeroKm || (numrub == RubroRalmevan) == esRalmevan;
    }
}
