namespace Prelude;

// Imported with `using static` only (017 WinFspFileSystem.cs); it has no members.
public static class Lambda
{
}
