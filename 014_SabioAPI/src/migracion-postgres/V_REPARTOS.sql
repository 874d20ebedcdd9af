-- V_REPARTOS: cada reparto (LOGREPARTOS) con su estado (ESTADOS_LOGREPARTOS), vehículo (VEHICULOS), chofer
-- (CHOFERES) y transporte (TRANSPORTES), un renglón por línea (DETBULTOS) de cada bulto que lleva (DET_LOGREPARTOS,
-- BULTOS). La línea, el remito y el pedido se leen como en V_REPARTOS_PENDIENTES: el remito es la cabecera del renglón
-- del bulto y el pedido la del renglón al que apunta su CTRCOM (el propio remito si no apunta a otro). Lo que ninguna
-- tabla guarda (la patente del acoplado) queda en NULL.
CREATE OR REPLACE VIEW v_repartos AS
SELECT l.numero, l.fecha, l.hora, l.usuari, l.observ, l.estado, e.nombre AS nombre_estado, l.vehiculo, l.chofer,
       l.transporte, l.repartidor, ve.patcha, NULL::varchar AS patalo, ve.descri AS descri_vehiculo,
       ve.pestot AS vehiculo_pestot, ve.voltot AS vehiculo_voltot, ch.nombre AS nombre_chofer, ch.dni AS dni_chofer,
       tr.nombre AS nombre_transporte, tr.telefo AS telefono_transporte, dl.bulto, dl.orden, b.peso AS peso_bulto,
       db.cantid, r.codart, r.descri, a.peso, a.volumen, p.numint AS idpedido, p.compro, p.nrocom,
       COALESCE(p.ctacte, 0) AS ctacte, p.fecha AS fecha_pedido, p.atenci, p.observ AS obsolmedorn_pedido,
       c.nombre AS cliente, COALESCE(c.zona, 0)::smallint AS zona, z.nombre AS nombre_zona, c.domici, c.barrio,
       c.locali AS idlocali, lo.nombre AS localidad, lo.provin AS idprovincia, pr.nombre AS provincia, c.codpos,
       c.telefo, c.movil, COALESCE(c.identi, 0)::smallint AS identi, c.cuit, COALESCE(p.vended, 0)::smallint AS vended,
       v.nombre AS nombre_vendedor, m.numint AS idremito, m.compro AS compro_remito, m.nrocom AS nrocom_remito
FROM logrepartos l
JOIN det_logrepartos dl ON dl.numrto = l.numero
LEFT JOIN estados_logrepartos e ON e.numero = l.estado
LEFT JOIN vehiculos ve ON ve.numero = l.vehiculo
LEFT JOIN choferes ch ON ch.numero = l.chofer
LEFT JOIN transportes tr ON tr.cuenta = l.transporte
LEFT JOIN bultos b ON b.numint = dl.bulto
LEFT JOIN detbultos db ON db.numbul = dl.bulto
LEFT JOIN detmovnoconart r ON r.numint = db.numdet
LEFT JOIN movnocontables m ON m.numint = r.numero
LEFT JOIN detmovnoconart o ON o.numint = r.ctrcom AND o.numint <> r.numint
LEFT JOIN movnocontables p ON p.numint = COALESCE(o.numero, m.numint)
LEFT JOIN articulos a ON a.codigo = r.codart
LEFT JOIN cuentas c ON c.numint = p.ctacte
LEFT JOIN zonas z ON z.numero = c.zona
LEFT JOIN localidades lo ON lo.numero = c.locali
LEFT JOIN provincias pr ON pr.numero = lo.provin
LEFT JOIN vendedores v ON v.numero = p.vended;
