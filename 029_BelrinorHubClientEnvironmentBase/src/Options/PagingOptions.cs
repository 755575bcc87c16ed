namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Options
{
    /// <summary>Which page of List results (pages count from 1). Made by PagingOptionsBuilder.</summary>
    public class PagingOptions
    {
        public int PageSize { get; internal set; }
        public int PageNumber { get; internal set; }
    }
}
