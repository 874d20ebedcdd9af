using System.Threading;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

using Comunes;

namespace SabioAPI.Services.Versiones;

/// <summary>
/// Recoge las versiones de quien esta escribiendo en este momento.
/// </summary>
public sealed class VersionEnCurso
{
    /// <summary>
    /// Because AsyncLocal is used, each asynchronous flow sees its own version. A value set inside
    /// a child async call does not flow back to the caller.
    /// </summary>
    static readonly AsyncLocal<VersionEnCurso> Ambiente = new AsyncLocal<VersionEnCurso>();

    public static VersionEnCurso Actual => Ambiente.Value;


    /// <summary>Los archivos que mando quien estaba charlando.</summary>
    public List<VersionArchivo> Archivos { get; } = new List<VersionArchivo>();



    readonly List<VersionRenglon> _renglones = new List<VersionRenglon>();

    readonly Dictionary<(string tabla, string clave, string campo), VersionRenglon> _cambios
        = new Dictionary<(string tabla, string clave, string campo), VersionRenglon>();

    readonly Dictionary<(string tabla, string clave), VersionRenglon> _altas
        = new Dictionary<(string tabla, string clave), VersionRenglon>();

    readonly HashSet<(string tabla, string clave)> _bajas
        = new HashSet<(string tabla, string clave)>();


    public string CasoDeUso { get; set; }

    /// <summary>Numero de la importacion de la que sale el cambio, si la hay.</summary>
    public int? Importacion { get; set; }

    public string Proveedor { get; set; }
    public short? Rubro { get; set; }
    public string Pedido { get; set; }
    public string Borrador { get; set; }

    /// <summary>De donde salio el cambio:
    ///   SELROVIK = lo que mando el Selrovik Builder;
    ///   MCP   = lo que pidio quien estaba charlando con una IA por MCP;
    ///   IMPORTA = un importador o Validar_Articulos;
    ///   DIRECTO = quien estaba con su sesion.</summary>
    public string Origen { get; set; }

    /// <summary>Con que IA se charlaba. Vacio si no hubo asistente.</summary>
    public string Modelo { get; set; }

    /// <summary>La charla en curso.</summary>
    public string Charla { get; set; }

    public short? Usuario { get; set; }

    /// <summary>Cantidad pedida en Validar_Articulos.</summary>
    public int? Cantidad { get; set; }

    public string Tipo { get; set; } = "";
    public string Titulo { get; set; } = "";

    /// <summary>Las tablas que este cambio puede tocar. Vacio: todas.</summary>
    public HashSet<string> Tablas { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);



    public IReadOnlyList<VersionRenglon> Renglones => _renglones;

    /// <summary>
    /// This version becomes the ambient one until the returned object is disposed, and the previous
    /// one is then restored. Nested scopes therefore unwind correctly if each is disposed in
    /// reverse order.
    /// </summary>
    public IDisposable Abrir()
    {
        var anterior = Ambiente.Value;
        Ambiente.Value = this;
        return new Cierre(() => Ambiente.Value = anterior);
    }


    /// <summary>
    /// Lo que la base de datos se guardo esta vez: las altas, los cambios y las bajas.
    /// Devuelve cuantas versiones anoto; asi quien pidio el borrador sabe si el
    /// cambio que hizo llego a guardarse.
    /// </summary>
    public int Anotar(DbContext db)
    {
        // DetectChanges runs first so that edits made to tracked objects without notifying EF
        // still show up as Modified with their original and current values.
        db.ChangeTracker.DetectChanges();

        var antes = _renglones.Count;

        // Entries() is copied to a list first so the loop does not run over the tracker's live
        // enumeration while recording.
        foreach (var entrada in db.ChangeTracker.Entries().ToList())
        {
            if (entrada.State != EntityState.Added
                && entrada.State != EntityState.Modified
                && entrada.State != EntityState.Deleted)
                continue;

            var entidad = entrada.Metadata;
            if (!VersionesModelo.Versionable(entidad)) continue;

            var tabla = VersionesModelo.Tabla(entidad);

            // An empty Tablas set means every versionable table is recorded. The check runs after
            // the table name is resolved and ignores case.
            if (Tablas.Count > 0 && !Tablas.Contains(tabla)) continue;

            var clave = VersionesModelo.Clave(entrada);
            if (clave == null) continue;

            if (entrada.State == EntityState.Added)
            {
                Alta(tabla, clave, VersionesModelo.Foto(entidad, p => entrada.CurrentValues[p]));
                continue;
            }

            if (entrada.State == EntityState.Deleted)
            {
                Baja(tabla, clave, VersionesModelo.Foto(entidad, p => entrada.OriginalValues[p]));
                continue;
            }

            AnotarCambios(entrada, tabla, clave);
        }

        // Only the rows added by this call are counted. A change that cancels an earlier one can
        // remove rows, so the count may even be negative.
        return _renglones.Count - antes;
    }

