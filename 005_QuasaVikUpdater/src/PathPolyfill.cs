// Stands in for Path.IsPathFullyQualified of newer .NET, which .NET Framework 4.8 lacks.
namespace QuasaVik.Updater;

internal static class PathPolyfill
{
    extension(Path)
    {
        /// <summary>A path that names one place whatever the working directory and drive.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2])
                || path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1]);
    }

    static bool IsSeparator(char c) => c is '\\' or '/';
}
