/*
 * Builds each SOAP envelope as a string, posts it with WebClient to the URL of the chosen
 * appSettings key and reads the reply into plain objects. Reception sends the signed XML bytes as
 * base64; authorization sends only the clave de acceso. The Prueba and Produccion methods differ
 * only in which endpoint key they pass. Both answers share one parser for their mensajes elements.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using EFact.Validacion;
using Utilidad.XMLDocumentosElectronicos;

namespace EFact
{
    /// <summary>
    /// SOAP client of the SRI offline services: reception (validarComprobante) and authorization
    /// (autorizacionComprobante). The four endpoints come from appSettings WsRecepcionPruebas,
    /// WsAutorizacionPruebas, WsRecepcionProduccion and WsAutorizacionProduccion.
    /// </summary>
    public class WsComprobanteElectronico
    {
        /// <summary>
        /// Bound to the ec prefix, which qualifies only the operation element; the parameter
        /// element inside it carries no namespace.
        /// </summary>
        private const string NsRecepcion = "http://ec.gob.sri.ws.recepcion";
        private const string NsAutorizacion = "http://ec.gob.sri.ws.autorizacion";

        /// <summary>
        /// The bytes are base64-encoded exactly as given, so whatever encoding the signed file has
        /// is what the SRI receives.
        /// </summary>
        public WsRespuestaRecepcion RecepcionComprobantePrueba(byte[] xml) => Recepcion("WsRecepcionPruebas", xml);

        public WsRespuestaRecepcion RecepcionComprobanteProduccion(byte[] xml) => Recepcion("WsRecepcionProduccion", xml);

        public WsRespuestaAutorizacion AutorizacionComprobantePrueba(string claveAcceso) => Autorizacion("WsAutorizacionPruebas", claveAcceso);

        public WsRespuestaAutorizacion AutorizacionComprobanteProduccion(string claveAcceso) => Autorizacion("WsAutorizacionProduccion", claveAcceso);

        private static WsRespuestaRecepcion Recepcion(string endpoint, byte[] xml)
        {
            // The XPath has no prefix, so it finds RespuestaRecepcionComprobante only when that
            // element has no namespace. Unlike Autorizacion, there is no null check, so a reply
            // without this element ends in a NullReferenceException.
            var respuesta = Llamar(endpoint, NsRecepcion, "validarComprobante", "xml", Convert.ToBase64String(xml))
                .SelectSingleNode("//RespuestaRecepcionComprobante");
            return new WsRespuestaRecepcion
            {
                Estado = respuesta.SelectSingleNode("estado")?.InnerText,
                Comprobantes = respuesta.SelectNodes("comprobantes/comprobante").Cast<XmlNode>().Select(c => new ComprobanteRecepcion
                {
                    ClaveAcceso = c.SelectSingleNode("claveAcceso")?.InnerText,
                    Mensajes = Mensajes(c)
                }).ToList()
            };
        }

        private static WsRespuestaAutorizacion Autorizacion(string endpoint, string claveAcceso)
        {
            var respuesta = Llamar(endpoint, NsAutorizacion, "autorizacionComprobante", "claveAccesoComprobante", claveAcceso)
                .SelectSingleNode("//RespuestaAutorizacionComprobante");
            // Null only when the HTTP call succeeds but the reply has no
            // RespuestaAutorizacionComprobante element; an HTTP error status makes WebClient throw
            // before this point.
            if (respuesta == null) return null;
            var autorizaciones = respuesta.SelectNodes("autorizaciones/autorizacion").Cast<XmlNode>().ToList();
            // fechaAutorizacion has no null check, so an autorizacion without it throws; a date
            // with a UTC offset is converted by DateTime.Parse to local time.
            var resultado = new WsRespuestaAutorizacion
            {
                ClaveAcceso = respuesta.SelectSingleNode("claveAccesoConsultada")?.InnerText,
                Comprobantes = autorizaciones.Select(a => new Autorizacion
                {
                    Estado = a.SelectSingleNode("estado")?.InnerText,
                    NumeroAutorizacion = a.SelectSingleNode("numeroAutorizacion")?.InnerText,
                    FechaAutorizacion = DateTime.Parse(a.SelectSingleNode("fechaAutorizacion").InnerText, CultureInfo.InvariantCulture),
                    Mensajes = Mensajes(a)
                }).ToList()
            };
            // With two autorizacion elements, Comprobantes holds both but Xml only the first; with
            // none, Comprobantes is empty and Xml stays null.
            if (autorizaciones.Count > 0)
            {
                resultado.Xml = new XmlDocument();
                // Reloading OuterXml gives a document of its own that holds only that
                // autorizacion, detached from the rest of the SOAP reply.
                resultado.Xml.LoadXml(autorizaciones[0].OuterXml);
            }
            return resultado;
        }

        /// <summary>The mensajes/mensaje elements of a comprobante or an autorizacion.</summary>
        private static List<Mensaje> Mensajes(XmlNode nodo)
        {
            // A message without informacionAdicional gets an empty string, while a missing
            // identificador, mensaje or tipo stays null.
            return nodo.SelectNodes("mensajes/mensaje").Cast<XmlNode>().Select(m => new Mensaje
            {
                Identificador = m.SelectSingleNode("identificador")?.InnerText,
                mensaje = m.SelectSingleNode("mensaje")?.InnerText,
                InformacionAdicional = m.SelectSingleNode("informacionAdicional")?.InnerText ?? "",
                Tipo = m.SelectSingleNode("tipo")?.InnerText
            }).ToList();
        }

        private static XmlDocument Llamar(string endpoint, string ns, string operacion, string parametro, string valor)
        {
            // Only the value is escaped, with &, <, >, quotes and apostrophes turned into
            // entities; the operation and parameter names are inserted as they are, and every
            // caller passes constants for them.
            var sobre = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ec=\"" + ns + "\">" +
                        "<soapenv:Header/><soapenv:Body><ec:" + operacion + "><" + parametro + ">" + SecurityElement.Escape(valor) +
                        "</" + parametro + "></ec:" + operacion + "></soapenv:Body></soapenv:Envelope>";
            // UTF-8 is used both to encode the envelope and to decode the reply.
            using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                // SOAPAction is sent as an empty quoted string.
                cliente.Headers["SOAPAction"] = "\"\"";
                var documento = new XmlDocument();
                // UploadString POSTs the envelope; a missing appSettings key gives a null address,
                // which WebClient rejects before any request is made.
                documento.LoadXml(cliente.UploadString(ConfigurationManager.AppSettings[endpoint], sobre));
                return documento;
            }
        }
    }

    public class WsRespuestaRecepcion
    {
        public string Estado { get; set; }
        public List<ComprobanteRecepcion> Comprobantes { get; set; } = new List<ComprobanteRecepcion>();
    }

    public class WsRespuestaAutorizacion
    {
        public string ClaveAcceso { get; set; }
        public List<Autorizacion> Comprobantes { get; set; } = new List<Autorizacion>();
        /// <summary>The first autorizacion element; its comprobante element holds the signed document.</summary>
        public XmlDocument Xml { get; set; }
    }
}
