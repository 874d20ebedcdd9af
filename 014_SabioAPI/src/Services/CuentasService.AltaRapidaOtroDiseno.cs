  /*
   * Registers an account from a quick-create request and returns the saved account's detail.
   * AltaRapidaAsync first normalizes and validates the request, then resolves and
   * permission-checks the account type. It saves a full account DTO while a temporary scope flag
   * is set. ArmarDetalleAltaRapidaAsync then rereads the saved account by CUIT to build the detail
   * returned in the response. Failures go back in the same response object.
   */
  using Comunes;
  using Microsoft.EntityFrameworkCore;
  using Microsoft.AspNetCore.Http;
  using SabioAPI.Interfaces;
  using SabioAPI.Services.Afip;
  using SabioAPI.Services.Domain;
  using QuataTia.DTOs;
  using QuataTia.DTOs.Cuentas;
  using QuataTia.DTOs.Cuentas.ABM;
  using QuataTia.DTOs.DTOModels;
  using QuataTia.Tools;
  using SabioDbContext;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;

  namespace SabioAPI.Services;

  // Otro diseño del alta rápida (movido de CuentasService.PadronIibb.cs, fuera de la compilación): el alta rápida
  // pública y más completa es la de CuentasService.AltaRapida.cs; este par graba por AgregarCuentaABMAsync y relee
  // la cuenta por ObtenerCuentasListAsync, nombres que ningún archivo tiene.
  public partial class CuentasService
  {
      /// <summary>
      /// Returns the response object it was handed, filled in. Validation and permission failures
      /// go through Rechazo before anything is saved. Any exception thrown after validation is
      /// logged and turned into a generic error.
      /// </summary>
      private async Task<QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaResponseDTO> AltaRapidaAsync(string aliasEmpresa,
          QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaRequestDTO r,
          QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaResponseDTO response)
      {
          var nombre = UnCaracter(r.NOMBRE);
          // A REGIVA or IDENTI of zero or below falls back to 1.
          short regiva = r.REGIVA > 0 ? r.REGIVA : (short)1;
          short identi = r.IDENTI > 0 ? r.IDENTI : (short)1;
          string cuit = CuitHelper.SoloDigitos(r.CUIT ?? "");

          // Both length checks use the CUIT after CuitHelper.SoloDigitos. With IDENTI 2 it needs
          // exactly 11 characters. With IDENTI 3, 7 characters are rejected and 8 or 9 pass.
          if (identi == 2 && cuit.Length != 11)
              return Rechazo(response, "Con CUIT en Identificación el número tiene que tener 11 dígitos.");
          if (identi == 3 && (cuit.Length < 8 || cuit.Length > 9))
              return Rechazo(response, "Con DNI en Identificación el número tiene que tener 8 o 9 dígitos.");

          // Only an 11-character CUIT changes these. An 8-digit DNI keeps idDoc 99 and
          // idTipoPersona null.
          int idDoc = 99; // Consumidor Final
          int? idTipoPersona = null;
          if (cuit.Length == 11)
          {
              var docGen = CuitHelper.DocumentoDelCuit(cuit);
              idDoc = docGen.IdDoc;
              idTipoPersona = CuitHelper.TipoPersonaIdDelCuit(cuit);
          }

          try
          {
              using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa);
              var responsable = _sistemaConfigService.GetConfigData(aliasEmpresa).ResponsableEmpresa;

              // La cuenta queda en el tipo configurado para el menú de alta rápida.
              decimal? menuCodigo = await SAdmRCodigoValorRNService.ObtenerValorPorCodigoAsync(db, SAdmRCodigoValorRNService.CodigoMenuAltaRapidaDesdeRuptura, responsable);
              // A configured value is used only when it is present and positive; otherwise the
              // type is 190. Null or 0 gives 190, and 12.7 gives 12 because the decimal cast
              // truncates.
              int tipo = menuCodigo.HasValue && menuCodigo.Value > 0 ? (int)menuCodigo.Value : 190;
              // The permission check uses the resolved type and runs before any write.
              if (!await PuedeDarDeAltaAsync(db, aliasEmpresa, (short)tipo))
                  return Rechazo(response, "No tenés permiso para dar de alta cuentas en esa opción de menú.");

              var alcance = "AXL_00015";
              // The call with true returns whether the finally block must later call it with
              // false. Wrapping the save and reread in try/finally makes that second call happen
              // even when they throw.
              bool olvidarAlcance = _alcanceCuentaService.OlvidarPorNameLiveAlcanceTemporal(alcance, true);
              try
              {
                  // NUMDOCWEB and NOMBRE both receive the normalized name. A contact person is
                  // added only when NOMAPEPER is not blank, and its email prefers EMAIL over
                  // EMAILPER.
                  CuentaABMResponseDTO guardadoResponse = await AgregarCuentaABMAsync(new CuentaABMDetalleDTO
                  {
                      IDDOC = idDoc,
                      TIPO = tipo,
                      REGIVA = regiva,
                      IDENTI = identi,
                      CUIT = cuit,
                      NUMDOCWEB = nombre,
                      IDTIPOPERSONA = idTipoPersona,
                      RAZESO = r.RAZESO,
                      NOMBRE = nombre,
                      EMAIL = r.EMAIL,
                      CUENTA_LEGACY_CREATE = true
                      ,
                      Personas = !string.IsNullOrWhiteSpace(r.NOMAPEPER) ? new()
                      {
                          new CuentaABMPersonItemDTO { NOMAPE = r.NOMAPEPER, TIPREF = r.TIPREFPER,
                              TELEFO = r.TELEPER, EMAIL = r.EMAIL ?? r.EMAILPER, PRINCI = 1 }
                      } : null,
                      Domicilios = new()
                      {
                          new CuentaABMDomicilioItemDTO
                          {
                              // CODPRO defaults to 1, a blank METROS becomes "", TIPO2 of zero or
                              // below becomes 0 and a null AFIP_IdProvincia becomes 0.
                              CODPRO = r.CODPRO > 0 ? r.CODPRO : (short)1,
                              CIUDAD = UnCaracter(r.CIUDAD),
                              CODPOS = UnCaracter(r.CODPOS),
                              CALLE = UnCaracter(r.CALLE),
                              NUMERO = UnCaracter(r.NUMERO),
                              PISODTO = UnCaracter(r.PISODTO),
                              OBSERV = UnCaracter(r.OBSERV),
                              METROS = string.IsNullOrWhiteSpace(r.METROS) ? "" : UnCaracter(r.METROS),
                              TIPO2 = (byte)(r.TIPO2 > 0 ? r.TIPO2 : 0),
                              PRINCI = r.PRINCI,
                              MOSFAF = 1,
                              MOSFAJ = 1,
                              AFIP_IdProvincia = (short)(r.AFIP_IdProvincia ?? 0)
                          }
                      }
                  });
                  // A null save response counts as a failure. Its own error is kept when present,
                  // otherwise a generic one is used.
                  if (guardadoResponse?.Success != true)
                  {
                      response.Success = false;
                      response.Error = guardadoResponse?.Error ?? CreateGenericError("No se pudo dar de alta la cuenta.");
                      return response;
                  }
                  
                  // If the reread finds nothing, Cuenta is left null.
                  response.Cuenta = await ArmarDetalleAltaRapidaAsync(db, aliasEmpresa, r, nombre, regiva, identi, cuit);
                  return response;
              }
              finally
              {
                  if (olvidarAlcance)
                  {
                      _alcanceCuentaService.OlvidarPorNameLiveAlcanceTemporal(alcance, false);
                  }
              }
          }
          catch (Exception ex)
          {
              // This also catches failures from creating the context or reading configuration, and
              // the exception is attached to the generic error.
              MyLogger.logger.Error(ex, "Error en AltaRapidaAsync");
              response.Success = false;
              response.Error = CreateGenericError("No se pudo dar de alta la cuenta.", ex);
              return response;
          }
      }

      /// <summary>
      /// Rereads with a forced refresh, filtered by the CUIT, and builds the detail from the first
      /// match. It returns null when the list is null or empty.
      /// </summary>
      private async Task<CuentaABMDetalleDTO> ArmarDetalleAltaRapidaAsync(SabioDbContext.SabioDbContext db,
          string alias, QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaRequestDTO r,
          string nombre, short regiva, short identi, string cuit)
      {
          // Se vuelve a leer la cuenta recién guardada.
          var lista = await ObtenerCuentasListAsync(alias,
              new ObtenerCuentasRequestDTO { IdCuenta = 0, Numero = -1, ForzarRefresco = true, CuitDocForzar = cuit });
          var tipo = lista?.FirstOrDefault();
          // Uses the same document rule as the save: an 11-character CUIT gives its document,
          // anything else 99.
          int idDoc = cuit?.Length == 11 ? CuitHelper.DocumentoDelCuit(cuit).IdDoc : 99;
          // Numero comes from the match's CODTIPONUMSERWEB, and RAZESO is trimmed here although it
          // was saved untrimmed.
          return tipo == null ? null : new CuentaABMDetalleDTO { IDDOC = idDoc, TIPO = tipo.TIPO, Numero = tipo.CODTIPONUMSERWEB, REGIVA = regiva, IDENTI = identi, CUIT = cuit, NUMDOCWEB = nombre, RAZESO = r.RAZESO?.Trim(), NOMBRE = nombre };
      }

  }
