/*
 * Builds a diagnostic response with one entry for each company configured under Settings:Empresas,
 * holding its connection settings and the running API version.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.Interfaces;
using System.Reflection;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Test;


namespace SabioAPI.Services;

public class TestService : ITestService
{
    private readonly IConfiguration _config;

    public TestService(IConfiguration config)
    {
        _config = config;
    }
    public ObtenerTestResponseDTO RealizarTest()
    {
        ObtenerTestResponseDTO response = new ObtenerTestResponseDTO();
        //// Leer el objeto Settings:Empresas de la configuración
        var settingsSection = _config.GetSection("Settings:Empresas");
        if (settingsSection != null)
        {
            //// Obtener los hijos que representan las empresas
            var empresas = settingsSection.GetChildren();
            foreach (var empresa in empresas)
            {
                TestDTO test = new TestDTO();
                string VarAlias = empresa.Key; // Ej: "empresa1", "empresa2", etc.
                test.Alias = VarAlias;
                // Values are read by the child keys nombre, server, port and database; a key
                // missing from an entry leaves that field null instead of raising an error.
                test.Nombre = empresa["nombre"];
                test.Server = empresa["server"];
                test.Puerto = empresa["port"];
                test.Base = empresa["database"];
                // Taken from the entry assembly, so every entry in one response carries the same
                // version.
                test.ApiVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

                response.TestResult.Add(test);

            }
        }
        else
        {
            // The failure response is marked 404 with a fixed detail message and no company
            // entries.
            response.Success = false;
            response.Error = new ErrorModelDTO
            {
                ErrorTitle = "Not Found",
                StatusCode = 404,
                Detail = $"Appsettings fue null o no se encontró!.",
            };
        }

        return response;
    }
}
