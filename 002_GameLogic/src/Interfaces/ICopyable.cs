namespace GameLogic.Interfaces
{
	/// <summary>
	/// Copies this object's state into another instance of its type.
	/// </summary>
	public interface ICopyable<T>
	{
		void CopyTo( T other );
	}
}
