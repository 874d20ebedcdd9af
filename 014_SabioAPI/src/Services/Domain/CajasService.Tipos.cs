/*
 * Declares private nested types for the CajasService partial class: a value record for one
 * cash-movement line, init-only carriers for a balance application and for transfer lines, mutable
 * holders for cash amounts and destination accounts, a catalog cache of option lists, an invoice
 * record for bulk collection, a pending-due-date holder, and two message-only exceptions. None of
 * them has logic beyond constructors and default values, so their behavior comes from how other
 * CajasService methods fill and read them.
 */
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services.Domain
{
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
        /// <summary>
        /// Being a readonly record struct, it compares by value over all eight positional fields,
        /// and its properties cannot change after construction; Forpag is the only nullable field.
        /// </summary>
        private readonly record struct RenglonCaja(int Nromov, int Asient, RubroCaja Rubro, short Moneda, decimal Monto, bool Presup, short Respon, short? Forpag);

        /// <summary>
        /// Every property is init-only, so an instance is fixed once its object initializer runs;
        /// origin and destination each get their own sign and total.
        /// </summary>
        private sealed class AplicacionDeSaldo
        {
            public int Origen { get; init; }
            public int Destin { get; init; }
            public decimal Monto { get; init; }
            public string SignoOri { get; init; }
            public decimal TotalOri { get; init; }
            public string SignoDes { get; init; }
            public decimal TotalDes { get; init; }
        }

        /// <summary>
        /// Every list starts empty rather than null, so callers can enumerate any of them before
        /// they are filled; the last three lists hold CajasFiltroOpcionDTO instead of
        /// CajasOpcionDTO.
        /// </summary>
        private sealed class CajasCatalogoCache
        {
            public List<CajasOpcionDTO> Cajas { get; set; } = new List<CajasOpcionDTO>();
            public List<CajasOpcionDTO> Cajeros { get; set; } = new List<CajasOpcionDTO>();
            public List<CajasOpcionDTO> Monedas { get; set; } = new List<CajasOpcionDTO>();
            /// <summary>
            /// These default labels stay in place unless the currency names are assigned later.
            /// </summary>
            public string NombreMoneda1 { get; set; } = "Moneda 1";
            public string NombreMoneda2 { get; set; } = "Moneda 2";
            public List<CajasOpcionDTO> FormasPago { get; set; } = new List<CajasOpcionDTO>();
            public List<CajasOpcionDTO> Vendedores { get; set; } = new List<CajasOpcionDTO>();
            public List<CajasFiltroOpcionDTO> Transportes { get; set; } = new List<CajasFiltroOpcionDTO>();
            public List<CajasFiltroOpcionDTO> Choferes { get; set; } = new List<CajasFiltroOpcionDTO>();
            public List<CajasFiltroOpcionDTO> Vehiculos { get; set; } = new List<CajasFiltroOpcionDTO>();
        }

        /// <summary>
        /// Cuenta, Moneda and Total are fixed by the constructor, while Descri and Monto can still
        /// be changed afterwards.
        /// </summary>
        private sealed class EfectivoCaja
        {
            public string Cuenta { get; }
            public string Descri { get; set; }
            public short Moneda { get; }
            public decimal Total { get; }
            public decimal Monto { get; set; }

            public EfectivoCaja(string cuenta, string descri, short moneda, decimal total, decimal monto)
            {
                Cuenta = cuenta;
                Descri = descri;
                Moneda = moneda;
                Total = total;
                Monto = monto;
            }
        }

        private sealed class CtaDestinoCaja
        {
            public short Moneda { get; init; }
            /// <summary>
            /// Monto is the only settable property here; Cuenta and Descri default to empty
            /// strings, not null.
            /// </summary>
            public decimal Monto { get; set; }
            public string Cuenta { get; init; } = string.Empty;
            public string Descri { get; init; } = string.Empty;
        }

        private sealed class LineaTraspaso
        {
            public decimal Debe { get; init; }
            public decimal Haber { get; init; }
            public int TipCon { get; init; }
            public int NumInt { get; init; }
            public short NumEst { get; init; }
            public int CtaCaj { get; init; }
            public short Moneda { get; init; }
            public string Cuenta { get; init; } = string.Empty;
            public string Descri { get; init; } = string.Empty;
            /// <summary>
            /// Cencos is 1 whenever the object initializer does not set it.
            /// </summary>
            public short Cencos { get; init; } = 1;
        }

        /// <summary>
        /// Being private and carrying only a message, it can be thrown and caught only inside
        /// CajasService.
        /// </summary>
        private sealed class CajasNegocioException : Exception
        {
            public CajasNegocioException(string mensaje) : base(mensaje)
            {
            }
        }

        /// <summary>
        /// The positional properties are init-only, while the properties declared in the body stay
        /// settable after creation.
        /// </summary>
        private sealed record FacturaACobrar(int Cuenta, string Compro, string Signo, bool Presup, decimal? Saldo)
        {
            /// <summary>Factura elegida para el cobro masivo, antes de leer sus datos.</summary>
            public FacturaACobrar() : this(0, string.Empty, string.Empty, false, null)
            {
            }

            /// <summary>
            /// Record equality also covers these settable properties, so changing one changes how
            /// two instances compare.
            /// </summary>
            public int Nro { get; set; }
            public bool PendienteACobrar { get; set; }
            public decimal MontoACobrar { get; set; }
            public int Cliente { get; set; }
            public string Aclaracion { get; set; } = string.Empty;
        }

        /// <summary>
        /// Lo que se cobra a una factura supera su saldo pendiente; el cobro masivo deshace lo grabado.
        /// </summary>
        private sealed class MontoExcedidoException : Exception
        {
            public MontoExcedidoException(string mensaje) : base(mensaje)
            {
            }
        }

        /// <summary>Un vencimiento pendiente de cuenta corriente de un cliente.</summary>
        private sealed class CtaCteVencimientoInfo
        {
            public int Cliente { get; init; }
            public DateTime Fecha { get; init; }
            public decimal Saldo { get; init; }
            public int Nro_fac { get; init; }
        }
    }
}
