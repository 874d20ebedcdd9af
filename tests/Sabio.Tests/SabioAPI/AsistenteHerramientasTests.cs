/*
 * Calls the assistant's tool helpers and quota rules directly. The tests cover date arguments,
 * portal identity and account reach, the monthly AI quota and how it is split among users, the
 * month range accepted by the usage board, spreadsheet edits, and a tool that has to ask which
 * account is meant. Services the tools depend on are replaced by DispatchProxy classes at the end
 * of the class. Each proxy answers one interface method and throws NotSupportedException for any
 * other, so the test fails if the code makes a call it was not expected to make. Spreadsheets go
 * in as semicolon CSV bytes or as an EPPlus workbook built in memory.
 */
using System.Reflection;
using System.Text.Json;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Permissions;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia.Consumo;
using SabioAPI.RalbeTia.Tools;

namespace Sabio.Tests.SabioAPI;

/// <summary>The assistant's tools: how a tool validates its arguments, whose account a portal user
/// (client, supplier, salesperson) may reach, and when the monthly AI quota cuts the assistant.</summary>
public class AsistenteHerramientasTests
{
    /// <summary>
    /// Only the user type and data scope vary. Every caller shares the alias, the login and the
    /// empty set.
    /// </summary>
    private static ToolExecutionContext Contexto(string tipoUsuario, AgentDataScope alcance) =>
        new(new AgentPrincipal("demo", "usuario", tipoUsuario) { Alcance = alcance }, null!, new HashSet<string>());

    [Fact]
    public void Fecha_de_una_tool_iso_o_es_ar_el_defecto_si_falta_y_error_si_no_se_lee()
    {
        // One ISO date, one day/month/year date and one unreadable string. The key "falta" is
        // absent on purpose.
        var args = JsonDocument.Parse("""{"iso":"2024-03-05","ar":"05/03/2024","mal":"ayer"}""").RootElement;
        var defecto = new DateTime(2020, 1, 1);

        Assert.True(PortalPropioAgente.LeerFecha(args, "iso", defecto, out var iso, out _));
        Assert.Equal(new DateTime(2024, 3, 5), iso);
        Assert.True(PortalPropioAgente.LeerFecha(args, "ar", defecto, out var ar, out _));
        Assert.Equal(new DateTime(2024, 3, 5), ar);
        // An absent key is not an error. The call returns true with the default and a null error.
        Assert.True(PortalPropioAgente.LeerFecha(args, "falta", defecto, out var falta, out var sinError));
        Assert.Equal(defecto, falta);
        Assert.Null(sinError);
        // An unreadable value returns false, and the error names the key in backticks.
        Assert.False(PortalPropioAgente.LeerFecha(args, "mal", defecto, out _, out var error));
        Assert.Contains("`mal`", error);
    }

    [Fact]
    public void Identidad_del_portal_sale_del_alcance_y_del_tipo_de_usuario_del_claim()
    {
        // User type "1" with an account scope is a client and "3" is a supplier. "2" with a
        // salesperson scope is a salesperson. A company scope or account 0 yields no identity.
        Assert.Equal(new IdentidadPortal(RolPortal.Cliente, 7), PortalPropioAgente.Resolver(Contexto("1", AgentDataScope.DeCuenta(7))));
        Assert.Equal(new IdentidadPortal(RolPortal.Proveedor, 7), PortalPropioAgente.Resolver(Contexto("3", AgentDataScope.DeCuenta(7))));
        Assert.Equal(new IdentidadPortal(RolPortal.Vendedor, 4), PortalPropioAgente.Resolver(Contexto("2", AgentDataScope.DeVendedor(4))));
        Assert.Null(PortalPropioAgente.Resolver(Contexto("0", AgentDataScope.Empresa)));
        Assert.Null(PortalPropioAgente.Resolver(Contexto("1", AgentDataScope.DeCuenta(0))));
    }

