/*
 * Offers null-tolerant get and set helpers for properties on ObjectValue instances. Invalid input
 * is logged through ErrorLog instead of throwing, and the setters also catch exceptions from the
 * property access.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace midaLio
{
    internal static partial class SafePropertyAccess
    {
        /// <summary>
        /// A null object yields default(T), such as 0 or null, after logging; exceptions from
        /// GetValue itself are not caught.
        /// </summary>
        public static T SafeGetObjectValueProperty<T>(this ObjectValue objectProperty, string propertyKey)
        {
            if (objectProperty != null)
                return objectProperty.GetValue<T>(propertyKey).Value;
            ErrorLog.Error("SafeGetProperty called with invalid object");
            return default(T);
        }

        /// <summary>
        /// The entry found under objectKey is cast to ObjectValue inside the try, so a non-object
        /// entry or a bad propertyKey is logged rather than thrown.
        /// </summary>
        public static void SafeSetObjectProperty<T>(this Dictionary<string, IPropertyValue> driverObjects, string objectKey, string propertyKey, T value)
        {
            if (driverObjects != null && driverObjects.ContainsKey(objectKey))
            {
                try
                {
                    ((ObjectValue)driverObjects[objectKey]).GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on objectKey {0}, propertyKey {1}, {2}", new object[]{ objectKey, propertyKey, ex.Message});
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid objectKey: " + objectKey);
            }
        }

        /// <summary>
        /// UpdatePresets uses this to write preset labels and indexes; a type mismatch between T
        /// and the property is caught and logged with the object Id.
        /// </summary>
        public static void SafeSetObjectValueProperty<T>(this ObjectValue objV, string propertyKey, T value)
        {
            if (objV != null)
            {
                try
                {
                    objV.GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on object {0}, propertyKey {1}, {2}", new object[]{ objV.Id, propertyKey, ex.Message });
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid object");
            }
        }

    }
}
