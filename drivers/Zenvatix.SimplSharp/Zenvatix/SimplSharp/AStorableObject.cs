/*
 * Base for objects the storage helpers save as JSON under the object's own key:
 * Set(AStorableObject) reads StoreKey to choose where the object is stored. With OptOut
 * serialization, every public member goes into the JSON unless it is marked to be ignored, and
 * that includes StoreKey.
 */
using Newtonsoft.Json;

namespace Zenvatix.SimplSharp
{
    [JsonObjectAttribute(MemberSerialization.OptOut)]
    public abstract class AStorableObject
    {
        //The key
        private string _StoreKey;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key">The key</param>
        public AStorableObject(string key)
        {
            StoreKey = key;
        }

        /// <summary>
        /// The key
        /// </summary>
        public string StoreKey
        {
            get
            {
                return _StoreKey;
            }
            set
            {
                _StoreKey = value;
            }
        }
    }
}
