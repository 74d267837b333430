/*
 * Runs EnviarWS and FirmarDocumento end to end against the servers Entorno starts. Each test makes
 * its own document, signs it where reception needs a signed file, sends it for reception and then
 * asks for authorization. The checks cover the returned state, the columns of the document row,
 * the files under C:\SRI\Firmados, the RIDE text and the stored mail. Order matters because
 * ServidorSri authorizes only keys already received on the same environment path, and answers
 * DEVUELTA 43 to a repeated key.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using EFact.EnvioWS;
using Utilidad;
using Xunit;
using Estado = Utilidad.Enumeradores.EstadosFactElect;

namespace EFact.Tests
{
    [Collection("Entorno")]
    public class EnvioTests
    {
        private readonly Entorno entorno;

        public EnvioTests(Entorno entorno)
        {
            this.entorno = entorno;
        }

        public static TheoryData<string> Tipos => new TheoryData<string> { "F", "FP", "N", "NP", "R" };

        /// <summary>
        /// Maps the kind to its EnviarWS reception method; only R passes the document id and puts
        /// the company folder after the key. Ambiente 1 reaches ServidorSri, while 2 goes to the
        /// production address where nothing listens.
        /// </summary>
        private static Estado Recepcion(EnviarWS ws, Documento d, int ambiente = 1)
        {
            switch (d.Tipo)
            {
                case "F": return ws.RecepcionComprobantesFactura("01", 1, d.Numero, d.Clave, ambiente);
                case "FP": return ws.RecepcionComprobantesFacturaPolizas("01", 1, d.Numero, d.Clave, ambiente);
                case "N": return ws.RecepcionComprobantesNotaCredito("01", 1, d.Numero, d.Clave, ambiente);
                case "NP": return ws.RecepcionComprobantesNotaCreditoPoliza("01", 1, d.Numero, d.Clave, ambiente);
                default: return ws.RecepcionComprobantesRetencion(d.Id, d.Numero, d.Clave, "01", ambiente);
            }
        }

        private static Estado Autorizacion(EnviarWS ws, Documento d, int ambiente = 1)
        {
            switch (d.Tipo)
            {
                case "F": return ws.RecepcionAutorizacionFactura(1, d.Numero, d.Clave, ambiente);
                case "FP": return ws.RecepcionAutorizacionFacturaPolizas(1, d.Numero, d.Clave, ambiente);
                case "N": return ws.RecepcionAutorizacionNotaCredito(1, d.Numero, d.Clave, ambiente);
                case "NP": return ws.RecepcionAutorizacionNotaCreditoPoliza(1, d.Numero, d.Clave, ambiente);
                default: return ws.RecepcionAutorizacionRetencion(d.Id, d.Numero, d.Clave, ambiente);
            }
        }

        [Theory]
        [MemberData(nameof(Tipos))]
        public void Recepcion_y_autorizacion_registran_cada_estado_y_envian_el_ride(string tipo)
        {
            // With codigo 19 the R kind's RIDE must show DIVIDENDOS; RideTests shows it absent
            // with codigo 20.
            var d = Entorno.NuevoDocumento(tipo, documento: "120025", codigo: "19");
            // Reception reads the signed file, so signing must come first.
            Entorno.Firmar(d);
            var ws = new EnviarWS();

            Assert.Equal(Estado.Recepcionada, Recepcion(ws, d));
            // P is the state after reception and before authorization; the duplicate send below
            // turns it to N for every kind except FP.
            Assert.Equal("P", d.Campo("estado_sri"));
            Assert.Equal(d.Clave, d.Campo("clave_acceso"));

            // Sent again, the SRI answers DEVUELTA 43; only the póliza's factura takes that as received.
            var otra = Recepcion(ws, d);
            Assert.Equal(tipo == "FP" ? Estado.Recepcionada : Estado.Agregada, otra);
            Assert.Equal(tipo == "FP" ? "P" : "N", d.Campo("estado_sri"));
            if (tipo != "FP") Assert.Contains("CLAVE ACCESO REGISTRADA", (string)d.Campo("mensajes"));

            // Authorization still succeeds after the duplicate reception, because ServidorSri kept
            // the key from the first one.
            Assert.Equal(Estado.Autorizada, Autorizacion(ws, d));
            Assert.Equal("S", d.Campo("estado_sri"));
            // ServidorSri uses the key itself as numeroAutorizacion, so the two columns hold the
            // same value.
            Assert.Equal(d.Clave, d.Campo("numero_autorizacion"));
            Assert.NotNull(d.Campo("fecha_autorizacion"));
            // The xml column keeps the bytes of the whole authorization answer, estado included,
            // not only the signed comprobante.
            Assert.Contains("<estado>AUTORIZADO</estado>", Encoding.UTF8.GetString((byte[])d.Campo("xml")));
            Assert.Contains(d.Clave, File.ReadAllText(@"C:\SRI\Firmados\\" + d.Clave + ".xml"));

            var ride = Entorno.TextoPdf(@"C:\SRI\Firmados\\" + d.Clave + ".pdf");
            Assert.Contains(d.Cliente, ride);
            Assert.Contains(d.Numero, ride);
            Assert.Contains("numeroAutorizacion: " + d.Clave, ride);
            if (tipo == "R") Assert.Contains("DIVIDENDOS", ride);

            // Single rules out a repeated send; the copy address checked next shows that the
            // invalid middle entry of Correo is skipped instead of ending the list.
            var correo = Assert.Single(entorno.Correos("cliente" + d.Id + "@correo.ec"));
            // Opening with FileShare.None throws if any handle to the XML attachment is still
            // open, so this checks the sender released it.
            using (new FileStream(@"C:\SRI\Firmados\\" + d.Clave + ".xml", FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            Assert.Contains("copia" + d.Id + "@correo.ec", correo);
            Assert.Contains("Cc: facturacion@empresa.ec", correo);
            Assert.Contains(d.Clave + ".pdf", correo);
            Assert.Contains(d.Clave + ".xml", correo);
            Assert.Contains("No.=20" + d.Numero, correo);
            // Takes the base64 text of the text/html part up to the first blank line and decodes
            // it; only R greets a proveedor.
            var cuerpo = Regex.Match(correo, "text/html.*?base64\\s+(.*?)\\r?\\n\\r?\\n", RegexOptions.Singleline).Groups[1].Value;
            Assert.Contains(tipo == "R" ? "Estimado proveedor" : "Estimado cliente", Encoding.UTF8.GetString(Convert.FromBase64String(cuerpo)));
        }

        [Theory]
        [MemberData(nameof(Tipos))]
        public void Recepcion_sin_archivo_firmado_registra_el_error(string tipo)
        {
            // Firmar is not called, so no signed file exists for this key.
            var d = Entorno.NuevoDocumento(tipo);
            var ws = new EnviarWS();

            Assert.Equal(Estado.ErrorSistema, Recepcion(ws, d));
            Assert.Contains(d.Clave, ws.mensajes);
            Assert.Equal(ws.mensajes, d.Campo("error_sistema"));
        }

        [Fact]
        public void Autorizacion_desconocida_rechazada_o_sin_servicio()
        {
            var ws = new EnviarWS();
            var desconocido = Entorno.NuevoDocumento("F");
            // ServidorSri answers numeroComprobantes 0 with no autorizacion for an unknown key,
            // and EnviarWS turns that into NoEncontrado with this fixed message.
            Assert.Equal(Estado.NoEncontrado, Autorizacion(ws, desconocido));
            Assert.Equal("No se encontro el comprobante indicado", ws.mensajes);

            // A production document received by the test service is not authorized there.
            Documento produccion = null;
            foreach (var tipo in new[] { "FP", "F" })
            {
                // The XML says ambiente 2 but is sent with ambiente 1, so ServidorSri's pruebas
                // path answers NO AUTORIZADO with message 52.
                produccion = Entorno.NuevoDocumento(tipo, ambiente: "2");
                Entorno.Firmar(produccion);
                Assert.Equal(Estado.Recepcionada, Recepcion(ws, produccion));
                Assert.Equal(Estado.NoAutorizado, Autorizacion(ws, produccion));
                Assert.Equal("N", produccion.Campo("estado_sri"));
                Assert.Contains("ERROR EN DIFERENCIAS", (string)produccion.Campo("mensajes"));
            }

            // The tests' production endpoints point where nothing listens.
            Assert.Equal(Estado.ErrorSistema, Autorizacion(ws, produccion, 2));
            Assert.NotNull(produccion.Campo("error_sistema"));
            var poliza = Entorno.NuevoDocumento("FP");
            // The póliza factura reacts to the same unreachable service with Desconocido and
            // leaves error_sistema null.
            Assert.Equal(Estado.Desconocido, Autorizacion(ws, poliza, 2));
            Assert.Null(poliza.Campo("error_sistema"));
        }

        [Fact]
        public void Sin_el_parametro_SI_autoriza_sin_enviar_correo()
        {
            var d = Entorno.NuevoDocumento("F");
            Entorno.Firmar(d);
            var ws = new EnviarWS();
            // The finally restores SI so later tests in the collection still send mail.
            Entorno.Sql("UPDATE SOL_DOCELECTRONICOS_PARAMETROS SET DOCE_CONTENIDO1 = 'NO' WHERE DOCE_CODIGO = 9");
            try
            {
                Assert.Equal(Estado.Recepcionada, Recepcion(ws, d));
                Assert.Equal(Estado.Autorizada, Autorizacion(ws, d));
            }
            finally
            {
                Entorno.Sql("UPDATE SOL_DOCELECTRONICOS_PARAMETROS SET DOCE_CONTENIDO1 = 'SI' WHERE DOCE_CODIGO = 9");
            }
            Assert.True(File.Exists(@"C:\SRI\Firmados\\" + d.Clave + ".pdf"));
            // Correos waits its full 5 s here before returning empty.
            Assert.Empty(entorno.Correos("cliente" + d.Id + "@correo.ec"));
        }
    
        [Fact]
        public void FirmarDocumento_firma_envia_y_autoriza()
        {
            // These relative folders are created inside Entorno.Carpeta, the current directory.
            foreach (var carpeta in new[] { "firmadosSri", "autorizados", "noAutorizados" }) Directory.CreateDirectory(carpeta);
            var d = Entorno.NuevoDocumento("F");
            File.WriteAllText(d.Clave + ".xml", d.Xml);
            var firmar = new FirmarDocumento();

            // The first sending is RECIBIDA: the answer is empty. Sent again, DEVUELTA 43 asks for the authorization.
            Assert.Null(firmar.InsertarFirma(d.Clave + ".xml", "firmadosSri", "1", "autorizados", "noAutorizados").Estado);
            var respuesta = firmar.InsertarFirma(d.Clave + ".xml", "firmadosSri", "1", "autorizados", "noAutorizados");
            // On the second call DEVUELTA 43 leads to the authorization query, which answers
            // AUTORIZADO because the document's ambiente is 1.
            Assert.Equal("AUTORIZADO", respuesta.Estado);
            var autorizado = new System.Xml.XmlDocument();
            // The saved authorization holds the signed comprobante as text in
            // /autorizacion/comprobante, so that text is parsed a second time.
            autorizado.Load(Path.Combine("autorizados", d.Clave + ".xml"));
            var comprobante = new System.Xml.XmlDocument();
            comprobante.LoadXml(autorizado.SelectSingleNode("/autorizacion/comprobante").InnerText);
            Assert.Equal(d.Clave, comprobante.SelectSingleNode("/factura/infoTributaria/claveAcceso").InnerText);
            Assert.False(File.Exists(d.Clave + ".xml"));
            Assert.False(File.Exists(Path.Combine("firmadosSri", d.Clave + ".xml")));

            var produccion = Entorno.NuevoDocumento("F", ambiente: "2");
            File.WriteAllText(produccion.Clave + ".xml", produccion.Xml);
            // The first call is RECIBIDA; its result is ignored.
            firmar.InsertarFirma(produccion.Clave + ".xml", "firmadosSri", "1", "autorizados", "noAutorizados");
            respuesta = firmar.InsertarFirma(produccion.Clave + ".xml", "firmadosSri", "1", "autorizados", "noAutorizados");
            Assert.Equal("NO AUTORIZADO", respuesta.Estado);
            Assert.Contains("ERROR EN DIFERENCIAS", respuesta.Mensaje);
            Assert.True(File.Exists(Path.Combine("noAutorizados", produccion.Clave + ".xml")));

            var sinClave = Entorno.NuevoDocumento("F");
            // Removing claveAcceso makes ServidorSri answer DEVUELTA 35 before any signature
            // check.
            File.WriteAllText("sinClave.xml", sinClave.Xml.Replace("<claveAcceso>" + sinClave.Clave + "</claveAcceso>", ""));
            respuesta = firmar.InsertarFirma("sinClave.xml", "firmadosSri", "1", "autorizados", "noAutorizados");
            Assert.Equal("DEVUELTA", respuesta.Estado);
            // The message and informacionAdicional are joined with a newline and an Información
            // adicional label.
            Assert.StartsWith("ARCHIVO NO CUMPLE ESTRUCTURA XML\nInformación adicional: ", respuesta.Mensaje);
        }
    }
}
