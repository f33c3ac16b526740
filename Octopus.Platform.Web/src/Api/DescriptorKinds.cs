namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// A descriptor that lists every document of a kind.
    /// </summary>
    public interface IListAll
    {
    }

    /// <summary>
    /// A descriptor that deletes its document in a background task.
    /// </summary>
    public interface IDeleteOnBackground
    {
    }
}
