/*
 * Holds one autorizacion element parsed by WsComprobanteElectronico; Mensajes starts as an empty
 * list rather than null.
 */
using System;
using System.Collections.Generic;
using EFact.Validacion;

namespace Utilidad.XMLDocumentosElectronicos
{
    /// <summary>An autorizacion of the authorization answer.</summary>
    public class Autorizacion
    {
        public string Estado { get; set; }
        public string NumeroAutorizacion { get; set; }
        public DateTime FechaAutorizacion { get; set; }
        public List<Mensaje> Mensajes { get; set; } = new List<Mensaje>();
    }
}
