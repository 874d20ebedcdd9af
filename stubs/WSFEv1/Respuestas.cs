// Stand-in for the WSFEv1 client's operation replies (AFIP/ARCA electronic-invoice SOAP web service): each reply carries its result in Body, as the generated client does.
namespace WSFEv1;

/// <summary>
/// Each operation has its own pair of types: the reply, and its Body type with the same name plus
/// Body. That Body has a single property named after the operation plus Result, typed with that
/// operation's result class. Bodies are plain settable properties, so Body or its Result stays null
/// unless something assigns it.
/// </summary>
public class FECAESolicitarResponse { public FECAESolicitarResponseBody Body { get; set; } }
public class FECAESolicitarResponseBody { public FECAEResponse FECAESolicitarResult { get; set; } }

public class FECompConsultarResponse { public FECompConsultarResponseBody Body { get; set; } }
public class FECompConsultarResponseBody { public FECompConsultaResponse FECompConsultarResult { get; set; } }

public class FECompUltimoAutorizadoResponse { public FECompUltimoAutorizadoResponseBody Body { get; set; } }
public class FECompUltimoAutorizadoResponseBody { public FERecuperaLastCbteResponse FECompUltimoAutorizadoResult { get; set; } }

public class FECompTotXRequestResponse { public FECompTotXRequestResponseBody Body { get; set; } }
public class FECompTotXRequestResponseBody { public FERegXReqResponse FECompTotXRequestResult { get; set; } }

public class FECAEASolicitarResponse { public FECAEASolicitarResponseBody Body { get; set; } }
public class FECAEASolicitarResponseBody { public FECAEAGetResponse FECAEASolicitarResult { get; set; } }

public class FECAEAConsultarResponse { public FECAEAConsultarResponseBody Body { get; set; } }
public class FECAEAConsultarResponseBody { public FECAEAGetResponse FECAEAConsultarResult { get; set; } }

public class FECAEASinMovimientoInformarResponse { public FECAEASinMovimientoInformarResponseBody Body { get; set; } }
public class FECAEASinMovimientoInformarResponseBody { public FECAEASinMovResponse FECAEASinMovimientoInformarResult { get; set; } }

public class FECAEARegInformativoResponse { public FECAEARegInformativoResponseBody Body { get; set; } }
public class FECAEARegInformativoResponseBody { public FECAEAResponse FECAEARegInformativoResult { get; set; } }

public class FEParamGetTiposCbteResponse { public FEParamGetTiposCbteResponseBody Body { get; set; } }
public class FEParamGetTiposCbteResponseBody { public CbteTipoResponse FEParamGetTiposCbteResult { get; set; } }

public class FEParamGetTiposTributosResponse { public FEParamGetTiposTributosResponseBody Body { get; set; } }
public class FEParamGetTiposTributosResponseBody { public FETributoResponse FEParamGetTiposTributosResult { get; set; } }

public class FEParamGetTiposMonedasResponse { public FEParamGetTiposMonedasResponseBody Body { get; set; } }
public class FEParamGetTiposMonedasResponseBody { public MonedaResponse FEParamGetTiposMonedasResult { get; set; } }

public class FEParamGetCondicionIvaReceptorResponse { public FEParamGetCondicionIvaReceptorResponseBody Body { get; set; } }
public class FEParamGetCondicionIvaReceptorResponseBody { public CondicionIvaReceptorResponse FEParamGetCondicionIvaReceptorResult { get; set; } }

public class FEParamGetCotizacionResponse { public FEParamGetCotizacionResponseBody Body { get; set; } }
public class FEParamGetCotizacionResponseBody { public FECotizacionResponse FEParamGetCotizacionResult { get; set; } }

public class FEParamGetPtosVentaResponse { public FEParamGetPtosVentaResponseBody Body { get; set; } }
public class FEParamGetPtosVentaResponseBody { public FEPtoVentaResponse FEParamGetPtosVentaResult { get; set; } }

public class FEParamGetTiposOpcionalResponse { public FEParamGetTiposOpcionalResponseBody Body { get; set; } }
public class FEParamGetTiposOpcionalResponseBody { public OpcionalTipoResponse FEParamGetTiposOpcionalResult { get; set; } }
