/*
 * Reads and maintains groups, user-to-group memberships (USUXGRU), per-group menu rows (GRUXMEN),
 * shared lookup lists, user records and the x-LOG-SABIO log through the shared context db. Every
 * public method first clears the error state with LimpiarError. On failure it logs the exception
 * and records it with EstablecerError, except that some methods rethrow cancellation untouched;
 * read methods then return an empty or null result, while the membership writers rethrow. Private
 * helpers only stage inserts and deletes, and the public method commits them with a single
 * SaveChangesAsync. The permissions matrix is read by ObtenerMatrizUsuariosGruposAsync and written
 * by GuardarPermisosMatrizAsync, which turns each quadrant row into USUXGRU insertions or removals
 * over one effective group set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using SabioAPI.Constants;
using SabioAPI.Controllers;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;
using static Comunes.Errores.ErrorHelper;

namespace SabioAPI.Services
{
    // ──────────────────────────────────────────────────────────────────────────
    // Servicio de gestión de usuarios, grupos y permisos de menú.
    // Lee y escribe en las tablas GRUPOS, GRUXMEN, USUXGRU, MENU y x-LOG-SABIO.
    // ──────────────────────────────────────────────────────────────────────────
    public sealed class GestionUsuariosService : ServiceErrorBase, IGestionUsuariosService
    {
        // ────────────────────────────────────────────────────────────────────
        // Construye la estructura de menú para un usuario leyendo GRUPOS, USUXGRU
        // y GRUXMEN según los grupos a los que pertenece.
        //
        // numUsu  Número de usuario.
        // alias   Alias del usuario.
        // ct      Token de cancelación.
        // ────────────────────────────────────────────────────────────────────
        public async Task<IReadOnlyList<GrupoDTO>> LeerPermisosGruposUsuarioAsync(
            short numUsu,
            string alias,
            CancellationToken ct)
        {
            // Resets the error state that EstablecerError sets, so an earlier call's failure on
            // this instance is not reported for this one.
            LimpiarError();

            try
            {
                // Clearing the change tracker discards every entity the context was tracking,
                // including unsaved changes staged by earlier work on the same context, before
                // this read runs.
                db.ChangeTracker.Clear();

                MyLogger.logger.Debug($"Realizando consulta canGrupUsu:Usuario {numUsu} con BDD:{bgse.database} Instancia:{bgse.host}:{bgse.port}");

                // The Root user (UsuariosConstants.Root) sees every group. Any other user sees
                // only groups that have a USUXGRU row with Usuari equal to numUsu, so a user with
                // no memberships gets an empty list. Example: user 12 with rows for groups 2 and 5
                // receives exactly those two groups. Each group's Menu is built in the same query
                // from its GRUXMEN rows sorted by Valor1. EnPerfil is fixed at 1, and Grupo,
                // NumGrupos and Descripcion repeat Numero and Nombre.
                List<GrupoDTO> listaGrupos = await db.Grupos
                    .AsNoTracking()
                    .Where(g => (numUsu == UsuariosConstants.Root)
                             || db.Usuxgru.Any(m => m.Usuari == numUsu && m.Numero == g.Numero))
                    .Select(g => new GrupoDTO
                    {
                        Numero      = g.Numero,
                        Nombre      = g.Nombre,
                        Activo      = g.Activo == 1,
                        Grupo       = g.Numero,
                        EnPerfil    = 1,
                        NumGrupos   = g.Numero,
                        Descripcion = g.Nombre,
                        AppWeb      = g.AppWeb,
                        Menu        = db.GruXMen
                                        .Where(m => m.Numero == g.Numero)
                                        .OrderBy(m => m.Valor1)
                                        .Select(gm => new MenuDTO
                                        {
                                            ValorMen  = gm.Valormen,
                                            Enabled   = gm.Enabled,
                                            Htmpage   = gm.Htmpage,
                                            Imagen    = gm.Imagen,
                                            Tipooption = gm.Tipooption,
                                            Orden     = gm.Valor1
                                        }).ToList()
                    })
                    .ToListAsync(bgse.ct);

                return listaGrupos;
            }
            catch (Exception ex)
            {
                // On failure the caller gets an empty array, the same shape as a user with no
                // groups; only the recorded error tells the two cases apart.
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return Array.Empty<GrupoDTO>();
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // CRUD de grupos y matriz de permisos
        // ════════════════════════════════════════════════════════════════════

        // Devuelve el catálogo completo de grupos (solo administradores).
        // numUsuario se mantiene por compatibilidad con el controlador; no filtra por pertenencia.
        // Incluye MFA específico de cada grupo.
        // Calcula MfaUsuariosEnGrupo y MfaRolStatsGrupo en el servidor.
        public async Task<IReadOnlyList<GrupoListaDTO>> ListarGruposAsync(
            short numUsuario,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // Lists every group ordered by Numero, without filtering by membership.
                // MfaUsuariosEnGrupo counts the group's USUXGRU memberships. MfaRolStatsGrupo
                // counts only the members whose user has a Perfiles entry for this same group with
                // Mfa_Requerido true, and MenusAsignados counts GRUXMEN rows. Example: three
                // members, one with such a profile row, gives 3 and 1. The database computes the
                // counts as part of the query, without loading the members.
                List<GrupoListaDTO> lista = await db.Grupos
                    .AsNoTracking()
                    .OrderBy(g => g.Numero)
                    .Select(g => new GrupoListaDTO
                    {
                        Numero                   = g.Numero,
                        Nombre                   = g.Nombre,
                        NombreLarga              = g.NombreLarga,
                        CostesAltaPresupuesto    = g.CostesAltaPresupuesto,
                        Activo                   = g.Activo == 1,
                        AppWeb                   = g.AppWeb,
                        MfaRequerido             = g.Mfa_Requerido,
                        MfaGracia                = g.Mfa_Gracia,
                        MfaAplicaPw              = g.Mfa_Aplica_Pw,
                        MfaAplicaApp             = g.Mfa_Aplica_App,
                        MfaFecha                 = g.Mfa_Fecha,
                        MfaUsuariosEnGrupo       = g.UsuariosXGrupo.Count(),
                        MfaRolStatsGrupo         = g.UsuariosXGrupo.Count(ux =>
                                                       ux.UsuarioNav.Perfiles.Any(p =>
                                                           p.Gru == g.Numero
                                                           && p.Mfa_Requerido == true)),
                        MenusAsignados           = g.GruXMen.Count()
                    })
                    .AsSplitQuery()
                    .ToListAsync(ct);

                return lista;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                // A failure yields an empty list, which only the recorded error distinguishes from
                // a database with no groups.
                return new List<GrupoListaDTO>();
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Configura los defaults MFA del grupo cuando el request no trae campos MFA (paridad legacy).
        // ────────────────────────────────────────────────────────────────────
        private static void ConfigurarMfaDefaultsSiNoEnviado(GuardarGrupoDto request, GruposModel entidad)
        {
            // The defaults depend only on MfaRequerido being null. A request that sends MfaGracia
            // without MfaRequerido still gets every default, and AplicarConjuntosMfaGrupo may then
            // overwrite single fields. When MfaRequerido is sent, none of these columns are
            // written here, Mfa_Fecha included.
            if (request.MfaRequerido is not null)
                return;

            entidad.Mfa_Requerido = false;
            entidad.Mfa_Gracia    = 10;
            entidad.Mfa_Aplica_Pw  = false;
            entidad.Mfa_Aplica_App = true;
            // Mfa_Fecha is stamped in UTC, and no other step of GuardarGrupoAsync sets it, so it
            // marks when the defaults were applied; the Set* flags never change it.
            entidad.Mfa_Fecha      = DateTimeOffset.UtcNow;
        }

        // ────────────────────────────────────────────────────────────────────
        // Aplica los campos principales del request sobre la entidad del grupo.
        // ────────────────────────────────────────────────────────────────────
        private static void AplicarCamposBasicosGrupo(GuardarGrupoDto request, GruposModel entidad)
        {
            // These five fields are overwritten unconditionally on both create and update. An
            // update request must therefore carry the current value of every field it does not
            // mean to change, because an omitted value is written as it arrives.
            entidad.Nombre                = request.Nombre;
            entidad.NombreLarga           = request.NombreLarga;
            // The boolean is stored as 1 or 0 in the short column, which matches the Activo == 1
            // tests used when groups are read back.
            entidad.Activo                = request.Activo ? (short)1 : (short)0;
            entidad.AppWeb                = request.AppWeb;
            entidad.CostesAltaPresupuesto = request.CostesAltaPresupuesto;
        }

        // ────────────────────────────────────────────────────────────────────
        // Aplica los conjuntos Set*Mfa sobre la entidad del grupo.
        // ────────────────────────────────────────────────────────────────────
        private static void AplicarConjuntosMfaGrupo(GuardarGrupoDto request, GruposModel entidad)
        {
            // Each MFA column changes only when its Set flag is true, so an update can change one
            // field and leave the rest. A flag sent with a null value stores that null:
            // SetMfaRequerido true with MfaRequerido null clears Mfa_Requerido.
            if (request.SetMfaRequerido)  entidad.Mfa_Requerido  = request.MfaRequerido;
            if (request.SetMfaGracia)     entidad.Mfa_Gracia     = request.MfaGracia;
            if (request.SetMfaAplicaPw)   entidad.Mfa_Aplica_Pw  = request.MfaAplicaPw;
            if (request.SetMfaAplicaApp)  entidad.Mfa_Aplica_App = request.MfaAplicaApp;
        }

        // Crea un grupo nuevo o actualiza uno existente.
        // Cuando request.Mfa* es null, se mantienen los defaults legacy:
        //   Mfa_Requerido=false, Mfa_Gracia=10, Mfa_Aplica_Pw=false, Mfa_Aplica_App=true.
        public async Task<GrupoDTO?> GuardarGrupoAsync(
            GuardarGrupoDto request,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                GruposModel? entidad;
                bool esNuevo;

                // A Numero means an update of an existing group, and no Numero means a creation. A
                // Numero that matches no group is not turned into a creation: the method records
                // an error and returns null without saving.
                if (request.Numero.HasValue)
                {
                    entidad = await db.Grupos
                        .FirstOrDefaultAsync(g => g.Numero == request.Numero.Value, ct);

                    if (entidad is null)
                    {
                        EstablecerError($"Grupo {request.Numero.Value} no encontrado.");
                        return null;
                    }

                    esNuevo = false;
                }
                else
                {
                    entidad       = new GruposModel();
                    esNuevo       = true;
                    entidad.Activo = 1;
                }

                AplicarCamposBasicosGrupo(request, entidad);

                // MFA defaults apply only on creation, before the sent Set* fields. Updates go
                // through the Set* flags only, so an update never resets MFA to the defaults.
                if (esNuevo)
                    ConfigurarMfaDefaultsSiNoEnviado(request, entidad);
                // Example for a new group with MfaRequerido null, SetMfaGracia true and MfaGracia
                // 30: the defaults write Mfa_Gracia 10, this call overwrites it with 30, and the
                // other defaults stay as set.
                AplicarConjuntosMfaGrupo(request, entidad);

                // The new entity is attached only after all its fields are set. An existing one is
                // already tracked from the lookup, so SaveChangesAsync writes just its modified
                // columns.
                if (esNuevo)
                    await db.Grupos.AddAsync(entidad, ct);

                await db.SaveChangesAsync(ct);

                // The result is built from the entity after saving, so it reflects the defaults,
                // the applied Set* values and any key the save assigned, rather than echoing the
                // request.
                return new GrupoDTO
                {
                    Numero                = entidad.Numero,
                    Nombre                = entidad.Nombre,
                    NombreLarga           = entidad.NombreLarga,
                    Activo                = entidad.Activo == 1,
                    AppWeb                = entidad.AppWeb,
                    CostesAltaPresupuesto = entidad.CostesAltaPresupuesto,
                    MfaRequerido          = entidad.Mfa_Requerido,
                    MfaGracia             = entidad.Mfa_Gracia,
                    MfaAplicaPw           = entidad.Mfa_Aplica_Pw,
                    MfaAplicaApp          = entidad.Mfa_Aplica_App,
                    MfaFecha              = entidad.Mfa_Fecha
                };
            }
            catch (Exception ex)
            {
                // A null result here looks the same as the not-found case above; callers tell the
                // two apart only by the recorded message.
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return null;
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Comprueba si el grupo tiene usuarios u opciones de menú asociados y
        // lanza InvalidOperationException si el borrado debe bloquearse.
        // ────────────────────────────────────────────────────────────────────
        private async Task ValidarSinDependenciasAsync(short numero, CancellationToken ct)
        {
            // The || runs the GRUXMEN query only when no USUXGRU row exists, so the check takes at
            // most two round trips. Either kind of row blocks deletion.
            bool tieneRolesOMenus = await db.Usuxgru.AnyAsync(x => x.Numero == numero, ct)
                                   || await db.GruXMen.AnyAsync(x => x.Numero == numero, ct);

            if (tieneRolesOMenus)
                throw new InvalidOperationException(
                    $"No se puede borrar el grupo {numero}: tiene usuarios u opciones de menú asociados.");
        }

        // Borra un grupo si no tiene usuarios ni opciones de menú asociados.
        // Devuelve false si hay dependencias y no se borra nada.
        public async Task<bool> BorrarGrupoAsync(short numero, CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // When dependencies exist, the InvalidOperationException is caught below, logged
                // and turned into false with its message recorded, and no row is removed.
                await ValidarSinDependenciasAsync(numero, ct);

                GruposModel? entidad = await db.Grupos.FirstOrDefaultAsync(g => g.Numero == numero, ct);

                if (entidad is null)
                {
                    EstablecerError($"Grupo {numero} no encontrado.");
                    return false;
                }

                // Only the GRUPOS row is removed. The check above found no USUXGRU or GRUXMEN rows
                // at that moment, so no membership or menu row is left pointing at the deleted
                // number.
                db.Grupos.Remove(entidad);
                await db.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return false;
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Comprueba si el usuario ya está asignado al grupo indicado.
        // ────────────────────────────────────────────────────────────────────
        private Task<bool> UsuarioYaEnGrupoAsync(short usuario, short numero, CancellationToken ct)
            => db.Usuxgru.AnyAsync(
                x => x.Usuari == usuario
                  && (short)x.Numero == numero
                  && !(x.Usuari == UsuariosConstants.Root && x.Numero == 4),
                ct);

        // ────────────────────────────────────────────────────────────────────
        // Crea y añade a la base de datos una fila de USUXGRU para el par (usuario, numero).
        // ────────────────────────────────────────────────────────────────────
        private async Task AgregarFilaUsuarioGrupoAsync(short numero, short usuario, CancellationToken ct)
        {
            // The group number is cast to byte for USUXGRU's Numero, so it must lie in 0–255;
            // lookups cast the column back to short to compare it with the short arguments. The
            // row is only staged, and the caller saves it.
            UsuxgruModel ux = new() { Numero = (byte)numero, Usuari = usuario };
            await db.Usuxgru.AddAsync(ux, ct);
        }

        // Añade un usuario a un grupo si no pertenece ya a él.
        public async Task AgregarUsuarioGrupoAsync(
            short numero,
            short usuario,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // UsuarioYaEnGrupoAsync matches Usuari and Numero, but it never reports the pair
                // of UsuariosConstants.Root and group 4 as present.
                bool existe = await UsuarioYaEnGrupoAsync(usuario, numero, ct);

                // Adding a membership that already exists does nothing, so repeated calls still
                // leave a single row.
                if (existe)
                    return;

                await AgregarFilaUsuarioGrupoAsync(numero, usuario, ct);
                await db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                // Unlike QuitarUsuarioGrupoAsync, this method logs every failure, cancellation
                // included, records it and then rethrows it to the caller.
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                throw;
            }
        }

        // Quita un usuario de un grupo de forma silenciosa (NoThrows).
        public async Task QuitarUsuarioGrupoAsync(
            short numero,
            short usuario,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // Only the first matching row is removed per call. When no row matches, the method
                // returns without error, so removing a user from a group they are not in succeeds
                // quietly.
                UsuxgruModel? ux = await db.Usuxgru
                    .FirstOrDefaultAsync(x => x.Usuari == usuario && (short)x.Numero == numero, ct);

                if (ux is null)
                    return;

                db.Usuxgru.Remove(ux);
                await db.SaveChangesAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general catch, so it is neither logged nor
                // swallowed. Any other failure is logged, recorded and swallowed, and the caller
                // has to check the error state.
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
            }
        }

        // Devuelve los menús accesibles para la barra de fijación de un grupo.
        public async Task<IReadOnlyList<FijarOpcionMenuDTO>> ListarOpcionesFijarMenusAsync(
            IReadOnlyList<short> gruposIds,
            short rootBypass,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                MyLogger.logger.Debug(
                    $"Consulta opciones de menú para fijar. Grupos: {string.Join(",", gruposIds)}. BDD:{bgse.database}");

                // Root is detected by group: if any requested id equals rootBypass, the full
                // active menu catalogue is returned whatever the other ids are. Otherwise only
                // menus linked to the listed groups through GRUXMEN appear. Example: ids [3,
                // rootBypass] take the root path; ids [3, 7] return the menus of groups 3 and 7.
                bool esRoot = gruposIds.Contains(rootBypass);
                List<FijarOpcionMenuDTO> lista = esRoot
                    ? await ListarOpcionesMenuParaRootAsync(ct)
                    : await ListarOpcionesMenuParaUsuarioAsync(gruposIds, ct);
                return lista;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return new List<FijarOpcionMenuDTO>();
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Devuelve la lista completa de opciones de menú activas (bypass ROOT per-opción en legacy).
        // ────────────────────────────────────────────────────────────────────
        private async Task<List<FijarOpcionMenuDTO>> ListarOpcionesMenuParaRootAsync(CancellationToken ct)
            => await db.Menu
                .AsNoTracking()
                .Where(m => m.Activo == (short)1)
                .OrderBy(m => m.Nombre)
                .Take(500)
                .Select(m => new FijarOpcionMenuDTO
                {
                    Valormen   = m.Valormen,
                    Nombre     = m.Nombre,
                    Htmpage    = m.Htmpage,
                    Imagen     = m.Imagen,
                    Tipooption = m.Tipooption,
                    Valormenpadre = m.Valormenpadre,
                    Nivel         = m.Nivel,
                    Orden         = (short?)m.Orden
                })
                .ToListAsync(ct);

        // ────────────────────────────────────────────────────────────────────
        // Devuelve las opciones de menú accesibles para los grupos indicados (con Valor1/Orden).
        // ────────────────────────────────────────────────────────────────────
        private async Task<List<FijarOpcionMenuDTO>> ListarOpcionesMenuParaUsuarioAsync(
            IReadOnlyList<short> gruposIds,
            CancellationToken ct)
        {
            // Each GRUXMEN link to an active menu gives one row, so a menu shared by several
            // requested groups appears several times, each time with that group's Valor1. An empty
            // gruposIds yields no rows.
            var menuRows = await db.GruXMen
                .AsNoTracking()
                .Where(gm => gruposIds.Contains(gm.Numero) && gm.Menu.Activo == (short)1)
                .OrderBy(gm => gm.Menu.Nombre)
                .Select(gm => new
                {
                    gm.Menu.Valormen,
                    gm.Menu.Nombre,
                    gm.Menu.Htmpage,
                    gm.Menu.Imagen,
                    gm.Menu.Tipooption,
                    gm.Menu.Valormenpadre,
                    gm.Menu.Nivel,
                    gm.Valor1
                })
                .ToListAsync(ct);

            // Grouping by Valormen keeps one row per menu, the first one in name order, and
            // Enumerable.GroupBy keeps the groups in that order. Example: a menu linked to groups
            // 3 (Valor1 5) and 7 (Valor1 2) yields one entry. The query does not order such
            // duplicates among themselves, so the Valor1 that becomes Orden follows the order in
            // which the database returns them.
            var valorMenFirst = menuRows
                .GroupBy(r => r.Valormen)
                .Select(g => g.First())
                .ToList();
            return valorMenFirst.Select(r => new FijarOpcionMenuDTO
            {
                Valormen      = r.Valormen,
                Nombre        = r.Nombre,
                Htmpage       = r.Htmpage,
                Imagen        = r.Imagen,
                Tipooption    = r.Tipooption,
                Valormenpadre = r.Valormenpadre,
                Nivel         = r.Nivel,
                Orden         = r.Valor1
            }).ToList();
        }

        // Guarda el orden Valor1 de una opción dentro de un grupo. Si no existe
        // la fila GRUXMEN la crea con Enabled=1/Privado=0 por defecto.
        public async Task GuardarOrdenGrupoMenuAsync(
            short numeroGrupo,
            string valormen,
            short valor1,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // The (Numero, Valormen) pair identifies the GRUXMEN row, so this works as an
                // upsert: an existing row only gets its Valor1 replaced and keeps its Enabled and
                // Privado values.
                GruXMenModel? fila = await db.GruXMen
                    .FirstOrDefaultAsync(x => x.Numero == numeroGrupo && x.Valormen == valormen, ct);

                if (fila is null)
                {
                    // A new link starts enabled and not private. Saving an order for a menu the
                    // group lacked therefore also adds that menu to the GRUXMEN rows read by
                    // LeerPermisosGruposUsuarioAsync and ListarOpcionesMenuParaUsuarioAsync.
                    fila = new GruXMenModel
                    {
                        Numero   = numeroGrupo,
                        Valormen = valormen,
                        Enabled  = (short)1,
                        Privado  = (short)0,
                        Valor1   = valor1
                    };
                    await db.GruXMen.AddAsync(fila, ct);
                }
                else
                {
                    fila.Valor1 = valor1;
                }

                await db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is logged and recorded, then rethrown.
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                throw;
            }
        }

        // Devuelve la matriz completa usuario×grupo con un flag esAdminForzado
        // que refleja si el grupo obligatorio está cubierto por RootBypass.
        public async Task<MatrizUsuariosGruposDTO> ObtenerMatrizUsuariosGruposAsync(
            IReadOnlyList<short> gruposAValidar,
            short rootBypass,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                MyLogger.logger.Debug($"Consulta matriz usuarios/grupos. BDD:{bgse.database} Instancia:{bgse.host}:{bgse.port}");

                // The set holds the groups checked for the forced-admin flag, and duplicates in
                // gruposAValidar collapse into one. ListarGruposSimpleAsync returns every group
                // with only its id and name, ordered by Numero, and it runs before the user rows
                // are built on the same context.
                HashSet<short> set = new(gruposAValidar);
                IReadOnlyList<GrupoSimpleDTO> grupos = await ListarGruposSimpleAsync(ct);
                IReadOnlyList<UsuarioMatrizFilaDTO> items = await ConstruirItemsMatrizAsync(set, rootBypass, ct);

                return new MatrizUsuariosGruposDTO { Grupos = grupos, Items = items };
            }
            catch (Exception ex)
            {
                // On failure both lists come back empty rather than null, so callers can bind the
                // result without null checks.
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return new MatrizUsuariosGruposDTO
                {
                    Grupos = new List<GrupoSimpleDTO>(),
                    Items  = new List<UsuarioMatrizFilaDTO>()
                };
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Devuelve el catálogo plano id/nombre de todos los grupos.
        // ────────────────────────────────────────────────────────────────────
        private Task<List<GrupoSimpleDTO>> ListarGruposSimpleAsync(CancellationToken ct)
            => db.Grupos
                .AsNoTracking()
                .OrderBy(g => g.Numero)
                .Select(g => new GrupoSimpleDTO
                {
                    Numero = g.Numero,
                    Nombre = g.Nombre
                })
                .ToListAsync(ct);

        // ────────────────────────────────────────────────────────────────────
        // Aplana la vista de relación usuario×grupo a filas de matriz, marcando los forzados.
        // ────────────────────────────────────────────────────────────────────
        private async Task<IReadOnlyList<UsuarioMatrizFilaDTO>> ConstruirItemsMatrizAsync(
            HashSet<short> set,
            short rootBypass,
            CancellationToken ct)
        {
            // The pairs come from inner joins, so only users with at least one membership in an
            // existing group appear in the matrix; a user without groups gets no row.
            List<(short UsuNum, string Alias, string Nombre, short GrupNum)> relaciones =
                await ListarRelacionesUsuarioGrupoAsync(ct);

            // Grouping and sorting happen in memory. Each user's GruposIds is distinct and
            // ascending, and EsAdminForzado is computed from the same distinct ids. Example: pairs
            // (12, u12, …, 5) and (12, u12, …, 2) give one row with GruposIds [2,5]. Number, Alias
            // and Nombre together form the key, so a number that came back with two different
            // aliases would produce two rows.
            IEnumerable<UsuarioMatrizFilaDTO> items = relaciones
                .GroupBy(x => new { x.UsuNum, x.Alias, x.Nombre })
                .Select(g => new UsuarioMatrizFilaDTO
                {
                    UsuNum = g.Key.UsuNum,
                    Alias  = g.Key.Alias,
                    Nombre = g.Key.Nombre,
                    GruposIds = g.Select(z => z.GrupNum).Distinct().OrderBy(n => n).ToList(),
                    EsAdminForzado = EsUsuarioAdminForzado(
                        g.Select(z => z.GrupNum).Distinct().ToList(), set, rootBypass)
                })
                .OrderBy(x => x.Alias);

            return items.ToList();
        }

        // ────────────────────────────────────────────────────────────────────
        // Devuelve la lista cruda (usuario, grupo) uniendo USUXGRU, USUARIOS y GRUPOS.
        // ────────────────────────────────────────────────────────────────────
        private async Task<List<(short UsuNum, string Alias, string Nombre, short GrupNum)>> ListarRelacionesUsuarioGrupoAsync(
            CancellationToken ct)
        {
            // Both sides of each join are cast to short so the keys have the same type; USUXGRU
            // stores the group number in a narrower column than GRUPOS.
            var joined =
                from ux in db.Usuxgru.AsNoTracking()
                join u in db.Usuarios.AsNoTracking()
                    on (short)ux.Usuari equals (short)u.Numero
                join g in db.Grupos.AsNoTracking()
                    on (short)ux.Numero equals g.Numero
                select new
                {
                    UsuNum = (short)ux.Usuari,
                    Alias  = u.Alias,
                    Nombre = u.Nombre,
                    GrupNum = (short)ux.Numero
                };

            // The database sorts by Alias and then by group. ConstruirItemsMatrizAsync sorts again
            // after grouping, so this order mostly fixes the order of pairs within each user.
            var lista = await joined
                .OrderBy(j => j.Alias)
                .ThenBy(j => j.GrupNum)
                .ToListAsync(ct);

            // The anonymous results are copied into named tuples so that the method can declare
            // them in its return type.
            List<(short UsuNum, string Alias, string Nombre, short GrupNum)> tuplas =
                new List<(short UsuNum, string Alias, string Nombre, short GrupNum)>();
            foreach (var j in lista)
            {
                tuplas.Add((j.UsuNum, j.Alias, j.Nombre, j.GrupNum));
            }

            return tuplas;
        }

        // ────────────────────────────────────────────────────────────────────
        // Determina si el usuario está cubierto por RootBypass en un grupo obligatorio.
        // ────────────────────────────────────────────────────────────────────
        private static bool EsUsuarioAdminForzado(
            IReadOnlyList<short> gruposUsuario,
            HashSet<short> gruposAValidar,
            short rootBypass)
        {
            // Returns true only when the user shares at least one group with gruposAValidar and
            // also belongs to rootBypass. Example with gruposAValidar {3} and rootBypass 1: groups
            // [1,3] give true, [1] gives false and [3] gives false. If rootBypass is itself in
            // gruposAValidar, membership in it alone is enough.
            return gruposAValidar.Overlaps(gruposUsuario) && gruposUsuario.Contains(rootBypass);
        }

        // ────────────────────────────────────────────────────────────────────
        // Añade un usuario a un grupo si aún no pertenece a él.
        // ────────────────────────────────────────────────────────────────────
        private async Task AgregarUsuarioGrupoSilenciosoAsync(short numero, short usuario, CancellationToken ct)
        {
            // Stages the row without saving, and uses the same UsuarioYaEnGrupoAsync duplicate
            // test as AgregarUsuarioGrupoAsync.
            bool existe = await UsuarioYaEnGrupoAsync(usuario, numero, ct);

            if (!existe)
                await AgregarFilaUsuarioGrupoAsync(numero, usuario, ct);
        }

        // Crea la fila USUXGRU si no existe. No borra el grupo de origen. Idempotente.
        public async Task AsignarUsuarioGrupoSemillaAsync(
            short numeroGrupo,
            short usuario,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // No membership is removed, so the user's other groups stay. For a pair that
                // already exists nothing is staged, and the save adds no new row. Cancellation is
                // rethrown without logging; other errors are logged, recorded and rethrown.
                await AgregarUsuarioGrupoSilenciosoAsync(numeroGrupo, usuario, ct);
                await db.SaveChangesAsync(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                throw;
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Inserta las filas USUXGRU deseadas faltantes a partir de un snapshot ya cargado.
        // ────────────────────────────────────────────────────────────────────
        private async Task InsertarFilasFaltantesAsync(
            IEnumerable<short> gruposObjetivo,
            HashSet<short> actuales,
            short numUsuario,
            CancellationToken ct)
        {
            // actuales is read before the loop and is not updated as rows are staged, so Distinct
            // is what keeps a repeated target id from being staged twice. Example: targets [2,5,5]
            // with actuales {2} stage one new row, for group 5. The byte cast requires ids in
            // 0–255.
            foreach (short n in gruposObjetivo.Distinct())
            {
                if (!actuales.Contains(n))
                    await db.Usuxgru.AddAsync(new UsuxgruModel { Numero = (byte)n, Usuari = numUsuario }, ct);
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Marca grupos de la matriz para un usuario.
        // Añade USUXGRU si marcado=true y no existe; elimina si marcado=false.
        // Grupos fuera de gruposAValidar no se tocan.
        // ────────────────────────────────────────────────────────────────────
        private async Task MarcarGruposMatrizUsuarioAsync(
            short numUsuario,
            IReadOnlyList<short> gruposAValidar,
            HashSet<short> permitidos,
            short rootBypass,
            bool marcado,
            CancellationToken ct)
        {
            // Snapshot: pares actuales del usuario para esos grupos
            var actuales = new HashSet<short>(
                await db.Usuxgru.AsTracking()
                    .Where(x => (short)x.Usuari == numUsuario && gruposAValidar.Contains((short)x.Numero))
                    .Select(x => (short)x.Numero)
                    .ToListAsync(ct));

            // With marcado true, the ids of permitidos that the user lacks are staged as new rows;
            // with marcado false, EliminarGruposMatrizUsuarioAsync stages deletions instead.
            // Nothing is saved here, because GuardarPermisosMatrizAsync saves once after all rows.
            if (marcado)
                await InsertarFilasFaltantesAsync(permitidos, actuales, numUsuario, ct);
            else
                await EliminarGruposMatrizUsuarioAsync(
                    numUsuario, gruposAValidar, permitidos, rootBypass, ct);
        }

        // ────────────────────────────────────────────────────────────────────
        // Elimina filas USUXGRU de un usuario, respetando el bypass.
        // ────────────────────────────────────────────────────────────────────
        private async Task EliminarGruposMatrizUsuarioAsync(
            short numUsuario,
            IReadOnlyList<short> gruposAValidar,
            HashSet<short> permitidos,
            short rootBypass,
            CancellationToken ct)
        {
            // A group is deleted when it is in gruposAValidar, is not in permitidos, and is not
            // the pair in which both the user number and the group number equal rootBypass.
            // ProcesarFilaMatrizAsync passes an empty permitidos on this path. Example:
            // gruposAValidar [2,5] and rootBypass 5 remove only group 2 for user 5, and both 2 and
            // 5 for user 9.
            IReadOnlyList<short> paraBorrar = gruposAValidar
                .Where(n => !permitidos.Contains(n) && !(numUsuario == rootBypass && n == rootBypass))
                .Distinct()
                .ToList();

            // An empty list returns before any query runs.
            if (paraBorrar.Count == 0)
                return;

            // The rows are loaded tracked so that RemoveRange can mark them deleted. Ids with no
            // row for this user are simply not found, and the deletions wait for the caller's
            // save.
            List<UsuxgruModel> filas = await db.Usuxgru
                .Where(x => (short)x.Usuari == numUsuario && paraBorrar.Contains((short)x.Numero))
                .ToListAsync(ct);

            if (filas.Count > 0)
                db.Usuxgru.RemoveRange(filas);
        }

        // ────────────────────────────────────────────────────────────────────
        // Normaliza la petición de matriz (lista elegida o derivada de los cuadrantes).
        // ────────────────────────────────────────────────────────────────────
        private static IReadOnlyList<short> ObtenerGruposEfectivosMatriz(GrabarPermisosMatrizDTO request)
        {
            // A non-empty GruposAceptadosIds takes precedence; otherwise the set is the union of
            // the accepted, rejected and "nothing" lists. Example: empty Ids with GruposAceptados
            // [5,2], GruposRechazados [2] and GruposNada [7] give [2,5,7]. Either way the result
            // is distinct and ascending.
            if (request.GruposAceptadosIds != null && request.GruposAceptadosIds.Count > 0)
                return request.GruposAceptadosIds.Distinct().OrderBy(n => n).ToList();

            return request.GruposAceptados
                .Concat(request.GruposRechazados)
                .Concat(request.GruposNada)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
        }

        // ────────────────────────────────────────────────────────────────────
        // Anota en la lista de usuarios afectados (evitando duplicados) y resuelve su alias.
        // ────────────────────────────────────────────────────────────────────
        private async Task AnadirUsuarioAfectadoAsync(
            List<GuardarUsuarioMatrizDTO> usuarios,
            short numUsuario,
            CancellationToken ct)
        {
            // A user already listed by number is skipped without a query. A number with no
            // USUARIOS row is still added, with an empty Alias.
            if (usuarios.Any(u => u.Numero == numUsuario))
                return;

            UsuariosModel? u = await db.Usuarios
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Numero == numUsuario, ct);

            usuarios.Add(new GuardarUsuarioMatrizDTO
            {
                Numero = numUsuario,
                Alias  = u?.Alias ?? ""
            });
        }

        // Guarda la matriz permitiendo grupos "sin asignar" en blanco.
        // Usa los GRANDES CUADRANTES para saber qué acción ejecutar por usuario:
        //  - fila en cuadrante 1 (Nada + Aceptado): QUITAR la fila USUXGRU
        //  - fila en cuadrante 2 (Aceptado + Rechazado): INSERTAR la fila USUXGRU
        //  - fila en otro caso: NO tocar (ni añadir ni quitar)
        public async Task GuardarPermisosMatrizAsync(
            GrabarPermisosMatrizDTO request,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // The effective set is computed once and shared by all rows, so every quadrant row
                // is judged against the same groups.
                HashSet<short> set = new(ObtenerGruposEfectivosMatriz(request));
                List<GuardarUsuarioMatrizDTO> usuarios = new();

                // Rows are processed in request order, and their inserts and deletes are only
                // staged. The single SaveChangesAsync below writes them together, and EF Core
                // wraps that save in a transaction when none is open, so a failing save stores
                // none of them.
                foreach (GrabarPermisosMatrizFilaDTO fila in request.GrandesCuadrantes)
                {
                    await AnadirUsuarioAfectadoAsync(usuarios, fila.UsuNum, ct);
                    await ProcesarFilaMatrizAsync(fila, set, request.RootBypass, ct);
                }

                await db.SaveChangesAsync(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                throw;
            }
        }

        // ────────────────────────────────────────────────────────────────────
        // Aplica la acción del cuadrante a un usuario de la matriz respetando el bypass.
        // Cuadrante 1 (Nada+Aceptado): quita del grupo obligatorio. Cuadrante 2 (Aceptado+Rechazado): añádelo como permitido.
        // Fila neutral: no se toca.
        // ────────────────────────────────────────────────────────────────────
        private async Task ProcesarFilaMatrizAsync(
            GrabarPermisosMatrizFilaDTO fila,
            HashSet<short> set,
            short rootBypass,
            CancellationToken ct)
        {
            // Removal needs the row's sum and accepted groups to each share at least one group with
            // the effective set, and its rejected groups none.
            bool quitarNada     = set.Overlaps(fila.GruposLaSuma) && !fila.GruposRechazados.Overlaps(set) && fila.GruposAceptados.Overlaps(set);
            // Insertion needs only the accepted and rejected groups to overlap the set.
            bool insertarPermit = set.Overlaps(fila.GruposAceptados) && set.Overlaps(fila.GruposRechazados);

            // The two conditions exclude each other: removal requires no rejected group in the set
            // and insertion requires one, so a row triggers at most one action. Examples with set
            // {2,5}: accepted {5}, rejected {9} and sum {2} remove groups 2 and 5; accepted {2}
            // and rejected {5} add whichever of 2 and 5 is missing; accepted {9} does nothing.
            if (!quitarNada && !insertarPermit)
                return;

            // Both paths pass the whole effective set as gruposAValidar. Insertion receives the
            // set itself as permitidos, so every missing group is added. Removal receives an empty
            // set, so every group in it becomes deletable, apart from the rootBypass pair.
            await MarcarGruposMatrizUsuarioAsync(
                fila.UsuNum,
                set.ToList(),
                permitidos: insertarPermit ? set : new HashSet<short>(),
                rootBypass: rootBypass,
                marcado:    insertarPermit,
                ct: ct);
        }

        // ════════════════════════════════════════════════════════════════════
        // Datos maestros para los desplegables compartidos
        // ════════════════════════════════════════════════════════════════════

        // Devuelve los idiomas predefinidos y los catálogos cliente/agentes.
        public async Task<DatosMaestrosUsuariosDTO> ObtenerDatosMaestrosAsync(CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // The two catalogue queries are awaited one after the other because a DbContext
                // does not allow a second operation to start before the previous one completes.
                // Idiomas comes from ListarIdiomas, a fixed list of five cultures, so it needs no
                // query. Clientes lists every client by name, and AgentesXCli lists only those
                // whose Subtipo_Cli is "G".
                return new DatosMaestrosUsuariosDTO
                {
                    Idiomas     = ListarIdiomas(),
                    Clientes    = await ListarClientesAsync(ct),
                    AgentesXCli = await ListarClientesAgenesAsync(ct)
                };
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                // On failure every list comes back empty, including the fixed language list.
                return new DatosMaestrosUsuariosDTO
                {
                    Idiomas     = new List<IdiomaDTO>(),
                    Clientes    = new List<CatClienteDTO>(),
                    AgentesXCli = new List<ClienteAgenDTO>()
                };
            }
        }

        // Devuelve el catálogo de idiomas del sistema (predefinido en código).
        private static IReadOnlyList<IdiomaDTO> ListarIdiomas() => new List<IdiomaDTO>
        {
            new IdiomaDTO { Codigo = "es-ES", Descripcion = "Castellano" },
            new IdiomaDTO { Codigo = "en-US", Descripcion = "English" },
            new IdiomaDTO { Codigo = "ca-ES", Descripcion = "Català" },
            new IdiomaDTO { Codigo = "gl-ES", Descripcion = "Galego" },
            new IdiomaDTO { Codigo = "eu-ES", Descripcion = "Euskera" }
        };

        // Devuelve el catálogo de clientes.
        private async Task<IReadOnlyList<CatClienteDTO>> ListarClientesAsync(CancellationToken ct)
            => await db.Clientes
                .AsNoTracking()
                .OrderBy(c => c.Nombre)
                .Select(c => new CatClienteDTO
                {
                    Numero  = c.Numero,
                    Nombre  = c.Nombre,
                    Cliente = c.Cliente
                })
                .ToListAsync(ct);

        // Devuelve el catálogo de agencias (clientes con subtipo_cli = 'G').
        private Task<List<ClienteAgenDTO>> ListarClientesAgenesAsync(CancellationToken ct)
            => db.Clientes
                .AsNoTracking()
                .Where(c => c.Subtipo_Cli == "G")
                .OrderBy(c => c.Nombre)
                .Select(c => new ClienteAgenDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre
                })
                .ToListAsync(ct);

        // ════════════════════════════════════════════════════════════════════
        // Control de usuarios
        // ════════════════════════════════════════════════════════════════════

        // Graba los datos básicos del usuario (lista y formulario), el control de
        // accesos y las notas sobre USUARIOS.
        public async Task<UsuarioDetalleDTO> GuardarDatosUsuarioAsync(
            UsuarioDetalleDTO dto,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // A Numero of 0 marks a new user: a number is obtained from
                // ObtenerSiguienteNumeroUsuarioAsync and a new entity is built from the DTO. Any
                // other value updates the existing user with that number.
                if (dto.Numero == 0)
                {
                    short siguiente = await ObtenerSiguienteNumeroUsuarioAsync(ct);
                    UsuariosModel nuevo = ConstruirUsuarioNuevo(siguiente, dto);
                    await InsertarUsuarioYRellenarDtoAsync(nuevo, dto, ct);
                }
                else
                {
                    await ActualizarUsuarioExistenteAsync(dto, ct);
                }

                // The MFA state is read from the database only after the save, looked up by
                // dto.Numero, so that value must identify the stored user by this point. A failure
                // while loading it does not undo the save.
                await db.SaveChangesAsync(ct);
                await CargarMfaUsuarioAsync(dto, db, ct);
                return dto;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                // On failure the DTO goes back to the caller as it stands, possibly already
                // changed by the steps that ran, and the error is recorded.
                return dto;
            }
        }

        // Carga el estado MFA del usuario tras grabar (POST/PATCH de datos del usuario).
        // Si la base no tiene las columnas MFA, degradación silenciosa.
        private static async Task CargarMfaUsuarioAsync(
            UsuarioDetalleDTO dto,
            SabioDbContext.SabioDbContext db,
            CancellationToken ct)
        {
            try
            {
                var rm = await db.Usuarios
                    .AsNoTracking()
                    .Where(u => u.Numero == dto.Numero)
                    .Select(u => new
                    {
                        u.Mfa_Habilitado,
                        u.Mfa_Secret,
                        u.Mfa_Forzar_Reenrol,
                        u.Mfa_Fecha_Alta
                    })
                    .FirstOrDefaultAsync(ct);

                // MfaDisponible is set before the null check. A missing user therefore still
                // reports MFA as available, while the DTO's other MFA fields keep whatever values
                // they already had.
                dto.MfaDisponible    = true;

                if (rm is null)
                    return;

                dto.MfaTieneSecreto  = !string.IsNullOrEmpty(rm.Mfa_Secret);
                // A user counts as enrolled only when Mfa_Habilitado is true and a non-empty
                // secret exists, so the flag without a secret reports not enrolled. The nullable
                // flags are compared with == true, so null reads as false.
                dto.MfaEnrolado      = rm.Mfa_Habilitado == true && dto.MfaTieneSecreto;
                dto.MfaForzarReenrol = rm.Mfa_Forzar_Reenrol == true;
                dto.MfaFechaAlta     = rm.Mfa_Fecha_Alta;
            }
            catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
            {
                // Only structure mismatches recognised by FirebirdEstructuraHelper are absorbed
                // here: the DTO is marked as MFA unavailable and every MFA field is reset. Any
                // other exception propagates to GuardarDatosUsuarioAsync's catch.
                MyLogger.logger.Warning(ex,
                    "[MFA] USUARIOS sin columnas MFA al leer el usuario {Numero}", dto.Numero);
                dto.MfaDisponible   = false;
                dto.MfaEnrolado     = false;
                dto.MfaTieneSecreto = false;
                dto.MfaForzarReenrol = false;
                dto.MfaFechaAlta    = null;
            }
        }

        // Borra en una transacción las filas de USUXGRU, PERUSUARIOS y USUARIOS
        // del usuario indicado.
        private static async Task BorrarUsuarioEnTransaccionAsync(
            SabioDbContext.SabioDbContext db,
            short numero,
            CancellationToken ct)
        {
            // Clearing the tracker first drops every tracked entity, so the saves inside the
            // transaction write only these deletions and no changes left pending from earlier work
            // on the context.
            db.ChangeTracker.Clear();

            await using IDbContextTransaction transaccion = await db.Database.BeginTransactionAsync(ct);

            // The membership and PERUSUARIOS rows are removed and saved before the USUARIOS row is
            // loaded and removed. Child rows are therefore gone before the user row is deleted,
            // which a database enforcing references between these tables would require.
            db.Usuxgru.RemoveRange(await db.Usuxgru
                .Where(x => x.Usuari == numero)
                .ToListAsync(ct));

            db.Perusuarios.RemoveRange(await db.Perusuarios
                .Where(p => p.Usuari == numero)
                .ToListAsync(ct));

            await db.SaveChangesAsync(ct);

            db.Usuarios.RemoveRange(await db.Usuarios
                .Where(x => x.Numero == numero)
                .ToListAsync(ct));

            await db.SaveChangesAsync(ct);

            // If either save throws, CommitAsync is never reached, and disposing the transaction
            // through await using rolls it back, so the user is either fully deleted or left
            // untouched.
            await transaccion.CommitAsync(ct);
        }

        // Devuelve los mensajes recientes de x-LOG-SABIO con filtros opcionales.
        public async Task<IReadOnlyList<LogSabioDTO>> LeerLogsAsync(
            LogFiltroDTO filtros,
            CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // The filters are composed onto the IQueryable and run in the database. At most
                // the 200 newest entries by Fechasistema come back, so older matches are cut off.
                IQueryable<XlogSabioModel> q = db.LogSabio.AsNoTracking();
                q = AplicarFiltrosCriticoDetalle(q, filtros);
                q = AplicarFiltrosComunes(q, filtros);

                var lista = await q
                    .OrderByDescending(x => x.Fechasistema)
                    .Take(200)
                    .Select(x => new LogSabioDTO
                    {
                        Usuario          = x.Usuario,
                        Alias            = x.Alias,
                        Mensaje          = x.Mensaje,
                        Fechasistema     = x.Fechasistema,
                        TimestampSistema = x.TimestampSistema,
                        Gravedad         = x.Gravedad,
                        Txtnivel         = x.Txtnivel,
                        Modulo           = x.Modulo,
                        Accion           = x.Accion,
                        Critico          = x.Critico,
                        Host             = x.Host,
                        Ip               = x.Ip
                    })
                    .ToListAsync(ct);

                return lista;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return new List<LogSabioDTO>();
            }
        }

        // Borra todas las filas de x-LOG-SABIO y devuelve el número de filas y
        // el nombre del backup generado.
        public async Task<(int BorradosOk, string BackupPath)> BorrarLogsCompletoAsync(CancellationToken ct)
        {
            LimpiarError();

            try
            {
                // The backup name uses local time down to the second, and the file is written in
                // the application's base directory. Only the file name, not the full path, goes
                // back to the caller.
                string rutaBackup = Path.Combine(
                    AppContext.BaseDirectory,
                    $"x-LOG-SABIO_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}-bak.csv");

                // The export runs before the delete. If the export throws, the catch returns zero
                // and an empty name, and no row is deleted.
                await ExportarLogsCsvAsync(rutaBackup, ct);

                // The table name is double-quoted because it contains hyphens. ExecuteSqlRawAsync
                // returns the affected row count, which is reported as BorradosOk, and the
                // statement bypasses the change tracker.
                int borrados = await db.Database.ExecuteSqlRawAsync(
                    "DELETE FROM \"x-LOG-SABIO\"");

                return (borrados, Path.GetFileName(rutaBackup));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex);
                EstablecerError(ex);
                return (0, string.Empty);
            }
        }

        // Aplica los filtros del modo crítico o detallado a una consulta IQueryable.
        private static IQueryable<XlogSabioModel> AplicarFiltrosCriticoDetalle(
            IQueryable<XlogSabioModel> q, LogFiltroDTO filtros)
        {
            // SoloCriticos takes precedence: when both flags are true, only the critical filter
            // applies. A null flag counts as false because of the == true tests, and the Gravedad
            // threshold of 20 is inclusive.
            if (filtros.SoloCriticos == true)
                return q.Where(x => x.Critico == true);

            if (filtros.SoloDetallados == true)
                return q.Where(x => x.Gravedad >= 20);

            return q;
        }

        // Aplica los filtros de usuario, módulo, acción y rango de fechas.
        private static IQueryable<XlogSabioModel> AplicarFiltrosComunes(
            IQueryable<XlogSabioModel> q, LogFiltroDTO filtros)
        {
            // Blank or whitespace-only text filters are ignored, and non-blank ones require an
            // exact match; all filters combine with AND. Both date bounds are inclusive, so
            // FechaDesde and FechaHasta set to the same instant return only entries stamped
            // exactly at that instant.
            if (!string.IsNullOrWhiteSpace(filtros.Usuario))
                q = q.Where(x => x.Usuario == filtros.Usuario);

            if (!string.IsNullOrWhiteSpace(filtros.Modulo))
                q = q.Where(x => x.Modulo == filtros.Modulo);

            if (!string.IsNullOrWhiteSpace(filtros.Accion))
                q = q.Where(x => x.Accion == filtros.Accion);

            if (filtros.FechaDesde.HasValue)
                q = q.Where(x => x.Fechasistema >= filtros.FechaDesde.Value);

            if (filtros.FechaHasta.HasValue)
                q = q.Where(x => x.Fechasistema <= filtros.FechaHasta.Value);

            return q;
        }
    }
}
