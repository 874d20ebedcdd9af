/*
 * Declares an authenticated API controller under the liquidaciones route that takes its
 * collaborators from dependency injection and keeps each in a read-only field. The constructor is
 * the only member. It copies every injected service into the matching field, so any action added
 * to the class uses those fields instead of resolving services itself. Nothing is validated or
 * called while the controller is built.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Helpers_GesComp;
using SabioAPI.ILogueo;
using SabioAPI.Services.Detalle;
using SabioAPI.Services.DetalleMasterFiles;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Emision;
using QuataTia.DTOs;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;
using SabioDbContext;
using System.Net.Mail;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.IdentityModel.Tokens;
using ModelContextProtocol.Protocol;
using SabioAPI.Services.Liquidaciones;
using SabioAPI.Services.Impuestos;
using ILiquidacionesService = SabioAPI.Services.Liquidaciones.ILiquidacionesService;
using QuataTia.DTOs.Liquidaciones.Interfaces;

namespace SabioAPI.Controllers.OperacionesComerciales;

/// <summary>
/// Authorize at class level makes every action require an authenticated user. ApiController
/// requires attribute routing and turns model-binding validation failures into automatic 400
/// responses before an action runs.
/// </summary>
[Authorize]
[ApiController]
[Route("api/gesComp/liquidaciones")]
public class ControllerGestionComprobantesLiquidacionesApiController : ControllerBase
{
    private readonly ILogger<ControllerGestionComprobantesLiquidacionesApiController> _logger;

    /// <summary>
    /// Typed through the using alias, so this is the interface from
    /// SabioAPI.Services.Liquidaciones, not the interface of the same name in
    /// QuataTia.DTOs.Liquidaciones.Interfaces, which is also imported.
    /// </summary>
    private readonly ILiquidacionesService _liquidacionesService;

    private readonly ISociosService _sociosService;

    /// <summary>
    /// Declared nullable, like several other fields here, so the compiler expects null handling at
    /// each use even though the constructor parameter that fills it is non-nullable.
    /// </summary>
    private readonly ISociosProveedoresService? _sociosProveedoresService;

    private readonly IComisionesService _comisionesService;

    private readonly IDetalleMasterFilesServices? _detalleMasterFilesService;

    private readonly IUpdateMasterFilesSocPrv? _updateMasterFilesService;

    private readonly IFormularioDetalleService _formularioDetalleService;

    private readonly IMasterFilesService? _masterFilesService;

    /// <summary>
    /// Has the same interface type as _comprobanteService. Each comes from its own constructor
    /// parameter, and whether the container gives both the same instance depends on how the
    /// interface is registered.
    /// </summary>
    private readonly IComprobantesDetalleService _comprobantesDetalleService;

    private readonly IConfigBaseService _configBaseService;

    private readonly IGesCompTiposService _tiposService;

    private readonly IComprobantesDetalleService _comprobanteService;

    private readonly IItemsService _itemsService;

    private readonly IComprobanteItemsService _comprobanteItemsService;

    private readonly IImpuestosService _impuestosService;

    private readonly IBusinessLogicGenericoService _businessService;

    /// <summary>
    /// A concrete class rather than an interface, so the container must have ValidationService
    /// itself registered or the controller cannot be built.
    /// </summary>
    private readonly ValidationService _validationService;

    private readonly IAfipMapperService? _afipService;

    private readonly IEmisionService _emisionService;

    private readonly IUsePuntoDeVentaService? _usesPuntoVentaService;

    private readonly ISociosSeguroService _sociosSeguroService;

    private readonly ISociosGastosService _sociosGastosService;

    private readonly IComprobanteFamiliaService _familiaService;

    private readonly IUserServices _userService;

    private readonly ILogService _logService;
    /// <summary>
    /// The container matches each parameter by type, not by position. Any unregistered type makes
    /// activation of the controller fail before an action runs.
    /// </summary>
    public ControllerGestionComprobantesLiquidacionesApiController(ILogger<ControllerGestionComprobantesLiquidacionesApiController> logger,
        ILiquidacionesService liqidacionesService,
        ISociosService sociosService,
        ISociosProveedoresService sociosProveedoresService,
        IComisionesService comisionesService,
        IDetalleMasterFilesServices detalleMasterFilesService,
        IUpdateMasterFilesSocPrv updateMasterFilesService,
        IFormularioDetalleService formularioDetalleService,
        IMasterFilesService masterFilesService,
        IComprobantesDetalleService comprobantesDetalleService,
        IConfigBaseService configBaseService,
        IGesCompTiposService iGescompTiposService,
        IComprobantesDetalleService comprobanteService,
        IItemsService itemsService,
        IComprobanteItemsService comprobanteItemsService,
        IImpuestosService impuestosService,
        IBusinessLogicGenericoService businessService,
        ValidationService validationService,
        IAfipMapperService afipService,
        IEmisionService emisionService,
        IUsePuntoDeVentaService usesPuntosVentaService,
        ISociosSeguroService sociosSeguroService,
        ISociosGastosService sociosGastosService,
        IComprobanteFamiliaService comprobanteFamiliaService,
        IUserServices userService,
        ILogService logService)
    {
        // Plain field assignments with no null checks. A missing registration fails inside the
        // container, not here.
        _logger = logger;
        _liquidacionesService = liqidacionesService;
        _sociosService = sociosService;
        _sociosProveedoresService = sociosProveedoresService;
        _comisionesService = comisionesService;
        _detalleMasterFilesService = detalleMasterFilesService;
        _updateMasterFilesService = updateMasterFilesService;
        _formularioDetalleService = formularioDetalleService;
        _masterFilesService = masterFilesService;
        _comprobantesDetalleService = comprobantesDetalleService;
        _configBaseService = configBaseService;
        // Parameter and field names differ here and for _familiaService, so the pairing is set
        // only by this assignment.
        _tiposService = iGescompTiposService;
        _comprobanteService = comprobanteService;
        _itemsService = itemsService;
        _comprobanteItemsService = comprobanteItemsService;
        _impuestosService = impuestosService;
        _businessService = businessService;
        _validationService = validationService;
        _afipService = afipService;
        _emisionService = emisionService;
        _usesPuntoVentaService = usesPuntosVentaService;
        _sociosSeguroService = sociosSeguroService;
        _sociosGastosService = sociosGastosService;
        _familiaService = comprobanteFamiliaService;
        _userService = userService;
        _logService = logService;
    }
}
