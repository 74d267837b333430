/*
 * Calls EnvioCorreos directly. Its constructor reads the mail row for a kind and key, and
 * EjecutaTexto and EjecutaSpDataSet run SQL and stored procedures, answering null on failure. The
 * CreacionRide methods return a PDF path, or an empty string when no data is found.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using Xunit;

namespace EFact.Tests
{
    [Collection("Entorno")]
    public class RideTests
    {
        /// <summary>
        /// Pairs alternating name and value arguments; an odd count throws at nombresYValores[i +
        /// 1].
        /// </summary>
        private static List<EnvioCorreos.Parametro> Parametros(params string[] nombresYValores)
        {
            var parametros = new List<EnvioCorreos.Parametro>();
            for (var i = 0; i < nombresYValores.Length; i += 2)
                parametros.Add(new EnvioCorreos.Parametro { Nombre = nombresYValores[i], Valor = nombresYValores[i + 1] });
            return parametros;
        }

        [Fact]
        public void EnvioCorreos_lee_la_configuracion_y_consulta_la_base()
        {
            var envio = new EnvioCorreos("F", 1);
            Assert.Equal("127.0.0.1", envio.Host);
            Assert.Equal(51025, envio.Puerto);
            Assert.Equal("facturacion@empresa.ec", envio.Usuario);
            Assert.Equal("secreto", envio.Password);
            // Entorno seeds only key 1, so key 7 finds no row and Host stays null.
            Assert.Null(new EnvioCorreos("F", 7).Host);

            var d = Entorno.NuevoDocumento("FP");
            var polizas = envio.EjecutaTexto("SELECT ramo,poliza, anexo, sucursal FROM SOL_SEGURO_POLIZAS WHERE numero_documento_comercial = '" + d.Numero + "'");
            // The póliza row stores the document id as poliza.
            Assert.Equal(d.Id, Convert.ToInt64(polizas.Rows.Cast<DataRow>().Single()["poliza"]));
            // Invalid SQL comes back as null instead of throwing.
            Assert.Null(envio.EjecutaTexto("SELECT FROM"));

            var f = Entorno.NuevoDocumento("F");
            var ride = envio.EjecutaSpDataSet("sprRideXml_Factura", Parametros("@CIA", "POR", "@SUC", "1", "@NumeroFactura", f.Numero));
            // The header, the two detail lines, a tax row with the seeded iva of 12 and the full
            // Correo string are checked.
            Assert.Equal(5, ride.Tables.Count);
            Assert.Equal(f.Cliente, ride.Tables[0].Rows.Cast<DataRow>().Single()["razonSocialComprador"]);
            Assert.Equal(2, ride.Tables[1].Rows.Count);
            Assert.Equal(12.0, Convert.ToDouble(ride.Tables[2].Rows.Cast<DataRow>().Single()["valor"]));
            Assert.Equal(f.Correo, ride.Tables[3].Rows.Cast<DataRow>().Single()["Correo"]);
            Assert.Null(envio.EjecutaSpDataSet("sprNoExiste", Parametros()));

            // Without addresses nothing is sent, so the missing PDF is never opened.
            envio.EnviarCorreos(f.Numero, "Factura", f.Clave, "no-existe.pdf", DateTime.Today);
        }

        [Fact]
        public void Ride_de_retencion_sin_dividendos_y_documentos_sin_datos()
        {
            var envio = new EnvioCorreos("R", 1);
            var d = Entorno.NuevoDocumento("R", documento: "120025", codigo: "20");
            // With codigo 20 the retention RIDE has no DIVIDENDOS section.
            var ride = Entorno.TextoPdf(envio.CreacionRideRetencion(d.Numero, d.Clave));
            Assert.Contains("RETENCIÓN EN LA FUENTE", ride);
            Assert.DoesNotContain("DIVIDENDOS", ride);
            Assert.Contains("valorRetenido: 40.00", ride);

            // An unknown number, and below a null key, both give an empty string rather than a
            // path.
            Assert.Equal("", new EnvioCorreos("F", 1).CreacionRideFacturaPoliza("999-999-999999999", d.Clave));
            Assert.Equal("", new EnvioCorreos("F", null).CreacionRideFactura(d.Numero, d.Clave));
            Assert.Equal("", new EnvioCorreos("N", null).CreacionRideNotaCredito(d.Numero, d.Clave));
        }
    }
}
