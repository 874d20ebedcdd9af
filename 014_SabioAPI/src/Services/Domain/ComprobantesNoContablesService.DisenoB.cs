// Otro diseño de piezas de ComprobantesNoContablesService.PedidosBasePrecio.cs, fuera del build (ver SabioAPI.csproj).
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;
using System.Data;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
{
  /// <summary>
  /// Returns null when the session has no company, when parameter NOCONTABLES is missing or its
  /// Texto1 is false, when the account has no open cart, or on any exception, which is logged.
  /// Otherwise it fills the cart total, the account's client data, the latest pending delivery and
  /// the amount still to invoice.
  /// </summary>
  public async Task<ComprobanteNoContableEnCarritoDTO?> GetCarritoActivoAsync(int ctacte)
  {
    try
    {
      HttpContext? context = _contextAccessor.HttpContext;
      string? aliasEmpresa = context?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
      if (string.IsNullOrEmpty(aliasEmpresa))
      {
        MyLogger.logger.Error("No se pudo obtener el alias del usuario en GetCarritoActivoAsync");
        return null;
      }

      // DB #1: config + carrito + cliente (usa el _context scoped ya inyectado y track)
      Task<Dictionary<string, ParametrosModel>> paramsTask = _sistemaConfigService.GetParametrosAsync(aliasEmpresa);

      // The open cart is the first Comprobantes row with Tipotk "N0", this account and Cprstk 0.
      ComprobantesModel? carrito = await _context.Comprobantes
        .FirstOrDefaultAsync(c => c.Tipotk == "N0" && c.Ctacte == ctacte && c.Cprstk == 0);
      CtacteModel? cliente = await _context.Ctacte
        .FirstOrDefaultAsync(x => x.Ctacte == ctacte);

      Dictionary<string, ParametrosModel> parametros = await paramsTask;

      // The switch is checked after the queries, so with NOCONTABLES off the result is null even
      // if a cart exists.
      if (!parametros.TryGetValue("NOCONTABLES", out ParametrosModel? pnc) || !Convert.ToBoolean(pnc.Texto1))
        return null;

      // Texto2 of the same parameter holds the order state that the last-order search below leaves
      // out.
      short estadoPorVencer = Convert.ToInt16(pnc.Texto2);

      if (carrito is null)
        return null;

      ComprobanteNoContableEnCarritoDTO resultado = new()
      {
        Tipo = carrito.Tipotk,
        NumeroInt = carrito.Compro,
        TotalEnCarrito = carrito.Total
      };

      if (cliente is not null)
      {
        resultado.NombreDeCtaCte = cliente.Nombre;
        resultado.Cd12Cliente = cliente.Cd12;
        resultado.CodigoPais = cliente.Pais;
      }

      DateOnly hoy = Functions.AHoraEnCentral().ToDateOnly();
      // Latest order by Autonumerico that is not cancelled, has a state other than
      // estadoPorVencer, and has a delivery date of today or later.
      MovnocontablesModel? ultimoPedido = await _context.Movnocontables
      .Where(ped => ped.Ctacte == ctacte && ped.Fecanu == null)
      .Where(ped => ped.Estado != null && ped.Estado != estadoPorVencer)
      .Where(ped => ped.Fechaent != null && ped.Fechaent >= hoy)
      .OrderByDescending(ped => ped.Autonumerico)
      .FirstOrDefaultAsync();

      if (ultimoPedido is not null)
      {

        resultado.UltimoNoCon = new UltimoEntregaNoConDTO
        {
          Entrega = ultimoPedido.Autonumerico.ToString(),
          Fecha = ultimoPedido.Fecha ?? default(DateTime),
          DescripEstado = ultimoPedido.Obs?.Trim() ?? ""
        };
      }
      // The pending amount is copied only when positive, so zero or a negative total leaves the
      // DTO's own default.
      decimal totalPendienteDeFacturar = await ObtenerPedidosPendientesDeFacturarAsync(ctacte);
      if (totalPendienteDeFacturar > 0)
      {
        resultado.TotalPendienteDeFacturar = totalPendienteDeFacturar;
      }

      return resultado;
    }
    catch (Exception e)
    {
      MyLogger.logger.Error(e, "Error en GetCarritoActivoAsync");
      return null;
    }
  }

  #region ConsultarCantidadDisponible
  /// <summary>
  /// Returns null unless PEDIDOSWMS has Boole1 true. A prepaid request (prepag 1) also needs pickup
  /// not 0 and Boole2 true: prepag 1, pickup 1, Boole2 true goes on, while prepag 1 with pickup 0
  /// stops. Any failure is logged and gives null.
  /// </summary>
  public async Task<decimal?> ConsultarCantidadDisponible(int ctacte, string codArt, short prepag, short pickup, string codLista, int codVen, string? version)
  {
    try
    {
      HttpContext? context = _contextAccessor.HttpContext;
      string? aliasEmpresa = context?.User?.Claims?.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
      if (string.IsNullOrEmpty(aliasEmpresa))
      {
        MyLogger.logger.Error("No se pudo obtener el alias del usuario en ConsultarCantidadDisponible");
        return null;
      }

      Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(aliasEmpresa);

      if (parametros.TryGetValue("PEDIDOSWMS", out ParametrosModel? ppw) && ppw.Boole1 == true)
      {
        if (prepag == 1 && (pickup == 0 || ppw.Boole2 == false))
          return null;
      }
      else
      {
        return null;
      }

      // Single quotes are doubled so each value stays inside its quoted argument in the exec text.
      string codArtSeguro = codArt.Trim().Replace("'", "''");
      string codListaSeguro = codLista.Trim().Replace("'", "''");
      DataSet ds = _connSql.Consulta($"exec sp_atencion_dispo '{codArtSeguro}',1,1,'{codListaSeguro}',{codVen},{ctacte},''");

      // Exactly one result row is expected; zero or several rows give null.
      if (ds.Tables[0].Rows.Count != 1)
        return null;

      DataRow dr = ds.Tables[0].Rows[0];
      // Version "19" or higher reads column Vent1, while "18", blank or null reads Disponible. A
      // non-numeric version throws and ends in the catch as null.
      return !string.IsNullOrWhiteSpace(version) && Convert.ToInt16(version) >= 19
          ? Convert.ToDecimal(dr["Vent1"])
          : Convert.ToDecimal(dr["Disponible"]);
    }
    catch (Exception e)
    {
      MyLogger.logger.Error(e, "Error en ConsultarCantidadDisponible");
      return null;
    }
  }
  #endregion

  #region ObtenerLineaCarritoConArticulo
  /// <summary>
  /// Reads the first line of the document by Renglon from the db passed in, not from the injected
  /// context.
  /// </summary>
  public async Task<LineaCarritoConArticuloDTO?> ObtenerLineaCarritoConArticulo(int Compro, EntregaCarritoDTO entrega, SabioDbContext.SabioDbContext db)
  {
    try
    {
      LineaArticuloDTO? primerRenglon = await db.Movcomprores
          .AsNoTracking()
          .Where(mrs => mrs.Codigo == Compro)
          .OrderBy(mrs => mrs.Renglon)
          .Select(mrs => new LineaArticuloDTO
          {
            Codart = mrs.Codart.Trim(),
            Precio = mrs.Precio,
            Impint = mrs.Impint
          })
          .FirstOrDefaultAsync();

      if (primerRenglon is null)
      {
        MyLogger.logger.Warn($"No se encontró renglón en Movcomprores para Compro={Compro}");
        return null;
      }
      // With a null version the Disponible column is used, and a null availability becomes 0.
      decimal cantidadDispo = await ConsultarCantidadDisponible(entrega.Ctacte, primerRenglon.Codart, entrega.Prepag, entrega.Pickup, entrega.CodLista, entrega.Codven, null) ?? default;
      return new LineaCarritoConArticuloDTO
      {
        Codart = primerRenglon.Codart,
        Precio = primerRenglon.Precio,
        Impint = primerRenglon.Impint,
        Dstlin = entrega.Dstlin,
        Cantidad = entrega.Cantidad,
        CantidadDispo = cantidadDispo
      };
    }
    catch (Exception e)
    {
      MyLogger.logger.Error(e, $"Error en ObtenerLineaCarritoConArticulo para Compro={Compro}");
      return null;
    }
  }
  #endregion
}
