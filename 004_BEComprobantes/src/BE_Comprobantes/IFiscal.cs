namespace BE_Comprobantes;

/// <summary>
/// Fiscal printer driver as the vouchers use it (BEComprobantes.DriverFiscal).
/// </summary>
public interface IFiscal
{
    delegate void HayAvisoEventHandler(string cod, string descri);
    delegate void HayErrorEventHandler(string cod, string descri);

    event HayAvisoEventHandler HayAviso;
    event HayErrorEventHandler HayError;

    string Puerto { get; }

    bool IniciarConexion();
    void FinConexion();
    int PtoVta();
    int NumeroActual();
    bool ImprimeComprobante();
    bool ImprimeComprobanteNoFiscal();
    void CierreZ();
}
