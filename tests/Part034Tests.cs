/*
 * Checks two host-facing behaviours. First, the four WPF holder modules, once each is initialised
 * against a Vegas instance, offer one pane command apiece in load order. Second, a generator
 * preset is placed only when a video track is selected, and it lands at the transport cursor.
 */
using System.Collections.Generic;
using System.Linq;
using CalsaVel.Vegas;
using TransitionWPFHolder;
using TransitionWPFLibrary;
using Xunit;

namespace Tests
{
    /// <summary>G4: the four browser panes are offered to the host as its modules are loaded; a generator preset goes on the timeline.</summary>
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
            // Each module is initialised before its commands are read. Commands are gathered in
            // array order, so the name assertion below also checks their order.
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

        [Fact]
        public void G4_GeneratorPresetGoesAtTheCursorOnTheSelectedVideoTrack()
        {
            // The browser's double click (WPF) hands the pressed preset to this plain part.
            var vegas = new Vegas();
            PlugInNode solid = vegas.Generators.Add(new PlugInNode("Solid Color", "{Svfx:solidcolor}", "White", "Red"));
            var a1 = new AudioTrack(0, "A1") { Selected = true };
            var v1 = new VideoTrack(1, "V1");
            var v2 = new VideoTrack(2, "V2");
            vegas.Project.Tracks.Add(a1); vegas.Project.Tracks.Add(v1); vegas.Project.Tracks.Add(v2);
            vegas.Transport.CursorPosition = Timecode.FromSeconds(3);
            // Only the audio track is selected here, so with no selected video track AddAtCursor
            // returns null instead of picking V1 or V2.
            Assert.Null(MediaGeneratorPreset.AddAtCursor(vegas, solid, "Red"));

            v2.Selected = true;
            // With V2 selected, the event lands on V2 alone, starts at the cursor's 3 seconds and
            // takes the full length of the generated media.
            VideoEvent added = MediaGeneratorPreset.AddAtCursor(vegas, solid, "Red");
            Assert.Same(added, v2.Events.Single());
            Assert.Empty(v1.Events.Concat(a1.Events));
            Assert.Equal(Timecode.FromSeconds(3), added.Start);
            Assert.Equal(added.ActiveTake.Media.Length, added.Length);
            Assert.Same(solid, added.ActiveTake.Media.Generator.PlugIn);
            Assert.Equal("Red", added.ActiveTake.Media.Generator.Preset);
        }
    }
}
