using System;
using System.Globalization;

namespace Elnerex.Services.Transformation.Example
{
    /// <summary>
    /// Does a caller's part: exports a map into the player SWF, or into a PDF, through the library.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: player SWF, map XML, output .swf or .pdf, java executable, player transformation jar, [port].
        /// The socket approach is used when a port is given, the console approach otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: <player.swf> <map XML> <output .swf or .pdf> <java executable> " +
                    "<player transformation jar> [port]");
                return 2;
            }
            bool isPDFRequest = args[2].EndsWith(".pdf");
            PlayerTransformation playerTransformation = new PlayerTransformation(new JavaExecutableFactoryConcrete());
            try
            {
                Console.WriteLine(args.Length > 5
                    ? playerTransformation.PlayerTransformationSocket(args[0], args[1], args[2], isPDFRequest,
                        CultureInfo.CurrentCulture.Name, int.Parse(args[5]), args[3], args[4])
                    : playerTransformation.PlayerTransformationConsole(args[0], args[1], args[2], isPDFRequest,
                        CultureInfo.CurrentCulture.Name, args[3], args[4]));
                return 0;
            }
            catch (ArgumentException exp)
            {
                Console.WriteLine(exp.Message);
                return 1;
            }
        }
    }
}
