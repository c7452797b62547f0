/// <summary>
/// Error texts by id; the texts stay hidden, so the id itself is the text.
/// </summary>
internal static class ErrorMessages
{
    internal static string GetMessage(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
