using Comunes;
using Microsoft.Extensions.Configuration;
using SabioAPI.SabioIA.Services.Empresas;
using System.Security.Claims;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Los topes y el uso de cada usuario y de la empresa, para enseñárselo en "Configuración" y
/// para cortarle la conversación cuando ya agotó el suyo.
/// </summary>
/// <remarks>
/// <para>
/// El mes que se mira es el calendario: se renueva el día 1.
/// </para>
/// <para>
/// El uso del usuario junta sus filas por su mail y por su número interno (&quot;#7&quot;).
/// </para>
/// </remarks>
public sealed class CupoIa
{
    private readonly ConsumoIaMensual _consumo;
    private readonly IConfiguration _configuration;
    private readonly IaEmpresaConfig _empresas;
    private readonly RepartoCupoIa _reparto;
    private readonly MiembrosTienda _tienda;
    private readonly ConsumoClientesService _panel;
    private readonly SabioAPI.Services.Diagnostics.EventosEnLogs _eventos;

    public CupoIa(
        ConsumoIaMensual consumo
        , IConfiguration configuration
        , IaEmpresaConfig empresas
        , RepartoCupoIa reparto
        , MiembrosTienda tienda
        , ConsumoClientesService panel
        , SabioAPI.Services.Diagnostics.EventosEnLogs eventos)
    {
        _consumo = consumo;
        _configuration = configuration;
        _empresas = empresas;
        _reparto = reparto;
        _tienda = tienda;
        _panel = panel;
        _eventos = eventos;
    }

    /// <summary>Por debajo de esto la fracción no pinta el aviso.</summary>
    public const decimal UmbralAviso = 0.8m;

    /// <summary>
    /// El número interno del usuario, del claim que pone el núcleo: <c>0</c> si la conexión no es
    /// de alguien de la empresa.
    /// </summary>
    public static int NumeroDe(ClaimsPrincipal? usuario)
        => int.TryParse(usuario?.FindFirst("UserId")?.Value, System.Globalization.NumberStyles.Integer
            , System.Globalization.CultureInfo.InvariantCulture, out int numero)
            ? numero
            : 0;

    /// <summary>Interno: sin tipo de usuario o con el tipo <c>0</c>.</summary>
    public static bool EsInterno(string? tipoUsuario)
        => string.IsNullOrWhiteSpace(tipoUsuario) || tipoUsuario.Trim() == "0";

    /// <summary>El primer día del mes calendario actual, a la hora local.</summary>
    public static DateOnly MesActual()
    {
        // Local server time, so the month switches at local midnight on the 1st, not UTC.
        DateTime ahora = DateTime.Now;
        return new DateOnly(ahora.Year, ahora.Month, 1);
    }

    /// <summary>
    /// Los topes de la empresa y del usuario: los de la configuración de la empresa o, si no los escribió y no
    /// paga su propia conexión, los globales. &quot;CupoMensualUsd&quot; es el de la empresa y
    /// &quot;CupoMensualUsdPorUsuario&quot; el de cada usuario.
    /// </summary>
    public Topes TopesDe(string alias)
    {
        bool paga = _empresas.TieneAnthropicPropia(alias);

        // El tope configurado y el del panel de consumo: vale el menor de los dos.
        decimal? liquidacion = Tope(alias, "CupoMensualUsd", paga);
        ConsumoClientesService.TopeDelPanel? panel = _panel.TopeDe(alias);
        if (panel is not null)
        {
            // Both present: the smaller wins, e.g. configured 500 and panel 300 give 300; only the
            // panel present: its value is used as is.
            liquidacion = liquidacion.HasValue
                ? Math.Min(liquidacion.Value, panel.Tope)
                : panel.Tope;
        }

        // The per-user cap is never narrowed by the panel; only the company cap is.
        return new Topes(liquidacion, Tope(alias, "CupoMensualUsdPorUsuario", paga));
    }

    /// <summary>
    /// Un tope: negativo en la empresa, sin tope; positivo, ese; <c>0</c> o vacío, el global si la empresa no paga
    /// su propia conexión.
    /// </summary>
    private decimal? Tope(string alias, string clave, bool pagaLaEmpresa)
    {
        int propio = Leer($"Settings:SabioIA:Empresas:{alias.Trim()}:Agents:Presupuestos:{clave}");
        // A negative company value means explicitly no cap, and it is never replaced by the global
        // one, unlike 0 or a missing key.
        if (propio < 0)
        {
            return null;
        }

        if (propio > 0)
        {
            return propio;
        }

        // A company that pays its own connection with no own value gets no cap at all rather than
        // the global one.
        if (pagaLaEmpresa)
        {
            return null;
        }

        int global = Leer("Settings:SabioIA:" + clave);
        // A global of 0, negative, missing or unparsable also means no cap, so null rather than a
        // zero cap that would cut at once.
        return global <= 0 ? null : global;
    }

