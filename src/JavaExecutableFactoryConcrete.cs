namespace Elnerex.Services.Transformation
{
    /// <summary>
    /// Implements the factory class for creating concrete java executable.
    /// </summary>
    public class JavaExecutableFactoryConcrete : IJavaExecutableFactory
    {
        #region Methods

        /// <summary>
        /// Factory method to create concrete object of <see cref="JavaExecutableConcrete" />.
        /// </summary>
        /// <returns>A concrete java executable.</returns>
        public IJavaExecutable Factory()
        {
            // A new executable is returned on every call, so callers get no shared state between
            // runs.
            return new JavaExecutableConcrete();
        }

        #endregion
    }
}
