/*
 * Typed read and write helpers over a dictionary of extension-device property values and over
 * `ObjectValue` instances. The setters catch failures from casting or lookup and write them to
 * `ErrorLog` instead of throwing. The getters return `default(T)` and log an error when the
 * dictionary or object is null or the key is absent.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.SimplSharp;

namespace midaLio
{
    internal static class PropertyHelper
	{
		/// <summary>
		/// A null dictionary or missing key is logged and the value discarded.
		/// </summary>
		public static void SafeSetProperty<T>(Dictionary<string, IPropertyValue> properties, string propertyKey, T value)
		{
			// Casting to `PropertyValue<T>` throws if `T` differs from the stored value's type;
			// the `catch` logs that instead.
			if (properties != null && properties.ContainsKey(propertyKey))
			{
				try
				{
					((PropertyValue<T>)properties[propertyKey]).Value = value;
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

		public static T SafeGetProperty<T>(Dictionary<string, IPropertyValue> properties, string propertyKey)
		{
			if (properties != null && properties.ContainsKey(propertyKey))
			{
				// Unlike the setters, this cast is not wrapped: a type mismatch throws to the
				// caller.
				return ((PropertyValue<T>)properties[propertyKey]).Value;
			}
			else
			{
				ErrorLog.Error("SafeGetProperty called with invalid propertyKey: " + propertyKey);
				return default(T);
			}
		}

		public static T SafeGetObjectProperty<T>(ObjectValue value, string propertyKey)
		{
			if(value != null)
			{
				// Failures from `GetValue` are not caught here and reach the caller.
				return value.GetValue<T>(propertyKey).Value;
			}
			else
			{
				ErrorLog.Error("SafeGetProperty called with invalid object");
				return default(T);
			}
		}

		public static void SafeSetObjectProperty<T>(Dictionary<string, IPropertyValue> properties, string objectKey, string propertyKey, T value)
		{
			// The entry under `objectKey` must be an `ObjectValue`; otherwise the cast throws and
			// is logged by the `catch`.
			if (properties != null && properties.ContainsKey(objectKey))
			{
				try
				{
					((ObjectValue)properties[objectKey]).GetValue<T>(propertyKey).Value = value;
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

		public static void SafeSetObjectValue<T>(ObjectValue objValue, string propertyKey, T value)
		{
			if (objValue != null)
			{
				try
				{
					objValue.GetValue<T>(propertyKey).Value = value;
				}
				catch (Exception e)
				{
					// `objValue.Id` identifies the object in the log, since this overload has no
					// dictionary key.
					ErrorLog.Error("SafeSetObjectProperty exception on object {0}, propertyKey {1}, {2}", objValue.Id, propertyKey, e.Message);
				}
			}
			else
			{
				ErrorLog.Error("SafeSetObjectProperty called with invalid object");
			}
		}
	}
}