    [Fact]
    public async Task El_vendedor_solo_llega_a_clientes_de_su_cartera_y_el_cliente_a_su_cuenta()
    {
        // Both names share a word, so a hint of only that word matches both accounts.
        var cartera = CarteraDe(new CuentaClienteDTO { NUMINT = 10, NOMBRE = "Ferreteria Norte" },
            new CuentaClienteDTO { NUMINT = 11, NOMBRE = "Ferreteria Sur" });
        var vendedor = new IdentidadPortal(RolPortal.Vendedor, 4);

        // Account 99 is outside the salesperson's portfolio, so the result is an error with no
        // account.
        var ajeno = await PortalPropioAgente.CuentaAsync(vendedor, cartera, "99", obligatoria: true);
        Assert.Null(ajeno.Cuenta);
        Assert.True(ajeno.Error!.IsError);

        // The hint has its words in the opposite order and still resolves to account 10 only.
        var propio = await PortalPropioAgente.CuentaAsync(vendedor, cartera, "norte ferreteria", obligatoria: true);
        Assert.Equal((int?)10, propio.Cuenta);

        // Two matches give no account and a reply that is not an error, which leaves the model
        // free to ask which one is meant.
        var varios = await PortalPropioAgente.CuentaAsync(vendedor, cartera, "ferreteria", obligatoria: true);
        Assert.Null(varios.Cuenta);
        Assert.False(varios.Error!.IsError);

        // With obligatoria true, a missing hint is an error.
        var sinPista = await PortalPropioAgente.CuentaAsync(vendedor, cartera, null, obligatoria: true);
        Assert.True(sinPista.Error!.IsError);

        // El cliente siempre consulta su propia cuenta, nombre lo que nombre.
        var cliente = await PortalPropioAgente.CuentaAsync(new IdentidadPortal(RolPortal.Cliente, 7), cartera, "10", obligatoria: true);
        Assert.Equal((int?)7, cliente.Cuenta);
        Assert.Null(cliente.Error);
    }

    [Fact]
    public void El_cupo_corta_al_llegar_al_tope_del_usuario_de_la_empresa_o_de_la_plantilla_salvo_al_exento()
    {
        var mes = new DateOnly(2024, 5, 1);
        // The company cap is 100 and the user cap is 10. The arguments set the user's spend, the
        // company's spend, the exemption, a template cap and the template's spend.
        CupoIa.Estado Estado(decimal usdUsuario, decimal usdEmpresa, bool exento = false, decimal? tope = null, decimal usdPlantilla = 0) =>
            new(mes, new CupoIa.Topes(Empresa: 100m, Usuario: 10m),
                new ConsumoIaMensual.ConsumoUsuario("ana", usdUsuario, 3, 0m, 0, new decimal[31], null),
                usdEmpresa, exento, tope, usdPlantilla);

        // 9.99 is under the user cap of 10, while exactly 10 already counts as exhausted. The
        // company reaching 100, or the template spend reaching its cap of 20, also cuts. The
        // exempt user is not cut even when both spends are over their caps.
        Assert.False(Estado(9.99m, 50m).Agotado);
        Assert.True(Estado(10m, 50m).Agotado);
        Assert.True(Estado(1m, 100m).Agotado);
        Assert.True(Estado(1m, 50m, tope: 20m, usdPlantilla: 20m).Agotado);
        Assert.False(Estado(50m, 500m, exento: true).Agotado);
        // The quota renews on the first day of the month after the state's month.
        Assert.Equal(new DateOnly(2024, 6, 1), Estado(0m, 0m).SeRenueva);
    }

    [Fact]
    public void El_reparto_da_a_cada_usuario_su_porcentaje_del_cupo_de_la_empresa()
    {
        var reparto = new RepartoCupoIa.Reparto { Todos = 10m };
        reparto.Usuarios[RepartoCupoIa.Clave("0", 5)] = 25m;
        reparto.Usuarios[RepartoCupoIa.Clave("0", 6)] = -1m;

        Assert.Equal(20m, RepartoCupoIa.TopeUsd(reparto, 80m, 3m, RepartoCupoIa.Clave("0", 5)));
        Assert.Equal(8m, RepartoCupoIa.TopeUsd(reparto, 80m, 3m, RepartoCupoIa.Clave("0", 9)));
        Assert.Null(RepartoCupoIa.TopeUsd(reparto, 80m, 3m, RepartoCupoIa.Clave("0", 6)));
        Assert.Equal(3m, RepartoCupoIa.TopeUsd(reparto, null, 3m, RepartoCupoIa.Clave("0", 5)));
    }

    [Fact]
    public void El_tablero_de_uso_solo_acepta_el_mes_actual_y_los_doce_anteriores()
    {
        // Expected values are built from the current month, so the test does not depend on the day
        // it runs.
        var actual = CupoIa.MesActual();
        Assert.Equal(actual, ConsumoIaMinimalController.Mes(""));
        Assert.Equal(actual.AddMonths(-12), ConsumoIaMinimalController.Mes(actual.AddMonths(-12).ToString("yyyy-MM")));
        Assert.Null(ConsumoIaMinimalController.Mes(actual.AddMonths(-13).ToString("yyyy-MM")));
        Assert.Null(ConsumoIaMinimalController.Mes(actual.AddMonths(1).ToString("yyyy-MM")));
        Assert.Null(ConsumoIaMinimalController.Mes("mayo"));
    }