    /// <summary>
    /// Anything missing or not an integer reads as 0, which the callers treat as "not written";
    /// decimal values such as "12.5" therefore read as 0 too.
    /// </summary>
    private int Leer(string clave)
        => int.TryParse(_configuration[clave], System.Globalization.NumberStyles.Integer
            , System.Globalization.CultureInfo.InvariantCulture, out int valor)
            ? valor
            : 0;

    /// <summary>
    /// Los topes con el del usuario ajustado por el reparto: el interno por su clave, el de una tienda por su plantilla.
    /// </summary>
    public async Task<Topes> TopesDeAsync(string alias, string tipoUsuario, int numero, CancellationToken ct = default)
    {
        Topes campo = TopesDe(alias);
        // Without an internal number there is no per-user split or store membership to look up, so
        // the configured caps are returned unchanged.
        if (numero <= 0)
        {
            return campo;
        }

        RepartoCupoIa.Reparto reparto = await _reparto.LeerAsync(alias, ct);
        if (EsInterno(tipoUsuario))
        {
            return campo with { Usuario = RepartoCupoIa.TopeUsd(reparto, campo.Empresa, campo.Usuario, RepartoCupoIa.Clave(tipoUsuario, numero)) };
        }

        // Una tienda: su tope es el de su plantilla; si no es miembro, quedan los de la empresa.
        MiembrosTienda.Tienda tienda = await _tienda.LeerAsync(alias, ct);
        MiembrosTienda.Miembro? miembro = tienda.De(tipoUsuario, numero);
        if (miembro is null)
        {
            return campo;
        }

        return campo with { Usuario = RepartoCupoIa.TopeCadaUsd(reparto, campo.Empresa, campo.Usuario, miembro.Plantilla) };
    }

    /// <summary>
    /// La foto del mes: el uso propio, el de la empresa, los topes y, para un miembro de tienda con tope conjunto,
    /// el de su plantilla.
    /// </summary>
    public async Task<CupoIa.Estado> EstadoDeAsync(string alias, string login, int numero, string tipoUsuario, bool exento, DateOnly? mes = null, CancellationToken ct = default)
    {
        DateOnly el = mes ?? MesActual();
        bool enCurso = el == MesActual();

        // The panel caps are only refreshed for the current month and for non-exempt users, since
        // past months are not cut and exempt users have no caps.
        if (!exento && enCurso)
        {
            await _panel.RefrescarTopesAsync(ct);
        }

        IReadOnlyList<ConsumoIaMensual.ConsumoUsuario> filas = _consumo.DeEmpresa(alias, el);
        bool interno = EsInterno(tipoUsuario);
        // The internal number only matches "#N" rows for internal users; for a store member 0 is
        // passed so only the mail is matched.
        ConsumoIaMensual.ConsumoUsuario mio = Juntar(login, filas.Where(f => EsDe(f.Usuario, login, interno ? numero : 0)));

        // Exempt users get both caps null, which makes every fraction 0 and Agotado false.
        Topes topes = exento ? new Topes(null, null) : await TopesDeAsync(alias, tipoUsuario, numero, ct);
        decimal usdEmpresa = filas.Sum(f => f.Usd);
        if (!exento && enCurso)
        {
            ConsumoClientesService.TopeDelPanel? pegado = _panel.TopeDe(alias);
            if (pegado is not null)
            {
                // Takes the larger of the summed rows and the panel's cost, so a panel that has
                // counted more than the local rows still drives the company fraction and the cut.
                usdEmpresa = Math.Max(usdEmpresa, pegado.Costo);
            }
        }
        decimal juntos = 0;
        decimal usdPlantilla = 0;
        // Only store members (non-internal, with a number) can have a joint template cap; internal
        // users and exempt users skip this block.
        if (!exento && !interno && numero > 0)
        {
            // Un miembro de tienda con tope conjunto para su plantilla: se suma lo de todos los de esa plantilla.
            MiembrosTienda.Tienda tienda = await _tienda.LeerAsync(alias, ct);
            MiembrosTienda.Miembro? yo = tienda.De(tipoUsuario, numero);
            if (yo is not null
                && RepartoCupoIa.TopeJuntosUsd(await _reparto.LeerAsync(alias, ct), topes.Empresa, yo.Plantilla) is decimal juntosUsd)
            {
                juntos = juntosUsd;
                // Members are matched by the row's user key through PorMail, so "#N" rows or rows
                // of users not in the store never add to the template total.
                usdPlantilla = filas.Where(f => tienda.PorMail.TryGetValue(f.Usuario, out MiembrosTienda.Miembro? d) && d.Plantilla == yo.Plantilla).Sum(f => f.Usd);
                // Returns early with the template cap and usage; without a joint cap the Estado
                // below leaves TopePlantilla null and FraccionPlantilla 0.
                return new Estado(el, topes, mio, usdEmpresa, exento, juntos, usdPlantilla);
            }
        }

        return new Estado(el, topes, mio, usdEmpresa, exento);
    }

