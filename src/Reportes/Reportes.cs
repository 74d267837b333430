/*
 * DevExpress reports for the RIDE PDFs of facturas, notas de crédito and retenciones. Each
 * constructor adds a title label and then one band or subreport per section, and the order of
 * those calls is the order in which the sections print. Bands are bound by DataMember, so the
 * DataSet's table names must match these strings exactly. The póliza reports take their DataSet in
 * the constructor, while the others leave public fields (a title label, subreports, panels) for
 * the building code to fill or hide.
 */
using System.Data;
using DevExpress.XtraReports.UI;

namespace UserControls.Reportes.Rpt.EFact
{
    /// <summary>RIDE of a póliza's factura (dsPolizas).</summary>
    public class rptFactura : XtraReport
    {
        /// <summary>
        /// One band per table of the póliza DataSet, in this fixed order, from the company data
        /// down to the debt table.
        /// </summary>
        public rptFactura(DataSet dsPolizas)
        {
            DataSource = dsPolizas;
            Controls.Add(new XRLabel { Text = "FACTURA" });
            foreach (var tabla in new[] { "dtEmpresa", "FACTURA", "FacturaDetalle", "LETRAS_CUOTAS", "dtGarantes", "dtRiesgos", "dtDeuda" })
                Controls.Add(new DetailReportBand { DataMember = tabla });
        }
    }

    /// <summary>RIDE of a póliza's nota de crédito (dsPolizas).</summary>
    public class rptNotaCredito : XtraReport
    {
        public rptNotaCredito(DataSet dsPolizas)
        {
            DataSource = dsPolizas;
            Controls.Add(new XRLabel { Text = "NOTA DE CRÉDITO" });
            // Only the company, header and detail tables, with none of the cuotas, garantes,
            // riesgos or deuda sections of the factura.
            foreach (var tabla in new[] { "dtEmpresa", "FACTURA", "FacturaDetalle" })
                Controls.Add(new DetailReportBand { DataMember = tabla });
        }
    }

    /// <summary>RIDE of a factura: cabecera, the detail and additional subreports, and the taxes.</summary>
    public class rptFacturaOtros : XtraReport
    {
        /// <summary>
        /// Created with no text and no ReportSource, so the title and both subreports stay empty
        /// until the code that builds the report sets them.
        /// </summary>
        public XRLabel lblFactura = new XRLabel();
        public XRSubreport xrDetail = new XRSubreport();
        public XRSubreport xrAdicional = new XRSubreport();

        public rptFacturaOtros(DataSet dataSet)
        {
            DataSource = dataSet;
            Controls.Add(lblFactura);
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_CABECERA" });
            Controls.Add(xrDetail);
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_IMPUESTO" });
            Controls.Add(xrAdicional);
        }
    }

    /// <summary>
    /// Sets no DataSource of its own, so its band reads SOL_CON_FACT_RIDE_DETALLE only from a
    /// DataSource assigned before it prints.
    /// </summary>
    public class rptDetalleFac : XtraReport
    {
        public rptDetalleFac()
        {
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_DETALLE" });
        }
    }

    public class rptAdicionalFac : XtraReport
    {
        public rptAdicionalFac()
        {
            Controls.Add(new XRLabel { Text = "INFORMACIÓN ADICIONAL" });
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_ADICIONAL" });
        }
    }

    /// <summary>RIDE of a nota de crédito: cabecera, detail, taxes and the additional subreport.</summary>
    public class rptNotaCreditoOtros : XtraReport
    {
        public XRSubreport xrAdicional = new XRSubreport();

        /// <summary>
        /// Takes no DataSet, unlike rptFacturaOtros; its header table is NC_RIDE_CABECERA, and the
        /// detail is a band here rather than a subreport.
        /// </summary>
        public rptNotaCreditoOtros()
        {
            Controls.Add(new XRLabel { Text = "NOTA DE CRÉDITO" });
            foreach (var tabla in new[] { "NC_RIDE_CABECERA", "SOL_CON_FACT_RIDE_DETALLE", "SOL_CON_FACT_RIDE_IMPUESTO" })
                Controls.Add(new DetailReportBand { DataMember = tabla });
            Controls.Add(xrAdicional);
        }
    }

    /// <summary>RIDE of a retención; pnlDiv holds the dividend layout, pnlRet the ordinary one.</summary>
    public class rptRetencion : XtraReport
    {
        public XRPanel pnlDiv = new XRPanel();
        public XRPanel pnlRet = new XRPanel();

        /// <summary>
        /// Both panels are visible by default and each holds a band over the same detail table, so
        /// both layouts print unless one is hidden.
        /// </summary>
        public rptRetencion()
        {
            Controls.Add(new XRLabel { Text = "COMPROBANTE DE RETENCIÓN" });
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_RETENCION_CABECERA" });
            pnlDiv.Controls.Add(new XRLabel { Text = "RETENCIÓN DE DIVIDENDOS" });
            pnlRet.Controls.Add(new XRLabel { Text = "RETENCIÓN EN LA FUENTE" });
            foreach (var panel in new[] { pnlDiv, pnlRet })
            {
                panel.Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_RETENCION_DETALLE" });
                Controls.Add(panel);
            }
            Controls.Add(new DetailReportBand { DataMember = "SOL_CON_FACT_RIDE_ADICIONAL" });
        }
    }
}
