/*
 * Builds the printable PDF (the RIDE) for an electronic invoice, withholding, credit note or
 * policy invoice, then emails it with its signed XML to the addresses found in the document data.
 * The constructor reads the SMTP settings for one branch and document type and sets the connection
 * string and output folder. Each CreacionRide* method calls stored procedures through
 * EjecutaSpDataSet or EjecutaTexto, renames the returned tables for the report, exports the PDF
 * and stores the recipient list in Correos. EnviarCorreos reads Correos, so it has to run after
 * the matching CreacionRide* call on the same instance, usually with the PDF path that call
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using UserControls.Reportes.Rpt.EFact;

namespace EFact
{
    /// <summary>
    /// Holds the branch, output folder, connection string and mail settings as public fields that
    /// the constructor fills, and carries recipients from report generation to sending.
    /// </summary>
    public class EnvioCorreos
    {
        /// <summary>
        /// Company code that every stored procedure call passes as its first parameter.
        /// </summary>
        public string Empresa;
        /// <summary>
        /// Set by the constructor, but CreacionRideFacturaPoliza overwrites it with the policy's
        /// branch, and later calls on the same instance then use that branch.
        /// </summary>
        public int Sucursal;
        public string RutaFirmados;
        /// <summary>
        /// Built from the Entity Framework connection's server and database, so the plain ADO.NET
        /// calls reach the same database as Context.
        /// </summary>
        public string CadenaConexion;
        public ModeloDeDatos.scEntities Context;
        public int Puerto;
        public string Usuario;
        public string Password;
        public string Host;
        /// <summary>
        /// Semicolon-separated recipient list, empty until a CreacionRide* method copies it from
        /// the document data.
        /// </summary>
        public string Correos;

        /// <summary>
        /// When sucursal is null the constructor stops after creating Context, which leaves
        /// Sucursal at 0 and the folder, connection string and mail settings null.
        /// </summary>
        public EnvioCorreos(string tipoDoc, int? sucursal)
        {
            Context = new ModeloDeDatos.scEntities(Utilidad.VariablesGlobales.BaseEntities + Utilidad.VariablesGlobales.ModoConexion);
            Empresa = "POR";

            if (!sucursal.HasValue) return;
            Sucursal = sucursal.Value;
            RutaFirmados = @"C:\SRI\Firmados\";

            CadenaConexion = "Data Source=" + Context.Database.Connection.DataSource + ";" +
                             "Initial Catalog=" + Context.Database.Connection.Database + ";" +
                             "Persist Security Info=True;User ID=<db_user>;Password=<db_password>";

            // Takes the first configuration row that matches both branch and document type; when
            // no row matches, Host, Usuario and Password stay null and Puerto stays 0.
            var configEmail = Context.SOL_SEGURI_CONFIG_CORREO.FirstOrDefault(c => c.seguri_suc == sucursal && c.seguri_doc == tipoDoc);
            if (configEmail == null) return;
            // A null port in the configuration leaves Puerto at 0.
            if (configEmail.seguri_port.HasValue)
                Puerto = configEmail.seguri_port.Value;
            Host = configEmail.seguri_host;
            Usuario = configEmail.seguri_usuario;
            Password = configEmail.seguri_password;
        }

        /// <summary>
        /// Needs Correos, Usuario, Host and RutaFirmados to be set already, and needs
        /// claveAcceso.xml to exist in RutaFirmados, because that file is attached next to the PDF
        /// at pdf.
        /// </summary>
        public void EnviarCorreos(string numDocumento, string tipoDocumento, string claveAcceso, string pdf,DateTime fechaEmision)
        {
            // Without recipients nothing is built or sent.
            if (string.IsNullOrEmpty(Correos)) return;

            // Only the exact string "Retención" selects the withholding template; every other
            // value, including a different case or spelling, uses the invoice template.
            var strHtml = tipoDocumento == "Retención"
                ? Properties.Resources.retencionElectronica
                : Properties.Resources.facturacionElectronica;

            strHtml = strHtml.Replace("[Titulo]", tipoDocumento + " Electrónica");
            // The format string has a space before the pattern, so the text placed in the body
            // starts with a space; the subject line uses a pattern with no space.
            strHtml = strHtml.Replace("[MailDate]", string.Format("{0: dd/MM/yyyy}", fechaEmision));
            strHtml = strHtml.Replace("[TipoDocumento]", tipoDocumento); 
            strHtml = strHtml.Replace("[NoDocumento]", numDocumento);
            strHtml = strHtml.Replace("[ClaveAcceso]", claveAcceso);

            // The sender address is Usuario, the same account used below for SMTP login and as the
            // CC copy.
            using var mailMessage = new MailMessage
            {
                Body = strHtml,
                IsBodyHtml = true,
                From = new MailAddress(Usuario),
                Priority = MailPriority.Normal,
                Subject = string.Format("{0} ELECTRÓNICA No. {1} Emitido el {2:dd/MM/yyyy}",
                    tipoDocumento.ToUpper(), numDocumento, fechaEmision),
            };

            // Attachment(string) opens the file path given, so pdf has to be a readable file path,
            // such as the value a CreacionRide* method returns.
            var attachment = new Attachment(pdf);
            mailMessage.Attachments.Add(attachment);

            // The XML is read fully into memory and attached from a MemoryStream under the name
            // claveAcceso.xml, so the attachment does not keep the file stream open.
            using var fs = new FileStream(RutaFirmados + @"\" + claveAcceso + ".xml", FileMode.Open, FileAccess.Read);
            using var br = new BinaryReader(fs);
            var bytes = br.ReadBytes((Int32)fs.Length);
            var stream = new MemoryStream(bytes);
            attachment = new Attachment(stream, claveAcceso + ".xml");
            mailMessage.Attachments.Add(attachment);

            var arrayCorreos = new string[0];
            // String.Split always returns at least one element, so cantidad is never 0 and
            // arrayCorreos always receives the split result; for example "a;;b" gives three
            // entries.
            var cantidad = (Correos.Split(';')).Length;

            if (cantidad > 0)
                arrayCorreos = Correos.Split(';');

            foreach (var s in arrayCorreos)
            {
                try
                {
                    // Empty entries, such as the middle one in "a;;b" or one after a trailing
                    // semicolon, are skipped, and an address that MailAddress cannot parse is
                    // dropped by the catch below without stopping the loop.
                    if (string.IsNullOrEmpty(s)) continue;
                    var mailAddress = new MailAddress(s);
                    mailMessage.To.Add(mailAddress);
                }
                catch (Exception)
                {
                }
            }

            // The sending account always gets a copy, even when no valid To address remained.
            mailMessage.CC.Add(new MailAddress(Usuario));

            // SSL is always on and the credentials come from the branch configuration row; with
            // Puerto left at 0 the client is given port 0.
            using var smtpClient = new SmtpClient
            {
                Port = Puerto,
                Host = Host,
                EnableSsl = true,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(Usuario, Password)
            };

            // Errors from Send are caught here, so the caller cannot tell whether the mail went
            // out.
            try
            {
                smtpClient.Send(mailMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the path of the exported PDF, or an empty string when the policy lookup or
        /// either stored procedure returns nothing.
        /// </summary>
        public string CreacionRideFacturaPoliza(string numeroFactura, string claveAcceso)
        {
            // Single quotes in the number are doubled before the value is placed in the SQL text,
            // so a number such as O'1 is compared as the literal O'1.
            var sql = "SELECT ramo,poliza, anexo, sucursal FROM SOL_SEGURO_POLIZAS WHERE numero_documento_comercial = '" + (numeroFactura ?? "").Replace("'", "''") + "'";
            var dt = EjecutaTexto(sql);

            var claveDestino = "";
            if (dt == null || dt.Rows.Count <= 0) return claveDestino;
            var dr = dt.Rows[0];
            // Parsing to int and back to string normalizes the values, so a stored "007" is sent
            // to the procedure as "7"; text that is not numeric throws here.
            var ramo = Convert.ToInt32(dr["ramo"].ToString());
            var poliza = Convert.ToInt32(dr["poliza"].ToString());
            var anexo = dr["anexo"].ToString();
            // Takes the branch from the policy row and replaces the value from the constructor, so
            // both procedures below run for the policy's branch.
            Sucursal = int.Parse(dr["sucursal"].ToString());

            var parametros = new List<Parametro>()
            {
                new Parametro { Nombre = "@ciaId", Valor = Empresa},
                new Parametro { Nombre = "@sucursal", Valor = Sucursal.ToString()},
                new Parametro { Nombre = "@ramo", Valor = ramo.ToString()},
                new Parametro { Nombre = "@poliza", Valor = poliza.ToString()},
                new Parametro { Nombre = "@anexo", Valor = anexo},
            };

            // The result sets of this procedure come back as Table, Table1 and so on in order;
            // they are renamed only after the null check below.
            var ps = EjecutaSpDataSet("SOL_SEGURO_POLIZAS_IMP_FACTURA", parametros);

            parametros = new List<Parametro>()
            {
                new Parametro {Nombre = "@CIA", Valor = Empresa},
                new Parametro {Nombre = "@SUC", Valor = Sucursal.ToString()}
            };

            // Only the first result set of the company/branch procedure is used.
            var dtEmpSuc = EjecutaSpDataSet("SEGURI_EMPSUC_T", parametros)?.Tables[0];
            
            if (ps == null || dtEmpSuc == null) return claveDestino;

            // The six names are the table names the policy invoice report binds to, so the
            // procedure has to return at least six result sets in this order.
            ps.Tables[0].TableName = "FACTURA";
            ps.Tables[1].TableName = "LETRAS_CUOTAS";
            ps.Tables[2].TableName = "IMAGEN";
            ps.Tables[3].TableName = "dtGarantes";
            ps.Tables[4].TableName = "dtRiesgos";
            ps.Tables[5].TableName = "dtDeuda";

            // The first FACTURA row supplies the recipient list that EnviarCorreos uses later.
            if (ps.Tables[0].Rows.Count > 0)
                Correos = ps.Tables[0].Rows[0]["email"].ToString();

            dtEmpSuc.TableName = "dtEmpresa";
            // A DataTable can belong to only one DataSet, and dtEmpSuc already belongs to the set
            // returned by its procedure, so a copy is added instead.
            ps.Tables.Add(dtEmpSuc.Copy());

            // Builds the invoice line items in code, because the amounts come as named columns of
            // the single FACTURA row and not as separate rows.
            var dtRideDetalle = new DataTable("FacturaDetalle");
            dtRideDetalle.Columns.Add("codPrincipal", typeof(string));
            dtRideDetalle.Columns.Add("codAuxiliar", typeof(string));
            dtRideDetalle.Columns.Add("cantidad", typeof(int));
            dtRideDetalle.Columns.Add("descripcion", typeof(string));
            dtRideDetalle.Columns.Add("detalleAdicional", typeof(string));
            dtRideDetalle.Columns.Add("precioUnitario", typeof(decimal));
            dtRideDetalle.Columns.Add("descuento", typeof(decimal));
            dtRideDetalle.Columns.Add("precioTotal", typeof(decimal));
            ps.Tables.Add(dtRideDetalle);

            // Runs for i = 1 to 4, giving four lines coded "01" to "04", one per charge column.
            for (int i = 1; i < 5; i++)
            {
                DataRow dtRowDetalle = dtRideDetalle.NewRow();
                dtRowDetalle["codPrincipal"] = "0" + i;
                dtRowDetalle["codAuxiliar"] = "";
                dtRowDetalle["cantidad"] = 1;
                switch (i)
                {
                    case 1:
                        dtRowDetalle["descripcion"] = "Valor Prima Neta";
                        // The value is assigned as text and the decimal column converts it on
                        // assignment; this loop reads FACTURA row 0, so FACTURA must contain at
                        // least one row.
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Valor Prima Neta"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Valor Prima Neta"].ToString();
                        break;
                    case 2:
                        dtRowDetalle["descripcion"] = "Tasa SuperIntendencia de Bancos y Seguros";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Tasa SuperIntendencia de Bancos y Seguros"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Tasa SuperIntendencia de Bancos y Seguros"].ToString();
                        break;
                    case 3:
                        dtRowDetalle["descripcion"] = "Derecho de Póliza";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Derecho de Póliza"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Derecho de Póliza"].ToString();
                        break;
                    case 4:
                        dtRowDetalle["descripcion"] = "Seguro Social Campesino";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Seguro Social Campesino"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Seguro Social Campesino"].ToString();
                        break;
                }
                // Every line gets the policy code, which is the key the relation below uses to
                // attach the lines to their FACTURA row.
                dtRowDetalle["detalleAdicional"] = ps.Tables["FACTURA"].Rows[0]["codigoPoliza"].ToString();
                dtRowDetalle["descuento"] = 0;
                dtRideDetalle.Rows.Add(dtRowDetalle);
            }

            // The parent and child columns must have the same data type, so codigoPoliza must be a
            // string column, and adding the relation places a unique constraint on codigoPoliza in
            // FACTURA.
            var r = new DataRelation("FACTURA_FacturaDetalle",
                ps.Tables["FACTURA"].Columns["codigoPoliza"],
                ps.Tables["FacturaDetalle"].Columns["detalleAdicional"]);
            ps.Relations.Add(r);

            // The report binds to this DataSet name.
            ps.DataSetName = "dsPolizas";

            //Creacion del reporte Factura

            var cr = new rptFactura(ps) {DataSource = ps};
            // The report is built before export so its pages exist when ExportToPdf runs.
            cr.CreateDocument();
            
            // The PDF is named after the access key and saved in the same folder as the signed
            // XML.
            claveDestino = RutaFirmados + @"\" + claveAcceso + ".pdf";
            // Any earlier PDF for the same access key is deleted first, so the export starts from
            // a new file.
            if (File.Exists(claveDestino)) File.Delete(claveDestino);

            // The settings are the same in all four PDF exports: images are not recompressed to
            // JPEG and the output is PDF/A-3b.
            var exportOptions = cr.ExportOptions.Pdf;
            exportOptions.ConvertImagesToJpeg = false;
            exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Medium;
            exportOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3b;
            cr.ExportToPdf(claveDestino, exportOptions);

            return claveDestino;
        }

        /// <summary>
        /// Uses the Sucursal set by the constructor; returns an empty string only when the stored
        /// procedure call fails.
        /// </summary>
        public string CreacionRideRetencion(string numeroFactura, string claveAcceso)
        {
            var parametros = new List<Parametro>()
            {
                new Parametro {Nombre = "@CIA", Valor = Empresa},
                new Parametro {Nombre = "@SUC", Valor = Sucursal.ToString()},
                new Parametro {Nombre = "@numeroretencion", Valor = numeroFactura},
                new Parametro {Nombre = "@CONSECUTIVO", Valor = "1"}
            };

            // The withholding number is passed as @numeroretencion, and @CONSECUTIVO is always
            // "1".
            var ps = EjecutaSpDataSet("sprRideXml_Retencion", parametros);
            if (ps == null) return "";
            // The four names are the tables the withholding report binds to, in the order the
            // procedure returns them.
            ps.Tables[0].TableName = "SOL_CON_FACT_RIDE_RETENCION_CABECERA";
            ps.Tables[1].TableName = "SOL_CON_FACT_RIDE_RETENCION_DETALLE";
            ps.Tables[2].TableName = "SOL_CON_FACT_RIDE_ADICIONAL";
            ps.Tables[3].TableName = "SOL_FACTORING_IMAGE";

            // For withholdings, recipients come from the Correo column of the additional-info
            // table, not from the header.
            if (ps.Tables[2].Rows.Count > 0)
                Correos = ps.Tables[2].Rows[0]["Correo"].ToString();


            // Reads header row 0 without checking the row count, so an empty header table throws
            // here.
            var entidad = ps.Tables[0].Rows[0]["documento"].ToString();
            var codigo = ps.Tables[0].Rows[0]["codigo"].ToString();

            var cr = new rptRetencion();

            // Only this one documento and codigo pair shows pnlDiv; every other document shows
            // pnlRet, so exactly one of the two panels is visible.
            if (entidad == "120025" && codigo == "19")
            {
               cr.pnlDiv.Visible = true;
               cr.pnlRet.Visible = false;
            }
            else
            {
                cr.pnlDiv.Visible = false;
                cr.pnlRet.Visible = true;
            }

                
            cr.DataSource = ps;
           

            cr.CreateDocument();

            // The PDF goes to the same folder as the XML, named by the access key.
            var claveDestino = RutaFirmados + @"\" + claveAcceso + ".pdf";
            if (File.Exists(claveDestino)) File.Delete(claveDestino);

            var exportOptions = cr.ExportOptions.Pdf;
            exportOptions.ConvertImagesToJpeg = false;
            exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Medium;
            exportOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3b;
            cr.ExportToPdf(claveDestino, exportOptions);

            return claveDestino;
        }

        /// <summary>
        /// Runs a stored procedure with string-valued parameters and returns every result set in
        /// one DataSet, or null when anything fails, including opening the connection; callers use
        /// null as their failure signal.
        /// </summary>
        public DataSet EjecutaSpDataSet(string sp, List<Parametro> obj)
        {
            var cnn = new SqlConnection(CadenaConexion);
            try
            {
                cnn.Open();
                var cmd = new SqlCommand
                {
                    Connection = cnn,
                    CommandType = CommandType.StoredProcedure,
                    CommandText = sp
                };
                cmd.Parameters.Clear();
                // Each parameter is added by name with a string value, so SQL Server converts it
                // to the procedure's declared parameter type.
                foreach (var o in obj) cmd.Parameters.Add(o.Nombre, o.Valor);

                var dtSet = new DataSet();
                var da = new SqlDataAdapter(cmd);
                // Fill adds one table per result set, named Table, Table1 and so on, which is why
                // callers rename them by position.
                da.Fill(dtSet);
                cnn.Close();
                return dtSet;
            }
            catch (Exception)
            {
                // ignored
                if (cnn.State == ConnectionState.Open)
                    cnn.Close();
                return null;
            }
        }

        /// <summary>
        /// Runs a text SQL command and returns the first result set as a DataTable, or null when
        /// opening or running it fails.
        /// </summary>
        public DataTable EjecutaTexto(string strSql)
        {
            var cnn = new SqlConnection(CadenaConexion);
            try
            {
                cnn.Open();

                var cmd = new SqlCommand
                {
                    Connection = cnn,
                    CommandType = CommandType.Text,
                    CommandText = strSql
                };
                cmd.Parameters.Clear();

                var dt = new DataTable();
                var da = new SqlDataAdapter(cmd);
                da.Fill(dt);
                cnn.Close();
                return dt;
            }
            catch (Exception)
            {
                // ignored
                if (cnn.State == ConnectionState.Open)
                    cnn.Close();
                return null;
            }

        }

        /// <summary>
        /// Returns the PDF path, or an empty string when the stored procedure returns nothing; uses
        /// the constructor's Sucursal.
        /// </summary>
        public string CreacionRideFactura(string numeroFactura, string claveAcceso)
        {
            var parametros = new List<Parametro>()
            {
                new Parametro { Nombre = "@CIA", Valor = Empresa},
                new Parametro { Nombre = "@SUC", Valor = Sucursal.ToString()},
                new Parametro { Nombre = "@NumeroFactura", Valor = numeroFactura}
            };
            var ps = EjecutaSpDataSet("sprRideXml_Factura", parametros);
            var claveDestino = "";
            if (ps == null) return claveDestino;

            // The procedure has to return at least five result sets in this order for these
            // renames and the report bindings to work.
            ps.Tables[0].TableName = "SOL_CON_FACT_RIDE_CABECERA";
            ps.Tables[1].TableName = "SOL_CON_FACT_RIDE_DETALLE";
            ps.Tables[2].TableName = "SOL_CON_FACT_RIDE_IMPUESTO";
            ps.Tables[3].TableName = "SOL_CON_FACT_RIDE_ADICIONAL";
            ps.Tables[4].TableName = "SOL_FACTORING_IMAGE";


            // Recipients come from the Correo column of the first additional-info row; with no
            // rows, Correos keeps its previous value.
            if (ps.Tables[3].Rows.Count > 0)
                Correos = ps.Tables[3].Rows[0]["Correo"].ToString();
            
            // The main report and both subreports share the same DataSet, so each subreport reads
            // its own table from it.
            var cr = new rptFacturaOtros(ps) {DataSource = ps};

            var crDetalle = new rptDetalleFac {DataSource = ps};
            var crAdicional = new rptAdicionalFac {DataSource = ps};
         
            // Sets the printed heading of the shared report layout to FACTURA.
            cr.lblFactura.Text = "FACTURA";

            // Attaches the detail and additional-info subreports to their placeholders before the
            // document is created.
            cr.xrDetail.ReportSource = crDetalle;
            cr.xrAdicional.ReportSource = crAdicional;

            cr.CreateDocument();

            claveDestino = RutaFirmados + @"\" + claveAcceso + ".pdf";
            if (File.Exists(claveDestino)) File.Delete(claveDestino);

            var exportOptions = cr.ExportOptions.Pdf;
            exportOptions.ConvertImagesToJpeg = false;
            exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Medium;
            exportOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3b;
            cr.ExportToPdf(claveDestino, exportOptions);

            return claveDestino;
        }

        /// <summary>
        /// Same flow as CreacionRideFactura, but with the credit note procedure and report, and
        /// with its header table named NC_RIDE_CABECERA.
        /// </summary>
        public string CreacionRideNotaCredito(string numeroFactura, string claveAcceso)
        {
            var parametros = new List<Parametro>()
            {
                new Parametro { Nombre = "@CIA", Valor = Empresa},
                new Parametro { Nombre = "@SUC", Valor = Sucursal.ToString()},
                new Parametro { Nombre = "@NumeroFactura", Valor = numeroFactura}
            };
            var ps = EjecutaSpDataSet("sprRideXml_NotaCredito", parametros);
            var claveDestino = "";
            if (ps == null) return claveDestino;

            ps.Tables[0].TableName = "NC_RIDE_CABECERA";
            ps.Tables[1].TableName = "SOL_CON_FACT_RIDE_DETALLE";
            ps.Tables[2].TableName = "SOL_CON_FACT_RIDE_IMPUESTO";
            ps.Tables[3].TableName = "SOL_CON_FACT_RIDE_ADICIONAL";
            ps.Tables[4].TableName = "SOL_FACTORING_IMAGE";

            // With no additional-info rows, Correos keeps whatever an earlier call on this
            // instance set.
            if(ps.Tables[3].Rows.Count>0)
                Correos = ps.Tables[3].Rows[0]["Correo"].ToString();

            // Only the additional-info subreport is attached; this report takes no detail
            // subreport.
            var cr = new rptNotaCreditoOtros() {DataSource = ps};

            
            var crAdicional = new rptAdicionalFac {DataSource = ps};
            
            cr.xrAdicional.ReportSource = crAdicional;

            cr.CreateDocument();
            claveDestino = RutaFirmados + @"\" + claveAcceso + ".pdf";
            if (File.Exists(claveDestino)) File.Delete(claveDestino);

            var exportOptions = cr.ExportOptions.Pdf;
            exportOptions.ConvertImagesToJpeg = false;
            exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Medium;
            exportOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3b;
            cr.ExportToPdf(claveDestino, exportOptions);

            return claveDestino;

            
        }
        /// <summary>
        /// Follows the same steps as CreacionRideFacturaPoliza, except that its lookup does not
        /// read the branch, so Sucursal keeps its current value, and it renders the credit note
        /// layout.
        /// </summary>
        public string CreacionRideNotaCreditoPoliza(string numeroFactura, string claveAcceso)
        {
            //Poliza

            var sql = "SELECT ramo,poliza, anexo FROM SOL_SEGURO_POLIZAS WHERE numero_documento_comercial = '" + (numeroFactura ?? "").Replace("'", "''") + "'";
            // A null or empty result stops the method before any stored procedure is called.
            var dt = EjecutaTexto(sql);

            var claveDestino = "";
            if (dt == null || dt.Rows.Count <= 0) return claveDestino;
            var dr = dt.Rows[0];
            // Converted to int and back so that leading zeros are removed before the value is
            // sent, as in the invoice variant.
            var ramo = Convert.ToInt32(dr["ramo"].ToString());
            var poliza = Convert.ToInt32(dr["poliza"].ToString());
            var anexo = dr["anexo"].ToString();

            var parametros = new List<Parametro>()
            {
                new Parametro { Nombre = "@ciaId", Valor = Empresa},
                new Parametro { Nombre = "@sucursal", Valor = Sucursal.ToString()},
                new Parametro { Nombre = "@ramo", Valor = ramo.ToString()},
                new Parametro { Nombre = "@poliza", Valor = poliza.ToString()},
                new Parametro { Nombre = "@anexo", Valor = anexo},
            };

            var ps = EjecutaSpDataSet("SOL_SEGURO_POLIZAS_IMP_FACTURA", parametros);

            parametros = new List<Parametro>()
            {
                new Parametro {Nombre = "@CIA", Valor = Empresa},
                new Parametro {Nombre = "@SUC", Valor = Sucursal.ToString()}
            };

            var dtEmpSuc = EjecutaSpDataSet("SEGURI_EMPSUC_T", parametros)?.Tables[0];
            // Either procedure failing returns the empty path before any table is touched.
            if (ps == null || dtEmpSuc == null) return claveDestino;

            // The same six table names as the policy invoice, because the credit note report binds
            // to the same structure.
            ps.Tables[0].TableName = "FACTURA";
            ps.Tables[1].TableName = "LETRAS_CUOTAS";
            ps.Tables[2].TableName = "IMAGEN";
            ps.Tables[3].TableName = "dtGarantes";
            ps.Tables[4].TableName = "dtRiesgos";
            ps.Tables[5].TableName = "dtDeuda";

            if (ps.Tables[0].Rows.Count > 0)
                Correos = ps.Tables[0].Rows[0]["email"].ToString();

            dtEmpSuc.TableName = "dtEmpresa";
            // Added as a copy because the original table still belongs to the DataSet it came
            // from.
            ps.Tables.Add(dtEmpSuc.Copy());

            var dtRideDetalle = new DataTable("FacturaDetalle");
            dtRideDetalle.Columns.Add("codPrincipal", typeof(string));
            dtRideDetalle.Columns.Add("codAuxiliar", typeof(string));
            dtRideDetalle.Columns.Add("cantidad", typeof(int));
            dtRideDetalle.Columns.Add("descripcion", typeof(string));
            dtRideDetalle.Columns.Add("detalleAdicional", typeof(string));
            dtRideDetalle.Columns.Add("precioUnitario", typeof(decimal));
            dtRideDetalle.Columns.Add("descuento", typeof(decimal));
            dtRideDetalle.Columns.Add("precioTotal", typeof(decimal));
            ps.Tables.Add(dtRideDetalle);

            // Builds the same four fixed charge lines, coded "01" to "04", from the first FACTURA
            // row.
            for (int i = 1; i < 5; i++)
            {
                DataRow dtRowDetalle = dtRideDetalle.NewRow();
                dtRowDetalle["codPrincipal"] = "0" + i;
                dtRowDetalle["codAuxiliar"] = "";
                dtRowDetalle["cantidad"] = 1;
                switch (i)
                {
                    case 1:
                        dtRowDetalle["descripcion"] = "Valor Prima Neta";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Valor Prima Neta"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Valor Prima Neta"].ToString();
                        break;
                    case 2:
                        dtRowDetalle["descripcion"] = "Tasa SuperIntendencia de Bancos y Seguros";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Tasa SuperIntendencia de Bancos y Seguros"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Tasa SuperIntendencia de Bancos y Seguros"].ToString();
                        break;
                    case 3:
                        dtRowDetalle["descripcion"] = "Derecho de Póliza";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Derecho de Póliza"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Derecho de Póliza"].ToString();
                        break;
                    case 4:
                        dtRowDetalle["descripcion"] = "Seguro Social Campesino";
                        dtRowDetalle["precioUnitario"] = ps.Tables["FACTURA"].Rows[0]["Seguro Social Campesino"].ToString();
                        dtRowDetalle["precioTotal"] = ps.Tables["FACTURA"].Rows[0]["Seguro Social Campesino"].ToString();
                        break;
                }
                // The policy code links each line to its FACTURA row through the relation below.
                dtRowDetalle["detalleAdicional"] = ps.Tables["FACTURA"].Rows[0]["codigoPoliza"].ToString();
                dtRowDetalle["descuento"] = 0;
                dtRideDetalle.Rows.Add(dtRowDetalle);
            }

            // Throws if codigoPoliza is not a string column or is repeated in FACTURA, because of
            // the type match and the unique constraint.
            var r = new DataRelation("FACTURA_FacturaDetalle",
                ps.Tables["FACTURA"].Columns["codigoPoliza"],
                ps.Tables["FacturaDetalle"].Columns["detalleAdicional"]);
            ps.Relations.Add(r);

            ps.DataSetName = "dsPolizas";

            // The constructor receives the DataSet, and the same DataSet is also set as
            // DataSource.
            var cr = new rptNotaCredito(ps) { DataSource = ps };
            cr.CreateDocument();

            // Any existing PDF with this access key is replaced.
            claveDestino = RutaFirmados + @"\" + claveAcceso + ".pdf";
            if (File.Exists(claveDestino)) File.Delete(claveDestino);

            var exportOptions = cr.ExportOptions.Pdf;
            exportOptions.ConvertImagesToJpeg = false;
            exportOptions.ImageQuality = DevExpress.XtraPrinting.PdfJpegImageQuality.Medium;
            exportOptions.PdfACompatibility = DevExpress.XtraPrinting.PdfACompatibility.PdfA3b;
            cr.ExportToPdf(claveDestino, exportOptions);

            return claveDestino;
        }

        /// <summary>
        /// Name/value pair for one stored procedure parameter; the name includes the @ prefix and
        /// the value is always text.
        /// </summary>
        public class Parametro
        {
            public string Nombre;
            public string Valor;
        }
    }
}
