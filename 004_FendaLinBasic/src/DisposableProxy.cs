namespace FendaLin.Basic
{
	/// <summary>
	/// Public type with no members.
	/// </summary>
	public class DisposableProxy
	{
	}
}