    [Fact]
    public void Editar_planilla_aplica_todos_los_cambios_o_ninguno_y_el_csv_vuelve_como_csv()
    {
        // A header and two rows, separated by semicolons and ending in CRLF. The same bytes feed
        // both calls below.
        var csv = System.Text.Encoding.UTF8.GetBytes("codigo;nombre;precio\r\nA1;Tornillo;10\r\nA2;Tuerca;5\r\n");
        var bien = JsonDocument.Parse("""[{"op":"quitar_columnas","columnas":["precio"]}]""").RootElement;
        // Aplicar returns either a result or a reason. Here the reason is null and the price
        // column is gone.
        var (resultado, motivo) = global::SabioAPI.RalbeTia.PlanillaEdicion.Aplicar(csv, "lista.csv", null, bien);
        Assert.Null(motivo);
        Assert.Equal(["codigo", "nombre"], resultado!.Columnas);
        Assert.Equal(2, resultado.Filas);
        Assert.StartsWith("codigo;nombre\r\nA1;Tornillo", System.Text.Encoding.UTF8.GetString(resultado.Datos));

        // El segundo cambio no se entiende: el primero tampoco queda.
        var mal = JsonDocument.Parse("""[{"op":"quitar_columnas","columnas":["precio"]},{"op":"volar"}]""").RootElement;
        var (nada, porQue) = global::SabioAPI.RalbeTia.PlanillaEdicion.Aplicar(csv, "lista.csv", null, mal);
        Assert.Null(nada);
        // The reason names the failing change by its position, starting at 1.
        Assert.StartsWith("cambio 2:", porQue);
    }

    [Fact]
    public void Editar_planilla_con_filas_fuera_de_orden_pone_cada_valor_en_su_fila()
    {
        var csv = System.Text.Encoding.UTF8.GetBytes("codigo;nombre;precio\r\nA1;Tornillo;10\r\nA2;Tuerca;5\r\n");
        // Rows and values pair by position: row 2 gets 50 and row 1 gets 7. The rows are listed
        // out of order, and each value still lands in its own row.
        var cambio = JsonDocument.Parse("""[{"op":"cambiar","columna":"precio","filas":[2,1],"valores":[50,7]}]""").RootElement;
        var (resultado, motivo) = global::SabioAPI.RalbeTia.PlanillaEdicion.Aplicar(csv, "lista.csv", null, cambio);
        Assert.Null(motivo);
        Assert.StartsWith("codigo;nombre;precio\r\nA1;Tornillo;7\r\nA2;Tuerca;50", System.Text.Encoding.UTF8.GetString(resultado!.Datos));
    }

    [Fact]
    public void Editar_planilla_csv_ordena_los_precios_como_numeros()
    {
        // "9,5" uses a decimal comma. Sorting by number puts it before 10, whereas sorting by text
        // would put "10" first.
        var csv = System.Text.Encoding.UTF8.GetBytes("codigo;precio\r\nA1;10\r\nA2;9,5\r\n");
        var cambio = JsonDocument.Parse("""[{"op":"ordenar","columna":"precio"}]""").RootElement;
        var (resultado, motivo) = global::SabioAPI.RalbeTia.PlanillaEdicion.Aplicar(csv, "lista.csv", null, cambio);
        Assert.Null(motivo);
        Assert.StartsWith("codigo;precio\r\nA2;9,5\r\nA1;10", System.Text.Encoding.UTF8.GetString(resultado!.Datos));
    }

