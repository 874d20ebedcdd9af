using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.BuhoV2;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.BuhoV2
{
    /// <summary>Mueve artículos el Buho: ajuste de inventario y reaprovisionamiento, ambos a nombre
    /// del usuario y por los comprobantes de stock configurados en la empresa
    /// (<c>APIPOSTLEC</c> / <c>APIPOSTAPR</c>). El pickeo reutiliza
    /// <see cref="BuhoPickeoService"/>.<para></para>
    /// No existe un comprobante de “ajuste” genérico en STOCKS (la máscara trae NVs de depósito de
    /// vendedor, no avisos operativos), así es que el ajuste va por los comprobantes que la empresa ya
    /// tiene parametrizados. Grabar de más o de menos puede hacerse siempre: los ingresos y las salidas
    /// no controlan que el saldo no dé negativo.</summary>
    public class BuhoMovimientosService : BuhoServiceBase, IBuhoMovimientosService
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly IStockService _stock;
        private readonly IGrabacionIdempotenteService _idempotencia;
        private readonly BuhoGrabacionStock _grabacion;

        /// <summary>Extremos del conteo: siempre valen las entradas o siempre las salidas (así no se
        /// reautoriza nada y los ingresos ofrecen su autorización posterior por planilla).</summary>
        public const string ComprobanteConteo = "AJS";

        public const string CasoUsoConteo = "BUHOCONTEO";

        public BuhoMovimientosService(
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory dbFactory,
            ISistemaConfigService sistemaConfig,
            IStockService stock,
            IGrabacionIdempotenteService idempotencia,
            BuhoGrabacionStock grabacion)
            : base(httpContextAccessor)
        {
            _dbFactory = dbFactory;
            _sistemaConfig = sistemaConfig;
            _stock = stock;
            _idempotencia = idempotencia;
            _grabacion = grabacion;
        }

        /// <summary>El código de comprobante de los parámetros del Buho (<c>Texto2</c>, por ejemplo
        /// «stock pickeo APIPOSTLEC»).</summary>
        public static string? CodigoComprobante(string? texto2)
        {
            var valor = (texto2 ?? string.Empty).Trim();
            // Keeps the last three characters of the trimmed text, upper-cased. For example,
            // "stock pickeo APIPOSTLEC" gives "LEC". Text shorter than three characters, or null,
            // gives null, which callers treat as "not configured".
            return valor.Length >= 3 ? valor[^3..].ToUpperInvariant() : null;
        }

        public Task<ComprobanteBuhoDTO> AjusteAsync(AjusteBuhoRequest req)
            => _idempotencia.EjecutarAsync(
                req.IdempotencyKey, () => GrabarAjusteAsync(req), r => r.Success, EnCurso);

        public Task<ComprobanteBuhoDTO> ReaprovisionamientoAsync(ReaproBuhoRequest req)
            => _idempotencia.EjecutarAsync(
                req.IdempotencyKey, () => GrabarReaproAsync(req), r => r.Success, EnCurso);

        /// <summary>
        /// Only saving goes through the idempotency key. A comparison-only request writes nothing,
        /// so it runs directly and can be repeated.
        /// </summary>
        public Task<ConteoDiferenciasBuhoDTO> ConteoAsync(ConteoBuhoRequest req, bool grabar)
            => grabar
                ? _idempotencia.EjecutarAsync(
                    req.IdempotencyKey,
                    () => ConteoEnAsync(req, grabar: true),
                    r => r.Success,
                    () => Falla<ConteoDiferenciasBuhoDTO>(
                        "GRABACION_EN_CURSO", "Se está grabando el conteo; esperá unos segundos.", 409))
                : ConteoEnAsync(req, grabar: false);

        /// <summary>
        /// A finished count stores a ConteoDiferenciasBuhoDTO, so its voucher is read from inside
        /// it. A count that booked nothing reports "grabada" with a null voucher.
        /// </summary>
        public EstadoGrabacionBuhoDTO Consultar(string clave)
        {
            var (estado, resultado) = _idempotencia.Consultar(clave);
            return estado switch
            {
                EstadoGrabacionIdempotente.EnCurso => new EstadoGrabacionBuhoDTO
                {
                    Estado = "en_curso"
                },
                EstadoGrabacionIdempotente.Grabada => new EstadoGrabacionBuhoDTO
                {
                    Estado = "grabada",
                    Comprobante = resultado as ComprobanteBuhoDTO
                        ?? (resultado as ConteoDiferenciasBuhoDTO)?.Comprobante
                },
                _ => new EstadoGrabacionBuhoDTO { Estado = "desconocida" }
            };
        }

        // ------------------------------------------------------------------ ajuste

        private static ComprobanteBuhoDTO EnCurso() => Falla<ComprobanteBuhoDTO>(
            "GRABACION_EN_CURSO", "Se está grabando el envío anterior; esperá unos segundos.", 409);

        private async Task<ComprobanteBuhoDTO> GrabarAjusteAsync(AjusteBuhoRequest req)
        {
            if (SinSesion(out var error))
                return new ComprobanteBuhoDTO { Success = false, Error = error };
            // Empty input is rejected before reading configuration or opening the database. The
            // count has no such check: an empty count compares as zero against all stock.
            if (req.Lineas.Count == 0)
                return Falla<ComprobanteBuhoDTO>("SIN_LINEAS", "No hay lecturas para subir.", 400);

            try
            {
                var param = (await _sistemaConfig.GetParametrosAsync(Alias))
                    .TryGetValue("APIPOSTLEC", out var p) ? p : null;
                var codigo = CodigoComprobante(param?.Texto2);
                // Both the parameter row and a usable three-letter code are required. A row whose
                // Texto2 is too short counts as missing.
                if (param is null || codigo is null)
                    return Falla<ComprobanteBuhoDTO>(
                        "SIN_CONFIG_PICKEO", "La empresa no tiene configurado el pickeo de stock (APIPOSTLEC).", 422);

                // One context serves the user lookup, line resolution and booking. It is disposed
                // when the method returns, including on early failures.
                await using var db = _dbFactory.CreateDbContext(Alias);
                var usuario = await DatosUsuarioAsync(db, Usuario);
                if (usuario is null)
                    return Falla<ComprobanteBuhoDTO>(
                        "USUARIO_INEXISTENTE", "Tu usuario no existe en esta empresa.", 403);
                var (deposito, ptoVta, _) = usuario.Value;

                var (lineas, errorLineas) = await _grabacion.ResolverLineasAsync(
                    db, Alias, codigo, req.Lineas, ubicar: null);
                if (errorLineas is not null)
                    return new ComprobanteBuhoDTO { Success = false, Error = errorLineas };

                // For the adjustment, the user's deposit is both the requested deposit and the
                // user deposit, and there is no destination.
                return await _grabacion.GrabarAsync(db, Alias, new BuhoGrabacionStock.Pedido(
                    Origen: "pickeo",
                    Codigo: codigo,
                    Letra: param.Memo1,
                    PtoVta: ptoVta > 0 ? ptoVta : (short)(param.Numer1 ?? 0),
                    Deposito: deposito,
                    Respon: Usuario,
                    Obsolmedorn: Obsolmedorn(req.Obsolmedorn),
                    CasoUso: string.IsNullOrWhiteSpace(param.Texto1) ? codigo : param.Texto1.Trim(),
                    Lineas: lineas,
                    DepositoUsuario: deposito,
                    DepositoDestino: 0,
                    UbicacionDestino: 0));
            }
            catch (Exception e)
            {
                // Any exception is turned into a failed result rather than propagated, so the
                // idempotency wrapper sees Success false.
                return FallaInesperada<ComprobanteBuhoDTO>(e, "Ajuste", "subir las lecturas");
            }
        }

        // ------------------------------------------------------------------ reaprovisionamiento

        private async Task<ComprobanteBuhoDTO> GrabarReaproAsync(ReaproBuhoRequest req)
        {
            if (SinSesion(out var error))
                return new ComprobanteBuhoDTO { Success = false, Error = error };
            if (req.Lineas.Count == 0)
                return Falla<ComprobanteBuhoDTO>("SIN_LINEAS", "No hay artículos para mover.", 400);

            try
            {
                var param = (await _sistemaConfig.GetParametrosAsync(Alias))
                    .TryGetValue("APIPOSTAPR", out var p) ? p : null;
                var codigo = CodigoComprobante(param?.Texto2);
                if (param is null || codigo is null)
                    return Falla<ComprobanteBuhoDTO>(
                        "SIN_CONFIG_REAPRO",
                        "La empresa no tiene configurado el reaprovisionamiento (APIPOSTAPR).", 422);

                await using var db = _dbFactory.CreateDbContext(Alias);
                var usuario = await DatosUsuarioAsync(db, Usuario);
                if (usuario is null)
                    return Falla<ComprobanteBuhoDTO>(
                        "USUARIO_INEXISTENTE", "Tu usuario no existe en esta empresa.", 403);
                var (depUsuario, ptoVta, _) = usuario.Value;

                // las posiciones se buscan por sus códigos: en APOSI son únicos por organización y el
                // Buho no lee números —el origen del concepto de stock 10 es la propia tabla APOSI
                var origen = await BuscarUbicacionAsync(db, req.Origen, depUsuario);
                if (origen is null)
                    return Falla<ComprobanteBuhoDTO>("UBICACION_INEXISTENTE", $"No existe la posición de origen «{req.Origen}».", 404);
                var destino = await BuscarUbicacionAsync(db, req.Destino, depUsuario);
                if (destino is null)
                    return Falla<ComprobanteBuhoDTO>("UBICACION_INEXISTENTE", $"No existe la posición de destino «{req.Destino}».", 404);
                // Positions are compared by internal number, so a code and a name that both point
                // to the same position are also rejected.
                if (origen.Numero == destino.Numero)
                    return Falla<ComprobanteBuhoDTO>("DATO_INVALIDO", "El origen y el destino son la misma posición.", 400);

                var (lineas, errorLineas) = await _grabacion.ResolverLineasAsync(
                    db, Alias, codigo, req.Lineas, ubicar: origen.Numero);
                if (errorLineas is not null)
                    return new ComprobanteBuhoDTO { Success = false, Error = errorLineas };

                // APOSI organización de origen y de destino (se mueve sólo el _Faltan; _actual queda):
                // quita acá y pone allá. El concepto de stock 10 de la máscara APR maneja los additem
                var resultado = await _grabacion.GrabarAsync(db, Alias, new BuhoGrabacionStock.Pedido(
                    Origen: "reaprovisionamiento",
                    Codigo: codigo,
                    Letra: param.Memo1,
                    PtoVta: ptoVta > 0 ? ptoVta : (short)(param.Numer1 ?? 0),
                    Deposito: origen.Deposi,
                    Respon: Usuario,
                    Obsolmedorn: Obsolmedorn(req.Obsolmedorn),
                    CasoUso: string.IsNullOrWhiteSpace(param.Texto1) ? codigo : param.Texto1.Trim(),
                    Lineas: lineas,
                    DepositoUsuario: depUsuario,
                    DepositoDestino: destino.Deposi,
                    UbicacionDestino: destino.Numero));

                // lo que recibió avisa que vuelve a tener stock: la señal que el ahorro le estaba
                // ocultando, y que el auditor no puede esperar mensajes pidiéndolo
                if (resultado.Success)
                {
                    BuhoProactivoService.LiberarReposiciones(
                        Alias, destino.Numero, lineas.Select(l => l.Codart));
                }
                return resultado;
            }
            catch (Exception e)
            {
                return FallaInesperada<ComprobanteBuhoDTO>(e, "Reaprovisionamiento", "grabar el reaprovisionamiento");
            }
        }

        // ------------------------------------------------------------------ conteo

        /// <summary>Compara lo contado en una posición contra lo que el sistema tiene (la cantidad de
        /// sus liberaciones); comparar no graba nada, y si corresponde graba las diferencias por el
        /// comprobante de entradas. La posición cuyas repos se comparan va en <c>ubicar</c>:
        /// el stock 10 sólo toca esa, y el resto «queda a stock».</summary>
        private async Task<ConteoDiferenciasBuhoDTO> ConteoEnAsync(ConteoBuhoRequest req, bool grabar)
        {
            if (SinSesion(out var error))
                return new ConteoDiferenciasBuhoDTO { Success = false, Error = error };
            try
            {
                await using var db = _dbFactory.CreateDbContext(Alias);
                var usuario = await DatosUsuarioAsync(db, Usuario);
                if (usuario is null)
                    return Falla<ConteoDiferenciasBuhoDTO>(
                        "USUARIO_INEXISTENTE", "Tu usuario no existe en esta empresa.", 403);
                var (depUsuario, ptoVta, _) = usuario.Value;

                var ubi = await BuscarUbicacionAsync(db, req.Ubicacion, depUsuario);
                if (ubi is null)
                    return Falla<ConteoDiferenciasBuhoDTO>(
                        "UBICACION_INEXISTENTE", $"No existe la posición «{req.Ubicacion}».", 404);

                var (lineas, errorLineas) = await _grabacion.ResolverLineasAsync(
                    db, Alias, ComprobanteConteo, req.Lineas, ubicar: ubi.Numero);
                if (errorLineas is not null)
                    return new ConteoDiferenciasBuhoDTO { Success = false, Error = errorLineas };

                // lo que el sistema tiene ahí: el saldo de las APOSI de esa organización en stock,
                // no el FALTAN ni lo pedido
                var enSistema = (await _stock.QueryMovimientosArticulos(
                        db, depositos: [ubi.Deposi],
                        ubicaciones: [ubi.Numero])
                    .GroupBy(v => v.Codart)
                    .Select(g => new { Codart = g.Key, Cantidad = g.Sum(v => v.Cantid ?? 0m) })
                    .ToListAsync())
                    .Where(s => s.Codart != null)
                    .ToDictionary(s => s.Codart!.Trim(), s => s.Cantidad, StringComparer.OrdinalIgnoreCase);

                var contado = lineas
                    .GroupBy(l => l.Codart, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Cantidad), StringComparer.OrdinalIgnoreCase);

                // The union takes every counted article plus every article whose system balance is
                // non-zero. An article in stock that was not scanned still appears with a count of
                // 0, so saving the count books its whole balance as a difference. Articles with a
                // zero balance that were not counted are left out.
                var codigos = contado.Keys
                    .Union(enSistema.Where(s => s.Value != 0).Select(s => s.Key), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var descripciones = await db.Articulos.AsNoTracking()
                    .Where(a => codigos.Contains(a.Codigo!))
                    .Select(a => new { a.Codigo, a.Descri })
                    .ToListAsync();

                var diferencias = codigos
                    .Select(c => new DiferenciaConteoBuhoDTO
                    {
                        Codigo = c,
                        Descri = descripciones.FirstOrDefault(d => string.Equals(
                            d.Codigo!.Trim(), c, StringComparison.OrdinalIgnoreCase))?.Descri?.Trim() ?? c,
                        Sistema = enSistema.GetValueOrDefault(c),
                        Contado = contado.GetValueOrDefault(c)
                    })
                    .OrderByDescending(d => Math.Abs(d.Diferencia)).ThenBy(d => d.Codigo)
                    .ToList();

                var resultado = new ConteoDiferenciasBuhoDTO
                {
                    Ubicacion = (ubi.Codigo ?? ubi.Nombre ?? string.Empty).Trim(),
                    Diferencias = diferencias
                };
                if (!grabar)
                    return resultado;

                // Only non-zero differences are booked. Each line keeps the counted position as
                // its origin organization, so the voucher touches only that position.
                var conDiferencia = resultado.Diferencias
                    .Where(d => d.Diferencia != 0)
                    .Select(d => new BuhoGrabacionStock.Linea(
                        d.Codigo, d.Diferencia, ubi.Numero))
                    .ToList();
                // When nothing differs, the comparison is returned without a voucher and nothing
                // is written.
                if (conDiferencia.Count == 0)
                    return resultado;

                // Unlike the adjustment, the count does not require APIPOSTLEC. Without it, the
                // form is null and the point of sale falls back to 0.
                var param = (await _sistemaConfig.GetParametrosAsync(Alias))
                    .TryGetValue("APIPOSTLEC", out var p) ? p : null;
                var comprobante = await _grabacion.GrabarAsync(db, Alias, new BuhoGrabacionStock.Pedido(
                    Origen: "conteo",
                    Codigo: ComprobanteConteo,
                    Letra: CodigoComprobante(param?.Texto2) == ComprobanteConteo ? param?.Memo1 : null,
                    PtoVta: ptoVta > 0 ? ptoVta : (short)(param?.Numer1 ?? 0),
                    Deposito: ubi.Deposi,
                    Respon: Usuario,
                    Obsolmedorn: Obsolmedorn(string.IsNullOrWhiteSpace(req.Obsolmedorn)
                        ? $"Conteo de {resultado.Ubicacion}" : req.Obsolmedorn),
                    CasoUso: CasoUsoConteo,
                    Lineas: conDiferencia,
                    DepositoUsuario: depUsuario,
                    DepositoDestino: 0,
                    UbicacionDestino: 0));
                // A failed booking discards the computed differences and returns only the error.
                if (!comprobante.Success)
                    return new ConteoDiferenciasBuhoDTO { Success = false, Error = comprobante.Error };
                resultado.Comprobante = comprobante;
                return resultado;
            }
            catch (Exception e)
            {
                return FallaInesperada<ConteoDiferenciasBuhoDTO>(e, "Conteo", "calcular el conteo");
            }
        }

        /// <summary>La posición buscada: el SDK la muestra por su código, pero el sistema (y el
        /// concepto de stock 10, que la usa así) por su número interno.</summary>
        private sealed record Posicion(int Numero, string? Codigo, string? Nombre, short Deposi);

        /// <summary>Busca las posiciones por su código (que en APOSI son únicos por organización)
        /// o por el nombre. La mascara de reaprovisionamiento muestra los códigos y el
        /// Buho no lee números: ambos lados hablan el mismo idioma. Una posición sólo sirve si es de
        /// uno de los depósitos del usuario: el stock 10 mira el depósito del ítem.</summary>
        private static async Task<Posicion?> BuscarUbicacionAsync(
            SabioDbContext.SabioDbContext db, string codigo, short depositoUsuario)
        {
            var c = codigo.Trim();
            var posiciones = await db.Ubicaciones_Art.AsNoTracking()
                .Where(p => p.Codigo == c || p.Nombre == c)
                .Select(p => new Posicion(p.Numero, p.Codigo, p.Nombre, p.Deposi))
                .ToListAsync();
            // The query matches the text against either the code or the name in every deposit, and
            // only then keeps one from the user's deposit. A position that exists only in another
            // deposit therefore yields null, and the caller answers 404.
            return posiciones.FirstOrDefault(u => u.Deposi == depositoUsuario);
        }

        private static string? Obsolmedorn(string? texto)
        {
            var valor = (texto ?? string.Empty).Trim();
            // Null or blank input becomes an empty string, not null. Longer text is cut to its
            // first 250 characters after trimming.
            return valor.Length > 250 ? valor[..250] : valor;
        }
    }
}
