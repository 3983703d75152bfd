namespace midaLio
{
    using Crestron.RAD.Common.BasicDriver;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.DeviceTypes.CableBox;

    /// <summary>
    /// Class to implement protocol based validation on core command bus.
    /// </summary>
    sealed class SkyResponseValidation : ResponseValidation
    {
        /// <summary>
        /// Instantiates the base class
        /// </summary>
        /// <param name="validationMethod">Data validation callback</param>
        public SkyResponseValidation(DataValidation validationMethod)
            : base(validationMethod)
        {
            // Stores the same callback again on the property as well as passing it to the base
            // constructor.
            DataValidation = validationMethod;
        }

        /// <summary>
        /// Validates the response using the base class.
        /// </summary>
        /// <param name="response">Raw response</param>
        /// <param name="type">Command group type</param>
        public override ValidatedRxData ValidateResponse(string response, CommonCommandGroupType type)
        {
            // Adds no checks of its own; all validation is done by the base class and the
            // callback.
            return base.ValidateResponse(response, type);
        }
    }
}