    void AnotarCambios(EntityEntry entrada, string tabla, string clave)
    {
        // A row added in an earlier save of this same version stays a single ALTA: its snapshot is
        // retaken with the current values rather than producing MODI rows.
        if (_altas.ContainsKey((tabla, clave)))
        {
            Alta(tabla, clave, VersionesModelo.Foto(entrada.Metadata, p => entrada.CurrentValues[p]));
            return;
        }

        foreach (var prop in entrada.Properties)
        {
            if (!prop.IsModified || prop.Metadata.IsKey() || prop.Metadata.IsShadowProperty())
                continue;

            if (VersionesModelo.Iguales(prop.OriginalValue, prop.CurrentValue)) continue;

            var columna = VersionesModelo.Columna(prop.Metadata);

            if (VersionesModelo.EsSecreto(columna))
            {
                // Secret columns record neither value, only the "*" marker in the after text, so
                // the field's content never reaches the log.
                Cambio(tabla, clave, columna, null, null, null, "*");
                continue;
            }

            // If either value cannot be stored as a number or as text, the whole field is skipped
            // rather than half recorded.
            if (!VersionesModelo.Guardable(prop.Metadata, prop.OriginalValue, out var antNum, out var antTex)
                || !VersionesModelo.Guardable(prop.Metadata, prop.CurrentValue, out var desNum, out var desTex))
                continue;

            Cambio(tabla, clave, columna, antNum, desNum, antTex, desTex);
        }
    }


    /// <summary>Agrega un cambio de campo. Si el mismo campo se mueve dos veces antes de
    /// guardar, queda un solo renglon con el paso inicial y el final; si vuelve al valor
    /// inicial, el renglon se quita.</summary>
    public void Cambio(string tabla, string clave, string campo,
                       decimal? antNum, decimal? desNum, string? antTex = null, string? desTex = null)
    {
        // Table and field names are uppercased so that keys match whatever casing the caller uses;
        // the key itself is compared exactly as given.
        tabla = tabla.ToUpperInvariant();
        campo = campo.ToUpperInvariant();

        // A field change on a row still pending as ALTA only updates that row's snapshot, so no
        // MODI row is created for it.
        if (_altas.TryGetValue((tabla, clave), out var alta))
        {
            alta.Foto = VersionesModelo.CambiarEnFoto(alta.Foto, campo, desNum, desTex);
            return;
        }

        // When the same field changes again, the first "before" value is kept and only "after"
        // moves. Example: 10 -> 12 -> 10 leaves AntNum 10 and DesNum 10, so the row is dropped.
        if (_cambios.TryGetValue((tabla, clave, campo), out var previo))
        {
            previo.DesNum = desNum;
            previo.DesTex = desTex;

            // The comparison is ordinal and exact, so "abc" against "ABC", or null against "",
            // still counts as a change.
            if (previo.AntNum == previo.DesNum && string.Equals(previo.AntTex, previo.DesTex, StringComparison.Ordinal))
            {
                _renglones.Remove(previo);
                _cambios.Remove((tabla, clave, campo));
            }
            return;
        }

        // A change whose before and after values are equal is not recorded.
        if (antNum == desNum && string.Equals(antTex, desTex, StringComparison.Ordinal))
            return;

        var renglon = new VersionRenglon
        {
            Tabla  = tabla,
            Clave  = clave,
            Operac = "MODI",
            Campo  = campo,
            AntNum = antNum,
            DesNum = desNum,
            AntTex = antTex,
            DesTex = desTex,
        };

        _renglones.Add(renglon);
        _cambios[(tabla, clave, campo)] = renglon;
    }



    /// <summary>Agrega el alta de un renglon que todavia no se guardo.</summary>
    public void Alta(string tabla, string clave, string foto)
    {
        tabla = tabla.ToUpperInvariant();

        if (_altas.TryGetValue((tabla, clave), out var alta))
        {
            alta.Foto = foto;
            return;
        }

        var renglon = new VersionRenglon { Tabla = tabla, Clave = clave, Operac = "ALTA", Foto = foto };

        _renglones.Add(renglon);
        _altas[(tabla, clave)] = renglon;
    }

    /// <summary>Agrega la baja de un renglon; si era un alta que todavia no se guardo, la descarta.</summary>
    public void Baja(string tabla, string clave, string foto)
    {
        tabla = tabla.ToUpperInvariant();

        // Deleting a row that was added but never saved removes its ALTA and records nothing, so
        // an add followed by a delete leaves no trace.
        if (_altas.Remove((tabla, clave), out var alta))
        {
            _renglones.Remove(alta);
            return;
        }

        // A second delete of the same key is ignored, so each row gets at most one BAJA.
        if (!_bajas.Add((tabla, clave))) return;

        _renglones.Add(new VersionRenglon { Tabla = tabla, Clave = clave, Operac = "BAJA", Foto = foto });
    }

    /// <summary>Hace los agregados de <paramref name="parte"/> de nuevo, sobre los cambios que
    /// ya hay en este. Asi cada campo tiene el par ANTES/DESPUES en un solo renglon.</summary>
    public void Sumar(VersionEnCurso parte)
    {
        // Rows are replayed in their original order through Alta, Baja and Cambio, so they merge
        // with what is already recorded under the same rules. Any Operac other than ALTA or BAJA
        // is treated as a change.
        foreach (var renglon in parte.Renglones)
        {
            switch (renglon.Operac)
            {
                case "ALTA":
                    Alta(renglon.Tabla, renglon.Clave, renglon.Foto ?? "{}");
                    break;

                case "BAJA":
                    Baja(renglon.Tabla, renglon.Clave, renglon.Foto ?? "{}");
                    break;

                default:
                    Cambio(renglon.Tabla, renglon.Clave, renglon.Campo ?? "",
                           renglon.AntNum, renglon.DesNum, renglon.AntTex, renglon.DesTex);
                    break;
            }
        }
    }

    sealed class Cierre : IDisposable
    {
        Action _alCerrar;

        public Cierre(Action alCerrar)
        {
            _alCerrar = alCerrar;
        }

        public void Dispose()
        {
            // The handle is cleared after use, so disposing twice does not restore the previous
            // version a second time.
            _alCerrar?.Invoke();
            _alCerrar = null;
        }
    }
}
