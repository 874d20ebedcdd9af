namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

/// <summary>
/// Tipo de un vínculo de trazabilidad hacia los hijos (lo que una operación le hizo a un comprobante).
/// Valores canónicos en minúscula y en paralelo con las rutas de MovimientosController.
/// </summary>
public static class TrazaVinculoTipos
{
    /// <summary>REMITO_REMITO → "Eliminado o Remitido".</summary>
    public const string Remitado = "remitado";

    /// <summary>VENTA_VENTA → "Eliminada o Facturada".</summary>
    public const string Facturado = "facturado";

    /// <summary>CONT_CONT → "Eliminado o Cobrado".</summary>
    public const string Cobrado = "cobrado";

    /// <summary>VENTA_MOVIMDEVOL → "Eliminada o Contraasiento o Devolución o Garantía (NCx)".</summary>
    public const string Contra = "contra";
}
