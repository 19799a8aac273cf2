// Part of the SQL Server stand-in: builds the token stream of one TDS answer and sends it
// in packets of type 0x04.
using System;
using System.IO;
using System.Text;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Respuesta TDS: los tokens se escriben en little-endian y se envian en paquetes de 4096 bytes.
    /// </summary>
    public class RespuestaTds
    {
        public const int TamanoPaquete = 4096;

        private MemoryStream m_Datos = new MemoryStream();

        public void Limpia()
        {
            m_Datos.SetLength(0);
        }

        public void Byte(int valor)
        {
            m_Datos.WriteByte((byte)valor);
        }

        public void Bytes(byte[] valor)
        {
            m_Datos.Write(valor, 0, valor.Length);
        }

        public void Entero(long valor, int tamano)
        {
            for (int i = 0; i < tamano; i++)
            {
                Byte((int)(valor >> (8 * i)));
            }
        }

        /// <summary>
        /// B_VARCHAR: longitud en caracteres en un byte y el texto en UTF-16LE.
        /// </summary>
        public void BVarChar(string valor)
        {
            Byte(valor.Length);
            Bytes(Encoding.Unicode.GetBytes(valor));
        }

        /// <summary>
        /// US_VARCHAR: longitud en caracteres en dos bytes y el texto en UTF-16LE.
        /// </summary>
        public void UsVarChar(string valor)
        {
            Entero(valor.Length, 2);
            Bytes(Encoding.Unicode.GetBytes(valor));
        }

        /// <summary>
        /// Escribe el token y deja dos bytes para su longitud, que CierraToken completa.
        /// </summary>
        public long AbreToken(int token)
        {
            Byte(token);
            Entero(0, 2);
            return m_Datos.Position;
        }

        public void CierraToken(long inicio)
        {
            long l_Fin = m_Datos.Position;
            m_Datos.Position = inicio - 2;
            Entero(l_Fin - inicio, 2);
            m_Datos.Position = l_Fin;
        }

        /// <summary>
        /// ENVCHANGE con valores de texto (base de datos, tamano de paquete).
        /// </summary>
        public void CambioEntorno(int tipo, string nuevo, string anterior)
        {
            long l_Inicio = AbreToken(0xE3);
            Byte(tipo);
            BVarChar(nuevo);
            BVarChar(anterior);
            CierraToken(l_Inicio);
        }

        /// <summary>
        /// ENVCHANGE con valores binarios (colacion, transacciones).
        /// </summary>
        public void CambioEntorno(int tipo, byte[] nuevo, byte[] anterior)
        {
            long l_Inicio = AbreToken(0xE3);
            Byte(tipo);
            Byte(nuevo.Length);
            Bytes(nuevo);
            Byte(anterior.Length);
            Bytes(anterior);
            CierraToken(l_Inicio);
        }

        public void Error(int numero, int clase, string mensaje)
        {
            long l_Inicio = AbreToken(0xAA);
            Entero(numero, 4);
            Byte(1);
            Byte(clase);
            UsVarChar(mensaje);
            BVarChar("SqlServerStandIn");
            BVarChar("");
            Entero(1, 4);
            CierraToken(l_Inicio);
        }

        /// <summary>
        /// DONE; devuelve la posicion de su estado para poder marcarle despues el bit "more".
        /// </summary>
        public long Fin(int estado, int comando, long filas)
        {
            Byte(0xFD);
            long l_Estado = m_Datos.Position;
            Entero(estado, 2);
            Entero(comando, 2);
            Entero(filas, 8);
            return l_Estado;
        }

        public void MarcaMas(long posicionEstado)
        {
            byte[] l_Buffer = m_Datos.GetBuffer();
            l_Buffer[posicionEstado] |= 0x01;
        }

        public void Envia(Stream flujo)
        {
            byte[] l_Datos = m_Datos.ToArray();
            int l_Enviado = 0;
            int l_Paquete = 1;

            do
            {
                int l_Tamano = Math.Min(TamanoPaquete - 8, l_Datos.Length - l_Enviado);
                bool lbo_Ultimo = l_Enviado + l_Tamano == l_Datos.Length;
                byte[] l_Encabezado = { 0x04, (byte)(lbo_Ultimo ? 0x01 : 0x00), (byte)((l_Tamano + 8) >> 8), (byte)(l_Tamano + 8), 0, 0, (byte)l_Paquete++, 0 };
                flujo.Write(l_Encabezado, 0, 8);
                flujo.Write(l_Datos, l_Enviado, l_Tamano);
                l_Enviado += l_Tamano;
            }
            while (l_Enviado < l_Datos.Length);

            flujo.Flush();
            Limpia();
        }
    }
}
