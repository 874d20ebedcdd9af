using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain
{
public class ComprobantePrintInfo
{
    public string Codigo { get; set; } = string.Empty;
    public string DescriCorta { get; set; } = string.Empty;
    public short PtoVta { get; set; }
    public string Letra { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short IdTalonario { get; set; }
    public short Estilo { get; set; }           // 0=Envío, 1=Factura, 2=Recibo, 3=Cuerpo, 4=ExtraX4
    public string Tabla { get; set; } = string.Empty;
    public string Reporte { get; set; } = string.Empty;
    public bool SeImprime { get; set; }         // quiere impresión según parámetros
    public short Tipo { get; set; }             // Eint1

    // ---- NUEVO: flags y metadata para la lógica de impresión completa ----
    public bool EsFiscal { get; set; }          // talonario fiscal => ejecutar integraciones fiscales antes de imprimir
    public bool EsPresupuesto { get; set; }     // presupuesto o pedido de rentas
    public string Label { get; set; } = string.Empty; // label de entidad (Cliente / Proveedor / Comprador)
    public short TipoImpresion { get; set; }    // DTA: 0 = vía tabla TALON*; 1 = vía PRINTCOLOR (Letra)
    public bool TalonarioImprime { get; set; }  // campo Imprime de TALONAR: 0 => no preguntar, no imprimir

    /// <summary>
    /// PtoVta 3, Numero 125, Letra "A" gives "A-0003-00000125".
    /// </summary>
    public string NroComMostrar =>
        $"{Letra}-{PtoVta:0000}-{Numero:00000000}";
    /// <summary>
    /// Same values give "000300000125A"; the letter goes last, trimmed and upper-cased.
    /// </summary>
    public string NroComGrabacion =>
        $"{PtoVta:0000}{Numero:00000000}{Letra.Trim().ToUpper()}";
    /// <summary>
    /// Codigo "PRE", Label "Cliente", EsPresupuesto true gives "PRE-Cliente !!"; when false the
    /// trailing space is trimmed.
    /// </summary>
    public string DescriCortaCalculada =>
        $"{Codigo}-{Label.Trim()} {(EsPresupuesto ? "!!" : "")}".Trim();
}
}
