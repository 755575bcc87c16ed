/*
 * Rewrites every recognized filename token into another spelling: Retranslate uses the text from
 * FilenameTokenCatalog.Localize and ToCanonical uses the text from
 * FilenameTokenCatalog.CanonicalKeyword. Both share Rewrite, which walks the tokens with
 * FilenameTokenHandler.CommandPattern.
 */
namespace CalsaVel.Vegas.RenderDialog
{
  internal static class FilenameTokenMigrator
  {
    public static string Retranslate(string input)
    {
      return Rewrite(
          input,
          FilenameTokenCatalog.Localize,
          FilenameTokenCatalog.Localize);
    }

    public static string ToCanonical(string input)
    {
      return Rewrite(
          input,
          FilenameTokenCatalog.CanonicalKeyword,
          FilenameTokenCatalog.CanonicalKeyword);
    }

    private static string Rewrite(
        string input,
        System.Func<FilenameCommand, string> commandText,
        System.Func<FilenameArgumentKeyword, string> argumentText)
    {
      if (string.IsNullOrEmpty(input))
        return input;

      // Unrecognized tokens keep their original text. Recognized tokens are rewritten with ASCII
      // delimiters even if they were written with full-width ones.
      return FilenameTokenHandler.CommandPattern.Replace(input, match =>
      {
        if (!FilenameTokenCatalog.TryParseCommand(match.Groups[1].Value, out var command))
          return match.Value;

        var argument = match.Groups[2].Value;
        if (string.IsNullOrEmpty(argument))
          return $"%({commandText(command)})";

        // Only an argument that parses as a keyword for this command is translated. Anything else,
        // such as the numeric padding "5", is kept as written.
        if (FilenameTokenCatalog.TryParseArgument(command, argument, out var keyword))
          argument = argumentText(keyword);

        return $"%({commandText(command)}={argument})";
      });
    }
  }
}
