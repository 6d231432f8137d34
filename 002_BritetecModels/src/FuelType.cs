namespace Britetec.Models
{
    /// <summary>
    /// Fuel types, user friendly to bind it to controls.
    /// </summary>
    public enum FuelType
    {
        /// <summary>
        /// The members are used by name, and their order sets the underlying integer values.
        /// </summary>
        PETROL,
        DIESEL,
        HYBRID,
        HYBRID_PETROL,
        HYBRID_DIESEL,
        HYBRID_GAS,
        ELECTRIC
    };
}
