using System.Collections.Concurrent;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Versiones;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{
    private sealed record Vista(bool Todas, bool Precios, short Usuario);

    private static readonly ConcurrentDictionary<string, DateTime> Depurado =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Qué empresas ya copiaron sus precios a la bitácora.</summary>
    private static readonly ConcurrentDictionary<string, bool> PreciosCopiados =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// De a una por empresa: si no, dos pedidos a la vez barren los mismos
    /// productos y guardan lo mismo dos veces, de a miles de renglones.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> CopiandoPrecios =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Las versiones que se están deshaciendo ahora (empresa, tabla, registro). De a una por registro y con la lista al día.</summary>
    private static readonly ConcurrentDictionary<string, byte> Revirtiendo = new(StringComparer.Ordinal);

    public async Task<RestaurarVistaPreviaDTO> VistaPreviaRestaurarAsync(
        RestaurarRequestDTO pedido, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            return new RestaurarVistaPreviaDTO { Motivo = "No se identificó la empresa." };
        }

        await using var db = _dbFactory.CreateDbContext(alias);
        var plan = await PlanRestaurarAsync(alias, db, pedido, cancellationToken);
        return plan.Vista;
    }

    public async Task<VersionRevertirDTO> RestaurarAsync(
        RestaurarRequestDTO pedido, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        var usuario = Usuari();
        if (string.IsNullOrEmpty(alias))
        {
            return new VersionRevertirDTO { Mensaje = "No se identificó la empresa." };
        }
        if (usuario <= 0)
        {
            return new VersionRevertirDTO { Mensaje = "No se identificó el usuario. No se restauró nada." };
        }

        // The lock key is built from the same trimmed, upper-cased table and trimmed key that the
        // plan uses. So "abc " and "ABC" collide on the table part. The key part stays
        // case-sensitive, because the dictionary compares ordinally.
        var clave = $"{alias}:{(pedido.Tabla ?? "").Trim().ToUpperInvariant()}:{(pedido.Clave ?? "").Trim()}";
        // TryAdd is the per-record gate. A second request for the same record returns at once
        // instead of waiting, and only the request that added the key removes it in the finally.
        if (!Revirtiendo.TryAdd(clave, 0))
        {
            return new VersionRevertirDTO { Mensaje = "Ese registro ya se está restaurando. Esperá el resultado." };
        }

        try
        {
            await using var db = _dbFactory.CreateDbContext(alias);
            var estrategia = db.Database.CreateExecutionStrategy();
            VersionRevertirDTO? resultado = null;

            // The execution strategy may run this lambda more than once. Everything it depends on
            // is therefore rebuilt inside it, and the result is only assigned on the path that ran
            // to completion.
            await estrategia.ExecuteAsync(async () =>
            {
                // A retry starts from a clean tracker, so entities loaded or modified by a failed
                // attempt are not saved again.
                db.ChangeTracker.Clear();
                await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);

                //  El plan se vuelve a armar dentro de la transacción.
                var plan = await PlanRestaurarAsync(alias, db, pedido, cancellationToken);
                // Preview and restore share the same checks. If the record changed between the
                // preview and now, the fresh plan may refuse or write different values.
                if (!plan.Vista.Puede || plan.Actual == null || plan.Entidad == null)
                {
                    resultado = new VersionRevertirDTO { Mensaje = plan.Vista.Motivo ?? "No hay nada que restaurar." };
                    return;
                }

                var restauracion = new VersionEnCurso { Tipo = plan.Tipo, Titulo = $"Restauró {plan.Nombre} a como estaba después de #{pedido.Version}", Usuario = usuario };

                foreach (var (prop, valor, numNuevo, txtNuevo) in plan.Valores)
                {
                    // Each field's current value is read just before overwriting it, so the audit
                    // entry records the exact before and after of this restore.
                    var valorAntes = prop.PropertyInfo!.GetValue(plan.Actual);
                    VersionesModelo.Guardable(prop, valorAntes, out var numAntes, out var txtAntes);
                    prop.PropertyInfo.SetValue(plan.Actual, valor);
                    restauracion.Cambio(plan.Tabla, plan.Clave, VersionesModelo.Columna(prop), numAntes, numNuevo, txtAntes, txtNuevo);
                }

                // The field changes are saved first. The header and audit rows follow in the same
                // transaction, so a failure in any step rolls all of them back.
                await db.SaveChangesAsync(cancellationToken);
                var nuevo = await GrabarCabeceraAsync(alias, db, restauracion, "RESTAURA", pedido.Version, cancellationToken);
                // The audit key column takes at most 20 characters, so longer record keys are cut
                // to their first 20.
                await _log.AgregarPendientesAsync(db, usuario, "VERVERSION", [new LogAuditoriaFila($"Restauró {plan.Tabla} {plan.Clave} a como estaba después de la versión {pedido.Version}: {plan.Valores.Count} campos.", nuevo, plan.Clave.Length <= 20 ? plan.Clave : plan.Clave[..20])], cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                resultado = new VersionRevertirDTO { Ok = true, Revertidos = 1, Numero = nuevo, Mensaje = $"{plan.Nombre} volvió a como estaba después de la versión #{pedido.Version}: {plan.Valores.Count} campos." };
            });

            // Caches are invalidated only after a successful commit and outside the transaction. A
            // refused or failed restore leaves them untouched.
            if (resultado?.Ok == true) await InvalidarCachesAsync(alias);
            return resultado ?? new VersionRevertirDTO { Mensaje = "No se pudo restaurar." };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MyLogger.logger.Error(ex, "No se pudo restaurar {Tabla} {Clave} en {Alias}", pedido.Tabla, pedido.Clave, alias);
            return new VersionRevertirDTO { Mensaje = "No se restauró nada: " + ErrorBaseDatos.Describir(ex) };
        }
        finally
        {
            Revirtiendo.TryRemove(clave, out _);
        }
    }

    // ---------------------------------------------------------------------
    //  Restaurar un registro: volver sus campos a como estaban después
    //  de una versión.
    //
    //  Busca en la bitácora, campo por campo, el valor anterior del primer
    //  cambio posterior a esa versión —que es el que tenía cuando esa
    //  versión terminó— y se lo pone al registro. Lo que nadie cambió
    //  después queda como está ahora.
    //
    //  Si después hubo un alta o una baja, no se restaura: se resuelve
    //  deshaciendo la versión. Un campo que se cambió fuera de las
    //  versiones queda como está y se avisa.
    // ---------------------------------------------------------------------

    private sealed class Decision
    {
        /// <summary>La versión y sus renglones de a uno por campo, ya agrupados.</summary>
        public required Grupo Grupo { get; init; }

        public IEntityType? Entidad { get; init; }

        /// <summary>Vacío si vuelve; si no, el texto con el motivo.</summary>
        public string? Motivo { get; set; }

        /// <summary>Hasta qué versión había cambiado, o null si nunca.</summary>
        public int? CambiadoEn { get; set; }

        public object? Actual { get; set; }

        public object? Nuevo { get; set; }

        public string? Descripcion { get; set; }

        public bool Vuelve => Motivo == null;

        /// <summary>Propiedad y valor para escribir, uno por campo que vuelve.</summary>
        public List<(IProperty Prop, object? Valor)> Valores { get; } = new();
    }

    private sealed class Datos
    {
        public Dictionary<short, string?> Usuarios { get; init; } = new();
        public Dictionary<short, string?> Rubros { get; init; } = new();
        public Dictionary<int, string?> Archivos { get; init; } = new();
        public HashSet<int> RevertidasEnParte { get; init; } = new();
        public HashSet<int> ImportacionesConScript { get; init; } = new();
        public Dictionary<int, (int Atras, int Hacia)> Sentido { get; init; } = new();
        public Func<string, IEntityType?> EntidadDeTipo { get; init; } = _ => null;
    }

    /// <summary>Los renglones de la bitácora de un mismo registro (tabla y clave).</summary>
    private sealed record Grupo(string Tabla, string Clave, List<Versiones_DetModel> Renglones)
    {
        /// <summary>BAJA si algún renglón es una baja; si no, ALTA si alguno es un alta; si no, MODI.</summary>
        public string Operac => Renglones.Any(r => Op(r) == "BAJA") ? "BAJA" : Renglones.Any(r => Op(r) == "ALTA") ? "ALTA" : "MODI";

        /// <summary>El renglón que trae la foto del registro: el de un alta o baja. Si el registro solo se cambió campo por campo, no hay ninguno.</summary>
        public Versiones_DetModel? ConFoto => Renglones.FirstOrDefault(r => Op(r) is "ALTA" or "BAJA");

        /// <summary>Los renglones que dicen qué campo se cambió y entre qué valores.</summary>
        public IEnumerable<Versiones_DetModel> Cambios => Renglones.Where(r => Op(r) == "MODI" && !string.IsNullOrWhiteSpace(r.Campo));

        private static string Op(Versiones_DetModel r) => (r.Operac ?? "").Trim().ToUpperInvariant();
    }

    private async Task<PlanRestauracion> PlanRestaurarAsync(
        string alias, SabioDbContext.SabioDbContext db, RestaurarRequestDTO pedido, CancellationToken ct)
    {
        // Table and key are normalized the same way as the lock key, so the change-log lookup and
        // the lock agree.
        var plan = new PlanRestauracion { Tabla = (pedido.Tabla ?? "").Trim().ToUpperInvariant(), Clave = (pedido.Clave ?? "").Trim() };
        var vista = plan.Vista;

        if (!await DisponibleAsync(db, ct))
        {
            vista.Motivo = "La base no tiene las tablas de versiones: actualizá la estructura.";
            return plan;
        }

        plan.Entidad = VersionesModelo.Entidad(db, plan.Tabla);
        var clave = plan.Entidad != null ? VersionesModelo.ValoresClave(plan.Entidad, plan.Clave) : null;
        if (plan.Entidad == null || clave == null)
        {
            vista.Motivo = "No encuentro ese registro.";
            return plan;
        }
        // FindAsync returns an entity already tracked by this context if there is one. Otherwise
        // it loads and tracks the row, which is what lets the later SaveChangesAsync write the
        // field changes.
        plan.Actual = await db.FindAsync(plan.Entidad.ClrType, clave, ct);
        if (plan.Actual == null)
        {
            vista.Motivo = "El registro ya no existe: para volver a tenerlo, revertí la versión que lo dio de baja.";
            return plan;
        }

        plan.Nombre = Descripcion(plan.Entidad, p => p.PropertyInfo?.GetValue(plan.Actual)) ?? plan.Clave;

        var version = await db.Versiones.AsNoTracking().FirstOrDefaultAsync(v => v.Numero == pedido.Version, ct);
        if (version == null)
        {
            vista.Motivo = "Esa versión no está.";
            return plan;
        }
        plan.Tipo = (version.Tipo ?? "").Trim();

        // Lo que se grabó en las versiones siguientes a la que se mira.
        var despues = await db.Versiones_Det.AsNoTracking()
            .Where(d => d.Tabla == plan.Tabla && d.Clave == plan.Clave && d.Numver > pedido.Version)
            .OrderBy(d => d.Numver).ThenBy(d => d.Orden).ToListAsync(ct);

        // An empty list covers both a version with no later changes to this record and a version
        // number past the last one.
        if (despues.Count == 0)
        {
            vista.Motivo = "Después de esa versión nadie lo cambió: ya está así.";
            return plan;
        }

        // Si se dio de baja o de alta, no hay campos para devolver: eso se resuelve
        // deshaciendo la versión, que sí sabe volver a dar de alta.
        if (despues.Any(d => (d.Operac ?? "").Trim().ToUpperInvariant() != "MODI"))
        {
            vista.Motivo = "Después de esa versión se dio de baja o de alta: no se restaura campo por campo.";
            return plan;
        }

        var numeros = despues.Select(d => d.Numver).Distinct().ToList();
        var autores = await db.Versiones.AsNoTracking().Where(v => numeros.Contains(v.Numero)).Select(v => v.Usuari).Distinct().ToListAsync(ct);
        // Es propia si todas esas versiones son del usuario que restaura.
        var esPropia = autores.All(a => a == Usuari());
        // Only the first version's Casous is taken, even when several later versions are involved.
        var casosUsados = await db.Versiones.AsNoTracking().Where(v => numeros.Contains(v.Numero)).Select(v => v.Casous).FirstOrDefaultAsync(ct);
        var motivo = await VersionesPermisos.MotivoParaDeshacerAsync(_config, db, alias, plan.Tipo, esPropia, [(plan.Tabla, plan.Clave, "MODI")], ct, casosUsados);

        // Rows stay ordered by version and then by order within each field group. So First is the
        // earliest change after the version and Last is the most recent one.
        foreach (var grupo in despues.Where(d => !string.IsNullOrWhiteSpace(d.Campo)).GroupBy(d => d.Campo.Trim().ToUpperInvariant()))
        {
            var campo = grupo.Key;
            var etiqueta = VersionesEtiquetas.Campo(plan.Entidad, campo);
            var prop = VersionesModelo.Propiedad(plan.Entidad, campo);
            // Fields with no mapped CLR property, and fields treated as secret, are left out
            // silently. They add neither a change nor a warning.
            if (prop?.PropertyInfo == null || VersionesModelo.EsSecreto(campo)) continue;

            var primero = grupo.First();
            var ultimo = grupo.Last();
            var valorAhora = prop.PropertyInfo.GetValue(plan.Actual);
            // If the current value differs from the last logged new value, someone changed it
            // outside versioning, so the field is left as it is. For example, the log shows 10→15
            // and 15→20 but the record holds 25: the field is skipped with a warning.
            if (!VersionesModelo.Igual(prop, valorAhora, ultimo.Desnum, ultimo.Destex))
            {
                vista.Salteados.Add($"{etiqueta}: lo cambiaron fuera de las versiones y queda como está.");
                continue;
            }
            // The field already holds the value it had right after the version, as in 10→15→10, so
            // there is nothing to write.
            if (VersionesModelo.Igual(prop, valorAhora, primero.Antnum, primero.Anttex)) continue;
            if (!VersionesModelo.Convertir(prop, primero.Antnum, primero.Anttex, out var antes)) { vista.Salteados.Add($"{etiqueta}: no se pudo leer el valor de entonces."); continue; }
            VersionesModelo.Guardable(prop, valorAhora, out var numAhora, out var txtAhora);
            var esNumerico = VersionesModelo.EsNumerico(prop);
            // The raw logged Antnum and Anttex are kept next to the converted value, so the audit
            // "after" side repeats the log exactly rather than a re-encoding.
            plan.Valores.Add((prop, antes, primero.Antnum, primero.Anttex));
            vista.Campos.Add(new VersionCampoDTO
            {
                Campo = campo,
                Etiqueta = etiqueta,
                Antes = esNumerico ? Numero(numAhora) : txtAhora,
                Despues = esNumerico ? Numero(primero.Antnum) : primero.Anttex,
                AntesNumero = numAhora,
                DespuesNumero = primero.Antnum,
                EsNumero = esNumerico,
            });
        }

        // A restore is allowed only when permissions pass and at least one field actually goes
        // back. A permission refusal takes priority over "nothing to restore" as the reason shown.
        vista.Puede = motivo == null && plan.Valores.Count > 0;
        vista.Motivo = motivo ?? (plan.Valores.Count == 0 ? "No hay campos que vuelvan." : null);
        return plan;
    }

    private sealed partial class PlanRestauracion
    {
        public IEntityType? Entidad { get; set; }
        public object? Actual { get; set; }
    }
}
