using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VegasUtilities
{
   public static class UtilityMethods
   {

      public static bool IsValidFileName(string filename)
      {
         bool isValid = false;
         // assume valid if the filename has no illegal characters
         if(!string.IsNullOrEmpty(filename))
         {
            string[] fnamegroup = filename.Split(Path.GetInvalidFileNameChars());
            isValid = (fnamegroup.Length == 1);
         }
         return isValid;
      }

      public static string FixInvalidFileName(string filename)
      {
         string fixedName = filename;
         if(!string.IsNullOrEmpty(filename))
         {
            List<char> illegalCharacters = new List<char>();
            illegalCharacters = Path.GetInvalidFileNameChars().ToList();
            fixedName = string.Concat(filename.Split(illegalCharacters.ToArray()));
         }
         return fixedName;
      }

      public static bool DoesKeypressMatchFirstStringChar(string buttonText, System.Windows.Input.Key key)
      {
         // some quality checking, but generally this method relies on the caller to do the right thing
         bool match = false;
         char firstChar = '\0';
         if(buttonText != null && buttonText.Length > 0)
         {
            string buttonTextUPPER = buttonText.ToUpper();
            firstChar = buttonTextUPPER[0];

            // a keypress is still assume "A", presuambly of 65
            string keyCharCode = key.ToString();
            if((keyCharCode.Length == 1) && (firstChar == keyCharCode[0]))
            {
               match = true;
            }
         }
         return match;
      }
   }
}
