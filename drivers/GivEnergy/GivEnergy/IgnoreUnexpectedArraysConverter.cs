/*
 * Narrows the base converter's array-skipping read to types that the supplied resolver resolves to
 * a JSON object contract. Primitives and strings are refused before the resolver is consulted, and
 * a null resolver throws at construction.
 */
using System;
using Newtonsoft.Json.Serialization;
using Zenvatix.Oblavo.GivEnergy.Api;

namespace GivEnergy
{
    public class IgnoreUnexpectedArraysConverter : IgnoreUnexpectedArraysConverterBase
    {
        private readonly IContractResolver _contractResolver;
        public IgnoreUnexpectedArraysConverter(IContractResolver resolver)
        {
            if (resolver == null)
                throw new ArgumentNullException();
            this._contractResolver = resolver;
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType.IsPrimitive || objectType == typeof(string))
                return false;
            return _contractResolver.ResolveContract(objectType) is JsonObjectContract;
        }
    }
}
