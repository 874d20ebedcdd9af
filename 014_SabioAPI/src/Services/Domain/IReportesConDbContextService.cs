namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Variante de IReportesService en la que cada método recibe el alias de la sucursal explícito
    /// en lugar de usar el contexto del request. Pensado para jobs background donde no
    /// hay HttpContext y el alias no se puede leer de IContextoSabioService.
    ///
    /// La lógica duplica deliberadamente el código de ReportesService — ese servicio depende de
    /// IContextoSabioService y el request inyecta una variante scoped por request. Para no tocar
    /// el servicio existente, esta versión reusa los helpers privados copiándolos lo mínimo
    /// necesario: resolver template FastReport + detalle y renderizar a PDF/XLSX.
    /// </summary>
    public interface IReportesConDbContextService
    {
        /// <summary>Genera el reporte FastReport (numReport) en formato PDF o XLSX para la DB de <paramref name="alias"/>.</summary>
        Task<byte[]> ImprimirReporte(string alias, int nroReporte, string formato, Dictionary<string, object> filtros);

        /// <summary>
        /// Variante admin del ImprimirReporte: permite pisar la cadena FR3/FRX y las secciones
        /// del detalle resueltos por el consumidor (sirve para previsualizar una candidata del
        /// workbench sin tocar su estado en VALININF). Si <paramref name="fastreOverride"/> es
        /// null o vacío, el comportamiento es idéntico a ImprimirReporte.
        /// </summary>
        Task<byte[]> ImprimirReporteCandidato(
            string alias,
            int nroReporte,
            string formato,
            Dictionary<string, object>? filtros,
            string? fastreOverride,
            List<(string Nombre, string Sql)>? detalleOverride);

        /// <summary>Genera el comprobante (factura/nota de venta) en formato PDF usando el DataSet de la DB del <paramref name="alias"/>.</summary>
        Task<byte[]> ImprimirComprobante(string alias, int idComprobante, bool esContable, short idtal = 0);

        /// <summary>
        /// Genera el comprobante con el layout Excel (Caratula / Lineas / Piecera / Contable)
        /// definido en FACTVEN.xlsx, usando la DB del <paramref name="alias"/> de la sucursal.
        /// </summary>
        Task<byte[]> ImprimirComprobanteExcelAsync(string alias, int idComprobante, bool esContable, short idtal = 0);

        /// <summary>Arma la plantilla y el DataSet del comprobante para la DB del <paramref name="alias"/>, sin renderizar.</summary>
        Task<(string Reporte, System.Data.DataSet Data)> ArmarDatosComprobanteAsync(string alias, int idComprobante, bool esContable, short idtal = 0);

        /// <summary>Arma la plantilla y el DataSet del reporte para la DB del <paramref name="alias"/>, sin renderizar.</summary>
        Task<(string Fastre, System.Data.DataSet Datos)> ArmarDatosReporteAsync(string alias, int nroReporte, Dictionary<string, object> filtros);

        /// <summary>
        /// Variante exportación: devuelve el archivo + el conteo de filas del resultado
        /// SQL reejecutado, en un único query. El conteo viene del <c>COUNT(*) OVER()</c>
        /// incluido por <see cref="FORQueryRunner.RunForReportAsync"/> en exportaciones.
        ///
        /// <para><paramref name="filtrosAplicados"/>: lista ordenada de pares (etiqueta, valor) ya
        /// resueltos contra la DB del cliente (ej: "Condición IVA" → "Monotributo") que el render
        /// reemplaza en la franja de filtros aplicados del pie. Cuando es no-vacío
        /// la plantilla omite el bloque "Desde/Hasta" del header. Ver docs/plan_exportaciones.md
        /// §6.3 D2 y §10.</para>
        ///
        /// <para><paramref name="logo"/>: bytes PNG del logo de la empresa (ya cargados por el
        /// caller). Si se pasa null se usa el fallback estático <c>reports/exportacion/logo_default.png</c>.</para>
        /// </summary>
        Task<(byte[] Archivo, int Paginas)> ImprimirExportacionAsync(
            string alias,
            int nroReporte,
            string formato,
            Dictionary<string, object>? filtros,
            IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> filtrosAplicados,
            byte[]? logo);

        /// <summary>
        /// Resuelve el SQL del reporte, ejecuta el query y construye el DataSet
        /// (secciones Cabecera/Detalle/Grand_Totales). Lo consume
        /// ImprimirReporte y la vista previa del workbench de exportaciones IA sin tocar la
        /// sucursal real del usuario.
        /// </summary>
        Task<System.Data.DataSet> GetReportDataAsync(string alias, int id, short numEstilo = 0, string tabla = "", short tipoCom = 0, string? codigoCom = null);
    }
}
