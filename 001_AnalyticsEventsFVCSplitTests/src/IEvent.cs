namespace Analytics
{
	/// <summary>
	/// An analytics event; the events of a split test carry the user's test group.
	/// </summary>
	public interface IEvent
	{
	}
}
