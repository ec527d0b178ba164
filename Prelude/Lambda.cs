namespace Prelude;

// Imported with `using static` only (WinFspFileSystem.cs); it has no members.
public static class Lambda
{
}
