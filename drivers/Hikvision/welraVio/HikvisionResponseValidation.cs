/*
 * Wraps ResponseValidation with the protocol's DataValidation delegate; ValidateResponse adds
 * nothing and defers wholly to the base class.
 */
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;

namespace welraVio
{
	sealed class HikvisionResponseValidation : ResponseValidation
	{
		public HikvisionResponseValidation(DataValidation validation) : base(validation)
		{
			base.DataValidation = validation;
		}

		public override ValidatedRxData ValidateResponse(string receiveData, CommonCommandGroupType commandType)
		{
			return base.ValidateResponse(receiveData, commandType);
		}
	}
}
