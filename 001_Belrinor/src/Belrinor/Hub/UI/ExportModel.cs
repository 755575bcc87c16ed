/*
 * Groups a list of actions with one Placement value; this is the unit the serializer writes and
 * reads in lists.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class ExportModel
    {
        public ExportModel(Placement placement)
        {
            Placement = placement;
            Actions = new List<BaseAction>();
        }
        
        /// <summary>
        /// Json.NET builds instances through this constructor, matching placement and actions to
        /// the JSON keys regardless of case.
        /// </summary>
        [JsonConstructor]
        public ExportModel(Placement placement, IList<BaseAction> actions)
        {
            Placement = placement;
            Actions = actions;
        }
        
        public Placement Placement { get; set; }
        public IList<BaseAction> Actions { get; set; }
    }
}
