/*
 * Exposes localized UI strings for the text-based editing buttons and the find-and-replace panel.
 * Each string is fetched once through Vegas.LRZ when its class is first initialized, then kept as
 * a read-only static value. Each class builds its lookup key by prefixing its own section name to
 * either the calling property's name or an explicit sub-key. The nested tooltip types reuse the
 * enclosing class's Localize, so their keys share the FindAndReplace prefix.
 */
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Localization
{
    public static class ButtonList
    {
        /// <summary>
        /// With no argument, CallerMemberName fills in the member being initialized, so AnalyzeAll
        /// below looks up "TextbasedEditing.ButtonList.AnalyzeAll". Passing a name replaces only
        /// that last segment.
        /// </summary>
        private static string Localize([CallerMemberName] string name = "") => Vegas.LRZ("TextbasedEditing.ButtonList." + name);

        public static string AnalyzeAll { get; } = Localize();
        public static string AnalyzeSelected { get; } = Localize();
    }

    public static class FindAndReplace
    {
        private static string Localize([CallerMemberName] string name = "") => Vegas.LRZ("TextbasedEditing.FindAndReplace." + name);

        /// <summary>
        /// The explicit key differs from the property name, so this reads
        /// "TextbasedEditing.FindAndReplace.CaseSensitive", not "...CaseSensitiveText".
        /// </summary>
        public static string CaseSensitiveText { get; } = Localize("CaseSensitive");
        public static string WholeWordsText { get; } = Localize("WholeWords");
        public static string Title { get; } = Localize();
        public static string TextBoxFindText { get; } = Localize("TextBox.Find.Text");
        public static string TextBoxReplaceText { get; } = Localize("TextBox.Replace.Text");
        /// <summary>
        /// Title and Text on these nested types are static, so they are read through the type, as
        /// in FindAndReplace.TooltipReplaceOneModel.Title; the instance held here carries no values
        /// of its own.
        /// </summary>
        public static TooltipReplaceOneModel TooltipReplaceOne { get; } = new TooltipReplaceOneModel();
        public static TooltipReplaceAllModel TooltipReplaceAll { get; } = new TooltipReplaceAllModel();
        public static TooltipResetReplaceModel TooltipResetReplace { get; } = new TooltipResetReplaceModel();
        public static TooltipReplacePrevModel TooltipReplacePrev { get; } = new TooltipReplacePrevModel();
        public static TooltipReplaceNextModel TooltipReplaceNext { get; } = new TooltipReplaceNextModel();
        public static TooltipResetFindModel TooltipResetFind { get; } = new TooltipResetFindModel();

        public class TooltipReplaceOneModel
        {
            /// <summary>
            /// Resolves to the key "TextbasedEditing.FindAndReplace.Tooltip.Title.ReplaceOne"
            /// through the enclosing class's private Localize, which nested types may call.
            /// </summary>
            public static string Title { get; } = Localize("Tooltip.Title.ReplaceOne");
            public static string Text { get; } = Localize("Tooltip.Text.ReplaceOne");
        }

        public class TooltipReplaceAllModel
        {
            public static string Title { get; } = Localize("Tooltip.Title.ReplaceAll");
            public static string Text { get; } = Localize("Tooltip.Text.ReplaceAll");
        }

        public class TooltipResetReplaceModel
        {
            public static string Title { get; } = Localize("Tooltip.Title.ResetReplace");
            public static string Text { get; } = Localize("Tooltip.Text.ResetReplace");
        }

        public class TooltipReplacePrevModel
        {
            public static string Title { get; } = Localize("Tooltip.Title.ReplacePrev");
            public static string Text { get; } = Localize("Tooltip.Text.ReplacePrev");
        }

        
        public class TooltipReplaceNextModel
        {
            public static string Title { get; } = Localize("Tooltip.Title.ReplaceNext");
            public static string Text { get; } = Localize("Tooltip.Text.ReplaceNext");
        }

        public class TooltipResetFindModel
        {
            public static string Title { get; } = Localize("Tooltip.Title.ResetFind");
            public static string Text { get; } = Localize("Tooltip.Text.ResetFind");
        }
    }
}
