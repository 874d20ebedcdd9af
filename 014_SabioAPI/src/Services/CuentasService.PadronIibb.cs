  /*
   * Maintains account data: it deletes an account's address, saves or deletes IIBB padron rows
   * keyed by jurisdiction, CUIT and start-of-validity day, and supplies helpers for creating
   * accounts (use-case parameter parsing, number assignment, permission and CUIT checks,
   * candidate-CUIL lookup and cache invalidation). Each public operation first resolves the
   * company alias from the JWT and opens a db context for that company. It then changes rows,
   * saves, and only afterwards writes a child log entry for the account. Errors are logged and
   * returned as error responses instead of being thrown. The services injected in the constructor
   * are the only state the methods share.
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

  public partial class CuentasService : ServiceErrorBase, ICuentasService
  {
      /// <summary>
      /// Stores the injected services in the partial class's fields, which every method in this
      /// file reads through.
      /// </summary>
      public CuentasService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory,
          ICuentasCorrientesService cuentasCorrientesService, ICacheService cacheService,
          ISistemaConfigService sistemaConfigService, IUseCaseEventLogService useCaseEventLogService,
          IPkSequenceService pkSequenceService, IAfipConstanciaService afipConstanciaService,
          IAlcanceCuentaService alcanceCuenta, IVersionesService versiones)
      {
          _alcanceCuentaService = alcanceCuenta;
          _contextAccessor = httpContextAccessor;
          _sabioDbContextFactory = sabioDbContextFactory;
          _cuentasCorrientesService = cuentasCorrientesService;
          _cacheService = cacheService;
          _sistemaConfigService = sistemaConfigService;
          _useCaseEventLogService = useCaseEventLogService;
          _pkSequenceService = pkSequenceService;
          _afipConstanciaService = afipConstanciaService;
          _versiones = versiones;
      }

      public async Task<CuentaABMResponseDTO> EliminarDomicilioCuentaABMAsync(int numInt, int numeroDomicilio)
      {
          var response = new CuentaABMResponseDTO();
          // Without a company alias no per-company context can be built, so the call stops here
          // with an unauthorized error.
          string aliasEmpresa = TryGetAliasFromJwt();
          if (string.IsNullOrEmpty(aliasEmpresa))
          {
              response.Success = false;
              response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
              return response;
          }

          try
          {
              using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa);
              var dom = await db.Domicilios.FirstOrDefaultAsync(d => d.Numero == numeroDomicilio && d.Cuenta == numInt);
              if (dom == null)
              {
                  response.Success = false;
                  response.Error = CreateNotFoundError("No se encontró el domicilio.");
                  return response;
              }

              // The address text is copied before Remove, so the log message can still name the
              // deleted address.
              string domTxt = dom.Domici;
              db.Domicilios.Remove(dom);
              await db.SaveChangesAsync();
              // The log is written after SaveChangesAsync, so it is only recorded when the delete
              // reached the database. A null CUIT is passed because only the account number
              // identifies the owner here.
              await RegistrarLogHijoCuentaAsync(db, numInt, null,
                  $"Se eliminó el domicilio {domTxt} de la cuenta {numInt}.");

              response.Mensaje = "Domicilio eliminado.";
              return response;
          }
          catch (Exception ex)
          {
              MyLogger.logger.Error(ex, "Error en EliminarDomicilioCuentaABMAsync");
              response.Success = false;
              response.Error = CreateGenericError("No se pudo eliminar el domicilio.", ex);
              CompletarMensajeRespuesta(response);
              return response;
          }
      }

      public async Task<CuentaABMResponseDTO> GrabarPadronIibbCuentaABMAsync(CuentaABMPadronIibbItemDTO item)
      {
          var response = new CuentaABMResponseDTO();
          string aliasEmpresa = TryGetAliasFromJwt();
          if (string.IsNullOrEmpty(aliasEmpresa))
          {
              response.Success = false;
              response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
              return response;
          }

          // Normalization runs before validation, so the required-field check below sees the
          // cleaned CUIT and day-only dates.
          item.CUIT = NormalizarCuitAbm(item.CUIT);
          string cuitNorm = item.CUIT ?? "";
          item.VIGDSD = NormalizarFechaSoloDiaAbm(item.VIGDSD);
          if (item.FECPUB.HasValue) item.FECPUB = NormalizarFechaSoloDiaAbm(item.FECPUB.Value);
          if (item.VIGHST.HasValue) item.VIGHST = NormalizarFechaSoloDiaAbm(item.VIGHST.Value);

          // A VIGDSD equal to default(DateTime) means no start date was supplied, so it is
          // rejected together with a non-positive jurisdiction and an empty CUIT.
          if (item.JURISD <= 0 || string.IsNullOrEmpty(cuitNorm) || item.VIGDSD == default)
          {
              response.Success = false;
              response.Error = CreateParameterError("Jurisdicción, CUIT y vigencia desde son obligatorios.");
              return response;
          }

          try
          {
              using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa);
              var vigInicio = item.VIGDSD;
              // The row is matched on the range [VIGDSD, VIGDSD + 1 day), so a stored start value
              // with any time of day on that date counts as the same key.
              var vigFin = vigInicio.AddDays(1);
              var existente = await db.Alicuotasper.FirstOrDefaultAsync(a =>
                  a.Jurisd == item.JURISD && a.Cuit == cuitNorm && a.Vigdsd >= vigInicio && a.Vigdsd < vigFin);
              if (existente != null)
              {
                  // For the single-character fields, a null result from UnCaracter keeps the
                  // stored value. FECPUB, VIGHST and ALICUO are overwritten as given, so a null
                  // FECPUB or VIGHST clears the stored date.
                  existente.Regime = UnCaracter(item.REGIME) ?? existente.Regime;
                  existente.Fecpub = item.FECPUB;
                  existente.Vighst = item.VIGHST;
                  existente.Tipcon = UnCaracter(item.TIPCON) ?? existente.Tipcon;
                  existente.Sujeto = UnCaracter(item.SUJETO) ?? existente.Sujeto;
                  existente.Cambio = UnCaracter(item.CAMBIO) ?? existente.Cambio;
                  existente.Alicuo = item.ALICUO;
              }
              else
              {
                  bool existeMismo = await db.Alicuotasper.AnyAsync(a =>
                      a.Jurisd == item.JURISD && a.Cuit == cuitNorm && a.Vigdsd >= vigInicio && a.Vigdsd < vigFin);
                  if (existeMismo)
                  {
                      response.Success = false;
                      response.Error = CreateParameterError("Ya existe un registro de padrón para esa jurisdicción, CUIT y vigencia desde.");
                      return response;
                  }
                  db.Alicuotasper.Add(new AlicuotasperModel
                  {
                      Jurisd = item.JURISD,
                      Cuit = cuitNorm,
                      Vigdsd = vigInicio,
                      Regime = UnCaracter(item.REGIME),
                      Fecpub = item.FECPUB,
                      Vighst = item.VIGHST,
                      Tipcon = UnCaracter(item.TIPCON),
                      Sujeto = UnCaracter(item.SUJETO),
                      Cambio = UnCaracter(item.CAMBIO),
                      Alicuo = item.ALICUO
                  });
              }
              await db.SaveChangesAsync();

              // The log is attached to the first account found with this CUIT. When no account has
              // it, account number 0 is used.
              int numintLog = await db.Cuentas.AsNoTracking()
                  .Where(c => c.Cuit == cuitNorm).Select(c => (int?)c.Numint).FirstOrDefaultAsync() ?? 0;
              await RegistrarLogHijoCuentaAsync(db, numintLog, cuitNorm,
                  $"Se guardó un registro de padrón IIBB del CUIT {cuitNorm}.");

              response.Success = true;
              response.Mensaje = "Registro de padrón guardado.";
              return response;
          }
          catch (Exception ex)
          {
              MyLogger.logger.Error(ex, "Error en GrabarPadronIibbCuentaABMAAsync");
              response.Success = false;
              response.Error = CreateGenericError("No se pudo guardar el registro de padrón.", ex);
              CompletarMensajeRespuesta(response);
              return response;
          }
      }

      public async Task<CuentaABMResponseDTO> EliminarPadronIibbCuentaABMAsync(int jurisd, string cuit, DateTime vigdsd)
      {
          var response = new CuentaABMResponseDTO();
          string aliasEmpresa = TryGetAliasFromJwt();
          if (string.IsNullOrEmpty(aliasEmpresa))
          {
              response.Success = false;
              response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
              return response;
          }

          // The CUIT and date are normalized the same way as in GrabarPadronIibbCuentaABMAsync, so
          // a row saved there is found here with the same day window.
          string cuitNorm = NormalizarCuitAbm(cuit);
          var vigInicio = NormalizarFechaSoloDiaAbm(vigdsd);
          var vigFin = vigInicio.AddDays(1);

          try
          {
              using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(aliasEmpresa);
              var reg = await db.Alicuotasper.FirstOrDefaultAsync(a =>
                  a.Jurisd == jurisd && a.Cuit == cuitNorm && a.Vigdsd >= vigInicio && a.Vigdsd < vigFin);
              if (reg == null)
              {
                  response.Success = false;
                  response.Error = CreateNotFoundError("No se encontró el registro de padrón.");
                  return response;
              }

              db.Alicuotasper.Remove(reg);
              await db.SaveChangesAsync();

              // The account lookup runs after the delete. It only reads Cuentas, so it is
              // unaffected by the removed padron row, and it falls back to 0 when no account has
              // the CUIT.
              int numintLog = await db.Cuentas.AsNoTracking()
                  .Where(c => c.Cuit == cuitNorm).Select(c => (int?)c.Numint).FirstOrDefaultAsync() ?? 0;
              await RegistrarLogHijoCuentaAsync(db, numintLog, cuitNorm,
                  $"Se eliminó un registro de padrón IIBB del CUIT {cuitNorm}.");

              response.Mensaje = "Registro de padrón eliminado.";
              return response;
          }
          catch (Exception ex)
          {
              MyLogger.logger.Error(ex, "Error en EliminarPadronIibbCuentaABMAsync");
              response.Success = false;
              response.Error = CreateGenericError("No se pudo eliminar el registro de padrón.", ex);
              CompletarMensajeRespuesta(response);
              return response;
          }
      }

      /// <summary>
      /// Picks the requested number if it is positive and present, otherwise 1 if present,
      /// otherwise the smallest number. An empty query yields 0. Example: pedido 3 with numbers {2,
      /// 5}: 3 is absent and so is 1, so the result is 2.
      /// </summary>
      static async Task<short> ValorOPrimeroAsync(short pedido, IQueryable<short> numeros)
      {
          if (pedido > 0 && await numeros.AnyAsync(n => n == pedido)) return pedido;
          if (await numeros.AnyAsync(n => n == 1)) return 1;
          return await numeros.OrderBy(n => n).FirstOrDefaultAsync();
      }

      /// <summary>
      /// Lee los Parame de los casos de uso del ABM de cuentas (Formul FRMABMCTAS)
      /// y devuelve los fijos del tipo pedido.
      /// </summary>
      static async Task<(short Cdestino, int? Ccondic, int? PuntaInfoAdic)> ParametrosAbmDelTipoAsync(SabioDbContext.SabioDbContext db, short tipo)
      {
          // Only use cases whose Formul contains FRMABMCTAS in any letter case are read, ordered
          // by Codigo, so the lowest-coded match for the type wins.
          var parames = await db.Usecase.AsNoTracking()
              .Where(u => u.Formul != null && u.Formul.ToUpper().Contains("FRMABMCTAS") && u.Parame != null)
              .OrderBy(u => u.Codigo)
              .Select(u => u.Parame)
              .ToListAsync();
          foreach (var parame in parames)
          {
              // Each Parame has the form "Key=Value,Key=Value". Splitting with a limit of 2 lets a
              // value contain '='. Fragments without '=' are dropped, and with duplicate keys only
              // the first occurrence is used. Example: "Tipo=2,FijoCategoria=5,FijoNumer1=10" with
              // tipo 2 yields (5, 10, null).
              var pares = parame.Split(',', StringSplitOptions.RemoveEmptyEntries)
                  .Select(p => p.Split('=', 2))
                  .Where(p => p.Length == 2)
                  .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
              if (!pares.TryGetValue("Tipo", out var t) || !short.TryParse(t, out var tp) || tp != tipo) continue;
              // If FijoCategoria is missing or not a number, TryParse leaves cdest at 0. The two
              // int values become null in that case instead.
              short.TryParse(pares.GetValueOrDefault("FijoCategoria"), out var cdest);
              int? ccond = int.TryParse(pares.GetValueOrDefault("FijoNumer1"), out var n1) ? n1 : null;
              int? punta = int.TryParse(pares.GetValueOrDefault("FijoNumer2"), out var n2) ? n2 : null;
              return (cdest, ccond, punta);
          }
          return (0, null, null);
      }

      /// <summary>
      /// Asigna el Numint desde el generador (saltando los ids ocupados) y el Numero dentro del tipo.
      /// </summary>
      async Task AsignarNumerosAltaAsync(SabioDbContext.SabioDbContext db, CuentasModel entity, int numeroPedido)
      {
          // Si el generador quedó por debajo del mayor id existente, se lo sube a ese valor.
          int maxNumint = await db.Cuentas.MaxAsync(c => (int?)c.Numint) ?? 0;
          // Raising the generator to the highest existing Numint keeps the next draw from landing
          // on ids that were inserted without it.
          if (await _pkSequenceService.PeekCreandoByNameAsync(db, GeneradorCuentas) < maxNumint)
          {
              await _pkSequenceService.SetByNameAsync(db, GeneradorCuentas, maxNumint);
          }

          int numint = await _pkSequenceService.GetNextAsync<CuentasModel>(db);
          // Draws at most 50 further values while the drawn id is already taken by an existing
          // account.
          for (int i = 0; i < 50 && await db.Cuentas.AnyAsync(c => c.Numint == numint); i++)
          {
              numint = await _pkSequenceService.GetNextAsync<CuentasModel>(db);
          }
          entity.Numint = numint;

          // The requested Numero is kept only if it is positive and free within the account's
          // Tipo. Otherwise the next number after the type's maximum is used. Example: a type with
          // numbers up to 7 and a request of 0 gets 8, and an empty type gets 1.
          entity.Numero = numeroPedido > 0 && !await NumeroOcupadoAsync(db, entity.Tipo, numeroPedido, 0)
              ? numeroPedido
              : (await db.Cuentas.Where(c => c.Tipo == entity.Tipo).MaxAsync(c => (int?)c.Numero) ?? 0) + 1;
      }

      /// <summary>
      /// Indica si el CUIT cambió, el identificador es de tipo CUIT y su dígito verificador no da.
      /// </summary>
      static async Task<bool> CuitConVerificadorMalAsync(SabioDbContext.SabioDbContext db, CuentaABMDetalleDTO cuenta, string cuitAnterior)
      {
          if (string.IsNullOrWhiteSpace(cuenta.CUIT)) return false;
          // Comparing digits only means a change in formatting alone, such as dashes, is not
          // treated as a new CUIT.
          if (cuitAnterior != null && CuitHelper.SoloDigitos(cuitAnterior) == CuitHelper.SoloDigitos(cuenta.CUIT)) return false;
          string identi = await db.Identificadores.AsNoTracking()
              .Where(i => i.Numero == cuenta.IDENTI).Select(i => i.Nombre).FirstOrDefaultAsync();
          // An identifier that is not found gives an empty name and so false. The check-digit test
          // only applies when the identifier's name contains "CUIT".
          return (identi ?? "").Contains("CUIT", StringComparison.OrdinalIgnoreCase)
              && !CuitHelper.EsCuitValido(cuenta.CUIT);
      }

      /// <summary>Indica si el usuario tiene permiso de alta para el tipo de cuenta.</summary>
      async Task<bool> PuedeDarDeAltaAsync(SabioDbContext.SabioDbContext db, string alias, short tipo)
      {
          string prefijo = await CuentasAbmPermisos.DeTipoAsync(db, tipo);
          string codigo = ObjAbmPermisos.DerivarCodigo("ALTA", prefijo);
          // An empty permission code returns false without asking the config service.
          return !string.IsNullOrEmpty(codigo) && await _sistemaConfigService.TienePermisoAsync(alias, codigo);
      }

      /// <summary>
      /// Marks the response as failed with a parameter error and returns the same instance, so
      /// callers can write "return Rechazo(response, ...)".
      /// </summary>
      QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaResponseDTO Rechazo(QuataTia.DTOs.Cuentas.ABM.CuentaAltaRapidaResponseDTO response, string mensaje)
      {
          response.Success = false;
          response.Error = CreateParameterError(mensaje);
          return response;
      }

      /// <summary>
      /// Prueba en el padrón los CUIL posibles del DNI y sexo y devuelve todos los que se encontraron.
      /// </summary>
      public async Task<CuentaAltaRapidaDniDTO> BuscarDniEnArcaAsync(string dni, string sexo)
      {
          var dto = new CuentaAltaRapidaDniDTO();
          // An empty candidate list is treated as a malformed DNI, as the error message states.
          var aProbar = CuitHelper.CuilesPosibles(dni, sexo);
          if (aProbar.Count == 0)
          {
              dto.Success = false;
              dto.Error = CreateParameterError("El DNI tiene que tener 7 u 8 números.");
              return dto;
          }

          foreach (var cuil in aProbar)
          {
              // Each CUIL is recorded as tried before it is queried, so the list also includes the
              // one whose failure stopped the loop.
              dto.Probados.Add(cuil);
              var r = await _afipConstanciaService.ConsultarPersonaAsync(cuil);
              if (r.Success) { dto.Encontrados.Add(r); continue; }
              string msg = r.Mensaje ?? "";
              // Messages mentioning the padron, "no devolvió" or "INACTIVA" are treated as "this
              // CUIL is not registered" and the next candidate is tried. Any other failure message
              // is stored on the DTO and ends the search, keeping the matches found so far.
              bool noLaTiene = msg.Contains("padrón", StringComparison.OrdinalIgnoreCase)
                  || msg.Contains("no devolvió", StringComparison.OrdinalIgnoreCase)
                  || msg.Contains("INACTIVA", StringComparison.OrdinalIgnoreCase);
              if (!noLaTiene) { dto.Mensaje = msg; break; } // falla del servicio: no seguir
          }
          return dto;
      }

      private Task InvalidarCacheCuentasAsync(string alias)
      {
          // A blank alias makes the method do nothing: it sends no notification and removes no
          // cache entries.
          if (string.IsNullOrWhiteSpace(alias))
          {
              return Task.CompletedTask;
          }
          _sistemaConfigService.AvisarInvalidacion(new[] { "cuentas" });
          // The alias is trimmed and lower-cased so both cache prefixes match however the alias
          // was written. For example, " Empresa" becomes "empresa".
          string clave = alias.Trim().ToLowerInvariant();
          // Both prefix removals start at once, and the returned task finishes when both are done.
          return Task.WhenAll(
              _cacheService.RemoveByPrefixAsync(CACHE_PREFIX_CLIENTES + clave),
              _cacheService.RemoveByPrefixAsync("cuentas:clientes:byid:" + clave));
      }
  }
