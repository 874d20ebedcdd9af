namespace BE_Comprobantes;

/// <summary>
/// AFIP/ARCA environment a Cae talks to: homologation (Testing) or production.
/// </summary>
public enum ModosCAE
{
    Testing,
    Produccion
}
