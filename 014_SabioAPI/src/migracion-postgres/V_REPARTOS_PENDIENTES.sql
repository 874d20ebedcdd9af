-- V_REPARTOS_PENDIENTES: los bultos (BULTOS) que todavía no están en un reparto (DET_LOGREPARTOS), un renglón por
-- línea del bulto (DETBULTOS): la línea es un renglón del remito (DETMOVNOCONART, su cabecera en MOVNOCONTABLES) y
-- el pedido es el comprobante del renglón al que apunta su CTRCOM (el propio remito si no apunta a otro). Con los
-- datos de la cuenta del pedido (CUENTAS y su zona, localidad y provincia), su vendedor (VENDEDORES), el transporte
-- de la cuenta (TRANSPORTES) y el peso y volumen del artículo (ARTICULOS).
CREATE OR REPLACE VIEW v_repartos_pendientes AS
SELECT b.numint AS bulto, b.peso AS peso_bulto, db.cantid, r.codart, r.descri, a.peso, a.volumen,
       p.numint AS idpedido, p.compro, p.nrocom, COALESCE(p.ctacte, 0) AS ctacte, p.fecha AS fecha_pedido, p.atenci,
       p.observ AS obsolmedorn_pedido, c.transp AS idtransporte, t.nombre AS transporte, c.nombre AS cliente,
       COALESCE(c.zona, 0)::smallint AS zona, z.nombre AS nombre_zona, c.domici, c.barrio, c.locali AS idlocali,
       lo.nombre AS localidad, lo.provin AS idprovincia, pr.nombre AS provincia, c.codpos, c.telefo, c.movil,
       COALESCE(c.identi, 0)::smallint AS identi, c.cuit, COALESCE(p.vended, 0)::smallint AS vended,
       v.nombre AS nombre_vendedor, m.numint AS idremito, m.compro AS compro_remito, m.nrocom AS nrocom_remito
FROM detbultos db
JOIN bultos b ON b.numint = db.numbul
JOIN detmovnoconart r ON r.numint = db.numdet
JOIN movnocontables m ON m.numint = r.numero
LEFT JOIN detmovnoconart o ON o.numint = r.ctrcom AND o.numint <> r.numint
JOIN movnocontables p ON p.numint = COALESCE(o.numero, m.numint)
LEFT JOIN articulos a ON a.codigo = r.codart
LEFT JOIN cuentas c ON c.numint = p.ctacte
LEFT JOIN zonas z ON z.numero = c.zona
LEFT JOIN localidades lo ON lo.numero = c.locali
LEFT JOIN provincias pr ON pr.numero = lo.provin
LEFT JOIN vendedores v ON v.numero = p.vended
LEFT JOIN transportes t ON t.cuenta = c.transp
WHERE NOT EXISTS (SELECT 1 FROM det_logrepartos dl WHERE dl.bulto = b.numint);