    /// <summary>
    /// El motivo para cortar la conversación, o null si puede seguir: gastó su tope o el de la empresa.
    /// </summary>
    /// <remarks>
    /// Solo mira el mes en curso: es el cupo que se gasta ahora, y es lo que renueva el calendario.
    /// </remarks>
    public async Task<string?> MotivoDeCorteAsync(global::RalbeTia.Sdk.Permissions.AgentPrincipal principal, int numero, CancellationToken ct = default)
    {
        // El equipo no tiene cupo.
        if (principal.EsEmpresaEquipo)
        {
            return null;
        }

        Estado estado = await EstadoDeAsync(principal.Alias, principal.Usuario, numero, principal.TipoUsuario, exento: false, ct: ct);

        // Logging happens before the exhausted check so the 80 % warning is written even when the
        // conversation may continue.
        AnotarEnLogs(principal, numero, estado);

        if (!estado.Agotado)
        {
            return null;
        }

        // "d/M" with the invariant culture gives e.g. "1/8" for the first of August, without
        // leading zeros.
        string renueva = estado.SeRenueva.ToString("d/M", System.Globalization.CultureInfo.InvariantCulture);
        if (!EsInterno(principal.TipoUsuario))
        {
            return "Llegaste al tope de uso del asistente de este mes. Vuelve a estar disponible el " + renueva + ".";
        }

        // The company message wins whenever the company fraction has reached 1, even if the user's
        // own cap is also used up.
        return estado.FraccionEmpresa >= 1m
            ? "Tu empresa llegó al tope de uso de IA de este mes. Vuelve a estar disponible el " + renueva
                + "; si lo necesitan antes, el administrador lo puede ampliar hablando con Sabio."
            : "Llegaste a tu tope de uso de IA de este mes. Vuelve a estar disponible el " + renueva
                + "; si lo necesitás antes, pedile a tu administrador que lo amplíe.";
    }

    private void AnotarEnLogs(global::RalbeTia.Sdk.Permissions.AgentPrincipal principal, int numero, Estado estado)
    {
        string mes = estado.Mes.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        string renueva = estado.SeRenueva.ToString("d/M", System.Globalization.CultureInfo.InvariantCulture);
        string alias = principal.Alias;

        // El aviso y el corte de la empresa, una vez por mes cada uno; el del usuario interno, cuando agotó su tope.
        if (estado.Topes.Empresa is decimal topeEmpresa && topeEmpresa > 0m && estado.FraccionEmpresa >= UmbralAviso)
        {
            bool agotada = estado.FraccionEmpresa >= 1m;
            // Floored and capped at 100, e.g. a fraction of 0.876 gives 87 and 1.3 gives 100.
            int pct = (int)Math.Min(100, Math.Floor(estado.FraccionEmpresa * 100));
            // The key includes month and kind, so each company gets at most one warning and one
            // exhausted entry per month; 32 days outlasts any month.
            if (SabioAPI.Services.Diagnostics.EventosEnLogs.PrimeraVez($"{alias}|cupo|{mes}|{(agotada ? "agotado" : "aviso")}", TimeSpan.FromDays(32)))
            {
                _eventos.AnotarDelSistema(alias, "CUPOIA", agotada
                    ? $"La empresa llegó al tope de IA del mes (US$ {estado.UsdEmpresa:N2} de {topeEmpresa:N2}): Selrovik no arranca turnos nuevos hasta el {renueva}."
                    : $"La empresa va por el {pct} % de su cupo de IA del mes (US$ {estado.UsdEmpresa:N2} de {topeEmpresa:N2}). Se renueva el {renueva}."
                    , agotada ? "empresa agotada" : "empresa aviso", pct);
            }
        }

        // The number must fit in a short for the cast below; numbers above 32767 are never logged
        // per user.
        if (EsInterno(principal.TipoUsuario) && numero > 0 && numero <= 32767
            && estado.Topes.Usuario is decimal topeUsuario && topeUsuario > 0m
            && estado.FraccionUsuario >= 1m
            && SabioAPI.Services.Diagnostics.EventosEnLogs.PrimeraVez($"{alias}|cupo|{mes}|{numero}", TimeSpan.FromDays(32)))
        {
            // Safe cast only because of the range check above.
            _eventos.Anotar(alias, (short)numero, "CUPOIA"
                , $"{principal.Usuario} llegó a su tope de IA del mes (US$ {estado.Usuario.Usd:N2} de {topeUsuario:N2}). Se renueva el {renueva}.", "usuario agotado", 100);
        }
    }

