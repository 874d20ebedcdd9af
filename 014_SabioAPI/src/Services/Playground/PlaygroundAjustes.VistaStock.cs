using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundAjustes
{
    // Visibilidad del stock y de los semáforos según los parámetros (PARAME).
    private sealed record VistaStock(bool Mostrar, bool ClienteSemaforo, bool VendedorSemaforo,
        bool ClienteOculto, bool VendedorOculto, bool ResumenFinanciero, bool Parejos);
}
