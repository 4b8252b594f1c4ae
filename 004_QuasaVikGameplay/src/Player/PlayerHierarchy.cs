/*
 * Child object names and slash-joined paths for an avatar's visual hierarchy; each path joins the
 * names above it.
 */
namespace QuasaVik.Gameplay.Player
{
    public static class PlayerHierarchy
    {
        public const string Visual = "Visual";
        public const string Body = "Body";
        public const string Model = "Model";
        public const string BodyPath = "Visual/Body";
        public const string ModelPath = "Visual/Body/Model";
    }
}
