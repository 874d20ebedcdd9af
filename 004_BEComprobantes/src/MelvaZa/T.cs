namespace MelvaZa
{
    /// <summary>
    /// Marker the integrations wrap their literal texts in (T._("...")): the text is used as written.
    /// </summary>
    public static class T
    {
        public static string _(string texto) => texto;
    }
}
