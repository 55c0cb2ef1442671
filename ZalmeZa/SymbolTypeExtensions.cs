/*
 * Maps index name subtypes onto broader symbol kinds: namespace to namespace, class to type,
 * function to method, variable to field, and constant to constant.
 */
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

public static class SymbolTypeExtensions
{
    public static GeneralizedSymbolType ToGeneralizedType(this IndexableNameSubtype type)
    {
        switch (type)
        {
            case IndexableNameSubtype.Namespace:
                return GeneralizedSymbolType.Namespace;
            case IndexableNameSubtype.Class:
                return GeneralizedSymbolType.Type;
            case IndexableNameSubtype.Function:
                return GeneralizedSymbolType.Method;
            case IndexableNameSubtype.Variable:
                return GeneralizedSymbolType.Field;
            case IndexableNameSubtype.Constant:
                return GeneralizedSymbolType.Constant;
            // Any other subtype, including None, maps to None.
            default:
                return GeneralizedSymbolType.None;
        }
    }
}
