/*
 * Tests the lenient JSON argument readers and the truncated summary used for tool calls.
 */
using System.Text.Json;
using RalbeTia.Sdk.Tools;

namespace Sabio.Tests.RalbeTia;

public class ToolArgumentsTests
{
    private static JsonElement Json(string texto) => JsonDocument.Parse(texto).RootElement;

    [Fact]
    public void Los_argumentos_se_leen_con_tolerancia_de_tipo()
    {
        // GetString returns numbers as text and JSON null as null. GetInt parses numeric strings
        // but rejects 3.5. GetBool reads the string True and gives null for a missing key.
        var args = Json("{\"texto\":\"hola\",\"numero\":5,\"cadena\":\"7\",\"decimal\":3.5,\"si\":\"True\",\"nulo\":null}");
        Assert.Equal("hola", args.GetString("texto"));
        Assert.Equal("5", args.GetString("numero"));
        Assert.Null(args.GetString("nulo"));
        Assert.Equal(7, ToolArguments.GetInt(args, "cadena"));
        Assert.Null(ToolArguments.GetInt(args, "decimal"));
        Assert.True(ToolArguments.GetBool(args, "si"));
        Assert.Null(ToolArguments.GetBool(args, "falta"));
    }

    [Fact]
    public void Summarize_recorta_y_deja_afuera_lo_que_no_es_objeto()
    {
        Assert.Equal(string.Empty, ToolArguments.Summarize(Json("[1,2]")));
        // Non-objects give an empty string. Longer text keeps the first 10 characters of the raw
        // JSON and appends an ellipsis.
        Assert.Equal("{\"a\":\"1234…", ToolArguments.Summarize(Json("{\"a\":\"123456789\"}"), 10));
    }
}
