// Stand-in for the MITyC XAdES signing library (not served): only the members the project calls.
// FirmaXML.signFile makes a real enveloped XAdES-BES signature (XAdES 1.3.2, RSA-SHA1) with
// System.Security.Cryptography.Xml over the stand-in Java types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using es.mityc.javasign.xml.refs;

namespace es.mityc.firmaJava.libreria.xades
{
    /// <summary>
    /// Builds an enveloped XAdES-BES signature from several parts. DataToSign collects the schema,
    /// the parsed document and the elements to sign. KSStore lists the certificates that carry a
    /// private key and reopens the PKCS#12 store for that key. FirmaXML.signFile signs with
    /// SignedXml and appends the Signature under the root element. UtilidadTratarNodo then writes
    /// the document out as UTF-8.
    /// </summary>
    public enum EnumFormatoFirma { XAdES_BES }

    public class XAdESSchemas
    {
        public static readonly XAdESSchemas XAdES_132 = new XAdESSchemas("http://uri.etsi.org/01903/v1.3.2#");
        internal readonly string Uri;

        private XAdESSchemas(string uri) { Uri = uri; }
    }

    /// <summary>What to sign. The signature made is always XAdES-BES, enveloped, saved as UTF-8: the
    /// only form the project asks for, so those three settings are taken as given.</summary>
    public class DataToSign
    {
        internal XAdESSchemas Esquema = XAdESSchemas.XAdES_132;
        internal readonly List<ObjectToSign> Objetos = new List<ObjectToSign>();
        internal org.w3c.dom.Document Documento;

        public void setXadesFormat(EnumFormatoFirma format) { }
        public void setEsquema(XAdESSchemas schema) { Esquema = schema; }
        public void setXMLEncoding(string encoding) { }
        public void setEnveloped(bool enveloped) { }
        public void addObject(ObjectToSign objectToSign) { Objetos.Add(objectToSign); }
        public void setDocument(org.w3c.dom.Document document) { Documento = document; }
    }

    public class FirmaXML
    {
        private const string Dsig = SignedXml.XmlDsigNamespaceUrl;

        /// <summary>
        /// Signs the document's objects in place with the signature enveloped as the last child of
        /// the root and returns { the signed Document }.
        /// </summary>
        public object[] signFile(java.security.cert.X509Certificate certificate, DataToSign dataToSign,
            java.security.PrivateKey privateKey, java.security.Provider provider)
        {
            var documento = dataToSign.Documento.Xml;
            var certificado = certificate.Certificado;
            var xades = dataToSign.Esquema.Uri;
            var id = "Signature" + new Random().Next(100000, 999999);
            var firma = new FirmaXades(documento) { SigningKey = privateKey.Clave };
            firma.Signature.Id = id;
            firma.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

            // The qualifying properties are built inside a Signature element shaped like the final
            // one, so their digest is taken in the same namespace context as when it is checked.
            var contenedor = documento.CreateElement("Signature", Dsig);
            contenedor.SetAttribute("xmlns", Dsig);
            foreach (var atributo in documento.DocumentElement.Attributes.Cast<XmlAttribute>().Where(a => a.Name.StartsWith("xmlns")))
                contenedor.SetAttribute(atributo.Name, atributo.Value);
            var objeto = Agregar(contenedor, null, "Object", Dsig);
            var cualificantes = Agregar(objeto, "xades", "QualifyingProperties", xades);
            cualificantes.SetAttribute("xmlns:xades", xades);
            cualificantes.SetAttribute("xmlns:ds", Dsig);
            cualificantes.SetAttribute("Target", "#" + id);
            var propiedades = Agregar(cualificantes, "xades", "SignedProperties", xades);
            propiedades.SetAttribute("Id", id + "-SignedProperties");
            var firmadas = Agregar(propiedades, "xades", "SignedSignatureProperties", xades);
            Agregar(firmadas, "xades", "SigningTime", xades).InnerText = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            var cert = Agregar(Agregar(firmadas, "xades", "SigningCertificate", xades), "xades", "Cert", xades);
            var resumen = Agregar(cert, "xades", "CertDigest", xades);
            Agregar(resumen, "ds", "DigestMethod", Dsig).SetAttribute("Algorithm", SignedXml.XmlDsigSHA1Url);
            using (var sha1 = SHA1.Create())
                Agregar(resumen, "ds", "DigestValue", Dsig).InnerText = Convert.ToBase64String(sha1.ComputeHash(certificado.RawData));
            var emisor = Agregar(cert, "xades", "IssuerSerial", xades);
            Agregar(emisor, "ds", "X509IssuerName", Dsig).InnerText = certificado.Issuer;
            Agregar(emisor, "ds", "X509SerialNumber", Dsig).InnerText =
                new System.Numerics.BigInteger(certificado.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString();
            var formatos = Agregar(propiedades, "xades", "SignedDataObjectProperties", xades);
            firma.Propiedades = propiedades;

            var numero = 0;
            foreach (var objetoAFirmar in dataToSign.Objetos)
            {
                var referencia = new Reference("#" + objetoAFirmar.Objeto.Id) { Id = "Reference-ID-" + (++numero), DigestMethod = SignedXml.XmlDsigSHA1Url };
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                firma.AddReference(referencia);
                var formato = Agregar(formatos, "xades", "DataObjectFormat", xades);
                formato.SetAttribute("ObjectReference", "#" + referencia.Id);
                Agregar(formato, "xades", "Description", xades).InnerText = objetoAFirmar.Descripcion ?? "";
                Agregar(formato, "xades", "MimeType", xades).InnerText = objetoAFirmar.TipoMime ?? "";
            }
            firma.AddReference(new Reference("#" + propiedades.GetAttribute("Id"))
            {
                Type = "http://uri.etsi.org/01903#SignedProperties",
                DigestMethod = SignedXml.XmlDsigSHA1Url
            });
            firma.AddObject(new DataObject { Data = objeto.ChildNodes });
            firma.KeyInfo = new KeyInfo();
            firma.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            firma.ComputeSignature();
            documento.DocumentElement.AppendChild(documento.ImportNode(firma.GetXml(), true));
            return new object[] { dataToSign.Documento };
        }

        private static XmlElement Agregar(XmlElement padre, string prefijo, string nombre, string ns)
        {
            var hijo = padre.OwnerDocument.CreateElement(prefijo, nombre, ns);
            padre.AppendChild(hijo);
            return hijo;
        }

        /// <summary>Finds the SignedProperties, which live in the signature's Object, by their Id.</summary>
        private class FirmaXades : SignedXml
        {
            internal XmlElement Propiedades;

            internal FirmaXades(XmlDocument documento) : base(documento) { }

            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                Propiedades != null && Propiedades.GetAttribute("Id") == idValue ? Propiedades : base.GetIdElement(document, idValue);
        }
    }
}

namespace es.mityc.firmaJava.libreria.xades.elementos.xades
{
    public class ObjectIdentifier
    {
    }
}

namespace es.mityc.firmaJava.libreria.utilidades
{
    public class UtilidadTratarNodo
    {
        /// <summary>Writes the document as UTF-8 without reformatting it, with the XML declaration
        /// when conDeclaracion is set; the stream stays open.</summary>
        public static void saveDocumentToOutputStream(org.w3c.dom.Document document, java.io.OutputStream output, bool conDeclaracion)
        {
            using (var escritor = XmlWriter.Create(output.Flujo, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = !conDeclaracion, CloseOutput = false }))
                document.Xml.Save(escritor);
            output.Flujo.Flush();
        }
    }
}

