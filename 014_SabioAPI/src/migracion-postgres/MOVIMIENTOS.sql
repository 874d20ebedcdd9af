-- MOVIMIENTOS: cada operación no contable (MOVNOCONTABLES) para las estadísticas de ventas: OPERAC y NUMERO son su
-- número interno; CANCELADO 'T' si está anulada; COMPRA 'T' si su tipo (COMPROBANTES) registra proveedores
-- (TIPCUE 2), 'F' si no; el vendedor y el total son los de la operación.
-- MOVNOCONTABLES.COMPRA, que la estadística también pide 'F', toma el mismo valor al grabarse la operación.
CREATE OR REPLACE FUNCTION movnocontables_compra() RETURNS trigger AS $$
BEGIN
    IF NEW.compra IS NULL THEN
        NEW.compra := CASE WHEN (SELECT k.tipcue FROM comprobantes k WHERE k.codigo = NEW.compro) = 2 THEN 'T' ELSE 'F' END;
    END IF;
    RETURN NEW;
END $$ LANGUAGE plpgsql;
CREATE OR REPLACE TRIGGER movnocontables_compra BEFORE INSERT OR UPDATE ON movnocontables
    FOR EACH ROW EXECUTE FUNCTION movnocontables_compra();
UPDATE movnocontables n SET compra = CASE WHEN k.tipcue = 2 THEN 'T' ELSE 'F' END
FROM comprobantes k WHERE k.codigo = n.compro AND n.compra IS NULL;

CREATE OR REPLACE VIEW movimientos AS
SELECT n.numint AS operac, n.numint AS numero,
       (CASE WHEN n.fecanu IS NULL THEN 'F' ELSE 'T' END)::char(1) AS cancelado,
       (CASE WHEN k.tipcue = 2 THEN 'T' ELSE 'F' END)::char(1) AS compra, n.fecha, n.ctacte,
       n.vended::integer AS vendedor, n.total
FROM movnocontables n
LEFT JOIN comprobantes k ON k.codigo = n.compro;
