/*
 * Byte-backed enum naming four audio categories: Sfx, Ui, Music, Ambience.
 */
namespace QuasaVik.Client.Audio
{
    public enum AudioCategory : byte
    {
        Sfx,
        Ui,
        Music,
        Ambience,
    }
}
