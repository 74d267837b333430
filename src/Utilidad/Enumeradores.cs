namespace Utilidad
{
    public class Enumeradores
    {
        /// <summary>States of an electronic document as the SRI calls leave it.</summary>
        public enum EstadosFactElect
        {
            Agregada,
            Recepcionada,
            ErrorSistema,
            ComunicacionEntidadPublica,
            NoEncontrado,
            NoAutorizado,
            Autorizada,
            Desconocido
        }
    }
}
