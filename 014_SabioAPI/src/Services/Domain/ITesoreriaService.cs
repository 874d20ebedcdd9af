using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para Tesorería
    /// Portado de Procs_Tesoreria en IprtsSgbd/Procs/
    /// </summary>
    public interface ITesoreriaService
    {
        /// <summary>
        /// Portado de Procs_Tesoreria/monto_chequespendientes.prg
        /// Obtiene el monto total de cheques pendientes (propios + terceros) para una cuenta corriente
        /// </summary>
        /// <param name="db">Contexto de base de datos</param>
        /// <param name="ctacte">Cuenta corriente</param>
        /// <param name="numDias">Número de días para cheques diferidos (default: 2)</param>
        /// <param name="numEst">Estado de cheques a considerar (default: 0)</param>
        /// <param name="numPre">Estado pre para cheques propios (default: -2)</param>
        /// <param name="numTer">Estado ter para cheques terceros (default: -2)</param>
        /// <returns>Monto total de cheques pendientes</returns>
        Task<decimal> ObtenerMontoChequesPendientesAsync(
            SabioDbContext.SabioDbContext db,
            int ctacte,
            int numDias = 2,
            int numEst = 0,
            int numPre = -2,
            int numTer = -2);

        // ============================================
        // CHEQUES DE TERCEROS
        // ============================================

        /// <summary>
        /// Portado de Procs_Tesoreria/consultaChequesTerceros.prg
        /// Consulta cheques de terceros con filtros y portfolio (backward/forward 2 meses)
        /// </summary>
        Task<ChequesTercerosResponseDTO> ConsultarChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            ChequesTercerosFiltrosDTO filtros,
            bool contaPresu);

        /// <summary>
        /// Portado de Procs_Tesoreria/chqter_ldlee_num_int.prg
        /// Obtiene un cheque de tercero por su número interno (clave primaria)
        /// </summary>
        Task<ChequeTerceroItemDTO> ObtenerChequeTerceroAsync(
            SabioDbContext.SabioDbContext db,
            int numint);

        /// <summary>
        /// Portado de convalchequesser.prg
        /// Consulta los movimientos de un cheque de tercero (cliente→cartera)
        /// </summary>
        Task<List<MovimientoChequeDTO>> ConsultarMovChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            int numint);

        /// <summary>
        /// Portado de convalchequesser.prg (getCtaCteTerceros)
        /// Obtiene la CTACTE del movimiento Cliente→Cartera para un cheque de tercero
        /// </summary>
        Task<int> ConsultarCtaCteChequesTercerosAsync(
            SabioDbContext.SabioDbContext db,
            int numint,
            short numEst);

        // ============================================
        // CHEQUES PROPIOS
        // ============================================

        /// <summary>
        /// Portado de Procs_Tesoreria/consultaChequesPropios.prg
        /// Consulta cheques propios con filtros y portfolio (backward/forward 2 meses)
        /// </summary>
        Task<ChequesPropiosResponseDTO> ConsultarChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            ChequesPropiosFiltrosDTO filtros,
            bool contaPresu);

        /// <summary>
        /// Portado de Procs_Tesoreria/cheque_propio_obtder_num_chequera.prg
        /// Obtiene un cheque propio por su clave compuesta (chequera + número)
        /// </summary>
        Task<ChequePropioItemDTO> ObtenerChequePropioAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero);

        /// <summary>
        /// Portado de convalcheques.prg (+ Tesoreria_ConsultaMovCP)
        /// Consulta los movimientos (reglones) de un cheque propio
        /// </summary>
        Task<List<MovimientoChequeDTO>> ConsultarMovChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero);

        /// <summary>
        /// Portado de convalcheques.prg fSetCtaCteAcuenta
        /// Obtiene la CTACTE del movimiento Presentación→Banco (banco manual)
        /// </summary>
        Task<int> ConsultarCtaCteChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            short chequera,
            int numero);

        /// <summary>
        /// Portado de convalcheques.prg fSetCtaBco
        /// Obtiene la cuenta contable del banco en el asiento (PRE→CTB/TER)
        /// </summary>
        Task<string?> ConsultarCtaBancoChequesPropiosAsync(
            SabioDbContext.SabioDbContext db,
            int asiento,
            short reglon);

        /// <summary>
        /// Portado de Boxchequera (seleccion_chequera2.prg flujo catálogo).
        /// Catálogo de chequeras propias con la sucursal del usuario logueado. CHEQUERAS/CTABCOS.
        /// </summary>
        Task<List<ChequeraItemDTO>> ObtenerChequerasCatalogoAsync(
            SabioDbContext.SabioDbContext db,
            bool todas = true);
    }
}
