// Stand-in for SQL Server: a TDS 7.x server on 127.0.0.1 that answers System.Data.SqlClient (and EF6
// through it) from BaseDatos over SQLite. No encryption, no credential check.
// Usage: mono SqlServer.exe PORT DATABASE_FILE SCHEMA_SCRIPT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class ServidorTds
    {
        private static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener escucha;
        private readonly BaseDatos baseDatos;

        public ServidorTds(int puerto, string archivo, string guion)
        {
            baseDatos = new BaseDatos(archivo, guion);
            escucha = new TcpListener(IPAddress.Loopback, puerto);
        }

        public int Puerto => ((IPEndPoint)escucha.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var servidor = new ServidorTds(int.Parse(args[0]), args[1], args[2]);
            servidor.Iniciar();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + servidor.Puerto);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            escucha.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var cliente = escucha.AcceptTcpClient();
                    new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Atender(TcpClient cliente)
        {
            using (cliente)
            using (var red = cliente.GetStream())
                try
                {
                    byte[] mensaje;
                    while ((mensaje = Leer(red, out var tipo)) != null)
                    {
                        var salida = new Salida();
                        // Batches, RPCs and transaction requests start with an ALL_HEADERS block.
                        var cuerpo = tipo == 0x01 || tipo == 0x03 || tipo == 0x0E ? BitConverter.ToInt32(mensaje, 0) : 0;
                        switch (tipo)
                        {
                            // The PRELOGIN reply declares encryption unsupported, so no TLS is
                            // negotiated as SQL Server can do.
                            case 0x12: salida.Bytes(0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 10, 50, 0x06, 0x40, 0, 0, 0x02); break;
                            case 0x10: Login(salida); break;
                            case 0x01: Responder(salida, () => baseDatos.Ejecutar(Encoding.Unicode.GetString(mensaje, cuerpo, mensaje.Length - cuerpo), new Dictionary<string, object>()), false); break;
                            case 0x03: Rpc(salida, new BinaryReader(new MemoryStream(mensaje, cuerpo, mensaje.Length - cuerpo))); break;
                            // Transaction requests only answer with an ENVCHANGE for a fixed
                            // descriptor and never start, commit or roll back anything in SQLite,
                            // so a rollback reports success while every change stays written.
                            case 0x0E: Transaccion(salida, BitConverter.ToUInt16(mensaje, cuerpo)); break;
                            // Every other message type, attention included, gets a DONE with the
                            // attention flag; nothing is cancelled, since each request has already
                            // run to completion.
                            default: salida.Done(0xFD, 0x20, 0, 0); break;
                        }
                        Enviar(red, salida.ToArray());
                    }
                }
                catch (IOException)
                {
                }
        }

        /// <summary>Reads one message (its packets joined); null when the client has gone.</summary>
        private static byte[] Leer(Stream red, out byte tipo)
        {
            var mensaje = new MemoryStream();
            tipo = 0;
            byte estado;
            do
            {
                var cabecera = LeerExacto(red, 8);
                if (cabecera == null) return null;
                tipo = cabecera[0];
                estado = cabecera[1];
                var cuerpo = LeerExacto(red, (cabecera[2] << 8 | cabecera[3]) - 8);
                if (cuerpo == null) return null;
                mensaje.Write(cuerpo, 0, cuerpo.Length);
            } while ((estado & 0x01) == 0);
            return mensaje.ToArray();
        }

        private static byte[] LeerExacto(Stream red, int cantidad)
        {
            var datos = new byte[cantidad];
            for (int leidos = 0, n; leidos < cantidad; leidos += n)
                if ((n = red.Read(datos, leidos, cantidad - leidos)) == 0) return null;
            return datos;
        }

        private static void Enviar(Stream red, byte[] datos)
        {
            byte numero = 1;
            for (var inicio = 0; inicio < datos.Length || inicio == 0; inicio += 4088)
            {
                var largo = Math.Min(4088, datos.Length - inicio);
                var ultimo = inicio + largo >= datos.Length;
                var paquete = new byte[largo + 8];
                paquete[0] = 0x04;
                paquete[1] = (byte)(ultimo ? 1 : 0);
                paquete[2] = (byte)((largo + 8) >> 8);
                paquete[3] = (byte)(largo + 8);
                paquete[6] = numero++;
                Array.Copy(datos, inicio, paquete, 8, largo);
                red.Write(paquete, 0, paquete.Length);
                if (ultimo) break;
            }
        }

        private static void Login(Salida salida)
        {
            salida.EnvChange(1, Encoding.Unicode.GetBytes("EFact"), Encoding.Unicode.GetBytes("master"), true);
            salida.EnvChange(7, Intercalacion, new byte[0], false);
            var programa = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            salida.Bytes(0xAD);
            salida.Escritor.Write((ushort)(1 + 4 + 1 + programa.Length + 4));
            salida.Bytes(0x01, 0x74, 0x00, 0x00, 0x04, (byte)(programa.Length / 2));
            salida.Escritor.Write(programa);
            salida.Bytes(10, 50, 0x06, 0x40);
            salida.Done(0xFD, 0, 0, 0);
        }

        private static void Transaccion(Salida salida, ushort pedido)
        {
            var descriptor = BitConverter.GetBytes(1L);
            if (pedido == 5) salida.EnvChange(8, descriptor, new byte[0], false);
            else salida.EnvChange((byte)(pedido == 7 ? 9 : 10), new byte[0], descriptor, false);
            salida.Done(0xFD, 0, 0, 0);
        }

        /// <summary>An RPC: sp_executesql (ProcID 10: statement, declarations, then its parameters) or a procedure by name.</summary>
        private void Rpc(Salida salida, BinaryReader lector)
        {
            Responder(salida, () =>
            {
                var largo = lector.ReadUInt16();
                var nombre = largo == 0xFFFF ? "#" + lector.ReadUInt16() : Encoding.Unicode.GetString(lector.ReadBytes(largo * 2));
                lector.ReadUInt16();
                var parametros = new List<KeyValuePair<string, object>>();
                while (lector.BaseStream.Position < lector.BaseStream.Length)
                {
                    var nombreParametro = Encoding.Unicode.GetString(lector.ReadBytes(lector.ReadByte() * 2));
                    // The status byte is skipped, so output parameters are never sent back as they
                    // are by SQL Server.
                    lector.ReadByte();
                    parametros.Add(new KeyValuePair<string, object>(nombreParametro, LeerValor(lector)));
                }
                var nombrados = parametros.Where(p => p.Key.Length > 0)
                    .ToDictionary(p => p.Key.StartsWith("@") ? p.Key : "@" + p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                // Only sp_executesql (ProcID 10) is handled among system procedures called by ID;
                // any other ID becomes a name such as "#11" that no loaded procedure matches, so
                // it fails.
                return nombre == "#10"
                    ? baseDatos.Ejecutar((string)parametros[0].Value, nombrados)
                    : baseDatos.EjecutarProcedimiento(nombre, new List<object>(),
                        nombrados.ToDictionary(p => p.Key.Substring(1), p => p.Value, StringComparer.OrdinalIgnoreCase));
            }, true);
        }

        /// <summary>Writes each result set or count, or the error as an ERROR token that SqlClient raises.</summary>
        private static void Responder(Salida salida, Func<List<Resultado>> ejecutar, bool procedimiento)
        {
            List<Resultado> resultados;
            try
            {
                resultados = ejecutar();
            }
            catch (Exception ex)
            {
                var texto = Encoding.Unicode.GetBytes(ex.Message);
                var servidor = Encoding.Unicode.GetBytes("SqlServer");
                salida.Bytes(0xAA);
                salida.Escritor.Write((ushort)(4 + 1 + 1 + 2 + texto.Length + 1 + servidor.Length + 1 + 4));
                // Every failure is reported as error 50000, severity 16, state 1, not the number
                // SQL Server would give the error.
                salida.Escritor.Write(50000);
                salida.Bytes(1, 16);
                salida.Escritor.Write((ushort)(texto.Length / 2));
                salida.Escritor.Write(texto);
                salida.Bytes((byte)(servidor.Length / 2));
                salida.Escritor.Write(servidor);
                salida.Bytes(0);
                salida.Escritor.Write(1);
                salida.Done(procedimiento ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
                return;
            }
            for (var i = 0; i < resultados.Count; i++)
            {
                var resultado = resultados[i];
                if (resultado.Columnas != null) salida.Filas(resultado);
                var mas = procedimiento || i < resultados.Count - 1 ? 0x01 : 0;
                salida.Done(procedimiento ? (byte)0xFF : (byte)0xFD, (ushort)(0x10 | mas), (ushort)(resultado.Columnas != null ? 0xC1 : 0), resultado.Cuenta);
            }
            if (procedimiento)
            {
                // The return status is always 0, whatever the procedure did.
                salida.Bytes(0x79);
                salida.Escritor.Write(0);
                salida.Done(0xFE, 0, 0, 0);
            }
            else if (resultados.Count == 0) salida.Done(0xFD, 0, 0, 0);
        }

        private static object LeerValor(BinaryReader lector)
        {
            var tipo = lector.ReadByte();
            switch (tipo)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    lector.ReadByte();
                    var datos = lector.ReadBytes(lector.ReadByte());
                    if (datos.Length == 0) return null;
                    if (tipo == 0x68) return datos[0] != 0;
                    if (tipo == 0x6D) return datos.Length == 4 ? BitConverter.ToSingle(datos, 0) : BitConverter.ToDouble(datos, 0);
                    if (tipo == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(datos, 0)).AddMilliseconds(BitConverter.ToUInt32(datos, 4) * 10 / 3.0);
                    return datos.Length == 1 ? datos[0] : datos.Length == 2 ? BitConverter.ToInt16(datos, 0)
                        : datos.Length == 4 ? BitConverter.ToInt32(datos, 0) : (object)BitConverter.ToInt64(datos, 0);
                }
                case 0x6A: case 0x6C:
                {
                    lector.ReadBytes(2);
                    var escala = lector.ReadByte();
                    var largo = lector.ReadByte();
                    if (largo == 0) return null;
                    var positivo = lector.ReadByte() == 1;
                    var valor = (decimal)new BigInteger(lector.ReadBytes(largo - 1).Concat(new byte[] { 0 }).ToArray()) / (decimal)Math.Pow(10, escala);
                    return positivo ? valor : -valor;
                }
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                {
                    var maximo = lector.ReadUInt16();
                    if (tipo != 0xA5 && tipo != 0xAD) lector.ReadBytes(5);
                    byte[] datos;
                    if (maximo == 0xFFFF)
                    {
                        if (lector.ReadUInt64() == ulong.MaxValue) return null;
                        var plp = new MemoryStream();
                        for (uint trozo; (trozo = lector.ReadUInt32()) != 0;) plp.Write(lector.ReadBytes((int)trozo), 0, (int)trozo);
                        datos = plp.ToArray();
                    }
                    else
                    {
                        var largo = lector.ReadUInt16();
                        if (largo == 0xFFFF) return null;
                        datos = lector.ReadBytes(largo);
                    }
                    return Texto(tipo, datos);
                }
                case 0x63: case 0x23: case 0x22:
                {
                    lector.ReadInt32();
                    if (tipo != 0x22) lector.ReadBytes(5);
                    var largo = lector.ReadInt32();
                    return largo < 0 ? null : Texto(tipo, lector.ReadBytes(largo));
                }
                default:
                    // Any parameter type not listed (uniqueidentifier, datetime2, time and others)
                    // throws, and the caller gets that message as an ERROR token instead of the
                    // value being accepted.
                    throw new NotSupportedException("TDS type 0x" + tipo.ToString("X2"));
            }
        }

        private static object Texto(byte tipo, byte[] datos)
        {
            if (tipo == 0xE7 || tipo == 0xEF || tipo == 0x63) return Encoding.Unicode.GetString(datos);
            if (tipo == 0xA7 || tipo == 0xAF || tipo == 0x23) return Encoding.GetEncoding(1252).GetString(datos);
            return datos;
        }

        /// <summary>The tokens of one reply.</summary>
        private class Salida
        {
            private readonly MemoryStream memoria = new MemoryStream();
            public readonly BinaryWriter Escritor;

            public Salida() { Escritor = new BinaryWriter(memoria); }

            public byte[] ToArray() { Escritor.Flush(); return memoria.ToArray(); }

            public void Bytes(params byte[] datos) => Escritor.Write(datos);

            public void Done(byte token, ushort estado, ushort comando, long cuenta)
            {
                Bytes(token);
                Escritor.Write(estado);
                Escritor.Write(comando);
                Escritor.Write(cuenta);
            }

            /// <summary>An ENVCHANGE; texto says the values are B_VARCHAR (length in characters) not B_VARBYTE.</summary>
            public void EnvChange(byte tipo, byte[] nuevo, byte[] anterior, bool texto)
            {
                Bytes(0xE3);
                Escritor.Write((ushort)(3 + nuevo.Length + anterior.Length));
                Bytes(tipo, (byte)(texto ? nuevo.Length / 2 : nuevo.Length));
                Escritor.Write(nuevo);
                Bytes((byte)(texto ? anterior.Length / 2 : anterior.Length));
                Escritor.Write(anterior);
            }

            /// <summary>COLMETADATA and a ROW for each row.</summary>
            public void Filas(Resultado resultado)
            {
                Bytes(0x81);
                Escritor.Write((ushort)resultado.Columnas.Count);
                foreach (var columna in resultado.Columnas)
                {
                    Escritor.Write(0);
                    Escritor.Write((ushort)0x0001);
                    switch (columna.Tipo)
                    {
                        case "int": Bytes(0x26, 4); break;
                        case "bigint": Bytes(0x26, 8); break;
                        case "bit": Bytes(0x68, 1); break;
                        case "float": Bytes(0x6D, 8); break;
                        case "datetime": Bytes(0x6F, 8); break;
                        case "decimal": Bytes(0x6A, 17, 38, columna.Escala); break;
                        // Binary and text columns are always described as varbinary(max) and
                        // nvarchar(max), whatever length or varchar type the schema declares.
                        case "varbinary": Bytes(0xA5, 0xFF, 0xFF); break;
                        default: Bytes(0xE7, 0xFF, 0xFF); Bytes(Intercalacion); break;
                    }
                    Bytes((byte)columna.Nombre.Length);
                    Escritor.Write(Encoding.Unicode.GetBytes(columna.Nombre));
                }
                foreach (var fila in resultado.Filas)
                {
                    Bytes(0xD1);
                    for (var i = 0; i < fila.Length; i++) Valor(resultado.Columnas[i], fila[i]);
                }
            }

            private void Valor(Columna columna, object valor)
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;
                if (valor == null && (columna.Tipo == "nvarchar" || columna.Tipo == "varbinary"))
                {
                    Escritor.Write(ulong.MaxValue);
                    return;
                }
                if (valor == null)
                {
                    Bytes(0);
                    return;
                }
                switch (columna.Tipo)
                {
                    case "int": Bytes(4); Escritor.Write(Convert.ToInt32(valor, c)); break;
                    case "bigint": Bytes(8); Escritor.Write(Convert.ToInt64(valor, c)); break;
                    case "bit": Bytes(1, (byte)(Convert.ToBoolean(valor, c) ? 1 : 0)); break;
                    case "float": Bytes(8); Escritor.Write(Convert.ToDouble(valor, c)); break;
                    case "datetime":
                        var fecha = Convert.ToDateTime(valor, c);
                        Bytes(8);
                        Escritor.Write((int)(fecha.Date - new DateTime(1900, 1, 1)).TotalDays);
                        Escritor.Write((uint)Math.Round(fecha.TimeOfDay.TotalMilliseconds * 3 / 10));
                        break;
                    case "decimal":
                        var entero = new BigInteger(decimal.Round(Convert.ToDecimal(valor, c) * (decimal)Math.Pow(10, columna.Escala)));
                        var magnitud = BigInteger.Abs(entero).ToByteArray();
                        Bytes(17, (byte)(entero.Sign < 0 ? 0 : 1));
                        Escritor.Write(magnitud.Concat(new byte[16]).Take(16).ToArray());
                        break;
                    default:
                        var datos = valor as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(valor, c));
                        Escritor.Write((ulong)datos.Length);
                        if (datos.Length > 0)
                        {
                            Escritor.Write((uint)datos.Length);
                            Escritor.Write(datos);
                        }
                        Escritor.Write(0u);
                        break;
                }
            }
        }
    }
}
