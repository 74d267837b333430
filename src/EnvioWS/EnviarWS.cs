/*
 * Sends signed electronic documents to the WsComprobanteElectronico SOAP client and records each
 * result through stored procedures on one shared scEntities context. There are five document
 * kinds: invoices, policy invoices, credit notes, policy credit notes and retentions. Each kind
 * has a reception method and an authorization method. The reception method reads the signed XML
 * from the RutaFirmados folder, submits its bytes, stores them with flag P, and maps a DEVUELTA
 * answer to Agregada with flag N. The authorization method queries by access key; on AUTORIZADO it
 * stores the returned XML with flag S, writes it to disk, builds a RIDE and may email it. Every
 * method returns an EstadosFactElect value and leaves any detail text in the public mensajes
 * field.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using EFact.Validacion;
using ModeloDeDatos;
using Utilidad;
using Utilidad.XMLDocumentosElectronicos;

namespace EFact.EnvioWS
{
    /// <summary>
    /// One instance keeps a single database context for its lifetime and reuses it, along with
    /// mensajes and the private fields, across every call. Callers that read mensajes after a call
    /// therefore see the text of that instance's most recent call.
    /// </summary>
    public class EnviarWS
    {
        /// <summary>
        /// The connection name is BaseEntities followed by ModoConexion, read once when the
        /// instance is built. Changing those globals afterwards does not affect an existing
        /// instance.
        /// </summary>
        public scEntities _context = new scEntities(VariablesGlobales.BaseEntities + VariablesGlobales.ModoConexion);
        private string _sAutorizacion;
        /// <summary>
        /// Set at the start of every public method to the document identifier it received; the
        /// retention methods store the retention number here.
        /// </summary>
        private string _feCiFactura;
        /// <summary>
        /// Only RecepcionAutorizacionFacturaPolizas sets this, and only after its authorization
        /// call has returned without throwing.
        /// </summary>
        private bool _esProcesoFinal;
        /// <summary>
        /// Holds the joined rejection messages, a fixed explanatory sentence, or an exception
        /// message. No method clears it on entry, so a successful call leaves whatever the previous
        /// call stored.
        /// </summary>
        public string mensajes;

        //PARA FACTURAS
        //RECEPCION DE COMPROBANTES (Obtiene la factura firmada de la ruta asignada en el app.config y genera el envío a Producción o Pruebas)
        public Utilidad.Enumeradores.EstadosFactElect RecepcionComprobantesFactura(string empresa,
            int suc, string ciFactura, string sClaveComprobante, int ambiente)
        {
            // Invoice reception. Assigned before the try block, so the identifier is recorded even
            // when the file read below throws.
            _feCiFactura = ciFactura;
            try
            {
                // The setting, company name and access key are concatenated as plain strings. If
                // RutaFirmados lacks a trailing backslash, the company name is glued onto the last
                // folder name instead of becoming a subfolder.
                var sPath = ConfigurationManager.AppSettings["RutaFirmados"] + empresa + "\\" + sClaveComprobante + ".xml";
                // A missing file or folder makes ReadAllBytes throw. The catch then stores the
                // exception text through the system-error procedure and returns ErrorSistema.
                var stream = File.ReadAllBytes(sPath);
                var s = Convert.ToBase64String(stream);
                var octetos = Convert.FromBase64String(s);
                var soapClientRecepcion = new WsComprobanteElectronico();
                // These ServicePointManager properties are process-wide. Assigning Tls12 replaces
                // the previous protocol set for every later HTTP request in the application, not
                // only for this client.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Only ambiente 1 selects the test endpoint; every other value, for example 2 or
                // 0, goes to RecepcionComprobanteProduccion.
                var respuestaRecepcion = (ambiente == 1)
                    ? soapClientRecepcion.RecepcionComprobantePrueba(octetos)
                    : soapClientRecepcion.RecepcionComprobanteProduccion(octetos);
                // The P flag and the raw file bytes are stored before the answer is inspected. A
                // DEVUELTA document therefore still keeps its submitted XML, and its branch then
                // makes a second call with N and the messages.
                _context.sprActualizaCamposFacturaSri("POR", suc, ciFactura, sClaveComprobante, "P", null, null,
                    null, stream, null);
                // The comparison is exact and case-sensitive. Any other Estado, including an empty
                // or unexpected one, falls through to Recepcionada. A null response throws here
                // and ends in the catch.
                if (respuestaRecepcion.Estado == "DEVUELTA")
                {
                    // Messages are concatenated with no separator between them. Two messages
                    // (ERROR, m1, a) and (ERROR, m2, b) give "ERROR: m1, aERROR: m2, b". An empty
                    // Comprobantes list makes this index throw, and the catch handles it.
                    var sMensajesRecep = respuestaRecepcion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional));
                    // Every single quote becomes a space, so "can't" is stored and returned as
                    // "can t".
                    sMensajesRecep = sMensajesRecep.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoFacturaSri("POR", suc, ciFactura, "N", sMensajesRecep);
                    mensajes = sMensajesRecep;
                    // Agregada is the result for a rejected submission, not for success. The
                    // caller finds the reasons in mensajes.
                    return Enumeradores.EstadosFactElect.Agregada;
                }
                return Enumeradores.EstadosFactElect.Recepcionada;
            }
            catch (Exception ex)
            {
                // Unlike the other reception catches, this one calls the error procedure before
                // setting mensajes. If that procedure throws, mensajes keeps its earlier value and
                // the exception leaves the method.
                _context.sprSetearErrorSistema_Factura("POR", suc, ciFactura, ex.Message);
                mensajes = ex.Message;
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }

        public Enumeradores.EstadosFactElect RecepcionComprobantesFacturaPolizas(string empresa,
            int suc, string ciFactura, string claveAcceso, int ambiente)
        {
            // Policy-invoice reception. It follows the invoice flow with its own procedures, plus
            // one rejection case that is reported as received.
            _feCiFactura = ciFactura;
            try
            {
                var rutaFirmados = ConfigurationManager.AppSettings["RutaFirmados"];
                var stream = File.ReadAllBytes(rutaFirmados + empresa + "\\" + claveAcceso + ".xml");
                var s = Convert.ToBase64String(stream);
                var octetos = Convert.FromBase64String(s);
                var soapClientRecepcion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestaRecepcion = (ambiente == 1)
                    ? soapClientRecepcion.RecepcionComprobantePrueba(octetos)
                    : soapClientRecepcion.RecepcionComprobanteProduccion(octetos);
                // The P flag and the file bytes are stored before the answer is checked, exactly
                // as in the invoice variant.
                _context.sprActualizaCamposFacturaPolizasSri("POR", suc, ciFactura, claveAcceso, "P", null, null, null,
                    stream, null);
                if (respuestaRecepcion.Estado == "DEVUELTA")
                {
                    // Nested guards make sure the first document and its first message exist
                    // before the identifier is read.
                    if (respuestaRecepcion.Comprobantes.Count > 0)
                    {
                        if (respuestaRecepcion.Comprobantes[0].Mensajes.Count > 0)
                        {
                            var identificador = respuestaRecepcion.Comprobantes[0].Mensajes[0].Identificador;
                            // When the first message carries identifier 43 or 45, the method
                            // returns Recepcionada without writing N and without touching
                            // mensajes. The record keeps the P flag stored above.
                            if (identificador == "43" || identificador == "45")
                            {
                                //ESTABLECEMOS EL ESTADO RECIBIDA PORQUE SI ASEGURADORA INDICO COMO AUTORIZADO.
                                return Enumeradores.EstadosFactElect.Recepcionada;
                            }
                        }
                    }
                    
                    // Reached when the list of documents or messages is empty or the identifier
                    // differs. With an empty Comprobantes list this index throws, and the catch
                    // records a system error.
                    var sMensajesRecep = respuestaRecepcion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional));
                    sMensajesRecep = sMensajesRecep.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoFacturaPolizasSri("POR", suc, ciFactura, "N", sMensajesRecep);
                    mensajes = sMensajesRecep;
                    return Enumeradores.EstadosFactElect.Agregada; // "Error en el envío del Comprobante"
                }
                return Enumeradores.EstadosFactElect.Recepcionada; // "Envío Exitoso"
            }
            catch (Exception ex)
            {
                // mensajes is set before the error procedure runs, so the caller still gets the
                // exception text even if that procedure throws as well.
                mensajes = ex.Message;
                _context.sprSetearErrorSistema_FacturaPolizas("POR", suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema; // "Error al comunicarse con el servicio del SRI";
            }
        }

        public Enumeradores.EstadosFactElect RecepcionComprobantesNotaCreditoPoliza(string empresa, int suc,
            string ciFactura, string sClaveComprobante, int ambiente)
        {
            // Policy credit-note reception. It follows the same file, submit, P-then-N sequence
            // using the NotaCreditoPoliza procedures.
            _feCiFactura = ciFactura;
            try
            {
                var rutaFirmados = ConfigurationManager.AppSettings["RutaFirmados"];
                var stream = File.ReadAllBytes(rutaFirmados + empresa + "\\" + sClaveComprobante + ".xml");
                var s = Convert.ToBase64String(stream);
                var octetos = Convert.FromBase64String(s);
                var soapClientRecepcion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestaRecepcion = (ambiente == 1)
                    ? soapClientRecepcion.RecepcionComprobantePrueba(octetos)
                    : soapClientRecepcion.RecepcionComprobanteProduccion(octetos);
                // Stores flag P and the file bytes for this document before checking whether the
                // answer is DEVUELTA.
                _context.sprActualizaCamposNotaCreditoPolizaSri("POR", suc, ciFactura, sClaveComprobante, "P", null, null,
                    null, stream, null);
                if (respuestaRecepcion.Estado == "DEVUELTA")
                {
                    var sMensajesRecep = respuestaRecepcion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional));
                    sMensajesRecep = sMensajesRecep.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoNotaCreditoPolizaSri("POR", suc, ciFactura, "N", sMensajesRecep);
                    mensajes = sMensajesRecep;
                    return Enumeradores.EstadosFactElect.Agregada; // "Error en el envío del Comprobante"
                }
                return Enumeradores.EstadosFactElect.Recepcionada; // "Envío Exitoso"
            }
            catch (Exception ex)
            {
                mensajes = ex.Message;
                _context.sprSetearErrorSistema_NotaCreditoPoliza("POR", suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema; // "Error al comunicarse con el servicio del SRI";
            }
        }

        public Enumeradores.EstadosFactElect RecepcionComprobantesNotaCredito(string empresa, long suc,
            string ciFactura, string claveAcceso, int ambiente)
        {
            // Credit-note reception. The branch arrives as a long and is cast to int? at each
            // procedure call.
            _feCiFactura = ciFactura;
            try
            {
                var sPath = ConfigurationManager.AppSettings["RutaFirmados"] + empresa + "\\" + claveAcceso + ".xml";
                var stream = File.ReadAllBytes(sPath);
                var s = Convert.ToBase64String(stream);
                var octetos = Convert.FromBase64String(s);
                var soapClientRecepcion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestaRecepcion = (ambiente == 1)
                    ? soapClientRecepcion.RecepcionComprobantePrueba(octetos)
                    : soapClientRecepcion.RecepcionComprobanteProduccion(octetos);
                // The cast narrows long to int?, so a branch number outside the int range does not
                // keep its value.
                _context.sprActualizaCamposNotaCreditoSri("POR", (int?)suc, ciFactura, claveAcceso, "P", null, null,
                    null, stream, null);
                if (respuestaRecepcion.Estado == "DEVUELTA")
                {
                    var sMensajesRecep = respuestaRecepcion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional));
                    sMensajesRecep = sMensajesRecep.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoNotaCreditoSri("POR", (int?)suc, ciFactura, "N", sMensajesRecep);
                    mensajes = sMensajesRecep;
                    return Enumeradores.EstadosFactElect.Agregada; // "Error en el envío del Comprobante"
                }
                return Enumeradores.EstadosFactElect.Recepcionada; // "Envío Exitoso"
            }
            catch (Exception ex)
            {
                mensajes = ex.Message;
                _context.sprSetearErrorSistema_NotaCredito("POR", (int?)suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema; // "Error al comunicarse con el servicio del SRI";
            }
        }

        //PARA RETENCIONES
        public Enumeradores.EstadosFactElect RecepcionComprobantesRetencion(long idretencion, String retencion,
            String sClaveComprobante, string empresa, int ambiente)
        {
            // Retention reception. Records are keyed by idretencion and the retention number
            // instead of company and branch, and the environment is passed along as text.
            _feCiFactura = retencion;
            try
            {
                var sPath = ConfigurationManager.AppSettings["RutaFirmados"] + empresa + "\\" + sClaveComprobante + ".xml";
                // Creates the company subfolder when it does not exist. The signed file itself
                // must still be there, or the read below throws and the catch records the error.
                if (!Directory.Exists(ConfigurationManager.AppSettings["RutaFirmados"] + empresa + "\\"))
                    Directory.CreateDirectory(ConfigurationManager.AppSettings["RutaFirmados"] + empresa + "\\");
                var stream = File.ReadAllBytes(sPath);
                var s = Convert.ToBase64String(stream);
                var octetos = Convert.FromBase64String(s);
                var soapClientRecepcion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestaRecepcion = (ambiente == 1)
                    ? soapClientRecepcion.RecepcionComprobantePrueba(octetos)
                    : soapClientRecepcion.RecepcionComprobanteProduccion(octetos);
                // Unlike the invoice variants, this passes the octetos array and
                // ambiente.ToString(), so environment 2 is stored as "2".
                _context.sprActualizaCamposRetencionSri(idretencion, retencion, sClaveComprobante, "P", null, null,
                    null, octetos, ambiente.ToString(), null);
                if (respuestaRecepcion.Estado == "DEVUELTA")
                {
                    var sMensajesRecep = respuestaRecepcion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional));
                    sMensajesRecep = sMensajesRecep.Replace('\'', ' ');
                    // The rejection text goes through the retention procedure together with the
                    // environment string, in the same order as the system-error call below.
                    _context.sprActualizaNoAutorizadoRetencionSri(idretencion, retencion, "N", sMensajesRecep, ambiente.ToString());
                    mensajes = sMensajesRecep;
                    return Enumeradores.EstadosFactElect.Agregada; // "Error en el envío del Comprobante"
                }
                return Enumeradores.EstadosFactElect.Recepcionada; // "Envío Exitoso"
            }
            catch (Exception ex)
            {
                mensajes = ex.Message;
                // The error procedure receives the exception text and the environment string, in
                // the same order as the rejection call above.
                _context.sprSetearErrorSistema_Retencion(idretencion, retencion, ex.Message, ambiente.ToString());
                return Enumeradores.EstadosFactElect.ErrorSistema; // "Error al comunicarse con el servicio del SRI";
            }
        }
        //**************************************************************************************************************
        //AUTORIZACION DE COMPROBANTES
        public Enumeradores.EstadosFactElect RecepcionAutorizacionFactura(long suc, string ciFactura,
            string sClaveComprobante, int ambiente)
        {
            // Invoice authorization. The access key alone identifies the document to the service,
            // and no file is read in this step.
            try
            {
                _feCiFactura = ciFactura;
                var soapclientAutorizacion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // As in reception, ambiente 1 selects AutorizacionComprobantePrueba and any other
                // value selects production.
                var respuestautorizacion = (ambiente == 1)
                    ? soapclientAutorizacion.AutorizacionComprobantePrueba(sClaveComprobante)
                    : soapclientAutorizacion.AutorizacionComprobanteProduccion(sClaveComprobante);
                // A null answer returns ComunicacionEntidadPublica without any database update.
                if (respuestautorizacion == null)
                {
                    mensajes = "El SRI no devolvio ninguna información";
                    return Enumeradores.EstadosFactElect.ComunicacionEntidadPublica;
                }
                // An empty list returns NoEncontrado, again without writing to the database.
                if (respuestautorizacion.Comprobantes.Count == 0)
                {
                    mensajes = "No se encontro el comprobante indicado";
                    return Enumeradores.EstadosFactElect.NoEncontrado;
                }
                // Only the first returned document is examined; any later entries are ignored.
                if (respuestautorizacion.Comprobantes[0].Estado == "NO AUTORIZADO")
                {
                    // Each message reads "Tipo: mensaje, InformacionAdicional" and ends with "\n",
                    // so every message is on its own line.
                    var sMensajes = respuestautorizacion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional + "\n"));
                    // Single quotes become spaces before the text reaches the procedure and
                    // mensajes, as in reception.
                    sMensajes = sMensajes.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoFacturaSri("POR", (int?)suc, ciFactura, "N", sMensajes);
                    mensajes = sMensajes;
                    return Enumeradores.EstadosFactElect.NoAutorizado;
                }
                var respuestaFinal = respuestautorizacion.Comprobantes[0];
                // Any Estado other than the two exact strings also returns NoAutorizado. Unlike
                // the branch above, that path writes nothing and leaves mensajes unchanged.
                if (respuestaFinal.Estado != "AUTORIZADO") return Enumeradores.EstadosFactElect.NoAutorizado;
                var dFechaAutorizacion = respuestaFinal.FechaAutorizacion;
                // The authorized XML from the response is converted with the Conversiones helper
                // and stored with flag S and the authorization date. Here the caller's key is the
                // fourth argument and the service's ClaveAcceso is the sixth.
                var bXmlConvertirByte = Conversiones.ConvertStringToByte(respuestautorizacion.Xml.InnerXml);
                _context.sprActualizaCamposFacturaSri("POR", (int?)suc, ciFactura, sClaveComprobante, "S",
                    respuestautorizacion.ClaveAcceso, dFechaAutorizacion, null, bXmlConvertirByte, null);
                // EnvioCorreos is built for type F and this branch. Its RutaFirmados property
                // supplies the folder, not the app setting used in reception.
                var envioCorreos = new EnvioCorreos("F", (int?)suc);
                var sPath = envioCorreos.RutaFirmados + "\\" + sClaveComprobante + ".xml";
                // An existing file at this path is left untouched, so repeated authorizations
                // never overwrite it.
                if (!File.Exists(sPath))
                {
                    // File.CreateText writes UTF-8 text, and the using block closes the file
                    // before the RIDE is built from it.
                    using (var sw = File.CreateText(sPath))
                    {
                        sw.Write(respuestautorizacion.Xml.InnerXml);
                        sw.Flush();
                    }
                }
                // The returned PDF path is only needed for the email below.
                var sRutaArchivoPdf = envioCorreos.CreacionRideFactura(ciFactura, sClaveComprobante);
                // Emailing is controlled by the parameter row whose DOCE_CODIGO is 9. A missing
                // row gives null, which skips the email but still returns Autorizada.
                var doceContenido =
                    _context.SOL_DOCELECTRONICOS_PARAMETROS.FirstOrDefault(p => p.DOCE_CODIGO == 9);
                var sEnvioCorreos = doceContenido?.DOCE_CONTENIDO1;
                // Only the exact value "SI" sends mail; "si" or "SI " do not.
                if (sEnvioCorreos != "SI")
                    return Enumeradores.EstadosFactElect.Autorizada;
                envioCorreos.EnviarCorreos(ciFactura, "Factura", sClaveComprobante, sRutaArchivoPdf, dFechaAutorizacion);
                return Enumeradores.EstadosFactElect.Autorizada;
            }
            catch (Exception ex)
            {
                // The database was already marked S before the file, RIDE and mail steps. A
                // failure in any of those still returns ErrorSistema and calls the error
                // procedure, and mensajes is not set.
                _context.sprSetearErrorSistema_Factura("POR", (int?)suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }

        public Enumeradores.EstadosFactElect RecepcionAutorizacionFacturaPolizas(int? suc, string ciFactura,
            string sClaveComprobante, int ambiente)
        {
            // Policy-invoice authorization. Its differences are a separate guard around the
            // service call and the key that it stores.
            try
            {
                _feCiFactura = ciFactura;
                var soapclientAutorizacion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                WsRespuestaAutorizacion respuestautorizacion;
                // Any exception from the service call returns Desconocido without touching the
                // database or mensajes, so the outer catch never sees it.
                try
                {
                    respuestautorizacion = (ambiente == 1)
                        ? soapclientAutorizacion.AutorizacionComprobantePrueba(sClaveComprobante)
                        : soapclientAutorizacion.AutorizacionComprobanteProduccion(sClaveComprobante);
                }
                catch
                {
                    return Enumeradores.EstadosFactElect.Desconocido;
                }
                // Set only once the call has returned, before the answer is checked.
                _esProcesoFinal = true;
                if (respuestautorizacion == null)
                {
                    mensajes = "El SRI no devolvio ninguna información";
                    return Enumeradores.EstadosFactElect.ComunicacionEntidadPublica;
                }
                if (respuestautorizacion.Comprobantes.Count == 0)
                {
                    mensajes = "No se encontro el comprobante indicado";
                    return Enumeradores.EstadosFactElect.NoEncontrado;
                }
                if (respuestautorizacion.Comprobantes[0].Estado == "NO AUTORIZADO")
                {
                    var sMensajes = respuestautorizacion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional + "\n"));
                    sMensajes = sMensajes.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoFacturaPolizasSri("POR", suc, ciFactura, "N", sMensajes);
                    mensajes = sMensajes;
                    return Enumeradores.EstadosFactElect.NoAutorizado;
                }
                var respuestaFinal = respuestautorizacion.Comprobantes[0];
                if (respuestaFinal.Estado != "AUTORIZADO") return Enumeradores.EstadosFactElect.NoAutorizado;
                var dFechaAutorizacion = respuestaFinal.FechaAutorizacion;
                var bXmlConvertirByte = Conversiones.ConvertStringToByte(respuestautorizacion.Xml.InnerXml);
                // The service's ClaveAcceso is passed as both the fourth and sixth arguments,
                // where the invoice variant passes the caller's key as the fourth.
                _context.sprActualizaCamposFacturaPolizasSri("POR", suc, ciFactura, respuestautorizacion.ClaveAcceso,
                    "S", respuestautorizacion.ClaveAcceso, dFechaAutorizacion, null, bXmlConvertirByte, null);
                // suc is already int?, so it is passed on without a cast.
                var envioCorreos = new EnvioCorreos("F", suc);
                var sPath = envioCorreos.RutaFirmados + "\\" + sClaveComprobante + ".xml";
                if (!File.Exists(sPath))
                {
                    using (var sw = File.CreateText(sPath))
                    {
                        sw.Write(respuestautorizacion.Xml.InnerXml);
                        sw.Flush();
                    }
                }
                // Uses the policy-specific RIDE builder; the email below still uses the title
                // "Factura".
                var sRutaArchivoPdf = envioCorreos.CreacionRideFacturaPoliza(ciFactura, sClaveComprobante);
                var doceContenido =
                    _context.SOL_DOCELECTRONICOS_PARAMETROS.FirstOrDefault(p => p.DOCE_CODIGO == 9);
                var sEnvioCorreos = doceContenido?.DOCE_CONTENIDO1;
                if (sEnvioCorreos != "SI")
                    return Enumeradores.EstadosFactElect.Autorizada;
                envioCorreos.EnviarCorreos(ciFactura, "Factura", sClaveComprobante, sRutaArchivoPdf, dFechaAutorizacion);
                return Enumeradores.EstadosFactElect.Autorizada;
            }
            catch (Exception ex)
            {
                _context.sprSetearErrorSistema_FacturaPolizas("POR", suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }

        public Enumeradores.EstadosFactElect RecepcionAutorizacionNotaCredito(long? suc, string ciFactura,
            string sClaveComprobante, int ambiente)
        {
            // Credit-note authorization. Its only differences from invoices are the procedures,
            // document type N and the use of NumeroAutorizacion.
            try
            {
                _feCiFactura = ciFactura;
                var soapclientAutorizacion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestautorizacion = (ambiente == 1)
                    ? soapclientAutorizacion.AutorizacionComprobantePrueba(sClaveComprobante)
                    : soapclientAutorizacion.AutorizacionComprobanteProduccion(sClaveComprobante);
                if (respuestautorizacion == null)
                {
                    mensajes = "El SRI no devolvio ninguna información";
                    return Enumeradores.EstadosFactElect.ComunicacionEntidadPublica;
                }
                if (respuestautorizacion.Comprobantes.Count == 0)
                {
                    mensajes = "No se encontro el comprobante indicado";
                    return Enumeradores.EstadosFactElect.NoEncontrado;
                }
                if (respuestautorizacion.Comprobantes[0].Estado == "NO AUTORIZADO")
                {
                    var sMensajes = respuestautorizacion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional + "\n"));
                    sMensajes = sMensajes.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoNotaCreditoSri("POR", (int?)suc, ciFactura, "N", sMensajes);
                    mensajes = sMensajes;
                    return Enumeradores.EstadosFactElect.NoAutorizado;
                }
                var respuestaFinal = respuestautorizacion.Comprobantes[0];
                if (respuestaFinal.Estado != "AUTORIZADO") return Enumeradores.EstadosFactElect.NoAutorizado;
                var dFechaAutorizacion = respuestaFinal.FechaAutorizacion;
                var bXmlConvertirByte = Conversiones.ConvertStringToByte(respuestautorizacion.Xml.InnerXml);
                // NumeroAutorizacion from the first document fills both key arguments, instead of
                // the caller's key or ClaveAcceso.
                _context.sprActualizaCamposNotaCreditoSri("POR", (int?)suc, ciFactura,
                    respuestaFinal.NumeroAutorizacion, "S", respuestaFinal.NumeroAutorizacion, dFechaAutorizacion, null,
                    bXmlConvertirByte, null);
                // Type N is passed here, and the branch is narrowed from long? to int?.
                var envioCorreos = new EnvioCorreos("N", (int?)suc);
                // The file on disk is still named after the caller's key, not after
                // NumeroAutorizacion.
                var sPath = envioCorreos.RutaFirmados + "\\" + sClaveComprobante + ".xml";
                if (!File.Exists(sPath))
                {
                    using (var sw = File.CreateText(sPath))
                    {
                        sw.Write(respuestautorizacion.Xml.InnerXml);
                        sw.Flush();
                    }
                }
                var sRutaArchivoPdf = envioCorreos.CreacionRideNotaCredito(ciFactura, sClaveComprobante);
                var doceContenido =
                    _context.SOL_DOCELECTRONICOS_PARAMETROS.FirstOrDefault(p => p.DOCE_CODIGO == 9);
                var sEnvioCorreos = doceContenido?.DOCE_CONTENIDO1;
                if (sEnvioCorreos != "SI")
                    return Enumeradores.EstadosFactElect.Autorizada;
                // The email receives NumeroAutorizacion as its key argument, while the RIDE was
                // built from sClaveComprobante.
                envioCorreos.EnviarCorreos(ciFactura, "Nota de Crédito",
                    respuestaFinal.NumeroAutorizacion, sRutaArchivoPdf, dFechaAutorizacion);
                return Enumeradores.EstadosFactElect.Autorizada;
            }
            catch (Exception ex)
            {
                _context.sprSetearErrorSistema_NotaCredito("POR", (int?)suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }

        public Enumeradores.EstadosFactElect RecepcionAutorizacionNotaCreditoPoliza(int suc, string ciFactura,
            string sClaveComprobante, int ambiente)
        {
            // Policy credit-note authorization. It repeats the credit-note flow with the
            // NotaCreditoPoliza procedures and RIDE builder.
            try
            {
                _feCiFactura = ciFactura;
                var soapclientAutorizacion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestautorizacion = (ambiente == 1)
                    ? soapclientAutorizacion.AutorizacionComprobantePrueba(sClaveComprobante)
                    : soapclientAutorizacion.AutorizacionComprobanteProduccion(sClaveComprobante);
                if (respuestautorizacion == null)
                {
                    mensajes = "El SRI no devolvio ninguna información";
                    return Enumeradores.EstadosFactElect.ComunicacionEntidadPublica;
                }
                if (respuestautorizacion.Comprobantes.Count == 0)
                {
                    mensajes = "No se encontro el comprobante indicado";
                    return Enumeradores.EstadosFactElect.NoEncontrado;
                }
                if (respuestautorizacion.Comprobantes[0].Estado == "NO AUTORIZADO")
                {
                    var sMensajes = respuestautorizacion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional + "\n"));
                    sMensajes = sMensajes.Replace('\'', ' ');
                    _context.sprActualizaNoAutorizadoNotaCreditoPolizaSri("POR", suc, ciFactura, "N", sMensajes);
                    mensajes = sMensajes;
                    return Enumeradores.EstadosFactElect.NoAutorizado;
                }
                var respuestaFinal = respuestautorizacion.Comprobantes[0];
                if (respuestaFinal.Estado != "AUTORIZADO") return Enumeradores.EstadosFactElect.NoAutorizado;
                var dFechaAutorizacion = respuestaFinal.FechaAutorizacion;
                var bXmlConvertirByte = Conversiones.ConvertStringToByte(respuestautorizacion.Xml.InnerXml);
                // Stores NumeroAutorizacion in both key positions, like the credit-note variant.
                _context.sprActualizaCamposNotaCreditoPolizaSri("POR", suc, ciFactura,
                    respuestaFinal.NumeroAutorizacion, "S", respuestaFinal.NumeroAutorizacion, dFechaAutorizacion, null,
                    bXmlConvertirByte, null);
                var envioCorreos = new EnvioCorreos("N", suc);
                var sPath = envioCorreos.RutaFirmados + "\\" + sClaveComprobante + ".xml";
                if (!File.Exists(sPath))
                {
                    using (var sw = File.CreateText(sPath))
                    {
                        sw.Write(respuestautorizacion.Xml.InnerXml);
                        sw.Flush();
                    }
                }
                // The RIDE comes from the policy credit-note builder; the email title is "Nota de
                // Crédito".
                var sRutaArchivoPdf = envioCorreos.CreacionRideNotaCreditoPoliza(ciFactura, sClaveComprobante);
                var doceContenido =
                    _context.SOL_DOCELECTRONICOS_PARAMETROS.FirstOrDefault(p => p.DOCE_CODIGO == 9);
                var sEnvioCorreos = doceContenido?.DOCE_CONTENIDO1;
                if (sEnvioCorreos != "SI")
                    return Enumeradores.EstadosFactElect.Autorizada;
                envioCorreos.EnviarCorreos(ciFactura, "Nota de Crédito",
                    respuestaFinal.NumeroAutorizacion, sRutaArchivoPdf, dFechaAutorizacion);
                return Enumeradores.EstadosFactElect.Autorizada;
            }
            catch (Exception ex)
            {
                _context.sprSetearErrorSistema_NotaCreditoPoliza("POR", suc, ciFactura, ex.Message);
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }

        //PARA RETENCIONES
        public Enumeradores.EstadosFactElect RecepcionAutorizacionRetencion(long idretencion, string ciFactura,
            string sClaveComprobante, int ambiente)
        {
            // Retention authorization. Records are keyed by idretencion and ciFactura, and the
            // environment string goes to each procedure.
            try
            {
                _feCiFactura = ciFactura;
                var soapclientAutorizacion = new WsComprobanteElectronico();
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var respuestautorizacion = (ambiente == 1)
                    ? soapclientAutorizacion.AutorizacionComprobantePrueba(sClaveComprobante)
                    : soapclientAutorizacion.AutorizacionComprobanteProduccion(sClaveComprobante);
                
                if (respuestautorizacion == null)
                {
                    mensajes = "El SRI no devolvio ninguna información";
                    return Enumeradores.EstadosFactElect.ComunicacionEntidadPublica;
                }
                if (respuestautorizacion.Comprobantes.Count == 0)
                {
                    mensajes = "No se encontro el comprobante indicado";
                    return Enumeradores.EstadosFactElect.NoEncontrado;
                }
                if (respuestautorizacion.Comprobantes[0].Estado == "NO AUTORIZADO")
                {
                    var sMensajes = respuestautorizacion.Comprobantes[0].Mensajes.Aggregate("",
                        (current, mensaje) => current + (mensaje.Tipo + ": " + mensaje.mensaje + ", " +
                                                         mensaje.InformacionAdicional + "\n"));
                    sMensajes = sMensajes.Replace('\'', ' ');
                    // The environment string is the last argument, matching the order used by the
                    // retention reception rejection.
                    _context.sprActualizaNoAutorizadoRetencionSri(idretencion, ciFactura, "N", sMensajes, ambiente.ToString());
                    mensajes = sMensajes;
                    return Enumeradores.EstadosFactElect.NoAutorizado;
                }
                var respuestaFinal = respuestautorizacion.Comprobantes[0];
                if (respuestaFinal.Estado != "AUTORIZADO") return Enumeradores.EstadosFactElect.NoAutorizado;
                var dFechaAutorizacion = respuestaFinal.FechaAutorizacion;
                var bXmlConvertirByte = Conversiones.ConvertStringToByte(respuestautorizacion.Xml.InnerXml);
                // The caller's key is the third argument and NumeroAutorizacion the fifth,
                // followed by the date, the XML bytes and the environment.
                _context.sprActualizaCamposRetencionSri(idretencion, ciFactura, sClaveComprobante, "S",
                    respuestaFinal.NumeroAutorizacion, dFechaAutorizacion, null, bXmlConvertirByte,
                    ambiente.ToString(), null);
                // The branch argument is fixed at 1 for every retention, whatever the document's
                // own branch.
                var envioCorreos = new EnvioCorreos("R", 1);
                var sPath = envioCorreos.RutaFirmados + "\\" + sClaveComprobante + ".xml";
                if (!File.Exists(sPath))
                {
                    using (var sw = File.CreateText(sPath))
                    {
                        sw.Write(respuestautorizacion.Xml.InnerXml);
                        sw.Flush();
                    }
                }
                var sRutaArchivoPdf = envioCorreos.CreacionRideRetencion(ciFactura, sClaveComprobante);
                var doceContenido =
                    _context.SOL_DOCELECTRONICOS_PARAMETROS.FirstOrDefault(p => p.DOCE_CODIGO == 9);
                var sEnvioCorreos = doceContenido?.DOCE_CONTENIDO1;
                if (sEnvioCorreos != "SI")
                    return Enumeradores.EstadosFactElect.Autorizada;
                // The email is titled "Retención" and receives the caller's key, not
                // NumeroAutorizacion.
                envioCorreos.EnviarCorreos(ciFactura, "Retención", sClaveComprobante, sRutaArchivoPdf, dFechaAutorizacion);
                return Enumeradores.EstadosFactElect.Autorizada;
            }
            catch (Exception ex)
            {
                // Like the other authorization catches, this records the error but leaves mensajes
                // as it was.
                _context.sprSetearErrorSistema_Retencion(idretencion, ciFactura, ex.Message, ambiente.ToString());
                return Enumeradores.EstadosFactElect.ErrorSistema;
            }
        }
    }
}