namespace es.mityc.javasign.xml.refs
{
    public abstract class AbstractObjectToSign
    {
    }

    /// <summary>An element of the same document, named by its id attribute.</summary>
    public class InternObjectToSign : AbstractObjectToSign
    {
        internal readonly string Id;

        public InternObjectToSign(string id) { Id = id; }
    }

    public class ObjectToSign
    {
        internal readonly InternObjectToSign Objeto;
        internal readonly string Descripcion, TipoMime;

        public ObjectToSign(AbstractObjectToSign objeto, string description,
            es.mityc.firmaJava.libreria.xades.elementos.xades.ObjectIdentifier objectIdentifier, string mimeType, java.net.URI encoding)
        {
            // Here, anything but an InternObjectToSign fails this cast, and the objectIdentifier
            // and encoding arguments are dropped, so the DataObjectFormat this stub writes has
            // only Description and MimeType; the library keeps both values and can write them into
            // that element.
            Objeto = (InternObjectToSign)objeto;
            Descripcion = description;
            TipoMime = mimeType;
        }
    }
}

namespace es.mityc.javasign.pkstore
{
    public interface IPassStoreKS
    {
        char[] getPassword(java.security.cert.X509Certificate certificate, string alias);
    }

    public interface IPKStoreManager
    {
        java.util.List getSignCertificates();
        java.security.PrivateKey getPrivateKey(java.security.cert.X509Certificate certificate);
        java.security.Provider getProvider(java.security.cert.X509Certificate certificate);
    }
}

namespace es.mityc.javasign.pkstore.keystore
{
    /// <summary>A store manager over a loaded PKCS#12 key store.</summary>
    public class KSStore : es.mityc.javasign.pkstore.IPKStoreManager
    {
        private readonly java.security.KeyStore almacen;
        private readonly es.mityc.javasign.pkstore.IPassStoreKS claves;

        public KSStore(java.security.KeyStore ks, es.mityc.javasign.pkstore.IPassStoreKS passStore)
        {
            almacen = ks;
            claves = passStore;
        }

        /// <summary>The certificates that have a private key, in the store's order.</summary>
        public java.util.List getSignCertificates() =>
            new java.util.List(almacen.Certificados.Cast<X509Certificate2>().Where(c => c.HasPrivateKey)
                .Select(c => (object)new java.security.cert.X509Certificate { Certificado = c }));

        /// <summary>Opens the store again with the password the pass store gives for this certificate.</summary>
        public java.security.PrivateKey getPrivateKey(java.security.cert.X509Certificate certificate)
        {
            var password = new string(claves.getPassword(certificate, certificate.Certificado.FriendlyName));
            var conClave = almacen.Importar(password).Cast<X509Certificate2>().First(c => c.Thumbprint == certificate.Certificado.Thumbprint);
            return new java.security.PrivateKey { Clave = conClave.PrivateKey };
        }

        public java.security.Provider getProvider(java.security.cert.X509Certificate certificate) => new java.security.Provider();
    }
}

namespace es.mityc.javasign.trust
{
    public abstract class TrustAbstract
    {
    }

    /// <summary>The library's process-wide trust setup; a XAdES-BES signature does not consult it.</summary>
    public class TrustFactory
    {
        public static TrustFactory instance;
        public static TrustAbstract truster;

        public static TrustFactory newInstance() => new TrustFactory();
    }

    public class PropsTruster : TrustAbstract
    {
        public static PropsTruster getInstance() => new PropsTruster();
    }
}
