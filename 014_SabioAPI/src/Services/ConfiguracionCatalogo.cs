using System.Linq;
using System.Reflection;
using System.Threading;
using SabioAPI.Configuration;
using QuataTia.Tools;

namespace SabioAPI.Services;

/// <summary>
/// Lo que admite el administrador de configuración de una empresa: códigos de
/// <c>PARAMETROS_GENERALES</c> (<see cref="ParametrosCodigos"/>), códigos de
/// <c>COMPORTAMIENTOS</c> del comprobante (<see cref="ComportamientosCodigos"/> más el
/// catálogo de comprobantes, <see cref="ComprobanteCover"/>) y permisos (<see cref="PermisosCodigos"/>).
/// <para>
/// La lista se arma por reflexión sobre las constantes de cada clase de códigos, en
/// vez de llevar una lista aparte.
/// </para>
/// </summary>
public static class ConfiguracionCatalogo
{
    /// <summary>
    /// Guards the one-time build of the list; reads after the build never take it.
    /// </summary>
    private static readonly Lock Candado = new();

    private static IReadOnlyList<Entrada>? _entradas;

    public static IReadOnlyList<Entrada> Entradas
    {
        get
        {
            // Double-checked: the first test skips the lock once built, the second stops a thread
            // that waited on the lock from building it again.
            if (_entradas is not null) return _entradas;

            using Lock.Scope _ = Candado.EnterScope();
            if (_entradas is not null) return _entradas;

            // Order matters: the catalogue step only adds codes not already taken by the declared
            // constants, so those names win on a duplicate.
            var lista = new List<Entrada>();
            Agregar(lista, typeof(ParametrosCodigos), Familia.ParametroGeneral);
            Agregar(lista, typeof(ComportamientosCodigos), Familia.Comportamiento);
            AgregarComportamientosDelCatalogo(lista);
            Agregar(lista, typeof(PermisosCodigos), Familia.Permiso);

            // Published only after the list is complete, so no reader sees a half-filled list.
            _entradas = lista;
            return _entradas;
        }
    }

    /// <summary>El conjunto de códigos válidos de una familia.</summary>
    public static HashSet<string> CodigosDe(Familia familia)
        => Entradas.Where(e => e.Grupo == familia)
                   .Select(e => e.Codigo)
                   .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>La entrada de un código, sin distinguir mayúsculas; null si no está.</summary>
    public static Entrada? Buscar(string? codigo)
    {
        // Null, empty or blank input never matches; other input is trimmed before the
        // case-insensitive compare.
        if (string.IsNullOrWhiteSpace(codigo)) return null;

        string buscado = codigo.Trim();
        return Entradas.FirstOrDefault(e => string.Equals(e.Codigo, buscado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Los códigos <c>COMPORTAMIENTOS</c> del catálogo de comprobantes
    /// (<see cref="QuataTia.Tools.ComportamientoCatalog"/>) que no estén ya declarados
    /// en <see cref="ComportamientosCodigos"/>.
    /// </summary>
    private static void AgregarComportamientosDelCatalogo(List<Entrada> destino)
    {
        // Case-insensitive, so a catalogue key that differs from a declared constant only in case
        // is treated as the same code.
        var yaDeclarados = destino
            .Where(e => e.Grupo == Familia.Comportamiento)
            .Select(e => e.Codigo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (ComportamientoCatalog.ComportamientoDef definicion in ComportamientoCatalog.All)
        {
            string? codigo = definicion.Key?.Trim();
            // Add returns false for a repeat, which also drops duplicates inside the catalogue
            // itself, not just those already declared.
            if (string.IsNullOrEmpty(codigo) || !yaDeclarados.Add(codigo))
                continue;

            destino.Add(new Entrada(
                Codigo: codigo,
                Nombre: string.IsNullOrWhiteSpace(definicion.Label) ? codigo : definicion.Label.Trim(),
                Grupo: Familia.Comportamiento));
        }
    }

    private static void Agregar(List<Entrada> destino, Type tipo, Familia familia)
    {
        // FlattenHierarchy also picks up public constants inherited from base classes.
        foreach (FieldInfo campo in tipo.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
        {
            // Solo constantes de cadena, sin `static readonly`.
            if (!campo.IsLiteral || campo.IsInitOnly || campo.FieldType != typeof(string))
                continue;

            // Blank constants are dropped so they can never become a valid code.
            if (campo.GetRawConstantValue() is not string codigo || string.IsNullOrWhiteSpace(codigo))
                continue;

            destino.Add(new Entrada(
                Codigo: codigo.Trim(),
                Nombre: Humanizar(campo.Name),
                Grupo: familia));
        }
    }

    /// <summary>
    /// <c>ALMACEN_DEFAULT</c> → <c>Almacen default</c>.
    /// </summary>
    private static string Humanizar(string nombreConstante)
    {
        string[] partes = nombreConstante.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) return nombreConstante;

        string texto = string.Join(' ', partes.Select(p => p.ToLowerInvariant()));
        // Safe indexing: RemoveEmptyEntries guarantees a non-empty first part, so the text has at
        // least one character.
        return char.ToUpperInvariant(texto[0]) + texto[1..];
    }

    public record Entrada(string Codigo, string Nombre, Familia Grupo);

    public enum Familia
    {
        /// <summary>
        /// PARAMETROS_GENERALES.
        /// </summary>
        ParametroGeneral,

        /// <summary>
        /// COMPORTAMIENTOS del comprobante.
        /// </summary>
        Comportamiento,

        /// <summary>
        /// Permiso administrativo: ver <see cref="PermisosCodigos"/>.
        /// </summary>
        Permiso
    }
}
