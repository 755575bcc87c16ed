/*
 * Expands placeholder tokens in render file names into values taken from the current
 * RenderSettings, such as the project, the render template, a version counter or the clock.
 * Process rewrites a whole string, ProcessWithHighlighting splits it into literal and token parts
 * for display, and HasValidCommand checks whether any token would resolve. All three find tokens
 * with CommandPattern and route each match through Resolve or ProcessCommand, which looks up the
 * token's command in FilenameTokenCatalog and switches on it. FilenameRunPart carries one
 * highlighted or plain piece of text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CalsaVel.Vegas.RenderDialog.ValueConverters;

namespace CalsaVel.Vegas.RenderDialog
{
  /// <summary>
  /// Processes filename tokens in the format %(token=value) and replaces them with actual values
  /// </summary>
  public class FilenameTokenHandler
  {
    /// <summary>
    /// Accepts ASCII or full-width forms of the percent sign, parentheses and equals sign. Group 1
    /// is the identifier, with no ")" or "=", and group 2 is the optional argument, so "a%(x=3)b"
    /// matches "%(x=3)" with groups "x" and "3". FilenameTokenMigrator shares this pattern.
    /// </summary>
    internal static readonly Regex CommandPattern = new Regex(
        @"[%％][(（]([^)）=＝]+)(?:[=＝]([^)）]+))?[)）]",
        RegexOptions.Compiled);

    /// <summary>
    /// May be null; every case reads it through null-conditional checks and yields "??" when the
    /// data it needs is missing.
    /// </summary>
    private RenderSettings renderSettings;

    public FilenameTokenHandler(RenderSettings renderSettings)
    {
      this.renderSettings = renderSettings;
    }

    /// <summary>
    /// True only when the argument parses as a catalog keyword and that keyword is the one asked
    /// for, so a numeric or free-form argument never counts as a keyword.
    /// </summary>
    private static bool IsArgument(string argument, FilenameArgumentKeyword keyword)
    {
      return FilenameTokenCatalog.TryParseArgument(argument, out var parsedKeyword) && parsedKeyword == keyword;
    }

    /// <summary>
    /// Null or empty input is returned as given. Every match is replaced by Resolve's text.
    /// </summary>
    public string Process(string input)
    {
      if (string.IsNullOrEmpty(input))
        return input;

      try
      {
        return CommandPattern.Replace(
            input,
            match => Resolve(match, input));
      }
      catch (Exception)
      {
        // Any exception thrown while resolving a token discards all replacements and returns the
        // whole input unchanged.
        return input;
      }
    }

    /// <summary>
    /// An unknown identifier keeps the original match text. A known command is replaced even when
    /// it is invalid, so a missing value appears as "??".
    /// </summary>
    private string Resolve(Match match, string input)
    {
      var identifier = match.Groups[1].Value;
      if (!FilenameTokenCatalog.TryParseCommand(identifier, out var command))
        return match.Value;

      var (result, valid) = ProcessCommand(identifier, match.Groups[2].Value, input);
      // A Time format that fails is put back as the original match, which keeps any full-width
      // characters that ProcessCommand's rebuilt token text would lose.
      if (command == FilenameCommand.Time && !valid)
        return match.Value;

      return result;
    }

    /// <summary>
    /// Processes a specific filename command with the given argument
    /// </summary>
    /// <param name="token">The token keyword or alias</param>
    /// <param name="argument">The command argument</param>
    /// <param name="currentInput">The current string during multi-command processing</param>
    /// <returns>Tuple of (processed value, validity)</returns>
    public (string result, bool valid) ProcessCommand(string token, string argument, string currentInput = null)
    {
      if (!FilenameTokenCatalog.TryParseCommand(token, out var command))
      {
        // Rebuilds the token with ASCII delimiters and marks it invalid, leaving it without a
        // value.
        return (string.IsNullOrEmpty(argument) ? $"%({token})" : $"%({token}={argument})", false);
      }

      switch (command)
      {
        case FilenameCommand.Count:
          {
            // The counter needs a project. Without one it yields "??".
            if (renderSettings?.Vegas?.Project != null)
            {
              // Called from Process, currentInput is the whole unprocessed input string, so the
              // counter is keyed on the full pattern. When it is null, the target name format and
              // then the project name are used.
              var counterBaseName = currentInput ?? renderSettings.TargetFileNameFormat ?? renderSettings.Project.Name;
              if (string.IsNullOrEmpty(counterBaseName))
              {
                return ("1", true);
              }

              // Get file extension from renderSettings if available
              var fileExtension = renderSettings.TargetFileExtension;
              // This instance is passed so that VersionManager can work with the handler.
              var counterValue = VersionManager.GetNextVersion(
                  renderSettings.TargetDirectory,
                  counterBaseName,
                  fileExtension,
                  this);

              // The keyword pads to three digits, so 7 becomes "007". A numeric argument sets the
              // width, so "5" turns 7 into "00007". Any other argument, including an empty one, is
              // used as a .NET format string, and an empty one gives "7".
              if (IsArgument(argument, FilenameArgumentKeyword.Padded))
              {
                return (counterValue.ToString("D3"), true);
              }
              else if (int.TryParse(argument, out int padding))
              {
                return (counterValue.ToString($"D{padding}"), true);
              }
              else
              {
                return (counterValue.ToString(argument), true);
              }
            }
            return ("??", false);
          }

        case FilenameCommand.Time:
          try
          {
            var currentTime = DateTime.Now;
            // With no argument the current local time is written as an 8-digit date, an underscore
            // and a 6-digit time. Otherwise the argument is a custom DateTime format.
            return (currentTime.ToString(String.IsNullOrEmpty(argument) ? "yyyyMMdd_HHmmss" : argument), true);
          }
          catch (FormatException)
          {
            // Catches only FormatException. Resolve then puts back the original match instead of
            // this text.
            return ($"%({token}={argument})", false);
          }

        case FilenameCommand.FrameRate:
          // The "0.0##" format keeps one to three decimals, so 30 becomes "30.0", 29.97 becomes
          // "29.97" and 23.976 becomes "23.976". The project keyword still requires a template
          // frame rate to be present.
          if (renderSettings?.RenderTemplateItem?.FrameRate != null)
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Video.FrameRate.ToString("0.0##"), true);
            }
            else
            {
              return (renderSettings.RenderTemplateItem.FrameRate.Value.ToString("0.0##"), true);
            }
          }
          return ("??", false);

        case FilenameCommand.Resolution:
          if (renderSettings?.RenderTemplateItem?.Resolution != null)
          {
            // A template resolution equal to Resolution.Invalid falls back to the project size,
            // just as the project keyword does. Both produce "WIDTHxHEIGHT", for example
            // "1920x1080".
            if (renderSettings.RenderTemplateItem.Resolution == Resolution.Invalid ||
                IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              // Use project resolution instead
              var projectResolution = $"{renderSettings.Project.Video.Width}x{renderSettings.Project.Video.Height}";
              return (projectResolution, true);
            }
            else
            {
              var templateResolution = $"{renderSettings.RenderTemplateItem.Resolution.Width}x{renderSettings.RenderTemplateItem.Resolution.Height}";
              return (templateResolution, true);
            }
          }
          return ("??", false);

        // Height and Width follow the same rule as Resolution, giving one dimension as plain
        // digits.
        case FilenameCommand.Height:
          if (renderSettings?.RenderTemplateItem?.Resolution != null)
          {
            if (renderSettings.RenderTemplateItem.Resolution == Resolution.Invalid ||
                IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Video.Height.ToString(), true);
            }
            else
            {
              return (renderSettings.RenderTemplateItem.Resolution.Height.ToString(), true);
            }
          }
          return ("??", false);

        case FilenameCommand.Width:
          if (renderSettings?.RenderTemplateItem?.Resolution != null)
          {
            if (renderSettings.RenderTemplateItem.Resolution == Resolution.Invalid ||
                IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Video.Width.ToString(), true);
            }
            else
            {
              return (renderSettings.RenderTemplateItem.Resolution.Width.ToString(), true);
            }
          }
          return ("??", false);

        case FilenameCommand.PixelAspect:
          // The project keyword swaps in the project's pixel aspect ratio, but only when the
          // template has one.
          if (renderSettings?.RenderTemplateItem?.PixelAspect != null)
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Video.PixelAspectRatio.ToString(), true);
            }
            else
            {
              return (renderSettings.RenderTemplateItem.PixelAspect.ToString(), true);
            }
          }
          return ("??", false);

        case FilenameCommand.FieldOrder:
          if (renderSettings?.RenderTemplateItem?.FieldOrder != null)
          {
            // The converter turns the chosen field-order value into its display name in the
            // current culture. If the converter gives no string, the result is null but is still
            // marked valid.
            var fieldOrderConverter = new VideoFieldOrderToNameStringConverter();
            var fieldOrderSource = IsArgument(argument, FilenameArgumentKeyword.Project)
                ? renderSettings?.Project?.Video?.FieldOrder
                : renderSettings?.RenderTemplateItem?.FieldOrder;
            var fieldOrderValue = fieldOrderConverter.Convert(
                fieldOrderSource,
                null,
                null,
                System.Globalization.CultureInfo.CurrentCulture) as string;
            return (fieldOrderValue, true);
          }
          return ("??", false);

        case FilenameCommand.VideoBitrate:
          if (renderSettings?.RenderTemplateItem?.Videobps != null)
          {
            double bps = renderSettings.RenderTemplateItem.Videobps.Value;
            // A numeric argument is checked before any keyword and acts as a divisor formatted
            // with "0.#". With 8000000 bps, "1000" gives "8000".
            if (Double.TryParse(argument, out double factor))
            {
              return ((bps / factor).ToString("0.#"), true);
            }
            else if (IsArgument(argument, FilenameArgumentKeyword.Kbps))
            {
              // With the kbps keyword, 8000000 bps gives "8000.0".
              bps /= 1000;
              return ((bps).ToString("0.0"), true);
            }
            else if (IsArgument(argument, FilenameArgumentKeyword.Mbps))
            {
              // With the Mbps keyword, 8000000 bps gives "8.0" and 12345678 gives "12.35".
              bps /= 1000000;
              return ((bps).ToString("0.0#"), true);
            }
            // With no argument the default is "0.0". Any other argument is used as a custom
            // numeric format string.
            return ((bps).ToString(String.IsNullOrEmpty(argument) ? "0.0" : argument), true);
          }
          return ("??", false);

        case FilenameCommand.AspectRatio:
          if (renderSettings?.RenderTemplateItem?.Ratio != null)
          {
            // Either keyword returns one side of the ratio alone.
            if (IsArgument(argument, FilenameArgumentKeyword.Numerator))
              return (renderSettings.RenderTemplateItem.Ratio.Value.Numerator.ToString(), true);
            if (IsArgument(argument, FilenameArgumentKeyword.Denominator))
              return (renderSettings.RenderTemplateItem.Ratio.Value.Denominator.ToString(), true);

            // With any other argument the ratio is joined with an underscore, so 16:9 becomes
            // "16_9".
            return (renderSettings.RenderTemplateItem.Ratio.Value.Numerator.ToString() + "_" + renderSettings.RenderTemplateItem.Ratio.Value.Denominator.ToString(), true);
          }
          return ("??", false);

        case FilenameCommand.HdrMode:
          if (renderSettings?.RenderTemplateItem?.HDRMode != null)
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              // HLG_709 is shown as "SDR". Every other mode is shown by its enum name.
              return (renderSettings.Project.Video.HDRMode == HDRMode.HLG_709 ? "SDR"
                  : renderSettings.Project.Video.HDRMode.ToString(), true);
            }
            else
            {
              return (renderSettings.RenderTemplateItem.HDRMode.GetValueOrDefault() == HDRMode.HLG_709
                  ? "SDR"
                  : renderSettings.RenderTemplateItem.HDRMode.ToString(), true);
            }
          }
          return ("??", false);

        case FilenameCommand.TemplateTitle:
          if (renderSettings?.RenderTemplateItem?.Title != null)
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Name, true);
            }
            return (renderSettings.RenderTemplateItem.Title, true);
          }
          return ("??", false);

        case FilenameCommand.ProjectName:
          // An empty or missing project name yields "??". The argument is ignored.
          if (!string.IsNullOrEmpty(renderSettings?.Project?.Name))
            return (renderSettings.Project.Name, true);
          return ("??", false);

        case FilenameCommand.AudioMode:
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Audio.MasterBusMode.ToString(), true);
            }
            else
            {
              var converter = new ChannelCountToNameStringConverter();
              // The converter receives the whole template item. A non-string, null or empty result
              // counts as invalid.
              if (converter.Convert(renderSettings?.RenderTemplateItem, typeof(string), null, System.Globalization.CultureInfo.CurrentUICulture) is string channelCount)
              {
                if (String.IsNullOrEmpty(channelCount))
                {
                  return ("??", false);
                }
                return (channelCount, true);
              }
              return ("??", false);
            }
          }
        case FilenameCommand.AudioBitDepth:
          if (renderSettings?.RenderTemplateItem?.AudioBitDepth != null)
          {
            if (IsArgument(argument, FilenameArgumentKeyword.Project))
            {
              return (renderSettings.Project.Audio.BitDepth.ToString(), true);
            }
            else
            {
              // Gives the template's audio bit depth. The project keyword reads the project's bit
              // depth instead, but only if the template has one.
              return (renderSettings.RenderTemplateItem.AudioBitDepth.Value.ToString(), true);
            }
          }
          return ("??", false);

        case FilenameCommand.AudioBitrate:
          if (renderSettings?.RenderTemplateItem?.Audiobps != null)
          {
            double bps = renderSettings.RenderTemplateItem.Audiobps.Value;
            if (Double.TryParse(argument, out double factor))
            {
              return ((bps / factor).ToString("0.#"), true);
            }
            else if (IsArgument(argument, FilenameArgumentKeyword.Kbps))
            {
              bps /= 1000;
              return ((bps).ToString("0.0"), true);
            }
            else if (IsArgument(argument, FilenameArgumentKeyword.Mbps))
            {
              bps /= 1000000;
              return ((bps).ToString("0.0#"), true);
            }
            // Same divisor and keyword rules as the video bitrate, but with no argument the format
            // is "0", so 192000 becomes "192000".
            return ((bps).ToString(String.IsNullOrEmpty(argument) ? "0" : argument), true);
          }
          return ("??", false);

        case FilenameCommand.AudioCodec:
          if (renderSettings?.RenderTemplateItem?.AudioCodec != null)
          {
            return (renderSettings?.RenderTemplateItem?.AudioCodec, true);
          }
          return ("??", false);

        case FilenameCommand.SampleRate:
          if (renderSettings?.RenderTemplateItem?.SampleRate != null)
          {
            double rate = renderSettings.RenderTemplateItem.SampleRate.Value;
            if (Double.TryParse(argument, out double factor))
            {
              return ((rate / factor).ToString("0.#"), true);
            }
            else if (IsArgument(argument, FilenameArgumentKeyword.Khz))
            {
              rate /= 1000;
              return ((rate).ToString("0.0"), true);
            }
            return ((rate).ToString(String.IsNullOrEmpty(argument) ? "0" : argument), true);
          }
          return ("??", false);

        default:
          // A command that parses but has no case here is left as literal token text and marked
          // invalid.
          return (string.IsNullOrEmpty(argument) ? $"%({token})" : $"%({token}={argument})", false);
      }
    }

    /// <summary>
    /// Checks if the input string contains at least one valid filename token
    /// </summary>
    /// <param name="input">The input string to check</param>
    /// <returns>True if the input contains at least one valid token</returns>
    public bool HasValidCommand(string input)
    {
      // Null or empty input has no token.
      if (string.IsNullOrEmpty(input))
        return false;

      var matches = CommandPattern.Matches(input);
      foreach (Match match in matches)
      {
        string command = match.Groups[1].Value;
        string argument = match.Groups[2].Value;

        // Stops at the first token that resolves. Unknown identifiers and "??" results do not
        // count.
        if (IsValidCommand(command, argument))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Checks if a specific command would result in a valid substitution
    /// </summary>
    /// <param name="command">The command to check</param>
    /// <param name="argument">The command argument</param>
    /// <returns>True if the command would be valid</returns>
    private bool IsValidCommand(string command, string argument)
    {
      // Process the command and check if it resulted in a valid output
      var (_, valid) = ProcessCommand(command, argument);
      // No currentInput is passed, so a Count token takes its counter base from the target name
      // format or the project name.
      return valid;
    }

    /// <summary>
    /// Gives the start index and length of each token match, including unknown identifiers, lazily
    /// in text order.
    /// </summary>
    internal static IEnumerable<(int start, int length)> GetTokenRanges(string text)
    {
      if (String.IsNullOrEmpty(text))
        yield break;

      var matches = CommandPattern.Matches(text);
      foreach (Match match in matches)
      {
        yield return (match.Index, match.Length);
      }
    }

    /// <summary>
    /// Processes input text and returns parts with highlighting information for tokens
    /// </summary>
    public IList<FilenameRunPart> ProcessWithHighlighting(string input)
    {
      // Concatenating the Text of the parts gives the same string that Process returns. For
      // example, "a%(x)b" becomes "a" (plain), the resolved token (flagged) and "b" (plain).
      var runParts = new List<FilenameRunPart>();
      if (string.IsNullOrEmpty(input))
        return runParts;

      try
      {
        int currentPosition = 0;
        var matches = CommandPattern.Matches(input);

        foreach (Match match in matches)
        {
          // Add text before this match
          if (match.Index > currentPosition)
          {
            var beforeText = input.Substring(currentPosition, match.Index - currentPosition);
            runParts.Add(new FilenameRunPart(beforeText, false));
          }

          // Process the token and add result with highlighting
          var result = Resolve(match, input);
          // Unknown identifiers are still flagged as tokens and keep their original text.
          runParts.Add(new FilenameRunPart(result, true));

          // Moves past the match so the next gap, or the trailing text, starts after this token.
          currentPosition = match.Index + match.Length;
        }

        // Add remaining text after last match
        if (currentPosition < input.Length)
        {
          var remainingText = input.Substring(currentPosition);
          runParts.Add(new FilenameRunPart(remainingText, false));
        }
      }
      catch (Exception)
      {
        // On error, return the original text without highlighting
        runParts.Clear();
        // Any failure collapses the result to a single plain part holding the whole input.
        runParts.Add(new FilenameRunPart(input, false));
      }

      return runParts;
    }
  }

  /// <summary>
  /// Represents a part of text that can be either regular text or a highlighted token
  /// </summary>
  public class FilenameRunPart
  {
    public string Text { get; }
    public bool IsToken { get; }

    /// <summary>
    /// Immutable. Both values are fixed at construction.
    /// </summary>
    public FilenameRunPart(string text, bool isToken)
    {
      Text = text;
      IsToken = isToken;
    }
  }
}
