namespace BaseForms
{
    /// <summary>
    /// Forma del informe que arma FastReportes: listado clásico, maestro-detalle, torta o datos y números.
    /// </summary>
    public enum TiposDeReportes
    {
        eClasico,
        eMasterDetail,
        eChartTorta,
        eDatosYNumeros
    }
}
