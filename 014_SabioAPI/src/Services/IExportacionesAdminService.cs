using System.Data.Common;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Reportes;

namespace SabioAPI.Services;

public interface IExportacionesAdminService
{
    /// <summary>
    /// By default every schema is listed. Pass true to keep only those with files.
    /// </summary>
    Task<List<ExportacionEsquemaDTO>> ListarEsquemasAsync(bool soloConArchivos = false);
    /// <summary>
    /// Returns null when the schema number does not exist.
    /// </summary>
    Task<ExportacionDetalleDTO?> ObtenerDetalleAsync(int numero);
    /// <summary>El mismo detalle, con el alias explícito (el agente de reportes no corre con el claim).</summary>
    Task<ExportacionDetalleDTO?> DetalleAsync(string alias, int numero, CancellationToken ct = default);

    /// <summary>Cascada del legacy: canDesign = ADMIN_GLOBAL || canInvokeAbm(EXP.ENTRADA)
    /// || owner. Autoriza el modo diseño de /edicion y el check interno del POST con un
    /// número.</summary>
    Task<bool> PuedeDisenarAsync();

    /// <summary>El permiso INFORMES/ABRIR del legacy (cascada del index del explorador):
    /// canDesign || canInvokeAbm("INFORMES/ABRIR") || canInvokeAbm("INFORMES/AVANZADO").</summary>
    Task<bool> PuedeAbrirInformeAsync(int numero);

    /// <summary>Las acciones del esquema con su estado instantáneo (pestaña ACCIONES del legacy).</summary>
    Task<AccionesEsquemaDTO> ObtenerAccionesAsync(int numero);

    /// <summary>Biblioteca de esquemas de exportación disponibles para aplicar en modo "Copiar datos" (nro=null en el form).</summary>
    Task<List<ExportacionBibliotecaDTO>> BibliotecaAsync();

    /// <summary>Búsqueda server-side sobre los SP de selección de todos los informes (por nro, tabla o fragmento), para el selector de "Copiar de otro esquema".</summary>
    Task<List<int>> BuscarEnSqlAsync(string texto);

    /// <summary>Graba el ESTUDIO (definiciones, entradas y salidas) de un informe. Lo usa el editor de informes.</summary>
    Task<(int? Numero, string? Error)> GrabarEstudioAsync(ExportacionDetalleDTO dto);

    /// <summary>Historial del estudio de un informe: las versiones guardadas por cada grabar, más reciente primero. ADMIN.</summary>
    Task<List<VersionInformeDTO>> HistorialAsync(int numero);

    /// <summary>Devuelve el informe al estado de una de sus versiones del historial. ADMIN.</summary>
    Task<(bool Exito, string Mensaje)> VolverAVersionAsync(int numero, int version);

    /// <summary>
    /// Combo options for queries and texts. Each request DTO carries its own filter.
    /// </summary>
    Task<List<SelectOption>> OpcionesConsultaAsync(OpcionesConsultaRequestDTO req);
    Task<List<SelectOption>> OpcionesTextosAsync(OpcionesTextosRequestDTO req);
    Task<ValoresDeSesionDTO> ValoresDeSesionAsync();
    /// <summary>
    /// Read/write metadata for a single table, looked up by name.
    /// </summary>
    Task<TablaCrudDTO> TablaCrudAsync(string tabla);

    /// <summary>Ramas editables del árbol de menú: los módulos con grupos, para colgar un informe del menú.</summary>
    Task<List<RamaMenuDTO>> RamasAsync();

    /// <summary>Cuelga un informe del menú. Devuelve la ruta final y el target.</summary>
    Task<(string? Codigo, string? Error)> ColgarDelMenuAsync(int numero, ColgarInformeRequestDTO req);

    /// <summary>
    /// Unlike most members, this takes the alias explicitly and returns the raw Excel bytes.
    /// </summary>
    Task<byte[]> ExcelDeInformeAsync(string alias, int numero, Dictionary<string, object?> filtros);

