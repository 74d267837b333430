// Stand-in for the SRI offline SOAP services: reception (validarComprobante) and authorization
// (autorizacionComprobante), on 127.0.0.1, one path per environment: /pruebas/... (ambiente 1) and
// /produccion/... (ambiente 2), each ending in RecepcionComprobantesOffline or
// AutorizacionComprobantesOffline. It decides from the document it received and keeps what it
// accepted in memory.
// Usage: mono Sri.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;

namespace Sri
{
    public class ServidorSri
    {
        private readonly HttpListener escucha = new HttpListener();
        private readonly Dictionary<string, Dictionary<string, string>> recibidos = new Dictionary<string, Dictionary<string, string>>
        {
            ["pruebas"] = new Dictionary<string, string>(),
            ["produccion"] = new Dictionary<string, string>()
        };

        public ServidorSri(int puerto)
        {
            escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
        }

        public static void Main(string[] args)
        {
            new ServidorSri(int.Parse(args[0])).Iniciar();
            Console.WriteLine("SRI stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            escucha.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var contexto = escucha.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Atender(contexto));
                }
            }) { IsBackground = true }.Start();
        }

        private void Atender(HttpListenerContext contexto)
        {
            var partes = contexto.Request.Url.AbsolutePath.Trim('/').Split('/');
            using (var respuesta = contexto.Response)
            {
                if (partes.Length != 2 || !recibidos.ContainsKey(partes[0]))
                {
                    respuesta.StatusCode = 404;
                    return;
                }
                var sobre = new XmlDocument();
                sobre.Load(contexto.Request.InputStream);
                string cuerpo;
                // Any path under a known environment other than RecepcionComprobantesOffline is
                // answered here as an authorization query, whereas the SRI serves only its two
                // named services.
                if (partes[1] == "RecepcionComprobantesOffline")
                    cuerpo = "<ns2:validarComprobanteResponse xmlns:ns2=\"http://ec.gob.sri.ws.recepcion\"><RespuestaRecepcionComprobante>" +
                             Recepcion(partes[0], sobre.SelectSingleNode("//xml")?.InnerText ?? "") +
                             "</RespuestaRecepcionComprobante></ns2:validarComprobanteResponse>";
                else
                    cuerpo = "<ns2:autorizacionComprobanteResponse xmlns:ns2=\"http://ec.gob.sri.ws.autorizacion\"><RespuestaAutorizacionComprobante>" +
                             Autorizacion(partes[0], sobre.SelectSingleNode("//claveAccesoComprobante")?.InnerText ?? "") +
                             "</RespuestaAutorizacionComprobante></ns2:autorizacionComprobanteResponse>";
                var datos = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                                                   cuerpo + "</soap:Body></soap:Envelope>");
                respuesta.ContentType = "text/xml; charset=utf-8";
                respuesta.OutputStream.Write(datos, 0, datos.Length);
            }
        }

        /// <summary>DEVUELTA 35 (not XML), 39 (signature does not verify), 43 (clave already received); else RECIBIDA.</summary>
        private string Recepcion(string ambiente, string base64)
        {
            var documento = new XmlDocument { PreserveWhitespace = true };
            string xml;
            try
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(base64)).TrimStart('\uFEFF');
                documento.LoadXml(xml);
            }
            catch (Exception ex)
            {
                return Devuelta(null, "35", "ARCHIVO NO CUMPLE ESTRUCTURA XML", ex.Message);
            }
            var clave = documento.SelectSingleNode("/*/infoTributaria/claveAcceso")?.InnerText;
            if (string.IsNullOrEmpty(clave))
                return Devuelta(null, "35", "ARCHIVO NO CUMPLE ESTRUCTURA XML", "No se encontró infoTributaria/claveAcceso");
            if (!FirmaValida(documento))
                return Devuelta(clave, "39", "FIRMA INVALIDA", "La firma del comprobante no es válida");
            lock (recibidos)
            {
                if (recibidos[ambiente].ContainsKey(clave))
                    return Devuelta(clave, "43", "CLAVE ACCESO REGISTRADA", "La clave de acceso " + clave + " ya fue recibida");
                recibidos[ambiente][clave] = xml;
            }
            return "<estado>RECIBIDA</estado><comprobantes/>";
        }

        private static bool FirmaValida(XmlDocument documento)
        {
            try
            {
                var firma = new SignedXml(documento);
                firma.LoadXml((XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                // Called with no arguments, CheckSignature checks only against the key in the
                // signature's KeyInfo, so a self-signed certificate passes here; the SRI also
                // requires a certificate from an accredited issuer.
                return firma.CheckSignature();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Devuelta(string clave, string identificador, string mensaje, string informacion) =>
            "<estado>DEVUELTA</estado><comprobantes><comprobante><claveAcceso>" + SecurityElement.Escape(clave) + "</claveAcceso><mensajes>" +
            Mensaje(identificador, mensaje, informacion) + "</mensajes></comprobante></comprobantes>";

        private static string Mensaje(string identificador, string mensaje, string informacion) =>
            "<mensaje><identificador>" + identificador + "</identificador><mensaje>" + SecurityElement.Escape(mensaje) +
            "</mensaje><informacionAdicional>" + SecurityElement.Escape(informacion) + "</informacionAdicional><tipo>ERROR</tipo></mensaje>";

        /// <summary>No autorizaciones for an unknown clave; AUTORIZADO when the document's ambiente is this
        /// environment's (numeroAutorizacion is the clave, as in the offline scheme), NO AUTORIZADO otherwise.</summary>
        private string Autorizacion(string ambiente, string clave)
        {
            string xml;
            lock (recibidos)
                recibidos[ambiente].TryGetValue(clave, out xml);
            var respuesta = "<claveAccesoConsultada>" + SecurityElement.Escape(clave) + "</claveAccesoConsultada><numeroComprobantes>" +
                            (xml == null ? 0 : 1) + "</numeroComprobantes><autorizaciones>";
            if (xml != null)
            {
                var documento = new XmlDocument();
                documento.LoadXml(xml);
                var esperado = ambiente == "pruebas" ? "1" : "2";
                var autorizado = documento.SelectSingleNode("/*/infoTributaria/ambiente")?.InnerText == esperado;
                respuesta += "<autorizacion><estado>" + (autorizado ? "AUTORIZADO" : "NO AUTORIZADO") + "</estado>" +
                             (autorizado ? "<numeroAutorizacion>" + clave + "</numeroAutorizacion>" : "") +
                             "<fechaAutorizacion>" + XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local) + "</fechaAutorizacion>" +
                             "<ambiente>" + (esperado == "1" ? "PRUEBAS" : "PRODUCCION") + "</ambiente><comprobante><![CDATA[" + xml + "]]></comprobante><mensajes>" +
                             (autorizado ? "" : Mensaje("52", "ERROR EN DIFERENCIAS", "El ambiente del comprobante no es el del servicio consultado")) +
                             "</mensajes></autorizacion>";
            }
            return respuesta + "</autorizaciones>";
        }
    }
}
