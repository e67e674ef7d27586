using System.Diagnostics;
using System.IO;

namespace Elnerex.Services.Transformation
{
    /// <summary>
    /// Provides implementation sample to create a execution environment for running
    /// the Player SWF Transformation Java service.
    /// </summary>
    public class JavaExecutableConcrete : IJavaExecutable
    {
        #region Methods

        /// <summary>
        /// Provides implementation sample to create the execution environment for running
        /// the Player SWF Transformation Java service.
        /// </summary>
        /// <param name="pInfo">It contains all required info to create the Java service instance.</param>
        /// <param name="isSocketConnection">true if the socket based approach is used, false for the console based approach.</param>
        /// <returns>Status of transformation if isSocketConnection is false else returns empty string.</returns>
        public string Start(ProcessStartInfo pInfo, bool isSocketConnection)
        {
            string transformationResult = string.Empty;
            // The process is disposed when this block ends, but the child Java process is not
            // killed or waited on here; in socket mode it keeps running after this returns.
            using (Process transformationProcess = Process.Start(pInfo))
            {
                if (!isSocketConnection)
                {
                    // ReadToEnd blocks until the child closes its standard output, which makes the
                    // console approach synchronous. It needs RedirectStandardOutput set in pInfo
                    // or StandardOutput throws.
                    using (StreamReader resultStream = transformationProcess.StandardOutput)
                    {
                        transformationResult = resultStream.ReadToEnd().Trim();
                    }
                }
            }

            // Empty in socket mode, because the status then arrives over the socket instead of
            // standard output.
            return transformationResult;
        }

        #endregion
    }
}
