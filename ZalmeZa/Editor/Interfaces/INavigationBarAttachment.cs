namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// An item that an editor shows in its navigation bar.
	/// </summary>
	public interface INavigationBarAttachment
	{
	}
}
