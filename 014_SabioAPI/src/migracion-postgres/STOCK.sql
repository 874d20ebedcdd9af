-- STOCK: la cantidad de cada artículo por depósito sigue a los movimientos, como en Firebird, donde la mueve un
-- trigger por renglón. Cada renglón de artículo de un comprobante no contable (DETMOVNOCONART, cabecera
-- MOVNOCONTABLES por NUMERO) o de un movimiento de stock (DET_MOV_ARTICULOS, cabecera MOV_ARTICULOS por NROINT)
-- cuyo tipo mueve stock (COMPROBANTES.AFESTK) suma su cantidad con el signo de stock del tipo (SIGSTK) en el
-- depósito del renglón o de la cabecera; al borrarlo se descuenta y al cambiarlo se descuenta lo anterior y se
-- suma lo nuevo. Un depósito que no está en DEPOSITOS no lleva fila.
CREATE OR REPLACE FUNCTION stock_sumar(p_codart text, p_numdep smallint, p_cant numeric) RETURNS void AS $$
    INSERT INTO stock (codart, numdep, cant)
    SELECT p_codart, p_numdep, p_cant WHERE EXISTS (SELECT 1 FROM depositos WHERE numero = p_numdep)
    ON CONFLICT (codart, numdep) DO UPDATE SET cant = COALESCE(stock.cant, 0) + EXCLUDED.cant;
$$ LANGUAGE sql;

CREATE OR REPLACE FUNCTION stock_detmovnoconart() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' THEN
        PERFORM stock_sumar(OLD.codart, COALESCE(OLD.deposi, n.deposi), CASE WHEN k.sigstk = '-' THEN OLD.cantid ELSE -OLD.cantid END)
        FROM movnocontables n JOIN comprobantes k ON k.codigo = n.compro
        WHERE n.numint = OLD.numero AND k.afestk <> 0;
    END IF;
    IF TG_OP <> 'DELETE' THEN
        PERFORM stock_sumar(NEW.codart, COALESCE(NEW.deposi, n.deposi), CASE WHEN k.sigstk = '-' THEN -NEW.cantid ELSE NEW.cantid END)
        FROM movnocontables n JOIN comprobantes k ON k.codigo = n.compro
        WHERE n.numint = NEW.numero AND k.afestk <> 0;
    END IF;
    RETURN NULL;
END $$ LANGUAGE plpgsql;

CREATE OR REPLACE FUNCTION stock_det_mov_articulos() RETURNS trigger AS $$
BEGIN
    IF TG_OP <> 'INSERT' THEN
        PERFORM stock_sumar(OLD.articu, m.deposi, CASE WHEN k.sigstk = '-' THEN OLD.cantid ELSE -OLD.cantid END)
        FROM mov_articulos m JOIN comprobantes k ON k.codigo = m.compro
        WHERE m.nroint = OLD.nroint AND k.afestk <> 0;
    END IF;
    IF TG_OP <> 'DELETE' THEN
        PERFORM stock_sumar(NEW.articu, m.deposi, CASE WHEN k.sigstk = '-' THEN -NEW.cantid ELSE NEW.cantid END)
        FROM mov_articulos m JOIN comprobantes k ON k.codigo = m.compro
        WHERE m.nroint = NEW.nroint AND k.afestk <> 0;
    END IF;
    RETURN NULL;
END $$ LANGUAGE plpgsql;

DROP TRIGGER IF EXISTS stock_detmovnoconart ON detmovnoconart;
CREATE TRIGGER stock_detmovnoconart AFTER INSERT OR UPDATE OR DELETE ON detmovnoconart
    FOR EACH ROW EXECUTE FUNCTION stock_detmovnoconart();
DROP TRIGGER IF EXISTS stock_det_mov_articulos ON det_mov_articulos;
CREATE TRIGGER stock_det_mov_articulos AFTER INSERT OR UPDATE OR DELETE ON det_mov_articulos
    FOR EACH ROW EXECUTE FUNCTION stock_det_mov_articulos();
