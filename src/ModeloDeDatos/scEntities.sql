-- Schema of the electronic-documents database behind scEntities and EnvioCorreos: tables and the
-- stored procedures they run. Batches are separated by GO; procedure bodies end each statement with ;
CREATE TABLE SOL_SEGURI_CONFIG_CORREO (
    seguri_suc int NOT NULL,
    seguri_doc nvarchar(5) NOT NULL,
    seguri_port int NULL,
    seguri_host nvarchar(100) NULL,
    seguri_usuario nvarchar(100) NULL,
    seguri_password nvarchar(100) NULL,
    PRIMARY KEY (seguri_suc, seguri_doc)
)
GO
CREATE TABLE SOL_DOCE_FIRMA (
    id int NOT NULL PRIMARY KEY,
    token varbinary(max) NOT NULL,
    password nvarchar(100) NOT NULL
)
GO
CREATE TABLE SOL_DOCELECTRONICOS_PARAMETROS (
    DOCE_CODIGO int NOT NULL PRIMARY KEY,
    DOCE_CONTENIDO1 nvarchar(200) NULL
)
GO
-- Company and branch: the RIDE's issuer and logo.
CREATE TABLE SOL_SEGURI_EMPSUC (
    cia nvarchar(3) NOT NULL,
    suc int NOT NULL,
    razon_social nvarchar(300) NOT NULL,
    ruc nvarchar(13) NOT NULL,
    direccion nvarchar(300) NULL,
    logo varbinary(max) NULL,
    PRIMARY KEY (cia, suc)
)
GO
-- Every electronic document with its SRI state. tipo: F factura, FP factura de póliza,
-- N nota de crédito, NP nota de crédito de póliza, R retención (id is the retención's id).
CREATE TABLE SOL_DOCE_DOCUMENTOS (
    id bigint NOT NULL PRIMARY KEY,
    tipo nvarchar(2) NOT NULL,
    cia nvarchar(3) NOT NULL,
    sucursal int NOT NULL,
    numero nvarchar(20) NOT NULL,
    fecha_emision datetime NOT NULL,
    cliente nvarchar(300) NOT NULL,
    identificacion nvarchar(13) NOT NULL,
    direccion nvarchar(300) NULL,
    correo nvarchar(500) NULL,
    documento nvarchar(20) NULL,
    codigo nvarchar(5) NULL,
    documento_modificado nvarchar(20) NULL,
    motivo nvarchar(300) NULL,
    subtotal decimal(18,2) NOT NULL,
    iva decimal(18,2) NOT NULL,
    total decimal(18,2) NOT NULL,
    clave_acceso nvarchar(49) NULL,
    estado_sri nvarchar(1) NULL,
    numero_autorizacion nvarchar(49) NULL,
    fecha_autorizacion datetime NULL,
    xml varbinary(max) NULL,
    mensajes nvarchar(max) NULL,
    error_sistema nvarchar(max) NULL,
    ambiente nvarchar(1) NULL
)
GO
-- Lines of a document: products of facturas and notas de crédito, taxes withheld by a retención.
CREATE TABLE SOL_DOCE_DETALLE (
    documento_id bigint NOT NULL,
    linea int NOT NULL,
    codigo nvarchar(25) NOT NULL,
    descripcion nvarchar(300) NOT NULL,
    cantidad decimal(18,2) NOT NULL,
    precio_unitario decimal(18,2) NOT NULL,
    descuento decimal(18,2) NOT NULL,
    porcentaje decimal(5,2) NOT NULL,
    total decimal(18,2) NOT NULL,
    PRIMARY KEY (documento_id, linea)
)
GO
CREATE TABLE SOL_SEGURO_POLIZAS (
    ramo int NOT NULL,
    poliza int NOT NULL,
    anexo nvarchar(10) NOT NULL,
    sucursal int NOT NULL,
    numero_documento_comercial nvarchar(20) NOT NULL,
    asegurado nvarchar(300) NOT NULL,
    email nvarchar(500) NULL,
    prima_neta decimal(18,2) NOT NULL,
    tasa_superintendencia decimal(18,2) NOT NULL,
    derecho_poliza decimal(18,2) NOT NULL,
    seguro_campesino decimal(18,2) NOT NULL,
    PRIMARY KEY (ramo, poliza, anexo)
)
GO
CREATE TABLE SOL_SEGURO_POLIZAS_CUOTAS (
    ramo int NOT NULL, poliza int NOT NULL, anexo nvarchar(10) NOT NULL,
    cuota int NOT NULL, vencimiento datetime NOT NULL, valor decimal(18,2) NOT NULL
)
GO
CREATE TABLE SOL_SEGURO_POLIZAS_GARANTES (
    ramo int NOT NULL, poliza int NOT NULL, anexo nvarchar(10) NOT NULL,
    garante nvarchar(300) NOT NULL, identificacion nvarchar(13) NOT NULL
)
GO
CREATE TABLE SOL_SEGURO_POLIZAS_RIESGOS (
    ramo int NOT NULL, poliza int NOT NULL, anexo nvarchar(10) NOT NULL,
    riesgo nvarchar(300) NOT NULL, suma_asegurada decimal(18,2) NOT NULL
)
GO
CREATE TABLE SOL_SEGURO_POLIZAS_DEUDA (
    ramo int NOT NULL, poliza int NOT NULL, anexo nvarchar(10) NOT NULL,
    vencimiento datetime NOT NULL, saldo decimal(18,2) NOT NULL
)
GO
CREATE PROCEDURE sprActualizaCamposFacturaSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @claveAcceso nvarchar(49),
    @estado nvarchar(1), @numeroAutorizacion nvarchar(49), @fechaAutorizacion datetime, @mensajes nvarchar(max),
    @xml varbinary(max), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET clave_acceso = COALESCE(@claveAcceso, clave_acceso), estado_sri = @estado,
        numero_autorizacion = COALESCE(@numeroAutorizacion, numero_autorizacion),
        fecha_autorizacion = COALESCE(@fechaAutorizacion, fecha_autorizacion), mensajes = COALESCE(@mensajes, mensajes),
        xml = COALESCE(@xml, xml), error_sistema = @errorSistema
    WHERE tipo = 'F' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaNoAutorizadoFacturaSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @estado nvarchar(1), @mensajes nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET estado_sri = @estado, mensajes = @mensajes WHERE tipo = 'F' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprSetearErrorSistema_Factura @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET error_sistema = @errorSistema WHERE tipo = 'F' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaCamposFacturaPolizasSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @claveAcceso nvarchar(49),
    @estado nvarchar(1), @numeroAutorizacion nvarchar(49), @fechaAutorizacion datetime, @mensajes nvarchar(max),
    @xml varbinary(max), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET clave_acceso = COALESCE(@claveAcceso, clave_acceso), estado_sri = @estado,
        numero_autorizacion = COALESCE(@numeroAutorizacion, numero_autorizacion),
        fecha_autorizacion = COALESCE(@fechaAutorizacion, fecha_autorizacion), mensajes = COALESCE(@mensajes, mensajes),
        xml = COALESCE(@xml, xml), error_sistema = @errorSistema
    WHERE tipo = 'FP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaNoAutorizadoFacturaPolizasSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @estado nvarchar(1), @mensajes nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET estado_sri = @estado, mensajes = @mensajes WHERE tipo = 'FP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprSetearErrorSistema_FacturaPolizas @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET error_sistema = @errorSistema WHERE tipo = 'FP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaCamposNotaCreditoSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @claveAcceso nvarchar(49),
    @estado nvarchar(1), @numeroAutorizacion nvarchar(49), @fechaAutorizacion datetime, @mensajes nvarchar(max),
    @xml varbinary(max), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET clave_acceso = COALESCE(@claveAcceso, clave_acceso), estado_sri = @estado,
        numero_autorizacion = COALESCE(@numeroAutorizacion, numero_autorizacion),
        fecha_autorizacion = COALESCE(@fechaAutorizacion, fecha_autorizacion), mensajes = COALESCE(@mensajes, mensajes),
        xml = COALESCE(@xml, xml), error_sistema = @errorSistema
    WHERE tipo = 'N' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaNoAutorizadoNotaCreditoSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @estado nvarchar(1), @mensajes nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET estado_sri = @estado, mensajes = @mensajes WHERE tipo = 'N' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprSetearErrorSistema_NotaCredito @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET error_sistema = @errorSistema WHERE tipo = 'N' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaCamposNotaCreditoPolizaSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @claveAcceso nvarchar(49),
    @estado nvarchar(1), @numeroAutorizacion nvarchar(49), @fechaAutorizacion datetime, @mensajes nvarchar(max),
    @xml varbinary(max), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET clave_acceso = COALESCE(@claveAcceso, clave_acceso), estado_sri = @estado,
        numero_autorizacion = COALESCE(@numeroAutorizacion, numero_autorizacion),
        fecha_autorizacion = COALESCE(@fechaAutorizacion, fecha_autorizacion), mensajes = COALESCE(@mensajes, mensajes),
        xml = COALESCE(@xml, xml), error_sistema = @errorSistema
    WHERE tipo = 'NP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaNoAutorizadoNotaCreditoPolizaSri @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @estado nvarchar(1), @mensajes nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET estado_sri = @estado, mensajes = @mensajes WHERE tipo = 'NP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprSetearErrorSistema_NotaCreditoPoliza @cia nvarchar(3), @sucursal int, @numero nvarchar(20), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET error_sistema = @errorSistema WHERE tipo = 'NP' AND cia = @cia AND sucursal = @sucursal AND numero = @numero;
END
GO
CREATE PROCEDURE sprActualizaCamposRetencionSri @idRetencion bigint, @numero nvarchar(20), @claveAcceso nvarchar(49),
    @estado nvarchar(1), @numeroAutorizacion nvarchar(49), @fechaAutorizacion datetime, @mensajes nvarchar(max),
    @xml varbinary(max), @ambiente nvarchar(1), @errorSistema nvarchar(max)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET clave_acceso = COALESCE(@claveAcceso, clave_acceso), estado_sri = @estado,
        numero_autorizacion = COALESCE(@numeroAutorizacion, numero_autorizacion),
        fecha_autorizacion = COALESCE(@fechaAutorizacion, fecha_autorizacion), mensajes = COALESCE(@mensajes, mensajes),
        xml = COALESCE(@xml, xml), ambiente = @ambiente, error_sistema = @errorSistema
    WHERE tipo = 'R' AND id = @idRetencion;
END
GO
CREATE PROCEDURE sprActualizaNoAutorizadoRetencionSri @idRetencion bigint, @numero nvarchar(20), @estado nvarchar(1),
    @mensajes nvarchar(max), @ambiente nvarchar(1)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET estado_sri = @estado, mensajes = @mensajes, ambiente = @ambiente WHERE tipo = 'R' AND id = @idRetencion;
END
GO
CREATE PROCEDURE sprSetearErrorSistema_Retencion @idRetencion bigint, @numero nvarchar(20), @errorSistema nvarchar(max), @ambiente nvarchar(1)
AS
BEGIN
    UPDATE SOL_DOCE_DOCUMENTOS SET error_sistema = @errorSistema, ambiente = @ambiente WHERE tipo = 'R' AND id = @idRetencion;
END
GO
CREATE PROCEDURE SEGURI_EMPSUC_T @CIA nvarchar(3), @SUC int
AS
BEGIN
    SELECT razon_social AS razonSocial, ruc, direccion AS dirMatriz FROM SOL_SEGURI_EMPSUC WHERE cia = @CIA AND suc = @SUC;
END
GO
CREATE PROCEDURE sprRideXml_Factura @CIA nvarchar(3), @SUC int, @NumeroFactura nvarchar(20)
AS
BEGIN
    SELECT e.razon_social AS razonSocial, e.ruc, e.direccion AS dirMatriz, d.numero AS numeroFactura, d.fecha_emision AS fechaEmision,
        d.cliente AS razonSocialComprador, d.identificacion AS identificacionComprador, d.clave_acceso AS claveAcceso,
        d.numero_autorizacion AS numeroAutorizacion, d.fecha_autorizacion AS fechaAutorizacion,
        d.subtotal AS totalSinImpuestos, d.iva, d.total AS importeTotal
    FROM SOL_DOCE_DOCUMENTOS d LEFT JOIN SOL_SEGURI_EMPSUC e ON e.cia = d.cia AND e.suc = d.sucursal
    WHERE d.tipo = 'F' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura;
    SELECT l.codigo AS codPrincipal, l.descripcion, l.cantidad, l.precio_unitario AS precioUnitario, l.descuento, l.total AS precioTotal
    FROM SOL_DOCE_DETALLE l JOIN SOL_DOCE_DOCUMENTOS d ON d.id = l.documento_id
    WHERE d.tipo = 'F' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura ORDER BY l.linea;
    SELECT l.porcentaje AS tarifa, SUM(l.total) AS baseImponible, SUM(l.total * l.porcentaje / 100.0) AS valor
    FROM SOL_DOCE_DETALLE l JOIN SOL_DOCE_DOCUMENTOS d ON d.id = l.documento_id
    WHERE d.tipo = 'F' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura GROUP BY l.porcentaje;
    SELECT d.correo AS Correo, d.direccion AS Direccion FROM SOL_DOCE_DOCUMENTOS d
    WHERE d.tipo = 'F' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura;
    SELECT logo FROM SOL_SEGURI_EMPSUC WHERE cia = @CIA AND suc = @SUC;
END
GO
CREATE PROCEDURE sprRideXml_NotaCredito @CIA nvarchar(3), @SUC int, @NumeroFactura nvarchar(20)
AS
BEGIN
    SELECT e.razon_social AS razonSocial, e.ruc, e.direccion AS dirMatriz, d.numero AS numeroNotaCredito, d.fecha_emision AS fechaEmision,
        d.cliente AS razonSocialComprador, d.identificacion AS identificacionComprador, d.documento_modificado AS numDocModificado,
        d.motivo, d.clave_acceso AS claveAcceso, d.numero_autorizacion AS numeroAutorizacion, d.fecha_autorizacion AS fechaAutorizacion,
        d.subtotal AS totalSinImpuestos, d.iva, d.total AS valorModificacion
    FROM SOL_DOCE_DOCUMENTOS d LEFT JOIN SOL_SEGURI_EMPSUC e ON e.cia = d.cia AND e.suc = d.sucursal
    WHERE d.tipo = 'N' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura;
    SELECT l.codigo AS codPrincipal, l.descripcion, l.cantidad, l.precio_unitario AS precioUnitario, l.descuento, l.total AS precioTotal
    FROM SOL_DOCE_DETALLE l JOIN SOL_DOCE_DOCUMENTOS d ON d.id = l.documento_id
    WHERE d.tipo = 'N' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura ORDER BY l.linea;
    SELECT l.porcentaje AS tarifa, SUM(l.total) AS baseImponible, SUM(l.total * l.porcentaje / 100.0) AS valor
    FROM SOL_DOCE_DETALLE l JOIN SOL_DOCE_DOCUMENTOS d ON d.id = l.documento_id
    WHERE d.tipo = 'N' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura GROUP BY l.porcentaje;
    SELECT d.correo AS Correo, d.direccion AS Direccion FROM SOL_DOCE_DOCUMENTOS d
    WHERE d.tipo = 'N' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @NumeroFactura;
    SELECT logo FROM SOL_SEGURI_EMPSUC WHERE cia = @CIA AND suc = @SUC;
END
GO
CREATE PROCEDURE sprRideXml_Retencion @CIA nvarchar(3), @SUC int, @numeroretencion nvarchar(20), @CONSECUTIVO int
AS
BEGIN
    SELECT e.razon_social AS razonSocial, e.ruc, e.direccion AS dirMatriz, d.numero AS numeroRetencion, d.fecha_emision AS fechaEmision,
        d.cliente AS razonSocialSujetoRetenido, d.identificacion AS identificacionSujetoRetenido, d.documento, d.codigo,
        d.clave_acceso AS claveAcceso, d.numero_autorizacion AS numeroAutorizacion, d.fecha_autorizacion AS fechaAutorizacion,
        d.total AS totalRetenido
    FROM SOL_DOCE_DOCUMENTOS d LEFT JOIN SOL_SEGURI_EMPSUC e ON e.cia = d.cia AND e.suc = d.sucursal
    WHERE d.tipo = 'R' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @numeroretencion;
    SELECT l.codigo AS codigoImpuesto, l.descripcion AS impuesto, l.precio_unitario AS baseImponible,
        l.porcentaje AS porcentajeRetener, l.total AS valorRetenido
    FROM SOL_DOCE_DETALLE l JOIN SOL_DOCE_DOCUMENTOS d ON d.id = l.documento_id
    WHERE d.tipo = 'R' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @numeroretencion ORDER BY l.linea;
    SELECT d.correo AS Correo, d.direccion AS Direccion FROM SOL_DOCE_DOCUMENTOS d
    WHERE d.tipo = 'R' AND d.cia = @CIA AND d.sucursal = @SUC AND d.numero = @numeroretencion;
    SELECT logo FROM SOL_SEGURI_EMPSUC WHERE cia = @CIA AND suc = @SUC;
END
GO
CREATE PROCEDURE SOL_SEGURO_POLIZAS_IMP_FACTURA @ciaId nvarchar(3), @sucursal int, @ramo int, @poliza int, @anexo nvarchar(10)
AS
BEGIN
    SELECT p.numero_documento_comercial AS numeroDocumento, p.asegurado, p.email, p.ramo, p.poliza, p.anexo,
        CAST(p.prima_neta AS nvarchar(20)) AS [Valor Prima Neta],
        CAST(p.tasa_superintendencia AS nvarchar(20)) AS [Tasa SuperIntendencia de Bancos y Seguros],
        CAST(p.derecho_poliza AS nvarchar(20)) AS [Derecho de Póliza],
        CAST(p.seguro_campesino AS nvarchar(20)) AS [Seguro Social Campesino],
        CAST(p.poliza AS nvarchar(20)) AS codigoPoliza, d.fecha_emision AS fechaEmision, d.clave_acceso AS claveAcceso,
        d.numero_autorizacion AS numeroAutorizacion, d.fecha_autorizacion AS fechaAutorizacion, d.total AS importeTotal
    FROM SOL_SEGURO_POLIZAS p LEFT JOIN SOL_DOCE_DOCUMENTOS d
        ON d.tipo IN ('FP', 'NP') AND d.cia = @ciaId AND d.numero = p.numero_documento_comercial
    WHERE p.ramo = @ramo AND p.poliza = @poliza AND p.anexo = @anexo;
    SELECT cuota, vencimiento, valor FROM SOL_SEGURO_POLIZAS_CUOTAS WHERE ramo = @ramo AND poliza = @poliza AND anexo = @anexo ORDER BY cuota;
    SELECT logo FROM SOL_SEGURI_EMPSUC WHERE cia = @ciaId AND suc = @sucursal;
    SELECT garante, identificacion FROM SOL_SEGURO_POLIZAS_GARANTES WHERE ramo = @ramo AND poliza = @poliza AND anexo = @anexo;
    SELECT riesgo, suma_asegurada FROM SOL_SEGURO_POLIZAS_RIESGOS WHERE ramo = @ramo AND poliza = @poliza AND anexo = @anexo;
    SELECT vencimiento, saldo FROM SOL_SEGURO_POLIZAS_DEUDA WHERE ramo = @ramo AND poliza = @poliza AND anexo = @anexo;
END
GO
