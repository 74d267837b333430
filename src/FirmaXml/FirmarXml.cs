/*
 * Signs an XML file with an enveloped XAdES-BES signature, using a PKCS#12 certificate and
 * password taken from the first SOL_DOCE_FIRMA row and a Java signing library called from .NET.
 * InsertarFirma loads the certificate, parses the file from a per-company "generated" folder,
 * writes the signed DOM to a "temporary" folder, then copies it to a "signed" folder and deletes
 * the source. Both LoadCertificate overloads open the key store and hand back the first signing
 * certificate with its private key and provider. The database context is created once per instance
 * and used by each call.
 */
using System;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Xml.Xsl;
using System.Security.Cryptography.X509Certificates;
using ModeloDeDatos;
namespace EFact.FirmaXml
{
    public class FirmarXml
    {
        /// <summary>
        /// The connection name is the concatenation of two global values.
        /// </summary>
        public scEntities _context = new ModeloDeDatos.scEntities(Utilidad.VariablesGlobales.BaseEntities + Utilidad.VariablesGlobales.ModoConexion);
        public void InsertarFirma(string nombreXml, string empresa)
        {
            try
            {
                // First() throws if the table is empty, and the same row is used whatever empresa
                // is passed.
                SOL_DOCE_FIRMA FirmaElectronica = _context.SOL_DOCE_FIRMA.First();
                #region Se carga el certificado digital

                java.security.PrivateKey key;
                java.security.Provider provider;
                // The overload that runs depends on the declared type of token: a string is read
                // as a file path, a byte array as the store's contents.
                var objCert = LoadCertificate(FirmaElectronica.token, FirmaElectronica.password, out key, out provider);

                // With no certificate the method ends before any folder or file is touched.
                if (objCert == null) return;
                #endregion

                // These static trust settings are global to the process and are set before each
                // signing.
                es.mityc.javasign.trust.TrustFactory.instance = es.mityc.javasign.trust.TrustFactory.newInstance();
                es.mityc.javasign.trust.TrustFactory.truster = es.mityc.javasign.trust.PropsTruster.getInstance();
                // Each path is the setting followed by the company and a backslash, e.g. "C:\Gen\"
                // + "E01" gives "C:\Gen\E01\", so the setting must already end with a separator.
                var RutaGenerados = System.Configuration.ConfigurationManager.AppSettings["RutaGenerados"] + empresa + @"\";
                var RutaTemporal = System.Configuration.ConfigurationManager.AppSettings["RutaTemporal"] + empresa + @"\";
                var RutaFirmados = System.Configuration.ConfigurationManager.AppSettings["RutaFirmados"] + empresa + @"\";

                var objXadesSignedFile = new es.mityc.firmaJava.libreria.xades.DataToSign();
                objXadesSignedFile.setXadesFormat(es.mityc.firmaJava.libreria.xades.EnumFormatoFirma.XAdES_BES);
                objXadesSignedFile.setEsquema(es.mityc.firmaJava.libreria.xades.XAdESSchemas.XAdES_132);
                objXadesSignedFile.setXMLEncoding("UTF-8");
                objXadesSignedFile.setEnveloped(true);
                // Only the node referenced as "comprobante" is signed, and the signature is placed
                // inside the document.
                objXadesSignedFile.addObject(new es.mityc.javasign.xml.refs.ObjectToSign(new es.mityc.javasign.xml.refs.InternObjectToSign("comprobante"), "contenido comprobante", null, "text/xml", null));

                // If this creates the generated folder, the input file cannot be there yet and
                // LoadXML throws.
                if (!Directory.Exists(RutaGenerados)) Directory.CreateDirectory(RutaGenerados);
                if (!Directory.Exists(RutaTemporal)) Directory.CreateDirectory(RutaTemporal);
                if (!Directory.Exists(RutaFirmados)) Directory.CreateDirectory(RutaFirmados);

                #region Se firma el archivo XML

                objXadesSignedFile.setDocument(LoadXML(RutaGenerados + nombreXml));
                var objXadesSigned = new es.mityc.firmaJava.libreria.xades.FirmaXML();
                var resultObj = objXadesSigned.signFile(objCert, objXadesSignedFile, key, provider);
                // The first element of the returned array is the signed document.
                var output = (org.w3c.dom.Document)resultObj[0];

                java.io.OutputStream fs = new java.io.FileOutputStream(RutaTemporal + nombreXml);

                es.mityc.firmaJava.libreria.utilidades.UtilidadTratarNodo.saveDocumentToOutputStream(output, fs, true);
                fs.close();

                #endregion

                // Overwrites any earlier signed copy; the temporary file is kept and the source is
                // deleted only after the copy succeeds.
                File.Copy(RutaTemporal + nombreXml, RutaFirmados + nombreXml, true);
                File.Delete(RutaGenerados + nombreXml);
            }
            catch (IOException ioEx)
            {
                // Exceptions are passed on to the caller; none are handled here.
                throw ioEx;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Uses the same password to open the store and its keys; get(0) throws if the store has no
        /// signing certificate.
        /// </summary>
        private java.security.cert.X509Certificate LoadCertificate(string path, string password, out java.security.PrivateKey privateKey, out java.security.Provider provider)
        {
            java.security.KeyStore ks = java.security.KeyStore.getInstance("PKCS12");
            var entrada = new java.io.BufferedInputStream(new java.io.FileInputStream(path));
            ks.load(entrada, password.ToCharArray());
            entrada.close();
            es.mityc.javasign.pkstore.IPKStoreManager storeManager = new es.mityc.javasign.pkstore.keystore.KSStore(ks, new PassStoreKS(password));
            var certs = storeManager.getSignCertificates();

            java.security.cert.X509Certificate certificate = (java.security.cert.X509Certificate)certs.get(0);
            privateKey = storeManager.getPrivateKey(certificate);
            provider = storeManager.getProvider(certificate);
            return certificate;
        }

        /// <summary>
        /// Same steps as the path overload, but the store is read from bytes in memory.
        /// </summary>
        private static java.security.cert.X509Certificate LoadCertificate(byte[] array, string password, out java.security.PrivateKey privateKey, out java.security.Provider provider)
        {
            provider = null;
            privateKey = null;

            java.security.KeyStore ks = java.security.KeyStore.getInstance("PKCS12");

            java.io.InputStream is1 = new java.io.ByteArrayInputStream(array);

            ks.load(is1, password.ToCharArray());
            es.mityc.javasign.pkstore.IPKStoreManager storeManager = new es.mityc.javasign.pkstore.keystore.KSStore(ks, new PassStoreKS(password));

            var certs = storeManager.getSignCertificates();

            java.security.cert.X509Certificate certificate = (java.security.cert.X509Certificate)certs.get(0);
            privateKey = storeManager.getPrivateKey(certificate);
            provider = storeManager.getProvider(certificate);

            return certificate;
        }
        private static org.w3c.dom.Document LoadXML(string path)
        {
            var fAbc = new com.sun.org.apache.xerces.@internal.jaxp.SAXParserFactoryImpl();

            var f = javax.xml.parsers.DocumentBuilderFactory.newInstance();
            f.setNamespaceAware(true);
            // Any document containing a DOCTYPE declaration makes parse throw.
            f.setFeature("http://apache.org/xml/features/disallow-doctype-decl", true);
            var docb = f.newDocumentBuilder();
            var doc = docb.parse(new java.io.BufferedInputStream(new java.io.FileInputStream(path)));
            return doc;
        }
    }
}
