namespace SabioAPI.RalbeTia;

/// <summary>
/// Qué pide el mensaje, por sus palabras (las de los grupos de tools que cada pedido carga):
/// informes, tableros, procesos en grilla (cargas masivas), carga de factura de compra o exportar datos.
/// </summary>
public static class IntentionQueryService
{
    public static IntentionQueryDecision Detect(string? mensaje)
    {
        var texto = ApiErp.CatalogoApi.Normalizar(mensaje ?? string.Empty);
        bool Dice(params string[] palabras) => palabras.Any(p => texto.Contains(p, StringComparison.Ordinal));

        var informes = Dice("informe", "reporte");
        var tableros = Dice("tablero", "dashboard", "kpi");
        var procesosGrid = Dice("importa", "masiv", "por fila", "actualiza los articulos");
        var cargaFactura = Dice("factura", "remito") && Dice("carg", "compra");
        var exportDatos = Dice("export", "excel", "csv", "txt", "planilla");
        return new IntentionQueryDecision(informes || tableros || procesosGrid || cargaFactura || exportDatos,
            informes, tableros, procesosGrid, cargaFactura, exportDatos);
    }
}

/// <summary>Lo que <see cref="IntentionQueryService.Detect"/> encontró en el mensaje.</summary>
public sealed record IntentionQueryDecision(
    bool ResolveIntent, bool InformesQuery, bool TablerosQuery, bool ProcesosGridQuery, bool CargaFacturaQuery, bool ExportDatosQuery);
