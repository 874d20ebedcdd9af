/*
 * Checks ComprobantesAdminService against a PostgreSQL database that
 * AutoasientoOrdenConciliacionTests.BaseAsync builds and seeds with Datos. Each test passes its
 * own database name, so no test sees another test's rows. The service gets test doubles from
 * ContabilidadAsientosTests.Doble. The permission check always answers true, and the other doubles
 * are built with nothing configured. The three cases cover copying autoasiento lines to another
 * business unit, importing a package under a new code, and saving a talonario whose letter differs
 * from the one stored in its comproxtal link.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Configuration;
using SabioAPI.Interfaces;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// Autoasientos de un comprobante sobre una base de la herramienta de esquema (con sus claves foráneas): la copia
// a otra unidad de negocio escribe los renglones sin vínculo con su orden, y la importación con un código nuevo
// graba la cabecera antes que sus renglones.
[Collection("Pools de Npgsql")]
public class ComprobantesAdminCopiaImportacionTests
{
    /// <summary>
    /// Replica mode turns off trigger-based checks, including foreign keys, for the session, so
    /// rows can go in any order. The mode is set back to origin at the end, so any SQL appended
    /// after Datos runs with checks on. Of the four autoasiento rows for FAA, only the last (codimp
    /// 7, orden 4) has indice_vin set.
    /// </summary>
    private const string Datos = @"SET session_replication_role = replica;
        INSERT INTO tipocom (numero, nombre) VALUES (1, 'Ventas');
        INSERT INTO comprobantes (codigo, descri, signo, tipo, afesal, tipnum, forpag, aplica, detall, tipcue, deducc, libiva, sigstk, afestk)
            VALUES ('FAA', 'Factura A', '+', 1, 1, 0, 0, 0, 0, 0, 0, 0, '+', 0);
        INSERT INTO unidadnegocio (numero, nombre, empres, ctacos) VALUES (1, 'Central', 1, '1301'), (2, 'Sucursal', 1, '1301');
        INSERT INTO centros_costo (numero, nombre, unineg, cuenta) VALUES (1, 'General', 1, 1);
        INSERT INTO imputaciones (numero, nombre) VALUES (4, 'Neto'), (5, 'IVA'), (6, 'Total');
        INSERT INTO plancuentas (cuenta, descri) VALUES ('1301', 'Deudores');
        INSERT INTO autoasiento (compro, tipo, codimp, orden, unineg, cuenta, cencos, indice_vin) VALUES ('FAA', 'H', 5, 1, 1, '1301', 1, NULL),
            ('FAA', 'D', 6, 2, 1, '1301', 1, NULL), ('FAA', 'H', 4, 3, 1, '1301', 1, NULL), ('FAA', 'D', 7, 4, 1, '1301', 1, 1);
        SET session_replication_role = origin;";

    /// <summary>
    /// The doubles' dictionaries name only TienePermisoAsync, which always returns true. The other
    /// doubles get empty dictionaries.
    /// </summary>
    private static ComprobantesAdminService Servicio(ISabioDbContextFactory fabrica) => new(fabrica, AutoasientoOrdenConciliacionTests.ConAlias(),
        ContabilidadAsientosTests.Doble<ISistemaConfigService>.Con(new() { ["TienePermisoAsync"] = _ => Task.FromResult(true) }),
        ContabilidadAsientosTests.Doble<IUseCaseEventLogService>.Con(new()), ContabilidadAsientosTests.Doble<IPkSequenceService>.Con(new()));

    [Fact]
    public async Task Copiar_a_otra_unidad_escribe_los_renglones_sin_vinculo_con_su_orden()
    {
        var servicio = Servicio(await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_cadmin_copia", Datos));

        Assert.True((await servicio.CopiarAutoasientoUnidadAsync("FAA", 1, 2)).Success);

        var copiados = await servicio.ListarAutoasientosAsync("FAA", 2);
        // Sorted by Orden, the expected rows are (5,1), (6,2), (4,3). These are the source unit's
        // first three rows with their Orden unchanged. The row with indice_vin = 1 (codimp 7,
        // orden 4) must not show up in unit 2.
        Assert.Equal([(5, 1), (6, 2), (4, 3)], copiados.OrderBy(i => i.Orden).Select(i => ((int)i.Codimp, (int)i.Orden)));
    }

    [Fact]
    public async Task Importar_con_codigo_nuevo_graba_la_cabecera_y_sus_renglones()
    {
        var servicio = Servicio(await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_cadmin_importar", Datos));
        // The package header says FAA, but it is imported under the code passed to ImportarAsync.
        var paquete = new ComprobanteExportDTO
        {
            Cabecera = new ComprobanteTipoDTO { Codigo = "FAA", Descri = "Factura", Tipo = 1, Tabla = "MOVCONTABLES", Libiva = 1, Detall = 1, Aplica = 1, Forpag = 1, Tipnum = 2, Letra = "A" },
            Autoasientos = [new AutoasientoSaveDTO { Unineg = 1, Items = [new AutoasientoLineDTO { Codimp = 6, Tipo = "D", Cuenta = "1301", Cencos = 1, Orden = 1 }] }]
        };

        // Foreign keys are enforced at this point and "NUE" does not exist in Datos. A line stored
        // before its header would therefore fail.
        var r = await servicio.ImportarAsync(paquete, "NUE", false);

        // The error detail becomes the assertion message, so a failure shows why the import was
        // rejected.
        Assert.True(r.Success, r.Error?.Detail);
        Assert.Equal([(6, 1)], (await servicio.ListarAutoasientosAsync("NUE", 1)).Select(i => ((int)i.Codimp, (int)i.Orden)));
    }

    [Fact]
    public async Task Un_talonario_activo_grabado_con_otra_letra_cambia_la_de_su_vinculo()
    {
        // Adds a talonario in unit 1 and links it to FAA with letter 'A'. Because this runs after
        // the switch back to origin, the talonario has to be inserted before its comproxtal row.
        var fabrica = await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_cadmin_letra", Datos + @"
            INSERT INTO talonarios (numero, nombre, boca, unineg, estilo, tipimp) VALUES (1, 'Tal FAA', 1, 1, 1, 0);
            INSERT INTO comproxtal (compro, talona, letra) VALUES ('FAA', 1, 'A');");

        var r = await Servicio(fabrica).GrabarTalonarioAsync(new TalonarioSaveDTO { Compro = "FAA", Numero = 1, Nombre = "Tal FAA", Boca = 1, Unineg = 1, Activo = true, Letra = "C", Copias = 1, Estilo = 1 });

        Assert.True(r.Success, r.Error?.Detail);
        await using var db = fabrica.CreateDbContext("demo");
        // Comparing against the one-element list ["C"] proves that exactly one link row remains
        // for FAA and that its letter was changed, not duplicated.
        Assert.Equal(["C"], await db.Comproxtal.Where(c => c.Compro == "FAA").Select(c => c.Letra).ToListAsync());
    }
}
