/*
 * Strings the code keeps hidden. Their values are not part of these sources, so each member is left without one.
 */
internal static class ThisAssembly
{
    public static readonly string ViewComponent51;
    public static readonly string ViewComponent52;

    public static class Strings
    {
        public static class Service
        {
            public static readonly string controller;
        }
    }
}
