using SabioAPI.GlobalUsings;
using Comunes;
using Comunes.Models;
using FirebirdSql.Data.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;
using SabioDbContext;
using System.Text.RegularExpressions;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Playground;
using QuataTia.Relevamiento;

namespace SabioAPI.Services.Playground
{
    /// <summary>
    /// Las demos del Playground: una base viva de ejemplo, por rubro, que cualquiera
    /// del equipo puede tocar y romper sin miedo a llevarse puesto un cliente.
    /// Cada demo es una base entera.
    /// </summary>
    public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
    {
        public async Task<PlaygroundDemoResponseDTO> CrearAsync(
            PlaygroundCrearRequestDTO pedido, string usuario, int numeroUsuario, CancellationToken ct)
        {
            string? error;
            var carpeta = Carpeta(out error);
            if (carpeta == null)
            {
                return Falla(ServiceErrorBase.CreateParameterError(error!));
            }

            var modelo = BuscarModelo(pedido.Modelo, carpeta);
            if (modelo == null)
            {
                return Falla(ServiceErrorBase.CreateParameterError(
                    "No conozco el modelo «" + pedido.Modelo + "». Pedí la lista de modelos."));
            }

            var nombre = (pedido.Nombre ?? "").Trim();
            if (nombre.Length < 3)
            {
                return Falla(ServiceErrorBase.CreateParameterError("Falta el nombre de la empresa demo."));
            }
            nombre = NombreLibre(nombre); // no hay dos demos con el mismo nombre: se numera la que falte

            var plantilla = Path.Combine(carpeta, modelo.Plantilla);
            if (!File.Exists(plantilla))
            {
                return Falla(ServiceErrorBase.CreateParameterError(
                    $"Falta la plantilla {modelo.Plantilla} en {carpeta}. Se arma con la skill erp-demo-rubros."));
            }

            var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out error);
            if (servidor == null)
            {
                return Falla(ServiceErrorBase.CreateParameterError(error!));
            }

            // De a una demo por vez en toda la app: crear dos a la vez se pisaría el alias y la copia.
            await Escritura.WaitAsync(ct);

            string? destino = null;
            bool aliasCreado = false;
            try
            {
                var cfg = Config();

                var desdeCliente = PlaygroundFabricaService.Plantillas(carpeta)
                    .FirstOrDefault(p => p.Id == modelo.Id);

                // Cada tipo tiene su propio cupo y su propia vigencia.
                var tipo = desdeCliente?.Copia == true
                    ? (PlaygroundTipos.EsDeCliente(pedido.Tipo) ? PlaygroundTipos.Normalizar(pedido.Tipo) : "copia")
                    : LoginCliente;
                var deCliente = PlaygroundTipos.EsDeCliente(tipo);
                // Only non-client demos can be on-request. A client base always uses
                // MaxBasesClientes.
                var aPedido = !deCliente && pedido.APedido;
                var cupo = deCliente ? cfg.MaxBasesClientes : (aPedido ? cfg.MaxDemosAPedido : cfg.MaxDemos);
                // Each kind is counted only against its own quota. All client bases share one
                // count whatever their APedido flag, while demos are split into on-request and
                // regular.
                var hay = Fichas().Count(f => PlaygroundTipos.EsDeCliente(TipoDe(f)) == deCliente
                                              && (deCliente || f.APedido == aPedido));
                if (hay >= cupo)
                {
                    return Falla(ServiceErrorBase.CreateParameterError(deCliente
                        ? $"Ya hay {cupo} bases de clientes. Borrá alguna antes de crear otra."
                        : (aPedido
                            ? $"Ya hay {cupo} demos a pedido. Borrá alguna vencida antes de crear otra."
                            : $"Ya hay {cupo} demos. Borrá alguna antes de crear otra.")));
                }

                string alias;
                if (string.IsNullOrWhiteSpace(pedido.Alias))
                {
                    alias = AliasLibre(nombre, carpeta);
                }
                else
                {
                    // The alias is lower-cased before validation and the uniqueness check, so
                    // "Acme" and "acme" collide.
                    alias = pedido.Alias.Trim().ToLowerInvariant();
                    // The pattern is one letter plus 2 to MaxAlias-1 letters or digits, so the
                    // total length is 3 to MaxAlias. With MaxAlias = 8, "ab1" and "abcdefgh" pass,
                    // while "ab" and "1abc" fail.
                    if (!Regex.IsMatch(alias, $"^[a-z][a-z0-9]{{2,{MaxAlias - 1}}}$"))
                    {
                        return Falla(ServiceErrorBase.CreateParameterError(
                            $"El alias tiene que ser corto: de 3 a {MaxAlias} letras o números, empezando con una letra."));
                    }
                    if (Ocupado(alias, carpeta))
                    {
                        return Falla(ServiceErrorBase.CreateParameterError($"El alias «{alias}» ya está usado."));
                    }
                }

                destino = RutaBase(carpeta, alias);

                // Una copia de cliente se mueve tal cual (con su sello); cualquier otra plantilla se clona.
                if (desdeCliente?.Copia == true && PlaygroundFabricaService.MoverBase(plantilla, destino))
                {
                    PlaygroundEstructura.TrasladarSello(plantilla, destino);
                    // From here on, plantilla points at the moved file, so the preparation queued
                    // below works on the demo's own base and not on a path that is now empty.
                    plantilla = destino;
                }
                else
                {
                    await ClonarAsync(servidor, plantilla, destino, ct);
                }

                RegistrarAlias(alias, nombre, destino, servidor, desdeCliente?.Copia == true);
                aliasCreado = true;

                // Una demo de ejemplo nace con la IA prendida; una base que se trajo de un cliente se queda como esté.
                if (!deCliente)
                {
                    PonerIaDeDemos(alias);
                }
                if (desdeCliente?.Copia != true)
                {
                    await RenombrarEmpresaAsync(alias, nombre, ct);
                }

                // Vence counts whole days from today, not from the creation instant. A 30-day type
                // created at any hour today expires on the same date.
                var ficha = new Ficha
                {
                    Alias = alias, Nombre = nombre,
                    Prospecto = string.IsNullOrWhiteSpace(pedido.Prospecto) ? null : pedido.Prospecto.Trim(),
                    Cuenta = pedido.Cuenta is > 0 ? pedido.Cuenta : null,
                    APedido = aPedido,
                    Modelo = modelo.Id, Base = destino, Creador = usuario,
                    Creada = DateTime.Now,
                    Vence = DateTime.Today.AddDays(DiasDeVigencia(tipo)),
                    Copia = desdeCliente?.Copia == true,
                    Tipo = tipo, Origen = desdeCliente?.Origen, ResumenOrigen = desdeCliente?.Resumen
                };
                if (desdeCliente != null)
                {
                    foreach (var (id, respuesta) in desdeCliente.Relevamiento
                                 .Where(r => PlaygroundCatalogo.IdsPreguntas().Contains(r.Key)))
                    {
                        // «Con cuál sistema trabajan» no se cuenta como relevado, salvo en una copia.
                        if (!desdeCliente.Copia && string.Equals(id, "negocio.sistema_actual",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Answers brought in from the template are marked as coming from the base,
                        // and also from the card when the template lists them there.
                        // ResponderAsync clears both marks when someone answers by hand.
                        ficha.Respuestas[id] = respuesta;
                        ficha.DeLaBase.Add(id);
                        if (desdeCliente.DeLaFicha.Contains(id, StringComparer.OrdinalIgnoreCase))
                        {
                            ficha.DeLaFicha.Add(id);
                        }
                    }
                }

                GrabarFicha(ficha);
                _enVivo.Avisar("creada", alias);

                EncolarPreparacion(ficha, modelo, plantilla, usuario, numeroUsuario);

                return new PlaygroundDemoResponseDTO { Success = true, Demo = ADto(ficha) };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Playground: no se pudo crear la demo {Nombre} ({Modelo})", nombre, modelo.Id);
                // The alias is passed only once RegistrarAlias has run, so undo never removes a
                // registry entry that this call did not add. destino is still null if the failure
                // came before line 114.
                // A client copy that was moved in goes back to where it came from instead of being dropped.
                var movida = destino != null && plantilla == destino;
                await DeshacerAsync(aliasCreado ? AliasDeBase(destino) : null, movida ? null : destino, servidor);
                if (movida)
                {
                    var origen = Path.Combine(carpeta, modelo.Plantilla);
                    if (PlaygroundFabricaService.MoverBase(destino!, origen))
                    {
                        PlaygroundEstructura.TrasladarSello(destino!, origen);
                    }
                }
                return Falla(ServiceErrorBase.CreateGenericError("No se pudo crear la demo. No quedó nada a medias.", ex));
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>Reserva un alias libre y la ruta de su base.</summary>
        public async Task<(string? Alias, string? Archivo, string? Error)> ReservarBaseAsync(string nombre, CancellationToken ct)
        {
            var carpeta = Carpeta(out var error);
            if (carpeta == null) return (null, null, error);
            // Reserving under the write lock keeps two concurrent reservations from getting the
            // same free alias.
            await Escritura.WaitAsync(ct);
            try
            {
                var alias = AliasLibre(nombre, carpeta);
                return (alias, RutaBase(carpeta, alias), null);
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>
        /// Anota en la lista y en el registro de empresas una base ya armada.
        /// Idempotente: si el alias ya está anotado, no toca nada.
        /// </summary>
        /// <param name="tipo">De qué es la base; cuánto vive la ficha sale de acá.</param>
        public async Task<PlaygroundDemoDTO?> RegistrarBaseAsync(string alias, string nombre, string archivo,
            string tipo, string? origen, string? trabajo, string? rol, string creador, CancellationToken ct)
        {
            var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out _);
            if (servidor == null) return null;

            await Escritura.WaitAsync(ct);
            try
            {
                // If the alias already has a card, the call returns that card and changes nothing,
                // so repeating the call is harmless.
                if (LeerFicha(alias) is { } ya) return ADto(ya); // ya estaba: nada que repetir

                // The registry entry is written before the card. If GrabarFicha throws, the alias
                // stays registered without a card.
                RegistrarAlias(alias, nombre, archivo, servidor, PlaygroundTipos.EsDeCliente(tipo));
                var ficha = new Ficha
                {
                    Alias = alias, Nombre = nombre, Modelo = $"{tipo}_{trabajo}", Base = archivo,
                    Creador = creador, Creada = DateTime.Now,
                    Vence = DateTime.Today.AddDays(DiasDeVigencia(tipo)),
                    Copia = true, Tipo = PlaygroundTipos.Normalizar(tipo), Origen = origen, Trabajo = trabajo, Rol = rol
                };
                GrabarFicha(ficha);
                _enVivo.Avisar("creada", alias);
                return ADto(ficha);
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>Le vuelve a dar a la demo toda la vigencia de su tipo, contada desde hoy.</summary>
        public PlaygroundDemoResponseDTO Extender(string alias)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
            {
                return Falla(ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "»."));
            }
            // The new expiry date is computed from today, not added to the old one. Extending
            // twice on the same day gives the same date.
            ficha.Vence = DateTime.Today.AddDays(DiasDeVigencia(TipoDe(ficha)));
            GrabarFicha(ficha);
            _enVivo.Avisar("cambio", ficha.Alias);
            return new PlaygroundDemoResponseDTO { Success = true, Demo = ADto(ficha) };
        }

        /// <summary>
        /// Cambia la base de una demo por otra del Playground y borra la vieja.
        /// Devuelve null si salió bien, o el motivo por el que no se hizo.
        /// </summary>
        public async Task<string?> CambiarBaseAsync(string alias, string nuevaBase, CancellationToken ct)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
            {
                return "No hay una demo «" + alias + "».";
            }
            // Both bases must be Playground bases. The new file needs the demo prefix; the old one
            // may have the demo prefix or "CLI_". The old base is deleted below, so anything
            // outside the Playground is refused.
            var archivoViejo = Path.GetFileName(ficha.Base);
            if (!Path.GetFileName(nuevaBase).StartsWith(PrefijoBase, StringComparison.OrdinalIgnoreCase)
                || (!archivoViejo.StartsWith(PrefijoBase, StringComparison.OrdinalIgnoreCase)
                    && !archivoViejo.StartsWith("CLI_", StringComparison.OrdinalIgnoreCase)))
            {
                return "Sólo se cambia la base de una demo por otra base del Playground.";
            }

            var vieja = ficha.Base;
            if (string.Equals(vieja, nuevaBase, StringComparison.OrdinalIgnoreCase))
            {
                return null; // ya usa esa base: no hay nada que cambiar ni borrar
            }
            await Escritura.WaitAsync(ct);
            try
            {
                // The order is registry first, then the card, then the structure file. All of this
                // happens under the lock, so readers see the new base before the old file is
                // deleted.
                CambiarEmpresas((lista, _) =>
                {
                    if (!lista.TryGetValue(ficha.Alias, out var e)) return false;
                    e.Database = nuevaBase;
                    return true;
                });
                ficha.Base = nuevaBase;
                GrabarFicha(ficha);
                var estructura = Path.ChangeExtension(vieja, ".estructura.json");
                if (File.Exists(estructura))
                {
                    // The structure file follows the base and overwrites any structure file
                    // already next to the new base.
                    File.Move(estructura, Path.ChangeExtension(nuevaBase, ".estructura.json"), true);
                }
            }
            finally
            {
                Escritura.Release();
            }

            // The old base is deleted after the lock is released. If no server is configured, the
            // old file is left in place but the demo still reports success.
            var servidor = PlaygroundRutas.Servidor(configuracion, empresas, out _);
            if (servidor != null)
            {
                await BorrarBaseAsync(servidor, vieja);
            }
            _enVivo.Avisar("cambio", ficha.Alias);
            return null;
        }

        /// <summary>Saca la demo de la lista y del registro de empresas sin tocar su base.</summary>
        public async Task SoltarBaseAsync(string alias, CancellationToken ct)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null) return;

            await Escritura.WaitAsync(ct);
            try
            {
                // Only the registry entry and the card folder are removed. The database file and
                // its structure file stay on disk.
                CambiarEmpresas((lista, _) => lista.Remove(ficha.Alias));
                Directory.Delete(DirFicha(ficha.Alias), true);
            }
            finally
            {
                Escritura.Release();
            }
            _enVivo.Avisar("borrada", ficha.Alias);
        }

        /// <summary>Borra la demo entera: su base, su ficha, su estructura y sus puntos. Sólo bases del Playground.</summary>
        public async Task<ResponseModelDTO> BorrarAsync(string alias, CancellationToken ct)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
            {
                return new ResponseModelDTO
                {
                    Success = false, Error = ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "».")
                };
            }

            var archivo = Path.GetFileName(ficha.Base);
            // A "CLI_" file can be deleted only when the card records a Trabajo. Any other
            // non-prefixed base is refused.
            var deTrabajo = ficha.Trabajo != null && archivo.StartsWith("CLI_", StringComparison.OrdinalIgnoreCase);
            if (!archivo.StartsWith(PrefijoBase, StringComparison.OrdinalIgnoreCase) && !deTrabajo)
            {
                return new ResponseModelDTO
                {
                    Success = false,
                    Error = ServiceErrorBase.CreateParameterError("Esa base no es de una demo del Playground: no la borro.")
                };
            }

            await Escritura.WaitAsync(ct);
            try
            {
                // The demo is removed even when its base could not be dropped, for example because
                // it is still in use. That case is only logged as a warning below.
                var baseBorrada = await DeshacerAsync(ficha.Alias, ficha.Base, PlaygroundRutas.Servidor(configuracion, empresas, out _));
                QuitarIaDeLaDemo(ficha.Alias);
                Directory.Delete(DirFicha(ficha.Alias), true);
                var estructura = Path.ChangeExtension(ficha.Base, ".estructura.json");
                if (File.Exists(estructura))
                {
                    File.Delete(estructura);
                }
                // Points live in a "puntos" folder next to the base, one lower-case subfolder per
                // alias.
                var puntos = Path.Combine(Path.GetDirectoryName(ficha.Base)!, "puntos", ficha.Alias.ToLowerInvariant());
                if (Directory.Exists(puntos))
                {
                    Directory.Delete(puntos, true);
                }
                _enVivo.Avisar("borrada", ficha.Alias);
                if (!baseBorrada)
                {
                    MyLogger.logger.Warning("Playground: la demo {Alias} se sacó pero su base quedó en uso", ficha.Alias);
                }
                return new ResponseModelDTO { Success = true };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Playground: no se pudo borrar la demo {Alias}", alias);
                return new ResponseModelDTO
                {
                    Success = false, Error = ServiceErrorBase.CreateGenericError("No se pudo borrar la demo.", ex)
                };
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>El cuestionario de la demo, con lo que ya se contestó y lo que aplica según esas respuestas.</summary>
        public PlaygroundCuestionarioResponseDTO Cuestionario(string alias)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
            {
                return new PlaygroundCuestionarioResponseDTO
                {
                    Success = false, Error = ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "».")
                };
            }

            var secciones = PlaygroundCatalogo.Cuestionario();
            var arbol = PlaygroundCatalogo.Arbol(ficha.Respuestas);
            foreach (var pregunta in secciones.SelectMany(s => s.Preguntas))
            {
                pregunta.Respuesta = ficha.Respuestas.GetValueOrDefault(pregunta.Id);
                // An answer counts as coming from the base only while it still has a value.
                // DeLaFicha additionally requires DeLaBase.
                pregunta.DeLaBase = pregunta.Respuesta != null && ficha.DeLaBase.Contains(pregunta.Id);
                pregunta.DeLaFicha = pregunta.DeLaBase && ficha.DeLaFicha.Contains(pregunta.Id);
                pregunta.Aplica = arbol.Aplica(pregunta.Id);
            }
            return new PlaygroundCuestionarioResponseDTO { Success = true, Alias = ficha.Alias, Secciones = secciones };
        }

