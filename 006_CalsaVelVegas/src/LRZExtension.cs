/*
 * Lets XAML fetch localized text: the markup extension stores an ID and, when the markup is
 * loaded, returns the string that RenderAsDialog.LRZ gives for that ID.
 */
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace CalsaVel.Vegas  
{
  [MarkupExtensionReturnType(typeof(string))]
  public class LRZExtension : MarkupExtension
  {
    //LRZ ID of the string
    private string m_ID;
    public string ID
    {
      get
      {
        return m_ID;
      }
      set
      {
        m_ID = value;
      }
    }
  
    //This method returns the string value from the LRZ Dictionary
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      return RenderAsDialog.LRZ(m_ID);
    }
  }
}
