namespace SabioAPI.Services.CRM;

/// <summary>Qué coordenadas sirven para poner una sucursal en el mapa.</summary>
public static class CrmGeoBounds
{
    /// <summary>
    /// Las dos están, son números dentro del rango de latitud y longitud, y no son el 0,0 que
    /// queda cuando no se cargó la ubicación.
    /// </summary>
    public static bool EsPuntoUtil(double? latitud, double? longitud)
        => latitud is double lat && longitud is double lng
           && double.IsFinite(lat) && double.IsFinite(lng)
           && lat is >= -90 and <= 90 && lng is >= -180 and <= 180
           && !(lat == 0 && lng == 0);
}
