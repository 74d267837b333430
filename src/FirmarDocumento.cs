/*
 * Signs an XML voucher with a PKCS#12 certificate named in the application settings, sends it to a
 * reception web service, and, depending on the reply, queries its authorization and files the
 * result. The five-argument InsertarFirma first calls the two-argument overload, which signs the
 * file into a temp folder and copies it into the signed folder. It then reads that copy back and
 * posts it to the test or production endpoints. Rejected vouchers are copied to the not-authorized
 * folder. For authorized ones, the authorization response is saved with the voucher embedded as
 * CDATA, and the input and signed copy are deleted.
 */
using es.mityc.firmaJava.libreria.utilidades;
using es.mityc.firmaJava.libreria.xades;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using es.mityc.javasign.pkstore.keystore;
using es.mityc.javasign.xml.refs;
using es.mityc.javasign.pkstore;
using es.mityc.javasign.trust;
using org.w3c.dom;
using java.security;
using java.io;
using java.security.cert;
using javax.xml.parsers;
using java.util;
using es.mityc.firmaJava.libreria.xades.elementos.xades;
using java.net;
using File = System.IO.File;
using IOException = System.IO.IOException;

namespace EFact
{
    public class FirmarDocumento
    {
        /// <summary>
        /// Returns a Respuesta with null Estado and Mensaje whenever the reply matches none of the
        /// handled cases, so callers must treat nulls as "no conclusive result".
        /// </summary>
        public Respuesta InsertarFirma(string nombreXml, string folderFirmados, string ambiente, string folderAutorizados, string folderNoAutorizados)
        {
            try
            {
                //Crear folder temporal
                var electronicDocumentTempBasePath = @"C:\SRI\temp";
                if (!Directory.Exists(electronicDocumentTempBasePath))
                    Directory.CreateDirectory(electronicDocumentTempBasePath);

                //Obtengo nombre archivo sin extension
                var nombre = Path.GetFileNameWithoutExtension(nombreXml);
                var nombreFullXML = Path.Combine(folderFirmados, nombre + ".xml");

                // Must run first: it writes folderFirmados/nombre.xml, the exact path read on the
                // next line.
                InsertarFirma(nombreXml, folderFirmados);

                var bin = File.ReadAllBytes(nombreFullXML);
                var base64 = Convert.ToBase64String(bin);
                // Encoding to Base64 and decoding again yields the same bytes as bin, so the raw
                // signed file content is what gets posted.
                var txbyte = Convert.FromBase64String(base64);

                //POSTEO
                var serComprobanteElectronico = new WsComprobanteElectronico();
                WsRespuestaRecepcion respuesta;
                // Only "1" selects the test endpoints; any other value, including null, goes to
                // production.
                if (ambiente == "1")
                    respuesta = serComprobanteElectronico.RecepcionComprobantePrueba(txbyte);
                else
                    respuesta = serComprobanteElectronico.RecepcionComprobanteProduccion(txbyte);

                // Only a DEVUELTA reception state continues; every other state ends here with an
                // empty Respuesta.
                if (respuesta.Estado != "DEVUELTA")
                    return new Respuesta();

                // These count checks guard the [0] indexing used below.
                if (!(respuesta.Comprobantes.Count > 0))
                    return new Respuesta();

                if (!(respuesta.Comprobantes[0].Mensajes.Count > 0))
                    return new Respuesta();

                // Only the first message of the first voucher is inspected; identifier "43" falls
                // through to the authorization query, and any other identifier returns the message
                // plus its additional information with single quotes removed.
                if (respuesta.Comprobantes[0].Mensajes[0].Identificador != "43")
                {
                    var r = new Respuesta
                    {
                        Estado = respuesta.Estado,
                        Mensaje = respuesta.Comprobantes[0].Mensajes[0].mensaje + "\nInformación adicional: " + 
                        respuesta.Comprobantes[0].Mensajes[0].InformacionAdicional.Replace("'", "")
                    };

                    return r;
                }

                serComprobanteElectronico = new WsComprobanteElectronico();
                WsRespuestaAutorizacion autorizacion;
                // The same ambiente rule applies, and the authorization query is keyed by the file
                // name without extension.
                if (ambiente == "1")
                    autorizacion = serComprobanteElectronico.AutorizacionComprobantePrueba(nombre); 
                else
                    autorizacion = serComprobanteElectronico.AutorizacionComprobanteProduccion(nombre);

                if (!(autorizacion.Comprobantes.Count > 0))
                    return new Respuesta();

                // Only the first voucher's state decides the outcome; states other than the two
                // handled ones return an empty Respuesta.
                switch (autorizacion.Comprobantes[0].Estado)
                {
                    case "NO AUTORIZADO":
                        // Each message's text and additional information are joined with a space,
                        // with no separator between messages: ("A","x") and ("B","y") give "A xB
                        // y".
                        var mensajeError = autorizacion.Comprobantes[0].Mensajes.Aggregate("",
                            (current, mensaje) => current + mensaje.mensaje + " " + mensaje.InformacionAdicional);

                        // In this branch the signed file also stays in folderFirmados.
                        var fileName = Path.Combine(folderNoAutorizados, nombre + ".xml");
                        // A rejected file with the same name already in folderNoAutorizados is
                        // overwritten.
                        File.Copy(nombreFullXML, fileName, true);

                        var rechazado = new Respuesta
                        {
                            Estado = autorizacion.Comprobantes[0].Estado,
                            Mensaje = mensajeError
                        };
                        return rechazado;
                    case "AUTORIZADO":
                        //autorizado -- Guardar el nombre del archivo es autorizado
                        var nombre_aut = Path.Combine(folderAutorizados, nombre + ".xml");

                        var xDoc1 = new XmlDocument();
                        xDoc1.LoadXml(autorizacion.Xml.OuterXml);
                        var xmlDeclaration1 = xDoc1.CreateXmlDeclaration("1.0", "UTF-8", null);
                        var ele = xDoc1.DocumentElement;
                        xDoc1.InsertBefore(xmlDeclaration1, ele);

                        // Reads the text of the first "comprobante" element, i.e. the voucher XML
                        // carried as text; if no such element exists, indexing yields null and the
                        // InnerText access throws, which reaches the catch blocks.
                        var inner = xDoc1.GetElementsByTagName("comprobante")[0].InnerText;

                        //Create XML
                        var xDoc = new XmlDocument();
                        var xmlDeclaration = xDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                        var element = xDoc.DocumentElement;
                        xDoc.InsertBefore(xmlDeclaration, element);
                        // LoadXml replaces the whole document, so xDoc ends up holding only what
                        // inner parses to.
                        xDoc.LoadXml(inner);

                        var xDocAutorizacion = new XmlDocument();
                        xDocAutorizacion.LoadXml(autorizacion.Xml.OuterXml);
                        var xmlDeclarationAutorizacion = xDocAutorizacion.CreateXmlDeclaration("1.0", "UTF-8", null);
                        var elementAutorizacion = xDocAutorizacion.DocumentElement;
                        xDocAutorizacion.InsertBefore(xmlDeclarationAutorizacion, elementAutorizacion);

                        var elemNode = xDocAutorizacion.SelectSingleNode("//comprobante");
                        var cdata = xDocAutorizacion.CreateCDataSection(xDoc.OuterXml);
                        // Assigning the CDATA markup as InnerText stores it escaped; re-reading
                        // that text into InnerXml turns it into a real CDATA section inside
                        // comprobante.
                        elemNode.InnerText = cdata.OuterXml;
                        elemNode.InnerXml = elemNode.InnerText;

                        // Save overwrites any existing file with this name in folderAutorizados.
                        xDocAutorizacion.Save(nombre_aut);

                        //Borro xml firmado
                        File.Delete(nombreXml);
                        File.Delete(nombreFullXML);

                        var respuestaAutorizacion = new Respuesta
                        {
                            Estado = autorizacion.Comprobantes[0].Estado,
                            Mensaje = ""
                        };

                        return respuestaAutorizacion;
                    default:                    
                        return new Respuesta();
                }             
            }
            catch (IOException exIo)
            {
                // Both handlers rethrow, so any failure reaches the caller instead of producing a
                // Respuesta.
                throw exIo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Signs nombreXml as enveloped XAdES-BES, saves it under C:\SRI\temp, then copies it to
        /// rutaFirmados under the same base name.
        /// </summary>
        public void InsertarFirma(string nombreXml, string rutaFirmados)
        {
            try
            {
                //Crear folder temporal
                var electronicDocumentTempBasePath = @"C:\SRI\temp";
                if (!Directory.Exists(electronicDocumentTempBasePath))
                    Directory.CreateDirectory(electronicDocumentTempBasePath);

                var name = Path.GetFileNameWithoutExtension(nombreXml);

                // The first setting is used as the certificate file path and the second as both
                // the keystore and key password.
                var nameCertificate = System.Configuration.ConfigurationManager.AppSettings["COLON"];
                var passCertificate = System.Configuration.ConfigurationManager.AppSettings["ClaveCOLON"];
                
                var cert = LoadCertificate(nameCertificate, passCertificate, out PrivateKey privateKey, out Provider provider);
                // A null certificate ends the call silently, without writing any signed file.
                if (cert == null)
                    return;

                // These are static fields on TrustFactory, so they are reset to fresh instances
                // for the whole process on each call before signing.
                TrustFactory.instance = TrustFactory.newInstance();
                TrustFactory.truster = PropsTruster.getInstance();

                var dataToSign = new DataToSign();
                dataToSign.setXadesFormat(EnumFormatoFirma.XAdES_BES);
                dataToSign.setEsquema(XAdESSchemas.XAdES_132);
                dataToSign.setXMLEncoding("UTF-8");
                dataToSign.setEnveloped(true);
                // The signed object is identified by the string "comprobante" and declared as
                // text/xml.
                dataToSign.addObject(new ObjectToSign(new InternObjectToSign("comprobante"), "contenido comprobante", null, "text/xml", null));
                dataToSign.setDocument(LoadXml(nombreXml));

                var firma = new FirmaXML();             
                // signFile returns an array whose first element is the signed DOM Document, cast
                // below before saving.
                var signedDoc = firma.signFile(cert, dataToSign, privateKey, provider);

                // Se guarda el fichero.
                var firmado = Path.Combine(electronicDocumentTempBasePath, name + ".xml");
                // The boolean argument is passed through to the library's save routine. The stream
                // is closed before the file is copied.
                var salida = new FileOutputStream(firmado);
                UtilidadTratarNodo.saveDocumentToOutputStream((Document)signedDoc[0], salida, true);
                salida.close();

                var archivoFirmado = Path.Combine(rutaFirmados, name + ".xml");
                if (File.Exists(archivoFirmado))
                    File.Delete(archivoFirmado);

                // The existing file was deleted just above, and the overwrite flag also covers it
                // being recreated in between.
                File.Copy(firmado, archivoFirmado, true);
            }
            catch (IOException exIo)
            {
                throw exIo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Loads the PKCS#12 store at path and returns its first signing certificate, with its
        /// private key and provider, through the out parameters. If the store lists no signing
        /// certificate, get(0) throws.
        /// </summary>
        private X509Certificate LoadCertificate(string path, string password, out PrivateKey privateKey, out Provider provider)
        {
            var ks = KeyStore.getInstance("PKCS12");
            var entrada = new BufferedInputStream(new FileInputStream(path));
            ks.load(entrada, password.ToCharArray());
            entrada.close();
            IPKStoreManager storeManager = new KSStore(ks, new PassStoreKS(password));
            List certificates = storeManager.getSignCertificates();
            var certificate = (X509Certificate)certificates.get(0);
            privateKey = storeManager.getPrivateKey(certificate);
            provider = storeManager.getProvider(certificate);
            return certificate;
        }
        private static Document LoadXml(string path)
        {
            var factory = DocumentBuilderFactory.newInstance();
            // Namespace awareness is enabled before parsing, so the DOM passed to the signer keeps
            // element namespaces.
            factory.setNamespaceAware(true);

            var document = factory.newDocumentBuilder().parse(new BufferedInputStream(new FileInputStream(path)));
            return document;
        }

        /// <summary>
        /// Carries the outcome back to the caller: the service state and, for errors or rejections,
        /// the joined messages.
        /// </summary>
        public class Respuesta
        {
            public string Estado { get; set; }
            public string Mensaje { get; set; }
        }
    }
}
