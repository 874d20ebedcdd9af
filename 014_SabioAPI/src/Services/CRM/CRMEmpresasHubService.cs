/*
 * Keeps the database context factory and HTTP context accessor that the CRM companies hub service
 * works with; the constructor only stores them and does no other work.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public partial class CRMEmpresasHubService : ServiceErrorBase, ICRMEmpresasHubService
    {
        private readonly ISabioDbContextFactory _dbContextFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CRMEmpresasHubService(ISabioDbContextFactory dbContextFactory, IHttpContextAccessor httpContextAccessor)
        {
            _dbContextFactory = dbContextFactory;
            _httpContextAccessor = httpContextAccessor;
        }
    }
}
