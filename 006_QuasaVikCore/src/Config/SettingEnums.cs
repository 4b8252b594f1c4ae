/*
 * Byte-backed enums tagging a setting's value type, whether it is tunable or derived, and where
 * its value came from.
 */
namespace QuasaVik.Core.Config
{
    public enum SettingKind : byte
    {
        Int = 0,
        Float = 1,
        Bool = 2,
        Name = 3,
    }

    public enum SettingScope : byte
    {
        Tunable = 0,
        Derived = 1,
    }

    public enum SettingSource : byte
    {
        LaunchArgument = 0,
        Manifest = 1,
        VariantDefault = 2,
    }
}
