using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio que implementa la lógica de negocio de CAJAS (cobranza).
    /// </summary>
    public partial class CajasService : ServiceErrorBase, ICajasService
    {
    }
}
