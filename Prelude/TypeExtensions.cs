/*
 * Builds a readable type name such as System.Collections.Generic.Dictionary<String,Int32> by
 * dropping the arity suffix after the backtick.
 */
namespace Prelude;

public static class TypeExtensions
{
    public static string PrettyName(this Type type)
    {
        var baseName = $"{type.Namespace}.{GenericTypeNamePart(type)}";

        if (type.IsGenericType == false)
        {
            return baseName;
        }

        // Type arguments get no namespace and are not expanded recursively, so List<List<int>>
        // becomes List<List>.
        var typeRep = string.Join(",",
            from generic in type.GenericTypeArguments.ToList()
            select GenericTypeNamePart(generic)
        );

        return $"{baseName}<{typeRep}>";
    }

    internal static string GenericTypeNamePart(Type genericType)
    {
        return genericType.Name.Split("`").First() ?? "";
    }
}
