/*
 * The five core character attributes, identified by short names.
 */
namespace LastReliquary.Rules
{
    public enum StatKind
    {
        Str,
        Dex,
        Int,
        Vit,
        Def
    }
}
