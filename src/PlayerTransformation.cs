using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Elnerex.TransformationServices;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Elnerex.Services.Transformation
{
    /// <summary>
    /// Provides implementation to create the environment for running the Player SWF
    /// Transformation service and returns the transformation status.
    /// </summary>
    public class PlayerTransformation
    {
        #region Variables

        /// <summary>
        /// Status expected from the Player SWF Transformation java service on success.
        /// </summary>
        private const string EXPECTED_RESULT = "Player SWF Transformation Completed";

        /// <summary>
        /// Error message that gets displayed when exporting fails due to some reason.
        /// </summary>
        private const string ERROR_EXPORT = "Error while exporting. Please try again.";

        /// <summary>
        /// Error message that gets displayed when PDF file creation fails due to some reason.
        /// </summary>
        private const string ERROR_PDF_FILE = "Unable to create PDF file.";

        /// <summary>
        /// Error message that gets displayed when the passed-in MindManager player file location is not present.
        /// </summary>
        private const string ERROR_MM_PLAYER_FILE = "MindManager player file not present at the specified location.";

        /// <summary>
        /// Error message that gets displayed when the passed-in xml file location to be injected in swf is not present.
        /// </summary>
        private const string ERROR_INPUT_FILE =
            "Input mmap/dmap XML file not present at the specified location.";

        private const string ERROR_JAVA_EXECUTABLE = "Java executable not present at the specified location.";
        private const string ERROR_PLAYER_JAVA_SERVICE =
            "Player transformation Java service API not present at the specified location.";
        private const string ERROR_OUTPUT_PDF = "The output file should be a PDF file.";
        private const string ERROR_OUTPUT_SWF = "The output file should be a SWF file";

        /// <summary>
        /// Time in microseconds the socket approach waits for the Java tool to connect back.
        /// </summary>
        private const int SOCKET_CONNECT_TIMEOUT = 60 * 1000 * 1000;

        #endregion

        /// <summary>
        /// Creates a  PlayerTransformation instance. 
        /// </summary>
        /// <param name="factory">factory Contains the required environment details.</param>
        public PlayerTransformation(IJavaExecutableFactory factory)
        {
            _factory = factory;
        }
        #region Methods
        /// <summary>
        /// main method for debug purpose
        /// </summary>
        /// <param name="args">input arguments</param>
        private static void Main(string[] args)
        {
            try
            {
                string rawSwfFile = "C:/Projects/Transformation/lassen/transform/data/INPUT/PlayerSWFTransformation/" +
                      "MindManagerPlayer_2.4.109/MindManagerPlayer.swf";
                string xmlToInject = "C:/Projects/Transformation/lassen/transform/data/INPUT/PlayerSWFTransformation/" +
                                     "MapContents.dmap";
                string outputSwfFile = "C:/Projects/Transformation/lassen/transform/data/OUTPUT/PlayerSWFTransformation" +
                   "/test.swf";
                bool retrieveAsPdf = false;
                string currentCultureName = CultureInfo.CurrentCulture.Name;
                string javaLocation = "C:/Tools/Java/jre6/bin/java.exe";
                string playerJarFile = "C:/Projects/Transformation/lassen/transform" +
                    "/playerSWFTransformation/playerSWFTransformation.jar";

                PlayerTransformation playerTransformation = new PlayerTransformation(new JavaExecutableFactoryConcrete());
                playerTransformation.PlayerTransformationConsole(rawSwfFile, xmlToInject, outputSwfFile,
                    retrieveAsPdf, currentCultureName, javaLocation, playerJarFile);

                int socketPort = 4444;
                playerTransformation.PlayerTransformationSocket(rawSwfFile, xmlToInject, outputSwfFile,
                    retrieveAsPdf, currentCultureName, socketPort, javaLocation, playerJarFile);
            }
            catch (Exception exp)
            {
                Console.WriteLine("Error " + exp.StackTrace);
            }
        }

        /// <summary>
        /// Console based approach creates the environment for
        /// running the Player SWF Transformation service and returns the transformation status.
        /// </summary>
        /// <param name="rawSWFFileLocation">Specifies the MindManager player.</param>
        /// <param name="xmlToInjectLocation">Specifies the mmap/dmap to be injected in the swf.</param>
        /// <param name="outputFileLocation">Specifies the destination output path.</param>
        /// <param name="isPDFRequest">Specifies whether pdf file is requested.</param>
        /// <param name="currentCultureName">Holds the current culture thread language name.</param>
        /// <param name="javaExecutableLocation">Java executable location.</param>
        /// <param name="playerTransformationJavaFileLocation">Player transformation Java executable jar location.</param>
        /// <returns>Status of transformation.</returns>
        public string PlayerTransformationConsole(string rawSWFFileLocation,
            string xmlToInjectLocation, string outputFileLocation,
            bool isPDFRequest, string currentCultureName, string javaExecutableLocation, string 
            playerTransformationJavaFileLocation)
        {
            string transformationStatus = string.Empty;
            validateFilePaths(rawSWFFileLocation, xmlToInjectLocation,
                outputFileLocation, isPDFRequest, javaExecutableLocation, playerTransformationJavaFileLocation);

            string swfOutputFileLocation = outputFileLocation;
            if (isPDFRequest)
            {
                // The SWF is written beside the requested PDF and later removed by CreatePDF.
                swfOutputFileLocation = Path.ChangeExtension(outputFileLocation, ".swf");
            }
            string rawSWFFileLocationTemp = rawSWFFileLocation;
            // Paths holding OtherLetter characters are swapped for a "temp_" plus GUID name in the
            // same folder, so the Java tool only ever sees Latin-letter file names; only the file
            // name changes, so the folder part must not itself need the swap.
            bool rawSWFLocationContainsUnicode = containsUnicode(rawSWFFileLocation);
            if (rawSWFLocationContainsUnicode)
            {
                string fileDirName = Path.GetDirectoryName(rawSWFFileLocation);
                rawSWFFileLocationTemp = fileDirName + Path.DirectorySeparatorChar + "temp_" + Guid.NewGuid().ToString() + Path.GetExtension(rawSWFFileLocation);
                // Overwrite is true here; the GUID name makes a clash unlikely anyway.
                File.Copy(rawSWFFileLocation, rawSWFFileLocationTemp, true);
            }
            string xmlToInjectLocationTemp = xmlToInjectLocation;
            bool xmlToInjectLocationContainsUnicode = containsUnicode(xmlToInjectLocation);
            if (xmlToInjectLocationContainsUnicode)
            {
                string fileDirName = Path.GetDirectoryName(xmlToInjectLocation);
                xmlToInjectLocationTemp = fileDirName + Path.DirectorySeparatorChar + "temp_" + 
                    Guid.NewGuid().ToString() + Path.GetExtension(xmlToInjectLocation);
                File.Copy(xmlToInjectLocation, xmlToInjectLocationTemp, true);
            }
            string swfOutputFileLocationTemp = swfOutputFileLocation;
            bool swfOutputFileLocationContainsUnicode = containsUnicode(swfOutputFileLocation);
            if (swfOutputFileLocationContainsUnicode)
            {
                string fileDirName = Path.GetDirectoryName(swfOutputFileLocation);
                // No copy is made for the output; the tool writes to the temporary name and it is
                // moved to the real name afterwards.
                swfOutputFileLocationTemp = fileDirName + Path.DirectorySeparatorChar +
                   "temp_" + Guid.NewGuid().ToString() + Path.GetExtension(swfOutputFileLocation);
            }


            // Argument order is raw SWF, XML, output SWF, PDF flag, culture; the tool reads them
            // by position. The PDF flag is written as "True" or "False".
            string commandLineArguements =
                "\"" + rawSWFFileLocationTemp + "\" \"" + xmlToInjectLocationTemp +
                "\" \"" + swfOutputFileLocationTemp + "\" " + isPDFRequest.ToString() + " " +
                currentCultureName;

            ProcessStartInfo transformationProcessInfo = new ProcessStartInfo();
            transformationProcessInfo.FileName = javaExecutableLocation;
            // UTF-8 file encoding and a heap of 32 MB to 512 MB are set only for the console run;
            // the socket run passes neither.
            transformationProcessInfo.Arguments = " -Dfile.encoding=UTF-8 -Xms32m -Xmx512m -jar \"" +
                playerTransformationJavaFileLocation + "\" " + commandLineArguements;
            transformationProcessInfo.CreateNoWindow = true;
            transformationProcessInfo.UseShellExecute = false;
            // Required, because the executable reads the status from standard output.
            transformationProcessInfo.RedirectStandardOutput = true;

            // Blocks until the Java tool closes its output, so the temporary files below are no
            // longer in use when deleted.
            transformationStatus = _factory.Factory().Start(transformationProcessInfo, false);
              
            if (rawSWFLocationContainsUnicode)
            {
                // This delete may throw, unlike the XML delete below which swallows any failure.
                File.Delete(rawSWFFileLocationTemp);
            }
            if (xmlToInjectLocationContainsUnicode)
            {
                try
                {
                    File.Delete(xmlToInjectLocationTemp);
                }
                catch (Exception)
                {
                }
            }
            // The result is moved only if the tool produced it; an existing file at the real name
            // is deleted first because File.Move will not overwrite.
            if (swfOutputFileLocationContainsUnicode && File.Exists(swfOutputFileLocationTemp))
            {
                if (File.Exists(swfOutputFileLocation))
                {
                    File.Delete(swfOutputFileLocation);
                }
                File.Move(swfOutputFileLocationTemp, swfOutputFileLocation);
            }

            // Any output other than the exact success text, including an empty one, counts as
            // failure. Temporary inputs are already cleaned up by then.
            if (!EXPECTED_RESULT.Equals(transformationStatus.Trim()))
            {
                throw new ArgumentException(ERROR_EXPORT);
            }

            if (isPDFRequest)
            {
                // Runs only after the SWF exists under its real name, since CreatePDF reads it
                // from there.
                CreatePDF(outputFileLocation, swfOutputFileLocation);
            }

            return transformationStatus;
        }
        /// <summary>
        /// Check whether a file name with the specified path contains a Unicode char.
        /// </summary>
        /// <param name="name">name of the file or folder to check.</param>
        /// <returns>true if file contains a Unicode,false otherwise.</returns>
        private bool containsUnicode(string name)
        {
            bool returnValue = false;
            for (int i = 0; i < name.Length; i++)
            {
                // Only OtherLetter counts, such as CJK or Arabic letters; accented Latin letters
                // and Cyrillic are Lu or Ll and do not trigger the copy. An empty name returns
                // false.
                if (char.GetUnicodeCategory(name[i]) == UnicodeCategory.OtherLetter)
                {
                    returnValue = true;
                    break;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// Create the PDF file from the passed-in SWF file.
        /// </summary>
        /// <param name="outputFileLocation">PDF output path and file name.</param>
        /// <param name="swfOutputFileLocation">The filename and path of the SWF from which the PDF file to be created.</param>
        private void CreatePDF(string outputFileLocation, string swfOutputFileLocation)
        {
            // The intermediate SWF is deleted whether or not conversion succeeded, and before any
            // error is thrown.
            bool isSuccess = SwfToPdfConverter.CreatePdfFromSwf(swfOutputFileLocation, outputFileLocation);

            if (File.Exists(swfOutputFileLocation))
            {
               File.Delete(swfOutputFileLocation);
            }
            if (!isSuccess)
            {
                throw new ArgumentException(ERROR_PDF_FILE);
            }
        }


        /// <summary>
        /// Checks whether the passed-in file locations and java location are valid or not.
        /// </summary>
        /// <param name="rawSWFFileLocation">Specifies the MindManager player.</param>
        /// <param name="xmlToInjectLocation">Specifies the mmap/dmap to be injected in the swf.</param>
        /// <param name="outputFileLocation">Specifies the destination output path.</param>
        /// <param name="isPDFRequest">Specifies whether pdf file is requested.</param>
        /// <param name="javaExecutableLocation">Java executable location.</param>
        /// <param name="playerTransformationJavaFileLocation">Player transformation Java executable jar location.</param>
        private void validateFilePaths(string rawSWFFileLocation, string xmlToInjectLocation, string outputFileLocation,
            bool isPDFRequest, string javaExecutableLocation, string playerTransformationJavaFileLocation)
        {
            if (!File.Exists(rawSWFFileLocation))
            {
                throw new ArgumentException(ERROR_MM_PLAYER_FILE);
            }

            if (!File.Exists(xmlToInjectLocation))
            {
                throw new ArgumentException(ERROR_INPUT_FILE);
            }

            if (!File.Exists(javaExecutableLocation))
            {
                throw new ArgumentException(ERROR_JAVA_EXECUTABLE);
            }

            if (!File.Exists(playerTransformationJavaFileLocation))
            {
                throw new ArgumentException(ERROR_PLAYER_JAVA_SERVICE);
            }

            // Extension checks are case-sensitive and compared in the current culture, so ".PDF" or
            // ".SWF" are rejected.
            if (isPDFRequest && !outputFileLocation.EndsWith(".pdf"))
            {
                throw new ArgumentException(ERROR_OUTPUT_PDF);
            }

            if (!isPDFRequest && !outputFileLocation.EndsWith(".swf"))
            {
                throw new ArgumentException(ERROR_OUTPUT_SWF);
            }
        }
        /// <summary>
        /// Socket class based approach creates the environment for running
        /// the Player SWF Transformation service and returns the transformation status.
        /// </summary>
        /// <param name="rawSWFFileLocation">Specifies the MindManager player.</param>
        /// <param name="xmlToInjectLocation">Specifies the mmap/dmap to be injected in the swf.</param>
        /// <param name="outputFileLocation">Specifies the destination output path.</param>
        /// <param name="isPDFRequest">Specifies whether pdf file is requested.</param>
        /// <param name="currentCultureName">Holds the current culture thread language name.</param>
        /// <param name="socketPort">port number to be used to create socket.</param>
        /// <param name="javaExecutableLocation">Java executable location.</param>
        /// <param name="playerTransformationJavaFileLocation">Player transformation Java executable jar location.</param>
        /// <returns>Status of transformation.</returns>
        public string PlayerTransformationSocket(string rawSWFFileLocation,
            string xmlToInjectLocation, string outputFileLocation, bool isPDFRequest, string currentCultureName,
            int socketPort, string javaExecutableLocation, string playerTransformationJavaFileLocation)
        {
            // Zero or negative ports are refused; upper range is left to TcpListener.
            if (0 >= socketPort)
            {
                throw new ArgumentException("Socket Port Number should be greater than 0");
            }
            validateFilePaths(rawSWFFileLocation, xmlToInjectLocation,
                outputFileLocation, isPDFRequest, javaExecutableLocation, playerTransformationJavaFileLocation);

            string swfOutputFileLocation = outputFileLocation;
            if (isPDFRequest)
            {
                swfOutputFileLocation = Path.ChangeExtension(outputFileLocation, ".swf");
            }
            string transformationStatus = string.Empty;
            // The first address for "localhost" is used; the Java tool must connect to that same
            // address and port.
            IPHostEntry localIpHostEntry = Dns.GetHostByName("localhost");
            IPAddress localIpAddress = localIpHostEntry.AddressList[0];
            // create a listener.  
            TcpListener myListener = new TcpListener(localIpAddress, socketPort);
            try
            {
                // The listener starts before the Java process, so its connection attempt cannot
                // arrive before anyone is listening.
                myListener.Start();
                string rawSWFFileLocationTemp = rawSWFFileLocation;
                bool rawSWFLocationContainsUnicode = containsUnicode(rawSWFFileLocation);
                if (rawSWFLocationContainsUnicode)
                {
                    string fileDirName = Path.GetDirectoryName(rawSWFFileLocation);
                    rawSWFFileLocationTemp = fileDirName + Path.DirectorySeparatorChar + "temp_" + Guid.NewGuid().ToString() + Path.GetExtension(rawSWFFileLocation);
                    // Unlike the console path, no overwrite flag is given, so an existing file
                    // with that name throws.
                    File.Copy(rawSWFFileLocation, rawSWFFileLocationTemp);
                }
                string xmlToInjectLocationTemp = xmlToInjectLocation;
                bool xmlToInjectLocationContainsUnicode = containsUnicode(xmlToInjectLocation);
                if (xmlToInjectLocationContainsUnicode)
                {
                    string fileDirName = Path.GetDirectoryName(xmlToInjectLocation);
                    xmlToInjectLocationTemp = fileDirName + Path.DirectorySeparatorChar + "temp_" + Guid.NewGuid().ToString() + Path.GetExtension(xmlToInjectLocation);
                    File.Copy(xmlToInjectLocation, xmlToInjectLocationTemp);
                }
                string swfOutputFileLocationTemp = swfOutputFileLocation;
                bool swfOutputFileLocationContainsUnicode = containsUnicode(swfOutputFileLocation);
                if (swfOutputFileLocationContainsUnicode)
                {
                    string fileDirName = Path.GetDirectoryName(swfOutputFileLocation);
                    swfOutputFileLocationTemp = fileDirName + Path.DirectorySeparatorChar + "temp_" + Guid.NewGuid().ToString() + Path.GetExtension(swfOutputFileLocation);
                }

                // Same argument order as the console run, with the port appended last so the tool
                // knows where to report.
                string commandLineArguements =
                    "\"" + rawSWFFileLocationTemp + "\" \"" + xmlToInjectLocationTemp +
                    "\" \"" + swfOutputFileLocationTemp + "\" " + isPDFRequest.ToString() + " " +
                    currentCultureName + " " + socketPort;

                // create an instance of the class that will run the java transformation
                _factory.Factory();

                ProcessStartInfo transformationProcessInfo = new ProcessStartInfo();
                transformationProcessInfo.FileName = javaExecutableLocation;
                transformationProcessInfo.Arguments = " -jar \"" + playerTransformationJavaFileLocation + "\" " + commandLineArguements;
                transformationProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Returns at once in socket mode; the status comes only through the socket.
                _factory.Factory().Start(transformationProcessInfo, true);

                // wait here for the socket connection; a tool that has not connected in time
                // leaves the status empty, which fails the export below
                using (Socket mySocket = myListener.Server.Poll(SOCKET_CONNECT_TIMEOUT, SelectMode.SelectRead)
                    ? myListener.AcceptSocket() : null)
                {
                    // read back the transformation status
                    byte[] resultBytes = new byte[100];
                    // One Receive reads at most 100 bytes; a status split across packets is read
                    // only in part. Bytes are decoded as ASCII, so non-ASCII text would be
                    // garbled.
                    int bytesReceived = mySocket == null ? 0 : mySocket.Receive(resultBytes);
                    transformationStatus =
                        Encoding.ASCII.GetString(resultBytes, 0, bytesReceived).Trim();

                    // Temporary files are removed only after the status arrives, when the tool has
                    // finished with them, or once the wait for it has run out.
                    if (rawSWFLocationContainsUnicode && File.Exists(rawSWFFileLocationTemp))
                    {
                        File.Delete(rawSWFFileLocationTemp);
                    }
                    if (xmlToInjectLocationContainsUnicode && File.Exists(xmlToInjectLocationTemp))
                    {
                        File.Delete(xmlToInjectLocationTemp);
                    }
                    if (swfOutputFileLocationContainsUnicode && File.Exists(swfOutputFileLocationTemp))
                    {
                        if (File.Exists(swfOutputFileLocation))
                        {
                            File.Delete(swfOutputFileLocation);
                        }
                        File.Move(swfOutputFileLocationTemp, swfOutputFileLocation);
                    }

                    // Must equal the success text exactly after trimming; otherwise the export
                    // fails, after temporary files are cleaned up.
                    if (!EXPECTED_RESULT.Equals(transformationStatus.Trim()))
                    {
                        throw new ArgumentException(ERROR_EXPORT);
                    }

                    if (isPDFRequest)
                    {
                        CreatePDF(outputFileLocation, swfOutputFileLocation);
                    }
                    // Closing here is repeated by the using block's dispose.
                    mySocket?.Close();
                }
            }
            finally
            {
                // The listener is stopped on every path, including thrown errors, so the port is
                // released for the next run.
                myListener.Stop();
            }
            return transformationStatus;
        }
        #endregion

        #region variables
        private IJavaExecutableFactory _factory = null;
        #endregion
    }
}
