/*
 * An Entity Framework 6 context that maps three configuration tables and wraps the stored
 * procedures recording SRI results per document kind: factura, factura de pólizas, nota de
 * crédito, nota de crédito de póliza and retención. For each kind there is one procedure for the
 * fields after authorization, one for a no-autorizado answer and one for a system error. Every
 * wrapper goes through EjecutarProcedimiento, which passes its values positionally as @p0, @p1 and
 * so on. The database schema is never created or checked by EF here, so it must already exist.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SqlClient;
using System.Linq;

namespace ModeloDeDatos
{
    /// <summary>
    /// The EF6 context over the electronic-documents database. Its tables and procedures are
    /// created by scEntities.sql, shipped beside this file.
    /// </summary>
    public class scEntities : DbContext
    {
        static scEntities()
        {
            // A null initializer keeps EF from creating the database or comparing the model with
            // it; the static constructor runs once, before the first context is built.
            Database.SetInitializer<scEntities>(null);
        }

        public scEntities(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public virtual DbSet<SOL_SEGURI_CONFIG_CORREO> SOL_SEGURI_CONFIG_CORREO { get; set; }
        public virtual DbSet<SOL_DOCE_FIRMA> SOL_DOCE_FIRMA { get; set; }
        public virtual DbSet<SOL_DOCELECTRONICOS_PARAMETROS> SOL_DOCELECTRONICOS_PARAMETROS { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would look for pluralized table names; with it, each entity class
            // maps to the table of exactly its own name, as the INSERTs in the example use.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }

        /// <summary>Runs the stored procedure with the values as its parameters, in order.</summary>
        private int EjecutarProcedimiento(string procedimiento, params object[] valores)
        {
            // A null value becomes DBNull.Value, because a SqlParameter whose Value is null is
            // treated as not supplied and the call fails. Three values give @p0, @p1 and @p2.
            var parametros = valores.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToArray();
            // The text is EXEC name @p0, @p1, ..., so parameters bind by position and each wrapper
            // must pass its values in the procedure's declared order. The procedure name is
            // concatenated, not parameterized; every caller in this class passes a constant. The
            // result is ExecuteSqlCommand's rows-affected count.
            return Database.ExecuteSqlCommand("EXEC " + procedimiento + " " + string.Join(", ", parametros.Select(p => p.ParameterName)),
                parametros.Cast<object>().ToArray());
        }

        /// <summary>
        /// Ten values, keyed by cia, sucursal and numero; xml goes as binary, and a null sucursal
        /// or fechaAutorizacion goes as SQL NULL.
        /// </summary>
        public virtual int sprActualizaCamposFacturaSri(string cia, int? sucursal, string numero, string claveAcceso, string estado,
            string numeroAutorizacion, DateTime? fechaAutorizacion, string mensajes, byte[] xml, string errorSistema)
        {
            return EjecutarProcedimiento("sprActualizaCamposFacturaSri", cia, sucursal, numero, claveAcceso, estado,
                numeroAutorizacion, fechaAutorizacion, mensajes, xml, errorSistema);
        }

        /// <summary>
        /// Same ten values in the same order as the factura wrapper; only the procedure name
        /// differs.
        /// </summary>
        public virtual int sprActualizaCamposFacturaPolizasSri(string cia, int? sucursal, string numero, string claveAcceso, string estado,
            string numeroAutorizacion, DateTime? fechaAutorizacion, string mensajes, byte[] xml, string errorSistema)
        {
            return EjecutarProcedimiento("sprActualizaCamposFacturaPolizasSri", cia, sucursal, numero, claveAcceso, estado,
                numeroAutorizacion, fechaAutorizacion, mensajes, xml, errorSistema);
        }

        public virtual int sprActualizaCamposNotaCreditoSri(string cia, int? sucursal, string numero, string claveAcceso, string estado,
            string numeroAutorizacion, DateTime? fechaAutorizacion, string mensajes, byte[] xml, string errorSistema)
        {
            return EjecutarProcedimiento("sprActualizaCamposNotaCreditoSri", cia, sucursal, numero, claveAcceso, estado,
                numeroAutorizacion, fechaAutorizacion, mensajes, xml, errorSistema);
        }

        public virtual int sprActualizaCamposNotaCreditoPolizaSri(string cia, int? sucursal, string numero, string claveAcceso, string estado,
            string numeroAutorizacion, DateTime? fechaAutorizacion, string mensajes, byte[] xml, string errorSistema)
        {
            return EjecutarProcedimiento("sprActualizaCamposNotaCreditoPolizaSri", cia, sucursal, numero, claveAcceso, estado,
                numeroAutorizacion, fechaAutorizacion, mensajes, xml, errorSistema);
        }

        /// <summary>
        /// Retenciones are keyed by idRetencion and numero instead of cia and sucursal, and
        /// ambiente comes between xml and errorSistema.
        /// </summary>
        public virtual int sprActualizaCamposRetencionSri(long? idRetencion, string numero, string claveAcceso, string estado,
            string numeroAutorizacion, DateTime? fechaAutorizacion, string mensajes, byte[] xml, string ambiente, string errorSistema)
        {
            return EjecutarProcedimiento("sprActualizaCamposRetencionSri", idRetencion, numero, claveAcceso, estado,
                numeroAutorizacion, fechaAutorizacion, mensajes, xml, ambiente, errorSistema);
        }

        /// <summary>
        /// Five values: the document's key, the estado and the messages, with no autorización
        /// number, date or XML.
        /// </summary>
        public virtual int sprActualizaNoAutorizadoFacturaSri(string cia, int? sucursal, string numero, string estado, string mensajes)
        {
            return EjecutarProcedimiento("sprActualizaNoAutorizadoFacturaSri", cia, sucursal, numero, estado, mensajes);
        }

        public virtual int sprActualizaNoAutorizadoFacturaPolizasSri(string cia, int? sucursal, string numero, string estado, string mensajes)
        {
            return EjecutarProcedimiento("sprActualizaNoAutorizadoFacturaPolizasSri", cia, sucursal, numero, estado, mensajes);
        }

        public virtual int sprActualizaNoAutorizadoNotaCreditoSri(string cia, int? sucursal, string numero, string estado, string mensajes)
        {
            return EjecutarProcedimiento("sprActualizaNoAutorizadoNotaCreditoSri", cia, sucursal, numero, estado, mensajes);
        }

        public virtual int sprActualizaNoAutorizadoNotaCreditoPolizaSri(string cia, int? sucursal, string numero, string estado, string mensajes)
        {
            return EjecutarProcedimiento("sprActualizaNoAutorizadoNotaCreditoPolizaSri", cia, sucursal, numero, estado, mensajes);
        }

        /// <summary>
        /// Here ambiente is the last value, not before the error or messages as in the other
        /// retención wrappers, so the order must follow each procedure separately.
        /// </summary>
        public virtual int sprActualizaNoAutorizadoRetencionSri(long? idRetencion, string numero, string estado, string mensajes, string ambiente)
        {
            return EjecutarProcedimiento("sprActualizaNoAutorizadoRetencionSri", idRetencion, numero, estado, mensajes, ambiente);
        }

        /// <summary>
        /// Four values: the document's key and the error text.
        /// </summary>
        public virtual int sprSetearErrorSistema_Factura(string cia, int? sucursal, string numero, string errorSistema)
        {
            return EjecutarProcedimiento("sprSetearErrorSistema_Factura", cia, sucursal, numero, errorSistema);
        }

        public virtual int sprSetearErrorSistema_FacturaPolizas(string cia, int? sucursal, string numero, string errorSistema)
        {
            return EjecutarProcedimiento("sprSetearErrorSistema_FacturaPolizas", cia, sucursal, numero, errorSistema);
        }

        public virtual int sprSetearErrorSistema_NotaCredito(string cia, int? sucursal, string numero, string errorSistema)
        {
            return EjecutarProcedimiento("sprSetearErrorSistema_NotaCredito", cia, sucursal, numero, errorSistema);
        }

        public virtual int sprSetearErrorSistema_NotaCreditoPoliza(string cia, int? sucursal, string numero, string errorSistema)
        {
            return EjecutarProcedimiento("sprSetearErrorSistema_NotaCreditoPoliza", cia, sucursal, numero, errorSistema);
        }

        /// <summary>
        /// ambiente follows errorSistema in this procedure's order.
        /// </summary>
        public virtual int sprSetearErrorSistema_Retencion(long? idRetencion, string numero, string errorSistema, string ambiente)
        {
            return EjecutarProcedimiento("sprSetearErrorSistema_Retencion", idRetencion, numero, errorSistema, ambiente);
        }
    }

    /// <summary>
    /// A composite key whose Column Order fixes the key order as sucursal, then document type, so a
    /// lookup by key takes them in that order, e.g. (1, "F") for the example's row.
    /// </summary>
    public class SOL_SEGURI_CONFIG_CORREO
    {
        [Key, Column(Order = 0)] public int seguri_suc { get; set; }
        [Key, Column(Order = 1)] public string seguri_doc { get; set; }
        public int? seguri_port { get; set; }
        public string seguri_host { get; set; }
        public string seguri_usuario { get; set; }
        public string seguri_password { get; set; }
    }

    public class SOL_DOCE_FIRMA
    {
        /// <summary>
        /// An int key with no DatabaseGenerated attribute is treated by EF convention as an
        /// identity column, so inserts made through EF leave id to the database.
        /// </summary>
        [Key] public int id { get; set; }
        /// <summary>The PKCS#12 certificate and key.</summary>
        public byte[] token { get; set; }
        public string password { get; set; }
    }

    public class SOL_DOCELECTRONICOS_PARAMETROS
    {
        /// <summary>
        /// DatabaseGeneratedOption.None makes EF send DOCE_CODIGO on insert, so the caller chooses
        /// each parameter's code, such as the 9 the example inserts.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)] public int DOCE_CODIGO { get; set; }
        public string DOCE_CONTENIDO1 { get; set; }
    }
}
