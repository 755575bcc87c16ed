/*
 * Distinguishes structural containers from containers that hold file content.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public enum ContainerType
    {
        Structural,
        FileContent
    }
}
