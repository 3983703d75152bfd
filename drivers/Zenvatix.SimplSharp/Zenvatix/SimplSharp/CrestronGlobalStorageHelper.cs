using Crestron.SimplSharp.CrestronDataStore;
using System;
using System.Linq;

namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// Helps store values in Crestron Global Storage
    /// </summary>
    public class CrestronGlobalStorageHelper : ACrestronStorageHelper, IStorageManager
    {
        #region Get<T>

        /// <summary>
        /// Maps T to the matching typed getter. Nullable value types read as their non-null form,
        /// so a missing key comes back as the store's default, never as null. Any type not listed
        /// here throws.
        /// </summary>
        public T Get<T>(string key)
        {
            Type type = typeof(T);
            
            // Checking the nullable form in the same branch lets callers ask for int? without a
            // separate path.
            if(type == typeof(int) ||  type == typeof(int?))
            {
                return (T)(object)GetInt(key);
            }

            else if (type == typeof(uint) || type == typeof(uint?))
            {
                return (T)(object)GetUint(key);
            }

            else if (type == typeof(string))
            {
                return (T)(object)GetString(key);
            }

            else if (type == typeof(bool) || type == typeof(bool?))
            {
                return (T)(object)GetBool(key);
            }

            else if (type == typeof(double) || type==typeof(double?))
            {
                return (T)(object)GetDouble(key);
            }

            else if (type == typeof(long) || type == typeof(long?))
            {
                return (T)(object)GetLong(key);
            }

            else if (type == typeof(ulong) || type == typeof(ulong?))
            {
                return (T)(object)GetUlong(key);
            }

            else if (type == typeof(byte[]))
            {
                return (T)(object)GetBytes(key);
            }

            else if (type == typeof(DateTime))
            {
                // DateTime is kept as a string, so reading it depends on the format SetDateTime
                // wrote.
                return (T)(object)GetDateTime(key);
            }

            else if (type.IsSubclassOf(typeof(AStorableObject)))
            {
                return GetObject<T>(key);
            }

            else
            {
                // Every type without a branch above ends here, including float, short and
                // DateTime?.
                throw new Exception("Type not supported for global Crestron storage");
            }
        }

        /// <summary>
        /// Gets a bool value from global storage 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override bool GetBool(string key)
        {
            // The status the store returns is ignored; on a missing key, value keeps whatever the
            // out call assigned.
            bool value;
            CrestronDataStoreStatic.GetGlobalBoolValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a byte array value from global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override byte[] GetBytes(string key)
        {
            byte[] value;
            CrestronDataStoreStatic.GetGlobalByteValue(key, out value);
            return value;            
        }

        /// <summary>
        /// Gets a double value from the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override double GetDouble(string key)
        {
            double value;
            CrestronDataStoreStatic.GetGlobalDoubleValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a int value from the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override int GetInt(string key)
        {
            int value;
            CrestronDataStoreStatic.GetGlobalIntValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a long value from the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The vlaue</returns>
        protected override long GetLong(string key)
        {
            long value;
            CrestronDataStoreStatic.GetGlobalLongValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a object from global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override T GetObject<T>(string key)
        {
            // Objects are stored as JSON text under their key, so they share the string slot for
            // that key.
            string value;
            CrestronDataStoreStatic.GetGlobalStringValue(key, out value);

            // A null string means no object is stored, so default(T) is returned, which is null
            // for these reference types.
            if (value != null)
            {
                // Deserialization needs T to be constructible by Json.NET; the key stored in
                // StoreKey comes back from the JSON itself.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value);
            }

            else
            {
                return default(T);
            }
        }

        /// <summary>
        /// Gets a string from the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override string GetString(string key)
        {
            string value;
            CrestronDataStoreStatic.GetGlobalStringValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a uint from global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override uint GetUint(string key)
        {
            uint value;
            CrestronDataStoreStatic.GetGlobalUintValue(key, out value);
            return value;
        }

        /// <summary>
        /// Gets a ulong from global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected override ulong GetUlong(string key)
        {
            ulong value;
            CrestronDataStoreStatic.GetGlobalULongValue(key, out value);
            return value;
        }

        #region Helper Methods

        /// <summary>
        /// Gets a DateTime value
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected DateTime GetDateTime(string key)
        {
            // An empty or missing string reads as DateTime.MinValue instead of throwing.
            string dt = GetString(key);

            if(String.IsNullOrEmpty(dt))
            {
                return default(DateTime);
            }

            else
            {
                // Reads the round-trip text SetDateTime writes, keeping its Kind, under any culture.
                return DateTime.Parse(dt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            }

        }

        #endregion
        #endregion

        #region Set<T>

        /// <summary>
        /// Sets the value of the key to the store
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        public void Set<T>(string key, T value)
        {
            // Mirrors Get<T>: each supported type goes to its typed setter, and each setter throws
            // if the store reports anything but success.
            Type type = typeof(T);

            if (type == typeof(int) || type == typeof(int?))
            {
                // For a nullable T, a null value fails to unbox here and throws before anything is
                // written.
                SetInt(key, (int)(object)value);
            }

            else if (type == typeof(uint) || type == typeof(uint?))
            {
                SetUint(key, (uint)(object)value);
            }

            else if (type == typeof(string))
            {
                SetString(key, (string)(object)value);
            }

            else if (type == typeof(bool) || type == typeof(bool?))
            {
                SetBool(key, (bool)(object)value);
            }

            else if (type == typeof(double) || type == typeof(double?))
            {
                SetDouble(key, (double)(object)value);
            }

            else if (type == typeof(long) || type == typeof(long?))
            {
                SetLong(key, (long)(object)value);
            }

            else if (type == typeof(ulong) || type == typeof(ulong?))
            {
                SetUlong(key, (ulong)(object)value);
            }

            else if (type == typeof(byte[]))
            {
                SetBytes(key, (byte[])(object)value);
            }

            else if (type == typeof(DateTime))
            {
                SetDateTime(key, (DateTime)(object)value);
            }

            else if(type.IsSubclassOf(typeof(AStorableObject)) ) 
            {
                // Objects must go through Set(AStorableObject) so that the key comes from StoreKey
                // and not from the caller.
                throw new InvalidOperationException("Use the Set(AStorableObject value) method instead.");                
            }

            else
            {
                throw new InvalidOperationException("Type not supported for global Crestron storage");
            }
        }

        /// <summary>
        /// Sets an AStorableObject to the store
        /// </summary>
        /// <param name="value"></param>
        public void Set(AStorableObject value)
        {
            // Serializes the whole object, StoreKey included, and stores it under its own
            // StoreKey.
            SetObject(value.StoreKey, value);
        }

        /// <summary>
        /// Sets a bool value to global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected override void SetBool(string key, bool value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalBoolValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set bool value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a byte array value to global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected override void SetBytes(string key, byte[] value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalByteValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set byte array value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a double value to global storage 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetDouble(string key, double value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalDoubleValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set double value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets an int value to the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetInt(string key, int value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalIntValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set int value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a long value to the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetLong(string key, long value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalLongValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set long value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets an object value to the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetObject<T>(string key, T value)
        {
            // A null value serializes to the text "null", which deserializes back to null.
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalStringValue(key, Newtonsoft.Json.JsonConvert.SerializeObject(value));

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set object value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a string value to global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetString(string key, string value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalStringValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set string value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a uint value to the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetUint(string key, uint value)
        {
			CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalUintValue(key, value);
            
			if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set uint value in global storage: " + result.ToString());
            }
        }

        /// <summary>
        /// Sets a ulong value to the global storage
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected override void SetUlong(string key, ulong value)
        {
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.SetGlobalULongValue(key, value);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception("Failed to set ulong value in global storage: " + result.ToString());
            }
        }
        #region Helper Methods

        /// <summary>
        /// Sets a DateTime value
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value</param>
        protected void SetDateTime(string key, DateTime value)
        {
            // The round-trip format keeps fractions of a second and the Kind, whatever the culture.
            SetString(key, value.ToString("o"));
        }

        #endregion
        #endregion

        #region Clear

        /// <summary>
        /// Clears a variable from the store
        /// </summary>
        /// <param name="key">The key to clear</param>
        public override void Clear(string key)
        {
            // Throws if the store cannot clear the key, with the key and status in the message.
            CrestronDataStore.CDS_ERROR result = CrestronDataStoreStatic.clearGlobal(key);

            if (result != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                throw new Exception(String.Format("Failed to clear key {0} from global storage: {1}", key, result.ToString()));
            }
        }

        #endregion
    }
}
