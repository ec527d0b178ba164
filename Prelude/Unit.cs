/*
 * A result type that carries no value. Value is a shared instance, but the public constructor
 * allows others.
 */
namespace Prelude;

public class Unit
{
    public static readonly Unit Value = new();
    public Unit()
    {
    }
}
