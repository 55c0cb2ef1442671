namespace Dravidor.ObjectSystem.Keyboard
{
	/// <summary>
	/// Key codes with the numbers of WPF's Key, so KeyboardInputMapper converts by a plain cast and
	/// the letters A to Z follow each other.
	/// </summary>
	public enum PortableKeyCode
	{
		None = 0,
		Back = 2,
		Backspace = Back,
		Tab = 3,
		Enter = 6,
		Return = Enter,
		Escape = 13,
		PageUp = 19,
		PageDown = 20,
		End = 21,
		Home = 22,
		Left = 23,
		Up = 24,
		UpArrow = Up,
		Right = 25,
		Down = 26,
		DownArrow = Down,
		Insert = 31,
		Delete = 32,
		A = 44, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
	}
}
