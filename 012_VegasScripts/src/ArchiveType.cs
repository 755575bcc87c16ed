using CalsaVel.RaldaVo.Archive;
using System.IO;
using System;
using CalsaVel.Vegas;

namespace VegasScripts
{
    /// <summary>
    /// Represents one of the different archive types supported by VEGAS
    /// </summary>
    class ArchiveType : IArchiveType, IArchiveTypeHelpProvider
    {
        /// <summary>
        /// The ArchiveProjectModule that owns this archive type
        /// </summary>
        private ProjectInterchangeExporter myModule;

        /// <summary>
        /// Help ID value
        /// This value must match a HELPIDS value in your plug-in's resource.h file
        /// If it is 0, the default help file will be invoked
        /// </summary>
        private const uint IDH_IDD_EXPORT_OTHER = 90082;

        public string Title { get; set; }
        public string Ext { get; set; }
        public string DialogLabel { get; set; }
        public string Undo { get; set; }

        public ArchiveProjectFlags Flags { get; set; }
        public ExporterDelegate GetExporter { get; set; }

        public bool? InclNested { get; set; }
        public bool? InclMedia { get; set; }

        /// <summary>
        /// Initializes a new instance of the ArchiveType class
        /// </summary>
        /// <param name="module">The ArchiveProjectModule that owns this archive type</param>
        public ArchiveType(ProjectInterchangeExporter module)
        {
            myModule = module;
            Flags = default(ArchiveProjectFlags);
        }

        /// <summary>
        /// Gets the help ID number (new in VEGAS Pro 13)
        /// This value must match a HELPIDS value in your plug-in's resource.h file
        /// If it is 0, the default help file will be invoked
        /// </summary>
        public uint HelpID
        {
            get { return IDH_IDD_EXPORT_OTHER; }
        }

        public void InitialConform(ArchiveChoices choices)
        {
            if (InclNested.HasValue)
                choices.IncludeNested = InclNested.Value;
            if (InclMedia.HasValue)
                choices.IncludeMedia = InclMedia.Value;
            Conform(choices);
        }

        public void Conform(ArchiveChoices choices)
        {
            if (Ext != null && choices.ProjectFile != null)
            {
                choices.ProjectFile = Path.ChangeExtension(choices.ProjectFile, Ext);
            }
        }

        public bool CanIncludeMedia
        {
            get { return InclMedia ?? true; }
        }

        public bool CanIncludeProxy
        {
            get { return false; }
        }

        public bool CanIncludeNested
        {
            get { return false; }
        }

        public string ProjectFileExtension
        {
            get { return Ext; }
        }

        public string LocalizedTitle
        {
            get { return Title; }
        }

        public void Invoke(ArchiveChoices choices, ArchiveLogger logger, IProgressDisplay progressDisplay)
        {
            myModule.ExecuteSteps(this, choices, logger, progressDisplay, Undo, GetExporter);
        }

        //
        // for combobox display in non-updating VEGAS versions
        //
        public override string ToString()
        {
            return Title;
        }

        public static implicit operator string(ArchiveType t)
        {
            return t.ToString();
        }
    }
}
