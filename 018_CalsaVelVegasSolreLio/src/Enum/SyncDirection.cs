/*
 * Gives a sync or transfer direction: None, Up or Down.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum SyncDirection
    {
        None,
        Up,
        Down
    }

}
