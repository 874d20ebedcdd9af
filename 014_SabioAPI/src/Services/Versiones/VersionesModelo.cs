using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace SabioAPI.Services.Versiones {
    //*********************************************************************************
    // GUARDIAS: lo que se niega a versionar, y el cálculo de los datos de cada tabla

    // ¿de qué tabla es un registro, cuál es su clave…? Lo resuelve el propio
    // modelo de entidades: ahí están los nombres de tablas y columnas de la base.
    public static partial class VersionesModelo {

        // Separador de las claves compuestas
        public const char SeparadorClave = '|';

        // Longitud máxima de un texto apuntado
        public const int TopeTexto = 1000;

        // Longitud máxima de una clave: una clave más larga no se apunta
        public const int TopeClave = 40;

        //----------------------------------------------------------------------
        // Vuelve a encontrar la entidad de una tabla por su nombre de base (sin las entidades en propiedad)
        public static IEntityType Entidad(DbContext db, string tabla) => db.Model.GetEntityTypes()
            .FirstOrDefault(e => !e.IsOwned() && string.Equals(e.GetTableName(), tabla, StringComparison.OrdinalIgnoreCase));

        // Nombre de la tabla en la base de datos
        public static string Tabla(IEntityType entidad) => (entidad.GetTableName() ?? entidad.ClrType.Name).ToUpperInvariant();

        // Nombre de una columna en la base de datos
        public static string Columna(IProperty propiedad) => (propiedad.GetColumnName() ?? propiedad.Name).ToUpperInvariant();

        // Busca una propiedad del modelo por el nombre de su columna
        public static IProperty Propiedad(IEntityType entidad, string campo) {
            // Matches the column name without case; when nothing matches, the result is null.
            return entidad.GetProperties().FirstOrDefault(p => string.Equals(p.GetColumnName(), campo, StringComparison.OrdinalIgnoreCase));
        }

        // Columnas secretas (contraseñas, tokens...): su valor no sale en la foto
        public static bool EsSecreto(string campo) {
            string nombre = campo.ToUpperInvariant();
            // These are substring tests on the upper-cased name, so any column containing PASSW,
            // TOKEN or SECRET is hidden. The short names only count when they match exactly.
            return nombre.Contains("PASSW") || nombre.Contains("TOKEN") || nombre.Contains("SECRET") || nombre is "PASS" or "CONTRA" or "CLAVEW";
        }

        // Se versionan las tablas que tienen clave primaria y no son las propias del historial
        public static bool Versionable(IEntityType entidad) {
            // The history's own tables are excluded so that saving a version does not version
            // itself.
            return entidad.FindPrimaryKey() != null && !TablasPropias.Contains(Tabla(entidad));
        }

        //----------------------------------------------------------------------
        // La clave del registro en esa tabla, con 'valor' permitiendo saber qué valor tiene cada propiedad.
        // Si pasa de 'TopeClave', no hay clave
        public static string Clave(IEntityType entidad, Func<IProperty, object> valor) {
            IKey clave = entidad.FindPrimaryKey();
            if (clave == null) return null;
            string junta = string.Join(SeparadorClave, clave.Properties.Select(p => Texto(valor(p)) ?? ""));
            // A joined key longer than TopeClave gives null, so that record has no key; the null
            // parts inside it are written as empty strings.
            return junta.Length > TopeClave ? null : junta;
        }

        // La clave de un registro a punto de guardarse: los valores que tiene ahora (los originales si se borra)
        public static string Clave(EntityEntry entrada) => Clave(entrada.Metadata, p => entrada.State == EntityState.Deleted ? entrada.OriginalValues[p] : entrada.CurrentValues[p]);

        // ... y a la inversa: de una clave de 'VERSIONES' a los valores de los campos que la forman
        // (sirve para localizar las filas al revertir y al diferenciar con lo que hay ahora)
        public static object[] ValoresClave(IEntityType entidad, string clave) {
            IKey pk = entidad.FindPrimaryKey();
            if (pk == null) return null;
            // A single-field key is taken whole, so a key value that contains the separator is not
            // split.
            string[] partes = pk.Properties.Count == 1 ? new[] { clave } : clave.Split(SeparadorClave);
            // A part count that does not match the key (for example a composite key saved without
            // separators) gives null, not a partial array.
            if (partes.Length != pk.Properties.Count) return null;
            object[] valores = new object[partes.Length];
            for (int i = 0; i < partes.Length; i++) {
                // Any part that does not convert, or converts to null, makes the whole key
                // unusable.
                if (!Convertir(pk.Properties[i], null, partes[i], out object valor) || valor == null) return null;
                valores[i] = valor;
            }
            return valores;
        }

        //----------------------------------------------------------------------
        // El mayor número que se apunta (catorce cifras enteras); un valor que no cabe en un decimal
        // desborda 'Convert' (System.OverflowException)
        private const decimal TopeNumero = 99999999999999m;


        // ¿Se puede guardar? Si el valor no cabe, no
        public static bool Guardable(IProperty propiedad, object valor, out decimal? numero, out string texto) {
            numero = null;
            texto = null;
            Type tipo = Tipo(propiedad);
            if (tipo == typeof(byte[])) return false;                       // 'FOTO' de los artículos
            if (valor == null) return true;
            if (EsNumerico(tipo)) {
                try {
                    // The value is rounded to four decimals before the range check, so 1.23456 is
                    // stored as 1.2346. A double too large for decimal throws OverflowException,
                    // which is caught below.
                    decimal n = decimal.Round(Convert.ToDecimal(valor, System.Globalization.CultureInfo.InvariantCulture), 4);
                    // Only 14 integer digits fit, so 100000000000000 is refused instead of being
                    // stored.
                    if (Math.Abs(n) > TopeNumero) return false;             // un decimal sin acotar no cabe así
                    numero = n;
                    return true;
                } catch (OverflowException) { return false; } 
            }
            texto = Texto(valor);
            // A null text can be stored. Any text longer than TopeTexto makes the whole value
            // unstorable; it is not cut short.
            return texto == null || texto.Length <= TopeTexto;
        }

        // Si el campo que se trae es numérico o de texto (determina a qué columna va el valor)
        public static bool EsNumerico(IProperty propiedad) => EsNumerico(Tipo(propiedad));

        //----------------------------------------------------------------------
        // ¿Ya estaba apuntado ese valor con exactamente esa forma? No es una comparación de valores: es de
        // apuntes. Un decimal se mira a la misma precisión con la que se guarda.
        public static bool Igual(IProperty propiedad, object actual, decimal? numero, string texto) {
            if (EsNumerico(Tipo(propiedad))) {
                // Two nulls are equal, and a null on only one side is a change.
                if (actual == null || numero == null) return actual == null && numero == null;
                decimal ya = Convert.ToDecimal(actual, System.Globalization.CultureInfo.InvariantCulture);
                decimal antes = (decimal)numero;
                // La base puede guardar menos decimales de los que llegan: vale como igual una diferencia de hasta
                // una diezmilésima, o que sea el mismo valor truncado a tres o a dos decimales
                return Math.Abs(ya - antes) <= 0.0001m || ya == Math.Truncate(antes * 1000) / 1000 || ya == Math.Truncate(antes * 100) / 100;
            }
            string texto2 = Texto(actual);
            return string.Equals((texto2 ?? "").TrimEnd(), (texto ?? "").TrimEnd(), StringComparison.Ordinal);
        }

        // Si lo que se lee de la base y lo que se dejó al guardar son lo mismo: dos vacíos lo son, y un 'NCHAR'
        // no cuenta los espacios con que se rellena
        public static bool Iguales(object a, object b) {
            // Null, blank text, false and zero all count as equal, so a column that changes
            // between these values is not treated as changed.
            if (Vacio(a) && Vacio(b)) return true;
            if (a is string sa && b is string sb) return string.Equals(sa.TrimEnd(), sb.TrimEnd(), StringComparison.Ordinal);
            return Equals(a, b);
        }

        // Lo que cuenta como vacío: nulo, textos en blanco, falso y números en cero
        private static bool Vacio(object valor) {
            return valor switch {
                null => true,
                string s => string.IsNullOrWhiteSpace(s),
                bool b => !b,
                decimal d => d == 0,
                int i => i == 0,
                short i => i == 0,
                long i => i == 0,
                double d => d == 0,
                float f => f == 0,
                byte i => i == 0,
                _ => false,
            };
        }

        // El valor de un campo como texto, para guardarlo y para mirarlo sin bajar de nivel:
        // una fecha a las 00:00 se escribe sin la hora
        public static string Texto(object valor) {
            return valor switch {
                null => null,
                string s => s,
                DateTime d => d.TimeOfDay == TimeSpan.Zero
                    ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                TimeSpan t => t.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture),
                TimeOnly t => t.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                bool b => b ? "1" : "0",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => valor.ToString()
            };
        }

        // Lo apuntado (número o texto, como lo deja 'Guardable'/'Texto') vuelto al tipo del campo; un valor
        // que no se lee en ese tipo, o un nulo en un campo que no lo admite, no se convierte
        public static bool Convertir(IProperty propiedad, decimal? numero, string texto, out object valor) {
            valor = null;
            Type tipo = Tipo(propiedad);
            System.Globalization.CultureInfo ic = System.Globalization.CultureInfo.InvariantCulture;
            if (numero == null && texto == null)
                return !tipo.IsValueType || Nullable.GetUnderlyingType(propiedad.ClrType) != null;
            try {
                if (tipo == typeof(string)) { valor = texto ?? numero.Value.ToString(ic); return true; }
                if (EsNumerico(tipo)) {
                    decimal n;
                    if (numero != null) n = numero.Value;
                    else if (!decimal.TryParse(texto.Trim(), System.Globalization.NumberStyles.Number, ic, out n)) return false;
                    valor = Convert.ChangeType(n, tipo, ic);
                    return true;
                }
                string t = (texto ?? numero.Value.ToString(ic)).Trim();
                if (tipo == typeof(bool)) { valor = t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase); return t is "0" or "1" || bool.TryParse(t, out _); }
                if (tipo == typeof(DateTime)) { bool ok = DateTime.TryParse(t, ic, System.Globalization.DateTimeStyles.None, out DateTime d); valor = d; return ok; }
                if (tipo == typeof(DateOnly)) { bool ok = DateOnly.TryParse(t, ic, System.Globalization.DateTimeStyles.None, out DateOnly d); valor = d; return ok; }
                if (tipo == typeof(TimeSpan)) { bool ok = TimeSpan.TryParse(t, ic, out TimeSpan d); valor = d; return ok; }
                if (tipo == typeof(TimeOnly)) { bool ok = TimeOnly.TryParse(t, ic, System.Globalization.DateTimeStyles.None, out TimeOnly d); valor = d; return ok; }
                if (tipo == typeof(Guid)) { bool ok = Guid.TryParse(t, out Guid g); valor = g; return ok; }
                if (tipo.IsEnum) { bool ok = Enum.TryParse(tipo, t, out object e); valor = e; return ok; }
                valor = Convert.ChangeType(t, tipo, ic);
                return true;
            } catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) {
                valor = null;
                return false;
            }
        }

        //*********************************************************************************
        // LA FOTO: el registro como JSON

        // El registro tal como estaba: un 'JSON' con los campos que sirven para guardar un cambio al revés.
        // Quedan fuera las propiedades ocultas, las binarias y los secretos
        public static string Foto(IEntityType entidad, Func<IProperty, object> valor) {
            using MemoryStream raw = new();
            using (Utf8JsonWriter w = new(raw)) {
                w.WriteStartObject();
                foreach (IProperty p in entidad.GetProperties()) {
                    // Shadow, binary and secret columns are skipped so they never reach the JSON;
                    // DesdeFoto and ColumnasQueNoVuelven depend on this same exclusion.
                    if (p.IsShadowProperty() || Tipo(p) == typeof(byte[]) || EsSecreto(Columna(p))) continue;
                    object actual = valor(p);
                    string campo = Columna(p);
                    // Numbers are written as JSON numbers and everything else as text through
                    // Texto, so LeerFoto can tell which field holds the value.
                    if (actual == null) w.WriteNull(campo);
                    else if (EsNumerico(Tipo(p))) w.WriteNumber(campo, Convert.ToDecimal(actual, System.Globalization.CultureInfo.InvariantCulture));
                    else w.WriteString(campo, Texto(actual));
                }
                w.WriteEndObject();
            }
            // The writer is disposed before the stream is read, which flushes all buffered JSON
            // into it.
            return System.Text.Encoding.UTF8.GetString(raw.ToArray());
        }

        // Un valor de la foto por columna: número (sigue siéndolo al guardar y al comparar), texto o nada
        public static Dictionary<string, (decimal? numero, string texto)> LeerFoto(string foto) {
            Dictionary<string, (decimal? numero, string texto)> salida = new(StringComparer.OrdinalIgnoreCase);
            // An empty or invalid snapshot gives an empty dictionary; callers read a count of zero
            // as nothing to restore.
            if (string.IsNullOrWhiteSpace(foto)) return salida;
            try {
                using JsonDocument doc = JsonDocument.Parse(foto);
                foreach (JsonProperty campo in doc.RootElement.EnumerateObject()) {
                    salida[campo.Name] = campo.Value.ValueKind switch {
                        JsonValueKind.Number => ((decimal?)campo.Value.GetDecimal(), (string)null),
                        JsonValueKind.String => (null, campo.Value.GetString()),
                        JsonValueKind.True => (null, "1"),
                        JsonValueKind.False => (null, "0"),
                        _ => (null, null),
                    };
                }
            } catch (JsonException) { salida.Clear(); }
            return salida;
        }

        // Cambia el valor apuntado de un campo y vuelve a montar la foto (una foto vacía o ilegible queda como está)
        public static string CambiarEnFoto(string foto, string campo, decimal? numero, string texto) {
            Dictionary<string, (decimal? numero, string texto)> valor = LeerFoto(foto);
            // An unreadable snapshot is returned unchanged and is not replaced by a single-field
            // object.
            if (valor.Count == 0) return foto;
            valor[campo] = (numero, texto);
            using MemoryStream raw = new();
            using (Utf8JsonWriter w = new(raw)) {
                w.WriteStartObject();
                foreach ((string nombre, (decimal? numero, string texto) dato) in valor) {
                    // A value holding a number is written as a number even if text is also given.
                    if (dato.numero != null) w.WriteNumber(nombre, (decimal)dato.numero);
                    else if (dato.texto != null) w.WriteString(nombre, dato.texto);
                    else w.WriteNull(nombre);
                }
                w.WriteEndObject();
            }
            return System.Text.Encoding.UTF8.GetString(raw.ToArray());
        }

        // De una foto a un registro de la entidad. Si falta un campo de la clave o no se puede convertir,
        // no hay registro
        public static object DesdeFoto(IEntityType entidad, string foto) {
            Dictionary<string, (decimal? numero, string texto)> valor = LeerFoto(foto);
            if (valor.Count == 0) return null;
            object registro = Activator.CreateInstance(entidad.ClrType);
            if (registro == null) return null;
            foreach (IProperty p in entidad.GetProperties()) {
                // Shadow properties and fields with no CLR property cannot be set on the instance,
                // so they are skipped.
                if (p.IsShadowProperty() || p.PropertyInfo == null) continue;
                if (!valor.TryGetValue(Columna(p), out (decimal? numero, string texto) v)) {
                    // A missing or unconvertible key field rejects the whole record, because it
                    // could not be matched to a row; other fields keep the type's default value.
                    if (p.IsKey()) return null;  // sin la clave no cuadra
                    continue;
                }
                if (!Convertir(p, v.numero, v.texto, out object convertido)) {
                    if (p.IsKey()) return null;
                    continue;
                }
                p.PropertyInfo.SetValue(registro, convertido);
            }
            return registro;
        }

        //*********************************************************************************
        // LA BASE DE DATOS: las filas de una tabla leídas por sus claves

        // Carga en la sesión las filas de una tabla con esas claves (quedan seguidas)
        public static Task PrecargarAsync(DbContext db, IEntityType entidad, IEnumerable<string> claves, CancellationToken ct) {
            return PorClavesAsync(db, entidad, claves, true, ct);
        }

        // Una lectura sin quedarse nada en la sesión, con las filas por su clave sin relleno
        public static async Task<Dictionary<string, object>> LeerDeLaBaseAsync(DbContext db, IEntityType entidad, IEnumerable<string> claves, CancellationToken ct) {
            Dictionary<string, object> salida = new(StringComparer.Ordinal);
            foreach (object registro in await PorClavesAsync(db, entidad, claves, false, ct)) {
                string clave = Clave(entidad, p => p.PropertyInfo?.GetValue(registro));
                // Keys are stored with NCHAR padding trimmed, so a padded key read from the base
                // matches one written without padding; a key longer than TopeClave has no entry.
                if (clave != null) salida[ClaveSinRelleno(clave)] = registro;
            }
            return salida;
        }

        // La clave con los espacios finales de cada parte quitados (el relleno de los campos 'NCHAR')
        public static string ClaveSinRelleno(string clave) => string.Join(SeparadorClave, clave.Split(SeparadorClave).Select(p => p.TrimEnd()));

        // Las filas cuya clave está en las claves dadas, con 'Contains' en lotes de 300
        private static async Task<List<object>> PorClavesAsync(DbContext db, IEntityType entidad, IEnumerable<string> claves, bool seguidos, CancellationToken ct) {
            List<object> registros = new();
            IReadOnlyList<IProperty> clave = entidad.FindPrimaryKey()?.Properties;
            // Only single-field keys are looked up here; a composite key or a table without a
            // primary key gives an empty list, and no query is run.
            if (clave == null || clave.Count != 1) return registros;  // solo claves de un campo
            PropertyInfo prop = clave[0].PropertyInfo;
            if (prop == null) return registros;
            Type tipo = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            List<string> lista = claves.Distinct().ToList();

            // 'e => lote.Contains(e.<Campo>)'
            ParameterExpression param = Expression.Parameter(entidad.ClrType, "e");
            // The entity type is only known at run time, so Set<T>, AsNoTracking, Where and
            // ToListAsync are each picked by reflection and closed over the CLR type before being
            // called.
            object consulta = typeof(DbContext).GetMethods().First(m => m.Name == "Set" && m.IsGenericMethod && m.GetParameters().Length == 0)
                .MakeGenericMethod(entidad.ClrType).Invoke(db, null);
            if (!seguidos) consulta = typeof(EntityFrameworkQueryableExtensions).GetMethods().First(m => m.Name == "AsNoTracking" && m.IsGenericMethod)
                .MakeGenericMethod(entidad.ClrType).Invoke(null, new[] { consulta });
            MethodInfo where = typeof(Queryable).GetMethods().First(m => m.Name == "Where" && m.GetParameters().Length == 2).MakeGenericMethod(entidad.ClrType);
            MethodInfo toList = typeof(EntityFrameworkQueryableExtensions).GetMethods().First(m => m.Name == "ToListAsync" && m.GetParameters().Length == 2).MakeGenericMethod(entidad.ClrType);
            // Keys go in batches of 300 so each query's IN list stays bounded; the distinct keys
            // are read in order by Skip/Take, so 650 keys make three queries of 300, 300 and 50.
            for (int i = 0; i < lista.Count; i += 300) {
                // The batch list is typed with the key's own non-nullable type, so Contains over
                // it can be turned into SQL by Entity Framework; a List<object> would not match
                // the key property.
                object lote = Activator.CreateInstance(typeof(List<>).MakeGenericType(tipo));
                MethodInfo add = lote.GetType().GetMethod("Add");
                foreach (string c in lista.Skip(i).Take(300)) {
                    object[] valor = ValoresClave(entidad, c);
                    // A key that cannot be parsed for this entity is left out of the batch without
                    // failing the query.
                    if (valor != null && valor[0] != null) add.Invoke(lote, new[] { valor[0] });
                }
                Expression acceso = Expression.Property(param, prop);
                // A nullable key property is converted to its underlying type so it matches the
                // type of the list's Contains method.
                if (acceso.Type != tipo) acceso = Expression.Convert(acceso, tipo);
                MethodCallExpression filtro = Expression.Call(Expression.Constant(lote), lote.GetType().GetMethod("Contains", new[] { tipo }), acceso);
                object llamada = where.Invoke(null, new[] { consulta, Expression.Lambda(filtro, param) });
                Task tarea = (Task)toList.Invoke(null, new[] { llamada, ct });
                await tarea;
                // ToListAsync returns Task<List<T>>, and that type is not known at compile time,
                // so Result is read by reflection once the await has finished.
                registros.AddRange(((IEnumerable)tarea.GetType().GetProperty("Result").GetValue(tarea)).Cast<object>());
            }
            return registros;
        }

        // Las columnas binarias (p. ej. 'ARTICULOS.FOTO', una imagen), que no entran en la foto
        public static IEnumerable<string> ColumnasQueNoVuelven(IEntityType entidad) {
            return entidad.GetProperties().Where(p => Tipo(p) == typeof(byte[])).Select(Columna);
        }
        //----------------------------------------------------------------------
        // Uso interno

        // Tipo de la propiedad, sin el 'Nullable'
        private static Type Tipo(IProperty propiedad) => Nullable.GetUnderlyingType(propiedad.ClrType) ?? propiedad.ClrType;

        // Cuál de los dos campos lleva el valor
        private static bool EsNumerico(Type t) => t == typeof(decimal) || t == typeof(int) || t == typeof(short) || t == typeof(long) || t == typeof(double) || t == typeof(float) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint);

        // Tablas propias del historial de versiones
        private static readonly HashSet<string> TablasPropias = new(StringComparer.OrdinalIgnoreCase) {
            "VERSIONES", "VERSIONES_DET", "VERSIONES_ARC", "LOGS",
        };
    }
}
