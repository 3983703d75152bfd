/*
 * Plugs a response validator into the driver that hands every response check to the base class
 * unchanged, so all parsing rules come from the shared validation settings.
 */
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.Display;
using Crestron.RAD.Common.BasicDriver;

namespace midaLio
{
    internal sealed class ResponseValidator : ResponseValidation
    {
        public ResponseValidator(DataValidation dataValidation)
          : base(dataValidation)
        {
            // Assigns the same settings object to the base's DataValidation property.
            base.DataValidation = dataValidation;
        }

        public override ValidatedRxData ValidateResponse(string response, CommonCommandGroupType type)
        {
            return base.ValidateResponse(response, type);
        }
    }
}
