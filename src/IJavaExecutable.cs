using System.Diagnostics;

namespace Elnerex.Services.Transformation
{
    /// <summary>
    /// Interface for Java execution.
    /// </summary>
    public interface IJavaExecutable
    {
        /// <summary>
        /// Provides an interface to create the execution environment for running
        /// the Player SWF Transformation Java service.
        /// </summary>
        /// <param name="pInfo">It contains all required info to create the Java service instance.</param>
        /// <param name="isSocketConnection">true if the socket based approach is used, false for the console based approach.</param>
        /// <returns>transformation result.</returns>
        string Start(ProcessStartInfo pInfo,bool isSocketConnection);
    }
}
