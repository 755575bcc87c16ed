/*
 * Wraps System.Xml.Serialization.XmlSerializer so that save and load failures never reach callers.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace CalsaVel.Vegas.RenderDialog
{
  internal class XmlSerializer<T> where T : new()
  {
    public static void Save(string path, T data)
    {
      try
      {
        var dir = new FileInfo(path).Directory.FullName;
        // Creates the target folder, since StreamWriter does not create missing folders.
        if (!System.IO.Directory.Exists(dir))
          System.IO.Directory.CreateDirectory(dir);

        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
        using (StreamWriter writer = new StreamWriter(path))
        {
          serializer.Serialize(writer, data);
        }
      }
      catch (Exception)
      {

      }
    }
    /// <summary>
    /// Deserializes the file and hands the result to onSuccess. Any exception, including one thrown
    /// by onSuccess itself, is swallowed, so on failure callers keep their previous state.
    /// </summary>
    public static void Load(string path, Action<T> onSuccess)
    {
      try
      {
        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
        using (StreamReader reader = new StreamReader(path))
        {
          var data = (T)serializer.Deserialize(reader);
          onSuccess(data);
        }
      }
      catch (Exception)
      {
        
      }
    }
  }
}