    /// <summary>
    /// Si una fila pertenece a ese usuario: por su mail o por su número interno (&quot;#7&quot;).
    /// </summary>
    public static bool EsDe(string fila, string login, int numero)
        => string.Equals(fila, login, StringComparison.OrdinalIgnoreCase)
           || (numero > 0 && fila == $"#{numero}");

    /// <summary>
    /// Las filas de un mismo usuario en una sola: la suma de su mail y de su número interno, para no
    /// mostrarle dos usuarios que son el mismo.
    /// </summary>
    public static ConsumoIaMensual.ConsumoUsuario Juntar(string usuario, IEnumerable<ConsumoIaMensual.ConsumoUsuario> filas)
    {
        List<ConsumoIaMensual.ConsumoUsuario> lista = filas.ToList();

        // Always 31 slots regardless of month length, so every row's PorDia is read by index
        // 0..30; a row with a shorter PorDia would throw here.
        decimal[] dia = new decimal[31];
        foreach (ConsumoIaMensual.ConsumoUsuario fila in lista)
        {
            for (int i = 0; i < dia.Length; i++)
            {
                dia[i] += fila.PorDia[i];
            }
        }

        return new ConsumoIaMensual.ConsumoUsuario(
            usuario,
            lista.Sum(f => f.Usd),
            lista.Sum(f => f.Consultas),
            lista.Sum(f => f.UsdMail),
            lista.Sum(f => f.ConsultasMail),
            dia,
            lista.Max(f => f.Ultima));
    }

    /// <param name="Empresa">el tope del mes de toda la empresa, null si no existe</param>
    /// <param name="Usuario">el tope que le aplica a cada usuario, null si no existe</param>
    public sealed record Topes(decimal? Empresa, decimal? Usuario);

    /// <param name="Mes">siempre el primer día del mes al que corresponde el uso</param>
    /// <param name="Usuario">sus filas sumadas y repartidas por día</param>
    /// <param name="UsdEmpresa">el de toda la empresa</param>
    /// <param name="Exento">sin topes ni corte</param>
    /// <param name="TopePlantilla">el tope conjunto de la plantilla, si la tiene</param>
    /// <param name="UsdPlantilla">lo del mes de todo el grupo de la plantilla</param>
    public sealed record Estado(
        DateOnly Mes,
        Topes Topes,
        ConsumoIaMensual.ConsumoUsuario Usuario,
        decimal UsdEmpresa,
        bool Exento,
        decimal? TopePlantilla = null,
        decimal UsdPlantilla = 0)
    {
        /// <summary>Fracción del usuario respecto a su tope; 0 sin tope (ilimitado).</summary>
        public decimal FraccionUsuario => this.Topes.Usuario is > 0m and decimal t ? Usuario.Usd / t : 0m;

        /// <summary>Fracción de toda la empresa respecto a su tope; 0 sin tope.</summary>
        public decimal FraccionEmpresa => this.Topes.Empresa is > 0m and decimal t ? UsdEmpresa / t : 0m;

        /// <summary>Fracción de la plantilla respecto a su tope; 0 sin tope.</summary>
        public decimal FraccionPlantilla => TopePlantilla is > 0m and decimal t ? UsdPlantilla / t : 0m;

        /// <summary>Si el asistente se tiene que cortar: cualquier fracción en uno. El exento no se corta.</summary>
        public bool Agotado => !Exento && (FraccionUsuario >= 1m || FraccionEmpresa >= 1m || FraccionPlantilla >= 1m);

        /// <summary>El primer día del mes siguiente: cuando &quot;Uso de IA&quot; vuelve a estar disponible.</summary>
        public DateOnly SeRenueva => Mes.AddMonths(1);
    }
}
