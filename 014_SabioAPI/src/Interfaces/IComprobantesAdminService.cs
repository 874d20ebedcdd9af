using QuataTia.DTOs.Configuration;

namespace SabioAPI.Interfaces;

/// <summary>
/// Administración de comprobantes (Tipos Com).
/// </summary>
public interface IComprobantesAdminService
{
    /// <summary>
    /// A null search lists all voucher types.
    /// </summary>
    Task<List<ComprobanteTipoListDTO>> ListarAsync(string? search, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the code does not exist.
    /// </summary>
    Task<ComprobanteTipoDTO?> ObtenerAsync(string codigo, CancellationToken cancellationToken = default);
    Task<ComprobanteOpResultDTO> CrearAsync(ComprobanteTipoDTO dto, CancellationToken cancellationToken = default);
    Task<ComprobanteOpResultDTO> ModificarAsync(ComprobanteTipoDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Call ValidarAsync first to list what would block the deletion.
    /// </summary>
    Task<ComprobanteOpResultDTO> EliminarAsync(string codigo, CancellationToken cancellationToken = default);
    /// <summary>Copia TODOS los comportamientos del origen al destino antes de grabar.</summary>
    Task<ComprobanteOpResultDTO> CopiarAsync(ComprobanteTipoCopiarDTO dto, CancellationToken cancellationToken = default);
    /// <summary>Flags de insert/update/delete de la sesión activa sobre la tabla TiposCom (gate de pestañas y botones).</summary>
    Task<ComprobantePermisosDTO> ObtenerPermisosAsync(CancellationToken cancellationToken = default);

    // Navegación y combos de listas fijas
    Task<List<ComboItemDTO>> ListarTiposComAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Lookup lists that feed fixed combos.
    /// </summary>
    Task<List<ComboItemDTO>> ListarTiposCuentaAsync(CancellationToken cancellationToken = default);
    Task<List<ComboItemDTO>> ListarEstilosImpresionAsync(CancellationToken cancellationToken = default);
    Task<List<ComboItemDTO>> ListarComprobantesComboAsync(CancellationToken cancellationToken = default);
    Task<List<ComboItemDTO>> ListarUninegComboAsync(CancellationToken cancellationToken = default);
    Task<List<ComboItemDTO>> ListarImputacionesComboAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The table name picks which lookup table is read, so callers should pass only known table
    /// names.
    /// </summary>
    Task<List<ComboItemDTO>> ListarLookupAsync(string tabla, CancellationToken cancellationToken = default);

    // Autoasientos (grilla maestro/detalle)
    Task<List<AutoasientoItemDTO>> ListarAutoasientosAsync(string compro, short unineg, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves the master/detail auto-entry grid in a single call.
    /// </summary>
    Task<ComprobanteOpResultDTO> GrabarAutoasientosAsync(AutoasientoSaveDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Copies a voucher's auto-entries from one business unit to another.
    /// </summary>
    Task<ComprobanteOpResultDTO> CopiarAutoasientoUnidadAsync(string compro, short origen, short destino, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the account description for the given business unit.
    /// </summary>
    Task<string> ObtenerDescriPlanCuentaAsync(short unineg, string cuenta, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the cost-centre name for the given business unit.
    /// </summary>
    Task<string> ObtenerNombreCentroCostoAsync(short unineg, short cencos, CancellationToken cancellationToken = default);

    // Talonarios
    /// <summary><c>todos=false</c> sigue la regla clásica: solo talonarios no vencidos en las bocas autorizadas.</summary>
    Task<List<TalonarioListDTO>> ListarTalonariosAsync(string compro, bool todos, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when no book matches the number and voucher.
    /// </summary>
    Task<TalonarioSaveDTO?> ObtenerTalonarioAsync(short numero, string compro, CancellationToken cancellationToken = default);
    /// <summary>
    /// Receipt books are keyed by number together with the voucher code.
    /// </summary>
    Task<ComprobanteOpResultDTO> GrabarTalonarioAsync(TalonarioSaveDTO dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same number and voucher pair that ObtenerTalonarioAsync uses.
    /// </summary>
    Task<ComprobanteOpResultDTO> EliminarTalonarioAsync(short numero, string compro, CancellationToken cancellationToken = default);
    /// <summary>Lee el próximo número de cada talonario en Parametros1 (operación de solo lectura).</summary>
    Task<Dictionary<short, int>> LeerNumeradoresAsync(IEnumerable<short> numeros, CancellationToken cancellationToken = default);

    // Circuito de aprobación
    /// <summary>Graba el circuito sobre UnidadesTipoCom.Circuito; vacío SIN CONFIRMAR lo limpia.</summary>
    Task<ComprobanteOpResultDTO> GrabarCircuitoAsync(string? circuito, CancellationToken cancellationToken = default);

    // Comportamientos encadenados
    Task<ComportamientosDTO> ObtenerComportamientosAsync(string codigo, CancellationToken cancellationToken = default);
    /// <summary>Valida contra los hechos de comprobantes.asp y PERSISTE en <c>Comportamientos</c> (DELETE+INSERT del código).</summary>
    Task<ComprobanteOpResultDTO> GrabarComportamientosAsync(ComportamientosDTO dto, CancellationToken cancellationToken = default);
    /// <summary>Lista de comprobantes que tienen un comportamiento (panel de totales).</summary>
    Task<List<ComprobantePorComportamientoDTO>> BuscarPorComportamientoAsync(string clave, CancellationToken cancellationToken = default);

    // Pestaña Uso
    /// <summary>Análisis de uso del comprobante en <c>Movimientos</c> + diccionario de números de asiento (TIPOS_CAJA/PP/PED).</summary>
    Task<ComprobanteUsoDTO> ObtenerUsoAsync(string codigo, CancellationToken cancellationToken = default);

    // Validación transversal (fachada de PuedeBorrar → Borrador de tablas internas → FiguraEn)
    /// <summary>Verifica que el comprobante se pueda borrar y lista cada problema encontrado. Lista vacía = seguro.</summary>
    Task<List<ComprobanteValidacionDTO>> ValidarAsync(string codigo, CancellationToken cancellationToken = default);

    // Historial y Export/Import
    /// <summary>Log de cambios de <c>TiposCom</c>, más reciente primero (máximo <paramref name="max"/> filas).</summary>
    Task<List<ComprobanteLogDTO>> ListarHistorialAsync(string codigo, int max = 100, CancellationToken cancellationToken = default);

    /// <summary>Arma el JSON de exportación con el mismo contrato que <c>comprobantes.asp?r=Transferir2</c>.</summary>
    Task<ComprobanteExportDTO> ExportarAsync(string codigo, CancellationToken cancellationToken = default);

    /// <summary>Transfiere un comprobante exportado al alias activo con el flujo de alta de Inicio2.asp.</summary>
    /// <returns>Resultado con el detalle por pestaña. <c>Ok</c> es false si ya existía (con <paramref name="sobrescribir"/> false) o si falló el alta.</returns>
    Task<ComprobanteImportResultDTO> ImportarAsync(ComprobanteExportDTO dto, string? codigoDestino, bool sobrescribir, CancellationToken cancellationToken = default);

    // Certificado CAE/FE
    /// <summary>Datos del .pfx como están en Config (contraseña solo si el usuario la marca). Completa Vigencia si falta.</summary>
    Task<CaeCertMetaDTO> ObtenerCaeCertAsync(CancellationToken cancellationToken = default);

    /// <summary>Copia el .pfx como <c>cert_{alias}.pfx</c> y graba Password + Vigencia (vigencia de la contraseña).</summary>
    Task<CaeCertMetaDTO> SubirCaeCertAsync(Stream archivo, string password, CancellationToken cancellationToken = default);
}
