// Stand-in for the string table that the code hides; it decodes nothing and hands back the id it is given, as text.
internal static class StringResources
{
    public static string GetString(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
