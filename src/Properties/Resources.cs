using System.IO;
using System.Reflection;

namespace EFact.Properties
{
    /// <summary>The HTML mail bodies, embedded from the .html files beside this one.</summary>
    internal static class Resources
    {
        internal static string facturacionElectronica => Leer("facturacionElectronica");

        internal static string retencionElectronica => Leer("retencionElectronica");

        private static string Leer(string nombre)
        {
            using (var lector = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("EFact.Properties." + nombre + ".html")))
                return lector.ReadToEnd();
        }
    }
}
