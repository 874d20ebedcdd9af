-- "Usuarios": los usuarios (USUARIOS) con el nombre entre comillas con que los lee el SQL de CobrosPagosService
-- (el número y la unidad de negocio del usuario).
CREATE OR REPLACE VIEW "Usuarios" AS
SELECT numero, unineg FROM usuarios;
