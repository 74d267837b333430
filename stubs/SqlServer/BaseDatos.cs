// Part of the SQL Server stand-in: runs the project's T-SQL schema script and the statements the
// callers send on SQLite (Mono.Data.Sqlite), turning T-SQL into SQLite only as far as they need.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>A result set (Columnas set) or the count of rows a statement changed.</summary>
    public class Resultado
    {
        public List<Columna> Columnas;
        public List<object[]> Filas = new List<object[]>();
        public int Cuenta;
    }

    /// <summary>A result column; Tipo is int, bigint, bit, float, decimal, datetime, nvarchar or varbinary.</summary>
    public class Columna
    {
        public string Nombre;
        public string Tipo;
        public byte Escala;
    }

    public class BaseDatos
    {
        private const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly SqliteConnection conexion;
        private readonly Dictionary<string, Procedimiento> procedimientos = new Dictionary<string, Procedimiento>(StringComparer.OrdinalIgnoreCase);

        private class Procedimiento
        {
            public List<KeyValuePair<string, string>> Parametros;
            public List<string> Sentencias;
        }

        /// <summary>Opens the database file; the script's tables are created when the file is new,
        /// its procedures are loaded every time.</summary>
        public BaseDatos(string archivo, string guion)
        {
            var nueva = !File.Exists(archivo);
            conexion = new SqliteConnection("Data Source=" + archivo);
            conexion.Open();
            foreach (var lote in Regex.Split(Regex.Replace(File.ReadAllText(guion), "--[^\r\n]*", ""), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                var procedimiento = Regex.Match(lote, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\s+BEGIN\b(.*)\bEND\s*$", Opciones);
                if (procedimiento.Success)
                    procedimientos[procedimiento.Groups[1].Value] = new Procedimiento
                    {
                        Parametros = Regex.Matches(procedimiento.Groups[2].Value, @"@(\w+)\s+(\w+(?:\s*\([^)]*\))?)").Cast<Match>()
                            .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value.ToLowerInvariant())).ToList(),
                        Sentencias = Dividir(procedimiento.Groups[3].Value, ';')
                    };
                else if (nueva && lote.Trim().Length > 0)
                    EjecutarSentencia(Traducir(lote), new Dictionary<string, object>());
            }
        }

        /// <summary>Runs a batch: statements separated by ';', EXEC calling a procedure.</summary>
        public List<Resultado> Ejecutar(string sql, Dictionary<string, object> parametros)
        {
            var resultados = new List<Resultado>();
            lock (conexion)
                foreach (var sentencia in Dividir(sql, ';').Select(Traducir).Where(s => s.Length > 0))
                {
                    var exec = Regex.Match(sentencia, @"^EXEC(?:UTE)?\s+\[?(\w+)\]?\s*(.*)$", Opciones);
                    if (!exec.Success)
                    {
                        resultados.Add(EjecutarSentencia(sentencia, parametros));
                        continue;
                    }
                    var posicionales = new List<object>();
                    var nombrados = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var argumento in Dividir(exec.Groups[2].Value, ','))
                    {
                        var nombrado = Regex.Match(argumento, @"^@(\w+)\s*=\s*(.*)$", Opciones);
                        if (nombrado.Success) nombrados[nombrado.Groups[1].Value] = Valor(nombrado.Groups[2].Value, parametros);
                        else posicionales.Add(Valor(argumento, parametros));
                    }
                    resultados.AddRange(EjecutarProcedimiento(exec.Groups[1].Value, posicionales, nombrados));
                }
            return resultados;
        }

        /// <summary>Runs a procedure; arguments bind by position first, then by name, the rest are NULL.</summary>
        public List<Resultado> EjecutarProcedimiento(string nombre, List<object> posicionales, Dictionary<string, object> nombrados)
        {
            if (!procedimientos.TryGetValue(Regex.Replace(nombre, @"^(\[?dbo\]?\.)|[\[\]]", ""), out var procedimiento))
                throw new InvalidOperationException("Could not find stored procedure '" + nombre + "'.");
            var valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < procedimiento.Parametros.Count; i++)
            {
                var parametro = procedimiento.Parametros[i];
                nombrados.TryGetValue(parametro.Key, out var valor);
                // Declared default values are not read, and missing or duplicate arguments are not
                // checked, so an omitted argument becomes NULL where SQL Server would use the
                // default or raise an error.
                valores["@" + parametro.Key] = Convertir(i < posicionales.Count ? posicionales[i] : valor, parametro.Value);
            }
            lock (conexion)
                return procedimiento.Sentencias.Select(Traducir).Where(s => s.Length > 0).Select(s => EjecutarSentencia(s, valores)).ToList();
        }

        private Resultado EjecutarSentencia(string sql, Dictionary<string, object> parametros)
        {
            using (var comando = new SqliteCommand(sql, conexion))
            {
                foreach (var nombre in Regex.Matches(Regex.Replace(sql, "'[^']*'", ""), @"@\w+").Cast<Match>().Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    parametros.TryGetValue(nombre, out var valor);
                    comando.Parameters.AddWithValue(nombre, valor is decimal d ? (double)d : valor is bool b ? (b ? 1 : 0) : valor ?? DBNull.Value);
                }
                using (var lector = comando.ExecuteReader())
                {
                    if (lector.FieldCount == 0) return new Resultado { Cuenta = lector.RecordsAffected };
                    var declarados = Enumerable.Range(0, lector.FieldCount).Select(i => lector.GetDataTypeName(i)?.ToLowerInvariant() ?? "").ToList();
                    var resultado = new Resultado();
                    while (lector.Read())
                        resultado.Filas.Add(Enumerable.Range(0, lector.FieldCount).Select(i => lector.IsDBNull(i) ? null : lector.GetValue(i)).ToArray());
                    resultado.Columnas = declarados.Select((d, i) => TipoColumna(lector.GetName(i), d, resultado.Filas.Select(f => f[i]).FirstOrDefault(v => v != null))).ToList();
                    resultado.Cuenta = resultado.Filas.Count;
                    return resultado;
                }
            }
        }

        /// <summary>The column's type from its declared type, else from its first value.</summary>
        private static Columna TipoColumna(string nombre, string declarado, object valor)
        {
            var escala = Regex.Match(declarado, @",\s*(\d+)\)");
            var tipo = declarado.Contains("bigint") ? "bigint" : declarado.Contains("int") ? "int" : declarado.Contains("bit") ? "bit"
                : Regex.IsMatch(declarado, "decimal|numeric|money") ? "decimal" : declarado.Contains("date") ? "datetime"
                : Regex.IsMatch(declarado, "float|real|double") ? "float" : Regex.IsMatch(declarado, "char|text") ? "nvarchar"
                : Regex.IsMatch(declarado, "binary|image|blob") ? "varbinary"
                : valor is long || valor is int ? "bigint" : valor is double ? "float" : valor is decimal ? "decimal"
                : valor is DateTime ? "datetime" : valor is byte[] ? "varbinary" : valor is bool ? "bit" : "nvarchar";
            // A decimal column whose declared type gives no scale is reported with scale 4,
            // whatever scale its values have.
            return new Columna { Nombre = nombre, Tipo = tipo, Escala = escala.Success ? byte.Parse(escala.Groups[1].Value) : (byte)4 };
        }

        /// <summary>Converts a procedure argument to its parameter's declared T-SQL type.</summary>
        private static object Convertir(object valor, string tipo)
        {
            if (valor == null || valor is DBNull) return null;
            var c = CultureInfo.InvariantCulture;
            if (tipo.Contains("int")) return Convert.ToInt64(valor, c);
            // Decimal, numeric and money arguments become double here, so they lose the exact
            // precision SQL Server keeps for those types.
            if (Regex.IsMatch(tipo, "decimal|numeric|money|float|real")) return Convert.ToDouble(valor, c);
            if (tipo.Contains("date")) return Convert.ToDateTime(valor, c);
            if (tipo.Contains("bit")) return Convert.ToBoolean(valor, c);
            if (Regex.IsMatch(tipo, "char|text")) return Convert.ToString(valor, c);
            return valor;
        }

        /// <summary>An EXEC argument: a @parameter, NULL, a quoted string or a number.</summary>
        private static object Valor(string argumento, Dictionary<string, object> parametros)
        {
            argumento = argumento.Trim();
            if (argumento.StartsWith("@")) return parametros.TryGetValue(argumento, out var valor) ? valor : null;
            if (argumento.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            if (argumento.StartsWith("'")) return argumento.Substring(1, argumento.Length - 2).Replace("''", "'");
            return decimal.Parse(argumento, CultureInfo.InvariantCulture);
        }

        /// <summary>T-SQL to SQLite: drops the dbo schema, N'' prefixes and (max); TOP (n) becomes LIMIT n.</summary>
        private static string Traducir(string sql)
        {
            sql = Regex.Replace(sql, @"\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(?<![\w'])N?'(?:[^']|'')*'", m => m.Value.TrimStart('N'));
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase).Trim();
            var top = Regex.Match(sql, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            // Only a TOP right after the opening SELECT is rewritten; SQL Server also accepts TOP
            // in subqueries, after DISTINCT and in UPDATE or DELETE, and those reach SQLite
            // unchanged here.
            return top.Success ? "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
        }

        /// <summary>Splits on a separator that stands outside quotes and parentheses.</summary>
        private static List<string> Dividir(string texto, char separador)
        {
            var partes = new List<string>();
            int inicio = 0, nivel = 0;
            var comillas = false;
            for (var i = 0; i <= texto.Length; i++)
            {
                if (i == texto.Length || (texto[i] == separador && !comillas && nivel == 0))
                {
                    if (texto.Substring(inicio, i - inicio).Trim().Length > 0) partes.Add(texto.Substring(inicio, i - inicio).Trim());
                    inicio = i + 1;
                }
                else if (texto[i] == '\'') comillas = !comillas;
                else if (!comillas && texto[i] == '(') nivel++;
                else if (!comillas && texto[i] == ')') nivel--;
            }
            return partes;
        }
    }
}
