/// <summary>
/// A delegate type that takes no arguments and returns nothing.
/// </summary>
public delegate void Callback();
