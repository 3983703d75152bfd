namespace midaLio
{
	using System;
    using System.Collections.Generic;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Interfaces.ExtensionDevice;
    using Crestron.RAD.DeviceTypes.ExtensionDevice;
	using Crestron.SimplSharp;
	
    /// <summary>
    /// Convenience method extensions for handling properties
    /// </summary>
    internal static partial class SafePropertyAccess
    {
        /// <summary>
        /// Set value on a device property
        /// </summary>
        /// <param name="properties">Device properties collection</param>
        /// <param name="propertyKey">Property key to update</param>
        /// <param name="value">New property value</param>
        public static void SafeSetProperty<T>(this Dictionary<string, IPropertyValue> properties, string propertyKey, T value)
        {
            // A missing key or a null dictionary is only logged. The caller gets no signal that
            // nothing was set.
            if (properties != null && properties.ContainsKey(propertyKey))
            {
                // Catches a failed cast when T does not match the property's declared type, so a
                // mismatched call logs and leaves the value unchanged.
                try
                {
                    ((PropertyValue<T>)properties[propertyKey]).Value = value;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("SafeSetProperty exception on propertyKey {0}, {1}", propertyKey, ex.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetProperty called with invalid propertyKey: " + propertyKey);
            }
        }
	
        /// <summary>
        /// Get value of a device property
        /// </summary>
        /// <param name="properties">Device properties collection</param>
        /// <param name="propertyKey">Property key to be read</param>
		/// <returns>Value</returns>
        public static T SafeGetProperty<T>(this Dictionary<string, IPropertyValue> properties, string propertyKey)
        {
            // No try here: a T that differs from the property's type throws InvalidCastException
            // to the caller.
            if (properties != null && properties.ContainsKey(propertyKey))
            {
                return ((PropertyValue<T>)properties[propertyKey]).Value;			
            }
            else
            {
                ErrorLog.Error("SafeGetProperty called with invalid propertyKey: " + propertyKey);
				// A missing key returns default(T), e.g. null for string or 0 for ushort, which a
				// caller cannot tell apart from a stored default.
				return default(T);
            }
        }

		/// <summary>
        /// Get object value of the given property
        /// </summary>
        /// <param name="obj">Object values</param>
        /// <param name="property">Property value to return</param>
		/// <returns>Value</returns>
        public static T SafeGetObjectProperty<T>(this ObjectValue obj, string property)
        {
            // Only null is guarded. An unknown property name or a wrong T is not caught here.
            if (obj != null)
            {
                return obj.GetValue<T>(property).Value;
            }
            else
            {
                ErrorLog.Error("SafeGetProperty called with invalid object");
				return default(T);
            }
        }

        /// <summary>
        /// Set object value of a device property
        /// </summary>
        /// <param name="properties">Device properties collection</param>
        /// <param name="objectKey">Object Key</param>
        /// <param name="propertyKey">Property key to update</param>
        /// <param name="value">New property value</param>
        public static void SafeSetNestedObjectProperty<T>(this Dictionary<string, IPropertyValue> properties, string objectKey, string propertyKey, T value)
        {
            // This expects the entry under objectKey to be an ObjectValue. Any other entry type
            // fails the cast and is logged in the catch.
            if (properties != null && properties.ContainsKey(objectKey))
            {
                try
                {
                    ((ObjectValue)properties[objectKey]).GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on objectKey {0}, propertyKey {1}, {2}", objectKey, propertyKey, ex.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid objectKey: " + objectKey);
            }
        }
		
        /// <summary>
        /// Set object value of a device property
        /// </summary>
        /// <param name="obj">Object values</param>
        /// <param name="propertyKey">Property value to update</param>
        /// <param name="value">New property value</param>
        public static void SafeSetObjectProperty<T>(this ObjectValue obj, string propertyKey, T value)
        {
            // A null object is only logged, and the caller does not learn of it.
            if (obj != null)
            {
                try
                {
                    // Any failure here, such as an unknown key or a wrong T, is logged with the
                    // object's Id and swallowed, leaving the value unset.
                    obj.GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception ex)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on object {0}, propertyKey {1}, {2}", obj.Id, propertyKey, ex.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid object");
            }
        }
    }	
}