        /// <summary>
        /// Guarda respuestas del cuestionario en la ficha de la demo. Una respuesta vacía la borra;
        /// lo que se contesta a mano deja de contar como traído de la base.
        /// </summary>
        public async Task<PlaygroundDemoResponseDTO> ResponderAsync(string alias, Dictionary<string, string> respuestas,
            bool espejar = true, CancellationToken ct = default)
        {
            var ficha = LeerFicha(alias);
            if (ficha == null)
            {
                return Falla(ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "»."));
            }

            var ids = PlaygroundCatalogo.IdsPreguntas();
            // Keys are matched case-insensitively. One unknown key rejects the whole batch before
            // anything is written.
            var desconocidas = respuestas.Keys.Where(k => !ids.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
            if (desconocidas.Count > 0)
            {
                return Falla(ServiceErrorBase.CreateParameterError(
                    "No conozco estas preguntas: " + string.Join(", ", desconocidas) + "."));
            }

            var cambiadas = new List<string>();
            foreach (var (clave, respuesta) in respuestas.Where(r => ids.Contains(r.Key, StringComparer.OrdinalIgnoreCase)))
            {
                // The catalogue's own spelling of the id is used, so "Demo.Color" is stored as the
                // catalogue id.
                var id = ids.First(i => string.Equals(i, clave, StringComparison.OrdinalIgnoreCase));
                var antes = ficha.Respuestas.GetValueOrDefault(id);
                if (string.IsNullOrWhiteSpace(respuesta))
                {
                    ficha.Respuestas.Remove(id);
                }
                else
                {
                    ficha.Respuestas[id] = respuesta.Trim();
                }
                // Any manual submission drops both origin marks, even if the value sent equals the
                // stored one.
                ficha.DeLaBase.Remove(id);
                ficha.DeLaFicha.Remove(id);
                // A blank answer for a question that had none counts as no change. So does
                // resubmitting the same trimmed value.
                if (antes != ficha.Respuestas.GetValueOrDefault(id))
                {
                    cambiadas.Add(id);
                }
            }

            GrabarFicha(ficha);
            if (cambiadas.Contains("demo.color", StringComparer.OrdinalIgnoreCase))
            {
                // ColorDe can yield null. In that case the brand colour is left as it was.
                var color = ColorDe(ficha);
                if (color != null)
                {
                    PonerMarca(ficha.Alias, color);
                }
            }
            if (cambiadas.Count > 0)
            {
                _enVivo.Avisar("cambio", ficha.Alias, cambiadas);
            }
            if (espejar)
            {
                // All submitted keys are mirrored, not only the changed ones. Mirroring failures
                // never fail the response.
                await EspejarEnLaImplementacionAsync(ficha.Alias, respuestas.Keys.ToList(), ct);
            }
            return new PlaygroundDemoResponseDTO { Success = true, Demo = ADto(ficha) };
        }

