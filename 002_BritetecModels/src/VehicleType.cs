namespace Britetec.Models
{
    /// <summary>
    /// Vehicle types, user friendly to bind it to controls.
    /// </summary>
    public enum VehicleType
    {
        /// <summary>
        /// The numeric values follow this order and currently match ATVehicleType.Index, but Index
        /// is hard-coded, so reordering these members changes only the enum values.
        /// </summary>
        CAR, MOTO, AGRI, TRUCKS, BOAT, JETSKI, ATV, OTHERS
    };
}
