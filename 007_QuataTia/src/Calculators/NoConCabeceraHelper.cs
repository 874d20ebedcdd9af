namespace QuataTia.Calculators;

/// <summary>
/// Due date and carrier defaults taken from numeric fields of the account.
/// </summary>
public static class NoConCabeceraHelper
{
    /// <summary>
    /// Vencimiento inicial al cargar fecha del comprobante (Ventas, diasVenceCampo == 0, diasVence &gt; 0).
    /// </summary>
    public static DateTime? CalcularFecVencPorFechaInicial(DateTime fecha, bool esVentas, short diasVenceCampo, int diasVence)
    {
        if (esVentas && diasVenceCampo == 0 && diasVence > 0)
            return fecha.AddDays(diasVence);

        return null;
    }

    /// <summary>
    /// Vencimiento al cambiar cuenta (1=Numer1, 2=Numer2).
    /// </summary>
    public static DateTime? CalcularFecVencAlCambiarCuenta(
        DateTime fecha,
        short diasVenceCampo,
        int numer1,
        int numer2)
    {
        // Field 1 or 2 selects which account number counts as days. Any other value gives null,
        // leaving the due date unset.
        return diasVenceCampo switch
        {
            1 => fecha.AddDays(numer1),
            2 => fecha.AddDays(numer2),
            _ => null
        };
    }

    /// <summary>
    /// Transporte por defecto desde numer1/numer2 de la cuenta (1/2) o ninguno.
    /// </summary>
    public static int ObtenerTransportePorDefectoDesdeCuenta(
        short campoDelTransporte,
        int numer1,
        int numer2)
    {
        return campoDelTransporte switch
        {
            1 => numer1,
            2 => numer2,
            _ => 0
        };
    }
}
