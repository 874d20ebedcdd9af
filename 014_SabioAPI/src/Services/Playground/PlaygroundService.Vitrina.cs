/*
 * Seeds a playground demo's data, logs into a demo as a chosen kind of user, and manages the
 * showcase ("vitrina") list of demos. DatosEImagenesAsync picks a data source, which is an Excel
 * file, a cached catalogue or invented data. It loads that data, then optionally polishes prices
 * and names and aligns dates, and gathers every step's message into one summary string.
 * AccesoAsync checks the demo's ficha, adjusts the client or seller users, and logs in either
 * through the local ILoginService or through the demo stack's HTTP API. The vitrina methods read
 * the showcase fichas from VitrinaDemos and validate the request. They then either queue a
 * background load through _trabajos, or rewrite the fichas and notify listeners through _enVivo
 * before returning the refreshed showcase.
 */
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RalbeTia.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SabioAPI.Interfaces;
using SabioAPI.Services.Vitrina;
using SabioAPI.SabioIA.Services.Empresas;
using QuataTia.DTOs;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Login;
using QuataTia.DTOs.Playground;
using QuataTia.Piezas;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService
{
    /// <summary>
    /// Each step appends a message to partes, and the result joins the non-empty ones. With
    /// soloSiFaltan false, cargar stays true, so only the load runs and the polishing and date
    /// steps are skipped entirely.
    /// </summary>
    private async Task<string> DatosEImagenesAsync(string alias, string rubro, string notas,
        int articulos, int clientes, byte[]? excel, bool soloSiFaltan,
        PlaygroundTrabajos.Avance avance, CancellationToken ct)
    {
        // Services resolved from this scope are disposed when the method returns, so nothing taken
        // from servicios may be kept past this call.
        using var scope = _scopes.CreateScope();
        var servicios = scope.ServiceProvider.UsarEmpresaIA("seldetia");
        var partes = new List<string>();
        var cargar = true;

        // With soloSiFaltan, data is loaded only when the demo has fewer articles than
        // ArticulosSuficientes; otherwise the else branch checks accounts instead.
        if (soloSiFaltan)
        {
            await using var db = dbFactory.CreateDbContext(alias);
            cargar = await db.Articulos.CountAsync(ct) < ArticulosSuficientes;
        }
        var datos = servicios.GetRequiredService<PlaygroundDatos>();
        if (cargar)
        {
            // A cached catalogue is looked up only when no Excel was given, so an uploaded Excel
            // always wins over the cache.
            var catalogo = excel == null
                ? PlaygroundBancos.Catalogo(rubro, articulos, clientes)
                : null;

            // The progress text follows the same precedence as the next statement: Excel, then
            // cached catalogue, then invention.
            avance.Paso(excel != null ? "Leyendo el Excel" :
                catalogo != null ? "Cargando los datos de " + rubro :
                "Inventando datos de " + rubro);
            var datosCargar = excel != null
                ? await datos.LeerExcelAsync(excel, ct)
                : catalogo ?? await datos.InventarAsync(rubro, notas,
                                                        articulos, clientes, ct);
            // Only freshly invented data is handed to GuardarCatalogo; data read from Excel or
            // taken from the cache is not stored again.
            if (excel == null && catalogo == null)
            {
                PlaygroundBancos.GuardarCatalogo(rubro, datosCargar);
            }
            partes.Add(await datos.CargarAsync(alias, datosCargar, avance, ct));
        }
        else if (soloSiFaltan)
        {
            // el catalogo ya esta: si a la demo le faltan clientes/proveedores se
            // los sumamos sin repetir el catalogo (los articulos quedan vacios)
            await using var db = dbFactory.CreateDbContext(alias);
            var cuentas = await db.Cuentas.CountAsync(ct);
            // Accounts are compared against the same ArticulosSuficientes threshold used for
            // articles.
            if (cuentas < ArticulosSuficientes)
            {
                avance.Paso("Inventando clientes y proveedores");
                // Articulos and Rubros are cleared even though zero articles were asked for, so
                // CargarAsync never adds catalogue rows to a demo that already has them.
                var sumar = await datos.InventarAsync(rubro, notas, 0, clientes, ct);
                sumar.Articulos.Clear();
                sumar.Rubros.Clear();
                partes.Add(await datos.CargarAsync(alias, sumar, avance, ct));
            }
        }
        if (soloSiFaltan)
        {
            // A null ficha or a copy demo skips both polishing branches; only fichas with Copia
            // false are polished.
            var ficha = LeerFicha(alias);
            if (ficha != null && ficha.Origen != null && !ficha.Copia)
            {
                avance.Paso("Moviendo precios y poniendo nombres de fantasía");
                try
                {
                    // si los precios ya se movieron, solo se ponen los nombres de fantasia
                    IReadOnlyCollection<string> hacer = ficha.PreciosMovidos ? new[] { PulirNombres } : [PulirPrecios, PulirNombres];
                    // A result with Success false becomes a message rather than an exception, so
                    // one failed polish never stops the date step below.
                    var pulido = await PulirAsync(alias, hacer, ct);
                    partes.Add(pulido.Success
                        ? string.Join(" ", pulido.Hecho)
                        : "No se pudo pulir: " + pulido.Error?.Detail);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Cancellation is excluded from the filter so ct still aborts the whole job.
                    // Only the first line of the exception message is kept, so the summary stays
                    // short.
                    Comunes.MyLogger.logger.Warning(e, "Playground: no se pudo pulir la demo {Alias}", alias);
                    partes.Add("No se pudo pulir: " + e.Message.Split('\n')[0]);
                }
            }
            else if (ficha != null && ficha.Origen == null && !ficha.Copia)
            {
                // demo generada por IA: sus articulos quedaron con codigo crudo;
                // le ponemos nombre de fantasia igual que si fuera por backup
                avance.Paso("Poniendo nombres de fantasía");
                try
                {
                    var r = await PulirAsync(alias, [PulirNombres], ct);
                    partes.Add(r.Success
                        ? string.Join(" ", r.Hecho)
                        : "No se pudieron poner los nombres: " + r.Error?.Detail);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Comunes.MyLogger.logger.Warning(e, "Playground: no se pudieron poner los nombres de la demo {Alias}", alias);
                    partes.Add("No se pudieron poner los nombres: " + e.Message.Split('\n')[0]);
                }
            }
        }

        if (soloSiFaltan)
        {
            // Dates are aligned for every non-copy demo whatever its Origen, and only after
            // polishing has run.
            var ficha = LeerFicha(alias);
            if (ficha != null && !ficha.Copia)
            {
                avance.Paso("Poniendo las fechas al día");
                try
                {
                    partes.Add(await servicios.GetRequiredService<PlaygroundAjustes>()
                        .AlinearAhoraAsync(alias, ct));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Comunes.MyLogger.logger.Warning(e, "Playground: no se pudieron poner al día las fechas de la demo {Alias}", alias);
                    partes.Add("No se pudieron poner al día las fechas: " + e.Message.Split('\n')[0]);
                }
            }
        }
        // Empty messages are dropped, so parts "A", "" and "B" give "A B" without a double space.
        return string.Join(" ", partes.Where(p => p.Length > 0));
    }

    /// <summary>
    /// An explicit pedido wins after trimming. Otherwise the rubro is the model's Rubro and
    /// Subrubro joined by " / ", or "comercio" when no model is found.
    /// </summary>
    private (string Rubro, string Notas) RubroYNotas(Ficha ficha, string? pedido)
    {
        var modelo = BuscarModelo(ficha.Modelo, Carpeta(out _));
        var rubro = !string.IsNullOrWhiteSpace(pedido) ? pedido!.Trim()
            : modelo == null ? "comercio" : modelo.Rubro + " / " + modelo.Subrubro;
        // Each of the four answer keys found in Respuestas yields its part after the dot, so
        // "negocio.vende" with "ropa" gives "vende: ropa.". Missing keys produce null and are
        // dropped by OfType<string>.
        var notas = string.Join(" ",
            new[] { "empresa.provincia", "negocio.vende", "negocio.clientes", "demo.notas" }
                .Select(k => ficha.Respuestas.TryGetValue(k, out var v)
                    ? k.Split('.')[1] + ": " + v + "." : null)
                .OfType<string>());
        return (rubro, notas);
    }

    /// <summary>
    /// tipo 1 enters as the demo client and 2 as the demo seller; any other value uses the default
    /// login with TIPOUSUARIO 0. The demo must have a ficha and a company config for its alias.
    /// </summary>
    public async Task<PlaygroundAccesoDTO> AccesoAsync(string alias, int tipo)
    {
        var ficha = LeerFicha(alias);
        if (ficha == null || empresas.ObtenerConfigPorAlias(ficha.Alias) == null)
        {
            return new PlaygroundAccesoDTO { Success = false,
                Error = CreateNotFoundError($"No hay una demo «{alias}» conectada.") };
        }
        var login = tipo switch { 1 => "demo.cliente@melvaza.test", 2 => MailVendedorDemo,
                                  _ => "seldetia" };
        // This is refused before any user is adjusted, so the demo is left untouched when the shop
        // has no sellers.
        if (tipo == 2 && ficha.TiendaSinVendedores)
        {
            return new PlaygroundAccesoDTO { Success = false,
                Error = CreateParameterError("A la tienda de esta demo le sacaron los " +
                    "vendedores. Para entrar como vendedor, primero hay que volver a " +
                    "sumarlos a la tienda.") };
        }
        // The client or seller account is prepared before logging in, because the login uses its
        // fixed mail and ClaveDemo.
        if (tipo == 1) await AcomodarClienteAsync(ficha.Alias);
        else if (tipo == 2) await AcomodarUsuariosDemoAsync(ficha.Alias);
        using var scope = _scopes.CreateScope();
        var pedido = new LoginDTO
        {
            ALIAS = ficha.Alias,
            NOMBRE = login,
            CLAVE = ClaveDemo,
            // el cliente y el vendedor entran con su tipo; el resto con el tipo en 0
            TIPOUSUARIO = tipo is 1 or 2 ? tipo : default
        };
        // si hay rutas, la sesion se pide a la API del stack de las demos
        var stack = PlaygroundRutas.HayStack ? Config().Stack : null;
        var respuesta = stack == null
            ? await
        scope.ServiceProvider.GetRequiredService<ILoginService>().LoginModerno(pedido)
            : await LoginEnElStackAsync(scope.ServiceProvider
                .GetRequiredService<IHttpClientFactory>(), stack.UrlApi, pedido);
        // An empty token counts as a failure even when Success is true.
        if (!respuesta.Success || string.IsNullOrEmpty(respuesta.Token))
        {
            // The reason falls back from the error detail to the status message and then to a
            // generic text. For a client or seller it adds which mail the login needs.
            var motivo = respuesta.Error?.Detail ?? respuesta.StringStatusMessage ?? "no se pudo entrar";
            if (tipo is 1 or 2)
                motivo += $" (la demo necesita un {(tipo == 1 ? "cliente" : "vendedor")} con el mail {login} y la clave de las demos)";
            return new PlaygroundAccesoDTO { Success = false,
                Error = CreateParameterError($"No se pudo entrar a la demo: {motivo}.") };
        }
        return new PlaygroundAccesoDTO
        {
            Success = true,
            Alias = ficha.Alias,
            Tipo = tipo,
            Login = login,
            Token = respuesta.Token,
            Expira = respuesta.Expiration.ToString("o"),
            UserId = respuesta.userId,
            BusinessId = respuesta.businessId,
            ClientId = respuesta.clientId,
            ApiVersion = respuesta.apiVersion,
            Esroot = respuesta.Esroot,
            Empresa = respuesta.empresa,
            EmpresaCuit = respuesta.empresaCuit,
            CuentaNumero = respuesta.CuentaNumero,
            Color = ColorDe(ficha),
            UrlFront = stack == null || string.IsNullOrWhiteSpace(stack.UrlFront)
            ? null : stack.UrlFront.Trim()
        };
    }

    /// <summary>le pide la sesion de la demo a la API del stack de demos</summary>
    private static async Task<AuthenticationResponseDTO> LoginEnElStackAsync(
        IHttpClientFactory http, string urlApi, LoginDTO pedido)
    {
        // Any exception, timeouts included, is turned into a failed response, so callers only
        // check Success and Token.
        try
        {
            var cliente = http.CreateClient();
            // Each call creates its own client from the factory and gives it a 30-second timeout.
            cliente.Timeout = TimeSpan.FromSeconds(30);
            using var respuesta = await cliente.PostAsJsonAsync(
                new Uri(new Uri(urlApi.Trim().TrimEnd('/') + "/"), "cuenta/login"), pedido);
            // The body is read whatever the status code, with case-insensitive property names. A
            // null body becomes a failure that reports the numeric status.
            var leida = await respuesta.Content.ReadFromJsonAsync<AuthenticationResponseDTO>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return leida ?? new AuthenticationResponseDTO
            {
                Success = false, StringStatusMessage = $"la API de demos respondió {(int)respuesta.StatusCode}"
            };
        }
        catch (Exception e)
        {
            Comunes.MyLogger.logger.Warning(e,
                "Playground: no se pudo pedir la sesión de la demo {Alias} a la API de demos {Url}",
                pedido.ALIAS, urlApi);
            return new AuthenticationResponseDTO
            {
                Success = false, StringStatusMessage = "la API de demos no contesta"
            };
        }
    }

    /// <summary>
    /// Null or empty input gives false, and any decryption error is swallowed into false; true only
    /// when the decrypted text equals ClaveDemo.
    /// </summary>
    private static bool EsClaveDemo(string? encriptada)
    {
        try
        {
            return !string.IsNullOrEmpty(encriptada) &&
                Comunes.EncriptadorWS.DesEncriptarCadena(encriptada) == ClaveDemo;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // ══ vitrina ═════════════════════════════════════════════════

    private static PlaygroundTrabajoResponseDTO FallaTrabajo(ErrorModelDTO error) =>
        new() { Success = false, Error = error };

    /// <summary>
    /// The showcase combines the on/off flag, every rubro in CatalogoPiezas, and each stored demo
    /// mapped with the folder and EmpresasDeLaQueSirve.
    /// </summary>
    public PlaygroundVitrinaResponseDTO Vitrina()
    {
        var carpeta = Carpeta(out _);
        var sirve = EmpresasDeLaQueSirve();
        return new PlaygroundVitrinaResponseDTO
        {
            Success = true,
            Prendida = VitrinaPrendida(),
            Rubros = CatalogoPiezas.Rubros.Select(r => new PlaygroundVitrinaRubroDTO
            {
                Id = r.Id, Nombre = r.Nombre, Bajada = r.Bajada
            }).ToList(),
            Demos = VitrinaDemos.Leer().Select(f => ADtoDeVitrina(f, carpeta, sirve)).ToList()
        };
    }

    /// <summary>Carga o recarga la base de una demo de la vitrina a partir de un backup
    /// ya subido, con las piezas y el circuito de su rubro. Pasa por la misma cola
    /// que el resto de los trabajos.</summary>
    public PlaygroundTrabajoResponseDTO CargarVitrina(PlaygroundVitrinaDemoRequestDTO pedido,
        string? usuario, int numeroUsuario)
    {
        // Checks run in order: folder, server config, sample-data confirmation, demo identity,
        // rubro, upload, disk space and pending job. Only when all pass is the job queued, and the
        // method returns at once with it.
        var carpeta = Carpeta(out var razon);
        if (carpeta == null)
        {
            return FallaTrabajo(CreateParameterError(razon));
        }
        var config = PlaygroundRutas.Servidor(configuracion, empresas, out razon);
        if (config == null)
        {
            return FallaTrabajo(CreateParameterError(razon));
        }
        if (!pedido.EsDeEjemplo)
        {
            return FallaTrabajo(CreateParameterError("Confirmá que es una base de ejemplo, sin datos de clientes: lo que se carga en la vitrina lo puede ver cualquiera que entre a la landing."));
        }
        var fichas = VitrinaDemos.Leer();
        var existente = (VitrinaDemoFicha?)null;
        string id;
        var nombre = (pedido.Nombre ?? string.Empty).Trim();
        // With an Id, an existing demo is reloaded and a blank name keeps its current one. Without
        // an Id, a new id is derived from the name and must not collide with a stored demo.
        if (!string.IsNullOrWhiteSpace(pedido.Id))
        {
            existente = fichas.FirstOrDefault(f => Igual(f.Id, pedido.Id!.Trim()));
            if (existente == null)
            {
                return FallaTrabajo(CreateNotFoundError($"No hay una demo «{pedido.Id}» en la vitrina."));
            }
            id = existente.Id;
            if (nombre.Length == 0) nombre = existente.Nombre;
        }
        else
        {
            // Names shorter than two characters after trimming are rejected.
            if (nombre.Length < 2)
            {
                return FallaTrabajo(CreateParameterError("Falta el nombre de la demo."));
            }
            var nuevo = VitrinaDemos.IdDe(nombre);
            if (nuevo == null)
            {
                return FallaTrabajo(CreateParameterError("El nombre de la demo tiene que tener letras o números."));
            }
            if (fichas.Any(f => Igual(f.Id, nuevo)))
            {
                return FallaTrabajo(CreateParameterError($"Ya hay una demo «{nombre}» en la vitrina. Para cambiarle la base, cargala desde su tarjeta."));
            }
            id = nuevo;
        }
        // A blank rubro keeps the existing demo's rubro; an unknown one leaves piezas null and is
        // rejected.
        var rubro = string.IsNullOrWhiteSpace(pedido.Rubro) ? existente?.Rubro : pedido.Rubro;
        var piezas = CatalogoPiezas.Buscar(rubro);
        if (piezas == null)
        {
            return FallaTrabajo(CreateParameterError("Elegí el rubro de la demo: de ahí salen sus piezas y su circuito."));
        }
        // el backup ya tiene que estar subido del todo
        var origen = PlaygroundSubidas.Ruta(carpeta, pedido.Subida ?? string.Empty);
        PlaygroundSubidas.Ficha? ficha;
        // ficha is assigned only when origen is non-null. Every path that leaves it null returns,
        // so it is set when used for the load below.
        if (origen == null || (ficha = PlaygroundSubidas.Leer(origen)) == null || !ficha.Completa)
        {
            return FallaTrabajo(CreateParameterError("No encuentro el backup subido: subilo de nuevo."));
        }
        var razonLugar = PlaygroundSubidas.FaltaLugarParaArmar(carpeta, origen);
        if (razonLugar != null)
        {
            return FallaTrabajo(CreateParameterError(razonLugar));
        }
        var alias = VitrinaDemos.Alias(id);
        // Pending jobs are keyed by "vitrina" and the alias, so a second load of the same demo is
        // refused while one is queued or running.
        if (_trabajos.Pendiente("vitrina", alias))
        {
            return FallaTrabajo(CreateParameterError($"Ya se está cargando una base para «{nombre}». Esperá a que termine."));
        }
        // Bajada falls back from the request to the existing demo and then to empty; Orden falls
        // back to the existing value and may stay null.
        var carga = new CargaDeVitrina(id, alias, nombre,
            (pedido.Bajada ?? existente?.Bajada ?? string.Empty).Trim(), piezas,
            pedido.Orden ?? existente?.Orden, carpeta, config, origen, ficha.Nombre, usuario);
        // The lambda runs later on the queue and only sees the values already validated and
        // captured in carga.
        var trabajo = _trabajos.Encolar("vitrina", "Vitrina: " + nombre, alias,
            usuario, numeroUsuario,
            (avance, ct) => CargarVitrinaAsync(carga, avance, ct));
        return new PlaygroundTrabajoResponseDTO { Success = true, Trabajo = trabajo };
    }

    /// <summary>Cambia los datos que muestra la vitrina (nombre, bajada, rubro y orden)
    /// sin tocar la demo ni sus piezas ni su circuito.</summary>
    public PlaygroundVitrinaResponseDTO CambiarVitrina(string id, PlaygroundVitrinaDemoRequestDTO pedido)
    {
        // The list is materialised so the edited ficha is the same object that Grabar writes back.
        var fichas = VitrinaDemos.Leer().ToList();
        var ficha = fichas.FirstOrDefault(f => Igual(f.Id, id));
        if (ficha == null)
        {
            return FallaVitrina(CreateNotFoundError($"No hay una demo «{id}» en la vitrina."));
        }
        // An empty but non-null Nombre does not fall back to the stored name, so it fails the
        // length check.
        var nombre = (pedido.Nombre ?? ficha.Nombre).Trim();
        if (nombre.Length < 2)
        {
            return FallaVitrina(CreateParameterError("Falta el nombre de la demo."));
        }
        var rubro = CatalogoPiezas.Buscar(string.IsNullOrWhiteSpace(pedido.Rubro) ? ficha.Rubro : pedido.Rubro);
        if (rubro == null)
        {
            return FallaVitrina(CreateParameterError("Ese rubro no está en el catálogo de piezas."));
        }
        ficha.Nombre = nombre;
        ficha.Bajada = (pedido.Bajada ?? ficha.Bajada).Trim();
        // The catalogue's Id is stored rather than the requested text, so the rubro always matches
        // an entry of CatalogoPiezas.
        ficha.Rubro = rubro.Id;
        ficha.Orden = pedido.Orden ?? ficha.Orden;
        VitrinaDemos.Grabar(fichas);
        // Listeners are told about this demo's alias; reordering uses "vitrina_" instead because
        // it touches every demo.
        _enVivo.Avisar("vitrina", VitrinaDemos.Alias(ficha.Id), null, null);
        return Vitrina();
    }

    /// <summary>Numera las demos de la vitrina en el orden de la lista; las que no
    /// vienen en ella quedan detras, en el orden en que ya estaban.</summary>
    public PlaygroundVitrinaResponseDTO OrdenarVitrina(List<string> ids)
    {
        var fichas = VitrinaDemos.Leer().ToList();
        // Unknown ids are dropped and repeated ones collapse through Distinct. With stored A, B, C
        // and ids C, X, C, the list becomes C alone; A and B then follow, numbered C=1, A=2, B=3.
        var orden = ids.Select(id => fichas.FirstOrDefault(f => Igual(f.Id, id)))
            .OfType<VitrinaDemoFicha>().Distinct().ToList();
        var n = 0;
        foreach (var ficha in orden.Concat(fichas.Except(orden)))
        {
            // Numbers start at 1 and run without gaps over every stored demo.
            ficha.Orden = ++n;
        }
        VitrinaDemos.Grabar(fichas);
        _enVivo.Avisar("vitrina", "vitrina_", null, null);
        return Vitrina();
    }
}
