using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Persiste en la base de la empresa un informe que dejó listo el wizard de «Informes con IA»:
/// fila en <c>EXPORTACIONES</c> + una entrada en <c>ENTRADAEXPORTACIONES</c> por cada dimensión
/// + un archivo en <c>DETEXPORTACIONES</c> con sus columnas en <c>SALIDAEXPORTACIONES</c>.
/// Y lo deja colgar de un menú que ya existe, sin crear ramas.
/// </summary>
public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
{
    #region Metodos publicos
    /// <summary>
    /// Crea el informe definitivo a partir de un borrador del wizard. Nunca revienta:
    /// ante un error devuelve <c>{ Success = false, Error = ... }</c>. Si falta algo obligatorio
    /// no se abre ninguna transacción ni se escribe nada.
    /// </summary>
    public async Task<InformePublicadoDTO> PublicarAsync(string alias, InformePropuestaDTO propuesta, CancellationToken ct)
    {
        InformePublicadoDTO resultado = new InformePublicadoDTO();

        // These checks run before a context is created, so invalid input never touches the
        // database.
        if (String.IsNullOrWhiteSpace(alias) || propuesta == null)
        {
            resultado.Error = "Falta el borrador o el alias.";
            return resultado;
        }

        if (String.IsNullOrWhiteSpace(propuesta.Nombre))
        {
            resultado.Error = "El informe no tiene nombre.";
            return resultado;
        }

        if (String.IsNullOrWhiteSpace(propuesta.Sql))
        {
            resultado.Error = "El informe no tiene SQL.";
            return resultado;
        }

        SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        try
        {
            //Un error transitorio de la base no deja el informe a medias: la estrategia reintenta
            //toda la operación.
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();

            try
            {
                await estrategia.ExecuteAsync(async () =>
                {
                    //Con NumeroEditar se regraba el que ya está; sin él se crea uno nuevo.
                    //El tracking se limpia en cada vuelta: el reintento arranca de cero.

                    int intento = 1;

                    while (true)
                    {
                        // Entities added by a failed attempt would otherwise stay tracked as Added
                        // and be inserted again, with stale numbers, on the next SaveChanges.
                        db.ChangeTracker.Clear();

                        try
                        {
                            if (propuesta.NumeroEditar is int numeroEditarValidado && numeroEditarValidado > 0)
                            {
                                // A NumeroEditar of zero or below counts as absent and creates a
                                // new report.
                                await ActualizarInformeAsync(db, propuesta, resultado, ct);
                            }
                            else
                            {
                                await GrabarInformeAsync(db, propuesta, resultado, ct);
                            }

                            break;
                        }
                        //Dos publicaciones a la vez pueden leer el mismo `MAX()+1`: la segunda choca con
                        //la clave duplicada y se rehace, también la elección del número.
                        catch (DbUpdateException ex) when (intento < 3 && EsClaveDuplicada(ex))
                        {
                            // At most three attempts: the filter only admits attempts 1 and 2, so
                            // a duplicate key on the third escapes to the outer catch and is
                            // reported as an error.
                            MyLogger.logger.Warning("PublicarAsync: número de informe tomado en {Alias}, reintentando ({Intento}).", alias, intento);
                        }
                        finally
                        {
                            // Runs on success too, but the break has already left the loop, so the
                            // extra increment has no effect.
                            intento++;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ReportesIAService.PublicarAsync falló para {Alias}", alias);
                resultado.Success = false;
                // When the exception yields no user-facing message, the raw exception text is
                // returned.
                resultado.Error = ObtenerMensajeUsuario(ex) ?? ex.Message;
                return resultado;
            }

            //Recién acá, fuera de la unidad de reintento, se invalidan las cachés.
            await sistemaConfig.InvalidateNodosCacheAsync(alias);
            await sistemaConfig.InvalidatePermisosCacheAsync(alias);

            return resultado;
        }
        finally
        {
            if (db != null)
            {
                // The context is created here rather than injected, so this method owns it and
                // disposes it on every path, returns included.
                await db.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Da de baja un informe existente de la base de la empresa. Nunca revienta: ante un error
    /// devuelve el mensaje en <c>Error</c>.
    /// </summary>
    public async Task<InformeEliminado> EliminarAsync(string alias, int numero, CancellationToken ct)
    {
        SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

        try
        {
            //Un error transitorio de la base no borra el informe a medias: la estrategia reintenta
            //toda la operación.
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();

            try
            {
                //El tracking se limpia en cada intento: el reintento arranca de cero.
                InformeEliminado eliminado = await estrategia.ExecuteAsync(async () =>
                {
                    db.ChangeTracker.Clear();

                    InformeEliminado baja = await EliminarInformeAsync(db, numero, ct);

                    return baja;
                });

                // Caches are refreshed only when the deletion reports no error.
                if (eliminado.Error == null)
                {
                    await sistemaConfig.InvalidateNodosCacheAsync(alias);
                    await sistemaConfig.InvalidatePermisosCacheAsync(alias);
                }

                return eliminado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ReportesIAService.EliminarAsync falló para {Alias} #{Numero}", alias, numero);
                // On failure every count is zero and the name is empty; only Error carries
                // meaning.
                return new InformeEliminado("", 0, 0, 0, 0, 0, 0, ObtenerMensajeUsuario(ex) ?? ex.Message);
            }
        }
        finally
        {
            if (db != null)
            {
                await db.DisposeAsync();
            }
        }
    }
    #endregion

    #region Metodos privados
    /// <summary>
    /// Todas las escrituras en una sola transacción: o queda el informe entero o no queda nada.
    /// Su USECASE se cuelga de una rama EXISTENTE.
    /// </summary>
    private async Task GrabarInformeAsync(SabioDbContext.SabioDbContext db, InformePropuestaDTO propuesta, InformePublicadoDTO resultado, CancellationToken ct)
    {
        await using (IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct))
        {
            //--- código: el que vino del asistente, o uno derivado del nombre — único en la base ---
            string codigo = Recortar(propuesta.CodigoUseCase, 10);

            if (String.IsNullOrWhiteSpace(codigo))
            {
                codigo = DerivarCodigo(propuesta.Nombre);
            }

            // Uniqueness is checked after truncation to 10 characters, so the final code may
            // differ from the one the assistant proposed.
            codigo = await UnicizarCodigoAsync(db, codigo, ct);

            //--- rama: la que pidió el borrador; si no existe se elige una existente ---
            string rama = (propuesta.Rama ?? String.Empty).Trim();

            // The requested branch is kept only when it is non-blank and already exists in ARBOL.
            // Otherwise another existing branch is chosen.
            if (!(!String.IsNullOrWhiteSpace(rama) && await db.Arbol.AsNoTracking().AnyAsync(a => a.Codigo == rama, ct)))
            {
                (string Codigo, string Nombre)? otra = await ElegirRamaExistenteAsync(db, ct);

                //No se crean ramas de menú.
                if (otra == null)
                {
                    // The exception aborts the transaction, and PublicarAsync turns it into Error.
                    throw new InvalidOperationException("No hay ramas de menú (ARBOL) donde colgar el informe. No se crean ramas.");
                }

                rama = otra.Value.Codigo;
            }

            //--- el informe ---
            string nombre = Recortar(propuesta.Nombre, 50);
            // The description falls back to the name and is cut to 50 characters.
            string descri = Recortar(String.IsNullOrWhiteSpace(propuesta.Descri) ? nombre : propuesta.Descri, 50);

            // An empty table gives MAX null, so the first report gets number 1. The number is read
            // inside the transaction but is not reserved, hence the duplicate-key retry in the
            // caller.
            int numero = (await db.Exportaciones.AsNoTracking().MaxAsync(e => (int?)e.Numero, ct) ?? 0) + 1;

            ExportacionesModel informe = new ExportacionesModel
            {
                Numero = numero,
                Nombre = nombre,
                Descri = descri,
                Sistema = false,
                Conchk = false,
                Fastre = null,
                Configweb = ConfigWebJson.Escribir(propuesta.Web)
            };
            AplicarAcciones(informe, propuesta);

            db.Exportaciones.Add(informe);
            // Saved inside the open transaction, so any failure further on rolls this row back
            // with everything else.
            await db.SaveChangesAsync(ct);

            //--- dimensiones: ENTRADAEXPORTACIONES, TIPO «10» si no viene otro ---
            int numEntrada = await db.Entradaexportaciones.AsNoTracking().MaxAsync(x => (int?)x.Numero, ct) ?? 0;

            foreach (EntradaExportacionDTO entrada in propuesta.Entradas ?? new List<EntradaExportacionDTO>())
            {
                if (!String.IsNullOrWhiteSpace(entrada.Key))
                {
                    // Only entries with a Key take a number, so skipped entries leave no gaps.
                    // With MAX 40 and three valid entries they get 41, 42 and 43.
                    numEntrada++;

                    db.Entradaexportaciones.Add(new EntradaexportacionesModel
                    {
                        Numero = numEntrada,
                        Numexp = numero,
                        Nombre = Recortar(String.IsNullOrWhiteSpace(entrada.Nombre) ? entrada.Key : entrada.Nombre, 50),
                        Key = Recortar(entrada.Key, 50),
                        Tipo = String.IsNullOrWhiteSpace(entrada.Tipo) ? "10" : Recortar(entrada.Tipo, 10),
                        Tablafo = entrada.Tablafo,
                        Campfo = entrada.Campfo,
                        Opcion = entrada.Opcion,
                        Valdef = entrada.Valdef,
                        Configweb = ConfigWebJson.Escribir(entrada.Web)
                    });
                }
            }

            //--- el archivo de datos: DETEXPORTACIONES con la consulta ---
            int numDet = await db.Detexportaciones.AsNoTracking().MaxAsync(d => (int?)d.Numero, ct) ?? 0;
            // The query file's number is reused below as Numdet for every output column.
            int idArch = numDet + 1;

            db.Detexportaciones.Add(new DetexportacionesModel
            {
                Numero = idArch,
                Numexp = numero,
                Nombre = "Datos",
                Archiv = "Datos.xls",
                Tipo = 3,
                Sql = propuesta.Sql//la consulta
            });

            await db.SaveChangesAsync(ct);

            //--- las salidas (COLUMNAS) ---
            //Si el borrador no trae salidas se derivan de las columnas; si las trae, se normalizan los anchos.
            List<SalidaExportacionDTO> salidas = propuesta.Salidas;

            if (salidas == null || salidas.Count == 0)
            {
                salidas = SalidasInformeArmado.Completar(propuesta.Columnas, null);
            }
            else
            {
                SalidasInformeArmado.NormalizarAnchos(salidas);
            }

            if (salidas.Count > 0)
            {
                int numSal = await db.Salidaexportaciones.AsNoTracking().MaxAsync(s => (int?)s.Numero, ct) ?? 0;
                // Counts only the columns that are actually written, so the fallback Orden matches
                // their position among the saved outputs.
                int ordenSal = 0;//la posición, por si una columna llegó sin Orden

                foreach (SalidaExportacionDTO salida in salidas)
                {
                    if (!String.IsNullOrWhiteSpace(salida.Campo))
                    {
                        numSal++;
                        ordenSal++;

                        db.Salidaexportaciones.Add(new SalidaexportacionesModel
                        {
                            Numero = numSal,
                            Numdet = idArch,
                            Campo = Recortar(salida.Campo, 50),
                            Nombre = Recortar(String.IsNullOrWhiteSpace(salida.Nombre) ? salida.Campo : salida.Nombre, 50),
                            Tipo = Recortar(String.IsNullOrWhiteSpace(salida.Tipo) ? "System.String" : salida.Tipo, 50),
                            Orden = salida.Orden ?? ordenSal,
                            Desde = 0, Hasta = salida.Hasta ?? 0,
                            Format = String.IsNullOrWhiteSpace(salida.Format) ? null : Recortar(salida.Format, 50),
                            Configweb = ConfigWebJson.Escribir(salida.Web)
                        });
                    }
                }

                await db.SaveChangesAsync(ct);
            }

            //--- el USECASE que lo abre, bajo la rama del menú ---
            string label = Recortar(String.IsNullOrWhiteSpace(propuesta.LabelUseCase) ? nombre : propuesta.LabelUseCase, 40);

            db.Usecase.Add(new UsecaseModel
            {
                Codigo = codigo,
                Descri = Recortar(descri, 40),
                Label = label,
                Rama = rama,
                Bloque = false,
                Nodo = codigo,//es su propio nodo
                Esnodo = true,
                Formul = "frmExportaciones",
                Parame = $"nroexportacion={numero}",
                Oculta = false
            });

            await db.SaveChangesAsync(ct);

            //--- el permiso al usuario ---
            short numUsu = await ResolverNumeroUsuarioAsync(db, ct);
            bool permisoDado = false;

            // When no valid user is resolved, the report is still committed and
            // PermisoAlQuePublica stays false.
            if (numUsu > 0 && await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == numUsu, ct))
            {
                //Si ya tiene el permiso no se duplica.
                if (!await db.Perusuarios.AsNoTracking().AnyAsync(p => p.Usuari == numUsu && p.Casous == codigo, ct))
                {
                    db.Perusuarios.Add(new PerusuariosModel { Casous = codigo, Usuari = numUsu, Habili = true });
                    await db.SaveChangesAsync(ct);
                }

                // Also true when the permission already existed.
                permisoDado = true;
            }

            // If anything above throws, disposing the transaction without a commit rolls back
            // every SaveChanges made so far.
            await tx.CommitAsync(ct);

            resultado.Success = true;
            resultado.Error = null;
            resultado.Numero = numero;
            resultado.CodigoUseCase = codigo;
            resultado.Label = label;
            resultado.PermisoAlQuePublica = permisoDado;
        }
    }
    #endregion
}
