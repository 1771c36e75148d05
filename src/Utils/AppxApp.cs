namespace Core.Utils
{
    /// <summary>
    /// One Application of a Store package's manifest.
    /// </summary>
    public class AppxApp
    {
        public string DisplayName { get; set; }
    }
}
