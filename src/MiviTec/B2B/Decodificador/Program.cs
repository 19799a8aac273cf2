/*
 * Console entry point that gives one b2b_Decodifica the file path. It then either prints the
 * element walk or runs the 3B18 decode, printing Depura and then OK or B2B_Error. The exit code is
 * 0 on success and 1 with no argument or on failure.
 */
using System;

namespace MiviTec.B2B.Decodificador
{
    /// <summary>
    /// Arranque de consola: decodifica el archivo 3B18 indicado, o lo recorre con "recorre".
    /// </summary>
    public class Program
    {
        #region METODOS

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Uso: Decodificador <archivo 3B18> [recorre]");
                return 1;
            }

            b2b_Decodifica lo_Decodifica = new b2b_Decodifica();
            lo_Decodifica.Archivo = args[0];

            // Only an exact lowercase "recorre" selects the walk; any other second argument is
            // ignored and the file is decoded.
            if (args.Length > 1 && args[1] == "recorre")
            {
                Console.WriteLine(lo_Decodifica.recorreXML());
                return 0;
            }

            bool lbo_Resultado = lo_Decodifica.b2b_3b18();
            Console.WriteLine(lo_Decodifica.Depura);
            Console.WriteLine(lbo_Resultado ? "OK" : lo_Decodifica.B2B_Error);
            return lbo_Resultado ? 0 : 1;
        }

        #endregion
    }
}
