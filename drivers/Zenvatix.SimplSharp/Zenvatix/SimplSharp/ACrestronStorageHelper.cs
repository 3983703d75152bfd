using System.Linq;

namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// Abstract class for Crestron storage helpers
    /// </summary>
    public abstract class ACrestronStorageHelper
    {
        #region Set<T>

        /// <summary>
        /// Sets a int value to the store
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetInt(string key, int value);

        /// <summary>
        /// Gets a int value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract int GetInt(string key);

        /// <summary>
        /// Sets a uint value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetUint(string key, uint value);

        /// <summary>
        /// Gets a uint value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract uint GetUint(string key);

        /// <summary>
        /// Sets a string value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetString(string key, string value);

        /// <summary>
        /// Gets a string value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>the value</returns>
        protected abstract string GetString(string key);

        /// <summary>
        /// Set a bool value to the store
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetBool(string key, bool value);

        /// <summary>
        /// Gets a bool value from the store
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract bool GetBool(string key);

        /// <summary>
        /// Sets a double value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetDouble(string key, double value);

        /// <summary>
        /// Gets a double value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract double GetDouble(string key);

        /// <summary>
        /// Sets a long value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetLong(string key, long value);

        /// <summary>
        /// Gets a long value from the store
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract long GetLong(string key);

        /// <summary>
        /// Sets a ulong value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetUlong(string key, ulong value);

        /// <summary>
        /// Gets a ulong value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract ulong GetUlong(string key);

        /// <summary>
        /// Sets a byte array value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetBytes(string key, byte[] value);

        /// <summary>
        /// Gets a bytes aray value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract byte[] GetBytes(string key);

        /// <summary>
        /// Sets a object value to the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="value">The value to set</param>
        protected abstract void SetObject<T>(string key, T value);

        /// <summary>
        /// Gets a object value from the store 
        /// </summary>
        /// <param name="key">The key</param>
        /// <returns>The value</returns>
        protected abstract T GetObject<T>(string key);
        #endregion

        /// <summary>
        /// Clears the variable
        /// </summary>
        /// <param name="key"></param>
        public abstract void Clear(string key);
    }
}
