// Stand-in for DevExpress XtraReports (the report engine, a renderer that is not served): only the
// members the project calls. CreateDocument lays out the visible labels, the subreports and the rows
// of the report's data tables as lines of text; ExportToPdf writes those lines as a plain text PDF.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DevExpress.XtraPrinting;

namespace DevExpress.XtraReports.UI
{
    public abstract class XRControl
    {
        public bool Visible { get; set; } = true;

        internal abstract void Dibujar(XtraReport reporte, List<string> lineas);
    }

    public class XRLabel : XRControl
    {
        public string Text { get; set; }

        internal override void Dibujar(XtraReport reporte, List<string> lineas) => lineas.Add(Text ?? "");
    }

    public class XRPanel : XRControl
    {
        public List<XRControl> Controls { get; } = new List<XRControl>();

        internal override void Dibujar(XtraReport reporte, List<string> lineas) => Controls.ForEach(c => { if (c.Visible) c.Dibujar(reporte, lineas); });
    }

    public class XRSubreport : XRControl
    {
        public XtraReport ReportSource { get; set; }

        internal override void Dibujar(XtraReport reporte, List<string> lineas)
        {
            if (ReportSource == null) return;
            ReportSource.CreateDocument();
            lineas.AddRange(ReportSource.Lineas);
        }
    }

    /// <summary>Prints every row of the table DataMember of the report's DataSet.</summary>
    public class DetailReportBand : XRControl
    {
        public string DataMember { get; set; }

        internal override void Dibujar(XtraReport reporte, List<string> lineas)
        {
            // This stub prints every column except byte[] ones as name: value, wrapped near 100
            // characters; a DevExpress DetailReportBand prints only the controls laid out in its
            // bands.
            var tabla = (reporte.DataSource as DataSet)?.Tables[DataMember];
            if (tabla == null) return;
            foreach (DataRow fila in tabla.Rows)
            {
                var linea = "";
                foreach (var campo in tabla.Columns.Cast<DataColumn>().Where(c => c.DataType != typeof(byte[])).Select(c => c.ColumnName + ": " + Formato(fila[c])))
                {
                    if (linea.Length > 0 && linea.Length + campo.Length > 100)
                    {
                        lineas.Add(linea);
                        linea = "";
                    }
                    linea += (linea.Length > 0 ? "   " : "") + campo;
                }
                lineas.Add(linea);
            }
        }

        private static string Formato(object valor)
        {
            if (valor is DateTime fecha) return fecha.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            if (valor is decimal || valor is double) return Convert.ToDecimal(valor).ToString("0.00", CultureInfo.InvariantCulture);
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }
    }

    public class XtraReport : XRPanel
    {
        public object DataSource { get; set; }
        public ExportOptions ExportOptions { get; } = new ExportOptions();
        internal List<string> Lineas { get; private set; }

        public void CreateDocument()
        {
            Lineas = new List<string>();
            Dibujar(this, Lineas);
        }

        /// <summary>
        /// The options argument is ignored in this stub, and the PDF holds only text lines;
        /// DevExpress applies the PdfExportOptions and renders the report's layout.
        /// </summary>
        public void ExportToPdf(string path, PdfExportOptions options)
        {
            if (Lineas == null) CreateDocument();
            Pdf.Escribir(path, Lineas);
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public enum PdfJpegImageQuality { Lowest, Low, Medium, High, Highest }

    public enum PdfACompatibility { None, PdfA1b, PdfA2b, PdfA3b }

    public class ExportOptions
    {
        public PdfExportOptions Pdf { get; } = new PdfExportOptions();
    }

    public class PdfExportOptions
    {
        public bool ConvertImagesToJpeg { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
        public PdfACompatibility PdfACompatibility { get; set; }
    }
}
