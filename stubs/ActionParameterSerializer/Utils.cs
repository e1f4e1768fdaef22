// Stand-in for ActionParameterSerializer: the one member the plug-in sets, the path of the
// string.json whose texts StringEx.GetLocalizedValue looks up.
namespace ActionParameterSerializer
{
    public static class Utils
    {
        public static string path;
    }
}
