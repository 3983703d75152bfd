/*
 * Reads and writes extension-device property values by key, or on an ObjectValue, logging to
 * ErrorLog instead of throwing for a null dictionary, a missing key or a null object. The setters
 * also catch exceptions from the cast or the assignment and log the message. Such an exception
 * arises, for example, when T does not match the type the property was created with. The getters
 * return default(T) for a missing key but do not catch a wrong cast.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace midaLio
{
    internal static class PropertySafe
    {
        /// <summary>
        /// T must match the property's created type. Setting "faStateProperty" with bool true
        /// matches CreateProperty&lt;bool&gt;, while a string value would throw
        /// InvalidCastException, which is caught and logged.
        /// </summary>
        public static void SafeSetProperty<T>(Dictionary<string, IPropertyValue> _propertyDict, string propertyKey, T value)
        {
            if (_propertyDict != null && _propertyDict.ContainsKey(propertyKey))
            {
                try
                {
                    ((PropertyValue<T>)_propertyDict[propertyKey]).Value = value;
                }
                catch (Exception e)
                {
                    ErrorLog.Error("SafeSetProperty exception on propertyKey {0}, {1}", propertyKey, e.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetProperty called with invalid propertyKey: " + propertyKey);
            }
        }

        public static T SafeGetProperty<T>(Dictionary<string, IPropertyValue> _propertyDict, string propertyKey)
        {
             if (_propertyDict != null && _propertyDict.ContainsKey(propertyKey))
            {
                // The cast is outside any try, so a mismatched T throws to the caller.
                return ((PropertyValue<T>)_propertyDict[propertyKey]).Value;
            }
            ErrorLog.Error("SafeGetProperty called with invalid propertyKey: " + propertyKey);
            return default(T);
        }

        public static T SafeGetObjectProperty<T>(ObjectValue _propertyObject, string propertyKey)
        {
            if (_propertyObject != null)
            {
                // Not wrapped in a try, so any exception from GetValue reaches the caller.
                return _propertyObject.GetValue<T>(propertyKey).Value;
            }
            ErrorLog.Error("SafeGetProperty called with invalid object");
            return default(T);
        }

        /// <summary>
        /// objectKey must map to an ObjectValue; a wrong entry type fails the cast inside the try
        /// and is logged.
        /// </summary>
        public static void SafeSetNestedProperty<T>(Dictionary<string, IPropertyValue> _propertyDict, string objectKey, string propertyKey, T value)
        {
            if (_propertyDict != null && _propertyDict.ContainsKey(objectKey))
            {
                try
                {
                    ((ObjectValue)_propertyDict[objectKey]).GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception e)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on objectKey {0}, propertyKey {1}, {2}", objectKey, propertyKey, e.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid objectKey: " + objectKey);
            }
        }

        public static void SafeSetObjectProperty<T>(ObjectValue _propertyObject, string propertyKey, T value)
        {
            if (_propertyObject != null)
            {
                try
                {
                    _propertyObject.GetValue<T>(propertyKey).Value = value;
                }
                catch (Exception e)
                {
                    ErrorLog.Error("SafeSetObjectProperty exception on object {0}, propertyKey {1}, {2}", _propertyObject.Id, propertyKey, e.Message);
                }
            }
            else
            {
                ErrorLog.Error("SafeSetObjectProperty called with invalid object");
            }
        }
    }
}
