/*
 * Holds one unit of polling work for the gateway timer: its kind and, for Shade and Group, the id
 * whose status is polled.
 */
namespace midaLio
{
	sealed class QueueEntry
	{
		public enum enumDiscovery
		{
			Devices = 0,
			Groups = 1,
			Shade = 2,
			Group = 3,
		}

		private enumDiscovery m_Type;
		private int m_Id;

		public QueueEntry()
		{
		}

		public enumDiscovery GetKind()
		{
			return m_Type;
		}

		public void SetKind(enumDiscovery value)
		{
			m_Type = value;
		}

		public int GetId()
		{
			return m_Id;
		}

		public void SetId(int value)
		{
			m_Id = value;
		}
	}
}
