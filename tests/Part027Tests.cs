using System.Linq;
using CalsaVel.Vegas;
using HubExplorerHolder;
using Xunit;

namespace Tests
{
    public class Part027Tests
    {
        /// <summary>K6: the hub explorer pane is offered under View, kept off menus, toolbars and key bindings.</summary>
        [Fact]
        public void ModuleOffersTheHubExplorerPane()
        {
            var module = new HubExplorerHolderModule();
            module.InitializeModule(new Vegas());
            var command = module.GetCustomCommands().Cast<CustomCommand>().Single();
            Assert.Equal("HubExplorerPaneCommand", command.Name);
            Assert.Equal(CommandCategory.View, command.Category);
            Assert.False(command.CanAddToMenu || command.CanAddToToolbar || command.CanAddToKeybindings);
        }
    }
}
