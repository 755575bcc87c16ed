// Namespaces the files name in using directives but take no member from (their libraries are not
// here, or the code never filled them); declared empty so those directives compile.
namespace CalsaVel.RaldaVo.Platform.Archive { }
namespace CalsaVel.RaldaVo.Coresystems.Support { }
namespace CalsaVel.Common.Console.Graph { }
namespace VegasScripts.FcpDeeplinkExtension { }
namespace ProjectInterchange.Scripts { }
namespace ProjectInterchange.Resources.FCPXMLExport { }
// AEExporter.TransitionsAndXml.cs imports this class statically but uses none of its members; part 011 has no such class.
namespace VegasUtilities { internal static class InterpolationGenerator { } }
