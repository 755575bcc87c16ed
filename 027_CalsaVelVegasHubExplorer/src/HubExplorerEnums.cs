/*
 * Enumerations for the browser. NaviType tags each tree node by role, from the hidden root through
 * sets and collections to the project and asset-drop branches. Type sorts assets by media kind.
 */
namespace CalsaVel.Vegas.HubExplorer
{
    public enum NaviType
    {
        Root,                  // Represents the hidden root node...
        Set,                   // Nodes representing collection sets (0 - ...)
        VEGASProjectCollection,// Special Nodes that are in the first layer and that's why they are tagged as NaviType.Set (Projects)            
        Collection,            // Nodes representing collections (0 - ...)
        FileDropCollectionSet, // Special Nodes that are in the first layer and that's why they are tagged as NaviType.Set (Asset Drop)
        FileDropCollection     // Sub FileCollections within the 'Asset Drop'
    }

    public enum Type
    {
        Other,
        Image,
        Video,
        Audio
    }
}
