// Part of the DevExpress stand-in: writes lines of text as a plain PDF (Helvetica, WinAnsi, A4).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DevExpress.XtraReports.UI
{
    internal static class Pdf
    {
        private const int LineasPorPagina = 64, Ancho = 110;

        internal static void Escribir(string path, List<string> lineas)
        {
            var cortadas = lineas.SelectMany(l => Enumerable.Range(0, l.Length / Ancho + 1)
                .Select(i => l.Substring(i * Ancho, System.Math.Min(Ancho, l.Length - i * Ancho)))).ToList();
            var paginas = Enumerable.Range(0, cortadas.Count / LineasPorPagina + 1)
                .Select(p => cortadas.Skip(p * LineasPorPagina).Take(LineasPorPagina).ToList()).ToList();
            var objetos = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", paginas.Select((p, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + paginas.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            for (var i = 0; i < paginas.Count; i++)
            {
                var texto = "BT /F1 8 Tf 11 TL 30 810 Td " + string.Concat(paginas[i].Select(l => "(" + Escapar(l) + ") Tj T* ")) + "ET";
                objetos.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objetos.Add("<< /Length " + texto.Length + " >>\nstream\n" + texto + "\nendstream");
            }
            var salida = new StringBuilder("%PDF-1.4\n");
            var posiciones = new List<int>();
            for (var i = 0; i < objetos.Count; i++)
            {
                posiciones.Add(salida.Length);
                salida.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            var xref = salida.Length;
            salida.Append("xref\n0 ").Append(objetos.Count + 1).Append("\n0000000000 65535 f \n");
            posiciones.ForEach(p => salida.Append(p.ToString("D10")).Append(" 00000 n \n"));
            salida.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(salida.ToString()));
        }

        private static string Escapar(string linea)
        {
            var latin = new string(linea.Select(c => c > 255 ? '?' : c).ToArray());
            return latin.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
