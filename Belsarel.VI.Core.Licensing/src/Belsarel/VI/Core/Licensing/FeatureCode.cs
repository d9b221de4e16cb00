/*
 * Names licensable features; each member name serves as its lookup key.
 */
namespace Belsarel.VI.Core.Licensing
{
    public enum FeatureCode
    {
        AiF,
        FS,
    }
}
