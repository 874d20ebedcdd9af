-- IMPRETOTDET9: los pasos del cálculo de cada retención (DETRETMOV: la retención, el código del paso, su orden y
-- el valor guardado como texto).
CREATE OR REPLACE VIEW impretotdet9 AS
SELECT numret, codigo, COALESCE(orden, 0)::integer AS orden, valor
FROM detretmov;
