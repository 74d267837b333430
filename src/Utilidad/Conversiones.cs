using System.Text;

namespace Utilidad
{
    public static class Conversiones
    {
        /// <summary>The authorized XML text as the UTF-8 bytes stored in the database.</summary>
        public static byte[] ConvertStringToByte(string texto)
        {
            return Encoding.UTF8.GetBytes(texto ?? "");
        }
    }
}
