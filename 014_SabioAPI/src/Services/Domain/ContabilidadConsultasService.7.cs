using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
}
