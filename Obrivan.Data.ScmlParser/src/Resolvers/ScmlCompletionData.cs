namespace Obrivan.Data.ScmlParser.Resolvers
{
    /// <summary>
    /// One completion candidate of <see cref="ScmlCompletionInfo" />.
    /// </summary>
    public class ScmlCompletionData
    {
    }
}
