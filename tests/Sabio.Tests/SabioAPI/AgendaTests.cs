/*
 * Shares one PostgreSQL database across the class through the Base fixture. Base rebuilds the
 * database, creates only ALERTAS and makes its non-key columns nullable, so inserts can fill just
 * the fields the agenda uses. Each test wipes the table, inserts events with a serialized payload
 * and builds AgendaService with stub collaborators. It then checks the time RevisarAsync returns,
 * the row it rewrote, or the busy spans from OcupadoAsync. Because every test empties the shared
 * table, they rely on xUnit running tests of one class one after another, which is its default.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;
using SabioAPI.Interfaces.CRM;
using SabioAPI.RalbeTia.WhatsApp;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Cubos;
using SabioAPI.Services.WhatsApp;
using SabioDbContext;
using Contexto = SabioDbContext.SabioDbContext;
using Doble = Sabio.Tests.SabioAPI.ContabilidadAsientosTests;

namespace Sabio.Tests.SabioAPI;

/// <summary>
/// Los tiempos de la Agenda sobre PostgreSQL (pg_ctlcluster 15 main start): cuándo la pasada del
/// servicio (RevisarAsync) vuelve a mirar un evento —el aviso previo, la insistencia, la repetición—
/// y qué ve ocupado quien pide la disponibilidad.
/// </summary>
public class AgendaTests : IClassFixture<AgendaTests.Base>
{
    public sealed class Base
    {
        private const string Servidor = "Host=127.0.0.1;Username=postgres;Password=postgres";
        public const string Cadena = Servidor + ";Database=sabio_test_agenda";

        public Base()
        {
            // The legacy switch lets the unspecified-kind DateTime values used here go into
            // timestamp columns. It is process-wide and has to be set before Npgsql is first used.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            using (var con = new Npgsql.NpgsqlConnection(Servidor + ";Database=postgres"))
            {
                con.Open();
                using var drop = new Npgsql.NpgsqlCommand("DROP DATABASE IF EXISTS sabio_test_agenda WITH (FORCE)", con);
                drop.ExecuteNonQuery();
                using var create = new Npgsql.NpgsqlCommand("CREATE DATABASE sabio_test_agenda", con);
                create.ExecuteNonQuery();
            }
            using var db = Nuevo();
            foreach (var sentencia in db.Database.GenerateCreateScript().Split(";\n"))
            {
                var s = sentencia.Trim();
                // The match on the quoted table name ignores case. ExecuteSqlRaw treats braces as
                // format placeholders, so any literal braces in the DDL are doubled before it
                // runs.
                if (s.StartsWith("CREATE TABLE \"ALERTAS\" ", StringComparison.OrdinalIgnoreCase))
                    db.Database.ExecuteSqlRaw(s.Replace("{", "{{").Replace("}", "}}"));
            }
            // Drops NOT NULL from every public column that is in no key constraint, so Evento can
            // leave unset any column the agenda never writes; key columns stay required.
            db.Database.ExecuteSqlRaw(@"DO $$ DECLARE c record; BEGIN
                FOR c IN SELECT table_name, column_name FROM information_schema.columns k WHERE table_schema = 'public' AND is_nullable = 'NO'
                    AND NOT EXISTS (SELECT 1 FROM information_schema.key_column_usage u WHERE u.table_name = k.table_name AND u.column_name = k.column_name) LOOP
                    EXECUTE format('ALTER TABLE %I ALTER COLUMN %I DROP NOT NULL', c.table_name, c.column_name);
                END LOOP; END $$;");
        }

        public static Contexto Nuevo() => new(new DbContextOptionsBuilder<Contexto>().UseNpgsql(Cadena).Options);
    }

    /// <summary>
    /// Taking the fixture makes xUnit build Base once, before the first test of the class; the
    /// instance itself is not kept.
    /// </summary>
    public AgendaTests(Base datos) { }

    private sealed class Fabrica : ISabioDbContextFactory
    {
        /// <summary>
        /// Every alias, including demo, reaches the single test database.
        /// </summary>
        public Contexto CreateDbContext(string alias) => Base.Nuevo();
    }

    /// <summary>
    /// Used both as the UserId claim and as the Usuari and Propie of each event, so the service
    /// sees the events as the caller's own.
    /// </summary>
    private const short Usuario = 7;

    /// <summary>
    /// Every collaborator besides the database factory, the claims and an empty configuration is a
    /// Doble from ContabilidadAsientosTests built with an empty setup.
    /// </summary>
    private static AgendaService Servicio() => new(
        new Fabrica(),
        new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "demo"), new Claim("UserId", Usuario.ToString()) }, "test"))
            }
        },
        Doble.Doble<ISistemaConfigService>.Con(new()),
        Doble.Doble<ICrmWebPushService>.Con(new()),
        Doble.Doble<IAgendaMailer>.Con(new()),
        Doble.Doble<ISelrovikWhatsAppAvisos>.Con(new()),
        Doble.Doble<IAgendaRedactor>.Con(new()),
        Doble.Doble<IAgendaVideollamadasService>.Con(new()),
        new ConfigurationBuilder().Build(),
        Doble.Doble<ICrmPlannerAccesoService>.Con(new()));

    /// <summary>Un evento de la Agenda del usuario a la hora dada, con su payload.</summary>
    private static int Evento(DateTime cuando, AgendaService.Payload p, short leido = 0, decimal comple = 0)
    {
        using var db = Base.Nuevo();
        // Keys are assigned as the maximum plus one. On an empty table the nullable maximum is
        // null, so the first event gets 1.
        var numero = (db.Alertas.Max(a => (int?)a.Numero) ?? 0) + 1;
        // The date and time are split into Vencim and Hora and the payload goes into Detall
        // through AgendaService.Serializar. Leido and Comple default to 0 unless a test passes
        // them.
        db.Alertas.Add(new AlertasModel
        {
            Numero = numero, Usuari = Usuario, Propie = Usuario, Priori = AgendaService.Marca, Asunto = "Reunión " + numero,
            Vencim = cuando.Date, Hora = cuando.TimeOfDay, Leido = leido, Comple = comple, Detall = AgendaService.Serializar(p),
        });
        db.SaveChanges();
        return numero;
    }

    private static void Borrar()
    {
        using var db = Base.Nuevo();
        // ExecuteDelete removes every row in one SQL statement without loading entities.
        db.Alertas.ExecuteDelete();
    }

    /// <summary>
    /// Drops seconds and smaller units so event times fall on whole minutes; for example,
    /// 14:37:52.3 becomes 14:37:00.
    /// </summary>
    private static DateTime Minuto(DateTime d) => new(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);

    [Fact]
    public async Task Un_evento_por_venir_se_vuelve_a_mirar_al_llegar_su_aviso_previo()
    {
        Borrar();
        var ahoraUtc = DateTime.UtcNow;
        // Three hours ahead on the Argentine clock, well past the 30-minute notice window, so
        // nothing is due yet.
        var cuando = Minuto(CubosService.AhoraArgentina(ahoraUtc)).AddHours(3);
        Evento(cuando, new AgendaService.Payload { R = AgendaRepeticion.Nunca, A = cuando, Av = 30 });

        var proxima = await Servicio().RevisarAsync("demo", ahoraUtc, CancellationToken.None);

        // Nothing is sent yet: the next look is the early notice, 30 minutes before the event.
        Assert.Equal(cuando.AddMinutes(-30), proxima);
    }

    [Fact]
    public async Task Un_evento_ya_avisado_y_pendiente_insiste_cada_tantos_minutos_desde_su_hora()
    {
        Borrar();
        var ahoraUtc = DateTime.UtcNow;
        // Three minutes in the past, so the first insistence at plus 10 minutes is still in the
        // future.
        var cuando = Minuto(CubosService.AhoraArgentina(ahoraUtc)).AddMinutes(-3);
        // Both notices went out (Leido 2) and it is still open: insist every 10 minutes.
        Evento(cuando, new AgendaService.Payload { R = AgendaRepeticion.Nunca, A = cuando, In = 10 }, leido: 2);

        var proxima = await Servicio().RevisarAsync("demo", ahoraUtc, CancellationToken.None);

        Assert.Equal(cuando.AddMinutes(10), proxima);
    }

    [Fact]
    public async Task Una_repeticion_vencida_pasa_a_su_proxima_ocurrencia_sin_reponer_las_perdidas()
    {
        Borrar();
        var ahoraUtc = DateTime.UtcNow;
        var ahora = CubosService.AhoraArgentina(ahoraUtc);
        // A daily event three days overdue, both notices done, with a 15-minute early notice.
        var cuando = Minuto(ahora).AddDays(-3).AddMinutes(-5);
        // Three days and five minutes late, so today's occurrence is already five minutes past and
        // the two missed days lie further back.
        var numero = Evento(cuando, new AgendaService.Payload { R = AgendaRepeticion.Diaria, A = cuando, Av = 15 }, leido: 2);

        var proxima = await Servicio().RevisarAsync("demo", ahoraUtc, CancellationToken.None);

        // The next occurrence counts from now (tomorrow at the same time), not from the missed days.
        var siguiente = cuando.AddDays(4);
        // The expected time is the moved occurrence minus its 15-minute notice; an event at 10:00
        // gives 09:45, four days after the original date.
        Assert.Equal(siguiente.AddMinutes(-15), proxima);
        using var db = Base.Nuevo();
        var fila = db.Alertas.AsNoTracking().Single(a => a.Numero == numero);
        Assert.Equal(siguiente.Date, fila.Vencim);
        Assert.Equal(siguiente.TimeOfDay, fila.Hora);
        // Leido back at 0 shows the moved occurrence starts its notices again from none.
        Assert.Equal((short)0, fila.Leido);
    }

    [Fact]
    public async Task Ocupado_muestra_cada_evento_abierto_con_su_duracion_y_deja_afuera_los_hechos()
    {
        Borrar();
        // Two days ahead keeps all three events in the future whatever hour the test runs.
        var dia = CubosService.AhoraArgentina(DateTime.UtcNow).Date.AddDays(2);
        Evento(dia.AddHours(10), new AgendaService.Payload { R = AgendaRepeticion.Nunca, A = dia.AddHours(10), Du = 90 });
        // A 10-minute event still blocks 15 minutes; a finished one blocks nothing.
        Evento(dia.AddHours(15), new AgendaService.Payload { R = AgendaRepeticion.Nunca, A = dia.AddHours(15), Du = 10 });
        // Comple 100 marks the 17:00 event as done, which is why it is missing from the expected
        // spans.
        Evento(dia.AddHours(17), new AgendaService.Payload { R = AgendaRepeticion.Nunca, A = dia.AddHours(17), Du = 60 }, comple: 100);

        // The window runs from dia to the next midnight, and the tenant alias comes back from the
        // claims.
        var (ocupados, empresa) = await Servicio().OcupadoAsync([Usuario], dia, dia.AddDays(1));

        Assert.Equal("demo", empresa);
        // 10:00 plus 90 minutes gives 11:30 (11.5 hours). The 10-minute event is widened to 15
        // minutes, giving 15:15 (15.25 hours).
        Assert.Equal(
            new[] { (dia.AddHours(10), dia.AddHours(11.5)), (dia.AddHours(15), dia.AddHours(15.25)) },
            ocupados.Where(o => o.Usuario == Usuario).OrderBy(o => o.Desde).Select(o => (o.Desde, o.Hasta)).ToArray());
    }
}
