namespace QuataTia.DTOs.Comprobantes;

/// <summary>Constantes y textos de la vista previa del mail de un comprobante.</summary>
public static class ComprobanteMailVistaPreviaReglas
{
    /// <summary>Valor del campo por defecto del correo, dentro del JSON de columnas
    /// de las plantillas de mail del carrito.</summary>
    public const string RemitenteEmpresa = "empresa";
}