    /// <summary>Guarda las filas de un bloque de Valores de filtros/acciones.</summary>
    Task<GrabarFilasResponseDTO> GrabarFilasAsync(int numero, GrabarFilasRequestDTO req);
    /// <summary>
    /// The request may be null.
    /// </summary>
    Task<VistaPreviaResponseDTO> VistaPreviaAsync(int numero, VistaPreviaRequestDTO? request);
    /// <summary>
    /// Tests a candidate SQL against one file, idArchivo, of report numero.
    /// </summary>
    Task<SqlReportePreviewResponseDTO> ProbarSqlCandidatoAsync(int numero, int idArchivo, SqlReportePreviewRequestDTO request);

    /// <summary>
    /// Guardia pre-GUI del informe IA: prueba un candidato SQL SIN tener un informe {nro}
    /// del legacy. Mismo saneo y validación de parámetros que el endpoint del informe, pero
    /// corre sobre el pool del alias.
    /// </summary>
    Task<SqlReportePreviewResponseDTO> ProbarSqlCandidatoLibreAsync(string alias, SqlReportePreviewRequestDTO request);

    /// <summary>
    /// Camino de acción LIBRE del agente: arma la sentencia de un sp_executesql.
    /// Devuelve la sentencia final (<c>exec</c>).
    /// </summary>
    Task<string> PrepararSentenciaAccionAsync(string alias, string sql, IEnumerable<string> parametros);

    /// <summary>
    /// Verificación LIBRE de varios candidatos sobre el pool del alias, con un resultado
    /// por cada pedido.
    /// </summary>
    Task<IReadOnlyList<SqlReportePreviewResponseDTO>> ProbarSqlCandidatosLibreAsync(string alias, IReadOnlyList<SqlReportePreviewRequestDTO> requests, CancellationToken ct = default);
    /// <summary>Servidor de las entradas de la exportación (/api/exportaciones/{numero}/exportar): junta el resultado en un {cabecera, detalle}. El front solo renderiza.</summary>
    Task<ExportacionCombinadaResponse> ExportarArchivoAsync(int numero, ExportarArchivoRequestDTO request);

    /// <summary>
    /// Excel plano de un informe agregado: exporta el resultado como una grilla plana de
    /// columnas en UNA hoja.
    /// </summary>
    Task<ExportacionCombinadaResponse> ExcelPlanoAsync(int numero, VistaPreviaRequestDTO request);

    /// <summary>Alta de un esquema (INSERT ... RETURNING NUMERO). Solo campos escalares: el estudio (entradas/archivos/salidas) lo crea el junction-diff aparte.</summary>
    Task<int> CrearEsquemaAsync(ExportacionDetalleDTO dto);
    /// <summary>Actualiza solo la cara general (titulo/descri...) preservando foten/encab y el resto del estudio.</summary>
    Task<bool> ActualizarGeneralAsync(int numero, ExportacionDetalleDTO dto);
    /// <summary>Actualiza la cara diseño (vista/foten/encab) preservando el general — espejo partial-write de <see cref="ActualizarGeneralAsync"/>.</summary>
    Task<bool> ActualizarEsquemaAsync(int numero, ExportacionDetalleDTO dto);

    /// <summary>
    /// The bool reports whether a schema was removed.
    /// </summary>
    Task<bool> EliminarEsquemaAsync(int numero);
    /// <summary>
    /// Returns null when there is no stored fastre XML.
    /// </summary>
    Task<string?> ObtenerFastreAsync(int numero);
    Task<ReporteArchivoDTO> ReporteAsync(int numero, ReporteExportacionRequestDTO request);
    Task<AccionFilasResponseDTO> EjecutarFuncionAsync(int numero, int funcion, AccionFilasRequestDTO request);
    Task<AccionFilasResponseDTO> SubirDatosAsync(int numero, AccionFilasRequestDTO request);
    /// <summary>
    /// Synchronous: builds the flat Excel only from the rows in the request.
    /// </summary>
    ExportacionCombinadaResponse ExcelPlanoDeFilas(int numero, AccionFilasRequestDTO request);
    /// <summary>
    /// The contable flag picks the kind of voucher. The result is retrieved later by id through
    /// ObtenerPrecargaAsync.
    /// </summary>
    Task<PrecargaComprobanteDTO> PrepararPrecargaAsync(int numero, bool contable, AccionFilasRequestDTO request);
    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    Task<PrecargaComprobanteDTO?> ObtenerPrecargaAsync(string id);

