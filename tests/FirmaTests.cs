/*
 * Checks both signers: FirmarXml, using the certificate and password rows Entorno seeds, and
 * FirmarDocumento; each output is verified on whitespace-preserving loads.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Xunit;

namespace EFact.Tests
{
    [Collection("Entorno")]
    public class FirmaTests
    {
        [Fact]
        public void FirmarXml_firma_con_el_certificado_de_la_base_y_borra_el_generado()
        {
            var d = Entorno.NuevoDocumento("F");
            var firmado = Entorno.Firmar(d);

            var documento = Entorno.Cargar(firmado);
            Assert.True(Entorno.FirmaValida(documento));
            // SignedProperties in the XAdES 1.3.2 namespace shows a XAdES signature rather than
            // bare XML-DSig.
            Assert.NotNull(documento.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#")[0]);
            // Signing consumes the generated file.
            Assert.False(File.Exists(ConfigurationManager.AppSettings["RutaGenerados"] + "01\\" + d.Clave + ".xml"));
        }

        [Fact]
        public void FirmarDocumento_firma_con_el_certificado_de_la_configuracion()
        {
            var d = Entorno.NuevoDocumento("F");
            File.WriteAllText(d.Clave + ".xml", d.Xml);
            Directory.CreateDirectory("firmadosColon");

            new FirmarDocumento().InsertarFirma(d.Clave + ".xml", "firmadosColon");

            var documento = Entorno.Cargar(Path.Combine("firmadosColon", d.Clave + ".xml"));
            Assert.True(Entorno.FirmaValida(documento));
            // Changing a signed value must break verification, which shows the signature covers
            // the comprobante's content.
            documento.SelectSingleNode("//razonSocialComprador").InnerText = "Otro cliente";
            Assert.False(Entorno.FirmaValida(documento));
        }

        [Fact]
        public void FirmarXml_rechaza_doctype_y_clave_equivocada()
        {
            var d = Entorno.NuevoDocumento("F");
            // An inline DTD with an entity must make signing throw XmlException.
            d.Xml = d.Xml.Replace("<factura ", "<!DOCTYPE factura [<!ENTITY x \"y\">]>\n<factura ");
            Assert.Throws<XmlException>(() => Entorno.Firmar(d));

            var otro = Entorno.NuevoDocumento("F");
            // Every firma row gets the wrong password; the finally puts Clave back for later
            // signing tests.
            Entorno.Sql("UPDATE SOL_DOCE_FIRMA SET password = 'equivocada'");
            try
            {
                Assert.ThrowsAny<Exception>(() => Entorno.Firmar(otro));
                // A failed signing leaves no signed file behind.
                Assert.False(File.Exists(ConfigurationManager.AppSettings["RutaFirmados"] + "01\\" + otro.Clave + ".xml"));
            }
            finally
            {
                Entorno.Sql("UPDATE SOL_DOCE_FIRMA SET password = @p0", Entorno.Clave);
            }
        }
    }
}
