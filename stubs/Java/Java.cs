// Stand-in for the few Java class-library types (IKVM's OpenJDK assemblies, not served) that the
// signing code calls, implemented over .NET: streams over System.IO, the PKCS#12 key store over
// X509Certificate2, the DOM and its parser over System.Xml.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

[assembly: InternalsVisibleTo("MITyC")]

namespace java.io
{
    public abstract class InputStream
    {
        internal Stream Flujo;

        public void close() => Flujo.Dispose();
    }

    public class FileInputStream : InputStream
    {
        public FileInputStream(string name) { Flujo = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
    }

    public class BufferedInputStream : InputStream
    {
        public BufferedInputStream(InputStream input) { Flujo = new BufferedStream(input.Flujo); }
    }

    public class ByteArrayInputStream : InputStream
    {
        public ByteArrayInputStream(byte[] buf) { Flujo = new MemoryStream(buf, false); }
    }

    public abstract class OutputStream
    {
        internal Stream Flujo;

        public void close() => Flujo.Dispose();
    }

    /// <summary>As in Java, writes go straight to the file: nothing waits in a buffer for a close.</summary>
    public class FileOutputStream : OutputStream
    {
        public FileOutputStream(string name) { Flujo = new FileStream(name, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 1); }
    }
}

namespace java.net
{
    public class URI
    {
    }
}

namespace java.util
{
    public class List
    {
        private readonly List<object> elementos;

        internal List(IEnumerable<object> elementos) { this.elementos = elementos.ToList(); }

        /// <summary>Throws when the index is out of range, as Java's IndexOutOfBoundsException.</summary>
        public object get(int index) => elementos[index];
    }
}

namespace java.security
{
    public class Provider
    {
        internal Provider() { }
    }

    public class PrivateKey
    {
        internal AsymmetricAlgorithm Clave;
    }

    /// <summary>A PKCS#12 key store: load checks the file against the store password.</summary>
    public class KeyStore
    {
        internal byte[] Datos;
        internal X509Certificate2Collection Certificados;

        private KeyStore() { }

        /// <summary>Every store is read as PKCS#12, the only type the callers ask for.</summary>
        public static KeyStore getInstance(string type) => new KeyStore();

        public void load(java.io.InputStream stream, char[] password)
        {
            var memoria = new MemoryStream();
            stream.Flujo.CopyTo(memoria);
            Datos = memoria.ToArray();
            Certificados = Importar(new string(password));
        }

        /// <summary>Opens the stored PKCS#12 with a password; a wrong one throws.</summary>
        internal X509Certificate2Collection Importar(string password)
        {
            var certificados = new X509Certificate2Collection();
            certificados.Import(Datos, password, X509KeyStorageFlags.Exportable);
            return certificados;
        }
    }
}

namespace java.security.cert
{
    public class X509Certificate
    {
        internal X509Certificate2 Certificado;
    }
}

namespace org.w3c.dom
{
    public class Document
    {
        internal XmlDocument Xml;
    }
}

namespace javax.xml.parsers
{
    public class DocumentBuilderFactory
    {
        private readonly Dictionary<string, bool> caracteristicas = new Dictionary<string, bool>();

        public static DocumentBuilderFactory newInstance() => new DocumentBuilderFactory();

        /// <summary>System.Xml always resolves namespaces, so this only records the request.</summary>
        public void setNamespaceAware(bool awareness) { }

        public void setFeature(string name, bool value) { caracteristicas[name] = value; }

        public DocumentBuilder newDocumentBuilder()
        {
            caracteristicas.TryGetValue("http://apache.org/xml/features/disallow-doctype-decl", out var sinDoctype);
            return new DocumentBuilder(sinDoctype);
        }
    }

    public class DocumentBuilder
    {
        private readonly bool sinDoctype;

        internal DocumentBuilder(bool sinDoctype) { this.sinDoctype = sinDoctype; }

        /// <summary>Parses and closes the stream; with disallow-doctype-decl a DOCTYPE is an error.</summary>
        public org.w3c.dom.Document parse(java.io.InputStream input)
        {
            var ajustes = new XmlReaderSettings { DtdProcessing = sinDoctype ? DtdProcessing.Prohibit : DtdProcessing.Parse, XmlResolver = null, CloseInput = true };
            var xml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var lector = XmlReader.Create(input.Flujo, ajustes))
                xml.Load(lector);
            return new org.w3c.dom.Document { Xml = xml };
        }
    }
}

namespace com.sun.org.apache.xerces.@internal.jaxp
{
    public class SAXParserFactoryImpl
    {
    }
}
