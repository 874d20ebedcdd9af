/*
 * Tests the permission rules of the automation grid and the placeholder substitution used for each
 * notice's text, using users built in memory. The permission tests pass a list of (Codigo,
 * Parametros) cases. The user's granted codes choose which cases count, and the number read from
 * each case's parameter string decides which types those cases open. The substitution tests check
 * that placeholders match without regard to case and that the balance is formatted as currency.
 * They also check that unknown placeholders and null inputs pass through unchanged.
 */
using QuataTia.DTOs.Agenda;
using SabioAPI.Services.Agenda.Automatizaciones;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Reglas de la grilla de automatizaciones: quién abre qué tipo según los parámetros de sus
/// permisos (AutomatizacionPermisos) y cómo se personaliza el texto de cada aviso
/// (AutomatizacionVariables.Reemplazar).
/// </summary>
public class AutomatizacionPermisosTests
{
    /// <summary>
    /// Permissions go into a HashSet, so repeated codes collapse into one. Because the list is a
    /// params array, Usuario(true) gives a root user with no permissions at all.
    /// </summary>
    private static AutomatizacionUsuario Usuario(bool root = false, params string[] permisos)
        => new() { Numero = 7, Nombre = "Ana", EsRoot = root, Permisos = new HashSet<string>(permisos) };

    [Fact]
    public void LeerNumero_toma_el_primer_par_numerico_de_la_clave_sin_mirar_mayusculas_ni_espacios()
    {
        // The key matches without regard to case or the spaces around it, and pairs may be split
        // by ';', a newline or ','. Here the padded "Tipo = 3" pair gives 3, and nivel and x are
        // ignored.
        Assert.Equal(3, AutomatizacionPermisos.LeerNumero("nivel=2;\n Tipo = 3 ,x=1", "tipo"));
        // A matching pair with a non-numeric value is skipped rather than ending the search, so
        // the later "tipo=4" gives 4.
        Assert.Equal(4, AutomatizacionPermisos.LeerNumero("Tipo=x,tipo=4", "tipo"));
        // A value that is itself "a=b" is not numeric, so no number is read.
        Assert.Null(AutomatizacionPermisos.LeerNumero("tipo=a=b", "tipo"));
        Assert.Null(AutomatizacionPermisos.LeerNumero("otra=5", "tipo"));
        // Blank and null parameter strings both give null instead of throwing.
        Assert.Null(AutomatizacionPermisos.LeerNumero("  ", "tipo"));
        Assert.Null(AutomatizacionPermisos.LeerNumero(null, "tipo"));
    }

    [Fact]
    public void Un_permiso_sin_la_clave_o_con_cero_abre_todos_los_tipos_y_uno_fijado_solo_el_suyo()
    {
        // There are three cases: one fixed to type 5, one with no parameters, and one whose key is
        // zero.
        var casos = new List<(string Codigo, string? Parametros)> { ("AUTO.A", "tipo=5"), ("AUTO.B", null), ("AUTO.C", "tipo=0") };

        // Holding only the fixed case opens type 5 and nothing else. AbreTodos is false, and
        // Fijados reports the single fixed value.
        var fijado = Usuario(false, "AUTO.A");
        Assert.True(AutomatizacionPermisos.PuedeAbrir(fijado, casos, "tipo", 5));
        Assert.False(AutomatizacionPermisos.PuedeAbrir(fijado, casos, "tipo", 6));
        Assert.False(AutomatizacionPermisos.AbreTodos(fijado, casos, "tipo"));
        Assert.Equal(new[] { 5 }, AutomatizacionPermisos.Fijados(fijado, casos, "tipo"));

        // A held case with null parameters is unrestricted, so any type (99 here) opens and
        // nothing is listed as fixed.
        var libre = Usuario(false, "AUTO.B");
        Assert.True(AutomatizacionPermisos.PuedeAbrir(libre, casos, "tipo", 99));
        Assert.True(AutomatizacionPermisos.AbreTodos(libre, casos, "tipo"));
        Assert.Empty(AutomatizacionPermisos.Fijados(libre, casos, "tipo"));

        // A key equal to zero behaves like a missing key.
        Assert.True(AutomatizacionPermisos.AbreTodos(Usuario(false, "AUTO.C"), casos, "tipo"));
    }

    [Fact]
    public void Sin_permiso_al_caso_no_abre_nada_y_root_abre_todo_sin_mirar_permisos()
    {
        var casos = new List<(string Codigo, string? Parametros)> { ("AUTO.A", null) };

        // Even an unrestricted case opens nothing for a user who does not hold its code.
        var sinPermiso = Usuario(false, "OTRO.X");
        Assert.False(AutomatizacionPermisos.PuedeAbrir(sinPermiso, casos, "tipo", 1));
        Assert.False(AutomatizacionPermisos.AbreTodos(sinPermiso, casos, "tipo"));
        Assert.False(sinPermiso.Puede("AUTO.A"));

        // Root opens everything even with an empty case list, so the permission set is not
        // consulted.
        var root = Usuario(true);
        Assert.True(AutomatizacionPermisos.PuedeAbrir(root, [], "tipo", 1));
        Assert.True(AutomatizacionPermisos.AbreTodos(root, [], "tipo"));
        Assert.True(root.Puede("CUALQUIERA"));
        // Only the requested code is trimmed.
        Assert.True(Usuario(false, "AUTO.A").Puede("  AUTO.A "));
    }

    [Fact]
    public void Reemplazar_pone_nombre_codigo_saldo_periodo_y_datos_propios_sin_mirar_mayusculas()
    {
        // The code placeholder takes 1234, the balance is 1500.5 and the extra dictionary supplies
        // the vendedor value.
        var d = new AutomatizacionDestinatario(AutomatizacionAudiencia.Clientes, 1, 1234, "Juan", ["j@x.com"], 1500.5m,
            new Dictionary<string, string> { ["vendedor"] = "Pedro" });

        // Tracing the call: {Nombre}, {codigo} and {SALDO} come from the recipient and {periodo}
        // from the third argument. {vendedor} comes from the extra dictionary, and {otra} matches
        // nothing, so it stays literal.
        string texto = AutomatizacionVariables.Reemplazar("{Nombre} ({codigo}): {SALDO} en {periodo}, atiende {vendedor}. {otra}", d, "03/2025");

        // The expected balance is built with the es-AR C2 format instead of a fixed string, so the
        // test follows the runtime's culture data.
        Assert.Equal("Juan (1234): " + 1500.5m.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))
            + " en 03/2025, atiende Pedro. {otra}", texto);
    }

    [Fact]
    public void Reemplazar_deja_igual_el_texto_sin_llaves_y_el_saldo_nulo_queda_vacio()
    {
        // This recipient has a null balance and no extra dictionary.
        var d = new AutomatizacionDestinatario(AutomatizacionAudiencia.Proveedores, 2, 5, "Prov", [], null);

        Assert.Equal("sin variables", AutomatizacionVariables.Reemplazar("sin variables", d, "x"));
        // Null text comes back as null.
        Assert.Null(AutomatizacionVariables.Reemplazar(null!, d, "x"));
        // A null balance replaces {saldo} with nothing, leaving "saldo: .".
        Assert.Equal("saldo: .", AutomatizacionVariables.Reemplazar("saldo: {saldo}.", d, "x"));
    }
}
