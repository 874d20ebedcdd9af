namespace QuataTia.DTOs.Liquidaciones.Interfaces;

using System.Collections.Generic;
using System.Threading.Tasks;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;

/// <summary>
/// Servicio de lectura para liquidaciones. Le devuelve al frontend los datos
/// que necesita para armar el formulario (período, ventas consig calculadas,
/// impuestos preselect, etc.) sin que el frontend tenga que saber de PARAME
/// ni de SOC_IIBB_RET.
/// </summary>
public interface ILiquidacionesService
{
    /// <summary>
    /// Devuelve el "application" de la liquidación consignada para un caso de uso
    /// determinado: período actual (sugerido), período último liquidado, fechas
    /// límite por categoría, lookups.
    ///
    /// Si el `useCase` no corresponde a una liquidación consignada, devuelve un DTO de error con el motivo.
    /// </summary>
    Task<LiquiConsigApplicationDTO> GetConsigApplicationAsync(string useCase, string alias);

    /// <summary>
    /// Devuelve el listado de ventas realizadas en el período indicado,
    /// clasificadas por categoría y con sus ventas-consignadas detalladas.
    ///
    /// Incluye los gastos aplicables por venta (leyenda + seguro + comisión +
    /// general + comisión NC) según el caso de uso.
    /// </summary>
    Task<List<LiquiVentaConsigDTO>> GetVentasConsignadasAsync(LiquiConsigConsultaRequestDTO request, string db, string compro);
}
