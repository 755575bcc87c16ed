/*
 * Runs an FCPXML import in four phases: parsing and validating the document, resolving resources,
 * building the timeline into the project, then validating the result. All messages collect in one
 * diagnostics report, which is forwarded to the log callback at the end. Passing true to Obsolete
 * makes any reference to this class a compile-time error.
 */
using System;
using System.Xml;
using VegasScripts.FcpXImport;

namespace VegasScripts
{
    [Obsolete("Not wired to production. Use ProjectInterchangeImporter.CreateFcpXmlImporter/FcpXImporter until P1-1 is complete.", true)]
    internal sealed class FcpxmlImporter : IImporter
    {
        public void Import(string fileName, CalsaVel.Vegas.Vegas vegas, CalsaVel.Vegas.Project project, LogCallback log, System.Action createUndoBlock, System.Action disposeUndoBlock)
        {
            var diag = new ImportDiagnosticsReport();
            try
            {
                diag.Info("Import", "Starting FCPXML import from: " + fileName);

                // Load XML
                XmlDocument doc = new XmlDocument();
                // Load throws on a missing file or malformed XML; the catch below reports it.
                doc.Load(fileName);
                
                // Phase 1: Parse & Validate Document
                var parser = new FcpxmlDocumentParser(diag);
                XmlElement rootProject = parser.ParseAndValidate(doc);
                
                // A null root means the parser rejected the structure, and its reasons are already
                // in the report.
                if (rootProject == null)
                {
                    diag.Error("Parse", "Failed to parse FCPXML structure; aborting import.");
                    // Forwarded here because the return skips the forwarding at the end of the
                    // method.
                    diag.ForwardToLog(log);
                    return;
                }

                XmlElement resources = parser.GetResources(doc);

                // Phase 2: Resolve Resources & Assets/Formats
                var resourceResolver = new ResourceResolver(diag);
                resourceResolver.ResolveResources(resources);

                // Phase 3: Build Timeline
                var builder = new TimelineBuilder(vegas, project, resourceResolver, parser.DetectedVersion, diag, null);
                builder.BuildTimeline(rootProject);

                // Phase 4: Validation Gate
                var validator = new ImportValidationEngine(project, diag);
                validator.Validate();

                diag.Info("Import", "FCPXML import completed successfully.");
            }
            catch (Exception ex)
            {
                diag.Error("Exception", "Import failed with exception: " + ex.Message);
                // The stack trace goes straight to the log, so it appears before the forwarded
                // report that holds the exception message.
                log("Stack trace: " + ex.StackTrace);
            }

            // Forward diagnostics report to user UI log
            diag.ForwardToLog(log);
        }
    }
}
