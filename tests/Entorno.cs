/*
 * Builds the shared environment once. The constructor makes a temporary folder and makes it the
 * current directory. It then creates a self-signed certificate and a password-protected PKCS#12
 * copy with openssl, starts the SQL Server, SRI and SMTP servers, and seeds the rows every
 * document needs. The static helpers create document rows through Sql, sign their XML through
 * FirmarXml and inspect the results (signatures, PDF text, stored mail). Relative paths used by
 * the tests therefore resolve inside Carpeta.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using Xunit;

namespace EFact.Tests
{
    /// <summary>
    /// The stand-ins the tests run against (SQL Server on 51433, SRI on 51480 with production left
    /// unreachable, aiosmtpd with STARTTLS and a login on 51025), a working folder, a test
    /// certificate and the shared rows.
    /// </summary>
    public sealed class Entorno : IDisposable
    {
        public const string Clave = "clave-colon";
        public readonly string Carpeta = Path.Combine(Path.GetTempPath(), "efact-" + Guid.NewGuid().ToString("N"));
        private readonly Process smtp;
        /// <summary>
        /// Last id handed out, incremented atomically from 1, so ids, numbers, client names and
        /// addresses never repeat within the process.
        /// </summary>
        private static int siguiente;

        public Entorno()
        {
            var binarios = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Carpeta);
            // Must come before openssl runs: the pem and p12 files, the mail folder and every
            // relative path in the tests land in Carpeta.
            Directory.SetCurrentDirectory(Carpeta);
            Correr("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout clave.pem -out cert.pem -subj /CN=Firmante -days 30");
            Correr("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in cert.pem -inkey clave.pem -out certificado.p12 -passout pass:" + Clave);
            new SqlServer.ServidorTds(51433, "efact.db", Path.Combine(binarios, "ModeloDeDatos", "scEntities.sql")).Iniciar();
            new Sri.ServidorSri(51480).Iniciar();
            // Passes the port, the TLS certificate and key, the login user and password (the same
            // as the mail rows below) and the folder name that Correos later reads as correo/new.
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "'" + Path.Combine(binarios, "smtp.py") + "' 51025 cert.pem clave.pem facturacion@empresa.ec secreto correo") { UseShellExecute = false });
            // Waits at most 100 × 100 ms = 10 s for the port; if it never opens, setup still
            // continues and only the mail checks fail later.
            for (var i = 0; i < 100 && !Abierto(51025); i++) Thread.Sleep(100);
            // aiosmtpd asks for STARTTLS with the test certificate, which only these tests trust, then the login.
            var servidor = new X509Certificate2("cert.pem");
            // This callback applies to the whole process: a peer certificate is accepted only when
            // its hash equals the test certificate's, whatever chain errors were reported.
            ServicePointManager.ServerCertificateValidationCallback = (o, certificado, cadena, errores) => certificado.GetCertHashString() == servidor.GetCertHashString();
            Sql("INSERT INTO SOL_SEGURI_EMPSUC (cia, suc, razon_social, ruc, direccion) VALUES ('POR', 1, @p0, '1790012345001', 'Av. Amazonas N34')", "Aseguradora del Pichincha S.A.");
            // One mail row per kind F, N and R, all under key 1; RideTests relies on key 7 having
            // no row.
            foreach (var tipo in new[] { "F", "N", "R" })
                Sql("INSERT INTO SOL_SEGURI_CONFIG_CORREO VALUES (1, @p0, 51025, '127.0.0.1', 'facturacion@empresa.ec', 'secreto')", tipo);
            Sql("INSERT INTO SOL_DOCE_FIRMA VALUES (1, @p0, @p1)", File.ReadAllBytes("certificado.p12"), Clave);
            // Parameter 9 is SI; Sin_el_parametro_SI_autoriza_sin_enviar_correo sets it to NO to
            // check that no mail goes out, then restores it.
            Sql("INSERT INTO SOL_DOCELECTRONICOS_PARAMETROS VALUES (9, 'SI')");
        }

        public void Dispose()
        {
            if (!smtp.HasExited) smtp.Kill();
            Directory.Delete(Carpeta, true);
        }

        private static bool Abierto(int puerto)
        {
            try { using (new TcpClient("127.0.0.1", puerto)) return true; }
            catch (SocketException) { return false; }
        }

        private static void Correr(string programa, string argumentos)
        {
            using (var proceso = Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Reading stderr to the end before WaitForExit keeps openssl from blocking on a
                // full pipe; the text is discarded.
                proceso.StandardError.ReadToEnd();
                proceso.WaitForExit();
                Assert.Equal(0, proceso.ExitCode);
            }
        }

        /// <summary>Runs SQL with the values as @p0, @p1...; returns the first column of the first row.</summary>
        public static object Sql(string sql, params object[] valores)
        {
            using (var conexion = new SqlConnection(ConfigurationManager.ConnectionStrings["scEntities"].ConnectionString))
            using (var comando = new SqlCommand(sql, conexion))
            {
                conexion.Open();
                // Values bind by position, so valores[0] becomes @p0; a null goes in as DBNull, so
                // NuevoDocumento's default documento and codigo store SQL NULL.
                for (var i = 0; i < valores.Length; i++) comando.Parameters.AddWithValue("@p" + i, valores[i] ?? DBNull.Value);
                var valor = comando.ExecuteScalar();
                // ExecuteScalar gives null for no row and DBNull for a NULL value; both come back
                // as null.
                return valor is DBNull ? null : valor;
            }
        }

        /// <summary>A new document of the kind (F, FP, N, NP, R) with two lines, and its unsigned XML.</summary>
        public static Documento NuevoDocumento(string tipo, string ambiente = "1", string documento = null, string codigo = null)
        {
            var id = Interlocked.Increment(ref siguiente);
            // With id 7: Numero 001-001-000000007, three ;-separated Correo entries whose middle
            // one is not an address. Clave joins the date (8 digits), 01, the RUC (13), the
            // ambiente digit, 001001, the 9-digit id, a random 8-digit number and 10, giving 49
            // characters.
            var d = new Documento
            {
                Id = id, Tipo = tipo, Numero = "001-001-" + id.ToString("D9"), Cliente = "Cliente " + tipo + id,
                Correo = "cliente" + id + "@correo.ec;no es correo;copia" + id + "@correo.ec",
                Clave = DateTime.Now.ToString("ddMMyyyy") + "01" + "1790012345001" + ambiente + "001001" + id.ToString("D9") +
                        new Random().Next(10000000, 99999999) + "10"
            };
            // Subtotal 100 + iva 12 = 112 agrees with the detail lines (2 × 30 = 60, 1 × 40 = 40)
            // and with importeTotal.
            Sql("INSERT INTO SOL_DOCE_DOCUMENTOS (id, tipo, cia, sucursal, numero, fecha_emision, cliente, identificacion, correo, documento, codigo, " +
                "subtotal, iva, total) VALUES (@p0, @p1, 'POR', 1, @p2, @p3, @p4, '0912345678', @p5, @p6, @p7, 100, 12, 112)",
                id, tipo, d.Numero, DateTime.Today, d.Cliente, d.Correo, documento, codigo);
            Sql("INSERT INTO SOL_DOCE_DETALLE VALUES (@p0, 1, 'P01', 'Servicio de asesoría', 2, 30, 0, 12, 60); " +
                "INSERT INTO SOL_DOCE_DETALLE VALUES (@p0, 2, 'P02', 'Soporte técnico', 1, 40, 0, 12, 40)", id);
            if (tipo == "FP" || tipo == "NP")
                Sql("INSERT INTO SOL_SEGURO_POLIZAS VALUES (20, @p0, 'A', 1, @p1, @p2, @p3, 85.5, 3, 1.5, 0.43); " +
                    "INSERT INTO SOL_SEGURO_POLIZAS_CUOTAS VALUES (20, @p0, 'A', 1, @p4, 90.43)", id, d.Numero, d.Cliente, d.Correo, DateTime.Today);
            // The root is always factura and the key always carries 01, whatever the kind;
            // infoTributaria/ambiente is what ServidorSri compares with the queried environment.
            d.Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<factura id=\"comprobante\" version=\"1.1.0\">\n  <infoTributaria><ambiente>" + ambiente +
                    "</ambiente><tipoEmision>1</tipoEmision><ruc>1790012345001</ruc><claveAcceso>" + d.Clave + "</claveAcceso><secuencial>" + id.ToString("D9") +
                    "</secuencial></infoTributaria>\n  <infoFactura><razonSocialComprador>" + d.Cliente + "</razonSocialComprador><importeTotal>112.00</importeTotal></infoFactura>\n</factura>\n";
            return d;
        }

        /// <summary>Signing as a front end runs it: the generated file of company folder 01 is signed into RutaFirmados\01.</summary>
        public static string Firmar(Documento d)
        {
            Directory.CreateDirectory(ConfigurationManager.AppSettings["RutaGenerados"]);
            File.WriteAllText(ConfigurationManager.AppSettings["RutaGenerados"] + "01\\" + d.Clave + ".xml", d.Xml);
            new FirmaXml.FirmarXml().InsertarFirma(d.Clave + ".xml", "01");
            return ConfigurationManager.AppSettings["RutaFirmados"] + "01\\" + d.Clave + ".xml";
        }

        /// <summary>
        /// Unlike ServidorSri's check, this has no try/catch: without a ds:Signature element
        /// LoadXml gets null and throws rather than returning false.
        /// </summary>
        public static bool FirmaValida(XmlDocument documento)
        {
            var firma = new SignedXml(documento);
            firma.LoadXml((XmlElement)documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return firma.CheckSignature();
        }

        public static XmlDocument Cargar(string archivo)
        {
            // PreserveWhitespace must stay true, because dropping whitespace changes the canonical
            // bytes and a valid signature would then fail.
            var documento = new XmlDocument { PreserveWhitespace = true };
            using (var flujo = File.OpenRead(archivo))
                documento.Load(flujo);
            return documento;
        }

        /// <summary>The PDF's text, through pdftotext.</summary>
        public static string TextoPdf(string archivo)
        {
            using (var proceso = Process.Start(new ProcessStartInfo("pdftotext", "'" + archivo + "' -") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var texto = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                Assert.Equal(0, proceso.ExitCode);
                return texto;
            }
        }

        /// <summary>The raw messages aiosmtpd stored that were sent to the address.</summary>
        public string[] Correos(string direccion)
        {
            var carpeta = Path.Combine(Carpeta, "correo", "new");
            // Polls up to 50 × 100 ms = 5 s until a stored message contains the address, so a call
            // expecting no mail always waits the full 5 s.
            for (var i = 0; i < 50 && !(Directory.Exists(carpeta) && Directory.GetFiles(carpeta).Any(f => File.ReadAllText(f).Contains(direccion))); i++)
                Thread.Sleep(100);
            return Directory.Exists(carpeta) ? Directory.GetFiles(carpeta).Select(File.ReadAllText).Where(m => m.Contains(direccion)).ToArray() : new string[0];
        }
    }

    public class Documento
    {
        public long Id;
        public string Tipo, Numero, Cliente, Correo, Clave, Xml;

        public object Campo(string columna) => Entorno.Sql("SELECT " + columna + " FROM SOL_DOCE_DOCUMENTOS WHERE id = @p0", Id);
    }

    /// <summary>
    /// xUnit shares one Entorno among all classes marked [Collection("Entorno")] and runs their
    /// tests one at a time, which the shared current directory and rows need.
    /// </summary>
    [CollectionDefinition("Entorno")]
    public class ColeccionEntorno : ICollectionFixture<Entorno>
    {
    }
}