    [Fact]
    public void Planilla_que_empieza_en_la_columna_C_lee_y_edita_por_la_letra_de_la_hoja()
    {
        // The data starts at column C, so column letters and column positions do not coincide.
        using var libro = new OfficeOpenXml.ExcelPackage();
        var hoja = libro.Workbook.Worksheets.Add("Lista");
        hoja.Cells["C1"].Value = "codigo"; hoja.Cells["D1"].Value = "precio";
        hoja.Cells["C2"].Value = "A1"; hoja.Cells["D2"].Value = 10;
        var datos = libro.GetAsByteArray();
        var adjunto = new global::RalbeTia.Sdk.Multimodal.AgentAttachment(global::RalbeTia.Sdk.Multimodal.AgentAttachmentKind.Excel, "lista.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Convert.ToBase64String(datos));

        // The columns read back are addressed by the sheet's own letters, so D is the price
        // column.
        var (planilla, _) = global::SabioAPI.RalbeTia.PlanillaSelrovik.Leer(adjunto, null);
        Assert.True(global::SabioAPI.RalbeTia.PlanillaSelrovik.Existe(planilla!, "D"));
        Assert.Equal("10", global::SabioAPI.RalbeTia.PlanillaSelrovik.Valor(planilla!, planilla!.Filas[0], "D"));
        // The sample lists each column as its letter followed by its header.
        Assert.Contains("C «codigo», D «precio»", global::SabioAPI.RalbeTia.PlanillaSelrovik.Muestra(planilla));

        // A single valor with no filas reaches the one data row, which is D2.
        var cambio = JsonDocument.Parse("""[{"op":"cambiar","columna":"D","valor":7}]""").RootElement;
        var (resultado, motivo) = global::SabioAPI.RalbeTia.PlanillaEdicion.Aplicar(datos, "lista.xlsx", null, cambio);
        Assert.Null(motivo);
        // The edited bytes are reopened as a workbook to read the cell.
        using var editado = new OfficeOpenXml.ExcelPackage(new MemoryStream(resultado!.Datos));
        Assert.Equal("7", editado.Workbook.Worksheets[0].Cells["D2"].Text);
    }

    /// <summary>Un ICuentasService que sólo responde la cartera de clientes.</summary>
    private static ICuentasService CarteraDe(params CuentaClienteDTO[] clientes)
    {
        // The object returned implements ICuentasService and routes every call to
        // SoloCartera.Invoke. The cast reaches that proxy instance so the list can be set.
        var servicio = DispatchProxy.Create<ICuentasService, SoloCartera>();
        ((SoloCartera)(object)servicio).Clientes = clientes.ToList();
        return servicio;
    }

    [Fact]
    public async Task Radiografia_cuenta_sin_pista_ni_numint_no_consulta_y_el_rol_proveedor_busca_acreedores()
    {
        // The same object serves as the tool's service and as the record of what it was asked.
        var maestros = DispatchProxy.Create<IMaestrosIAService, MaestrosAnotados>();
        var anotados = (MaestrosAnotados)(object)maestros;
        var tool = new RadiografiaCuentaTool(maestros);
        var contexto = Contexto("0", AgentDataScope.Empresa);

        // A blank hint with numint 0 is rejected before the service is called, so nothing is
        // recorded.
        var sinPista = await tool.ExecuteAsync(JsonDocument.Parse("""{"pista":"  ","numint":0}""").RootElement, contexto, default);
        Assert.True(sinPista.IsError);
        Assert.Empty(anotados.Deudor);

        // The supplier role reaches the service as false in the fourth argument. The selector
        // answer comes back as an error that lists the candidate.
        var proveedor = await tool.ExecuteAsync(JsonDocument.Parse("""{"pista":"acme","rol":"Proveedor"}""").RootElement, contexto, default);
        Assert.Equal(new bool?[] { false }, anotados.Deudor);
        Assert.True(proveedor.IsError);
        Assert.Contains("- #7 Acme SA", proveedor.ModelContent);
    }

    public class MaestrosAnotados : DispatchProxy
    {
        /// <summary>
        /// The fourth argument of each RadiografiaCuentaAsync call, kept in call order.
        /// </summary>
        public List<bool?> Deudor { get; } = new();

        /// <summary>
        /// It always returns no account, the selector text and one candidate line. This makes the
        /// tool take the path that asks which account is meant.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod?.Name != nameof(IMaestrosIAService.RadiografiaCuentaAsync))
                throw new NotSupportedException(targetMethod?.Name);
            Deudor.Add((bool?)args![3]);
            return Task.FromResult<(CuentaRadiografiaDTO c, string selector, List<string> avisos)>(
                (null!, "Hay 2 cuentas que matchean «acme». Preguntá cuál.", new List<string> { "#7 Acme SA" }));
        }
    }

    public class SoloCartera : DispatchProxy
    {
        /// <summary>
        /// Returned for every ObtenerClientesAsync call, whatever the arguments.
        /// </summary>
        public List<CuentaClienteDTO> Clientes { get; set; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => targetMethod?.Name == nameof(ICuentasService.ObtenerClientesAsync)
                ? Task.FromResult(Clientes)
                : throw new NotSupportedException(targetMethod?.Name);
    }
}
