using System;
using System.Collections.Generic;

namespace Utilidad.XMLDocumentosElectronicos
{
    /// <summary>An autorizacion of the authorization answer.</summary>
    public class Autorizacion
    {
        public string Estado { get; set; }
        public string NumeroAutorizacion { get; set; }
        public DateTime FechaAutorizacion { get; set; }
        public List<MensajeAutorizacion> Mensajes { get; set; } = new List<MensajeAutorizacion>();
    }

    public class MensajeAutorizacion
    {
        public string Identificador { get; set; }
        public string mensaje { get; set; }
        public string InformacionAdicional { get; set; }
        public string Tipo { get; set; }
    }
}