        /// <summary>Lleva el relevamiento de la demo a su implementación; si falla, sólo queda anotado.</summary>
        private async Task EspejarEnLaImplementacionAsync(string aliasDemo, IReadOnlyCollection<string> preguntas, CancellationToken ct)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                // A new scope is created because the implementations service is resolved per
                // scope, while this service holds only the scope factory.
                await scope.ServiceProvider.GetRequiredService<IImplementacionesService>()
                    .EspejarRespuestasAsync("seldetia", aliasDemo, preguntas, ct);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Playground: no se pudo guardar en la implementación el relevamiento de la demo {Alias}", aliasDemo);
            }
        }

        /// <summary>Copia la plantilla en una base nueva con un backup y un restore de Firebird.</summary>
        private static async Task ClonarAsync(EmpresaConfig servidor, string plantilla, string destino, CancellationToken ct)
        {
            // The method refuses to overwrite an existing file, so a leftover base is never
            // replaced by a restore.
            if (File.Exists(destino))
            {
                throw new InvalidOperationException("Ya existe " + destino + ".");
            }

            // The temporary backup sits next to the destination and is deleted whether or not the
            // restore succeeds. A failed delete is only logged.
            var fbk = Path.ChangeExtension(destino, ".fbk");
            try
            {
                var backup = new FbBackup(PlaygroundFabricaService.Cadena(servidor, plantilla))
                {
                    Verbose = true, Options = FbBackupFlags.IgnoreLimbo
                };
                backup.BackupFiles.Add(new FbBackupFile(fbk));
                // An empty handler consumes the verbose service output.
                backup.ServiceOutput += (_, _) => { };
                await backup.ExecuteAsync(ct);

                var restore = new FbRestore(PlaygroundFabricaService.Cadena(servidor, destino))
                {
                    Verbose = true, Options = FbRestoreFlags.Create
                };
                restore.BackupFiles.Add(new FbBackupFile(fbk));
                restore.ServiceOutput += (_, _) => { };
                await restore.ExecuteAsync(ct);
            }
            finally
            {
                try
                {
                    if (File.Exists(fbk))
                    {
                        File.Delete(fbk);
                    }
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Playground: quedó el backup temporal {Fbk}", fbk);
                }
            }
        }

        private void RegistrarAlias(string alias, string nombre, string destino, EmpresaConfig servidor, bool deCliente)
        {
            // Cada demo se reconoce por su color.
            var color = ColoresDeDemo[Random.Shared.Next(ColoresDeDemo.Length)];
            CambiarEmpresas((lista, soloConsola) =>
            {
                lista[alias] = new Empresa
                {
                    Nombre = deCliente ? "Playground · " + nombre : "Demo · " + nombre,
                    Server = servidor.Server, Database = destino, Port = servidor.Port.ToString(),
                    User = servidor.User, Pass = servidor.Pass,
                    SoloConsola = soloConsola,
                    // Las demos de ejemplo vienen completas para que se vea el sistema entero;
                    // lo que le vendan a un cliente arranca por los tableros y se agrega después.
                    Funciones = deCliente ? new FuncionesEmpresa { Selrovik = true, Tableros = true } :
                        new FuncionesEmpresa { Selrovik = true, Tableros = true, Agenda = true, Planner = true },
                    ClaveAnthropic = deCliente ? "" : (Config().IaDemos.ClaveAnthropic ?? "").Trim(),
                    ColorMarca = color
                };
                return true;
            });
        }

        /// <summary>
        /// Cambia el registro de empresas del playground: el appsettings del stack (si lo hay)
        /// y el del proceso, cuando alguno cambió. El del proceso también se vuelve a cargar.
        /// </summary>
        private void CambiarEmpresas(Func<Dictionary<string, Empresa>, bool, bool> cambio)
        {
            if (PlaygroundRutas.HayStack)
            {
                var delStack = AppSettingsService.DeArchivo(PlaygroundRutas.AppSettingsDelStack);
                var settingsStack = delStack.GetAppSettings();
                // Each file is saved only when the callback reports a change. Only the process
                // settings are reloaded afterwards.
                if (cambio(settingsStack.Settings.Empresas, false))
                {
                    delStack.SaveAppSettingsConRespaldo(settingsStack, delStack.GetVersion());
                }
            }

            var settings = appSettings.GetAppSettings();
            if (cambio(settings.Settings.Empresas, PlaygroundRutas.HayStack))
            {
                appSettings.SaveAppSettingsConRespaldo(settings, appSettings.GetVersion());
                Recargar();
            }
        }

        /// <summary>Le da un color a las demos que no tienen el suyo.</summary>
        public int DarColorALasDemos()
        {
            // The set of demo aliases is read before the lock is taken. Registry entries that are
            // not demos are never recoloured.
            var demos = Fichas().Select(f => f.Alias).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Escritura.Wait();
            try
            {
                var dados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int cuantas = 0;
                CambiarEmpresas((lista, _) =>
                {
                    foreach (var (alias, e) in lista)
                    {
                        if (!demos.Contains(alias) || !string.IsNullOrWhiteSpace(e.ColorMarca)) continue;
                        // Within one run, demos with the same name get the same colour. For
                        // example, two "Demo · Acme" entries share one random pick.
                        e.ColorMarca = dados.TryGetValue(e.Nombre ?? "", out var c)
                            ? c : dados[e.Nombre ?? ""] = ColoresDeDemo[Random.Shared.Next(ColoresDeDemo.Length)];
                        cuantas++;
                    }
                    // The callback runs once per registry, and cuantas keeps counting across both.
                    // The number returned can therefore exceed the number of demos when a stack
                    // exists.
                    return cuantas > 0;
                });
                return cuantas;
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>Le pone el color a la marca de la demo en el registro de empresas.</summary>
        private void PonerMarca(string alias, string color)
        {
            Escritura.Wait();
            try
            {
                CambiarEmpresas((lista, _) =>
                {
                    // If the colour is already the same, nothing is saved and nothing is reloaded.
                    if (!lista.TryGetValue(alias, out var e) || e.ColorMarca == (color ?? "")) return false;
                    e.ColorMarca = color ?? "";
                    return true;
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Warning(ex, "Playground: no se pudo poner el color de la marca a la demo {Alias}", alias);
            }
            finally
            {
                Escritura.Release();
            }
        }

        /// <summary>
        /// Saca la demo de las empresas (si se pasa el alias) y borra su base del servidor. Los que
        /// llaman ya tienen <see cref="Escritura"/>. Devuelve si la base ya no está (false: quedó, p. ej. en uso).
        /// </summary>
        private async Task<bool> DeshacerAsync(string? alias, string? destino, EmpresaConfig? servidor)
        {
            if (alias != null) CambiarEmpresas((lista, _) => lista.Remove(alias));
            if (destino == null || !File.Exists(destino)) return true;
            if (servidor == null) return false;
            try { await BorrarBaseAsync(servidor, destino); }
            catch (Exception ex) { MyLogger.logger.Warning(ex, "Playground: no se pudo borrar la base {Base}", destino); }
            return !File.Exists(destino);
        }

        /// <summary>El color de la marca que respondió el relevamiento (`demo.color`), como #hex; null si no hay uno válido.</summary>
        private static string? ColorDe(Ficha ficha) =>
            ficha.Respuestas.GetValueOrDefault("demo.color")?.Trim() is { } c && Regex.IsMatch(c, "^#?([0-9a-fA-F]{3}){1,2}$") ? "#" + c.TrimStart('#').ToLowerInvariant() : null;

        /// <summary>Le pone el nombre a la empresa de la base armada.</summary>
        private async Task RenombrarEmpresaAsync(string alias, string nombre, CancellationToken ct)
        {
            await using var db = dbFactory.CreateDbContext(alias);
            // The company with the lowest Numero is renamed. An empty table leaves the base
            // untouched.
            var empresa = await db.Empresas.OrderBy(e => e.Numero).FirstOrDefaultAsync(ct);
            if (empresa is null) return;
            // El nombre se guarda de a lo sumo 40 caracteres.
            var corto = nombre.Length > 40 ? nombre[..40] : nombre;
            empresa.Nombre = corto;
            empresa.Denomi = corto;
            await db.SaveChangesAsync(ct);
        }
    }
}
