/*
 * Builds the output FCPXML in memory and writes it to disk. The constructor creates the <fcpxml>
 * root carrying the target version, adds <resources> as its first child and binds a
 * ResourceRegistry to that element. Callers then add the library/event/project scaffold and the
 * sequence with its spine, and finally call SaveTo. SaveTo serialises to a string, adds the FCPXML
 * DOCTYPE as text because the XmlDocument never holds one, and replaces the target file through a
 * temporary file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using VegasScripts.FcpX;
using CalsaVel.Vegas;

namespace VegasScripts
{
    /// <summary>
    /// Builds an FCPXML document from a Vegas project. Assembles the resource
    /// skeleton (formats and assets), then delegates sequence/clip emission to
    /// the dedicated mappers.
    /// </summary>
    public sealed class FcpxmlDocumentBuilder
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;
        private readonly XmlDocument _doc;
        private readonly XmlElement _eltRoot;
        private readonly XmlElement _eltResources;
        /// <summary>
        /// Constructed over the &lt;resources&gt; element, the version profile and the report, and
        /// exposed to callers that add formats and assets.
        /// </summary>
        public readonly ResourceRegistry Registry;

        public FcpxmlDocumentBuilder(FcpxmlVersionProfile version, ExportDiagnosticsReport diag)
        {
            if (version == null) throw new ArgumentNullException("version");
            if (diag == null) throw new ArgumentNullException("diag");
            _version = version;
            _diag = diag;
            _doc = new XmlDocument();
            _eltRoot = _doc.CreateElement("fcpxml");
            _eltRoot.SetAttribute("version", _version.Version);
            _doc.AppendChild(_eltRoot);

            // Added right away so that <resources> comes before any <library> that
            // BuildProjectScaffold appends later.
            _eltResources = XmlHelper.AddChild(_eltRoot, "resources");
            Registry = new ResourceRegistry(_eltResources, _version, _diag);
        }

        public XmlDocument Document { get { return _doc; } }
        public XmlElement Root { get { return _eltRoot; } }
        public XmlElement Resources { get { return _eltResources; } }

        /// <summary>
        /// Creates the shared library/event/project scaffold and returns the project element.
        /// </summary>
        public XmlElement BuildProjectScaffold(string projectName)
        {
            // Null or empty names fall back to a default, and the event and the project both take
            // the same name.
            string name = string.IsNullOrEmpty(projectName) ? "Untitled Project 1" : projectName;

            // Each call appends another library to the root.
            XmlElement eltLibrary = XmlHelper.AddChild(_eltRoot, "library");
            XmlElement eltEvent = XmlHelper.AddChild(eltLibrary, "event");
            eltEvent.SetAttribute("name", name);
            // Uids are fresh 32-character uppercase hex GUIDs without hyphens.
            eltEvent.SetAttribute("uid", NewGuid());

            XmlElement eltProject = XmlHelper.AddChild(eltEvent, "project");
            eltProject.SetAttribute("name", name);
            eltProject.SetAttribute("uid", NewGuid());
            eltProject.SetAttribute("modDate", FcpXCommon.FormatFcpxmlModDate(DateTime.UtcNow));

            return eltProject;
        }

        /// <summary>
        /// Builds the sequence element and its spine. Clip content is filled in later.
        /// </summary>
        public XmlElement BuildSequence(XmlElement eltProject, Project project, string projectFormatId, string frameDuration)
        {
            XmlElement eltSeq = XmlHelper.AddChild(eltProject, "sequence");

            long length = project.Length.FrameCount;
            // Clamped to at least one frame so that an empty project still gets a non-zero
            // duration; e.g. a length of 0 frames becomes 1.
            if (length <= 0) length = 1;
            string durAttr = FcpXSequence.GetDuration(length, frameDuration);

            eltSeq.SetAttribute("duration", durAttr);
            eltSeq.SetAttribute("format", projectFormatId);
            // Problems found while computing tcStart are recorded as Timecode warnings instead of
            // stopping the build.
            eltSeq.SetAttribute("tcStart", FcpXCommon.GetProjectTimecodeStart(project, frameDuration,
                delegate(string message) { _diag.Warning("Timecode", message); }));
            eltSeq.SetAttribute("tcFormat", FcpXCommon.GetProjectTimecodeFormat(project.Ruler.Format));

            var audioMapper = new AudioMapper(_version, _diag);
            audioMapper.ExportSequenceAudio(eltSeq, project);

            // The spine is appended after the audio export step, so it follows any elements that
            // step adds to the sequence.
            XmlHelper.AddChild(eltSeq, "spine");

            return eltSeq;
        }

        /// <summary>
        /// Writes the XML document to disk as UTF-8 without BOM, inserting a
        /// single FCPXML doctype declaration after the XML declaration when
        /// none is present.
        /// </summary>
        public void SaveTo(string outputPath)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // No BOM, so the text decoded from the buffer below starts directly with the XML
            // declaration.
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.OmitXmlDeclaration = false;
            settings.NewLineHandling = NewLineHandling.None;

            string xml;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    _doc.Save(writer);
                }
                xml = new UTF8Encoding(false).GetString(ms.ToArray());
            }

            const string doctypeDecl = "<!DOCTYPE fcpxml>";
            // The first '?>' ends the XML declaration, which the writer emits first because
            // OmitXmlDeclaration is false.
            int declEnd = xml.IndexOf("?>", StringComparison.Ordinal);
            if (declEnd >= 0)
            {
                declEnd += 2;
                // Skipping an optional CR and then an LF after the declaration puts the DOCTYPE at
                // the start of the next line for both CRLF and LF line endings.
                if (declEnd < xml.Length && xml[declEnd] == '\r')
                {
                    declEnd++;
                }
                if (declEnd < xml.Length && xml[declEnd] == '\n')
                {
                    declEnd++;
                }
                // Inserted only when the text contains no DOCTYPE anywhere, which keeps to the
                // single declaration that FcpXmlPostWriteValidator.ValidateFile requires.
                if (xml.IndexOf(doctypeDecl, StringComparison.Ordinal) < 0)
                {
                    xml = xml.Substring(0, declEnd) + doctypeDecl + "\n" + xml.Substring(declEnd);
                }
            }

            // Writing to a sibling .tmp file first leaves any existing output untouched if the
            // write fails; the catch then removes the partial temp file and rethrows.
            string tempPath = outputPath + ".tmp";
            try
            {
                File.WriteAllText(tempPath, xml, new UTF8Encoding(false));
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
                File.Move(tempPath, outputPath);
            }
            catch
            {
                // Cleanup errors are swallowed so that the original exception is the one rethrown.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                throw;
            }
        }

        private static string NewGuid()
        {
            return Guid.NewGuid().ToString("N").ToUpperInvariant();
        }
    }
}