    /// <summary>
    /// Valida <paramref name="fastreXml"/> y, si pasa, lo persiste en la columna
    /// <c>fastre_xml</c> del esquema.
    /// <para>
    /// No graba nada si el validador no resuelve todos los enlaces del
    /// reporte; rechaza con ArgumentException para que el grabar caiga limpio
    /// antes de <c>COMMIT</c>.
    /// </para>
    /// </summary>
    Task<bool> ActualizarFastreAsync(int numero, string? fastreXml);

    /// <summary>Alta de la entrada → devuelve el nro nuevo.</summary>
    Task<int> CrearEntradaAsync(int numero, EntradaExportacionDTO dto);
    /// <summary>
    /// Updates are keyed by the parent schema number. Deletes take only the entry id.
    /// </summary>
    Task<bool> ActualizarEntradaAsync(int numero, EntradaExportacionDTO dto);
    Task<bool> EliminarEntradaAsync(int idEntrada);

    /// <summary>Alta del archivo → devuelve el nro nuevo.</summary>
    Task<int> CrearArchivoAsync(int numero, ArchivoExportacionDTO dto);
    /// <summary>
    /// File updates take the schema number. Deletes take only idArchivo.
    /// </summary>
    Task<bool> ActualizarArchivoAsync(int numero, ArchivoExportacionDTO dto);
    Task<bool> EliminarArchivoAsync(int idArchivo);

    /// <summary>Alta de la salida → devuelve el nro nuevo.</summary>
    Task<int> CrearSalidaAsync(int idArchivo, SalidaExportacionDTO dto);
    /// <summary>
    /// Output updates are keyed by the parent file id, one level below entries.
    /// </summary>
    Task<bool> ActualizarSalidaAsync(int idArchivo, SalidaExportacionDTO dto);
    Task<bool> EliminarSalidaAsync(int idSalida);

    /// <summary>"Exportar xls" del ABM EXPORTACIONES: devuelve el XML crudo guardado en la columna fastre_xml del esquema, sin wrap legacy.</summary>
    /// <returns>Bytes UTF-8 del XML. ArgumentException si el esquema no existe; InvalidOperationException si fastre_xml está vacío.</returns>
    Task<byte[]> ExportarXmlAsync(int numero);
    /// <summary>Import del XML de un esquema. Crea un esquema nuevo, o — con <paramref name="reemplazar"/> = nro del esquema — reemplaza uno existente.</summary>
    /// <param name="xmlStream">Stream del XML crudo subido.</param>
    /// <param name="resumen">Línea que el caller traza fuera de la transacción.</param>
    /// <returns>(ok, message). ok=false si el XML no parsea o le falta el nodo raíz fastreXml. message se loguea en el caller; no se muestra al usuario tal cual.</returns>
    Task<(bool Exito, string Mensaje, int? Numero)> ImportarXmlAsync(System.IO.Stream xmlStream, int? reemplazar = null, string? resumen = null);

    /// <summary>Esquemas del alias con reconsulta, como pares de números; lo filtra el caller.</summary>
    Task<List<(int Numero, int Periodo)>> EsquemasConReconsultaAsync(string alias);

    /// <summary>Hace la reconsulta entera sobre la conexión del usuario y la deja en la grilla para que suba en el momento.</summary>
    Task<AccionFilasResponseDTO> ReconsultarYSubirAsync(string alias, int numero);

    /// <summary>Opciones del combo que pide un hijo.</summary>
    Task<List<SelectOption>> GetOpcionesComboAsync(string tablafo, string campfo, int limitarA = 0);
    /// <summary>Lista inicial del autocomplete/ukis: opciones que contienen la clave digitada.</summary>
    Task<List<SelectOption>> BuscarOpcionesAsync(string tablafo, string campfo, string? buscar, string? clave, string? plantilla = null, string? padreCampo = null, IReadOnlyList<string>? padreValores = null, int tope = 0);
}
