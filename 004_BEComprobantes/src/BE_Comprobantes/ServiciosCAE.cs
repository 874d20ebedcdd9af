namespace BE_Comprobantes;

/// <summary>
/// AFIP/ARCA web service a Cae asks (Cae.CambiaUrl picks its URLs from it).
/// </summary>
public enum ServiciosCAE
{
    wsfe,
    wsfex,
    wslsp,
    wsmtxca,
    wsremcarne,
    ws_sr_constancia_inscripcion
}
