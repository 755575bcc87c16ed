using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using Xunit;

namespace Tests
{
    /// <summary>H1: the runner reads a project file, invokes commands and writes the project back.</summary>
    public class HostTests
    {
        const string ProjectXml = @"<Project cursor='2'>
  <Media id='a' path='clip.mp4' length='20'><Stream type='Video'/><Stream type='Audio'/></Media>
  <Track type='Video' name='V1'>
    <Event start='1' length='4' media='a' offset='3' selected='true'/>
  </Track>
  <Track type='Audio' name='A1'><Event start='1' length='4' media='a'/></Track>
  <Marker position='1.5' label='m'/>
  <Region position='2' length='1' label='r'/>
</Project>";

        [Fact]
        public void ProjectFileRoundTripsThroughTheRunnerModel()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ProjectXml);
            var vegas = new Vegas();
            Project p = ProjectFile.Load(vegas, file);

            Assert.Equal(2, p.Tracks.Count);
            TrackEvent ev = p.Tracks[0].Events[0];
            Assert.True(ev.Selected);
            Assert.Equal(Timecode.FromSeconds(3), ev.ActiveTake.Offset);
            Assert.Same(ev.ActiveTake.Media, p.Tracks[1].Events[0].ActiveTake.Media);
            Assert.Equal(MediaType.Audio, p.Tracks[1].Events[0].ActiveTake.MediaStream.MediaType);
            Assert.Equal(Timecode.FromSeconds(2), vegas.Transport.CursorPosition);

            File.WriteAllText(file, ProjectFile.Write(vegas).ToString());
            var again = new Vegas();
            ProjectFile.Load(again, file);
            Assert.Equal(ProjectFile.Write(vegas).ToString(), ProjectFile.Write(again).ToString());
        }

        [Fact]
        public void SplitKeepsTakeOffsetsContinuous()
        {
            var vegas = new Vegas();
            var track = new VideoTrack(0, "V");
            vegas.Project.Tracks.Add(track);
            var ev = new VideoEvent(Timecode.FromSeconds(1), Timecode.FromSeconds(4));
            track.Events.Add(ev);
            ev.Takes.Add(new Take(new Media("x.mp4").Streams[0]) { Offset = Timecode.FromSeconds(1) });

            TrackEvent right = ev.Split(Timecode.FromSeconds(1.5));

            Assert.Equal(new[] { ev, right }, track.Events.ToArray());
            Assert.Equal(Timecode.FromSeconds(2.5), right.Start);
            Assert.Equal(Timecode.FromSeconds(2.5), right.Length);
            Assert.Equal(Timecode.FromSeconds(2.5), right.ActiveTake.Offset);
        }
    }
}
