using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.FacturacionQuincena
{
    /// <summary>
    /// Artículo con stock disponible al armar la factura — vale para todas las que comparten la obra,
    /// así que se trae aparte, no por línea.
    /// </summary>
    public class FacturacionQuincenaSaldoArticuloDTO
    {
        /// <summary>
        /// Key of the article whose balance is shown; one entry per article, shared by every
        /// invoice of the same site.
        /// </summary>
        public string CodArt { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public decimal Saldo { get; set; }
    }

    /// <summary>
    /// Las líneas a precio, el resumen y los saldos por artículo de lo que se va a facturar.
    /// </summary>
    public class FacturacionQuincenaDetalleResponse : ResponseModelDTO
    {
        /// <summary>
        /// Starts as an empty instance, so a response that fails before filling it still serialises
        /// without a null summary.
        /// </summary>
        public FacturacionQuincenaResumenDTO Resumen { get; set; } = new();
        public List<FacturacionQuincenaLineaDTO> Lineas { get; set; } = new();
        public List<FacturacionQuincenaSaldoArticuloDTO> SaldosArticulo { get; set; } = new();

        /// <summary>De dónde sale el saldo que se muestra.</summary>
        public string SaldoOrigen { get; set; } = "";
    }

    /// <summary>
    /// Las listas para armar el filtro.
    /// </summary>
    public class FacturacionQuincenaLookupsResponse : ResponseModelDTO
    {
        public List<FacturacionQuincenaClienteDTO> Clientes { get; set; } = new();
        public List<FacturacionQuincenaObraDTO> Obras { get; set; } = new();
        public List<FacturacionQuincenaArticuloDTO> Articulos { get; set; } = new();
        public List<FacturacionQuincenaLookupsDTO> compras { get; set; } = new();
    }

    /// <summary>
    /// One invoicing unit chosen in the grid: customer account, site and quarry, plus the stock
    /// draw-down it is charged against.
    /// </summary>
    public class FacturacionQuincenaFacturarGrupoDTO
    {
        public int Cuenta { get; set; }
        public int Obra { get; set; }
        public string Cantera { get; set; } = "";

        /// <summary>
        /// 0 si no hay acopio y la factura sale directa.
        /// Si no, el asiento del acopio del que se descuenta este grupo.
        /// </summary>
        public int AsientoAcopio { get; set; }
    }

    /// <summary>
    /// El acopio que se descuenta — para mostrar de cuánto se va sacando.
    /// </summary>
    public class FacturacionQuincenaAcopioDTO
    {
        public int Asiento { get; set; }
        public string Nrocom { get; set; } = "";
        public DateTime Fecha { get; set; }
        public decimal Saldo { get; set; }
    }

    /// <summary>
    /// Vienen de la grilla, no del filtro — piden exactamente lo que se está mirando,
    /// no vuelven a descubrirlo.
    /// </summary>
    public class FacturacionQuincenaFacturarDTO : FacturacionQuincenaConsultaDTO
    {
        /// <summary>
        /// Point of sale for ordinary invoices; BocaFce is the one used when the invoice goes out
        /// as electronic credit invoice.
        /// </summary>
        public string Boca { get; set; } = "";
        public DateTime? FechaFactura { get; set; }
        /// <summary>
        /// Null leaves the voucher type to whoever processes the request; the same applies to
        /// ComproFce.
        /// </summary>
        public string? ComproFac { get; set; }
        public string BocaFce { get; set; } = "";
        public string? ComproFce { get; set; }
        /// <summary>
        /// On by default, so a caller that omits the field still gets e-mails sent.
        /// </summary>
        public bool EnviarMails { get; set; } = true;

        /// <summary>
        /// Los grupos los arma la grilla, cada uno con el acopio que le toca.
        /// </summary>
        public List<FacturacionQuincenaFacturarGrupoDTO> Grupos { get; set; } = new();
    }

    /// <summary>
    /// Outcome of one group; Estado starts as "ok" and Advertencias can carry notes even when it
    /// stays that way.
    /// </summary>
    public class FacturacionQuincenaResultadoDTO
    {
        public string Cliente { get; set; } = "";
        public string Obra { get; set; } = "";
        public string Cantera { get; set; } = "";
        public string Estado { get; set; } = "ok";
        public List<string> Advertencias { get; set; } = new();

        /// <summary>
        /// Success and Nrocom describe the invoice itself; the Mail fields below are kept apart and
        /// do not change them.
        /// </summary>
        public bool Success { get; set; }
        public string Nrocom { get; set; } = "";
        public string Error { get; set; } = "";

        /// <summary>
        /// Si se le descontó al acopio y cuánto — en vez de salir como factura directa.
        /// </summary>
        public bool AplicadoAcopio { get; set; }
        /// <summary>
        /// Entry number of the draw-down that was charged; meaningful only when AplicadoAcopio is
        /// true.
        /// </summary>
        public int Asiento { get; set; }
        public decimal CantidadAplicada { get; set; }

        /// <summary>
        /// Lo que quedó del grupo sin descontar, si el saldo no alcanzó.
        /// </summary>
        public decimal CantidadPendiente { get; set; }

        /// <summary>A dónde se manda el mail.</summary>
        public string MailDestino { get; set; } = "";

        /// <summary>Cómo anduvo ese envío — aparte, porque un mail caído no invalida la factura.</summary>
        public bool MailEnviado { get; set; }
        /// <summary>
        /// Empty when the mail went out or none was attempted; read it together with MailEnviado.
        /// </summary>
        public string MailError { get; set; } = "";
        /// <summary>Comprobante con que salió (o iba a salir): código y descripción.</summary>
        public string Comprobante { get; set; } = "";
        /// <summary>Cómo terminó, en una línea: emitido, aplicado, bloqueado o rechazado.</summary>
        public string Aceptacion { get; set; } = "";
    }

    /// <summary>
    /// Totals of the run by outcome, next to the per-group detail in Resultados.
    /// </summary>
    public class FacturacionQuincenaFacturarResponse : ResponseModelDTO
    {
        public int Ok { get; set; }
        public int Parciales { get; set; }
        public int Bloqueados { get; set; }
        public int ConError { get; set; }
        public int Omitidos { get; set; }
        public List<FacturacionQuincenaResultadoDTO> Resultados { get; set; } = new();

        /// <summary>
        /// Mail counts are separate from the invoice counts, since a failed mail still leaves an
        /// issued invoice.
        /// </summary>
        public int MailsEnviados { get; set; }
        public int MailsConError { get; set; }

        /// <summary>Si se pidió redirigir, a dónde terminó mandando todo.</summary>
        public string MailRedirigidoA { get; set; } = "";
    }

    /// <summary>
    /// Lo que se ve mientras dura la corrida.
    /// </summary>
    public class FacturacionQuincenaProgresoResponse : ResponseModelDTO
    {
        /// <summary>
        /// Polled during a run; Procesados goes from zero up to Total while EnCurso is true.
        /// </summary>
        public bool EnCurso { get; set; }
        public int Total { get; set; }
        public int Procesados { get; set; }
        public int Ok { get; set; }
        public int ConError { get; set; }
        public int MailsEnviados { get; set; }

        /// <summary>El cliente que se está facturando ahora mismo, para que se vea que hay movimiento.</summary>
        public string Actual { get; set; } = "";
    }

    /// <summary>
    /// Lo que va a salir, antes de facturar.
    /// Nada de esto graba nada.
    /// </summary>
    public class FacturacionQuincenaVistaPreviaResponse : ResponseModelDTO
    {
        public List<FacturacionQuincenaVistaFacturaDTO> Facturas { get; set; } = new();

        /// <summary>Aviso general sobre la vista previa.</summary>
        public string Aviso { get; set; } = "";
    }

    public class FacturacionQuincenaVistaFacturaDTO
    {
        /// <summary>
        /// Identifies the preview card so the grid and the preview can refer to the same group.
        /// </summary>
        public string Clave { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Obra { get; set; } = "";
        public string Cantera { get; set; } = "";
        public bool EsAcopio { get; set; }

        /// <summary>Sale como factura de crédito electrónica.</summary>
        public bool EsFce { get; set; }

        /// <summary>
        /// A short here, while the request carries the point of sale as text.
        /// </summary>
        public short Boca { get; set; }
        public string Destino { get; set; } = "";
        /// <summary>
        /// The price lists used across the lines, as one display string.
        /// </summary>
        public string Listas { get; set; } = "";

        public decimal Toneladas { get; set; }
        public decimal Subtotal { get; set; }

        /// <summary>El motivo de por qué no — lo mismo que aparece en la grilla.</summary>
        public string Aviso { get; set; } = "";

        public List<FacturacionQuincenaVistaLineaDTO> Lineas { get; set; } = new();

        /// <summary>
        /// Lo que está armado se mira igual — `Puede` es si además se graba. Así se sigue pudiendo revisar
        /// una obra bloqueada sin tener que arreglarla primero.
        /// </summary>
        public bool Puede { get; set; }
    }

    public class FacturacionQuincenaVistaLineaDTO
    {
        /// <summary>
        /// Nullable so a line without a date can still be shown.
        /// </summary>
        public DateTime? Fecha { get; set; }
        public string NroRemito { get; set; } = "";
        public string CodArt { get; set; } = "";
        public string Descripcion { get; set; } = "";
        public decimal Toneladas { get; set; }

        /// <summary>El mismo precio que al grabar.</summary>
        public decimal Precio { get; set; }
        public decimal Subtotal { get; set; }
        public string Lista { get; set; } = "";
    }
}
