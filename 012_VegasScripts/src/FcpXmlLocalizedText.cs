/*
 * Looks up localized text for FCP XML export and import from their resource tables and formats it
 * with the given arguments, keeping output readable when a key has no entry.
 */
using System;
using ProjectInterchange.Resources.FcpXExport;
using ProjectInterchange.Resources.FcpXImport;

namespace VegasScripts
{
    internal static class FcpXmlLocalizedText
    {
        internal static string Export(string key, params object[] arguments)
        {
            return Get(
                FcpXExportRes.ResourceManager,
                FcpXExportRes.Culture,
                key,
                arguments);
        }

        internal static string Import(string key, params object[] arguments)
        {
            return Get(
                FcpXImportRes.ResourceManager,
                FcpXImportRes.Culture,
                key,
                arguments);
        }

        private static string Get(
            System.Resources.ResourceManager resources,
            System.Globalization.CultureInfo resourceCulture,
            string key,
            object[] arguments)
        {
            // A null resource culture falls back to the current UI culture.
            string text = resources.GetString(
                key,
                resourceCulture ?? System.Globalization.CultureInfo.CurrentUICulture);

            if (text == null)
            {
                // A key with no text (hidden) stands for itself, followed by its arguments.
                text = key + string.Concat(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, arguments == null ? 0 : arguments.Length), i => " {" + i + "}"));
            }

            // Resource strings hold a literal backslash-n, which becomes a real line break here.
            text = text.Replace("\\n", Environment.NewLine);

            // Without arguments the text is returned unformatted, so braces in it stay literal and
            // cannot cause a FormatException.
            return arguments == null || arguments.Length == 0
                ? text
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    text,
                    arguments);
        }
    }
}
