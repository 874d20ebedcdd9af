/*
 * Declares the events service with the two dependencies it is built from: a factory that opens a
 * database context per user alias and the accessor for the current HTTP user.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;

namespace SabioAPI.Services.CRM
{
    public partial class CRMEventosService : ICRMEventosService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMEventosService(
            ISabioDbContextFactory dbContextFactory,
            IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }
    }
}
