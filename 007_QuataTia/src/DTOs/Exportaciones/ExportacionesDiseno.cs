namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// Clases de rama del menú para el diseño de informes: lo que lleva InformeBaseCandidatoDTO.RamaEs
/// (las dos etiquetas fijas, la raíz y las ramas que cuelgan de «maestros», de «ayuda» o de otro padre).
/// </summary>
public static class ExportacionesDiseno
{
    public const string RamaMenuGeneral = "menu_general";
    public const string RamaGranPadre = "gran_padre";
    public const string RamaRaiz = "raiz";
    public const string RamaMaestros = "maestros";
    public const string RamaAyuda = "ayuda";
    public const string RamaReportes = "reportes";
}
