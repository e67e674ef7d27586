namespace Elnerex.Services.Transformation
{
    /// <summary>
    /// Implements the factory method pattern for object creation
    /// </summary>
    /// <remarks>
    /// Do not use a Factory for simple object construction if the construction 
    /// does not require complex logic. 
    /// The FactoryConcrete class(Derived Class) is responsible for creating an 
    /// object of the Product class Similarly the IJavaExecutableFactory class 
    /// corresponds to the Creator, 
    /// and IJavaExecutable corresponds to the Product.
    /// </remarks>
    public interface IJavaExecutableFactory
    {
        /// <summary>
        /// Factory method to create concrete object of <see cref="IJavaExecutable" />.
        /// </summary>
        /// <returns>A concrete java executable.</returns>
        IJavaExecutable Factory();
    }
}
