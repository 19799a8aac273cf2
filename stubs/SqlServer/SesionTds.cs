// Part of the SQL Server stand-in: one client's TDS session, with its own PostgreSQL connection.
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Atiende PRELOGIN, LOGIN7, lotes SQL y peticiones de transaccion de un cliente.
    /// </summary>
    public class SesionTds
    {
        private static readonly byte[] m_Colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex m_Use = new Regex(@"^\s*use\s+\[?(.+?)\]?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex m_Exec = new Regex(@"^\s*exec(?:ute)?\s+(\w+)(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private TcpClient m_Cliente;
        private NetworkStream m_Flujo;
        private RespuestaTds m_Respuesta = new RespuestaTds();
        private NpgsqlConnection m_Postgres = null;
        private bool m_EnTransaccion = false;
        private long m_IdTransaccion = 0;

        public SesionTds(TcpClient cliente)
        {
            m_Cliente = cliente;
            m_Flujo = cliente.GetStream();
        }

        #region METODOS

        public void Atiende()
        {
            try
            {
                int l_Tipo, l_Estado;
                byte[] l_Mensaje;
                bool lbo_Sigue = true;

                while (lbo_Sigue && (l_Mensaje = LeeMensaje(out l_Tipo, out l_Estado)) != null)
                {
                    // Only an open PostgreSQL transaction is rolled back when a message carries
                    // the reset-connection bit 0x08. SQL Server also resets other session state on
                    // this bit, such as temporary tables and SET options.
                    if ((l_Estado & 0x08) != 0 && m_EnTransaccion)
                    {
                        EjecutaTransaccion("ROLLBACK");
                    }

                    // Other message types, such as attention (0x06), get an empty packet back in
                    // this stub. SQL Server instead answers an attention with a DONE carrying the
                    // attention bit.
                    switch (l_Tipo)
                    {
                        case 0x12:
                            Prelogin();
                            break;
                        case 0x10:
                            lbo_Sigue = Login(l_Mensaje);
                            break;
                        case 0x01:
                            Lote(l_Mensaje);
                            break;
                        case 0x0E:
                            Transaccion(l_Mensaje);
                            break;
                    }

                    m_Respuesta.Envia(m_Flujo);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (m_Postgres != null)
                {
                    m_Postgres.Dispose();
                }
                m_Cliente.Close();
            }
        }

        /// <summary>
        /// Junta los paquetes de un mensaje hasta el que trae el bit de fin (0x01) en su estado.
        /// </summary>
        private byte[] LeeMensaje(out int tipo, out int estado)
        {
            MemoryStream lo_Mensaje = new MemoryStream();
            byte[] l_Encabezado = new byte[8];
            tipo = 0;
            estado = 0;

            do
            {
                if (!Lee(l_Encabezado))
                {
                    return null;
                }
                if (lo_Mensaje.Length == 0)
                {
                    tipo = l_Encabezado[0];
                    estado = l_Encabezado[1];
                }
                byte[] l_Datos = new byte[((l_Encabezado[2] << 8) | l_Encabezado[3]) - 8];
                if (!Lee(l_Datos))
                {
                    return null;
                }
                lo_Mensaje.Write(l_Datos, 0, l_Datos.Length);
            }
            while ((l_Encabezado[1] & 0x01) == 0);

            return lo_Mensaje.ToArray();
        }

        private bool Lee(byte[] buffer)
        {
            int l_Leido = 0;
            while (l_Leido < buffer.Length)
            {
                int l_Parte = m_Flujo.Read(buffer, l_Leido, buffer.Length - l_Leido);
                if (l_Parte == 0)
                {
                    return false;
                }
                l_Leido += l_Parte;
            }
            return true;
        }

        /// <summary>
        /// VERSION, ENCRYPTION 0x02 (sin cifrado), INSTOPT, THREADID y MARS.
        /// </summary>
        private void Prelogin()
        {
            int[] l_Opciones = { 0x00, 0x01, 0x02, 0x03, 0x04 };
            int[] l_Tamanos = { 6, 1, 1, 4, 1 };
            int l_Desplazamiento = l_Opciones.Length * 5 + 1;

            for (int i = 0; i < l_Opciones.Length; i++)
            {
                m_Respuesta.Byte(l_Opciones[i]);
                m_Respuesta.Byte(l_Desplazamiento >> 8);
                m_Respuesta.Byte(l_Desplazamiento);
                m_Respuesta.Byte(0);
                m_Respuesta.Byte(l_Tamanos[i]);
                l_Desplazamiento += l_Tamanos[i];
            }
            m_Respuesta.Byte(0xFF);
            m_Respuesta.Bytes(new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 });
            // Encryption is answered as not supported (0x02), so login and all traffic stay
            // unencrypted, whereas SQL Server can negotiate TLS.
            m_Respuesta.Bytes(new byte[] { 0x02, 0x00, 0, 0, 0, 0, 0x00 });
        }

        private static string CadenaLogin(byte[] mensaje, int posicion)
        {
            int l_Desplazamiento = BitConverter.ToUInt16(mensaje, posicion);
            int l_Largo = BitConverter.ToUInt16(mensaje, posicion + 2);
            return Encoding.Unicode.GetString(mensaje, l_Desplazamiento, l_Largo * 2);
        }

        /// <summary>
        /// Abre la conexion a PostgreSQL con el usuario, la contrasena y la base del LOGIN7.
        /// </summary>
        private bool Login(byte[] mensaje)
        {
            string l_Usuario = CadenaLogin(mensaje, 40);
            string l_Base = CadenaLogin(mensaje, 68);
            int l_InicioClave = BitConverter.ToUInt16(mensaje, 44);
            byte[] l_Clave = new byte[BitConverter.ToUInt16(mensaje, 46) * 2];

            for (int i = 0; i < l_Clave.Length; i++)
            {
                int l_Byte = mensaje[l_InicioClave + i] ^ 0xA5;
                l_Clave[i] = (byte)(((l_Byte << 4) | (l_Byte >> 4)) & 0xFF);
            }

            NpgsqlConnectionStringBuilder lo_Cadena = new NpgsqlConnectionStringBuilder();
            lo_Cadena.Host = "localhost";
            lo_Cadena.Username = l_Usuario;
            lo_Cadena.Password = Encoding.Unicode.GetString(l_Clave);
            if (l_Base != "")
            {
                lo_Cadena.Database = l_Base;
            }

            try
            {
                m_Postgres = new NpgsqlConnection(lo_Cadena.ConnectionString);
                m_Postgres.Open();
            }
            catch (NpgsqlException)
            {
                m_Respuesta.Error(18456, 14, "Login failed for user '" + l_Usuario + "'.");
                m_Respuesta.Fin(0x02, 0, 0);
                return false;
            }

            m_Respuesta.CambioEntorno(1, m_Postgres.Database, "master");
            m_Respuesta.CambioEntorno(7, m_Colacion, new byte[0]);
            m_Respuesta.CambioEntorno(4, RespuestaTds.TamanoPaquete.ToString(), RespuestaTds.TamanoPaquete.ToString());

            long l_Inicio = m_Respuesta.AbreToken(0xAD);
            m_Respuesta.Byte(1);
            m_Respuesta.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            m_Respuesta.BVarChar("Microsoft SQL Server");
            m_Respuesta.Bytes(new byte[] { 16, 0, 0x0F, 0xA0 });
            m_Respuesta.CierraToken(l_Inicio);
            m_Respuesta.Fin(0, 0, 0);
            return true;
        }

        /// <summary>
        /// Lote SQL: "use [X]" cambia de base, "exec sp @p = v" llama a la funcion y lo demas corre tal cual.
        /// </summary>
        private void Lote(byte[] mensaje)
        {
            int l_Encabezados = BitConverter.ToInt32(mensaje, 0);
            string l_Texto = Encoding.Unicode.GetString(mensaje, l_Encabezados, mensaje.Length - l_Encabezados);

            try
            {
                Match lo_Use = m_Use.Match(l_Texto);
                if (lo_Use.Success)
                {
                    string l_Anterior = m_Postgres.Database;
                    string l_Nueva = lo_Use.Groups[1].Value.Replace("]]", "]");
                    if (l_Nueva != l_Anterior)
                    {
                        m_Postgres.ChangeDatabase(l_Nueva);
                    }
                    m_Respuesta.CambioEntorno(1, l_Nueva, l_Anterior);
                    m_Respuesta.Fin(0, 0, 0);
                    return;
                }

                Match lo_Exec = m_Exec.Match(l_Texto);
                if (lo_Exec.Success)
                {
                    // A stored procedure call becomes a select from the PostgreSQL function of
                    // that name with named arguments, unlike SQL Server, which runs the procedure
                    // itself; only the function's rows come back.
                    l_Texto = "select * from " + lo_Exec.Groups[1].Value + "(" + Argumentos(lo_Exec.Groups[2].Value) + ")";
                }

                Ejecuta(l_Texto);
            }
            catch (NpgsqlException ex)
            {
                ErrorPostgres(ex);
            }
        }

        /// <summary>
        /// "@p = valor" pasa a "p => valor"; lo que esta entre comillas queda igual.
        /// </summary>
        private static string Argumentos(string texto)
        {
            StringBuilder lo_Argumentos = new StringBuilder();
            bool lbo_EnComillas = false;

            foreach (char l_Caracter in texto)
            {
                if (l_Caracter == '\'')
                {
                    lbo_EnComillas = !lbo_EnComillas;
                }

                if (lbo_EnComillas || l_Caracter == '\'')
                {
                    lo_Argumentos.Append(l_Caracter);
                }
                else if (l_Caracter == '=')
                {
                    lo_Argumentos.Append("=>");
                }
                else if (l_Caracter != '@')
                {
                    lo_Argumentos.Append(l_Caracter);
                }
            }

            return lo_Argumentos.ToString();
        }

        /// <summary>
        /// Cada conjunto de resultados va como COLMETADATA, ROW y DONE; sin conjuntos, un DONE con las filas afectadas.
        /// </summary>
        private void Ejecuta(string sentencia)
        {
            long l_UltimoFin = -1;

            using (NpgsqlCommand lo_Comando = new NpgsqlCommand(sentencia, m_Postgres))
            using (NpgsqlDataReader lo_Lector = lo_Comando.ExecuteReader())
            {
                do
                {
                    if (lo_Lector.FieldCount == 0)
                    {
                        continue;
                    }
                    if (l_UltimoFin >= 0)
                    {
                        m_Respuesta.MarcaMas(l_UltimoFin);
                    }

                    int[] l_Enteros = Columnas(lo_Lector);
                    long l_Filas = 0;

                    while (lo_Lector.Read())
                    {
                        m_Respuesta.Byte(0xD1);
                        for (int i = 0; i < lo_Lector.FieldCount; i++)
                        {
                            Valor(lo_Lector.IsDBNull(i) ? null : lo_Lector.GetValue(i), l_Enteros[i]);
                        }
                        l_Filas++;
                    }

                    l_UltimoFin = m_Respuesta.Fin(0x10, 0xC1, l_Filas);
                }
                while (lo_Lector.NextResult());

                if (l_UltimoFin < 0)
                {
                    m_Respuesta.Fin(0x10, 0, Math.Max(lo_Lector.RecordsAffected, 0));
                }
            }
        }

        /// <summary>
        /// COLMETADATA: smallint, integer y bigint como INTN, lo demas como NVARCHAR(4000).
        /// Devuelve el tamano de cada columna entera, o 0 para las de texto.
        /// </summary>
        private int[] Columnas(NpgsqlDataReader lector)
        {
            int[] l_Enteros = new int[lector.FieldCount];

            m_Respuesta.Byte(0x81);
            m_Respuesta.Entero(lector.FieldCount, 2);
            for (int i = 0; i < lector.FieldCount; i++)
            {
                Type lo_Tipo = lector.GetFieldType(i);
                // Only smallint, integer and bigint keep an integer type. Every other column, such
                // as numeric, date or boolean, goes out as NVARCHAR text, while SQL Server
                // describes each column with its own type.
                l_Enteros[i] = lo_Tipo == typeof(short) ? 2 : lo_Tipo == typeof(int) ? 4 : lo_Tipo == typeof(long) ? 8 : 0;

                m_Respuesta.Entero(0, 4);
                m_Respuesta.Entero(0x0001, 2);
                if (l_Enteros[i] > 0)
                {
                    m_Respuesta.Byte(0x26);
                    m_Respuesta.Byte(l_Enteros[i]);
                }
                else
                {
                    m_Respuesta.Byte(0xE7);
                    m_Respuesta.Entero(8000, 2);
                    m_Respuesta.Bytes(m_Colacion);
                }
                m_Respuesta.BVarChar(lector.GetName(i));
            }

            return l_Enteros;
        }

        private void Valor(object valor, int tamanoEntero)
        {
            if (tamanoEntero > 0)
            {
                m_Respuesta.Byte(valor == null ? 0 : tamanoEntero);
                if (valor != null)
                {
                    m_Respuesta.Entero(Convert.ToInt64(valor), tamanoEntero);
                }
            }
            else if (valor == null)
            {
                m_Respuesta.Entero(0xFFFF, 2);
            }
            else
            {
                byte[] l_Texto = Encoding.Unicode.GetBytes(Convert.ToString(valor, CultureInfo.InvariantCulture));
                m_Respuesta.Entero(l_Texto.Length, 2);
                m_Respuesta.Bytes(l_Texto);
            }
        }

        /// <summary>
        /// Peticion del administrador de transacciones: 5 inicia, 7 confirma y 8 deshace.
        /// </summary>
        private void Transaccion(byte[] mensaje)
        {
            // Requests other than 5, 7 and 8, such as save points, only get a DONE here and change
            // nothing. Transaction descriptors are a per-session counter.
            int l_Peticion = BitConverter.ToUInt16(mensaje, BitConverter.ToInt32(mensaje, 0));
            byte[] l_Id = BitConverter.GetBytes(m_IdTransaccion);

            try
            {
                switch (l_Peticion)
                {
                    case 5:
                        EjecutaTransaccion("BEGIN");
                        m_IdTransaccion++;
                        m_Respuesta.CambioEntorno(8, BitConverter.GetBytes(m_IdTransaccion), new byte[0]);
                        break;
                    case 7:
                        EjecutaTransaccion("COMMIT");
                        m_Respuesta.CambioEntorno(9, new byte[0], l_Id);
                        break;
                    case 8:
                        EjecutaTransaccion("ROLLBACK");
                        m_Respuesta.CambioEntorno(10, new byte[0], l_Id);
                        break;
                }
                m_Respuesta.Fin(0, 0, 0);
            }
            catch (NpgsqlException ex)
            {
                ErrorPostgres(ex);
            }
        }

        /// <summary>
        /// Descarta lo que ya se habia escrito y responde ERROR (clase 16) con el mensaje de PostgreSQL.
        /// </summary>
        private void ErrorPostgres(NpgsqlException ex)
        {
            m_Respuesta.Limpia();
            // Every PostgreSQL error goes out as number 50000 with class 16, where SQL Server
            // gives each error its own number and severity.
            m_Respuesta.Error(50000, 16, ex is PostgresException ? ((PostgresException)ex).MessageText : ex.Message);
            m_Respuesta.Fin(0x02, 0, 0);
        }

        private void EjecutaTransaccion(string sentencia)
        {
            using (NpgsqlCommand lo_Comando = new NpgsqlCommand(sentencia, m_Postgres))
            {
                lo_Comando.ExecuteNonQuery();
            }
            m_EnTransaccion = sentencia == "BEGIN";
        }

        #endregion
    }
}
