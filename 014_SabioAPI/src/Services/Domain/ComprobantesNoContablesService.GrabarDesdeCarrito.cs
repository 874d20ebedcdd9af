/*
 * Saves a non-accounting voucher from a customer's cart. The company alias and user identity come
 * from the request's claims. The cart is recalculated through
 * ObtenerComprobanteNoContableEnCarritoAsync, a freight line and a credit-limit check are added
 * when delivery has a cost, and the person responsible is resolved from the user type. Saving runs
 * inside EF's execution strategy. There, GrabarNoConCoreAsync turns the recalculated header and
 * lines into a GrabarNoConRequest, saves it through GrabarNoConAsync and can then remove the saved
 * articles from the cart. Every failure path returns number 0 with a user-facing message, and
 * success returns the saved internal number with an empty error.
 */
using System.Security.Claims;
using System.Text.Json;
using Serilog;
using Comunes;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.Configuration;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Options;
using static SabioAPI.Services.Comprobantes.ComposicionComprobantesHelper;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SabioAPI.Helpers;
using SabioAPI.Services.Comprobantes;
using QuataTia.DTOs.DTOModels;
using Microsoft.Extensions.Caching.Memory;

namespace SabioAPI.Services.Domain
{
  public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
  {
    /// <summary>
    /// Returns (internal number, "") on success or (0, message) on any failure. Nothing is saved
    /// before the freight and credit checks pass.
    /// </summary>
    public async Task<(int nroComprobante, string error)> GrabarComprobanteNoContableDesdeCarritoAsync(string codigoComprobante, int nroCuenta, string obsolmedornes, string? titula, bool limpiarCarrito, EntregaCarritoDTO? entrega, bool retiraXMostrador)
    {
      // el alias sale de los claims del token del usuario
      string? alias = this._contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
      // Without an alias there is no company database to open, so the method stops before reading
      // configuration.
      if (string.IsNullOrEmpty(alias))
      {
        MyLogger.logger.Error("GrabarComprobanteNoContableDesdeCarritoAsync: alias vacío para cuenta {NroCuenta}", nroCuenta);
        return (0, "No se pudo identificar la empresa. Por favor, inicie sesión nuevamente.");
      }

      // The null-forgiving operator holds here because a non-empty alias could only have been read
      // from this same HttpContext.
      IEnumerable<Claim> claims = this._contextAccessor.HttpContext!.User.Claims;
      int userId = 0;
      // A missing or non-numeric claim leaves userId and tipoUsuario at 0, which later routes to
      // the tipoUsuario 0 branch.
      int.TryParse(claims.FirstOrDefault(c => c.Type == "UserId")?.Value, out userId);
      int tipoUsuario = 0;
      int.TryParse(claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out tipoUsuario);

      // la config se usa en el renglón del flete y en el control de crédito
      ComprobanteNoContableConfigDTO config = await this._sistemaConfigService.GetConfigComprobanteNoContableAsync(alias, codigoComprobante);
      Dictionary<string, ParametrosModel> parametros = await this._sistemaConfigService.GetParametrosAsync(alias);
      bool poliPreciActiva = PoliticaPreciosDtosHelper.EstaActiva(parametros);

      // The cart is priced again here rather than trusting earlier totals, so the saved amounts
      // match current prices and parameters.
      ComprobanteNoContableEnCarritoDTO carritoResult = await this.ObtenerComprobanteNoContableEnCarritoAsync(codigoComprobante, nroCuenta, false);
      // An empty cart is treated as an error even when the calculation succeeded. The
      // calculation's own error title is preferred when there is one.
      if (!carritoResult.Success || carritoResult.Cabecera == null || carritoResult.LineasArticulos.Count == 0)
      {
        MyLogger.logger.Error("GrabarComprobanteNoContableDesdeCarritoAsync: carrito vacío o error de cálculo para cuenta {NroCuenta}, comprobante {Compro}", nroCuenta, codigoComprobante);
        return (0, carritoResult.Error?.ErrorTitle ?? "El carrito está vacío o hubo un error al calcular el pedido.");
      }

      CabeceraComprobanteNoContableDTO cab = carritoResult.Cabecera;
      // The context is per company alias and lives until the execution strategy finishes, because
      // the core save and cart cleanup use it.
      using (SabioDbContext.SabioDbContext db = this._sabioDbContextFactory.CreateDbContext(alias))
      {
        // el flete se evalúa sobre el total del carrito. Si hay flete se agrega como un renglón más y se recalcula la cabecera.
        decimal flete = entrega?.FleteDe(cab.Total, retiraXMostrador) ?? decimal.Zero;
        // This is checked before any line is added: if freight applies but its article is not
        // configured, the order is rejected rather than saved without the charge.
        if (entrega?.FaltaArticuloFlete(cab.Total, retiraXMostrador) == true)
        {
          MyLogger.logger.Warning("GrabarComprobanteNoContableDesdeCarritoAsync: el pedido de la cuenta {NroCuenta} lleva flete y el parámetro ArticuloFlete no tiene un artículo que exista", nroCuenta);
          return (0, "Este pedido lleva servicio de entrega y la tienda no tiene configurado su artículo, así que no se puede grabar. Podés retirarlo por mostrador o avisarle a la empresa.");
        }

        if (flete > decimal.Zero)
        {
          // The first cart line's article is passed along when building the freight line. Index 0
          // exists because empty carts were rejected above.
          carritoResult.LineasArticulos.Add(await this.ConstruirRenglonFleteServicioTelefonoAsync(db, entrega!, carritoResult.LineasArticulos[0].Articulo));
          // Header totals are recomputed so cab.Total includes the freight before the credit check
          // and the save.
          TotalizarCarrito(cab, carritoResult.LineasArticulos);

          // el límite de crédito se valida con el total que se va a grabar: con flete, eso puede reventarlo aunque el carrito no
          if (((ComprobanteConfigDTO)config).ControlaLimiteCreditoCtaCte && await this.LimiteCuentaSuperadoAsync(nroCuenta, cab.LimiteCta ?? decimal.Zero, ((ComprobanteConfigDTO)config).Tipo, cab.Total))
            return (0, $"Con el servicio de entrega, el pedido supera el límite de crédito de {cab.LimiteCta:N2}. Podés retirarlo por mostrador o sacar algún artículo.");
        }

        // Type 0 uses the user id directly. Types 1 and 3 take Permiso from Cuentas, and type 2
        // takes it from Vendedores. Any other type, or a missing row, leaves respon at 0.
        short respon = 0;
        if (tipoUsuario == 0)
          respon = (short)userId;
        else if (tipoUsuario == 1)
          respon = await db.Cuentas.AsNoTracking().Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync();
        else if (tipoUsuario == 2)
          respon = await db.Vendedores.AsNoTracking().Where(v => v.Numero == (short)userId).Select(v => v.Permiso).FirstOrDefaultAsync();
        else if (tipoUsuario == 3)
          respon = await db.Cuentas.AsNoTracking().Where(c => c.Numint == userId).Select(c => c.Permiso).FirstOrDefaultAsync();

        // la grabación corre dentro de la estrategia de reintentos de EF
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();

        // The strategy may run the lambda again on transient failures. Because request is passed
        // as null, each attempt builds it again from cab.
        return await strategy.ExecuteAsync(async () =>
        {
          // Stage 1 becomes the header Estado. Lines come from the recalculated cart because
          // lineDTOs is null.
          return await this.GrabarNoConCoreAsync(
              db: db,
              grabarDirecto: true,
              alias: alias,
              request: null,
              cuentaId: nroCuenta,
              configParam: config,
              responsable: respon,
              sesionId: "",
              userId: userId,
              lineDTOs: null,
              lineDTOsConImpuestos: carritoResult.LineasArticulos,
              cab: cab,
              etapa: (short)1,
              linesToDelete: new List<GrabarNoConLineaDTO>(),
              LineasISalida: null,
              limpiarCarrito: limpiarCarrito,
              obsolmedornes: obsolmedornes,
              titula: titula,
              forzarActPrecios: false
          );
        });
      }
    }

    /// <summary>
    /// Graba el comprobante armado desde el carrito: la cabecera y las líneas calculadas pasan a un
    /// GrabarNoConRequest que graba GrabarNoConAsync; con limpiarCarrito, lo grabado sale del carrito de la cuenta.
    /// Devuelve (número interno grabado, error).
    /// </summary>
    private async Task<(int nroComprobante, string error)> GrabarNoConCoreAsync(
        SabioDbContext.SabioDbContext db, bool grabarDirecto, string alias, GrabarNoConRequest request, int cuentaId,
        ComprobanteNoContableConfigDTO configParam, short responsable, string sesionId, int userId,
        List<GrabarNoConLineaDTO> lineDTOs, List<LineaCarritoConArticuloDTO> lineDTOsConImpuestos, CabeceraComprobanteNoContableDTO cab,
        short etapa, List<GrabarNoConLineaDTO> linesToDelete, List<GrabarNoConLineaDTO> LineasISalida, bool limpiarCarrito,
        string obsolmedornes, string titula, bool forzarActPrecios)
    {
      // A request is built only when the caller passed none. Non-blank observations and titula
      // replace the cart header values; for example, an obsolmedornes of "   " keeps cab.Observ.
      request ??= new GrabarNoConRequest
      {
        CodigoComprobante = cab.Compro,
        Cabecera = new GrabarNoConCabeceraDTO
        {
          Ctacte = cuentaId, Fecha = cab.Fecha, Fecven = cab.Fecven, Moneda = cab.Moneda, Tasa = cab.Tasa, Lispre = cab.Lispre,
          Vended = cab.Vended, Estado = etapa, Deposi = cab.Deposi, Observ = string.IsNullOrWhiteSpace(obsolmedornes) ? cab.Observ : obsolmedornes,
          Titula = string.IsNullOrWhiteSpace(titula) ? cab.Titula : titula, Atenci = cab.Atenci, Neto1 = cab.Neto1, Neto2 = cab.Neto2,
          Nograb = cab.Nograb, Iva1 = cab.Iva1, Iva2 = cab.Iva2, Alicu1 = cab.Alicu1, Alicu2 = cab.Alicu2, Descue = cab.Descue,
          Impint = cab.Impint, Pordes = cab.Pordes, Strdes = cab.Strdes, Cencos = cab.Cencos, Total = cab.Total, DomicilioCuenta = cab.DomicilioCuenta,
          Transporte = cab.Transporte, Chofer = cab.Chofer, Vehiculo = cab.Vehiculo, Obra = cab.Obra
        },
        Lineas = lineDTOs ?? lineDTOsConImpuestos.Select((l, i) => new GrabarNoConLineaDTO
        {
          Orden = (short)(i + 1), Codart = l.CodArt, Descri = l.Descripcion, Cantid = l.Cantidad, Preuni = l.Articulo.PrecioUnitario,
          Iva = l.Articulo.PorcentajeIVA, Descue = l.Articulo.Descuento, Strdes = l.Articulo.StringDescuentos, Cosrep = l.Articulo.CostoReposicion,
          Impint = l.Articulo.MontoImpInt, Lispre = l.Articulo.ListaPreciosUsada, Ubicar = l.Articulo.Ubicacion, Presen = l.Presen == 0m ? 1m : l.Presen,
          NoImprime = l.NoImprime, Peso = l.Articulo.Peso, BonificacionMaxima = l.Articulo.BonificacionMaxima
        }).ToList()
      };

      // Only a successful save lets the cart cleanup below run. A failed save leaves the cart
      // untouched.
      GrabarNoConResponse grabado = await GrabarNoConAsync(request, grabarDirecto);
      // If Error is null, the validation messages are joined with spaces. If both are null, the
      // message is empty.
      if (!grabado.Success)
        return (0, grabado.Error ?? string.Join(" ", grabado.ErroresValidacion ?? new List<string>()));

      if (limpiarCarrito)
      {
        // Codes are trimmed before matching. Every cart row of this customer with one of those
        // codes is deleted, whatever its quantity.
        var codigos = request.Lineas.Select(l => l.Codart.Trim()).ToList();
        db.Carrito.RemoveRange(await db.Carrito.Where(c => c.Cliente == cuentaId && codigos.Contains(c.Codart)).ToListAsync());
        // Cart removal is committed separately, after the voucher save has already reported
        // success.
        await db.SaveChangesAsync();
      }
      // The voucher's internal number, Numint, is returned, not a printed voucher number.
      return (grabado.Numint, string.Empty);
    }
  }
}
