using System.Collections.Generic;

namespace EFact.Validacion
{
    /// <summary>A comprobante of the reception answer, with the validation messages the SRI gave it.</summary>
    public class ComprobanteRecepcion
    {
        public string ClaveAcceso { get; set; }
        public List<Mensaje> Mensajes { get; set; } = new List<Mensaje>();
    }

    /// <summary>A message the SRI gives a comprobante, in the reception and the authorization answers alike.</summary>
    public class Mensaje
    {
        public string Identificador { get; set; }
        public string mensaje { get; set; }
        public string InformacionAdicional { get; set; }
        public string Tipo { get; set; }
    }
}
