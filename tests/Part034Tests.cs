using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;
using TransitionWPFHolder;
using Xunit;

namespace Tests
{
    /// <summary>G4: the four browser panes are offered to the host as its modules are loaded.</summary>
    public class Part034Tests
    {
        [Fact]
        public void ModulesOfferTheirPaneCommands()
        {
            var vegas = new Vegas();
            var modules = new ICustomCommandModule[]
            {
                new TransitionWPFHolderModule(), new VideoFXWPFHolderModule(),
                new MediaGeneratorWPFHolderModule(), new CompositorsWPFHolderModule(),
            };
            var commands = new List<CustomCommand>();
            foreach (ICustomCommandModule m in modules)
            {
                m.InitializeModule(vegas);
                commands.AddRange(m.GetCustomCommands().Cast<CustomCommand>());
            }

            Assert.Equal(new[] { "TransitionWPFPaneCommand", "VideoFXWPFPaneCommand", "MediaGeneratorWPFPaneCommand", "CompositorsWPFPaneCommand" },
                commands.Select(c => c.Name));
            Assert.All(commands, c => Assert.Equal(CommandCategory.Tools, c.Category));
            Assert.All(commands, c => Assert.False(c.CanAddToMenu || c.CanAddToToolbar || c.CanAddToKeybindings));
        }
    }
}
