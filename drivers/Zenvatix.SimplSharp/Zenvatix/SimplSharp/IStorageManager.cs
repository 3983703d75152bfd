/*
 * Typed key-value storage: Set and Get by key, Clear by key.
 */
namespace Zenvatix.SimplSharp
{
	public interface IStorageManager
	{
		void Set<T>(string key, T value);
		T Get<T>(string key);
		void Clear(string key);
	}
}
