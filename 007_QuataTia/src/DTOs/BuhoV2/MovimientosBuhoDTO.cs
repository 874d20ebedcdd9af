/*
 * Request and response shapes for stock movements. Adjustments, restocks and counts each send a
 * list of LineaMovimientoBuhoDTO with an optional IdempotencyKey and Obsolmedorn. A count can be
 * answered with per-article differences and an optional ComprobanteBuhoDTO. EstadoGrabacionBuhoDTO
 * reports a saving state, and MovimientosBuhoDTO lists an article's movements from a starting
 * balance.
 */
namespace QuataTia.DTOs.BuhoV2
{
    public class LineaMovimientoBuhoDTO
    {
        public string Codigo { get; set; } = string.Empty;       // artinum, interno
        /// <summary>
        /// Cantidad and Kilos are separate decimals, so one line can carry both.
        /// </summary>
        public decimal Cantidad { get; set; }
        public decimal Kilos { get; set; }
        public string? Codabr { get; set; }
    }

    public class AjusteBuhoRequest
    {
        /// <summary>
        /// Nullable, so a request may leave it out.
        /// </summary>
        public string? IdempotencyKey { get; set; }
        public string? Obsolmedorn { get; set; }
        public List<LineaMovimientoBuhoDTO> Lineas { get; set; } = new();
    }

    public class ReaproBuhoRequest
    {
        public string? IdempotencyKey { get; set; }
        public string? Obsolmedorn { get; set; }
        public string Origen { get; set; } = string.Empty;       // ubicacion de donde se lleva
        public string Destino { get; set; } = string.Empty;      // ubicacion que se repone
        public List<LineaMovimientoBuhoDTO> Lineas { get; set; } = new();
    }

    // Conteo por ubicacion.
    public class ConteoBuhoRequest
    {
        public string? IdempotencyKey { get; set; }
        public string? Obsolmedorn { get; set; }
        public string Ubicacion { get; set; } = string.Empty;     // codigo de la ubicacion contada
        public List<LineaMovimientoBuhoDTO> Lineas { get; set; } = new();
    }

    public class ConteoDiferenciasBuhoDTO : DTOModels.ResponseModelDTO
    {
        public string Ubicacion { get; set; } = string.Empty;
        public List<DiferenciaConteoBuhoDTO> Diferencias { get; set; } = new();
        public ComprobanteBuhoDTO? Comprobante { get; set; }
    }

    public class DiferenciaConteoBuhoDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public decimal Sistema { get; set; }
        public decimal Contado { get; set; }
        /// <summary>
        /// Computed on each read and has no setter: for example Sistema 10 and Contado 7 give -3,
        /// and Contado 12 gives +2, so a positive value means more was counted than recorded.
        /// </summary>
        public decimal Diferencia
        {
            get { return Contado - Sistema; }
        }
    }

    public class ComprobanteBuhoDTO : DTOModels.ResponseModelDTO
    {
        public int Nroint { get; set; }
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        public int Lineas { get; set; }
        public decimal Unidades { get; set; }
        /// <summary>
        /// Both Contra fields are nullable, so a voucher may have no counterpart.
        /// </summary>
        public string? ComproContra { get; set; }
        public string? NrocomContra { get; set; }
    }

    public class EstadoGrabacionBuhoDTO : DTOModels.ResponseModelDTO
    {
        public string Estado { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a state can be reported before any voucher exists.
        /// </summary>
        public ComprobanteBuhoDTO? Comprobante { get; set; }
    }

    public class MovimientosBuhoDTO : DTOModels.ResponseModelDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public DateTime Desde { get; set; }
        /// <summary>
        /// SaldoInicial is the balance at Desde; the movements in the list follow from it.
        /// </summary>
        public decimal SaldoInicial { get; set; }
        public List<MovimientoBuhoDTO> Movimientos { get; set; } = new();
        /// <summary>
        /// A flag beside the list, so readers can tell when Movimientos does not hold every
        /// movement.
        /// </summary>
        public bool Recortado { get; set; }
    }
}
