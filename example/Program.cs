// Example: one factura signed with the certificate stored in the database, sent to the SRI's
// reception and then authorized (RIDE and mail), against the stand-ins run.sh starts.
// Usage: mono Example.exe CERTIFICATE.p12 PASSWORD
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using EFact.EnvioWS;
using EFact.FirmaXml;

internal static class Program
{
    /// <summary>
    /// All the rows the library reads are inserted before the first library call, because the calls
    /// below pass only the company code POR, sucursal 1, the numero and the clave.
    /// </summary>
    private static void Main(string[] args)
    {
        const string numero = "001-001-000000123";
        // Builds a 49-digit clave: today as ddMMyyyy (8), 01 (2), the RUC inserted below (13), 1,
        // 001001 (6, the numero's 001-001), the secuencial 000000123 (9), 12345678 (8), 1 and 7.
        // Only the date part varies, so runs on different days give different claves and file
        // names.
        var clave = DateTime.Today.ToString("ddMMyyyy") + "01" + "1790012345001" + "1" + "001001" + "000000123" + "12345678" + "1" + "7";
        // The mail goes through STARTTLS to the local aiosmtpd, whose certificate is the example's own.
        var servidor = new X509Certificate2(args[0], args[1]);
        // The callback is process-wide, so it also governs the HTTPS requests WebClient makes to
        // the SRI endpoints: any server whose certificate hash differs from the .p12's is
        // rejected.
        ServicePointManager.ServerCertificateValidationCallback = (o, certificado, cadena, errores) => certificado.GetCertHashString() == servidor.GetCertHashString();
        Sql("INSERT INTO SOL_SEGURI_EMPSUC (cia, suc, razon_social, ruc, direccion) VALUES ('POR', 1, @p0, '1790012345001', @p1)",
            "Aseguradora del Pichincha S.A.", "Av. Amazonas N34 y Naciones Unidas, Quito");
        Sql("INSERT INTO SOL_SEGURI_CONFIG_CORREO VALUES (1, 'F', 52025, '127.0.0.1', @p0, @p1)", "facturacion@empresa.ec", "secreto");
        Sql("INSERT INTO SOL_DOCELECTRONICOS_PARAMETROS VALUES (9, 'SI')");
        // The same .p12 bytes and password become row 1 of SOL_DOCE_FIRMA, so one file is both the
        // signing certificate and the mail server's certificate accepted above.
        Sql("INSERT INTO SOL_DOCE_FIRMA VALUES (1, @p0, @p1)", File.ReadAllBytes(args[0]), args[1]);
        Sql("INSERT INTO SOL_DOCE_DOCUMENTOS (id, tipo, cia, sucursal, numero, fecha_emision, cliente, identificacion, correo, subtotal, iva, total) " +
            "VALUES (1, 'F', 'POR', 1, @p0, @p1, @p2, '0912345678', @p3, 100, 12, 112)", numero, DateTime.Today, "María Pérez", "maria.perez@correo.ec");
        Sql("INSERT INTO SOL_DOCE_DETALLE VALUES (1, 1, 'SEG-01', @p0, 1, 100, 0, 12, 100)", "Póliza de vida anual");

        // The path is RutaGenerados plus the company folder; InsertarFirma is given only the file
        // name and POR, which match what is written here.
        var generados = ConfigurationManager.AppSettings["RutaGenerados"] + "POR\\";
        Directory.CreateDirectory(generados);
        File.WriteAllText(generados + clave + ".xml",
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<factura id=\"comprobante\" version=\"1.1.0\"><infoTributaria><ambiente>1</ambiente>" +
            "<ruc>1790012345001</ruc><claveAcceso>" + clave + "</claveAcceso><secuencial>000000123</secuencial></infoTributaria>" +
            "<infoFactura><razonSocialComprador>María Pérez</razonSocialComprador><importeTotal>112.00</importeTotal></infoFactura></factura>");

        new FirmarXml().InsertarFirma(clave + ".xml", "POR");
        Console.WriteLine("Firmado:      " + ConfigurationManager.AppSettings["RutaFirmados"] + "POR\\" + clave + ".xml");
        var envio = new EnviarWS();
        // mensajes is read after each call, so each line shows what that call left in it.
        Console.WriteLine("Recepción:    " + envio.RecepcionComprobantesFactura("POR", 1, numero, clave, 1) + " " + envio.mensajes);
        Console.WriteLine("Autorización: " + envio.RecepcionAutorizacionFactura(1, numero, clave, 1) + " " + envio.mensajes);
        Console.WriteLine("RIDE:         " + @"C:\SRI\Firmados\\" + clave + ".pdf");
    }

    /// <summary>
    /// Each statement opens and closes its own connection to the scEntities connection string, so
    /// the inserts are not in one transaction and the rows already written stay if a later one
    /// fails.
    /// </summary>
    private static void Sql(string sql, params object[] valores)
    {
        using (var conexion = new SqlConnection(ConfigurationManager.ConnectionStrings["scEntities"].ConnectionString))
        using (var comando = new SqlCommand(sql, conexion))
        {
            conexion.Open();
            // Values become @p0, @p1 and so on by position, so a statement's placeholders must be
            // numbered in the order its values are passed; AddWithValue takes the SQL type from
            // each value, a byte[] as binary and a DateTime as a date.
            for (var i = 0; i < valores.Length; i++) comando.Parameters.AddWithValue("@p" + i, valores[i]);
            comando.ExecuteNonQuery();
        }
    }
}
