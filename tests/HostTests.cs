/*
 * Runs the command runner on a small project: the XML is loaded into a fresh host, command types
 * are gathered from the assemblies in the test's base directory, and a command is invoked by name
 * and its edits checked on the loaded objects. The project is then written, reloaded into a second
 * host and written again, so the file form must be stable. A second test drives the runner's
 * command line, setting preferences before a command picked as category.name.
 */
using System;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using Xunit;

namespace Tests
{
    /// <summary>H1: the runner loads the built parts, invokes commands on a project file and writes the project back.</summary>
    public class HostTests
    {
        /// <summary>
        /// V1 holds events at 1–5 s and 7–9 s, a 2 s gap between them, and media 'a' is shared by
        /// the V1 and A1 events.
        /// </summary>
        const string ProjectXml = @"<Project cursor='2'>
  <Media id='a' path='clip.mp4' length='20'><Stream type='Video'/><Stream type='Audio'/></Media>
  <Track type='Video' name='V1'>
    <Event start='1' length='4' media='a' offset='3' selected='true'/>
    <Event start='7' length='2' media='a' selected='true'/>
  </Track>
  <Track type='Audio' name='A1'><Event start='1' length='4' media='a'/></Track>
  <Marker position='1.5' label='m'/>
  <Region position='2' length='1' label='r'/>
</Project>";

        [Fact]
        public void H1_RunnerLoadsPartsInvokesCommandsAndWritesTheProject()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ProjectXml);
            var vegas = new Vegas();
            Project p = ProjectFile.Load(vegas, file);
            var log = new StringWriter();

            var commands = Runner.LoadCommands(vegas, AppDomain.CurrentDomain.BaseDirectory, log);
            Assert.Contains(commands, c => c.Command.Name == "TransitionWPFPaneCommand" && c.Part == "TransitionWPFHolder");
            Assert.Contains(commands, c => c.Command.Name == "CloseGaps" && c.Part == "VegasUtilities");

            Assert.True(Runner.Invoke(commands, "CloseGaps", null, log));
            Assert.False(Runner.Invoke(commands, "NoSuchCommand", null, log));
            Assert.Contains("no command named NoSuchCommand", log.ToString());
            // Closing gaps is expected to pull the second event from 7 s to 5 s, the end of the
            // first, while the first event keeps its 3 s take offset.
            Assert.Equal(Timecode.FromSeconds(5), p.Tracks[0].Events[1].Start);
            Assert.Equal(Timecode.FromSeconds(3), p.Tracks[0].Events[0].ActiveTake.Offset);
            // Both tracks' takes must point to one Media object, not two copies made while
            // loading.
            Assert.Same(p.Tracks[0].Events[0].ActiveTake.Media, p.Tracks[1].Events[0].ActiveTake.Media);

            File.WriteAllText(file, ProjectFile.Write(vegas).ToString());
            var again = new Vegas();
            ProjectFile.Load(again, file);
            File.Delete(file);
            Assert.Equal(ProjectFile.Write(vegas).ToString(), ProjectFile.Write(again).ToString());
        }

        [Fact]
        public void RunnerSetsPreferencesAndFindsACommandByItsCategory()
        {
            // GetOnlineHelpURL is offered by 028 (View) and 011 (HelpAndTools); 011's reads the preferences.
            Runner.Main(new[] { "--pref", "UseOnlineHelpCustomURL=true", "--pref", "OnlineHelpCustomURL=https://127.0.0.1/h1", "HelpAndTools.GetOnlineHelpURL" });
            // Runner.Main receives no host from the test, so the result is read through the static
            // Vegas.COM.
            Assert.Equal("https://127.0.0.1/h1", Vegas.COM.OnlineHelpURL);
        }
    }
}
