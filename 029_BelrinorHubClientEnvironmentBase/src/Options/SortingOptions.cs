namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Options
{
    /// <summary>The order of List results. Made by SortingOptionsBuilder.</summary>
    public class SortingOptions
    {
        public SortProperty SortBy { get; internal set; }
        public SortDirection SortDirection { get; internal set; }
    }
}
