namespace QuataTia.DTOs.RalbeTia;

// Para dar de alta la cuenta del emisor desde la hoja: el tipo de cuenta del comprobante y los datos
// que trae el papel; Sugerida cuando el borrador no tiene cuenta o el proveedor es nuevo.
public class CargaFacturaHojaAltaCuentaDTO
{
    public short Tipcue { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    public string Cuit { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Domicilio { get; set; } = string.Empty;
    public bool Sugerida { get; set; }
}
