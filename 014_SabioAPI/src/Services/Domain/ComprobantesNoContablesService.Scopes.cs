/*
 * Declares private holder classes for ComprobantesNoContablesService that keep values shared
 * between a service method and small predicate or conversion methods on the holder, which read
 * them as fields. Some holders chain: LineaExistenteScope reaches DetalleArticulosScope through
 * LineaScope.detalle, so every link must be set before its predicates run. DetalleArticulosScope
 * and CarritoDetalleScope also convert amounts between currencies and build cart lines from stored
 * detail rows. AplicarReglasStateMachine keeps the locals, awaiters and enumerators of an
 * asynchronous rules-application operation so they survive between awaits.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using Comunes;
using QuataTia.Calculators;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
    private sealed partial class AsyncLambdaScope
    {
        internal partial struct AsyncLambdaStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Hidden from the debugger; this method only forwards the given state machine to
            /// builder and keeps no state of its own.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(
                System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    private sealed class BorradoNumtraScope
    {
        public int numtra;
    }

    /// <summary>
    /// Values for saving a header; cabReq must be assigned before EsTalonarioSolicitado runs, since
    /// that method reads cabReq.Talonario.
    /// </summary>
    private sealed class GrabarCabeceraScope
    {
        public QuataTia.DTOs.ComprobantesNoCon.GrabarNoConCabeceraDTO cabReq;
        public short responsable;
        public string codigoComprobante;
        public string nrocomManual;
        public bool esCompras;

        /// <summary>
        /// Matches a candidate only when its Numero equals the requested Talonario; with Talonario
        /// 3, only the candidate numbered 3 passes.
        /// </summary>
        internal bool EsTalonarioSolicitado(ComprobanteLetraTalonarioHelper.TalonarioCandidato t)
        {
            return t.Numero == cabReq.Talonario;
        }
    }

    private sealed class TalonarioSugeridoScope
    {
        public short sugerido;

        /// <summary>
        /// Compares against the sugerido field, so the same method serves whichever suggested
        /// number was stored last.
        /// </summary>
        internal bool EsTalonarioSugerido(ComprobanteLetraTalonarioHelper.TalonarioCandidato t)
        {
            return t.Numero == sugerido;
        }
    }

    private sealed class GrabarLineasScope
    {
        public int numint;
        public QuataTia.DTOs.ComprobantesNoCon.GrabarNoConCabeceraDTO cabReq;
    }

    /// <summary>
    /// Shared state for processing article detail lines: which rows are parents, which stay, which
    /// were removed, and the parent of each child row.
    /// </summary>
    private sealed class DetalleArticulosScope
    {
        public System.Collections.Generic.List<int> detIds;
        public short moneda;
        public decimal tasa;
        public System.Collections.Generic.List<SabioDbContext.DetmovnoconartModel> padres;
        public System.Collections.Generic.HashSet<int> siguen;
        public System.Collections.Generic.HashSet<int> quitados;
        public System.Collections.Generic.Dictionary<int, int> padreDeHijo;
        public System.Collections.Generic.List<int> idsConDtos;
        public int numpadComposicion;
        /// <summary>
        /// Delegate that yields the next numpad; SiguienteNumpadComposicion is a separate counter
        /// kept in numpadComposicion.
        /// </summary>
        public System.Func<int> siguienteNumpad;

        /// <summary>
        /// Currency 1 returns the value unchanged and unrounded; any other currency multiplies by
        /// tasa and rounds away from zero. Example: v 2.5, tasa 1.11, dec 2 gives 2.775, rounded to
        /// 2.78.
        /// </summary>
        internal decimal ConvertirAMonedaLocal(decimal v, int dec)
        {
            return moneda == 1
                ? v
                : System.Math.Round(v * tasa, dec, System.MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// True when no row in padres has this Numint; an empty padres list returns true. Each call
        /// scans the whole list.
        /// </summary>
        internal bool NoEsPadre(int id)
        {
            return System.Linq.Enumerable.All<SabioDbContext.DetmovnoconartModel>(padres, d => d.Numint != id);
        }

        /// <summary>
        /// A row counts as not continuing when its Numint is missing from siguen.
        /// </summary>
        internal bool NoSigue(SabioDbContext.DetmovnoconartModel d)
        {
            return !siguen.Contains(d.Numint);
        }

        /// <summary>
        /// A row is removed if its own Numint is in quitados, or if it is marked as a child and its
        /// mapped parent is in quitados. Example: child 12 with padreDeHijo[12] = 5 and quitados
        /// {5} gives true; a row whose Eshijo is null or false is judged only by its own id.
        /// </summary>
        internal bool EsQuitado(SabioDbContext.DetmovnoconartModel d)
        {
            return quitados.Contains(d.Numint)
                || (d.Eshijo == true && padreDeHijo.TryGetValue(d.Numint, out int idPadre) && quitados.Contains(idPadre));
        }

        /// <summary>
        /// Advances the shared counter before returning, so successive calls yield 1, 2, 3 when it
        /// starts at 0, and every caller of this scope draws from the same sequence.
        /// </summary>
        internal int SiguienteNumpadComposicion()
        {
            int n = numpadComposicion + 1;
            numpadComposicion = n;
            return n;
        }
    }

    private sealed class BorrarHijosScope
    {
        public System.Collections.Generic.List<int> idsBorrar;
    }

    /// <summary>
    /// Pairs one incoming line with the detail state it is being applied to.
    /// </summary>
    private sealed class LineaScope
    {
        public QuataTia.DTOs.ComprobantesNoCon.GrabarNoConLineaDTO linea;
        public ComprobantesNoContablesService.DetalleArticulosScope detalle;

        /// <summary>
        /// Finds the stored row with the same Numint as the incoming line.
        /// </summary>
        internal bool EsLineaExistente(SabioDbContext.DetmovnoconartModel d)
        {
            return d.Numint == linea.Numint;
        }
    }

    private sealed class LineaExistenteScope
    {
        public SabioDbContext.DetmovnoconartModel existente;
        public ComprobantesNoContablesService.LineaScope lineaScope;

        /// <summary>
        /// True only for a child row whose parent, looked up through
        /// lineaScope.detalle.padreDeHijo, is the existing row; a row missing from the map is not
        /// treated as a child.
        /// </summary>
        internal bool EsHijoDelExistente(SabioDbContext.DetmovnoconartModel d)
        {
            return d.Eshijo == true
                && lineaScope.detalle.padreDeHijo.TryGetValue(d.Numint, out int p)
                && p == existente.Numint;
        }
    }

    private sealed class AplicarReglasScope
    {
        public QuataTia.DTOs.ComprobantesNoCon.AplicarReglasRequest request;
    }

    private sealed class RegIvaScope
    {
        public short regiva;
    }

    private sealed class ValidacionScope
    {
        public System.Collections.Generic.List<string> errores;
        public System.Collections.Generic.List<QuataTia.DTOs.ComprobantesNoCon.GrabarNoConErrorCampoDTO> campos;
        public QuataTia.DTOs.ComprobantesNoCon.GrabarNoConCabeceraDTO cab;

        /// <summary>
        /// Appends to both lists on every call, so errores[i] and campos[i] always describe the
        /// same error.
        /// </summary>
        internal void AgregarError(string mensaje, string campo, string tab)
        {
            errores.Add(mensaje);
            campos.Add(new QuataTia.DTOs.ComprobantesNoCon.GrabarNoConErrorCampoDTO
            {
                Campo = campo,
                Mensaje = mensaje,
                Tab = tab,
            });
        }
    }

    private sealed class CodigosUbicacionesScope
    {
        public System.Collections.Generic.List<string> codigos;
        public System.Collections.Generic.List<int> ubicaciones;
    }

    private sealed class NumintScope
    {
        public int numint;
    }

    /// <summary>
    /// State for rebuilding cart lines from a saved document: the rate it was saved with, its
    /// header, presentation data by article code and internal tax amount by row.
    /// </summary>
    private sealed class CarritoDetalleScope
    {
        public System.Collections.Generic.List<string> codigosDetalle;
        public decimal tasaGrabada;
        public SabioDbContext.MovnocontablesModel cabDb;
        public System.Collections.Generic.Dictionary<string, (string Codigo, short Unidad, decimal? Cantid)?>
            presentacionPorCodigo;
        public System.Collections.Generic.Dictionary<int, decimal> impintPorRenglon;

        /// <summary>
        /// A null value counts as 0. A rate of exactly 1 returns the value unrounded; any other
        /// rate divides by it and rounds away from zero. Example: 111 with rate 1.11 and dec 6
        /// gives 100.
        /// </summary>
        internal decimal ConvertirDesdeTasa(System.Nullable<decimal> v, int dec)
        {
            decimal x = v.GetValueOrDefault();
            return tasaGrabada == decimal.One
                ? x
                : System.Math.Round(x / tasaGrabada, dec, System.MidpointRounding.AwayFromZero);
        }

        internal QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO ALineaCarrito(
            SabioDbContext.DetmovnoconartModel d)
        {
            // Cantidad y costo son valores planos: no se divide la cantidad por Presen
            // ni el costo por Presen.
            decimal cant = d.Cantid.GetValueOrDefault();
            // Unit cost converted back from the saved rate at six decimals; discount, VAT and the
            // derived prices below all build on it.
            decimal costoBrutoUnit = ConvertirDesdeTasa(d.Preuni, 6);
            decimal descPct = d.Descue.GetValueOrDefault();
            decimal ivaPct = d.Iva.GetValueOrDefault();
            // Example: cost 100, discount 10 and VAT 21 give an applied price of 90; quantity 2
            // gives a subtotal of 2 × 90 × 1.21 = 217.8.
            decimal precioAplicado = costoBrutoUnit * (decimal.One - descPct / 100);
            decimal subtotalLinea = cant * precioAplicado * (decimal.One + ivaPct / 100);
            decimal presen = d.Presen.GetValueOrDefault();
            // Looks up with the trimmed code, and a null code becomes an empty key; a code with no
            // entry yields null, so unit and presentation units fall back to 0.
            var infoPresen = presentacionPorCodigo.GetValueOrDefault((d.Codart ?? string.Empty).Trim());

            // Date falls back from the row to the header and then to the current time; the origin
            // is kept only when Ctrcom is positive and differs from the row's own Numint; the
            // internal-tax percentage is reported only for rows present in impintPorRenglon.
            return new QuataTia.DTOs.ComprobantesNoCon.LineaCarritoConArticuloDTO
            {
                Cantidad = cant,
                Presen = presen,
                UnidadesPorBulto = QuataTia.Calculators.PresentacionLineaCalculo
                    .UnidadesPorBultoGrabado(cant, presen),
                NoImprime = d.Noimpr.GetValueOrDefault() != 0,
                Subtotal = subtotalLinea,
                Fecha = d.Fecent ?? cabDb.Fecha ?? DateTime.Now,
                NumintRenglon = d.Numint,
                NumintOrigen = d.Ctrcom > 0 && d.Ctrcom != d.Numint ? d.Ctrcom : 0,
                Articulo = new QuataTia.DTOs.ComprobantesNoCon.LineaArticuloDTO
                {
                    CodigoArticulo = d.Codart,
                    Descripcion = d.Descri ?? string.Empty,
                    Unidad = infoPresen?.Unidad ?? 0,
                    UnidadesPresentacion = infoPresen?.Cantid ?? 0,
                    PrecioUnitario = costoBrutoUnit,
                    PrecioFinal = costoBrutoUnit * (decimal.One + ivaPct / 100),
                    Descuento = descPct,
                    PorcentajeIVA = ivaPct,
                    StringDescuentos = d.Strdes ?? string.Empty,
                    CostoReposicion = d.Cosrep.GetValueOrDefault(),
                    PorcentajeImpInt = impintPorRenglon.ContainsKey(d.Numint)
                        ? d.Impint.GetValueOrDefault()
                        : decimal.Zero,
                    MontoImpInt = ConvertirDesdeTasa(impintPorRenglon.GetValueOrDefault(d.Numint), 4),
                    MontoNeto = precioAplicado,
                    MontoDtoLinea = costoBrutoUnit - precioAplicado,
                    ImpIvaUnitario = precioAplicado * ivaPct / 100,
                    TotIvaUnitario = precioAplicado * (1 + ivaPct / 100)
                }
            };
        }
    }

    private sealed class CuentaScope
    {
        public int cuentaId;
    }

    private sealed class FilaImputacionScope
    {
        /// <summary>
        /// One imputation row held as a sixteen-element tuple; its elements are used by position.
        /// </summary>
        public (string, string, string, System.Nullable<int>, System.Nullable<int>, short, string, string,
            string, string, string, short, decimal, System.Nullable<bool>, string, System.Nullable<bool>) row;
    }

    private sealed class OrigenesScope
    {
        public System.Collections.Generic.List<int> origenes;
        public System.Collections.Generic.Dictionary<int, decimal> deOrigen;

        /// <summary>
        /// A line has no origin when Ctrcom is zero or negative, or when deOrigen has no entry for
        /// it.
        /// </summary>
        internal bool NoTieneOrigen(QuataTia.DTOs.ComprobantesNoCon.GrabarNoConLineaDTO l)
        {
            return l.Ctrcom <= 0 || !deOrigen.ContainsKey(l.Ctrcom);
        }
    }

    private sealed class CodigosScope
    {
        public System.Collections.Generic.List<string> codigos;
        public System.Collections.Generic.Dictionary<string, string> porCodigo;
        public QuataTia.DTOs.ComprobantesNoCon.GrabarNoConCabeceraDTO cab;
        public System.Collections.Generic.List<int> origenes;

        /// <summary>
        /// A code is missing when porCodigo has no key for it.
        /// </summary>
        internal bool FaltaCodigo(string c)
        {
            return !porCodigo.ContainsKey(c);
        }
    }

    private sealed class ReversionScope
    {
        public int numtra;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private partial struct AplicarReglasStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
    {
        /// <summary>
        /// Current resume point of the asynchronous operation; the fields below keep its values
        /// alive between awaits.
        /// </summary>
        public int state;
        /// <summary>
        /// Builder that completes the operation with an AplicarReglasResponse.
        /// </summary>
        public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<QuataTia.DTOs.ComprobantesNoCon.AplicarReglasResponse> builder;
        public QuataTia.DTOs.ComprobantesNoCon.AplicarReglasRequest request;
        public ComprobantesNoContablesService service;
        private ComprobantesNoContablesService.AplicarReglasScope reglasScope;
        private ComprobantesNoContablesService.RegIvaScope regIvaScope;
        private QuataTia.DTOs.ComprobantesNoCon.AplicarReglasResponse resp;
        private string codigo;
        private QuataTia.DTOs.Configuration.ComprobanteNoContableConfigDTO config;
        private SabioDbContext.SabioDbContext dbContext;
        private System.Collections.Generic.List<QuataTia.DTOs.ComprobantesNoCon.ReglaLineaDTO> reglas31;
        private QuataTia.Calculators.NoConCalculoOptions opciones;
        private System.Collections.Generic.Dictionary<string, bool> banderas;
        /// <summary>
        /// One awaiter field per awaited result type: configuration, VAT regime, a nullable flag, a
        /// data tuple and an article calculation.
        /// </summary>
        private System.Runtime.CompilerServices.TaskAwaiter<QuataTia.DTOs.Configuration.ComprobanteNoContableConfigDTO> configAwaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<short> regIvaAwaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<System.Nullable<bool>> flagAwaiter;
        private System.Runtime.CompilerServices.TaskAwaiter<(int, short, short)> datosAwaiter;
        /// <summary>
        /// Enumerators kept as fields so iteration over errors and rules resumes where it stopped
        /// after an await.
        /// </summary>
        private System.Collections.Generic.IEnumerator<string> erroresEnumerator;
        private string error;
        private System.Collections.Generic.List<QuataTia.DTOs.ComprobantesNoCon.ReglaLineaDTO>.Enumerator reglasEnumerator;
        private QuataTia.DTOs.ComprobantesNoCon.ReglaLineaDTO regla;
        private QuataTia.DTOs.ComprobantesNoCon.LineaArticuloDTO articulo;
        private System.Runtime.CompilerServices.TaskAwaiter<QuataTia.DTOs.ComprobantesNoCon.CalcularArticuloResponse> calcularAwaiter;
    }
}
